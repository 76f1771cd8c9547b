/*
 * Counts tamed animals across the world on the server and shares the totals with every peer. It
 * also runs a kill-all-tamed broadcast that only the host or an admin can start, and holds Harmony
 * patches for taming, hand feeding, growth, breeding, hammer repair and build placement.
 * AnimalCounts scans world objects in slices spread over several calls, files offspring prefabs
 * under their parent's hash, and sends the totals by routed RPC; receivers treat the totals as
 * stale after five minutes. A kill request goes from a client to the server, which checks the
 * sender and rebroadcasts it; each receiver then damages only the tamed characters whose net view
 * it owns. The hammer-repair patches share static state: the Player prefix arms a flag, the
 * WearNTear postfix records the first repaired piece, and the Player postfix repairs everything
 * nearby, nearest first, around that piece.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Holds the latest tamed totals per breeding group, keyed by the parent prefab's hash. The
    /// server rebuilds them each round, and every receiver of the RPC replaces its copy as a whole.
    /// </summary>
    internal static class AnimalCounts
    {
        /// <summary>
        /// The RPC name Publish sends under and OnCounts handles; both ends must use the same
        /// string.
        /// </summary>
        internal const string RpcName = "Cynotix.UQ.AnimalCounts";

        /// <summary>
        /// Seconds from the end of one counting round to the start of the next. It is also the wait
        /// before retrying when no groups exist or a round throws.
        /// </summary>
        private const float RoundEvery = 60f;
        /// <summary>
        /// Seconds after _receivedAt during which TryGet still returns totals; older data is
        /// reported as unavailable.
        /// </summary>
        private const float MaxAge = 300f;
        /// <summary>
        /// One entry per breedable prefab that has a config definition. It is built when first
        /// needed and cleared by Reset, so a new scene rebuilds it.
        /// </summary>
        private static readonly List<Group> Groups = new List<Group>(16);
        /// <summary>
        /// Buffer the sweep fills during a round; it is cleared after tallying or failure so it
        /// holds no objects between rounds.
        /// </summary>
        private static readonly List<ZDO> Zdos = new List<ZDO>(256);
        /// <summary>
        /// Replaced rather than edited on each publish or receive.
        /// </summary>
        private static Dictionary<int, int> _totals = new Dictionary<int, int>();
        /// <summary>
        /// Tallies for the scan in progress, keyed by group hash; they are copied into _totals only
        /// when the sweep completes.
        /// </summary>
        private static readonly Dictionary<int, int> Building = new Dictionary<int, int>();
        /// <summary>
        /// -1000 makes startup data look older than MaxAge, so TryGet fails until the first publish
        /// or receive.
        /// </summary>
        private static float _receivedAt = -1000f;
        private static float _nextRound;
        /// <summary>
        /// True while a sweep spans several Step calls; while it is set, Step skips setup and
        /// continues the sweep.
        /// </summary>
        private static bool _scanning;
        private static readonly ZdoSweep Sweep = new ZdoSweep();
        /// <summary>
        /// Maps the stable hash of each counted prefab name (parent, young, offspring) to the hash
        /// of the owning group's parent prefab.
        /// </summary>
        private static readonly Dictionary<int, int> Owner = new Dictionary<int, int>();
        private static readonly List<string> Names = new List<string>();
        /// <summary>
        /// Hash is the parent prefab's stable hash; Names lists the prefab names whose tamed
        /// objects count toward this group.
        /// </summary>
        private sealed class Group { internal int Hash; internal AnimalDef Def; internal readonly List<string> Names = new List<string>(3); }

        /// <summary>
        /// Called when a scene wakes. It drops the groups so they are rebuilt from the new prefab
        /// list, discards the totals and abandons any scan in progress. Building and Zdos are
        /// cleared when the next scan starts.
        /// </summary>
        internal static void Reset()
        {
            Groups.Clear();
            _totals = new Dictionary<int, int>();
            _receivedAt = -1000f;
            _scanning = false;
            _nextRound = 0f;
        }
        /// <summary>
        /// A group with no tamed animals never gets an entry, so a fresh snapshot also returns
        /// false for it; total is 0 whenever false is returned.
        /// </summary>
        internal static bool TryGet(int prefabHash, out int total)
        {
            total = 0;
            if (Time.time - _receivedAt > MaxAge) return false;
            return _totals.TryGetValue(prefabHash, out total);
        }
        /// <summary>
        /// Status text; before any data arrives, the age shown is about Time.time plus 1000
        /// seconds.
        /// </summary>
        internal static string Describe()
        {
            return "world counts for " + _totals.Count + " kinds (" + (Time.time - _receivedAt).ToString("0") + " s old)";
        }
        /// <summary>
        /// Only prefabs with a Procreation component and a config definition form groups. Names
        /// holds the parent, then the configured young, then both offspring prefabs, skipping
        /// duplicates. A parent whose offspring is also its configured young therefore yields two
        /// names, not three.
        /// </summary>
        private static void BuildGroups()
        {
            Groups.Clear();
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null) return;
            for (int i = 0; i < scene.m_prefabs.Count; i++)
            {
                GameObject prefab = scene.m_prefabs[i];
                if (prefab == null) continue;
                Procreation breed = prefab.GetComponent<Procreation>();
                if (breed == null) continue;
                AnimalDef def = Cfg.AnimalFor(prefab.name);
                if (def == null) continue;
                Group g = new Group();
                g.Def = def;
                // Hashed the same way ZDO prefab ids are, so counted objects can be matched
                // against group keys.
                g.Hash = prefab.name.GetStableHashCode();
                g.Names.Add(prefab.name);
                if (!string.IsNullOrEmpty(def.Young) && !g.Names.Contains(def.Young)) g.Names.Add(def.Young);
                if (breed.m_offspring != null && !g.Names.Contains(breed.m_offspring.name)) g.Names.Add(breed.m_offspring.name);
                if (breed.m_noPartnerOffspring != null && !g.Names.Contains(breed.m_noPartnerOffspring.name)) g.Names.Add(breed.m_noPartnerOffspring.name);
                Groups.Add(g);
            }
        }
        /// <summary>
        /// Advances counting by one slice. It does nothing unless some active breedable definition
        /// has a positive server limit, and it never runs on clients. An idle call starts a round
        /// once now reaches _nextRound; a scanning call asks the sweep to continue, and tallying
        /// happens only on the call where the sweep reports completion.
        /// </summary>
        internal static void Step(float now)
        {
            bool wanted = false;
            for (int i = 0; i < Cfg.Animals.Count; i++)
                if (Cfg.Animals[i].Active && Cfg.Animals[i].CanBreed && Cfg.Animals[i].MaxServer.Value > 0) { wanted = true; break; }
            // Disabling every limit also abandons a scan in progress; later calls start a fresh
            // round.
            if (!wanted) { _scanning = false; return; }
            ZNet net = ZNet.instance;
            // Clients only receive totals through OnCounts.
            if (net == null || !net.IsServer() || ZDOMan.instance == null) return;
            if (!_scanning)
            {
                if (now < _nextRound) return;
                if (Groups.Count == 0) BuildGroups();
                // With no groups, waits a full RoundEvery instead of rebuilding on every call.
                if (Groups.Count == 0) { _nextRound = now + RoundEvery; return; }

                Owner.Clear();
                Names.Clear();
                for (int i = 0; i < Groups.Count; i++)
                {
                    Group g = Groups[i];
                    // Groups whose definition is inactive or has no server limit add no names, so
                    // their animals are not counted.
                    if (!g.Def.Active || g.Def.MaxServer.Value <= 0) continue;
                    for (int n = 0; n < g.Names.Count; n++)
                    {
                        int h = g.Names[n].GetStableHashCode();
                        // The first group to claim a name keeps it. If two groups share an
                        // offspring prefab, that offspring counts only toward the earlier group.
                        if (Owner.ContainsKey(h)) continue;
                        Owner[h] = g.Hash;
                        Names.Add(g.Names[n]);
                    }
                }
                // The sweep starts with this round's names, and the tallies and buffer start empty
                // before any slice runs.
                Sweep.Begin(Names);
                _scanning = true;
                Building.Clear();
                Zdos.Clear();
            }

            try
            {
                // False means the sweep is not finished, and the round resumes on a later Step.
                // Zdos is not cleared between those calls and is tallied only after completion.
                if (!Sweep.Step(Zdos, 400)) return;
                for (int i = 0; i < Zdos.Count; i++)
                {
                    ZDO z = Zdos[i];
                    // Only tamed objects count; wild animals of a tracked kind are ignored.
                    if (z == null || !z.GetBool(ZDOVars.s_tamed, false)) continue;
                    int def;
                    if (!Owner.TryGetValue(z.GetPrefab(), out def)) continue;
                    // For example, two tamed adults and one tamed young of one group add up to 3
                    // under the parent's hash.
                    int have; Building.TryGetValue(def, out have); Building[def] = have + 1;
                }
                Zdos.Clear();
                Publish();
                _scanning = false;
                _nextRound = now + RoundEvery;
            }
            catch (Exception ex)
            {
                // The partial tallies are not published, so _totals keeps the previous snapshot;
                // the next attempt waits a full RoundEvery.
                Plugin.Warn("Animal counting stopped for this round: " + ex.Message);
                _scanning = false;
                _nextRound = now + RoundEvery;
                Zdos.Clear();
            }
        }
        /// <summary>
        /// Copies Building so the next scan can clear it without touching the published totals, and
        /// stores the copy locally with a fresh timestamp even when no RPC instance exists. It then
        /// sends the entry count followed by hash/count pairs to everybody (target 0).
        /// </summary>
        private static void Publish()
        {
            Dictionary<int, int> totals = new Dictionary<int, int>(Building);
            _totals = totals;
            _receivedAt = Time.time;
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(totals.Count);
            foreach (KeyValuePair<int, int> c in totals)
            {
                pkg.Write(c.Key);
                pkg.Write(c.Value);
            }
            rpc.InvokeRoutedRPC(0L, RpcName, new object[] { pkg });
        }
        /// <summary>
        /// Reads the layout Publish writes, but at most 512 pairs: a header of 600 keeps the first
        /// 512. If reading throws, the old totals and timestamp stay, because _totals is only
        /// replaced after the loop.
        /// </summary>
        internal static void OnCounts(long sender, ZPackage pkg)
        {
            try
            {
                int n = pkg.ReadInt();
                Dictionary<int, int> totals = new Dictionary<int, int>();
                for (int i = 0; i < n && i < 512; i++)
                {
                    int hash = pkg.ReadInt();
                    totals[hash] = pkg.ReadInt();
                }
                _totals = totals;
                _receivedAt = Time.time;
            }
            catch (Exception ex)
            {
                Plugin.Warn("Animal counts could not be read: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Kill-all-tamed flow. Request packs one kind's prefab names; the server broadcasts them
    /// directly, while a client sends them to the server as RpcRequest. OnRequest checks the sender
    /// and rebroadcasts as RpcDo, and OnDo on each peer kills the matching animals it owns.
    /// </summary>
    internal static class AnimalPurge
    {
        /// <summary>
        /// Private routed-RPC id of this peer, read by reflection; OwnId compares senders against
        /// it.
        /// </summary>
        private static readonly FieldInfo RoutedId = AccessTools.Field(typeof(ZRoutedRpc), "m_id");
        internal const string RpcRequest = "Cynotix.UQ.PurgeReq";
        internal const string RpcDo = "Cynotix.UQ.PurgeDo";
        /// <summary>
        /// Packages with more names than this are rejected whole by Unpack; NamesOf produces at
        /// most four.
        /// </summary>
        private const int MaxNames = 8;

        /// <summary>
        /// Returns 0 when the RPC instance or the field is missing, or when reading fails.
        /// </summary>
        private static long OwnId()
        {
            try { return ZRoutedRpc.instance != null && RoutedId != null ? (long)RoutedId.GetValue(ZRoutedRpc.instance) : 0L; }
            catch { return 0L; }
        }

        /// <summary>
        /// Collects the parent, the configured young and the parent prefab's two offspring names,
        /// without duplicates. Lookup errors are swallowed, so the list then still holds the parent
        /// and young names.
        /// </summary>
        private static List<string> NamesOf(AnimalDef d)
        {
            List<string> names = new List<string>(4);
            names.Add(d.Prefab);
            if (!string.IsNullOrEmpty(d.Young) && !names.Contains(d.Young)) names.Add(d.Young);
            try
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(d.Prefab) : null;
                Procreation breed = prefab != null ? prefab.GetComponent<Procreation>() : null;
                if (breed != null)
                {
                    if (breed.m_offspring != null && !names.Contains(breed.m_offspring.name)) names.Add(breed.m_offspring.name);
                    if (breed.m_noPartnerOffspring != null && !names.Contains(breed.m_noPartnerOffspring.name)) names.Add(breed.m_noPartnerOffspring.name);
                }
            }
            catch { }
            return names;
        }
        /// <summary>
        /// Returns true once the package is sent, not once animals die. It requires local edit
        /// rights. On the server it skips RpcRequest and broadcasts at once; a client sends only to
        /// the server peer.
        /// </summary>
        internal static bool Request(AnimalDef d)
        {
            ZNet net = ZNet.instance;
            if (d == null || net == null || ZRoutedRpc.instance == null) return false;
            if (!ConfigSync.LocalCanEdit) return false;
            ConfigSync.EnsureRegistered();
            ZPackage pkg = Pack(NamesOf(d));
            if (net.IsServer()) { Broadcast(pkg); return true; }
            ZNetPeer server = net.GetServerPeer();
            if (server == null) return false;
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcRequest, new object[] { pkg });
            return true;
        }
        /// <summary>
        /// Layout is the name count, then each name; Unpack reads them in the same order.
        /// </summary>
        private static ZPackage Pack(List<string> names)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(names.Count);
            for (int i = 0; i < names.Count; i++) pkg.Write(names[i]);
            return pkg;
        }
        /// <summary>
        /// A count below 1 or above MaxNames returns an empty list without reading any names. Empty
        /// names and names over 64 characters are dropped one by one: three names, one of them 70
        /// characters long, yield two.
        /// </summary>
        private static List<string> Unpack(ZPackage pkg)
        {
            List<string> names = new List<string>(4);
            int n = pkg.ReadInt();
            if (n < 1 || n > MaxNames) return names;
            for (int i = 0; i < n; i++)
            {
                string prefab = pkg.ReadString();
                if (string.IsNullOrEmpty(prefab) || prefab.Length > 64) continue;
                names.Add(prefab);
            }
            return names;
        }
        /// <summary>
        /// Rewinds so Unpack reads from the start, whether the package was just written by Pack or
        /// received. Only the names that pass Unpack are repacked for RpcDo.
        /// </summary>
        private static void Broadcast(ZPackage pkg)
        {
            pkg.SetPos(0);
            List<string> names = Unpack(pkg);
            if (names.Count == 0 || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcDo, new object[] { Pack(names) });
        }
        /// <summary>
        /// Acts only on the server. The sender is accepted if it is this peer's own routed id or a
        /// peer ConfigSync reports as admin; any other sender is logged and ignored.
        /// </summary>
        internal static void OnRequest(long sender, ZPackage pkg)
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null || !net.IsServer()) return;
                ZNetPeer peer = net.GetPeer(sender);
                bool trusted = sender == OwnId() || (peer != null && ConfigSync.IsPeerAdmin(peer));
                if (!trusted)
                {
                    Plugin.Warn("Refused a 'kill all tamed' request from '" + (peer != null ? peer.m_playerName : "?") + "': not in the server admin list.");
                    return;
                }
                Plugin.Log("Admin '" + (peer != null ? peer.m_playerName : "host") + "' asked to kill the tamed animals of a kind.");
                Broadcast(pkg);
            }
            catch (Exception ex)
            {
                Plugin.Warn("Kill all tamed request failed: " + ex.Message);
            }
        }
        /// <summary>
        /// A server accepts only its own broadcast, and a client accepts only one sent by its
        /// server peer. Each peer then damages living tamed characters whose prefab name is listed
        /// and whose net view it owns, so an animal is hit by the peer that owns it.
        /// </summary>
        internal static void OnDo(long sender, ZPackage pkg)
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null) return;
                if (net.IsServer()) { if (sender != OwnId()) return; }
                else { ZNetPeer server = net.GetServerPeer(); if (server == null || server.m_uid != sender) return; }
                List<string> names = Unpack(pkg);
                if (names.Count == 0) return;
                // Walks a copy of the character list, so changes to the list during damage do not
                // affect the loop.
                List<Character> all = new List<Character>(Character.GetAllCharacters());
                int killed = 0;
                for (int i = 0; i < all.Count; i++)
                {
                    Character c = all[i];
                    if (c == null || c.IsDead() || !c.IsTamed()) continue;
                    if (!names.Contains(Utils.GetPrefabName(c.gameObject))) continue;
                    ZNetView view = c.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid() || !view.IsOwner()) continue;
                    HitData hit = new HitData();
                    // A million damage with no other fields set; killed counts hits dealt, not
                    // confirmed deaths.
                    hit.m_damage.m_damage = 1000000f;
                    hit.m_point = c.GetCenterPoint();
                    hit.m_dir = Vector3.up;
                    c.Damage(hit);
                    killed++;
                }
                if (killed > 0) Plugin.Log("Killed " + killed + " tamed animal(s) (" + string.Join(", ", names.ToArray()) + ").");
            }
            catch (Exception ex)
            {
                Plugin.Warn("Kill all tamed failed: " + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class AnimalDiscoveryPatch
    {
        /// <summary>
        /// Priority.Last runs this after other postfixes on ZNetScene.Awake; Reset comes first so
        /// groups are rebuilt for the new scene.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ZNetScene __instance)
        {
            try { AnimalCounts.Reset(); Cfg.DiscoverAnimals(__instance); }
            catch (Exception ex) { Plugin.Warn("Animal discovery skipped: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(Tameable), "TamingUpdate")]
    internal static class TamingUpdatePatch
    {
        private static bool Prefix(Tameable __instance)
        {
            // Returning false skips the game's taming step; any exception falls back to running
            // it.
            try { return AnimalSystem.TamingStep(__instance); } catch { return true; }
        }
    }

    [HarmonyPatch(typeof(Tameable), "Tame")]
    internal static class TameCallPatch
    {
        private static bool Prefix(Tameable __instance)
        {
            // Returning false skips the game's Tame; any exception lets it run.
            try { return AnimalSystem.TameCall(__instance); } catch { return true; }
        }
    }

    [HarmonyPatch(typeof(Tameable), "UseItem")]
    internal static class TameableHandFeedPatch
    {
        /// <summary>
        /// When HandFeed handles the item, the prefix reports success through __result and skips
        /// the game's UseItem. Otherwise, or on error, the game handles the item.
        /// </summary>
        private static bool Prefix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                if (!AnimalSystem.HandFeed(__instance, user, item)) return true;
                __result = true;
                return false;
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(Tameable), "Awake")]
    internal static class TameableAwakePatch
    {
        private static void Postfix(Tameable __instance)
        {
            try { AnimalSystem.Register(__instance); }
            catch (Exception ex) { Plugin.Warn("Animal registration failed: " + ex.Message); }
        }
    }
    [HarmonyPatch(typeof(Growup), "Start")]
    internal static class GrowupStartPatch
    {
        private static void Postfix(Growup __instance)
        {
            // false here and true in the egg patch tell RegisterGrowth which component it
            // received.
            try { AnimalSystem.RegisterGrowth(__instance, false); }
            catch (Exception ex) { Plugin.Warn("Growth speed skipped: " + ex.Message); }
        }
    }
    [HarmonyPatch(typeof(EggGrow), "Start")]
    internal static class EggGrowStartPatch
    {
        private static void Postfix(EggGrow __instance)
        {
            try { AnimalSystem.RegisterGrowth(__instance, true); }
            catch (Exception ex) { Plugin.Warn("Egg speed skipped: " + ex.Message); }
        }
    }
    [HarmonyPatch(typeof(Procreation), "Procreate")]
    internal static class ProcreateLimitPatch
    {
        /// <summary>
        /// A false result from AllowBreeding skips this Procreate call; errors allow breeding.
        /// </summary>
        private static bool Prefix(Procreation __instance)
        {
            try { return AnimalSystem.AllowBreeding(__instance); }
            catch { return true; }
        }
    }

    /// <summary>
    /// After the hammer repairs one piece, repairs the other damaged pieces in range, nearest
    /// first. Stamina, eitr and tool durability are charged for each piece repaired.
    /// </summary>
    internal static class BuildingSystem
    {
        /// <summary>
        /// _inHammerRepair is armed by Player.Repair's prefix and cleared by its postfix or
        /// finalizer. _repaired holds the first piece WearNTear.Repair succeeded on during that
        /// call.
        /// </summary>
        private static bool _inHammerRepair;
        private static WearNTear _repaired;
        /// <summary>
        /// Station checks cached by station name for one RepairAround call; the cache is cleared at
        /// its start and end.
        /// </summary>
        private static readonly Dictionary<string, bool> StationInRange = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Null if the method is not found, in which case repairs cost no stamina.
        /// </summary>
        private static readonly MethodInfo BuildStamina = AccessTools.Method(typeof(Player), "GetBuildStamina");
        private static readonly List<KeyValuePair<float, WearNTear>> Near = new List<KeyValuePair<float, WearNTear>>(64);

        /// <summary>
        /// Returns 0 when the method is missing, throws or returns a non-float, and clamps negative
        /// values to 0. Zero disables both the stamina check and the stamina cost.
        /// </summary>
        private static float RepairStamina(Player player)
        {
            try
            {
                if (BuildStamina == null) return 0f;
                object value = BuildStamina.Invoke(player, null);
                return value is float ? Mathf.Max(0f, (float)value) : 0f;
            }
            catch { return 0f; }
        }
        /// <summary>
        /// Gathers pieces within RepairAllRange of center using squared distances, so a range of 10
        /// compares against 100. It sorts them nearest first and walks them. A missing crafting
        /// station near the player, or no ward access, counts as Blocked. Once the tool is broken
        /// or stamina or eitr runs short, each remaining permitted damaged piece counts as Tired
        /// and is not tried.
        /// </summary>
        internal static Result RepairAround(Player player, Vector3 center, WearNTear skip)
        {
            Result result = default(Result);
            if (player == null) return result;

            Vector3 pos = player.transform.position;
            float max = Cfg.RepairAllRange.Value;
            float maxSq = max * max;
            StationInRange.Clear();
            Near.Clear();
            List<WearNTear> all = WearNTear.GetAllInstances();
            for (int i = 0; i < all.Count; i++)
            {
                WearNTear w = all[i];
                if (w == null || w == skip) continue;
                // Distance is measured from the repaired piece, but station range is checked from
                // the player's position.
                float d = (w.transform.position - center).sqrMagnitude;
                if (d > maxSq) continue;
                Near.Add(new KeyValuePair<float, WearNTear>(d, w));
            }
            Near.Sort(delegate(KeyValuePair<float, WearNTear> x, KeyValuePair<float, WearNTear> y)
            {
                return x.Key.CompareTo(y.Key);
            });
            float stamina = RepairStamina(player);
            ItemDrop.ItemData tool = player.RightItem;
            float eitr = tool != null && tool.m_shared != null && tool.m_shared.m_attack != null ? tool.m_shared.m_attack.m_attackEitr : 0f;
            bool tired = false;
            for (int i = 0; i < Near.Count; i++)
            {
                WearNTear wear = Near[i].Value;
                if (wear == null) continue;
                Vector3 at = wear.transform.position;
                float health;
                try { health = wear.GetHealthPercentage(); } catch { continue; }
                // Pieces at 99.9 % health or more count as intact and are skipped without being
                // counted.
                if (health >= 0.999f) continue;

                Piece piece = wear.GetComponent<Piece>();
                if (piece != null && piece.m_craftingStation != null && !StationOk(piece.m_craftingStation.m_name, pos))
                {
                    result.Blocked += 1;
                    continue;
                }
                bool allowed;
                try { allowed = PrivateArea.CheckAccess(at, 0f, false, false); }
                catch { allowed = false; }
                if (!allowed) { result.Blocked += 1; continue; }
                // Checked before each repair, so the cost is paid per piece. tired latches and
                // stays set for the rest of the call.
                if (!tired && ((tool != null && tool.m_shared != null && tool.m_shared.m_useDurability && tool.m_durability <= 0f) || (stamina > 0f && !player.HaveStamina(stamina)) || (eitr > 0f && !player.HaveEitr(eitr))))
                    tired = true;
                if (tired) { result.Tired++; continue; }
                try
                {
                    // A repair that returns false is neither counted nor charged.
                    if (!wear.Repair()) continue;

                    result.Repaired += 1;
                    if (stamina > 0f) player.UseStamina(stamina);
                    if (eitr > 0f) player.UseEitr(eitr);
                    // Drain scales with the global durability rate: a drain of 1 at rate 1 removes
                    // 1 durability per piece.
                    if (tool != null && tool.m_shared != null && tool.m_shared.m_useDurability) tool.m_durability -= tool.m_shared.m_useDurabilityDrain * Game.m_durabilityRate;
                }
                catch { }
            }
            Near.Clear();
            StationInRange.Clear();
            return result;
        }
        /// <summary>
        /// Looks up each distinct station name once per RepairAround; a failed lookup counts as not
        /// in range.
        /// </summary>
        private static bool StationOk(string station, Vector3 playerPos)
        {
            bool ok;
            if (StationInRange.TryGetValue(station, out ok)) return ok;
            try { ok = CraftingStation.HaveBuildStationInRange(station, playerPos) != null; }
            catch { ok = false; }
            StationInRange[station] = ok;
            return ok;
        }

        [HarmonyPatch(typeof(Player), "Repair")]
        private static class PlayerRepairPatch
        {
            /// <summary>
            /// Clears any stale capture, then arms only for the local player when the feature is
            /// enabled.
            /// </summary>
            private static void Prefix(Player __instance)
            {
                _repaired = null;
                _inHammerRepair = Cfg.RepairAllEnabled.Value
                    && __instance == Player.m_localPlayer;
            }
            /// <summary>
            /// If the hammer repaired nothing, _repaired stays null and no area repair runs.
            /// Messages prefer Tired over Blocked over the plain count, and nothing is shown when
            /// all three counts are zero.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (!_inHammerRepair) return;
                _inHammerRepair = false;
                WearNTear centre = _repaired;
                _repaired = null;
                if (centre == null) return;

                Result r = RepairAround(__instance, centre.transform.position, centre);
                if (r.Repaired == 0 && r.Blocked == 0 && r.Tired == 0) return;
                if (r.Tired > 0) GameAccess.Message(Translation.T("repair_bulk_tired", r.Repaired, r.Tired));
                else if (r.Blocked > 0) GameAccess.Message(Translation.T("repair_bulk_blocked", r.Repaired, r.Blocked));
                else GameAccess.Message(Translation.T("repair_bulk", r.Repaired));
            }
            /// <summary>
            /// Clears the flag even if Repair throws, so later piece repairs are not captured;
            /// returning __exception passes the original exception on unchanged.
            /// </summary>
            private static Exception Finalizer(Exception __exception)
            {
                _inHammerRepair = false;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(WearNTear), "Repair")]
        private static class WearRepairPatch
        {
            /// <summary>
            /// Keeps only the first successful repair during the armed call; it becomes the centre
            /// and is excluded from the area pass.
            /// </summary>
            private static void Postfix(WearNTear __instance, bool __result)
            {
                if (_inHammerRepair && __result && _repaired == null) _repaired = __instance;
            }
        }

        /// <summary>
        /// Counts from one RepairAround call: pieces repaired, pieces refused for station or ward,
        /// and pieces left because resources ran out.
        /// </summary>
        internal struct Result
        {
            internal int Repaired;
            internal int Blocked;
            internal int Tired;
        }
    }

    /// <summary>
    /// Before the placement ghost updates, sets onlyInBiome on pieces that have a configured rule:
    /// DeepNorth when the rule is on, the captured original when it is off. Priority.First runs it
    /// ahead of other prefixes.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    [HarmonyPriority(Priority.First)]
    internal static class DeepNorthBuildRule
    {
        /// <summary>
        /// Null when the field cannot be bound; the prefix then does nothing.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost = SafeRef();
        private static AccessTools.FieldRef<Player, GameObject> SafeRef()
        {
            try { return AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost"); }
            catch { return null; }
        }

        /// <summary>
        /// Cached ghost identity. Rule, piece and original biome are re-read only when the instance
        /// id changes, so the original is captured before the first override on that ghost.
        /// </summary>
        private static int _ghostId;
        private static BoolSetting _rule;
        private static Piece _piece;
        private static Heightmap.Biome _original;

        private static void Prefix(Player __instance)
        {
            try
            {
                if (Ghost == null || __instance == null || __instance != Player.m_localPlayer) return;
                GameObject ghost = Ghost(__instance);
                // With no ghost the cache is dropped, so the next ghost is inspected afresh.
                if (ghost == null) { _ghostId = 0; _rule = null; _piece = null; return; }

                int id = ghost.GetInstanceID();
                if (id != _ghostId)
                {
                    _ghostId = id;
                    _rule = Cfg.DeepNorthRuleFor(ghost);
                    _piece = _rule != null ? ghost.GetComponent<Piece>() : null;
                    if (_piece != null) _original = _piece.m_onlyInBiome;
                }
                if (_rule == null || _piece == null) return;
                // Applied on every call, so toggling the setting takes effect without a new ghost.
                _piece.m_onlyInBiome = _rule.Value ? Heightmap.Biome.DeepNorth : _original;
            }
            catch { }
        }
    }

    /// <summary>
    /// Adds up stopwatch ticks per bucket and frame times until Take reports and resets them; the
    /// constants are bucket indices, and Count sizes the array.
    /// </summary>
    internal static class Perf
    {
        internal const int Devices = 0, Animals = 1, Stations = 2, Cleanup = 3, Sweep = 4, Count = 5;
        private static readonly long[] Ticks = new long[Count];
        private static double _frameSum;
        private static double _frameMax;
        private static int _frames;

        internal static long Begin() { return Stopwatch.GetTimestamp(); }
        /// <summary>
        /// bucket must be below Count.
        /// </summary>
        internal static void End(int bucket, long start) { Ticks[bucket] += Stopwatch.GetTimestamp() - start; }
        internal static void Frame(float seconds)
        {
            _frameSum += seconds;
            if (seconds > _frameMax) _frameMax = seconds;
            _frames++;
        }
        /// <summary>
        /// Averages over the frames since the last Take, using at least 1 frame, and converts each
        /// bucket's ticks to milliseconds per frame. For example, 2,000,000 ticks at a frequency of
        /// 10,000,000 over 100 frames gives 2 ms. All accumulators are reset, including buckets
        /// modMs is too short to receive.
        /// </summary>
        internal static void Take(out float avgMs, out float maxMs, float[] modMs)
        {
            int frames = Math.Max(1, _frames);
            avgMs = (float)((_frameSum / frames) * 1000.0);
            maxMs = (float)(_frameMax * 1000.0);
            for (int i = 0; i < Count; i++)
            {
                if (modMs != null && i < modMs.Length) modMs[i] = (float)(Ticks[i] * 1000.0 / Stopwatch.Frequency / frames);
                Ticks[i] = 0L;
            }
            _frameSum = 0.0;
            _frameMax = 0.0;
            _frames = 0;
        }
    }

    /// <summary>
    /// Reads ItemDrop's private static s_instances by reflection; All returns null when it is
    /// missing or unreadable, and Count then reports 0.
    /// </summary>
    internal static class GroundItemsList
    {
        private static readonly FieldInfo Field = AccessTools.Field(typeof(ItemDrop), "s_instances");

        internal static List<ItemDrop> All
        {
            get
            {
                try { return Field != null ? Field.GetValue(null) as List<ItemDrop> : null; }
                catch { return null; }
            }
        }
        internal static int Count
        {
            get { List<ItemDrop> a = All; return a != null ? a.Count : 0; }
        }

        /// <summary>
        /// Seconds since the spawn time stored in the ZDO as DateTime ticks, measured against
        /// network time. -1 means unknown: no ZDO, no ZNet, or no stored spawn time.
        /// </summary>
        internal static double AgeOf(ZDO zdo)
        {
            if (zdo == null || ZNet.instance == null) return -1.0;
            long spawn = zdo.GetLong(ZDOVars.s_spawnTime, 0L);
            if (spawn <= 0L) return -1.0;
            return (ZNet.instance.GetTime() - new DateTime(spawn)).TotalSeconds;
        }

        /// <summary>
        /// Qualifies only auto-destroy items that are not pieces, not fish and whose ZDO is not
        /// flagged as a piece; an item without a ZDO passes the last check.
        /// </summary>
        internal static bool Eligible(ItemDrop item)
        {
            if (item == null || !item.m_autoDestroy) return false;
            if (item.IsPiece()) return false;
            if (item.GetComponent<Fish>() != null) return false;
            ZNetView nv = item.GetComponent<ZNetView>();
            ZDO zdo = nv != null ? nv.GetZDO() : null;
            if (zdo != null && zdo.GetBool(ZDOVars.s_piece, false)) return false;
            return true;
        }
    }
}
