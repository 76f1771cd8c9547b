/*
 * Runs a role-based management panel for players over routed RPCs, with the server deciding every
 * outcome. Clients ask for a snapshot or send an action. The server works out the caller's role
 * from the peer's host ID, checked against the game's admin list and a moderator file. It applies
 * kicks, bans, whitelist, admin and moderator changes, logs them, and answers with a result key
 * and a fresh snapshot. ServerStep must be called repeatedly on the server: it resets per-session
 * state when the ZNet instance changes, drains the delayed kick queue, records departures every 2
 * seconds and rechecks files every 60 seconds. Clients also report their BepInEx plugins and
 * preloader patchers, and any mismatch is answered with a notice followed by a queued kick.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Centralised management screen. The server is the sole source of truth:
    // bans/admins/whitelist are the game's own files, nicknames and moderators are
    // small sidecar files next to them. Every action is validated here again,
    // because the hidden UI checks are not a security boundary.
    internal static class Management
    {
        /// <summary>
        /// Routed RPC names shared by both sides: Req, Do and ModList go to the server, while Info,
        /// Data, Result and Notice come back to a client, so each name has to match on both ends.
        /// </summary>
        internal const string RpcInfo   = "Cynotix.UQ.MgInfo";
        internal const string RpcReq    = "Cynotix.UQ.MgReq";
        internal const string RpcData   = "Cynotix.UQ.MgData";
        internal const string RpcDo     = "Cynotix.UQ.MgDo";
        internal const string RpcResult = "Cynotix.UQ.MgResult";
        internal const string RpcNotice = "Cynotix.UQ.MgNotice";
        internal const string RpcMods   = "Cynotix.UQ.ModList";

        /// <summary>
        /// Action codes travel as the first int of an RpcDo package and are switched on in Execute;
        /// any other value ends in the mg_invalid result.
        /// </summary>
        internal const int ActKick = 1, ActBan = 2, ActUnban = 3;
        internal const int ActWlAdd = 4, ActWlAddOnline = 5, ActWlRemove = 6, ActWlClear = 7;
        internal const int ActAdminAdd = 8, ActAdminRemove = 9;
        internal const int ActModAdd = 10, ActModRemove = 11;

        /// <summary>
        /// Notice kinds: NoticeMods is followed by five entry lists, while the other kinds are
        /// followed by the acting name and the reason, as OnNotice reads them.
        /// </summary>
        internal const int NoticeKick = 1, NoticeBan = 2, NoticeMods = 3;

        // A stored action key instead of plain text, so the message is translated
        // on whichever machine shows it.
        internal const string KeyPrefix = "@@";

        /// <summary>
        /// Accessors for private ZNet fields, called per instance as AdminList(z); the lists they
        /// return are what the game itself saves to its text files.
        /// </summary>
        static readonly AccessTools.FieldRef<ZNet, SyncedList> AdminList = AccessTools.FieldRefAccess<ZNet, SyncedList>("m_adminList");
        static readonly AccessTools.FieldRef<ZNet, SyncedList> BannedList = AccessTools.FieldRefAccess<ZNet, SyncedList>("m_bannedList");
        static readonly AccessTools.FieldRef<ZNet, SyncedList> PermittedList = AccessTools.FieldRefAccess<ZNet, SyncedList>("m_permittedList");
        /// <summary>
        /// May be null if the method is not found, in which case Disconnect falls back to
        /// ZNet.Disconnect.
        /// </summary>
        static readonly MethodInfo InternalKick = AccessTools.Method(typeof(ZNet), "InternalKick", new Type[] { typeof(ZNetPeer) });

        // ---------------- state ----------------
        internal static MgRole LocalRole = MgRole.Player;
        /// <summary>
        /// Last snapshot received from the server; null before the first one arrives and again
        /// after ResetClient.
        /// </summary>
        internal static MgData Data;
        /// <summary>
        /// Bumped on every change of role, name or snapshot, so a UI can detect an update by
        /// comparing against the value it last saw.
        /// </summary>
        internal static int DataVersion;
        internal static string ServerName = "";
        /// <summary>
        /// The handler receives text that ShowResult has already translated, not the raw key.
        /// </summary>
        internal static Action<string, int> OnResult;          // key + colour level, for the UI

        /// <summary>
        /// Starts far in the past, so the first unforced Request passes the 4-second throttle at
        /// once: at time 0, 0 - (-100) = 100, which is not below 4.
        /// </summary>
        static float _lastRequest = -100f;

        /// <summary>
        /// Raw IDs exactly as written in moderator.txt; lookups go through Same, so platform
        /// prefixes and case do not matter.
        /// </summary>
        static readonly List<string> Moderators = new List<string>();
        /// <summary>
        /// Nicknames for whitelist IDs, keyed by Norm(id), loaded from and saved to
        /// permittedlist_names.txt.
        /// </summary>
        static readonly Dictionary<string, string> WhitelistNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last seen player name per Norm(id), used only for display and written to
        /// player_names.txt when _namesDirty is set.
        /// </summary>
        static readonly Dictionary<string, string> KnownNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Players who left during this session, newest first and capped at 20, with Extra holding
        /// the time they left.
        /// </summary>
        static readonly List<MgEntry> Recent = new List<MgEntry>();
        /// <summary>
        /// Ready peers already seen this session, keyed by uid; an entry moves to Recent once its
        /// peer is no longer present.
        /// </summary>
        static readonly Dictionary<long, MgEntry> SeenPeers = new Dictionary<long, MgEntry>();

        // Kicks are not instant: the notice has to reach the player before the
        // connection is closed.
        static readonly List<KeyValuePair<long, float>> KickQueue = new List<KeyValuePair<long, float>>();
        /// <summary>
        /// Time of each sender's last snapshot request, used for the 0.5-second limit in OnRequest.
        /// </summary>
        static readonly Dictionary<long, float> RequestTimes = new Dictionary<long, float>();
        /// <summary>
        /// Scratch set reused by TrackPeers for the uids that are ready on the current pass.
        /// </summary>
        static readonly HashSet<long> Present = new HashSet<long>();

        internal static string KeyRef(string key) { return KeyPrefix + key; }

        internal static string ResolveKey(string text)
        {
            // Plain text and empty strings come back unchanged; only prefixed text is stripped and
            // passed to Translation.T.
            if (string.IsNullOrEmpty(text) || !text.StartsWith(KeyPrefix, StringComparison.Ordinal)) return text;
            return Translation.T(text.Substring(KeyPrefix.Length));
        }

        /// <summary>
        /// Relies on MgRole being ordered Player &lt; Moderator &lt; Admin &lt; Master, which every
        /// role comparison in this class assumes.
        /// </summary>
        internal static bool LocalIsStaff { get { return LocalRole >= MgRole.Moderator; } }

        /// <summary>
        /// Client-side reset when leaving a server; bumping DataVersion lets the UI notice that the
        /// role and snapshot are gone.
        /// </summary>
        internal static void ResetClient()
        {
            LocalRole = MgRole.Player;
            ServerName = "";
            Data = null;
            DataVersion++;
        }

        // ---------------- client requests ----------------
        internal static void Request(bool force)
        {
            // Unforced calls within 4 seconds are dropped; e.g. last request at 10.0 and a call at
            // 12.5 gives 2.5 < 4, so it returns.
            if (!force && Time.unscaledTime - _lastRequest < 4f) return;
            // The time is stamped before the checks below, so an attempt that finds no server
            // still counts against the throttle.
            _lastRequest = Time.unscaledTime;

            ZNet z = ZNet.instance;
            if (z == null) return;
            // On the server itself the snapshot is built with a null viewer, which RoleOf treats
            // as Master, so the full data is shown without a round trip.
            if (z.IsServer()) { ReceiveData(BuildData(null)); return; }

            ZNetPeer sp = z.GetServerPeer();
            if (sp == null || ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            // The payload is a single int; OnRequest never reads it, because the request itself is
            // the signal.
            pkg.Write(NoticeKick);
            ZRoutedRpc.instance.InvokeRoutedRPC(sp.m_uid, RpcReq, new object[] { pkg });
        }

        internal static void Do(int action, string id, string text)
        {
            ZNet z = ZNet.instance;
            if (z == null) return;

            if (z.IsServer())
            {
                // On a listen host (or dedicated run from inside the game) we already
                // are the server, so skip the round trip.
                Result r = Execute(null, action, id ?? "", text ?? "");
                ShowResult(r.Key, r.Level);
                // The local snapshot is rebuilt straight away, so the host's lists reflect the
                // action just taken.
                ReceiveData(BuildData(null));
                return;
            }

            ZNetPeer sp = z.GetServerPeer();
            if (sp == null || ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            // Written in the order OnDo reads: action int, then id, then free text, with nulls
            // sent as empty strings.
            pkg.Write(action);
            pkg.Write(id ?? "");
            pkg.Write(text ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(sp.m_uid, RpcDo, new object[] { pkg });
        }

        // ---------------- client receive ----------------
        internal static void OnInfo(long sender, ZPackage pkg)
        {
            // Only packages that ServerAuth.FromServer accepts as coming from the server can
            // change the local role.
            if (!ServerAuth.FromServer(sender)) return;
            try
            {
                // Out-of-range values are clamped to the nearest end of the Player..Master range
                // instead of producing an undefined role.
                LocalRole = (MgRole)Mathf.Clamp(pkg.ReadInt(), (int)MgRole.Player, (int)MgRole.Master);
                ServerName = pkg.ReadString();
                DataVersion++;
            }
            catch { }
        }

        internal static void OnData(long sender, ZPackage pkg)
        {
            if (!ServerAuth.FromServer(sender)) return;
            // A truncated or malformed package throws inside Read; the warning is logged and the
            // previous Data stays in place.
            try { ReceiveData(Read(pkg)); }
            catch (Exception e) { Plugin.Warn("Management data: " + e.Message); }
        }

        static void ReceiveData(MgData d)
        {
            if (d == null) return;
            Data = d;
            // The role inside the snapshot replaces whatever OnInfo set earlier, since both come
            // from the server.
            LocalRole = (MgRole)d.Role;
            // An empty name in the snapshot keeps the name already known rather than blanking it.
            if (!string.IsNullOrEmpty(d.ServerName)) ServerName = d.ServerName;
            DataVersion++;
        }

        internal static void OnResultRpc(long sender, ZPackage pkg)
        {
            if (!ServerAuth.FromServer(sender)) return;
            try
            {
                // The key arrives untranslated, so ShowResult translates it in the language of
                // this client.
                string key = pkg.ReadString();
                int level = pkg.ReadInt();
                ShowResult(key, level);
                // A forced refresh skips the 4-second client throttle so the lists show the
                // outcome, though the server still applies its 0.5-second limit.
                Request(true);
            }
            catch { }
        }

        static void ShowResult(string key, int level)
        {
            // Copied to a local, so the null check and the call use the same delegate.
            Action<string, int> a = OnResult;
            if (a != null) a(Translation.T(key), level);
        }

        internal static void OnNotice(long sender, ZPackage pkg)
        {
            if (!ServerAuth.FromServer(sender)) return;
            try
            {
                int kind = pkg.ReadInt();
                // Read order mirrors the writers: kind and server name first, then either the five
                // mod lists or the actor name and reason.
                DisconnectNotice n = new DisconnectNotice { Kind = kind, Server = pkg.ReadString() };
                if (kind == NoticeMods)
                {
                    // The five lists come in the order OnModList writes them: missing, wrong
                    // version, extra, admin-only, patchers.
                    ReadList(pkg, n.Missing);
                    ReadList(pkg, n.Wrong);
                    ReadList(pkg, n.Extra);
                    ReadList(pkg, n.AdminOnly);
                    ReadList(pkg, n.Patchers);
                }
                else
                {
                    n.By = pkg.ReadString();
                    n.Reason = pkg.ReadString();
                }
                // Local time of receipt, not a time sent by the server.
                n.When = DateTime.Now;
                MenuPanels.Notice = n;
            }
            catch (Exception e) { Plugin.Warn("Disconnect notice: " + e.Message); }
        }

        // ---------------- client mod report ----------------
        internal static void SendModList(long server)
        {
            try
            {
                // Layout read by OnModList: plugin count, then GUID, name and version per plugin;
                // patcher count, then file name and version per patcher.
                ZPackage pkg = new ZPackage();
                List<MgEntry> mods = LocalMods();
                pkg.Write(mods.Count);
                for (int i = 0; i < mods.Count; i++) { pkg.Write(mods[i].Id); pkg.Write(mods[i].Name); pkg.Write(mods[i].Extra); }
                List<MgEntry> patchers = LocalPatchers();
                pkg.Write(patchers.Count);
                for (int i = 0; i < patchers.Count; i++) { pkg.Write(patchers[i].Id); pkg.Write(patchers[i].Extra); }
                ZRoutedRpc.instance.InvokeRoutedRPC(server, RpcMods, new object[] { pkg });
            }
            catch (Exception e) { Plugin.Warn("Mod list: " + e.Message); }
        }

        // BepInEx does not change while a session runs, so they are read once.
        static List<MgEntry> _localMods, _localPatchers;

        internal static List<MgEntry> LocalMods()
        {
            // Returns the cached list once a non-empty loader state has been seen.
            if (_localMods != null) return _localMods;
            List<MgEntry> list = new List<MgEntry>();
            // Where a GUID or name is missing from the metadata, the dictionary key takes its
            // place, and plugins without metadata are skipped.
            foreach (KeyValuePair<string, BepInEx.PluginInfo> pair in Chainloader.PluginInfos)
            {
                BepInEx.PluginInfo info = pair.Value;
                if (info == null || info.Metadata == null) continue;
                list.Add(new MgEntry
                {
                    Id = info.Metadata.GUID ?? pair.Key,
                    Name = info.Metadata.Name ?? pair.Key,
                    Extra = info.Metadata.Version != null ? info.Metadata.Version.ToString() : ""
                });
            }
            // Sorted by display name, ignoring case, for the panel.
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            // Cache only the complete list. When this is run from Awake the loader has
            // not registered anything yet, and a list cached at that moment would stay
            // empty for the whole session.
            if (Chainloader.PluginInfos.Count > 0) _localMods = list;
            // An uncached list is still returned, so an early call gets the plugins known at that
            // moment.
            return list;
        }

        // The preloader patcher DLLs. Version comes from the assembly itself, since
        // there is no BepInEx metadata for these.
        internal static List<MgEntry> LocalPatchers()
        {
            // Unlike LocalMods, this caches even an empty result, so it is computed only once per
            // process.
            if (_localPatchers != null) return _localPatchers;
            List<MgEntry> list = new List<MgEntry>();
            try
            {
                string root = BepInEx.Paths.PatcherPluginPath;
                if (!string.IsNullOrEmpty(root) && Directory.Exists(root))
                {
                    // Subfolders are searched too, but only the file name is kept as the ID, so
                    // the folder a patcher sits in plays no part in comparisons.
                    foreach (string f in Directory.GetFiles(root, "*.dll", SearchOption.AllDirectories))
                    {
                        string ver = "";
                        // A DLL whose assembly name cannot be read keeps an empty version instead
                        // of being dropped.
                        try { ver = System.Reflection.AssemblyName.GetAssemblyName(f).Version.ToString(); }
                        catch { }
                        list.Add(new MgEntry { Id = Path.GetFileName(f), Name = Path.GetFileName(f), Extra = ver });
                    }
                }
            }
            catch (Exception e) { Plugin.Warn("Patcher list: " + e.Message); }
            // Sorted by file name, ignoring case.
            list.Sort((a, b) => string.Compare(a.Id, b.Id, StringComparison.OrdinalIgnoreCase));
            _localPatchers = list;
            return list;
        }

        // ---------------- file locations ----------------
        // Sit next to the game's own bans.txt / adminlist.txt / permittedlist.txt,
        // so world-specific banlists keep working unchanged.
        static string _dir;
        /// <summary>
        /// Last write time (UTC) of moderator.txt that was loaded or saved; DateTime.MinValue
        /// forces the next check to reload.
        /// </summary>
        static DateTime _modFileTime;

        /// <summary>
        /// Finds the folder of the game's admin list through reflection on
        /// SyncedList.m_fileLocation.m_path, falling back to ModPaths.Root, and caches it until
        /// ServerStep clears _dir for a new session.
        /// </summary>
        static string Dir()
        {
            if (_dir != null) return _dir;
            string found = null;
            try
            {
                ZNet z = ZNet.instance;
                SyncedList admins = z != null ? AdminList(z) : null;
                if (admins != null)
                {
                    // The m_fileLocation field is looked up as non-public, while m_path is looked
                    // up with default flags, i.e. as a public member.
                    FieldInfo f = typeof(SyncedList).GetField("m_fileLocation", BindingFlags.NonPublic | BindingFlags.Instance);
                    object fl = f != null ? f.GetValue(admins) : null;
                    FieldInfo p = fl != null ? fl.GetType().GetField("m_path") : null;
                    string path = p != null ? p.GetValue(fl) as string : null;
                    if (!string.IsNullOrEmpty(path)) found = Path.GetDirectoryName(path);
                }
            }
            catch { }
            // The fallback is used when reflection failed, returned nothing, or points to a folder
            // that does not exist.
            if (string.IsNullOrEmpty(found) || !Directory.Exists(found)) found = ModPaths.Root;
            // A failure here is ignored; later file reads and writes report their own warnings.
            try { Directory.CreateDirectory(found); } catch { }
            _dir = found;
            return found;
        }

        static string FileIn(string name) { return Path.Combine(Dir(), name); }

        // ---------------- helpers ----------------
        internal static string Norm(string id)
        {
            // Trims, drops everything up to the first underscore when it is neither the first nor
            // the last character, then lowercases; e.g. "Pfx_ABC12" gives "abc12", while "_x" and
            // "abc_" are only lowercased.
            if (string.IsNullOrEmpty(id)) return "";
            id = id.Trim();
            int u = id.IndexOf('_');
            return (u > 0 && u < id.Length - 1 ? id.Substring(u + 1) : id).ToLowerInvariant();
        }

        /// <summary>
        /// Two IDs that normalise to empty never match, so a blank ID cannot equal another blank
        /// ID.
        /// </summary>
        static bool Same(string a, string b) { return Norm(a).Length > 0 && Norm(a) == Norm(b); }

        static bool Contains(List<string> list, string id)
        {
            if (list == null) return false;
            // Linear scan with the normalised comparison, so "Pfx_123" in the list matches "123".
            for (int i = 0; i < list.Count; i++) if (Same(list[i], id)) return true;
            return false;
        }

        static string HostOf(ZNetPeer peer)
        {
            // Any missing socket, null host name or exception yields an empty ID, which RoleOfId
            // treats as a plain player.
            try { return peer == null || peer.m_socket == null ? "" : (peer.m_socket.GetHostName() ?? ""); }
            catch { return ""; }
        }

        // The first real entry of the admin list is the host.
        static string MasterId()
        {
            // Example: a list of "// header", "", "12345", "678" returns "12345", because blank
            // and slash-led lines are skipped and the search stops at the first real ID.
            ZNet z = ZNet.instance;
            SyncedList adm = z != null ? AdminList(z) : null;
            List<string> list = adm != null ? adm.GetList() : null;
            if (list == null) return "";
            for (int i = 0; i < list.Count; i++)
            {
                string s = (list[i] ?? "").Trim();
                if (s.Length > 0 && !s.StartsWith("/")) return s;
            }
            return "";
        }

        static MgRole RoleOf(ZNetPeer peer)
        {
            if (peer == null) return MgRole.Master;       // own listen host
            return RoleOfId(HostOf(peer));
        }

        /// <summary>
        /// The checks run in order, so an ID that is both the first admin entry and an admin counts
        /// as Master; an empty ID or a missing ZNet gives Player.
        /// </summary>
        static MgRole RoleOfId(string id)
        {
            ZNet z = ZNet.instance;
            if (z == null || string.IsNullOrEmpty(id)) return MgRole.Player;
            if (Same(MasterId(), id)) return MgRole.Master;
            bool admin;
            // If the game's admin check throws, the ID is treated as not an admin.
            try { admin = z.IsAdmin(id); } catch { admin = false; }
            if (admin) return MgRole.Admin;
            if (Contains(Moderators, id)) return MgRole.Moderator;
            return MgRole.Player;
        }

        /// <summary>
        /// The last seen name wins over the whitelist nickname; an empty string means neither is
        /// known.
        /// </summary>
        static string NameOf(string id)
        {
            string n;
            if (KnownNames.TryGetValue(Norm(id), out n)) return n;
            if (WhitelistNames.TryGetValue(Norm(id), out n)) return n;
            return "";
        }

        // ---------------- server loop ----------------
        internal static void ServerStep()
        {
            ZNet z = ZNet.instance;
            // Does nothing on clients, so it can be called from a shared update loop.
            if (z == null || !z.IsServer()) return;

            // A different ZNet instance means a new session, so all per-session state is reset and
            // the files are loaded again.
            if (!ReferenceEquals(z, _session))
            {
                _session = z;
                // Cleared before LoadFiles so that Dir resolves the new world's folder rather than
                // the previous one.
                _dir = null;
                SeenPeers.Clear();
                KickQueue.Clear();
                Recent.Clear();
                RequestTimes.Clear();
                LoadFiles();
                ServerModsReset();
                // A listen host is Master locally; a dedicated server leaves LocalRole unchanged.
                if (!z.IsDedicated()) LocalRole = MgRole.Master;
            }

            float now = Time.unscaledTime;

            // Walked backwards so that RemoveAt does not shift entries that have not been visited
            // yet.
            for (int i = KickQueue.Count - 1; i >= 0; i--)
            {
                if (now < KickQueue[i].Value) continue;
                // Hold the disconnect until the notice and the save have actually been
                // written and flushed, instead of cutting the socket with data pending.
                ZNetPeer p = z.GetPeer(KickQueue[i].Key);
                // The entry stays queued while CdServer.KickMayProceed says no, and is retried on
                // every call.
                if (p != null && !CdServer.KickMayProceed(p)) continue;
                KickQueue.RemoveAt(i);
                // A peer that has already left is simply dropped from the queue.
                if (p != null) Disconnect(z, p);
            }

            // The kick queue above runs on every call; the work below runs at most every 2
            // seconds.
            if (now < _nextStep) return;
            _nextStep = now + 2f;

            TrackPeers(z);

            // _nextFileCheck starts at 0, so the first server step in a process rechecks
            // moderator.txt immediately.
            if (now >= _nextFileCheck)
            {
                _nextFileCheck = now + 60f;
                ReloadModeratorsIfChanged();
                // Player names are written only when TrackPeers or an add action changed them.
                if (_namesDirty) SaveKnownNames();
            }
        }

        static ZNet _session;
        static float _nextStep;
        static float _nextFileCheck;
        static bool _namesDirty;

        /// <summary>
        /// Prefers the game's internal kick method and falls back to ZNet.Disconnect; any failure
        /// is only logged.
        /// </summary>
        static void Disconnect(ZNet z, ZNetPeer peer)
        {
            try { if (InternalKick != null) InternalKick.Invoke(z, new object[] { peer }); else z.Disconnect(peer); }
            catch (Exception e) { Plugin.Warn("Disconnect: " + e.Message); }
        }

        /// <summary>
        /// Records a ready peer once per connection, caching its last name, and moves peers that
        /// are no longer ready or connected into Recent.
        /// </summary>
        static void TrackPeers(ZNet z)
        {
            List<ZNetPeer> all = z.GetPeers();
            Present.Clear();
            for (int i = 0; i < all.Count; i++)
            {
                ZNetPeer p = all[i];
                if (p == null || !p.IsReady()) continue;
                // Present is rebuilt on each pass from ready peers only, so a peer that is no
                // longer ready counts as gone.
                Present.Add(p.m_uid);
                if (SeenPeers.ContainsKey(p.m_uid)) continue;

                string id = HostOf(p);
                SeenPeers[p.m_uid] = new MgEntry { Id = id, Name = p.m_playerName ?? "" };
                // Names are only display cache, so record them - never act on the name.
                if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(p.m_playerName))
                {
                    string old;
                    // Written only when the name is new or different, so an unchanged name does
                    // not mark the file dirty.
                    if (!KnownNames.TryGetValue(Norm(id), out old) || old != p.m_playerName)
                    {
                        KnownNames[Norm(id)] = p.m_playerName;
                        _namesDirty = true;
                    }
                }
            }

            // Departed uids are collected first because the dictionary cannot be modified while it
            // is being enumerated.
            List<long> gone = null;
            foreach (KeyValuePair<long, MgEntry> kv in SeenPeers)
                if (!Present.Contains(kv.Key)) (gone ?? (gone = new List<long>())).Add(kv.Key);
            if (gone == null) return;

            for (int i = 0; i < gone.Count; i++)
            {
                MgEntry e = SeenPeers[gone[i]];
                SeenPeers.Remove(gone[i]);
                // Extra now holds the departure time, which BuildData sends as-is.
                e.Extra = Stamp();
                // Newest first; the loop below trims the list back to 20 entries by dropping the
                // oldest.
                Recent.Insert(0, e);
            }
            while (Recent.Count > 20) Recent.RemoveAt(Recent.Count - 1);
        }

        /// <summary>
        /// Sends the peer its role and the server name in the order OnInfo reads them.
        /// </summary>
        internal static void SendInfo(ZNetPeer peer)
        {
            if (peer == null || ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write((int)RoleOf(peer));
            pkg.Write(ServerDisplayName());
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcInfo, new object[] { pkg });
        }

        static void SendInfoToAll()
        {
            ZNet z = ZNet.instance;
            if (z == null) return;
            List<ZNetPeer> all = z.GetPeers();
            // Every ready peer has its role recomputed, so changes to admins or moderators reach
            // their panels without a reconnect.
            for (int i = 0; i < all.Count; i++) if (all[i] != null && all[i].IsReady()) SendInfo(all[i]);
            LocalRole = MgRole.Master;   // host GUI refresh
        }

        static string ServerDisplayName()
        {
            try
            {
                // The configured server name first; the world name only when none is set.
                FieldInfo f = typeof(ZNet).GetField("m_ServerName", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                string srv = f != null ? f.GetValue(null) as string : null;
                if (!string.IsNullOrEmpty(srv)) return srv;
                return ZNet.instance != null ? (ZNet.instance.GetWorldName() ?? "") : "";
            }
            catch { return ""; }
        }

        // ---------------- files ----------------
        static void LoadFiles()
        {
            // Both maps are emptied first, so names from a previous world do not carry over.
            WhitelistNames.Clear();
            KnownNames.Clear();
            ReadPairs(FileIn("permittedlist_names.txt"), WhitelistNames);
            ReadPairs(FileIn("player_names.txt"), KnownNames);
            // Resetting the stored time forces ReloadModeratorsIfChanged to read the file for this
            // session.
            _modFileTime = DateTime.MinValue;
            ReloadModeratorsIfChanged();
        }

        /// <summary>
        /// Each line is "id nickname", split at the first space or tab; e.g. "Pfx_123  Some Name"
        /// stores "Some Name" under key "123", and a later line with the same ID overwrites it.
        /// </summary>
        static void ReadPairs(string path, Dictionary<string, string> into)
        {
            try
            {
                if (!File.Exists(path)) return;
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    // Blank lines and lines starting with // or # are skipped.
                    if (line.Length == 0 || line.StartsWith("//") || line.StartsWith("#")) continue;
                    int sp = line.IndexOfAny(new char[] { ' ', '\t' });
                    string id = sp < 0 ? line : line.Substring(0, sp);
                    string nick = sp < 0 ? "" : line.Substring(sp + 1).Trim();
                    into[Norm(id)] = nick;
                }
            }
            catch (Exception e) { Plugin.Warn("Could not read " + path + ": " + e.Message); }
        }

        /// <summary>
        /// With an order, writes one line per raw ID in that order, adding the nickname when one
        /// exists; without an order, writes every normalised key with its value.
        /// </summary>
        static void WritePairs(string path, string header, Dictionary<string, string> data, List<string> order)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("// " + header);
                if (order != null)
                {
                    // Follow the order of the game's own list: the ID, then its nickname if any.
                    for (int i = 0; i < order.Count; i++)
                    {
                        string nick;
                        data.TryGetValue(Norm(order[i]), out nick);
                        sb.AppendLine(order[i] + (string.IsNullOrEmpty(nick) ? "" : " " + nick));
                    }
                }
                else
                {
                    foreach (KeyValuePair<string, string> kv in data) sb.AppendLine(kv.Key + " " + kv.Value);
                }
                // The whole file is rewritten each time.
                File.WriteAllText(path, sb.ToString());
            }
            catch (Exception e) { Plugin.Warn("Could not write " + path + ": " + e.Message); }
        }

        static void SaveKnownNames()
        {
            // The flag is cleared before writing, so a failed write is only logged and is not
            // retried until a name changes again.
            _namesDirty = false;
            WritePairs(FileIn("player_names.txt"),
                "Ultimate QOL - last known name of each player ID (only for display)", KnownNames, null);
        }

        /// <summary>
        /// Follows the game's own whitelist order; IDs without a nickname are written bare.
        /// </summary>
        static void SaveWhitelistNames(List<string> ids)
        {
            WritePairs(FileIn("permittedlist_names.txt"),
                "Ultimate QOL - nickname of each ID of permittedlist.txt (only for identification)",
                WhitelistNames, ids);
        }

        /// <summary>
        /// Creates the file with its header if it is missing, then reloads only when its last write
        /// time differs from the one recorded.
        /// </summary>
        static void ReloadModeratorsIfChanged()
        {
            string path = FileIn("moderator.txt");
            try
            {
                if (!File.Exists(path))
                {
                    File.WriteAllText(path, "// Ultimate QOL - moderators: ONE player ID per line. Moderators may only kick normal players.\n");
                }
                DateTime t = File.GetLastWriteTimeUtc(path);
                if (t == _modFileTime) return;
                _modFileTime = t;

                Moderators.Clear();
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("//") || line.StartsWith("#")) continue;
                    int sp = line.IndexOfAny(new char[] { ' ', '\t' });
                    // Only the first token of a line is kept, so anything after the ID is ignored.
                    Moderators.Add(sp < 0 ? line : line.Substring(0, sp));
                }
            }
            catch (Exception e) { Plugin.Warn("moderator.txt: " + e.Message); }
        }

        static void SaveModerators()
        {
            string path = FileIn("moderator.txt");
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("// Ultimate QOL - moderators: ONE player ID per line. Moderators may only kick normal players.");
                for (int i = 0; i < Moderators.Count; i++) sb.AppendLine(Moderators[i]);
                File.WriteAllText(path, sb.ToString());
                // The time of this write is recorded, so the next check does not reload the file
                // just saved.
                _modFileTime = File.GetLastWriteTimeUtc(path);
            }
            catch (Exception e) { Plugin.Warn("moderator.txt: " + e.Message); }
        }

        /// <summary>
        /// Invariant culture with day/month/year and a 24-hour clock, regardless of the machine's
        /// locale.
        /// </summary>
        static string Stamp() { return DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture); }

        internal static void LogAction(string line) { Log(line); }

        /// <summary>
        /// Each line goes to moderation_log.txt and to the plugin log; a failure to write the file
        /// does not stop the plugin log entry.
        /// </summary>
        static void Log(string line)
        {
            string row = Stamp() + " | " + line;
            try { File.AppendAllText(FileIn("moderation_log.txt"), row + Environment.NewLine); }
            catch (Exception e) { Plugin.Warn("moderation_log.txt: " + e.Message); }
            Plugin.Log("[Management] " + row);
        }

        // Read only the tail: a log that lived for years should not be re-read in
        // full on every refresh.
        static List<string> LastLog(int count)
        {
            List<string> result = new List<string>();
            try
            {
                string path = FileIn("moderation_log.txt");
                if (!File.Exists(path)) return result;
                string text;
                // FileShare.ReadWrite lets the file be opened even while another handle is writing
                // to it.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Example: a 100 KiB file is read from offset 100*1024 - 32768, i.e. its last
                    // 32 KiB; a smaller file is read from the start.
                    long from = Math.Max(0, fs.Length - 32 * 1024);
                    fs.Seek(from, SeekOrigin.Begin);
                    using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                    {
                        text = sr.ReadToEnd();
                        // A seek can land in the middle of a line, so when reading did not start
                        // at 0 the partial first line is dropped.
                        if (from > 0) { int cut = text.IndexOf('\n'); text = cut >= 0 ? text.Substring(cut + 1) : ""; }
                    }
                }
                string[] lines = text.Split('\n');
                for (int i = lines.Length - 1; i >= 0 && result.Count < count; i--)
                {
                    string l = lines[i].TrimEnd('\r');
                    if (l.Trim().Length > 0) result.Add(l);
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Gives "Name (id)" when a name is passed or known, otherwise the bare ID.
        /// </summary>
        static string Who(string id, string name)
        {
            if (string.IsNullOrEmpty(name)) name = NameOf(id);
            return string.IsNullOrEmpty(name) ? id : name + " (" + id + ")";
        }

        // ---------------- server RPC handling ----------------
        internal static void OnRequest(long sender, ZPackage pkg)
        {
            ZNet z = ZNet.instance;
            if (z == null || !z.IsServer()) return;
            ZNetPeer peer = z.GetPeer(sender);
            // Unknown peers and plain players get no reply at all.
            if (peer == null || RoleOf(peer) < MgRole.Moderator) return;

            // Snapshots are only built when requested and rate-limited, so this is
            // never a per-frame cost.
            float now = Time.unscaledTime;
            float prev;
            // At most one snapshot per sender every 0.5 seconds; requests inside that window are
            // ignored without an answer.
            if (RequestTimes.TryGetValue(sender, out prev) && now - prev < 0.5f) return;
            RequestTimes[sender] = now;

            ZPackage out_ = new ZPackage();
            Write(out_, BuildData(peer));
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcData, new object[] { out_ });
        }

        /// <summary>
        /// The online list goes to every caller; only Admin and above also get the whitelist, staff
        /// lists, bans, recent players, log and mod lists. A null viewer counts as Master.
        /// </summary>
        static MgData BuildData(ZNetPeer viewer)
        {
            ZNet z = ZNet.instance;
            MgData d = new MgData();
            MgRole role = RoleOf(viewer);
            d.Role = (int)role;
            d.ServerName = ServerDisplayName();
            // Tells the panel whether the admin add and remove actions are enabled.
            d.AdminManage = Cfg.MgAdminManage != null && Cfg.MgAdminManage.Value;
            if (z == null) return d;

            List<ZNetPeer> peers = z.GetPeers();
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer p = peers[i];
                if (p == null || !p.IsReady()) continue;
                string id = HostOf(p);
                d.Online.Add(new MgEntry { Id = id, Name = p.m_playerName ?? "", Role = (int)RoleOfId(id) });
            }

            // Moderators stop here, so they see only who is online.
            if (role < MgRole.Admin) return d;
            SyncedList wl = PermittedList(z);
            if (wl != null)
            {
                List<string> ids = wl.GetList();
                for (int i = 0; i < ids.Count; i++)
                {
                    string nick;
                    WhitelistNames.TryGetValue(Norm(ids[i]), out nick);
                    // A whitelist nickname takes priority, and the last seen name is used only
                    // when there is none.
                    d.Whitelist.Add(new MgEntry { Id = ids[i], Name = string.IsNullOrEmpty(nick) ? NameOf(ids[i]) : nick });
                }
            }

            SyncedList adm = AdminList(z);
            if (adm != null)
            {
                string master = MasterId();
                foreach (string raw in adm.GetList())
                {
                    // Empty and slash-led entries are skipped, as in MasterId, so the first listed
                    // admin is the one flagged Master.
                    if (string.IsNullOrEmpty(raw) || raw.Trim().StartsWith("/")) continue;
                    d.Admins.Add(new MgEntry { Id = raw, Name = NameOf(raw), Role = Same(raw, master) ? (int)MgRole.Master : (int)MgRole.Admin });
                }
            }
            for (int i = 0; i < Moderators.Count; i++)
                d.Moderators.Add(new MgEntry { Id = Moderators[i], Name = NameOf(Moderators[i]), Role = (int)MgRole.Moderator });

            SyncedList ban = BannedList(z);
            if (ban != null)
            {
                foreach (string raw in ban.GetList())
                    d.Banned.Add(new MgEntry { Id = raw, Name = NameOf(raw) });
            }

            for (int i = 0; i < Recent.Count; i++)
                d.Recent.Add(new MgEntry { Id = Recent[i].Id, Name = Recent[i].Name, Extra = Recent[i].Extra, Role = (int)RoleOfId(Recent[i].Id) });
            // Only the latest 15 log lines are sent.
            d.Log.AddRange(LastLog(15));
            // Both lists describe the server's own installation, for staff to compare against.
            d.Mods.AddRange(ServerMods());
            d.Patchers.AddRange(LocalPatchers());
            return d;
        }

        /// <summary>
        /// The field order here must match Read exactly; adding a field means changing both in the
        /// same position.
        /// </summary>
        static void Write(ZPackage pkg, MgData d)
        {
            pkg.Write(d.Role);
            pkg.Write(d.ServerName ?? "");
            pkg.Write(d.AdminManage);
            WriteList(pkg, d.Online);
            WriteList(pkg, d.Whitelist);
            WriteList(pkg, d.Admins);
            WriteList(pkg, d.Moderators);
            WriteList(pkg, d.Banned);
            WriteList(pkg, d.Recent);
            // Log lines are sent as a count followed by plain strings, not as entries.
            pkg.Write(d.Log.Count);
            for (int i = 0; i < d.Log.Count; i++) pkg.Write(d.Log[i]);
            WriteList(pkg, d.Mods);
            WriteList(pkg, d.Patchers);
        }

        static MgData Read(ZPackage pkg)
        {
            MgData d = new MgData();
            d.Role = pkg.ReadInt();
            d.ServerName = pkg.ReadString();
            d.AdminManage = pkg.ReadBool();
            ReadList(pkg, d.Online);
            ReadList(pkg, d.Whitelist);
            ReadList(pkg, d.Admins);
            ReadList(pkg, d.Moderators);
            ReadList(pkg, d.Banned);
            ReadList(pkg, d.Recent);
            // Counts are clamped, so a negative count reads nothing and no more than 200 lines are
            // read.
            int n = Mathf.Clamp(pkg.ReadInt(), 0, 200);
            for (int i = 0; i < n; i++) d.Log.Add(pkg.ReadString());
            ReadList(pkg, d.Mods);
            ReadList(pkg, d.Patchers);
            return d;
        }

        static void WriteList(ZPackage pkg, List<MgEntry> list)
        {
            pkg.Write(list.Count);
            for (int i = 0; i < list.Count; i++)
            {
                pkg.Write(list[i].Id ?? "");
                pkg.Write(list[i].Name ?? "");
                pkg.Write(list[i].Extra ?? "");
                pkg.Write(list[i].Role);
            }
        }

        static void ReadList(ZPackage pkg, List<MgEntry> list)
        {
            // Each list is clamped to 0..4096 entries, read as id, name, extra and role in the
            // same order WriteList uses.
            int n = Mathf.Clamp(pkg.ReadInt(), 0, 4096);
            for (int i = 0; i < n; i++)
                list.Add(new MgEntry { Id = pkg.ReadString(), Name = pkg.ReadString(), Extra = pkg.ReadString(), Role = pkg.ReadInt() });
        }

        /// <summary>
        /// Any exception while reading or executing becomes mg_invalid at level 2, and a result is
        /// always sent back to a known sender.
        /// </summary>
        internal static void OnDo(long sender, ZPackage pkg)
        {
            ZNet z = ZNet.instance;
            if (z == null || !z.IsServer()) return;
            ZNetPeer peer = z.GetPeer(sender);
            if (peer == null) return;

            Result r;
            try
            {
                int action = pkg.ReadInt();
                string id = pkg.ReadString();
                string text = pkg.ReadString();
                r = Execute(peer, action, id, text);
            }
            catch (Exception e)
            {
                Plugin.Warn("Management action: " + e.Message);
                r = new Result("mg_invalid", 2);
            }

            ZPackage out_ = new ZPackage();
            out_.Write(r.Key);
            out_.Write(r.Level);
            // The client's OnResultRpc shows the key and then forces a snapshot refresh.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcResult, new object[] { out_ });
        }

        struct Result
        {
            internal string Key;
            /// <summary>
            /// Level is the colour sent along with the key to the UI.
            /// </summary>
            internal int Level;     // 1 green, 0 orange, 2 red
            internal Result(string key, int level) { Key = key; Level = level; }
        }

        // actor == null means the listen host acting on its own machine.
        static Result Execute(ZNetPeer actor, int action, string id, string text)
        {
            ZNet z = ZNet.instance;
            if (z == null) return new Result("mg_invalid", 2);

            // A null actor is the host itself and is treated as Master.
            MgRole actorRole = RoleOf(actor);
            string actorId = actor != null ? HostOf(actor) : "";
            // The host is named after its local player, or "Host" when there is none.
            string actorName = actor != null ? actor.m_playerName : (Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "Host");
            string actorWho = actor != null ? Who(actorId, actorName) : actorName + " (host)";

            id = (id ?? "").Trim();
            text = (text ?? "").Trim();
            // The reason is trimmed and capped at 200 characters before it is logged or sent.
            if (text.Length > 200) text = text.Substring(0, 200);

            // id is the ONLY identifier that is ever applied. Free text goes nowhere near it.
            if (id.IndexOfAny(new char[] { ' ', '\t', '\n', '\r' }) >= 0 || id.Length > 64)
                return new Result("mg_bad_id", 2);

            switch (action)
            {
                case ActKick:
                case ActBan:
                {
                    // Kicking needs Moderator; the next line raises banning to Admin.
                    if (actorRole < MgRole.Moderator) return new Result("mg_denied", 2);
                    if (action == ActBan && actorRole < MgRole.Admin) return new Result("mg_denied", 2);
                    if (id.Length == 0) return new Result("mg_bad_id", 2);
                    // Both kick and ban need a reason, which is logged and shown to the target.
                    if (text.Length == 0) return new Result("mg_need_reason", 2);
                    // Only remote actors are checked for acting on themselves; the host has no
                    // actor ID to compare against.
                    if (actor != null && Same(id, actorId)) return new Result("mg_self", 2);

                    MgRole targetRole = RoleOfId(id);
                    // Nobody but the Master can act on the Master.
                    if (targetRole == MgRole.Master && actorRole != MgRole.Master)
                        return new Result("mg_denied_master", 2);
                    // A moderator can only act on plain players, never on other staff.
                    if (actorRole == MgRole.Moderator && targetRole != MgRole.Player)
                        return new Result("mg_denied_staff", 2);

                    // The first connected peer whose host ID matches, or null when the player is
                    // offline.
                    ZNetPeer target = FindPeer(z, id);
                    string targetWho = Who(id, target != null ? target.m_playerName : null);

                    if (action == ActBan)
                    {
                        SyncedList ban = BannedList(z);
                        // A ban is recorded even when the player is offline; the normalised check
                        // keeps "Pfx_123" and "123" from being added twice.
                        if (ban != null && !Contains(ban.GetList(), id)) ban.Add(id);
                        Log("BAN  | " + Translation.T("mg_log_by") + " " + actorWho + " | " + Translation.T("mg_log_target") + " " + targetWho + " | " + Translation.T("mg_log_reason") + " " + text);
                    }
                    else
                    {
                        // Kicking needs the player online; a ban does not.
                        if (target == null) return new Result("mg_not_online", 2);
                        Log("KICK | " + Translation.T("mg_log_by") + " " + actorWho + " | " + Translation.T("mg_log_target") + " " + targetWho + " | " + Translation.T("mg_log_reason") + " " + text);
                    }

                    // An offline ban only updates the list; an online target gets a notice and a
                    // queued kick.
                    if (target != null) NoticeAndKick(target, action == ActBan ? NoticeBan : NoticeKick, actorName, text);
                    return new Result(action == ActBan ? "mg_banned" : "mg_kicked", 1);
                }

                case ActUnban:
                {
                    if (actorRole < MgRole.Admin) return new Result("mg_denied", 2);
                    SyncedList ban = BannedList(z);
                    if (ban == null) return new Result("mg_invalid", 2);
                    // Match on the base ID, so an entry with or without a platform
                    // prefix is found either way.
                    bool removed = false;
                    // Iterates over a copy because entries are removed inside the loop, and every
                    // variant that normalises to the ID is removed.
                    foreach (string raw in new List<string>(ban.GetList()))
                        if (Same(raw, id)) { ban.Remove(raw); removed = true; }
                    if (!removed) return new Result("mg_not_found", 2);
                    Log("UNBAN | " + Translation.T("mg_log_by") + " " + actorWho + " | " + Translation.T("mg_log_target") + " " + Who(id, null));
                    return new Result("mg_unbanned", 1);
                }

                case ActWlAdd:
                case ActWlAddOnline:
                {
                    if (actorRole < MgRole.Admin) return new Result("mg_denied", 2);
                    SyncedList wl = PermittedList(z);
                    if (wl == null) return new Result("mg_invalid", 2);
                    // Whether the whitelist was empty before this action, which decides whether
                    // the actor is added as well.
                    bool open = wl.Count() == 0;
                    int added = 0;
                    if (action == ActWlAdd)
                    {
                        if (id.Length == 0) return new Result("mg_bad_id", 2);
                        // The free text, if given, becomes the nickname, otherwise the last known
                        // name.
                        if (AddWhitelist(wl, id, text.Length > 0 ? text : NameOf(id))) added++;
                    }
                    else
                    {
                        List<ZNetPeer> peers = z.GetPeers();
                        for (int i = 0; i < peers.Count; i++)
                            if (peers[i] != null && peers[i].IsReady() && AddWhitelist(wl, HostOf(peers[i]), peers[i].m_playerName)) added++;
                    }
                    // The first entry closes the server to everyone else, so it must stay
                    // reachable by whoever is doing the declaring.
                    if (open && actor != null && AddWhitelist(wl, actorId, actorName)) added++;
                    SaveWhitelistNames(wl.GetList());
                    Log("WHITELIST + " + added + " | " + Translation.T("mg_log_by") + " " + actorWho + (action == ActWlAdd ? " | " + Who(id, text) : " | online"));
                    // When nothing new was added the result is orange (level 0) rather than green.
                    return new Result(added > 0 ? "mg_wl_added" : "mg_wl_nothing", added > 0 ? 1 : 0);
                }

                case ActWlRemove:
                {
                    if (actorRole < MgRole.Admin) return new Result("mg_denied", 2);
                    SyncedList wl = PermittedList(z);
                    if (wl == null) return new Result("mg_invalid", 2);
                    bool removed = false;
                    foreach (string raw in new List<string>(wl.GetList()))
                        if (Same(raw, id)) { wl.Remove(raw); removed = true; }
                    if (!removed) return new Result("mg_not_found", 2);
                    // The nickname is dropped together with the entry, then the names file is
                    // rewritten in the new list order.
                    WhitelistNames.Remove(Norm(id));
                    SaveWhitelistNames(wl.GetList());
                    Log("WHITELIST - | " + Translation.T("mg_log_by") + " " + actorWho + " | " + Who(id, null));
                    return new Result("mg_wl_removed", 1);
                }

                case ActWlClear:
                {
                    // Clearing reopens the server to everyone, so only the Master may do it.
                    if (actorRole != MgRole.Master) return new Result("mg_denied_master_only", 2);
                    SyncedList wl = PermittedList(z);
                    if (wl == null) return new Result("mg_invalid", 2);
                    foreach (string raw in new List<string>(wl.GetList())) wl.Remove(raw);
                    WhitelistNames.Clear();
                    // An empty order writes a names file that holds only its header.
                    SaveWhitelistNames(new List<string>());
                    Log("WHITELIST CLEARED | " + Translation.T("mg_log_by") + " " + actorWho);
                    return new Result("mg_wl_cleared", 1);
                }

                case ActAdminAdd:
                case ActAdminRemove:
                {
                    if (actorRole != MgRole.Master) return new Result("mg_denied_master_only", 2);
                    // Admin changes also need the configuration switch, checked after the Master
                    // check.
                    if (Cfg.MgAdminManage == null || !Cfg.MgAdminManage.Value) return new Result("mg_admin_manage_off", 2);
                    if (id.Length == 0) return new Result("mg_bad_id", 2);
                    SyncedList adm = AdminList(z);
                    if (adm == null) return new Result("mg_invalid", 2);

                    if (action == ActAdminAdd)
                    {
                        // An ID already present, in any prefix or case form, is answered in orange
                        // without a log line.
                        if (Contains(adm.GetList(), id)) return new Result("mg_already", 0);
                        adm.Add(id);
                        // The given name goes only into KnownNames and reaches player_names.txt at
                        // the next minute check.
                        if (text.Length > 0) { KnownNames[Norm(id)] = text; _namesDirty = true; }
                        Log("ADMIN + | " + Translation.T("mg_log_by") + " " + actorWho + " | " + Who(id, text));
                    }
                    else
                    {
                        // The Master entry cannot be removed.
                        if (Same(id, MasterId())) return new Result("mg_denied_master", 2);
                        bool removed = false;
                        foreach (string raw in new List<string>(adm.GetList()))
                            if (Same(raw, id)) { adm.Remove(raw); removed = true; }
                        if (!removed) return new Result("mg_not_found", 2);
                        Log("ADMIN - | " + Translation.T("mg_log_by") + " " + actorWho + " | " + Who(id, null));
                    }
                    // Roles may have changed, so every connected peer gets fresh info.
                    SendInfoToAll();
                    return new Result("mg_saved", 1);
                }

                case ActModAdd:
                case ActModRemove:
                {
                    if (actorRole < MgRole.Admin) return new Result("mg_denied", 2);
                    if (id.Length == 0) return new Result("mg_bad_id", 2);
                    // Reloads first, so edits made to moderator.txt by hand are not overwritten by
                    // the save below.
                    ReloadModeratorsIfChanged();
                    if (action == ActModAdd)
                    {
                        if (Contains(Moderators, id)) return new Result("mg_already", 0);
                        Moderators.Add(id);
                        if (text.Length > 0) { KnownNames[Norm(id)] = text; _namesDirty = true; }
                        Log("MODERATOR + | " + Translation.T("mg_log_by") + " " + actorWho + " | " + Who(id, text));
                    }
                    else
                    {
                        int before = Moderators.Count;
                        // Removes every entry that normalises to the ID, and compares the counts
                        // to see whether anything matched.
                        Moderators.RemoveAll(m => Same(m, id));
                        if (Moderators.Count == before) return new Result("mg_not_found", 2);
                        Log("MODERATOR - | " + Translation.T("mg_log_by") + " " + actorWho + " | " + Who(id, null));
                    }
                    // Saved before the roles are broadcast, so the file and the peers agree.
                    SaveModerators();
                    SendInfoToAll();
                    return new Result("mg_saved", 1);
                }
            }
            // Reached only for action codes that no case handles.
            return new Result("mg_invalid", 2);
        }

        // Keeps permittedlist.txt in the game's own one-ID-per-line layout.
        static bool AddWhitelist(SyncedList wl, string id, string name)
        {
            // The nickname is stored even when the ID is already listed, so re-adding updates the
            // name; the result is true only when an entry was added.
            if (string.IsNullOrEmpty(id)) return false;
            if (!string.IsNullOrEmpty(name)) WhitelistNames[Norm(id)] = name;
            if (Contains(wl.GetList(), id)) return false;
            wl.Add(id);
            return true;
        }

        static ZNetPeer FindPeer(ZNet z, string id)
        {
            List<ZNetPeer> peers = z.GetPeers();
            // Checks only for null, not readiness, so a peer that has not finished joining can
            // still be found.
            for (int i = 0; i < peers.Count; i++) if (peers[i] != null && Same(HostOf(peers[i]), id)) return peers[i];
            return null;
        }

        // The notice must be sent before the disconnect, but the socket then needs
        // a moment to actually deliver it, so the kick itself is queued.
        internal static void NoticeAndKick(ZNetPeer peer, int kind, string by, string reason)
        {
            if (peer == null) return;
            // Without a uid there is nobody to route the notice to.
            if (peer.m_uid == 0)
            {
                // The disconnect happens at once, without a notice or a delay.
                try { Disconnect(ZNet.instance, peer); } catch { }
                return;
            }
            try
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(kind);
                pkg.Write(ServerDisplayName());
                pkg.Write(by ?? "");
                pkg.Write(reason ?? "");
                // Payload order matches OnNotice for kick and ban: kind, server name, actor name,
                // reason.
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcNotice, new object[] { pkg });
            }
            catch { }
            // CdServer is told before the kick is queued, and ServerStep later waits for
            // CdServer.KickMayProceed before disconnecting.
            CdServer.FlushBeforeKick(peer);
            // The disconnect comes no earlier than 1.5 seconds after the notice was sent.
            KickQueue.Add(new KeyValuePair<long, float>(peer.m_uid, Time.unscaledTime + 1.5f));
        }

        // ---------------- mod checking ----------------
        static void ServerModsReset() { _serverMods = null; }
        static List<MgEntry> _serverMods;

        // Optional GUIDs are matched on the server only: declaring a mod optional to
        // everyone would just tell players which ones to drop.
        static List<MgEntry> ServerMods()
        {
            // A copy, so changes to this list do not touch the LocalMods cache.
            if (_serverMods == null) _serverMods = new List<MgEntry>(LocalMods());
            return _serverMods;
        }

        /// <summary>
        /// Splits on ';' or ',', trims, and ignores case; e.g. "a; B ,,c" gives {a, B, c}, which
        /// also matches "b". A null or empty setting gives an empty set.
        /// </summary>
        internal static HashSet<string> GuidSet(TextSetting s)
        {
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (s == null || string.IsNullOrEmpty(s.Value)) return set;
            foreach (string p in s.Value.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                if (p.Trim().Length > 0) set.Add(p.Trim());
            return set;
        }

        internal static void OnModList(long sender, ZPackage pkg)
        {
            ZNet z = ZNet.instance;
            if (z == null || !z.IsServer()) return;
            ZNetPeer peer = z.GetPeer(sender);
            if (peer == null) return;

            bool modCheck = Cfg.MgModCheck != null && Cfg.MgModCheck.Value;
            bool patchCheck = Cfg.MgPatcherCheck != null && Cfg.MgPatcherCheck.Value;
            HashSet<string> admins = GuidSet(Cfg.MgAdminMods);
            // With no check enabled and no admin-only mods listed, the report is ignored.
            if (!modCheck && !patchCheck && admins.Count == 0) return;

            // The list comes from the client, so its length is capped.
            List<MgEntry> theirs = new List<MgEntry>(), theirPatch = new List<MgEntry>();
            try
            {
                // Both lists come from the client and are capped at 2000 entries each; a malformed
                // package ends the check without any action.
                int n = Mathf.Clamp(pkg.ReadInt(), 0, 2000);
                for (int i = 0; i < n; i++) theirs.Add(new MgEntry { Id = pkg.ReadString(), Name = pkg.ReadString(), Extra = pkg.ReadString() });
                n = Mathf.Clamp(pkg.ReadInt(), 0, 2000);
                for (int i = 0; i < n; i++) theirPatch.Add(new MgEntry { Id = pkg.ReadString(), Extra = pkg.ReadString() });
            }
            catch { return; }

            // Only Admin and above may carry admin-only mods; moderators count as players here.
            bool staff = RoleOf(peer) >= MgRole.Admin;
            HashSet<string> optional = GuidSet(Cfg.MgOptionalMods);
            Dictionary<string, MgEntry> their = new Dictionary<string, MgEntry>(StringComparer.OrdinalIgnoreCase);
            // Keyed by GUID, ignoring case, with a later duplicate replacing an earlier one.
            for (int i = 0; i < theirs.Count; i++) their[theirs[i].Id] = theirs[i];
            Dictionary<string, MgEntry> ours = new Dictionary<string, MgEntry>(StringComparer.OrdinalIgnoreCase);
            List<MgEntry> srv = ServerMods();
            for (int i = 0; i < srv.Count; i++) ours[srv[i].Id] = srv[i];

            List<MgEntry> missing = new List<MgEntry>(), wrong = new List<MgEntry>(), extra = new List<MgEntry>(), adminOnly = new List<MgEntry>(), wrongPatch = new List<MgEntry>();

            if (modCheck)
            {
                // The server's own version is the reference: different versions break
                // sync silently, so the difference is the interesting part.
                foreach (MgEntry s in srv)
                {
                    MgEntry t;
                    // Example: server 1.3.0 and client 1.2.0 gives Extra "1.2.0 → 1.3.0"; versions
                    // are compared as exact strings.
                    bool has = their.TryGetValue(s.Id, out t);
                    if (!has)
                    {
                        // Optional and admin-only mods that the client lacks are not reported as
                        // missing.
                        if (!optional.Contains(s.Id) && !admins.Contains(s.Id))
                            missing.Add(new MgEntry { Id = s.Id, Name = s.Name, Extra = s.Extra });
                    }
                    else if (t.Extra != s.Extra)
                        wrong.Add(new MgEntry { Id = s.Id, Name = s.Name, Extra = t.Extra + " → " + s.Extra });
                }
                // Any client plugin the server lacks counts as extra, whether or not it is in the
                // optional list.
                foreach (MgEntry t in theirs)
                    if (!ours.ContainsKey(t.Id)) extra.Add(new MgEntry { Id = t.Id, Name = t.Name, Extra = t.Extra });
            }

            // Runs even when the version check is off, so admin-only mods are caught whenever any
            // are configured.
            if (!staff)
                foreach (MgEntry t in theirs) if (admins.Contains(t.Id)) adminOnly.Add(new MgEntry { Id = t.Id, Name = t.Name, Extra = t.Extra });

            if (patchCheck)
            {
                // A patcher has no BepInEx metadata and its effect is global, so only
                // "is it the same file and version" is checked.
                Dictionary<string, string> locIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Only the client's patchers are checked: one the server lacks, or one with a
                // different version, is reported, while a server patcher the client lacks is not.
                foreach (MgEntry m in LocalPatchers()) locIds[m.Id] = m.Extra;
                foreach (MgEntry t in theirPatch)
                {
                    string v;
                    if (!locIds.TryGetValue(t.Id, out v) || v != t.Extra)
                        wrongPatch.Add(new MgEntry { Id = t.Id, Name = t.Id, Extra = t.Extra });
                }
            }

            // No differences means no log line, no notice and no kick.
            if (missing.Count + wrong.Count + extra.Count + adminOnly.Count + wrongPatch.Count == 0) return;

            // The log records only the counts per category, not the names of the mods.
            Log("MODS | " + Who(HostOf(peer), peer.m_playerName) + " | missing " + missing.Count + ", version " + wrong.Count + ", extra " + extra.Count + ", admin-only " + adminOnly.Count + ", patchers " + wrongPatch.Count);

            try
            {
                ZPackage out_ = new ZPackage();
                // The layout matches OnNotice for NoticeMods: kind, server name, then the five
                // lists.
                out_.Write(NoticeMods);
                out_.Write(ServerDisplayName());
                WriteList(out_, missing);
                WriteList(out_, wrong);
                WriteList(out_, extra);
                WriteList(out_, adminOnly);
                WriteList(out_, wrongPatch);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcNotice, new object[] { out_ });
            }
            catch { }

            // Queued without FlushBeforeKick, but ServerStep still asks KickMayProceed before
            // disconnecting.
            KickQueue.Add(new KeyValuePair<long, float>(sender, Time.unscaledTime + 1.5f));
        }

        // ---------------- access helpers ----------------
        internal static bool MasterOnlySetting(Setting s) { return s != null && s == Cfg.MgAdminManage; }
        /// <summary>
        /// A null peer counts as the local host and is therefore Master.
        /// </summary>
        internal static bool PeerIsMaster(ZNetPeer peer) { return RoleOf(peer) == MgRole.Master; }
    }
}
