using System;
using HarmonyLib;

namespace UltimateQOL
{
    // A logout can be held back by the leave sequence, which replays the call once it
    // is done.
    [HarmonyPatch(typeof(Game), "Logout")]
    internal static class CdLogoutPatch
    {
        private static bool Prefix(Game __instance, bool save, bool changeToStartScene)
        {
            try
            {
                Game game = __instance;
                // Intercept returning true means the logout is held back, so the prefix returns
                // false and the game's Logout is skipped. The delegate replays it later with the
                // same arguments on the captured instance.
                return !CdLeave.Intercept(delegate
                {
                    if (game != null)
                        game.Logout(save, changeToStartScene);
                });
            }
            catch
            {
                return true; // Never block the game from logging out on our error.
            }
        }
    }

    // The local player takes no input while the leave sequence is running.
    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class CdFreezeInputPatch
    {
        private static void Postfix(Player __instance, ref bool __result)
        {
            // Only the local player is frozen; other players' input is left alone.
            if (CdLeave.Running && __instance == Player.m_localPlayer)
                __result = false;
        }
    }

    // No automatic pick-ups for the local player while the leave sequence is running.
    [HarmonyPatch(typeof(Player), "AutoPickup")]
    internal static class CdFreezePickupPatch
    {
        private static bool Prefix(Player __instance)
        {
            return !CdLeave.Running || __instance != Player.m_localPlayer;
        }
    }

    // The local player takes no damage while the leave sequence is running.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class CdFreezeDamagePatch
    {
        /// <summary>
        /// Runs ahead of other prefixes on RPC_Damage.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Character __instance)
        {
            // A null instance lets the damage through.
            return !CdLeave.Running || __instance == null || __instance != Player.m_localPlayer;
        }
    }

    // ZSteamSocket.Close passes a constant false as the last argument of CloseConnection;
    // that constant is replaced by a call to CdLeave.Linger.
    [HarmonyPatch]
    internal static class CdSocketLingerPatch
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            Type type = AccessTools.TypeByName("ZSteamSocket");
            return type == null ? null : AccessTools.Method(type, "Close");
        }

        /// <summary>
        /// With no ZSteamSocket type or no Close method, the patch is skipped instead of failing on
        /// a null target.
        /// </summary>
        private static bool Prepare()
        {
            return TargetMethod() != null;
        }

        private static System.Collections.Generic.IEnumerable<CodeInstruction>
            Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            System.Collections.Generic.List<CodeInstruction> code = new System.Collections.Generic.List<CodeInstruction>(instructions);
            int changed = 0;

            // Starts at 1 because each match looks at the instruction before it.
            for (int i = 1; i < code.Count; i++)
            {
                System.Reflection.MethodInfo called = code[i].operand as System.Reflection.MethodInfo;
                if (called == null || called.Name != "CloseConnection")
                    continue;

                System.Reflection.ParameterInfo[] parameters = called.GetParameters();
                // Only the four-argument overload whose last parameter is a bool is touched.
                if (parameters.Length != 4 || parameters[3].ParameterType != typeof(bool))
                    continue;

                // Only a literal false pushed right before the call is replaced. Linger must take
                // no arguments and return a bool, so that the stack stays as it was.
                if (code[i - 1].opcode != System.Reflection.Emit.OpCodes.Ldc_I4_0)
                    continue;

                // The label that would have gone to the constant belongs to us now.
                code[i - 1] = new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                    AccessTools.Method(typeof(CdLeave), "Linger")).MoveLabelsFrom(code[i - 1]);
                changed++;
            }

            // With no match, the method runs unchanged.
            if (changed == 0)
                Plugin.Warn("CharacterData: the Steam socket close was not recognised; queued data may be dropped when leaving.");

            return code;
        }
    }
}
