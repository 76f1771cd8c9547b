/*
 * Filters map pins by kind for the legend: each pin is classified by an explicit tag, then by a
 * place-kind table rebuilt from the location pins, then by its PinType. The classified pins are
 * counted for the legend and hidden or re-shown by switching their UI objects on and off. A
 * postfix on Minimap.UpdatePins runs AfterPins after every pin update, so hiding is reapplied
 * whenever the map rebuilds pins. Another postfix clears GetClosestPin's result for hidden pins,
 * and one on Awake wipes the per-session tables. The hidden-kind flags are shared static state,
 * saved as one integer bitmask through Export and Import.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateQOL
{
    /// <summary>
    /// Map-legend filtering: one row per pin kind (with a count), clicking
    /// the row hides that kind's pins. Purely visual and per-player.
    /// </summary>
    internal static class MapIcons
    {
        /// <summary>
        /// Kind values are array indexes into Hidden, Counts, Icons and Keys and bit positions in
        /// the exported mask, so they must run contiguously from 0 to Count - 1.
        /// </summary>
        internal const int Deaths = 0, Beds = 1, Markers = 2, Bosses = 3, Players = 4,
            Pings = 5, Events = 6, Hildir = 7, Traders = 8, Places = 9, Portals = 10,
            Boats = 11, Carts = 12, Rams = 13, Stones = 14, Wards = 15, Others = 16;
        /// <summary>
        /// Must equal the number of kinds above; with 17 kinds every flag fits in bits 0 to 16 of
        /// an int mask.
        /// </summary>
        internal const int Count = 17;
        /// <summary>
        /// Tag value meaning no kind. KindOf returns it as is, and every caller treats a negative
        /// kind as neither counted nor hideable.
        /// </summary>
        private const int Skip = -1;

        /// <summary>
        /// One key per kind, in the same order as the kind indices.
        /// </summary>
        internal static readonly string[] Keys = {
            "mic_deaths", "mic_beds", "mic_markers", "mic_bosses", "mic_players",
            "mic_pings", "mic_events", "mic_hildir", "mic_traders", "mic_places",
            "mic_portals", "mic_boats", "mic_carts", "mic_rams", "mic_stones",
            "mic_wards", "mic_others"
        };

        /// <summary>
        /// Player-chosen hide flags. They are kept while filtering is off, so turning the option
        /// back on restores the same choice.
        /// </summary>
        private static readonly bool[] Hidden = new bool[Count];
        /// <summary>
        /// Filled by Tally. ToggleAll reads it so that rows with no pins are not treated as
        /// visible.
        /// </summary>
        internal static readonly int[] Counts = new int[Count];
        internal static readonly Sprite[] Icons = new Sprite[Count];

        // Pin -> kind overrides set when a pin is created.
        private static readonly Dictionary<Minimap.PinData, int> Tags = new Dictionary<Minimap.PinData, int>();
        /// <summary>
        /// Rebuilt wholesale by ReadPlaces. KindOf consults it only after Tags, so an explicit tag
        /// wins over a place classification.
        /// </summary>
        private static readonly Dictionary<Minimap.PinData, int> PlaceKinds = new Dictionary<Minimap.PinData, int>();
        // Pins we have hidden, so they can be shown again when the toggle
        // turns off or their kind is re-included.
        private static readonly HashSet<Minimap.PinData> HiddenPins = new HashSet<Minimap.PinData>();
        /// <summary>
        /// Reused buffer for removals, since HiddenPins and Tags cannot be changed while they are
        /// being enumerated.
        /// </summary>
        private static readonly List<Minimap.PinData> Scratch = new List<Minimap.PinData>(32);
        /// <summary>
        /// Position to location-name map, filled by ZoneSystem.GetLocationIcons and emptied again
        /// at the end of each ReadPlaces.
        /// </summary>
        private static readonly Dictionary<Vector3, string> LocationNames = new Dictionary<Vector3, string>();
        /// <summary>
        /// Cached "any kind hidden" flag that lets IsHiddenPin and AfterPins skip work; Changed and
        /// Import recompute it.
        /// </summary>
        private static bool _anyHidden;

        /// <summary>
        /// Accessors for private Minimap fields; every user checks them for null before calling
        /// them.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>>
            PinsRef = GameFixes.Ref<Minimap, List<Minimap.PinData>>("m_pins");
        private static readonly AccessTools.FieldRef<Minimap, Dictionary<Vector3, Minimap.PinData>>
            LocationPinsRef = GameFixes.Ref<Minimap, Dictionary<Vector3, Minimap.PinData>>("m_locationPins");
        private static readonly PropertyInfo NameTextProp =
            AccessTools.Property(typeof(Minimap.PinNameData), "PinNameText");

        // ---- Kind counting -----------------------------------------------

        private static int[] _byType;
        /// <summary>
        /// Throttle deadlines measured in unscaled time, so they keep running while the game is
        /// paused or time-scaled.
        /// </summary>
        private static float _nextCount;
        private static float _nextPlaces;

        // Whether the map legend filtering is enabled.
        internal static bool On => Cfg.PfMapIconLegend != null && Cfg.PfMapIconLegend.Value;

        /// <summary>
        /// True unless the kind is hidden by the player while filtering is on.
        /// </summary>
        internal static bool IsShown(int kind)
        {
            // Out-of-range kinds and the skip kind are always shown, and so is every kind while
            // filtering is off.
            return kind < 0 || kind >= Count || !Hidden[kind] || !On;
        }

        /// <summary>
        /// Tags a pin with its kind, for the types that do not self-identify.
        /// </summary>
        internal static void Tag(Minimap.PinData pin, int kind)
        {
            if (pin == null) return;
            // Overwrites any earlier tag for the same pin. The entry lives until Tally prunes it
            // or ResetSession clears the table.
            Tags[pin] = kind;
        }

        /// <summary>
        /// Marks a pin that must carry no kind of its own, so it is neither
        /// counted nor hidden.
        /// </summary>
        internal static void TagAuto(Minimap.PinData pin)
        {
            Tag(pin, Skip);
        }

        /// <summary>Whether a pin is one of the kinds the player chose to hide.</summary>
        internal static bool IsHiddenPin(Minimap.PinData pin)
        {
            // Early exit before the dictionary lookups in KindOf when nothing is hidden.
            if (pin == null || !_anyHidden || !On) return false;
            int k = KindOf(pin);
            return k >= 0 && Hidden[k];
        }

        /// <summary>A boat / horse-cart / cart-ram -> its map-legend kind.</summary>
        internal static int VehicleKind(GameObject prefab, bool ship)
        {
            if (ship) return Boats;
            string n = prefab != null ? prefab.name : "";
            // Non-ship vehicles are told apart only by prefab name: a name containing "Ram" in any
            // case is a ram, and anything else, including a null prefab, is a cart.
            return n.IndexOf("Ram", StringComparison.OrdinalIgnoreCase) >= 0 ? Rams : Carts;
        }

        /// <summary>Clicking a legend row: flip that kind.</summary>
        internal static void Toggle(int kind)
        {
            if (kind < 0 || kind >= Count) return;
            Hidden[kind] = !Hidden[kind];
            Changed();
        }

        /// <summary>One click restores everything, or hides every row at once.</summary>
        internal static void ToggleAll()
        {
            bool anyVisible = false;
            for (int i = 0; i < Count; i++)
            {
                // Only rows that have pins count. For example, if only Deaths has pins and it is
                // hidden, anyVisible stays false and the next loop unhides every kind.
                if (!Hidden[i] && Counts[i] > 0) { anyVisible = true; break; }
            }
            // Empty kinds are set to the same state as the others.
            for (int i = 0; i < Count; i++) Hidden[i] = anyVisible;
            Changed();
        }

        /// <summary>
        /// Recomputes the cached flag, saves through MapLegend and re-filters the open map at once
        /// instead of waiting for the next pin update.
        /// </summary>
        private static void Changed()
        {
            _anyHidden = false;
            for (int i = 0; i < Count; i++) if (Hidden[i]) { _anyHidden = true; break; }
            MapLegend.SaveIcons();
            Minimap mm = Minimap.instance;
            if (mm != null) AfterPins(mm);
        }

        // ---- Persistence: one integer bitmask ----------------------------

        internal static string Export()
        {
            // Bit i is set when kind i is hidden. For example, hidden Deaths (bit 0) and Pings
            // (bit 5) give 1 + 32 = 33, exported as "33".
            int mask = 0;
            for (int i = 0; i < Count; i++)
                if (Hidden[i]) mask |= 1 << i;
            return mask.ToString(CultureInfo.InvariantCulture);
        }

        internal static void Import(string text)
        {
            int mask;
            // NumberStyles.None accepts only plain digits, so a sign, whitespace or non-numeric
            // text leaves the current flags untouched. Bits above 16 are ignored.
            if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out mask))
                return;
            _anyHidden = false;
            for (int i = 0; i < Count; i++)
            {
                Hidden[i] = (mask & (1 << i)) != 0;
                if (Hidden[i]) _anyHidden = true;
            }
        }

        // ---- Classification: type first, flags only for "Other" ----------

        // Sized from the actual PinType values.
        private static int ByType(Minimap.PinType t)
        {
            // Built lazily once as a lookup table indexed by the enum's numeric value.
            if (_byType == null)
            {
                Array vals = Enum.GetValues(typeof(Minimap.PinType));
                int max = 0;
                foreach (object v in vals) max = Mathf.Max(max, Convert.ToInt32(v));
                _byType = new int[max + 1];
                // Every slot starts as Others, so gaps between defined enum values also classify
                // as Others.
                for (int i = 0; i < _byType.Length; i++) _byType[i] = Others;
                foreach (object v in vals)
                {
                    string name = v.ToString(); // enum names, not display text
                    int k = Others;
                    if (name == "Death") k = Deaths;
                    else if (name == "Bed") k = Beds;
                    else if (name.StartsWith("Icon", StringComparison.Ordinal)) k = Markers;
                    else if (name == "Boss") k = Bosses;
                    else if (name == "Player") k = Players;
                    else if (name == "Ping" || name == "Shout") k = Pings;
                    else if (name == "RandomEvent" || name == "EventArea") k = Events;
                    else if (name.StartsWith("Hildir", StringComparison.Ordinal)) k = Hildir;
                    // Negative values cannot index the array: skip them
                    // (they classify as Others below).
                    int value = Convert.ToInt32(v);
                    if (value >= 0) _byType[value] = k;
                }
            }
            int index = (int)t;
            // Guards against values outside the table, including negative ones, which fall to
            // Others.
            if (index < 0 || index >= _byType.Length) return Others;
            return _byType[index];
        }

        private static int KindOf(Minimap.PinData pin)
        {
            int k;
            // Lookup order is explicit tag, then place table, then PinType. A Skip tag stops there
            // and returns -1.
            if (Tags.TryGetValue(pin, out k)) return k;
            if (PlaceKinds.TryGetValue(pin, out k)) return k;
            return ByType(pin.m_type);
        }

        /// <summary>
        /// Rebuild the place-pin kind table (split by vendor / other) from the
        /// live location-pin dictionary.
        /// </summary>
        private static void ReadPlaces(Minimap mm)
        {
            // Cleared first so that pins no longer in the location dictionary lose their place
            // kind. A missing or empty dictionary leaves the table empty.
            PlaceKinds.Clear();
            Dictionary<Vector3, Minimap.PinData> lp = LocationPinsRef != null ? LocationPinsRef(mm) : null;
            if (lp == null || lp.Count == 0) return;
            LocationNames.Clear();
            // Errors from the zone system are swallowed. Without names, every location pin becomes
            // Places.
            try
            {
                if (ZoneSystem.instance != null)
                    ZoneSystem.instance.GetLocationIcons(LocationNames);
            }
            catch { }
            foreach (KeyValuePair<Vector3, Minimap.PinData> kv in lp)
            {
                if (kv.Value == null) continue;
                string nm;
                LocationNames.TryGetValue(kv.Key, out nm);
                nm = nm ?? "";
                // Case-insensitive keyword test. For example, a location name containing "hildir"
                // makes its pin Traders, while an unmatched or missing name gives Places.
                bool vendor = nm.IndexOf("Vendor", StringComparison.OrdinalIgnoreCase) >= 0
                    || nm.IndexOf("Hildir", StringComparison.OrdinalIgnoreCase) >= 0
                    || nm.IndexOf("BogWitch", StringComparison.OrdinalIgnoreCase) >= 0
                    || nm.IndexOf("Trader", StringComparison.OrdinalIgnoreCase) >= 0;
                PlaceKinds[kv.Value] = vendor ? Traders : Places;
            }
            LocationNames.Clear();
        }

        // ---- The actual filtering ----------------------------------------

        internal static void AfterPins(Minimap mm)
        {
            if (mm == null || PinsRef == null) return;
            bool on = On;
            // Make sure the saved hidden kinds are loaded.
            if (on) MapLegend.EnsureLoaded();
            bool any = on && _anyHidden;
            // Nothing hidden now and nothing tracked from earlier means there is nothing to hide
            // or restore.
            if (!any && HiddenPins.Count == 0) return;

            float now = Time.unscaledTime;
            // Re-read place kinds at most every two seconds.
            if (any && now >= _nextPlaces)
            {
                // Tally also refreshes the place table and pushes this deadline back, so the two
                // stay in step.
                _nextPlaces = now + 2f;
                ReadPlaces(mm);
            }

            if (any)
            {
                List<Minimap.PinData> pins = PinsRef(mm);
                if (pins != null)
                {
                    for (int i = 0; i < pins.Count; i++)
                    {
                        Minimap.PinData pin = pins[i];
                        if (pin == null) continue;
                        int kind = KindOf(pin);
                        // Show returns true only when the pin had a UI element, and only those
                        // pins are tracked for restoring later.
                        if (kind >= 0 && Hidden[kind] && Show(pin, false))
                            HiddenPins.Add(pin);
                    }
                }
            }

            if (HiddenPins.Count == 0) return;
            // Show again every tracked pin whose kind is no longer hidden.
            Scratch.Clear();
            foreach (Minimap.PinData pin in HiddenPins)
            {
                int kind = pin != null ? KindOf(pin) : Others;
                // A tracked pin is restored when it is null, filtering is off or no kind is
                // hidden, its kind became Skip, or its kind is no longer hidden.
                if (pin == null || !any || kind < 0 || !Hidden[kind])
                    Scratch.Add(pin);
            }
            for (int j = 0; j < Scratch.Count; j++)
            {
                if (Scratch[j] != null) Show(Scratch[j], true);
                // Null entries are removed here too, even though there is nothing to show for
                // them.
                HiddenPins.Remove(Scratch[j]);
            }
            Scratch.Clear();
        }

        /// <summary>
        /// Sets both the icon object and the name label to the requested state; the activeSelf
        /// checks avoid redundant SetActive calls on every pin update.
        /// </summary>
        private static bool Show(Minimap.PinData pin, bool on)
        {
            bool any = false;
            if (pin.m_uiElement != null)
            {
                any = true;
                GameObject go = pin.m_uiElement.gameObject;
                if (go.activeSelf != on) go.SetActive(on);
            }
            if (pin.m_NamePinData != null && NameTextProp != null)
            {
                try
                {
                    // PinNameText is read by reflection, and any failure only leaves the label as
                    // it was.
                    Component txt = NameTextProp.GetValue(pin.m_NamePinData, null) as Component;
                    if (txt != null && txt.gameObject.activeSelf != on) txt.gameObject.SetActive(on);
                }
                catch { }
            }
            return any;
        }

        internal static void Tally(Minimap mm)
        {
            float now = Time.unscaledTime;
            // Runs at most twice a second. The counts are zeroed before the null checks, so a
            // missing map shows empty rows.
            if (now < _nextCount) return;
            _nextCount = now + 0.5f;

            for (int i = 0; i < Count; i++) Counts[i] = 0;
            if (mm == null || PinsRef == null) return;
            ReadPlaces(mm);
            _nextPlaces = now + 2f;
            List<Minimap.PinData> pins = PinsRef(mm);
            if (pins != null)
            {
                for (int i = 0; i < pins.Count; i++)
                {
                    Minimap.PinData pin = pins[i];
                    if (pin == null) continue;
                    int kind = KindOf(pin);
                    if (kind < 0) continue;
                    Counts[kind]++;
                    // Keeps the first icon seen for each kind until ResetSession clears it.
                    if (Icons[kind] == null && pin.m_icon != null) Icons[kind] = pin.m_icon;
                }
            }
            int wards = WardMap.ShownCount;
            // Wards come from WardMap and replace any count tallied from pins of that kind.
            Counts[Wards] = wards;
            if (Icons[Wards] == null && wards > 0) Icons[Wards] = GameAccess.PieceIcon("guard_stone");

            // Prune entries for pins that are gone so the tables cannot grow
            // without bound on a long session.
            int pinCount = pins != null ? pins.Count : 0;
            // Prunes only past a margin. For example, with 100 live pins, Tags is pruned above 356
            // entries and HiddenPins above 164.
            if (Tags.Count > pinCount + 256 || HiddenPins.Count > pinCount + 64)
            {
                // A null pin list gives an empty live set, so every tag and tracked pin is
                // dropped.
                var live = new HashSet<Minimap.PinData>(pins ?? new List<Minimap.PinData>());
                Scratch.Clear();
                foreach (var kv in Tags) if (!live.Contains(kv.Key)) Scratch.Add(kv.Key);
                for (int i = 0; i < Scratch.Count; i++) Tags.Remove(Scratch[i]);
                Scratch.Clear();
                HiddenPins.RemoveWhere(p => p == null || !live.Contains(p));
            }
        }

        /// <summary>New world / re-opened map: everything is recreated.</summary>
        internal static void ResetSession()
        {
            // Only per-pin tables, counts and icons are reset; the player's hidden-kind flags
            // carry over.
            Tags.Clear();
            PlaceKinds.Clear();
            HiddenPins.Clear();
            for (int i = 0; i < Count; i++) { Counts[i] = 0; Icons[i] = null; }
        }
    }

    // Hide filtered pins after every pin update.
    [HarmonyPatch(typeof(Minimap), "UpdatePins")]
    internal static class MapIconsHidePatch
    {
        private static void Postfix(Minimap __instance)
        {
            // Exceptions are swallowed so that filtering can never interrupt the game's own pin
            // update.
            try { MapIcons.AfterPins(__instance); } catch { }
        }
    }

    // A filtered pin must also not be clickable.
    [HarmonyPatch]
    internal static class MapIconsPickPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Minimap), "GetClosestPin", null, null);
        }

        private static bool Prepare()
        {
            // When GetClosestPin cannot be found, Prepare returning false makes Harmony skip this
            // patch.
            return TargetMethod() != null;
        }

        private static void Postfix(ref Minimap.PinData __result)
        {
            if (__result == null || !MapIcons.On) return;
            try
            {
                // Clearing the result makes a click near a hidden pin behave as if no pin were
                // close.
                if (MapIcons.IsHiddenPin(__result)) __result = null;
            }
            catch { }
        }
    }

    // New world / re-opened map: everything is recreated.
    [HarmonyPatch(typeof(Minimap), "Awake")]
    internal static class MapIconsSessionPatch
    {
        private static void Postfix()
        {
            // Pin objects from the previous map are gone, so the per-pin tables would only hold
            // stale keys.
            try { MapIcons.ResetSession(); } catch { }
        }
    }
}
