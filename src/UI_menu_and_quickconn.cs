/*
 * Builds the text of kick, ban and mod-mismatch notices, and runs a quick-connect list of
 * remembered and pinned servers. Harmony prefixes on the kick, ban and remote-command RPCs refuse
 * actions aimed at the host unless the host sends them. QuickConnect follows one join through its
 * entry points: OnJoinServer captures the target, Join or a typed password supplies the password
 * for the handshake, ClientStep records the server once the local player exists, and OnSessionEnd
 * forgets a refused stored password and clears the per-join state. Recent servers are kept as
 * tab-separated lines and pinned ones come from a hand-edited file, and both are merged into
 * Shown. SteamBridge publishes the current server as rich presence through reflected Steamworks
 * calls and reads the same keys back from friends in the same app.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Globalization;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using HarmonyLib;
using BepInEx;

namespace UltimateQOL
{
    /// <summary>
    /// Holds one disconnect event and renders it as text. The five entry lists are readonly, so
    /// callers fill them in place rather than replacing them.
    /// </summary>
    internal sealed class DisconnectNotice
    {
        /// <summary>
        /// Text treats 3 as a mod mismatch and 2 as a ban. Every other value, including the default
        /// 0, is rendered as a kick.
        /// </summary>
        internal int Kind;
        internal string Server = "";
        internal string By = "";
        internal string Reason = "";
        internal DateTime When;
        internal readonly List<MgEntry> Missing = new List<MgEntry>();
        internal readonly List<MgEntry> Wrong = new List<MgEntry>();
        internal readonly List<MgEntry> Extra = new List<MgEntry>();
        internal readonly List<MgEntry> AdminOnly = new List<MgEntry>();
        internal readonly List<MgEntry> Patchers = new List<MgEntry>();

        /// <summary>
        /// With emoji false, the icon prefixes become empty strings and the wording stays the same.
        /// A missing server name is shown as "?".
        /// </summary>
        internal string Text(bool emoji)
        {
            StringBuilder sb = new StringBuilder();
            string server = string.IsNullOrEmpty(Server) ? "?" : Server;
            if (Kind == 3)
            {
                sb.AppendLine((emoji ? "❌ " : "") + Translation.T("dn_mods_title", server));
                Section(sb, "dn_missing", Missing, emoji ? "📥 " : "");
                Section(sb, "dn_wrong", Wrong, emoji ? "🔄 " : "");
                Section(sb, "dn_extra", Extra, emoji ? "🗑️ " : "");
                Section(sb, "dn_admin_only", AdminOnly, emoji ? "🛡️ " : "");
                Section(sb, "dn_patchers", Patchers, emoji ? "🧩 " : "");
                // The blank line separates the last list section from the footer. Each Section
                // already begins with its own blank line.
                sb.AppendLine();
                sb.Append(Translation.T("dn_mods_footer"));
            }
            else
            {
                string head = Kind == 2 ? Translation.T("dn_banned", server) : Translation.T("dn_kicked", server);
                sb.AppendLine((emoji ? (Kind == 2 ? "⛔ " : "⚠️ ") : "") + head);
                // By and Reason pass through ResolveKey before display. If the result is empty,
                // "?" is shown for the actor and "-" for the reason.
                string by = Management.ResolveKey(By);
                string reason = Management.ResolveKey(Reason);
                sb.AppendLine(Translation.T("dn_by") + " " + (string.IsNullOrEmpty(by) ? "?" : by));
                sb.AppendLine(Translation.T("dn_reason") + " " + (string.IsNullOrEmpty(reason) ? "-" : reason));
                // Invariant culture keeps the day/month order and separators the same in every
                // locale, for example "05/03/2024 18:07".
                sb.Append(Translation.T("dn_when") + " " + When.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Appends a titled, counted bullet list. An empty list adds nothing at all, not even its
        /// blank line or header.
        /// </summary>
        private static void Section(StringBuilder sb, string key, List<MgEntry> list, string icon)
        {
            if (list.Count == 0) return;
            sb.AppendLine();
            sb.AppendLine(icon + Translation.T(key) + " (" + list.Count + ")");
            for (int i = 0; i < list.Count; i++)
            {
                MgEntry e = list[i];
                string name = string.IsNullOrEmpty(e.Name) ? e.Id : e.Name;
                // Extra is printed as a version. An arrow pair "1.2 → 1.3" becomes "  v1.2 →
                // v1.3", because the first v is prefixed and the arrow's right side gets its own
                // v.
                sb.AppendLine("• " + name + (string.IsNullOrEmpty(e.Extra) ? "" : "  v" + e.Extra.Replace(" → ", " → v")));
            }
        }
    }

    /// <summary>The values of <see cref="DisconnectNotice.Kind"/> that read differently from a kick.</summary>
    internal static class DisconnectReason
    {
        /// <summary>
        /// These match the literals that DisconnectNotice.Text compares against.
        /// </summary>
        internal const int Banned = 2, ModMismatch = 3;
    }

    // Se descarta la sesion cliente en cuanto ZNet se destruye.
    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    internal static class ManagementSessionPatch
    {
        static void Postfix() { Management.ResetClient(); }
    }

    // Rechaza kick/ban contra el anfitrion salvo que lo pida el propio anfitrion;
    // al que lo intenta se le avisa con RemotePrint.
    internal static class MasterGuard
    {
        /// <summary>
        /// Returns true when the original RPC should run. The denial path is reached only when the
        /// target is the host and the caller is not. In that case the caller gets a RemotePrint,
        /// and false makes the Harmony prefix skip the game's handler. Any exception lets the call
        /// through.
        /// </summary>
        internal static bool Allow(ZRpc rpc, string user)
        {
            try
            {
                if (!Management.TargetIsMaster(user)) return true;
                if (Management.CallerIsMaster(rpc)) return true;
                if (rpc != null) rpc.Invoke("RemotePrint", Translation.T("mg_denied_master"));
                return false;
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(ZNet), "RPC_Kick")]
    internal static class MasterGuardKick
    {
        /// <summary>
        /// __0 and __1 are the RPC sender and the target user, so the same host check guards both
        /// kick and ban.
        /// </summary>
        static bool Prefix(ZRpc __0, string __1) { return MasterGuard.Allow(__0, __1); }
    }

    [HarmonyPatch(typeof(ZNet), "RPC_Ban")]
    internal static class MasterGuardBan
    {
        static bool Prefix(ZRpc __0, string __1) { return MasterGuard.Allow(__0, __1); }
    }

    [HarmonyPatch(typeof(ZNet), "RPC_RemoteCommand")]
    internal static class MasterGuardRemote
    {
        /// <summary>
        /// Inspects remote console commands. Only "kick" or "ban" followed by a space is checked,
        /// compared case-insensitively. Everything after the first space is passed as the user, so
        /// "Kick Bob" checks "Bob", while a bare "kick" runs unchecked.
        /// </summary>
        static bool Prefix(ZRpc __0, string __1)
        {
            ZRpc rpc = __0;
            string cmd = __1;
            try
            {
                if (string.IsNullOrEmpty(cmd)) return true;
                string t = cmd.Trim();
                int sp = t.IndexOf(' ');
                if (sp < 0) return true;
                string head = t.Substring(0, sp).ToLowerInvariant();
                if (head != "kick" && head != "ban") return true;
                return MasterGuard.Allow(rpc, t.Substring(sp + 1));
            }
            catch { return true; }
        }
    }

    /// <summary>
    /// Kind "d" addresses a server by Host and Port. Kind "p" addresses it by the crossplay id in
    /// Remote, and there Host and Port go unused.
    /// </summary>
    internal sealed class SavedServer
    {
        internal string Kind = "d";
        internal string Host = "";
        internal int Port;
        internal string Remote = "";
        internal string Password = "";
        internal string Name = "";
        internal DateTime Last;

        internal string Address { get { return Kind == "p" ? Translation.T("qc_crossplay") : (Host + ":" + Port); } }
        /// <summary>
        /// Entries of different kinds never match. Hosts compare without case, so "MyHost:2456"
        /// equals "myhost:2456". Crossplay ids must match exactly.
        /// </summary>
        internal bool SameAs(SavedServer o)
        {
            if (o == null || o.Kind != Kind) return false;
            return Kind == "p" ? Remote == o.Remote : (string.Equals(Host, o.Host, StringComparison.OrdinalIgnoreCase) && Port == o.Port);
        }
    }

    /// <summary>
    /// One friend's published server, as read back by SteamBridge.Refresh.
    /// </summary>
    internal sealed class FriendServer
    {
        internal string Friend = "";
        internal string Server = "";
        internal SavedServer Target;
    }

    /// <summary>
    /// Recent is capped at 3 by ClientStep. Shown is what the menu lists: pinned entries first,
    /// then recents that no pinned entry already covers.
    /// </summary>
    internal static class QuickConnect
    {
        internal static readonly List<SavedServer> Recent = new List<SavedServer>();
        internal static readonly List<SavedServer> Shown = new List<SavedServer>();
        static readonly List<SavedServer> Pinned = new List<SavedServer>();
        static readonly Assembly GameAsm = typeof(FejdStartup).Assembly;
        /// <summary>
        /// _pending is the join being recorded and _autoTarget is the entry Join started.
        /// _autoUsedFor is set only after the stored password was actually sent, which lets
        /// OnSessionEnd know that password was tried.
        /// </summary>
        static SavedServer _pending, _autoTarget, _autoUsedFor;
        static string _typedPassword, _autoPassword;
        static bool _saved, _loaded;

        static string FilePath { get { return Path.Combine(ModPaths.Root, "recent_servers.txt"); } }
        static string PinnedPath { get { return Path.Combine(ModPaths.Root, "servers.txt"); } }

        // servers.txt: fijados en la lista (primero, en este orden). Líneas IP:PUERTO:CONTRASEÑA;
        // el orden NOMBRE:IP:PUERTO:CONTRASEÑA también vale (el nombre no puede pasar de 40 y
        // los _ se leen como espacios). La contraseña puede faltar; como mucho 6 servidores.
        static void LoadPinned()
        {
            // Pinned is rebuilt from the file on every call. Entries are added only while unique
            // and while fewer than 6 are held.
            Pinned.Clear();
            try
            {
                if (!File.Exists(PinnedPath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(PinnedPath));
                    File.WriteAllText(PinnedPath,
                        "# Ultimate QOL - servers pinned at the top of the quick connect list (main menu).\r\n" +
                        "# One server per line: NAME:IP:PORT:PASSWORD (in the name, _ shows as a space: MY_SERVER = My server).\r\n" +
                        "# The name can be left out (IP:PORT:PASSWORD) and so can the password (NAME:IP:PORT).\r\n" +
                        "# Lines starting with # are ignored. The line below is only the example: replace it with your server.\r\n" +
                        "NAME:IP:PORT:PASSWORD\r\n");
                    // A freshly written template is not parsed this time. On later loads its
                    // example line reads "NAME" as a name and "IP" as the host, then fails on
                    // "PORT" and is skipped.
                    return;
                }
                string[] lines = File.ReadAllLines(PinnedPath);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i].Trim();
                    if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("//")) continue;
                    int c1 = line.IndexOf(':');
                    if (c1 <= 0) continue;
                    int c2 = line.IndexOf(':', c1 + 1);
                    int port;
                    string name = "";
                    // NOMBRE:IP:PUERTO[:CONTRASEÑA] si NOMBRE no parece un puerto.
                    if (!int.TryParse((c2 < 0 ? line.Substring(c1 + 1) : line.Substring(c1 + 1, c2 - c1 - 1)).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535)
                    {
                        // A first field that is not a port must be a name, which needs at least
                        // two more fields, so a line of the form "NAME:IP" is dropped.
                        if (c2 < 0) continue;
                        name = line.Substring(0, c1).Trim().Replace('_', ' ');
                        if (name.Length > 40) name = name.Substring(0, 40);
                        line = line.Substring(c1 + 1).Trim();
                        c1 = line.IndexOf(':');
                        if (c1 <= 0) continue;
                        c2 = line.IndexOf(':', c1 + 1);
                    }
                    string host = line.Substring(0, c1).Trim();
                    string portStr = (c2 < 0 ? line.Substring(c1 + 1) : line.Substring(c1 + 1, c2 - c1 - 1)).Trim();
                    int portNum;
                    if (host.Length == 0 || !int.TryParse(portStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out portNum) || portNum < 1 || portNum > 65535) continue;
                    // The password is everything after the second colon, so any further colons
                    // stay part of it.
                    SavedServer ps = new SavedServer { Kind = "d", Host = host, Port = portNum, Name = name, Password = c2 < 0 ? "" : line.Substring(c2 + 1) };
                    bool dup = false;
                    for (int q = 0; q < Pinned.Count; q++) if (Pinned[q].SameAs(ps)) { dup = true; break; }
                    if (!dup && Pinned.Count < 6) Pinned.Add(ps);
                }
            }
            catch (Exception ex) { Plugin.Warn("servers.txt: " + ex.Message); }
        }

        // Primero los fijados (sin nombre propio toman el del reciente igual),
        // después el resto de los recientes.
        static void Rebuild()
        {
            Shown.Clear();
            for (int i = 0; i < Pinned.Count; i++)
            {
                SavedServer p = Pinned[i];
                for (int j = 0; j < Recent.Count; j++)
                    if (Recent[j].SameAs(p)) { if (string.IsNullOrEmpty(p.Name)) p.Name = Recent[j].Name; break; }
                Shown.Add(p);
            }
            for (int i = 0; i < Recent.Count; i++)
            {
                bool dup = false;
                for (int j = 0; j < Pinned.Count; j++)
                    if (Pinned[j].SameAs(Recent[i])) { dup = true; break; }
                if (!dup) Shown.Add(Recent[i]);
            }
        }

        internal static void Load()
        {
            // Runs only once per process. Entries added later reach disk through Save, and the
            // lists are not read back again.
            if (_loaded) return;
            _loaded = true;
            Recent.Clear();
            // The finally block makes sure pinned servers load and Shown is built even if reading
            // the recents fails.
            try { LoadRecent(); } finally { LoadPinned(); Rebuild(); }
        }

        static void LoadRecent()
        {
            try
            {
                if (!File.Exists(FilePath)) return;
                string[] lines = File.ReadAllLines(FilePath);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    // Lines starting with "#" are skipped, which includes the header Save writes.
                    if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
                    try
                    {
                        string[] f = line.Split('\t');
                        // The fields are kind, host, port, crossplay id, password, name and ticks,
                        // in the order Save writes them. Extra fields are ignored, and a line with
                        // fewer than 7 is dropped.
                        if (f.Length < 7) continue;
                        SavedServer s = new SavedServer { Kind = f[0], Host = Unescape(f[1]), Remote = Unescape(f[3]), Password = Unescape(f[4]), Name = Unescape(f[5]) };
                        int port;
                        // A port that fails to parse leaves 0. Ticks outside DateTime's range
                        // leave Last at its default instead of throwing.
                        if (int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out port)) s.Port = port;
                        long ticks;
                        if (long.TryParse(f[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks) && ticks >= 0 && ticks <= DateTime.MaxValue.Ticks) s.Last = new DateTime(ticks);
                        Recent.Add(s);
                    }
                    catch (Exception ex) { Plugin.Warn("recent_servers.txt: a line was skipped: " + ex.Message); }
                }
            }
            catch (Exception ex) { Plugin.Warn("recent_servers.txt: " + ex.Message); }
        }

        static void Save()
        {
            try
            {
                // The text is built fully on the calling thread. Only the finished string and path
                // are handed to Background.Run, so the background write never reads Recent while
                // it changes.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# Ultimate QOL - last servers you joined (quick connect). Kind, host, port, crossplay id, password, name, time.");
                for (int i = 0; i < Recent.Count; i++)
                {
                    SavedServer s = Recent[i];
                    sb.Append(s.Kind).Append('\t').Append(Escape(s.Host)).Append('\t').Append(s.Port.ToString(CultureInfo.InvariantCulture)).Append('\t')
                      .Append(Escape(s.Remote)).Append('\t').Append(Escape(s.Password)).Append('\t').Append(Escape(s.Name)).Append('\t')
                      .Append(s.Last.Ticks.ToString(CultureInfo.InvariantCulture)).AppendLine();
                }
                string path = FilePath;
                string text = sb.ToString();
                Background.Run(delegate { try { ModPaths.WriteSafe(path, text, new UTF8Encoding(false)); } catch (Exception ex) { Plugin.Warn("recent_servers.txt: " + ex.Message); } });
            }
            catch (Exception ex) { Plugin.Warn("recent_servers.txt: " + ex.Message); }
        }

        /// <summary>
        /// Backslashes are doubled before the other replacements. Otherwise the backslash added for
        /// a tab would itself be doubled. For example, a tab becomes "\t" and a real backslash
        /// becomes "\\", which keeps every field on one line without stray tab separators.
        /// </summary>
        static string Escape(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r"); }
        static string Unescape(string s)
        {
            // Strings without a backslash are returned unchanged, and null comes back as "".
            if (string.IsNullOrEmpty(s) || s.IndexOf('\\') < 0) return s ?? "";
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                // A lone trailing backslash is kept as is. Any escaped character other than t, n
                // or r stands for itself, so "\\" decodes to one backslash.
                if (ch != '\\' || i + 1 >= s.Length) { sb.Append(ch); continue; }
                char m = s[++i];
                sb.Append(m == 't' ? '\t' : (m == 'n' ? '\n' : (m == 'r' ? '\r' : m)));
            }
            return sb.ToString();
        }

        // Postfix de FejdStartup.OnJoinServer: el objetivo real vive en m_joinServer,
        // no en la firma del metodo. Si el campo no existe la lectura se omite por entero.
        internal static void OnJoinServer(FejdStartup startup)
        {
            // Clears the previous join's record state first, so a join whose target cannot be read
            // leaves nothing to save.
            _pending = null;
            _saved = false;
            _typedPassword = null;
            try
            {
                FieldInfo fi = typeof(FejdStartup).GetField("m_joinServer", BindingFlags.Instance | BindingFlags.NonPublic);
                object jd = fi != null ? fi.GetValue(startup) : null;
                if (jd == null) return;
                Type t = jd.GetType();
                FieldInfo type = t.GetField("m_type");
                // The join kind is compared by the enum value's name. Kinds other than "Dedicated"
                // and "PlayFabUser" leave _pending null, and that join is not recorded.
                string kind = type != null ? Convert.ToString(type.GetValue(jd)) : "";
                if (kind == "Dedicated")
                {
                    object ded = t.GetProperty("Dedicated").GetValue(jd, null);
                    string host = ded.GetType().GetMethod("GetHost", Type.EmptyTypes).Invoke(ded, null) as string;
                    object port = ded.GetType().GetField("m_port").GetValue(ded);
                    if (!String.IsNullOrEmpty(host)) _pending = new SavedServer { Kind = "d", Host = host, Port = Convert.ToInt32(port) };
                }
                else if (kind == "PlayFabUser")
                {
                    object user = t.GetProperty("PlayFabUser").GetValue(jd, null);
                    string remote = user.GetType().GetField("m_remotePlayerId").GetValue(user) as string;
                    if (!String.IsNullOrEmpty(remote)) _pending = new SavedServer { Kind = "p", Remote = remote };
                }
            }
            catch (Exception ex) { Plugin.Warn("Quick connect (join): " + ex.Message); }
        }

        internal static void OnPasswordTyped(string password)
        {
            // Remembered only while connecting as a client. ClientStep then stores it in place of
            // any password already saved.
            if (ZNet.instance != null && !ZNet.instance.IsServer()) _typedPassword = password;
        }

        // OnPasswordEntered es privado en ZNet: se llama por reflexión con la contraseña guardada.
        internal static void OnHandshake(ZNet net, bool needPassword)
        {
            // Acts only when the server asked for a password and Join left one. _autoPassword is
            // cleared before use, so it is sent at most once per Join.
            if (!needPassword || String.IsNullOrEmpty(_autoPassword)) return;
            if (FejdStartup.ServerPassword != null) { _autoPassword = null; return; } // teclearon una a mano: manda
            string pw = _autoPassword;
            _autoPassword = null;
            _autoUsedFor = _autoTarget; // si la conexión acaba con contraseña errónea, esa contraseña se olvida
            MethodInfo pwe = typeof(ZNet).GetMethod("OnPasswordEntered", BindingFlags.Instance | BindingFlags.NonPublic);
            if (pwe != null) GameAccess.Call(pwe, net, pw);
        }

        // Al entrar como cliente se apunta el servidor al frente (nombre del servidor,
        // el del mundo como último recurso). Sin contraseña tecleada se conserva la recordada;
        // una tecleada la reemplaza. Se guardan como mucho 3 y sale el más antiguo.
        internal static void ClientStep()
        {
            // _saved makes this run once per join. It waits until the local player exists, so only
            // a join that got into the world is recorded.
            if (_pending == null || _saved) return;
            ZNet net = ZNet.instance;
            if (net == null || net.IsServer() || Player.m_localPlayer == null) return;
            _saved = true;
            Load();
            SavedServer s = _pending;
            // A typed password wins. With none typed, the loop below copies the password saved on
            // the matching recent entry, so joining through Join keeps the stored one.
            s.Password = _typedPassword ?? "";
            s.Name = !String.IsNullOrEmpty(Management.ServerName) ? Management.ServerName : (net.GetWorldName() ?? "");
            s.Last = DateTime.Now;
            // The loop goes backwards so RemoveAt does not skip entries. All older copies of the
            // same server are removed before the new one is put at the front.
            for (int i = Recent.Count - 1; i >= 0; i--)
            {
                if (!Recent[i].SameAs(s)) continue;
                if (String.IsNullOrEmpty(s.Password) && String.IsNullOrEmpty(_typedPassword)) s.Password = Recent[i].Password;
                Recent.RemoveAt(i);
            }
            Recent.Insert(0, s);
            while (Recent.Count > 3) Recent.RemoveAt(Recent.Count - 1);
            Save();
            Rebuild();
            // Advertises this server to friends through rich presence.
            SteamBridge.Publish(s);
        }

        internal static void OnSessionEnd()
        {
            try
            {
                // Only a session where the stored password was actually sent and then refused as
                // ErrorPassword clears anything. A typed wrong password leaves the saved one
                // alone.
                if (_autoUsedFor != null && ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.ErrorPassword)
                {
                    Load();
                    bool changed = false;
                    for (int i = 0; i < Recent.Count; i++)
                        if (Recent[i].SameAs(_autoUsedFor) && !String.IsNullOrEmpty(Recent[i].Password)) { Recent[i].Password = ""; changed = true; }
                    if (changed) { Save(); Rebuild(); Plugin.Log("Quick connect: the saved password was refused; it was forgotten."); }
                }
            }
            catch { }
            // Whatever the outcome, all per-join state is reset and the published presence is
            // cleared.
            _autoUsedFor = null;
            _autoTarget = null;
            _pending = null;
            _saved = false;
            _autoPassword = null;
            SteamBridge.Publish(null);
        }

        /// <summary>
        /// Builds the game's join request by reflection. A "p" entry uses the crossplay id, and any
        /// other entry uses host and port, with the port narrowed to ushort.
        /// </summary>
        internal static void Join(SavedServer s)
        {
            if (s == null || FejdStartup.instance == null) return;
            try
            {
                Type jdType = GameAsm.GetType("ServerJoinData");
                object inner;
                if (s.Kind == "p") inner = Activator.CreateInstance(GameAsm.GetType("ServerJoinDataPlayFabUser"), new object[] { s.Remote });
                else inner = Activator.CreateInstance(GameAsm.GetType("ServerJoinDataDedicated"), new object[] { s.Host, (ushort)s.Port });
                object jd = Activator.CreateInstance(jdType, new object[] { inner });
                // The auto-password state is set before ProceedJoinRequest runs, so OnHandshake
                // can find it during the handshake. An empty password is stored as null, so no
                // password is sent automatically.
                _autoPassword = String.IsNullOrEmpty(s.Password) ? null : s.Password;
                _autoTarget = s;
                _autoUsedFor = null;
                GameAccess.Call(typeof(FejdStartup).GetMethod("ProceedJoinRequest", BindingFlags.Instance | BindingFlags.NonPublic), FejdStartup.instance, jd);
            }
            catch (Exception ex) { Plugin.Warn("Quick connect: " + ex); MenuPanels.Error = Translation.T("qc_failed"); }
        }

        // Contraseña guardada de este servidor (para el candado de la barra).
        internal static string PasswordFor(SavedServer target)
        {
            Load();
            // Shown lists pinned entries first, so a pinned password takes precedence over a
            // recent one for the same server. With no match the result is "".
            for (int i = 0; i < Shown.Count; i++) if (Shown[i].SameAs(target)) return Shown[i].Password;
            return "";
        }
    }

    internal static class SteamBridge
    {
        internal static readonly List<FriendServer> Friends = new List<FriendServer>();

        /// <summary>
        /// Used by Refresh as the app id that friends' games must match.
        /// </summary>
        const ulong ValheimApp = 892970;
        static bool _resolved, _ok;
        static Type _friends, _flags;
        static MethodInfo _count, _byIndex, _persona, _played, _presence, _setPresence;
        static float _nextRefresh;

        internal static bool Available { get { Resolve(); return _ok; } }

        /// <summary>
        /// Looks methods up once, by name and parameter count. _ok needs the five read methods,
        /// while SetRichPresence is optional and only Publish uses it. Any failure leaves the
        /// bridge unavailable for the rest of the process.
        /// </summary>
        static void Resolve()
        {
            if (_resolved) return;
            _resolved = true;
            try
            {
                _friends = AccessTools.TypeByName("Steamworks.SteamFriends");
                _flags = AccessTools.TypeByName("Steamworks.EFriendFlags");
                if (_friends == null || _flags == null) return;
                foreach (MethodInfo m in _friends.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    int n = m.GetParameters().Length;
                    if (m.Name == "GetFriendCount" && n == 1) _count = m;
                    else if (m.Name == "GetFriendByIndex" && n == 2) _byIndex = m;
                    else if (m.Name == "GetFriendPersonaName" && n == 1) _persona = m;
                    else if (m.Name == "GetFriendGamePlayed" && n == 2) _played = m;
                    else if (m.Name == "GetFriendRichPresence" && n == 2) _presence = m;
                    else if (m.Name == "SetRichPresence" && n == 2) _setPresence = m;
                }
                _ok = _count != null && _byIndex != null && _persona != null && _played != null && _presence != null;
            }
            catch { _ok = false; }
        }

        internal static void Publish(SavedServer s)
        {
            Resolve();
            if (_setPresence == null) return;
            try
            {
                string join = s == null ? "" : (s.Kind == "p" ? "p|" + s.Remote : ("d|" + s.Host + "|" + s.Port.ToString(CultureInfo.InvariantCulture)));
                _setPresence.Invoke(null, new object[] { "uq_join", join });
                _setPresence.Invoke(null, new object[] { "uq_name", s == null ? "" : (s.Name ?? "") });
            }
            catch { }
        }

        internal static void Refresh()
        {
            // Runs at most once every 10 seconds of unscaled time, so it keeps working while the
            // game is paused.
            if (Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + 10f;
            Resolve();
            // Cleared before the availability check, so Friends is empty whenever Steamworks calls
            // cannot be used.
            Friends.Clear();
            if (!_ok) return;
            try
            {
                object flags = Enum.ToObject(_flags, 4); // IMMEDIATE
                int n = (int)_count.Invoke(null, new object[] { flags });
                // The friend count is capped at 500 iterations per refresh.
                if (n > 500) n = 500;
                for (int i = 0; i < n; i++)
                {
                    object friend = _byIndex.Invoke(null, new object[] { i, flags });
                    object[] args = new object[] { friend, null };
                    // args[1] receives the out parameter, the friend's game info. Friends not in a
                    // game are skipped.
                    if (!(bool)_played.Invoke(null, args) || args[1] == null) continue;
                    // El AppID son los 24 bits bajos del GameID; el de Valheim es 892970.
                    object gid = args[1].GetType().GetField("m_gameID").GetValue(args[1]);
                    FieldInfo appField = gid != null ? gid.GetType().GetField("m_GameID") : null;
                    // With the low 24 bits taken, a GameID whose low bits are 892970 matches no
                    // matter what sits in its upper bits.
                    long app = appField != null ? (long)Convert.ToUInt64(appField.GetValue(gid)) & 0xFFFFFF : 0;
                    if (app != (long)ValheimApp) continue;
                    string j = _presence.Invoke(null, new object[] { friend, "uq_join" }) as string;
                    if (String.IsNullOrEmpty(j)) continue;
                    string[] p = j.Split('|');
                    SavedServer s = null;
                    // Entries are parsed back in the format Publish writes. A dedicated entry
                    // needs three parts and a numeric port. Malformed values are skipped.
                    if (p.Length >= 3 && p[0] == "d") { int port; if (int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out port)) s = new SavedServer { Kind = "d", Host = p[1], Port = port }; }
                    else if (p.Length >= 2 && p[0] == "p") s = new SavedServer { Kind = "p", Remote = p[1] };
                    if (s == null) continue;
                    s.Name = _presence.Invoke(null, new object[] { friend, "uq_name" }) as string ?? "";
                    Friends.Add(new FriendServer { Friend = _persona.Invoke(null, new object[] { friend }) as string ?? "?", Server = s.Name, Target = s });
                }
            }
            catch { _ok = false; }
        }
    }
}
