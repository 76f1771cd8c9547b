using HarmonyLib;

// Adds the lines to what a chest says about itself. Postfix on the hover text the
// game built: it doesn't decide whether the chest opens, only what the label says.
namespace UltimateQOL;

[HarmonyPatch(typeof(Container), "GetHoverText")]
internal static class ChestPeekHoverPatch
{
    /// <summary>
    /// Low priority runs this after default-priority postfixes, so the lines go after their text.
    /// </summary>
    [HarmonyPriority(Priority.Low)]
    static void Postfix(Container __instance, ref string __result)
    {
        // An empty result means the game shows no hover for this chest, so nothing is added.
        if (!ChestPeek.On || string.IsNullOrEmpty(__result)) return;
        try
        {
            string lines = ChestPeek.Lines(__instance);
            if (lines == null) return;

            if (ChestPeek.IconsOn)
            {
                // the icon strip replaces the tooltip list for the same data, so
                // the label is left exactly as the game drew it; the strip reads
                // this mark
                ChestPeek.MarkHovered(__instance);
                return;
            }
            // An empty chest gives "", which leaves the label as it was.
            if (lines.Length > 0) __result += lines;
        }
        catch { }
    }
}
