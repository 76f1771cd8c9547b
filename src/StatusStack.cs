using BepInEx;
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Moves and scales the status effect list and, when a row count is set, lays the effects out in columns
    /// of that many rows.
    /// </summary>
    internal static class StatusHud
    {
        static readonly FieldInfo ListF = AccessTools.Field(typeof(Hud), "m_statusEffects");
        static readonly FieldInfo RootF = AccessTools.Field(typeof(Hud), "m_statusEffectListRoot");
        static readonly FieldInfo SpaceF = AccessTools.Field(typeof(Hud), "m_statusEffectSpacing");
        static RectTransform _root;
        static Vector2 _rootPos;
        static Vector3 _rootScale = Vector3.one;
        static RectTransform _first;
        static bool _rootChanged;
        static int _version = int.MinValue;
        static int _count = -1;
        static bool _columns;

        internal static void Apply(Hud hud)
        {
            // Every setting must be bound before anything is moved.
            if (hud == null || ListF == null || RootF == null) return;
            if (Cfg.StatusRows == null || Cfg.StatusScale == null || Cfg.StatusOffsetX == null || Cfg.StatusOffsetY == null) return;
            RectTransform root = RootF.GetValue(hud) as RectTransform;
            var list = ListF.GetValue(hud) as System.Collections.Generic.List<RectTransform>;
            if (root == null || list == null) return;

            // A new root, such as after the HUD is rebuilt, captures fresh defaults, so later
            // offsets are applied relative to the game's own position.
            if (root != _root)
            {
                _root = root;
                _rootPos = root.anchoredPosition;
                _rootScale = root.localScale;
                _rootChanged = false;
                _columns = false;
                _version = int.MinValue;
            }

            RectTransform first = list.Count > 0 ? list[0] : null;
            int v = Cfg.Version;
            // Layout is skipped unless the settings version, the effect count or the first effect
            // has changed since the last pass.
            if (v == _version && list.Count == _count && first == _first) return;
            _version = v;
            _count = list.Count;
            _first = first;

            int rows = Cfg.StatusRows.Value;
            int pct = Cfg.StatusScale.Value;
            int ox = Cfg.StatusOffsetX.Value;
            int oy = Cfg.StatusOffsetY.Value;
            bool moved = pct != 100 || ox != 0 || oy != 0;
            if (moved || _rootChanged)
            {
                // Restored when a setting is returned to its default, so turning this off really gives the column back.
                root.anchoredPosition = _rootPos + new Vector2(ox, oy);
                // For example, 150 gives 1.5 times the original scale.
                root.localScale = _rootScale * (pct / 100f);
                // While still moved, the next pass reapplies; after a return to defaults it runs
                // once more and then stops.
                _rootChanged = moved;
            }

            if (rows > 0)
            {
                float step = 0f;
                try { if (SpaceF != null) step = (float)SpaceF.GetValue(hud); } catch { }
                // Effects are laid into columns `rows` tall; each further column begins to the left of the previous one.
                for (int i = 0; i < list.Count; i++)
                {
                    RectTransform t = list[i];
                    if (t == null) continue;
                    // When the game's spacing is 1 or less, the row height plus 2.5 is used.
                    float vstep = step > 1f ? step : t.rect.height + 2.5f;
                    float colWidth = Mathf.Max(t.rect.width, 120f) + 10f;
                    // For example, with rows=3, effect 4 goes to column 1 and row 1, so it sits
                    // one column width to the left and one step down.
                    t.anchoredPosition = new Vector2(-(i / rows) * colWidth, -(i % rows) * vstep);
                }
                _columns = true;
            }
            else if (_columns)
            {
                // Changed from a column count back to 0: let the game rebuild and replace these effects itself.
                _columns = false;
                // Destroying the effects and clearing the list makes the game recreate them in its
                // default layout.
                for (int i = 0; i < list.Count; i++) if (list[i] != null) Object.Destroy(list[i].gameObject);
                list.Clear();
                // -1 forces the next pass to lay out again.
                _count = -1;
            }
        }
    }

    [HarmonyPatch(typeof(Hud), "UpdateStatusEffects")]
    static class StatusHudPatch
    {
        static void Postfix(Hud __instance)
        {
            try { StatusHud.Apply(__instance); } catch { }
        }
    }

    [HarmonyPatch]
    static class SmokeSpawnPatch
    {
        static MethodBase TargetMethod()
        {
            try { return AccessTools.Method(typeof(SmokeSpawner), "Spawn"); }
            catch { return null; }
        }

        static bool Prepare()
        {
            bool ok = TargetMethod() != null;
            // Returning false here makes Harmony skip this patch entirely.
            if (!ok) Plugin.Warn("Less smoke: SmokeSpawner.Spawn was not found in this game version; the option does nothing.");
            return ok;
        }

        // Returns false to skip the original smoke puff when it is further away than the configured distance.
        static bool Prefix(SmokeSpawner __instance)
        {
            try
            {
                if (Cfg.SmokeReduce == null || !Cfg.SmokeReduce.Value) return true;
                int near = Cfg.SmokeNear.Value;
                // A distance of zero or less suppresses every puff, wherever the player is.
                if (near <= 0) return false;                       // 0 = skip every smoke puff
                Player me = Player.m_localPlayer;
                if (me == null || __instance == null) return true;
                Vector3 d = __instance.transform.position - me.transform.position;
                // Squared distances are compared so no square root is needed.
                if (d.sqrMagnitude <= near * (float)near) return true;
                return false;
            }
            catch { return true; }
        }
    }
}
