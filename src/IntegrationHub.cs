/*
 * Builds the list of buttons shown for other BepInEx plugins and opens the one a user picks. Shown
 * and Find both call Refresh, which uses ResolveScm to find the SCM assembly by reflection, reads
 * its revision, and rebuilds All only when that number changes. Entries from the previous build
 * are handed back by key, so callers keep the same objects across rebuilds. All holds the SCM
 * entry first, then SCM registrations and the fixed Known rows sorted by name, then
 * recommendations for plugins that are not installed. Open sends an entry to its URL, the SCM
 * panel or a console command, and LoadIcon decodes PNG icons through ImageConversion found by
 * reflection.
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
using Object = UnityEngine.Object;

namespace UltimateQOL
{
    /// Clickable buttons for adjacent Cynotix mods. Ultimate SCM is read live so future companions appear
    /// without another integration update, and the fixed list is only a fallback for older SCM builds.
    internal static class IntegrationHub
    {
        /// <summary>
        /// GUID of the SCM plugin; Refresh uses it for the SCM entry itself and puts it into the
        /// seen set so no registration or Known row repeats it.
        /// </summary>
        private const string ScmGuid = "Cynotix.UltimateSCM";
        /// <summary>
        /// These GUIDs are internal so other code can pass them to Find, which matches either the
        /// bare GUID or the rec: key a recommendation gets.
        /// </summary>
        internal const string OdinBetGuid = "OdinBet.ForgeOfPotential";
        internal const string OdinBetUrl = "https://thunderstore.io/c/valheim/p/Cynotix/OdinBet_ForgeOfPotential/";
        internal const string AchievementsGuid = "Cynotix.SteamAchievementsDiscoveries";
        internal const string AchievementsUrl = "https://thunderstore.io/c/valheim/p/Cynotix/Steam_Achievements_And_Discoveries/";

        /// <summary>
        /// Fallback rows of plugin GUID and console command. A row only becomes an entry if that
        /// GUID is loaded in the chainloader and no SCM registration has already claimed it.
        /// </summary>
        private static readonly string[,] Known =
        {
            { "OdinBet.ForgeOfPotential", "odinbet_config" },
            { "Cynotix.SteamAchievementsDiscoveries", "discoveries_config" },
            { "Cynotix.EldenheimManager", "eldenheimmanager_config" },
        };

        /// <summary>
        /// The complete list in display order, with no admin filtering applied; Refresh clears and
        /// refills it.
        /// </summary>
        private static readonly List<IntegrationEntry> All = new List<IntegrationEntry>();
        /// <summary>
        /// Admin-filtered view of All. Shown clears and refills this same instance, so a caller
        /// holding it sees its contents change.
        /// </summary>
        private static readonly List<IntegrationEntry> ShownList = new List<IntegrationEntry>();
        private static bool _built;
        /// <summary>
        /// The revision seen at the last rebuild; Refresh rebuilds when ScmRevision returns a
        /// different number.
        /// </summary>
        private static int _scmRevision = int.MinValue;
        /// <summary>
        /// -1 never equals _stamp, which only counts up from 0, so the first Shown call always
        /// filters.
        /// </summary>
        private static int _shownStamp = -1;
        private static bool _shownAdmin;
        /// <summary>
        /// Bumped on every rebuild of All so Shown knows its cached filter is stale.
        /// </summary>
        private static int _stamp;

        internal static List<IntegrationEntry> Shown(bool admin)
        {
            // A failing Refresh is logged, and the filter below still runs over whatever All
            // currently holds.
            try { Refresh(); } catch (Exception e) { Plugin.Warn("Integration list: " + e.Message); }
            // The list is filtered again only after a rebuild or when the admin flag changes: a
            // call with true and then one with false filter twice, while repeated false calls
            // reuse ShownList.
            if (_shownStamp != _stamp || _shownAdmin != admin)
            {
                _shownStamp = _stamp;
                _shownAdmin = admin;
                ShownList.Clear();
                for (int i = 0; i < All.Count; i++)
                {
                    if (All[i].AdminOnly && !admin)
                    {
                        continue;
                    }

                    ShownList.Add(All[i]);
                }
            }

            return ShownList;
        }

        /// <summary>
        /// Rebuilds All from SCM registrations, loaded Known plugins and recommendations, bumping
        /// _stamp so Shown refilters.
        /// </summary>
        private static void Refresh()
        {
            // Resolution runs first so _scmRevisionProp and _scmPanel are set before the revision
            // is read.
            ResolveScm();
            int rev = ScmRevision();
            // Without a Revision property the result stays -1 or -2, so after the first build the
            // list is rebuilt only when resolution or a read failure changes that value.
            if (_built && rev == _scmRevision)
            {
                return;
            }

            _built = true;
            _scmRevision = rev;
            _stamp++;

            // Indexes the previous entries by Guid, keeping the first of any duplicates, so Reuse
            // can return the same objects in the new list.
            Dictionary<string, IntegrationEntry> old = new Dictionary<string, IntegrationEntry>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < All.Count; i++)
            {
                if (!string.IsNullOrEmpty(All[i].Guid) && !old.ContainsKey(All[i].Guid))
                {
                    old[All[i].Guid] = All[i];
                }
            }

            All.Clear();
            // Keys already taken. The set starts with the UltimateQOL GUID so that plugin never
            // gets a button of its own.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Cynotix.UltimateQOL" };

            // The SCM entry goes in ahead of the sorted block, and only when the ConfigPanel type
            // resolved, because opening it goes through OpenScm.
            if (_scmPanel != null && Chainloader.PluginInfos.TryGetValue(ScmGuid, out PluginInfo selfInfo))
            {
                IntegrationEntry self = Reuse(old, ScmGuid) ?? FromPlugin(selfInfo);
                self.ScmSelf = true;
                seen.Add(ScmGuid);
                All.Add(self);
            }

            List<IntegrationEntry> dynamic = new List<IntegrationEntry>();
            object regValue = null;
            // Any failure reading the static Registrations field leaves regs null, and then no SCM
            // registrations are listed.
            try { regValue = _scmRegistrations != null ? _scmRegistrations.GetValue(null) : null; } catch { }
            IDictionary regs = regValue as IDictionary;
            if (regs != null)
            {
                object[] copy;
                // Values are copied into an array before the loop, so the registrations are read
                // from a snapshot; a failed copy yields no entries.
                try { copy = new object[regs.Count]; regs.Values.CopyTo(copy, 0); }
                catch { copy = new object[0]; }
                for (int i = 0; i < copy.Length; i++)
                {
                    object reg = copy[i];
                    if (reg == null)
                    {
                        continue;
                    }

                    string guid = RegString(reg, "SourcePluginGuid");
                    string command = RegString(reg, "Command");
                    // Registrations without a command are skipped, and so are those whose trimmed
                    // command starts with ultimateqol_config in any case.
                    if (string.IsNullOrEmpty(command) || command.Trim().StartsWith("ultimateqol_config", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // A registration without a source GUID is keyed by its command, so a command
                    // foo_config gets the key cmd:foo_config, and two such registrations with the
                    // same command collapse into one.
                    string key = string.IsNullOrEmpty(guid) ? "cmd:" + command : guid;
                    if (seen.Contains(key))
                    {
                        continue;
                    }

                    seen.Add(key);
                    IntegrationEntry entry = Reuse(old, key) ?? new IntegrationEntry { Guid = key };
                    entry.Command = command;
                    entry.ScmRegistration = reg;
                    object adminObj = RegValue(reg, "AdminOnly");
                    // Only a boxed bool true makes the entry admin-only; a missing field or a
                    // value of another type counts as false.
                    entry.AdminOnly = adminObj is bool && (bool)adminObj;
                    string name = RegString(reg, "Name");
                    string description = RegString(reg, "Description");
                    string version = RegString(reg, "Version");
                    // Name and Version replace the current values only when non-empty, while any
                    // non-null Description overwrites, so a reused entry keeps its older name when
                    // the registration has none.
                    if (!string.IsNullOrEmpty(name)) entry.Name = name.Trim();
                    if (description != null) entry.Description = description.Trim();
                    if (!string.IsNullOrEmpty(version)) entry.Version = version.Trim();
                    // IconPath is always overwritten, with null when the registration has none.
                    entry.IconPath = RegString(reg, "IconPath");
                    // A registration with no name shows its command instead.
                    if (string.IsNullOrEmpty(entry.Name)) entry.Name = command;
                    dynamic.Add(entry);
                }
            }

            // Known rows are skipped when an SCM registration already used their GUID or when the
            // plugin is not loaded.
            for (int i = 0; i < Known.GetLength(0); i++)
            {
                string guid = Known[i, 0];
                if (seen.Contains(guid) || !Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) || info == null)
                {
                    continue;
                }

                seen.Add(guid);
                IntegrationEntry entry = Reuse(old, guid) ?? FromPlugin(info);
                entry.Command = Known[i, 1];
                // Of the fixed rows only the third GUID is admin-only, and this comparison is
                // case-sensitive.
                entry.AdminOnly = string.Equals(guid, "Cynotix.EldenheimManager", StringComparison.Ordinal);
                dynamic.Add(entry);
            }

            // Dynamic entries are sorted by display name under the current culture, ignoring case;
            // the SCM entry stays ahead of them and recommendations are appended after them
            // unsorted.
            dynamic.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            All.AddRange(dynamic);

            AddRecommendation(old, OdinBetGuid, "OdinBet ForgeOfPotential",
                "Gamble on your gear. Or lose it. Set the odds at the Refinement Forge, choose what a failure costs, " +
                "announce every win and wreck. Plus an in-game settings panel, a Hall of Fame, Elemental Infusions on " +
                "Thunder Nights and Odin's visit.", "forge", true, OdinBetUrl);

            AddRecommendation(old, AchievementsGuid, "Steam Achievements And Discoveries",
                "Every Steam achievement and every secret of Valheim and your mods in one beautiful in-game compendium: " +
                "spoiler-free ? cards, boss steps, goals, diary, world exploration, stats and achievements even with mods. " +
                "15 languages, client-side.", "TrophyEikthyr", false, AchievementsUrl);
        }

        /// <summary>
        /// Appends a link entry for a plugin that is not installed. The rec: prefix keeps its key
        /// apart from a real entry with the same GUID, Open sends it to Url, and the prefab name
        /// and piece flag are only stored on the entry.
        /// </summary>
        private static void AddRecommendation(
            Dictionary<string, IntegrationEntry> old,
            string guid,
            string name,
            string description,
            string prefab,
            bool piece,
            string url)
        {
            try
            {
                // A loaded plugin gets no recommendation; if this lookup throws, the entry is
                // added anyway.
                if (Chainloader.PluginInfos.ContainsKey(guid))
                {
                    return;
                }
            }
            catch { }

            string key = "rec:" + guid;
            IntegrationEntry entry = Reuse(old, key) ?? new IntegrationEntry { Guid = key };
            entry.Name = name;
            entry.Description = description;
            entry.Url = url;
            entry.FallbackPrefab = prefab;
            entry.FallbackIsPiece = piece;
            All.Add(entry);
        }

        /// <summary>
        /// Returns the first entry in All whose key equals the GUID or its rec: form, ignoring
        /// case, or null. Refresh errors are ignored, so the lookup runs on the current list.
        /// </summary>
        internal static IntegrationEntry Find(string guid)
        {
            try { Refresh(); } catch { }
            for (int i = 0; i < All.Count; i++)
            {
                if (string.Equals(All[i].Guid, guid, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(All[i].Guid, "rec:" + guid, StringComparison.OrdinalIgnoreCase))
                {
                    return All[i];
                }
            }

            return null;
        }

        private static IntegrationEntry Reuse(Dictionary<string, IntegrationEntry> old, string key)
        {
            return old.TryGetValue(key, out IntegrationEntry e) ? e : null;
        }

        /// <summary>
        /// Returns whether an action was started. The checks go in order: a Url opens in the
        /// browser, the SCM entry opens its panel, and anything else runs its console command.
        /// Admin-only entries turn away non-admins here as well as in Shown, and exceptions are
        /// logged and give false.
        /// </summary>
        internal static bool Open(IntegrationEntry e, bool admin)
        {
            if (e == null || (e.AdminOnly && !admin))
            {
                return false;
            }

            try
            {
                if (!string.IsNullOrEmpty(e.Url))
                {
                    Application.OpenURL(e.Url);
                    return true;
                }

                if (e.ScmSelf)
                {
                    return OpenScm();
                }

                return RunCommand(e.Command);
            }
            catch (Exception ex)
            {
                Plugin.Warn("Could not open the panel of " + e.Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads the static Instance property of the panel type and invokes its parameterless Open
        /// method. It returns false when the type, the instance or the method is missing;
        /// exceptions from Invoke reach the catch in Open.
        /// </summary>
        private static bool OpenScm()
        {
            if (_scmPanel == null)
            {
                return false;
            }

            PropertyInfo pi = _scmPanel.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            object panel = pi != null ? pi.GetValue(null, null) : null;
            if (panel == null)
            {
                return false;
            }

            MethodInfo mi = _scmPanel.GetMethod("Open", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (mi == null)
            {
                return false;
            }

            mi.Invoke(panel, null);
            return true;
        }

        /// <summary>
        /// Runs a console line only when the game console exists and the line's first word is a
        /// registered command that passes IsValid. For "foo_config x" the space is at index 10, so
        /// the head is foo_config, and the whole trimmed line runs.
        /// </summary>
        private static bool RunCommand(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return false;
            }

            Terminal term = Console.instance;
            if (term == null)
            {
                return false;
            }

            string trimmed = line.Trim();
            int space = trimmed.IndexOf(' ');
            string head = space < 0 ? trimmed : trimmed.Substring(0, space);
            if (_commands == null)
            {
                // The static commands field of Terminal is looked up once and kept in _commands.
                _commands = typeof(Terminal).GetField("commands", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            }

            IDictionary commands = _commands != null ? _commands.GetValue(null) as IDictionary : null;
            if (commands == null)
            {
                return false;
            }

            // The invariant lowercase key is tried first, then the current-culture one; they
            // differ only in cultures that lowercase letters differently, such as Turkish with I.
            string key = head.ToLowerInvariant();
            if (!commands.Contains(key))
            {
                key = head.ToLower();
            }

            if (!commands.Contains(key))
            {
                return false;
            }

            Terminal.ConsoleCommand cmd = commands[key] as Terminal.ConsoleCommand;
            if (cmd == null || !cmd.IsValid(term, false))
            {
                return false;
            }

            // The full trimmed line, arguments included, goes to TryRunCommand, and true is
            // returned once it has been handed over.
            term.TryRunCommand(trimmed, false, false);
            return true;
        }

        /// <summary>
        /// Set once the SCM lookup is final; until then every Refresh scans the loaded assemblies
        /// again.
        /// </summary>
        private static bool _scmResolved;
        private static Type _scmRegistry;
        private static FieldInfo _scmRegistrations;
        private static PropertyInfo _scmRevisionProp;
        private static Type _scmPanel;

        /// <summary>
        /// Finds the loaded assembly named Ultimate_SCM and caches its registry field, its revision
        /// property and its panel type.
        /// </summary>
        private static void ResolveScm()
        {
            if (_scmResolved)
            {
                return;
            }

            Assembly asm = null;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                string name;
                // Assemblies whose name cannot be read are skipped.
                try { name = a.GetName().Name; } catch { continue; }
                if (string.Equals(name, "Ultimate_SCM", StringComparison.OrdinalIgnoreCase))
                {
                    asm = a;
                    break;
                }
            }

            if (asm == null)
            {
                // When SCM is not found, the search is marked final only once plugins are loaded
                // and a local player exists; before that, later calls scan again and can still
                // find an assembly that loads afterwards.
                if (Chainloader.PluginInfos.Count > 0 && Player.m_localPlayer != null)
                {
                    _scmResolved = true;
                }

                return;
            }

            // Marked resolved before the reflection calls, so a failing lookup is not retried and
            // the missing members stay null.
            _scmResolved = true;
            try
            {
                _scmRegistry = asm.GetType("UltimateSCM.ExternalPanelRegistry", false);
                if (_scmRegistry != null)
                {
                    _scmRegistrations = _scmRegistry.GetField("Registrations", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    _scmRevisionProp = _scmRegistry.GetProperty("Revision", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                }

                _scmPanel = asm.GetType("UltimateSCM.UI.ConfigPanel", false);
            }
            catch (Exception e)
            {
                Plugin.Warn("Ultimate SCM integration: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the Revision value, or -2 when only the panel type resolved, -1 when neither
        /// did, and -3 when the read or the int cast throws.
        /// </summary>
        private static int ScmRevision()
        {
            try
            {
                return _scmRevisionProp != null ? (int)_scmRevisionProp.GetValue(null, null) : (_scmPanel != null ? -2 : -1);
            }
            catch
            {
                return -3;
            }
        }

        /// <summary>
        /// FieldInfo cache keyed by type name plus field, such as a full type name followed by
        /// .Command. A field that is not found is stored as null, so it is not searched for again.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> RegFields = new Dictionary<string, FieldInfo>(StringComparer.Ordinal);

        private static object RegValue(object reg, string field)
        {
            Type t = reg.GetType();
            string key = t.FullName + "." + field;
            if (!RegFields.TryGetValue(key, out FieldInfo f))
            {
                f = t.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                RegFields[key] = f;
            }

            // Read errors give null, which callers treat as an absent value.
            try { return f != null ? f.GetValue(reg) : null; } catch { return null; }
        }

        private static string RegString(object reg, string field)
        {
            return RegValue(reg, field) as string;
        }

        private static PropertyInfo _regIcon;

        /// <summary>
        /// Reads IconTexture from a registration. The PropertyInfo found on the first object is
        /// reused for every later call whatever the object's type; while it is not found, each call
        /// looks it up again, and any failure gives null.
        /// </summary>
        internal static Texture2D ScmIcon(object reg)
        {
            if (reg == null)
            {
                return null;
            }

            try
            {
                if (_regIcon == null)
                {
                    _regIcon = reg.GetType().GetProperty("IconTexture", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }

                return _regIcon != null ? _regIcon.GetValue(reg, null) as Texture2D : null;
            }
            catch
            {
                return null;
            }
        }

        private static FieldInfo _commands;

        /// <summary>
        /// Builds an entry from BepInEx metadata, then takes name, description and version from
        /// manifest.json in the package folder and icon.png from the same folder. Underscores in
        /// the manifest name become spaces, so Some_Mod shows as Some Mod. A failure is logged and
        /// the entry is returned with whatever was filled in by then.
        /// </summary>
        private static IntegrationEntry FromPlugin(PluginInfo info)
        {
            IntegrationEntry e = new IntegrationEntry();
            try
            {
                e.Guid = info.Metadata.GUID;
                e.Name = info.Metadata.Name ?? e.Guid;
                e.Version = info.Metadata.Version != null ? info.Metadata.Version.ToString() : "";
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
                        if (!string.IsNullOrEmpty(name)) e.Name = name.Replace('_', ' ');
                        if (desc != null) e.Description = desc;
                        if (!string.IsNullOrEmpty(ver)) e.Version = ver;
                    }

                    string icon = Path.Combine(root, "icon.png");
                    if (File.Exists(icon))
                    {
                        e.IconPath = icon;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Warn("Integration data of " + e.Guid + ": " + ex.Message);
            }

            return e;
        }

        /// <summary>
        /// Walks up from the DLL's folder, at most four levels, and returns the first folder that
        /// holds manifest.json. It returns null on reaching the plugins folder itself; for
        /// plugins/Author-Mod/sub/Mod.dll it checks sub, then Author-Mod.
        /// </summary>
        private static string PackageRoot(string location)
        {
            if (string.IsNullOrEmpty(location))
            {
                return null;
            }

            string dir = Path.GetDirectoryName(location);
            string plugins = null;
            // If the plugins path cannot be resolved, the walk runs without that stop.
            try { plugins = Path.GetFullPath(Paths.PluginPath).TrimEnd('\\', '/'); } catch { }
            for (int i = 0; i < 4 && !string.IsNullOrEmpty(dir); i++)
            {
                string full;
                try { full = Path.GetFullPath(dir).TrimEnd('\\', '/'); }
                catch { return null; }
                if (plugins != null && string.Equals(full, plugins, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                if (File.Exists(Path.Combine(dir, "manifest.json")))
                {
                    return dir;
                }

                DirectoryInfo parent = Directory.GetParent(dir);
                dir = parent != null ? parent.FullName : null;
            }

            return null;
        }

        /// <summary>
        /// Extracts the first string value for the key with a regex that allows escaped characters
        /// inside the quotes; it returns null when no match is found, otherwise the unescaped value
        /// trimmed.
        /// </summary>
        private static string JsonString(string json, string key)
        {
            // Unescape inside the match so paths like C:\Users do not lose their backslashes.
            Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? Regex.Unescape(m.Groups[1].Value).Trim() : null;
        }

        /// <summary>
        /// Cached LoadImage method; _loadImageResolved records that the lookup was attempted.
        /// </summary>
        private static MethodInfo _loadImage;
        private static bool _loadImageResolved;

        /// Loads a PNG through the real ImageConversion (native decoder).
        internal static Texture2D LoadIcon(string path, bool mipmaps = false)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            try
            {
                // Batch mode and a missing file both give null before any texture is created.
                if (Application.isBatchMode || !File.Exists(path))
                {
                    return null;
                }

                // The method is looked up once; if the module is absent the flag still stays set,
                // so every later call returns null without looking again.
                if (!_loadImageResolved)
                {
                    _loadImageResolved = true;
                    Type conv = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                    if (conv != null)
                    {
                        _loadImage = conv.GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static, null,
                            new[] { typeof(Texture2D), typeof(byte[]) }, null);
                    }
                }

                if (_loadImage == null)
                {
                    return null;
                }

                byte[] bytes = File.ReadAllBytes(path);
                if (bytes.Length == 0)
                {
                    return null;
                }

                // ImageConversion.LoadImage replaces the 2x2 size with the PNG's own.
                // HideAndDontSave keeps the texture out of scene saves and asset unloading, so the
                // caller has to destroy it.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps);
                tex.hideFlags = HideFlags.HideAndDontSave;
                object ok = _loadImage.Invoke(null, new object[] { tex, bytes });
                // A false result means the bytes did not decode, and the texture is destroyed
                // before null is returned.
                if (ok is bool && !(bool)ok)
                {
                    Object.Destroy(tex);
                    return null;
                }

                return tex;
            }
            catch (Exception e)
            {
                Plugin.Warn("Integration icon: " + e.Message);
                return null;
            }
        }
    }
}
