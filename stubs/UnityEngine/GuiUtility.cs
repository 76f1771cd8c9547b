// Stands in for UnityEngine.GUIUtility (IMGUI control ids, focus and the clipboard).
namespace UnityEngine
{
    public class GUIUtility
    {
        public static int keyboardControl;
        public static int hotControl;
        public static string systemCopyBuffer = "";

        static int _lastId;

        // Ids count up from 1 within a frame, so a control drawn in the same order keeps its id.
        public static int GetControlID(FocusType focus)
        {
            return ++_lastId;
        }

        // IMGUI draws nothing here, so the rotation of GUI.matrix is not kept.
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
        }

        internal static void ResetControlIds()
        {
            _lastId = 0;
        }
    }
}
