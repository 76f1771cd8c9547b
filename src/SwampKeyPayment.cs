/*
 * Holds the config switch for spending swamp crypt keys and recognizes doors whose key item
 * carries the crypt key's shared name.
 */
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class SwampKeyPayment
    {
        internal const string KeyName = "$item_cryptkey";

        internal static bool Enabled
        {
            get { return Cfg.ConsumeSwampKey != null && Cfg.ConsumeSwampKey.Value; }
        }

        internal static bool IsCryptDoor(Door door)
        {
            return door != null && door.m_keyItem != null && door.m_keyItem.m_itemData != null
                && door.m_keyItem.m_itemData.m_shared != null
                && door.m_keyItem.m_itemData.m_shared.m_name == KeyName;
        }
    }
}
