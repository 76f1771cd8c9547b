/*
 * Moves the game's top-left messages into a custom stack drawn with immediate-mode GUI on the left
 * of the screen. A Harmony prefix on MessageHud.ShowMessage hands those messages to
 * NoticeQueue.Add and skips the game's own display. Draw is meant for an OnGUI pass; on repaint it
 * expires old notices and paints the rest top to bottom with a fade and drop shadow. Both the
 * prefix and Draw do nothing unless the left-side notification option is on.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Redirects vanilla top-left messages into the left-side notice list.
    [HarmonyPatch(typeof(MessageHud), nameof(MessageHud.ShowMessage))]
    internal static class NoticeQueueMessagePatch
    {
        private static bool Prefix(MessageHud.MessageType type, string text,
            int amount)
        {
            if (!(Cfg.LeftSideNotifications != null &&
                  Cfg.LeftSideNotifications.Value) ||
                type != MessageHud.MessageType.TopLeft)
                return true;
            NoticeQueue.Add(text, amount);
            // Returning false stops the game from also showing the message in its usual place.
            return false;
        }
    }

    internal static class NoticeQueue
    {
        private sealed class Notice
        {
            internal string Text;
            internal float Until, Height;
            /// <summary>
            /// Width -1 forces the first Draw to measure the wrapped height.
            /// </summary>
            internal float Width = -1f;
        }

        private static readonly List<Notice> Notices =
            new List<Notice>(12);
        private static readonly GUIContent Content = new GUIContent();
        private static GUIStyle _style;

        internal static void Add(string text, int amount)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;
            // The queue keeps at most NotificationMax notices, clamped to 1..12. The oldest is
            // dropped to make room.
            if (Notices.Count >= Mathf.Clamp(Cfg.NotificationMax.Value, 1, 12))
                Notices.RemoveAt(0);
            string translated = GameAccess.Localize(text);
            // An item count becomes a suffix, so amount 3 gives "text x3", while 0 or 1 leaves the
            // text alone. The lifetime is NotificationSeconds clamped to 1..30 seconds of unscaled
            // time.
            Notices.Add(new Notice
            {
                Text = amount > 1 ? translated + " x" + amount : translated,
                Until = Time.unscaledTime +
                        Mathf.Clamp(Cfg.NotificationSeconds.Value, 1, 30)
            });
        }

        internal static void Draw()
        {
            if (!(Cfg.LeftSideNotifications != null &&
                  Cfg.LeftSideNotifications.Value &&
                  Player.m_localPlayer != null &&
                  Event.current.type == EventType.Repaint) ||
                Menu.IsVisible())
                return;
            float now = Time.unscaledTime;
            // Walking backwards lets RemoveAt run without skipping the next entry.
            for (int i = Notices.Count - 1; i >= 0; i--)
                if (Notices[i].Until <= now)
                    Notices.RemoveAt(i);
            if (Notices.Count == 0)
                return;
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label);
                _style.fontSize = 15;
                _style.fontStyle = FontStyle.Bold;
                _style.normal.textColor = new Color(0.96f, 0.90f, 0.78f);
                _style.wordWrap = true;
                _style.richText = true;
            }
            // Panel width is 32% of the screen, held within 280..620 pixels. A 1920-wide screen
            // gives 614.4 and an 800-wide screen gives 280.
            float width = Mathf.Clamp(Screen.width * 0.32f, 280f, 620f);
            float inner = width - 14f;
            float top = Screen.height * 0.33f;
            for (int i = 0; i < Notices.Count; i++)
            {
                Notice n = Notices[i];
                // Heights are recomputed only when the available width changes, such as after a
                // resize.
                if (n.Width != inner)
                {
                    n.Width = inner;
                    Content.text = n.Text;
                    n.Height = Mathf.Max(22f, _style.CalcHeight(Content, inner));
                }
                // Fades over the last 0.6 s: with 0.3 s left alpha is 0.5, and before that it
                // stays at 1.
                float alpha = Mathf.Clamp01((n.Until - now) / 0.6f);
                Color color = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, alpha);
                Rect rect = new Rect(29f, top, inner, n.Height);
                // The shadow is the same text drawn 1.5 pixels down and right in translucent
                // black. The style colour and GUI.color are restored afterward so later GUI calls
                // are unaffected.
                Color normal = _style.normal.textColor;
                _style.normal.textColor = new Color(0f, 0f, 0f, 0.8f * alpha);
                GUI.Label(new Rect(rect.x + 1.5f, rect.y + 1.5f, rect.width,
                    rect.height), n.Text, _style);
                _style.normal.textColor = normal;
                GUI.Label(rect, n.Text, _style);
                GUI.color = color;
                top += n.Height + 4f;
            }
        }
    }
}
