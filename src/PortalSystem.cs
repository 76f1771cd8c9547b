/*
 * Keeps one registry of portal objects and syncs it from the server to clients over three routed
 * RPCs. The server builds the registry from the world's portal list. It gives each portal a random
 * persistent key, an order number and a target key, all stored on the portal's own object. Tick
 * then turns the creations and destroys queued by hooks into deltas. A client asks for a full
 * snapshot and then applies numbered deltas; a delta that does not start at the client's Version
 * makes it ask for a new snapshot. Edits such as targets, renames, group changes and moves travel
 * as op-coded requests that the server checks, applies and broadcasts, while a request made on the
 * server itself goes straight to the handler.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Shared portal brain: one registry of every Portal on the server, with stable
    // identity, real order/group data and a small sync protocol. The rules and
    // permissions are checked on the server and are never trusted from a client.
    internal static class PortalSystem
    {
        /// <summary>
        /// Written first in every package; receivers drop any package whose first int differs.
        /// </summary>
        internal const int Protocol = 1;
        /// <summary>
        /// Names of the three routed RPCs: requests go to the server, sync carries full and delta
        /// packages, and msg carries refusal codes back to a client.
        /// </summary>
        internal const string RpcReq = "Cynotix.UQ.PortalReq";
        internal const string RpcSync = "Cynotix.UQ.PortalSync";
        internal const string RpcMsg = "Cynotix.UQ.PortalMsg";
        /// <summary>
        /// Hashed field names under which group, order, persistent key and target key are stored on
        /// each portal object, so they persist with the world.
        /// </summary>
        private static readonly int HGroup = StringExtensionMethods.GetStableHashCode("Cynotix.UQ.pgroup");
        private static readonly int HOrder = StringExtensionMethods.GetStableHashCode("Cynotix.UQ.porder");
        private static readonly int HKey = StringExtensionMethods.GetStableHashCode("Cynotix.UQ.pkey");
        private static readonly int HTarget = StringExtensionMethods.GetStableHashCode("Cynotix.UQ.ptarget");

        /// <summary>
        /// Request op codes read by HandleRequest; codes 4 and 6 are read and ignored there.
        /// </summary>
        internal const byte OpSnapshot = 1;
        internal const byte OpTarget = 2;
        internal const byte OpRename = 3;
        internal const byte OpGroupRename = 5;
        internal const byte OpPlace = 7;
        internal const byte OpGroupMove = 8;
        internal const byte OpOrgRename = 9;
        /// <summary>
        /// Direction values for OpGroupMove; the server drops any other value.
        /// </summary>
        internal const int MoveUp = 0;
        internal const int MoveDown = 1;
        /// <summary>
        /// Upper clamp for the placement index received with OpPlace; negatives are raised to zero.
        /// </summary>
        private const int MaxIndex = 1000000;

        /// <summary>
        /// On the server this is filled from the world objects; on a client it is rebuilt from the
        /// server's snapshot and deltas.
        /// </summary>
        internal static readonly Dictionary<ZDOID, PortalInfo> Reg = new Dictionary<ZDOID, PortalInfo>();
        /// <summary>
        /// Server-side map from persistent key to entry, used to resolve stored target keys and to
        /// keep keys unique; the client sync path never fills it.
        /// </summary>
        private static readonly Dictionary<long, PortalInfo> ByKey = new Dictionary<long, PortalInfo>();
        /// <summary>
        /// Portal prefab hashes copied at build time; the creation hook filters with this set.
        /// </summary>
        private static readonly HashSet<int> PortalHashes = new HashSet<int>();
        /// <summary>
        /// Queues filled by the creation and destroy hooks and drained in budgeted passes by
        /// ProcessPending.
        /// </summary>
        private static readonly List<ZDOID> PendingNew = new List<ZDOID>();
        private static readonly List<ZDOID> PendingRemoved = new List<ZDOID>();
        internal static int Version;                 // server generation for deltas
        internal static bool HaveData;               // the full snapshot was applied
        /// <summary>
        /// Set once BuildRegistry finishes on the server; the hooks, Tick's queue processing and
        /// request handling all wait for it.
        /// </summary>
        private static bool _serverLive;
        internal static int Revision;                // bumped on every observable change

        /// <summary>
        /// Last seen setting values, so OnSettingsChanged reacts only to a real change.
        /// </summary>
        private static bool _wasEnabled;
        private static bool _wasPins;

        // ------------------------------------------------------------------

        internal static void Initialize()
        {
            // Recording the current values before subscribing makes the first change event compare
            // against them rather than against defaults.
            _wasEnabled = Cfg.PortalsEnabled.Value;
            _wasPins = Cfg.PortalMapPins.Value;
            Cfg.Changed += OnSettingsChanged;
        }

        /// <summary>
        /// Server-only per-frame step: until the registry is live it keeps trying to build it, and
        /// after that it drains the queues.
        /// </summary>
        internal static void Tick()
        {
            if (!Cfg.PortalsEnabled.Value) return;
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer()) return;

            // TryBuild may return without building; the queues are not touched on that frame.
            if (!_serverLive)
            {
                TryBuild();
                return;
            }
            if (PendingNew.Count > 0 || PendingRemoved.Count > 0) ProcessPending();
        }

        internal static void OnGui() => PortalUi.OnGui();

        /// <summary>
        /// Turning the feature on or off causes a full activate or deactivate, which already
        /// redraws pins. A pin-setting change alone only refreshes pins.
        /// </summary>
        private static void OnSettingsChanged()
        {
            try
            {
                bool on = Cfg.PortalsEnabled.Value;
                bool pins = Cfg.PortalMapPins.Value;
                if (on != _wasEnabled)
                {
                    _wasEnabled = on;
                    _wasPins = pins;                 // the refresh below covers the pins too
                    if (on) Activate(); else Deactivate();
                }
                else if (pins != _wasPins)
                {
                    _wasPins = pins;
                    PortalPins.RefreshAll();
                }
            }
            catch (Exception e) { Warn("Portal settings change: " + e.Message); }
        }

        /// <summary>
        /// On the server nothing is done here, because ClearState left _serverLive false and Tick
        /// rebuilds. A client with a player already in the world asks for a snapshot now; otherwise
        /// OnLocalSpawn asks later.
        /// </summary>
        private static void Activate()
        {
            ZNet net = ZNet.instance;
            if (net == null) return;
            if (!net.IsServer()
                && Player.m_localPlayer != null)        // player already in (F5 toggle)
                RequestSnapshot(true);
        }

        /// <summary>
        /// Closing the UI, removing pins and clearing state also drops the destroy hook through
        /// ClearState.
        /// </summary>
        private static void Deactivate()
        {
            PortalUi.Close();
            PortalPins.RemoveAll();
            ClearState();
        }

        /// <summary>
        /// Unlike Deactivate it calls PortalPins.Forget rather than RemoveAll, and it also clears
        /// the per-peer throttles and the snapshot timer.
        /// </summary>
        internal static void ResetSession()
        {
            PortalUi.Close();
            PortalPins.Forget();
            ClearState();
            PeerAsk.Clear();
            PeerOp.Clear();
            _snapshotAskedAt = -100f;                // let the next join ask right away
        }

        /// <summary>
        /// Revision is bumped so the cached sorted list and the UI rebuild, and the build timer is
        /// reset so the next build again waits one second.
        /// </summary>
        private static void ClearState()
        {
            UnhookDestroy();
            Reg.Clear(); ByKey.Clear();
            PendingNew.Clear(); PendingRemoved.Clear();
            _serverLive = false; HaveData = false;
            Version = 0; Revision++;
            _buildRetryAt = -1f;
        }

        // ------------------------------------------------------------------
        // Every machine must hook the routed-RPC client list, not just the server.
        // ------------------------------------------------------------------

        private static ZRoutedRpc _registeredOn;      // the object that holds our delegates

        /// <summary>
        /// The RPC instance is compared by reference: a new instance gets the three handlers again,
        /// and repeated calls on the same instance do nothing.
        /// </summary>
        internal static void EnsureRegistered()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == _registeredOn) return;
            _registeredOn = rpc;
            rpc.Register<ZPackage>(RpcReq, OnRequest);
            rpc.Register<ZPackage>(RpcSync, OnSync);
            rpc.Register<ZPackage>(RpcMsg, OnMsg);
        }

        /// <summary>
        /// Only a client that has not received a snapshot asks, and it bypasses the three-second
        /// throttle.
        /// </summary>
        internal static void OnLocalSpawn()
        {
            if (!Cfg.PortalsEnabled.Value) return;
            ZNet net = ZNet.instance;
            if (net == null || net.IsServer()) return;
            if (!HaveData) RequestSnapshot(true);
        }

        /// <summary>
        /// At most one warning per 30 seconds of unscaled time; warnings inside that window are
        /// dropped, not queued.
        /// </summary>
        internal static void Warn(string msg)
        {
            if (Time.unscaledTime - _lastWarn < 30f) return;
            _lastWarn = Time.unscaledTime;
            Plugin.Warn(msg);
        }

        /// <summary>
        /// Reads the game's live prefab list instead of PortalHashes, so it also works on clients,
        /// where PortalHashes is never filled.
        /// </summary>
        internal static bool IsPortalPrefab(int hash)
        {
            Game game = Game.instance;
            if (game == null) return false;
            List<int> hashes = game.PortalPrefabHash;
            return hashes != null && hashes.Contains(hash);
        }

        // ------------------------------------------------------------------
        // Strings
        // ------------------------------------------------------------------

        internal const int MaxName = 40;
        internal const int MaxGroup = 32;

        /// <summary>
        /// Control characters and angle brackets are dropped, then the result is trimmed and cut to
        /// max. For example, "  &lt;b&gt;Home&lt;/b&gt;" followed by a newline becomes "bHome/b".
        /// Null or empty input gives "".
        /// </summary>
        internal static string Clean(string text, int max)
        {
            if (string.IsNullOrEmpty(text)) return "";
            StringBuilder sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (char.IsControl(c) || c == '<' || c == '>') continue;     // no rich text
                sb.Append(c);
            }
            string s = sb.ToString().Trim();
            // The cut text is trimmed again, so the result can end up shorter than max.
            return s.Length <= max ? s : s.Substring(0, max).Trim();
        }

        /// <summary>
        /// Tags are stripped only when a '&lt;' is present. A name that is empty, or empty after
        /// stripping, shows the translated unnamed label.
        /// </summary>
        internal static string DisplayName(string name)
        {
            if (string.IsNullOrEmpty(name)) return Translation.T("ptu_unnamed");
            string core = name.IndexOf('<') >= 0 ? name.RemoveRichTextTags() : name;
            return string.IsNullOrEmpty(core) ? Translation.T("ptu_unnamed") : core;
        }

        // Computed once per name change.
        internal static string Shown(PortalInfo p)
        {
            // The cache key is the string reference, not its text, so any new string assigned to
            // Name recomputes. An empty name recomputes on every call, so the translated unnamed
            // label follows the current language.
            if (p.Shown == null || !ReferenceEquals(p.ShownSrc, p.Name) || string.IsNullOrEmpty(p.Name))
            {
                p.ShownSrc = p.Name;
                p.Shown = DisplayName(p.Name);
            }
            return p.Shown;
        }

        /// <summary>
        /// An empty group string is the default group and shows its translated label.
        /// </summary>
        internal static string GroupLabel(string group)
        {
            return string.IsNullOrEmpty(group) ? Translation.T("ptu_group_default") : group;
        }

        /// <summary>
        /// A client-side gate for showing organize actions; the server checks again in CanOrganize.
        /// </summary>
        internal static bool LocalCanOrganize()
        {
            if (!Cfg.PortalOrgAdminOnly.Value) return true;
            return ConfigSync.LocalCanEdit;
        }

        // ------------------------------------------------------------------
        // Order. Groups order by their smallest member order, ties alphabetic;
        // portals order by (order, id).
        // ------------------------------------------------------------------

        internal static List<PortalInfo> Sorted()
        {
            // Cached per Revision. The same shared list instance is returned each time, which is
            // why ServerSequence copies it before reordering.
            if (_sortedRev == Revision) return SortedList;
            _sortedRev = Revision;
            SortedList.Clear();
            GroupMin.Clear();
            foreach (KeyValuePair<ZDOID, PortalInfo> kv in Reg)
            {
                PortalInfo p = kv.Value;
                SortedList.Add(p);
                int m;
                // Each group's rank is its smallest member order. For example, group A with orders
                // 5 and 2 ranks at 2, so it sorts before group B whose only order is 3.
                if (!GroupMin.TryGetValue(p.Group, out m) || p.Order < m) GroupMin[p.Group] = p.Order;
            }
            // Identical orders are possible; the group/id fallback keeps the listing
            // stable across machines regardless.
            SortedList.Sort(CompareInfo);
            return SortedList;
        }

        private static readonly List<PortalInfo> SortedList = new List<PortalInfo>();
        private static readonly Dictionary<string, int> GroupMin =
            new Dictionary<string, int>(StringComparer.Ordinal);
        private static int _sortedRev = -1;
        /// <summary>
        /// Reads GroupMin as filled by Sorted in the same pass. Because the group decides first,
        /// the members of each group end up contiguous.
        /// </summary>
        private static int CompareInfo(PortalInfo a, PortalInfo b)
        {
            if (!string.Equals(a.Group, b.Group, StringComparison.Ordinal))
            {
                int ga = GroupMin[a.Group], gb = GroupMin[b.Group];
                if (ga != gb) return ga.CompareTo(gb);
                return string.CompareOrdinal(a.Group, b.Group);
            }
            if (a.Order != b.Order) return a.Order.CompareTo(b.Order);
            return a.Id.CompareTo(b.Id);
        }

        // ------------------------------------------------------------------
        // Callbacks into other subsystems.
        // ------------------------------------------------------------------

        private static void LocalChanged(List<PortalInfo> ups, List<ZDOID> removes)
        {
            // A dedicated server has no pins or UI, so there only the revision bump happens.
            Revision++;
            if (IsDedicated()) return;
            PortalPins.Apply(ups, removes);
            PortalUi.MarkDirty();
        }

        internal static bool IsDedicated()
        {
            ZNet net = ZNet.instance;
            return net != null && net.IsDedicated();
        }

        // On a client the portal features need a server that runs the mod too.
        internal static bool Active
        {
            get
            {
                // A client needs the server to run the mod. With no network instance yet, the
                // feature counts as active.
                if (!Cfg.PortalsEnabled.Value) return false;
                ZNet net = ZNet.instance;
                return net == null || net.IsServer() || ConfigSync.ServerHasMod;
            }
        }

        // ------------------------------------------------------------------
        // Server: construction, lookup, persistence
        // ------------------------------------------------------------------

        private const float MaxUseDistance = 100f;
        private static float _buildRetryAt = -1f;

        /// <summary>
        /// Returns null when the field is missing or lookup throws, so users of TwNView must check
        /// for null.
        /// </summary>
        private static AccessTools.FieldRef<TeleportWorld, ZNetView> MakeRef()
        {
            try { return AccessTools.Field(typeof(TeleportWorld), "m_nview") != null ? AccessTools.FieldRefAccess<TeleportWorld, ZNetView>("m_nview") : null; }
            catch { return null; }
        }
        internal static readonly AccessTools.FieldRef<TeleportWorld, ZNetView> TwNView = MakeRef();

        // Waits a second after the scene is up before reading the portal list;
        // a failed build is retried after five.
        private static void TryBuild()
        {
            // All three managers must exist before any timing starts.
            ZDOMan man = ZDOMan.instance;
            Game game = Game.instance;
            if (man == null || game == null || ZNetScene.instance == null) return;
            // The first call only schedules the build one second ahead.
            if (_buildRetryAt < 0)
            {
                _buildRetryAt = Time.unscaledTime + 1f;
                return;
            }
            if (Time.unscaledTime < _buildRetryAt) return;
            try { BuildRegistry(man, game); }
            catch (Exception e)
            {
                // A failed build is rescheduled five seconds out; the registry stays not live, so
                // Tick keeps calling here.
                _buildRetryAt = Time.unscaledTime + 5f;
                Warn("Portal registry could not be built: " + e.Message);
            }
        }

        /// <summary>
        /// Runs in passes. First it gives every portal a unique key, then it reads the entries and
        /// assigns missing orders, then it resolves targets and mirrors them into the vanilla
        /// connection. Finally it marks the registry live and sends a full snapshot.
        /// </summary>
        private static void BuildRegistry(ZDOMan man, Game game)
        {
            Reg.Clear(); ByKey.Clear();
            PendingNew.Clear(); PendingRemoved.Clear(); PortalHashes.Clear();
            List<int> hashes = game.PortalPrefabHash;
            if (hashes != null) for (int i = 0; i < hashes.Count; i++) PortalHashes.Add(hashes[i]);

            // Collect first, seed after.
            List<ZDO> all = man.GetPortalList();
            Dictionary<long, ZDO> taken = new Dictionary<long, ZDO>();
            List<ZDO> seed = new List<ZDO>();
            HashSet<ZDOID> seeded = new HashSet<ZDOID>();
            for (int i = 0; i < all.Count; i++)
            {
                ZDO z = all[i];
                if (z == null || !z.IsValid()) continue;
                long k = z.GetLong(HKey, 0);
                // A missing key, or a key already claimed by an earlier portal in the list, is
                // re-keyed. With two portals sharing one key, the first keeps it and the second is
                // seeded.
                if (k == 0 || taken.ContainsKey(k)) seed.Add(z); else taken[k] = z;
            }
            for (int i = 0; i < seed.Count; i++)
            {
                ZDO z = seed[i];
                // Keys are minted only after every existing key is in taken, so a new key cannot
                // collide with a later portal's stored key.
                long k = NewKey(taken);
                Own(z);
                z.Set(HKey, k);
                taken[k] = z;
                seeded.Add(z.m_uid);
            }

            // top tracks the highest stored order, and portals without one are appended after it
            // in name order. For example, with stored orders 3 and 7, unordered "alpha" and "Beta"
            // get 8 and 9.
            int top = int.MinValue;
            List<PortalInfo> orderless = new List<PortalInfo>();
            foreach (KeyValuePair<long, ZDO> kv in taken)
            {
                PortalInfo p = ReadInfo(kv.Value);
                p.Key = kv.Key;
                int o = kv.Value.GetInt(HOrder, int.MinValue);
                if (o != int.MinValue)
                {
                    p.Order = o;
                    if (o > top) top = o;
                }
                else orderless.Add(p);
                Reg[p.Id] = p;
                ByKey[p.Key] = p;
            }

            // With no stored orders at all, numbering starts at 1.
            if (top == int.MinValue) top = 0;
            orderless.Sort(CompareByName);
            for (int i = 0; i < orderless.Count; i++)
            {
                PortalInfo p = orderless[i];
                p.Order = ++top;
                ZDO z = man.GetZDO(p.Id);
                if (z != null) { Own(z); z.Set(HOrder, p.Order, false); }
            }

            foreach (PortalInfo p in Reg.Values)
            {
                ZDO z = man.GetZDO(p.Id);
                if (z == null) continue;
                ZDOID target = ZDOID.None;
                // A freshly keyed portal adopts its vanilla connection only if that points to
                // another registered portal; the target's key is then stored on it.
                if (seeded.Contains(p.Id))
                {
                    // Newly keyed portals take their target from the vanilla connection.
                    ZDOID cz = z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                    PortalInfo t;
                    if (!cz.IsNone() && cz != p.Id && Reg.TryGetValue(cz, out t))
                    {
                        target = cz;
                        Own(z);
                        z.Set(HTarget, t.Key);
                    }
                }
                else
                {
                    // Our own ZDOs are the authority from here on; the vanilla connection is
                    // refreshed on every change instead of being believed.
                    long tk = z.GetLong(HTarget, 0);
                    PortalInfo t;
                    // A stored key that no longer resolves, or that points back at the portal
                    // itself, is cleared on the object.
                    if (tk != 0 && ByKey.TryGetValue(tk, out t) && t.Id != p.Id) target = t.Id;
                    else if (tk != 0) { Own(z); z.Set(HTarget, 0L); }
                }
                p.Target = target;
                // The vanilla connection is rewritten only when it differs from the resolved
                // target.
                if (z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != target) WriteConnection(man, z, target);
            }
            // Destroys are hooked only after the registry is filled, so every queued removal
            // refers to a known entry.
            HookDestroy(man);

            // The live flags are set and Version advanced before the full broadcast, so the
            // package carries the new version.
            _serverLive = true;
            HaveData = true;
            Version++; Revision++;
            Plugin.Log("Portal registry: " + Reg.Count + " portals (" + seeded.Count + " migrated from tag links).");
            BroadcastFull();
            if (!IsDedicated())
            {
                PortalPins.RefreshAll();
                PortalUi.MarkDirty();
            }
        }

        /// <summary>
        /// Case-insensitive name order with the id as tie-break, so the assigned orders do not
        /// depend on dictionary order.
        /// </summary>
        private static int CompareByName(PortalInfo a, PortalInfo b)
        {
            int c = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            return c != 0 ? c : a.Id.CompareTo(b.Id);
        }

        /// <summary>
        /// The name is cleaned to 200 characters, not MaxName, and the group to MaxGroup; Key,
        /// Order and Target are left for the caller to fill.
        /// </summary>
        private static PortalInfo ReadInfo(ZDO zdo)
        {
            return new PortalInfo
            {
                Id = zdo.m_uid,
                Name = Clean(zdo.GetString(ZDOVars.s_tag, ""), 200),
                Group = Clean(zdo.GetString(HGroup, ""), MaxGroup),
                Pos = zdo.GetPosition()
            };
        }

        // Random nonzero key that no registered portal uses yet.
        private static System.Random _rng;
        /// <summary>
        /// Loops until it finds a nonzero key that is unused both in the passed dictionary and in
        /// ByKey. The generator is created once, seeded from the tick count and the UTC clock.
        /// </summary>
        private static long NewKey(Dictionary<long, ZDO> used)
        {
            if (_rng == null) _rng = new System.Random(Environment.TickCount ^ (int)DateTime.UtcNow.Ticks);
            for (;;)
            {
                // Combines one random value shifted into the upper half with another in the lower
                // half of the long.
                long key = ((long)_rng.Next() << 32) ^ (uint)_rng.Next();
                // The tick low bits break ties when many keys are minted in one frame.
                long k = key ^ (DateTime.UtcNow.Ticks & 0xFFFF);
                if (k != 0 && (used == null || !used.ContainsKey(k)) && !ByKey.ContainsKey(k)) return k;
            }
        }

        /// <summary>
        /// Takes ownership for this session before a write, and only when another session owns the
        /// object.
        /// </summary>
        private static void Own(ZDO zdo)
        {
            long me = ZDOMan.GetSessionID();
            if (zdo.GetOwner() != me) zdo.SetOwner(me);
        }

        // Mirrors the target into vanilla's portal connection.
        private static void WriteConnection(ZDOMan man, ZDO zdo, ZDOID target)
        {
            // ForceSendZDO pushes the changed connection out at once instead of waiting for the
            // normal send cycle.
            Own(zdo);
            zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, target);
            man.ForceSendZDO(zdo.m_uid);
        }

        /// <summary>
        /// Returns 0 on an empty registry; ServerRegister checks Reg.Count before calling it.
        /// </summary>
        private static int MaxOrder()
        {
            int m = 0; bool any = false;
            foreach (PortalInfo p in Reg.Values) { if (!any || p.Order > m) m = p.Order; any = true; }
            return m;
        }

        internal static void OnPortalZdo(ZDO zdo, int prefabHash)
        {
            // Ignored until the registry is live, for non-portal prefabs, and for ids already
            // registered or already queued.
            if (!_serverLive || zdo == null) return;
            if (!PortalHashes.Contains(prefabHash)) return;
            ZDOID id = zdo.m_uid;
            if (Reg.ContainsKey(id) || PendingNew.Contains(id)) return;
            PendingNew.Add(id);
            // Registration happens no earlier than the next frame, because ProcessPending skips
            // new entries while the frame count still matches.
            _pendingFrame = Time.frameCount;     // wait one frame, let the ZDO load settle
        }

        private static void OnZdoDestroyed(ZDO zdo)
        {
            // Only registered ids are queued. Exceptions are swallowed so they do not propagate
            // out of the manager's destroy event.
            try
            {
                if (!_serverLive || zdo == null) return;
                if (Reg.ContainsKey(zdo.m_uid)) PendingRemoved.Add(zdo.m_uid);
            }
            catch { }
        }

        /// <summary>
        /// A single delegate instance is used for both subscribing and unsubscribing.
        /// </summary>
        private static readonly Action<ZDO> DestroyHandler = OnZdoDestroyed;
        private static ZDOMan _hookedMan;
        private static int _pendingFrame;

        private static void HookDestroy(ZDOMan man)
        {
            // Hooking the same manager twice does nothing; a different manager first releases the
            // old subscription.
            if (ReferenceEquals(_hookedMan, man)) return;
            UnhookDestroy();
            man.m_onZDODestroyed += DestroyHandler;
            _hookedMan = man;
        }
        private static void UnhookDestroy()
        {
            if (_hookedMan == null) return;
            try { _hookedMan.m_onZDODestroyed -= DestroyHandler; } catch { }
            _hookedMan = null;
        }

        // ------------------------------------------------------------------
        // Server: turning destroys and deferred creations into registry changes
        // ------------------------------------------------------------------

        private static void ProcessPending()
        {
            // With only new entries queued in the frame they arrived, there is nothing to do yet.
            if (PendingRemoved.Count == 0 && Time.frameCount == _pendingFrame) return;
            ZDOMan man = ZDOMan.instance;
            if (man == null) return;
            List<PortalInfo> ups = new List<PortalInfo>();
            List<ZDOID> rem = new List<ZDOID>();
            Stopwatch sw = Stopwatch.StartNew();
            // A frame that is already long gets a smaller budget.
            double budget = Time.deltaTime > 0.05f ? 0.5 : 1.5;
            int done = 0;
            try
            {
                // Removals go first, newest first. The budget check requires done > 0, so each
                // pass makes progress on at least one item.
                while (PendingRemoved.Count > 0
                    && !(done > 0 && sw.Elapsed.TotalMilliseconds >= budget))
                {
                    ZDOID id = PendingRemoved[PendingRemoved.Count - 1];
                    PendingRemoved.RemoveAt(PendingRemoved.Count - 1);
                    ServerRemove(man, id, ups, rem);
                    done++;
                }
                // New entries are skipped entirely while still in the frame they were queued.
                while (PendingNew.Count > 0 && Time.frameCount != _pendingFrame
                       && !(done > 0 && sw.Elapsed.TotalMilliseconds >= budget))
                {
                    ZDOID id = PendingNew[PendingNew.Count - 1];
                    PendingNew.RemoveAt(PendingNew.Count - 1);
                    done++;
                    // An id registered meanwhile, for example on demand by Lookup, is skipped but
                    // still counts against the budget.
                    if (Reg.ContainsKey(id)) continue;
                    ZDO zdo = man.GetZDO(id);
                    if (zdo == null) continue;
                    PortalInfo p = ServerRegister(man, zdo);
                    if (p != null && !ups.Contains(p)) ups.Add(p);
                }
            }
            finally
            {
                // The pass stops between portals when the budget ends; what it did is
                // broadcast now rather than left waiting for the next frame.
                if (ups.Count > 0 || rem.Count > 0) BroadcastDelta(ups, null, rem);
            }
        }

        /// <summary>
        /// Registers one portal outside a full build. A missing or duplicate key is replaced, a
        /// missing order is appended after the current maximum, and a stored target key is resolved
        /// against portals already registered.
        /// </summary>
        private static PortalInfo ServerRegister(ZDOMan man, ZDO zdo)
        {
            if (!PortalHashes.Contains(zdo.GetPrefab())) return null;
            PortalInfo p = ReadInfo(zdo);

            long key = zdo.GetLong(HKey, 0);
            // NewKey(null) checks only ByKey, which already holds every registered key.
            if (key == 0 || ByKey.ContainsKey(key)) { key = NewKey(null); Own(zdo); zdo.Set(HKey, key); }
            p.Key = key;

            int o = zdo.GetInt(HOrder, int.MinValue);
            if (o != int.MinValue) p.Order = o;
            else
            {
                // For example, with registered orders 1 to 4 the new portal gets 5; in an empty
                // registry it gets 1.
                p.Order = Reg.Count > 0 ? MaxOrder() + 1 : 1;
                Own(zdo); zdo.Set(HOrder, p.Order, false);
            }

            ZDOID target = ZDOID.None;
            long tk = zdo.GetLong(HTarget, 0);
            PortalInfo t;
            // A target key that is not registered yet resolves to no target, but the stored key on
            // the object is left as it is.
            if (tk != 0 && ByKey.TryGetValue(tk, out t) && t.Id != p.Id) target = t.Id;
            p.Target = target;
            if (zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != target) WriteConnection(man, zdo, target);

            Reg[p.Id] = p;
            ByKey[key] = p;
            return p;
        }

        // Server only.
        private static void ServerRemove(ZDOMan man, ZDOID id, List<PortalInfo> ups, List<ZDOID> rem)
        {
            PortalInfo p;
            if (!Reg.TryGetValue(id, out p)) return;
            // The id is ignored while its object still exists, so a queued destroy for a live
            // object changes nothing.
            if (man.GetZDO(id) != null) return;       // still exists, not a removal
            Reg.Remove(id);
            ByKey.Remove(p.Key);
            // A removed portal is taken out of ups so the same delta does not also send it as an
            // update.
            ups.Remove(p);
            rem.Add(id);

            // Every portal that pointed at the removed one loses its target, both in its stored
            // key and in the vanilla connection, and is sent as an update.
            foreach (PortalInfo q in Reg.Values)
            {
                if (q.Target != id) continue;
                q.Target = ZDOID.None;
                ZDO z = man.GetZDO(q.Id);
                if (z != null)
                {
                    Own(z); z.Set(HTarget, 0L);
                    WriteConnection(man, z, ZDOID.None);
                }
                if (!ups.Contains(q)) ups.Add(q);
            }
        }

        // Server safety net for destroys that bypass ZDOMan.DestroyZDO.
        private static void Revalidate()
        {
            // Runs at most every 10 seconds and only when a client asks for a snapshot. It removes
            // entries whose object is gone and registers portals the creation hook missed.
            if (Time.unscaledTime - _lastRevalidate < 10f) return;
            _lastRevalidate = Time.unscaledTime;
            ZDOMan man = ZDOMan.instance;
            if (man == null) return;
            List<PortalInfo> ups = new List<PortalInfo>();
            List<ZDOID> rem = new List<ZDOID>();
            List<ZDOID> gone = null;
            foreach (KeyValuePair<ZDOID, PortalInfo> kv in Reg)
                if (man.GetZDO(kv.Key) == null) (gone ?? (gone = new List<ZDOID>())).Add(kv.Key);
            if (gone != null) for (int i = 0; i < gone.Count; i++) ServerRemove(man, gone[i], ups, rem);
            // Portals the creation hook missed.
            List<ZDO> all = man.GetPortalList();
            for (int i = 0; i < all.Count; i++)
            {
                ZDO z = all[i];
                if (z == null || !z.IsValid() || Reg.ContainsKey(z.m_uid)) continue;
                PortalInfo p = ServerRegister(man, z);
                if (p != null) ups.Add(p);
            }
            if (ups.Count > 0 || rem.Count > 0) BroadcastDelta(ups, null, rem);
        }

        // ------------------------------------------------------------------
        // Sync protocol
        // ------------------------------------------------------------------

        private static readonly Dictionary<long, float> PeerAsk = new Dictionary<long, float>();
        private static readonly Dictionary<long, float> PeerOp = new Dictionary<long, float>();
        private static float _lastWarn = -100f;

        /// <summary>
        /// Each peer gets one request per 0.1 seconds, and the throttle table is emptied once it
        /// passes 256 peers. Requests from unknown peers are dropped.
        /// </summary>
        private static void OnRequest(long sender, ZPackage pkg)
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || !Cfg.PortalsEnabled.Value || pkg == null) return;
            ZNetPeer peer = net.GetPeer(sender);
            if (peer == null) return;
            float th;
            if (PeerOp.TryGetValue(sender, out th) && Time.unscaledTime - th < 0.1f) return;
            if (PeerOp.Count > 256) PeerOp.Clear();
            PeerOp[sender] = Time.unscaledTime;
            try { HandleRequest(sender, peer, false, pkg); }
            catch (Exception e) { Warn("Invalid portal request: " + e.Message); }
        }

        /// <summary>
        /// local is true only when Send runs on the server itself; then peer is null and sender is
        /// the server's own id. Reply then shows refusals directly instead of sending them.
        /// </summary>
        private static void HandleRequest(long sender, ZNetPeer peer, bool local, ZPackage pkg)
        {
            if (pkg.ReadInt() != Protocol) return;
            byte op = pkg.ReadByte();
            if (!_serverLive) return;                 // the client keeps showing its snapshot
            ZDOMan man = ZDOMan.instance;
            if (man == null) return;

            switch (op)
            {
                case OpSnapshot:
                {
                    // The server already holds the registry, so a local snapshot request does
                    // nothing.
                    if (local) return;
                    float ask;
                    // Each peer can have a snapshot answered at most every two seconds, tracked
                    // separately from the general request throttle.
                    if (PeerAsk.TryGetValue(sender, out ask) && Time.unscaledTime - ask < 2f) return;
                    if (PeerAsk.Count > 256) PeerAsk.Clear();
                    PeerAsk[sender] = Time.unscaledTime;
                    Revalidate();
                    SendFull(sender);
                    return;
                }
                case OpTarget:
                {
                    ZDOID src = pkg.ReadZDOID(); ZDOID dst = pkg.ReadZDOID();
                    ServerSetTarget(man, sender, peer, local, src, dst);
                    return;
                }
                case OpRename:
                {
                    // The name is cleaned again here, whatever the client sent.
                    ZDOID id = pkg.ReadZDOID(); string name = Clean(pkg.ReadString(), MaxName);
                    List<PortalInfo> ups = new List<PortalInfo>(1);
                    PortalInfo p = Lookup(man, id, ups);
                    ZDO z = p != null ? man.GetZDO(id) : null;
                    if (z == null) { Reply(sender, local, ErrInvalid); return; }
                    // The owner, or someone standing at the portal, may rename it.
                    bool owner = peer != null && z.GetOwner() == peer.m_uid;
                    // Passing both tests means standing within 8 units, since 64 is 8 squared. For
                    // example, a peer 20 units away passes Near (400 ≤ 10000) but fails the second
                    // test (400 > 64) and is refused. A portal that Lookup registered on the way
                    // is still broadcast before the refusal.
                    if (!local && !owner
                        && (!Near(peer, local, z.GetPosition())
                            || (peer != null && (peer.m_refPos - z.GetPosition()).sqrMagnitude > 64f)))
                    { if (ups.Count > 0) BroadcastDelta(ups, null, null); Reply(sender, local, ErrPermission); return; }
                    ServerRename(man, p, z, name, ups);
                    // After the rename, the vanilla connection is re-mirrored if it drifted from
                    // the registry target.
                    if (z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != p.Target)
                        WriteConnection(man, z, p.Target);
                    if (ups.Count > 0) BroadcastDelta(ups, null, null);
                    return;
                }
                case OpOrgRename:
                {
                    ZDOID id = pkg.ReadZDOID(); string name = Clean(pkg.ReadString(), MaxName);
                    // Organizer renames check permission instead of distance or ownership.
                    if (!CanOrganize(peer, local)) { Reply(sender, local, ErrPermission); return; }
                    List<PortalInfo> ups = new List<PortalInfo>(1);
                    PortalInfo p = Lookup(man, id, ups);
                    ZDO z = p != null ? man.GetZDO(id) : null;
                    if (z == null) { Reply(sender, local, ErrInvalid); return; }
                    ServerRename(man, p, z, name, ups);
                    if (ups.Count > 0) BroadcastDelta(ups, null, null);
                    return;
                }
                case OpGroupRename:
                {
                    string from = Clean(pkg.ReadString(), MaxGroup), to = Clean(pkg.ReadString(), MaxGroup);
                    if (!CanOrganize(peer, local)) { Reply(sender, local, ErrPermission); return; }
                    // Both names are cleaned before the comparison, and an empty name means the
                    // default group. Every registered portal in the old group moves to the new
                    // one.
                    if (from == to) return;
                    List<PortalInfo> ups = new List<PortalInfo>();
                    foreach (PortalInfo p in Reg.Values)
                    {
                        if (p.Group != from) continue;
                        ZDO z = man.GetZDO(p.Id);
                        if (z == null) continue;
                        Own(z); z.Set(HGroup, to);
                        p.Group = to; ups.Add(p);
                    }
                    if (ups.Count > 0) BroadcastDelta(ups, null, null);
                    return;
                }
                case OpPlace:
                {
                    ZDOID id = pkg.ReadZDOID();
                    string group = Clean(pkg.ReadString(), MaxGroup);
                    int index = pkg.ReadInt();
                    if (!CanOrganize(peer, local)) { Reply(sender, local, ErrPermission); return; }
                    // The index is clamped to 0..MaxIndex before ServerPlace applies its own group
                    // bounds.
                    if (index < 0) index = 0; if (index > MaxIndex) index = MaxIndex;
                    List<PortalInfo> ups = new List<PortalInfo>(1);
                    PortalInfo p = Lookup(man, id, ups);
                    ZDO z = p != null ? man.GetZDO(id) : null;
                    if (z == null) { Reply(sender, local, ErrInvalid); return; }
                    ServerPlace(man, p, z, group, index, ups);
                    return;
                }
                case OpGroupMove:
                {
                    string group = Clean(pkg.ReadString(), MaxGroup);
                    int dir = pkg.ReadInt();
                    if (!CanOrganize(peer, local)) { Reply(sender, local, ErrPermission); return; }
                    // Any value other than the two directions is dropped without a reply.
                    if (dir != MoveUp && dir != MoveDown) return;
                    ServerGroupMove(man, group, dir);
                    return;
                }
                case 4: case 6: return;
            }
        }

        /// <summary>
        /// Open to all unless the admin-only setting is on; the server's own local requests always
        /// pass.
        /// </summary>
        private static bool CanOrganize(ZNetPeer peer, bool local)
        {
            if (!Cfg.PortalOrgAdminOnly.Value || local) return true;
            return ConfigSync.IsPeerAdmin(peer);
        }

        // A portal that is not registered yet is registered on demand.
        private static PortalInfo Lookup(ZDOMan man, ZDOID id, List<PortalInfo> ups)
        {
            // When the entry is registered here, it is added to ups so the caller's broadcast
            // includes it.
            PortalInfo p;
            if (Reg.TryGetValue(id, out p)) return p;
            ZDO z = man.GetZDO(id);
            if (z == null) return null;
            p = ServerRegister(man, z);
            if (p != null) ups.Add(p);
            return p;
        }

        /// <summary>
        /// Local requests with no player pass. Remote requests use the peer's reference position
        /// and pass within MaxUseDistance, 100 units.
        /// </summary>
        private static bool Near(ZNetPeer peer, bool local, Vector3 pos)
        {
            Vector3 reference;
            if (local)
            {
                if (Player.m_localPlayer == null) return true;
                reference = Player.m_localPlayer.transform.position;
            }
            else
            {
                if (peer == null) return false;
                reference = peer.m_refPos;
            }
            return (reference - pos).sqrMagnitude <= MaxUseDistance * MaxUseDistance;
        }

        /// <summary>
        /// Only the source portal is distance-checked. An empty dst clears the link, while a dst
        /// equal to the source, or one that cannot be found, is refused as invalid. Only the
        /// source's link is written.
        /// </summary>
        private static void ServerSetTarget(ZDOMan man, long sender, ZNetPeer peer, bool local, ZDOID src, ZDOID dst)
        {
            List<PortalInfo> ups = new List<PortalInfo>(2);
            PortalInfo p = Lookup(man, src, ups);
            ZDO z = p != null ? man.GetZDO(src) : null;
            if (z == null) { Reply(sender, local, ErrInvalid); return; }
            if (!Near(peer, local, p.Pos))
            { if (ups.Count > 0) BroadcastDelta(ups, null, null); Reply(sender, local, ErrFar); return; }

            ZDOID target = ZDOID.None;
            long tk = 0;
            if (!dst.IsNone())
            {
                PortalInfo t = dst == src ? null : Lookup(man, dst, ups);
                if (t == null || man.GetZDO(dst) == null)
                { if (ups.Count > 0) BroadcastDelta(ups, null, null); Reply(sender, local, ErrInvalid); return; }
                target = dst;
                tk = t.Key;
            }

            // The stored key, the vanilla connection and the registry entry are all updated, and
            // the source is always included in the broadcast.
            Own(z);
            z.Set(HTarget, tk);
            WriteConnection(man, z, target);
            p.Target = target;
            if (!ups.Contains(p)) ups.Add(p);
            BroadcastDelta(ups, null, null);
        }

        /// <summary>
        /// An equal name does nothing. Otherwise the tag is written and force-sent, and the entry
        /// joins ups.
        /// </summary>
        private static void ServerRename(ZDOMan man, PortalInfo p, ZDO zdo, string name, List<PortalInfo> ups)
        {
            if (p.Name == name) return;
            Own(zdo); zdo.Set(ZDOVars.s_tag, name);
            man.ForceSendZDO(p.Id);
            p.Name = name;
            if (!ups.Contains(p)) ups.Add(p);
        }

        // ------------------------------------------------------------------
        // Ordering operations
        // ------------------------------------------------------------------

        private static List<PortalInfo> ServerSequence()
        {
            // Bumping Revision forces Sorted to rebuild instead of returning its cache, and the
            // copy lets callers reorder freely.
            Revision++;
            List<PortalInfo> sorted = Sorted();

            return new List<PortalInfo>(sorted);
        }

        /// <summary>
        /// Removes the portal from the sequence, inserts it at index within the target group's
        /// block, then renumbers everything. For example, with [A1,A2,B1,B2,B3], placing A1 into B
        /// at index 1 gives s=1, e=4, dst=2, and the result is [A2,B1,A1,B2,B3]. An index past the
        /// block's end lands at its end.
        /// </summary>
        private static void ServerPlace(ZDOMan man, PortalInfo p, ZDO zdo, string group, int index, List<PortalInfo> ups)
        {
            List<PortalInfo> seq = ServerSequence();
            int from = seq.IndexOf(p);
            seq.Remove(p);
            int s = -1, e = -1;
            for (int i = 0; i < seq.Count; i++)
            {
                if (seq[i].Group != group) continue;
                if (s < 0) s = i;
                e = i + 1;
            }
            int dst;
            // A target group with no other members keeps the portal where it was if the group is
            // unchanged; otherwise the portal goes to the end of the list.
            if (s < 0) dst = p.Group == group && from >= 0 ? from : seq.Count;
            else dst = s + Math.Min(index, e - s);

            bool regroup = p.Group != group;
            // No move and no group change means nothing to renumber, but portals registered on the
            // way are still broadcast.
            if (!regroup && dst == from) { if (ups.Count > 0) BroadcastDelta(ups, null, null); return; }
            seq.Insert(dst, p);
            if (regroup)
            {
                p.Group = group;
                Own(zdo); zdo.Set(HGroup, group);
                if (!ups.Contains(p)) ups.Add(p);
            }
            Renumber(man, seq, ups);
        }

        /// <summary>
        /// Swaps the group's contiguous block with the neighbouring group's block. For example,
        /// with X X Y Z, moving Y up gives s=2 and a previous block start of 0, so the result is Y
        /// X X Z. Moving up from the top or down from the bottom does nothing.
        /// </summary>
        private static void ServerGroupMove(ZDOMan man, string group, int dir)
        {
            List<PortalInfo> seq = ServerSequence();
            int s = -1, e = -1;
            for (int i = 0; i < seq.Count; i++)
            {
                if (seq[i].Group != group) continue;
                if (s < 0) s = i;
                e = i + 1;
            }
            if (s < 0) return;
            List<PortalInfo> chunk;
            if (dir == MoveUp)
            {
                if (s == 0) return;
                int ps = s - 1; string name = seq[ps].Group;
                while (ps > 0 && seq[ps - 1].Group == name) ps--;
                chunk = seq.GetRange(s, e - s); seq.RemoveRange(s, e - s); seq.InsertRange(ps, chunk);
            }
            else
            {
                if (e >= seq.Count) return;
                int ns = e; string name = seq[ns].Group; int ne = ns + 1;
                while (ne < seq.Count && seq[ne].Group == name) ne++;
                chunk = seq.GetRange(ns, ne - ns); seq.RemoveRange(ns, ne - ns); seq.InsertRange(s, chunk);
            }
            // No entry changed beyond its order, so no full updates are passed.
            Renumber(man, seq, null);
        }

        /// <summary>
        /// Orders become 1..n in sequence order, and only changed entries are written. Entries
        /// already in ups are left out of the order list, since their full entry carries the order.
        /// For example, orders 1,2,5 become 1,2,3 and only the third is written.
        /// </summary>
        private static void Renumber(ZDOMan man, List<PortalInfo> seq, List<PortalInfo> ups)
        {
            List<PortalInfo> orders = new List<PortalInfo>();
            for (int i = 0; i < seq.Count; i++)
            {
                PortalInfo p = seq[i];
                int o = i + 1;
                if (p.Order != o)
                {
                    p.Order = o;
                    ZDO z = man.GetZDO(p.Id);
                    if (z != null) { Own(z); z.Set(HOrder, o, false); }
                    if (ups == null || !ups.Contains(p)) orders.Add(p);
                }
            }
            // Nothing is broadcast when no order changed and ups is empty.
            if ((ups != null && ups.Count > 0) || orders.Count > 0) BroadcastDelta(ups, orders, null);
        }

        // ------------------------------------------------------------------
        // Packages
        // ------------------------------------------------------------------

        private const int ErrPermission = 1;
        private const int ErrInvalid = 2;
        private const int ErrFar = 3;

        private const byte KindFull = 1;
        private const byte KindDelta = 2;

        /// <summary>
        /// A local request shows the code directly; a remote one receives it through the msg RPC.
        /// </summary>
        private static void Reply(long target, bool local, int code)
        {
            if (local) { ShowCode(code); return; }
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(Protocol); pkg.Write(code);
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcMsg, pkg);
        }

        /// <summary>
        /// The field order here must match ReadEntry exactly.
        /// </summary>
        private static void WriteEntry(ZPackage pkg, PortalInfo p)
        {
            pkg.Write(p.Id);
            pkg.Write(p.Name ?? "");
            pkg.Write(p.Group ?? "");
            pkg.Write(p.Order);
            pkg.Write(p.Pos);
            pkg.Write(p.Target);
        }

        /// <summary>
        /// Layout: protocol, kind, version, count, then one entry per portal.
        /// </summary>
        private static ZPackage FullPackage()
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Protocol); pkg.Write(KindFull);
            pkg.Write(Version); pkg.Write(Reg.Count);
            foreach (PortalInfo p in Reg.Values) WriteEntry(pkg, p);
            return pkg;
        }

        private static void SendFull(long target)
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcSync, FullPackage());
        }

        /// <summary>
        /// Skipped when no peer is connected; 0L as the target is the routed-RPC broadcast address.
        /// </summary>
        private static void BroadcastFull()
        {
            ZNet net = ZNet.instance;
            if (net == null || ZRoutedRpc.instance == null) return;
            List<ZNetPeer> peers = net.GetConnectedPeers();
            if (peers == null || peers.Count == 0) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcSync, FullPackage());
        }

        /// <summary>
        /// Each delta carries the version it starts from and the one it produces, and Version
        /// advances even when no RPC instance exists. LocalChanged always runs, so a hosting
        /// player's pins and UI update too.
        /// </summary>
        private static void BroadcastDelta(List<PortalInfo> ups, List<PortalInfo> orders, List<ZDOID> removes)
        {
            int from = Version; Version++;
            if (ZRoutedRpc.instance != null)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(Protocol); pkg.Write(KindDelta);
                pkg.Write(from); pkg.Write(Version);
                int nu = ups != null ? ups.Count : 0;
                pkg.Write(nu); for (int i = 0; i < nu; i++) WriteEntry(pkg, ups[i]);
                int no = orders != null ? orders.Count : 0;
                pkg.Write(no); for (int i = 0; i < no; i++) { pkg.Write(orders[i].Id); pkg.Write(orders[i].Order); }
                int nr = removes != null ? removes.Count : 0;
                pkg.Write(nr); for (int i = 0; i < nr; i++) pkg.Write(removes[i]);
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcSync, pkg);
            }
            LocalChanged(ups, removes);
        }

        // ------------------------------------------------------------------
        // Client
        // ------------------------------------------------------------------

        private static bool FromServer(long sender)
        {
            // On the server this returns false, so the sync and msg handlers do nothing there.
            ZNet net = ZNet.instance;
            if (net == null || net.IsServer()) return false;
            ZNetPeer srv = net.GetServerPeer();
            return srv != null && srv.m_uid == sender;
        }

        /// <summary>
        /// A null into reuses the registered entry for the id when there is one. The cached Label
        /// is reset so it is computed again.
        /// </summary>
        private static PortalInfo ReadEntry(ZPackage pkg, PortalInfo into)
        {
            ZDOID id = pkg.ReadZDOID();
            PortalInfo p = into;
            if (p == null && !Reg.TryGetValue(id, out p)) p = new PortalInfo();
            p.Id = id;
            p.Name = Clean(pkg.ReadString(), 200);
            p.Group = Clean(pkg.ReadString(), MaxGroup);
            p.Order = pkg.ReadInt();
            p.Pos = pkg.ReadVector3();
            p.Target = pkg.ReadZDOID();
            p.Label = null;
            return p;
        }

        private static void OnSync(long sender, ZPackage pkg)
        {
            // Only packages from the server peer are read, and only while the feature is on.
            if (!Cfg.PortalsEnabled.Value || pkg == null || !FromServer(sender)) return;
            try
            {
                if (pkg.ReadInt() != Protocol) return;
                byte kind = pkg.ReadByte();
                if (kind == KindFull)
                {
                    int rev = pkg.ReadInt(), n = pkg.ReadInt();
                    // Counts outside 0..200000 end reading; the list capacity is capped at 4096
                    // either way.
                    if (n < 0 || n > 200000) return;
                    Dictionary<ZDOID, PortalInfo> built = new Dictionary<ZDOID, PortalInfo>(Math.Min(n, 4096));
                    for (int i = 0; i < n; i++)
                    {
                        PortalInfo p = ReadEntry(pkg, new PortalInfo());
                        built[p.Id] = p;
                    }
                    // Swapped in only after the whole package parsed.
                    Reg.Clear();
                    // A package that fails partway throws before this point and leaves the old
                    // registry in place.
                    foreach (KeyValuePair<ZDOID, PortalInfo> kv in built) Reg[kv.Key] = kv.Value;
                    // Version is taken from the package, so the next delta must start from it.
                    Version = rev; HaveData = true; Revision++;
                    PortalPins.RefreshAll();
                    PortalUi.MarkDirty();
                    return;
                }
                if (kind != KindDelta) return;
                int from = pkg.ReadInt(), to = pkg.ReadInt();
                // A gap drops the delta and asks for a snapshot. For example, a client at version
                // 5 that gets a delta from 6 does not apply it. The request is throttled to one
                // per three seconds.
                if (!HaveData || from != Version) { RequestSnapshot(false); return; }
                int nu = pkg.ReadInt();
                if (nu < 0 || nu > 200000) return;
                List<PortalInfo> ups = new List<PortalInfo>(Math.Min(nu, 4096));
                for (int i = 0; i < nu; i++) ups.Add(ReadEntry(pkg, new PortalInfo()));
                int no = pkg.ReadInt();
                if (no < 0 || no > 200000) { RequestSnapshot(false); return; }
                List<KeyValuePair<ZDOID, int>> ords = new List<KeyValuePair<ZDOID, int>>(Math.Min(no, 4096));
                for (int i = 0; i < no; i++) { ZDOID id = pkg.ReadZDOID(); int o = pkg.ReadInt(); ords.Add(new KeyValuePair<ZDOID, int>(id, o)); }
                int nr = pkg.ReadInt();
                if (nr < 0 || nr > 200000) { RequestSnapshot(false); return; }
                List<ZDOID> rem = new List<ZDOID>(Math.Min(nr, 4096));
                for (int i = 0; i < nr; i++) rem.Add(pkg.ReadZDOID());

                // Everything parsed: only now touch the registry.
                List<PortalInfo> applied = new List<PortalInfo>(ups.Count);
                for (int i = 0; i < ups.Count; i++)
                {
                    PortalInfo src = ups[i], dst;
                    if (Reg.TryGetValue(src.Id, out dst))
                    {
                        dst.Name = src.Name; dst.Group = src.Group; dst.Order = src.Order;
                        dst.Pos = src.Pos; dst.Target = src.Target; dst.Label = null;
                    }
                    else { dst = src; Reg[dst.Id] = dst; }
                    applied.Add(dst);
                }
                // Order-only records for ids not in the registry are ignored.
                for (int i = 0; i < ords.Count; i++) { PortalInfo p; if (Reg.TryGetValue(ords[i].Key, out p)) p.Order = ords[i].Value; }
                List<ZDOID> removed = new List<ZDOID>(rem.Count);
                for (int i = 0; i < rem.Count; i++)
                    if (Reg.Remove(rem[i])) removed.Add(rem[i]);
                Version = to;
                LocalChanged(applied, removed);
            }
            catch (Exception e)
            {
                // After a failed read, the registry holds whatever was applied before the
                // exception, and a new snapshot is requested.
                Warn("Could not read the portal list: " + e.Message);
                try { RequestSnapshot(false); } catch { }
            }
        }

        /// <summary>
        /// Shows a refusal code sent by the server; a malformed package is ignored.
        /// </summary>
        private static void OnMsg(long sender, ZPackage pkg)
        {
            if (pkg == null || !FromServer(sender)) return;
            try
            {
                if (pkg.ReadInt() != Protocol) return;
                ShowCode(pkg.ReadInt());
            }
            catch { }
        }

        // A refusal is shown through the game's message system.
        private static void ShowCode(int code)
        {
            if (IsDedicated()) return;
            GameAccess.Message(Translation.T(code == ErrPermission ? "ptu_err_permission"
                        : code == ErrFar ? "ptu_err_far" : "ptu_err_invalid"));
        }

        // ------------------------------------------------------------------
        // The open panel sends its requests here.
        // ------------------------------------------------------------------

        private static float _snapshotAskedAt = -100f;
        private static float _lastRevalidate = -100f;

        /// <summary>
        /// force bypasses the three-second throttle, but each request still resets the timer.
        /// </summary>
        internal static void RequestSnapshot(bool force)
        {
            ZNet net = ZNet.instance;
            if (net == null || net.IsServer()) return;
            if (!force && Time.unscaledTime - _snapshotAskedAt < 3f) return;
            _snapshotAskedAt = Time.unscaledTime;
            Send(Begin(OpSnapshot));
        }

        internal static void RequestTarget(ZDOID src, ZDOID dst)
        {
            // These builders clean the text they send, and the server cleans it again on receipt.
            ZPackage pkg = Begin(OpTarget); pkg.Write(src); pkg.Write(dst); Send(pkg);
        }
        internal static void RequestRename(ZDOID id, string name)
        {
            ZPackage pkg = Begin(OpRename); pkg.Write(id); pkg.Write(Clean(name, MaxName)); Send(pkg);
        }
        internal static void RequestGroupRename(string from, string to)
        {
            // The old group name is sent as given, or empty if null; the server cleans it before
            // comparing.
            ZPackage pkg = Begin(OpGroupRename); pkg.Write(from ?? ""); pkg.Write(Clean(to, MaxGroup)); Send(pkg);
        }
        internal static void RequestOrgRename(ZDOID id, string name)
        {
            ZPackage pkg = Begin(OpOrgRename); pkg.Write(id); pkg.Write(Clean(name, MaxName)); Send(pkg);
        }
        internal static void RequestPlace(ZDOID id, string group, int index)
        {
            // A negative index is sent as 0.
            ZPackage pkg = Begin(OpPlace); pkg.Write(id); pkg.Write(Clean(group, MaxGroup)); pkg.Write(Math.Max(0, index)); Send(pkg);
        }
        internal static void RequestGroupMove(string group, int dir)
        {
            ZPackage pkg = Begin(OpGroupMove); pkg.Write(group ?? ""); pkg.Write(dir); Send(pkg);
        }

        /// <summary>
        /// Every request starts with the protocol number and the op byte that HandleRequest reads
        /// first.
        /// </summary>
        private static ZPackage Begin(byte op)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Protocol); pkg.Write(op);
            return pkg;
        }

        /// <summary>
        /// On the server the request is handled in place. Otherwise it goes to the server peer.
        /// </summary>
        private static void Send(ZPackage pkg)
        {
            ZNet net = ZNet.instance;
            if (net == null || !Cfg.PortalsEnabled.Value) return;    // toggled off mid-session
            if (net.IsServer())
            {
                // Writing left the read position at the end, so it is reset to 0 before the
                // handler reads the package.
                try { pkg.SetPos(0); HandleRequest(ZNet.GetUID(), null, true, pkg); }
                catch (Exception e) { Warn("Portal request failed: " + e.Message); }
                return;
            }
            // The handlers are registered before sending, so the server's sync and msg replies can
            // be received.
            EnsureRegistered();
            ZNetPeer server = net.GetServerPeer();
            if (server == null || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcReq, pkg);
        }
    }
}
