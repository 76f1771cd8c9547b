using System.IO;
using System.IO.Compression;
using HarmonyLib;

namespace UltimateQOL
{
    // Exact, connection scoped transfer of a character file.  Client and server each speak
    // their own copy of these rules; nothing else reads the traffic.
    internal static class CdNet
    {
        internal const int Protocol = 1;
        internal const string RpcHello = "Cynotix.UQ.CD.Hello";
        internal const string RpcState = "Cynotix.UQ.CD.State";
        internal const string RpcBlob = "Cynotix.UQ.CD.Blob";
        internal const string RpcAck = "Cynotix.UQ.CD.Ack";
        internal const string RpcSaveReq = "Cynotix.UQ.CD.SaveReq";
        internal const string RpcSaveRes = "Cynotix.UQ.CD.SaveRes";
        internal const string RpcWish = "Cynotix.UQ.CD.Wish";
        internal const string RpcAdmin = "Cynotix.UQ.CD.Admin";
        internal const string RpcAdminRes = "Cynotix.UQ.CD.AdminRes";
        internal const string RpcAdminData = "Cynotix.UQ.CD.AdminData";

        /// <summary>
        /// 400 fragments of 128 KiB give 50 MiB, above the 48 MiB raw limit, so a file that fails
        /// to compress still fits.
        /// </summary>
        internal const int FragmentBytes = 128 * 1024;
        internal const int MaxFragments = 400;
        internal const int MaxRawBytes = 48 * 1024 * 1024;

        internal const float TransferStallSeconds = 45f;

        // The sender waits while the transport queue holds more than this many bytes.
        internal const int SendQueueLimit = 20000;

        // A leaving client tolerates a larger transport queue while it pushes its final file.
        internal const int LeaveQueueLimit = 256 * 1024;

        // A character file compresses well, so it is deflated whenever that makes it smaller.
        internal static byte[] Compress(byte[] raw, out bool compressed)
        {
            compressed = false;
            // Files under 1024 bytes are sent as they are.
            if (raw.Length < 1024) return raw;
            using (var m = new MemoryStream(raw.Length / 2 + 64))
            {
                using (var ds = new DeflateStream(m, CompressionLevel.Fastest, true))
                    ds.Write(raw, 0, raw.Length);
                // Compression is dropped if it does not shrink the data.
                if (m.Length >= raw.Length) return raw;
                compressed = true;
                return m.ToArray();
            }
        }

        // Decompresses exactly the expected number of bytes; anything else yields null.
        internal static byte[] Decompress(byte[] data, int expectedRaw)
        {
            if (expectedRaw <= 0 || expectedRaw > MaxRawBytes) return null;
            using (var m = new MemoryStream(data, false))
            using (var ds = new DeflateStream(m, CompressionMode.Decompress))
            {
                // DeflateStream.Read may legally return after a single inflater cycle, so a
                // short read here says nothing reliable.  Read one cycle at a time until the
                // expected length has been reached, stalled, or exceeded.
                var buf = new byte[expectedRaw];
                int off = 0;
                while (off < expectedRaw)
                {
                    int k = ds.Read(buf, off, expectedRaw - off);
                    if (k <= 0) break;
                    off += k;
                }
                if (off != expectedRaw) return null;
                // Any byte beyond the expected length rejects the data.
                if (ds.ReadByte() != -1)
                    return null;
                return buf;
            }
        }
    }
}
