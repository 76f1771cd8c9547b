// Stand-in for Steamworks.NET's SteamFriends: the friend list (plain data here) and rich presence.
using System.Collections.Generic;

namespace Steamworks
{
    public enum EFriendFlags
    {
        k_EFriendFlagNone = 0,
        k_EFriendFlagImmediate = 4
    }

    public struct FriendGameInfo_t
    {
        public CGameID m_gameID;
    }

    public static class SteamFriends
    {
        /// <summary>Stand-in data: one friend of the local user.</summary>
        public sealed class Friend
        {
            public CSteamID Id;
            public string PersonaName = "";
            /// <summary>0 while the friend plays no game.</summary>
            public ulong GameId;
            public readonly Dictionary<string, string> RichPresence = new Dictionary<string, string>();
        }

        public static readonly List<Friend> Friends = new List<Friend>();
        /// <summary>The local user's rich presence, as SetRichPresence left it.</summary>
        public static readonly Dictionary<string, string> OwnRichPresence = new Dictionary<string, string>();

        /// <summary>
        /// The flags are ignored here, so every friend in the list counts, whereas Steamworks
        /// counts only friends that match the flags.
        /// </summary>
        public static int GetFriendCount(EFriendFlags iFriendFlags)
        {
            return Friends.Count;
        }

        /// <summary>
        /// The flags are ignored here too, so the index runs over the whole list.
        /// </summary>
        public static CSteamID GetFriendByIndex(int iFriend, EFriendFlags iFriendFlags)
        {
            return iFriend >= 0 && iFriend < Friends.Count ? Friends[iFriend].Id : new CSteamID(0);
        }

        public static string GetFriendPersonaName(CSteamID steamIDFriend)
        {
            Friend f = Find(steamIDFriend);
            return f != null ? f.PersonaName : "";
        }

        public static bool GetFriendGamePlayed(CSteamID steamIDFriend, out FriendGameInfo_t pFriendGameInfo)
        {
            pFriendGameInfo = new FriendGameInfo_t();
            Friend f = Find(steamIDFriend);
            if (f == null || f.GameId == 0) return false;
            pFriendGameInfo.m_gameID = new CGameID(f.GameId);
            return true;
        }

        public static string GetFriendRichPresence(CSteamID steamIDFriend, string pchKey)
        {
            Friend f = Find(steamIDFriend);
            string value;
            return f != null && f.RichPresence.TryGetValue(pchKey, out value) ? value : "";
        }

        public static bool SetRichPresence(string pchKey, string pchValue)
        {
            if (string.IsNullOrEmpty(pchValue)) OwnRichPresence.Remove(pchKey);
            else OwnRichPresence[pchKey] = pchValue;
            return true;
        }

        private static Friend Find(CSteamID id)
        {
            foreach (Friend f in Friends)
                if (f.Id.m_SteamID == id.m_SteamID) return f;
            return null;
        }
    }
}
