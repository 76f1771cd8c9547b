// Stands in for UnityEngine.GUISkin and Font (the IMGUI skin and its fonts, plain data).
namespace UnityEngine
{
    public class Font : Object
    {
        // A font made at run time is dynamic: it draws at any size.
        public bool dynamic = true;
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle label = new GUIStyle { wordWrap = true, normal = { textColor = Color.white } };
        public GUIStyle textField = new GUIStyle { normal = { textColor = Color.white } };
        public GUIStyle textArea = new GUIStyle { wordWrap = true, normal = { textColor = Color.white } };
        public GUIStyle verticalScrollbar = new GUIStyle();
        public GUIStyle verticalScrollbarThumb = new GUIStyle();
    }
}
