/*
 * Draws boss health as text over the boss bar from the IMGUI pass, once per repaint. It finds the
 * active boss's entry in EnemyHud's private m_huds dictionary, reads that entry's bar component by
 * reflection, and keeps the boss and bar cached until the boss changes or the bar is gone. Health
 * is scaled down by the extra-health factor. The label string and GUIStyle are rebuilt only when
 * their inputs change.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace UltimateQOL
{
    // Numeric boss HP overlaid on the boss bar ("8500 / 8500  (100%)"). Off while the
    // PoBossHp option is set.
    internal static class BossHealthText
    {
        private static readonly FieldInfo HudsField = HarmonyLib.AccessTools.Field(typeof(EnemyHud), "m_huds");
        /// <summary>
        /// Looked up once from the first entry's runtime type, then reused for every later boss.
        /// </summary>
        private static FieldInfo _barField;
        private static GUIStyle _style;
        private static float _styleSize = -1f;

        private static string _text;
        private static int _hp = -1, _max = -1;
        private static Character _boss;
        private static Component _bar;

        internal static bool On => Cfg.HudBossHealth != null && Cfg.HudBossHealth.Value
                                   && (Cfg.PoBossHp == null || !Cfg.PoBossHp.Value);

        internal static void Draw()
        {
            // Only Repaint events draw, so layout and input events do no work and the label is
            // drawn once per frame.
            if (!On || Event.current.type != EventType.Repaint) return;

            EnemyHud hud = EnemyHud.instance;
            if (hud == null || HudsField == null) return;

            Character boss = hud.GetActiveBoss();
            if (boss == null || boss.IsDead()) return;
            // Hidden while the HUD is hidden or the inventory, menu, map or freecam is open.
            if (Hud.IsUserHidden() || InventoryGui.IsVisible() || Menu.IsVisible()
                || Minimap.IsOpen() || AdminFreecam.Active)
                return;

            // If the boss has no entry yet, _bar stays null and the next repaint tries the lookup
            // again.
            if (!ReferenceEquals(boss, _boss) || _bar == null)
            {
                _boss = boss;
                _bar = null;
                IDictionary dict = HudsField.GetValue(hud) as IDictionary;
                object entry = dict != null && dict.Contains(boss) ? dict[boss] : null;
                if (entry == null) return;

                // The text is placed over the boss entry's m_healthSlow bar.
                if (_barField == null)
                    _barField = entry.GetType().GetField("m_healthSlow",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _bar = _barField != null ? _barField.GetValue(entry) as Component : null;
            }

            Component barC = _bar;
            if (barC == null || !barC.gameObject.activeInHierarchy) return;

            if (!QolUi.ScreenRect(barC.transform, out Rect r) || r.width < 20f) return;

            // Shown without the world's extra-health factor.
            float extra = Difficulty.ExtraHealth(true);
            int hp = Mathf.CeilToInt(Mathf.Max(0f, boss.GetHealth() / extra));
            int mx = Mathf.CeilToInt(Mathf.Max(1f, boss.GetMaxHealth() / extra));
            // The string is rebuilt only when a rounded value changes, so a steady bar makes no
            // new strings.
            if (hp != _hp || mx != _max || _text == null)
            {
                _hp = hp;
                _max = mx;
                // Rounding up keeps a living boss above 0%: hp 1 of 8500 gives 0.0118, which
                // becomes 1%.
                int pct = Mathf.Clamp(Mathf.CeilToInt(hp * 100f / mx), 0, 100);
                _text = hp.ToString(System.Globalization.CultureInfo.InvariantCulture) + " / "
                      + mx.ToString(System.Globalization.CultureInfo.InvariantCulture)
                      + "  (" + pct.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%)";
            }

            // The font follows the bar height within 12 px and 22 px times the UI scale: a 30 px
            // bar gives 27, clamped to 22 at scale 1.
            float size = Mathf.Clamp(r.height * 0.9f, 12f, 22f * Mathf.Max(1f, QolUi.Scale));
            if (_style == null || !Mathf.Approximately(size, _styleSize))
            {
                _styleSize = size;
                _style = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold,
                    wordWrap = false,
                    clipping = TextClipping.Overflow,
                    fontSize = Mathf.RoundToInt(size)
                };
                _style.padding = new RectOffset(0, 0, 0, 0);
            }

            // The box is twice the font size tall and centred on the bar, so text taller than a
            // thin bar still fits.
            Rect area = new Rect(r.x, r.center.y - size, r.width, size * 2f);

            Color prev = GUI.color;
            // GUI.color is set to white so an outer tint cannot change either colour, and it is
            // restored afterwards.
            GUI.color = Color.white;
            _style.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
            // A dark copy drawn 1.5 px down and right first works as a drop shadow under the real
            // text.
            GUI.Label(new Rect(area.x + 1.5f, area.y + 1.5f, area.width, area.height), _text, _style);
            _style.normal.textColor = QolUi.HudText;
            GUI.Label(area, _text, _style);
            GUI.color = prev;
        }
    }
}
