// Stand-in only (no Unity counterpart): the record of the IMGUI controls drawn in a frame, and presses queued by text.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GuiLog
    {
        // Controls drawn since the last BeginFrame, in drawing order: kind ("Button", "Label", ...) and text.
        public static readonly List<(string Kind, string Text)> Controls = new List<(string Kind, string Text)>();

        static readonly List<string> queued = new List<string>();
        static readonly List<string> armed = new List<string>();
        static readonly List<Rect> rects = new List<Rect>();
        static readonly List<string> names = new List<string>();
        static readonly List<int> blank = new List<int>();
        static readonly Stack<Vector2> groups = new Stack<Vector2>();
        static Vector2 origin;

        static readonly Dictionary<string, string> typed = new Dictionary<string, string>();

        // Queues typing: the next text field drawn under this control name (GUI.SetNextControlName) returns the text.
        public static void Type(string controlName, string text)
        {
            typed[controlName] = text;
        }

        // The text typed into the named field, once; false when nothing was typed there.
        public static bool TakeTyped(string controlName, out string text)
        {
            text = null;
            return controlName != null && typed.Remove(controlName, out text);
        }

        // Called by the frame step before the OnGUI pass: clears the record, arms the presses queued last frame
        // and starts the pass with a fresh event (the event queued by Queue or Click, else the mouse keys' event as
        // Unity sends it, at the pointer in GUI points) and control ids from 1.
        public static void BeginFrame()
        {
            Vector2 at = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            Event.current = queuedEvent ?? MouseEvent(at);
            queuedEvent = null;
            pointer = at;
            Clear();
            armed.Clear();
            armed.AddRange(queued);
            queued.Clear();
        }

        // Called by the frame step after the OnGUI pass: an input event's pass is followed by the frame's Repaint at the
        // pointer, as in Unity (the presses still armed wait for it); false when the pass was the Repaint.
        public static bool BeginRepaint()
        {
            if (Event.current.rawType == EventType.Repaint) return false;
            Event.current = new Event { type = EventType.Repaint, mousePosition = pointer };
            Clear();
            return true;
        }

        static void Clear()
        {
            GUIUtility.ResetControlIds();
            Controls.Clear();
            rects.Clear();
            names.Clear();
            blank.Clear();
            groups.Clear();
            origin = Vector2.zero;
        }

        static Event queuedEvent;
        static Vector2 pointer;

        // A mouse key going down gives MouseDown, one held while the pointer moves MouseDrag with the move, one let go
        // MouseUp; else the frame's Repaint.
        static Event MouseEvent(Vector2 at)
        {
            Event e = new Event { type = EventType.Repaint, mousePosition = at, shift = Input.GetKey(KeyCode.LeftShift), control = Input.GetKey(KeyCode.LeftControl) };
            for (int b = 0; b < 3; b++)
            {
                KeyCode key = KeyCode.Mouse0 + b;
                EventType type = Input.GetKeyDown(key) ? EventType.MouseDown : Input.GetKeyUp(key) ? EventType.MouseUp
                    : Input.GetKey(key) && at != pointer ? EventType.MouseDrag : EventType.Repaint;
                if (type == EventType.Repaint) continue;
                e.type = type;
                e.button = b;
                e.delta = at - pointer;
                break;
            }
            return e;
        }

        // Queues any input event (a right or shift click, a key): the next frame's OnGUI pass is this event.
        public static void Queue(Event e)
        {
            queuedEvent = e;
        }

        // Queues a left click: the next frame's OnGUI pass is a MouseDown at this GUI point instead of a Repaint.
        public static void Click(Vector2 at)
        {
            Queue(new Event { type = EventType.MouseDown, mousePosition = at, button = 0 });
        }

        // GUI.BeginGroup and EndGroup: controls are recorded where they are on screen, and the event's mouse is
        // moved into the group while it is drawn.
        internal static void BeginGroup(Vector2 at)
        {
            groups.Push(at);
            origin += at;
            Event.current.mousePosition -= at;
        }

        internal static void EndGroup()
        {
            if (groups.Count == 0) return;
            Vector2 at = groups.Pop();
            origin -= at;
            Event.current.mousePosition += at;
        }

        // Where the control at this index of Controls was drawn, on screen.
        public static Rect RectOf(int index)
        {
            return rects[index];
        }

        // The name a text control at this index of Controls was drawn under (GUI.SetNextControlName), for Type.
        public static string NameOf(int index)
        {
            return names[index];
        }

        // True while a press of this text waits for its control (none drawn this frame took it).
        public static bool Waiting(string text)
        {
            return armed.Contains(text) || queued.Contains(text);
        }

        // Queues a press: on the next frame, the first pressable control whose text equals it answers as clicked (a
        // button drawn before its label answers to the click that the press becomes, on the frame after).
        public static void Press(string text)
        {
            queued.Add(text);
        }

        // Records a control; for a pressable one, true when an armed press matches its text (the press is used up).
        // A button without text (an invisible hit area over a drawn label) goes by the text of the latest
        // control drawn this frame whose centre lies inside its rect, or of a label drawn over it afterwards.
        public static bool Draw(string kind, string text, bool pressable, Rect rect, string name = null)
        {
            rect.position += origin;
            if (string.IsNullOrEmpty(text) && kind == "Button")
            {
                blank.Add(Controls.Count);
                for (int i = Controls.Count - 1; i >= 0; i--)
                {
                    if (!string.IsNullOrEmpty(Controls[i].Text) && rect.Contains(rects[i].center))
                    {
                        text = Controls[i].Text;
                        break;
                    }
                }
            }
            Controls.Add((kind, text));
            rects.Add(rect);
            names.Add(name);
            if (kind == "Label" && !string.IsNullOrEmpty(text) && armed.Contains(text))
            {
                // A label over a button without text drawn before it (a row that draws its hit area first): the
                // button goes by the label's text, and the press becomes a click there on the next frame.
                for (int b = blank.Count - 1; b >= 0; b--)
                {
                    int i = blank[b];
                    if (rects[i].Contains(rect.center))
                    {
                        Controls[i] = (Controls[i].Kind, text);
                        armed.Remove(text);
                        Click(rect.center);
                        break;
                    }
                }
            }
            if (!pressable || string.IsNullOrEmpty(text))
            {
                return false;
            }
            return armed.Remove(text);
        }
    }
}
