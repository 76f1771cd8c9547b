/*
 * Transpiles PlayerProfile.SavePlayerToDisk so that it inserts ldarg.0 and a call to
 * CdProfile.CaptureHook just before the first callvirt to BinaryWriter.Write(byte[]). CaptureReady
 * is set only when that insertion succeeds; otherwise the original instructions are returned
 * unchanged with a warning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace UltimateQOL
{
    // Routes the bytes of a character save through CdProfile.CaptureHook right before the game
    // writes them out.
    [HarmonyPatch(typeof(PlayerProfile), "SavePlayerToDisk")]
    internal static class CdCapturePatch
    {
        private static readonly MethodInfo ArrayWriter = AccessTools.DeclaredMethod(typeof(BinaryWriter), "Write", new Type[] { typeof(byte[]) });
        private static readonly MethodInfo Hook = AccessTools.DeclaredMethod(typeof(CdProfile), "CaptureHook");

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> list = instructions.ToList();
            try
            {
                var matcher = new CodeMatcher(list).MatchStartForward(new CodeMatch(OpCodes.Callvirt, ArrayWriter));
                if (matcher.IsInvalid || Hook == null)
                {
                    Plugin.Warn("CharacterData: the character save of this game version was not recognised; capturing is disabled.");
                    return list;
                }
                // At this point the byte array is on the stack. Pushing the profile and calling
                // the hook leaves the hook's returned array as Write's argument, so the stack
                // shape is unchanged.
                matcher.Insert(new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, Hook));
                CdProfile.CaptureReady = true;
                return matcher.InstructionEnumeration();
            }
            catch (Exception e)
            {
                Plugin.Warn("CharacterData: could not patch the character save: " + e.Message);
                return list;
            }
        }
    }
}
