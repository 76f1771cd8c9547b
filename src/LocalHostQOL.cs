/*
 * Changes the player cap and keeps the local player's crossbow loaded across weapon swaps, both
 * through Harmony patches. Two transpilers hand their method's IL to Rewrite. For the admission
 * check in ZNet.RPC_PeerInfo and for the PlayFab lobby and network creation methods, Rewrite
 * routes the constant 10 through Choose. A prefix passes Steam's SetMaxPlayerCount argument
 * through Choose too. CrossbowMemory writes a loaded flag into the crossbow item's custom data
 * when it is unequipped (prefix), loads the bow again after equip (postfix) and clears the flag
 * when an attack triggers, only for the local player while the option is on.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Replaces the vanilla ten-player cap in connecting-client refusal and lobby metadata.
    internal static class PlayerLimitOverride
    {
        /// <summary>
        /// Returns vanilla unchanged when the option is off or its config entry is not bound yet;
        /// otherwise clamps the setting, so 100 becomes 64 and 0 becomes 1. It takes one int and
        /// returns one, so a call placed right after a pushed constant leaves the IL stack the same
        /// height.
        /// </summary>
        internal static int Choose(int vanilla)
        {
            if (Cfg.PlayerLimitEnabled == null || !Cfg.PlayerLimitEnabled.Value) return vanilla;
            return Mathf.Clamp(Cfg.PlayerLimit.Value, 1, 64);
        }
        /// <summary>
        /// Two modes. With requiresPlayerCheck it finds the first instruction whose operand is a
        /// method named GetNrOfPlayers, wraps the first constant 10 within the next eleven
        /// instructions, and then stops scanning. Without it, it wraps each 10 that is stored
        /// straight into a MaxPlayers field or passed straight to set_MaxPlayerCount.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions,
            bool requiresPlayerCheck)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            int inserted = 0;
            MethodInfo choose = AccessTools.Method(typeof(PlayerLimitOverride), nameof(Choose));
            for (int i = 0; i < list.Count; i++)
            {
                if (requiresPlayerCheck)
                {
                    // Any instruction whose operand is a MethodInfo is checked by name here, not
                    // only call opcodes.
                    MethodInfo count = list[i].operand as MethodInfo;
                    if (count == null || count.Name != "GetNrOfPlayers") continue;
                    for (int j = i + 1; j < Math.Min(list.Count, i + 12); j++)
                    {
                        if (!IsTen(list[j])) continue;
                        // Placed after the constant, the stack then holds Choose(10) wherever the
                        // game used 10.
                        list.Insert(j + 1, new CodeInstruction(OpCodes.Call, choose));
                        inserted++;
                        break;
                    }
                    // The outer loop ends after the first GetNrOfPlayers whether or not a 10 was
                    // found, so at most one site is patched in this mode.
                    break;
                }
                if (!IsTen(list[i]) || i + 1 >= list.Count) continue;
                CodeInstruction next = list[i + 1];
                FieldInfo field = next.operand as FieldInfo;
                MethodInfo setter = next.operand as MethodInfo;
                bool isLimit = (next.opcode == OpCodes.Stfld && field != null && field.Name == "MaxPlayers")
                    || (setter != null && setter.Name == "set_MaxPlayerCount");
                if (!isLimit) continue;
                list.Insert(i + 1, new CodeInstruction(OpCodes.Call, choose));
                inserted++;
                // Steps over the inserted call, so the next pass looks at the store that followed
                // the constant and does not match the same 10 twice.
                i++;
            }
            // With nothing inserted, the untouched IL is returned and the game keeps its own
            // limit.
            if (inserted == 0) Plugin.Warn("Player limit: game IL did not match; leaving vanilla limit on this backend.");
            return list;
        }
        /// <summary>
        /// Ten cannot use a single-opcode constant (ldc.i4.8 is the largest), so only the short and
        /// long forms are checked. The short form's operand is an sbyte, hence Convert.ToInt32.
        /// </summary>
        static bool IsTen(CodeInstruction ins)
        {
            return (ins.opcode == OpCodes.Ldc_I4_S && Convert.ToInt32(ins.operand) == 10)
                || (ins.opcode == OpCodes.Ldc_I4 && Convert.ToInt32(ins.operand) == 10);
        }
    }

    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    internal static class PlayerCapacityAdmissionPatch
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return PlayerLimitOverride.Rewrite(instructions, true);
        }
    }

    [HarmonyPatch]
    internal static class PlayerCapacityCrossplayPatch
    {
        /// <summary>
        /// Only methods that resolve are yielded, so a missing PlayFab method is skipped rather
        /// than passed to Harmony as null.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            MethodInfo create = AccessTools.Method("ZPlayFabMatchmaking:CreateLobby");
            MethodInfo session = AccessTools.Method("ZPlayFabMatchmaking:CreateAndJoinNetwork");
            if (create != null) yield return create;
            if (session != null) yield return session;
        }
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return PlayerLimitOverride.Rewrite(instructions, false);
        }
    }

    [HarmonyPatch]
    internal static class PlayerCapacitySteamPatch
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method("Steamworks.SteamGameServer:SetMaxPlayerCount");
        }
        /// <summary>
        /// The prefix replaces the argument before the Steam call runs, so the advertised server
        /// cap follows Choose.
        /// </summary>
        static void Prefix(ref int cPlayersMax)
        {
            cPlayersMax = PlayerLimitOverride.Choose(cPlayersMax);
        }
    }

    // Remembers whether the local player's crossbow was loaded when it is
    // unequipped and restores that state on equip; firing clears it.
    internal static class CrossbowMemory
    {
        /// <summary>
        /// Stored in the item's m_customData as "1" or "0".
        /// </summary>
        const string DataKey = "Cynotix.UQ.CrossbowCharged";
        static readonly FieldInfo AttackOwner = AccessTools.Field(typeof(Attack), "m_character");
        static readonly FieldInfo WeaponLoaded = AccessTools.Field(typeof(Player), "m_weaponLoaded");
        static readonly MethodInfo SetLoaded = AccessTools.Method(typeof(Player), "SetWeaponLoaded", new Type[] { typeof(ItemDrop.ItemData) });

        internal static bool IsCrossbow(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_shared.m_skillType == Skills.SkillType.Crossbows;
        }
        internal static void Unequip(Humanoid humanoid, ItemDrop.ItemData item)
        {
            if (Cfg.KeepCrossbowLoaded == null || !Cfg.KeepCrossbowLoaded.Value
                || humanoid == null || humanoid != Player.m_localPlayer || !IsCrossbow(item)) return;
            bool loaded;
            // When m_weaponLoaded holds an item reference, the bow counts as loaded only if that
            // reference is this item. Otherwise Player.IsWeaponLoaded is used; the cast holds
            // because humanoid was just matched to the local player.
            if (WeaponLoaded != null && WeaponLoaded.FieldType == typeof(ItemDrop.ItemData))
                loaded = WeaponLoaded.GetValue(humanoid) == item;
            else
                loaded = ((Player)humanoid).IsWeaponLoaded();
            // Both states are written, so a bow unequipped empty cannot later be restored from an
            // older "1".
            item.m_customData[DataKey] = loaded ? "1" : "0";
        }
        internal static void Equip(Humanoid humanoid, ItemDrop.ItemData item)
        {
            if (Cfg.KeepCrossbowLoaded == null || !Cfg.KeepCrossbowLoaded.Value
                || humanoid == null || humanoid != Player.m_localPlayer || !IsCrossbow(item)) return;
            string stored;
            // A missing key or a "0" leaves whatever the game set on equip.
            if (!item.m_customData.TryGetValue(DataKey, out stored) || stored != "1") return;
            try
            {
                // SetWeaponLoaded is preferred and the field write is the fallback. Errors are
                // logged, not rethrown, so the equip itself goes on.
                if (SetLoaded != null) SetLoaded.Invoke(humanoid, new object[] { item });
                else if (WeaponLoaded != null && WeaponLoaded.FieldType == typeof(ItemDrop.ItemData))
                    WeaponLoaded.SetValue(humanoid, item);
            }
            catch (Exception e) { Plugin.Warn("Crossbow restore: " + e.Message); }
        }
        /// <summary>
        /// Clears the flag on whatever crossbow the attacker holds when the attack triggers, so the
        /// saved state no longer claims a bolt that has been fired.
        /// </summary>
        internal static void Shot(Attack attack)
        {
            if (Cfg.KeepCrossbowLoaded == null || !Cfg.KeepCrossbowLoaded.Value
                || attack == null || AttackOwner == null) return;
            Humanoid humanoid = AttackOwner.GetValue(attack) as Humanoid;
            if (humanoid == null || humanoid != Player.m_localPlayer) return;
            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            if (IsCrossbow(weapon)) weapon.m_customData[DataKey] = "0";
        }
    }

    /// <summary>
    /// A prefix, so the loaded state is read while the item is still equipped.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
    internal static class CrossbowUnequipPatch
    {
        static void Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            CrossbowMemory.Unequip(__instance, item);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    internal static class CrossbowEquipPatch
    {
        /// <summary>
        /// A postfix, so the restore runs only after EquipItem has finished.
        /// </summary>
        static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
        {
            CrossbowMemory.Equip(__instance, item);
        }
    }

    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    internal static class CrossbowShotPatch
    {
        static void Prefix(Attack __instance)
        {
            CrossbowMemory.Shot(__instance);
        }
    }
}
