/*
 * Recolours HUD and minimap text on a half-second timer by reflecting on TMPro's TMP_Text color
 * property. Tick gathers the texts of each status-effect row, the m_gpName and m_gpCooldown texts,
 * both biome labels and the hotbar "amount" texts, then hands each to Paint. Row lookups are
 * cached by instance ID, and the hotbar list is rebuilt only when the hotbar's child layout
 * changes. Original is shared between the two methods: Paint records each text's colour before
 * first tinting it and restores it when the option is off, and Tick clears it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateQOL
{
    // HUD + minimap-corner text colour. Every HUD/minimap text is TMPro and we drive
    // its `color` on a slow timer: custom text colour when on (keeping each text's
    // own alpha), else the original.
    internal static class HudTint
    {
        private static readonly Type TmpType = AccessTools.TypeByName("TMPro.TMP_Text");
        private static readonly PropertyInfo ColorP = TmpType != null ? AccessTools.Property(TmpType, "color") : null;
        private static readonly FieldInfo ListRoot = AccessTools.Field(typeof(Hud), "m_statusEffectListRoot");
        private static readonly FieldInfo GpName = AccessTools.Field(typeof(Hud), "m_gpName");
        private static readonly FieldInfo GpCooldown = AccessTools.Field(typeof(Hud), "m_gpCooldown");
        private static readonly FieldInfo BiomeSmall = AccessTools.Field(typeof(Minimap), "m_biomeNameSmall");
        private static readonly FieldInfo BiomeLarge = AccessTools.Field(typeof(Minimap), "m_biomeNameLarge");
        /// <summary>
        /// Keyed by Unity instance ID; Paint keeps each text's alpha from here and restores from
        /// it.
        /// </summary>
        private static readonly Dictionary<int, Color> Original = new Dictionary<int, Color>();
        /// <summary>
        /// Keyed by row transform instance ID, holding that row's texts minus "TimeText".
        /// </summary>
        private static readonly Dictionary<int, Component[]> RowTexts = new Dictionary<int, Component[]>();
        private static readonly List<Component> BarTexts = new List<Component>(24);
        private static readonly List<Component> Scratch = new List<Component>(8);
        /// <summary>
        /// -1 makes the first pass over a bar rebuild BarTexts.
        /// </summary>
        private static int _barSig = -1;

        private static float _next;
        private static HotkeyBar _bar;
        internal static void Tick()
        {
            float now = Time.unscaledTime;
            if (now < _next)
                return;
            // Set before the early returns, so every path is throttled to one pass per 0.5 s.
            _next = now + 0.5f;
            if (ColorP == null) return;
            bool custom = QolUi.HudTextCustom;
            // When the option is off and nothing was recorded, there is nothing to restore.
            if (!custom && Original.Count == 0) return;
            Hud hud = Hud.instance;
            if (hud == null) return;
            Color want = QolUi.HudText;
            try
            {
                // Status-effect rows. Find their TMPro texts via hierarchy + cache, and SKIP
                // the timer countdown ("TimeText").
                RectTransform list = ListRoot != null ? ListRoot.GetValue(hud) as RectTransform : null;
                if (list != null)
                {
                    for (int i = 0; i < list.childCount; i++)
                    {
                        Transform row = list.GetChild(i);
                        int rid = row.GetInstanceID();
                        if (!RowTexts.TryGetValue(rid, out Component[] texts))
                        {
                            // Dropped wholesale past 64 entries so rows that no longer exist don't
                            // pile up.
                            if (RowTexts.Count > 64) RowTexts.Clear();
                            Component[] all = row.GetComponentsInChildren(TmpType, true);
                            Scratch.Clear();
                            for (int j = 0; j < all.Length; j++)
                            {
                                Component c = all[j];
                                if (c != null && c.gameObject.name != "TimeText")
                                    Scratch.Add(c);
                            }
                            // ToArray copies the entries, so Scratch can be cleared and reused for
                            // the next row.
                            texts = Scratch.ToArray();
                            Scratch.Clear();
                            RowTexts[rid] = texts;
                        }
                        for (int j = 0; j < texts.Length; j++)
                            Paint(texts[j], custom, want);
                    }
                }
                Paint(GpName != null ? GpName.GetValue(hud) as Component : null, custom, want);
                Paint(GpCooldown != null ? GpCooldown.GetValue(hud) as Component : null, custom, want);

                Minimap map = Minimap.instance;
                if (map != null)
                {
                    Paint(BiomeSmall != null ? BiomeSmall.GetValue(map) as Component : null, custom, want);
                    Paint(BiomeLarge != null ? BiomeLarge.GetValue(map) as Component : null, custom, want);
                }

                // Hotbar item-amount counts live per slot.
                if (_bar == null)
                {
                    _bar = hud.GetComponentInChildren<HotkeyBar>(true);
                    // A newly found bar must be scanned, so the signature is reset.
                    _barSig = -1;
                }
                if (_bar != null)
                {
                    // Folds slot count and each slot's child count into one number. For example, 2
                    // slots with 3 and 4 children give 2, then 2*31+3=65, then 65*31+4=2019.
                    int sig = _bar.transform.childCount;
                    for (int i = 0; i < _bar.transform.childCount; i++)
                        sig = sig * 31 + _bar.transform.GetChild(i).childCount;
                    // Only a change in this layout signature triggers a rescan for "amount" texts.
                    if (sig != _barSig)
                    {
                        _barSig = sig;
                        BarTexts.Clear();
                        foreach (Component c in _bar.GetComponentsInChildren(TmpType, true))
                            if (c != null && c.gameObject.name == "amount") BarTexts.Add(c);
                    }
                    for (int i = 0; i < BarTexts.Count; i++)
                        Paint(BarTexts[i], custom, want);
                }
            }
            catch { }
            // When off, the restore pass has just run, so the recorded colours are dropped. Over
            // 2000 entries they are also dropped, and Paint re-records current colours next pass.
            if (!custom || Original.Count > 2000) Original.Clear();
        }

        private static void Paint(Component tmp, bool custom, Color want)
        {
            if (tmp == null) return;
            try
            {
                int id = tmp.GetInstanceID();
                Color cur = (Color)ColorP.GetValue(tmp, null);
                if (custom)
                {
                    // Records the colour only on first sight, before any tint is applied.
                    if (!Original.ContainsKey(id)) Original[id] = cur;
                    // Only RGB comes from the setting, so each text keeps its own transparency.
                    Color target = new Color(want.r, want.g, want.b, Original[id].a);
                    // Writes only when the colour differs, avoiding a setter call every pass.
                    if (cur != target) ColorP.SetValue(tmp, target, null);
                }
                else
                {
                    // Texts never tinted have no entry and are left as they are.
                    if (Original.TryGetValue(id, out Color orig) && cur != orig)
                        ColorP.SetValue(tmp, orig, null);
                }
            }
            catch { }
        }
    }
}
