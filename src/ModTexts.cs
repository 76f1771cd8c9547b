/*
 * Shares per-language text tables between a server and its clients and writes them into the game's
 * localization word list through reflection. The server loads each language's file into Store on
 * first use, answers a client's RpcAsk with the whole table over RpcData, and merges an admin's
 * RpcPut into the table, saves it and broadcasts only the change. Clients keep what arrives in
 * Seen; Tick follows the session, the on/off setting and the selected language, asks for tables,
 * and runs Reapply, which puts back the originals recorded in Touched before writing wanted texts.
 * Harmony patches on SetupLanguage and AddWord keep Touched and FirstSeen in step with the game's
 * own writes. Tables travel as text lines of key, tab, attribute, tab, escaped text.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class ModTexts
    {
        /// <summary>
        /// Routed call names: a client's request for a language, the server's table text (full
        /// reply or broadcast change), and an editor's change sent to the server.
        /// </summary>
        internal const string RpcAsk = "Cynotix.UQ.MtAsk";
        internal const string RpcData = "Cynotix.UQ.MtData";
        internal const string RpcPut = "Cynotix.UQ.MtPut";
        /// <summary>
        /// Written first in every package; OnAsk and Unpack drop a package carrying any other
        /// number.
        /// </summary>
        const int Proto = 1;

        /// <summary>
        /// MaxKey bounds a key after trimming and removing the $; MaxText bounds an unescaped text;
        /// MaxPerLanguage caps the lines Parse keeps and the size a stored table may grow to in
        /// OnPut.
        /// </summary>
        internal const int MaxKey = 200;
        internal const int MaxText = 4000;
        internal const int MaxPerLanguage = 30000;

        /// <summary>
        /// Language Tick last saw selected; null before the first check and after leaving a
        /// session.
        /// </summary>
        private static string _mineLang;
        /// <summary>
        /// Language the last request went out for; cleared on a new session so the request is sent
        /// again.
        /// </summary>
        private static string _askedLang;
        /// <summary>
        /// Version moves whenever received tables change or are dropped; AppliedVersion moves
        /// whenever the game's words are rewritten or restored.
        /// </summary>
        internal static int Version;
        internal static int AppliedVersion;
        /// <summary>
        /// Routed RPC instance of the current session; a different instance tells Tick a new
        /// session began.
        /// </summary>
        private static ZRoutedRpc _server;
        private static bool _wasOn;
        private static float _langCheckAt;
        /// <summary>
        /// Set while Reapply or AfterWord write words; BeforeWord and AfterWord return at once
        /// while it is set.
        /// </summary>
        private static bool _writing;
        /// <summary>
        /// Server side: each language's table as loaded from its file and merged by OnPut, holding
        /// only live entries, never removals.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, ModText>> Store = new Dictionary<string, Dictionary<string, ModText>>(StringComparer.Ordinal);
        // The tables received from the server, per language.
        static readonly Dictionary<string, Dictionary<string, ModText>> Seen = new Dictionary<string, Dictionary<string, ModText>>(StringComparer.Ordinal);

        /// <summary>
        /// Trims, drops one leading $, and rejects keys that end up empty, longer than MaxKey, or
        /// holding a tab, newline, return or space; e.g. "  $menu_ok " gives "menu_ok", "a b" gives
        /// null. Tabs and newlines separate fields and lines in the format.
        /// </summary>
        internal static string CleanKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            key = key.Trim();
            if (key.StartsWith("$", StringComparison.Ordinal)) key = key.Substring(1);
            if (key.Length == 0 || key.Length > MaxKey) return null;
            for (int i = 0; i < key.Length; i++)
            {
                char c = key[i];
                if (c == '\t' || c == '\n' || c == '\r' || c == ' ') return null;
            }
            return key;
        }

        /// <summary>
        /// Doubles backslashes and turns newlines and tabs into \n and \t so a text fits on one
        /// line; carriage returns are dropped, so a text with \r\n comes back with only \n.
        /// </summary>
        internal static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder b = new StringBuilder(s.Length + 8);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\') b.Append("\\\\");
                else if (c == '\n') b.Append("\\n");
                else if (c == '\t') b.Append("\\t");
                else if (c == '\r') continue;
                else b.Append(c);
            }
            return b.ToString();
        }

        /// <summary>
        /// Reverses Escape: a backslash takes the next character, mapping n and t to newline and
        /// tab and anything else to itself; a lone backslash at the very end stays. Text with no
        /// backslash is returned as it is, null as empty.
        /// </summary>
        internal static string Unescape(string s)
        {
            if (string.IsNullOrEmpty(s) || s.IndexOf('\\') < 0) return s ?? "";
            StringBuilder b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    if (n == 'n') b.Append('\n');
                    else if (n == 't') b.Append('\t');
                    else b.Append(n);
                }
                else b.Append(c);
            }
            return b.ToString();
        }

        // key[\t]attr[\t]text[\n]. attr: a = add (keep a translation that is already there), f = replace (use ours), x = remove.
        internal static Dictionary<string, ModText> Parse(string text)
        {
            Dictionary<string, ModText> map = new Dictionary<string, ModText>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(text)) return map;
            string[] lines = text.Split('\n');
            // Reading stops once MaxPerLanguage keys are held, removals included; later lines are
            // lost.
            for (int i = 0; i < lines.Length && map.Count < MaxPerLanguage; i++)
            {
                string line = lines[i].TrimEnd('\r');
                int a = line.IndexOf('\t');
                // A value of zero or below skips lines with no tab or an empty key field.
                if (a <= 0) continue;
                int b = line.IndexOf('\t', a + 1);
                // A line needs two tabs; everything after the second one is text.
                if (b < 0) continue;
                string key = CleanKey(line.Substring(0, a));
                string attr = line.Substring(a + 1, b - a - 1);
                if (key == null) continue;
                // A removal is kept as a null value; a later line for the same key overwrites an
                // earlier one of either kind.
                if (attr == "x") { map[key] = null; continue; }
                string t = Unescape(line.Substring(b + 1));
                // Empty or too long texts are skipped; any attribute besides x and f, a included,
                // makes an adding entry.
                if (t.Length == 0 || t.Length > MaxText) continue;
                map[key] = new ModText { Text = t, Force = attr == "f" };
            }
            return map;
        }

        /// <summary>
        /// Keys are sorted ordinally, so an equal table always gives equal text; e.g. key ok with a
        /// replacing text Yes becomes ok, tab, f, tab, Yes, newline, and a null entry gets x and an
        /// empty text, which Parse reads back as a removal.
        /// </summary>
        internal static string Write(Dictionary<string, ModText> map)
        {
            StringBuilder b = new StringBuilder(map.Count * 40);
            List<string> keys = new List<string>(map.Keys);
            keys.Sort(StringComparer.Ordinal);
            for (int i = 0; i < keys.Count; i++)
            {
                ModText e = map[keys[i]];
                b.Append(keys[i]).Append('\t');
                b.Append(e == null ? "x" : (e.Force ? "f" : "a")).Append('\t');
                if (e != null) b.Append(Escape(e.Text));
                b.Append('\n');
            }
            return b.ToString();
        }

        /// <summary>
        /// Allows 1 to 40 letters, digits, underscores or hyphens, so the name carries no path
        /// separator when Loaded and Save build file names from it.
        /// </summary>
        internal static bool ValidLanguage(string lang)
        {
            if (string.IsNullOrEmpty(lang) || lang.Length > 40) return false;
            for (int i = 0; i < lang.Length; i++)
            {
                char c = lang[i];
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '-') return false;
            }
            return true;
        }

        /// <summary>
        /// Layout: protocol number, language, full flag, compressed flag, byte length before
        /// compression, then the bytes from CdNet.Compress; Unpack reads the same order.
        /// </summary>
        private static ZPackage Pack(string lang, bool full, string text)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Proto);
            pkg.Write(lang ?? "");
            pkg.Write(full);
            byte[] raw = Encoding.UTF8.GetBytes(text ?? "");
            bool gz;
            byte[] packed = CdNet.Compress(raw, out gz);
            pkg.Write(gz);
            pkg.Write(raw.Length);
            pkg.Write(packed);
            return pkg;
        }

        private static bool Unpack(ZPackage pkg, out string lang, out bool full, out string text)
        {
            lang = null; full = false; text = null;
            // A wrong protocol number fails before the rest is read.
            if (pkg == null || pkg.ReadInt() != Proto) return false;
            lang = pkg.ReadString();
            full = pkg.ReadBool();
            bool gz = pkg.ReadBool();
            int size = pkg.ReadInt();
            byte[] packed = pkg.ReadByteArray();
            // The language and the stated size (0 to 8388608 bytes, 8 MiB) are checked before
            // anything is decompressed; the size is handed to CdNet.Decompress.
            if (!ValidLanguage(lang) || size < 0 || size > 8388608) return false;
            byte[] plain = gz ? CdNet.Decompress(packed, size) : packed;
            if (plain == null) return false;
            text = Encoding.UTF8.GetString(plain);
            return true;
        }

        // Server-side requests. A flood of questions about the same language is answered once in a second.
        static readonly Dictionary<long, float> LastAsk = new Dictionary<long, float>();

        /// <summary>
        /// Resolved through ModPaths on each use; stored tables and exports all sit under it.
        /// </summary>
        private static string Folder { get { return ModPaths.Sub("ModTexts"); } }

        /// <summary>
        /// A failed read throws and stores nothing in Store, so a later call reads the file
        /// again.
        /// </summary>
        private static Dictionary<string, ModText> Loaded(string lang)
        {
            Dictionary<string, ModText> map;
            // Once a language is in Store it is served from memory, and later changes to its file
            // on disk are not picked up.
            if (Store.TryGetValue(lang, out map)) return map;
            map = new Dictionary<string, ModText>(StringComparer.Ordinal);
            try
            {
                // A missing file gives an empty table, cached like any other.
                string file = System.IO.Path.Combine(Folder, lang + ".txt");
                if (System.IO.File.Exists(file))
                {
                    Dictionary<string, ModText> read = Parse(System.IO.File.ReadAllText(file, Encoding.UTF8));
                    // Removal lines in the file are skipped, so only live entries reach Store.
                    foreach (KeyValuePair<string, ModText> kv in read) if (kv.Value != null) map[kv.Key] = kv.Value;
                }
            }
            catch (Exception ex) { Plugin.Warn("Mod Manager: could not read the translations of " + lang + ": " + ex.Message); throw; }
            Store[lang] = map;
            return map;
        }

        private static void Save(string lang, Dictionary<string, ModText> map)
        {
            try
            {
                System.IO.Directory.CreateDirectory(Folder);
                string file = System.IO.Path.Combine(Folder, lang + ".txt");
                // An empty table deletes the file instead of writing an empty one.
                if (map.Count == 0) { if (System.IO.File.Exists(file)) System.IO.File.Delete(file); return; }
                // Errors are logged, not thrown, so OnPut still broadcasts after a failed write.
                ModPaths.WriteSafe(file, Write(map), new UTF8Encoding(false));
            }
            catch (Exception ex) { Plugin.Warn("Mod Manager: could not save the translations of " + lang + ": " + ex.Message); }
        }

        /// <summary>
        /// Server handler for a client's request: replies only to the asker with the whole stored
        /// table as a full package.
        /// </summary>
        internal static void OnAsk(long sender, ZPackage pkg)
        {
            try
            {
                ZNet z = ZNet.instance;
                if (z == null || !z.IsServer() || pkg == null || pkg.ReadInt() != Proto) return;
                string lang = pkg.ReadString();
                if (!ValidLanguage(lang)) return;
                float now = Time.unscaledTime, last;
                // The throttle key mixes the sender id with the language's hash; the same pair
                // asking again within one second gets no answer.
                long who = (sender * 31) + lang.GetHashCode();
                if (LastAsk.TryGetValue(who, out last) && now - last < 1f) return;
                // Past 512 entries the map is emptied, which also forgets every throttle in force.
                if (LastAsk.Count > 512) LastAsk.Clear();
                LastAsk[who] = now;
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcData, Pack(lang, true, Write(Loaded(lang))));
            }
            catch (Exception ex) { Plugin.Warn("Mod Manager: translation request failed: " + ex.Message); }
        }

        /// <summary>
        /// Server handler for an edit: after the admin check it merges the changes into the stored
        /// table, saves it and broadcasts only what changed.
        /// </summary>
        internal static void OnPut(long sender, ZPackage pkg)
        {
            try
            {
                ZNet z = ZNet.instance;
                if (z == null || !z.IsServer()) return;
                string lang, text; bool full;
                if (!Unpack(pkg, out lang, out full, out text)) return;
                // Accepts the host's own uid, or a connected peer that ConfigSync reports as
                // admin.
                if (!SenderIsAdmin(z, sender)) return;

                Dictionary<string, ModText> incoming = Parse(text);
                Dictionary<string, ModText> old = Loaded(lang);
                Dictionary<string, ModText> relay = new Dictionary<string, ModText>(StringComparer.Ordinal);
                // A full replacement marks for removal every stored key the new table lacks, then
                // empties the table so only incoming entries remain.
                if (full)
                {
                    foreach (string key in old.Keys) if (!incoming.ContainsKey(key)) relay[key] = null;
                    old.Clear();
                }
                foreach (KeyValuePair<string, ModText> kv in incoming)
                {
                    // A removal is relayed only when Remove finds the key in the current table.
                    if (kv.Value == null) { if (old.Remove(kv.Key)) relay[kv.Key] = null; continue; }
                    // New keys are skipped once the table holds MaxPerLanguage entries; existing
                    // keys can still change.
                    if (old.Count >= MaxPerLanguage && !old.ContainsKey(kv.Key)) continue;
                    old[kv.Key] = kv.Value;
                    relay[kv.Key] = kv.Value;
                }
                List<string> drop = new List<string>(relay.Keys);
                // Drops any removal whose key is still stored, so the broadcast never removes a
                // word the server keeps.
                for (int i = 0; i < drop.Count; i++) if (relay[drop[i]] == null && old.ContainsKey(drop[i])) relay.Remove(drop[i]);
                // With nothing changed there is no save and no broadcast.
                if (relay.Count == 0) return;
                Save(lang, old);
                // Target 0 sends to everyone; the package is marked not full, so OnData merges it
                // only into a table the client already holds.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcData, Pack(lang, false, Write(relay)));
            }
            catch (Exception ex) { Plugin.Warn("Mod Manager: saving a translation failed: " + ex.Message); }
        }

        private static bool SenderIsAdmin(ZNet z, long sender)
        {
            if (sender == ZNet.GetUID()) return true;   // the host itself; a remote client never has this uid
            ZNetPeer peer = z.GetPeer(sender);
            // Any other sender needs a peer known to ZNet; an unknown uid is refused.
            return peer != null && ConfigSync.IsPeerAdmin(peer);
        }

        /// <summary>
        /// False while the config entry is not bound.
        /// </summary>
        internal static bool On { get { return Cfg.MmOn != null && Cfg.MmOn.Value; } }

        /// <summary>
        /// Table received on this client for a language, or null when none arrived or the language
        /// is null.
        /// </summary>
        internal static Dictionary<string, ModText> Of(string lang)
        {
            Dictionary<string, ModText> map;
            return lang != null && Seen.TryGetValue(lang, out map) ? map : null;
        }

        /// <summary>
        /// Without ZNet or as server: this process's own uid; as client: the server peer's uid, or
        /// 0 when there is none, which callers treat as nowhere to send.
        /// </summary>
        private static long ServerUid()
        {
            ZNet z = ZNet.instance;
            if (z == null || z.IsServer()) return ZNet.GetUID();
            ZNetPeer peer = z.GetServerPeer();
            return peer == null ? 0L : peer.m_uid;
        }

        /// <summary>
        /// Sends only protocol and language, not through Pack; OnAsk reads them in this order.
        /// </summary>
        internal static void Request(string lang)
        {
            if (!ValidLanguage(lang) || ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(Proto);
            pkg.Write(lang);
            long to = ServerUid();
            if (to == 0) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(to, RpcAsk, pkg);
        }

        // changes: key -> text, or null to remove it. A full replacement lists the whole table.
        internal static bool Send(string lang, Dictionary<string, ModText> changes, bool replaceAll)
        {
            // Refused unless ConfigSync allows local editing; OnPut checks admin rights again.
            // True means sent, not applied.
            if (!ValidLanguage(lang) || ZRoutedRpc.instance == null || !ConfigSync.LocalCanEdit) return false;
            long to = ServerUid();
            if (to == 0) return false;
            // replaceAll becomes the full flag, telling OnPut to drop stored keys missing from
            // changes.
            ZRoutedRpc.instance.InvokeRoutedRPC(to, RpcPut, Pack(lang, replaceAll, Write(changes)));
            return true;
        }

        /// <summary>
        /// Client handler for table text: a full package replaces what is held for that language, a
        /// partial one is merged into it.
        /// </summary>
        internal static void OnData(long sender, ZPackage pkg)
        {
            try
            {
                // Only packages ServerAuth attributes to the server are used.
                if (!ServerAuth.FromServer(sender)) return;
                string lang, text; bool full;
                if (!Unpack(pkg, out lang, out full, out text)) return;
                Dictionary<string, ModText> old;
                bool had = Seen.TryGetValue(lang, out old);
                // A partial update for a language with no table yet is dropped; Tick asks again
                // while none is held, and that full reply brings the current state.
                if (!full && !had) return;
                if (!had || full)
                {
                    old = new Dictionary<string, ModText>(StringComparer.Ordinal);
                    Seen[lang] = old;
                }
                Dictionary<string, ModText> read = Parse(text);
                foreach (KeyValuePair<string, ModText> kv in read)
                {
                    if (kv.Value == null) old.Remove(kv.Key); else old[kv.Key] = kv.Value;
                }
                // Version moves for every accepted package, but only a change to the selected
                // language rewrites the game's words.
                Version++;
                if (lang == _mineLang) Reapply();
            }
            catch (Exception ex) { Plugin.Warn("Mod Manager: a translation update could not be read: " + ex.Message); }
        }

        // Drives the whole feature. Cheap when it is off.
        internal static void Tick()
        {
            ZNet z = ZNet.instance;
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // A dedicated server never writes words; leaving a session undoes every replacement
            // and forgets received tables and the selected language.
            if (z == null || rpc == null || z.IsDedicated())
            {
                if (_server != null) { _server = null; _askedLang = null; _mineLang = null; if (Touched.Count > 0) RestoreAll(); Seen.Clear(); Version++; }
                return;
            }
            // A new routed RPC instance means a new session: the old server's tables are dropped,
            // words restored, and the request is sent again.
            if (rpc != _server) { _server = rpc; _askedLang = null; Seen.Clear(); Version++; if (Touched.Count > 0) RestoreAll(); }

            bool on = On;
            // Switching on applies the held table; switching off restores the game's texts.
            if (on != _wasOn)
            {
                _wasOn = on;
                if (on) Reapply();
                else if (Touched.Count > 0) { RestoreAll(); }
            }
            if (!on) return;

            float now = Time.unscaledTime;
            // The selected language is polled at most once a second; a change rewrites words with
            // that language's table, if one is held.
            if (now >= _langCheckAt)
            {
                _langCheckAt = now + 1f;
                string lang = GameAccess.SelectedLanguage();
                if (lang != _mineLang) { _mineLang = lang; Reapply(); }
            }

            // Ask once per language, and again after a while if no table has arrived for it.
            if (_mineLang != null)
            {
                // e.g. asked at 10 s with no table back: the request repeats on the first Tick
                // after 25 s.
                if (_askedLang != _mineLang || (Of(_mineLang) == null && now - _askedAt > 15f))
                {
                    // A client without a server peer waits; returning here also skips the
                    // scheduled reapplies below on this call.
                    if (z.GetServerPeer() == null && !z.IsServer()) return;
                    _askedLang = _mineLang;
                    _askedAt = now;
                    Request(_mineLang);
                }
            }
            // Scheduled by AfterLanguage; each fires once, and -1 means nothing pending.
            if (_reapplyAt > 0f && now >= _reapplyAt) { _reapplyAt = -1f; Reapply(); }
            if (_reapplyAgainAt > 0f && now >= _reapplyAgainAt) { _reapplyAgainAt = -1f; Reapply(); }
        }

        private static float _askedAt = -100f;
        /// <summary>
        /// Unscaled times of the two reapplies that follow a language load; negative means unset.
        /// </summary>
        private static float _reapplyAt = -1f;
        private static float _reapplyAgainAt = -1f;

        /// <summary>
        /// Looked up by name on every access; when it is null, each patch below declines through
        /// Prepare.
        /// </summary>
        internal static Type LocType { get { return AccessTools.TypeByName("Localization"); } }
        static bool _resolved;
        static PropertyInfo _instance;
        static FieldInfo _words;
        static FieldInfo _cacheField;
        static MethodInfo _cacheClear;
        static MethodInfo _languages;

        /// <summary>
        /// Runs its lookups only once, even when they fail, so a member not found stays missing for
        /// the rest of the run.
        /// </summary>
        private static void Resolve()
        {
            if (_resolved) return;
            _resolved = true;
            try
            {
                Type t = LocType;
                if (t == null) return;
                _instance = t.GetProperty("instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                _words = AccessTools.Field(t, "m_translations");
                _languages = AccessTools.Method(t, "GetLanguages");
                // The game caches looked-up texts; find that field by name and a parameterless Clear or EvictAll on it.
                foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    // Fields of other types are passed over; if none fits, ClearCache does
                    // nothing.
                    if (f.Name.IndexOf("cache", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    MethodInfo m = f.FieldType.GetMethod("Clear", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null)
                        ?? f.FieldType.GetMethod("EvictAll", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                    if (m != null) { _cacheField = f; _cacheClear = m; break; }
                }
                // Without the word list nothing can be written; this is reported through
                // ErrorGuards.Once.
                if (_words == null) ErrorGuards.Once("mm:words", "Mod Manager: the game's word list was not found; translations cannot be applied in this game version.");
            }
            catch (Exception ex) { ErrorGuards.Once("mm:resolve", "Mod Manager: " + ex.Message); }
        }

        /// <summary>
        /// The game's Localization singleton through reflection, or null when the property is
        /// missing or reading it throws.
        /// </summary>
        private static object Instance()
        {
            Resolve();
            try { return _instance != null ? _instance.GetValue(null, null) : null; } catch { return null; }
        }

        /// <summary>
        /// Per-frame cache for Words; BeforeLanguage resets the frame so a rebuilt list is read at
        /// once.
        /// </summary>
        static int _wordsFrame = -1;
        static Dictionary<string, string> _wordsNow;

        // The game's own word list, read at most once per frame.
        internal static Dictionary<string, string> Words()
        {
            int frame = Time.frameCount;
            // Repeated calls in one frame return the same dictionary, or the same null.
            if (frame == _wordsFrame) return _wordsNow;
            object l = Instance();
            Dictionary<string, string> map = null;
            if (l != null && _words != null)
                try { map = _words.GetValue(l) as Dictionary<string, string>; } catch { map = null; }
            _wordsNow = map; _wordsFrame = frame;
            return map;
        }

        static List<string> _langCache;
        static float _langAt = -100f;

        internal static List<string> Languages()
        {
            float now = Time.unscaledTime;
            // Kept for 10 seconds; then rebuilt from the game's GetLanguages, keeping each valid
            // name once, with English when none came back and the selected language added if
            // absent.
            if (_langCache != null && now - _langAt < 10f) return _langCache;
            _langAt = now;
            List<string> list = new List<string>();
            object l = Instance();
            try
            {
                System.Collections.IEnumerable e = (l != null && _languages != null) ? _languages.Invoke(l, null) as System.Collections.IEnumerable : null;
                if (e != null) foreach (object o in e) { string s = o as string; if (ValidLanguage(s) && !list.Contains(s)) list.Add(s); }
            }
            catch { }
            if (list.Count == 0) list.Add("English");
            string mine = MyLanguage;
            if (ValidLanguage(mine) && !list.Contains(mine)) list.Add(mine);
            _langCache = list;
            return list;
        }

        /// <summary>
        /// Empties the game's text cache so replaced words are not shadowed by cached lookups;
        /// reflection errors are ignored.
        /// </summary>
        private static void ClearCache()
        {
            if (_cacheField == null || _cacheClear == null) return;
            try
            {
                object cache = _cacheField.GetValue(Instance());
                if (cache != null) _cacheClear.Invoke(cache, null);
            }
            catch { }
        }

        // The game's text of each word this mod replaced, null where the word did not exist before.
        static readonly Dictionary<string, string> Touched = new Dictionary<string, string>(StringComparer.Ordinal);
        // The first text each word was given through AddWord outside a language load.
        static readonly Dictionary<string, string> FirstSeen = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// An adding entry may overwrite only an absent word, or outside English a word still
        /// holding its first AddWord text; e.g. in German, first added as "Axe" and still "Axe":
        /// replaced; changed since to "Axt": kept.
        /// </summary>
        private static bool Wanted(Dictionary<string, string> words, string key, ModText e, string original, bool existed)
        {
            if (e.Force) return true;                           // a replacing entry always wins
            if (!existed) return true;
            // In English an existing word is kept; elsewhere only while it still has the text it was first added with.
            if (_mineLang == "English") return false;
            string first;
            return FirstSeen.TryGetValue(key, out first) && string.Equals(first, original, StringComparison.Ordinal);
        }

        // Puts back the texts this mod replaced.
        private static void RestoreAll()
        {
            Dictionary<string, string> words = Words();
            if (words != null)
                foreach (KeyValuePair<string, string> kv in Touched)
                {
                    // Words that did not exist before are removed again rather than set to null.
                    if (kv.Value == null) words.Remove(kv.Key); else words[kv.Key] = kv.Value;
                }
            Touched.Clear();
            ClearCache();
            // Touched is emptied and the version moves even when the word list could not be read.
            AppliedVersion++;
        }

        // The game's own text comes back first, then the wanted set is written on top of it.
        internal static void Reapply()
        {
            Dictionary<string, string> words = Words();
            // Without a word list nothing changes, and Touched keeps its originals for a later
            // call.
            if (words == null) return;
            // Keeps the AddWord hooks out while the dictionary is rewritten; finally clears it
            // even if a write throws.
            _writing = true;
            try
            {
                foreach (KeyValuePair<string, string> kv in Touched)
                {
                    if (kv.Value == null) words.Remove(kv.Key); else words[kv.Key] = kv.Value;
                }
                Touched.Clear();
                // With the feature off, or no table for the selected language, this only restores.
                Dictionary<string, ModText> map = On ? Of(_mineLang) : null;
                if (map != null)
                    foreach (KeyValuePair<string, ModText> kv in map) ApplyOne(words, kv.Key, kv.Value);
            }
            finally { _writing = false; }
            ClearCache();
            AppliedVersion++;
        }

        /// <summary>
        /// Only the first replacement of a key records the original, so a second apply never stores
        /// this mod's own text as the game's.
        /// </summary>
        private static void ApplyOne(Dictionary<string, string> words, string key, ModText e)
        {
            if (e == null) return;
            string original;
            bool existed = words.TryGetValue(key, out original);
            if (!Wanted(words, key, e, original, existed)) return;
            if (!Touched.ContainsKey(key)) Touched[key] = existed ? original : null;
            words[key] = e.Text;
        }

        // Loading a language replaces the whole table, so what was remembered about the old one is dropped.
        internal static void BeforeLanguage()
        {
            Touched.Clear();
            FirstSeen.Clear();
            // Makes Words read the list again even within the same frame.
            _wordsFrame = -1;
            _gameLoading = true;
        }

        // Set while the game loads a language; words added then are not remembered in FirstSeen.
        static bool _gameLoading;

        /// <summary>
        /// Called from the first postfix and from the finalizer on SetupLanguage; AfterLanguage
        /// clears the flag too.
        /// </summary>
        internal static void GameLanguageRead() { _gameLoading = false; }

        internal static void AfterLanguage()
        {
            // e.g. a load at 12.0 s has Tick reapply on its first call after 12.05 s and again
            // after 15.0 s.
            _gameLoading = false;
            float now = Time.unscaledTime;
            _reapplyAt = now + 0.05f;   // shortly after the load
            _reapplyAgainAt = now + 3f; // and once more later
        }

        /// <summary>
        /// Records the first text each key gets outside language loads and this mod's own writes;
        /// later texts for the key are ignored, and recording stops at 200000 keys.
        /// </summary>
        internal static void BeforeWord(string key, string text)
        {
            if (_writing || _gameLoading || key == null) return;
            if (FirstSeen.Count < 200000 && !FirstSeen.ContainsKey(key)) FirstSeen[key] = text;
        }

        internal static void AfterWord(string key)
        {
            // Only keys with an entry in the selected language's received table are handled;
            // others stay as the game wrote them.
            if (_writing || key == null || !On) return;
            Dictionary<string, ModText> map = Of(_mineLang);
            ModText e;
            if (map == null || !map.TryGetValue(key, out e)) return;
            Dictionary<string, string> words = Words();
            if (words == null) return;
            // The game has just written this word; its text is the new original, and the wanted text goes on top.
            Touched.Remove(key);
            _writing = true;
            try { ApplyOne(words, key, e); }
            finally { _writing = false; }
            // Cleared after each handled word so a cached lookup does not hide the new text.
            ClearCache();
        }

        internal static string Current(string key)
        {
            Dictionary<string, string> words = Words();
            string s;
            // The text in the list now, which may be this mod's; empty when missing or unreadable.
            return words != null && key != null && words.TryGetValue(key, out s) ? s : "";
        }

        // The game's text for a word, before this mod replaced it.
        internal static string Original(string key)
        {
            string s;
            // A word this mod added has null in Touched and so reads as empty.
            return key != null && Touched.TryGetValue(key, out s) ? (s ?? "") : Current(key);
        }

        // True when the game has no text for the word, or (outside English) it still has the text it was first added with.
        internal static bool Missing(string key)
        {
            string s;
            bool touched = Touched.TryGetValue(key, out s);
            Dictionary<string, string> words = Words();
            // For a touched key the recorded original is tested instead of the current text, which
            // is this mod's.
            if (!touched) { if (words == null || !words.TryGetValue(key, out s)) return true; }
            else if (s == null) return true;
            if (_mineLang == "English") return false;
            string first;
            return FirstSeen.TryGetValue(key, out first) && string.Equals(first, s, StringComparison.Ordinal);
        }

        static string _myLang;
        static float _myLangAt = -100f;
        // The selected language; when not yet known from Tick, read from the game at most once a second.
        internal static string MyLanguage
        {
            get
            {
                // Tick's value wins, so the game is polled here only while Tick has not yet seen a
                // language.
                if (_mineLang != null) return _mineLang;
                float now = Time.unscaledTime;
                if (_myLang == null || now - _myLangAt > 1f) { _myLangAt = now; _myLang = GameAccess.SelectedLanguage(); }
                return _myLang;
            }
        }

        internal static string ExportFolder { get { return System.IO.Path.Combine(Folder, "Export"); } }

        /// <summary>
        /// Characters other than letters, digits, _, - and . become _, so group "My Mod/UI" with
        /// language German gives My_Mod_UI_German.txt in ExportFolder; lang is used as given.
        /// </summary>
        internal static string ExportFile(string group, string lang)
        {
            StringBuilder b = new StringBuilder(group.Length);
            for (int i = 0; i < group.Length; i++)
            {
                char c = group[i];
                b.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.' ? c : '_');
            }
            return System.IO.Path.Combine(ExportFolder, b.ToString() + "_" + lang + ".txt");
        }
    }

    // Around Localization.SetupLanguage: forget the old language's state before, schedule reapplying after.
    [HarmonyPatch]
    internal static class ModTextsLanguagePatch
    {
        static MethodBase _target;
        /// <summary>
        /// Harmony skips the patch when this returns false, that is when Localization or
        /// SetupLanguage(string) is not found; TargetMethod hands back the method found here.
        /// </summary>
        static bool Prepare()
        {
            Type lt = ModTexts.LocType;
            _target = lt == null ? null : AccessTools.Method(lt, "SetupLanguage", new Type[] { typeof(string) });
            return _target != null;
        }
        static MethodBase TargetMethod() { return _target; }
        /// <summary>
        /// Exceptions are swallowed so a failure here never stops the game's language load.
        /// </summary>
        static void Prefix() { try { ModTexts.BeforeLanguage(); } catch {} }

        /// <summary>
        /// Runs after the other postfixes, so reapplying is scheduled once they have run.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix() { try { ModTexts.AfterLanguage(); } catch {} }
    }

    // Ends the loading state as soon as SetupLanguage returns, ahead of other postfixes.
    [HarmonyPatch]
    internal static class ModTextsGameLanguagePatch
    {
        static MethodBase _target;
        /// <summary>
        /// Same lookup as the other SetupLanguage patch; this class's postfix carries First
        /// priority while that one carries Last.
        /// </summary>
        static bool Prepare()
        {
            Type lt = ModTexts.LocType;
            _target = lt == null ? null : AccessTools.Method(lt, "SetupLanguage", new Type[] { typeof(string) });
            return _target != null;
        }
        static MethodBase TargetMethod() { return _target; }
        [HarmonyPriority(Priority.First)]
        static void Postfix() { try { ModTexts.GameLanguageRead(); } catch {} }

        // Also when the load throws, so the loading state is never left set.
        static void Finalizer() { try { ModTexts.GameLanguageRead(); } catch {} }
    }

    // Around Localization.AddWord(key, text): remember first texts, then put this mod's text back on top.
    [HarmonyPatch]
    internal static class ModTextsWordPatch
    {
        static MethodBase _target;
        static bool Prepare()
        {
            Type lt = ModTexts.LocType;
            _target = lt == null ? null : AccessTools.Method(lt, "AddWord", new Type[] { typeof(string), typeof(string) });
            return _target != null;
        }
        static MethodBase TargetMethod() { return _target; }
        /// <summary>
        /// __0 and __1 are Harmony's positional names for AddWord's key and text.
        /// </summary>
        static void Prefix(string __0, string __1) { try { ModTexts.BeforeWord(__0, __1); } catch { /* Never in the game's own way. */ } }

        [HarmonyPriority(Priority.Last)]
        static void Postfix(string __0) { try { ModTexts.AfterWord(__0); } catch { } }
    }
}
