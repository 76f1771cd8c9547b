/*
 * Swaps gear between the local player and the armor stand they hover, spread over several frames
 * as a small state machine that advances once per Tick call. Begin snapshots the inventory, queues
 * the equipped pieces that fit the stand and sends a drop RPC for each occupied slot. Run then
 * waits for the slots to clear, hangs the queued pieces one per call, and finally picks the
 * dropped pieces back up and equips them. All progress lives in static fields and lists, so only
 * one swap runs at a time and Stop must reset them. A Harmony prefix on UseItem applies the same
 * one-of-each-kind rule to manual hanging.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Armor stand swap: drop what the stand holds, hang the player's equipped pieces that fit,
    // then pick the dropped pieces up again and wear them.
    internal static class StandSwap
    {
        /// <summary>
        /// Steps run strictly in this order; Idle means no swap is active and the key is being
        /// watched.
        /// </summary>
        enum Step { Idle, Dropping, Hanging, Wearing }
        static Step _step = Step.Idle;
        static ArmorStand _stand;
        static bool _wear;
        /// <summary>
        /// Deadline for the current step on unscaled time, so pausing or time scaling does not
        /// stretch the waits.
        /// </summary>
        static float _until;
        /// <summary>
        /// Per-piece deadline in the Hanging step, reset to now plus 3 s after each UseItem call.
        /// </summary>
        static float _waitQueue;
        /// <summary>
        /// Reflection lookups may resolve to null; Ready and the Tick guard keep the swap from
        /// starting when they do.
        /// </summary>
        static readonly MethodInfo UseItemM = AccessTools.Method(typeof(ArmorStand), "UseItem", new System.Type[] { typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData) });
        static readonly MethodInfo CanAttachM = AccessTools.Method(typeof(ArmorStand), "CanAttach", new System.Type[] { typeof(ArmorStand.ArmorStandSlot), typeof(ItemDrop.ItemData) });
        static readonly AccessTools.FieldRef<ArmorStand, ZNetView> StandView = GameFixes.Ref<ArmorStand, ZNetView>("m_nview");
        static readonly AccessTools.FieldRef<ArmorStand, ItemDrop.ItemData> Queued = GameFixes.Ref<ArmorStand, ItemDrop.ItemData>("m_queuedItem");
        /// <summary>
        /// Static list of live item drops, read with GetValue(null) because the field has no
        /// instance.
        /// </summary>
        static readonly System.Reflection.FieldInfo DropsF = AccessTools.Field(typeof(ItemDrop), "s_instances");
        /// <summary>
        /// Equipped pieces still to be hung, consumed from the front by Run.
        /// </summary>
        static readonly List<ItemDrop.ItemData> Mine = new List<ItemDrop.ItemData>(8);
        /// <summary>
        /// Slot indices a drop RPC was sent for; Dropping waits until none of them reports an
        /// attachment.
        /// </summary>
        static readonly List<int> Emptied = new List<int>(8);
        /// <summary>
        /// Prefab names of the dropped pieces, removed one by one as each is found again in the
        /// inventory.
        /// </summary>
        static readonly List<string> Wanted = new List<string>(8);
        /// <summary>
        /// Slots already given a piece this swap, so a second piece never targets a slot whose
        /// attachment has not shown up yet.
        /// </summary>
        static readonly HashSet<int> Used = new HashSet<int>();
        /// <summary>
        /// Inventory items present before the swap, compared by object identity, so that Find only
        /// matches pieces that arrived later.
        /// </summary>
        static readonly HashSet<ItemDrop.ItemData> Before = new HashSet<ItemDrop.ItemData>();
        static bool On { get { return Cfg.StandSwap != null && Cfg.StandSwap.Value; } }

        internal static void Tick()
        {
            // While a swap is active, Tick only advances it; any exception ends the swap through
            // Stop so the shared state cannot stay stuck in a non-idle step.
            if (_step != Step.Idle) { try { Run(); } catch (System.Exception ex) { Plugin.Warn("Armor stand swap: " + ex.Message); Stop(); } return; }
            if (!On || Cfg.StandSwapKey == null || Cfg.StandSwapKey.Value == KeyCode.None || !GameAccess.KeyDown(Cfg.StandSwapKey.Value)) return;
            Player me = Player.m_localPlayer;
            if (me == null || me.IsDead() || me.InPlaceMode() || GameAccess.KeyboardBusy()) return;
            GameObject h = me.GetHoverObject();
            ArmorStand stand = h != null ? h.GetComponentInParent<ArmorStand>() : null;
            if (stand == null || UseItemM == null || CanAttachM == null || StandView == null || Queued == null) return;
            // A stand inside a private area the player has no access to is left alone.
            if (!PrivateArea.CheckAccess(stand.transform.position, 0f, true, false)) return;
            // The key path always drops every slot (-1), hangs and wears.
            Begin(me, stand, true, true, true, -1);
        }

        internal static bool Busy { get { return _step != Step.Idle; } }
        // True only where all reflected members the begin path uses actually resolved.
        internal static bool Ready { get { return UseItemM != null && CanAttachM != null && StandView != null && Queued != null; } }

        // What this stand is waiting to receive — the game's own queued item.
        internal static ItemDrop.ItemData Waiting(ArmorStand stand)
        {
            if (stand == null || Queued == null) return null;
            return Queued.Invoke(stand);
        }

        // Can this exact piece of gear go on this exact slot? The game's own attachment check, nothing more.
        internal static bool Fits(ArmorStand stand, int slot, ItemDrop.ItemData item)
        {
            if (stand == null || item == null || CanAttachM == null || slot < 0 || slot >= stand.m_slots.Count) return false;
            // A failed reflective call counts as not fitting rather than propagating.
            try { return (bool)CanAttachM.Invoke(stand, new object[] { stand.m_slots[slot], item }); } catch { return false; }
        }

        // Attach one piece into one exact slot via the game's own UseItem.
        internal static void Hang(ArmorStand stand, int slot, Player me, ItemDrop.ItemData item)
        {
            if (stand == null || me == null || item == null || UseItemM == null || slot < 0 || slot >= stand.m_slots.Count) return;
            Switch sw = stand.m_slots[slot].m_switch;
            if (sw == null) return;
            // Only attaches; it neither marks the slot in Used nor starts the state machine.
            UseItemM.Invoke(stand, new object[] { sw, me, item });
        }

        // Drops what the stand holds (every slot, or only `only`) through the game's RPC_DropItem and
        // queues the player's equipped pieces that fit somewhere on the stand to be hung.
        internal static bool Begin(Player me, ArmorStand stand, bool drop, bool hang, bool wear, int only)
        {
            // The Busy check keeps a second swap from overwriting the shared lists mid-run.
            if (Busy || me == null || stand == null || !Ready) return false;
            ZNetView view = StandView(stand);
            if (view == null || !view.IsValid()) return false;
            Mine.Clear(); Emptied.Clear(); Wanted.Clear(); Used.Clear(); Before.Clear();
            var all = me.GetInventory().GetAllItems();
            // Example: if the bag already holds a helmet with the same prefab name as the one on
            // the stand, that older helmet is in Before and is not mistaken for the dropped one.
            for (int k = 0; k < all.Count; k++) if (all[k] != null) Before.Add(all[k]);
            if (hang)
                foreach (var item in me.GetInventory().GetEquippedItems())
                {
                    if (item == null) continue;
                    // An item is queued once even if it fits several slots; the actual slot is
                    // chosen later in Run.
                    for (int k = 0; k < stand.m_slots.Count; k++)
                        if ((bool)CanAttachM.Invoke(stand, new object[] { stand.m_slots[k], item })) { Mine.Add(item); break; }
                }
            if (drop)
                for (int k = 0; k < stand.m_slots.Count; k++)
                {
                    if (only >= 0 && k != only) continue;
                    if (!stand.HaveAttachment(k)) continue;
                    // The slot is still emptied when no prefab resolves, but then no name is
                    // recorded and that piece is not sought afterwards.
                    GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(stand.GetAttachedItem(k)) : null;
                    if (prefab != null) Wanted.Add(prefab.name);
                    Emptied.Add(k);
                    // The RPC only requests the drop; Run confirms it by polling HaveAttachment.
                    view.InvokeRPC("RPC_DropItem", new object[] { k });
                }
            // With nothing to drop or hang, false is returned and the step stays Idle.
            if (Mine.Count == 0 && Emptied.Count == 0) { Before.Clear(); return false; }
            // Dropping gets 4 s before Run moves on regardless.
            _stand = stand; _wear = wear; _step = Step.Dropping; _until = Time.unscaledTime + 4f;
            return true;
        }

        static void Stop() { _step = Step.Idle; _stand = null; Mine.Clear(); Emptied.Clear(); Wanted.Clear(); Used.Clear(); Before.Clear(); }

        static void Run()
        {
            Player me = Player.m_localPlayer;
            float now = Time.unscaledTime;
            if (me == null || me.IsDead() || _stand == null) { Stop(); return; }

            if (_step == Step.Dropping)
            {
                bool clear = true;
                // Run moves on once every emptied slot is clear or the 4 s pass, and then gives
                // Hanging 8 s in total.
                for (int k = 0; k < Emptied.Count; k++) if (_stand.HaveAttachment(Emptied[k])) clear = false;
                if (!clear && now < _until) return;
                _step = Step.Hanging; _until = now + 8f; return;
            }
            if (_step == Step.Hanging)
            {
                // Wait for the stand's queued item before hanging the next piece, at most 3 s per piece.
                if (Queued(_stand) != null && now < _waitQueue) return;
                Inventory inv = me.GetInventory();
                // Pieces no longer in the inventory are discarded, as are pieces that find no free
                // fitting slot; at most one piece is hung per call because of the return below.
                while (Mine.Count > 0)
                {
                    ItemDrop.ItemData item = Mine[0];
                    Mine.RemoveAt(0);
                    if (item == null || !inv.ContainsItem(item)) continue;
                    // Hand slots are tried first.
                    for (int pass = 0; pass < 2; pass++)
                        for (int k = 0; k < _stand.m_slots.Count; k++)
                        {
                            // Pass 0 accepts only hand slots and pass 1 only the others, so a
                            // piece that fits both goes to a hand.
                            if (IsHand(_stand.m_slots[k]) != (pass == 0)) continue;
                            if (Used.Contains(k) || _stand.m_slots[k].m_switch == null) continue;
                            // A slot whose drop was not confirmed before the timeout is still
                            // occupied and is skipped.
                            if (_stand.HaveAttachment(k)) continue;
                            if (!(bool)CanAttachM.Invoke(_stand, new object[] { _stand.m_slots[k], item })) continue;
                            // With one-of-each-kind on, a piece whose kind already hangs elsewhere stays in the inventory.
                            if (KindTaken(_stand, k, item)) continue;
                            Used.Add(k);
                            // KindTaken was checked just above, so the UseItem prefix does not
                            // block this call.
                            UseItemM.Invoke(_stand, new object[] { _stand.m_slots[k].m_switch, me, item });
                            _waitQueue = now + 3f;
                            return;
                        }
                }
                // After the last piece, Run waits for the stand's queued item to clear until the 8
                // s Hanging deadline.
                if (Queued(_stand) != null && now < _until) return;
                // The Wearing step gets 5 s to collect the dropped pieces.
                _step = Step.Wearing; _until = now + 5f; return;
            }

            // Wearing: take back each dropped piece and equip it if asked to.
            for (int i = Wanted.Count - 1; i >= 0; i--)
            {
                string name = Wanted[i];
                var inv = me.GetInventory();
                ItemDrop.ItemData found = Find(inv, name);
                if (found != null)
                {
                    if (_wear && !me.IsItemEquiped(found)) me.EquipItem(found, true);
                    // Taken: a second dropped piece of the same name must be found on its own.
                    Before.Add(found);
                    Wanted.RemoveAt(i);
                    continue;
                }
                ItemDrop drop = Near(name);
                // The picked-up piece is matched by Find on a later call, not here.
                if (drop != null) me.Pickup(drop.gameObject, _wear, false);
            }
            // The swap ends once every name is reclaimed or the 5 s pass, whichever comes first.
            if (Wanted.Count == 0 || now > _until) Stop();
        }

        static bool IsHand(ArmorStand.ArmorStandSlot slot) { return slot != null && (slot.m_slot == VisSlot.HandLeft || slot.m_slot == VisSlot.HandRight); }

        // One of each kind: the stand never ends up wearing two items of the same item type.
        internal static bool OneKind { get { return Cfg.StandOneKind != null && Cfg.StandOneKind.Value; } }
        // A left-handed two-hander counts as a two-hander.
        static int KindOf(ItemDrop.ItemData.SharedData s)
        {
            ItemDrop.ItemData.ItemType t = s.m_itemType;
            if (t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) t = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            // Item type enum values are compared as ints, so both two-handed types collapse to one
            // kind.
            return (int)t;
        }
        // True when a DIFFERENT slot already wears an item of the same KIND. A slot's own content is never a
        // competitor, so re-attaching its own piece is unaffected.
        internal static bool KindTaken(ArmorStand stand, int slot, ItemDrop.ItemData item)
        {
            // When the option is off or the data is missing, nothing counts as taken.
            if (!OneKind || stand == null || item == null || item.m_shared == null || ObjectDB.instance == null) return false;
            int kind = KindOf(item.m_shared);
            for (int k = 0; k < stand.m_slots.Count; k++)
            {
                if (k == slot || !stand.HaveAttachment(k)) continue;
                // A kind is read from the attached item's prefab in ObjectDB; slots whose prefab
                // or data cannot be resolved never block.
                GameObject prefab = ObjectDB.instance.GetItemPrefab(stand.GetAttachedItem(k));
                ItemDrop ik = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (ik != null && ik.m_itemData != null && ik.m_itemData.m_shared != null && KindOf(ik.m_itemData.m_shared) == kind) return true;
            }
            return false;
        }

        static ItemDrop.ItemData Find(Inventory inv, string name)
        {
            // Only items that arrived since the swap began count; one that is not equipped is preferred.
            var items = inv.GetAllItems();
            ItemDrop.ItemData worn = null;
            for (int k = 0; k < items.Count; k++)
            {
                ItemDrop.ItemData item = items[k];
                if (item == null || Before.Contains(item) || item.m_dropPrefab == null || item.m_dropPrefab.name != name) continue;
                // The first unequipped match wins at once; otherwise the last equipped match is
                // returned, or null when there is none.
                if (!item.m_equipped) return item;
                worn = item;
            }
            return worn;
        }

        static ItemDrop Near(string name)
        {
            var instances = DropsF != null ? DropsF.GetValue(null) as List<ItemDrop> : null;
            if (instances == null || _stand == null) return null;
            // Search centre is the drop spawn point when set, or else the stand itself.
            Vector3 c = _stand.m_dropSpawnPoint != null ? _stand.m_dropSpawnPoint.position : _stand.transform.position;
            for (int k = 0; k < instances.Count; k++)
            {
                ItemDrop d = instances[k];
                if (d == null || d.m_itemData == null || d.m_itemData.m_dropPrefab == null || d.m_itemData.m_dropPrefab.name != name) continue;
                // A squared distance under 16 means the drop is within 4 m of the centre; the
                // first such drop in list order is returned.
                if ((d.transform.position - c).sqrMagnitude < 16f) return d;
            }
            return null;
        }
    }

    // With one-of-each-kind on, the local player cannot hang a second item of a kind already on the stand.
    [HarmonyPatch(typeof(ArmorStand), "UseItem")]
    internal static class StandOneKindPatch
    {
        static bool Prefix(ArmorStand __instance, Switch caller, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                // Items used by other players, null items, or uses with the option off fall
                // through to the original method.
                if (item == null || !StandSwap.OneKind || user == null || user != (Humanoid)Player.m_localPlayer) return true;
                int slot = -1;
                for (int k = 0; k < __instance.m_slots.Count; k++)
                    if (__instance.m_slots[k].m_switch == caller) { slot = k; break; }
                // An unknown switch or a kind that is still free lets the original run.
                if (slot < 0 || !StandSwap.KindTaken(__instance, slot, item)) return true;
                // Tell the player why nothing was hung.
                (Player.m_localPlayer as Character).Message(MessageHud.MessageType.Center, Translation.T("it_standone_msg"), 0, null);
                __result = true;                 // report the use as handled
                return false;                    // and skip the original
            }
            catch { return true; }
        }
    }
}
