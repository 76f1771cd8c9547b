using HarmonyLib;
using System;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>Suppresses Player.TakeInput while a panel is open or text is being typed.</summary>
    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class QolPlayerTakeInput
    {
        private static void Postfix(ref bool __result)
        {
            // This runs after the original and overrides its answer, so movement input is dropped
            // whatever the game decided.
            if (QolUi.Modal || TypingGuard.Any) __result = false;
        }
    }

    /// <summary>
    /// The bool-parameter overload is named explicitly so that Harmony binds to that overload. The
    /// same suppression as for Player applies.
    /// </summary>
    [HarmonyPatch(typeof(PlayerController), "TakeInput", new Type[] { typeof(bool) })]
    internal static class QolControllerTakeInput
    {
        private static void Postfix(ref bool __result)
        {
            if (QolUi.Modal || TypingGuard.Any) __result = false;
        }
    }

    /// <summary>Keeps the vanilla cursor visible and off-lock while a panel is open.</summary>
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class QolCameraMouse
    {
        private static bool Prefix()
        {
            if (!QolUi.Modal) return true;
            // The cursor calls are wrapped so that a throw still lets the original be skipped.
            try { ZCursor.LockState = CursorLockMode.None; ZCursor.Show(); } catch { }
            // Skipping the original keeps the game from locking or hiding the cursor again.
            return false;
        }
    }

    /// <summary>Stops the scroll wheel from changing the hotbar slot under a panel.</summary>
    [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
    internal static class QolScrollWheel
    {
        private static bool Prefix(ref float __result)
        {
            if (!QolUi.Modal) return true;
            // A zero wheel delta with the original skipped means the hotbar sees no scroll.
            __result = 0f;
            return false;
        }
    }

    // The pause menu does not update while a panel is open.
    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class QolMenuUpdate
    {
        /// <summary>
        /// Returning false skips the menu's own Update, so Escape cannot open it under a panel.
        /// </summary>
        private static bool Prefix() { return !QolUi.Modal; }
    }
}
