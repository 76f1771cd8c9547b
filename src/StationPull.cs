/*
 * Each Harmony prefix below hands one station interaction to a Before method. That method returns
 * early unless the local player is acting and the station has room; otherwise it gathers the item
 * prefabs the station accepts into the shared Candidates list and calls Borrow. Borrow records
 * what it lent in a Lend value, which Harmony carries to the matching finalizer, where After
 * checks whether the vanilla call consumed it. Tick runs separately on a half-second timer,
 * gathers candidates for the hovered station and passes containers holding them to
 * ContainerRegistry.PlayerReady. Every container transfer runs with
 * ContainerRegistry.PlayerImmediate raised, and the flag is lowered again in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
// Station feeding: when a fire, smelter, cooking station, fermenter, shield
// generator or ballista is fed and the local player's inventory holds none of
// the wanted item, one item is borrowed from nearby containers. If the
// vanilla action did not use it, it is put back into the containers, or into
// the inventory, or dropped at the player's feet.
namespace UltimateQOL
{
    /// <summary>
    /// All members are static, so the buffers, timer and reflected lookups below are shared by
    /// every station and every call.
    /// </summary>
    internal static class StationPull
    {
        /// <summary>
        /// Shared buffers reused by every call. Each Before method and Tick clear Candidates before
        /// filling it, and Query refills NearbyContainers.
        /// </summary>
        private static readonly List<Container> NearbyContainers = new List<Container>(32);
        /// <summary>
        /// Holds item prefabs in the order the gathering helpers added them; Borrow tries them in
        /// that order and lends from the first one a container can supply.
        /// </summary>
        private static readonly List<ItemDrop> Candidates = new List<ItemDrop>(8);
        // Reflected lookups; if one is missing the caller's fallback value is used.
        private static readonly MethodInfo SmelterFuelM = GameAccess.FindMethod(typeof(Smelter), "GetFuel");
        private static readonly MethodInfo SmelterQueueM = GameAccess.FindMethod(typeof(Smelter), "GetQueueSize");
        private static readonly MethodInfo CookFuelM = GameAccess.FindMethod(typeof(CookingStation), "GetFuel");
        private static readonly MethodInfo CookFreeSlotM = GameAccess.FindMethod(typeof(CookingStation), "GetFreeSlot");
        private static readonly MethodInfo CookDoneM = GameAccess.FindMethod(typeof(CookingStation), "HaveDoneItem");
        private static readonly MethodInfo CookFireM = GameAccess.FindMethod(typeof(CookingStation), "IsFireLit");
        private static readonly MethodInfo FermStatusM = GameAccess.FindMethod(typeof(Fermenter), "GetStatus");
        private static readonly FieldInfo FermRoofF = AccessTools.Field(typeof(Fermenter), "m_hasRoof");
        private static readonly FieldInfo FermExposedF = AccessTools.Field(typeof(Fermenter), "m_exposed");
        private static readonly MethodInfo ShieldFuelM = GameAccess.FindMethod(typeof(ShieldGenerator), "GetFuel");
        private static readonly FieldInfo FireLastUseF = AccessTools.Field(typeof(Fireplace), "m_lastUseTime");

        /// <summary>
        /// Carried from a Harmony prefix to its finalizer. Active is set only when an item actually
        /// reached the inventory. Name is the shared item name used for counting, Template is the
        /// item data used to store or drop it again, and After is the inventory count of that name
        /// right after lending.
        /// </summary>
        internal struct Lend
        {
            internal bool Active;
            internal string Name;
            internal ItemDrop.ItemData Template;
            internal int After;
        }

        /// <summary>
        /// The next Time.unscaledTime at which Tick may look again; because it is unscaled, the
        /// half-second throttle ignores the game's time scale.
        /// </summary>
        private static float _nextLook;
        private static GameObject _lastHover;

        /// <summary>
        /// False while the config entry is not bound, so every path stays inert until config is
        /// loaded.
        /// </summary>
        internal static bool On
        {
            get { return Cfg.StationFromContainers != null && Cfg.StationFromContainers.Value; }
        }

        /// <summary>
        /// These reflection helpers return the fallback both when the member was not found and when
        /// the call or conversion throws. Each caller's choice of fallback therefore decides which
        /// way an unknown state goes.
        /// </summary>
        private static float CallFloat(MethodInfo m, object o, float fallback)
        {
            try { return m != null ? Convert.ToSingle(m.Invoke(o, null)) : fallback; }
            catch { return fallback; }
        }

        private static int CallInt(MethodInfo m, object o, int fallback)
        {
            try { return m != null ? Convert.ToInt32(m.Invoke(o, null)) : fallback; }
            catch { return fallback; }
        }

        /// <summary>
        /// A result that is not a bool fails the cast and also yields the fallback.
        /// </summary>
        private static bool CallBool(MethodInfo m, object o, bool fallback)
        {
            try { return m != null ? (bool)m.Invoke(o, null) : fallback; }
            catch { return fallback; }
        }

        private static bool FieldBool(FieldInfo f, object o, bool fallback)
        {
            try { return f != null ? (bool)f.GetValue(o) : fallback; }
            catch { return fallback; }
        }

        /// <summary>
        /// Succeeds only when the interacting humanoid is the local player object itself and that
        /// player has an inventory; interactions by any other character never borrow.
        /// </summary>
        private static bool LocalUser(Humanoid user, out Player p, out Inventory inv)
        {
            p = Player.m_localPlayer;
            inv = null;
            if (!On || p == null || user == null || !ReferenceEquals(user, p))
                return false;
            inv = p.GetInventory();
            return inv != null;
        }

        /// <summary>
        /// Skips null drops and drops without item or shared data, because later code reads
        /// m_itemData.m_shared.m_name without checks. A drop already listed is not added twice.
        /// </summary>
        private static void Add(ItemDrop d)
        {
            if (d != null && d.m_itemData != null && d.m_itemData.m_shared != null && !Candidates.Contains(d))
                Candidates.Add(d);
        }

        /// <summary>
        /// If the player already carries any accepted item, the station can use it as it is, so
        /// nothing is borrowed.
        /// </summary>
        private static bool HasAny(Inventory inv)
        {
            for (int c = 0; c < Candidates.Count; c++)
                if (inv.CountItems(Candidates[c].m_itemData.m_shared.m_name, -1, false) > 0)
                    return true;
            return false;
        }

        private static void Query(Player p)
        {
            // Refills the shared NearbyContainers list with containers within Cfg.StationRange of
            // the player, passing the player's ID to the registry.
            ContainerRegistry.Query(p.transform.position, Cfg.StationRange.Value, false, p.GetPlayerID(), NearbyContainers);
        }

        /// <summary>
        /// Lends at most one item. Candidates are tried in order, and the first one a nearby
        /// container can give is moved into the inventory and recorded in state. A candidate no
        /// container holds moves on to the next one, but a lack of inventory room ends the whole
        /// attempt.
        /// </summary>
        private static bool Borrow(Player p, Inventory inv, out Lend state)
        {
            state = default(Lend);
            if (Candidates.Count == 0 || HasAny(inv)) return false;
            Query(p);
            if (NearbyContainers.Count == 0) return false;

            // Raised only for the duration of the transfers and lowered in finally, so an
            // exception cannot leave it set.
            ContainerRegistry.PlayerImmediate = true;
            try
            {
                for (int c = 0; c < Candidates.Count; c++)
                {
                    ItemDrop d = Candidates[c];
                    string name = d.m_itemData.m_shared.m_name;
                    ItemDrop.ItemData template = ContainerTransfer.Template(d, false);
                    // Checked before taking anything, so nothing leaves a container when the
                    // inventory could not hold it.
                    if (ContainerRegistry.FreeSpaceFor(inv, template) <= 0) return false;
                    int removed = ContainerTransfer.TakeByShared(NearbyContainers, name, 1);
                    if (removed <= 0) continue;

                    int before = inv.CountItems(name, -1, false), added;
                    // If AddExact throws, the number that arrived is inferred from the count
                    // change, clamped to what was taken: before 0, after 1 and removed 1 give 1.
                    try { added = ContainerRegistry.AddExact(inv, template, removed); }
                    catch
                    {
                        added = Mathf.Clamp(inv.CountItems(name, -1, false) - before, 0, removed);
                    }

                    // Whatever did not fit goes back into the containers, and any part they cannot
                    // hold either is dropped at the player, so no item is lost.
                    if (added < removed)
                    {
                        int back = ContainerTransfer.Store(NearbyContainers, template, removed - added, false);
                        if (back < removed - added) DropAt(p, template, removed - added - back);
                    }
                    if (added > 0)
                    {
                        // Read after adding. Borrow only gets here when the player held none of
                        // the candidates, so this is normally 1, the lent item.
                        state = new Lend { Active = true, Name = name, Template = template, After = inv.CountItems(name, -1, false) };
                        return true;
                    }
                }
            }
            finally
            {
                ContainerRegistry.PlayerImmediate = false;
            }
            return false;
        }

        /// <summary>
        /// Runs after the vanilla interaction. If the count of the lent item fell below After, the
        /// station consumed it and nothing is done. Otherwise one unit is taken back out of the
        /// inventory and stored in a nearby container, falling back to the inventory and then to
        /// the ground.
        /// </summary>
        internal static void After(Humanoid user, Lend state)
        {
            if (!state.Active) return;
            Player p = Player.m_localPlayer;
            if (p == null || !ReferenceEquals(user, p)) return;
            Inventory inv = p.GetInventory();
            if (inv == null) return;

            int now = inv.CountItems(state.Name, -1, false);
            // Example: After is 1. If the station used the item, now is 0 and the method stops; if
            // now is still 1, the item was not used and is returned.
            if (now < state.After || now <= 0) return;
            inv.RemoveItem(state.Name, 1, -1, false);
            // Stops unless the removal lowered the count by exactly one, so nothing is stored that
            // did not actually leave the inventory.
            if (inv.CountItems(state.Name, -1, false) != now - 1) return;

            // Containers are queried again because the shared list may have been refilled since
            // the loan.
            Query(p);
            int done = 0;
            ContainerRegistry.PlayerImmediate = true;
            try { done = ContainerTransfer.Store(NearbyContainers, state.Template, 1, false); }
            catch { done = 0; }
            finally { ContainerRegistry.PlayerImmediate = false; }
            if (done >= 1) return;
            // If no container accepts the item, it goes back into the inventory; only if that also
            // fails is it dropped.
            if (ContainerRegistry.AddExact(inv, state.Template, 1) < 1)
                DropAt(p, state.Template, 1);
        }

        /// <summary>
        /// Drops count units one metre above the player, in stacks no larger than the item's max
        /// stack size, treated as at least 1. Example: 120 units with a max stack of 50 drop as 50,
        /// 50 and 20.
        /// </summary>
        private static void DropAt(Player p, ItemDrop.ItemData template, int count)
        {
            if (p == null || template == null || count <= 0) return;
            int max = Mathf.Max(1, template.m_shared.m_maxStackSize);
            try
            {
                while (count > 0)
                {
                    int n = Mathf.Min(max, count);
                    ItemDrop.DropItem(template, n, p.transform.position + Vector3.up, Quaternion.identity);
                    count -= n;
                }
            }
            catch (Exception e)
            {
                // count here is whatever was still left to drop when the exception occurred.
                Plugin.Warn("Station refill could not return " + count + " " + template.m_shared.m_name + ": " + e.Message);
            }
        }

        /// <summary>
        /// The gathering helpers append a station's accepted items to Candidates without clearing
        /// it first, so Tick can combine several of them, such as a smelter's fuel and its ores.
        /// </summary>
        private static void SmelterFuel(Smelter sm)
        {
            if (sm.m_fuelItem != null) Add(sm.m_fuelItem);
        }

        private static void SmelterOre(Smelter sm)
        {
            if (sm.m_conversion == null) return;
            for (int c = 0; c < sm.m_conversion.Count; c++)
                if (sm.m_conversion[c] != null)
                    Add(sm.m_conversion[c].m_from);
        }

        private static void CookFood(CookingStation c)
        {
            if (c.m_conversion == null) return;
            for (int i = 0; i < c.m_conversion.Count; i++)
                if (c.m_conversion[i] != null)
                    Add(c.m_conversion[i].m_from);
        }

        private static void FermentInputs(Fermenter f)
        {
            if (f.m_conversion == null) return;
            for (int c = 0; c < f.m_conversion.Count; c++)
                if (f.m_conversion[c] != null)
                    Add(f.m_conversion[c].m_from);
        }

        private static void ShieldFuel(ShieldGenerator g)
        {
            if (g.m_fuelItems == null) return;
            for (int c = 0; c < g.m_fuelItems.Count; c++)
                Add(g.m_fuelItems[c]);
        }

        /// <summary>
        /// If the turret already holds ammo, only allowed ammo whose prefab name matches the loaded
        /// type is offered, so a second kind is not fed. When the turret is empty or the ammo query
        /// throws, every allowed ammo is a candidate.
        /// </summary>
        private static void TurretAmmo(Turret t)
        {
            if (t.m_allowedAmmo == null) return;
            string loaded = null;
            try { if (t.GetAmmo() > 0) loaded = t.GetAmmoType(); }
            catch { }
            for (int c = 0; c < t.m_allowedAmmo.Count; c++)
            {
                ItemDrop d = t.m_allowedAmmo[c].m_ammo;
                if (d == null) continue;
                if (!string.IsNullOrEmpty(loaded) && d.gameObject.name != loaded) continue;
                Add(d);
            }
        }

        /// <summary>
        /// Each Before method handles only the plain interaction path: when the caller already
        /// supplies an item, nothing is borrowed. It checks that the station has room, fills
        /// Candidates and calls Borrow, leaving state inactive on any early return.
        /// </summary>
        internal static void BeforeSmelterFuel(Smelter sm, Humanoid user, ItemDrop.ItemData item, out Lend state)
        {
            state = default(Lend);
            Player p;
            Inventory inv;
            if (item != null || sm == null || !LocalUser(user, out p, out inv)) return;
            // Skips when less than one unit of room is left. Example: with m_maxFuel 20, a fuel
            // level of 19.5 exceeds 19, so nothing is borrowed, while 19 proceeds. An unreadable
            // fuel level gives -1 and proceeds.
            if (CallFloat(SmelterFuelM, sm, -1f) > sm.m_maxFuel - 1) return;
            Candidates.Clear();
            SmelterFuel(sm);
            Borrow(p, inv, out state);
        }

        internal static void BeforeSmelterOre(Smelter sm, Humanoid user, ItemDrop.ItemData item, out Lend state)
        {
            state = default(Lend);
            Player p;
            Inventory inv;
            if (item != null || sm == null || !LocalUser(user, out p, out inv)) return;
            // A queue at or over m_maxOre is full; an unreadable queue size gives -1 and proceeds.
            if (CallInt(SmelterQueueM, sm, -1) >= sm.m_maxOre) return;
            Candidates.Clear();
            SmelterOre(sm);
            Borrow(p, inv, out state);
        }

        internal static void BeforeFireplace(Fireplace f, Humanoid user, bool hold, bool alt, out Lend state)
        {
            state = default(Lend);
            Player p;
            Inventory inv;
            if (f == null || !LocalUser(user, out p, out inv)) return;

            // Do not borrow when the fire cannot take fuel.
            if (f.m_fuelItem == null || f.m_infiniteFuel || !f.m_canRefill)
                return;
            // While hold is set, a fire with no repeat interval takes no repeated feed, and a
            // repeat within the interval since m_lastUseTime is skipped. If that field cannot be
            // read, last stays 0.
            if (hold && f.m_holdRepeatInterval <= 0f)
                return;
            if (hold)
            {
                float last = 0f;
                try { if (FireLastUseF != null) last = (float)FireLastUseF.GetValue(f); }
                catch { }
                if (Time.time - last < f.m_holdRepeatInterval)
                    return;
            }

            ZNetView nv = f.GetComponent<ZNetView>();
            ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            // Fuel comes from the networked object data; without a valid ZNetView it is taken as
            // 0.
            float fuel = z != null ? z.GetFloat(ZDOVars.s_fuel, 0f) : 0f;
            // On a fire that can be turned off, a plain press without hold or alt does not borrow
            // while fuel remains.
            if (f.m_canTurnOff && !hold && !alt && fuel > 0f) return;
            // Rounding up treats any fraction as a full unit: fuel 9.2 with m_maxFuel 10 counts as
            // 10, so the fire is full.
            if (Mathf.CeilToInt(fuel) >= f.m_maxFuel) return;

            Candidates.Clear();
            Add(f.m_fuelItem);
            Borrow(p, inv, out state);
        }

        internal static void BeforeCookFood(CookingStation c, Humanoid user, out Lend state)
        {
            state = default(Lend);
            Player p;
            Inventory inv;
            if (c == null || !LocalUser(user, out p, out inv)) return;

            // A finished item is collected rather than cooked; a full or
            // unlit station takes nothing.
            if (CallBool(CookDoneM, c, false)) return;
            // A negative free slot means every slot is taken. An unreadable slot gives 0 and
            // proceeds, and an unreadable fire state counts as lit.
            if (CallInt(CookFreeSlotM, c, 0) < 0) return;
            if (c.m_requireFire && !CallBool(CookFireM, c, true)) return;

            Candidates.Clear();
            CookFood(c);
            Borrow(p, inv, out state);
        }

        internal static void BeforeCookFuel(CookingStation c, Humanoid user, ItemDrop.ItemData item, out Lend state)
        {
            state = default(Lend);
            Player p;
            Inventory inv;
            if (item != null || c == null || c.m_fuelItem == null || !LocalUser(user, out p, out inv)) return;
            if (CallFloat(CookFuelM, c, -1f) > c.m_maxFuel - 1)
                return;
            Candidates.Clear();
            Add(c.m_fuelItem);
            Borrow(p, inv, out state);
        }

        internal static void BeforeFermenter(Fermenter f, Humanoid user, bool hold, out Lend state)
        {
            state = default(Lend);
            Player p;
            Inventory inv;
            if (hold || f == null || !LocalUser(user, out p, out inv)) return;

            // Only an empty (status 0), roofed, unexposed fermenter the
            // player may access is filled.
            if (CallInt(FermStatusM, f, -1) != 0) return;
            if (!FieldBool(FermRoofF, f, true) || FieldBool(FermExposedF, f, false)) return;
            try
            {
                // A failed or throwing access check also skips the borrow.
                if (!PrivateArea.CheckAccess(f.transform.position, 0f, false, false))
                    return;
            }
            catch
            {
                return;
            }

            Candidates.Clear();
            FermentInputs(f);
            Borrow(p, inv, out state);
        }

        internal static void BeforeShield(ShieldGenerator g, Humanoid user, ItemDrop.ItemData item, out Lend state)
        {
            state = default(Lend);
            Player p;
            Inventory inv;
            if (item != null || g == null || !LocalUser(user, out p, out inv)) return;
            if (CallFloat(ShieldFuelM, g, -1f) > g.m_maxFuel - 1) return;
            Candidates.Clear();
            ShieldFuel(g);
            Borrow(p, inv, out state);
        }

        internal static void BeforeTurret(Turret t, Humanoid user, ItemDrop.ItemData item, out Lend state)
        {
            state = default(Lend);
            Player p;
            Inventory inv;
            if (item != null || t == null || !LocalUser(user, out p, out inv)) return;
            // An exception from the ammo query is ignored, and the borrow still goes ahead.
            try { if (t.GetAmmo() >= t.m_maxAmmo) return; }
            catch { }
            Candidates.Clear();
            TurretAmmo(t);
            Borrow(p, inv, out state);
        }

        // Every 0.5 s: while the player hovers a station, nearby containers
        // holding an item it needs that the player lacks are made ready.
        internal static void Tick()
        {
            if (!On) return;
            float now = Time.unscaledTime;
            if (now < _nextLook) return;
            // The next look is scheduled before any early return, so a look that finds nothing
            // still waits half a second before the next one.
            _nextLook = now + 0.5f;

            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;

            GameObject h = null;
            try { h = p.GetHoverObject(); } catch { }
            if (h == null) { _lastHover = null; return; }

            Candidates.Clear();
            // Only the first matching component type in this order is used: a hovered object is
            // treated as a smelter before a fire, cooking station, fermenter, shield generator or
            // turret.
            Smelter sm = h.GetComponentInParent<Smelter>();
            if (sm != null)
            {
                // Unlike the feed path, no fuel level or queue size is checked here.
                SmelterFuel(sm);
                SmelterOre(sm);
            }
            else
            {
                Fireplace fire = h.GetComponentInParent<Fireplace>();
                if (fire != null)
                {
                    if (fire.m_fuelItem != null && fire.m_canRefill && !fire.m_infiniteFuel)
                        Add(fire.m_fuelItem);
                }
                else
                {
                    CookingStation cook = h.GetComponentInParent<CookingStation>();
                    if (cook != null)
                    {
                        CookFood(cook);
                        if (cook.m_useFuel && cook.m_fuelItem != null)
                            Add(cook.m_fuelItem);
                    }
                    else
                    {
                        Fermenter ferm = h.GetComponentInParent<Fermenter>();
                        if (ferm != null)
                        {
                            FermentInputs(ferm);
                        }
                        else
                        {
                            ShieldGenerator shield = h.GetComponentInParent<ShieldGenerator>();
                            if (shield != null)
                            {
                                ShieldFuel(shield);
                            }
                            else
                            {
                                Turret turret = h.GetComponentInParent<Turret>();
                                if (turret != null)
                                    TurretAmmo(turret);
                            }
                        }
                    }
                }
            }

                if (Candidates.Count == 0) { _lastHover = null; return; }
                _lastHover = h;
                Inventory inv = p.GetInventory();
                if (inv == null) return;
                // Walks backwards so RemoveAt does not skip the element after a removed one; what
                // remains are the items the player lacks.
                for (int c = Candidates.Count - 1; c >= 0; c--)
                    if (inv.CountItems(Candidates[c].m_itemData.m_shared.m_name, -1, false) > 0)
                        Candidates.RemoveAt(c);
                if (Candidates.Count == 0) return;

                Query(p);
                // Each container holding at least one remaining candidate is passed to PlayerReady
                // once; the break avoids repeat calls for the same container.
                for (int c = 0; c < NearbyContainers.Count; c++)
                {
                    Inventory inv2 = NearbyContainers[c].GetInventory();
                    if (inv2 == null) continue;
                    for (int n = 0; n < Candidates.Count; n++)
                    {
                        if (inv2.CountItems(Candidates[n].m_itemData.m_shared.m_name, -1, false) > 0)
                        {
                            ContainerRegistry.PlayerReady(NearbyContainers[c]);
                            break;
                        }
                    }
                }
            
        }
    }

    /// <summary>
    /// Harmony runs Prefix before Smelter.OnAddFuel and Finalizer after it, even when the original
    /// throws, and passes __state between them. The prefix returns void, so the original always
    /// runs.
    /// </summary>
    [HarmonyPatch(typeof(Smelter), "OnAddFuel")]
    internal static class SmelterAddFuelPatch
    {
        private static void Prefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item, out StationPull.Lend __state)
        {
            // State is reset both before the call and after a failure, so a throwing Before method
            // leaves an inactive loan and the finalizer does nothing.
            __state = default(StationPull.Lend);
            try { StationPull.BeforeSmelterFuel(__instance, user, item, out __state); }
            catch (Exception e) { __state = default(StationPull.Lend); Plugin.Warn("Feed station (fuel): " + e.Message); }
        }
        /// <summary>
        /// Errors from returning the item are logged here rather than thrown out of the finalizer.
        /// </summary>
        private static void Finalizer(Humanoid user, StationPull.Lend __state)
        {
            try { StationPull.After(user, __state); }
            catch (Exception e) { Plugin.Warn("Feed station (fuel, return): " + e.Message); }
        }
    }

    /// <summary>
    /// Uses the same prefix and finalizer pairing as the fuel patch, for ore added through
    /// Smelter.OnAddOre.
    /// </summary>
    [HarmonyPatch(typeof(Smelter), "OnAddOre")]
    internal static class SmelterAddOrePatch
    {
        private static void Prefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item, out StationPull.Lend __state)
        {
            __state = default(StationPull.Lend);
            try { StationPull.BeforeSmelterOre(__instance, user, item, out __state); }
            catch (Exception e) { __state = default(StationPull.Lend); Plugin.Warn("Feed station (material): " + e.Message); }
        }
        private static void Finalizer(Humanoid user, StationPull.Lend __state)
        {
            try { StationPull.After(user, __state); }
            catch (Exception e) { Plugin.Warn("Feed station (material, return): " + e.Message); }
        }
    }

    /// <summary>
    /// Passes hold and alt through so the fire's repeat and turn-off rules can be checked before
    /// borrowing.
    /// </summary>
    [HarmonyPatch(typeof(Fireplace), "Interact")]
    internal static class FireplaceFeedPatch
    {
        private static void Prefix(Fireplace __instance, Humanoid user, bool hold, bool alt, out StationPull.Lend __state)
        {
            __state = default(StationPull.Lend);
            try { StationPull.BeforeFireplace(__instance, user, hold, alt, out __state); }
            catch (Exception e) { __state = default(StationPull.Lend); Plugin.Warn("Feed station (fire): " + e.Message); }
        }
        private static void Finalizer(Humanoid user, StationPull.Lend __state)
        {
            try { StationPull.After(user, __state); }
            catch (Exception e) { Plugin.Warn("Feed station (fire, return): " + e.Message); }
        }
    }

    /// <summary>
    /// This interaction has no item argument, so the prefix always goes through BeforeCookFood's
    /// own checks.
    /// </summary>
    [HarmonyPatch(typeof(CookingStation), "OnInteract")]
    internal static class CookingFoodFeedPatch
    {
        private static void Prefix(CookingStation __instance, Humanoid user, out StationPull.Lend __state)
        {
            __state = default(StationPull.Lend);
            try { StationPull.BeforeCookFood(__instance, user, out __state); }
            catch (Exception e) { __state = default(StationPull.Lend); Plugin.Warn("Feed station (cooking): " + e.Message); }
        }
        private static void Finalizer(Humanoid user, StationPull.Lend __state)
        {
            try { StationPull.After(user, __state); }
            catch (Exception e) { Plugin.Warn("Feed station (cooking, return): " + e.Message); }
        }
    }

    /// <summary>
    /// The item argument lets an interaction that already names an item skip borrowing.
    /// </summary>
    [HarmonyPatch(typeof(CookingStation), "OnAddFuelSwitch")]
    internal static class CookingFuelFeedPatch
    {
        private static void Prefix(CookingStation __instance, Humanoid user, ItemDrop.ItemData item, out StationPull.Lend __state)
        {
            __state = default(StationPull.Lend);
            try { StationPull.BeforeCookFuel(__instance, user, item, out __state); }
            catch (Exception e) { __state = default(StationPull.Lend); Plugin.Warn("Feed station (oven fuel): " + e.Message); }
        }
        private static void Finalizer(Humanoid user, StationPull.Lend __state)
        {
            try { StationPull.After(user, __state); }
            catch (Exception e) { Plugin.Warn("Feed station (oven fuel, return): " + e.Message); }
        }
    }

    /// <summary>
    /// Hold is passed so held interactions on a fermenter never borrow.
    /// </summary>
    [HarmonyPatch(typeof(Fermenter), "Interact")]
    internal static class FermenterFeedPatch
    {
        private static void Prefix(Fermenter __instance, Humanoid user, bool hold, out StationPull.Lend __state)
        {
            __state = default(StationPull.Lend);
            try { StationPull.BeforeFermenter(__instance, user, hold, out __state); }
            catch (Exception e) { __state = default(StationPull.Lend); Plugin.Warn("Feed station (fermenter): " + e.Message); }
        }
        private static void Finalizer(Humanoid user, StationPull.Lend __state)
        {
            try { StationPull.After(user, __state); }
            catch (Exception e) { Plugin.Warn("Feed station (fermenter, return): " + e.Message); }
        }
    }

    /// <summary>
    /// Shield generator fuel follows the same rule: a loan is made only when no item is supplied
    /// and one more unit fits.
    /// </summary>
    [HarmonyPatch(typeof(ShieldGenerator), "OnAddFuel")]
    internal static class ShieldFeedPatch
    {
        private static void Prefix(ShieldGenerator __instance, Humanoid user, ItemDrop.ItemData item, out StationPull.Lend __state)
        {
            __state = default(StationPull.Lend);
            try { StationPull.BeforeShield(__instance, user, item, out __state); }
            catch (Exception e) { __state = default(StationPull.Lend); Plugin.Warn("Feed station (shield): " + e.Message); }
        }
        private static void Finalizer(Humanoid user, StationPull.Lend __state)
        {
            try { StationPull.After(user, __state); }
            catch (Exception e) { Plugin.Warn("Feed station (shield, return): " + e.Message); }
        }
    }

    /// <summary>
    /// Ballista ammo is borrowed only when the turret is below m_maxAmmo, or when its ammo count
    /// cannot be read.
    /// </summary>
    [HarmonyPatch(typeof(Turret), "UseItem")]
    internal static class TurretFeedPatch
    {
        private static void Prefix(Turret __instance, Humanoid user, ItemDrop.ItemData item, out StationPull.Lend __state)
        {
            __state = default(StationPull.Lend);
            try { StationPull.BeforeTurret(__instance, user, item, out __state); }
            catch (Exception e) { __state = default(StationPull.Lend); Plugin.Warn("Feed station (ballista): " + e.Message); }
        }
        private static void Finalizer(Humanoid user, StationPull.Lend __state)
        {
            try { StationPull.After(user, __state); }
            catch (Exception e) { Plugin.Warn("Feed station (ballista, return): " + e.Message); }
        }
    }
}
