/*
 * Builds the mod's configuration model: each station, device and animal gets a numbered config
 * section of bound settings plus entries in the lookup tables that game hooks query at runtime.
 * Stations, devices and hardcoded animals are numbered from the counts already registered, so the
 * order of the Add calls fixes the section names. Once the game's prefab registry exists,
 * DiscoverAnimals lists tameable-looking creatures for the panel, SyncExtra turns the
 * comma-separated Extra list into live animal entries, and ResolveGameNames attaches prefab names
 * to stations and cooking pieces known only by their in-game name. Server-synchronized settings
 * and personal ones differ only by description tag, section and the LocalOnly flag.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace UltimateQOL
{
    // Every setting of the mod and the list of managed buildings.
    internal static partial class Cfg
    {
        /// <summary>
        /// Creates a station definition, binds its settings and indexes it by prefab and, when
        /// given, by in-game name. Settings are created only for the features the flags request, so
        /// a station without ore, fuel or output simply leaves those fields unset.
        /// </summary>
        private static void AddStation(string id, string prefab, string nameKey, bool ore, bool fuel, bool output,
            string fixedSection = null, string gameName = null)
        {
            var st = new StationDef { Id = id, Prefab = prefab, NameKey = nameKey, HasOutput = output, GameName = gameName };
            // Without a fixed section the number continues from the stations already added: with
            // three stations registered, the next one gets "7 - Station Id". Changing the call
            // order therefore renames config sections.
            string section = fixedSection ?? (4 + Stations.Count).ToString(System.Globalization.CultureInfo.InvariantCulture);
            string sec = section + " - Station " + id;
            // Every setting below is bound in the same section, so their keys only need to be
            // unique within one station.
            st.Enabled = Bool(sec, "Automation", false, "st_enabled",
                "Automatic input/output for this station type. Off keeps vanilla behavior.");
            if (ore)
                st.MaxOre = Int(sec, "MaxOre", 0, 0, 100, "st_max_ore", "",
                    "0-100. 0 = the game's own capacity (the station keeps being filled to it). Higher raises the cap; the station is kept filled up to this amount from nearby containers.");
            if (fuel)
                st.MaxFuel = Int(sec, "MaxFuel", 0, 0, 100, "st_max_fuel", "",
                    "0-100. 0 = the game's own capacity (still kept filled). Fuel is refilled up to this amount when it drops to 10% of it (fixed).");
            st.Range = Float(sec, "Range", 10f, 1f, 50f, "st_range", "m",
                "Distance (meters) in which this station looks for containers to take input/fuel from and store products into. Never searches the ground.");
            if (output)
            {
                st.StoreOutput = Bool(sec, "StoreOutput", false, "st_store",
                    "Finished products go to a nearby container that already holds the same item first, then to any container with room. If none has room, the product drops normally.");
                st.Speed = Int(sec, "ProductionSpeed", 100, 1, 200, "st_speed", "%",
                    "100% = vanilla time. Effective time = vanilla x (100 / speed). Only time changes: never output, ore or fuel use.");
                st.ShowTime = Bool(sec, "ShowProductionTime", false, "st_showtime",
                    "Shows the remaining time of the current cycle in the station's hover text. Information only.");
            }

            // The windmill option is also copied to a static field so wind hooks can read it
            // without looking the station up.
            if (id == "Windmill")
            {
                st.IgnoreWind = Bool(sec, "IgnoreWind", false, "st_ignore_wind",
                    "The windmill always works at the game's maximum power (1.0), ignoring wind and roof cover. Works even with automation off.");
                IgnoreWind = st.IgnoreWind;
            }

            // Likewise mirrored to a static field for the hot tub fuel hooks.
            if (id == "HotTub")
            {
                st.InfiniteFuel = Bool(sec, "InfiniteFuel", false, "st_hottub_infinite",
                    "Hot tubs built by players never need wood: they stay full and keep working. You can still turn them on and off as usual. While this is on, the automation of this page is not needed and is greyed out; turn it off to let the automation take wood from nearby chests instead. Off = the game's normal use. Default: off.");
                HotTubInfinite = st.InfiniteFuel;
            }

            // Stations identified by the game's own name may have no prefab yet; ResolveGameNames
            // fills the prefab later by matching this name.
            if (gameName != null)
            {
                st.OnlyDeepNorth = Bool(sec, "OnlyInDeepNorth", false, "dn_only",
                    "When on, this station can only be built in the Deep North biome (the build ghost turns red elsewhere). Stations already built are never touched. Off keeps vanilla behavior.");
                // A later station with the same game name replaces this entry in the name lookup,
                // while both stay in the Stations list.
                StationByGameName[gameName] = st;
            }
            Stations.Add(st);
            // An empty prefab is not indexed, which keeps name-only stations out of the prefab
            // lookup until ResolveGameNames finds one.
            if (!string.IsNullOrEmpty(prefab))
                StationByPrefab[prefab] = st;
        }

        /// <summary>
        /// Creates an animal definition with its settings and registers it in the animal list and
        /// the prefab lookup. Returns the new definition so SyncExtra can set the fields that come
        /// from the creature prefab.
        /// </summary>
        private static AnimalDef AddAnimal(string id, string prefab, string nameKey, string icon, string young,
            bool isExtra = false, bool canBreed = true, bool native = true)
        {
            var def = new AnimalDef { Id = id, Prefab = prefab, Young = young, NameKey = nameKey, IconPrefab = icon,
                Extra = isExtra, CanBreed = canBreed, Native = native };
            // Extra creatures all use section number 90 and are told apart by id; hardcoded
            // animals continue the running count after stations and devices, for example 10
            // stations, 8 devices and 2 animals give "24 - Animal Id". Stations and devices must
            // therefore be added before the hardcoded animals.
            string sec = (isExtra ? 90 : 4 + Stations.Count + Devices.Count + Animals.Count)
                .ToString(System.Globalization.CultureInfo.InvariantCulture) + " - Animal " + id;

            // Taming experiment: only for creatures without the tame AI.
            if (isExtra && !native)
                def.AllowTame = Bool(sec, "AllowTaming", false, "an_allow_tame",
                    "EXPERIMENTAL. This creature cannot be tamed in the vanilla game. When on (and at least one food is chosen) it can be tamed with that food. Creatures already in the world change after the world is reloaded.");

            // The food list exists only for extra creatures; hardcoded animals always keep their
            // own food.
            if (isExtra)
                def.Foods = Text(sec, "Foods", "", "an_foods",
                    "Up to 3 food item prefab names (comma separated) this creature eats. Normally chosen with the panel. Empty = the creature's own food (vanilla).");
            def.Feed = Bool(sec, "FeedFromContainers", false, "an_feed",
                "Tamed animals of this kind eat from nearby containers when their food is inside. Checked every 2 minutes (fixed), shortly before the animal would get hungry.");
            def.FeedRange = Float(sec, "FeedRange", 20f, 1f, 50f, "an_feed_range", "m",
                "Distance (meters) around each animal in which containers are searched for its food. Default 20. Range 1-50.");
            def.TameSpeed = Int(sec, "TamingSpeed", 100, 1, 500, "an_tame_speed", "%",
                "100% = vanilla. Effective taming time = vanilla x (100 / speed). Not used by creatures without AI (those are tamed by meals from containers).");
            def.FoodSpeed = Int(sec, "FoodDuration", 100, 1, 500, "an_food_speed", "%",
                "100% = vanilla. How long one meal keeps the animal fed: vanilla x (speed / 100). Higher = hungry later.");
            // Growth speed is bound only when the creature names a young prefab, so adults without
            // offspring get no growth setting.
            if (young != null)
                def.GrowSpeed = Int(sec, "GrowthSpeed", 100, 1, 500, "an_grow_speed", "%",
                    "100% = vanilla. Effective time for the young animal to grow up = vanilla x (100 / speed).");
            // Egg hatching is offered only to these two hardcoded animals, matched by id.
            if (!isExtra && (id == "Chicken" || id == "Asksvin"))
                def.EggSpeed = Int(sec, "EggHatchSpeed", 100, 1, 500, "an_egg_speed", "%",
                    "100% = vanilla. Effective time for the egg to hatch = vanilla x (100 / speed).");

            // Breeding (experiment for extras that cannot breed in vanilla).
            if (isExtra && !native)
                def.AllowBreed = Bool(sec, "AllowBreeding", false, "an_allow_breed",
                    "EXPERIMENTAL. Tamed creatures of this kind may breed with each other (the baby is the same creature). Only used when taming is allowed.");
            // BlockBreeding is bound only while AllowBreed is still null, which means only when
            // the AllowBreeding option above was not created, that is for native or hardcoded
            // breeders.
            if (canBreed && def.AllowBreed == null)
                def.BlockBreed = Bool(sec, "BlockBreeding", false, "an_block_breed",
                    "On: tamed animals of this kind do not breed (no love, no pregnancy, no babies). Animals already there stay, nothing is removed; a pregnant animal waits and gives birth only if this is turned off again. Off = vanilla. Default: off.");
            // The pregnancy and population-limit settings are skipped entirely for creatures that
            // cannot breed.
            if (canBreed)
            {
                def.SkipPregnancy = Bool(sec, "NoPregnancyTime", false, "an_skip_pregnancy",
                    "Removes the pregnancy time: the baby is born at the next breeding update after the animal becomes pregnant.");
                def.NoCrowd = Bool(sec, "NoCrowdProtection", false, "an_no_crowd",
                    "Disables the game's rule that stops breeding when there are too many creatures close to the couple. Use the limits below instead.");
                def.MaxServer = Int(sec, "MaxInServer", 0, 0, 1000, "an_max_server", "",
                    "Maximum tamed animals of this kind (young included) in the whole world. 0 = no limit. Births wait while the limit is reached; nothing is removed.");
                def.MaxRange = Int(sec, "MaxInRange", 0, 0, 200, "an_max_range", "",
                    "Maximum tamed animals of this kind (young included) within the limit range of the couple. 0 = no limit. Births wait while the limit is reached.");
                def.LimitRange = Float(sec, "LimitRange", 40f, 5f, 100f, "an_limit_range", "m",
                    "Distance (meters) around the couple used by the per-range limit. Default 40. Range 5-100.");
            }

            // The prefab lookup is overwritten on a duplicate prefab, while the list keeps both
            // definitions.
            Animals.Add(def);
            AnimalByPrefab[prefab] = def;
            return def;
        }

        /// <summary>
        /// Picks the panel title: the localized creature name when it resolves, otherwise the
        /// prefab name. A result that is empty or still starts with '$' is an untranslated token
        /// and falls back to go.name.
        /// </summary>
        private static string TitleOf(GameObject go)
        {
            string title = go.name;
            var ch = go.GetComponent<Character>();
            if (ch != null && !string.IsNullOrEmpty(ch.m_name))
            {
                string loc = GameAccess.Localize(ch.m_name);
                if (!string.IsNullOrEmpty(loc) && loc[0] != '$') title = loc;
            }
            return title;
        }

        /// <summary>
        /// Accepts any networked, AI-driven character that is not the player. Native means the
        /// prefab already has the tame component; creatures without it are reported as able to
        /// breed, since their breeding is added by the experimental options.
        /// </summary>
        private static bool IsCandidate(GameObject go, out bool canBreed, out bool native)
        {
            canBreed = false; native = false;
            if (go == null) return false;
            if (go.GetComponent<Character>() == null || go.GetComponent<Player>() != null) return false;
            // Both an AI and a ZNetView are required, so static characters and objects that are
            // not synchronized never appear as candidates.
            if (go.GetComponent<BaseAI>() == null || go.GetComponent<ZNetView>() == null) return false;
            native = go.GetComponent<Tameable>() != null;
            canBreed = go.GetComponent<Procreation>() != null || !native;
            return true;
        }

        // Scans the prefab registry for creatures that can be added to the panel.
        internal static void DiscoverAnimals(ZNetScene scene)
        {
            // The candidate list is rebuilt from scratch on every call.
            Candidates.Clear();
            if (scene != null && scene.m_prefabs != null)
            {
                for (int i = 0; i < scene.m_prefabs.Count; i++)
                {
                    GameObject go = scene.m_prefabs[i];
                    bool cb, nv;
                    if (!IsCandidate(go, out cb, out nv)) continue;
                    AnimalDef known;
                    // Hardcoded animals are already on the panel and are skipped; for extras that
                    // already exist, the stored Native and CanBreed flags override the values just
                    // read from the prefab.
                    if (AnimalByPrefab.TryGetValue(go.name, out known))
                    {
                        if (!known.Extra) continue; // hardcoded: already in the panel
                        nv = known.Native; cb = known.CanBreed;
                    }
                    // NoAI marks creatures without MonsterAI, which the settings text says are
                    // tamed by meals from containers rather than by the tame AI.
                    Candidates.Add(new AnimalCandidate { Prefab = go.name, Title = TitleOf(go),
                        CanBreed = cb, Native = nv, NoAI = go.GetComponent<MonsterAI>() == null });
                }
                // Sorted by title, ignoring case, so the panel lists creatures alphabetically by
                // the name the player sees.
                Candidates.Sort(delegate(AnimalCandidate x, AnimalCandidate y)
                    { return string.Compare(x.Title, y.Title, StringComparison.OrdinalIgnoreCase); });
            }
            // Runs even when the scene is not available; SyncExtra then returns without changes.
            SyncExtra();
            ConfigPanel.MarkAnimalPagesDirty();
        }

        /// <summary>
        /// Parses the comma-separated Extra list: entries are trimmed, empty and duplicate ones
        /// dropped, and at most 40 are kept. For example "Boar, Wolf,,Boar" gives Boar and Wolf.
        /// </summary>
        internal static List<string> ExtraNames(string text)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(text)) return list;
            string[] parts = text.Split(',');
            for (int i = 0; i < parts.Length && list.Count < 40; i++)
            {
                string p = parts[i].Trim();
                if (p.Length > 0 && !list.Contains(p)) list.Add(p);
            }
            return list;
        }

        // Aligns Active flags and dynamic entries with the Extra list.
        // Returns true when anything changed.
        internal static bool SyncExtra()
        {
            // Needs the live prefab registry to build new entries, so nothing happens before the
            // scene exists or before the Extra setting is bound.
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || AnimalExtra == null) return false;
            // Effective is the value this code acts on for the Extra setting, read here as the
            // comma-separated list.
            var names = ExtraNames((string)AnimalExtra.Effective);
            bool changed = false, added = false;
            // First pass: each existing extra creature becomes Active exactly when its prefab is
            // still in the list; removed names are deactivated, never deleted.
            for (int i = 0; i < Animals.Count; i++)
            {
                AnimalDef d = Animals[i];
                if (!d.Extra) continue;
                bool want = names.Contains(d.Prefab);
                if (d.Active != want) { d.Active = want; changed = true; }
            }
            // Second pass: names not yet known get a new definition. Names that already belong to
            // any animal, hardcoded or extra, are skipped, as are names whose prefab is missing or
            // fails IsCandidate.
            for (int i = 0; i < names.Count; i++)
            {
                AnimalDef known;
                if (AnimalByPrefab.TryGetValue(names[i], out known)) continue;
                GameObject go = scene.GetPrefab(names[i]);
                bool cb, nv;
                if (!IsCandidate(go, out cb, out nv)) continue;
                string id = SafeId(go.name);
                int n = 2;
                // Ids must be unique across all animals: if "Deer" is taken the loop tries
                // "Deer_2", then "Deer_3", and so on.
                while (IdTaken(id)) { id = SafeId(go.name) + "_" + n.ToString(System.Globalization.CultureInfo.InvariantCulture); n++; }
                var proc = go.GetComponent<Procreation>();
                // The trophy prefab is used as the icon, and the young prefab comes from the
                // creature's offspring when it has Procreation.
                AnimalDef def = AddAnimal(id, go.name, TitleOf(go), "Trophy" + go.name,
                    proc != null && proc.m_offspring != null ? proc.m_offspring.name : null, true, cb, nv);
                def.NoAI = go.GetComponent<MonsterAI>() == null;
                FillIconAlt(def, go); // the alternative image source for this dynamic creature
                changed = true; added = true;
            }
            // Every extra creature, active or not, has its settings applied to its prefab again
            // after the list changes.
            for (int i = 0; i < Animals.Count; i++)
                if (Animals[i].Extra) AnimalSystem.ApplyPrefab(Animals[i]);
            // Adding creatures announces them to the sync layer; a change only in Active flags
            // just refreshes the panel.
            if (added) ConfigSync.SendHello();
            if (changed) ConfigPanel.MarkAnimalPagesDirty();
            return changed;
        }

        /// <summary>
        /// Collects other prefab names that can serve as this creature's image: its drop items
        /// first, then the items its AI consumes. Any exception is swallowed, so the list may stay
        /// partly filled and the creature is still added.
        /// </summary>
        private static void FillIconAlt(AnimalDef def, GameObject go)
        {
            try
            {
                var drop = go.GetComponent<CharacterDrop>();
                if (drop != null && drop.m_drops != null)
                    for (int i = 0; i < drop.m_drops.Count; i++)
                        if (drop.m_drops[i] != null && drop.m_drops[i].m_prefab != null)
                            def.IconAlt.Add(drop.m_drops[i].m_prefab.name);
                var ai = go.GetComponent<MonsterAI>();
                if (ai != null && ai.m_consumeItems != null)
                    for (int i = 0; i < ai.m_consumeItems.Count; i++)
                        if (ai.m_consumeItems[i] != null)
                            def.IconAlt.Add(ai.m_consumeItems[i].gameObject.name);
            }
            catch { }
        }

        /// <summary>
        /// Linear scan over all animals, hardcoded and extra, comparing ids exactly.
        /// </summary>
        private static bool IdTaken(string id)
        {
            for (int i = 0; i < Animals.Count; i++)
                if (Animals[i].Id == id) return true;
            return false;
        }

        /// <summary>
        /// Replaces every character that is not a letter, digit or underscore with '_', so the id
        /// can be used in section names; "Deer-Young" becomes "Deer_Young".
        /// </summary>
        private static string SafeId(string name)
        {
            var sb = new System.Text.StringBuilder(name.Length);
            for (int i = 0; i < name.Length; i++)
                sb.Append(char.IsLetterOrDigit(name[i]) || name[i] == '_' ? name[i] : '_');
            return sb.ToString();
        }

        /// <summary>
        /// Returns the definition whether or not it is active; AnimalFor below adds the Active
        /// check.
        /// </summary>
        internal static AnimalDef AnimalAny(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return null;
            AnimalDef d;
            return AnimalByPrefab.TryGetValue(prefabName, out d) ? d : null;
        }

        // For spawn hooks: never returns a disabled animal (clean passthrough).
        internal static AnimalDef AnimalFor(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return null;
            AnimalDef d;
            // An inactive extra creature is treated the same as an unknown prefab, so callers fall
            // back to vanilla behavior.
            if (!AnimalByPrefab.TryGetValue(prefabName, out d) || !d.Active) return null;
            return d;
        }

        /// <summary>
        /// Creates a device definition, binds its settings and indexes it by kind, or for cooking
        /// devices by prefab or in-game name. Cooking devices are the only kind that can have
        /// several definitions at once.
        /// </summary>
        private static void AddDevice(DeviceKind kind, string id, string icon, string nameKey,
            bool fuel, bool ammo, bool fill, bool store, string fixedSection = null, string gameName = null)
        {
            var dev = new DeviceDef { Kind = kind, Id = id, IconPrefab = icon, NameKey = nameKey,
                IntroKey = nameKey + "_intro", GameName = gameName };
            // CookingIron and Oven use fixed section numbers 101 and 102; other devices continue
            // after the stations, e.g. 10 stations and 2 devices give "16 - Device Id".
            string section = fixedSection ?? (id == "CookingIron" ? "101" : id == "Oven" ? "102"
                : (4 + Stations.Count + Devices.Count).ToString(System.Globalization.CultureInfo.InvariantCulture));
            string sec = section + " - Device " + id;
            dev.Enabled = Bool(sec, "Automation", false, "dv_enabled",
                "Automation for every device of this type with nearby containers. Off keeps vanilla behavior.");
            // Torches and fires share the setting key but use separate text keys so the panel can
            // describe each kind.
            if (kind == DeviceKind.Torch)
                dev.InfiniteFuel = Bool(sec, "InfiniteFuel", false, "dv_infinite_fuel",
                    "Torches, braziers and other lights built by players burn forever without fuel. Works with automation on or off. Off uses vanilla fuel consumption.");
            else if (kind == DeviceKind.Fire)
                dev.InfiniteFuel = Bool(sec, "InfiniteFuel", false, "dv_infinite_fuel_fire",
                    "Campfires, hearths and other fires built by players burn forever without fuel. Works with automation on or off. Off uses vanilla fuel consumption.");
            if (fuel)
                dev.MaxFuel = Int(sec, "MaxFuel", 0, 0, 100, "dv_max_fuel", "",
                    "0-100. 0 = the device's own capacity (still kept filled). Fuel is refilled up to this amount when it drops to 10% of it (fixed).");
            // Only shield generators get a fuel capacity setting.
            if (kind == DeviceKind.Shield)
                dev.Capacity = Int(sec, "FuelCapacity", 0, 0, 100, "dv_shield_cap", "",
                    "How much fuel every shield generator holds. 0 = the game's capacity. A value under the game's keeps the game's. Works with automation on or off; with automation on, a higher Max fuel above still raises it.");
            if (kind == DeviceKind.Ballista)
                dev.Friendly = Bool(sec, "FriendlyBallistas", false, "dv_ballista_friendly",
                    "Ballistas never aim at players nor at tamed animals: only at wild creatures. Works with automation on or off. Off keeps vanilla behavior.");
            if (ammo)
                dev.MaxAmmo = Int(sec, "MaxAmmo", 0, 0, 100, "dv_max_ammo", "",
                    "0-100. 0 disables automatic ammo. Ammo is refilled up to this amount when it drops to 10% of it.");
            if (fill)
                dev.Fill = Bool(sec, "FillInput", true, "dv_fill",
                    "Puts ingredients from nearby containers into empty slots.");
            if (store)
                dev.StoreOutput = Bool(sec, "StoreOutput", true, "dv_store",
                    "Moves finished products into nearby containers (same item first, then any with room).");
            dev.Range = Float(sec, "Range", 10f, 1f, 50f, "dv_range", "m",
                "Distance (meters) in which this device looks for containers. Never searches the ground.");
            // Production speed and the time display are offered only to these four kinds, which
            // have a timed process.
            if (kind == DeviceKind.Cooking || kind == DeviceKind.Fermenter || kind == DeviceKind.Beehive || kind == DeviceKind.SapCollector)
                dev.Speed = Int(sec, "Speed", 100, 1, 500, "dv_speed", "%",
                    "100% = vanilla time. Effective time = vanilla x (100 / speed). Only time changes: never output or ingredients. Works even with automation off.");
            if (kind == DeviceKind.Cooking || kind == DeviceKind.Fermenter || kind == DeviceKind.Beehive || kind == DeviceKind.SapCollector)
                dev.ShowTime = Bool(sec, "ShowProductionTime", false, "dv_showtime",
                    "Shows the remaining time of what is inside (and, on cooking stations, when finished food burns) in the hover text. Information only; works with automation on or off.");
            if (gameName != null)
                dev.OnlyDeepNorth = Bool(sec, "OnlyInDeepNorth", false, "dn_only",
                    "When on, this station can only be built in the Deep North biome (the build ghost turns red elsewhere). Stations already built are never touched. Off keeps vanilla behavior.");
            Devices.Add(dev);
            // Cooking pieces known only by in-game name go to the name lookup; ResolveGameNames
            // may later add their prefab as well.
            if (kind == DeviceKind.Cooking && gameName != null)
                CookingByGameName[gameName] = dev; // cooking piece without a fixed prefab
            else if (kind == DeviceKind.Cooking)
            {
                // For prefab-based cooking devices the icon prefab is the lookup key, and the
                // first such device registered also becomes the default for DeviceFor(Cooking).
                CookingByPrefab[icon] = dev;
                if (!DeviceByKind.ContainsKey(kind)) DeviceByKind[kind] = dev;
            }
            else
                DeviceByKind[kind] = dev;
        }

        /// <summary>
        /// Lookup by kind only; cooking pieces that need per-piece resolution go through the
        /// overload taking a target.
        /// </summary>
        internal static DeviceDef DeviceFor(DeviceKind kind)
        {
            DeviceDef d;
            return DeviceByKind.TryGetValue(kind, out d) ? d : null;
        }

        // Per-piece lookup. The cooking station uses the base device for any
        // other piece (especially modded cooking pieces: plain vanilla behavior).
        internal static string PieceName(Component c)
        {
            // Resolves the prefab name of the networked object a component belongs to, so a
            // component on a child object still maps to the building's prefab; without a ZNetView
            // above it, the component's own object is used.
            if (c == null) return null;
            var root = c.GetComponentInParent<ZNetView>();
            return Utils.GetPrefabName(root != null ? root.gameObject : c.gameObject);
        }

        /// <summary>
        /// Resolves the definition for a specific piece. The bathtub, although handled as a fire,
        /// returns the hot tub device when one exists.
        /// </summary>
        internal static DeviceDef DeviceFor(DeviceKind kind, Component target)
        {
            if (kind == DeviceKind.Fire && HotTubDevice != null && target != null
                && PieceName(target) == "piece_bathtub")
                return HotTubDevice;
            if (kind == DeviceKind.Cooking && target != null)
            {
                // by prefab, then by the piece's prefab, then by the game name
                var go = target.gameObject;
                DeviceDef dv;
                string pfx = Utils.GetPrefabName(go);
                // Cooking resolution order: the component's own prefab, then the networked piece
                // prefab when it differs, then the station's in-game name. The null checks turn a
                // missing name into an empty key instead of a null one.
                if (CookingByPrefab.TryGetValue(pfx ?? "", out dv)) return dv;
                string pp = PieceName(target);
                if (pp != pfx && CookingByPrefab.TryGetValue(pp ?? "", out dv)) return dv;
                var cs = target as CookingStation;
                if (cs != null && cs.m_name != null && CookingByGameName.TryGetValue(cs.m_name, out dv))
                    return dv;
                // Any unmatched cooking piece uses the definition registered under
                // piece_cookingstation, so that device must be registered before this is called.
                return CookingByPrefab["piece_cookingstation"]; // any other: vanilla behavior
            }
            return DeviceFor(kind);
        }

        /// <summary>
        /// Prefab name is tried first; the in-game name lookup then covers stations registered
        /// without a prefab.
        /// </summary>
        internal static StationDef StationFor(Smelter s)
        {
            if (s == null) return null;
            StationDef st;
            string pfx = Utils.GetPrefabName(s.gameObject);
            if (!string.IsNullOrEmpty(pfx) && StationByPrefab.TryGetValue(pfx, out st)) return st;
            // StationByGameName comes from the game's m_name (never from our prefab names):
            // safe for modded stations too
            return s.m_name != null && StationByGameName.TryGetValue(s.m_name, out st) ? st : null;
        }

        // The Deep North rule of whichever mod building is physically there.
        internal static BoolSetting DeepNorthRuleFor(GameObject go)
        {
            // Searches children, including inactive ones, for a station or cooking component. Only
            // definitions registered with a game name carry the Deep North rule; anything else
            // returns null.
            if (go == null) return null;
            var smelter = go.GetComponentInChildren<Smelter>(true);
            StationDef st;
            if (smelter != null && smelter.m_name != null
                && StationByGameName.TryGetValue(smelter.m_name, out st))
                return st.OnlyDeepNorth;
            var cooking = go.GetComponentInChildren<CookingStation>(true);
            DeviceDef dv;
            if (cooking != null && cooking.m_name != null
                && CookingByGameName.TryGetValue(cooking.m_name, out dv))
                return dv.OnlyDeepNorth;
            return null;
        }

        // Resolves modded stations and cooking pieces by the game's own name once the prefab registry exists.
        internal static void ResolveGameNames()
        {
            // Runs at most once, and the flag is set only after the registry exists, so calls made
            // before the scene loads do not use up the single run.
            if (_gameNamesResolved || ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null) return;
            _gameNamesResolved = true;
            foreach (var go in ZNetScene.instance.m_prefabs)
            {
                if (go == null) continue;
                var s = go.GetComponent<Smelter>();
                StationDef st;
                // A prefab is assigned only to definitions that still have none, so the first
                // prefab found with a matching name wins and stations added with an explicit
                // prefab are left alone.
                if (s != null && s.m_name != null && StationByGameName.TryGetValue(s.m_name, out st)
                    && string.IsNullOrEmpty(st.Prefab))
                {
                    st.Prefab = go.name;
                    StationByPrefab[go.name] = st;
                }
                var cs = go.GetComponent<CookingStation>();
                DeviceDef dv;
                if (cs != null && cs.m_name != null && CookingByGameName.TryGetValue(cs.m_name, out dv)
                    && string.IsNullOrEmpty(dv.IconPrefab))
                {
                    // The cooking device's icon prefab doubles as its prefab key, matching how
                    // AddDevice indexes prefab-based cooking devices.
                    dv.IconPrefab = go.name;
                    CookingByPrefab[go.name] = dv;
                }
            }
        }

        /// <summary>
        /// Wraps the setting text with the server-synchronized tag; the acceptable range, when
        /// given, limits the bound value.
        /// </summary>
        private static BepInEx.Configuration.ConfigDescription Desc(string text, AcceptableValueBase acceptable)
        {
            return new BepInEx.Configuration.ConfigDescription(
                text + " [Admin-controlled, synchronized by the server]", acceptable);
        }

        /// <summary>
        /// Same wrapper for personal settings, with the local-only tag.
        /// </summary>
        private static BepInEx.Configuration.ConfigDescription PDesc(string text, AcceptableValueBase acceptable)
        {
            return new BepInEx.Configuration.ConfigDescription(
                text + " [Personal: this computer only, never synchronized]", acceptable);
        }

        // Personal: this client only (screen, camera...), never synchronized.
        private static BoolSetting PBool(string key, bool def, string nameKey, string desc)
        {
            // Bound in the PF section and flagged LocalOnly, the flag that tells personal settings
            // apart from server-synchronized ones.
            var s = Register(new BoolSetting(_file.Bind(PF, key, def,
                PDesc(desc, null)), nameKey, nameKey + "_help"));
            s.LocalOnly = true;
            return s;
        }

        // Personal: this computer only, and only when the server also turned it on
        // (that part is decided by the caller reading the server value).
        private static BoolSetting POff(string key, string nameKey, string desc)
        {
            // Defaults to off and is bound in the PS section; the returned setting is only the
            // personal half, since whether the server also enabled the feature is checked by the
            // caller.
            var s = Register(new BoolSetting(_file.Bind(PS, key, false,
                PDesc(desc + " Only when the server turned it on. Default: false (as the server decided).", null)),
                nameKey, nameKey + "_help"));
            s.LocalOnly = true;
            return s;
        }

        private static IntSetting PInt(string key, int def, int min, int max, string nameKey, string unit, string desc)
        {
            // Same as PBool for integers, with the range enforced through the bound description.
            var s = Register(new IntSetting(_file.Bind(PF, key, def,
                PDesc(desc, new BepInEx.Configuration.AcceptableValueRange<int>(min, max))), nameKey,
                nameKey + "_help", unit));
            s.LocalOnly = true;
            return s;
        }

        // Player view: the server's rules and each client's own camera choices.
        private static void BindPlayerView()
        {
            // Sections 153 and 155 hold server rules; the 154 entries below are each player's own
            // choices and are all marked LocalOnly.
            ViewBowAllow = Bool("153 - Player view", "AllowBowFirstPerson", false, "pv_allow_bow",
                "Players may choose to see through their own eyes while they draw a bow or a crossbow. The camera goes back to normal by itself when the shot is over. Each player decides in their personal panel (Camera page); nothing changes for anyone who does not turn it on. Default: off.");
            ViewFpAllow = Bool("153 - Player view", "AllowFirstPerson", false, "pv_allow_fp",
                "Players may choose to use first person view: the camera goes inside the head, the body is hidden and the held item stays visible. Each player decides in their personal panel (Camera page) and enters it by zooming all the way in (with their own shortcut key, if they set one). Default: off.");
            ViewFarAllow = Bool("153 - Player view", "AllowFartherCamera", false, "pv_allow_far",
                "Players may choose to place the camera farther from the character than the game normally allows, up to the maximum distance below. Each player decides how far in their personal panel (Camera page). Default: off.");
            ViewFarMax = Int("153 - Player view", "MaxCameraDistance", 12, 1, 20, "pv_far_max", "m",
                "The farthest camera distance a player may choose, in meters, counted the same way as the game's own zoom. The limit is 20 so the view never becomes unreal. A value lower than the game's own distance changes nothing: this only raises the limit, never lowers it. Used only while 'Allow a farther camera' is on. Default: 12.");
            // 155 - Weapons on back: everything the player carries, always on the back.
            BackWeapons = Bool("155 - Weapons on back", "WeaponsAlwaysOnBack", false, "bw_on",
                "Every player's weapons, shield and tools stay visible on the back: the last ones used are shown where the game shows sheathed weapons, so the character is never seen without them (the other players see them too, also without this mod). Only what the player really carries is shown, never an item that is in the hands, and nothing in the inventory changes. Two weapons are shown at a time, in different places of the back. The game's own sheath key keeps working. Default: off.");
            // 154 - Camera (personal): each player's own choice.
            ViewBowOn = Register(new BoolSetting(_file.Bind("154 - Camera (personal)", "BowFirstPerson", false,
                PDesc("See through your own eyes while you draw a bow or a crossbow. Only works when the server allows it. Default: off.", null)),
                "pv_bow", "pv_bow_help"));
            ViewBowOn.LocalOnly = true;
            ViewFpOn = Register(new BoolSetting(_file.Bind("154 - Camera (personal)", "FirstPerson", false,
                PDesc("First person view: zoom all the way in to enter it, zoom out to leave it. Only works when the server allows it. Default: off.", null)),
                "pv_fp", "pv_fp_help"));
            ViewFpOn.LocalOnly = true;
            // The key is stored as text with LeftAlt as default; the KeyCode argument gives the
            // setting the matching parsed value.
            ViewFpKey = Register(new KeySetting(_file.Bind("154 - Camera (personal)", "FirstPersonKey", "LeftAlt",
                PDesc("Key held together with the mouse wheel to zoom in to first person. Empty = the wheel alone enters it when you zoom all the way in. Ctrl is the crouch key of the game: every press of Ctrl would also crouch. Default: LeftAlt.", null)),
                "pv_fp_key", "pv_fp_key_help", KeyCode.LeftAlt));
            ViewFpKey.LocalOnly = true;
            // Bound with a 0-20 range; the settings text says the value is kept between the game's
            // own distance and the server's MaxCameraDistance.
            ViewFarDist = Register(new IntSetting(_file.Bind("154 - Camera (personal)", "CameraDistance", 0,
                PDesc("How far the camera is from your character, in meters. 0 = as the game. Never goes below the game's distance nor above the maximum the server allows. Default: 0.", new BepInEx.Configuration.AcceptableValueRange<int>(0, 20))),
                "pv_far", "pv_far_help", "m"));
            ViewFarDist.LocalOnly = true;
        }
    }
}
