using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UltimateQOL
{
    // Fishing nets.  A net does not fish: a fish only shows up because the
    // player left bait for it, and the bait belongs to the net's biome.

    internal sealed class NetMono : MonoBehaviour
    {
        // 45 m.
        private const float NearSq = 45f * 45f;
        // The fish it is holding show, and no more - twenty models under water
        // is drawing for numbers the player cannot count.
        private const int MaxFishShown = 10;
        private const int MaxBaitShown = 5;

        private ZNetView _nview;
        private Container _box;
        private WearNTear _wnt;
        private Transform _live;
        private Transform _body;
        private WaterVolume _water;
        private float _nextLogic;
        private float _nextSync;

        // The one fish that jumps - a pure effect of when the settle runs.
        private Transform _jumper;
        private float _jumpAt;
        private Vector3 _jumpFrom;
        private Vector3 _jumpTo;

        // Removal goes through here, so the box and the bait come back too.
        // The last element handed back is saved, so a part that cannot be
        // removed does not hand an element back a second time.
        private bool _removing;
        private int _gaveIndex;
        internal int Kind { get; private set; }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _box = GetComponent<Container>();
            _wnt = GetComponent<WearNTear>();
            _body = transform.Find("UQ_Body") ?? transform;
            TryLook();
            // Which net this is.
            Kind = Mathf.Max(0, FishingNet.KindOf(gameObject.name));
            // A net does not wear: FishingNetWearPatch skips every piece listed here.
            if (_wnt != null) FishingNet.Mine.Add(_wnt);
            if (_box != null) _box.m_name = Translation.T(FishingNet.NameKey(Kind));
        }

        private bool _looked;

        // ObjectDB is not there the instant the piece is, so the attempt is
        // made again every frame until it is.
        private void TryLook()
        {
            if (_looked || ObjectDB.instance == null) return;
            _looked = true;
            try { FishingNet.BuildLook(_body, FishingNet.KindOf(gameObject.name) < 0 ? 0 : FishingNet.KindOf(gameObject.name), gameObject.layer); }
            catch (Exception e) { Plugin.Warn("Fishing net look: " + e.Message); }
        }

        private void Start()
        {
            if (_box != null && _nview != null && _nview.IsValid())
            {
                // Nets are keyed by inventory, which is how the inventory patches find a net. Only
                // a net with a valid network view is registered.
                FishingNet.Nets[_box.GetInventory()] = this;
            }
        }

        // ------------------------------------------------------------- bait in
        // Adding a piece of bait is one interaction; opening the box is
        // another (E + shift).  A handful of bait has to go in without opening
        // the box.

        internal bool AddBait(Player player)
        {
            // Returns false only when the net or the player cannot be used. Every other outcome
            // returns true, so the key press counts as handled even when nothing was added.
            if (player == null || _nview == null || !_nview.IsValid() || _box == null) return false;
            var inv = _box.GetInventory();
            var from = player.GetInventory();
            if (inv == null || from == null) return false;
            int biome = FishingNet.BiomeIndex(transform.position);
            int baits, fish;
            FishingNet.Scan(inv, biome, out baits, out fish);
            // A net full of fish refuses bait before the bait limit is even looked at.
            if (fish >= FishingNet.MaxFish)
            {
                Tell(player, Translation.T("sr_net_full"));
                return true;
            }
            if (baits >= FishingNet.MaxBait)
            {
                Tell(player, Translation.T("sr_net_baitfull", FishingNet.MaxBait));
                return true;
            }
            // The first bait in the pack that fits the net's biome.
            ItemDrop.ItemData one = null;
            var all = from.GetAllItems();
            for (int i = 0; i < all.Count && one == null; i++)
                if (FishingNet.BaitFits(all[i], biome)) one = all[i];
            if (one == null)
            {
                Tell(player, Translation.T("sr_net_nobait", FishingNet.BaitNameFor(biome), GameAccess.Localize(FishingNet.BiomeTokens[biome])));
                return true;
            }
            var prefab = one.m_dropPrefab;
            if (prefab == null) return true;
            // The bait leaves the pack before it goes into the box. If the box then refuses it, it
            // goes back to the pack or is spawned 1 m above the player, so none is lost.
            if (!from.RemoveItem(one, 1)) return true;
            // The bait lives on whoever owns the net.
            _nview.ClaimOwnership();
            // Internal stays raised only for this one add, and the finally lowers it even if
            // AddItem throws.
            FishingNet.Internal = true;
            bool put;
            try { put = inv.AddItem(prefab, 1); }
            finally { FishingNet.Internal = false; }
            if (!put)
            {
                if (!from.AddItem(prefab, 1))
                    Object.Instantiate(prefab, player.transform.position + Vector3.up, Quaternion.identity);
                Tell(player, Translation.T("sr_net_full"));
                return true;
            }
            // baits was counted before the add, so one is added for the message.
            Tell(player, Translation.T("sr_net_baitadded", baits + 1, FishingNet.MaxBait));
            return true;
        }

        private static void Tell(Player p, string text)
        {
            if (p != null) p.Message(MessageHud.MessageType.Center, text);
        }

        // ----------------------------------------------------- taking it down
        // Whatever is in the box belongs to the net and comes back with it,
        // each stack as one stack; the parts it was built from come back too.

        internal bool Remove(Player player)
        {
            if (player == null || _removing || _nview == null || !_nview.IsValid() || _box == null) return false;
            // Not yours to take, and the requirements are not yours to keep.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
            // Someone has it open.
            if (_box.IsInUse()) return true;
            _nview.ClaimOwnership();
            // Set before anything moves, so a reentrant call stops at the check above.
            _removing = true;
            bool left = false;
            try
            {
                var box = _box.GetInventory();
                var inv = player.GetInventory();
                // Drop point: 0.8 m in front of the player and 1.4 m up.
                Vector3 at = player.transform.position + player.transform.forward * 0.8f + Vector3.up * 1.4f;
                if (box != null)
                {
                    // A snapshot, since the box changes while it is emptied.
                    var items = new List<ItemDrop.ItemData>(box.GetAllItems());
                    for (int i = 0; i < items.Count; i++)
                    {
                        var it = items[i];
                        if (!box.RemoveItem(it)) continue;
                        // A stack the pack cannot take is dropped whole at the drop point.
                        if (!inv.AddItem(it)) FishingNet.Drop(it, at);
                    }
                }
                var piece = GetComponent<Piece>();
                if (piece != null && piece.m_resources != null)
                    for (int i = _gaveIndex; i < piece.m_resources.Length; i++)
                    {
                        var req = piece.m_resources[i];
                        // Requirements that are skipped still move _gaveIndex past them. A later
                        // call therefore resumes after the last entry handled.
                        if (req == null || req.m_resItem == null || req.m_amount <= 0 || !req.m_recover) { _gaveIndex = i + 1; continue; }
                        int remaining = req.m_amount;
                        while (remaining > 0 && inv.AddItem(req.m_resItem.gameObject, 1)) remaining--;
                        // Whatever the pack would not take is dropped as one stack. With m_amount
                        // 4 and room for only one, a single stack of 3 lands at the drop point.
                        if (remaining > 0)
                        {
                            var copy = req.m_resItem.m_itemData.Clone();
                            copy.m_dropPrefab = req.m_resItem.gameObject;
                            copy.m_stack = remaining;
                            FishingNet.Drop(copy, at);
                        }
                        _gaveIndex = i + 1;
                    }
                // With no scene nothing is destroyed, and the finally clears _removing. The box
                // contents have already moved, and _gaveIndex keeps requirements from being handed
                // back twice on the next try.
                if (ZNetScene.instance == null) return true;
                ZNetScene.instance.Destroy(gameObject);
                // Once the destroy is issued, _removing stays set, so no second removal can start
                // on this object.
                left = true;
                return true;
            }
            finally { if (!left) _removing = false; }
        }

        private void OnDestroy()
        {
            // The count check skips the inventory lookup when no nets are registered.
            if (_box != null && FishingNet.Nets.Count > 0)
            {
                var inv = _box.GetInventory();
                if (inv != null) FishingNet.Nets.Remove(inv);
            }
            if (_wnt != null) FishingNet.Mine.Remove(_wnt);
        }

        private void Update()
        {
            if (!_looked) TryLook();
            if (_nview == null || _box == null || !_nview.IsValid()) return;

            // Timers run on unscaled time, so a changed time scale does not slow catching or
            // syncing. The motion below uses scaled time, and so does the jump clock.
            float now = Time.unscaledTime;
            if (now >= _nextLogic)
            {
                // Settle is tried at most once a second, and only on the owner while the box is
                // closed.
                _nextLogic = now + 1f;
                try
                {
                    // No distance gate here: whether the player should have
                    // caught something while they were elsewhere does not depend
                    // on where they are.
                    if (FishingNet.Enabled && _nview.IsOwner() && !_box.IsInUse())
                        FishingNet.Settle(_box, _nview.GetZDO());
                }
                catch (Exception e) { Plugin.Warn("Fishing net: " + e.Message); }
            }

            var local = Player.m_localPlayer;
            // The distance is compared squared to avoid a square root: 45 m becomes 2025.
            if (local == null || (local.transform.position - transform.position).sqrMagnitude >= NearSq)
            {
                // Far away the models are only hidden, not destroyed, so coming back needs no
                // rebuild.
                if (_live != null && _live.gameObject.activeSelf) _live.gameObject.SetActive(false);
                return;
            }
            RideWaves();
            if (_live == null)
            {
                var go = new GameObject("UQ_Live");
                go.layer = gameObject.layer;
                go.transform.SetParent(_body, false);
                _live = go.transform;
                // The event counter is taken as already seen when the models are first made. A
                // catch from before the player arrived therefore does not set off a jump.
                _seenEvt = _nview.GetZDO().GetInt(FishingNet.KEvt, 0);
            }
            if (!_live.gameObject.activeSelf) _live.gameObject.SetActive(true);

            if (now >= _nextSync)
            {
                // After a failed sync the next attempt waits 5 s instead of 0.5 s.
                _nextSync = now + 0.5f;
                // A fish or a piece of bait must never be able to take this out
                // of Update - the net would stop animating for good.
                try { Sync(); }
                catch (Exception e) { Plugin.Warn("Fishing net look: " + e.Message); _nextSync = now + 5f; }
            }
            // The contents are synced twice a second, the motion every frame.
            Animate(Time.time);
        }

        // The body follows the water level under the piece, smoothed, and
        // tilts with the slope toward two points 0.8 m off.
        private void RideWaves()
        {
            // Without a separate body, the root would be moved and the piece itself would shift,
            // so nothing bobs.
            if (_body == null || _body == transform) return;
            Vector3 p = transform.position;
            float here, east, north;
            try
            {
                // _water is passed by ref, so the water volume found by one read is reused by the
                // next.
                here = Floating.GetWaterLevel(p, ref _water);
                east = Floating.GetWaterLevel(p + new Vector3(0.8f, 0f, 0f), ref _water);
                north = Floating.GetWaterLevel(p + new Vector3(0f, 0f, 0.8f), ref _water);
            }
            catch { return; }
            // The target is relative to the piece, because it is written into the body's local
            // position.
            float target = here - p.y;
            // A jump of more than 6 m is taken at once rather than followed.
            if (float.IsNaN(_bodyY) || Mathf.Abs(target) > 6f) _bodyY = target;
            else _bodyY = Mathf.Lerp(_bodyY, target, 1f - Mathf.Exp(-8f * Time.deltaTime));
            // The smoothing factor 1 − e^(−8·dt) keeps the follow rate independent of frame rate.
            // At 60 fps it closes about 0.125 of the gap each frame.
            var lp = _body.localPosition;
            lp.y = _bodyY;
            _body.localPosition = lp;
            // The slope over 0.8 m is taken in degrees and capped at 12. Water 0.1 m higher to the
            // east gives about 7.1°.
            float roll = Mathf.Clamp(Mathf.Atan2(east - here, 0.8f) * Mathf.Rad2Deg, -12f, 12f);
            float pitch = Mathf.Clamp(Mathf.Atan2(north - here, 0.8f) * Mathf.Rad2Deg, -12f, 12f);
            // Pitch is negated because a positive X rotation lowers the +Z side. This way the body
            // rises toward higher water to the north.
            _body.localRotation = Quaternion.Slerp(_body.localRotation, Quaternion.Euler(-pitch, 0f, roll), 1f - Mathf.Exp(-6f * Time.deltaTime));
        }

        // Height of the body over the piece; NaN until the water was first read.
        private float _bodyY = float.NaN;

        // These are read every frame, so they are kept rather than rebuilt.
        private readonly List<Transform> _fish = new List<Transform>(MaxFishShown);
        private readonly List<float> _phase = new List<float>(MaxFishShown);
        private readonly List<Transform> _bait = new List<Transform>(MaxBaitShown);
        private string _fishKey = "";
        private int _baitShown = -1;
        private int _seenEvt = int.MinValue;

        // What is in the net, made visible: the fish are there, a handful
        // wander under the raft, and the bait shows how much of it is left.
        // Rebuilt only when the contents change - walking near a net costs
        // nothing until something is caught.
        private void Sync()
        {
            var inv = _box.GetInventory();
            if (inv == null) return;
            var all = inv.GetAllItems();
            int nbait = 0;
            var names = new List<string>(MaxFishShown);
            for (int i = 0; i < all.Count; i++)
            {
                var it = all[i];
                if (FishingNet.IsFish(it))
                {
                    // A stack counts as that many fish, and a stack of 0 as one, until ten names
                    // are collected.
                    for (int k = 0; k < Mathf.Max(1, it.m_stack) && names.Count < MaxFishShown; k++)
                        names.Add(it.m_dropPrefab != null ? it.m_dropPrefab.name : "Fish1");
                }
                else if (FishingNet.IsBait(it)) nbait += Mathf.Max(1, it.m_stack);
            }
            // The joined names are the change key, so the same fish in a different order also
            // forces a rebuild.
            string key = string.Join(",", names.ToArray());
            if (key != _fishKey)
            {
                _fishKey = key;
                for (int i = 0; i < _fish.Count; i++)
                    if (_fish[i] != null) Object.Destroy(_fish[i].gameObject);
                _fish.Clear(); _phase.Clear();
                for (int i = 0; i < names.Count; i++)
                {
                    var model = FishingNet.ItemModel(names[i], _live, -1f);
                    if (model == null) continue;
                    _fish.Add(model);
                    // Phases are spread evenly round the circle plus a small offset per index.
                    // With four fish, the first sits at 0 and the second at about 1.94 rad.
                    _phase.Add(i * 6.2832f / Mathf.Max(1, names.Count) + i * 0.37f);
                }
            }
            int show = Mathf.Min(nbait, MaxBaitShown);
            if (show != _baitShown)
            {
                _baitShown = show;
                for (int i = 0; i < _bait.Count; i++)
                    if (_bait[i] != null) Object.Destroy(_bait[i].gameObject);
                _bait.Clear();
                for (int i = 0; i < show; i++)
                {
                    var b = FishingNet.ItemModel("FishingBait", _live, 0.16f);
                    // A missing bait model ends the row. _baitShown already holds the target
                    // count, so there is no retry until the bait count changes.
                    if (b == null) break;
                    float aa = i * 1.3f;
                    // The bait sits on a ring of radius about 0.285 m, each piece 1.3 rad further
                    // round than the last.
                    b.localPosition = new Vector3(Mathf.Cos(aa) * 0.22f * 1.2941177f, 0.03f, Mathf.Sin(aa) * 0.22f * 1.2941177f);
                    b.localRotation = Quaternion.Euler(0f, i * 70f, 0f);
                    _bait.Add(b);
                }
            }
            int evt = _nview.GetZDO().GetInt(FishingNet.KEvt, 0);
            // Any change of the counter, up or down, starts a jump.
            if (evt != _seenEvt)
            {
                _seenEvt = evt;
                StartJump();
            }
        }

        // The fish that jumps is one more copy of the caught model, thrown
        // from out at the edge in toward the net, and taken away once it has
        // come down.
        private void StartJump()
        {
            // Only one fish jumps at a time. An event arriving mid-jump has already been marked
            // seen and is dropped.
            if (_jumper != null) return;
            string id = _nview.GetZDO().GetString(FishingNet.KFish, "");
            // With no fish id stored, the fish FishFor gives for this position is used.
            if (id.Length == 0) id = FishingNet.FishFor(transform.position);
            var model = FishingNet.ItemModel(id, _live, -1.1f);
            if (model == null) return;
            _jumper = model;
            _jumpAt = Time.time;
            // Leaping at the net rather than over it.
            float ai = UnityEngine.Random.value * 6.2832f;
            var lateral = new Vector3(Mathf.Cos(ai), 0f, Mathf.Sin(ai));
            // The jump starts 2 m out and 0.3 m down, and ends 0.25 m from the centre, 0.1 m down.
            _jumpFrom = lateral * 2f + Vector3.up * -0.3f;
            _jumpTo = lateral * 0.25f + Vector3.up * -0.1f;
            model.localPosition = _jumpFrom;
        }

        // The fish circle under the raft with a slow up-and-down, the bait
        // bobs, and a jumping fish follows its arc.
        private void Animate(float time)
        {
            for (int i = 0; i < _fish.Count; i++)
            {
                var f = _fish[i];
                if (f == null) continue;
                // Every fish has its own lap, so they do not move as one - odd
                // and even ones turn opposite ways - and just under the surface,
                // which is where a live fish is seen from a boat.
                float r = (0.22f + 0.14f * (i % 4)) * 1.2941177f;
                // Later fish go faster: 0.55 plus 0.08 per index.
                float speed = 0.55f + 0.08f * i;
                float ai = _phase[i] + time * speed * (i % 2 == 0 ? 1f : -1f);
                var pos = new Vector3(Mathf.Cos(ai) * r, -0.03f + Mathf.Sin(time * 1.7f + i) * 0.025f, Mathf.Sin(ai) * r);
                // Headed the way it moves.
                var dir = new Vector3(-Mathf.Sin(ai), 0f, Mathf.Cos(ai)) * (i % 2 == 0 ? 1f : -1f);
                f.localPosition = pos;
                if (dir.sqrMagnitude > 0.001f) f.localRotation = Quaternion.LookRotation(dir);
            }
            // The bait bobs, so it does not sit there as fixed dots.
            for (int i = 0; i < _bait.Count; i++)
            {
                var bt = _bait[i];
                if (bt == null) continue;
                var bp = bt.localPosition;
                bp.y = 0.02f + Mathf.Sin(time * 2.1f + i * 1.7f) * 0.025f;
                bt.localPosition = bp;
            }
            if (_jumper != null)
            {
                const float span = 0.95f;  // seconds up and down
                float t = (time - _jumpAt) / span;
                // This is the last block, so returning early skips nothing else.
                if (t >= 1f) { Object.Destroy(_jumper.gameObject); _jumper = null; return; }
                // A parabola on top of the straight line.
                float arc = 4.8f * t * (1f - t);
                var where = Vector3.Lerp(_jumpFrom, _jumpTo, t);
                where.y = Mathf.Lerp(_jumpFrom.y, _jumpTo.y, t) + arc;
                var before = where - _jumper.localPosition;
                _jumper.localPosition = where;
                // The fish faces along the step just taken. A near-zero step would give
                // LookRotation no direction.
                if (before.sqrMagnitude > 0.000001f) _jumper.localRotation = Quaternion.LookRotation(before);
            }
        }

    }

    // -------------------------------------------------------------- patches

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class FishingNetScenePatch
    {
        private static void Postfix(ZNetScene __instance)
        {
            // A failure here is swallowed so it cannot break the scene's own Awake.
            try { FishingNet.OnSceneAwake(__instance); }
            catch { }
        }
    }

    // A net does not wear: UpdateWear is skipped for every piece a NetMono
    // has registered.
    [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
    internal static class FishingNetWearPatch
    {
        private static bool Prefix(WearNTear __instance)
        {
            // Returning false skips UpdateWear. An empty set lets every piece through without a
            // lookup.
            return FishingNet.Mine.Count == 0 || !FishingNet.Mine.Contains(__instance);
        }
    }

    // Every way into an inventory that is a net's goes through FishingNet.Guard.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), typeof(ItemDrop.ItemData), typeof(int))]
    internal static class NetCanAddPatch
    {
        private static bool Prefix(Inventory __instance, object[] __args, ref bool __result)
        {
            if (FishingNet.Nets.Count == 0) return true;
            int want = __args[0] is ItemDrop.ItemData it ? it.m_stack : 0;
            if (!FishingNet.Guard(__instance, __args[0] as ItemDrop.ItemData, ref want)) return true;
            // When Guard only trims the count to something between zero and the full stack, the
            // original add still runs with the item unchanged. A refusal, or a count that was not
            // trimmed, reports false and skips the original.
            if (__args[0] is ItemDrop.ItemData itm && want < itm.m_stack && want > 0) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData))]
    internal static class NetAddItemPatch
    {
        private static bool Prefix(Inventory __instance, object[] __args, ref bool __result)
        {
            if (FishingNet.Nets.Count == 0) return true;
            int want = __args[0] is ItemDrop.ItemData it ? it.m_stack : 0;
            if (!FishingNet.Guard(__instance, __args[0] as ItemDrop.ItemData, ref want)) return true;
            // Same rule as the CanAddItem prefix.
            if (__args[0] is ItemDrop.ItemData itm && want < itm.m_stack && want > 0) return true;
            __result = false;
            return false;
        }
    }
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData), typeof(Vector2i))]
    internal static class NetAddItemAtPatch
    {
        private static bool Prefix(Inventory __instance, object[] __args, ref bool __result)
        {
            if (FishingNet.Nets.Count == 0) return true;
            int want = __args[0] is ItemDrop.ItemData it ? it.m_stack : 0;
            if (!FishingNet.Guard(__instance, __args[0] as ItemDrop.ItemData, ref want)) return true;
            // Same rule as the CanAddItem prefix.
            if (__args[0] is ItemDrop.ItemData itm && want < itm.m_stack && want > 0) return true;
            __result = false;
            return false;
        }
    }
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
    internal static class NetAddAmountPatch
    {
        private static bool Prefix(Inventory __instance, object[] __args, ref bool __result)
        {
            if (FishingNet.Nets.Count == 0) return true;
            int want = __args[0] is ItemDrop.ItemData it ? it.m_stack : 0;
            if (!FishingNet.Guard(__instance, __args[0] as ItemDrop.ItemData, ref want)) return true;
            // Same rule as the CanAddItem prefix.
            if (__args[0] is ItemDrop.ItemData itm && want < itm.m_stack && want > 0) return true;
            __result = false;
            return false;
        }
    }
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int))]
    internal static class NetMoveAmountPatch
    {
        private static bool Prefix(Inventory __instance, object[] __args, ref bool __result)
        {
            if (FishingNet.Nets.Count == 0) return true;
            var it = __args[1] as ItemDrop.ItemData;
            int want = __args[2] is int amt ? amt : 0;
            int before = want;
            if (FishingNet.Guard(__instance, it, ref want)) { __result = false; return false; }
            // This overload carries an amount, so a count trimmed by Guard is written back and the
            // original moves only that many.
            if (want != before) __args[2] = want;
            return true;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), typeof(Inventory), typeof(ItemDrop.ItemData))]
    internal static class NetMoveWholePatch
    {
        private static bool Prefix(Inventory __instance, object[] __args)
        {
            if (FishingNet.Nets.Count == 0) return true;
            var it = __args[1] as ItemDrop.ItemData;
            int want = it != null ? it.m_stack : 0;
            int before = want;
            // This overload has no amount to trim. The move goes ahead only when Guard neither
            // refuses it nor trims the count; a trimmed count blocks the whole move.
            return !FishingNet.Guard(__instance, it, ref want) && want == before;
        }
    }

    // Bait is sold at the configured price, kept between 1 and 1000.
    [HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
    internal static class BaitPricePatch
    {
        private static void Postfix(List<Trader.TradeItem> __result)
        {
            if (__result == null || Cfg.BaitPrice == null) return;
            try
            {
                int p = Mathf.Clamp(Cfg.BaitPrice.Value, 1, 1000);
                for (int i = 0; i < __result.Count; i++)
                {
                    var t = __result[i];
                    // An ordinal prefix match, so every prefab whose name starts with FishingBait
                    // gets the same price.
                    if (t != null && t.m_prefab != null && t.m_prefab.name.StartsWith("FishingBait", StringComparison.Ordinal))
                        t.m_price = p;
                }
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.Load), typeof(ZPackage))]
    internal static class NetLoadPatch
    {
        private static void Prefix(Inventory __instance, out bool __state)
        {
            // __state records whether this call raised Internal. That way the finalizer never
            // lowers a flag that was already up before the load began.
            __state = FishingNet.Nets.ContainsKey(__instance) && !FishingNet.Internal;
            if (__state) FishingNet.Internal = true;
        }
        /// <summary>
        /// A finalizer runs even when Load throws, so the flag cannot stay raised after a failed
        /// load.
        /// </summary>
        private static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state) FishingNet.Internal = false;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Interact), typeof(Humanoid), typeof(bool), typeof(bool))]
    internal static class NetInteractPatch
    {
        private static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            if (FishingNet.Nets.Count == 0) return true;
            var net = __instance.GetComponent<NetMono>();
            if (net == null) return true;
            // Shift+E (or the alternate interaction) opens the box as usual;
            // a plain E adds bait.
            if (alt || GameAccess.KeyHeld(KeyCode.LeftShift) || GameAccess.KeyHeld(KeyCode.RightShift)) return true;
            // Holding the key neither opens the box nor adds bait.
            if (hold) { __result = false; return false; }
            // An interactor that is not a Player arrives as null, and AddBait then returns false.
            __result = net.AddBait(character as Player);
            return false;
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    internal static class NetHoverPatch
    {
        private static Container _for; private static float _until; private static string _text;
        private static int _lang = -1;
        private static void Postfix(Container __instance, ref string __result)
        {
            // Empty hover text is left as it is.
            if (FishingNet.Nets.Count == 0 || string.IsNullOrEmpty(__result)) return;
            var net = __instance.GetComponent<NetMono>();
            if (net == null) return;
            float now = Time.unscaledTime;
            // The hover string is cached per net for a quarter second, with the
            // language keyed in.
            if (_text != null && ReferenceEquals(_for, __instance) && _lang == Translation.Version && now < _until) { __result = _text; return; }
            int biome = FishingNet.BiomeIndex(__instance.transform.position);
            var inv = __instance.GetInventory(); int baits = 0, fish = 0;
            if (inv != null) FishingNet.Scan(inv, biome, out baits, out fish);
            const string y = "<color=yellow><b>{0}</b></color>";
            string body = Translation.T(FishingNet.NameKey(net.Kind)) + " · " + GameAccess.Localize(FishingNet.BiomeTokens[biome]) + "\n"
                + FishingNet.CountsText(__instance) + "\n"
                + Translation.T("sr_net_baitneeded", FishingNet.BaitNameFor(biome));
            if (fish >= FishingNet.MaxFish) body += "\n<color=#ff6050>" + Translation.T("sr_net_full") + "</color>";
            body += "\n[" + string.Format(y, "E") + "] " + Translation.T("sr_net_addbait")
                  + "\n[" + string.Format(y, "Shift+E") + "] " + Translation.T("sr_net_open")
                  + "\n[" + string.Format(y, "Shift+R") + "] " + Translation.T("sr_net_remove");
            _for = __instance; _lang = Translation.Version; _until = now + 0.25f; _text = body;
            __result = body;
        }
    }

    // ---------------------------------------------------------- where it can be put
    // The placement ghost of a net is refused outside the biomes it is
    // allowed in and where the spot is not clear.
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class NetPlacementPatch
    {
        // The kind is looked up again only when the ghost changes.
        private static float _msg;
        private static int _ghostId;
        private static void Postfix(Player __instance)
        {
            if (GhostF == null || StatusF == null || ValidM == null || !ReferenceEquals(__instance, Player.m_localPlayer)) return;
            // The field ref is used when it could be made; otherwise the field is read by
            // reflection.
            var ghost = GhostRef != null ? GhostRef(__instance) : GhostF.GetValue(__instance) as GameObject;
            // Resetting the id makes the next ghost look its kind up again, even if it reuses an
            // id.
            if (ghost == null) { _ghostId = 0; return; }
            int id = ghost.GetInstanceID();
            if (id != _ghostId) { _ghostId = id; _ghostKind = FishingNet.KindOf(ghost.name); }
            int k = _ghostKind;
            // A ghost that is not a net, or is hidden, is left to the game's own checks.
            if (k < 0 || !ghost.activeInHierarchy) return;

            // Says what refused it.
            string reason = !FishingNet.Allowed(k, ghost.transform.position) ? "sr_net_nobiome"
                : (!FishingNet.IsClear(ghost.transform.position, ghost.transform) ? "sr_net_nospace" : null);
            // Nothing is done when the spot is fine, so the game's own verdict stands.
            if (reason == null) return;

            // Only ever asserted invalid, never made valid here.
            try { StatusF.SetValue(__instance, Enum.ToObject(StatusF.FieldType, 1)); ValidM.Invoke(__instance, new object[] { false }); }
            catch { return; }
            // The message repeats at most every 2 s while the ghost stays refused.
            if (Time.unscaledTime - _msg > 2f)
            {
                _msg = Time.unscaledTime;
                __instance.Message(MessageHud.MessageType.Center, Translation.T(reason));
            }
        }
        private static readonly FieldInfo GhostF = AccessTools.Field(typeof(Player), "m_placementGhost");
        private static readonly FieldInfo StatusF = AccessTools.Field(typeof(Player), "m_placementStatus");
        private static readonly MethodInfo ValidM = AccessTools.Method(typeof(Player), "SetPlacementGhostValid", new Type[] { typeof(bool) });
        private static readonly AccessTools.FieldRef<Player, GameObject> GhostRef = GameFixes.Ref<Player, GameObject>("m_placementGhost");
        private static int _ghostKind = -1;
    }
}
