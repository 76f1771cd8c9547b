using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// The countdown of a server restart's last minute, at the bottom of the screen. The server's
    /// message starts it (ServerRestart); it ends by itself at zero.
    /// </summary>
    internal static class Countdown
    {
        private static float _until;
        private static GUIStyle _style;
        private static float _styleScale = -1f;

        internal static void Start(int seconds)
        {
            _until = Time.unscaledTime + Mathf.Max(0, seconds);
        }

        internal static void Stop()
        {
            _until = 0f;
        }

        internal static void Draw()
        {
            // Draws only on Repaint, once per frame. Rounding up keeps "00:01" until the end.
            if (_until <= 0f || Event.current == null || Event.current.type != EventType.Repaint) return;
            int left = Mathf.CeilToInt(_until - Time.unscaledTime);
            if (left <= 0) { _until = 0f; return; }
            float scale = QolUi.Scale;
            // The style is rebuilt only when the UI scale changes.
            if (_style == null || Mathf.Abs(_styleScale - scale) > 0.01f)
            {
                _styleScale = scale;
                _style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, fontSize = Mathf.RoundToInt(20f * scale) };
                _style.normal.textColor = QolUi.Gold;
            }
            // 360 wide at scale 1, 12% up from the bottom of the screen.
            float width = Mathf.Min(Screen.width - 32f, 360f * scale), height = 44f * scale;
            Rect box = new Rect((Screen.width - width) / 2f, Screen.height * 0.88f - height, width, height);
            QolUi.Window(box);
            TextFit.Label(box, Translation.T("rs_countdown", WorldSaveAction.Clock(left)), _style);
        }
    }
}
