/*
 * Splits a character file into numbered fragments for sending over a ZRpc connection, and puts
 * them back together on the other side with the length and hash checked. CdSender compresses the
 * raw bytes through CdNet.Compress and cuts the result into FragmentBytes-sized pieces. Its Pump
 * writes each piece as a package holding the kind, transfer id, index and count, and only fragment
 * 0 also carries the rest of the header. CdAssembler.Add takes those packages and needs fragment 0
 * first so that the header is known; the later fragments may arrive in any order. Once Add returns
 * 1, TakeRaw joins, decompresses and verifies the bytes, and CdBlobMeta describes one transfer on
 * both sides.
 */
using System;
using System.IO.Compression;
using HarmonyLib;

namespace UltimateQOL
{
    /// <summary>
    /// Values start at 1, and CdAssembler.Add tests each value as a bit position in its
    /// allowedKinds mask, so bit 0 of that mask is never consulted.
    /// </summary>
    internal enum CdBlobKind
    {
        Restore = 1,       // server → client, a character file to take over with
        Upload = 2,        // client → server, the character file being logged out with
        Snapshot = 3,      // client → server, a clean character file, no reply expected
        Final = 4,         // client → server, the last clean file from a world leave
    }

    /// <summary>
    /// Header of one transfer. The sender fills it from the raw file and the receiver rebuilds it
    /// from fragment 0. RawHash is taken over the uncompressed bytes, and the receiver insists on
    /// exactly 32 bytes.
    /// </summary>
    internal sealed class CdBlobMeta
    {
        internal CdBlobKind Kind;
        internal long TransferId;
        internal int Generation;
        internal long Revision;
        internal long RequestId;
        internal int RawLength;
        internal bool Compressed;
        internal byte[] RawHash;
        internal int FragmentCount;
    }

    // One outgoing, possibly compressed file, drained within the transport queue limit.
    internal sealed class CdSender
    {
        private readonly CdBlobMeta _meta;
        /// <summary>
        /// Fragments already sent are set to null; _next is the index of the next fragment to send.
        /// </summary>
        private readonly System.Collections.Generic.List<byte[]> _fragments = new System.Collections.Generic.List<byte[]>();
        private int _next;

        internal CdSender(CdBlobKind kind, long transferId, int generation, long revision, long requestId, byte[] raw)
        {
            bool zip;
            byte[] packed = CdNet.Compress(raw, out zip);
            // Ceiling division with a floor of 1. For example, 300,000 packed bytes give (300000 +
            // 131071) / 131072 = 3 fragments of 131072, 131072 and 37856 bytes, and an empty array
            // still yields one empty fragment that carries the header.
            int count = Math.Max(1, (packed.Length + CdNet.FragmentBytes - 1) / CdNet.FragmentBytes);
            _meta = new CdBlobMeta
            {
                Kind = kind,
                TransferId = transferId,
                Generation = generation,
                Revision = revision,
                RequestId = requestId,
                RawLength = raw.Length,
                Compressed = zip,
                RawHash = CdWorldStore.Sha256(raw),
                FragmentCount = count,
            };
            for (int i = 0; i < count; i++)
            {
                int off = i * CdNet.FragmentBytes;
                // Only the last fragment can be shorter; len is zero or less only when the packed
                // array is empty.
                int len = Math.Min(CdNet.FragmentBytes, packed.Length - off);
                byte[] part = new byte[Math.Max(0, len)];
                if (len > 0) Buffer.BlockCopy(packed, off, part, 0, len);
                _fragments.Add(part);
            }
        }

        internal CdBlobMeta Meta { get { return _meta; } }

        internal bool Finished { get { return _next >= _fragments.Count; } }

        // Sends at most maxPerCall fragments and only while the transport queue stays below
        // the limit.  Returns true once every fragment has been handed over.
        internal bool Pump(ZRpc rpc, ISocket socket, int maxPerCall)
        {
            // Uses the normal queue limit of 20000 bytes; the other overload lets a caller pass a
            // larger limit such as CdNet.LeaveQueueLimit.
            return Pump(rpc, socket, maxPerCall, CdNet.SendQueueLimit);
        }

        internal bool Pump(ZRpc rpc, ISocket socket, int maxPerCall, int queueLimit)
        {
            int sent = 0;
            while (_next < _fragments.Count && sent < maxPerCall)
            {
                // The queue is checked before every fragment, so a call may send nothing at all. A
                // stopped sender resumes at _next on its next call, and a null socket means no
                // throttling.
                if (socket != null && socket.GetSendQueueSize() > queueLimit)
                {
                    break;
                }
                var pkg = new ZPackage();
                pkg.Write((int)_meta.Kind);
                pkg.Write(_meta.TransferId);
                pkg.Write(_next);
                pkg.Write(_meta.FragmentCount);
                // CdAssembler.Add reads these header fields in exactly this order, so both sides
                // must change together.
                if (_next == 0)
                {
                    pkg.Write(true);
                    pkg.Write(_meta.Generation);
                    pkg.Write(_meta.Revision);
                    pkg.Write(_meta.RequestId);
                    pkg.Write(_meta.RawLength);
                    pkg.Write(_meta.Compressed);
                    pkg.Write(_meta.RawHash);
                }
                else pkg.Write(false);
                pkg.Write(_fragments[_next]);
                rpc.Invoke(CdNet.RpcBlob, new object[] { pkg });
                // Releases the fragment's memory once it has been handed to the rpc; Finished
                // depends only on _next, not on the list contents.
                _fragments[_next] = null;
                _next++;
                sent++;
            }
            return Finished;
        }
    }

    // Collects exactly one incoming blob per transfer and checks every declared byte.  A new
    // transfer id replaces an older one.
    internal sealed class CdAssembler
    {
        private CdBlobMeta _meta;
        /// <summary>
        /// Indexed by fragment index, so a fragment may land in any slot once the header is known.
        /// </summary>
        private byte[][] _parts;
        private int _received;
        /// <summary>
        /// Sum of the received chunk lengths, which is the packed size; it bounds memory and sizes
        /// the buffer in TakeRaw.
        /// </summary>
        private long _bytes;
        private float _lastActivity;

        internal CdBlobMeta Meta { get { return _meta; } }

        internal bool Active { get { return _meta != null; } }

        internal bool Stalled(float now)
        {
            // True only while a transfer is active; for example, a last fragment at 100 s makes
            // now = 146 s stalled, since 46 exceeds 45.
            return _meta != null && now - _lastActivity > CdNet.TransferStallSeconds;
        }

        internal void Reset()
        {
            _meta = null;
            _parts = null;
            _received = 0;
            _bytes = 0;
        }

        // Returns 1 when the transfer is complete, 0 while it still waits for fragments, -1
        // when the package is malformed.
        internal int Add(ZPackage p, float now, long allowedKinds)
        {
            try
            {
                // The common fields are read before any check; a truncated package throws and ends
                // in the catch as -1.
                int kind = p.ReadInt();
                long tid = p.ReadLong();
                int idx = p.ReadInt();
                int total = p.ReadInt();
                bool hasMeta = p.ReadBool();
                if (kind < (int)CdBlobKind.Restore || kind > (int)CdBlobKind.Final) return -1;
                // Bit n of allowedKinds admits kind n; for example, accepting only Upload and
                // Final means passing (1L << 2) | (1L << 4) = 20.
                if ((allowedKinds & (1L << kind)) == 0) return -1;
                if (total < 1 || total > CdNet.MaxFragments || idx < 0 || idx >= total) return -1;
                // A different transfer id silently discards the partial transfer, so the newest
                // one wins.
                if (_meta != null && _meta.TransferId != tid) Reset();
                if (_meta == null)
                {
                    // A new transfer can only start with fragment 0 carrying the header.
                    if (!hasMeta || idx != 0) return -1;
                    var m = new CdBlobMeta();
                    m.Kind = (CdBlobKind)kind;
                    m.TransferId = tid;
                    m.FragmentCount = total;
                    m.Generation = p.ReadInt();
                    m.Revision = p.ReadLong();
                    m.RequestId = p.ReadLong();
                    m.RawLength = p.ReadInt();
                    m.Compressed = p.ReadBool();
                    m.RawHash = p.ReadByteArray();
                    // Rejects a raw length outside 1 to 48 MiB or a hash that is not 32 bytes;
                    // nothing is stored then.
                    if (m.RawLength <= 0 || m.RawLength > CdNet.MaxRawBytes || m.RawHash == null || m.RawHash.Length != 32) return -1;
                    _meta = m;
                    _parts = new byte[total][];
                    _received = 0;
                    _bytes = 0;
                }
                else if (hasMeta) return -1;
                if (total != _meta.FragmentCount) { Reset(); return -1; }
                byte[] chunk = p.ReadByteArray();
                if (chunk == null || chunk.Length > CdNet.FragmentBytes) { Reset(); return -1; }
                // A duplicate index drops the whole transfer. Because of this, reaching
                // FragmentCount received parts below means that every slot is filled.
                if (_parts[idx] != null) { Reset(); return -1; }
                _parts[idx] = chunk;
                _received++;
                _bytes += chunk.Length;
                // Caps the packed bytes at MaxRawBytes plus 1024, which bounds memory even when
                // fragments are smaller than declared.
                if (_bytes > (long)CdNet.MaxRawBytes + 1024) { Reset(); return -1; }
                _lastActivity = now;
                return _received == _meta.FragmentCount ? 1 : 0;
            }
            catch
            {
                Reset();
                return -1;
            }
        }

        // The raw bytes with compression undone and both the length and the hash verified;
        // null when anything was off.  The blob is only meaningful as a whole, so callers
        // treat null exactly like a transport error.
        internal byte[] TakeRaw(out CdBlobMeta meta)
        {
            var m = _meta;
            meta = m;
            if (m == null) return null;
            try
            {
                // If called before every part has arrived, a null part throws and the result is
                // null.
                var packed = new byte[_bytes];
                int o = 0;
                for (int i = 0; i < _parts.Length; i++)
                {
                    Buffer.BlockCopy(_parts[i], 0, packed, o, _parts[i].Length);
                    o += _parts[i].Length;
                }
                // An uncompressed transfer is used as it stands, and it must still match RawLength
                // exactly.
                byte[] raw = m.Compressed ? CdNet.Decompress(packed, m.RawLength) : packed;
                if (raw == null || raw.Length != m.RawLength) return null;
                byte[] h = CdWorldStore.Sha256(raw);
                // Add guaranteed that RawHash has 32 bytes, so the fixed loop bound cannot
                // overrun.
                for (int i = 0; i < 32; i++) if (h[i] != m.RawHash[i]) return null;
                return raw;
            }
            catch
            {
                return null;
            }
            finally
            {
                // Only the fragment data is dropped; _meta stays set, so Active remains true until
                // Reset is called.
                _parts = null;
                _received = 0;
                _bytes = 0;
            }
        }
    }
}
