/*
 * Keeps one list of teleport portals that the server owns and that clients mirror and edit through
 * requests. On the server, Tick waits a short grace and then builds the list from the loaded
 * portal objects. After that it drains the queues filled by OnPortalZdo and the ZDO destroy
 * callback. Every change goes through BroadcastDelta, which bumps Version, sends the change to all
 * peers and calls LocalChanged to refresh pins and UI. Clients load full snapshots or deltas in
 * OnSync and ask for a new snapshot when a delta does not start at their own Version. Edits enter
 * through Send, which calls HandleRequest directly on the host and routes a package to the server
 * elsewhere; HandleRequest checks protocol, permission and distance before it writes ZDO data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UltimateQOL;

// Shared Portal Network (the "Portal Utilities" feature).
//
//   * Authority record = the PORTAL'S OWN ZDO on the host, with custom data
//     (group, order, link key, target key). It lives and dies with the portal.
//   * Registry scope = the portal list the host has loaded (ZDOMan.GetPortalList).
//   * Clients hold a REGISTRY SNAPSHOT (name/group/order/pos/target) that is
//     kept current by versioned deltas; a version mismatch asks for a new snapshot.
//   * New portals are reported through OnPortalZdo and destroyed ones through
//     the ZDOMan destroy callback; both are drained under a small time budget.
//   * Self-cleaning: destruction removes the entry and clears the target on
//     sources that pointed at it.
internal static class PortalSystem
{
    /// <summary>
    /// Every package starts with this int; HandleRequest, OnSync and OnMsg drop any package whose
    /// first int differs.
    /// </summary>
    internal const int Protocol = 1;
    internal const string RpcReq = "Cynotix.UQ.PortalReq";
    internal const string RpcSync = "Cynotix.UQ.PortalSync";
    internal const string RpcMsg = "Cynotix.UQ.PortalMsg";

    /// <summary>
    /// Operation bytes read by HandleRequest; a byte that matches no case falls through the switch
    /// and does nothing.
    /// </summary>
    internal const byte OpSnapshot = 1;
    internal const byte OpTarget = 2;
    internal const byte OpRename = 3;
    internal const byte OpGroupRename = 5;
    internal const byte OpPlace = 7;
    internal const byte OpGroupMove = 8;
    internal const byte OpOrgRename = 9;

    /// <summary>
    /// Direction values for a group move; the host ignores any other value.
    /// </summary>
    internal const int MoveUp = 0;
    internal const int MoveDown = 1;
    /// <summary>
    /// Upper clamp for the in-group index carried by a place request; the host clamps negative
    /// values to zero.
    /// </summary>
    private const int MaxIndex = 1000000;

    /// <summary>
    /// Second field of an RpcSync package, choosing between a full snapshot and a versioned delta.
    /// </summary>
    private const byte KindFull = 1;
    private const byte KindDelta = 2;

    /// <summary>
    /// Reply codes; callers pass these values as the literals 1, 2 and 3, and ShowCode shows the
    /// "invalid" text for 2 and for any unknown code.
    /// </summary>
    private const int MsgNoPermission = 1;
    private const int MsgInvalid = 2;
    private const int MsgTooFar = 3;

    /// <summary>
    /// Lengths Clean cuts to for names and groups sent in requests; tags read from ZDOs and entries
    /// received in sync packages use a 200-character limit instead.
    /// </summary>
    internal const int MaxName = 40;
    internal const int MaxGroup = 32;
    /// <summary>
    /// Compared as a squared distance in Near, so the real test is sqrMagnitude &lt;= 10000.
    /// </summary>
    private const float MaxUseDistance = 100f;

    /// <summary>
    /// Keys of the custom ZDO fields: group string, order int, link key long and target long. The
    /// target holds the destination's link key rather than its ZDOID, and ByKey resolves it back to
    /// an entry.
    /// </summary>
    private static readonly int HGroup = "Cynotix.UQ.pgroup".GetStableHashCode();
    private static readonly int HOrder = "Cynotix.UQ.porder".GetStableHashCode();
    private static readonly int HKey = "Cynotix.UQ.pkey".GetStableHashCode();
    private static readonly int HTarget = "Cynotix.UQ.ptarget".GetStableHashCode();

    // ---------------------------------------------------------- shared state ---

    /// <summary>ZDOID -> info. THE registry on the host; a read-only mirror of
    /// the host's registry on clients.</summary>
    internal static readonly Dictionary<ZDOID, PortalInfo> Reg = new();

    /// <summary>
    /// Set to the host's value by each snapshot and delta on clients; the host increments it once
    /// per broadcast.
    /// </summary>
    internal static int Version;              // the host's version this copy reflects
    internal static bool HaveData;            // false until the first full snapshot

    /// <summary>Bumped on EVERY list change (content or order). Drives the cheap
    /// sorted-order cache below.</summary>
    internal static int Revision;

    // --------------------------------------------------------- host state ---

    private static readonly Dictionary<long, PortalInfo> ByKey = new();   // link key -> info
    /// <summary>
    /// Copy of the portal prefab hashes taken in BuildRegistry; OnPortalZdo and ServerRegister
    /// accept only ZDOs whose prefab is in it.
    /// </summary>
    private static readonly HashSet<int> PortalHashes = new();    // Game.PortalPrefabHash
    private static readonly List<ZDOID> PendingNew = new();       // found during load/create
    private static readonly List<ZDOID> PendingRemoved = new();   // destroyed
    /// <summary>
    /// Holds -1 while TryBuild has not started its grace timer; otherwise the earliest time the
    /// next build attempt may run.
    /// </summary>
    private static float _buildRetryAt = -1f;                     // -1 = build once after a grace
    /// <summary>
    /// Gates OnPortalZdo, OnZdoDestroyed and HandleRequest, so nothing is queued or edited before a
    /// registry exists.
    /// </summary>
    private static bool _serverLive;                              // registry built & trusted

    /// <summary>
    /// Last seen setting values, so OnSettingsChanged acts only when a value actually changed.
    /// </summary>
    private static bool _wasEnabled;
    private static bool _wasPins;

    /// <summary>
    /// One cached delegate that HookDestroy adds to the manager's destroy event and UnhookDestroy
    /// removes.
    /// </summary>
    private static readonly Action<ZDO> DestroyHandler = OnZdoDestroyed;
    /// <summary>
    /// Manager currently holding the destroy handler, so HookDestroy does not subscribe twice to
    /// the same one.
    /// </summary>
    private static ZDOMan _hookedMan;
    /// <summary>
    /// Frame of the most recent OnPortalZdo report; ProcessPending reads new portals only on a
    /// later frame.
    /// </summary>
    private static int _pendingFrame;

    // Client: request coalescing for snapshot asks that are not forced.
    private static float _snapshotAskedAt = -100f;

    // Server: rate-limited revalidation run when a snapshot is requested.
    private static float _lastRevalidate = -100f;

    // Server: per-peer rate limits so one client can't flood rebuilds/broadcasts.
    private static readonly Dictionary<long, float> PeerAsk = new();   // snapshot ask
    /// <summary>
    /// Each map is cleared wholesale once it holds more than 256 senders, which bounds its size at
    /// the cost of resetting every limit.
    /// </summary>
    private static readonly Dictionary<long, float> PeerOp = new();    // any request

    // Rate limit on warnings for per-request faults.
    private static float _lastWarn = -100f;

    /// <summary>
    /// Shows at most one warning per 30 seconds of unscaled time; any later warning in that window
    /// is dropped, not delayed.
    /// </summary>
    internal static void Warn(string msg)
    {
        if (Time.unscaledTime - _lastWarn < 30f) return;
        _lastWarn = Time.unscaledTime;
        Plugin.Warn(msg);
    }

    /// <summary>
    /// Created on the first NewKey call and reused afterwards.
    /// </summary>
    private static System.Random _rng;

    // Resolved defensively: if the field cannot be found the accessor stays null
    // instead of failing the type's initialisation.
    internal static readonly AccessTools.FieldRef<TeleportWorld, ZNetView> TwNView = MakeRef();

    /// <summary>
    /// The Harmony field accessor is built only after the field is confirmed to exist; any
    /// exception also yields null, so callers must check TwNView for null.
    /// </summary>
    private static AccessTools.FieldRef<TeleportWorld, ZNetView> MakeRef()
    {
        try
        {
            return AccessTools.Field(typeof(TeleportWorld), "m_nview") != null
                ? AccessTools.FieldRefAccess<TeleportWorld, ZNetView>("m_nview")
                : null;
        }
        catch
        {
            return null;
        }
    }

    // -------------------------------------------------------------------- tick ---

    internal static void Initialize()
    {
        // Records the current values before subscribing, so the first Changed event is compared
        // against the startup state.
        _wasEnabled = Cfg.PortalsEnabled.Value;
        _wasPins = Cfg.PortalMapPins.Value;
        Cfg.Changed += OnSettingsChanged;
    }

    internal static void Tick()
    {
        // Only the server does work here. Until the registry is live every tick retries the build;
        // after that it drains the pending queues when they hold anything.
        if (!Cfg.PortalsEnabled.Value) return;
        ZNet net = ZNet.instance;
        if (net == null || !net.IsServer()) return;

        if (!_serverLive) TryBuild();
        else if (PendingNew.Count > 0 || PendingRemoved.Count > 0) ProcessPending();
    }

    internal static void OnGui() => PortalUi.OnGui();

    /// <summary>
    /// A change to the enable switch takes precedence: the pin baseline is updated with it and no
    /// separate pin refresh runs for that event.
    /// </summary>
    private static void OnSettingsChanged()
    {
        try
        {
            bool curEnabled = Cfg.PortalsEnabled.Value;
            bool curPins = Cfg.PortalMapPins.Value;

            if (curEnabled != _wasEnabled)
            {
                _wasEnabled = curEnabled;
                _wasPins = curPins;
                if (curEnabled) Activate(); else Deactivate();
                return;
            }
            if (curPins != _wasPins)
            {
                _wasPins = curPins;
                PortalPins.RefreshAll();
            }
        }
        catch (Exception e)
        {
            Warn("Portal settings change: " + e.Message);
        }
    }

    // The server builds its registry from Tick; a client asks for a snapshot.
    private static void Activate()
    {
        // The server does nothing here because Tick sees the setting and builds. A client with a
        // spawned player forces a snapshot request, bypassing the three-second coalescing.
        ZNet net = ZNet.instance;
        if (net == null) return;
        if (!net.IsServer() && Player.m_localPlayer != null) RequestSnapshot(force: true);
    }

    private static void Deactivate()
    {
        // Closes the UI and removes pins before the registry they read from is emptied.
        PortalUi.Close();
        PortalPins.RemoveAll();
        ClearState();
    }

    // Clears volatile state; keeps the rpc registration. Safe to call while
    // the UI or pins exist.
    internal static void ResetSession()
    {
        // Unlike Deactivate, this uses PortalPins.Forget rather than RemoveAll and also clears the
        // per-peer rate limits and the snapshot-ask timer.
        PortalUi.Close();
        PortalPins.Forget();
        ClearState();
        PeerAsk.Clear();
        PeerOp.Clear();
        _snapshotAskedAt = -100f;
    }

    private static void ClearState()
    {
        // Unhooking first keeps destroy callbacks out of the emptied queues. Incrementing Revision
        // invalidates the sorted cache, and -1 makes the next build wait the grace again.
        UnhookDestroy();
        Reg.Clear();
        ByKey.Clear();
        PendingNew.Clear();
        PendingRemoved.Clear();
        _serverLive = false;
        HaveData = false;
        Version = 0;
        Revision++;
        _buildRetryAt = -1f;
    }

    // ------------------------------------------------------------------- rpcs ---

    private static ZRoutedRpc _registeredOn;

    /// <summary>
    /// Handlers are registered once per ZRoutedRpc instance; a new instance, as in a new session,
    /// is registered again.
    /// </summary>
    internal static void EnsureRegistered()
    {
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        if (rpc == null || ReferenceEquals(rpc, _registeredOn)) return;  // per-session cache
        _registeredOn = rpc;
        rpc.Register<ZPackage>(RpcReq, OnRequest);
        rpc.Register<ZPackage>(RpcSync, OnSync);
        rpc.Register<ZPackage>(RpcMsg, OnMsg);
    }

    /// <summary>Called from LocalSpawn: a client without data asks for its
    /// first snapshot here.</summary>
    internal static void OnLocalSpawn()
    {
        // The server already holds the data, and a client that already received a snapshot does
        // not ask again.
        if (!Cfg.PortalsEnabled.Value) return;
        ZNet net = ZNet.instance;
        if (net == null || net.IsServer()) return;
        if (HaveData) return;
        RequestSnapshot(force: true);
    }

    // -------------------------------------------------------------- discovery ---

    internal static bool IsPortalPrefab(int hash)
    {
        // Reads the game's current list each time, unlike PortalHashes, which is a copy taken at
        // build time.
        Game game = Game.instance;
        if (game == null) return false;
        List<int> list = game.PortalPrefabHash;
        return list != null && list.Contains(hash);
    }

    /// <summary>
    /// Drops control characters and angle brackets, trims, cuts to max and trims again. Example: "
    /// &lt;b&gt;Home&lt;/b&gt;\n " becomes "bHome/b". Null or empty input returns "".
    /// </summary>
    internal static string Clean(string text, int max)
    {
        if (string.IsNullOrEmpty(text)) return "";
        StringBuilder sb = new(text.Length);
        foreach (char ch in text)
        {
            if (char.IsControl(ch) || ch == '<' || ch == '>') continue;
            sb.Append(ch);
        }
        string s = sb.ToString().Trim();
        return s.Length > max ? s.Substring(0, max).Trim() : s;
    }

    /// <summary>
    /// Rich-text tags are stripped only when a '&lt;' is present; a name that is empty after
    /// stripping also shows the translated "unnamed" text.
    /// </summary>
    internal static string DisplayName(string name)
    {
        if (string.IsNullOrEmpty(name)) return Translation.T("ptu_unnamed");
        string plain = name.IndexOf('<') >= 0 ? name.RemoveRichTextTags() : name;
        return string.IsNullOrEmpty(plain) ? Translation.T("ptu_unnamed") : plain;
    }

    // The display name is cached on the entry, keyed on the source name, so it
    // is only recomputed when the name changes.
    internal static string Shown(PortalInfo p)
    {
        // ReferenceEquals compares string identity, so a new string with equal text is still
        // recomputed. Empty names are recomputed on every call, which picks up the current
        // translation.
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

    // Organising the network (group rename, reorder, organiser rename) can be
    // reserved for admins; the same check is enforced on the host.
    internal static bool LocalCanOrganize()
    {
        // With the admin-only setting off, every player may organise; otherwise the synced config
        // edit permission decides.
        if (!Cfg.PortalOrgAdminOnly.Value) return true;
        return ConfigSync.LocalCanEdit;
    }

    // ---------------------------------------------------------------- sorting ---

    private static readonly List<PortalInfo> SortedList = new();
    /// <summary>
    /// Lowest order per group, rebuilt together with SortedList and read only by CompareInfo during
    /// the sort.
    /// </summary>
    private static readonly Dictionary<string, int> GroupMin =
        new(StringComparer.Ordinal);
    /// <summary>
    /// -1 never equals a Revision that has been incremented, so the first Sorted call builds the
    /// list.
    /// </summary>
    private static int _sortedRev = -1;

    /// <summary>
    /// Groups are ordered by the lowest order they contain, portals sort by order
    /// inside their group. Total order (Id breaks ties), so equal orders are stable.
    /// </summary>
    internal static List<PortalInfo> Sorted()
    {
        // The returned list is the shared cache, so callers that edit it must copy it first, as
        // ServerSequence does.
        if (_sortedRev == Revision) return SortedList;
        _sortedRev = Revision;

        SortedList.Clear();
        GroupMin.Clear();
        foreach (PortalInfo p in Reg.Values)
        {
            SortedList.Add(p);
            // Example: group A with orders 5 and 1 and group B with order 3 gives A=1, B=3, so A's
            // portals sort before B's.
            if (!GroupMin.TryGetValue(p.Group, out int min) || p.Order < min)
                GroupMin[p.Group] = p.Order;
        }
        // Because a group's rank is its minimum order, every group's portals end up contiguous,
        // which ServerPlace and ServerGroupMove depend on.
        SortedList.Sort(CompareInfo);
        return SortedList;
    }

    private static int CompareInfo(PortalInfo a, PortalInfo b)
    {
        // Groups with the same minimum order are separated by ordinal name, so the result never
        // depends on dictionary order.
        if (!string.Equals(a.Group, b.Group, StringComparison.Ordinal))
        {
            int ga = GroupMin[a.Group], gb = GroupMin[b.Group];
            return ga != gb ? ga.CompareTo(gb) : string.CompareOrdinal(a.Group, b.Group);
        }
        return a.Order != b.Order ? a.Order.CompareTo(b.Order) : a.Id.CompareTo(b.Id);
    }

    // ------------------------------------------------------------- change bus ---

    // Every registry change ends here: the list is marked changed, then pins and
    // UI are updated on machines that show them.
    private static void LocalChanged(List<PortalInfo> ups, List<ZDOID> removes)
    {
        // Revision is incremented even on a dedicated server, because the host's own Sorted and
        // ServerSequence rely on it.
        Revision++;
        if (IsDedicated()) return;
        PortalPins.Apply(ups, removes);
        PortalUi.MarkDirty();
    }

    /// <summary>
    /// False when no ZNet exists.
    /// </summary>
    internal static bool IsDedicated()
    {
        ZNet net = ZNet.instance;
        return net != null && net.IsDedicated();
    }

    /// <summary>
    /// True without a ZNet (not yet connected), on the server, or when the server reports having
    /// the mod; always false when the feature setting is off.
    /// </summary>
    internal static bool Active
    {
        get
        {
            if (!Cfg.PortalsEnabled.Value) return false;
            ZNet net = ZNet.instance;
            return net == null || net.IsServer() || ConfigSync.ServerHasMod;
        }
    }

    // ============================================================ server side ===

    // Waits a one-second grace once the world is up, then builds; a failed build
    // is retried after five seconds.
    private static void TryBuild()
    {
        // The first call after the world is ready only sets the grace timer, which gives a
        // one-second delay before the first build.
        ZDOMan man = ZDOMan.instance;
        Game game = Game.instance;
        if (man == null || game == null || ZNetScene.instance == null) return;

        if (_buildRetryAt < 0f)
        {
            _buildRetryAt = Time.unscaledTime + 1f;
            return;
        }
        if (Time.unscaledTime < _buildRetryAt) return;

        try { BuildRegistry(man, game); }
        catch (Exception e)
        {
            _buildRetryAt = Time.unscaledTime + 5f;
            Warn("Portal registry could not be built: " + e.Message);
        }
    }

    /// <summary>
    /// Discards all previous host state; every ZDO write below is preceded by Own so this machine
    /// owns the object it changes.
    /// </summary>
    private static void BuildRegistry(ZDOMan man, Game game)
    {
        // Pending queues are cleared because the full scan below covers every portal they could
        // hold.
        Reg.Clear();
        ByKey.Clear();
        PendingNew.Clear();
        PendingRemoved.Clear();
        PortalHashes.Clear();

        List<int> hashes = game.PortalPrefabHash;
        if (hashes != null)
            for (int i = 0; i < hashes.Count; i++) PortalHashes.Add(hashes[i]);

        // The scan covers only the portals the host's manager lists, so portals outside that list
        // are left out until Revalidate or OnPortalZdo adds them.
        List<ZDO> list = man.GetPortalList();

        // --- pass 1: valid unique link keys first (their key is the reference) ---
        Dictionary<long, ZDO> taken = new();
        // Zero keys and duplicates collect here to receive fresh keys; which of two portals
        // sharing a key keeps it depends on the list order.
        List<ZDO> newbies = new();
        // Ids keyed during this build; in pass four these use the game's connection instead of a
        // stored target key.
        HashSet<ZDOID> had = new();
        for (int i = 0; i < list.Count; i++)
        {
            ZDO zdo = list[i];
            if (zdo == null || !zdo.IsValid()) continue;
            long key = zdo.GetLong(HKey, 0L);
            if (key == 0L || taken.ContainsKey(key)) { newbies.Add(zdo); continue; }
            taken[key] = zdo;
        }

        // --- pass 2: give a key to unkeyed portals (new, or old tag-carried links) ---
        for (int i = 0; i < newbies.Count; i++)
        {
            ZDO zdo = newbies[i];
            // Passing taken keeps each new key unique within this build; ByKey is still empty at
            // this point.
            long key = NewKey(taken);
            Own(zdo);
            zdo.Set(HKey, key);
            taken[key] = zdo;
            had.Add(zdo.m_uid);
        }

        // --- pass 3: stored orders, then numbering for the rest ---
        int maxOrder = int.MinValue;
        // int.MinValue is the sentinel for "no stored order", both here and in ServerRegister.
        List<PortalInfo> numberless = new();
        foreach (KeyValuePair<long, ZDO> kv in taken)
        {
            PortalInfo info = ReadInfo(kv.Value);
            info.Key = kv.Key;
            int order = kv.Value.GetInt(HOrder, int.MinValue);
            if (order != int.MinValue)
            {
                info.Order = order;
                if (order > maxOrder) maxOrder = order;
            }
            else numberless.Add(info);
            Reg[info.Id] = info;
            ByKey[info.Key] = info;
        }
        // With no stored orders at all, numbering of unnumbered portals starts at 1.
        if (maxOrder == int.MinValue) maxOrder = 0;
        // Example: stored orders 2 and 7 plus unnumbered "beta" and "Alpha" give Alpha 8 and beta
        // 9, since names compare ignoring case.
        numberless.Sort(CompareByName);
        // Unnumbered portals follow the highest stored order, sorted by name.
        for (int i = 0; i < numberless.Count; i++)
        {
            PortalInfo info = numberless[i];
            info.Order = ++maxOrder;
            ZDO zdo = man.GetZDO(info.Id);
            // The entry keeps its new order even when its ZDO cannot be fetched; only the stored
            // write is skipped.
            if (zdo == null) continue;
            Own(zdo);
            zdo.Set(HOrder, info.Order);
        }

        // --- pass 4: resolve targets; migrate tag-borne links into data ---
        foreach (PortalInfo info in Reg.Values)
        {
            ZDO zdo = man.GetZDO(info.Id);
            if (zdo == null) continue;

            ZDOID tgtId = ZDOID.None;
            // Connection tags are trusted only for portals keyed in this build; established
            // portals rely on their stored target key.
            if (had.Contains(info.Id))
            {
                // A newly keyed portal keeps its existing game connection when
                // it points at another registered portal.
                ZDOID tag = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                // A tag naming the portal itself or an unregistered object is ignored and leaves
                // the target empty.
                if (!tag.IsNone() && tag != info.Id && Reg.TryGetValue(tag, out PortalInfo byTag))
                {
                    tgtId = tag;
                    Own(zdo);
                    zdo.Set(HTarget, byTag.Key);
                }
            }
            else
            {
                long tk = zdo.GetLong(HTarget, 0L);
                // A stored key that resolves to another portal becomes the target; an unknown key
                // or one naming the portal itself is erased below.
                if (tk != 0L && ByKey.TryGetValue(tk, out PortalInfo byKey) && byKey.Id != info.Id)
                {
                    tgtId = byKey.Id;
                }
                else if (tk != 0L)
                {
                    Own(zdo);
                    zdo.Set(HTarget, 0L);
                }
            }
            info.Target = tgtId;

            // The game's own link is rewritten only when it differs, which also clears a stale
            // connection when the target is None.
            if (zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != tgtId)
                WriteConnection(man, zdo, tgtId);
        }

        // The destroy hook is attached only after the registry is full, so removals are queued
        // against complete data.
        HookDestroy(man);
        _serverLive = true;
        HaveData = true;
        Version++;
        Revision++;

        Plugin.Log("Portal registry: " + Reg.Count + " portals (" + had.Count +
                   " migrated from tag links).");

        // Peers already connected get the whole list now; later joiners request it themselves.
        BroadcastFull();
        if (!IsDedicated())
        {
            PortalPins.RefreshAll();
            PortalUi.MarkDirty();
        }
    }

    /// <summary>
    /// Ids break name ties, so two portals with equal names still get a fixed numbering.
    /// </summary>
    private static int CompareByName(PortalInfo a, PortalInfo b)
    {
        int c = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        return c != 0 ? c : a.Id.CompareTo(b.Id);
    }

    /// <summary>
    /// Only Id, Name, Group and Pos are filled; callers set Key, Order and Target.
    /// </summary>
    private static PortalInfo ReadInfo(ZDO zdo)
    {
        return new PortalInfo
        {
            Id = zdo.m_uid,
            Name = Clean(zdo.GetString(ZDOVars.s_tag, ""), 200),
            Group = Clean(zdo.GetString(HGroup, ""), MaxGroup),
            Pos = zdo.GetPosition(),
        };
    }

    /// <summary>
    /// Seeded once from the tick count and the current time. Keys are drawn until one is nonzero
    /// and absent from both the given map and ByKey, since zero means "no key".
    /// </summary>
    private static long NewKey(Dictionary<long, ZDO> used)
    {
        if (_rng == null) _rng = new System.Random(Environment.TickCount ^ (int)DateTime.UtcNow.Ticks);
        for (; ; )
        {
            // The first draw fills the high half, the second the low 32 bits, and the low 16 bits
            // of the clock tick are mixed in on top.
            long key = ((long)_rng.Next() << 32) ^ (uint)_rng.Next() ^ (DateTime.UtcNow.Ticks & 0xFFFF);
            if (key == 0) continue;
            if (used != null && used.ContainsKey(key)) continue;
            if (ByKey.ContainsKey(key)) continue;
            return key;
        }
    }

    /// <summary>
    /// SetOwner is called only when another session owns the ZDO.
    /// </summary>
    private static void Own(ZDO zdo)
    {
        long session = ZDOMan.GetSessionID();
        if (zdo.GetOwner() != session) zdo.SetOwner(session);
    }

    // Writes the game's own portal connection and pushes the ZDO out at once.
    private static void WriteConnection(ZDOMan man, ZDO zdo, ZDOID target)
    {
        // Ownership is taken before setting the connection; ForceSendZDO pushes the change to
        // peers at once instead of waiting for the normal sync.
        Own(zdo);
        zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, target);
        man.ForceSendZDO(zdo.m_uid);
    }

    /// <summary>
    /// Returns 0 for an empty registry. Otherwise the first entry seeds the maximum, so
    /// all-negative orders work: orders -3 and -1 give -1.
    /// </summary>
    private static int MaxOrder()
    {
        int max = 0;
        bool any = false;
        foreach (PortalInfo p in Reg.Values)
        {
            if (!any || p.Order > max) max = p.Order;
            any = true;
        }
        return max;
    }

    // ------------------------------------------------------ create / remove ---

    private static void HookDestroy(ZDOMan man)
    {
        // Calling again with the same manager does nothing; a different manager first loses the
        // handler from the old one.
        if (ReferenceEquals(_hookedMan, man)) return;
        UnhookDestroy();
        man.m_onZDODestroyed += DestroyHandler;
        _hookedMan = man;
    }

    private static void UnhookDestroy()
    {
        // Removal errors are ignored and the reference is always cleared, so a later HookDestroy
        // can attach again.
        if (_hookedMan == null) return;
        try { _hookedMan.m_onZDODestroyed -= DestroyHandler; }
        catch { /* manager gone */ }
        _hookedMan = null;
    }

    // Registration only notes the ZDOID: portals are often nameless or keyless at
    // this exact moment. The read + bookkeeping happens a frame later, under a budget.
    internal static void OnPortalZdo(ZDO zdo, int prefabHash)
    {
        // Duplicates are skipped against both the registry and the queue, and each report restarts
        // the one-frame wait.
        if (!_serverLive || zdo == null) return;
        if (!PortalHashes.Contains(prefabHash)) return;
        ZDOID id = zdo.m_uid;
        if (Reg.ContainsKey(id) || PendingNew.Contains(id)) return;
        PendingNew.Add(id);
        _pendingFrame = Time.frameCount;
    }

    private static void OnZdoDestroyed(ZDO zdo)
    {
        // Only registered ids are queued; ServerRemove later confirms the ZDO is really gone.
        try
        {
            if (!_serverLive || zdo == null) return;
            if (Reg.ContainsKey(zdo.m_uid)) PendingRemoved.Add(zdo.m_uid);
        }
        catch { /* destruction racing an unloaded sector */ }
    }

    // ------------------------------------------------------- pending drain ---

    private static void ProcessPending()
    {
        // New portals are not read in the same frame they were reported.
        if (PendingRemoved.Count == 0 && Time.frameCount == _pendingFrame) return;
        // Removals run even in the frame of a new report; only reading new portals waits for the
        // next frame.
        ZDOMan man = ZDOMan.instance;
        if (man == null) return;

        List<PortalInfo> ups = new();
        List<ZDOID> removes = new();

        // Both drains share one small time budget; at least one item is always handled.
        Stopwatch sw = Stopwatch.StartNew();
        // The budget is 0.5 ms when the last frame took over 50 ms and 1.5 ms otherwise.
        double budget = Time.deltaTime > 0.05f ? 0.5 : 1.5;
        int done = 0;
        try
        {
            // The done == 0 test lets the first item run even when the budget is already spent, so
            // every call makes progress.
            while (PendingRemoved.Count > 0 && (done == 0 || sw.Elapsed.TotalMilliseconds < budget))
            {
                // Items are taken from the end so RemoveAt does not shift the list; the queue is
                // therefore processed newest first.
                ZDOID id = PendingRemoved[PendingRemoved.Count - 1];
                PendingRemoved.RemoveAt(PendingRemoved.Count - 1);
                ServerRemove(man, id, ups, removes);
                done++;
            }

            // The frame check is repeated because the removal loop can run in the same frame as a
            // new report.
            while (PendingNew.Count > 0 && Time.frameCount != _pendingFrame &&
                   (done == 0 || sw.Elapsed.TotalMilliseconds < budget))
            {
                ZDOID id = PendingNew[PendingNew.Count - 1];
                PendingNew.RemoveAt(PendingNew.Count - 1);
                // Skipped ids count as done too, so stale ids also use up the budget.
                done++;
                if (Reg.ContainsKey(id)) continue;
                ZDO zdo = man.GetZDO(id);
                if (zdo == null) continue;
                PortalInfo info = ServerRegister(man, zdo);
                if (info != null && !ups.Contains(info)) ups.Add(info);
            }
        }
        finally
        {
            // The broadcast sits in finally, so whatever changed before an exception still reaches
            // clients and the local pins.
            if (ups.Count > 0 || removes.Count > 0) BroadcastDelta(ups, null, removes);
        }
    }

    private static PortalInfo ServerRegister(ZDOMan man, ZDO zdo)
    {
        // Returns null for objects that are not portals; callers treat null as "not registered".
        if (!PortalHashes.Contains(zdo.GetPrefab())) return null;

        PortalInfo info = ReadInfo(zdo);

        // An existing key is kept only if no registered portal already uses it; otherwise a fresh
        // key is written.
        long key = zdo.GetLong(HKey, 0L);
        if (key == 0L || ByKey.ContainsKey(key))
        {
            key = NewKey(null);
            Own(zdo);
            zdo.Set(HKey, key);
        }
        info.Key = key;

        int order = zdo.GetInt(HOrder, int.MinValue);
        if (order != int.MinValue) info.Order = order;
        else
        {
            // A new portal is appended after the current highest order; example: highest 12 gives
            // 13, and an empty registry gives 1.
            info.Order = Reg.Count > 0 ? MaxOrder() + 1 : 1;
            Own(zdo);
            zdo.Set(HOrder, info.Order);
        }

        // The target is resolved through ByKey only, so a key naming the portal itself gives no
        // target.
        ZDOID tgt = ZDOID.None;
        long tk = zdo.GetLong(HTarget, 0L);
        if (tk != 0L && ByKey.TryGetValue(tk, out PortalInfo tInfo) && tInfo.Id != info.Id)
            tgt = tInfo.Id;
        info.Target = tgt;

        // The game's connection is brought in line with the resolved target, including clearing it
        // when the target is None.
        if (zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != tgt)
            WriteConnection(man, zdo, tgt);

        // Both maps are filled so later lookups by id or link key see the new entry.
        Reg[info.Id] = info;
        ByKey[key] = info;
        return info;
    }

    private static void ServerRemove(ZDOMan man, ZDOID id, List<PortalInfo> ups, List<ZDOID> rem)
    {
        // Entries whose ZDO the manager still returns are kept, so only real removals are
        // processed.
        if (!Reg.TryGetValue(id, out PortalInfo info)) return;
        if (man.GetZDO(id) != null) return;      // still alive -> not a real removal
        Reg.Remove(id);
        ByKey.Remove(info.Key);
        // The removed entry is taken out of the upserts, so the same delta does not re-add it.
        ups.Remove(info);
        rem.Add(id);

        // Sources that pointed at the removed portal lose their target.
        foreach (PortalInfo p in Reg.Values)
        {
            // Every source aimed at the removed portal loses both its stored target key and its
            // game connection, and is added to the upserts.
            if (p.Target != id) continue;
            p.Target = ZDOID.None;
            ZDO zdo = man.GetZDO(p.Id);
            if (zdo != null)
            {
                Own(zdo);
                zdo.Set(HTarget, 0L);
                WriteConnection(man, zdo, ZDOID.None);
            }
            if (!ups.Contains(p)) ups.Add(p);
        }
    }

    // Drops entries whose ZDO is gone and registers loaded portals that are
    // missing from the registry. Rate-limited to once every ten seconds.
    private static void Revalidate()
    {
        // Runs at most once every ten seconds, however many peers ask for snapshots.
        if (Time.unscaledTime - _lastRevalidate < 10f) return;
        _lastRevalidate = Time.unscaledTime;

        ZDOMan man = ZDOMan.instance;
        if (man == null) return;

        List<PortalInfo> ups = new();
        List<ZDOID> removes = new();
        List<ZDOID> gone = null;

        foreach (KeyValuePair<ZDOID, PortalInfo> kv in Reg)
        {
            // Missing ids are collected first because ServerRemove edits Reg, which cannot change
            // while it is enumerated.
            if (man.GetZDO(kv.Key) == null) (gone ??= new List<ZDOID>()).Add(kv.Key);
        }
        if (gone != null)
            foreach (ZDOID id in gone) ServerRemove(man, id, ups, removes);

        // Any listed portal not yet registered is added; ServerRegister skips ZDOs whose prefab is
        // not a portal.
        List<ZDO> list = man.GetPortalList();
        for (int i = 0; i < list.Count; i++)
        {
            ZDO zdo = list[i];
            if (zdo == null || !zdo.IsValid() || Reg.ContainsKey(zdo.m_uid)) continue;
            PortalInfo info = ServerRegister(man, zdo);
            if (info != null) ups.Add(info);
        }

        if (ups.Count > 0 || removes.Count > 0) BroadcastDelta(ups, null, removes);
    }

    // ---------------------------------------------------------- server: rpcs ---

    private static void OnRequest(long sender, ZPackage pkg)
    {
        // Only the server handles requests, and only from senders known as peers.
        ZNet net = ZNet.instance;
        if (net == null || !net.IsServer() || !Cfg.PortalsEnabled.Value || pkg == null) return;
        ZNetPeer peer = net.GetPeer(sender);
        if (peer == null) return;

        // Per-peer rate limit on every request.
        const float Window = 0.1f;
        // Any second request from a sender within 0.1 s is dropped without a reply.
        if (PeerOp.TryGetValue(sender, out float last2) && Time.unscaledTime - last2 < Window) return;
        // Past 256 senders the whole map is cleared, which also resets every sender's window.
        if (PeerOp.Count > 256) PeerOp.Clear();
        PeerOp[sender] = Time.unscaledTime;

        try { HandleRequest(sender, peer, local: false, pkg); }
        catch (Exception e) { Warn("Invalid portal request: " + e.Message); }
    }

    // Same code path locally: the host does not round-trip its own rpc.
    private static void HandleRequest(long sender, ZNetPeer peer, bool local, ZPackage pkg)
    {
        // Package layout: protocol int, op byte, then the op's own fields. local is true only for
        // the host's own calls through Send, where peer is null.
        if (pkg.ReadInt() != Protocol) return;
        byte op = pkg.ReadByte();
        // Before the registry is live every op is ignored, including snapshot asks.
        if (!_serverLive) return;
        ZDOMan man = ZDOMan.instance;
        if (man == null) return;

        switch (op)
        {
            case OpSnapshot:
            {
                // The host skips its own snapshot asks. A remote peer gets at most one snapshot
                // per two seconds.
                if (local) return;   // host already holds authority
                if (PeerAsk.TryGetValue(sender, out float last) && Time.unscaledTime - last < 2f) return;
                if (PeerAsk.Count > 256) PeerAsk.Clear();
                PeerAsk[sender] = Time.unscaledTime;
                // Revalidate runs before the snapshot so it reflects portals that loaded or
                // vanished since the last check.
                Revalidate();
                SendFull(sender);
                break;
            }
            case OpTarget:
            {
                // Fields: source ZDOID, then destination ZDOID; a None destination clears the
                // target.
                ZDOID src = pkg.ReadZDOID();
                ZDOID dst = pkg.ReadZDOID();
                ServerSetTarget(man, sender, peer, local, src, dst);
                break;
            }
            case OpRename:
            {
                ZDOID id = pkg.ReadZDOID();
                string name = Clean(pkg.ReadString(), MaxName);
                List<PortalInfo> ups = new(1);
                PortalInfo info = Lookup(man, id, ups);
                ZDO zdo = info != null ? man.GetZDO(id) : null;
                if (zdo == null) { Reply(sender, local, 2); break; }
                // The ZDO's owner may rename from any distance. Others must pass Near (100 m) and
                // also be within 8 m, since 64 is 8 squared, of the peer's reference position.
                bool mine = peer != null && zdo.GetOwner() == peer.m_uid;
                if (!local && !mine && (!Near(peer, local, zdo.GetPosition()) ||
                    (peer != null && (peer.m_refPos - zdo.GetPosition()).sqrMagnitude > 64f)))
                {
                    // Entries Lookup registered on demand are still broadcast before the refusal
                    // is sent.
                    if (ups.Count > 0) BroadcastDelta(ups, null, null);
                    Reply(sender, local, 1);
                    break;
                }
                ServerRename(man, info, zdo, name, ups);
                // The game connection is also brought back in line with the stored target after
                // the rename.
                if (zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != info.Target)
                    WriteConnection(man, zdo, info.Target);
                if (ups.Count > 0) BroadcastDelta(ups, null, null);
                break;
            }
            case OpOrgRename:
            {
                // Organiser rename: permission instead of ownership or proximity.
                ZDOID id = pkg.ReadZDOID();
                // Unlike the plain rename, neither ownership nor distance is checked here; only
                // CanOrganize.
                string name = Clean(pkg.ReadString(), MaxName);
                if (!CanOrganize(peer, local)) { Reply(sender, local, 1); break; }
                List<PortalInfo> ups = new(1);
                PortalInfo info = Lookup(man, id, ups);
                ZDO zdo = info != null ? man.GetZDO(id) : null;
                if (zdo == null) { Reply(sender, local, 2); break; }
                ServerRename(man, info, zdo, name, ups);
                if (ups.Count > 0) BroadcastDelta(ups, null, null);
                break;
            }
            case OpGroupRename:
            {
                // The old name is cleaned the same way stored groups are, so it matches entries
                // exactly; an empty string names the default group.
                string from = Clean(pkg.ReadString(), MaxGroup);
                string to = Clean(pkg.ReadString(), MaxGroup);
                if (!CanOrganize(peer, local)) { Reply(sender, local, 1); break; }
                // Equal names change nothing and send no reply.
                if (from == to) break;
                List<PortalInfo> changed = new();
                foreach (PortalInfo p in Reg.Values)
                {
                    if (p.Group != from) continue;
                    ZDO zdo = man.GetZDO(p.Id);
                    // Only portals whose ZDO is loaded are moved to the new group.
                    if (zdo == null) continue;
                    Own(zdo);
                    zdo.Set(HGroup, to);
                    p.Group = to;
                    changed.Add(p);
                }
                if (changed.Count > 0) BroadcastDelta(changed, null, null);
                break;
            }
            case OpPlace:
            {
                ZDOID id = pkg.ReadZDOID();
                string group = Clean(pkg.ReadString(), MaxGroup);
                // The int is a position inside the target group, not a global order; it is clamped
                // to the range 0 to MaxIndex.
                int order = pkg.ReadInt();
                if (!CanOrganize(peer, local)) { Reply(sender, local, 1); break; }
                if (order < 0) order = 0;
                if (order > MaxIndex) order = MaxIndex;
                List<PortalInfo> ups = new(1);
                PortalInfo info = Lookup(man, id, ups);
                ZDO zdo = info != null ? man.GetZDO(id) : null;
                if (zdo == null) { Reply(sender, local, 2); break; }
                ServerPlace(man, info, zdo, group, order, ups);
                break;
            }
            case OpGroupMove:
            {
                // Fields: the group name, then a direction that must be MoveUp or MoveDown.
                string group = Clean(pkg.ReadString(), MaxGroup);
                int dir = pkg.ReadInt();
                if (!CanOrganize(peer, local)) { Reply(sender, local, 1); break; }
                if (dir != MoveUp && dir != MoveDown) break;
                ServerGroupMove(man, group, dir);
                break;
            }
        }
    }

    private static bool CanOrganize(ZNetPeer peer, bool local)
    {
        // The host's own requests are always allowed; a remote peer needs admin rights only while
        // the admin-only setting is on.
        if (!Cfg.PortalOrgAdminOnly.Value || local) return true;
        return ConfigSync.IsPeerAdmin(peer);
    }

    // Registers on demand if the object exists but is not in the registry yet.
    private static PortalInfo Lookup(ZDOMan man, ZDOID id, List<PortalInfo> ups)
    {
        // An object that exists but is not registered yet is registered now, and its entry is
        // added to ups so the caller broadcasts it even if the request then fails.
        if (Reg.TryGetValue(id, out PortalInfo info)) return info;
        ZDO zdo = man.GetZDO(id);
        if (zdo == null) return null;
        info = ServerRegister(man, zdo);
        if (info != null) ups.Add(info);
        return info;
    }

    // Anti-exploit proximity gate: the acting player (or a remote peer's
    // reference position) must be within MaxUseDistance.
    private static bool Near(ZNetPeer peer, bool local, Vector3 pos)
    {
        // Reference point: the local player's position on the host, or the peer's reference
        // position for remote senders.
        Vector3 p;
        if (local)
        {
            // A host with no spawned player passes the check; a remote request without a peer
            // fails it.
            if (Player.m_localPlayer == null) return true;
            p = Player.m_localPlayer.transform.position;
        }
        else
        {
            if (peer == null) return false;
            p = peer.m_refPos;
        }
        return (p - pos).sqrMagnitude <= MaxUseDistance * MaxUseDistance;
    }

    private static void ServerSetTarget(ZDOMan man, long sender, ZNetPeer peer, bool local, ZDOID src, ZDOID dst)
    {
        // The source must exist and be within range of its registered position; otherwise code 2
        // or 3 is replied.
        List<PortalInfo> ups = new(2);
        PortalInfo info = Lookup(man, src, ups);
        ZDO zdo = info != null ? man.GetZDO(src) : null;
        if (zdo == null) { Reply(sender, local, 2); return; }
        if (!Near(peer, local, info.Pos))
        {
            if (ups.Count > 0) BroadcastDelta(ups, null, null);
            Reply(sender, local, 3);
            return;
        }

        ZDOID newTarget = ZDOID.None;
        long newKey = 0L;
        // A destination equal to the source, unknown, or whose ZDO is gone is refused with code 2.
        if (!dst.IsNone())
        {
            PortalInfo t = dst == src ? null : Lookup(man, dst, ups);
            if (t == null || man.GetZDO(dst) == null) { if (ups.Count > 0) BroadcastDelta(ups, null, null); Reply(sender, local, 2); return; }
            newTarget = dst;
            newKey = t.Key;
        }

        // The stored key and the game connection are written together so they never disagree, and
        // the source is always broadcast.
        Own(zdo);
        zdo.Set(HTarget, newKey);
        WriteConnection(man, zdo, newTarget);
        info.Target = newTarget;
        if (!ups.Contains(info)) ups.Add(info);
        BroadcastDelta(ups, null, null);
    }

    private static void ServerRename(ZDOMan man, PortalInfo p, ZDO zdo, string name, List<PortalInfo> ups)
    {
        // An unchanged name writes nothing and adds no upsert.
        if (p.Name == name) return;
        Own(zdo);
        zdo.Set(ZDOVars.s_tag, name);
        // Push the new tag out right away.
        man.ForceSendZDO(p.Id);
        // The new name is written to the game's own tag field, which is where ReadInfo reads names
        // from.
        p.Name = name;
        if (!ups.Contains(p)) ups.Add(p);
    }

    // A fresh copy of the current order (the cache is invalidated first).
    private static List<PortalInfo> ServerSequence()
    {
        // Incrementing Revision forces Sorted to rebuild from Reg; the copy keeps later edits out
        // of the shared cache.
        Revision++;
        return new List<PortalInfo>(Sorted());
    }

    // Moves a portal to position `index` inside `group` (appending to the end of
    // the list when the group is new), then renumbers.
    private static void ServerPlace(ZDOMan man, PortalInfo p, ZDO zdo, string group,
        int index, List<PortalInfo> ups)
    {
        // from is the portal's index before removal, so inserting at the same index means no move.
        List<PortalInfo> seq = ServerSequence();
        int from = seq.IndexOf(p);
        seq.Remove(p);

        // groupFrom and groupTo bound the target group's contiguous block in the list without the
        // moved portal.
        int groupFrom = -1, groupTo = -1;
        for (int i = 0; i < seq.Count; i++)
        {
            if (seq[i].Group != group) continue;
            if (groupFrom < 0) groupFrom = i;
            groupTo = i + 1;
        }

        // Example: [A1,A2,B1,B2,B3], moving A1 into B at index 1: removal gives B at 1..4, at = 1
        // + min(1, 3) = 2, giving [A2,B1,A1,B2,B3]. A group with no other members keeps the portal
        // in place if it is already there, otherwise it goes to the end.
        int at = groupFrom < 0
            ? (p.Group == group && from >= 0 ? from : seq.Count)
            : groupFrom + Math.Min(index, groupTo - groupFrom);

        bool changedGroup = p.Group != group;
        // A same-group move to the same index only broadcasts entries Lookup registered on demand.
        if (!changedGroup && at == from)
        {
            if (ups.Count > 0) BroadcastDelta(ups, null, null);
        }
        else
        {
            // A group change writes the new group and adds the portal to ups, so the whole entry
            // is sent rather than just its order.
            seq.Insert(at, p);
            if (changedGroup)
            {
                p.Group = group;
                Own(zdo);
                zdo.Set(HGroup, group);
                if (!ups.Contains(p)) ups.Add(p);
            }
            Renumber(man, seq, ups);
        }
    }

    // Swaps the group's block with the neighbouring group's block, then renumbers.
    private static void ServerGroupMove(ZDOMan man, string group, int dir)
    {
        // Relies on each group forming one contiguous block, which the sort guarantees.
        List<PortalInfo> seq = ServerSequence();

        // a is the first index of the group and b one past its last; an unknown group returns with
        // no change.
        int a = -1, b = -1;
        for (int i = 0; i < seq.Count; i++)
        {
            if (seq[i].Group != group) continue;
            if (a < 0) a = i;
            b = i + 1;
        }
        if (a < 0) return;

        if (dir == MoveUp)
        {
            // A group already at the top does not move; otherwise the preceding group's block
            // start is found by walking back.
            if (a == 0) return;
            int start = a - 1;
            string g = seq[start].Group;
            while (start > 0 && seq[start - 1].Group == g) start--;
            // Example: [X,X,Y,Z,Z] moving Z up gives start 2, and removing Z and inserting it
            // there gives [X,X,Z,Z,Y].
            List<PortalInfo> block = seq.GetRange(a, b - a);
            seq.RemoveRange(a, b - a);
            seq.InsertRange(start, block);
        }
        else
        {
            // A group already at the bottom does not move; otherwise the following group's block
            // is moved in front of it.
            if (b >= seq.Count) return;
            int end = b;
            string g = seq[end].Group;
            int stop = end + 1;
            while (stop < seq.Count && seq[stop].Group == g) stop++;
            // Example: [X,X,Y,Z,Z] moving X down takes the Y block at 2..3 and inserts it at 0,
            // giving [Y,X,X,Z,Z].
            List<PortalInfo> block = seq.GetRange(end, stop - end);
            seq.RemoveRange(end, stop - end);
            seq.InsertRange(a, block);
        }

        Renumber(man, seq, null);
    }

    // Rewrites order = index+1 everywhere; broadcasts only what changed plus the
    // caller's extra mutations (ups).
    private static void Renumber(ZDOMan man, List<PortalInfo> seq, List<PortalInfo> ups)
    {
        // Orders become index + 1. Example: [A2,B1,A1] holding 2, 3, 1 become 1, 2, 3, and each
        // changed ZDO is rewritten.
        List<PortalInfo> orders = new();
        for (int i = 0; i < seq.Count; i++)
        {
            PortalInfo p = seq[i];
            int order = i + 1;
            // Entries already at their order are neither written nor broadcast.
            if (p.Order == order) continue;
            p.Order = order;
            // The new order stays in the registry even when the ZDO cannot be fetched.
            ZDO zdo = man.GetZDO(p.Id);
            if (zdo != null)
            {
                Own(zdo);
                zdo.Set(HOrder, order);
            }
            // Entries already in ups carry their new order in their full record, so they are not
            // listed again as order-only changes.
            if (ups == null || !ups.Contains(p))
                orders.Add(p);
        }

        // Nothing is broadcast when no order changed and no caller upserts are pending.
        if ((ups != null && ups.Count > 0) || orders.Count > 0)
            BroadcastDelta(ups, orders, null);
    }

    private static void Reply(long target, bool local, int code)
    {
        // The host shows the message itself; remote senders get the code through RpcMsg.
        if (local) ShowCode(code);
        else if (ZRoutedRpc.instance != null)
        {
            ZPackage pkg = new();
            pkg.Write(Protocol);
            pkg.Write(code);
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcMsg, pkg);
        }
    }

    // ------------------------------------------------------ rpcs: broadcast ---

    private static void WriteEntry(ZPackage pkg, PortalInfo p)
    {
        // The field order must match ReadEntry exactly; null name or group is written as an empty
        // string.
        pkg.Write(p.Id);
        pkg.Write(p.Name ?? "");
        pkg.Write(p.Group ?? "");
        pkg.Write(p.Order);
        pkg.Write(p.Pos);
        pkg.Write(p.Target);
    }

    private static ZPackage FullPackage()
    {
        // Layout: protocol, KindFull, Version, count, then one entry per registered portal.
        ZPackage pkg = new();
        pkg.Write(Protocol);
        pkg.Write(KindFull);
        pkg.Write(Version);
        pkg.Write(Reg.Count);
        foreach (PortalInfo p in Reg.Values) WriteEntry(pkg, p);
        return pkg;
    }

    private static void SendFull(long target)
    {
        if (ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcSync, FullPackage());
    }

    private static void BroadcastFull()
    {
        // Skipped when no peer is connected; target 0L addresses every peer. On the host, OnSync
        // returns early because FromServer is false there.
        ZNet net = ZNet.instance;
        if (net == null || ZRoutedRpc.instance == null) return;
        List<ZNetPeer> peers = net.GetConnectedPeers();
        if (peers == null || peers.Count == 0) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcSync, FullPackage());
    }

    // One delta: from-version, to-version, upserts, order-only changes, removals.
    private static void BroadcastDelta(List<PortalInfo> ups, List<PortalInfo> orders, List<ZDOID> removes)
    {
        // Example: with Version 7 the package carries 7 to 8. A client at 7 applies it, while a
        // client at 6 asks for a snapshot.
        int from = Version;
        // Version advances even when no rpc instance exists, and LocalChanged still runs.
        Version++;
        if (ZRoutedRpc.instance != null)
        {
            ZPackage pkg = new();
            pkg.Write(Protocol);
            pkg.Write(KindDelta);
            pkg.Write(from);
            pkg.Write(Version);
            int upCount = ups != null ? ups.Count : 0;
            pkg.Write(upCount);
            for (int i = 0; i < upCount; i++) WriteEntry(pkg, ups[i]);
            int orderCount = orders != null ? orders.Count : 0;
            pkg.Write(orderCount);
            for (int i = 0; i < orderCount; i++)
            {
                pkg.Write(orders[i].Id);
                pkg.Write(orders[i].Order);
            }
            int removeCount = removes != null ? removes.Count : 0;
            pkg.Write(removeCount);
            for (int i = 0; i < removeCount; i++) pkg.Write(removes[i]);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcSync, pkg);
        }
        LocalChanged(ups, removes);
    }

    // ============================================================ client side ===

    private static bool FromServer(long sender)
    {
        // Only packages from the server peer are accepted; on the host this is always false.
        ZNet net = ZNet.instance;
        if (net == null || net.IsServer()) return false;
        ZNetPeer server = net.GetServerPeer();
        return server != null && server.m_uid == sender;
    }

    private static PortalInfo ReadEntry(ZPackage pkg, PortalInfo into)
    {
        // With into null, an existing entry with the same id is updated in place and a new one is
        // made only for unknown ids.
        ZDOID id = pkg.ReadZDOID();
        PortalInfo p = into;
        if (p == null && !Reg.TryGetValue(id, out p)) p = new PortalInfo();
        p.Id = id;
        p.Name = Clean(pkg.ReadString(), 200);
        p.Group = Clean(pkg.ReadString(), MaxGroup);
        p.Order = pkg.ReadInt();
        p.Pos = pkg.ReadVector3();
        p.Target = pkg.ReadZDOID();
        // Label is cleared so whatever builds it recomputes it from the new fields.
        p.Label = null;
        return p;
    }

    private static void OnSync(long sender, ZPackage pkg)
    {
        // Packages are read only while the feature is enabled and only from the server; a read
        // error is caught and warned about below.
        if (!Cfg.PortalsEnabled.Value || pkg == null || !FromServer(sender)) return;
        try
        {
            if (pkg.ReadInt() != Protocol) return;
            byte kind = pkg.ReadByte();
            if (kind == KindFull)
            {
                int version = pkg.ReadInt();
                int count = pkg.ReadInt();
                // Counts outside 0 to 200000 drop the package before anything is cleared.
                if (count < 0 || count > 200000) return;
                // A full snapshot replaces the mirror wholesale and adopts the sender's version.
                Reg.Clear();
                for (int i = 0; i < count; i++)
                {
                    PortalInfo p = ReadEntry(pkg, new PortalInfo());
                    Reg[p.Id] = p;
                }
                Version = version;
                HaveData = true;
                Revision++;
                PortalPins.RefreshAll();
                PortalUi.MarkDirty();
                return;
            }
            if (kind != KindDelta) return;

            int from = pkg.ReadInt();
            int to = pkg.ReadInt();
            // A delta that does not continue our version means we missed one.
            if (!HaveData || from != Version)
            {
                // Non-forced, so repeated gaps produce at most one request per three seconds.
                RequestSnapshot(false);
                return;
            }

            int upCount = pkg.ReadInt();
            // An out-of-range upsert count drops the rest of the delta and keeps the current
            // version.
            if (upCount < 0 || upCount > 200000) return;
            List<PortalInfo> ups = new(upCount);
            for (int i = 0; i < upCount; i++)
            {
                PortalInfo p = ReadEntry(pkg, null);
                Reg[p.Id] = p;
                ups.Add(p);
            }

            int orderCount = pkg.ReadInt();
            // Order updates for ids not in the mirror are ignored.
            for (int i = 0; i < orderCount; i++)
            {
                ZDOID id = pkg.ReadZDOID();
                int order = pkg.ReadInt();
                if (Reg.TryGetValue(id, out PortalInfo p)) p.Order = order;
            }

            int removeCount = pkg.ReadInt();
            List<ZDOID> removes = new(Math.Max(0, removeCount));
            for (int i = 0; i < removeCount; i++)
            {
                ZDOID id = pkg.ReadZDOID();
                // Only ids actually removed are reported to pins and UI.
                if (Reg.Remove(id)) removes.Add(id);
            }

            // The mirror takes the delta's end version, so the next delta must start there.
            Version = to;
            LocalChanged(ups, removes);
        }
        catch (Exception e)
        {
            Warn("Could not read the portal list: " + e.Message);
        }
    }

    private static void OnMsg(long sender, ZPackage pkg)
    {
        // Malformed replies are ignored silently.
        if (pkg == null || !FromServer(sender)) return;
        try
        {
            if (pkg.ReadInt() != Protocol) return;
            ShowCode(pkg.ReadInt());
        }
        catch { /* malformed reply */ }
    }

    private static void ShowCode(int code)
    {
        // A dedicated server has no screen to show messages on.
        if (IsDedicated()) return;
        string key;
        switch (code)
        {
            case MsgNoPermission: key = "ptu_err_permission"; break;
            case MsgTooFar: key = "ptu_err_far"; break;
            default: key = "ptu_err_invalid"; break;
        }
        GameAccess.Message(Translation.T(key));
    }

    internal static void RequestSnapshot(bool force)
    {
        // The host never asks itself. Non-forced asks within three seconds of the last ask are
        // dropped.
        ZNet net = ZNet.instance;
        if (net == null || net.IsServer()) return;
        if (!force && Time.unscaledTime - _snapshotAskedAt < 3f) return;
        _snapshotAskedAt = Time.unscaledTime;
        ZPackage pkg = Begin(OpSnapshot);
        Send(pkg);
    }

    private static ZPackage Begin(byte op)
    {
        // Writes the header that HandleRequest reads first: protocol, then op.
        ZPackage pkg = new();
        pkg.Write(Protocol);
        pkg.Write(op);
        return pkg;
    }

    // The host handles its own requests directly; clients route them to the server.
    private static void Send(ZPackage pkg)
    {
        // Nothing is sent while the feature is off.
        ZNet net = ZNet.instance;
        if (net == null || !Cfg.PortalsEnabled.Value) return;
        if (net.IsServer())
        {
            try
            {
                // The package was just written, so it is rewound before HandleRequest reads it
                // from the start; the peer is null and local is true.
                pkg.SetPos(0);
                HandleRequest(ZNet.GetUID(), null, true, pkg);
            }
            catch (Exception e)
            {
                Warn("Portal request failed: " + e.Message);
            }
        }
        else
        {
            // Registering first means the reply handlers exist before an answer can arrive.
            EnsureRegistered();
            ZNetPeer server = net.GetServerPeer();
            if (server == null || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcReq, pkg);
        }
    }

    internal static void RequestTarget(ZDOID src, ZDOID dst)
    {
        // A None destination asks the host to clear the source's target.
        ZPackage pkg = Begin(OpTarget);
        pkg.Write(src);
        pkg.Write(dst);
        Send(pkg);
    }

    internal static void RequestRename(ZDOID id, string name)
    {
        ZPackage pkg = Begin(OpRename);
        pkg.Write(id);
        // The name is cleaned here and again on the host, so the host's limits apply either way.
        pkg.Write(Clean(name, MaxName));
        Send(pkg);
    }

    internal static void RequestGroupRename(string from, string to)
    {
        ZPackage pkg = Begin(OpGroupRename);
        // The old group name is sent uncleaned, with null as empty; the host cleans it before
        // matching.
        pkg.Write(from ?? "");
        pkg.Write(Clean(to, MaxGroup));
        Send(pkg);
    }

    internal static void RequestOrgRename(ZDOID id, string name)
    {
        ZPackage pkg = Begin(OpOrgRename);
        pkg.Write(id);
        pkg.Write(Clean(name, MaxName));
        Send(pkg);
    }

    internal static void RequestPlace(ZDOID id, string group, int index)
    {
        ZPackage pkg = Begin(OpPlace);
        pkg.Write(id);
        pkg.Write(Clean(group, MaxGroup));
        // Negative indexes are sent as 0; the host also clamps the upper bound.
        pkg.Write(Math.Max(0, index));
        Send(pkg);
    }

    internal static void RequestGroupMove(string group, int dir)
    {
        ZPackage pkg = Begin(OpGroupMove);
        // The direction is sent as given; the host ignores values other than MoveUp and MoveDown.
        pkg.Write(group ?? "");
        pkg.Write(dir);
        Send(pkg);
    }
}
