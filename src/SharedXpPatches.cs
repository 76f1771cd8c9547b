using HarmonyLib;

// Hooks for shared experience: hits on characters and skill raises are handed to
// SharedXp while it is on.
namespace UltimateQOL;

[HarmonyPatch(typeof(Character), "Damage")]
internal static class SharedXpHitPatch
{
    /// <summary>
    /// As a prefix, this sees the hit before Damage handles it.
    /// </summary>
    static void Prefix(Character __instance, HitData hit)
    {
        if (!SharedXp.On) return;
        try
        {
            // Exceptions are swallowed so SharedXp can never stop damage or skill raises.
            SharedXp.Hit(__instance, hit);
        }
        catch { }
    }
}

[HarmonyPatch(typeof(Skills), "RaiseSkill")]
internal static class SharedXpRaisePatch
{
    /// <summary>
    /// As a postfix, this runs after the game has applied the raise.
    /// </summary>
    static void Postfix(Skills __instance, Skills.SkillType skillType, float factor)
    {
        if (!SharedXp.On) return;
        try
        {
            SharedXp.Raised(__instance, skillType, factor);
        }
        catch { }
    }
}
