using System.Collections.Generic;

namespace UltimateQOL
{
    /// <summary>
    /// Decides who is the owner allowed to change the hidden setting 115 - Difficulty/igxd. The code
    /// does not tell who that is, so in this build nobody is the owner.
    /// </summary>
    internal static class Igxd
    {
        internal static bool PeerIsOwner(ZNetPeer peer)
        {
            return false;
        }

        internal static bool LocalIsOwner()
        {
            return false;
        }

        /// <summary>
        /// True only when every change in the list is Cfg.Igxd. An empty list holds none of it.
        /// </summary>
        internal static bool OnlyThis(IList<KeyValuePair<Setting, object>> changes)
        {
            if (changes == null || changes.Count == 0) return false;
            for (int i = 0; i < changes.Count; i++)
            {
                if (changes[i].Key != Cfg.Igxd) return false;
            }
            return true;
        }

        /// <summary>
        /// Receives every settings reply. Nothing waits on it in this build.
        /// </summary>
        internal static void Reply(int requestId, int status)
        {
        }
    }
}
