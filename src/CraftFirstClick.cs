/*
 * Keeps a craft that draws on nearby containers from being lost on the first click while those
 * containers are still being claimed or counted. The OnCraftPressed postfix claims the recipe's
 * containers early. The DoCrafting prefix arms InDoCrafting so the HaveRequirements postfix
 * records the result of the non-cost check. The DoCrafting finalizer then decides whether the
 * craft failed only for lack of materials. If a strict wait happened within MaxHold seconds of the
 * press, Hold stores a timer value, and AfterUpdate writes it back during the same frame's
 * UpdateRecipe. BuildWarm makes the same early claim for the selected build piece.
 */
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class CraftFirstClick
    {
        /// <summary>
        /// False when the craft-timer field could not be resolved, which turns off every step of
        /// the first-click hold.
        /// </summary>
        internal static bool Enabled
        {
            get { return Cfg.CraftFromContainers != null && Cfg.CraftFromContainers.Value && Timer != null; }
        }

        /// <summary>
        /// True only between the DoCrafting prefix and Hold, so HaveRequirements calls made outside
        /// crafting leave CheckResult alone.
        /// </summary>
        internal static bool InDoCrafting;
        /// <summary>
        /// Null means no check was recorded; the DoCrafting finalizer treats only an explicit false
        /// as a failed craft.
        /// </summary>
        internal static bool? CheckResult;

        private static readonly AccessTools.FieldRef<InventoryGui, float> Timer = GameFixes.Ref<InventoryGui, float>("m_craftTimer");
        private static readonly AccessTools.FieldRef<InventoryGui, Recipe> CraftRecipe = GameFixes.Ref<InventoryGui, Recipe>("m_craftRecipe");

        /// <summary>
        /// Starts far in the past so Hold's MaxHold window stays closed until a real press.
        /// </summary>
        private static float _pressedAt = -100f;
        private static float _timerAtCraft;
        private static float _holdTimer;
        /// <summary>
        /// -1 means no hold is pending; AfterUpdate acts only when this equals the current frame.
        /// </summary>
        private static int _holdFrame = -1;
        private const float MaxHold = 6f;

        internal static void Pressed(InventoryGui gui)
        {
            // Only a press while the timer is exactly 0 counts, so a press during a running craft
            // keeps the earlier _pressedAt.
            if (!Enabled || gui == null || Timer(gui) != 0f) return;
            _pressedAt = Time.time;
            Recipe recipe = CraftRecipe != null ? CraftRecipe(gui) : null;
            Player p = Player.m_localPlayer;
            if (recipe == null || p == null) return;
            ContainerRegistry.ClaimHolding(p, Cfg.CraftingRange.Value, recipe.m_resources);
        }

        internal static void Begin(InventoryGui gui)
        {
            InDoCrafting = true;
            CheckResult = null;
            _timerAtCraft = Timer != null && gui != null ? Timer(gui) : 0f;
        }

        internal static bool Hold(bool failed)
        {
            InDoCrafting = false;
            // A hold needs all of these: a failed craft, the feature on, a strict wait during this
            // craft, and a press less than 6 s ago.
            bool clicked = failed && Enabled && NearbyCounts.StrictWaited && Time.time - _pressedAt < MaxHold;
            CheckResult = null;
            if (!clicked) return false;
            // Example: the timer was 0.4 at DoCrafting and StrictWaitLeft is 0.2, so the stored
            // value is 0.4 - 0.3 = 0.1; a negative result is clamped to 0.
            _holdTimer = Mathf.Max(0f, _timerAtCraft - (NearbyCounts.StrictWaitLeft + 0.1f));
            _holdFrame = Time.frameCount;
            return true;
        }

        internal static void AfterUpdate(InventoryGui gui)
        {
            if (_holdFrame != Time.frameCount || Timer == null || gui == null) return;
            _holdFrame = -1;
            // Only a negative timer is replaced; a timer the game left at 0 or above is kept.
            if (Timer(gui) < 0f) Timer(gui) = _holdTimer;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
    internal static class CraftPressClaimPatch
    {
        private static void Postfix(InventoryGui __instance)
        {
            try { CraftFirstClick.Pressed(__instance); }
            catch (System.Exception ex) { Plugin.Warn("Craft from chests (claim ahead): " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
    internal static class CraftHoldPatch
    {
        private static void Postfix(InventoryGui __instance)
        {
            try { CraftFirstClick.AfterUpdate(__instance); } catch { }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new System.Type[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
    internal static class CraftCheckResultPatch
    {
        private static void Postfix(bool __1, bool __result)
        {
            // __1 is the second argument; only checks made with it false are recorded.
            if (CraftFirstClick.InDoCrafting && !__1) CraftFirstClick.CheckResult = __result;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class DoCraftingPatch
    {
        private static void Prefix(InventoryGui __instance)
        {
            // Cleared here so the finalizer can tell whether ConsumeResources ran during this
            // craft.
            CraftingSystem.CraftConsumed = false;
            CraftFirstClick.Begin(__instance);
            NearbyCounts.Craft.BeginStrict();
        }

        private static System.Exception Finalizer(System.Exception __exception)
        {
            Player p = Player.m_localPlayer;
            bool creative = p != null && p.NoCostCheat()
                || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
            // A craft counts as failed only when it ended without an exception, nothing was
            // consumed, no free-craft mode is on, and the recorded check returned false.
            bool failed = __exception == null && !CraftingSystem.CraftConsumed && !creative
                && CraftFirstClick.CheckResult == false;
            NearbyCounts.Craft.FinishStrict(failed);
            bool held = false;
            try { held = CraftFirstClick.Hold(failed); }
            catch { CraftFirstClick.InDoCrafting = false; }
            // The syncing message appears only when no hold took over the failed craft.
            if (failed && !held && NearbyCounts.StrictWaited)
                GameAccess.Message(Translation.T("chests_syncing"));
            // Reset for every craft, whatever the outcome.
            NearbyCounts.StrictWaited = false;
            return __exception;
        }
    }

    internal static class BuildWarm
    {
        private static Piece _piece;

        internal static void Tick(Player p)
        {
            // Leaving the feature or player sets _piece to null, so the same piece claims again
            // once it is reselected.
            if (Cfg.BuildFromContainers == null || !Cfg.BuildFromContainers.Value || p == null || p != Player.m_localPlayer)
            {
                _piece = null;
                return;
            }
            Piece sel = p.InPlaceMode() ? p.GetSelectedPiece() : null;
            // Claims only when the selection changes, so one piece triggers one ClaimHolding and
            // not one per frame.
            if (sel == _piece) return;
            _piece = sel;
            if (sel != null) ContainerRegistry.ClaimHolding(p, Cfg.BuildingRange.Value, sel.m_resources);
        }
    }
}
