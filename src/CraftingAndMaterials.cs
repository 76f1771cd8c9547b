/*
 * Lets crafting and building count and spend materials held in nearby containers. Transpilers swap
 * the Inventory.CountItems and HaveItem calls in the game's requirement checks and requirement
 * rows for the static Count and Have methods here. For the local player's own inventory, those
 * methods add NearbyCounts totals. The ConsumeResources prefix calls Consume, which lets vanilla
 * pay when the inventory covers every need; otherwise Consume pays from the inventory first and
 * then from containers. Flags set by the UpdatePlacement and SetupRequirement patches tell the
 * shared methods whether a call belongs to building or crafting. ShowTotals rewrites each
 * requirement label as total/need.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class CraftingSystem
    {
        /// <summary>
        /// Thread-static and set only for the length of Player.UpdatePlacement, so Consume picks
        /// building settings and the ConsumeResources prefix leaves CraftConsumed alone inside it.
        /// </summary>
        [ThreadStatic] internal static bool Building;
        /// <summary>
        /// Set by the ConsumeResources prefix outside building, cleared by the DoCrafting prefix,
        /// and read by the DoCrafting finalizer.
        /// </summary>
        internal static bool CraftConsumed;
        /// <summary>
        /// Copy of SetupRequirement's craft argument, read by CountForSetup during that call.
        /// </summary>
        [ThreadStatic] internal static bool SetupCraft;
        /// <summary>
        /// True once Consume has removed anything; after an exception, the ConsumeResources prefix
        /// uses it to decide whether vanilla may still run.
        /// </summary>
        internal static bool ConsumedAny;
        /// <summary>
        /// Set after the first TMP_Text lookup, so a failed lookup is not repeated.
        /// </summary>
        private static bool _tmpResolved;
        private static Type _tmpType;
        private static System.Reflection.PropertyInfo _tmpText;

        /// <summary>
        /// Resolved by exact signature, so only this overload is swapped.
        /// </summary>
        internal static readonly System.Reflection.MethodInfo CountItemsMethod =
            AccessTools.Method(typeof(Inventory), "CountItems", new Type[] { typeof(string), typeof(int), typeof(bool) });

        internal static readonly System.Reflection.MethodInfo HaveItemMethod =
            AccessTools.Method(typeof(Inventory), "HaveItem", new Type[] { typeof(string), typeof(bool) });

        /// <summary>
        /// Takes the inventory first and then the instance method's arguments in the same order, so
        /// a call to the instance method can be retargeted to this static one with the stack
        /// unchanged. Nearby totals are added only to the local player's own inventory; any other
        /// inventory keeps its plain count.
        /// </summary>
        public static int CountForCraft(Inventory inv, string name, int quality, bool matchWorldLevel)
        {
            int n = inv.CountItems(name, quality, matchWorldLevel);
            if (!Cfg.CraftFromContainers.Value) return n;
            Player p = Player.m_localPlayer;
            if (p == null || inv != p.GetInventory()) return n;
            return n + NearbyCounts.Craft.Get(p, Cfg.CraftingRange.Value, name, quality);
        }

        public static int CountForBuild(Inventory inv, string name, int quality, bool matchWorldLevel)
        {
            int n = inv.CountItems(name, quality, matchWorldLevel);
            if (!Cfg.BuildFromContainers.Value) return n;
            Player p = Player.m_localPlayer;
            if (p == null || inv != p.GetInventory()) return n;
            return n + NearbyCounts.Build.Get(p, Cfg.BuildingRange.Value, name, quality);
        }

        /// <summary>
        /// The nearby check passes -1 as quality; with the setting off, or for any other inventory,
        /// the plain HaveItem result is returned.
        /// </summary>
        public static bool HaveItemForBuild(Inventory inv, string name, bool matchWorldLevel)
        {
            if (inv.HaveItem(name, matchWorldLevel)) return true;
            if (!Cfg.BuildFromContainers.Value) return false;
            Player p = Player.m_localPlayer;
            if (p == null || inv != p.GetInventory()) return false;
            return NearbyCounts.Build.Get(p, Cfg.BuildingRange.Value, name, -1) > 0;
        }

        public static int CountForSetup(Inventory inv, string name, int quality, bool matchWorldLevel)
        {
            // SetupRequirement serves both crafting and building rows, so the flag from its prefix
            // selects which range and setting apply.
            return SetupCraft ? CountForCraft(inv, name, quality, matchWorldLevel)
                              : CountForBuild(inv, name, quality, matchWorldLevel);
        }

        /// <summary>
        /// Rewrites each matching call in place and yields instructions lazily, so the count is
        /// complete only after Harmony has read the whole stream. If no call was replaced, the
        /// patched method keeps vanilla counts and a warning names it.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Redirect(IEnumerable<CodeInstruction> instructions, string where,
                                                              System.Reflection.MethodInfo countTarget,
                                                              System.Reflection.MethodInfo haveTarget)
        {
            int replaced = 0;
            foreach (CodeInstruction inst in instructions)
            {
                if (countTarget != null && inst.Calls(CountItemsMethod))
                {
                    // Call instead of Callvirt, because the target is static.
                    inst.opcode = System.Reflection.Emit.OpCodes.Call;
                    inst.operand = countTarget;
                    replaced++;
                }
                else if (haveTarget != null && HaveItemMethod != null && inst.Calls(HaveItemMethod))
                {
                    inst.opcode = System.Reflection.Emit.OpCodes.Call;
                    inst.operand = haveTarget;
                    replaced++;
                }

                yield return inst;
            }

            if (replaced == 0)
                Plugin.Warn("Nearby materials: no item count found in " + where + " (game update?). That screen keeps vanilla counts.");
        }

        /// <summary>
        /// Reused across calls; Needs is cleared at the start of Consume and Containers in its
        /// finally block.
        /// </summary>
        private static readonly List<Container> Containers = new List<Container>(32);
        private static readonly List<Need> Needs = new List<Need>(8);

        private struct Need
        {
            internal string Name;
            internal int Amount;
        }

        /// <summary>
        /// Returns true to let vanilla ConsumeResources run, which happens when the feature is off,
        /// the player is not the local one, or the inventory alone covers every requirement.
        /// Otherwise it pays itself and returns false. Needs are gathered before anything is
        /// removed, so a shortfall is known before any item moves.
        /// </summary>
        internal static bool Consume(Player player, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
        {
            ConsumedAny = false;
            bool building = Building;
            if (!(building ? Cfg.BuildFromContainers.Value : Cfg.CraftFromContainers.Value)
                || player == null || requirements == null || player != Player.m_localPlayer) return true;
            Inventory own = player.GetInventory();
            CraftingStation station = player.GetCurrentCraftingStation();

            Needs.Clear();
            bool enough = true;
            for (int i = 0; i < requirements.Length; i++)
            {
                Piece.Requirement r = requirements[i];
                if (r == null) continue;
                // With a station, only requirements whose upgrader flag matches the station's are
                // paid; with no station, upgrader resources are skipped.
                if (station != null) { if (station.m_upgrader != r.m_upgraderResource) continue; }
                else if (r.m_upgraderResource) continue;
                if (r.m_resItem == null) continue;
                // Example: 3 per craft with multiplier 2 gives 6; zero or negative amounts are
                // dropped.
                int need = r.GetAmount(qualityLevel) * multiplier;
                if (need <= 0) continue;
                string name = r.m_resItem.m_itemData.m_shared.m_name;
                Needs.Add(new Need { Name = name, Amount = need });
                // One short requirement is enough to switch to container payment for all of them.
                if (own.CountItems(name, itemQuality) < need) enough = false;
            }

            if (enough) return true;

            float range = building ? Cfg.BuildingRange.Value : Cfg.CraftingRange.Value;
            ContainerRegistry.Query(player.transform.position, range, false, player.GetPlayerID(), Containers);
            if (ActionLog.On) ActionLog.Add("consume", (building ? "build" : "craft")
                + " | own inventory is not enough, taking from containers | " + Containers.Count + " containers in range "
                + range + " m | keep one: " + (Cfg.CraftKeepOne != null && Cfg.CraftKeepOne.Value));

            // Restored in finally, so the flag returns to its earlier value even if removal
            // throws.
            bool oldImmediate = ContainerRegistry.PlayerImmediate;
            ContainerRegistry.PlayerImmediate = true;
            try
            {
                for (int i = 0; i < Needs.Count; i++)
                {
                    Need need = Needs[i];
                    int amount = need.Amount;
                    StringBuilder log = ActionLog.On ? new StringBuilder(160) : null;
                    // The inventory is drained first, and only the rest is taken from containers.
                    int fromOwn = Mathf.Min(amount, own.CountItems(need.Name, itemQuality));
                    if (fromOwn > 0) { own.RemoveItem(need.Name, fromOwn, itemQuality); ConsumedAny = true; amount -= fromOwn; }

                    int keepOne = Cfg.CraftKeepOne != null && Cfg.CraftKeepOne.Value ? 1 : 0;

                    // Pass 0 uses only containers that IsReady reports as ready and pass 1 only
                    // the others, so ready containers are spent first; within a pass, the Query
                    // order is kept.
                    for (int pass = 0; pass < 2 && amount > 0; pass++)
                    {
                        for (int ci = 0; ci < Containers.Count && amount > 0; ci++)
                        {
                            Container container = Containers[ci];
                            Inventory inv = container.GetInventory();
                            if (inv == null) continue;
                            int count = inv.CountItems(need.Name, itemQuality);
                            // With keep-one on, a container holding exactly one is skipped; with
                            // it off, only empty containers are skipped.
                            if (count <= keepOne)
                            {
                                if (log != null && pass == 0 && count > 0)
                                    log.Append(" [").Append(Where(container, player)).Append(": only ")
                                        .Append(count).Append(", one stays]");
                                continue;
                            }
                            if (ContainerRegistry.IsReady(container) != (pass == 0)) continue;
                            // A container that PrepareWrite refuses keeps its items, and the need
                            // falls to later containers or the second pass.
                            if (!ContainerRegistry.PrepareWrite(container))
                            {
                                if (log != null) log.Append(" [").Append(Where(container, player)).Append(": has ")
                                    .Append(inv.CountItems(need.Name, itemQuality)).Append(", could not be claimed or is busy]");
                                continue;
                            }
                            // Counted again after PrepareWrite. Example: 5 held, keep-one on, 7
                            // still needed → 4 taken, leaving 3 to find.
                            int avail = inv.CountItems(need.Name, itemQuality) - keepOne;
                            int take = Mathf.Min(amount, avail);
                            if (take <= 0) continue;
                            inv.RemoveItem(need.Name, take, itemQuality);
                            ConsumedAny = true;
                            amount -= take;
                            if (log != null) log.Append(" [").Append(Where(container, player)).Append(": took ")
                                .Append(take).Append(']');
                        }
                    }

                    if (log != null) ActionLog.Add("consume", need.Name + " need " + need.Amount
                        + " | from own " + fromOwn + " | missing " + amount
                        + (amount > 0 ? " (NOT PAID IN FULL)" : "") + " |" + (log == null ? null : log.ToString()));
                    bool creative = player.NoCostCheat() || ZoneSystem.instance != null
                        && ZoneSystem.instance.GetGlobalKey(building ? GlobalKeys.NoBuildCost : GlobalKeys.NoCraftCost);
                    // A shortfall is only warned about and nothing is put back; free-cost modes
                    // skip the warning.
                    if (amount > 0 && !creative)
                        Plugin.Warn("Materials changed while " + (building ? "building" : "crafting") + ": "
                                    + amount + " x " + need.Name + " could not be taken.");
                }
            }
            finally
            {
                ContainerRegistry.PlayerImmediate = oldImmediate;
                Containers.Clear();
                // Counts are invalidated so the next query reflects the removed items.
                NearbyCounts.InvalidateAll();
            }
            // False even when a need was not paid in full, so vanilla does not charge a second
            // time.
            return false;
        }

        /// <summary>
        /// Gives the rounded distance and whether this client owns the container's view, for the
        /// action log only; returns "?" on any exception.
        /// </summary>
        private static string Where(Container c, Player p)
        {
            try
            {
                ZNetView view = GameAccess.NView(c);
                int d = Mathf.RoundToInt(Vector3.Distance(p.transform.position, c.transform.position));
                return d + " m, " + (view != null && view.IsOwner() ? "mine" : "not mine");
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Keyed by the packed total/need signature built in ShowTotals.
        /// </summary>
        private static readonly Dictionary<long, string> TextCache = new Dictionary<long, string>();

        /// <summary>
        /// Overwrites the amount label SetupRequirement just filled, showing own plus nearby
        /// against the need. Only rows with a positive need and a res_amount child holding a
        /// TMP_Text are changed.
        /// </summary>
        internal static void ShowTotals(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int multiplier)
        {
            if (!(craft ? Cfg.CraftFromContainers.Value : Cfg.BuildFromContainers.Value)) return;
            if (elementRoot == null || req == null || req.m_resItem == null || player == null) return;
            int need = req.GetAmount(quality) * multiplier;
            if (need <= 0) return;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            int total = craft
                ? CountForCraft(player.GetInventory(), name, -1, true)
                : CountForBuild(player.GetInventory(), name, -1, true);
            // TMP_Text is found by name through reflection once per session; if it is missing,
            // labels stay as the game set them.
            if (!_tmpResolved)
            {
                _tmpResolved = true;
                _tmpType = AccessTools.TypeByName("TMPro.TMP_Text");
                _tmpText = _tmpType != null ? _tmpType.GetProperty("text", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance) : null;
            }
            if (_tmpType == null || _tmpText == null) return;

            Transform t = elementRoot.Find("res_amount");
            Component label = t != null ? t.GetComponent(_tmpType) : null;
            if (label == null) return;

            int own = player.GetInventory().CountItems(name, -1);
            // What containers add on top of the inventory, never below 0.
            int inChests = Mathf.Max(0, total - own);

            RequirementChestPulse pulse = label.gameObject.GetComponent<RequirementChestPulse>();
            // The pulse is used only for building rows where containers hold some of the item and
            // the total covers the need.
            if (!craft && inChests > 0 && total >= need)
            {
                if (pulse == null) pulse = label.gameObject.AddComponent<RequirementChestPulse>();
                pulse.Configure(label, _tmpText, total, need);
                return;
            }
            // Disabled and reset so that a reused label does not keep pulsing over the static
            // text.
            if (pulse != null) { pulse.enabled = false; pulse.ResetState(); }

            // The total goes above bit 24, and the need, capped at 16777215, fills the low 24
            // bits, so each capped pair gets one key. Example: total 12 and need 5 give (12 << 24)
            // | 5.
            long sig = ((long)Mathf.Min(total, 99999999) << 24) | (long)Mathf.Min(need, 16777215);
            string text;
            if (!TextCache.TryGetValue(sig, out text))
            {
                // Cleared whole once past 512 entries, which bounds the cache's size.
                if (TextCache.Count > 512) TextCache.Clear();
                // White when the total covers the need, red when it does not.
                text = total >= need
                    ? "<color=#FFFFFF>" + total + "/" + need + "</color>"
                    : "<color=#FF6666>" + total + "/" + need + "</color>";
                TextCache[sig] = text;
            }
            try { _tmpText.SetValue(label, text, null); } catch { }
        }
    }

    /// <summary>
    /// Animates one label's have/need text through shades of green; ShowTotals configures it and
    /// turns it off.
    /// </summary>
    internal sealed class RequirementChestPulse : MonoBehaviour
    {
        private Component _label;
        private System.Reflection.PropertyInfo _textProperty;
        private string _total;
        private string _shown;
        private float _nextUpdate;
        private int _have = -1;
        private int _need = -1;
        private const int Shades = 24;
        /// <summary>
        /// One string per shade index, built lazily for the current _total.
        /// </summary>
        private readonly string[] _shades = new string[Shades];
        private string _shadesOf;

        internal void Configure(Component label, System.Reflection.PropertyInfo textProperty, int have, int need)
        {
            _label = label;
            _textProperty = textProperty;
            // The text and cached shades are rebuilt only when have or need change, or after
            // ResetState.
            if (_total == null || have != _have || need != _need)
            {
                _have = have; _need = need;
                _total = have + "/" + need;
                _shown = null;
            }
            enabled = true;
            Refresh();
        }

        internal void ResetState()
        {
            _total = null; _shown = null;
        }

        private void Update()
        {
            // Turns itself off when the label is gone, no text is set, or build-from-containers is
            // off.
            if (_label == null || _textProperty == null || string.IsNullOrEmpty(_total) || !Cfg.BuildFromContainers.Value)
            {
                enabled = false; return;
            }
            if (Time.unscaledTime >= _nextUpdate) Refresh();
        }

        private void Refresh()
        {
            float now = Time.unscaledTime;
            // A new shade is chosen at most every 0.07 s; between those, the last string is
            // written again.
            if (_shown == null || now >= _nextUpdate)
            {
                _nextUpdate = now + 0.07f;
                // A sine at 5 rad/s mapped from [-1, 1] to [0, 23]. Example: a sine of 0 gives
                // RoundToInt(11.5) = 12.
                int wave = Mathf.Clamp(Mathf.RoundToInt((.5f + .5f * Mathf.Sin(now * 5f)) * (Shades - 1)), 0, Shades - 1);
                // Shades are cleared when the text changes, since each cached string contains it.
                if (_shadesOf != _total) { _shadesOf = _total; Array.Clear(_shades, 0, Shades); }
                string cached = _shades[wave];
                if (cached == null)
                {
                    float t = wave / (float)(Shades - 1);
                    // Shade 0 is #37B446 and shade 23 is #7DFF87.
                    int r = Mathf.RoundToInt(Mathf.Lerp(55f, 125f, t));
                    int gr = Mathf.RoundToInt(Mathf.Lerp(180f, 255f, t));
                    int b = Mathf.RoundToInt(Mathf.Lerp(70f, 135f, t));
                    cached = "<color=#" + r.ToString("X2") + gr.ToString("X2") + b.ToString("X2") + ">" + _total + "</color>";
                    _shades[wave] = cached;
                }
                _shown = cached;
            }
            try { _textProperty.SetValue(_label, _shown, null); }
            catch { enabled = false; }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
    internal static class HaveRequirementItemsPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Only item counts are redirected here; HaveItem calls keep the plain inventory check.
            return CraftingSystem.Redirect(instructions, "Player.HaveRequirementItems",
                AccessTools.Method(typeof(CraftingSystem), nameof(CraftingSystem.CountForCraft)), null);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
    internal static class HaveRequirementsPiecePatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Both counts and HaveItem are redirected, so a piece needing any amount of an item
            // sees nearby stock too.
            return CraftingSystem.Redirect(instructions, "Player.HaveRequirements(Piece)",
                AccessTools.Method(typeof(CraftingSystem), nameof(CraftingSystem.CountForBuild)),
                AccessTools.Method(typeof(CraftingSystem), nameof(CraftingSystem.HaveItemForBuild)));
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
    internal static class SetupRequirementPatch
    {
        private static void Prefix(bool craft)
        {
            // Runs before the transpiled body, so CountForSetup sees the right flag during this
            // call.
            CraftingSystem.SetupCraft = craft;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return CraftingSystem.Redirect(instructions, "InventoryGui.SetupRequirement",
                AccessTools.Method(typeof(CraftingSystem), nameof(CraftingSystem.CountForSetup)), null);
        }

        private static void Postfix(bool __result, Transform elementRoot, Piece.Requirement req, Player player,
                                    bool craft, int quality, int craftMultiplier)
        {
            // Totals are shown only for rows SetupRequirement reported as set up.
            if (!__result) return;
            try { CraftingSystem.ShowTotals(elementRoot, req, player, craft, quality, craftMultiplier); }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
    [HarmonyAfter("randyknapp.mods.epicloot")]
    internal static class ConsumeResourcesPatch
    {
        private static bool Prefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
        {
            // Marks that crafting reached the consume step, even if Consume then leaves payment to
            // vanilla.
            if (!CraftingSystem.Building) CraftingSystem.CraftConsumed = true;
            try
            {
                return CraftingSystem.Consume(__instance, requirements, qualityLevel, itemQuality, multiplier);
            }
            catch (Exception e)
            {
                Plugin.Warn("Nearby consumption failed" + (CraftingSystem.ConsumedAny
                    ? " after taking part of the materials; vanilla skipped to avoid charging twice: "
                    : ", using vanilla: ") + e.Message);
                // After an exception, vanilla runs only when nothing was taken yet, so materials
                // are not charged twice.
                return !CraftingSystem.ConsumedAny;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacement")]
    internal static class UpdatePlacementPatch
    {
        private static void Prefix(Player __instance)
        {
            // Set before the body runs; the finalizer clears it even when UpdatePlacement throws.
            CraftingSystem.Building = true;
            try { BuildWarm.Tick(__instance); } catch { }
        }

        private static Exception Finalizer(Exception __exception)
        {
            CraftingSystem.Building = false;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
    internal static class TryPlaceFreshCountsPatch
    {
        private static void Prefix(Player __instance, Player.RequirementMode mode, out bool __state)
        {
            // Strict counting applies only to the local player's CanBuild check during placement;
            // __state carries that to Postfix and Finalizer.
            __state = CraftingSystem.Building && mode == Player.RequirementMode.CanBuild && __instance == Player.m_localPlayer;
            if (!__state) return;
            NearbyCounts.Build.BeginStrict();
        }

        private static void Postfix(bool __state, bool __result)
        {
            if (!__state) return;
            // A failed check is passed as true.
            NearbyCounts.Build.FinishStrict(!__result);
            if (!__result && NearbyCounts.StrictWaited)
                GameAccess.Message(Translation.T("chests_syncing"));
        }

        private static Exception Finalizer(bool __state, Exception __exception)
        {
            // Harmony skips Postfix when the method throws; if strict mode is still set, it is
            // closed as not failed.
            if (__state && NearbyCounts.Strict) NearbyCounts.Build.FinishStrict(false);
            return __exception;
        }
    }
}
