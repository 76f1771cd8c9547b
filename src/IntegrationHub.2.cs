/*
 * Builds the list of integration rows for an in-game panel, caches it, and opens the row a user
 * picks. Refresh reads the host's registration dictionary and revision counter only through
 * reflection. It adds installed plugins from the Known table, then recommendations for plugins
 * that are not installed. It rebuilds All only when that revision changes, and each rebuild bumps
 * _stamp. Shown filters All into ShownList by admin rights and keeps that list until the stamp or
 * the admin flag changes. Open sends a row to its URL, the host's own panel, or a console command.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>Ultimate SCM integration: a plugin of ours is listed wherever it is installed, an external mod only where Ultimate SCM can open it.</summary>
    internal static class IntegrationHub
    {
        /// <summary>
        /// GUID used to look the host up in the chainloader; its own row is added only if its panel
        /// type was also resolved.
        /// </summary>
        private const string ScmGuid = "Cynotix.UltimateSCM";

        // -- recommendations: free mods shaped for this pack, looked for by host GUID; the card opens the Thunderstore page --
        internal const string OdinBetGuid = "OdinBet.ForgeOfPotential";
        internal const string OdinBetUrl = "https://thunderstore.io/c/valheim/p/Cynotix/OdinBet_ForgeOfPotential/";
        internal const string AchievementsGuid = "Cynotix.SteamAchievementsDiscoveries";
        internal const string AchievementsUrl = "https://thunderstore.io/c/valheim/p/Cynotix/Steam_Achievements_And_Discoveries/";
        /// <summary>
        /// Set by the first rebuild, so Refresh builds at least once even when the revision number
        /// never changes.
        /// </summary>
        private static bool _built;
        private static bool _shownAdmin;
        /// <summary>
        /// Incremented on every rebuild of All; Shown compares it with _shownStamp to tell whether
        /// ShownList is stale.
        /// </summary>
        private static int _stamp;
        /// <summary>
        /// Set once the host assembly is found, or once it is judged absent; after that ResolveScm
        /// returns at once.
        /// </summary>
        private static bool _scmResolved;
        /// <summary>
        /// Reflected host members; any of them may stay null, and every use checks for that.
        /// </summary>
        private static Type _scmRegistry;
        private static FieldInfo _scmRegistrations;
        private static PropertyInfo _scmRevisionProp;
        private static Type _scmPanel;
        /// <summary>
        /// Cached from the type of the first registration passed to ScmIcon and reused for later
        /// registrations.
        /// </summary>
        private static PropertyInfo _regIcon;
        private static FieldInfo _commands;
        /// <summary>
        /// LoadImage method, resolved at most once; _loadImageResolved stops further lookups even
        /// when the method was not found.
        /// </summary>
        private static MethodInfo _loadImage;
        private static bool _loadImageResolved;

        /// <summary>
        /// Always returns the same ShownList instance, refilled in place. A Refresh failure is only
        /// logged, and the rows from the last good build are shown.
        /// </summary>
        internal static List<IntegrationEntry> Shown(bool admin)
        {
            try { Refresh(); }
            catch (Exception e) { Plugin.Warn("Integration list: " + e.Message); }

            // Example: a rebuild raised _stamp to 3 while _shownStamp is 2, so the list is
            // refiltered; a second call with the same admin flag returns the list untouched.
            if (_shownStamp != _stamp || _shownAdmin != admin)
            {
                _shownStamp = _stamp;
                _shownAdmin = admin;
                ShownList.Clear();
                // Non-admins get only rows without AdminOnly; admins get every row of All in its
                // order.
                for (int i = 0; i < All.Count; i++)
                    if (!All[i].AdminOnly || admin)
                        ShownList.Add(All[i]);
            }
            return ShownList;
        }

        /// <summary>
        /// Rebuilds only on the first call or when rev differs from the last one. ScmRevision
        /// returns negative markers when no revision is readable, so the host appearing or losing
        /// its panel also changes rev. Example: with no host, rev is -1 against the initial
        /// int.MinValue, which gives one build and then no more.
        /// </summary>
        private static void Refresh()
        {
            ResolveScm();
            int rev = ScmRevision();
            if (_built && rev == _scmRevision) return;
            _built = true;
            _scmRevision = rev;
            // Bumped before the build, so even a rebuild that throws partway marks ShownList
            // stale.
            _stamp++;

            // -- reuse the row objects by GUID --
            var old = new Dictionary<string, IntegrationEntry>(StringComparer.OrdinalIgnoreCase);
            // Indexes the previous rows by GUID, ignoring case, so a mod listed again keeps the
            // same entry object; on duplicate GUIDs the first row wins.
            for (int i = 0; i < All.Count; i++)
                if (!string.IsNullOrEmpty(All[i].Guid) && !old.ContainsKey(All[i].Guid))
                    old[All[i].Guid] = All[i];
            All.Clear();

            // Seeded with this plugin's own GUID, so it never lists itself. Each source skips
            // GUIDs already in the set, so the host row beats registrations and registrations beat
            // the Known table.
            var guids = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Cynotix.UltimateQOL" };

            // The host row needs both the resolved panel type and a loaded plugin entry.
            if (_scmPanel != null && Chainloader.PluginInfos.TryGetValue(ScmGuid, out PluginInfo selfInfo))
            {
                IntegrationEntry scmRow = Reuse(old, ScmGuid) ?? FromPlugin(selfInfo);
                scmRow.ScmSelf = true;
                guids.Add(ScmGuid);
                All.Add(scmRow);
            }

            // External: only the plugins Ultimate SCM can open. Reflected read, never a straight dependency. The first registration by GUID wins.
            var external = new List<IntegrationEntry>();
            IDictionary regs = null;
            // A failed or non-dictionary read leaves regs null, and the build goes on without
            // external registrations.
            try { regs = _scmRegistrations != null ? _scmRegistrations.GetValue(null) as IDictionary : null; }
            catch { /* unreadable registry: the internal list shows anyway */ }
            if (regs != null)
            {
                object[] pool;
                // Copies the values into an array before iterating. If the copy throws, the pool
                // is empty and no registration is listed.
                try { pool = new object[regs.Count]; regs.Values.CopyTo(pool, 0); }
                catch { pool = new object[0]; }
                for (int r = 0; r < pool.Length; r++)
                {
                    object reg = pool[r];
                    if (reg == null) continue;
                    string source = RegString(reg, "SourcePluginGuid");
                    string command = RegString(reg, "Command");
                    // Rows with no command are dropped, and so are rows whose command starts with
                    // this plugin's own config command, so the panel never offers itself.
                    if (string.IsNullOrEmpty(command) || command.Trim().StartsWith("ultimateqol_config", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // A registration without a source GUID is keyed by its command, e.g. command
                    // foo_config gives cmd:foo_config, so two such rows merge only when their
                    // commands match.
                    string guid = string.IsNullOrEmpty(source) ? "cmd:" + command : source;
                    if (guids.Contains(guid)) continue;
                    guids.Add(guid);

                    IntegrationEntry entry = Reuse(old, guid) ?? new IntegrationEntry { Guid = guid };
                    entry.Command = command;
                    entry.ScmRegistration = reg;
                    object adminField = RegValue(reg, "AdminOnly");
                    // Only a boxed true makes the row admin-only; a missing or non-bool field
                    // leaves it open to everyone.
                    entry.AdminOnly = adminField is bool && (bool)adminField;
                    string name = RegString(reg, "Name"), desc = RegString(reg, "Description"), ver = RegString(reg, "Version");
                    // Name and version overwrite a reused row only when non-empty. The description
                    // is skipped only when null, so an empty one still clears the old text.
                    if (!string.IsNullOrEmpty(name)) entry.Name = name.Trim();
                    if (desc != null) entry.Description = desc.Trim();
                    if (!string.IsNullOrEmpty(ver)) entry.Version = ver.Trim();
                    // Always overwritten, so a registration without an icon clears a path left on
                    // a reused row.
                    entry.IconPath = RegString(reg, "IconPath");
                    // Falls back to the command, so the sort and the display always have a name.
                    if (string.IsNullOrEmpty(entry.Name)) entry.Name = command;
                    external.Add(entry);
                }
            }

            // -- known mods that are installed but not registered: their console command comes from the table --
            for (int i = 0; i < Known.GetLength(0); i++)
            {
                // Known rows are added only for plugins that are loaded and not already listed by
                // a registration.
                string guid = Known[i, 0];
                if (guids.Contains(guid)) continue;
                if (!Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) || info == null) continue;
                guids.Add(guid);
                IntegrationEntry e = Reuse(old, guid) ?? FromPlugin(info);
                // The table's command replaces any command a reused row carried.
                e.Command = Known[i, 1];
                external.Add(e);
            }

            // Only the external rows are sorted, so the host row stays first and the
            // recommendations stay last.
            external.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            All.AddRange(external);

            // Recommendations are added after the sorted block, each only while its plugin is
            // missing.
            AddRecommendation(old, OdinBetGuid, "OdinBet ForgeOfPotential",
                "Gamble on your gear. Or lose it. Set the odds at the Refinement Forge, choose what a failure costs, announce every win and wreck. Plus an in-game settings panel, a Hall of Fame, Elemental Infusions on Thunder Nights and Odin's visit.",
                "forge", true, OdinBetUrl);

            AddRecommendation(old, AchievementsGuid, "Steam Achievements And Discoveries",
                "Every Steam achievement and every secret of Valheim and your mods in one beautiful in-game compendium: spoiler-free ? cards, boss steps, goals, diary, world exploration, stats and achievements even with mods. 15 languages, client-side.",
                "TrophyEikthyr", false, AchievementsUrl);
        }

        /// <summary>A recommended mod is listed only while it is not installed.</summary>
        private static void AddRecommendation(Dictionary<string, IntegrationEntry> old, string guid, string name, string description, string prefab, bool piece, string url)
        {
            // If the lookup throws, the error is swallowed and the recommendation is still listed.
            try { if (Chainloader.PluginInfos.ContainsKey(guid)) return; }
            catch { }
            // The rec: prefix keeps this key apart from the plain GUID an installed plugin's row
            // would use.
            string key = "rec:" + guid;
            IntegrationEntry e = Reuse(old, key) ?? new IntegrationEntry { Guid = key };
            e.Name = name;
            e.Description = description;
            e.Url = url;
            e.FallbackPrefab = prefab;
            e.FallbackIsPiece = piece;
            All.Add(e);
        }

        /// <summary>
        /// Refreshes quietly, then matches either the plain GUID or its rec: key, so one lookup
        /// finds a mod whether it is installed or only recommended. Returns the first match in All
        /// order, or null.
        /// </summary>
        internal static IntegrationEntry Find(string guid)
        {
            try { Refresh(); }
            catch { }
            for (int i = 0; i < All.Count; i++)
                if (string.Equals(All[i].Guid, guid, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(All[i].Guid, "rec:" + guid, StringComparison.OrdinalIgnoreCase))
                    return All[i];
            return null;
        }

        /// <summary>
        /// Returns null when the key was not listed before, and callers then create a new row.
        /// </summary>
        private static IntegrationEntry Reuse(Dictionary<string, IntegrationEntry> old, string key)
        {
            return old.TryGetValue(key, out IntegrationEntry e) ? e : null;
        }

        /// <summary>
        /// A row is tried in a fixed order: a URL first, then the host panel, then a console
        /// command. Example: a recommendation has a Url, so its command is never run. Any exception
        /// is logged and reported as false.
        /// </summary>
        internal static bool Open(IntegrationEntry e, bool admin)
        {
            // Admin-only rows refuse non-admins here too, not just in the Shown filter.
            if (e == null || (e.AdminOnly && !admin)) return false;
            try
            {
                if (!string.IsNullOrEmpty(e.Url))
                {
                    Application.OpenURL(e.Url);
                    return true;
                }
                if (e.ScmSelf) return OpenScm();
                return RunCommand(e.Command);
            }
            catch (Exception ex)
            {
                Plugin.Warn("Could not open the panel of " + e.Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Gets the host panel's static Instance and calls its parameterless Open. Any missing
        /// piece returns false; an exception from the call itself reaches Open's catch.
        /// </summary>
        private static bool OpenScm()
        {
            if (_scmPanel == null) return false;
            PropertyInfo inst = _scmPanel.GetProperty("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            object panel = inst != null ? inst.GetValue(null, null) : null;
            if (panel == null) return false;
            MethodInfo open = _scmPanel.GetMethod("Open", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
            if (open == null) return false;
            open.Invoke(panel, null);
            return true;
        }

        /// <summary>Runs a console command only if it exists and is valid for this console.</summary>
        private static bool RunCommand(string line)
        {
            if (string.IsNullOrEmpty(line)) return false;
            Terminal console = Console.instance;
            if (console == null) return false;
            // Only the first word names the command; the full trimmed line, with its arguments, is
            // what gets run.
            string t = line.Trim(), word = t;
            int sp = t.IndexOf(' ');
            if (sp >= 0) word = t.Substring(0, sp);

            // Reads Terminal's static command table by reflection and caches the field after the
            // first successful lookup.
            if (_commands == null) _commands = typeof(Terminal).GetField("commands", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            IDictionary list = _commands != null ? _commands.GetValue(null) as IDictionary : null;
            if (list == null) return false;
            string key = word.ToLowerInvariant();
            // Tries the invariant lowercase key, then the culture lowercase one, which differ only
            // under some cultures.
            if (!list.Contains(key)) key = word.ToLower();
            if (!list.Contains(key)) return false;

            Terminal.ConsoleCommand cmd = list[key] as Terminal.ConsoleCommand;
            // Refuses commands that report themselves invalid for this console.
            if (cmd == null || !cmd.IsValid(console, false)) return false;
            // The result of running the command is not checked; true means only that it was sent.
            console.TryRunCommand(t);
            return true;
        }

        // ---- reflection on Ultimate SCM: cached after the assembly is found; until then retried on every call ----

        private static void ResolveScm()
        {
            // Until resolved, this rescans the loaded assemblies on every Refresh.
            if (_scmResolved) return;
            Assembly asm = null;
            // Finds the host assembly by simple name, ignoring case, and skips any assembly whose
            // name cannot be read.
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                string name;
                try { name = a.GetName().Name; } catch { continue; }
                if (string.Equals(name, "Ultimate_SCM", StringComparison.OrdinalIgnoreCase))
                {
                    asm = a;
                    break;
                }
            }
            if (asm == null)
            {
                // Without Ultimate SCM, stop looking once plugins are loaded and a local player exists.
                if (Chainloader.PluginInfos.Count > 0 && Player.m_localPlayer != null) _scmResolved = true;
                return;
            }
            // Set before the member lookups, so a type that fails to load is not searched again.
            _scmResolved = true;
            try
            {
                // Missing types give null here instead of throwing, and the registry and panel are
                // resolved independently.
                _scmRegistry = asm.GetType("UltimateSCM.ExternalPanelRegistry", false);
                if (_scmRegistry != null)
                {
                    _scmRegistrations = _scmRegistry.GetField("Registrations", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    _scmRevisionProp = _scmRegistry.GetProperty("Revision", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                }
                _scmPanel = asm.GetType("UltimateSCM.UI.ConfigPanel", false);
            }
            catch (Exception e) { Plugin.Warn("Ultimate SCM integration: " + e.Message); }
        }

        private static int ScmRevision()
        {
            try
            {
                // Markers: -1 means no host panel, -2 a panel but no revision property, -3 a
                // failed read. Assuming the host's real revisions are not negative, any change of
                // state gives a new value and a rebuild.
                return _scmRevisionProp != null ? (int)_scmRevisionProp.GetValue(null, null) : (_scmPanel != null ? -2 : -1);
            }
            catch { return -3; }
        }

        /// <summary>
        /// Looks up the field on the registration's runtime type and caches it by full type name
        /// plus field name. The field is read as an instance member, public or not, and a failed
        /// read returns null.
        /// </summary>
        private static object RegValue(object reg, string field)
        {
            Type t = reg.GetType();
            string key = t.FullName + "." + field;
            FieldInfo f;
            if (!RegFields.TryGetValue(key, out f))
            {
                f = t.GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                RegFields[key] = f; // null cached too: an absent field costs no reflection search per refresh
            }
            try { return f != null ? f.GetValue(reg) : null; }
            catch { return null; }
        }

        /// <summary>
        /// A field that is missing, null, or not a string yields null.
        /// </summary>
        private static string RegString(object reg, string field)
        {
            return RegValue(reg, field) as string;
        }

        /// <summary>The IconTexture of a registration, or null.</summary>
        internal static Texture2D ScmIcon(object reg)
        {
            // Returns null for a null registration, a missing property, a value that is not a
            // Texture2D, or a failed read.
            if (reg == null) return null;
            try
            {
                if (_regIcon == null) _regIcon = reg.GetType().GetProperty("IconTexture", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                return _regIcon != null ? _regIcon.GetValue(reg, null) as Texture2D : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Fills the row from plugin metadata first, then lets the package's manifest.json override
        /// the name, description and version, and picks up icon.png. An exception is logged and
        /// returns the row as filled so far.
        /// </summary>
        private static IntegrationEntry FromPlugin(PluginInfo info)
        {
            IntegrationEntry e = new IntegrationEntry();
            try
            {
                e.Guid = info.Metadata.GUID;
                e.Name = info.Metadata.Name ?? e.Guid;
                e.Version = info.Metadata.Version != null ? info.Metadata.Version.ToString() : "";

                // -- the package folder from the plugin's assembly path: manifest.json and icon.png --
                string root = PackageRoot(info.Location);
                if (root != null)
                {
                    string manifest = Path.Combine(root, "manifest.json");
                    if (File.Exists(manifest))
                    {
                        string json = File.ReadAllText(manifest);
                        string name = JsonString(json, "name");
                        string desc = JsonString(json, "description");
                        string ver = JsonString(json, "version_number");
                        // Package names use underscores, so My_Mod is shown as My Mod.
                        if (!string.IsNullOrEmpty(name)) e.Name = name.Replace('_', ' ');
                        if (desc != null) e.Description = desc;
                        if (!string.IsNullOrEmpty(ver)) e.Version = ver;
                    }
                    string icon = Path.Combine(root, "icon.png");
                    if (File.Exists(icon)) e.IconPath = icon;
                }
            }
            catch (Exception ex) { Plugin.Warn("Integration data of " + e.Guid + ": " + ex.Message); }
            return e;
        }

        /// <summary>The package folder of a plugin DLL: the first folder upwards (at most four levels) holding a manifest.json, stopping at the plugins root; null if none.</summary>
        private static string PackageRoot(string location)
        {
            if (string.IsNullOrEmpty(location)) return null;
            string dir = Path.GetDirectoryName(location);
            string stop = null;
            // The plugins root is the upper limit; if it cannot be resolved, the search runs
            // without that limit.
            try { stop = Path.GetFullPath(Paths.PluginPath).TrimEnd('\\', '/'); } catch { }
            // Checks the DLL's own folder and at most three parents.
            for (int up = 0; up < 4 && !string.IsNullOrEmpty(dir); up++)
            {
                string full;
                try { full = Path.GetFullPath(dir).TrimEnd('\\', '/'); } catch { return null; }
                // Reaching the plugins root ends the search with null, so a manifest there or
                // above is never used.
                if (stop != null && string.Equals(full, stop, StringComparison.OrdinalIgnoreCase)) return null;
                if (File.Exists(Path.Combine(dir, "manifest.json"))) return dir;
                DirectoryInfo parent = Directory.GetParent(dir);
                dir = parent?.FullName;
            }
            return null;
        }

        /// <summary>One string value of a small JSON file, read with a regex instead of a JSON dependency</summary>
        private static string JsonString(string json, string key)
        {
            // Matches the first "key": "value" pair anywhere in the text, nested objects included;
            // the capture allows escaped characters, so an escaped quote does not end the value.
            Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            if (!m.Success) return null;
            string value = m.Groups[1].Value;
            // Unescaping turns sequences such as \" and \n back into characters before trimming.
            return Regex.Unescape(value).Trim();
        }

        /// <summary>Loads a PNG file into a Texture2D, or returns null.</summary>
        internal static Texture2D LoadIcon(string path, bool mipmaps = false)
        {
            if (string.IsNullOrEmpty(path)) return null;
            try
            {
                // No icons in batch mode: the panel only displays on a client.
                if (Application.isBatchMode || !File.Exists(path)) return null;
                if (!_loadImageResolved)
                {
                    _loadImageResolved = true;
                    // Resolved by assembly-qualified name through reflection, so no compile-time
                    // reference to that module is needed.
                    Type ic = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                    if (ic != null)
                        _loadImage = ic.GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Texture2D), typeof(byte[]) }, null);
                }
                if (_loadImage == null) return null;
                byte[] data = File.ReadAllBytes(path);
                // An empty file returns null before any texture is allocated.
                if (data.Length == 0) return null;
                // Starts at 2x2 because LoadImage resizes the texture to the image.
                // HideAndDontSave keeps it alive across scene loads, so the caller owns it and
                // must destroy it.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps) { hideFlags = HideFlags.HideAndDontSave };
                object ok = _loadImage.Invoke(null, new object[] { tex, data });
                // A failed decode destroys the texture, so nothing leaks; a non-bool result is
                // treated as success.
                if (ok is bool && !(bool)ok) { UnityEngine.Object.Destroy(tex); return null; }
                return tex;
            }
            catch (Exception e)
            {
                Plugin.Warn("Integration icon: " + e.Message);
                return null;
            }
        }

        // -- known mods, found by their plugin GUID: ["GUID","console command"] --
        private static readonly string[,] Known =
        {
            { "OdinBet.ForgeOfPotential", "odinbet_config" },
            { "Cynotix.SteamAchievementsDiscoveries", "discoveries_config" }
        };

        /// <summary>
        /// Order after a rebuild: the host row, the sorted external rows, then the recommendations.
        /// </summary>
        private static readonly List<IntegrationEntry> All = new List<IntegrationEntry>();
        private static readonly List<IntegrationEntry> ShownList = new List<IntegrationEntry>();
        /// <summary>
        /// Starts at a value ScmRevision never returns.
        /// </summary>
        private static int _scmRevision = int.MinValue;
        /// <summary>
        /// Starts unequal to _stamp, so the first Shown call always filters.
        /// </summary>
        private static int _shownStamp = -1;

        // -- registration fields, cached per type and field name --
        private static readonly Dictionary<string, FieldInfo> RegFields = new Dictionary<string, FieldInfo>(StringComparer.Ordinal);
    }
}
