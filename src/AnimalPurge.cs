using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // "Kill all tamed" for the settings page: delete every tamed animal of one kind, adults and young.
    //
    // Admins, not everyone: it deletes the animals of every peer on a hosted world, not just the caller's,
    // and it is irreversible. LocalCanEdit on the asking side is only a courtesy; the server checks
    // `ConfigSync.IsPeerAdmin` itself against the SENDER.
    internal static class AnimalPurge
    {
        internal const string RpcRequest = "Cynotix.UQ.PurgeReq";
        internal const string RpcDo      = "Cynotix.UQ.PurgeDo";
        /// <summary>
        /// Unpack accepts only a name count from 1 to this.
        /// </summary>
        const int MaxNames = 8;

        static readonly FieldInfo RoutedId = AccessTools.Field(typeof(ZRoutedRpc), "m_id");
        /// <summary>
        /// The local routed-RPC id, read by reflection; 0 if it can't be read. It identifies calls
        /// the host made to itself.
        /// </summary>
        static long OwnId()
        {
            try { return ZRoutedRpc.instance != null && RoutedId != null ? (long)RoutedId.GetValue(ZRoutedRpc.instance) : 0L; }
            catch { return 0L; }
        }

        /// <summary>
        /// Adult prefab, its young and its offspring prefabs, without duplicates. If the prefab
        /// lookup throws, the names gathered so far are still returned.
        /// </summary>
        static List<string> NamesOf(AnimalDef d)
        {
            List<string> list = new List<string>(4);
            list.Add(d.Prefab);
            if (!string.IsNullOrEmpty(d.Young) && !list.Contains(d.Young)) list.Add(d.Young);
            try
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(d.Prefab) : null;
                Procreation p = prefab != null ? prefab.GetComponent<Procreation>() : null;
                if (p != null && p.m_offspring != null && !list.Contains(p.m_offspring.name)) list.Add(p.m_offspring.name);
                if (p != null && p.m_noPartnerOffspring != null && !list.Contains(p.m_noPartnerOffspring.name)) list.Add(p.m_noPartnerOffspring.name);
            }
            catch { }
            return list;
        }

        // Returns true if the request was sent (an admin is asking; the server decides the rest).
        internal static bool Request(AnimalDef d)
        {
            ZNet net = ZNet.instance;
            if (d == null || net == null || ZRoutedRpc.instance == null || !ConfigSync.LocalCanEdit) return false;
            ConfigSync.EnsureRegistered();
            ZPackage pkg = Pack(NamesOf(d));
            // On a host the request goes straight to Broadcast without passing through OnRequest.
            if (net.IsServer()) { Broadcast(pkg); return true; } // a hosted world: this IS the server
            ZNetPeer server = net.GetServerPeer();
            if (server == null) return false;
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcRequest, new object[] { pkg });
            return true;
        }

        static ZPackage Pack(List<string> names)
        {
            ZPackage p = new ZPackage();
            p.Write(names.Count);
            for (int i = 0; i < names.Count; i++) p.Write(names[i]);
            return p;
        }

        static List<string> Unpack(ZPackage pkg)
        {
            List<string> list = new List<string>(4);
            int count = pkg.ReadInt();
            // A count outside 1..MaxNames yields an empty list, which every caller treats as
            // nothing to do; empty or overlong names are dropped one by one.
            if (count < 1 || count > MaxNames) return list;
            for (int i = 0; i < count; i++)
            {
                string s = pkg.ReadString();
                if (!string.IsNullOrEmpty(s) && s.Length <= 64) list.Add(s);
            }
            return list;
        }

        // Server, on an accepted request: pass it to the world.
        static void Broadcast(ZPackage pkg)
        {
            // The package may be at its end (Pack just wrote it on a host), so rewind before
            // reading.
            pkg.SetPos(0);
            List<string> names = Unpack(pkg);
            if (names.Count == 0 || ZRoutedRpc.instance == null) return;
            // Re-packed from the filtered list, so only names that passed Unpack's limits go out.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcDo, new object[] { Pack(names) });
        }

        // Server only: the asker must be an admin (or the host).
        internal static void OnRequest(long sender, ZPackage pkg)
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null || !net.IsServer()) return;
                ZNetPeer peer = net.GetPeer(sender);
                if (!(sender == OwnId() || (peer != null && ConfigSync.IsPeerAdmin(peer)))) { Plugin.Warn("Refused a 'kill all tamed' request from '" + (peer != null ? peer.m_playerName : "?") + "': not in the server admin list."); return; }
                Plugin.Log("Admin '" + (peer != null ? peer.m_playerName : "host") + "' asked to kill the tamed animals of a kind.");
                Broadcast(pkg);
            }
            catch (Exception ex) { Plugin.Warn("Kill all tamed request failed: " + ex.Message); }
        }

        // Every client applies it to the prefab NAMES in the pack (adult and young), to the tamed ones whose owner is this client.
        internal static void OnDo(long sender, ZPackage pkg)
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null) return;
                // Accepted only from the server: on the server its own id, on a client the server
                // peer's uid.
                if (net.IsServer()) { if (sender != OwnId()) return; }
                else { ZNetPeer server = net.GetServerPeer(); if (server == null || server.m_uid != sender) return; }
                List<string> names = Unpack(pkg);
                if (names.Count == 0) return;
                List<Character> all = new List<Character>(Character.GetAllCharacters());
                int killed = 0;
                for (int i = 0; i < all.Count; i++)
                {
                    Character c = all[i];
                    if (c == null || c.IsDead() || !c.IsTamed()) continue;
                    if (!names.Contains(Utils.GetPrefabName(c.gameObject))) continue;
                    ZNetView view = c.GetComponent<ZNetView>();
                    // Only the owning peer deals the damage, so each loaded animal is hit once;
                    // animals in areas nobody has loaded are not reached.
                    if (view == null || !view.IsValid() || !view.IsOwner()) continue;
                    HitData hit = new HitData();
                    hit.m_damage.m_damage = 1000000f;
                    hit.m_point = c.GetCenterPoint();
                    hit.m_dir = Vector3.up;
                    c.Damage(hit);
                    // Counts hits dealt, not confirmed deaths.
                    killed++;
                }
                if (killed > 0) Plugin.Log("Killed " + killed + " tamed animal(s) (" + string.Join(", ", names.ToArray()) + ").");
            }
            catch (Exception ex) { Plugin.Warn("Kill all tamed failed: " + ex.Message); }
        }
    }
}
