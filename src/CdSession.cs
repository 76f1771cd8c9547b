/*
 * State for one connection's character session: the RPC link, the identity and protocol from
 * Hello, the admission phase, an assembler for incoming chunks, the current revision and
 * generation, an outgoing sender, and fields for scheduling save requests and tracking the final
 * flush.
 */
using System;

namespace UltimateQOL
{
    internal sealed class CdSession
    {
        internal ZRpc Rpc;
        internal bool IsHost;
        /// <summary>
        /// A new Guid per instance, written as 32 hex digits without hyphens.
        /// </summary>
        internal readonly string SessionId = Guid.NewGuid().ToString("N");
        internal long CharacterId;
        internal string AccountId = "";
        internal string Name = "";
        internal int Protocol;
        internal bool HelloSeen;
        internal CdPhase Phase;
        internal bool Released;
        internal ZPackage PendingPeerInfo;
        internal float Deadline;
        internal readonly CdAssembler Incoming = new CdAssembler();

        internal long Revision;
        internal long LastPayloadBytes;
        internal int Generation;
        internal CdSender Sender;
        internal byte[] RestoreHash; // raw hash still to be acknowledged

        // Wishing ----------------------------------------------------------
        internal bool Queued, InFlight, Blocked;
        internal bool Urgent;
        internal long RequestId, ExpectedRevision;
        internal float NextDue, LastWishAt = -100f;
        internal bool Dirty;
        internal float DirtySince, LastConfirmed, RetryAt;
        internal int Failures;

        internal bool BeginPending, FlushPending, FlushDone, FlushFailed;
        internal long FlushRequestId;
        internal float FlushStarted;
    }
}
