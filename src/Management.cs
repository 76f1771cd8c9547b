/*
 * Runs in-game moderation with server-side authority. Clients ask over routed RPCs, and the server
 * works out each sender's role from the game's admin list and moderator.txt, checks it, acts, and
 * answers with a result key, a data snapshot or a disconnect notice. All state is static and
 * shared between the client half (LocalRole, Data, DataVersion) and the server half (peer
 * tracking, kick queue, name files, throttles). ServerStep must be polled on the server. Its first
 * call on a new ZNet resets the per-session state and loads the files, and later calls run the
 * delayed kicks, peer tracking and moderator.txt reloads. A separate path compares each client's
 * reported mod and patcher list with the server's and queues a kick on any mismatch.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace UltimateQOL
{
    // Moderation inside the game: ONE owner (Master), Admins and Moderators.
    // Everything is server-authoritative: the client asks, the server decides.
    // A moderator may ONLY kick normal players, and only ever with a visible reason.
    //
    // The Master is the first id on the game's adminlist.txt and the other ids there are
    // Admins. Moderators live in moderator.txt. Bans and the whitelist use the game's own lists.
    internal static class Management
    {
        /// <summary>
        /// Routed RPC names, which both sides must register under the same strings. Info, Data,
        /// Result and Notice go from server to client; Req, Do and ModList go from client to
        /// server, as the handlers below check.
        /// </summary>
        internal const string RpcInfo = "Cynotix.UQ.MgInfo";
        internal const string RpcReq = "Cynotix.UQ.MgReq";
        internal const string RpcData = "Cynotix.UQ.MgData";
        internal const string RpcDo = "Cynotix.UQ.MgDo";
        internal const string RpcResult = "Cynotix.UQ.MgResult";
        internal const string RpcNotice = "Cynotix.UQ.MgNotice";
        internal const string RpcMods = "Cynotix.UQ.ModList";

        /// <summary>
        /// The client's own view of its role, filled by OnInfo and ReceiveData. It only drives what
        /// the client shows, because the server recomputes the role with RoleOf for every request
        /// and action.
        /// </summary>
        internal static MgRole LocalRole = MgRole.Player;
        internal static bool LocalTrusted;
        internal static string ServerName = "";
        /// <summary>
        /// Data holds the last snapshot received. DataVersion is bumped on every change to the
        /// client state, so a panel can tell it must refresh by comparing one int.
        /// </summary>
        internal static MgData Data;
        internal static int DataVersion;
        /// <summary>
        /// Receives the already translated result text and its level: 0 means nothing changed, 1
        /// success, 2 refused or failed, as Execute produces them.
        /// </summary>
        internal static System.Action<string, int> OnResult;

        // Set when the server treats this player as staff but the game itself does not accept
        // their adminlist.txt line as written.
        internal static bool GameRejectsAdminLine;
        /// <summary>
        /// Wire values read by OnDo and written by Do. Renumbering them makes a client and server
        /// built from different code misread each other's actions.
        /// </summary>
        internal const int ActKick = 1, ActBan = 2, ActUnban = 3,
            ActWlAdd = 4, ActWlAddOnline = 5, ActWlRemove = 6, ActWlClear = 7,
            ActAdminAdd = 8, ActAdminRemove = 9, ActModAdd = 10, ActModRemove = 11;
        /// <summary>
        /// Notice kinds. Kick and Ban carry who and why; Mods carries five entry lists instead.
        /// </summary>
        internal const int NoticeKick = 1, NoticeBan = 2, NoticeMods = 3;

        // Text that travels as "@@key" is translated where it is shown, in the language of
        // that machine.
        internal const string KeyPrefix = "@@";
        internal static string KeyRef(string key) { return KeyPrefix + key; }
        // Text is resolved at the moment it is shown.
        internal static string ResolveKey(string text)
        {
            // Null, empty and unprefixed text comes back unchanged; "@@mg_x" is looked up as
            // "mg_x".
            if (string.IsNullOrEmpty(text) || !text.StartsWith(KeyPrefix, StringComparison.Ordinal)) return text;
            return Translation.T(text.Substring(KeyPrefix.Length));
        }

        /// <summary>
        /// The role comparisons here and below rely on MgRole's numeric order Player &lt; Moderator
        /// &lt; Admin &lt; Master.
        /// </summary>
        internal static bool LocalIsStaff { get { return LocalRole >= MgRole.Moderator; } }
        /// <summary>
        /// DataVersion is bumped rather than reset, so a panel that cached the previous number
        /// still sees a change after a disconnect.
        /// </summary>
        internal static void ResetClient() { LocalRole = MgRole.Player; LocalTrusted = false; GameRejectsAdminLine = false; ServerName = ""; Data = null; DataVersion++; }

        // Steam_12345 and 12345 are the same player
        internal static string Norm(string id)
        {
            // Null or empty gives "", so Same never matches blank ids.
            if (string.IsNullOrEmpty(id)) return "";
            id = id.Trim();
            int i = id.IndexOf('_');
            // Only an underscore strictly inside the id splits it: "Steam_12345" gives "12345",
            // while "_abc" and "abc_" stay whole. The platform part is dropped, so "Xbox_1" and
            // "Steam_1" both normalize to "1".
            return (i > 0 && i < id.Length - 1 ? id.Substring(i + 1) : id).ToLowerInvariant();
        }
        /// <summary>
        /// Both sides must normalize to something non-empty before they can match.
        /// </summary>
        static bool Same(string a, string b) { return Norm(a).Length > 0 && Norm(a) == Norm(b); }
        static bool Contains(List<string> list, string id)
        {
            // A missing list (for example a SyncedList that could not be read) counts as not
            // containing the id.
            if (list == null) return false;
            for (int i = 0; i < list.Count; i++) if (Same(list[i], id)) return true;
            return false;
        }
        static string HostOf(ZNetPeer peer)
        {
            // Any null along the way or an exception from the socket yields "", which callers
            // treat as "no id known".
            try { return peer == null || peer.m_socket == null ? "" : peer.m_socket.GetHostName() ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Harmony field references into the game's private admin, ban and permitted lists; the
        /// lists are read and changed in place through them.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNet, SyncedList> AdminList =
            AccessTools.FieldRefAccess<ZNet, SyncedList>("m_adminList");
        private static readonly AccessTools.FieldRef<ZNet, SyncedList> BannedList =
            AccessTools.FieldRefAccess<ZNet, SyncedList>("m_bannedList");
        private static readonly AccessTools.FieldRef<ZNet, SyncedList> PermittedList =
            AccessTools.FieldRefAccess<ZNet, SyncedList>("m_permittedList");
        // The game's own kick path.
        private static readonly MethodInfo InternalKick = AccessTools.Method(typeof(ZNet), "InternalKick", new Type[] { typeof(ZNetPeer) });

        // Stored as moderator.txt.
        private static readonly List<string> Moderators = new List<string>();
        /// <summary>
        /// Whitelist nicknames keyed by Norm(id), persisted as permittedlist_names.txt.
        /// </summary>
        private static readonly Dictionary<string, string> WhitelistNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last seen player name per Norm(id), persisted as player_names.txt and refreshed by
        /// TrackPeers.
        /// </summary>
        private static readonly Dictionary<string, string> KnownNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Players who left, newest first, at most 20. Extra holds the time they were noticed gone.
        /// </summary>
        private static readonly List<MgEntry> Recent = new List<MgEntry>();
        // Who has asked to come in and is not allowed: shown so the owner does not have to
        // read the log to find them.
        private static readonly List<MgEntry> RefusedNow = new List<MgEntry>();
        /// <summary>
        /// The folder chosen by Dir, cached until ServerStep sees a new session.
        /// </summary>
        static string _dir;
        /// <summary>
        /// Ready peers seen by the previous TrackPeers pass, keyed by uid, so a departure can be
        /// detected and moved to Recent.
        /// </summary>
        private static readonly Dictionary<long, MgEntry> SeenPeers = new Dictionary<long, MgEntry>();
        /// <summary>
        /// Pairs of peer uid and the earliest time the kick may run; ServerStep drains it.
        /// </summary>
        private static readonly List<KeyValuePair<long, float>> KickQueue = new List<KeyValuePair<long, float>>();
        /// <summary>
        /// Last time a data snapshot was built for each requesting uid; used by OnRequest's
        /// throttle.
        /// </summary>
        private static readonly Dictionary<long, float> RequestTimes = new Dictionary<long, float>();
        /// <summary>
        /// Hosts already warned about an adminlist.txt line the game rejects. It is not cleared on
        /// a new session, so each host is warned once while the process runs.
        /// </summary>
        private static readonly HashSet<string> WarnedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The ZNet instance of the current server session; a different instance tells ServerStep
        /// to reset everything.
        /// </summary>
        private static ZNet _session;
        /// <summary>
        /// The AdminTrusted value last seen by TrustedTick. Null means it has not been read yet in
        /// this session.
        /// </summary>
        private static string _trustedSeen;
        /// <summary>
        /// Next time ServerStep runs its 2 s work and its 60 s file work.
        /// </summary>
        private static float _nextStep, _nextFileCheck;
        /// <summary>
        /// Write time of moderator.txt as last loaded. DateTime.MinValue forces the next check to
        /// read the file.
        /// </summary>
        private static DateTime _modFileTime;
        private static bool _namesDirty;
        /// <summary>
        /// Starts far in the past so the first Request is never throttled.
        /// </summary>
        private static float _lastRequest = -100f;

        /// <summary>
        /// Key is a translation key that is turned into text only where it is shown; Level is 0, 1
        /// or 2 as described for OnResult.
        /// </summary>
        private struct Result { internal string Key; internal int Level; internal Result(string key, int level) { Key = key; Level = level; } }
        /// <summary>
        /// Caches built once by LocalMods and LocalPatchers. _serverMods is a per-session copy of
        /// the local mods, used as the reference list in OnModList.
        /// </summary>
        static List<MgEntry> _localMods, _localPatchers;
        static List<MgEntry> _serverMods;

        // ===================================================================== client side

        internal static void Request(bool force)
        {
            // Without force, calls within 4 s of the last one are dropped: a call at 10.0 s is
            // sent and one at 12.0 s is ignored.
            if (!force && Time.unscaledTime - _lastRequest < 4f) return;
            _lastRequest = Time.unscaledTime;
            ZNet z = ZNet.instance; if (z == null) return;
            // On the host there is no server peer to ask, so the snapshot is built in place with a
            // null viewer, which RoleOf treats as Master.
            if (z.IsServer()) { ReceiveData(BuildData(null)); return; }
            ZNetPeer server = z.GetServerPeer();
            if (server == null || ZRoutedRpc.instance == null) return;
            ZPackage p = new ZPackage();
            // The payload value is not read by OnRequest; the request only signals that the sender
            // wants data.
            p.Write(1);
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcReq, p);
        }

        internal static void Do(int action, string id, string text)
        {
            ZNet z = ZNet.instance; if (z == null) return;
            if (z.IsServer())
            {
                // A null actor runs the action as the host, which RoleOf rates as Master.
                Result r = Execute(null, action, id ?? "", text ?? "");
                ShowResult(r.Key, r.Level);
                // The host's panel is refreshed straight away, because no MgResult round trip will
                // trigger Request.
                ReceiveData(BuildData(null));
                return;
            }
            ZNetPeer server = z.GetServerPeer();
            if (server == null || ZRoutedRpc.instance == null) return;
            ZPackage p = new ZPackage();
            // The write order action, id, text must match the three reads in OnDo.
            p.Write(action);
            p.Write(id ?? "");
            p.Write(text ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcDo, p);
        }

        internal static void OnInfo(long sender, ZPackage pkg)
        {
            // Replies claiming to come from anyone but the server are ignored, so a peer cannot
            // forge a role.
            if (!ServerAuth.FromServer(sender)) return;
            try
            {
                // Clamped so a bad integer still maps to a defined role.
                LocalRole = (MgRole)Mathf.Clamp(pkg.ReadInt(), (int)MgRole.Player, (int)MgRole.Master);
                ServerName = pkg.ReadString();
                DataVersion++;
                GameRejectsAdminLine = false;
                // The trailing bools are optional, so an older server that sends only role and
                // name still works. The server sends whether the game accepts the admin line,
                // hence the negation.
                if (pkg.GetPos() < pkg.Size()) GameRejectsAdminLine = !pkg.ReadBool();
                // A missing trusted flag reads as false.
                LocalTrusted = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
            }
            catch { }
        }

        internal static void OnData(long sender, ZPackage pkg)
        {
            if (!ServerAuth.FromServer(sender)) return;
            // Read throws on a truncated package; the warning keeps the previous Data in place.
            try { ReceiveData(Read(pkg)); }
            catch (Exception e) { Plugin.Warn("Management data: " + e.Message); }
        }

        private static void ReceiveData(MgData d)
        {
            if (d == null) return;
            Data = d;
            // The snapshot carries the role too, so the client role follows the most recent data.
            LocalRole = (MgRole)d.Role;
            // An empty name in the snapshot keeps the name already known from OnInfo.
            if (!string.IsNullOrEmpty(d.ServerName)) ServerName = d.ServerName;
            DataVersion++;
        }

        internal static void OnResultRpc(long sender, ZPackage pkg)
        {
            if (!ServerAuth.FromServer(sender)) return;
            try
            {
                string key = pkg.ReadString();
                int level = pkg.ReadInt();
                ShowResult(key, level);
                // After any result the panel data is fetched again, bypassing the 4 s throttle, so
                // the effect of the action shows.
                Request(true);
            }
            catch { }
        }

        private static void ShowResult(string key, int level)
        {
            // Reading the delegate into a local first avoids a race if OnResult is cleared between
            // the check and the call.
            System.Action<string, int> cb = OnResult;
            if (cb != null) cb(Translation.T(key), level);
        }

        internal static void OnNotice(long sender, ZPackage pkg)
        {
            if (!ServerAuth.FromServer(sender)) return;
            try
            {
                // Every notice starts with kind and server name; what follows depends on the kind.
                int kind = pkg.ReadInt();
                DisconnectNotice n = new DisconnectNotice { Kind = kind, Server = pkg.ReadString() };
                if (kind == NoticeMods)
                {
                    // The five lists are read in the order OnModList writes them: missing, wrong
                    // version, extra, admin-only, patchers.
                    ReadList(pkg, n.Missing);
                    ReadList(pkg, n.Wrong);
                    ReadList(pkg, n.Extra);
                    ReadList(pkg, n.AdminOnly);
                    ReadList(pkg, n.Patchers);
                }
                else
                {
                    // Kick and ban notices carry who acted and the reason they had to give.
                    n.By = pkg.ReadString();
                    n.Reason = pkg.ReadString();
                }
                // The time is taken when the notice arrives on this machine, not when it was sent.
                n.When = DateTime.Now;
                // Only the latest notice is kept; a new one replaces the old.
                MenuPanels.Notice = n;
            }
            catch (Exception e) { Plugin.Warn("Disconnect notice: " + e.Message); }
        }

        /// <summary>
        /// Layout: mod count, then id/name/version for each mod; patcher count, then id/version for
        /// each patcher. OnModList reads exactly this.
        /// </summary>
        internal static void SendModList(long server)
        {
            try
            {
                ZPackage p = new ZPackage();
                List<MgEntry> mods = LocalMods();
                p.Write(mods.Count);
                for (int i = 0; i < mods.Count; i++) { p.Write(mods[i].Id); p.Write(mods[i].Name); p.Write(mods[i].Extra); }
                List<MgEntry> patchers = LocalPatchers();
                p.Write(patchers.Count);
                for (int i = 0; i < patchers.Count; i++) { p.Write(patchers[i].Id); p.Write(patchers[i].Extra); }
                ZRoutedRpc.instance.InvokeRoutedRPC(server, RpcMods, p);
            }
            catch (Exception e) { Plugin.Warn("Mod list: " + e.Message); }
        }

        internal static List<MgEntry> LocalMods()
        {
            // The list is cached only once the plugin table is non-empty, so an early call made
            // before plugins are registered is rebuilt later.
            if (_localMods != null) return _localMods;
            List<MgEntry> list = new List<MgEntry>();
            foreach (KeyValuePair<string, PluginInfo> kv in Chainloader.PluginInfos)
            {
                PluginInfo pi = kv.Value; if (pi == null || pi.Metadata == null) continue;
                // The GUID falls back to the dictionary key, and the name to the key as well; a
                // missing version becomes "".
                list.Add(new MgEntry { Id = pi.Metadata.GUID ?? kv.Key, Name = pi.Metadata.Name ?? kv.Key, Extra = pi.Metadata.Version != null ? pi.Metadata.Version.ToString() : "" });
            }
            // Sorted by display name, case-insensitively.
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            if (Chainloader.PluginInfos.Count > 0) _localMods = list;
            return list;
        }

        // The patcher DLLs are loaded at startup and never change, so they are read ONCE
        // and reused.
        internal static List<MgEntry> LocalPatchers()
        {
            // Unlike LocalMods, an empty or failed scan is cached too.
            if (_localPatchers != null) return _localPatchers;
            List<MgEntry> list = new List<MgEntry>();
            try
            {
                string dir = Paths.PatcherPluginPath;
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    foreach (string path in Directory.GetFiles(dir, "*.dll", SearchOption.AllDirectories))
                    {
                        string version = "";
                        // A DLL whose assembly name cannot be read is still listed, with an empty
                        // version.
                        try { version = System.Reflection.AssemblyName.GetAssemblyName(path).Version.ToString(); } catch { }
                        // Only the file name is kept, so the same DLL name in two subfolders gives
                        // two equal entries.
                        list.Add(new MgEntry { Id = Path.GetFileName(path), Name = Path.GetFileName(path), Extra = version });
                    }
            }
            catch (Exception e) { Plugin.Warn("Patcher list: " + e.Message); }
            // Sorted by file name so the list comes out in the same order on every machine.
            list.Sort((a, b) => string.Compare(a.Id, b.Id, StringComparison.OrdinalIgnoreCase));
            _localPatchers = list;
            return list;
        }

        // One record per player who has asked to come in and is not allowed.
        internal static void NoteRefused(ZNet z, ZRpc rpc, string name)
        {
            // Only the server records refusals.
            if (z == null || !z.IsServer() || rpc == null) return;
            ZNetPeer peer = CdGameExt.GetPeer(z, rpc);
            string host = HostOf(peer);
            // Without a host id there is nothing to show or whitelist later, so the attempt is not
            // recorded.
            if (host.Length == 0) return;
            SyncedList wl = PermittedList(z);
            // With an empty whitelist nobody is refused for lack of one, and someone already
            // whitelisted was refused for another reason.
            if (wl == null || wl.Count() == 0 || Contains(wl.GetList(), host)) return;
            SyncedList bans = BannedList(z);
            // Banned players are refused by the ban, not by the whitelist, so they are left out.
            if (bans != null && Contains(bans.GetList(), host)) return;
            name = (name ?? "").Trim();
            // Names are cut to 40 characters.
            if (name.Length > 40) name = name.Substring(0, 40);
            // An earlier record for the same id is removed and the new one goes to the front; with
            // 20 entries already, a new player drops the oldest.
            RefusedNow.RemoveAll(m => Same(m.Id, host));
            RefusedNow.Insert(0, new MgEntry { Id = host, Name = name, Extra = Stamp() });
            while (RefusedNow.Count > 20) RefusedNow.RemoveAt(RefusedNow.Count - 1);
        }

        // The files live beside adminlist.txt, found through the game's own admin list;
        // otherwise in the mod's own folder.
        static string Dir()
        {
            // Cached, so the reflection below runs once per session.
            if (_dir != null) return _dir;
            string located = null;
            try
            {
                ZNet z = ZNet.instance;
                SyncedList al = z != null ? AdminList(z) : null;
                if (al != null)
                {
                    // Reflects into SyncedList.m_fileLocation.m_path to find where adminlist.txt
                    // lives. Any step that fails leaves located null.
                    FieldInfo floc = typeof(SyncedList).GetField("m_fileLocation", BindingFlags.NonPublic | BindingFlags.Instance);
                    object loc = floc != null ? floc.GetValue(al) : null;
                    FieldInfo fpath = loc != null ? loc.GetType().GetField("m_path") : null;
                    string path = fpath != null ? fpath.GetValue(loc) as string : null;
                    if (!string.IsNullOrEmpty(path)) located = Path.GetDirectoryName(path);
                }
            }
            catch { }
            // Falls back to ModPaths.Root when no path was found or the folder does not exist.
            string d = string.IsNullOrEmpty(located) || !Directory.Exists(located) ? ModPaths.Root : located;
            // A failure to create the folder is ignored; later file reads and writes report their
            // own errors.
            try { Directory.CreateDirectory(d); } catch { }
            _dir = d;
            return d;
        }
        static string FileIn(string name) { return Path.Combine(Dir(), name); }

        // ===================================================================== roles

        // The first real id on adminlist.txt is the Master.
        private static string MasterId()
        {
            // Recomputed on each call, so an edit to the admin list moves the Master role at once.
            ZNet z = ZNet.instance;
            SyncedList admins = z != null ? AdminList(z) : null;
            List<string> list = admins != null ? admins.GetList() : null;
            if (list == null) return "";
            for (int i = 0; i < list.Count; i++)
            {
                string id = CleanId(list[i]);
                // Lines starting with "/" or "#" are skipped as comments, so the first other
                // non-empty line is the Master.
                if (id.Length > 0 && !id.StartsWith("/") && !id.StartsWith("#")) return id;
            }
            return "";
        }

        // Drops byte order marks, zero-width characters, line breaks and tabs.
        internal static string CleanId(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = null;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Skips the byte order mark, zero-width space, zero-width non-joiner, zero-width
                // joiner, word joiner, CR, LF and tab.
                bool skip = c == '\uFEFF' || c == '\u200B' || c == '\u200C' || c == '\u200D' || c == '\u2060' || c == '\r' || c == '\n' || c == '\t';
                if (skip)
                {
                    if (sb == null) { sb = new StringBuilder(s.Length); sb.Append(s, 0, i); }
                }
                else if (sb != null) sb.Append(c);
            }
            // Surrounding spaces are trimmed last, after the invisible characters are gone.
            return (sb != null ? sb.ToString() : s).Trim();
        }

        private static void SplitId(string clean, out string platform, out string user)
        {
            // "Steam_123" gives platform "steam" and user "123". An id without an inner underscore
            // is read as steam, so "123" equals "Steam_123".
            int i = clean.IndexOf('_');
            if (i > 0 && i < clean.Length - 1)
            {
                platform = clean.Substring(0, i).Trim().ToLowerInvariant();
                user = clean.Substring(i + 1).Trim();
                return;
            }
            platform = "steam";
            user = clean;
        }

        internal static bool IdEquals(string a, string b)
        {
            string ca = CleanId(a), cb = CleanId(b);
            if (ca.Length == 0 || cb.Length == 0) return false;
            string pa, ua, pb, ub;
            SplitId(ca, out pa, out ua);
            SplitId(cb, out pb, out ub);
            // Unlike Same, the platform must match, so "Xbox_1" and "Steam_1" differ. The platform
            // is compared lower-cased and the user case-insensitively.
            return pa == pb && string.Equals(ua, ub, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsAdminHost(string host, string playerName)
        {
            ZNet z = ZNet.instance;
            if (z == null || string.IsNullOrEmpty(host)) return false;
            // The game's own check comes first; if it throws, the tolerant comparison below still
            // runs.
            try { if (z.IsAdmin(host)) return true; } catch { }
            SyncedList admins = AdminList(z);
            List<string> list = admins != null ? admins.GetList() : null;
            if (list == null) return false;
            for (int i = 0; i < list.Count; i++)
            {
                string raw = list[i] ?? "";
                string id = CleanId(raw);
                // The comparison reaches only lines the game has just rejected, matched after
                // cleaning and with platform defaults.
                if (id.Length == 0 || id.StartsWith("/") || id.StartsWith("#") || !IdEquals(id, host)) continue;
                // WarnedIds.Add returns false for a host already warned about, so the warning
                // appears once per host.
                if (WarnedIds.Add(host))
                    Plugin.Warn("adminlist.txt line " + (i + 1) + " is meant for '" + (playerName ?? "?") + "' (" + host + ") but the game does not accept it as written"
                        + (raw.IndexOf('\uFEFF') >= 0 ? " (the file was saved with a byte order mark: save it as UTF-8 without BOM)" : " (spaces, invisible characters or upper/lower case)")
                        + ". Ultimate QOL treats this player as admin, but the game's own admin commands (devcommands, kick, ban, save) will refuse them until the line is written exactly as: " + host);
                // The player is treated as Admin even though the game's own commands will still
                // refuse them.
                return true;
            }
            return false;
        }

        // No peer means the host itself.
        private static MgRole RoleOf(ZNetPeer peer)
        {
            // Host calls come with a null peer and get full rights.
            if (peer == null) return MgRole.Master;
            return RoleOfId(HostOf(peer));
        }

        private static MgRole RoleOfId(string id)
        {
            if (ZNet.instance == null || string.IsNullOrEmpty(id)) return MgRole.Player;
            // The Master is checked first, because the Master's id is also on the admin list and
            // would otherwise be reported as Admin.
            if (IdEquals(MasterId(), id)) return MgRole.Master;
            if (IsAdminHost(id, NameOf(id))) return MgRole.Admin;
            if (Contains(Moderators, id)) return MgRole.Moderator;
            return MgRole.Player;
        }

        /// <summary>
        /// The last seen name wins over the whitelist nickname; "" when neither is known.
        /// </summary>
        private static string NameOf(string id)
        {
            string name;
            if (KnownNames.TryGetValue(Norm(id), out name)) return name;
            if (WhitelistNames.TryGetValue(Norm(id), out name)) return name;
            return "";
        }

        // ===================================================================== server loop

        internal static void ServerStep()
        {
            ZNet z = ZNet.instance;
            if (z == null || !z.IsServer()) return;
            // A new ZNet instance means a new server session, so the state of the previous one
            // must not leak into it.
            if (z != _session)
            {
                // The folder cache is dropped as well, so Dir looks for adminlist.txt again for
                // this session.
                _session = z; _trustedSeen = null; _dir = null; SeenPeers.Clear(); KickQueue.Clear(); Recent.Clear(); RefusedNow.Clear(); RequestTimes.Clear();
                LoadFiles();
                ServerModsReset();
                // On a listen server the local player is the host and thus the Master.
                if (!z.IsDedicated()) LocalRole = MgRole.Master;
            }
            // Runs every call, so a change to the trusted list reaches clients on the next step.
            TrustedTick();

            // kicks that had to wait for the game's save to finish
            float now = Time.unscaledTime;
            // Walks backward so RemoveAt does not shift entries still to be checked.
            for (int i = KickQueue.Count - 1; i >= 0; i--)
            {
                // Not yet due: the notice may still be in flight.
                if (now < KickQueue[i].Value) continue;
                ZNetPeer peer = z.GetPeer(KickQueue[i].Key);
                // A peer that has already gone is dropped from the queue. A present one stays
                // queued until CdServer.KickMayProceed allows it and is checked again on every
                // call.
                if (peer == null || CdServer.KickMayProceed(peer))
                {
                    KickQueue.RemoveAt(i);
                    if (peer != null) Disconnect(z, peer);
                }
            }

            // Peer tracking runs every 2 s rather than every call.
            if (now < _nextStep) return;
            _nextStep = now + 2f;
            TrackPeers(z);

            if (now >= _nextFileCheck)
            {
                // moderator.txt is checked and the name file saved at most once every 60 s.
                _nextFileCheck = now + 60f;
                ReloadModeratorsIfChanged();
                if (_namesDirty) SaveKnownNames();
            }
        }

        // Uses the game's own kick path when it can be found, else a plain disconnect.
        private static void Disconnect(ZNet z, ZNetPeer peer)
        {
            try
            {
                // The game's own kick path is used when found, through reflection; otherwise the
                // plain disconnect.
                if (InternalKick != null) InternalKick.Invoke(z, new object[] { peer });
                else z.Disconnect(peer);
            }
            catch (Exception e) { Plugin.Warn("Disconnect: " + e.Message); }
        }

        /// <summary>
        /// Reused between calls to avoid a new set every 2 s.
        /// </summary>
        private static readonly HashSet<long> Present = new HashSet<long>();
        private static void TrackPeers(ZNet z)
        {
            List<ZNetPeer> peers = z.GetPeers();
            Present.Clear();
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer p = peers[i];
                // Peers still handshaking are ignored until ready.
                if (p == null || !p.IsReady()) continue;
                Present.Add(p.m_uid);
                // A peer is recorded once, on its first ready sighting; its name is stored in
                // KnownNames only when it is new or different, which marks the file for saving.
                if (!SeenPeers.ContainsKey(p.m_uid))
                {
                    string host = HostOf(p);
                    SeenPeers[p.m_uid] = new MgEntry { Id = host, Name = p.m_playerName ?? "" };
                    if (!string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(p.m_playerName))
                    {
                        string known; if (!KnownNames.TryGetValue(Norm(host), out known) || known != p.m_playerName) { KnownNames[Norm(host)] = p.m_playerName; _namesDirty = true; }
                    }
                }
            }
            // Uids seen before but absent now have left.
            List<long> gone = null;
            foreach (KeyValuePair<long, MgEntry> kv in SeenPeers)
            {
                if (Present.Contains(kv.Key)) continue;
                if (gone == null) gone = new List<long>();
                gone.Add(kv.Key);
            }
            // Nobody left: nothing more to do.
            if (gone == null) return;
            for (int i = 0; i < gone.Count; i++)
            {
                MgEntry e = SeenPeers[gone[i]];
                SeenPeers.Remove(gone[i]);
                // The time stamp marks when the departure was noticed, up to 2 s after it
                // happened.
                e.Extra = Stamp();
                Recent.Insert(0, e);
            }
            while (Recent.Count > 20) Recent.RemoveAt(Recent.Count - 1);
        }

        internal static void SendInfo(ZNetPeer peer)
        {
            if (peer == null || ZRoutedRpc.instance == null) return;
            ZPackage p = new ZPackage();
            // The fields are written in the order OnInfo reads them: role, server name, game
            // accepts, trusted.
            MgRole role = RoleOf(peer);
            p.Write((int)role);
            p.Write(ServerDisplayName());
            //  field order MUST stay in step with OnInfo
            bool gameAccepts = true;
            try
            {
                string host = HostOf(peer);
                // Non-staff always count as accepted. For staff it reports whether the game's own
                // IsAdmin accepts their host; an exception keeps true.
                gameAccepts = role < MgRole.Admin || ZNet.instance == null || ZNet.instance.IsAdmin(host);
            }
            catch { }
            p.Write(gameAccepts);
            // Only Admins are sent a trusted flag; the Master and others always get false.
            p.Write(role == MgRole.Admin && IsTrusted(HostOf(peer)));
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcInfo, p);
        }

        private static void SendInfoToAll()
        {
            ZNet z = ZNet.instance; if (z == null) return;
            List<ZNetPeer> peers = z.GetPeers();
            // Only ready peers get the info; others receive it later when SendInfo is called for
            // them.
            for (int i = 0; i < peers.Count; i++) if (peers[i] != null && peers[i].IsReady()) SendInfo(peers[i]);
            // The server's own client view is reset to Master after the broadcast.
            LocalRole = MgRole.Master; // the server itself is the master
        }

        // ZNet.m_ServerName is private: it carries the server name the browser shows.
        private static string ServerDisplayName()
        {
            try
            {
                // The static field is read by reflection; if it is missing or empty the world name
                // is used instead.
                FieldInfo fi = typeof(ZNet).GetField("m_ServerName", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                string v = fi != null ? fi.GetValue(null) as string : null;
                if (!string.IsNullOrEmpty(v)) return v;
                return ZNet.instance != null ? ZNet.instance.GetWorldName() ?? "" : "";
            }
            catch { return ""; }
        }

        private static void LoadFiles()
        {
            // Cleared first, so names removed from the files do not survive a reload.
            WhitelistNames.Clear(); KnownNames.Clear();
            ReadPairs(FileIn("permittedlist_names.txt"), WhitelistNames);
            ReadPairs(FileIn("player_names.txt"), KnownNames);
            // MinValue forces ReloadModeratorsIfChanged to read the file even if its time stamp
            // matches an older session.
            _modFileTime = DateTime.MinValue;
            ReloadModeratorsIfChanged();
        }

        /// <summary>
        /// Each line is an id, then whitespace, then an optional name. Keys are normalized, so
        /// "Steam_42 Bob" stores "42" → "Bob", and a later line for the same id overwrites an
        /// earlier one.
        /// </summary>
        private static void ReadPairs(string path, Dictionary<string, string> into)
        {
            try
            {
                if (!File.Exists(path)) return;
                string[] lines = File.ReadAllLines(path);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i].Trim();
                    if (line.Length == 0 || line.StartsWith("//") || line.StartsWith("#")) continue;
                    int sp = line.IndexOfAny(new char[] { ' ', '\t' });
                    string id = sp < 0 ? line : line.Substring(0, sp);
                    string name = sp < 0 ? "" : line.Substring(sp + 1).Trim();
                    into[Norm(id)] = name;
                }
            }
            catch (Exception e) { Plugin.Warn("Could not read " + path + ": " + e.Message); }
        }
        /// <summary>
        /// Writes a comment header, then either the given ids in their own order with their names,
        /// or every stored pair with its normalized key.
        /// </summary>
        private static void WritePairs(string path, string header, Dictionary<string, string> data, List<string> order)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("// " + header);
                if (order != null)
                    for (int i = 0; i < order.Count; i++)
                    {
                        string name; data.TryGetValue(Norm(order[i]), out name);
                        sb.AppendLine(order[i] + (string.IsNullOrEmpty(name) ? "" : " " + name)); // display only
                    }
                else
                    foreach (KeyValuePair<string, string> kv in data) sb.AppendLine(kv.Key + " " + kv.Value); // display only
                // The text is built on the calling thread; only the finished string goes to the
                // background write, so later changes to the dictionary do not affect it.
                string snapshot = sb.ToString();
                Background.Run(() => { try { File.WriteAllText(path, snapshot); } catch (Exception e) { Plugin.Warn("Could not write " + path + ": " + e.Message); } });
            }
            catch (Exception e) { Plugin.Warn("Could not write " + path + ": " + e.Message); }
        }
        private static void SaveKnownNames()
        {
            // The flag is cleared before the write, so a failed background write is not retried
            // until a name changes again.
            _namesDirty = false;
            WritePairs(FileIn("player_names.txt"), "Ultimate QOL - last known name of each player ID (only for display)", KnownNames, null);
        }
        private static void SaveWhitelistNames(List<string> ids)
        {
            WritePairs(FileIn("permittedlist_names.txt"), "Ultimate QOL - nickname of each ID of permittedlist.txt (only for identification)", WhitelistNames, ids);
        }

        // ONE id per line - the same format as adminlist.txt. The file is read again only
        // when it has changed on disk.
        private static void ReloadModeratorsIfChanged()
        {
            string path = FileIn("moderator.txt");
            try
            {
                // A missing file is created with its header so there is always a file to edit.
                if (!File.Exists(path)) { File.WriteAllText(path, "// Ultimate QOL - moderators: ONE player ID per line. Moderators may only kick normal players.\n"); }
                DateTime stamp = File.GetLastWriteTimeUtc(path);
                // An unchanged write time means nothing to reload.
                if (stamp == _modFileTime) return;
                List<string> read = new List<string>();
                string[] lines = File.ReadAllLines(path);
                for (int i = 0; i < lines.Length; i++)
                {
                    string raw = lines[i].Trim();
                    if (raw.Length == 0 || raw.StartsWith("//") || raw.StartsWith("#")) continue;
                    // Only the first token is kept, so a name after the id on the same line is
                    // ignored.
                    int sp = raw.IndexOfAny(new char[] { ' ', '\t' });
                    read.Add(sp < 0 ? raw : raw.Substring(0, sp));
                }
                // The list is replaced only after the whole file is read, so a read error keeps
                // the previous moderators.
                Moderators.Clear(); Moderators.AddRange(read);
                _modFileTime = stamp;
            }
            catch (Exception e) { Plugin.Warn("moderator.txt: " + e.Message); }
        }
        private static bool SaveModerators()
        {
            string path = FileIn("moderator.txt");
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("// Ultimate QOL - moderators: ONE player ID per line. Moderators may only kick normal players.");
                for (int i = 0; i < Moderators.Count; i++) sb.AppendLine(Moderators[i]);
                // Written as UTF-8 without a byte order mark, the form IsAdminHost's warning asks
                // for.
                ModPaths.WriteSafe(path, sb.ToString(), new System.Text.UTF8Encoding(false));
                // Recording our own write time means the next check does not reread the file we
                // just wrote.
                _modFileTime = File.GetLastWriteTimeUtc(path);
                return true;
            }
            catch (Exception e) { Plugin.Warn("moderator.txt: " + e.Message); return false; }
        }

        /// <summary>
        /// Day/month/year and 24-hour time, fixed regardless of the machine's culture.
        /// </summary>
        private static string Stamp() { return DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture); }
        // Used by the console commands to leave the same kind of trace as the panel.
        internal static void LogAction(string line) { Log(line); }
        /// <summary>
        /// The file append runs in the background; the plugin log gets the same line at once.
        /// </summary>
        private static void Log(string line)
        {
            string snapshot = Stamp() + " | " + line, path = FileIn("moderation_log.txt");
            Background.Run(() => { try { File.AppendAllText(path, snapshot + Environment.NewLine); } catch (Exception e) { Plugin.Warn("moderation_log.txt: " + e.Message); } });
            Plugin.Log("[Management] " + snapshot);
        }

        // The last `count` lines of the moderation log, newest first. Only the last 32 KB of
        // the file are read, with FileShare.ReadWrite so a pending append does not block it.
        private static List<string> LastLog(int count)
        {
            // Called before reading so that appends already queued by Log have a chance to reach
            // the file.
            Background.Wait(500);
            List<string> list = new List<string>();
            try
            {
                string path = FileIn("moderation_log.txt");
                if (!File.Exists(path)) return list;
                const int tail = 32768;
                string text;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // For a 100000-byte file the read starts at byte 67232; a smaller file is read
                    // whole.
                    long start = Math.Max(0L, fs.Length - tail);
                    fs.Seek(start, SeekOrigin.Begin);
                    using (var sr = new StreamReader(fs, Encoding.UTF8))
                    {
                        text = sr.ReadToEnd();
                        // A read that starts mid-file drops the partial first line.
                        if (start > 0) { int nl = text.IndexOf('\n'); text = nl >= 0 ? text.Substring(nl + 1) : ""; }
                    }
                }
                string[] lines = text.Split('\n');
                // Walks from the end so the newest lines come first, skips blank lines and stops
                // at count.
                for (int i = lines.Length - 1; i >= 0 && list.Count < count; i--)
                {
                    string row = lines[i].TrimEnd('\r');
                    if (row.Trim().Length > 0) list.Add(row);
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// "Bob (123)" when a name is given or known, otherwise the bare id.
        /// </summary>
        private static string Who(string id, string name)
        {
            if (string.IsNullOrEmpty(name)) name = NameOf(id);
            return string.IsNullOrEmpty(name) ? id : name + " (" + id + ")";
        }

        // ===================================================================== data to clients

        internal static void OnRequest(long sender, ZPackage pkg)
        {
            // Only the server answers data requests.
            ZNet z = ZNet.instance; if (z == null || !z.IsServer()) return;
            ZNetPeer asker = z.GetPeer(sender);
            // Non-staff and unknown senders get no reply at all.
            if (asker == null || RoleOf(asker) < MgRole.Moderator) return;

            // At most one build per asker every 0.5 s, so a burst of asks does not rebuild
            // the data each time. Per asker, so one staff member cannot starve another's panel.
            float now = Time.unscaledTime;
            float last;
            // A second request from the same sender within 0.5 s is dropped.
            if (RequestTimes.TryGetValue(sender, out last) && now - last < 0.5f) return;
            // Past 256 senders the whole table is cleared, which only lifts the throttle for one
            // request each.
            if (RequestTimes.Count > 256) RequestTimes.Clear();
            RequestTimes[sender] = now;

            ZPackage p = new ZPackage();
            Write(p, BuildData(asker));
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcData, p);
        }

        private static MgData BuildData(ZNetPeer viewer)
        {
            ZNet z = ZNet.instance;
            MgData d = new MgData();
            // A null viewer (the host) is rated Master.
            MgRole role = RoleOf(viewer);
            d.Role = (int)role;
            d.ServerName = ServerDisplayName();
            d.AdminManage = Cfg.MgAdminManage != null && Cfg.MgAdminManage.Value;
            // Without a ZNet only role, name and the admin-manage flag are sent.
            if (z == null) return d;

            List<ZNetPeer> peers = z.GetPeers();
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer p = peers[i];
                if (p == null || !p.IsReady()) continue;
                string host = HostOf(p);
                // The online list with live roles goes to every staff role.
                d.Online.Add(new MgEntry { Id = host, Name = p.m_playerName ?? "", Role = (int)RoleOfId(host) });
            }
            // Moderators stop here: they see who is online but no lists, log or mods.
            if (role < MgRole.Admin) return d;

            SyncedList wl = PermittedList(z);
            // The whitelist nickname is preferred; otherwise the last seen name.
            if (wl != null) { List<string> l = wl.GetList(); for (int i = 0; i < l.Count; i++) { string n; WhitelistNames.TryGetValue(Norm(l[i]), out n); d.Whitelist.Add(new MgEntry { Id = l[i], Name = string.IsNullOrEmpty(n) ? NameOf(l[i]) : n }); } }

            SyncedList admins = AdminList(z);
            if (admins != null)
            {
                string masterId = MasterId();
                // Lines starting with "/" are skipped; every other non-empty line is listed, the
                // one matching MasterId as Master.
                foreach (string id in admins.GetList())
                    if (!string.IsNullOrEmpty(id) && !id.Trim().StartsWith("/"))
                        d.Admins.Add(new MgEntry { Id = id, Name = NameOf(id), Role = IdEquals(id, masterId) ? (int)MgRole.Master : (int)MgRole.Admin });
            }
            for (int i = 0; i < Moderators.Count; i++) d.Moderators.Add(new MgEntry { Id = Moderators[i], Name = NameOf(Moderators[i]), Role = (int)MgRole.Moderator });

            SyncedList banned = BannedList(z);
            if (banned != null) { foreach (string id in banned.GetList()) d.Banned.Add(new MgEntry { Id = id, Name = NameOf(id) }); }
            // Roles of recent players are recomputed now, so a promotion after they left shows.
            for (int i = 0; i < Recent.Count; i++) d.Recent.Add(new MgEntry { Id = Recent[i].Id, Name = Recent[i].Name, Extra = Recent[i].Extra, Role = (int)RoleOfId(Recent[i].Id) });

            SyncedList permitted = PermittedList(z);
            // With no whitelist the refused list is cleared, so stale refusals from a removed
            // whitelist do not show.
            if (permitted == null || permitted.Count() == 0) RefusedNow.Clear(); // nobody is refused without a whitelist
            for (int i = 0; i < RefusedNow.Count; i++) d.Refused.Add(new MgEntry { Id = RefusedNow[i].Id, Name = RefusedNow[i].Name, Extra = RefusedNow[i].Extra });
            // The 15 newest log lines.
            d.Log.AddRange(LastLog(15));
            d.Mods.AddRange(ServerMods());
            // The server's own patcher DLLs, for comparison in the panel.
            d.Patchers.AddRange(LocalPatchers());
            return d;
        }

        // The refused list comes last, so an older reader that stops before it still works.
        private static void Write(ZPackage pkg, MgData d)
        {
            // The field order must match Read exactly; the refused list must stay last.
            pkg.Write(d.Role);
            pkg.Write(d.ServerName ?? "");
            pkg.Write(d.AdminManage);
            WriteList(pkg, d.Online);
            WriteList(pkg, d.Whitelist);
            WriteList(pkg, d.Admins);
            WriteList(pkg, d.Moderators);
            WriteList(pkg, d.Banned);
            WriteList(pkg, d.Recent);
            pkg.Write(d.Log.Count);
            for (int i = 0; i < d.Log.Count; i++) pkg.Write(d.Log[i]);
            WriteList(pkg, d.Mods);
            WriteList(pkg, d.Patchers);
            WriteList(pkg, d.Refused);
        }
        /// <summary>
        /// Each ReadList clamps its count, so a bad count cannot allocate without limit.
        /// </summary>
        private static MgData Read(ZPackage pkg)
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
            // At most 200 log lines are read.
            int logCount = Mathf.Clamp(pkg.ReadInt(), 0, 200);
            for (int i = 0; i < logCount; i++) d.Log.Add(pkg.ReadString());
            ReadList(pkg, d.Mods);
            ReadList(pkg, d.Patchers);
            // Read only if bytes remain, so a snapshot without the refused list still loads.
            if (pkg.GetPos() < pkg.Size()) ReadList(pkg, d.Refused);
            return d;
        }
        /// <summary>
        /// Each entry is three strings and an int; null strings are sent as "".
        /// </summary>
        private static void WriteList(ZPackage pkg, List<MgEntry> list)
        {
            pkg.Write(list.Count);
            for (int i = 0; i < list.Count; i++) { pkg.Write(list[i].Id ?? ""); pkg.Write(list[i].Name ?? ""); pkg.Write(list[i].Extra ?? ""); pkg.Write(list[i].Role); }
        }
        private static void ReadList(ZPackage pkg, List<MgEntry> list)
        {
            // Counts are clamped to 0..4096, so a negative count reads nothing.
            int n = Mathf.Clamp(pkg.ReadInt(), 0, 4096);
            for (int i = 0; i < n; i++) list.Add(new MgEntry { Id = pkg.ReadString(), Name = pkg.ReadString(), Extra = pkg.ReadString(), Role = pkg.ReadInt() });
        }

        // ===================================================================== actions

        internal static void OnDo(long sender, ZPackage pkg)
        {
            // Actions are accepted only on the server and only from a known peer.
            ZNet z = ZNet.instance; if (z == null || !z.IsServer()) return;
            ZNetPeer actor = z.GetPeer(sender);
            if (actor == null) return;
            Result r;
            // A truncated package throws inside the reads and is answered as invalid instead of
            // being dropped.
            try { r = Execute(actor, pkg.ReadInt(), pkg.ReadString(), pkg.ReadString()); }
            catch (Exception e) { Plugin.Warn("Management action: " + e.Message); r = new Result("mg_invalid", 2); }
            // The sender always gets a reply, even when refused, so their panel can show why.
            ZPackage resp = new ZPackage(); resp.Write(r.Key); resp.Write(r.Level);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcResult, resp);
        }

        static Result Execute(ZNetPeer actor, int action, string id, string text)
        {
            ZNet z = ZNet.instance; if (z == null) return new Result("mg_invalid", 2);
            // The role comes from the sender's own connection, never from the request content.
            MgRole role = RoleOf(actor);
            string actorHost = actor != null ? HostOf(actor) : "";
            // The host acts under its character name, or "Host" when no character exists.
            string actorName = actor != null ? actor.m_playerName : (Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "Host");
            string by = actor != null ? Who(actorHost, actorName) : actorName + " (host)";

            id = (id ?? "").Trim();
            text = (text ?? "").Trim();
            // Reasons and names are cut to 200 characters.
            if (text.Length > 200) text = text.Substring(0, 200);
            // Empty ids pass here and are checked by the actions that need one; ids with
            // whitespace or over 64 characters never do.
            if (id.IndexOfAny(new char[] { ' ', '\t', '\n', '\r' }) >= 0 || id.Length > 64) return new Result("mg_bad_id", 2);

            switch (action)
            {
                case ActKick:
                case ActBan:
                {
                    // Kicking needs Moderator; banning needs Admin.
                    if (role < MgRole.Moderator)                 return new Result("mg_denied", 2);
                    if (action == ActBan && role < MgRole.Admin) return new Result("mg_denied", 2);
                    if (id.Length == 0)                          return new Result("mg_bad_id", 2);
                    // Kick and ban always need a reason, which the target sees.
                    if (text.Length == 0)                        return new Result("mg_need_reason", 2);
                    // A player cannot kick or ban themselves; the host has no actor and is not
                    // checked.
                    if (actor != null && Same(id, actorHost))    return new Result("mg_self", 2);

                    // The role is checked both for the id as typed and, if connected, for the
                    // peer's own host id.
                    MgRole victim = RoleOfId(id);
                    ZNetPeer target = FindPeer(z, id);
                    // The connected peer's own id also counts, so the higher of the two roles is used.
                    if (target != null) { MgRole hostRole = RoleOfId(HostOf(target)); if (hostRole > victim) victim = hostRole; }
                    // Only the Master may act on the Master.
                    if (victim == MgRole.Master && role != MgRole.Master) return new Result("mg_denied_master", 2);
                    if (role == MgRole.Moderator && victim != MgRole.Player) return new Result("mg_denied_staff", 2); // a Moderator never touches staff

                    string name = Who(id, target != null ? target.m_playerName : null);

                    if (action == ActBan)
                    {
                        // A ban works for offline ids too; an id already on the list is not added
                        // twice.
                        SyncedList bans = BannedList(z);
                        if (bans != null && !Contains(bans.GetList(), id)) bans.Add(id);
                        Log("BAN  | " + Translation.T("mg_log_by") + " " + by + " | " + Translation.T("mg_log_target") + " " + name + " | " + Translation.T("mg_log_reason") + " " + text);
                    }
                    else
                    {
                        // A kick needs the player to be online; a ban does not.
                        if (target == null) return new Result("mg_not_online", 2);
                        Log("KICK | " + Translation.T("mg_log_by") + " " + by + " | " + Translation.T("mg_log_target") + " " + name + " | " + Translation.T("mg_log_reason") + " " + text);
                    }

                    // Online targets get the notice and a delayed kick; an offline ban ends here.
                    if (target != null) NoticeAndKick(target, action == ActBan ? NoticeBan : NoticeKick, actorName, text);
                    return new Result(action == ActBan ? "mg_banned" : "mg_kicked", 1);
                }

                case ActUnban:
                {
                    if (role < MgRole.Admin) return new Result("mg_denied", 2);
                    SyncedList bans = BannedList(z);
                    if (bans == null) return new Result("mg_invalid", 2);
                    bool was = false;
                    // A copy is iterated because Remove changes the list; every entry that
                    // normalizes to the same id is removed, so "Steam_1" and "1" both go.
                    foreach (string x in new List<string>(bans.GetList())) if (Same(x, id)) { bans.Remove(x); was = true; }
                    if (!was) return new Result("mg_not_found", 2);
                    Log("UNBAN | " + Translation.T("mg_log_by") + " " + by + " | " + Translation.T("mg_log_target") + " " + Who(id, null));
                    return new Result("mg_unbanned", 1);
                }

                case ActWlAdd:
                case ActWlAddOnline:
                {
                    if (role < MgRole.Admin) return new Result("mg_denied", 2);
                    SyncedList wl = PermittedList(z);
                    if (wl == null) return new Result("mg_invalid", 2);
                    // Taken before adding, so it tells whether this action starts the whitelist.
                    bool empty = wl.Count() == 0;
                    int added = 0;
                    if (action == ActWlAdd)
                    {
                        if (id.Length == 0) return new Result("mg_bad_id", 2);
                        // The given text is used as nickname; without it the last known name.
                        if (AddWhitelist(wl, id, text.Length > 0 ? text : NameOf(id))) added++;
                        // Whitelisting someone also removes them from the refused list.
                        RefusedNow.RemoveAll(m => Same(m.Id, id));
                    }
                    else
                    {
                        List<ZNetPeer> peers = z.GetPeers();
                        for (int i = 0; i < peers.Count; i++)
                            if (peers[i] != null && peers[i].IsReady() && AddWhitelist(wl, HostOf(peers[i]), peers[i].m_playerName)) added++;
                    }
                    //  whoever starts the whitelist is put on it: otherwise they lock THEMSELVES out
                    if (empty && actor != null && AddWhitelist(wl, actorHost, actorName)) added++;
                    // The names file follows the whitelist's own order.
                    SaveWhitelistNames(wl.GetList());
                    Log("WHITELIST + " + added + " | " + Translation.T("mg_log_by") + " " + by + (action == ActWlAdd ? " | " + Who(id, text) : " | online"));
                    // Nothing new added gives level 0 instead of an error.
                    return new Result(added > 0 ? "mg_wl_added" : "mg_wl_nothing", added > 0 ? 1 : 0);
                }

                case ActWlRemove:
                {
                    if (role < MgRole.Admin) return new Result("mg_denied", 2);
                    SyncedList wl = PermittedList(z);
                    if (wl == null) return new Result("mg_invalid", 2);
                    bool was = false;
                    // All matching variants are removed, as for unbanning.
                    foreach (string x in new List<string>(wl.GetList())) if (Same(x, id)) { wl.Remove(x); was = true; }
                    if (!was) return new Result("mg_not_found", 2);
                    // The nickname goes with the id.
                    WhitelistNames.Remove(Norm(id));
                    SaveWhitelistNames(wl.GetList());
                    Log("WHITELIST - | " + Translation.T("mg_log_by") + " " + by + " | " + Who(id, null));
                    return new Result("mg_wl_removed", 1);
                }

                case ActWlClear:
                {
                    // Clearing the whitelist is the Master's alone.
                    if (role != MgRole.Master) return new Result("mg_denied_master_only", 2);
                    SyncedList wl = PermittedList(z);
                    if (wl == null) return new Result("mg_invalid", 2);
                    // Entries are removed one by one through the copy.
                    foreach (string x in new List<string>(wl.GetList())) wl.Remove(x);
                    WhitelistNames.Clear();
                    // An empty list leaves just the header in the names file.
                    SaveWhitelistNames(new List<string>());
                    Log("WHITELIST CLEARED | " + Translation.T("mg_log_by") + " " + by);
                    return new Result("mg_wl_cleared", 1);
                }

                case ActAdminAdd:
                case ActAdminRemove:
                {
                    // Admin changes need both the Master and the MgAdminManage setting on.
                    if (role != MgRole.Master) return new Result("mg_denied_master_only", 2);
                    if (Cfg.MgAdminManage == null || !Cfg.MgAdminManage.Value) return new Result("mg_admin_manage_off", 2);
                    if (id.Length == 0) return new Result("mg_bad_id", 2);
                    SyncedList admins = AdminList(z);
                    if (admins == null) return new Result("mg_invalid", 2);

                    if (action == ActAdminAdd)
                    {
                        // An id already on the list gives level 0, not an error.
                        if (Contains(admins.GetList(), id)) return new Result("mg_already", 0);
                        admins.Add(id);
                        // A given name is kept as the last known name and saved on the next 60 s
                        // file check.
                        if (text.Length > 0) { KnownNames[Norm(id)] = text; _namesDirty = true; }
                        Log("ADMIN + | " + Translation.T("mg_log_by") + " " + by + " | " + Who(id, text));
                    }
                    else
                    {
                        // The Master cannot be removed this way; it compares normalized ids.
                        if (Same(id, MasterId())) return new Result("mg_denied_master", 2);
                        bool was = false;
                        foreach (string x in new List<string>(admins.GetList())) if (Same(x, id)) { admins.Remove(x); was = true; }
                        if (!was) return new Result("mg_not_found", 2);
                        Log("ADMIN - | " + Translation.T("mg_log_by") + " " + by + " | " + Who(id, null));
                    }
                    // Every ready peer gets its role again, so a promoted or demoted admin learns
                    // it at once.
                    SendInfoToAll(); // everyone reevaluates their role
                    return new Result("mg_saved", 1);
                }

                case ActModAdd:
                case ActModRemove:
                {
                    if (role < MgRole.Admin) return new Result("mg_denied", 2);
                    if (id.Length == 0) return new Result("mg_bad_id", 2);
                    // Reloaded first so manual edits to moderator.txt are not overwritten by the
                    // save below.
                    ReloadModeratorsIfChanged();
                    if (action == ActModAdd)
                    {
                        if (Contains(Moderators, id)) return new Result("mg_already", 0);
                        Moderators.Add(id);
                        if (text.Length > 0) { KnownNames[Norm(id)] = text; _namesDirty = true; }
                        Log("MODERATOR + | " + Translation.T("mg_log_by") + " " + by + " | " + Who(id, text));
                    }
                    else
                    {
                        int before = Moderators.Count;
                        // Removes every entry that normalizes to the id.
                        Moderators.RemoveAll(m => Same(m, id));
                        if (Moderators.Count == before) return new Result("mg_not_found", 2);
                        Log("MODERATOR - | " + Translation.T("mg_log_by") + " " + by + " | " + Who(id, null));
                    }
                    // The save runs before the broadcast, but the broadcast happens either way,
                    // because the in-memory list already decides roles.
                    bool saved = SaveModerators();
                    SendInfoToAll(); // everyone whose role changed learns it
                    if (!saved) return new Result("mg_not_saved", 2); // the list is held in memory - do not claim it is on disk
                    return new Result("mg_saved", 1);
                }
            }
            // Unknown action codes end here.
            return new Result("mg_invalid", 2);
        }

        private static bool AddWhitelist(SyncedList wl, string id, string name)
        {
            // An empty id is never added.
            if (string.IsNullOrEmpty(id)) return false;
            // The nickname is updated even when the id is already listed.
            if (!string.IsNullOrEmpty(name)) WhitelistNames[Norm(id)] = name;
            if (Contains(wl.GetList(), id)) return false;
            wl.Add(id);
            return true;
        }

        private static ZNetPeer FindPeer(ZNet z, string id)
        {
            List<ZNetPeer> peers = z.GetPeers();
            // Unlike TrackPeers, peers not yet ready are matched too, so a joining player can
            // still be kicked.
            for (int i = 0; i < peers.Count; i++) if (peers[i] != null && Same(HostOf(peers[i]), id)) return peers[i];
            return null;
        }

        // The notice goes first, and the socket is cut shortly after. Cutting it in the same
        // frame would race the send, and the player would only see "server lost" without a
        // reason.
        internal static void NoticeAndKick(ZNetPeer peer, int kind, string by, string reason)
        {
            // A null peer has nothing to notify or cut.
            if (peer == null) return;
            // A peer without an id (m_uid == 0) cannot receive a routed notice, so it is cut
            // straight away.
            if (peer.m_uid == 0) { try { Disconnect(ZNet.instance, peer); } catch { } return; }
            try
            {
                ZPackage p = new ZPackage();
                p.Write(kind);
                p.Write(ServerDisplayName());
                p.Write(by ?? "");
                p.Write(reason ?? "");
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcNotice, p);
            }
            catch { }
            CdServer.FlushBeforeKick(peer);   // keep the character from being lost by the kick
            // ServerStep runs the kick 1.5 s later, and only once KickMayProceed allows it.
            KickQueue.Add(new KeyValuePair<long, float>(peer.m_uid, Time.unscaledTime + 1.5f));
        }

        /// <summary>
        /// Called on each new session so the reference list is rebuilt.
        /// </summary>
        private static void ServerModsReset() { _serverMods = null; }

        private static List<MgEntry> ServerMods()
        {
            // The server's own mod list is the reference, copied once per session.
            if (_serverMods == null) _serverMods = new List<MgEntry>(LocalMods());
            return _serverMods;
        }

        /// <summary>
        /// Splits on ";" or ",", trims, and compares case-insensitively: "a; b,,c" gives {a, b, c}.
        /// A null or empty setting gives an empty set.
        /// </summary>
        internal static HashSet<string> GuidSet(TextSetting s)
        {
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (s == null || string.IsNullOrEmpty(s.Value)) return set;
            string[] parts = s.Value.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++) if (parts[i].Trim().Length > 0) set.Add(parts[i].Trim());
            return set;
        }

        internal static void OnModList(long sender, ZPackage pkg)
        {
            // Only the server checks mod lists, and only for known peers.
            ZNet z = ZNet.instance; if (z == null || !z.IsServer()) return;
            ZNetPeer peer = z.GetPeer(sender);
            if (peer == null) return;
            bool checkMods = Cfg.MgModCheck != null && Cfg.MgModCheck.Value;
            bool checkPatchers = Cfg.MgPatcherCheck != null && Cfg.MgPatcherCheck.Value;
            HashSet<string> adminMods = GuidSet(Cfg.MgAdminMods);
            // With every check off and no admin-only mods, the list is not even read, so nobody is
            // kicked for their mods.
            if (!checkMods && !checkPatchers && adminMods.Count == 0) return;

            List<MgEntry> mods = new List<MgEntry>(), patchers = new List<MgEntry>();
            try
            {
                // Counts are clamped to 0..2000; a negative count reads nothing.
                int n = Mathf.Clamp(pkg.ReadInt(), 0, 2000);
                for (int i = 0; i < n; i++) mods.Add(new MgEntry { Id = pkg.ReadString(), Name = pkg.ReadString(), Extra = pkg.ReadString() });
                n = Mathf.Clamp(pkg.ReadInt(), 0, 2000);
                for (int i = 0; i < n; i++) patchers.Add(new MgEntry { Id = pkg.ReadString(), Extra = pkg.ReadString() });
            }
            catch { return; }

            // Admins and the Master may carry admin-only mods; Moderators count as players here.
            bool staff = RoleOf(peer) >= MgRole.Admin;
            HashSet<string> optional = GuidSet(Cfg.MgOptionalMods);
            Dictionary<string, MgEntry> byId = new Dictionary<string, MgEntry>(StringComparer.OrdinalIgnoreCase);
            // A duplicate GUID keeps its last entry.
            for (int i = 0; i < mods.Count; i++) byId[mods[i].Id] = mods[i];
            Dictionary<string, MgEntry> servId = new Dictionary<string, MgEntry>(StringComparer.OrdinalIgnoreCase);
            List<MgEntry> serverMods = ServerMods();
            for (int i = 0; i < serverMods.Count; i++) servId[serverMods[i].Id] = serverMods[i];

            List<MgEntry> missing = new List<MgEntry>(), wrong = new List<MgEntry>(), extra = new List<MgEntry>(), adminOnly = new List<MgEntry>(), serverPatchers = new List<MgEntry>();
            if (checkMods)
            {
                for (int i = 0; i < serverMods.Count; i++)
                {
                    MgEntry s = serverMods[i]; MgEntry mine;
                    // A server mod is missing on the client only if it is neither optional nor
                    // admin-only.
                    if (!byId.TryGetValue(s.Id, out mine))
                    {
                        if (!optional.Contains(s.Id) && !adminMods.Contains(s.Id)) missing.Add(new MgEntry { Id = s.Id, Name = s.Name, Extra = s.Extra });
                    }
                    else if (mine.Extra != s.Extra)
                        wrong.Add(new MgEntry { Id = s.Id, Name = s.Name, Extra = mine.Extra + " → " + s.Extra });
                }
                // Any client mod not on the server's list is extra, including ones the server
                // lists as optional.
                for (int i = 0; i < mods.Count; i++)
                    if (!servId.ContainsKey(mods[i].Id)) extra.Add(new MgEntry { Id = mods[i].Id, Name = mods[i].Name, Extra = mods[i].Extra });
            }
            // Non-admins carrying a listed admin-only mod are flagged.
            if (!staff)
            {
                for (int i = 0; i < mods.Count; i++)
                    if (adminMods.Contains(mods[i].Id)) adminOnly.Add(new MgEntry { Id = mods[i].Id, Name = mods[i].Name, Extra = mods[i].Extra });
            }
            // Each client patcher is checked against the server's patchers by file name and
            // version. A server patcher the client lacks is not flagged.
            if (checkPatchers)
            {
                Dictionary<string, string> mine = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (MgEntry p in LocalPatchers()) mine[p.Id] = p.Extra;
                for (int i = 0; i < patchers.Count; i++) { MgEntry p = patchers[i]; string v; if (!mine.TryGetValue(p.Id, out v) || v != p.Extra) serverPatchers.Add(new MgEntry { Id = p.Id, Name = p.Id, Extra = p.Extra }); }
            }
            // A client with no differences is left alone.
            if (missing.Count + wrong.Count + extra.Count + adminOnly.Count + serverPatchers.Count == 0) return;

            Log("MODS | " + Who(HostOf(peer), peer.m_playerName) + " | missing " + missing.Count + ", version " + wrong.Count + ", extra " + extra.Count + ", admin-only " + adminOnly.Count + ", patchers " + serverPatchers.Count);
            try
            {
                ZPackage p = new ZPackage();
                p.Write(NoticeMods);
                p.Write(ServerDisplayName());
                WriteList(p, missing); WriteList(p, wrong); WriteList(p, extra); WriteList(p, adminOnly); WriteList(p, serverPatchers);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcNotice, p);
            }
            catch { }
            // Queued like NoticeAndKick's kick, so ServerStep still waits for KickMayProceed.
            KickQueue.Add(new KeyValuePair<long, float>(sender, Time.unscaledTime + 1.5f));
        }

        // ===================================================================== trusted computers

        // A comma-separated list of player ids. Empty = nobody.
        internal static bool IsTrusted(string id)
        {
            // The trusted ids come from the AdminTrusted setting; an empty setting or id trusts
            // nobody.
            string raw = Cfg.AdminTrusted != null ? Cfg.AdminTrusted.Value : "";
            if (string.IsNullOrEmpty(raw) || string.IsNullOrEmpty(id)) return false;
            string[] parts = raw.Split(',');
            // IdEquals is used, so "123" in the setting matches a "Steam_123" host.
            for (int i = 0; i < parts.Length; i++) if (parts[i].Trim().Length > 0 && IdEquals(parts[i], id)) return true;
            return false;
        }

        internal static void TrustedTick()
        {
            string now = Cfg.AdminTrusted != null ? Cfg.AdminTrusted.Value : "";
            // The first tick of a session only records the value, without a broadcast.
            if (_trustedSeen == null) { _trustedSeen = now; return; }
            if (now == _trustedSeen) return;
            _trustedSeen = now;
            // A change re-sends info to every ready peer, so trusted flags follow the setting.
            SendInfoToAll();   // everyone gets their trusted flag again
        }

        // ===================================================================== master lock

        // Decides whether a name or id belongs to the Master, whose settings only they may change.
        internal static bool TargetIsMaster(string user)
        {
            ZNet z = ZNet.instance;
            if (z == null || string.IsNullOrEmpty(user)) return false;
            // A user of only spaces is never the Master.
            user = user.Trim(); if (user.Length == 0) return false;
            // the Master is the first id on the game's admin list
            string masterId = MasterId();
            // An id matching the Master settles it without looking at peers.
            if (masterId.Length > 0 && IdEquals(masterId, user)) return true;

            // name or host of a Master who is connected right now
            List<ZNetPeer> peers = z.GetPeers();
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer p = peers[i]; if (p == null) continue;
                // Names only count for peers connected as Master; the name match ignores case.
                if (RoleOf(p) != MgRole.Master) continue;
                if (string.Equals(p.m_playerName, user, StringComparison.OrdinalIgnoreCase)) return true;
                string host = HostOf(p);
                // Both the normalized and the platform-aware comparison are tried against the
                // host.
                if (Same(host, user) || IdEquals(host, user)) return true;
            }
            return false;
        }

        internal static bool CallerIsMaster(ZRpc rpc)
        {
            ZNet z = ZNet.instance;
            // With no RPC or no ZNet the call is local, so it is let through.
            if (rpc == null || z == null) return true;   // nothing to check
            ZNetPeer p = CdGameExt.GetPeer(z, rpc);
            // An unknown peer is not the Master.
            return p != null && RoleOf(p) == MgRole.Master;
        }

        // Settings that only the Master may change.
        internal static bool MasterOnlySetting(Setting s)
        {
            if (s == null) return false;
            // These settings control admin rights and dev commands, so only the Master may change
            // them.
            return s == Cfg.MgAdminManage
                || s == Cfg.AdminAllowedCommands
                || s == Cfg.AdminTrusted
                || s == Cfg.DevAllCommands || s == Cfg.DevAutoLocal || s == Cfg.DevAutoMaster;
        }

        internal static bool PeerIsMaster(ZNetPeer peer) { return peer != null && RoleOf(peer) == MgRole.Master; }

        // On the server: whether the sender of an RPC is the Master. The host's own calls
        // count as the Master's on a listen server, never on a dedicated one.
        internal static bool SenderIsMaster(long sender)
        {
            ZNet z = ZNet.instance;
            if (z == null || !z.IsServer()) return false;
            // The server's own call counts as the Master only on a listen server.
            if (sender == ZNet.GetUID()) return !z.IsDedicated();   // our own call
            return PeerIsMaster(z.GetPeer(sender));
        }
        internal static bool LocalIsMaster
        {
            get
            {
                ZNet z = ZNet.instance;
                if (z == null) return false;
                // On the server: the host of a listen server is the Master, a dedicated server is
                // not.
                if (z.IsServer()) return !z.IsDedicated();
                // A client is the Master only when the server runs this mod and has said so
                // through OnInfo or the data snapshot.
                return ConfigSync.ServerHasMod && LocalRole == MgRole.Master;
            }
        }
    }
}
