/*
 * Draws a centered label under screen middle with the use key and a translated edit hint, but only
 * while hidden signs exist, a hammer is held, the sign editor is closed and a hidden sign is
 * revealed.
 */
namespace UltimateQOL {
    using UnityEngine;
    internal static class SignHint {
        private static GUIStyle _style;
        internal static void Draw() {
            if (SignStyles.HiddenCount <= 0 || SignEditor.IsOpen || !SignStyles.HammerInHand()) return;
            if (!SignStyles.HasRevealed) return;
            float s = QolUi.Scale;
            // The style is rebuilt only when missing or when the UI scale moved by more than 0.01,
            // so font size follows scale without a new style every frame.
            if (_style == null || Mathf.Abs(_scale - s) > 0.01f) {
                _scale = s;
                _style = new GUIStyle(GUI.skin.label);
                _style.fontSize = Mathf.RoundToInt(18f * s);
                _style.alignment = TextAnchor.MiddleCenter;
                _style.normal.textColor = Color.white;
                _style.fontStyle = FontStyle.Bold;
            }
            string use = GameAccess.Localize("$KEY_Use");
            // A failed lookup yields empty text or text still holding '$'; both fall back to E.
            if (string.IsNullOrEmpty(use) || use.IndexOf('$') >= 0) use = "E";
            string s2 = "<color=yellow>[" + use + "]</color> " + Translation.T("sg_edit_hidden");
            Rect r = new Rect(0f, Screen.height * 0.5f + 40f * s, Screen.width, 30f * s);
            _style.richText = true;
            GUI.Label(r, s2, _style);
        }
        private static float _scale = -1f;
    }
}
