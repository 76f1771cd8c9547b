using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // One container scan per rebuild ({item name -> totals by quality, 1..15}) instead of a scan for
    // every CountItems call. The cache is shared across the many invocations during one crafting/build
    // screen and is keyed on ContainerRegistry.Version; the 2 s max-age only covers items appearing
    // inside still-open GUI containers (no event fires for those).
    internal sealed class NearbyCounts
    {
        // While set, containers the player cannot read yet are skipped instead of counted.
        internal static bool Strict;
        internal static bool StrictWaited;   // a read met a not-yet-readable container: show the notice
        // Higher qualities are clamped into the top tier.
        private const int MaxQuality = 15;

        /// <summary>
        /// Row layout: index 0 holds the total over all qualities and index q the total at quality
        /// q, so each row has MaxQuality + 1 entries.
        /// </summary>
        private readonly Dictionary<string, int[]> _counts = new Dictionary<string, int[]>(StringComparer.Ordinal); // [0] = total, [q] = total at quality q
        private readonly List<Container> _containers = new List<Container>(32);
        /// <summary>
        /// Row arrays are cleared and reused between rebuilds, so a rebuild does not allocate new
        /// ones.
        /// </summary>
        private readonly Stack<int[]> _pool = new Stack<int[]>();
        private readonly HashSet<string> _kept = new HashSet<string>(StringComparer.Ordinal);   // shared names already shown once
        private float _range = -1f;
        /// <summary>
        /// -1 never equals a real version, so Invalidate always forces the next Ensure to rebuild.
        /// </summary>
        private int _version = -1;
        private int _cfgVersion = -1;   // Cfg.Version when counted: a config change (keep-one) recounts
        private int _worldLevel = -1;  // Game.m_worldLevel when counted
        private Vector3 _center;
        private bool _strict;          // Strict when counted
        /// <summary>
        /// The start value of -100 makes the first call rebuild at once.
        /// </summary>
        private float _builtAt = -100f;   // recount at most every 2 s even when nothing changed (items appearing in open GUI containers)

        internal static readonly NearbyCounts Craft = new NearbyCounts();
        internal static readonly NearbyCounts Build = new NearbyCounts();

        internal void Invalidate() { _version = -1; }
        internal static void InvalidateAll() { Craft.Invalidate(); Build.Invalidate(); }

        internal int Get(Player player, float range, string name, int quality)
        {
            if (player == null || string.IsNullOrEmpty(name)) return 0;
            Ensure(player, range);
            int[] row;
            if (!_counts.TryGetValue(name, out row)) return 0;
            // A negative quality means any quality and returns the total.
            if (quality < 0) return row[0];
            // A quality of 0 or above 15 returns 0. Items above 15 are added into row 15 at build
            // time, so asking for row 15 also returns them.
            return quality >= 1 && quality <= MaxQuality ? row[quality] : 0;
        }

        // Rebuilds only when something actually changed (a dirty inventory, registry churn, a player
        // moved by 1 m or more, a range change) or 2 s have passed for items appearing in open GUI containers.
        private void Ensure(Player player, float range)
        {
            Vector3 me = player.transform.position;
            float now = Time.time;
            // The world level counts as much as the version: moving between worlds of different level
            // spawns no storage container, so the registry alone would leave the counts stale.
            if (_version == ContainerRegistry.Version && _cfgVersion == Cfg.Version && _worldLevel == Game.m_worldLevel
                && Mathf.Approximately(_range, range) && (me - _center).sqrMagnitude < 1f && now - _builtAt < 2f && _strict == Strict) return;
            _version = ContainerRegistry.Version;
            _cfgVersion = Cfg.Version;
            _worldLevel = Game.m_worldLevel;
            _range = range;
            _center = me;
            _builtAt = now;
            _strict = Strict;
            // Every row is cleared before it goes back to the pool, so the next rebuild starts
            // from zero.
            foreach (KeyValuePair<string, int[]> kv in _counts) { Array.Clear(kv.Value, 0, kv.Value.Length); _pool.Push(kv.Value); } // recycle the row arrays
            _counts.Clear();

            ContainerRegistry.Query(me, range, false, player.GetPlayerID(), _containers);
            bool keepOne = Cfg.CraftKeepOne != null && Cfg.CraftKeepOne.Value;
            for (int i = 0; i < _containers.Count; i++)
            {
                // Cleared for each container, so keep-one holds back one of each item per
                // container. For example, two chests each with 5 wood count as 8.
                if (keepOne) _kept.Clear();   // resources are per container: keep one of EACH item, not one in total
                // Unready containers are skipped only in strict mode; outside it they are counted
                // as they are.
                if (Strict && !ContainerRegistry.PlayerReady(_containers[i])) { StrictWaited = true; continue; }
                Inventory inv = _containers[i].GetInventory();
                if (inv == null) continue;   // a chest can be mid-clone: never treat "no inventory" as "holds nothing"
                List<ItemDrop.ItemData> items = inv.GetAllItems();
                for (int j = 0; j < items.Count; j++)
                {
                    ItemDrop.ItemData it = items[j];
                    if (it == null || it.m_shared == null) continue;
                    if (it.m_worldLevel < Game.m_worldLevel) continue;   // items from a lower world level are not counted
                    int[] row;
                    if (!_counts.TryGetValue(it.m_shared.m_name, out row))
                    {
                        row = _pool.Count > 0 ? _pool.Pop() : new int[MaxQuality + 1];
                        _counts[it.m_shared.m_name] = row;
                    }
                    int n = it.m_stack;
                    // Only the first stack of an item in each container gives up one, so a second
                    // stack counts in full.
                    if (keepOne && _kept.Add(it.m_shared.m_name)) n--;   // one per item stays in the chest and is not counted
                    row[0] += n;
                    // Quality is clamped at 15; a quality of 0 adds only to the total, not to any
                    // tier.
                    int q = Mathf.Clamp(it.m_quality, 0, MaxQuality);
                    if (q > 0) row[q] += n;
                }
            }
            _containers.Clear();
        }
    }

    // Counts containers first, then our own loose inventory, so the crafting screen shows true totals.
    // Applies to crafting stations and to building; everything keeps working with the mod disabled.
    internal static class CraftingSystem
    {
        internal static readonly MethodInfo CountItemsMethod = AccessTools.Method(typeof(Inventory), "CountItems", new Type[] { typeof(string), typeof(int), typeof(bool) });
        // HaveItem(name, matchWorldLevel), redirected for the build check.
        internal static readonly MethodInfo HaveItemMethod = AccessTools.Method(typeof(Inventory), "HaveItem", new Type[] { typeof(string), typeof(bool) });

        /// <summary>
        /// ThreadStatic: each thread has its own flag.
        /// </summary>
        [ThreadStatic] internal static bool Building;    // crafting and building share HaveRequirementItems/SetupRequirement; only UpdatePlacement enters the build branch
        [ThreadStatic] internal static bool SetupCraft;  // the `craft` flag of the SetupRequirement currently running

        public static int CountForCraft(Inventory inv, string name, int quality, bool matchWorldLevel)
        {
            // The result always includes the inventory's own count; container totals are only
            // added for the local player's inventory.
            int have = inv.CountItems(name, quality, matchWorldLevel);
            if (!Cfg.CraftFromContainers.Value) return have;
            Player p = Player.m_localPlayer;
            if (p == null || inv != p.GetInventory()) return have;
            return have + NearbyCounts.Craft.Get(p, Cfg.CraftingRange.Value, name, quality);
        }

        public static int CountForBuild(Inventory inv, string name, int quality, bool matchWorldLevel)
        {
            int have = inv.CountItems(name, quality, matchWorldLevel);
            if (!Cfg.BuildFromContainers.Value) return have;
            Player p = Player.m_localPlayer;
            if (p == null || inv != p.GetInventory()) return have;
            return have + NearbyCounts.Build.Get(p, Cfg.BuildingRange.Value, name, quality);
        }

        // Lets the build check pass when the item is only held in nearby containers.
        public static bool HaveItemForBuild(Inventory inv, string name, bool matchWorldLevel)
        {
            bool have = inv.HaveItem(name, matchWorldLevel);
            if (have) return true;
            if (!Cfg.BuildFromContainers.Value) return false;
            Player p = Player.m_localPlayer;
            if (p == null || inv != p.GetInventory()) return false;
            // Build counts are asked for with quality -1, that is any quality.
            return NearbyCounts.Build.Get(p, Cfg.BuildingRange.Value, name, -1) > 0;
        }

        public static int CountForSetup(Inventory inv, string name, int quality, bool matchWorldLevel)
        {
            // SetupCraft comes from the prefix of the SetupRequirement call that is running.
            return SetupCraft ? CountForCraft(inv, name, quality, matchWorldLevel) : CountForBuild(inv, name, quality, matchWorldLevel);
        }

        internal static IEnumerable<CodeInstruction> Redirect(IEnumerable<CodeInstruction> instructions, string where, MethodInfo countTarget, MethodInfo haveTarget)
        {
            int replaced = 0;
            foreach (CodeInstruction ins in instructions)
            {
                // Turns the instance call into a static call with the same stack layout: the
                // Inventory receiver becomes the first argument of the redirect target.
                if (countTarget != null && ins.Calls(CountItemsMethod)) { ins.opcode = System.Reflection.Emit.OpCodes.Call; ins.operand = countTarget; replaced++; }
                else if (haveTarget != null && HaveItemMethod != null && ins.Calls(HaveItemMethod)) { ins.opcode = System.Reflection.Emit.OpCodes.Call; ins.operand = haveTarget; replaced++; }
                yield return ins;
            }
            // When nothing was replaced the screen keeps vanilla counts; the warning is written on
            // every patch run that finds nothing.
            if (replaced == 0) Plugin.Warn("Nearby materials: no item count found in " + where + " (game update?). That screen keeps vanilla counts.");
        }

        // The crafting screen counts containers, but the actual consumption only took loose inventory,
        // so every crafting item fell through for missing materials. Consumes the need, loose first,
        // then containers in registry order: order is irrelevant because only the total is checked.
        private struct Need { internal string Name; internal int Amount; }
        /// <summary>
        /// Reset at the start of every Consume, so the value read in the catch belongs to the
        /// current attempt.
        /// </summary>
        internal static bool ConsumedAny;   // did this attempt remove anything? a failed one must not be retried (it would charge twice)
        private static readonly List<Container> Containers = new List<Container>(32);
        private static readonly List<Need> Needs = new List<Need>(8);

        internal static bool Consume(Player player, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
        {
            ConsumedAny = false;
            bool building = Building;
            bool enabled = building ? Cfg.BuildFromContainers.Value : Cfg.CraftFromContainers.Value;
            // Returning true lets the vanilla consumption run.
            if (!enabled || player == null || requirements == null || player != Player.m_localPlayer) return true;

            Inventory inv = player.GetInventory();
            CraftingStation station = player.GetCurrentCraftingStation();
            Needs.Clear();
            bool enough = true;
            for (int i = 0; i < requirements.Length; i++)
            {
                Piece.Requirement r = requirements[i];
                if (r == null) continue;
                // At a station, only the resources whose upgrader flag matches the station are
                // charged.
                if (station != null && station.m_upgrader != r.m_upgraderResource) continue;   // upgrade vs recipe resources
                if (station == null && r.m_upgraderResource) continue;
                if (r.m_resItem == null) continue;
                int need = r.GetAmount(qualityLevel) * multiplier;
                if (need <= 0) continue;
                string sharedName = r.m_resItem.m_itemData.m_shared.m_name;
                Needs.Add(new Need { Name = sharedName, Amount = need });
                // The checks before vanilla runs use only the loose inventory at itemQuality, with
                // the world level matched.
                if (inv.CountItems(sharedName, itemQuality, true) < need) enough = false;
            }
            if (enough) return true;   // the vanilla check passed: consume normally

            float range = building ? Cfg.BuildingRange.Value : Cfg.CraftingRange.Value;
            // Query excludes chests locked by others. The order does not matter because only the
            // total has to be reached.
            ContainerRegistry.Query(player.transform.position, range, false, player.GetPlayerID(), Containers);  // excludes chests locked by someone else: never consume from them
            for (int n = 0; n < Needs.Count; n++)
            {
                Need need = Needs[n];
                int remaining = need.Amount;
                // Loose inventory pays first; containers only give what is still missing.
                int take = Mathf.Min(remaining, inv.CountItems(need.Name, itemQuality, true));
                if (take > 0) { inv.RemoveItem(need.Name, take, itemQuality, true); ConsumedAny = true; remaining -= take; }
                for (int ci = 0; ci < Containers.Count && remaining > 0; ci++)
                {
                    Container cc = Containers[ci];
                    Inventory cinv = cc.GetInventory();
                    // Keep-one here matches the counting in NearbyCounts, so no more is taken than
                    // was shown.
                    int keep = Cfg.CraftKeepOne != null && Cfg.CraftKeepOne.Value ? 1 : 0;   // the same keep-one rule the counts use: consume what was counted, not one item more
                    if (cinv == null || cinv.CountItems(need.Name, itemQuality, true) <= keep) continue;
                    // Prepare the write BEFORE charging; a chest that cannot be written is skipped.
                    if (!ContainerRegistry.PrepareWrite(cc)) continue;
                    int give = Mathf.Min(remaining, cinv.CountItems(need.Name, itemQuality, true) - keep);
                    if (give <= 0) continue;   // the check above ran before the write was prepared: what it counted may have changed
                    cinv.RemoveItem(need.Name, give, itemQuality, true);
                    ConsumedAny = true;
                    remaining -= give;
                }
                // A shortfall is reported but not undone; what was taken stays taken.
                if (remaining > 0) Plugin.Warn("Materials changed while " + (building ? "building" : "crafting") + ": " + remaining + " x " + need.Name + " could not be taken.");
            }
            Containers.Clear();
            NearbyCounts.InvalidateAll();
            // Returns false so vanilla does not charge the same materials again.
            return false;
        }

        // Rewrites the "have / need" numbers of a requirement element so they include nearby containers;
        // while building, totals that rely on containers pulse.
        internal static void ShowTotals(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int multiplier)
        {
            bool enabled = craft ? Cfg.CraftFromContainers.Value : Cfg.BuildFromContainers.Value;
            if (!enabled || elementRoot == null || req == null || req.m_resItem == null || player == null) return;
            int need = req.GetAmount(quality) * multiplier;
            if (need <= 0) return;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            int count = craft ? CountForCraft(player.GetInventory(), name, -1, true) : CountForBuild(player.GetInventory(), name, -1, true);
            if (!resolved) { resolved = true; tmpType = AccessTools.TypeByName("TMPro.TMP_Text"); tmpText = tmpType != null ? tmpType.GetProperty("text", BindingFlags.Instance | BindingFlags.Public) : null; }
            if (tmpType == null || tmpText == null) return;
            Transform amount = elementRoot.Find("res_amount");
            Component label = amount != null ? amount.GetComponent(tmpType) : null;
            if (label == null) return;

            Inventory loose = player.GetInventory();
            int looseCount = loose.CountItems(name, -1, true);
            // The part of the total that comes from containers; when it is above 0 and the total
            // covers the need while building, the number pulses.
            int fromNearby = Mathf.Max(0, count - looseCount);
            RequirementChestPulse pulse = label.gameObject.GetComponent<RequirementChestPulse>();
            if (!craft && fromNearby > 0 && count >= need)
            {
                if (pulse == null) pulse = label.gameObject.AddComponent<RequirementChestPulse>();
                pulse.Configure(label, tmpText, count + "/" + need);
                return;
            }
            if (pulse != null) { pulse.enabled = false; pulse.ResetState(); }
            // Key layout: count in the high bits and need in the low 24 bits; need is capped at
            // 16777215 and count at 99999999 so the two never overlap.
            long key = ((long)Mathf.Min(count, 99999999) << 24) | (uint)Mathf.Min(need, 16777215);
            string cached;
            if (!TextCache.TryGetValue(key, out cached))
            {
                // Once the cache holds more than 512 entries it is emptied, so its size stays
                // bounded.
                if (TextCache.Count > 512) TextCache.Clear();   // bounded; equal counts map to one entry
                cached = (count >= need ? "<color=#FFFFFF>" : "<color=#FF6666>") + count + "/" + need + "</color>";
                TextCache[key] = cached;
            }
            try { tmpText.SetValue(label, cached, null); } catch { }
        }

        private static readonly Dictionary<long, string> TextCache = new Dictionary<long, string>();
        // TextMeshPro's text type and property, looked up by name once.
        private static bool resolved;
        private static Type tmpType;
        private static PropertyInfo tmpText;
    }

    internal sealed class RequirementChestPulse : MonoBehaviour
    {
        private Component _label;
        private PropertyInfo _textProperty;
        private string _total;
        private float _nextUpdate;

        internal void Configure(Component label, PropertyInfo textProperty, string total)
        {
            _label = label; _textProperty = textProperty; _total = total; enabled = true; Refresh();
        }

        internal void ResetState() { _total = null; }

        private void Update()
        {
            // Stops itself once the label or the total is gone, or building from containers is
            // turned off.
            if (_label == null || _textProperty == null || string.IsNullOrEmpty(_total) || !Cfg.BuildFromContainers.Value) { enabled = false; return; }
            if (Time.unscaledTime >= _nextUpdate) Refresh();
        }

        private void Refresh()
        {
            // Rewrites the text at most about every 0.07 s and not every frame.
            _nextUpdate = Time.unscaledTime + 0.07f;
            // wave runs from 0 to 1 and repeats about every 1.26 s (2π / 5).
            float wave = .5f + .5f * Mathf.Sin(Time.unscaledTime * 5f);
            int r = Mathf.RoundToInt(Mathf.Lerp(55f, 125f, wave));
            int g = Mathf.RoundToInt(Mathf.Lerp(180f, 255f, wave));
            int b = Mathf.RoundToInt(Mathf.Lerp(70f, 135f, wave));
            try { _textProperty.SetValue(_label, "<color=#" + r.ToString("X2") + g.ToString("X2") + b.ToString("X2") + ">" + _total + "</color>", null); }
            catch { enabled = false; }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), "HaveRequirementItems")]
    internal static class HaveRequirementItemsPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return CraftingSystem.Redirect(instructions, "Player.HaveRequirementItems", AccessTools.Method(typeof(CraftingSystem), "CountForCraft"), null);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), "HaveRequirements", new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
    internal static class HaveRequirementsPiecePatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return CraftingSystem.Redirect(instructions, "Player.HaveRequirements(Piece)", AccessTools.Method(typeof(CraftingSystem), "CountForBuild"), AccessTools.Method(typeof(CraftingSystem), "HaveItemForBuild"));
        }
    }

    // SetupRequirement draws both crafting (craft == true) and building (craft == false) requirements;
    // the flag picks which nearby count its item counts use, and the totals are rewritten afterwards.
    [HarmonyLib.HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
    internal static class SetupRequirementPatch
    {
        private static void Prefix(bool craft) { CraftingSystem.SetupCraft = craft; }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return CraftingSystem.Redirect(instructions, "InventoryGui.SetupRequirement", AccessTools.Method(typeof(CraftingSystem), "CountForSetup"), null);
        }

        private static void Postfix(bool __result, Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
        {
            // No totals are rewritten when the vanilla SetupRequirement returned false.
            if (!__result) return;
            try { CraftingSystem.ShowTotals(elementRoot, req, player, craft, quality, craftMultiplier); } catch { }
        }
    }

    // Charges nearby containers when the loose inventory alone cannot pay. If that fails after taking
    // part of the materials, vanilla is skipped so nothing is charged twice.
    [HarmonyLib.HarmonyPatch(typeof(Player), "ConsumeResources")]
    internal static class ConsumeResourcesPatch
    {
        private static bool Prefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
        {
            try { return CraftingSystem.Consume(__instance, requirements, qualityLevel, itemQuality, multiplier); }
            catch (Exception e)
            {
                Plugin.Warn("Nearby consumption failed" + (CraftingSystem.ConsumedAny ? " after taking part of the materials; vanilla skipped to avoid charging twice: " : ", using vanilla: ") + e.Message);
                // Vanilla runs only when nothing was taken yet; once part was charged, vanilla is
                // skipped to avoid charging twice.
                return !CraftingSystem.ConsumedAny;
            }
        }
    }

    // Marks everything running inside UpdatePlacement as building.
    [HarmonyLib.HarmonyPatch(typeof(Player), "UpdatePlacement")]
    internal static class UpdatePlacementPatch
    {
        private static void Prefix() { CraftingSystem.Building = true; }
        /// <summary>
        /// The finalizer clears Building even when UpdatePlacement throws.
        /// </summary>
        private static Exception Finalizer(Exception __exception) { CraftingSystem.Building = false; return __exception; }
    }

    // Recipe CHECKS may use counts cached up to two seconds ago. The build check of the local player
    // while placing does a fresh, strict count instead, so it reads what is about to be consumed.
    [HarmonyLib.HarmonyPatch(typeof(Player), "HaveRequirements", new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
    internal static class TryPlaceFreshCountsPatch
    {
        private static void Prefix(Player __instance, Player.RequirementMode mode, out bool __state)
        {
            // __state records whether this call switched on strict mode, so only that call
            // switches it off again.
            __state = CraftingSystem.Building && mode == Player.RequirementMode.CanBuild && __instance == Player.m_localPlayer;
            if (!__state) return;
            NearbyCounts.Strict = true;
            NearbyCounts.StrictWaited = false;
            // Invalidate forces a fresh strict count before the check runs.
            NearbyCounts.Build.Invalidate();
        }
        private static void Postfix(bool __state, bool __result)
        {
            if (!__state) return;
            NearbyCounts.Strict = false;
            // Invalidates again, so the GUI does not keep using counts that skipped unready
            // chests.
            NearbyCounts.Build.Invalidate();
            // A nearby chest that could not be read yet may be why the check failed: say so.
            if (!__result && NearbyCounts.StrictWaited) GameAccess.Message(Translation.T("chests_syncing"));
        }
        // Strict is reset here too, in case the check threw.
        private static Exception Finalizer(bool __state, Exception __exception) { if (__state) NearbyCounts.Strict = false; return __exception; }
    }

    [HarmonyLib.HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class DoCraftingPatch
    {
        private static void Prefix()
        {
            // Strict is switched on for the whole of DoCrafting, and the finalizer always switches
            // it off, exception or not.
            NearbyCounts.Strict = true;   // every HaveRequirementItems check during crafting sees fresh totals
            NearbyCounts.StrictWaited = false;
            NearbyCounts.Craft.Invalidate();
        }
        private static Exception Finalizer(Exception __exception)
        {
            NearbyCounts.Strict = false;
            NearbyCounts.Craft.Invalidate();   // the next GUI check rebuilds the counts
            // A nearby chest that could not be read yet would make crafting fail for no visible reason:
            // tell the player why, once.
            if (NearbyCounts.StrictWaited)
            {
                NearbyCounts.StrictWaited = false;
                GameAccess.Message(Translation.T("chests_syncing"));
            }
            return __exception;
        }
    }
}
