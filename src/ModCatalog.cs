/*
 * Groups the creatures, items and build pieces held by the live ZNetScene and ObjectDB under the
 * mod that supplied them, and answers lookups by group id or by prefab name. Two Harmony prefixes
 * on the Awake methods snapshot the first prefab and item lists as the baseline for deciding what
 * is Valheim's. Groups builds lazily: owner maps are read by reflection from Jotunn's registry and
 * from Piece/Item/Creature Manager lists in each BepInEx plugin assembly, then every listed prefab
 * is routed through Pick. The result is cached per scene instance and item count, and OriginOf
 * keeps its own name-to-label map tied to that same list instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Knows which mod every creature, item and build piece belongs to. Only catalogues content
    // already in the local ObjectDB and ZNetScene, with vanilla content frozen the moment
    // Valheim finishes building it and every mod mapped back to its GUID through Jotunn's
    // registry and through the Piece/Item/Creature Managers' own lists.
    internal static class ModCatalog
    {
        /// <summary>
        /// Reserved group ids for the baseline group and the catch-all group. Build seeds both into
        /// byId before any mod group exists, and OriginOf skips the first and relabels the second.
        /// </summary>
        internal const string VanillaId = "vanilla";
        internal const string OtherId = "other";

        // Valheim's prefabs and items, captured the first time the scene/database wake up.
        private static readonly HashSet<string> VanillaPrefabs = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Kept apart from the prefab set because the item snapshot can be refused and retried
        /// independently. IsVanilla accepts a name found in either set.
        /// </summary>
        private static readonly HashSet<string> VanillaItems = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Set once a snapshot has been stored and never cleared in this class, so the baseline
        /// survives scene reloads.
        /// </summary>
        private static bool _vanillaPrefabsTaken;
        private static bool _vanillaItemsTaken;

        /// <summary>
        /// Cached result of Build. _builtFor and _builtItems are the key Groups compares before
        /// reusing it.
        /// </summary>
        private static List<ModGroup> _groups;
        private static ZNetScene _builtFor;
        /// <summary>
        /// -1 is also the count Groups records when ObjectDB is missing, so the first build's key
        /// covers that case too.
        /// </summary>
        private static int _builtItems = -1;
        /// <summary>
        /// Prefab name to display label, derived from _originFor; that list is compared by
        /// reference, so any rebuild in Groups invalidates this map.
        /// </summary>
        private static Dictionary<string, string> _origin;
        private static List<ModGroup> _originFor;
        /// <summary>
        /// Prefab name to the exact GameObject registered through MarkOwn; a later registration
        /// under the same name replaces the earlier one.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Own = new Dictionary<string, GameObject>(StringComparer.Ordinal);

        // The vanilla prefab set, frozen from the first prefab list we see.
        internal static void TakeVanillaPrefabs(ZNetScene scene)
        {
            // Leaving the flag unset on a null scene or list lets a later Awake still take the
            // snapshot.
            if (_vanillaPrefabsTaken || scene == null || scene.m_prefabs == null)
            {
                return;
            }

            // Only the first list seen. It is what Valheim installed at boot; taking it later
            // would add whatever a plugin added.
            _vanillaPrefabsTaken = true;

            // Networked and non-networked prefabs both go into one name set; null slots are
            // skipped.
            for (int i = 0; i < scene.m_prefabs.Count; i++)
            {
                if (scene.m_prefabs[i] != null)
                {
                    VanillaPrefabs.Add(scene.m_prefabs[i].name);
                }
            }

            if (scene.m_nonNetViewPrefabs != null)
            {
                for (int i = 0; i < scene.m_nonNetViewPrefabs.Count; i++)
                {
                    if (scene.m_nonNetViewPrefabs[i] != null)
                    {
                        VanillaPrefabs.Add(scene.m_nonNetViewPrefabs[i].name);
                    }
                }
            }
        }

        // Same, for the item database.
        internal static void TakeVanillaItems(ObjectDB db)
        {
            // Same retry rule as the prefab snapshot: null inputs leave the flag unset.
            if (_vanillaItemsTaken || db == null || db.m_items == null)
            {
                return;
            }

            // A development scene ships without most of the game's items; freezing that thin a
            // list as "vanilla" would rule Valheim's own content out of it on every real run.
            if (db.m_items.Count < 50)
            {
                return;
            }

            _vanillaItemsTaken = true;

            for (int i = 0; i < db.m_items.Count; i++)
            {
                if (db.m_items[i] != null)
                {
                    VanillaItems.Add(db.m_items[i].name);
                }
            }
        }

        // Whether a prefab is part of Valheim's own captured content.
        internal static bool IsVanilla(string prefab)
        {
            // A null name is never vanilla. Before any snapshot both sets are empty, so every name
            // returns false.
            return prefab != null && (VanillaPrefabs.Contains(prefab) || VanillaItems.Contains(prefab));
        }

        // Every source of content, grouped by the mod that owns it. Rebuilt only when the scene
        // changes or the item database changes size (catches a mod that registered late).
        internal static List<ModGroup> Groups()
        {
            // The cache key is the scene instance plus the item count; a missing database counts
            // as -1.
            ZNetScene scene = ZNetScene.instance;
            ObjectDB db = ObjectDB.instance;
            int count = db != null && db.m_items != null ? db.m_items.Count : -1;

            // Example: same scene and 300 items reuses the list; a mod adding one item makes it
            // 301 and forces a rebuild. Swapping items without changing the count reuses the old
            // list.
            if (_groups != null && ReferenceEquals(scene, _builtFor) && count == _builtItems)
            {
                return _groups;
            }

            _builtFor = scene;
            _builtItems = count;
            _groups = Build(scene, db);
            return _groups;
        }

        /// <summary>
        /// Linear search with ordinal string equality on Id. Returns null when no group matches,
        /// including when Build produced an empty list.
        /// </summary>
        internal static ModGroup Find(string id)
        {
            List<ModGroup> groups = Groups();
            for (int i = 0; i < groups.Count; i++)
            {
                if (groups[i].Id == id)
                {
                    return groups[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first group in list order that lists the name in any category. The order is
        /// vanilla, then mods sorted by name, then the catch-all group. Null when nothing matches.
        /// </summary>
        internal static ModGroup GroupOf(string prefab)
        {
            List<ModGroup> groups = Groups();
            for (int i = 0; i < groups.Count; i++)
            {
                if (groups[i].Creatures.Contains(prefab) || groups[i].Items.Contains(prefab) || groups[i].Pieces.Contains(prefab))
                {
                    return groups[i];
                }
            }

            return null;
        }

        // Marks a prefab as built by this plugin, so it is listed under "Ultimate QOL" rather than
        // being attributed to whichever mod happens to ship under the same name.
        internal static void MarkOwn(GameObject prefab)
        {
            // A null prefab is ignored. Entries are keyed by name, so re-marking a name replaces
            // the stored object.
            if (prefab != null)
            {
                Own[prefab.name] = prefab;
            }
        }

        // The managing mod a prefab name is known to belong to, or null when nobody has claimed it.
        // Works for pieces and items, names only.
        internal static string OriginOf(string prefab)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return null;
            }

            // Only while this prefab is actually the one in the live scene.
            GameObject own;
            // The reference comparison makes the plugin's own label apply only while the scene's
            // prefab under that name is the marked object. If another object has taken the name,
            // lookup falls through to the groups.
            if (Own.TryGetValue(prefab, out own) && ZNetScene.instance != null && ZNetScene.instance.GetPrefab(prefab) == own)
            {
                return "Ultimate QOL";
            }

            List<ModGroup> groups = Groups();
            // The map is rebuilt whenever Groups hands back a different list instance, so it
            // follows every catalogue rebuild.
            if (!ReferenceEquals(groups, _originFor) || _origin == null)
            {
                Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
                for (int i = 0; i < groups.Count; i++)
                {
                    // Vanilla names are left out, so OriginOf returns null for them just as for
                    // unclaimed names.
                    if (groups[i].Id == VanillaId)
                    {
                        continue;
                    }

                    // The catch-all group has an empty Name, so its entries get a translated label
                    // instead.
                    string label = groups[i].Id == OtherId ? Translation.T("build_origin_other") : groups[i].Name;
                    for (int j = 0; j < groups[i].Pieces.Count; j++)
                    {
                        // Only pieces and items are mapped, not creatures. Assignment overwrites,
                        // so a name listed by two groups ends with the later group's label.
                        map[groups[i].Pieces[j]] = label;
                    }

                    for (int j = 0; j < groups[i].Items.Count; j++)
                    {
                        map[groups[i].Items[j]] = label;
                    }
                }

                _origin = map;
                _originFor = groups;
            }

            string found;
            // Null for names no non-vanilla group lists.
            return _origin.TryGetValue(prefab, out found) ? found : null;
        }

        // ---- discovery ----

        private static List<ModGroup> Build(ZNetScene scene, ObjectDB db)
        {
            List<ModGroup> result = new List<ModGroup>();
            // Without both objects the empty list is returned, and Groups caches it under the
            // current key until the scene or count changes.
            if (scene == null || db == null)
            {
                return result;
            }

            Dictionary<string, ModGroup> byId = new Dictionary<string, ModGroup>(StringComparer.Ordinal);
            // Both fallbacks exist from the start so Pick always has somewhere to put a prefab.
            // They are kept out of the sorted section and placed at the ends afterwards.
            ModGroup vanilla = new ModGroup { Id = VanillaId, Name = "Valheim" };
            ModGroup other = new ModGroup { Id = OtherId, Name = "" };
            byId[VanillaId] = vanilla;
            byId[OtherId] = other;

            // Prefab -> owning mod, taken from everywhere a mod keeps its own list.
            Dictionary<string, string> owner = JotunnOwners(byId);
            ManagerOwners(byId, owner);

            // Once Valheim's content has been captured, membership in that set decides what is
            // vanilla and anything else unowned goes under "other mods"; before that, unowned
            // content is counted as Valheim's.
            bool known = _vanillaPrefabsTaken || _vanillaItemsTaken;

            // Deduplicates names within one pass. It is cleared between passes, so the same name
            // can appear both as a creature and as an item.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);

            if (scene.m_prefabs != null)
            {
                for (int i = 0; i < scene.m_prefabs.Count; i++)
                {
                    GameObject prefab = scene.m_prefabs[i];
                    if (prefab == null || !seen.Add(prefab.name))
                    {
                        continue;
                    }

                    Character c = prefab.GetComponent<Character>();
                    // Only Character prefabs that are not Player and have a non-empty m_name are
                    // counted as creatures.
                    if (c == null || c is Player || string.IsNullOrEmpty(c.m_name))
                    {
                        continue;
                    }

                    Pick(prefab.name, owner, byId, vanilla, other, known).Creatures.Add(prefab.name);
                }
            }

            seen.Clear();
            if (db.m_items != null)
            {
                for (int i = 0; i < db.m_items.Count; i++)
                {
                    GameObject prefab = db.m_items[i];
                    if (prefab == null || !seen.Add(prefab.name))
                    {
                        continue;
                    }

                    ItemDrop drop = prefab.GetComponent<ItemDrop>();
                    // Items need an ItemDrop whose shared data carries a non-empty name; anything
                    // else in ObjectDB is skipped.
                    if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null || string.IsNullOrEmpty(drop.m_itemData.m_shared.m_name))
                    {
                        continue;
                    }

                    Pick(prefab.name, owner, byId, vanilla, other, known).Items.Add(prefab.name);
                }
            }

            seen.Clear();
            // Third pass: build pieces are found through the PieceTable hanging off an item's
            // shared data, not through the scene list.
            if (db.m_items != null)
            {
                for (int i = 0; i < db.m_items.Count; i++)
                {
                    GameObject holder = db.m_items[i];
                    ItemDrop drop = holder != null ? holder.GetComponent<ItemDrop>() : null;
                    if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                    {
                        continue;
                    }

                    PieceTable table = drop.m_itemData.m_shared.m_buildPieces;
                    if (table == null || table.m_pieces == null)
                    {
                        continue;
                    }

                    for (int j = 0; j < table.m_pieces.Count; j++)
                    {
                        GameObject prefab = table.m_pieces[j];
                        // The seen set spans every table, so a piece offered by two tables is
                        // counted once, from the first table that lists it.
                        if (prefab == null || !seen.Add(prefab.name) || prefab.GetComponent<Piece>() == null)
                        {
                            continue;
                        }

                        // A piece the scene does not know and no mod has claimed is counted as
                        // Valheim's.
                        bool vanillaPiece = scene.GetPrefab(prefab.name) == null && !owner.ContainsKey(prefab.name);
                        ModGroup group = vanillaPiece ? vanilla : Pick(prefab.name, owner, byId, vanilla, other, known);
                        group.Pieces.Add(prefab.name);
                    }
                }
            }

            // Mod groups can be created with nothing placed in them. Only those with a positive
            // Total are kept.
            foreach (KeyValuePair<string, ModGroup> pair in byId)
            {
                if (pair.Value == vanilla || pair.Value == other || pair.Value.Total <= 0)
                {
                    continue;
                }

                result.Add(pair.Value);
            }

            // Mod groups are sorted case-insensitively by display name. List.Sort is not stable,
            // so two groups with equal names may come out in either order.
            result.Sort(delegate(ModGroup a, ModGroup b) { return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); });
            // Valheim goes first and the catch-all group last, each only when it holds something.
            if (vanilla.Total > 0)
            {
                result.Insert(0, vanilla);
            }

            if (other.Total > 0)
            {
                result.Add(other);
            }

            return result;
        }

        private static ModGroup Pick(string prefab, Dictionary<string, string> owner, Dictionary<string, ModGroup> byId, ModGroup vanilla, ModGroup other, bool known)
        {
            string id;
            ModGroup group;
            // A claimed name goes to its mod's group. Both owner readers add the group before
            // recording a claim, so this lookup normally succeeds.
            if (owner.TryGetValue(prefab, out id) && byId.TryGetValue(id, out group))
            {
                return group;
            }

            // Unclaimed names go to Valheim until a snapshot exists. After that they go to Valheim
            // only if the snapshot lists them. Example: known is true and "X" is in neither set,
            // so "X" goes to the catch-all group.
            return !known || IsVanilla(prefab) ? vanilla : other;
        }

        // Prefab name -> owning GUID, read out of Jotunn's registry through reflection so no hard
        // dependency on Jotunn is needed. Every enumerable public member of a registered mod is
        // searched for prefabs.
        private static Dictionary<string, string> JotunnOwners(Dictionary<string, ModGroup> byId)
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);

            try
            {
                // When the type does not resolve, Jotunn is treated as absent and an empty map
                // comes back.
                Type registry = AccessTools.TypeByName("Jotunn.Utils.ModRegistry");
                if (registry == null)
                {
                    return map;
                }

                MethodInfo getMods = null;
                // Takes the first public static method named GetMods whose return type is
                // enumerable, whatever its parameters.
                foreach (MethodInfo candidate in registry.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    if (candidate.Name == "GetMods" && typeof(IEnumerable).IsAssignableFrom(candidate.ReturnType))
                    {
                        getMods = candidate;
                        break;
                    }
                }

                if (getMods == null)
                {
                    return map;
                }

                ParameterInfo[] ps = getMods.GetParameters();
                object[] args = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                {
                    // Each argument is the parameter's declared default when it has one. Otherwise
                    // a bool gets true and anything else gets null.
                    args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : (ps[i].ParameterType == typeof(bool) ? (object)true : null);
                }

                IEnumerable mods = getMods.Invoke(null, args) as IEnumerable;
                if (mods == null)
                {
                    return map;
                }

                int modCount = 0;
                foreach (object mod in mods)
                {
                    // Past 2000 mods, the remaining entries are still enumerated but ignored.
                    if (mod == null || ++modCount > 2000)
                    {
                        continue;
                    }

                    // The GUID comes from a property or field named GUID or Guid. The display name
                    // falls back to the GUID.
                    string guid = Text(mod, "GUID") ?? Text(mod, "Guid");
                    string name = Text(mod, "Name") ?? guid;
                    // Mods with either fixed GUID are not grouped here, so their content falls
                    // through to Pick's fallback.
                    if (string.IsNullOrEmpty(guid) || guid == "com.jotunn.jotunn" || guid == "Cynotix.UltimateQOL")
                    {
                        continue;
                    }

                    ModGroup group;
                    // A group is created even if no prefab is found for it later; Build drops it
                    // while its Total stays zero.
                    if (!byId.TryGetValue(guid, out group))
                    {
                        group = new ModGroup { Id = guid, Name = name };
                        byId[guid] = group;
                    }

                    // Every public member value is tried as a container. Strings are excluded
                    // because they enumerate as characters.
                    foreach (object container in Members(mod))
                    {
                        IEnumerable items = container as IEnumerable;
                        if (items == null || container is string)
                        {
                            continue;
                        }

                        int guard = 0;
                        foreach (object entry in items)
                        {
                            if (entry == null)
                            {
                                // A null entry ends that container's scan, and more than 5000
                                // entries stop it too.
                                break;
                            }

                            if (++guard > 5000)
                            {
                                break;
                            }

                            GameObject prefab = Prefab(entry);
                            // The first mod to claim a name keeps it; later mods listing the same
                            // name are ignored.
                            if (prefab == null || map.ContainsKey(prefab.name))
                            {
                                continue;
                            }

                            map[prefab.name] = guid;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Entries gathered before the exception stay in the returned map.
                ErrorGuards.Once("mm:jotunn", "Mod Manager: could not read the Jotunn registry (" + ex.Message + "); its content is listed under other mods.");
            }

            return map;
        }

        // Pieces, items and creatures registered through the Piece/Item/Creature Managers bundled
        // into a plugin's own assembly.
        private static void ManagerOwners(Dictionary<string, ModGroup> byId, Dictionary<string, string> map)
        {
            try
            {
                // Fully qualified names looked up inside each plugin's own assembly, since every
                // plugin bundles its own copy.
                string[] types = { "PieceManager.BuildPiece", "ItemManager.Item", "CreatureManager.Creature" };

                foreach (KeyValuePair<string, PluginInfo> pair in Chainloader.PluginInfos)
                {
                    PluginInfo info = pair.Value;
                    if (info == null || info.Instance == null || info.Metadata == null)
                    {
                        continue;
                    }

                    string guid = info.Metadata.GUID;
                    if (string.IsNullOrEmpty(guid) || guid == "Cynotix.UltimateQOL" || guid == "com.jotunn.jotunn")
                    {
                        continue;
                    }

                    // The manager types are searched in the assembly that defines the plugin's
                    // instance type.
                    Assembly assembly = info.Instance.GetType().Assembly;
                    for (int t = 0; t < types.Length; t++)
                    {
                        Type managerType = assembly.GetType(types[t], false);
                        if (managerType == null)
                        {
                            continue;
                        }

                        foreach (FieldInfo field in managerType.GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic))
                        {
                            // Only static fields, public or private, whose type is a constructed
                            // List<T> are read.
                            if (!field.FieldType.IsGenericType || field.FieldType.GetGenericTypeDefinition() != typeof(List<>))
                            {
                                continue;
                            }

                            IEnumerable items = null;
                            try
                            {
                                // A field that throws on read is treated as having no list.
                                items = field.GetValue(null) as IEnumerable;
                            }
                            catch
                            {
                            }

                            if (items == null)
                            {
                                continue;
                            }

                            int guard = 0;
                            foreach (object entry in items)
                            {
                                if (entry == null)
                                {
                                    break;
                                }

                                if (++guard > 5000)
                                {
                                    break;
                                }

                                GameObject prefab = Prefab(entry);
                                if (prefab == null || map.ContainsKey(prefab.name))
                                {
                                    continue;
                                }

                                ModGroup group;
                                // Unlike the Jotunn path, a group is created here only once a new
                                // name is actually claimed. Its name falls back to the GUID when
                                // metadata has none.
                                if (!byId.TryGetValue(guid, out group))
                                {
                                    group = new ModGroup { Id = guid, Name = string.IsNullOrEmpty(info.Metadata.Name) ? guid : info.Metadata.Name };
                                    byId[guid] = group;
                                }

                                // Names already claimed by Jotunn or by an earlier plugin keep
                                // their owner.
                                map[prefab.name] = guid;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Claims recorded before the failure stay in the shared map.
                ErrorGuards.Once("mm:managers", "Mod Manager: could not read the Piece/Item Manager lists (" + ex.Message + "); their content is listed under other mods.");
            }
        }

        /// <summary>
        /// Tries a non-indexed instance property first, then a field, public or not, and returns
        /// the value's ToString. A missing member, a null value or any exception yields null.
        /// </summary>
        private static string Text(object o, string member)
        {
            try
            {
                Type t = o.GetType();
                PropertyInfo property = t.GetProperty(member, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (property != null && property.GetIndexParameters().Length == 0)
                {
                    object value = property.GetValue(o, null);
                    return value != null ? value.ToString() : null;
                }

                FieldInfo field = t.GetField(member, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null)
                {
                    object value = field.GetValue(o);
                    return value != null ? value.ToString() : null;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Collects the values of public instance fields and readable non-indexed properties.
        /// Members that throw are skipped, and null values are kept for the caller to filter.
        /// </summary>
        private static IEnumerable<object> Members(object o)
        {
            Type t = o.GetType();
            List<object> values = new List<object>();

            foreach (FieldInfo field in t.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                try
                {
                    values.Add(field.GetValue(o));
                }
                catch
                {
                }
            }

            foreach (PropertyInfo property in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                try
                {
                    if (property.GetIndexParameters().Length == 0 && property.CanRead)
                    {
                        values.Add(property.GetValue(o, null));
                    }
                }
                catch
                {
                }
            }

            return values;
        }

        // The entry itself when it is a GameObject, otherwise the first non-null public
        // GameObject property or field of the wrapper.
        private static GameObject Prefab(object entry)
        {
            GameObject direct = entry as GameObject;
            if (direct != null)
            {
                return direct;
            }

            Type t = entry.GetType();
            try
            {
                foreach (PropertyInfo property in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (property.PropertyType != typeof(GameObject) || property.GetIndexParameters().Length != 0)
                    {
                        continue;
                    }

                    GameObject value = property.GetValue(entry, null) as GameObject;
                    if (value != null)
                    {
                        return value;
                    }
                }

                foreach (FieldInfo field in t.GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (field.FieldType != typeof(GameObject))
                    {
                        continue;
                    }

                    GameObject value = field.GetValue(entry) as GameObject;
                    if (value != null)
                    {
                        return value;
                    }
                }
            }
            catch
            {
            }

            return null;
        }
    }

    // Freeze Valheim's own content as soon as the scene and the database wake up.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ModCatalogScenePatch
    {
        /// <summary>
        /// The prefix runs before ZNetScene.Awake's own body, and exceptions are caught so a failed
        /// snapshot does not reach Awake.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static void Prefix(ZNetScene __instance)
        {
            try
            {
                ModCatalog.TakeVanillaPrefabs(__instance);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Same hook for ObjectDB; TakeVanillaItems may refuse a short list, and a later Awake retries.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ModCatalogItemsPatch
    {
        [HarmonyPriority(Priority.High)]
        private static void Prefix(ObjectDB __instance)
        {
            try
            {
                ModCatalog.TakeVanillaItems(__instance);
            }
            catch
            {
            }
        }
    }
}
