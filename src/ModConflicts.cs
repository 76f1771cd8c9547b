/*
 * Builds, on first request, a list of other loaded mods that patch the same methods as this
 * assembly, with a risk level for each shared method. Build walks every Harmony-patched method:
 * Scan finds this assembly's patches, Collect groups the other patches by assembly, and RiskOf
 * rates each pair. Describe fills in a mod's name and file from the BepInEx plugin list. Each
 * mod's entries are then sorted, given a risk for each area page, and ordered. The result stays
 * cached until Refresh clears it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace UltimateQOL;

internal static class ModConflicts
{
    // How likely a shared patch is to make two mods pull apart
    internal const int Low = 0, Medium = 1, High = 2;

    /// <summary>
    /// One method patched both by us and by one other mod; the flags record whether each side uses
    /// a transpiler or a bool-returning prefix.
    /// </summary>
    internal sealed class Shared
    {
        /// <summary>
        /// Ours holds the short names of our patch classes on this method, made by Join.
        /// </summary>
        internal string Method = "", Ours = "";
        internal int Risk;
        internal bool TheyRewrite, TheySkip, WeRewrite, WeSkip;
        // Which page this patch is on, so it can be listed under it in full
        internal int Area;
    }

    /// <summary>
    /// Area numbers index both AreaKeys and ModEntry.AreaRisk; AreaCount equals their length.
    /// </summary>
    internal const int AreaEquip = 0, AreaInventory = 1, AreaChests = 2, AreaBuild = 3, AreaMap = 4, AreaStations = 5, AreaCreatures = 6, AreaNetwork = 7, AreaScreen = 8, AreaOther = 9, AreaCount = 10;

    /// <summary>
    /// Listed in the same order as the Area constants, so AreaKeys[area] belongs to that area.
    /// </summary>
    internal static readonly string[] AreaKeys =
    {
        "cf_area_equip", "cf_area_inventory", "cf_area_chests", "cf_area_build",
        "cf_area_map", "cf_area_stations", "cf_area_creatures", "cf_area_network",
        "cf_area_screen", "cf_area_other"
    };

    // Sorts a patched method into a page by its type and name; anything that
    // doesn't fit a bucket goes to AreaOther
    internal static int AreaOf(string type, string method)
    {
        // Checks run in order and the first match wins, so "EquipItem" on Player goes to AreaEquip
        // rather than AreaInventory. The matches are case-sensitive, which is why "Unequip" needs
        // its own test.
        string m = method ?? "", t = type ?? "";
        switch (t)
        {
            case "Humanoid":
            case "Player":
                if (m.IndexOf("Equip", StringComparison.Ordinal) >= 0 || m.IndexOf("Unequip", StringComparison.Ordinal) >= 0
                    || m == "SetupVisEquipment" || m == "UpdateEquipment" || m == "GetEquipmentWeight") return AreaEquip;
                if (m.IndexOf("Placement", StringComparison.Ordinal) >= 0 || m.IndexOf("Place", StringComparison.Ordinal) >= 0
                    || m.IndexOf("Build", StringComparison.Ordinal) >= 0 || m.IndexOf("Piece", StringComparison.Ordinal) >= 0
                    || m == "Repair" || m == "RemovePiece") return AreaBuild;
                if (m.IndexOf("Requirement", StringComparison.Ordinal) >= 0 || m.IndexOf("Craft", StringComparison.Ordinal) >= 0
                    || m == "ConsumeResources" || m.IndexOf("Recipe", StringComparison.Ordinal) >= 0) return AreaChests;
                // Includes CreateTombStone, the death hook that GraveRestore patches.
                if (m.IndexOf("Pickup", StringComparison.Ordinal) >= 0 || m.IndexOf("Inventory", StringComparison.Ordinal) >= 0
                    || m.IndexOf("Item", StringComparison.Ordinal) >= 0 || m == "OnSpawned" || m == "CreateTombStone") return AreaInventory;
                if (m == "Save" || m == "Load") return AreaNetwork;
                return AreaOther;
            case "VisEquipment": return AreaEquip;
            case "ItemDrop":
            case "Inventory":
            case "TombStone":
            case "InventoryGrid": return AreaInventory;
            case "InventoryGui":
                // Crafting and container handling in the inventory screen count under the chests
                // page; everything else there counts as inventory.
                if (m.IndexOf("Craft", StringComparison.Ordinal) >= 0 || m.IndexOf("Recipe", StringComparison.Ordinal) >= 0
                    || m.IndexOf("Requirement", StringComparison.Ordinal) >= 0 || m.IndexOf("Upgrade", StringComparison.Ordinal) >= 0) return AreaChests;
                if (m.IndexOf("Container", StringComparison.Ordinal) >= 0 || m.IndexOf("Stack", StringComparison.Ordinal) >= 0
                    || m.IndexOf("TakeAll", StringComparison.Ordinal) >= 0) return AreaChests;
                return AreaInventory;
            case "Recipe":
            case "Container":
            case "CraftingStation": return AreaChests;
            case "Hammer":
            case "WearNTear":
            case "Piece":
            case "PrivateArea":
            case "PieceTable": return AreaBuild;
            case "Teleport":
            case "TeleportWorld":
            case "Minimap": return AreaMap;
            case "Windmill":
            case "Turret":
            case "SapCollector":
            case "Fireplace":
            case "Fermenter":
            case "ShieldGenerator":
            case "Incinerator":
            case "Smelter":
            case "Beehive":
            case "CookingStation": return AreaStations;
            case "AnimalAI":
            case "Tameable":
            case "BaseAI":
            case "Growup":
            case "Character":
            case "MonsterAI":
            case "SpawnArea":
            case "CharacterDrop":
            case "CreatureSpawner":
            case "Procreation":
            case "SpawnSystem":
            case "EggGrow":
            case "Ragdoll": return AreaCreatures;
            case "ZNetView":
            case "ZDOMan":
            case "ZSteamSocket":
            case "ZNetScene":
            case "PlayerProfile":
            case "World":
            case "ZRoutedRpc":
            case "ZPlayFabSocket":
            case "ZNet":
            case "ZRpc":
            case "Game":
            case "ZDO": return AreaNetwork;
            case "Terminal":
            case "FejdStartup":
            case "TextsDialog":
            case "MessageHud":
            case "TextViewer":
            case "GameCamera":
            case "Console":
            case "Chat":
            case "Menu":
            case "Hud": return AreaScreen;
            default: return AreaOther;
        }
    }

    /// <summary>
    /// -1 marks an area that the mod does not touch, below every risk value.
    /// </summary>
    private static int[] NewAreas()
    {
        int[] a = new int[AreaCount];
        for (int i = 0; i < a.Length; i++) a[i] = -1;
        return a;
    }

    internal sealed class ModEntry
    {
        internal bool SameSlots, Compatible;
        internal int Risk;
        internal string Name = "", Version = "", File = "", Guid = "";
        internal readonly List<Shared> Items = new List<Shared>();
        // Risk per page, -1 where this mod leaves it alone
        internal readonly int[] AreaRisk = NewAreas();
        /// <summary>
        /// Filled by Build with the areas whose risk is at least 0, highest risk first.
        /// </summary>
        internal readonly List<int> AreaOrder = new List<int>(AreaCount);
    }

    private static List<ModEntry> _list;
    /// <summary>
    /// The next Get rebuilds the list from the current patches.
    /// </summary>
    internal static void Refresh() { _list = null; }

    internal static List<ModEntry> Get()
    {
        if (_list == null) Build();
        return _list;
    }

    // Patches shared with at least one other mod. Harmony keeps every one, so
    // none of this is certain to break anything; it names where the mods push
    // at the same thing and why that can make one of them not work
    private static readonly Regex Camel = new Regex("(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", RegexOptions.Compiled);
    /// <summary>
    /// Number of distinct methods we share with at least one other mod.
    /// </summary>
    internal static int SharedTotal;

    private static void Build()
    {
        List<ModEntry> list = new List<ModEntry>();
        SharedTotal = 0;
        try
        {
            Dictionary<string, ModEntry> by = new Dictionary<string, ModEntry>(StringComparer.Ordinal);
            // Makes sure each method adds to SharedTotal only once, however many mods share it.
            HashSet<MethodBase> counted = new HashSet<MethodBase>();
            foreach (MethodBase method in Harmony.GetAllPatchedMethods())
            {
                if (method == null) continue;
                Patches info = Harmony.GetPatchInfo(method);
                if (info == null) continue;

                bool ours = false, weRewrite = false, weSkip = false;
                List<string> names = new List<string>(2);
                // The prefix argument is true only for prefixes, since only a prefix returning
                // bool can skip the original method; the rewrite argument is true only for
                // transpilers.
                Scan(info.Prefixes, false, true, ref ours, ref weRewrite, ref weSkip, names);
                Scan(info.Postfixes, false, false, ref ours, ref weRewrite, ref weSkip, names);
                Scan(info.Transpilers, true, false, ref ours, ref weRewrite, ref weSkip, names);
                Scan(info.Finalizers, false, false, ref ours, ref weRewrite, ref weSkip, names);
                if (!ours) continue;

                // Who else is in this method, and what each of them does to it
                Dictionary<string, bool[]> others = new Dictionary<string, bool[]>(StringComparer.Ordinal);
                Dictionary<string, Assembly> asm = new Dictionary<string, Assembly>(StringComparer.Ordinal);
                Collect(info.Prefixes, false, true, others, asm);
                Collect(info.Postfixes, false, false, others, asm);
                Collect(info.Transpilers, true, false, others, asm);
                Collect(info.Finalizers, false, false, others, asm);
                // Methods patched only by us are not conflicts.
                if (others.Count == 0) continue;

                string name = (method.DeclaringType != null ? method.DeclaringType.Name + "." : "") + method.Name;
                int area = AreaOf(method.DeclaringType != null ? method.DeclaringType.Name : "", method.Name);
                string ourNames = Join(names);

                foreach (KeyValuePair<string, bool[]> other in others)
                {
                    ModEntry m;
                    if (!by.TryGetValue(other.Key, out m))
                    {
                        // Collect adds each key to both others and asm at the same time, so this
                        // lookup finds the key, though the assembly it holds may be null.
                        m = Describe(other.Key, asm[other.Key]);
                        by[other.Key] = m;
                        list.Add(m);
                    }
                    Shared s = new Shared
                    {
                        Method = name,
                        Ours = ourNames,
                        TheyRewrite = other.Value[0],
                        TheySkip = other.Value[1],
                        WeRewrite = weRewrite,
                        WeSkip = weSkip,
                        Area = area
                    };
                    s.Risk = RiskOf(s);
                    m.Items.Add(s);
                    // A mod's overall risk is the highest risk among its shared methods.
                    if (s.Risk > m.Risk) m.Risk = s.Risk;
                }
                if (counted.Add(method)) SharedTotal++;
            }

            foreach (ModEntry m in list)
            {
                // A mod known to work alongside ours still shows where we
                // touch it, but every risk stays at Low
                if (m.Compatible)
                {
                    m.Risk = Low;
                    for (int k = 0; k < m.Items.Count; k++) m.Items[k].Risk = Low;
                }
                // Highest risk first, then by method name in ordinal order.
                m.Items.Sort((a, b) => b.Risk != a.Risk ? b.Risk.CompareTo(a.Risk) : string.CompareOrdinal(a.Method, b.Method));
                for (int k = 0; k < m.Items.Count; k++)
                {
                    Shared s = m.Items[k];
                    // Each area keeps the highest risk of its entries.
                    if (s.Risk > m.AreaRisk[s.Area]) m.AreaRisk[s.Area] = s.Risk;
                }
                // Same slots as us is the one thing Harmony can't make
                // coexist, so the equipment page is marked High
                if (m.SameSlots) m.AreaRisk[AreaEquip] = High;
                for (int a = 0; a < AreaCount; a++) if (m.AreaRisk[a] >= 0) m.AreaOrder.Add(a);
                // Most serious page first, and within that the order it kept
                int[] r = m.AreaRisk;
                m.AreaOrder.Sort((a, b) => r[b] != r[a] ? r[b].CompareTo(r[a]) : a.CompareTo(b));
            }
            // Mods using the same slots come first and known-compatible mods last; between them,
            // higher risk comes first, then mods with more shared methods.
            list.Sort((a, b) => a.SameSlots != b.SameSlots ? (a.SameSlots ? -1 : 1)
                : (a.Compatible != b.Compatible ? (a.Compatible ? 1 : -1)
                : (b.Risk != a.Risk ? b.Risk.CompareTo(a.Risk) : b.Items.Count.CompareTo(a.Items.Count))));
        }
        catch (Exception e)
        {
            Plugin.Warn("Conflicts: could not read the patches: " + e.Message);
        }
        // Set even after an exception, so Get returns whatever was gathered and does not try again
        // until Refresh.
        _list = list;
    }

    private static int RiskOf(Shared s)
    {
        // Both sides using transpilers gives High, one side gives Medium. With no transpiler, both
        // sides having skipping prefixes gives Medium; anything else gives Low.
        if (s.TheyRewrite && s.WeRewrite) return High;
        if (s.TheyRewrite || s.WeRewrite) return Medium;
        return s.TheySkip && s.WeSkip ? Medium : Low;
    }

    // A patch counts as ours by who owns it or by the assembly its method
    // lives in
    private static bool IsOurs(Patch p)
    {
        if (p == null) return false;
        // Matching on the Harmony owner ID is enough, even when the patch method is not found.
        if (p.owner == "Cynotix.UltimateQOL") return true;
        MethodInfo pm = p.PatchMethod;
        return pm != null && pm.DeclaringType != null && pm.DeclaringType.Assembly == typeof(ModConflicts).Assembly;
    }

    /// <summary>
    /// Called once for each of the four patch kinds with the same ref flags, so the results build
    /// up across all of them. Names are deduplicated in first-seen order.
    /// </summary>
    private static void Scan(IEnumerable<Patch> list, bool rewrite, bool prefix, ref bool ours, ref bool weRewrite, ref bool weSkip, List<string> names)
    {
        if (list == null) return;
        foreach (Patch p in list)
        {
            if (!IsOurs(p)) continue;
            ours = true;
            if (rewrite) weRewrite = true;
            MethodInfo pm = p.PatchMethod;
            if (prefix && pm != null && pm.ReturnType == typeof(bool)) weSkip = true;
            string n = Friendly(pm != null && pm.DeclaringType != null ? pm.DeclaringType.Name : "");
            if (n.Length > 0 && !names.Contains(n)) names.Add(n);
        }
    }

    /// <summary>
    /// Groups foreign patches by the full name of their assembly, falling back to the patch owner
    /// and then to "?". Slot 0 records a transpiler and slot 1 a bool-returning prefix.
    /// </summary>
    private static void Collect(IEnumerable<Patch> list, bool rewrite, bool prefix, Dictionary<string, bool[]> others, Dictionary<string, Assembly> asm)
    {
        if (list == null) return;
        foreach (Patch p in list)
        {
            if (p == null || IsOurs(p)) continue;
            MethodInfo pm = p.PatchMethod;
            Assembly a = pm != null && pm.DeclaringType != null ? pm.DeclaringType.Assembly : null;
            string key = a != null ? a.FullName : (p.owner ?? "?");
            bool[] r;
            if (!others.TryGetValue(key, out r)) { r = new bool[2]; others[key] = r; asm[key] = a; }
            if (rewrite) r[0] = true;
            else if (prefix && pm != null && pm.ReturnType == typeof(bool)) r[1] = true;
        }
    }

    // The mod's name from its metadata, where it's loaded as a plugin
    private static ModEntry Describe(string key, Assembly a)
    {
        // Matches the first loaded plugin whose instance type lives in the given assembly. If none
        // matches, or the lookup throws, only the name and file are filled in from the assembly or
        // the key.
        ModEntry e = new ModEntry();
        try
        {
            foreach (KeyValuePair<string, PluginInfo> kv in Chainloader.PluginInfos)
            {
                PluginInfo p = kv.Value;
                if (p == null) continue;
                if (p.Instance == null || a == null || p.Instance.GetType().Assembly != a) continue;
                e.Name = p.Metadata != null ? p.Metadata.Name : kv.Key;
                e.Guid = kv.Key ?? "";
                e.SameSlots = ExtraSlots.IsKnownSlotMod(e.Guid);
                // A mod using the same slots starts at High before any shared method is rated.
                if (e.SameSlots) e.Risk = High;
                // Mods known to work alongside ours
                e.Compatible = !e.SameSlots && (e.Guid == "randyknapp.mods.epicloot" || e.Guid == "vapok.mods.adventurebackpacks" || e.Guid == "com.gargantua.eldenheim");
                e.Version = p.Metadata != null && p.Metadata.Version != null ? p.Metadata.Version.ToString() : "";
                e.File = string.IsNullOrEmpty(p.Location) ? "" : Path.GetFileName(p.Location);
                return e;
            }
        }
        catch { }
        e.Name = a != null ? a.GetName().Name : key;
        try { e.File = a != null && !string.IsNullOrEmpty(a.Location) ? Path.GetFileName(a.Location) : ""; } catch { e.File = ""; }
        return e;
    }

    // A patch class name carries the target's name: "InventoryGuiUpdatePatches"
    // is a patch of InventoryGui.Update, so show it as one
    internal static string Friendly(string typeName)
    {
        // Keeps only the part after the last '+', which Harmony's type names use for nested
        // classes. It then drops a trailing "Patches" (7 characters) or "Patch" (5 characters) and
        // splits the rest into words, so "Outer+TombStoneTakePatch" becomes "Tomb Stone Take".
        if (string.IsNullOrEmpty(typeName)) return "";
        int n = typeName.LastIndexOf('+');
        if (n >= 0) typeName = typeName.Substring(n + 1);
        if (typeName.EndsWith("Patches", StringComparison.Ordinal)) typeName = typeName.Substring(0, typeName.Length - 7);
        else if (typeName.EndsWith("Patch", StringComparison.Ordinal)) typeName = typeName.Substring(0, typeName.Length - 5);
        return Camel.Replace(typeName, " ").Trim();
    }

    private static string Join(List<string> names)
    {
        // With no names it returns "?"; one or two names are joined with commas; five names give
        // "A, B +3".
        if (names.Count == 0) return "?";
        if (names.Count <= 2) return string.Join(", ", names.ToArray());
        return names[0] + ", " + names[1] + " +" + (names.Count - 2);
    }
}
