/*
 * Lets the local player open a nearby tombstone with a configured key, and shows a status icon
 * while one is in reach. TombStone.Awake passes each tombstone to Add, which keeps the loaded
 * list. Tick picks the nearest usable tombstone within Reach, scanning more often the closer one
 * is, and calls Take when the key is pressed. While Near is set, the Hud patch adds the shared
 * TombHint from Hint, whose name and key text are rebuilt when the language or key binding
 * changes.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class TombReach
    {
        /// <summary>
        /// In metres; distances are compared as squares.
        /// </summary>
        internal const float Reach = 3.2f;
        static readonly List<TombStone> Loaded = new List<TombStone>(4);
        static TombStone _near;
        /// <summary>
        /// Unscaled time of the next scan in Tick; 0 forces a scan on the next call.
        /// </summary>
        static float _next;
        /// <summary>
        /// Language version and key text last written into the hint, so the hint text is rebuilt
        /// only when one of them changes.
        /// </summary>
        static int _hintLang = -1;
        static string _combo = "";
        static TombHint _hint;
        /// <summary>
        /// Earliest time to retry loading the icon after a failed attempt.
        /// </summary>
        static float _iconTry;
        /// <summary>
        /// Reflected Minimap sprite getter that takes a pin type; when it is null, Icon falls back
        /// to status-effect icons.
        /// </summary>
        static readonly MethodInfo PinSprite = AccessTools.Method(
            typeof(Minimap), "GetSprite", new System.Type[] { typeof(Minimap.PinType) });

        internal static bool On { get { return Cfg.TombReach != null && Cfg.TombReach.Value; } }
        internal static TombStone Near { get { return _near; } }

        internal static void Add(TombStone t)
        {
            // Destroyed entries are pruned here as well as in Tick, and the next Tick scans at
            // once.
            if (t == null || Loaded.Contains(t)) return;
            for (int i = Loaded.Count - 1; i >= 0; i--)
                if (Loaded[i] == null) Loaded.RemoveAt(i);
            Loaded.Add(t);
            _next = 0f;
        }

        internal static void Tick()
        {
            if (Loaded.Count == 0) { _near = null; return; }
            if (!On) { _near = null; return; }
            Player me = Player.m_localPlayer;
            if (me == null || me.IsDead()) { _near = null; return; }
            float now = Time.unscaledTime;
            if (me.IsTeleporting()) _next = 0f;
            // The key is checked every frame, ahead of the throttle, against the tombstone found
            // by the last scan.
            if (_near != null && Pressed()) Take(me);
            if (now < _next) return;
            Vector3 at = me.transform.position;
            long me_id = me.GetPlayerID();
            float best = float.MaxValue;
            TombStone hit = null;
            // Walks the list back to front so destroyed entries can be removed in place.
            for (int i = Loaded.Count - 1; i >= 0; i--)
            {
                TombStone t = Loaded[i];
                if (t == null) { Loaded.RemoveAt(i); continue; }
                if (!Allowed(t, me_id)) continue;
                float d = (t.transform.position - at).sqrMagnitude;
                if (d < best) { best = d; hit = t; }
            }
            if (hit != null && best <= Reach * Reach)
            {
                _near = hit; _next = now + 0.25f; return;
            }
            _near = null;
            // Out of reach, the next scan waits one second for every ten metres beyond reach, kept
            // between 0.25 and 5 seconds. Example: a nearest tombstone at 23.2 m gives a gap of 20
            // and a 2 second wait; with no usable tombstone, the gap of 50 gives the full 5
            // seconds.
            float gap = hit != null ? Mathf.Sqrt(best) - Reach : 50f;
            _next = now + Mathf.Clamp(gap / 10f, 0.25f, 5f);
        }

        /// <summary>
        /// With owner-only on, a tombstone needs a valid network view and an owner that is either 0
        /// or this player.
        /// </summary>
        static bool Allowed(TombStone t, long me)
        {
            if (Cfg.TombOwnerOnly == null || !Cfg.TombOwnerOnly.Value) return true;
            ZNetView nv = t.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return false;
            long owner = nv.GetZDO().GetLong(ZDOVars.s_owner, 0L);
            return owner == 0 || owner == me;
        }

        /// <summary>
        /// True on the frame the key goes down, provided no text field holds the keyboard and the
        /// modifier, if one is set, is held.
        /// </summary>
        static bool Pressed()
        {
            if (Cfg.TombReachKey == null) return false;
            KeyCode k = Cfg.TombReachKey.Value;
            if (k == KeyCode.None || !GameAccess.KeyDown(k) || GameAccess.KeyboardBusy())
                return false;
            KeyCode m = Cfg.TombReachModifier != null ? Cfg.TombReachModifier.Value : KeyCode.None;
            return m == KeyCode.None || GameAccess.KeyHeld(m);
        }

        static void Take(Player p)
        {
            TombStone t = _near;
            // Distance is checked again with 1.2 times the squared reach, because the player may
            // have moved since the last scan.
            if (t == null || p.IsTeleporting() ||
                (t.transform.position - p.transform.position).sqrMagnitude > Reach * Reach * 1.2f)
                return;
            try { t.Interact(p, false, false); }
            catch (System.Exception e) { Plugin.Warn("Tombstone within reach: " + e.Message); }
            // Forces a scan on the next Tick.
            _next = 0f;
        }

        /// <summary>
        /// Creates a single TombHint on first use and reuses it on every later call.
        /// </summary>
        internal static StatusEffect Hint()
        {
            if (_hint == null)
            {
                _hint = ScriptableObject.CreateInstance<TombHint>();
                _hint.name = "UltimateQOL_TombstoneNear";
                _hint.m_icon = Icon();
            }
            if (_hint.m_icon == null && Time.unscaledTime >= _iconTry)
            {
                _iconTry = Time.unscaledTime + 5f; _hint.m_icon = Icon();
            }
            string combo = ComboText();
            if (_hintLang != Translation.Version || !string.Equals(combo, _combo))
            {
                _hintLang = Translation.Version; _combo = combo;
                _hint.m_name = Translation.T("pl_tomb_near");
                _hint.Text = combo;
            }
            return _hint;
        }

        /// <summary>
        /// Prefers the minimap death pin sprite, then the icon of either of two named status
        /// effects; returns null when none can be found.
        /// </summary>
        static Sprite Icon()
        {
            try
            {
                if (Minimap.instance != null && PinSprite != null)
                {
                    var s = PinSprite.Invoke(Minimap.instance,
                                             new object[] { Minimap.PinType.Death }) as Sprite;
                    if (s != null) return s;
                }
            }
            catch { }
            try
            {
                if (ObjectDB.instance == null) return null;
                var st = ObjectDB.instance.GetStatusEffect("CorpseRun".GetStableHashCode());
                if (st == null) st = ObjectDB.instance.GetStatusEffect("SoftDeath".GetStableHashCode());
                return st != null ? st.m_icon : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Example: modifier LeftShift with key E gives Shift+E; with no key set, the text is
        /// empty.
        /// </summary>
        static string ComboText()
        {
            KeyCode k = Cfg.TombReachKey != null ? Cfg.TombReachKey.Value : KeyCode.None;
            if (k == KeyCode.None) return "";
            KeyCode m = Cfg.TombReachModifier != null ? Cfg.TombReachModifier.Value : KeyCode.None;
            return m != KeyCode.None ? Short(m) + "+" + k : k.ToString();
        }

        static string Short(KeyCode k)
        {
            if (k == KeyCode.LeftShift || k == KeyCode.RightShift) return "Shift";
            if (k == KeyCode.LeftControl || k == KeyCode.RightControl) return "Ctrl";
            if (k == KeyCode.LeftAlt || k == KeyCode.RightAlt) return "Alt";
            return k.ToString();
        }
    }

    /// <summary>
    /// Status effect whose icon text shows the key combination set by Hint.
    /// </summary>
    internal sealed class TombHint : StatusEffect
    {
        internal string Text = "";
        public override string GetIconText() { return Text; }
    }

    [HarmonyPatch(typeof(TombStone), "Awake")]
    internal static class TombReachAddPatch
    {
        static void Postfix(TombStone __instance) { TombReach.Add(__instance); }
    }

    [HarmonyPatch(typeof(Hud), "UpdateStatusEffects")]
    internal static class TombReachStatusPatch
    {
        /// <summary>
        /// Adds the hint to the list the HUD is about to process, but only while a tombstone is in
        /// reach.
        /// </summary>
        static void Prefix(List<StatusEffect> __0)
        {
            if (TombReach.Near == null || __0 == null) return;
            try { __0.Add(TombReach.Hint()); } catch { }
        }
    }
}
