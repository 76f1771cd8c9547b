/*
 * Plain data records: a snapshot ties a world uid and character id to a byte payload, its hash and
 * generation and revision counters, while a world state carries a generation number plus
 * pending-decision flags.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using BepInEx;
using UnityEngine;

namespace UltimateQOL
{
    internal sealed class CdSnapshot
    {
        internal int FormatVersion = 1;
        internal long WorldUid, CharacterId;
        internal string AccountId = "";
        internal string SessionId = "";
        internal string DisplayName = "";
        internal int Generation;
        internal long Revision;
        internal long SavedUtcTicks;
        internal byte[] Payload;
        internal byte[] PayloadHash;
    }

    internal sealed class CdWorldState
    {
        /// <summary>
        /// Starts at 1, whereas a snapshot's Generation defaults to 0.
        /// </summary>
        internal int Generation = 1;
        internal string GenerationId = "";
        internal string CreatedUtc = "";
        internal bool NeedsDecision, NewOnly;
        internal string PendingArchive = "";
        internal bool PolicySnapshot;
        internal bool PendingPolicy;
    }
}
