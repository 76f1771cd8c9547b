/*
 * When the local player reads a cartography table with no item, OnRead forces the minimap into
 * large mode, records the table and its solid colliders, and hides player or placed pin types as
 * the settings ask, saving their prior visibility. Update then runs against the minimap. It closes
 * the read when the feature turns off, the player dies, the map leaves large mode or the player
 * stays out of reach, and every half second it refreshes cart and ship pins. End undoes all of
 * this, and the SetMapMode postfix calls it whenever the map switches to any mode other than
 * large.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
// A cartography table's map, read, stays up.
//
// Reading a table without an item opens the large map. It stays until it is closed,
// the player dies, or the player walks away from the table. While it is open, player
// and placed pins can be hidden, carts and ships get pins of their own, and editing
// pins on it can be blocked.
//
// Off, the minimap opens and closes by its own test, untouched.
internal static class CartographyMap
{
    /// <summary>
    /// A missing setting counts as off.
    /// </summary>
    private static bool Is(BoolSetting s) { return s != null && s.Value; }
    /// <summary>
    /// Both the cartography toggle and DisableMap must be set; when either is cleared, OnRead
    /// ignores reads and Update closes an open one.
    /// </summary>
    internal static bool On { get { return Is(Cfg.CtOn) && Is(Cfg.DisableMap); } }

    /// <summary>
    /// Maps each hidden pin type to its visibility before hiding, so End restores exactly that; the
    /// key's presence also stops a second Hide from overwriting the saved value with false.
    /// </summary>
    private static readonly Dictionary<Minimap.PinType, bool> Hidden = new Dictionary<Minimap.PinType, bool>();
    /// <summary>
    /// Pins this code added for carts and ships, keyed by the vehicle component; they are removed
    /// when the vehicle drops out of the list or in End.
    /// </summary>
    private static readonly Dictionary<Component, Minimap.PinData> Vehicles = new Dictionary<Component, Minimap.PinData>();
    /// <summary>
    /// Scratch lists reused on every vehicle refresh; the capacities are only starting sizes.
    /// </summary>
    private static readonly List<Component> Near = new List<Component>(16);
    private static readonly List<Component> Gone = new List<Component>(8);

    /// <summary>
    /// The five placed-pin types, hidden together when CtPins is off.
    /// </summary>
    private static readonly Minimap.PinType[] Placed = new Minimap.PinType[]
    {
        Minimap.PinType.Icon0, Minimap.PinType.Icon1, Minimap.PinType.Icon2,
        Minimap.PinType.Icon3, Minimap.PinType.Icon4
    };

    private static MapTable _table;
    private static Collider[] _solid;
    /// <summary>
    /// _away sums unscaled seconds spent out of reach; _nextVehicles is the unscaled time of the
    /// next vehicle refresh.
    /// </summary>
    private static float _away, _nextVehicles;
    /// <summary>
    /// True only during OnRead's SetMapMode call, and cleared by a finally even if that call
    /// throws.
    /// </summary>
    private static bool _opening;

    /// <summary>
    /// Reflected accessors, left null when a member is not found; every use checks for null first.
    /// </summary>
    private static AccessTools.FieldRef<Minimap, bool[]> _visible;
    private static AccessTools.FieldRef<Minimap, bool> _update;
    private static FieldInfo _carts, _ships;
    private static PropertyInfo _shipsProp;
    private static bool _resolved;
    private static AccessTools.FieldRef<Player, float> _interact;

    internal static bool Reading { get { return _table != null; } }
    /// <summary>
    /// True during the forced open, or while a read is active and the feature is on.
    /// </summary>
    internal static bool Allowed { get { return _opening || (_table != null && On); } }

    internal static bool EditAllowed { get { return Is(Cfg.CtEdit); } }

    private static void Resolve()
    {
        // The flag is set before the lookups, so a failed lookup is not retried and stays null for
        // the session.
        if (_resolved) { return; }
        _resolved = true;
        try { _visible = AccessTools.FieldRefAccess<Minimap, bool[]>("m_visibleIconTypes"); } catch { _visible = null; }
        try { _update = AccessTools.FieldRefAccess<Minimap, bool>("m_pinUpdateRequired"); } catch { _update = null; }
        try { _carts = AccessTools.Field(typeof(Vagon), "m_instances"); } catch { _carts = null; }
        try
        {
            // The ship list is looked up as a property first and as a field only if no property
            // exists; UpdateVehicles reads whichever one was found.
            _shipsProp = AccessTools.Property(typeof(Ship), "Instances");
            if (_shipsProp == null) { _ships = AccessTools.Field(typeof(Ship), "Instances"); }
        }
        catch { _ships = null; }
        // Interact range is read lazily, so a private field losing the name costs the
        // table's walk-away nothing and the own-reach fallback below decides instead.
    }

    internal static void OnRead(MapTable table, Humanoid user, ItemDrop.ItemData item)
    {
        // Only the local player's reads without an item qualify; reads by others or reads with an
        // item leave the map alone.
        if (!On || item != null || table == null || user == null || user != (Humanoid)Player.m_localPlayer)
        {
            return;
        }
        Minimap map = Minimap.instance;
        if (map == null) { return; }
        Resolve();

        // Resetting both timers means the away time from a previous read does not carry over, and
        // vehicles refresh on the first Update.
        _table = table;
        _away = 0f;
        _nextVehicles = 0f;

        // Its colliders, not the pole alone, so distance to the table is distance to
        // the stand you are at, and a player out on the water reads as walking away.
        List<Collider> solid = new List<Collider>(4);
        // Colliders in child objects are included, and triggers are skipped because they do not
        // describe the stand itself.
        Collider[] all = table.GetComponentsInChildren<Collider>();
        for (int i = 0; i < all.Length; i++)
        {
            if (all[i] != null && !all[i].isTrigger) { solid.Add(all[i]); }
        }
        _solid = solid.ToArray();

        // Without this flag set, the forced open below is swallowed by the open-guard and
        // the map stays small until the key closes it, which reads as the patch doing nothing.
        _opening = true;
        try { map.SetMapMode(Minimap.MapMode.Large); } finally { _opening = false; }
        // A locked map refuses, so nothing then to manage.
        if (map.m_mode != Minimap.MapMode.Large)
        {
            // End clears _table, so Reading is false and Update does nothing.
            End(map);
            return;
        }

        if (!Is(Cfg.CtPlayers)) { Hide(map, Minimap.PinType.Player); }
        if (!Is(Cfg.CtPins))
        {
            for (int i = 0; i < Placed.Length; i++) { Hide(map, Placed[i]); }
        }
    }

    private static void Hide(Minimap map, Minimap.PinType type)
    {
        // The visibility array is indexed by the enum value; an unresolved field or an
        // out-of-range type skips hiding entirely.
        bool[] vis = _visible != null ? _visible(map) : null;
        int i = (int)type;
        if (vis == null || i < 0 || i >= vis.Length || Hidden.ContainsKey(type)) { return; }
        Hidden[type] = vis[i];
        vis[i] = false;
        // Setting the update flag makes the minimap redraw its pins with the new visibility.
        if (_update != null) { _update(map) = true; }
    }

    internal static void End(Minimap map)
    {
        // The table state is cleared before the map check, so a null map still ends the read; in
        // that case the records are dropped without restoring anything.
        _table = null;
        _solid = null;
        _away = 0f;
        if (map == null)
        {
            Hidden.Clear();
            Vehicles.Clear();
            return;
        }
        bool[] vis = _visible != null ? _visible(map) : null;
        foreach (KeyValuePair<Minimap.PinType, bool> kv in Hidden)
        {
            int i = (int)kv.Key;
            if (vis != null && i >= 0 && i < vis.Length) { vis[i] = kv.Value; }
        }
        Hidden.Clear();
        foreach (KeyValuePair<Component, Minimap.PinData> kv in Vehicles)
        {
            // Each removal is guarded separately, so one failing pin does not stop the others from
            // being removed.
            try { if (kv.Value != null) { map.RemovePin(kv.Value); } }
            catch { }
        }
        Vehicles.Clear();
        if (_update != null) { _update(map) = true; }
    }

    internal static void Update(Minimap map)
    {
        // Only a read in progress is managed, so this costs nothing otherwise.
        if (_table == null) { return; }
        Player me = Player.m_localPlayer;
        if (!On || me == null || me.IsDead() || map.m_mode != Minimap.MapMode.Large)
        {
            Close(map);
            return;
        }

        // The table's own limit, so the map closes where using the table would.
        float reach = Mathf.Max(2f, InteractDistance(me)) + 1f;
        if (Distance(me.GetEyePoint()) <= reach) { _away = 0f; }
        else
        {
            // The time must build up without the player coming back in reach, because any return
            // to reach sets it to zero; half a second away closes the map.
            _away += Time.unscaledDeltaTime;
            if (_away >= 0.5f) { Close(map); return; }
        }

        float now = Time.unscaledTime;
        // _nextVehicles starts at 0, so the first Update refreshes at once, and later refreshes
        // follow every 0.5 unscaled seconds.
        if (now >= _nextVehicles) { _nextVehicles = now + 0.5f; UpdateVehicles(map); }
    }

    private static float InteractDistance(Player me)
    {
        // The field is looked up only on the first call; if it is missing or cannot be read, 5 is
        // used.
        if (!_interactLooked)
        {
            _interactLooked = true;
            try { _interact = AccessTools.FieldRefAccess<Player, float>("m_maxInteractDistance"); }
            catch { _interact = null; }
        }
        try { return _interact != null ? _interact(me) : 5f; }
        catch { return 5f; }
    }

    private static bool _interactLooked;

    private static void Close(Minimap map)
    {
        // End runs first, so the SetMapMode postfix then sees Reading as false and does not call
        // End a second time.
        End(map);
        if (map.m_mode == Minimap.MapMode.Large) { map.SetMapMode(Minimap.MapMode.None); }
    }

    private static float Distance(Vector3 p)
    {
        // This is the distance to the nearest point on any enabled collider's bounding box, which
        // can sit outside the mesh. If no collider is usable, the distance is measured to the
        // table's position instead.
        float d = float.MaxValue;
        if (_solid != null)
        {
            for (int i = 0; i < _solid.Length; i++)
            {
                Collider c = _solid[i];
                if (c == null || !c.enabled) { continue; }
                d = Mathf.Min(d, Vector3.Distance(p, c.ClosestPointOnBounds(p)));
            }
        }
        if (d == float.MaxValue && _table != null) { d = Vector3.Distance(p, _table.transform.position); }
        return d;
    }

    private static void UpdateVehicles(Minimap map)
    {
        // Each kind gets pins here only when its own setting is on and the general show-on-map
        // setting for it is off.
        bool boats = Is(Cfg.CtBoats) && !Is(Cfg.ShowShipsOnMap);
        bool carts = Is(Cfg.CtCarts) && !Is(Cfg.ShowCartsOnMap);

        Near.Clear();
        try
        {
            if (carts && _carts != null)
            {
                IEnumerable col = _carts.GetValue(null) as IEnumerable;
                if (col != null)
                {
                    foreach (object o in col)
                    {
                        Component c = o as Component;
                        // Carts and ships share a cap of 64, and carts are added first, so many
                        // carts can leave no room for ships. An exception while listing leaves
                        // Near partly filled.
                        if (c != null && Near.Count < 64) { Near.Add(c); }
                    }
                }
            }
            if (boats)
            {
                object src = _ships != null ? _ships.GetValue(null)
                    : _shipsProp != null ? _shipsProp.GetValue(null, null) : null;
                IEnumerable col = src as IEnumerable;
                if (col != null)
                {
                    foreach (object o in col)
                    {
                        Ship s = o as Ship;
                        if (s != null && Near.Count < 64) { Near.Add(s); }
                    }
                }
            }
        }
        catch { }

        Gone.Clear();
        foreach (KeyValuePair<Component, Minimap.PinData> kv in Vehicles)
        {
            // Unity's null check also catches vehicles that have been destroyed, and their pins
            // are dropped as well.
            if (kv.Key == null || !Near.Contains(kv.Key)) { Gone.Add(kv.Key); }
        }
        for (int i = 0; i < Gone.Count; i++)
        {
            Minimap.PinData pin;
            if (Vehicles.TryGetValue(Gone[i], out pin) && pin != null)
            {
                try { map.RemovePin(pin); } catch { }
            }
            Vehicles.Remove(Gone[i]);
        }
        Gone.Clear();

        for (int i = 0; i < Near.Count; i++)
        {
            Component c = Near[i];
            Minimap.PinData pin;
            if (!Vehicles.TryGetValue(c, out pin) || pin == null)
            {
                Piece piece = c.GetComponent<Piece>();
                // New vehicles get an unnamed pin tagged with their kind and, when the vehicle is
                // a Piece with an icon, that icon; known vehicles only have their pin moved.
                pin = PortalPins.AddPin(map, c.transform.position, "");
                if (pin != null)
                {
                    MapIcons.Tag(pin, MapIcons.VehicleKind(c.gameObject, c is Ship));
                    if (piece != null && piece.m_icon != null) { pin.m_icon = piece.m_icon; }
                    Vehicles[c] = pin;
                }
            }
            else { pin.m_pos = c.transform.position; }
        }
        Near.Clear();

        if (_update != null) { _update(map) = true; }
    }
}

/// <summary>
/// This runs after the game's own OnRead overload that takes a Switch, a user and an item, and any
/// error is reported once under its key.
/// </summary>
[HarmonyPatch(typeof(MapTable), "OnRead", new[] { typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData) })]
internal static class CartographyMapReadPatch
{
    private static void Postfix(MapTable __instance, Humanoid user, ItemDrop.ItemData item)
    {
        try { CartographyMap.OnRead(__instance, user, item); }
        catch (Exception ex) { ErrorGuards.Once("ct:read", "Cartography table map: " + ex.Message); }
    }
}

[HarmonyPatch(typeof(Minimap), "SetMapMode")]
internal static class CartographyMapModePatch
{
    private static void Postfix(Minimap __instance, Minimap.MapMode mode)
    {
        // Switching to any mode other than large during a read, for example closing the map with a
        // key, ends the read and restores the pins.
        if (!CartographyMap.Reading || mode == Minimap.MapMode.Large) { return; }
        try { CartographyMap.End(__instance); } catch { }
    }
}

// Methods missing on a build are skipped.
[HarmonyPatch]
internal static class CartographyMapEditBlock
{
    /// <summary>
    /// Each method is looked up by name, and a name that cannot be found is left out of the patch.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        string[] names = new string[] { "OnMapDblClick", "RemovePinUnderPointer", "OnMapLeftClick" };
        List<MethodBase> list = new List<MethodBase>(3);
        for (int i = 0; i < names.Length; i++)
        {
            try
            {
                MethodBase m = AccessTools.Method(typeof(Minimap), names[i]);
                if (m != null) { list.Add(m); }
            }
            catch { }
        }
        return list;
    }

    private static bool Prefix()
    {
        // Returning false skips the game's edit handler. This happens only during a read with
        // CtEdit off, and an exception lets the edit through.
        try { return !CartographyMap.Reading || CartographyMap.EditAllowed; }
        catch { return true; }
    }
}
}
