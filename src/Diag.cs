/*
 * Builds a plain-text support report on demand and, on a client whose server also runs the mod,
 * adds a second section produced by the server. Warnings and errors come in through NoteWarning,
 * NoteSkipped and, once Listen has subscribed, Unity's log callback; they are kept in bounded
 * lists under one lock and read back whenever a report is built. Run builds the local report,
 * prints, saves and copies it, keeps it in _lastLocal and may send a request. OnRequest on the
 * server answers with a shorter section, giving warnings and profile data only to admins.
 * OnResponse appends that section to the kept local text once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// The support tool. The player types ultimateqol_check and a report builds itself from what this mod knows:
    /// mod and game version, platform, screen, language, FPS, player spot, the patches that could not be applied and
    /// why, game methods shared with other mods, the settings that differ from default, every warning and error this
    /// mod recorded and the recent actions. It is printed to the console, copied to the clipboard and saved in the
    /// config folder. A client on a server running this mod asks the server for its part too; an admin gets the
    /// server's whole warnings list.
    /// </summary>
    internal static class Diag
    {
        internal const string Command = "ultimateqol_check";
        /// <summary>
        /// Both sides register and send these exact names, so the request and reply only meet if
        /// the strings match on client and server.
        /// </summary>
        internal const string RpcReq = "Cynotix.UQ.DiagReq";
        internal const string RpcRes = "Cynotix.UQ.DiagRes";
        private const string ModVersion = "1.0.28";
        /// <summary>
        /// Written first into every request and reply and checked on arrival; a peer that sends a
        /// different number is ignored without any message.
        /// </summary>
        private const int Proto = 1;
        /// <summary>
        /// Upper bound on distinct notes kept; when full, the note at index 0 is dropped to make
        /// room.
        /// </summary>
        private const int MaxNotes = 30;

        /// <summary>
        /// One distinct message; a repeat of the same text raises Count and moves Last instead of
        /// adding a new entry.
        /// </summary>
        private sealed class Note
        {
            internal string Text;
            internal int Count;
            internal float First;
            internal float Last;
        }

        private static readonly List<Note> Notes = new List<Note>(MaxNotes);
        private static readonly List<string> Skipped = new List<string>(8);
        /// <summary>
        /// All times here are seconds since this class was first touched, not wall-clock time, so
        /// the server's "up" figure means time since its Diag started.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// Guards Notes and Skipped, which NoteWarning, NoteSkipped and the report writers all use.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Assigned outside this class and printed as it stands in the report.
        /// </summary>
        internal static int PatchClasses;

        /// <summary>
        /// Starts at -100 so the first Run passes the five-second check: Now() minus -100 is
        /// already over 5.
        /// </summary>
        private static float _askedAt = -100f;
        /// <summary>
        /// Server-side time of each sender's last accepted request, used for the ten-second
        /// throttle; the whole map is cleared once it exceeds 256 entries to keep it bounded.
        /// </summary>
        private static readonly Dictionary<long, float> LastAsk = new Dictionary<long, float>();

        private static float Now()
        {
            return (float)Clock.Elapsed.TotalSeconds;
        }

        internal static void NoteSkipped(string type, string error)
        {
            // Keeps at most 64 entries; later ones are dropped, so the "skipped" count in the
            // report stops at 64.
            lock (Gate) { if (Skipped.Count < 64) Skipped.Add(type + ": " + error); }
        }

        internal static void NoteWarning(string message)
        {
            if (string.IsNullOrEmpty(message)) return;
            // Truncation happens before the comparison below, so two long messages that share
            // their first 300 characters are merged into one note.
            if (message.Length > 300) message = message.Substring(0, 300);
            float t = Now();
            lock (Gate)
            {
                for (int i = 0; i < Notes.Count; i++)
                {
                    if (string.Equals(Notes[i].Text, message, StringComparison.Ordinal))
                    {
                        Notes[i].Count++;
                        Notes[i].Last = t;
                        return;
                    }
                }
                // The list is in order of first appearance, so a full list drops the oldest
                // first-seen note even if it repeated a moment ago.
                if (Notes.Count >= MaxNotes) Notes.RemoveAt(0);
                Notes.Add(new Note { Text = message, Count = 1, First = t, Last = t });
            }
        }

        private static bool _listening;
        private static Terminal _context;
        private static string _lastLocal;

        internal static void Listen()
        {
            // The flag is set before subscribing, so Listen can be called many times but
            // subscribes at most once, and a failed subscription is not retried.
            if (_listening) return;
            _listening = true;
            try { Application.logMessageReceived += OnLog; } catch { }
        }

        // Unity calls this for every exception and every Debug.LogError. The stack trace says which code each came
        // from, so only the errors thrown by this mod's own code are recorded; everything else's are not.
        private static void OnLog(string condition, string stackTrace, LogType type)
        {
            if (type != LogType.Exception && type != LogType.Error) return;
            // Only errors whose stack trace passes through this mod's namespace get past here; the
            // check also guarantees IndexOf below finds a position.
            if (stackTrace == null || stackTrace.IndexOf("UltimateQOL.", StringComparison.Ordinal) < 0) return;
            try
            {
                string where = "";
                int at = stackTrace.IndexOf("UltimateQOL.", StringComparison.Ordinal);
                // With no newline after the match, IndexOf returns -1, end > at is false and the
                // rest of the trace is taken.
                int end = stackTrace.IndexOf('\n', at);
                where = end > at ? stackTrace.Substring(at, end - at) : stackTrace.Substring(at);
                // Caps the location at 160 characters so the note text stays short even before
                // NoteWarning's 300-character limit.
                if (where.Length > 160) where = where.Substring(0, 160);
                NoteWarning("ERROR " + condition + " @ " + where.Trim());
            }
            catch { }
        }

        /// <summary>
        /// Entry point for the console command; every step after Build works on the finished string
        /// even if Build threw, because the exception text becomes the report.
        /// </summary>
        internal static void Run(Terminal.ConsoleEventArgs args)
        {
            Terminal ctx = args != null ? args.Context : null;
            string local;
            try { local = Build(); }
            catch (Exception e) { local = "Ultimate QOL diagnostic failed: " + e; }
            // Stored before the request is sent so OnResponse has a local report to merge with;
            // each Run replaces it, so a late reply merges with the newest local report.
            _lastLocal = local;
            _context = ctx;
            Print(ctx, local);
            string file = Save(local);
            Copy(local);
            if (ctx != null)
            {
                ctx.AddString(Translation.T("diag_copied"));
                if (file != null) ctx.AddString(Translation.T("diag_saved", file));
            }
            ZNet net = ZNet.instance;
            // Only a client whose server runs the mod asks, and at most once every five seconds;
            // on a server or without the mod the report stays local.
            if (net != null && !net.IsServer() && ConfigSync.ServerHasMod && ZRoutedRpc.instance != null && Now() - _askedAt > 5f)
            {
                _askedAt = Now();
                ZPackage pkg = new ZPackage();
                pkg.Write(Proto);
                ServerAuth.ToServer(RpcReq, pkg, OnRequest);
                if (ctx != null) ctx.AddString(Translation.T("diag_server_wait"));
            }
        }

        private static void Print(Terminal ctx, string report)
        {
            if (ctx == null) return;
            // The console takes one line per AddString, so the report is split on newlines and fed
            // line by line.
            string[] lines = report.Split('\n');
            for (int i = 0; i < lines.Length; i++) ctx.AddString(lines[i]);
        }

        private static void Copy(string text)
        {
            try { GUIUtility.systemCopyBuffer = text; } catch { }
        }

        /// <summary>
        /// Returns the path as soon as the write is queued on Background; errors in the write
        /// itself are swallowed there, and each call overwrites the same file.
        /// </summary>
        private static string Save(string text)
        {
            try
            {
                string dir = Paths.ConfigPath;
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;
                string path = Path.Combine(dir, "UltimateQOL_check.txt");
                Background.Run(delegate
                {
                    // UTF8Encoding(false) writes the file without a byte-order mark.
                    try { File.WriteAllText(path, text, new UTF8Encoding(false)); } catch { }
                });
                return path;
            }
            catch { return null; }
        }

        internal static void OnRequest(long sender, ZPackage pkg)
        {
            try
            {
                ZNet net = ZNet.instance;
                // Ignores the call unless this instance is the server and the first int matches
                // Proto; reading the int also moves the package past it.
                if (net == null || !net.IsServer() || pkg == null || pkg.ReadInt() != Proto) return;
                float now = Now();
                float last;
                // Throttles each sender to one answered request every ten seconds; requests inside
                // that window get no reply at all.
                if (LastAsk.TryGetValue(sender, out last) && now - last < 10f) return;
                if (LastAsk.Count > 256) LastAsk.Clear();
                LastAsk[sender] = now;
                // The host asking itself counts as admin, as does any peer ConfigSync accepts as
                // admin.
                bool admin = sender == ZNet.GetUID() || ConfigSync.IsPeerAdmin(net.GetPeer(sender));
                StringBuilder sb = new StringBuilder(2048);
                sb.Append("---- SERVER ----\n");
                sb.Append("Mod ").Append(ModVersion).Append(" | game ").Append(GameVersion()).Append(" | ")
                  .Append(net.IsDedicated() ? "dedicated" : "hosted").Append(" | players ")
                  .Append(net.GetPeers().Count).Append(" | up ").Append(Minutes(now)).Append('\n');
                sb.Append("Server FPS ").Append(Fps()).Append(" | memory ").Append(MemoryMb()).Append(" MB\n");
                AppendSkipped(sb);
                if (admin)
                {
                    try
                    {
                        sb.Append(Background.ReportLine()).Append('\n');
                        ModProfile.Append(sb);
                    }
                    catch { }
                }
                // Non-admins see at most 60 mod lines, admins 200.
                AppendPlugins(sb, admin ? 200 : 60);
                if (admin) AppendNotes(sb, "Server warnings and errors");
                else sb.Append("(server warnings are only sent to admins)\n");
                ZPackage res = new ZPackage();
                res.Write(Proto);
                res.Write(sb.ToString());
                ServerAuth.Reply(sender, RpcRes, res, OnResponse);
            }
            catch (Exception e)
            {
                Plugin.Warn("Diagnostic request failed: " + e.Message);
            }
        }

        internal static void OnResponse(long sender, ZPackage pkg)
        {
            try
            {
                // Rejects replies that do not come from the server or carry another protocol
                // number before reading the text.
                if (pkg == null || !ServerAuth.FromServer(sender) || pkg.ReadInt() != Proto) return;
                string report = pkg.ReadString() ?? "";
                // Caps the server text at 20000 characters before it is printed, saved and copied.
                if (report.Length > 20000) report = report.Substring(0, 20000);
                // No pending local report means this reply was already merged or never asked for,
                // so it is dropped; clearing _lastLocal below makes the merge happen once per Run.
                if (_lastLocal == null) return;
                string full = _lastLocal + "\n" + report;
                _lastLocal = null;
                Print(_context, report);
                // Overwrites the file written by Run with the merged local and server text.
                Save(full);
                Copy(full);
                if (_context != null) _context.AddString(Translation.T("diag_server_added"));
            }
            catch { }
        }

        /// <summary>
        /// Writes the sections in a fixed order; the parts that can fail each catch their own
        /// exception and add a failure line, so one broken section does not lose the rest of the
        /// report.
        /// </summary>
        private static string Build()
        {
            StringBuilder sb = new StringBuilder(8192);
            sb.Append("==== ULTIMATE QOL CHECK ====\n");
            sb.Append("Date ").Append(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).Append(" UTC\n");
            sb.Append("Mod ").Append(ModVersion).Append(" | game ").Append(GameVersion()).Append(" | Unity ").Append(Application.unityVersion)
              .Append(" | BepInEx ").Append(SafeVersion(typeof(BaseUnityPlugin).Assembly)).Append(" | Harmony ").Append(SafeVersion(typeof(Harmony).Assembly)).Append('\n');
            sb.Append("System ").Append(SystemInfo.operatingSystem).Append(" | ").Append(SystemInfo.processorType)
              .Append(" x").Append(SystemInfo.processorCount).Append(" | RAM ").Append(SystemInfo.systemMemorySize)
              .Append(" MB | GPU ").Append(SystemInfo.graphicsDeviceName).Append(" (").Append(SystemInfo.graphicsMemorySize).Append(" MB)\n");
            sb.Append("Screen ").Append(Screen.width).Append('x').Append(Screen.height).Append(" | language ").Append(Translation.Current)
              .Append(" | FPS ").Append(Fps()).Append(" | mod memory view ").Append(MemoryMb()).Append(" MB managed\n");

            ZNet net = ZNet.instance;
            if (net == null)
            {
                sb.Append("Connection: main menu\n");
            }
            else
            {
                // A server with no peers reads as single player or hosting alone; a dedicated
                // server is tested first, so it never reaches the hosting branches.
                string role = net.IsDedicated() ? "dedicated server" : net.IsServer() ? (net.GetPeers().Count > 0 ? "hosting with players" : "single player / hosting alone") : "client";
                // Adds one on a non-dedicated server to count the host; hosting with two peers
                // shows "players 3".
                sb.Append("Connection: ").Append(role).Append(" | players ").Append(net.GetPeers().Count + (net.IsServer() && !net.IsDedicated() ? 1 : 0));
                if (!net.IsServer())
                {
                    sb.Append(" | server mod ").Append(ConfigSync.ServerHasMod ? (string.IsNullOrEmpty(ConfigSync.ServerVersion) ? "yes" : ConfigSync.ServerVersion) : "NO");
                    // Flags the server's version only when it is known and differs from this
                    // build's constant.
                    if (ConfigSync.ServerHasMod && !string.IsNullOrEmpty(ConfigSync.ServerVersion) && ConfigSync.ServerVersion != ModVersion)
                        sb.Append(" (DIFFERENT VERSION)");
                }
                sb.Append(" | admin ").Append(ConfigSync.LocalCanEdit ? "yes" : "no").Append('\n');
            }
            Player lp = Player.m_localPlayer;
            if (lp != null)
            {
                Vector3 pos = lp.transform.position;
                string biome = "?";
                // Biome lookup is guarded, so "?" stays when the world generator is missing or
                // throws.
                try { biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(pos).ToString() : "?"; } catch { }
                sb.Append("Player: ").Append(biome).Append(" at ").Append(Mathf.RoundToInt(pos.x)).Append(", ").Append(Mathf.RoundToInt(pos.y)).Append(", ").Append(Mathf.RoundToInt(pos.z))
                  .Append(lp.InInterior() ? " (dungeon)" : "").Append(lp.IsDead() ? " (dead)" : "").Append('\n');
            }
            sb.Append("Loaded objects ").Append(LoadedObjects()).Append('\n');
            sb.Append("Patch classes ").Append(PatchClasses).Append(", skipped ").Append(Skipped.Count).Append('\n');
            AppendSkipped(sb);
            AppendShared(sb);
            AppendPlugins(sb, 200);
            AppendSettings(sb);
            try
            {
                sb.Append("---- MOD STATS ----\n");
                sb.Append(DeviceSystem.Report()).Append('\n').Append(AnimalSystem.ReportLine()).Append('\n').Append(NetSteam.ReportLine()).Append('\n')
                  .Append(NetCompression.ReportLine()).Append('\n').Append(MonsterOwnership.ReportLine()).Append('\n').Append(Background.ReportLine()).Append('\n');
                ModProfile.Append(sb);
            }
            catch (Exception e) { sb.Append("(stats failed: ").Append(e.Message).Append(")\n"); }
            AppendNotes(sb, "Warnings and errors of this mod");
            ActionLog.Append(sb);
            sb.Append("==== END ====");
            return sb.ToString();
        }

        private static void AppendSkipped(StringBuilder b)
        {
            lock (Gate) { for (int i = 0; i < Skipped.Count; i++) b.Append("  SKIPPED ").Append(Skipped[i]).Append('\n'); }
        }

        /// <summary>
        /// Lists game methods that this mod and at least one other owner both patch; methods only
        /// this mod or only others patch are skipped.
        /// </summary>
        private static void AppendShared(StringBuilder b)
        {
            try
            {
                int shown = 0;
                int total = 0;
                StringBuilder list = new StringBuilder(1024);
                foreach (MethodBase m in Harmony.GetAllPatchedMethods())
                {
                    Patches info = Harmony.GetPatchInfo(m);
                    if (info == null) continue;
                    bool ours = false;
                    HashSet<string> others = new HashSet<string>(StringComparer.Ordinal);
                    Owners(info.Prefixes, ref ours, others);
                    Owners(info.Postfixes, ref ours, others);
                    Owners(info.Transpilers, ref ours, others);
                    Owners(info.Finalizers, ref ours, others);
                    if (!ours || others.Count == 0) continue;
                    total++;
                    // Only the first 80 are written, but total counts all of them; 95 shared
                    // methods show "95 (first 80)".
                    if (shown < 80)
                    {
                        shown++;
                        list.Append("  ").Append(m.DeclaringType != null ? m.DeclaringType.Name : "?").Append('.').Append(m.Name).Append(" <- ")
                            .Append(string.Join(", ", new List<string>(others).ToArray())).Append('\n');
                    }
                }
                b.Append("Game methods shared with other mods ").Append(total).Append(total > shown ? " (first " + shown + ")" : "").Append('\n');
                b.Append(list);
            }
            catch (Exception e) { b.Append("(patch list failed: ").Append(e.Message).Append(")\n"); }
        }

        /// <summary>
        /// Patches from either of the two owner IDs below set ours; every other non-empty owner
        /// goes into the set, so an owner patching several kinds on one method is listed once.
        /// </summary>
        private static void Owners(IEnumerable<Patch> patches, ref bool ours, HashSet<string> others)
        {
            if (patches == null) return;
            foreach (Patch p in patches)
            {
                if (p == null) continue;
                if (string.Equals(p.owner, "Cynotix.UltimateQOL", StringComparison.Ordinal) ||
                    string.Equals(p.owner, "Cynotix.UltimateQOL.ActionLog", StringComparison.Ordinal)) { ours = true; continue; }
                if (!string.IsNullOrEmpty(p.owner)) others.Add(p.owner);
            }
        }

        /// <summary>
        /// Names are sorted case-insensitively and the header always gives the full count; 250 mods
        /// with max 200 print 200 lines then "... 50 more".
        /// </summary>
        private static void AppendPlugins(StringBuilder b, int max)
        {
            try
            {
                List<string> names = new List<string>(32);
                foreach (KeyValuePair<string, PluginInfo> kv in Chainloader.PluginInfos)
                {
                    PluginInfo info = kv.Value;
                    if (info == null || info.Metadata == null) continue;
                    names.Add(info.Metadata.GUID + " " + info.Metadata.Version);
                }
                names.Sort(StringComparer.OrdinalIgnoreCase);
                b.Append("Mods ").Append(names.Count).Append('\n');
                for (int i = 0; i < names.Count && i < max; i++) b.Append("  ").Append(names[i]).Append('\n');
                if (names.Count > max) b.Append("  ... ").Append(names.Count - max).Append(" more\n");
            }
            catch (Exception e) { b.Append("(mod list failed: ").Append(e.Message).Append(")\n"); }
        }

        private static void AppendSettings(StringBuilder b)
        {
            try
            {
                List<string> diff = new List<string>(64);
                foreach (Setting s in Cfg.ByKey.Values)
                {
                    // Cfg.Igxd is left out of the list even when it differs from its default.
                    if (s == null || s == Cfg.Igxd) continue;
                    object eff = s.Effective;
                    object def = s.Default;
                    if (Same(eff, def)) continue;
                    // Personal settings are marked as such; any other setting without a server
                    // value is marked as coming from the local file.
                    diff.Add(s.Key + " = " + Text(eff) + (s.LocalOnly ? " (personal)" : s.HasServerValue ? "" : " (local file)"));
                }
                diff.Sort(StringComparer.Ordinal);
                b.Append("Settings changed from default ").Append(diff.Count).Append('\n');
                for (int i = 0; i < diff.Count; i++) b.Append("  ").Append(diff[i]).Append('\n');
            }
            catch (Exception e) { b.Append("(settings failed: ").Append(e.Message).Append(")\n"); }
        }

        private static void AppendNotes(StringBuilder b, string title)
        {
            float now = Now();
            lock (Gate)
            {
                b.Append("---- ").Append(title).Append(' ').Append(Notes.Count).Append(" ----\n");
                for (int i = 0; i < Notes.Count; i++)
                {
                    Note n = Notes[i];
                    // The age shown is time since the note last occurred, not since it first
                    // appeared.
                    b.Append("  [").Append(Minutes(now - n.Last)).Append(" ago");
                    if (n.Count > 1) b.Append(", x").Append(n.Count);
                    b.Append("] ").Append(n.Text).Append('\n');
                }
            }
        }

        private static bool Same(object a, object b)
        {
            if (a == null || b == null) return a == b;
            // Floats count as equal within 0.0001 so rounding noise does not mark a setting as
            // changed; other values use Equals, so a boxed int never equals a boxed float of the
            // same number.
            if (a is float && b is float) return Mathf.Abs((float)a - (float)b) < 0.0001f;
            return a.Equals(b);
        }

        private static string Text(object v)
        {
            if (v == null) return "null";
            // Floats print with at most three decimals in invariant culture: 1.23456 gives "1.235"
            // and 2 gives "2".
            if (v is float) return ((float)v).ToString("0.###", CultureInfo.InvariantCulture);
            string s = Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
            // Non-float values longer than 120 characters are cut and end with "...".
            return s.Length > 120 ? s.Substring(0, 120) + "..." : s;
        }

        private static string GameVersion()
        {
            try { return Version.GetVersionString(false); } catch { return "?"; }
        }

        private static string SafeVersion(System.Reflection.Assembly a)
        {
            try { return a.GetName().Version.ToString(); } catch { return "?"; }
        }

        private static string Fps()
        {
            float dt = Time.smoothDeltaTime;
            // Uses Unity's smoothed frame time: 0.0166 seconds gives "60"; a zero frame time gives
            // "?" instead of dividing by zero.
            return dt > 0f ? Mathf.RoundToInt(1f / dt).ToString(CultureInfo.InvariantCulture) : "?";
        }

        private static long MemoryMb()
        {
            // Managed heap only, in whole megabytes by integer division, or -1 if the call throws.
            try { return GC.GetTotalMemory(false) / (1024 * 1024); } catch { return -1; }
        }

        /// <summary>
        /// Under a minute rounds to seconds, under an hour to minutes, otherwise one-decimal hours:
        /// 45 gives "45s", 90 gives "2min", 5400 gives "1.5h".
        /// </summary>
        private static string Minutes(float seconds)
        {
            if (seconds < 60f) return Mathf.RoundToInt(seconds) + "s";
            if (seconds < 3600f) return Mathf.RoundToInt(seconds / 60f) + "min";
            return (seconds / 3600f).ToString("0.0", CultureInfo.InvariantCulture) + "h";
        }

        private static string LoadedObjects()
        {
            try
            {
                // Reads a private collection of the scene by reflection; "?" covers a missing
                // scene, a field that was not found, or a value that is not a collection.
                if (ZNetScene.instance == null || InstancesField == null) return "?";
                System.Collections.ICollection c = InstancesField.GetValue(ZNetScene.instance) as System.Collections.ICollection;
                return c != null ? c.Count.ToString(CultureInfo.InvariantCulture) : "?";
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Looked up once when the class is initialised; it stays null if ZNetScene has no field of
        /// that name, which LoadedObjects checks.
        /// </summary>
        private static readonly FieldInfo InstancesField = AccessTools.Field(typeof(ZNetScene), "m_instances");
    }
}
