/*
 * Sends storage panel requests and collects the replies into static fields that the panel reads.
 * Request writes an op code, and for higher ops also an account, character id and file name. On
 * the server it hands the package straight to CdServer.HandleAdmin; otherwise it sends a routed
 * RPC to the server peer. OnAdminResult stores the status text and OnData fills the character and
 * backup tables. EnsureRegistered must have run on the current ZRoutedRpc instance, or no replies
 * arrive.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL
{
    // Client view of the storage.  The panel asks the host with a single RPC and the host
    // answers with a small table.
    internal static class CdPanelBridge
    {
        /// <summary>
        /// Unscaled time of the last locally handled request or the last received status message.
        /// </summary>
        internal static float LastAt;
        private static ZRoutedRpc _registeredOn;

        internal static void EnsureRegistered()
        {
            ZRoutedRpc r = ZRoutedRpc.instance;
            // Compares references, so each new ZRoutedRpc instance is registered once and a
            // repeated call on the same instance does nothing.
            if (r == null || ReferenceEquals(r, _registeredOn)) return;
            _registeredOn = r;
            // The server's admin handler is registered on the same instance, so a host receives
            // the requests as well.
            r.Register<ZPackage>(CdNet.RpcAdmin, CdServer.OnAdmin);
            r.Register<ZPackage>(CdNet.RpcAdminRes, OnAdminResult);
            r.Register<ZPackage>(CdNet.RpcAdminData, OnData);
        }

        internal static string LastMessage = "";
        internal static readonly List<CdWorldStore.CdCharInfo> Chars = new List<CdWorldStore.CdCharInfo>();
        internal static bool CharsLoaded;

        internal static string BackupsAccount = "";
        internal static long BackupsCharacter;
        internal static readonly List<CdWorldStore.CdBackupInfo> Backups = new List<CdWorldStore.CdBackupInfo>();
        internal static bool BackupsLoaded;

        internal static void OnData(long sender, ZPackage pkg)
        {
            try
            {
                int kind = pkg.ReadInt();
                // Kind 3 carries the character table and kind 4 the backups of one character;
                // other kinds are ignored.
                if (kind == 3)
                {
                    // The count is capped at 200 so that a large value cannot drive the loop. A
                    // package that throws midway leaves a partly filled list and CharsLoaded
                    // unchanged.
                    int n = Math.Min(pkg.ReadInt(), 200);
                    Chars.Clear();
                    for (int i = 0; i < n; i++)
                    {
                        var c = new CdWorldStore.CdCharInfo();
                        c.Account = pkg.ReadString();
                        c.CharacterId = pkg.ReadLong();
                        c.Name = pkg.ReadString();
                        c.Revision = pkg.ReadLong();
                        c.SavedTicks = pkg.ReadLong();
                        c.Backups = pkg.ReadInt();
                        c.Online = pkg.ReadBool();
                        Chars.Add(c);
                    }
                    CharsLoaded = true;
                }
                else if (kind == 4)
                {
                    string account = pkg.ReadString();
                    long id = pkg.ReadLong();
                    int n = Math.Min(pkg.ReadInt(), 20);
                    Backups.Clear();
                    for (int i = 0; i < n; i++) Backups.Add(new CdWorldStore.CdBackupInfo { File = pkg.ReadString(), Revision = pkg.ReadLong(), SavedTicks = pkg.ReadLong(), Bytes = pkg.ReadLong() });
                    // Set only after the whole list has been read, so these fields describe the
                    // list now held.
                    BackupsAccount = account;
                    BackupsCharacter = id;
                    BackupsLoaded = true;
                }
            }
            catch { }
        }

        internal static bool Request(int op, string account, long characterId, string file)
        {
            ZNet net = ZNet.instance;
            if (net == null) return false;
            var pkg = new ZPackage();
            pkg.Write(op);
            // Layout: op, then account and id for op 4 and above, then a file for op 5; the server
            // must read in the same order.
            if (op >= 4) { pkg.Write(account ?? ""); pkg.Write(characterId); }
            if (op == 5) pkg.Write(file ?? "");
            if (net.IsServer())
            {
                // Rewinds the package just written so that the local handler reads it from the
                // start.
                pkg.SetPos(0);
                CdServer.HandleAdmin(0L, pkg, true);
                LastAt = UnityEngine.Time.unscaledTime;
                return true;
            }
            ZNetPeer peer = net.GetServerPeer();
            // Returns false when there is no server peer or no routed RPC instance, for example
            // before connecting.
            if (peer == null || ZRoutedRpc.instance == null) return false;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, CdNet.RpcAdmin, new object[] { pkg });
            return true;
        }

        internal static void OnAdminResult(long sender, ZPackage pkg)
        {
            try { LastMessage = pkg.ReadString(); LastAt = UnityEngine.Time.unscaledTime; }
            catch { }
        }

        // Handled locally when this instance is the server.
        internal static bool Request(int op)
        {
            // Same path as the other overload, but the package holds only the op code.
            ZNet net = ZNet.instance;
            if (net == null) return false;
            var pkg = new ZPackage();
            pkg.Write(op);
            if (net.IsServer())
            {
                pkg.SetPos(0);
                CdServer.HandleAdmin(0L, pkg, true);
                LastAt = UnityEngine.Time.unscaledTime;
                return true;
            }
            ZNetPeer peer = net.GetServerPeer();
            if (peer == null || ZRoutedRpc.instance == null) return false;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, CdNet.RpcAdmin, new object[] { pkg });
            return true;
        }
    }
}
