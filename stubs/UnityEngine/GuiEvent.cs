// Stands in for UnityEngine.Event, EventType and FocusType (IMGUI input events).
namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        Used = 12
    }

    public enum FocusType
    {
        Keyboard = 1,
        Passive = 2
    }

    public class Event
    {
        // The event of the current OnGUI pass; GuiLog.BeginFrame puts the frame's event here, GuiLog.BeginRepaint its Repaint.
        public static Event current { get; set; } = new Event { type = EventType.Repaint };

        EventType _type;
        EventType _raw;

        public EventType type
        {
            get { return _type; }
            set { _type = value; _raw = value; }
        }

        // The type before Use().
        public EventType rawType { get { return _raw; } }

        public Vector2 mousePosition;
        public Vector2 delta;
        public int button;
        public int clickCount;
        public KeyCode keyCode;
        public char character;
        public bool shift;
        public bool control;
        public bool alt;
        public bool command;

        public bool isMouse
        {
            get { return _type == EventType.MouseDown || _type == EventType.MouseUp || _type == EventType.MouseDrag; }
        }

        // Every control sees the event as it is.
        public EventType GetTypeForControl(int controlID)
        {
            return _type;
        }

        public void Use()
        {
            _type = EventType.Used;
        }
    }
}
