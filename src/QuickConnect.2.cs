/*
 * Remembers up to three servers the client actually reached, together with the password that got
 * it in, and keeps them in a tab-separated text file. A saved entry can be rejoined by building
 * the game's own join data through reflection. OnJoinServer captures the picked target as
 * _pending, OnPasswordTyped records what the user typed, and ClientStep saves the entry once a
 * local player exists. Join arms a one-shot stored password that OnHandshake sends if the server
 * asks; OnSessionEnd forgets that password if the server refused it, then resets all per-session
 * state. SteamBridge publishes the current server as Steam rich presence and reads friends'
 * published servers back as FriendServer entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Keeps the last three servers you joined, with the password that worked, so they can be
    /// joined again directly. The same address from crossplay + direct IP = two entries.
    /// </summary>
    internal static class QuickConnect
    {
        /// <summary>
        /// Newest first and capped at three by ClientStep; Load fills it from disk only once per
        /// run.
        /// </summary>
        internal static readonly List<SavedServer> Recent = new List<SavedServer>();
        private static readonly Assembly GameAsm = typeof(FejdStartup).Assembly;
        /// <summary>
        /// The target picked in the join dialog, waiting for ClientStep to confirm the session got
        /// in; it stays null when the pick could not be read.
        /// </summary>
        private static SavedServer _pending;
        private static SavedServer _autoTarget;   // the entry a quick connect was sent for
        private static SavedServer _autoUsedFor;  // its saved password was sent to the server
        /// <summary>
        /// The password the user typed during this session; null until OnPasswordTyped runs.
        /// </summary>
        private static string _typedPassword;
        /// <summary>
        /// Armed by Join and consumed at most once by OnHandshake.
        /// </summary>
        private static string _autoPassword;
        /// <summary>
        /// _saved stops ClientStep from saving twice in one session; _loaded makes Load read the
        /// file only once.
        /// </summary>
        private static bool _saved, _loaded;

        private static string FilePath { get { return Path.Combine(ModPaths.Root, "recent_servers.txt"); } }

        internal static void Load()
        {
            // The flag is set before reading, so a missing or unreadable file leaves Recent empty
            // and is not retried.
            if (_loaded) return;
            _loaded = true;
            Recent.Clear();
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    // Skips blank lines and the "#" header that Save writes.
                    if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
                    string[] f = line.Split('\t');
                    // Lines with fewer than seven tab fields are dropped; any fields past the
                    // seventh are ignored.
                    if (f.Length < 7) continue;
                    SavedServer s = new SavedServer
                    {
                        Kind = f[0],
                        Host = Unescape(f[1]),
                        Remote = Unescape(f[3]),
                        Password = Unescape(f[4]),
                        Name = Unescape(f[5])
                    };
                    // An unparsable port becomes 0 and an unparsable time leaves the default
                    // DateTime; the line is still kept.
                    int.TryParse(f[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out s.Port);
                    long ticks;
                    if (long.TryParse(f[6], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out ticks))
                        s.Last = new DateTime(ticks);
                    Recent.Add(s);
                }
            }
            catch (Exception ex) { Plugin.Warn("recent_servers.txt: " + ex.Message); }
        }

        /// <summary>
        /// Rewrites the whole file from Recent, so the order on disk is the list order, newest
        /// first.
        /// </summary>
        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# Ultimate QOL - last servers you joined (quick connect). Kind, host, port, crossplay id, password, name, time.");
                for (int i = 0; i < Recent.Count; i++)
                {
                    SavedServer s = Recent[i];
                    // The field order matches what Load reads: kind, host, port, remote id,
                    // password, name, ticks. Only the text fields are escaped.
                    sb.Append(s.Kind).Append('\t').Append(Escape(s.Host)).Append('\t')
                      .Append(s.Port.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\t')
                      .Append(Escape(s.Remote)).Append('\t').Append(Escape(s.Password)).Append('\t')
                      .Append(Escape(s.Name)).Append('\t')
                      .Append(s.Last.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture)).AppendLine();
                }
                File.WriteAllText(FilePath, sb.ToString());
            }
            catch (Exception ex) { Plugin.Warn("recent_servers.txt: " + ex.Message); }
        }

        /// <summary>
        /// Backslashes are doubled first so the escapes added afterwards are not doubled again.
        /// Tabs and line breaks must be escaped because they separate fields and lines.
        /// </summary>
        private static string Escape(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r"); }
        private static string Unescape(string s)
        {
            // Text without a backslash comes back unchanged, and null becomes "".
            if (string.IsNullOrEmpty(s) || s.IndexOf('\\') < 0) return s ?? "";
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A lone trailing backslash is kept literally.
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                // Any other escaped character stands for itself. For example, the text a\tb
                // becomes a, tab, b, and a doubled backslash becomes one.
                switch (n) { case 't': sb.Append('\t'); break; case 'n': sb.Append('\n'); break; case 'r': sb.Append('\r'); break; default: sb.Append(n); break; }
            }
            return sb.ToString();
        }

        // ---- capture & save -----------------------------------------------------------

        /// <summary>OnJoinServer: record what kind of server was picked (the FejdStartup server fields).</summary>
        internal static void OnJoinServer(FejdStartup startup)
        {
            // Each new join clears the previous pick and typed password, so a failed read leaves
            // nothing for ClientStep to save.
            _pending = null;
            _saved = false;
            _typedPassword = null;
            try
            {
                // m_joinServer is private; the m_type value read from it is compared by its string
                // form.
                FieldInfo f = typeof(FejdStartup).GetField("m_joinServer", BindingFlags.NonPublic | BindingFlags.Instance);
                object data = f != null ? f.GetValue(startup) : null;
                if (data == null) return;
                Type t = data.GetType();
                FieldInfo ft = t.GetField("m_type");
                string type = ft != null ? Convert.ToString(ft.GetValue(data)) : "";
                if (type == "Dedicated")
                {
                    // A dedicated target takes its host from GetHost() and its port from m_port;
                    // an empty host leaves _pending null.
                    object dedicated = t.GetProperty("Dedicated").GetValue(data, null);
                    string host = dedicated.GetType().GetMethod("GetHost", Type.EmptyTypes).Invoke(dedicated, null) as string;
                    object port = dedicated.GetType().GetField("m_port").GetValue(dedicated);
                    if (string.IsNullOrEmpty(host)) return;
                    _pending = new SavedServer { Kind = "d", Host = host, Port = Convert.ToInt32(port) };
                }
                else if (type == "PlayFabUser")
                {
                    // A crossplay target is keyed only by the remote player id.
                    object pf = t.GetProperty("PlayFabUser").GetValue(data, null);
                    string remote = pf.GetType().GetField("m_remotePlayerId").GetValue(pf) as string;
                    if (string.IsNullOrEmpty(remote)) return;
                    _pending = new SavedServer { Kind = "p", Remote = remote };
                }
            }
            catch (Exception ex) { Plugin.Warn("Quick connect (join): " + ex.Message); }
        }

        /// <summary>ZNet.OnPasswordEntered (client only): the typed password is the one to save.</summary>
        internal static void OnPasswordTyped(string password)
        {
            // Ignored when there is no ZNet or this instance is the server, so a hosted server's
            // own password is not recorded.
            if (ZNet.instance != null && !ZNet.instance.IsServer()) _typedPassword = password;
        }

        /// <summary>
        /// End of a client handshake: a server asking for a password gets the stored one, once.
        /// </summary>
        internal static void OnHandshake(ZNet net, bool needPassword)
        {
            // Nothing happens unless the server wants a password and Join armed one.
            if (!needPassword || string.IsNullOrEmpty(_autoPassword)) return;
            // When FejdStartup.ServerPassword is already set, the stored password is dropped
            // unused.
            if (FejdStartup.ServerPassword != null) { _autoPassword = null; return; }
            string pass = _autoPassword;
            _autoPassword = null;
            // Records which entry the stored password was sent for, so OnSessionEnd can forget it
            // if the server refuses.
            _autoUsedFor = _autoTarget;
            // Calls the game's private password handler as if the user had typed the password.
            MethodInfo m = typeof(ZNet).GetMethod("OnPasswordEntered", BindingFlags.NonPublic | BindingFlags.Instance);
            if (m != null) m.Invoke(net, new object[] { pass });
        }

        /// <summary>Once per session: remember the address that worked (and its password).</summary>
        internal static void ClientStep()
        {
            // Called repeatedly, but acts only once per session and only after a join target was
            // captured.
            if (_pending == null || _saved) return;
            ZNet net = ZNet.instance;
            // Saving waits until a local player exists, so an attempt that never got in is not
            // recorded.
            if (net == null || net.IsServer() || Player.m_localPlayer == null) return;
            _saved = true;
            Load();
            SavedServer s = _pending;
            s.Password = _typedPassword ?? "";
            // The name prefers Management.ServerName and falls back to the world name.
            s.Name = !string.IsNullOrEmpty(Management.ServerName) ? Management.ServerName : (net.GetWorldName() ?? "");
            s.Last = DateTime.Now;
            // Every older entry for the same address is removed, walking backwards so RemoveAt
            // skips nothing. If nothing was typed this session, the old saved password carries
            // over.
            for (int i = Recent.Count - 1; i >= 0; i--) if (Recent[i].SameAs(s))
                {
                    if (string.IsNullOrEmpty(s.Password) && string.IsNullOrEmpty(_typedPassword)) s.Password = Recent[i].Password;
                    Recent.RemoveAt(i);
                }
            // With A, B, C saved, joining D gives D, A, B; rejoining B instead gives B, A, C.
            Recent.Insert(0, s);
            while (Recent.Count > 3) Recent.RemoveAt(Recent.Count - 1);
            Save();
            // Advertises this server to Steam friends.
            SteamBridge.Publish(s);
        }

        /// <summary>Session ended: if an auto-connect to a known server ended at "wrong password", drop that password.</summary>
        internal static void OnSessionEnd()
        {
            try
            {
                // Only a session whose stored password was actually sent, and which ended with
                // ErrorPassword, clears anything.
                if (_autoUsedFor != null && ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.ErrorPassword)
                {
                    Load();
                    bool changed = false;
                    // Blanks the password on every matching entry but keeps the entries
                    // themselves.
                    for (int i = 0; i < Recent.Count; i++) if (Recent[i].SameAs(_autoUsedFor) && !string.IsNullOrEmpty(Recent[i].Password))
                        {
                            Recent[i].Password = "";
                            changed = true;
                        }
                    if (changed) { Save(); Plugin.Log("Quick connect: the saved password was refused; it was forgotten."); }
                }
            }
            catch { }
            // This reset runs even if the check above threw, and it also clears the published
            // presence.
            _autoUsedFor = null;
            _autoTarget = null;
            _pending = null;
            _saved = false;
            _autoPassword = null;
            SteamBridge.Publish(null);
        }

        // ---- joining a saved entry ----------------------------------------------------

        internal static void Join(SavedServer s)
        {
            // Needs the start menu instance; without it nothing happens.
            if (s == null || FejdStartup.instance == null) return;
            try
            {
                // Wraps a PlayFab or dedicated sub-object in ServerJoinData; the dedicated
                // constructor takes the port as a ushort.
                Type jd = GameAsm.GetType("ServerJoinData");
                object sub;
                if (s.Kind == "p") sub = Activator.CreateInstance(GameAsm.GetType("ServerJoinDataPlayFabUser"), s.Remote);
                else sub = Activator.CreateInstance(GameAsm.GetType("ServerJoinDataDedicated"), s.Host, (ushort)s.Port);
                object data = Activator.CreateInstance(jd, sub);
                // An empty saved password arms nothing, so OnHandshake will not send one.
                _autoPassword = string.IsNullOrEmpty(s.Password) ? null : s.Password;
                _autoTarget = s;
                // Cleared here and set only by OnHandshake, once the password really goes out.
                _autoUsedFor = null;
                MethodInfo m = typeof(FejdStartup).GetMethod("ProceedJoinRequest", BindingFlags.NonPublic | BindingFlags.Instance);
                m.Invoke(FejdStartup.instance, new object[] { data });
            }
            catch (Exception ex)
            {
                // Any reflection or join failure is logged and shown as the qc_failed menu error.
                Plugin.Warn("Quick connect: " + ex);
                MenuPanels.Error = Translation.T("qc_failed");
            }
        }

        /// <summary>Password saved for this address (from an earlier session).</summary>
        internal static string PasswordFor(SavedServer target)
        {
            // Returns the first matching entry's password, or "" when no entry matches.
            Load();
            for (int i = 0; i < Recent.Count; i++) if (Recent[i].SameAs(target)) return Recent[i].Password;
            return "";
        }
    }

    internal sealed class SavedServer
    {
        internal string Kind = "d";       // d = dedicated host+port, p = crossplay id
        internal string Host = "";
        internal int Port;
        internal string Remote = "";
        internal string Password = "";
        internal string Name = "";
        internal DateTime Last;
        /// <summary>
        /// Crossplay entries show a translated label instead of the id.
        /// </summary>
        internal string Address { get { return Kind == "p" ? Translation.T("qc_crossplay") : Host + ":" + Port; } }
        /// <summary>
        /// Entries match when their kinds agree and either the crossplay ids are equal, or the host
        /// (ignoring case) and the port are equal; null never matches.
        /// </summary>
        internal bool SameAs(SavedServer o)
        {
            if (o == null || o.Kind != Kind) return false;
            return Kind == "p" ? Remote == o.Remote : string.Equals(Host, o.Host, StringComparison.OrdinalIgnoreCase) && Port == o.Port;
        }
    }

    /// <summary>
    /// A Steam friend playing the game and the server they published through Steam rich presence.
    /// </summary>
    internal sealed class FriendServer
    {
        internal string Friend = "", Server = "";
        /// <summary>
        /// The join target parsed from the friend's presence; its Password stays empty.
        /// </summary>
        internal SavedServer Target;
    }

    internal static class SteamBridge
    {
        internal static readonly List<FriendServer> Friends = new List<FriendServer>();
        private const ulong ValheimApp = 892970UL;
        private static bool _resolved, _ok;
        private static Type _friends, _flags;
        /// <summary>
        /// Steamworks methods are picked by name and parameter count. SetRichPresence is optional
        /// and is not part of Available.
        /// </summary>
        private static MethodInfo _count, _byIndex, _persona, _played, _presence, _setPresence;
        private static float _nextRefresh;

        /// <summary>
        /// Resolves lazily on first use.
        /// </summary>
        internal static bool Available { get { Resolve(); return _ok; } }

        private static void Resolve()
        {
            // The lookup runs once; if the Steamworks types are missing, Available stays false for
            // the rest of the run.
            if (_resolved) return;
            _resolved = true;
            try
            {
                _friends = Type.GetType("Steamworks.SteamFriends, assembly_steamworks");
                _flags = Type.GetType("Steamworks.EFriendFlags, assembly_steamworks");
                if (_friends == null || _flags == null) return;
                foreach (MethodInfo m in _friends.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    int n = m.GetParameters().Length;
                    switch (m.Name)
                    {
                        case "GetFriendCount": if (n == 1) _count = m; break;
                        case "GetFriendByIndex": if (n == 2) _byIndex = m; break;
                        case "GetFriendPersonaName": if (n == 1) _persona = m; break;
                        case "GetFriendGamePlayed": if (n == 2) _played = m; break;
                        case "GetFriendRichPresence": if (n == 2) _presence = m; break;
                        case "SetRichPresence": if (n == 2) _setPresence = m; break;
                    }
                }
                // Reading friends needs all five read methods.
                _ok = _count != null && _byIndex != null && _persona != null && _played != null && _presence != null;
            }
            catch { _ok = false; }
        }

        /// <summary>Our own server as Steam rich presence, for friends to see.</summary>
        internal static void Publish(SavedServer s)
        {
            Resolve();
            // Publishing needs only SetRichPresence, so it works even when Available is false.
            if (_setPresence == null) return;
            try
            {
                // The value is "d|host|port" or "p|remoteid". For example, host h on port 2456
                // publishes d|h|2456, and null clears both keys to "".
                string data = s == null ? "" : (s.Kind == "p" ? "p|" + s.Remote : "d|" + s.Host + "|" + s.Port.ToString(System.Globalization.CultureInfo.InvariantCulture));
                _setPresence.Invoke(null, new object[] { "uq_join", data });
                _setPresence.Invoke(null, new object[] { "uq_name", s == null ? "" : (s.Name ?? "") });
            }
            catch { }
        }

        /// <summary>Re-read the friends playing the game and their published servers every 10 s.</summary>
        internal static void Refresh()
        {
            // Throttled by unscaled time, so a paused or scaled game clock does not stop the
            // refresh.
            if (Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + 10f;
            Resolve();
            // Friends is cleared before the checks, so an unavailable bridge leaves the list
            // empty.
            Friends.Clear();
            if (!_ok) return;
            try
            {
                object all = Enum.ToObject(_flags, 4);  // k_EFriendFlagImmediate
                int n = (int)_count.Invoke(null, new object[] { all });
                // At most 500 friends are scanned.
                for (int i = 0; i < n && i < 500; i++)
                {
                    object f = _byIndex.Invoke(null, new object[] { i, all });
                    // GetFriendGamePlayed fills its out parameter into args[1], which is read
                    // after the call.
                    object[] args = { f, null };
                    if (!(bool)_played.Invoke(null, args) || args[1] == null) continue;
                    object gid = args[1].GetType().GetField("m_gameID").GetValue(args[1]);
                    FieldInfo appF = gid != null ? gid.GetType().GetField("m_GameID") : null;
                    // Only the low 24 bits of the game id, the app id part, are compared with
                    // ValheimApp.
                    ulong app = appF != null ? Convert.ToUInt64(appF.GetValue(gid)) & 0xFFFFFFUL : 0UL;
                    if (app != ValheimApp) continue;
                    string v = _presence.Invoke(null, new object[] { f, "uq_join" }) as string;
                    if (string.IsNullOrEmpty(v)) continue;
                    // Splits the value written by Publish. A dedicated entry needs three parts and
                    // a numeric port, a crossplay entry needs two, and anything else is skipped.
                    string[] p = v.Split('|');
                    SavedServer t = null;
                    int port;
                    if (p.Length >= 3 && p[0] == "d" && int.TryParse(p[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out port))
                        t = new SavedServer { Kind = "d", Host = p[1], Port = port };
                    else if (p.Length >= 2 && p[0] == "p") t = new SavedServer { Kind = "p", Remote = p[1] };
                    if (t == null) continue;
                    t.Name = _presence.Invoke(null, new object[] { f, "uq_name" }) as string ?? "";
                    // The friend's name falls back to "?" when the persona name is not a string.
                    Friends.Add(new FriendServer
                    {
                        Friend = _persona.Invoke(null, new object[] { f }) as string ?? "?",
                        Server = t.Name,
                        Target = t
                    });
                }
            }
            catch { _ok = false; }
        }
    }
}
