/*
 * Declares two plain data holders with no behavior: a snapshot of ids, a tick timestamp and two
 * byte arrays, and a per-world record of flags, a generation number and strings.
 */
namespace UltimateQOL
{
    internal sealed class CdSnapshot
    {
        internal long WorldUid;
        internal int Generation;
        internal long Revision;
        internal long CharacterId;
        internal long SavedUtcTicks;
        internal byte[] Payload;
        internal byte[] PayloadHash;
        internal int FormatVersion = 1;
        /// <summary>
        /// These strings start empty, not null, until code assigns them.
        /// </summary>
        internal string AccountId = "";
        internal string SessionId = "";
        internal string DisplayName = "";
    }

    internal sealed class CdWorldState
    {
        internal bool NeedsDecision;
        internal bool NewOnly;
        internal bool PolicySnapshot;
        internal bool PendingPolicy;
        /// <summary>
        /// Starts at 1 rather than 0, like FormatVersion in the snapshot.
        /// </summary>
        internal int Generation = 1;
        internal string GenerationId = "";
        internal string CreatedUtc = "";
        internal string PendingArchive = "";
    }
}
