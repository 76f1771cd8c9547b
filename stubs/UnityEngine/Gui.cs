// Stands in for UnityEngine.GUI and ScaleMode (IMGUI controls: they draw nothing and record themselves in GuiLog).
namespace UnityEngine
{
    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleToFit = 2
    }

    public class GUI
    {
        public static Color color = Color.white;
        public static Color contentColor = Color.white;
        public static bool enabled = true;
        public static int depth;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static GUISkin skin = new GUISkin();

        static string _nextName;
        static string _focusName;
        static bool _focusAsked;
        static int _focusId;

        public static void Label(Rect position, string text, GUIStyle style)
        {
            GuiLog.Draw("Label", text, false, position);
        }

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            GuiLog.Draw("Label", content?.text, false, position);
        }

        public static void Box(Rect position, string text, GUIStyle style)
        {
            GuiLog.Draw("Box", text, false, position);
        }

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            GuiLog.Draw("Box", content?.text, false, position);
        }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            return GuiLog.Draw("Button", text, enabled, position) | Clicked(position);
        }

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            return GuiLog.Draw("Button", content?.text, enabled, position) | Clicked(position);
        }

        // A left mouse press inside an enabled button clicks it and is used up.
        static bool Clicked(Rect position)
        {
            Event e = Event.current;
            if (!enabled || e == null || e.type != EventType.MouseDown || e.button != 0 || !position.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            bool typed = GuiLog.TakeTyped(_nextName, out string typedText);
            if (typed) text = typedText;
            string name = _nextName;
            TextControl(typed);
            // maxLength is ignored, so typed text longer than it is kept. Unity's TextField cuts
            // the text to maxLength.
            GuiLog.Draw("TextField", text, false, position, name);
            return text;
        }

        public static string TextArea(Rect position, string text, int maxLength, GUIStyle style)
        {
            bool typed = GuiLog.TakeTyped(_nextName, out string typedText);
            if (typed) text = typedText;
            string name = _nextName;
            TextControl(typed);
            GuiLog.Draw("TextArea", text, false, position, name);
            return text;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            GuiLog.Draw("Slider", value.ToString(System.Globalization.CultureInfo.InvariantCulture), false, position);
            // The value is returned as given. It is neither dragged by the mouse nor clamped
            // between leftValue and rightValue, as Unity's slider does.
            return value;
        }

        /// <summary>
        /// Draws nothing and records nothing in GuiLog, unlike the labels and boxes.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius)
        {
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
        {
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
        }

        // Inside a group, rects and the mouse are measured from the group's top left corner.
        public static void BeginGroup(Rect position)
        {
            GuiLog.BeginGroup(position.position);
        }

        public static void EndGroup()
        {
            GuiLog.EndGroup();
        }

        // The view is a group at the area's corner moved back by the scroll position.
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            GuiLog.BeginGroup(position.position - scrollPosition);
            // The scroll position comes back unchanged and nothing is clipped. Unity's scroll view
            // moves the position on scroll input.
            return scrollPosition;
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            return BeginScrollView(position, scrollPosition, viewRect);
        }

        public static void EndScrollView()
        {
            GuiLog.EndGroup();
        }

        // Names the next text control, so that FocusControl can reach it.
        public static void SetNextControlName(string name)
        {
            _nextName = name;
        }

        // The named text control takes the keyboard focus when it is drawn next.
        public static void FocusControl(string name)
        {
            _focusName = name;
            _focusAsked = !string.IsNullOrEmpty(name);
            if (!_focusAsked)
            {
                GUIUtility.keyboardControl = 0;
            }
        }

        public static string GetNameOfFocusedControl()
        {
            return GUIUtility.keyboardControl != 0 && GUIUtility.keyboardControl == _focusId ? _focusName : "";
        }

        // A text control takes an id; the one named in FocusControl, or the one typed into, gets the keyboard focus.
        static void TextControl(bool typed)
        {
            int id = GUIUtility.GetControlID(FocusType.Keyboard);
            if (typed && _nextName != null) FocusControl(_nextName);
            if (_focusAsked && _nextName == _focusName)
            {
                _focusAsked = false;
                _focusId = id;
                GUIUtility.keyboardControl = id;
            }
            _nextName = null;
        }
    }
}
