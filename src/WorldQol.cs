/*
 * Changes how the world behaves through Harmony patches. The patches pass game objects to the
 * static WorldQol class, while WorldQol.Tick copies settings from Cfg into static fields at most
 * once per unscaled second, and every patch call reads those fields. Portal targets and effect
 * areas met through Awake hooks, and beacons added here, are kept in lists. A change of
 * Cfg.Version can then rescale or reset all of them at once. The door, portal, area and beacon
 * collections are pruned or cleared once they pass a size. Rested restore, trader prices, beacons
 * and ship ownership run from Tick, each in its own try block, so one failure leaves the others
 * running.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace UltimateQOL
{
    // World-side comforts: doors that close themselves, portals monsters ignore,
    // spawn-free and comfort ranges, rain wear, safe tames, breeding status, rested
    // kept across logouts, trader prices, repairs at stations, location beacons and
    // the helmsman owning the ship. Settings are re-read once a second.
    internal static class WorldQol
    {
        /// <summary>
        /// Feature switches copied from Cfg by Tick; the patches test these fields rather than
        /// reading the settings.
        /// </summary>
        internal static bool DoorsOn;
        internal static bool PortalsOn;
        internal static bool SpawnOn;
        internal static bool RainOn;
        internal static bool SafeOn;
        internal static bool BreedOn;
        internal static bool RestedOn;
        internal static bool RepairOn;
        internal static bool TopOn;
        internal static bool SellOn;
        internal static bool WishOn;
        internal static bool CaptainOn;

        /// <summary>
        /// Scale factors, each from Pct and so within 0.1 to 5; the three spawn-free factors fall
        /// back to 1 while SpawnOn is off.
        /// </summary>
        internal static float DoorSeconds = 15f;
        internal static float StationPct = 1f;
        internal static float FirePct = 1f;
        internal static float PortalPct = 1f;
        /// <summary>
        /// ComfortRadius is in meters: 10 times its factor, so a setting of 150 gives 15. Exactly
        /// 10 lets the original comfort lookup run.
        /// </summary>
        internal static float ComfortRadius = 10f;
        internal static float WarmthPct = 1f;

        /// <summary>
        /// Key in the player's custom data that holds the rested seconds as an invariant-culture
        /// whole-number string.
        /// </summary>
        private const string RestedKey = "UQOL_rested";

        // Area kinds whose radius is scaled.
        private const int KindFire = 1;
        private const int KindPortal = 2;
        private const int KindWarmth = 3;

        /// <summary>
        /// Unscaled time at which Tick next reads the settings.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Last Cfg.Version applied; int.MinValue makes the first settings pass apply portals,
        /// areas and beacons.
        /// </summary>
        private static int _version = int.MinValue;

        /// <summary>
        /// One-entry cache of the last breeding line, reused for one second for the same tameable.
        /// </summary>
        private static Tameable _breedFor;
        private static float _breedAt;
        private static string _breedLine;

        /// <summary>
        /// Player object whose stored rested time was already handled; a new player object after a
        /// respawn or reload is handled again.
        /// </summary>
        private static Player _restedFor;
        /// <summary>
        /// Pricing is redone whenever the ObjectDB instance or the settings sign differs from these
        /// two; int.MinValue forces the first pass.
        /// </summary>
        private static ObjectDB _pricedDb;
        private static int _pricedSign = int.MinValue;
        /// <summary>
        /// Countdown of Tick calls left before the station repair runs.
        /// </summary>
        private static int _repairFrames;

        /// <summary>
        /// Field accessors looked up by name; every use tests them for null first.
        /// </summary>
        private static readonly AccessTools.FieldRef<Door, ZNetView> DoorView = Ref<Door, ZNetView>("m_nview");
        /// <summary>
        /// Both keyed by Door instance ID: when the door was first seen open (game time), and
        /// whether it may be closed automatically.
        /// </summary>
        private static readonly Dictionary<int, float> OpenedAt = new Dictionary<int, float>();
        private static readonly Dictionary<int, bool> DoorOk = new Dictionary<int, bool>();
        /// <summary>
        /// Every StaticTarget of a loaded portal, plus its original targeting flags by instance ID,
        /// so switching the feature off can restore them.
        /// </summary>
        private static readonly List<StaticTarget> PortalTargets = new List<StaticTarget>();
        private static readonly Dictionary<int, TargetWas> TargetOriginal = new Dictionary<int, TargetWas>();
        /// <summary>
        /// Effect areas whose collider radius is scaled, one entry per collider.
        /// </summary>
        private static readonly List<Area> Areas = new List<Area>();
        private static readonly AccessTools.FieldRef<CraftingStation, float> BuildRange = Ref<CraftingStation, float>("m_buildRange");
        private static readonly FieldInfo StationsF = AccessTools.Field(typeof(CraftingStation), "m_allStations");
        private static readonly AccessTools.FieldRef<Tameable, Character> TameChar = Ref<Tameable, Character>("m_character");
        private static readonly MethodInfo PregnantM = AccessTools.Method(typeof(Procreation), "IsPregnant", Type.EmptyTypes, null);
        private static readonly AccessTools.FieldRef<StatusEffect, float> SeTime = Ref<StatusEffect, float>("m_time");
        /// <summary>
        /// Hides and HidePrice are parallel arrays: a hide prefab's price is the entry at the same
        /// index, so TrollHide is 5.
        /// </summary>
        private static readonly string[] Hides = { "LeatherScraps", "DeerHide", "TrollHide", "WolfPelt", "BjornHide", "LoxPelt", "ScaleHide", "AskHide" };
        private static readonly int[] HidePrice = { 1, 2, 5, 5, 5, 8, 6, 10 };
        /// <summary>
        /// Item data given a price here, with that price; PricedByMod lets other code tell these
        /// apart from the game's own values.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, int> Priced = new Dictionary<ItemDrop.ItemData.SharedData, int>();
        private static readonly MethodInfo RepairOneM = AccessTools.Method(typeof(InventoryGui), "RepairOneItem", Type.EmptyTypes, null);
        private static readonly MethodInfo CanRepairAnyM = AccessTools.Method(typeof(InventoryGui), "HaveRepairableItems", Type.EmptyTypes, null);
        /// <summary>
        /// NewLocations and NewAt are parallel lists: a location is processed once unscaled time
        /// reaches its entry in NewAt.
        /// </summary>
        private static readonly List<Location> NewLocations = new List<Location>();
        private static readonly List<float> NewAt = new List<float>();
        /// <summary>
        /// Beacon components added by Mark, kept so their range can be changed or zeroed later.
        /// </summary>
        private static readonly List<Beacon> Ours = new List<Beacon>();
        private static readonly AccessTools.FieldRef<Ship, ZNetView> ShipView = Ref<Ship, ZNetView>("m_nview");

        private sealed class TargetWas
        {
            /// <summary>
            /// Targeting flags as they were before this class changed them.
            /// </summary>
            internal bool Primary;
            internal bool Random;
        }

        private sealed class Area
        {
            /// <summary>
            /// Base is the collider radius when first seen; scaling always starts from it, so
            /// repeated changes never compound.
            /// </summary>
            internal EffectArea A;
            internal SphereCollider C;
            internal float Base;
            internal int Kind;
        }

        private static bool B(BoolSetting s)
        {
            // A missing setting reads as off.
            return s != null && s.Value;
        }

        private static float Pct(IntSetting s)
        {
            if (s == null)
            {
                // A missing setting means 100 percent.
                return 1f;
            }
            // The percent is clamped to 10..500 and turned into a factor: 250 gives 2.5, and 5 is
            // raised to 10, giving 0.1.
            return Mathf.Clamp(s.Value, 10, 500) / 100f;
        }

        internal static void Tick()
        {
            float now = Time.unscaledTime;
            // The repair countdown advances on every call, not only once a second, so it counts
            // Tick calls.
            if (_repairFrames > 0)
            {
                Repair();
            }
            if (now < _next)
            {
                return;
            }
            _next = now + 1f;
            DoorsOn = B(Cfg.DoorAuto);
            // Door delay is clamped to 3..300 seconds, with 15 when the setting is missing.
            DoorSeconds = Cfg.DoorSeconds != null ? Mathf.Clamp(Cfg.DoorSeconds.Value, 3, 300) : 15f;
            PortalsOn = B(Cfg.PortalNoTarget);
            SpawnOn = B(Cfg.SpawnFreeOn);
            // With spawn-free off these factors are 1, so tracked radii return to their base on
            // the next rescale.
            StationPct = SpawnOn ? Pct(Cfg.SpawnFreeStation) : 1f;
            FirePct = SpawnOn ? Pct(Cfg.SpawnFreeFire) : 1f;
            PortalPct = SpawnOn ? Pct(Cfg.SpawnFreePortal) : 1f;
            ComfortRadius = 10f * Pct(Cfg.ComfortRange);
            WarmthPct = Pct(Cfg.FireWarmthRange);
            RainOn = B(Cfg.NoRainDamage);
            SafeOn = B(Cfg.SafeTames);
            BreedOn = B(Cfg.BreedStatus);
            RestedOn = B(Cfg.KeepRested);
            // RepairOn is set when either repair setting is on.
            RepairOn = B(Cfg.RepairOnWorkbenchOpen) || B(Cfg.RepairAtStations);
            TopOn = B(Cfg.FillTopFirst);
            SellOn = B(Cfg.SellFood) || B(Cfg.SellHides);
            WishOn = B(Cfg.WishboneFinds);
            CaptainOn = B(Cfg.CaptainOwnsShip);
            // Tracked objects are only rescaled and reset when the settings version changes.
            if (_version != Cfg.Version)
            {
                _version = Cfg.Version;
                try
                {
                    ApplyPortals();
                }
                catch (Exception e)
                {
                    Plugin.Warn("Portal targets: " + e.Message);
                }
                try
                {
                    ApplySpawnAreas();
                }
                catch (Exception e)
                {
                    Plugin.Warn("Spawn-free areas: " + e.Message);
                }
                try
                {
                    // Beacon failures are dropped without a warning.
                    ApplyBeacons();
                }
                catch
                {
                }
            }
            try
            {
                // Called every second but cheap: it returns early unless the database or the
                // settings sign changed.
                Prices();
            }
            catch (Exception e)
            {
                Plugin.Warn("Trader prices: " + e.Message);
            }
            try
            {
                Rested();
            }
            catch
            {
            }
            try
            {
                if (WishOn)
                {
                    Beacons(now);
                }
            }
            catch
            {
            }
            try
            {
                if (CaptainOn)
                {
                    Captain();
                }
            }
            catch
            {
            }
        }

        internal static AccessTools.FieldRef<T, F> Ref<T, F>(string name) where T : class
        {
            // The fields built through this are null-checked before use.
            return GameFixes.Ref<T, F>(name);
        }

        // An open door placed by a player closes after DoorSeconds, unless someone stands in it.
        internal static void DoorLook(Door door)
        {
            // Only the owner of the door's network object changes its state; other clients leave
            // it alone.
            ZNetView view = DoorView != null ? DoorView(door) : null;
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            int id = door.GetInstanceID();
            // State 0 is closed. A closed door forgets its open time, so reopening starts a fresh
            // delay.
            if (zdo.GetInt(ZDOVars.s_state, 0) == 0)
            {
                OpenedAt.Remove(id);
                return;
            }
            bool ok;
            // Eligibility is computed once per door: it must be placed by a player, need no key,
            // and be closable.
            if (!DoorOk.TryGetValue(id, out ok))
            {
                Piece piece = door.GetComponent<Piece>();
                ok = piece != null && piece.IsPlacedByPlayer() && door.m_keyItem == null && !door.m_canNotBeClosed;
                // Past a size the caches are emptied outright. They refill as doors update, and an
                // open door then starts its delay again.
                if (DoorOk.Count > 4096)
                {
                    DoorOk.Clear();
                }
                DoorOk[id] = ok;
            }
            if (!ok)
            {
                return;
            }
            float now = Time.time;
            float opened;
            // The first sighting of an open door only records the time; the delay counts from
            // then.
            if (!OpenedAt.TryGetValue(id, out opened))
            {
                if (OpenedAt.Count > 1024)
                {
                    OpenedAt.Clear();
                }
                OpenedAt[id] = now;
                return;
            }
            if (now - opened < DoorSeconds)
            {
                return;
            }
            // Someone in the doorway postpones closing by two seconds. With DoorSeconds 15, a door
            // opened at 100 and occupied at 115 has its time set to 102, so the next attempt is at
            // 117.
            if (Doorway(door.transform.position))
            {
                OpenedAt[id] = now - DoorSeconds + 2f;
                return;
            }
            // Writing state 0 into the ZDO closes the door.
            zdo.Set(ZDOVars.s_state, 0, false);
            OpenedAt.Remove(id);
        }

        private static bool Doorway(Vector3 at)
        {
            // A live character counts when it is within 1.5 m horizontally (2.25 is 1.5 squared)
            // and between 1.5 m below and 3 m above the door's position.
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c != null && !c.IsDead())
                {
                    Vector3 d = c.transform.position - at;
                    if (d.x * d.x + d.z * d.z < 2.25f && d.y > -1.5f && d.y < 3f)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        internal static void PortalLoaded(TeleportWorld portal)
        {
            // Only the first StaticTarget under the portal is handled.
            StaticTarget target = portal.GetComponentInChildren<StaticTarget>();
            if (target == null)
            {
                return;
            }
            int id = target.GetInstanceID();
            // Originals are recorded once per target, so a later call never saves flags this class
            // already cleared.
            if (!TargetOriginal.ContainsKey(id))
            {
                // Past 256 targets, destroyed ones are pruned. If the originals table still
                // exceeds 1024 it is cleared, and targets left without an entry are then skipped
                // by ApplyPortal.
                if (PortalTargets.Count > 256)
                {
                    PortalTargets.RemoveAll(x => x == null);
                    if (TargetOriginal.Count > 1024)
                    {
                        TargetOriginal.Clear();
                    }
                }
                TargetOriginal[id] = new TargetWas { Primary = target.m_primaryTarget, Random = target.m_randomTarget };
                PortalTargets.Add(target);
            }
            ApplyPortal(target);
        }

        private static void ApplyPortal(StaticTarget st)
        {
            TargetWas was;
            if (!TargetOriginal.TryGetValue(st.GetInstanceID(), out was))
            {
                return;
            }
            // With the feature on both flags are false; with it off the saved flags come back.
            st.m_primaryTarget = !PortalsOn && was.Primary;
            st.m_randomTarget = !PortalsOn && was.Random;
        }

        private static void ApplyPortals()
        {
            // The loop runs backwards so RemoveAt does not skip entries.
            for (int i = PortalTargets.Count - 1; i >= 0; i--)
            {
                StaticTarget st = PortalTargets[i];
                if (st == null)
                {
                    PortalTargets.RemoveAt(i);
                }
                else
                {
                    ApplyPortal(st);
                }
            }
            // Once no live targets remain, the saved flags are dropped too.
            if (PortalTargets.Count == 0)
            {
                TargetOriginal.Clear();
            }
        }

        internal static void AreaLoaded(EffectArea area)
        {
            // Warmth means a heat area that is not also a player-base area; any other area counts
            // only if it is a player-base area.
            bool warmth = (area.m_type & EffectArea.Type.Heat) != 0 && (area.m_type & EffectArea.Type.PlayerBase) == 0;
            if (!warmth && (area.m_type & EffectArea.Type.PlayerBase) == 0)
            {
                return;
            }
            SphereCollider collider = area.GetComponent<SphereCollider>();
            if (collider == null)
            {
                return;
            }
            int kind;
            if (warmth)
            {
                kind = KindWarmth;
            }
            else
            {
                // A crafting station's own effect collider is sized by StationArea from its build
                // range, so it is not tracked here.
                CraftingStation station = area.GetComponentInParent<CraftingStation>();
                if (station != null && ReferenceEquals(station.m_effectAreaCollider, collider))
                {
                    return;
                }
                // A base area under a fireplace scales with FirePct and one under a portal with
                // PortalPct; any other base area is left alone.
                kind = area.GetComponentInParent<Fireplace>() != null ? KindFire
                    : area.GetComponentInParent<TeleportWorld>() != null ? KindPortal : -1;
                if (kind < 0)
                {
                    return;
                }
            }
            if (Areas.Count > 256)
            {
                Areas.RemoveAll(x => x.C == null);
            }
            // A collider already tracked keeps its first base radius.
            for (int i = 0; i < Areas.Count; i++)
            {
                if (ReferenceEquals(Areas[i].C, collider))
                {
                    return;
                }
            }
            Area entry = new Area { A = area, C = collider, Base = collider.radius, Kind = kind };
            Areas.Add(entry);
            // Example: a portal area of radius 4 with PortalPct 0.5 becomes 2. A later factor of 2
            // gives 8, computed from the stored base, not from 2.
            collider.radius = entry.Base * PctForKind(kind);
        }

        private static float PctForKind(int kind)
        {
            switch (kind)
            {
                case KindWarmth:
                    return WarmthPct;
                case KindPortal:
                    return PortalPct;
                case KindFire:
                    return FirePct;
            }
            // Unknown kinds keep their base radius.
            return 1f;
        }

        private static void ApplySpawnAreas()
        {
            for (int i = Areas.Count - 1; i >= 0; i--)
            {
                Area area = Areas[i];
                if (area.C == null)
                {
                    Areas.RemoveAt(i);
                }
                else
                {
                    area.C.radius = area.Base * PctForKind(area.Kind);
                }
            }
            // m_allStations is a static list read by reflection. If it or the build-range accessor
            // is missing, only the tracked areas are updated.
            List<CraftingStation> stations = StationsF != null ? StationsF.GetValue(null) as List<CraftingStation> : null;
            if (stations == null || BuildRange == null)
            {
                return;
            }
            for (int i = 0; i < stations.Count; i++)
            {
                StationArea(stations[i]);
            }
        }

        internal static void StationArea(CraftingStation s)
        {
            // Called from the GetExtensions postfix and from ApplySpawnAreas.
            if (s == null || BuildRange == null)
            {
                return;
            }
            // Radius is the build range times StationPct, so 20 and 0.5 give 10; a non-sphere
            // collider or a zero range is left as it is.
            SphereCollider collider = s.m_effectAreaCollider as SphereCollider;
            float range = BuildRange(s);
            if (collider != null && range > 0f)
            {
                collider.radius = range * StationPct;
            }
        }

        // A tame is spared hits from players (unless with a tamed-only weapon) and other tames.
        internal static bool Spare(Character target, HitData hit)
        {
            // True means the Damage prefix drops the hit. Only tamed, non-player targets can be
            // spared.
            if (hit == null || target == null || target.IsPlayer() || !target.IsTamed())
            {
                return false;
            }
            Character attacker = hit.GetAttacker();
            if (attacker == null)
            {
                return false;
            }
            // A hit that carries only a status effect and no damage goes through.
            if (hit.m_statusEffectHash != 0 && hit.GetTotalDamage() <= 0f)
            {
                return false;
            }
            if (attacker.IsPlayer())
            {
                // Player hits are spared unless the weapon is tamed-only. Creature hits are spared
                // only when the attacker is tamed itself, and hits without an attacker always
                // land.
                return !TamedOnlyWeapon(attacker);
            }
            return attacker.IsTamed();
        }

        internal static bool TamedOnlyWeapon(Character who)
        {
            Humanoid humanoid = who as Humanoid;
            if (humanoid == null)
            {
                return false;
            }
            // The locally known current weapon is checked first.
            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            if (weapon != null && weapon.m_shared != null && weapon.m_shared.m_tamedOnly)
            {
                return true;
            }
            try
            {
                // Otherwise the right-hand item hash in the character's ZDO is looked up in
                // ObjectDB; a zero hash, a missing prefab or any exception gives false.
                ZNetView view = who.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                int hash = zdo != null ? zdo.GetInt(ZDOVars.s_rightItem, 0) : 0;
                if (hash == 0 || ObjectDB.instance == null)
                {
                    return false;
                }
                GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                return drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null && drop.m_itemData.m_shared.m_tamedOnly;
            }
            catch
            {
                return false;
            }
        }

        internal static string Breeding(Tameable t)
        {
            float now = Time.unscaledTime;
            // The same tameable within one unscaled second reuses the last line; a different one
            // replaces the cache.
            if (ReferenceEquals(t, _breedFor) && now - _breedAt < 1f)
            {
                return _breedLine;
            }
            _breedFor = t;
            _breedAt = now;
            _breedLine = BreedLine(t);
            return _breedLine;
        }

        private static string BreedLine(Tameable t)
        {
            Character character = TameChar != null ? TameChar(t) : null;
            Procreation procreation = t.GetComponent<Procreation>();
            ZNetView view = t.GetComponent<ZNetView>();
            if (character == null || procreation == null || view == null || !view.IsValid() || !character.IsTamed())
            {
                // Null means nothing is appended to the hover text.
                return null;
            }
            ZDO zdo = view.GetZDO();
            // Checks run in order and the first match decides the line: blocked by AnimalDef,
            // pregnant, alerted, hungry, crowded, no partner, and otherwise love points.
            AnimalDef def = Cfg.AnimalFor(Utils.GetPrefabName(t.gameObject));
            if (def != null && def.BlockBreed != null && def.BlockBreed.Value)
            {
                return Paint("#ff9070", Translation.T("tm_b_blocked"));
            }
            // Invoked by reflection; if the method was not found, pregnancy is never shown.
            if (PregnantM != null && (bool)PregnantM.Invoke(procreation, null))
            {
                // The ZDO holds the pregnancy start as DateTime ticks. Remaining time is the
                // duration minus the elapsed network time, so 600 s with 450 s elapsed leaves 150
                // s; a negative result shows as zero.
                long since = zdo.GetLong(ZDOVars.s_pregnant, 0L);
                double left = since != 0L && ZNet.instance != null
                    ? procreation.m_pregnancyDuration - (ZNet.instance.GetTime() - new DateTime(since)).TotalSeconds
                    : 0d;
                return Paint("#ffd27f", Translation.T("tm_b_pregnant", new object[] { AutomationSystem.Duration((float)Math.Max(0d, left)) }));
            }
            BaseAI ai = character.GetComponent<BaseAI>();
            if (ai != null && ai.IsAlerted())
            {
                return Paint("#ff9070", Translation.T("tm_b_scared"));
            }
            if (t.IsHungry())
            {
                return Paint("#ff9070", Translation.T("tm_b_hungry"));
            }
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene != null ? scene.GetPrefab(zdo.GetPrefab()) : null;
            if (prefab == null)
            {
                return null;
            }
            Vector3 pos = t.transform.position;
            // Instances of its own prefab within the total check range, plus those of the
            // offspring prefab when it differs, are compared with the maximum.
            int count = SpawnSystem.GetNrOfInstances(prefab, pos, procreation.m_totalCheckRange, false, false);
            GameObject offspring = procreation.m_offspring != null && scene != null ? scene.GetPrefab(Utils.GetPrefabName(procreation.m_offspring)) : null;
            if (offspring != null && offspring != prefab)
            {
                count += SpawnSystem.GetNrOfInstances(offspring, pos, procreation.m_totalCheckRange, false, false);
            }
            if (count >= procreation.m_maxCreatures)
            {
                return Paint("#ff9070", Translation.T("tm_b_crowd", new object[] { count, procreation.m_maxCreatures }));
            }
            // Partners are counted within partner range, using the separate partner prefab if one
            // is set. With its own prefab two are required, with a separate partner one, and none
            // when a no-partner offspring exists.
            int partners = SpawnSystem.GetNrOfInstances(procreation.m_seperatePartner != null ? procreation.m_seperatePartner : prefab,
                pos, procreation.m_partnerCheckRange, false, true);
            if (procreation.m_noPartnerOffspring == null && (procreation.m_seperatePartner == null ? partners < 2 : partners < 1))
            {
                return Paint("#ff9070", Translation.T("tm_b_partner"));
            }
            // Shows the current love points against the required number.
            return Paint("#a0e080", Translation.T("tm_b_love", new object[] { procreation.GetLovePoints(), procreation.m_requiredLovePoints }));
        }

        private static string Paint(string hex, string text)
        {
            // Wraps the text in a rich-text color tag.
            return "<color=" + hex + ">" + text + "</color>";
        }

        // Rested time left is stored with the character and restored on the next spawn.
        internal static void SaveRested(Player p)
        {
            // Only the local player's own save is touched.
            if (p == null || !ReferenceEquals(p, Player.m_localPlayer) || p.m_customData == null)
            {
                return;
            }
            // When the feature is off or the player is dead, the left time is 0 and the stored
            // value is removed.
            StatusEffect rested = RestedOn && !p.IsDead() ? p.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested) : null;
            float left = rested != null ? rested.GetRemaningTime() : 0f;
            // Anything over 5 s is stored rounded to whole seconds, so 845.3 becomes "845".
            if (left > 5f)
            {
                p.m_customData[RestedKey] = left.ToString("0", CultureInfo.InvariantCulture);
                return;
            }
            p.m_customData.Remove(RestedKey);
        }

        internal static void Died(Player p)
        {
            // Death discards stored rested time, so it is not restored on respawn.
            if (p != null && p.m_customData != null)
            {
                p.m_customData.Remove(RestedKey);
            }
        }

        private static void Rested()
        {
            Player player = Player.m_localPlayer;
            // Runs once per player object. While teleporting or dead it simply waits, since
            // _restedFor is not yet set.
            if (player == null || ReferenceEquals(player, _restedFor) || player.IsTeleporting() || player.IsDead())
            {
                return;
            }
            _restedFor = player;
            string stored;
            if (player.m_customData == null || !player.m_customData.TryGetValue(RestedKey, out stored))
            {
                return;
            }
            // The key is removed before parsing, so a stored value is used at most once, even when
            // the feature is off or the text is bad.
            player.m_customData.Remove(RestedKey);
            float seconds;
            if (!RestedOn || !float.TryParse(stored, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) || seconds <= 5f)
            {
                return;
            }
            // Rested is added afresh, then its length is set to the stored seconds and its elapsed
            // time to zero, so the time left equals the saved value.
            StatusEffect effect = player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested, true, 0, 0f, 0);
            if (effect == null)
            {
                return;
            }
            effect.m_ttl = seconds;
            if (SeTime != null)
            {
                SeTime(effect) = 0f;
            }
        }

        internal static bool PricedByMod(ItemDrop.ItemData.SharedData s)
        {
            return s != null && Priced.ContainsKey(s);
        }

        // Unsellable food and hides get a trader value; the prices are undone when the settings change.
        private static void Prices()
        {
            ObjectDB db = ObjectDB.instance;
            bool food = B(Cfg.SellFood);
            bool hides = B(Cfg.SellHides);
            int percent = Cfg.SellPercent != null ? Mathf.Clamp(Cfg.SellPercent.Value, 10, 500) : 100;
            // Packs both switches into the low two bits and the percent above them: food on, hides
            // off and 150% give 1 + 600 = 601. Each combination gives a distinct sign.
            int sign = (food ? 1 : 0) + (hides ? 2 : 0) + percent * 4;
            if (ReferenceEquals(db, _pricedDb) && sign == _pricedSign)
            {
                return;
            }
            // Every price set earlier is reset to 0 before the new pass, so turning a switch off
            // or changing the percent leaves no old prices behind.
            foreach (KeyValuePair<ItemDrop.ItemData.SharedData, int> kv in Priced)
            {
                if (kv.Key != null)
                {
                    kv.Key.m_value = 0;
                }
            }
            Priced.Clear();
            _pricedDb = db;
            _pricedSign = sign;
            if (db == null || !food && !hides)
            {
                return;
            }
            for (int i = 0; i < db.m_items.Count; i++)
            {
                GameObject prefab = db.m_items[i];
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData shared = drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
                // Items that already have a price, or whose shared data was already handled, are
                // skipped.
                if (shared == null || shared.m_value > 0 || Priced.ContainsKey(shared))
                {
                    continue;
                }
                int price = 0;
                if (hides)
                {
                    // Hides are matched by prefab name, and a hide price takes precedence over a
                    // food price.
                    int index = Array.IndexOf(Hides, prefab.name);
                    if (index >= 0)
                    {
                        price = HidePrice[index];
                    }
                }
                if (price == 0 && food && shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                    && shared.m_food + shared.m_foodStamina + shared.m_foodEitr > 0f)
                {
                    // Food price is the total of food, stamina and eitr divided by 20, rounded,
                    // and at least 1: 60 + 20 + 0 gives 4.
                    price = Mathf.Max(1, Mathf.RoundToInt((shared.m_food + shared.m_foodStamina + shared.m_foodEitr) / 20f));
                }
                if (price > 0)
                {
                    // The percent scales the base price, never below 1: 4 at 200% gives 8.
                    shared.m_value = Mathf.Max(1, Mathf.RoundToInt(price * percent / 100f));
                    Priced[shared] = shared.m_value;
                }
            }
        }

        internal static void StationOpened()
        {
            // The repair waits three Tick calls, giving the station UI time to come up.
            if (RepairOn)
            {
                _repairFrames = 3;
            }
        }

        // A few frames after a station opens, everything repairable there is repaired.
        private static void Repair()
        {
            // Counts down; the repair runs on the call that reaches zero, the third after
            // StationOpened.
            if (--_repairFrames > 0)
            {
                return;
            }
            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            // Needs the inventory UI visible and a current crafting station; otherwise this
            // opening gets no repair.
            if (gui == null || player == null || RepairOneM == null || CanRepairAnyM == null || !InventoryGui.IsVisible())
            {
                return;
            }
            if (player.GetCurrentCraftingStation() == null)
            {
                return;
            }
            // Repairs one item per call while any remain, with a cap of 64.
            for (int i = 0; i < 64 && (bool)CanRepairAnyM.Invoke(gui, null); i++)
            {
                RepairOneM.Invoke(gui, null);
            }
        }

        internal static void LocationLoaded(Location l)
        {
            // Ignored when the feature is off or more than 512 locations are pending; each waits
            // two unscaled seconds.
            if (!WishOn || l == null || NewLocations.Count > 512)
            {
                return;
            }
            NewLocations.Add(l);
            NewAt.Add(Time.unscaledTime + 2f);
        }

        private static float Range
        {
            get
            {
                // A missing setting gives 50 m; otherwise the range is clamped to 10..200.
                if (Cfg.WishboneRange == null)
                {
                    return 50f;
                }
                return Mathf.Clamp(Cfg.WishboneRange.Value, 10, 200);
            }
        }

        // Dungeon entrances and runestone guides of new locations become wishbone beacons.
        private static void Beacons(float now)
        {
            // The loop runs backwards so removals keep NewAt aligned; destroyed locations drop out
            // at once.
            for (int i = NewLocations.Count - 1; i >= 0; i--)
            {
                if (now < NewAt[i] && NewLocations[i] != null)
                {
                    continue;
                }
                Location location = NewLocations[i];
                NewLocations.RemoveAt(i);
                NewAt.RemoveAt(i);
                if (location == null)
                {
                    continue;
                }
                foreach (Teleport teleport in location.GetComponentsInChildren<Teleport>(false))
                {
                    // Teleports at a height of 1000 or more are not marked.
                    if (teleport.transform.position.y < 1000f)
                    {
                        Mark(teleport.gameObject);
                    }
                }
                foreach (Vegvisir vegvisir in location.GetComponentsInChildren<Vegvisir>(false))
                {
                    // Every Vegvisir under the location is marked.
                    Mark(vegvisir.gameObject);
                }
            }
        }

        private static void Mark(GameObject go)
        {
            // An object that already holds a Beacon is left alone, which also prevents duplicates.
            if (go.GetComponent<Beacon>() != null)
            {
                return;
            }
            Beacon beacon = go.AddComponent<Beacon>();
            beacon.m_range = Range;
            if (Ours.Count > 1024)
            {
                Ours.RemoveAll(x => x == null);
            }
            Ours.Add(beacon);
        }

        private static void ApplyBeacons()
        {
            for (int i = Ours.Count - 1; i >= 0; i--)
            {
                if (Ours[i] == null)
                {
                    Ours.RemoveAt(i);
                }
                else
                {
                    // Turning the feature off zeroes the range instead of removing the components.
                    Ours[i].m_range = WishOn ? Range : 0f;
                }
            }
        }

        private static void Captain()
        {
            Player player = Player.m_localPlayer;
            Ship ship = player != null ? player.GetControlledShip() : null;
            ZNetView view = ship != null && ShipView != null ? ShipView(ship) : null;
            // Each second, ownership of the controlled ship's network object is claimed whenever
            // another peer holds it.
            if (view != null && view.IsValid() && !view.IsOwner())
            {
                view.ClaimOwnership();
            }
        }
    }

    /// <summary>
    /// Runs after each door update; skipped while the feature is off.
    /// </summary>
    [HarmonyPatch(typeof(Door), "UpdateState")]
    internal static class QolDoorPatch
    {
        private static void Postfix(Door __instance)
        {
            if (!WorldQol.DoorsOn)
            {
                return;
            }
            try
            {
                WorldQol.DoorLook(__instance);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// After a portal wakes, its target flags are saved and set for the current setting.
    /// </summary>
    [HarmonyPatch(typeof(TeleportWorld), "Awake")]
    internal static class QolPortalTargetPatch
    {
        private static void Postfix(TeleportWorld __instance)
        {
            try
            {
                WorldQol.PortalLoaded(__instance);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Every effect area is offered as it wakes, whatever the settings, so its base radius is known
    /// if scaling is turned on later.
    /// </summary>
    [HarmonyPatch(typeof(EffectArea), "Awake")]
    internal static class QolSpawnAreaPatch
    {
        private static void Postfix(EffectArea __instance)
        {
            try
            {
                WorldQol.AreaLoaded(__instance);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Reapplies the station area after GetExtensions, only while spawn-free is on.
    /// </summary>
    [HarmonyPatch(typeof(CraftingStation), "GetExtensions")]
    internal static class QolStationAreaPatch
    {
        private static void Postfix(CraftingStation __instance)
        {
            if (!WorldQol.SpawnOn)
            {
                return;
            }
            try
            {
                WorldQol.StationArea(__instance);
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(SE_Rested), "GetNearbyComfortPieces")]
    internal static class QolComfortPatch
    {
        /// <summary>
        /// Reused buffer: the returned list is the same instance on each call, so its contents
        /// change on the next call.
        /// </summary>
        private static readonly List<Piece> Found = new List<Piece>(32);

        private static bool Prefix(Vector3 __0, ref List<Piece> __result)
        {
            float radius = WorldQol.ComfortRadius;
            // At the default 10 m the original method runs.
            if (Mathf.Approximately(radius, 10f))
            {
                return true;
            }
            Found.Clear();
            Piece.GetAllComfortPiecesInRadius(__0, radius, Found);
            __result = Found;
            // False skips the original method.
            return false;
        }
    }

    [HarmonyPatch(typeof(WearNTear), "UpdateWear", new Type[] { typeof(float) })]
    internal static class QolRainPatch
    {
        private static readonly AccessTools.FieldRef<WearNTear, float> RainTimer = GameFixes.Ref<WearNTear, float>("m_rainTimer");

        private static void Prefix(WearNTear __instance, float __0)
        {
            // While the feature is on, each wear update with a positive delta first sets the rain
            // timer to that delta.
            if (!WorldQol.RainOn || RainTimer == null || __0 <= 0f)
            {
                return;
            }
            RainTimer(__instance) = __0;
        }
    }

    [HarmonyPatch(typeof(Character), "Damage", new Type[] { typeof(HitData) })]
    internal static class QolSafeTamesPatch
    {
        // Returning false skips Damage, so a spared hit does nothing; any error lets the hit
        // through.
        private static bool Prefix(Character __instance, HitData __0)
        {
            if (!WorldQol.SafeOn)
            {
                return true;
            }
            try
            {
                return !WorldQol.Spare(__instance, __0);
            }
            catch
            {
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Tameable), "GetHoverText")]
    internal static class QolBreedHoverPatch
    {
        private static void Postfix(Tameable __instance, ref string __result)
        {
            // A line is only appended to existing, non-empty hover text.
            if (!WorldQol.BreedOn || string.IsNullOrEmpty(__result))
            {
                return;
            }
            try
            {
                string line = WorldQol.Breeding(__instance);
                if (!string.IsNullOrEmpty(line))
                {
                    __result = __result + "\n" + line;
                }
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(Player), "Save", new Type[] { typeof(ZPackage) })]
    internal static class QolRestedSavePatch
    {
        // Runs before saving, so the custom data written out holds the current rested time.
        private static void Prefix(Player __instance)
        {
            try
            {
                WorldQol.SaveRested(__instance);
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class QolRestedDeathPatch
    {
        /// <summary>
        /// Runs before death handling and drops the stored rested time.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            try
            {
                WorldQol.Died(__instance);
            }
            catch
            {
            }
        }
    }
}
