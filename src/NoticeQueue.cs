/*
 * Replaces the game's top-left messages with a queue drawn through IMGUI on the left side,
 * starting a third of the way down the screen. While the option is on, the MessageHud patch sends
 * TopLeft messages to Add, which localizes the text, appends the amount and stamps an expiry time.
 * Draw, running inside OnGUI, drops expired entries, stacks the rest top to bottom and fades each
 * one over its last 0.6 s. Each entry caches its measured text height, which is remeasured when
 * the width or UI scale changes.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL
{
    // Top-left game messages shown as a small queue further down the left side
    // of the screen.
    internal static class NoticeQueue
    {
        /// <summary>
        /// Kept oldest first; new notices are appended at the end.
        /// </summary>
        private static readonly List<Notice> Notices = new List<Notice>(12);
        /// <summary>
        /// One GUIContent reused for every height measurement.
        /// </summary>
        private static readonly GUIContent Content = new GUIContent();
        private static GUIStyle _style;
        /// <summary>
        /// Starts at -1 so the style is built on the first draw.
        /// </summary>
        private static float _styleScale = -1f;

        internal static void Add(string text, int amount)
        {
            Add(text, amount, null);
        }

        internal static void Add(string text, int amount, Sprite icon)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            // When the list is at the limit, the oldest entry is removed first. With a limit of 5
            // and 5 shown, a sixth message pushes out the first. Only one is removed per add.
            if (Notices.Count >= Mathf.Clamp(Cfg.NotificationMax.Value, 1, 12)) Notices.RemoveAt(0);
            // A localized text with amount 3 gets " x3" appended; amounts of 0 or 1 add nothing.
            string line = amount > 1 ? GameAccess.Localize(text) + " x" + amount : GameAccess.Localize(text);
            Notices.Add(new Notice
            {
                Text = line,
                Icon = icon,
                Until = Time.unscaledTime + Mathf.Clamp(Cfg.NotificationSeconds.Value, 1, 30)
            });
        }

        // Drawn and aged only on repaint events, and not while the menu is open.
        internal static void Draw()
        {
            if (Cfg.LeftSideNotifications == null || !Cfg.LeftSideNotifications.Value || Player.m_localPlayer == null) return;
            bool paused = Menu.IsVisible();
            // Layout and input events are skipped, so expiry and drawing happen once per frame.
            // While the menu is open nothing is drawn, but expiry runs on unscaled time, so
            // messages can lapse unseen.
            if (Event.current.type != EventType.Repaint || paused) return;
            float now = Time.unscaledTime;
            for (int i = Notices.Count - 1; i >= 0; i--)
                if (Notices[i].Until <= now) Notices.RemoveAt(i);
            if (Notices.Count == 0) return;
            float scale = QolUi.Scale;
            if (_style == null || _styleScale != scale)
            {
                _styleScale = scale;
                _style = new GUIStyle(GUI.skin.label);
                _style.fontSize = Mathf.RoundToInt(15f * scale);
                _style.fontStyle = FontStyle.Bold;
                // Heights are measured again with the new style.
                for (int i = 0; i < Notices.Count; i++) Notices[i].Width = -1f;
                _style.normal.textColor = new Color(0.96f, 0.9f, 0.78f);
                _style.wordWrap = true;
                _style.richText = true;
            }
            // 32% of the screen width, kept between 280 and 620 scaled pixels, minus a 14-pixel
            // margin. For example, a 1920-wide screen at scale 1 gives 614.4 − 14 = 600.4.
            float boxWidth = Mathf.Clamp(Screen.width * 0.32f, 280f * scale, 620f * scale) - 14f * scale;
            float left = 29f * scale;
            float icon = 20f * scale;
            float y = Screen.height * 0.33f;
            for (int i = 0; i < Notices.Count; i++)
            {
                Notice n = Notices[i];
                bool hasIcon = n.Icon != null && n.Icon.texture != null;
                float iconSlot = hasIcon ? 24f * scale : 0f;
                float textWidth = boxWidth - iconSlot;
                // Height is measured again only when the available width changes, which includes
                // the -1 reset after a style rebuild.
                if (n.Width != textWidth)
                {
                    n.Width = textWidth;
                    Content.text = n.Text;
                    // At least 22 scaled pixels, so short single lines keep even spacing.
                    n.Height = Mathf.Max(22f * scale, _style.CalcHeight(Content, textWidth));
                }
                // Opacity falls linearly over the last 0.6 s; with 0.3 s left it is 0.5.
                float alpha = Mathf.Clamp01((n.Until - now) / 0.6f);
                Color prev = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, alpha);
                // The item's own sprite at the left of its message.
                if (hasIcon)
                {
                    Rect ir = n.Icon.textureRect;
                    Texture2D it = n.Icon.texture;
                    // Converts the sprite's pixel rect into 0–1 texture coordinates, so only the
                    // sprite's own area of its texture is drawn.
                    Rect coords = new Rect(ir.x / it.width, ir.y / it.height, ir.width / it.width, ir.height / it.height);
                    GUI.DrawTextureWithTexCoords(new Rect(left, y + scale, icon, icon), it, coords, true);
                }
                // Dark shadow first, then the text on top.
                Rect textRect = new Rect(left + iconSlot, y, textWidth, n.Height);
                // The shadow colour is set on the shared style only for the shadow pass and
                // restored right after.
                Color keep = _style.normal.textColor;
                _style.normal.textColor = new Color(0f, 0f, 0f, 0.8f * alpha);
                GUI.Label(new Rect(textRect.x + 1.5f, textRect.y + 1.5f, textRect.width, textRect.height), n.Text, _style);
                _style.normal.textColor = keep;
                GUI.Label(textRect, n.Text, _style);
                GUI.color = prev;
                // The next entry starts 4 scaled pixels below this one's measured height.
                y += n.Height + 4f * scale;
            }
        }

        private sealed class Notice
        {
            internal string Text;
            internal float Until;
            internal float Height;
            internal Sprite Icon;
            /// <summary>
            /// -1 marks the height as not yet measured.
            /// </summary>
            internal float Width = -1f;
        }
    }

    // Messages the skill display hides are dropped; top-left messages go to the
    // queue when it is enabled.
    [HarmonyPatch(typeof(MessageHud), "ShowMessage")]
    internal static class NoticeQueueMessagePatch
    {
        private static bool Prefix(MessageHud.MessageType type, string text, int amount, Sprite icon)
        {
            // If the hide check throws, the error is swallowed and the message goes on as normal.
            try { if (SkillProgress.HideGameMessage(text)) return false; } catch { }
            if (Cfg.LeftSideNotifications == null || !Cfg.LeftSideNotifications.Value ||
                type != MessageHud.MessageType.TopLeft) return true;
            NoticeQueue.Add(text, amount, icon);
            // Returning false skips the game's own display of the message.
            return false;
        }
    }
}
