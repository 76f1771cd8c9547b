/*
 * Drives the plug-in's storage features end to end inside the hosted game. Each test moves the
 * player to a spot far out on the x axis with an empty inventory, turns settings on through Set,
 * spawns wooden chests or other objects near the spot, and then runs frames, key presses and
 * queued GUI events through HostSession, Input and GuiLog. Results are read back from inventories,
 * ZDOs, components and the controls GuiLog records. Every finally destroys what the test spawned
 * and runs the undo actions in reverse order, so later tests start from the same settings and
 * player state.
 */
using System;
using System.Collections.Generic;
using Host;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace UltimateQOL.Tests
{
    // The storage area: deposit, the chests panel and finder, chest names, extra slots, coin pouch, drawers.
    public sealed class StorageTests
    {
        // ---- helpers ----------------------------------------------------------------------

        static Player Me => Player.m_localPlayer;

        // Moves the player to a spot of the test's own and empties the inventory; undone by the returned action.
        static Action Spot(Vector3 at)
        {
            // Remembered so the returned action can put the player back where the test found them.
            Vector3 was = Me.transform.position;
            Loaded.MovePlayer(at);
            // Emptied so that every count a test asserts starts from zero; the returned action
            // empties it again before moving back.
            Me.GetInventory().RemoveAll();
            return () => { Me.GetInventory().RemoveAll(); Loaded.MovePlayer(was); };
        }

        static Container Chest(Vector3 at)
        {
            // The game's wooden chest prefab, looked up by name in ZNetScene.
            GameObject prefab = ZNetScene.instance.GetPrefab("piece_chest_wood");
            GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            // Activated explicitly so the chest's components run as they do for a placed piece.
            go.SetActive(true);
            return go.GetComponent<Container>();
        }

        static ItemDrop.ItemData Stack(string prefab, int n)
        {
            GameObject go = ZNetScene.instance.GetPrefab(prefab);
            ItemDrop.ItemData d = go.GetComponent<ItemDrop>().m_itemData.Clone();
            // Links the item to its prefab the way items made by the game are linked.
            d.m_dropPrefab = go;
            d.m_stack = n;
            return d;
        }

        /// <summary>
        /// A bare item with only a name, type, stack and maximum stack and no prefab, used where
        /// only those fields matter.
        /// </summary>
        static ItemDrop.ItemData Gear(string token, ItemType type, int stack = 1, int max = 1)
        {
            ItemDrop.ItemData d = new ItemDrop.ItemData();
            d.m_shared.m_name = token;
            d.m_shared.m_itemType = type;
            d.m_shared.m_maxStackSize = max;
            d.m_stack = stack;
            return d;
        }

        /// <summary>
        /// Puts the item straight into the list at the given cell rather than letting AddItem
        /// search for a free one. This lets tests place items in exact cells, including the extra
        /// slot rows at y equal to or above the grid's height.
        /// </summary>
        static ItemDrop.ItemData At(Inventory inv, ItemDrop.ItemData it, int x, int y)
        {
            it.m_gridPos = new Vector2i(x, y);
            inv.GetAllItems().Add(it);
            return it;
        }

        // Sets a setting the way the file or the panel does; the returned action puts it back.
        static Action Set(Setting s, object v)
        {
            // Kept so that the returned action writes back exactly the old value through the same
            // entry.
            object was = s.Entry.BoxedValue;
            s.Entry.BoxedValue = v;
            return () => s.Entry.BoxedValue = was;
        }

        static void Undo(params Action[] all)
        {
            // Runs the actions from last to first, so in Undo(back, on) the setting is turned back
            // before the player moves back; the final frame lets those changes apply.
            for (int i = all.Length - 1; i >= 0; i--) all[i]();
            HostSession.Frames(1);
        }

        static void Gone(params Component[] all) { Loaded.Gone(all); }

        // Deposits closer than 0.3 s apart are ignored, so each deposit test starts after a pause.
        static void Deposit()
        {
            // Thirty frames pass before the press, and the key is then held for 3 frames so the
            // press is seen.
            HostSession.Frames(30);
            Press(Cfg.DepositKey.Value, 3);
        }

        static void Press(KeyCode key, int frames = 2)
        {
            Input.PressKey(key);
            HostSession.Frames(frames);
        }

        // Queues a press on the list row that shows this item's name, as the next frame's GUI event.
        static void ClickRow(string token, int button = 0, bool shift = false)
        {
            // Turns the token into the name shown on screen, then finds the recorded label with
            // that text and clicks the centre of its rectangle.
            ChestSearch.LocalName(token, out string name, out _);
            int row = GuiLog.Controls.FindIndex(c => c.Kind == "Label" && c.Text == name);
            Assert.True(row >= 0, "no row for " + name);
            GuiLog.Queue(new Event { type = EventType.MouseDown, mousePosition = GuiLog.RectOf(row).center, button = button, shift = shift });
            // The queued event is only handled on the next GUI pass, hence the frame.
            HostSession.Frames(1);
        }

        // A message shown from the key's text (up to its first placeholder), in whatever language is loaded.
        static bool Said(string key)
        {
            string text = Translation.T(key);
            // Cuts the text at its first placeholder and trims it: a text such as "A {0} B"
            // becomes "A", which is matched against every message shown.
            int cut = text.IndexOf('{');
            if (cut >= 0) text = text.Substring(0, cut);
            text = text.Trim();
            return MessageHud.instance.m_shown.Exists(s => s.Contains(text));
        }

        // ---- 1. deposit -------------------------------------------------------------------

        [Fact]
        public void DepositKeyPutsCarriedItemsIntoChestsThatHoldThem()
        {
            Loaded.Ensure();
            Vector3 at = new Vector3(1000f, 0f, 0f);
            Action back = Spot(at);
            Action on = Set(Cfg.DepositEnabled, true);
            // Three metres to the right, well inside the storage range of 20.
            Container chest = Chest(at + Vector3.right * 3f);
            try
            {
                // One frame so the new chest exists in the world before items are put into it.
                HostSession.Frames(1);
                // The chest holds one stone, so it counts as a chest that holds stone; no chest
                // holds wood.
                chest.GetInventory().AddItem(Stack("Stone", 1));
                Inventory own = Me.GetInventory();
                own.AddItem(Stack("Stone", 10));
                own.AddItem(Stack("Wood", 5));
                // Cleared so that Said can only find the message from this deposit.
                MessageHud.instance.m_shown.Clear();

                Deposit();

                // The chest's 1 stone plus the 10 carried gives 11; the 5 wood stay because no
                // chest holds wood.
                Assert.Equal(11, chest.GetInventory().CountItems("$item_stone"));
                Assert.Equal(0, own.CountItems("$item_stone"));
                Assert.Equal(5, own.CountItems("$item_wood"));
                Assert.True(Said("deposit_done"));
            }
            finally { Gone(chest); Undo(back, on); }
        }

        // ---- 11. extra slots ----------------------------------------------------------------

        [Fact]
        public void CtrlClickSendsAHelmetToItsSlotAndEquipsIt()
        {
            Loaded.Ensure();
            Action back = Spot(new Vector3(1100f, 0f, 0f));
            Action[] set = { Set(Cfg.ExtraSlotsEnabled, true), Set(Cfg.ExtraSlotsCtrlEquip, true) };
            InventoryGui gui = InventoryGui.instance;
            try
            {
                Inventory own = Me.GetInventory();
                // The helmet sits in an ordinary grid cell at (2,1).
                ItemDrop.ItemData helmet = At(own, Gear("$item_helmet_test", ItemType.Helmet), 2, 1);
                // Opens the inventory with no container beside it.
                gui.Show(null);
                HostSession.Frames(1);

                // Left mouse button with left control held on the helmet's cell.
                Loaded.ClickCell(gui.m_playerGrid, helmet.m_gridPos, KeyCode.Mouse0, KeyCode.LeftControl);

                // The helmet's slot has index 0, which is the cell at x 0 in the first row past
                // the grid's height, and the slot index is stored as a tag on the item.
                Assert.Equal(new Vector2i(0, own.GetHeight()), helmet.m_gridPos);
                Assert.Equal("0", helmet.m_customData[ExtraSlots.TagKey]);
                Assert.True(helmet.m_equipped);
                // Nothing is left hanging on the cursor after the move.
                Assert.Null(InventoryGui.instance.m_dragItem);
            }
            finally { gui.Hide(); Undo(back, set[0], set[1]); }
        }

        [Fact]
        public void QuickSlotKeyUsesTheItemInItsCell()
        {
            Loaded.Ensure();
            Action back = Spot(new Vector3(1200f, 0f, 0f));
            Action[] set = { Set(Cfg.ExtraSlotsEnabled, true), Set(Cfg.ExtraSlotsQuick, true) };
            try
            {
                Inventory own = Me.GetInventory();
                ItemDrop.ItemData food = Gear("$item_food_test", ItemType.Consumable, 5, 10);
                // Tagged as slot 9 and placed at that slot's cell: x = 9 mod width, y = height + 9
                // / width. With a width of 8 this is (1, height + 1).
                food.m_customData[ExtraSlots.TagKey] = "9";
                At(own, food, 9 % own.GetWidth(), own.GetHeight() + 9 / own.GetWidth());
                HostSession.Frames(1);

                // The first quick key acts on the item tagged 9; in a later test the second key
                // acts on the item tagged 10.
                Press(Cfg.ExtraSlotsKey1.Value, 3);

                // Using the food eats one, so 5 becomes 4.
                Assert.Equal(4, food.m_stack);
            }
            finally { Undo(back, set[0], set[1]); }
        }

        [Fact]
        public void TheHotbarCellOfABowCountsTheArrowsCarried()
        {
            Loaded.Ensure();
            Action on = Set(Cfg.AmmoCounter, true);
            try
            {
                Inventory own = Me.GetInventory();
                // The bow takes cell (0,0), the first hotbar cell; the arrows are placed at (4,2),
                // outside the hotbar, and share the bow's ammo type.
                ItemDrop.ItemData bow = At(own, Gear("$item_bow_test", ItemType.Bow), 0, 0);
                bow.m_shared.m_ammoType = "$ammo_arrows";
                ItemDrop.ItemData arrows = At(own, Gear("$item_arrow_test", ItemType.Ammo, 37, 100), 4, 2);
                arrows.m_shared.m_ammoType = "$ammo_arrows";
                // Ten frames give the hotbar time to redraw with the count.
                HostSession.Frames(10);

                HotkeyBar bar = Hud.instance.GetComponentInChildren<HotkeyBar>();
                // The count is a child named "uq_ammo" on the first hotbar element.
                Transform label = bar.m_elements[0].m_go.transform.Find("uq_ammo");
                Assert.Equal("37", label.GetComponent<TMPro.TMP_Text>().text);
            }
            finally { Undo(on); }
        }

        [Fact]
        public void DepositSkipsEquippedProtectedAndSlotItems()
        {
            Loaded.Ensure();
            Vector3 at = new Vector3(1300f, 0f, 0f);
            Action back = Spot(at);
            Action[] set = { Set(Cfg.DepositEnabled, true), Set(Cfg.SlotProtection, true), Set(Cfg.ExtraSlotsEnabled, true) };
            Container chest = Chest(at + Vector3.right * 3f);
            try
            {
                HostSession.Frames(1);
                chest.GetInventory().AddItem(Stack("Stone", 1));
                Inventory own = Me.GetInventory();
                // Seven stones in cell (3,2), the cell that will be protected.
                ItemDrop.ItemData kept = At(own, Stack("Stone", 7), 3, 2);
                ItemDrop.ItemData slot = At(own, Stack("Stone", 4), 9 % own.GetWidth(), own.GetHeight() + 1);
                // Tagged as slot 9, so this stack lies in an extra slot and not in the grid.
                slot.m_customData[ExtraSlots.TagKey] = "9";
                // Two stones in an ordinary, unprotected cell: the only stack that may be
                // deposited.
                ItemDrop.ItemData loose = At(own, Stack("Stone", 2), 5, 3);
                // Ctrl + right click protects the cell of the first stack.
                InventoryGui.instance.Show(null);
                HostSession.Frames(1);
                // Right mouse button with left control held on the first stack's cell.
                Loaded.ClickCell(InventoryGui.instance.m_playerGrid, kept.m_gridPos, KeyCode.Mouse1, KeyCode.LeftControl);
                HostSession.Frames(1);
                // The cell wears the gold mark, a copy of its own queued highlight.
                InventoryElement cell = InventoryGui.instance.m_playerGrid.m_elements.Find(e => e.m_pos.x == 3 && e.m_pos.y == 2);
                // The cell's "UQ_Protected" child image is switched on.
                Assert.True(cell.transform.Find("UQ_Protected").GetComponent<UnityEngine.UI.Image>().enabled);
                InventoryGui.instance.Hide();
                // Protected cells are kept on the player as "x,y" text under a custom data key,
                // which the finally removes again.
                Assert.Contains("3,2", Me.m_customData["Cynotix.UQ.ProtectedSlots"]);

                Deposit();

                // The chest's 1 stone plus the 2 loose ones gives 3; the protected 7 and the 4 in
                // the slot stay put.
                Assert.Equal(3, chest.GetInventory().CountItems("$item_stone"));
                Assert.Equal(7, kept.m_stack);
                Assert.Equal(4, slot.m_stack);
                Assert.False(own.ContainsItem(loose));
            }
            finally { Me.m_customData.Remove("Cynotix.UQ.ProtectedSlots"); Gone(chest); Undo(back, set[0], set[1], set[2]); }
        }

        [Fact]
        public void DepositWithNoChestNearSaysSoAndAnIgnoredChestCountsAsNone()
        {
            Loaded.Ensure();
            Vector3 at = new Vector3(1400f, 0f, 0f);
            Action back = Spot(at);
            Action[] set = { Set(Cfg.DepositEnabled, true), Set(Cfg.ChestIgnoreOn, true) };
            Container chest = Chest(at + Vector3.right * 3f);
            try
            {
                HostSession.Frames(1);
                chest.GetInventory().AddItem(Stack("Stone", 1));
                // Marks the chest as ignored on its ZDO; with ChestIgnoreOn enabled it no longer
                // counts as a target.
                chest.GetComponent<ZNetView>().GetZDO().Set(ChestIgnore.Key, true);
                Me.GetInventory().AddItem(Stack("Stone", 5));
                MessageHud.instance.m_shown.Clear();

                Deposit();

                // Nothing moved: the chest keeps its 1 stone and the player keeps 5.
                Assert.Equal(1, chest.GetInventory().CountItems("$item_stone"));
                Assert.Equal(5, Me.GetInventory().CountItems("$item_stone"));
                Assert.True(Said("deposit_none_near"));
            }
            finally { Gone(chest); Undo(back, set[0], set[1]); }
        }

        // ---- 2. deposit effects from the server --------------------------------------------

        [Fact]
        public void SweptItemPulsesTheChestItWentIntoAndAnEffectFromAPeerIsRefused()
        {
            Loaded.Ensure();
            Vector3 at = new Vector3(1500f, 0f, 0f);
            Action back = Spot(at);
            // Sweep range 10 m and a one-minute wait, with deposit feedback on so the receiving
            // chest pulses.
            Action[] set = { Set(Cfg.DepositFeedback, true), Set(Cfg.SweepRange, 10f), Set(Cfg.SweepMinutes, 1f), Set(Cfg.SweepEnabled, true) };
            // This chest holds stone; the one a metre further on stays empty, so only this chest
            // can receive the stone.
            Container chest = Chest(at + new Vector3(0f, 0f, 3f));
            Container other = Chest(at + new Vector3(0f, 0f, 4f));
            GameObject stone = null;
            float step = Time.frameStep;
            try
            {
                chest.GetInventory().AddItem(Stack("Stone", 1));
                // Dropped on the ground about 3 m from the chests, inside the 10 m sweep range.
                stone = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Stone"), at + new Vector3(3f, 0f, 3f), Quaternion.identity);

                // The stone lies its minute, then the server's sweep puts it into the chest that holds stone.
                Time.frameStep = 1f;
                // With a frame step of 1 s, 61 frames give 61 s of game time, just over the
                // one-minute wait.
                HostSession.Frames(61);
                Time.frameStep = step;
                // The normal step is restored before more frames, which let the sweep and its
                // feedback message arrive.
                HostSession.Frames(100);

                // The chest that received the stone wears the pulse component.
                Assert.NotNull(chest.GetComponent<DepositPulse>());

                // The message is built in the order chest uid, item name, count, naming the chest
                // that got nothing.
                ZPackage forged = new ZPackage();
                forged.Write(other.GetComponent<ZNetView>().GetZDO().m_uid);
                forged.Write("$item_stone");
                forged.Write(4);
                // Sent as if from a peer id that is not the server, addressed to everyone.
                ZRoutedRpc.instance.InvokeRoutedRPCAs(123456789L, 0L, DepositFeedback.RpcName, forged);
                // The forged effect is refused, so the other chest gets no pulse.
                Assert.Null(other.GetComponent<DepositPulse>());
            }
            finally
            {
                // Restored here as well, in case an assert failed while the larger step was still
                // set.
                Time.frameStep = step;
                if (stone != null) Loaded.Gone(stone);
                Gone(chest, other);
                Undo(back, set[0], set[1], set[2], set[3]);
            }
        }

        // ---- 3. taking from nearby chests ---------------------------------------------------

        [Fact]
        public void TakingFromChestsWithKeepOneLeavesOnePerChest()
        {
            Loaded.Ensure();
            Vector3 at = new Vector3(1600f, 0f, 0f);
            Action back = Spot(at);
            // Keep-one is on, so each chest must keep one of each item.
            Action[] set = { Set(Cfg.CraftKeepOne, true), Set(Cfg.ChestFinder, true), Set(Cfg.ChestFinderTake, true) };
            Container a = Chest(at + Vector3.right * 2f);
            Container b = Chest(at + Vector3.left * 2f);
            try
            {
                HostSession.Frames(1);
                // Three stones and four stones: with one kept back in each chest, 2 + 3 = 5 may be
                // taken.
                a.GetInventory().AddItem(Stack("Stone", 3));
                b.GetInventory().AddItem(Stack("Stone", 4));

                // The finder's take: the amount picker offers what may be taken, Enter takes it.
                Input.PressKey(Cfg.ChestFinderModifier.Value);
                // The modifier is still held from the line above, so the finder key opens the
                // search window.
                Press(Cfg.ChestFinderKey.Value);
                ClickRow("$item_stone");
                // Presses the button labelled with the take text, which opens the amount picker.
                GuiLog.Press(Translation.T("ta_take"));
                HostSession.Frames(1);
                // Enter accepts the amount the picker offers.
                GuiLog.Queue(new Event { type = EventType.KeyDown, keyCode = KeyCode.Return });
                HostSession.Frames(30);

                // Five stones taken, one left in each chest.
                Assert.Equal(5, Me.GetInventory().CountItems("$item_stone"));
                Assert.Equal(1, a.GetInventory().CountItems("$item_stone"));
                Assert.Equal(1, b.GetInventory().CountItems("$item_stone"));
            }
            finally { TakeAmount.CloseFor(ChestTake.FromSearch); ChestSearch.CloseKeepTake(); ChestTake.Cancel(); Gone(a, b); Undo(back, set[0], set[1], set[2]); }
        }

        [Fact]
        public void NearbyPanelRowsTakeAStackOneOrAPickedAmount()
        {
            Loaded.Ensure();
            Vector3 at = new Vector3(1650f, 0f, 0f);
            Action back = Spot(at);
            Action on = Set(Cfg.NearbyChests, true);
            Container chest = Chest(at + Vector3.right * 3f);
            InventoryGui gui = InventoryGui.instance;
            try
            {
                HostSession.Frames(1);
                // Sixty stones are put in, as two separate adds of 50 and 10.
                chest.GetInventory().AddItem(Stack("Stone", 50));
                chest.GetInventory().AddItem(Stack("Stone", 10));
                gui.Show(null);
                HostSession.Frames(2);
                Inventory own = Me.GetInventory();

                ClickRow("$item_stone");
                HostSession.Frames(30);
                // A left click takes one stack, the 50, not all 60.
                Assert.Equal(50, own.CountItems("$item_stone"));

                ClickRow("$item_stone", 1);
                HostSession.Frames(30);
                // A right click takes a single stone, so the count goes from 50 to 51.
                Assert.Equal(51, own.CountItems("$item_stone"));

                // A shift click opens the amount picker instead of taking at once.
                ClickRow("$item_stone", 0, true);
                Assert.True(TakeAmount.IsOpen);
                // Types 4 into the control named "uq_take_amount".
                GuiLog.Type("uq_take_amount", "4");
                GuiLog.Press(Translation.T("ta_take"));
                HostSession.Frames(30);
                Assert.Equal(55, own.CountItems("$item_stone"));
                // 51 + 4 = 55 carried, and 60 − 55 = 5 left in the chest.
                Assert.Equal(5, chest.GetInventory().CountItems("$item_stone"));
            }
            finally
            {
                TakeAmount.CloseFor();
                gui.Hide();
                Gone(chest);
                Undo(back, on);
            }
        }

        // ---- 4. chest finder ---------------------------------------------------------------

        [Fact]
        public void FinderKeyWithModifierOpensTheSearchWindow()
        {
            Loaded.Ensure();
            Action back = Spot(new Vector3(1700f, 0f, 0f));
            Action on = Set(Cfg.ChestFinder, true);
            try
            {
                Input.PressKey(Cfg.ChestFinderModifier.Value);
                Input.PressKey(Cfg.ChestFinderKey.Value);
                // Two frames for the key check to run while both keys are down.
                HostSession.Frames(2);

                // The search window is reported open.
                Assert.True(ChestSearch.Open);
            }
            finally { Input.PressKey(KeyCode.Escape); HostSession.Frames(2); ChestSearch.CloseKeepTake(); Undo(back, on); }
        }

        [Fact]
        public void LocateMakesMatchingChestsGlowAndTurnsToTheNearestAndTakePulls()
        {
            Loaded.Ensure();
            Vector3 at = new Vector3(1750f, 0f, 0f);
            Action back = Spot(at);
            Action[] set = { Set(Cfg.ChestFinder, true), Set(Cfg.ChestFinderTake, true) };
            // Stone lies in a chest 3 m to the right and another 10 m ahead; the chest to the left
            // holds only wood.
            Container near = Chest(at + Vector3.right * 3f);
            Container far = Chest(at + Vector3.forward * 10f);
            Container other = Chest(at + Vector3.left * 3f);
            float step = Time.frameStep;
            try
            {
                HostSession.Frames(1);
                near.GetInventory().AddItem(Stack("Stone", 3));
                far.GetInventory().AddItem(Stack("Stone", 4));
                other.GetInventory().AddItem(Stack("Wood", 5));
                Input.PressKey(Cfg.ChestFinderModifier.Value);
                Press(Cfg.ChestFinderKey.Value);

                ClickRow("$item_stone");
                // Presses the button labelled with the locate text.
                GuiLog.Press(Translation.T("find_locate"));
                HostSession.Frames(30);

                // Locating closes the search window.
                Assert.False(ChestSearch.Open);
                Assert.NotNull(near.GetComponent<ChestFindPulse>());
                Assert.NotNull(far.GetComponent<ChestFindPulse>());
                Assert.Null(other.GetComponent<ChestFindPulse>());
                // The player now faces straight right, toward the nearest matching chest, to
                // within 0.01.
                Assert.True((Me.m_lookYaw * Vector3.forward - Vector3.right).magnitude < 0.01f);
                Time.frameStep = 1f;
                // Thirty-one frames at 1 s each: by then the near chest's glow has ended.
                HostSession.Frames(31);
                Time.frameStep = step;
                // Compared with == so that a destroyed Unity component counts as null, which
                // Assert.Null on the reference would not do.
                Assert.True(near.GetComponent<ChestFindPulse>() == null);

                // Take: the amount picker opens over the finder, Enter takes what it offers (all 7).
                Input.PressKey(Cfg.ChestFinderModifier.Value);
                Press(Cfg.ChestFinderKey.Value);
                ClickRow("$item_stone");
                GuiLog.Press(Translation.T("ta_take"));
                HostSession.Frames(1);
                // The picker opens over the reopened finder.
                Assert.True(TakeAmount.IsOpen);
                GuiLog.Queue(new Event { type = EventType.KeyDown, keyCode = KeyCode.Return });
                HostSession.Frames(30);

                // No keep-one here, so all 3 + 4 = 7 stones are taken and both chests are left
                // without stone.
                Assert.Equal(7, Me.GetInventory().CountItems("$item_stone"));
                Assert.Equal(0, near.GetInventory().CountItems("$item_stone") + far.GetInventory().CountItems("$item_stone"));
                Assert.False(ChestSearch.Open);
            }
            finally
            {
                Time.frameStep = step;
                TakeAmount.CloseFor(ChestTake.FromSearch);
                ChestSearch.CloseKeepTake();
                ChestTake.Cancel(ChestTake.FromSearch);
                // The turn made by locate is undone for the tests that follow.
                Me.m_lookYaw = Quaternion.identity;
                Gone(near, far, other);
                Undo(back, set[0], set[1]);
            }
        }

        // ---- 5. chest contents on hover ----------------------------------------------------

        [Fact]
        public void HoverTextListsTheChestContents_TheIconStripCountsEachKind()
        {
            Loaded.Ensure();
            Vector3 at = new Vector3(1800f, 0f, 0f);
            Action back = Spot(at);
            // Both the peek and the icons are set; icons start off so the hover text lists the
            // contents.
            Action on = Set(Cfg.ChestPeek, true), icons = Set(Cfg.ChestPeekIcons, false);
            Container chest = Chest(at + Vector3.right * 2f);
            try
            {
                HostSession.Frames(1);
                chest.GetInventory().AddItem(Stack("Stone", 3));
                chest.GetInventory().AddItem(Stack("Wood", 2));

                // The text list shows a line for each kind, with its count written after an "x".
                string text = chest.GetHoverText();

                Assert.Contains("x3", text);
                Assert.Contains("x2", text);
                // As icons: one cell a kind, under the crosshair.
                Cfg.ChestPeekIcons.Entry.BoxedValue = true;
                // Called again so the icons are drawn on the frame that follows.
                chest.GetHoverText();
                HostSession.Frames(1);
                // Each cell's count is a label of its own: "3" for stone and "2" for wood.
                Assert.Contains(GuiLog.Controls, c => c.Kind == "Label" && c.Text == "3");
                Assert.Contains(GuiLog.Controls, c => c.Kind == "Label" && c.Text == "2");
            }
            finally { Gone(chest); Undo(back, on, icons); }
        }

        // ---- 6. chest names -----------------------------------------------------------------

        [Fact]
        public void ShiftUseWithAHammerRenamesTheChestThroughTheServer_NotFromFarAway()
        {
            Loaded.Ensure();
            Vector3 at = new Vector3(1900f, 0f, 0f);
            Action back = Spot(at);
            Action on = Set(Cfg.RenameContainers, true), tags = Set(Cfg.ChestNameTags, true);
            Container chest = Chest(at + Vector3.right * 2f);
            TextInput input = TextInput.instance;
            try
            {
                HostSession.Frames(1);
                // A hammer in the first cell is what makes the use a rename.
                At(Me.GetInventory(), Gear("$item_hammer", ItemType.Tool), 0, 0);

                // Used with true, for the shift use the test is named after; the text input panel
                // opens.
                Loaded.Use(chest, true);
                Assert.True(input.m_panel.activeSelf);
                // The angle brackets are stripped from the typed name: "Ore <b>box</b>" is stored
                // as "Ore bbox/b", so no rich-text tag survives.
                GuiLog.Type("InputField", "Ore <b>box</b>");
                HostSession.Frames(1);
                Press(KeyCode.Return);

                // The name is stored on the chest's ZDO, so every client reads the same value.
                Assert.Equal("Ore bbox/b", chest.GetComponent<ZNetView>().GetZDO().GetString("Cynotix.UQ.ChestName", ""));
                Assert.Contains("Ore bbox/b", chest.GetHoverText());
                // The rename does not open the chest's inventory.
                Assert.False(InventoryGui.IsVisible());
                // The name is written on the chest's model.
                HostSession.Frames(3);
                // After a few frames the "UQ_ChestTag" child of the chest shows the name.
                Assert.Equal("Ore bbox/b", chest.transform.Find("UQ_ChestTag").GetComponentInChildren<TMPro.TextMeshPro>().text);

                // The rename box is opened beside the chest, but OK pressed 10 m away from it is refused.
                Loaded.Use(chest, true);
                // The chest is at +2 m and the player moves to −8 m, so OK is pressed 10 m away
                // from it.
                Loaded.MovePlayer(at + Vector3.left * 8f);
                GuiLog.Type("InputField", "Far");
                HostSession.Frames(1);
                Press(KeyCode.Return);
                // The name is unchanged after the far OK.
                Assert.Equal("Ore bbox/b", chest.GetComponent<ZNetView>().GetZDO().GetString("Cynotix.UQ.ChestName", ""));
            }
            finally { input.Hide(); Gone(chest); Undo(back, on, tags); }
        }

        // ---- stability meter -----------------------------------------------------------------

        [Fact]
        public void StabilityMeterShowsTheAimedPiecesSupport_AboutToFallOnlyNearZero()
        {
            Loaded.Ensure();
            Vector3 at = new Vector3(2100f, 0f, 0f);
            Action back = Spot(at), on = Set(Cfg.PfStability, true);
            // A chest on the ground, fully supported, and one the other way 1.2 m up with nothing under it.
            Container standing = Chest(at + Vector3.forward * 2f), hanging = Chest(at + new Vector3(0f, 1.2f, -2f));
            // A copy of the game's hammer item, used to aim at the pieces.
            ItemDrop.ItemData hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.Clone();
            // The meter's line under the crosshair while the hammer aims at the piece (turned to it, pitched down so far).
            string head = Translation.T("pf_stab_text");
            // Only the part of the meter's text before its first placeholder is used to find the
            // line.
            head = head.Substring(0, head.IndexOf('{'));
            // Turns to the piece, changes the pitch by the given amount, runs 15 frames and
            // returns the text of the first control whose text contains the meter's head.
            string Meter(Component piece, float pitch)
            {
                Loaded.Face(piece.transform.position);
                HostSession.Look(0f, Me.m_lookPitch - pitch);
                HostSession.Frames(15);
                return GuiLog.Controls.Find(c => c.Text != null && c.Text.Contains(head)).Text ?? "";
            }
            try
            {
                Me.GetInventory().AddItem(hammer);
                // The setting is read once a second.
                Press(KeyCode.Alpha1, 60);
                // The chest on the ground needs a 30-degree pitch to be aimed at; the hanging
                // chest, 1.2 m up, needs none.
                string full = Meter(standing, 30f), none = Meter(hanging, 0f);
                // The meter text formatted with 100; a full support shows no warning.
                Assert.Contains(Translation.T("pf_stab_text", "100"), full);
                Assert.DoesNotContain(Translation.T("pf_stab_fall"), full);
                // The hanging chest shows 0 support and the about-to-fall warning.
                Assert.Contains(Translation.T("pf_stab_text", "0"), none);
                Assert.Contains(Translation.T("pf_stab_fall"), none);
            }
            finally { Me.UnequipItem(hammer); Gone(standing, hanging); Undo(back, on); }
        }

        // ---- 8. auto-stack and sort ---------------------------------------------------------

        [Fact]
        public void OpeningAChestMergesPartialStacksAndSortsThem()
        {
            Loaded.Ensure();
            Vector3 at = new Vector3(2100f, 0f, 0f);
            Action back = Spot(at);
            Action[] set = { Set(Cfg.AutoStack, true), Set(Cfg.AutoSort, true) };
            Container chest = Chest(at + Vector3.right * 2f);
            try
            {
                HostSession.Frames(1);
                Inventory inv = chest.GetInventory();
                // Wood is placed at (4,1) and two partial stone stacks at (0,1) and (2,0).
                At(inv, Stack("Wood", 2), 4, 1);
                At(inv, Stack("Stone", 3), 0, 1);
                At(inv, Stack("Stone", 4), 2, 0);

                // Opening the chest is what triggers the merge and the sort.
                Loaded.Use(chest);

                // The stones become one stack of 3 + 4 = 7 in the first cell, and the wood moves
                // to the cell after it.
                Assert.Equal(2, inv.NrOfItems());
                Assert.Equal(7, inv.CountItems("$item_stone"));
                Assert.Equal("$item_stone", inv.GetItemAt(0, 0).m_shared.m_name);
                Assert.Equal("$item_wood", inv.GetItemAt(1, 0).m_shared.m_name);
            }
            finally { InventoryGui.instance.Hide(); chest.SetInUse(false); Gone(chest); Undo(back, set[0], set[1]); }
        }

        // ---- 12. coin pouch -------------------------------------------------------------------

        [Fact]
        public void PickedUpCoinsGoIntoThePouch_TheTraderIsPaidFromItAndPaysIntoIt()
        {
            Loaded.Ensure();
            Vector3 at = new Vector3(2200f, 0f, 0f);
            Action back = Spot(at);
            Action on = Set(Cfg.CoinPouchEnabled, true);
            StoreGui store = StoreGui.instance;
            // A bare trader on a new object, just enough for the store to buy and sell against.
            Trader trader = new GameObject("Haldor_test").AddComponent<Trader>();
            try
            {
                GameObject coins = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Coins"), at, Quaternion.identity);
                coins.SetActive(true);
                // Twenty-five coins lying on the ground.
                coins.GetComponent<ItemDrop>().m_itemData.m_stack = 25;
                // The pouch may not start empty, so every amount below is measured against this
                // value.
                int before = CoinPouch.Amount(Me);

                // Picked up like a real pickup: the coins go to the pouch, not to the grid.
                Assert.True(Me.Pickup(coins, true, false));
                HostSession.Frames(1);

                Assert.Equal(before + 25, CoinPouch.Amount(Me));
                Assert.Equal(0, Me.GetInventory().CountItems("$item_coins"));

                // At the trader: buying 3 resin for 20 is paid from the pouch.
                store.m_trader = trader;
                // Three resin for 20 coins: before + 25 − 20 leaves before + 5 in the pouch.
                store.m_selectedItem = new Trader.TradeItem { m_prefab = ZNetScene.instance.GetPrefab("Resin").GetComponent<ItemDrop>(), m_stack = 3, m_price = 20 };
                store.BuySelectedItem();
                Assert.Equal(3, Me.GetInventory().CountItems("$item_resin"));
                Assert.Equal(before + 5, CoinPouch.Amount(Me));
                // Selling a trinket worth 7 puts the coins into the pouch.
                ItemDrop.ItemData amber = Gear("$item_amber_test", ItemType.Trinket);
                amber.m_shared.m_value = 7;
                Assert.True(Me.GetInventory().AddItem(amber));
                store.SellItem();
                Assert.Equal(0, Me.GetInventory().CountItems("$item_amber_test"));
                // Selling adds 7 to the pouch: before + 5 + 7 = before + 12, and no coins appear
                // in the grid.
                Assert.Equal(before + 12, CoinPouch.Amount(Me));
                Assert.Equal(0, Me.GetInventory().CountItems("$item_coins"));

                // A click on the pouch panel beside the armour panel takes them back out.
                InventoryGui gui = InventoryGui.instance;
                gui.Show(null);
                HostSession.Frames(2);
                // The pouch panel is the "UQ_CoinPouch" child of the player panel; its screen
                // rectangle must exist.
                Assert.True(QolUi.ScreenRect(gui.m_player.Find("UQ_CoinPouch"), out Rect pouch));
                // Clicked 4 px inside its right edge, at the vertical centre.
                GuiLog.Click(new Vector2(pouch.xMax - 4f, pouch.center.y));
                HostSession.Frames(1);
                Assert.Equal(0, CoinPouch.Amount(Me));
                // The whole pouch comes out as coins in the inventory.
                Assert.Equal(before + 12, Me.GetInventory().CountItems("$item_coins"));
            }
            finally { InventoryGui.instance.Hide(); store.m_trader = null; store.m_selectedItem = null; UnityEngine.Object.Destroy(trader.gameObject); CoinPouch.SetAmount(Me, 0); Undo(back, on); }
        }

        // ---- 11. extra slots: rules ----------------------------------------------------------

        [Fact]
        public void SlotItemsLeaveTheGridItsFreeCells()
        {
            Loaded.Ensure();
            Action back = Spot(new Vector3(2300f, 0f, 0f));
            Action on = Set(Cfg.ExtraSlotsEnabled, true);
            try
            {
                Inventory own = Me.GetInventory();
                // Fills every grid cell except the last, each with an item of its own name so
                // nothing stacks.
                for (int i = 0; i < own.GetWidth() * own.GetHeight() - 1; i++)
                    At(own, Gear("$item_rock" + i, ItemType.Material), i % own.GetWidth(), i / own.GetWidth());
                // The helmet sits in slot 0, outside the grid.
                ItemDrop.ItemData helmet = At(own, Gear("$item_helmet_test", ItemType.Helmet), 0, own.GetHeight());
                helmet.m_customData[ExtraSlots.TagKey] = "0";

                // The helmet's cell is not a grid cell, so exactly one free cell remains and wood
                // can still be added.
                Assert.True(own.HaveEmptySlot());
                Assert.Equal(1, own.GetEmptySlots());
                Assert.True(own.CanAddItem(Stack("Wood", 1)));
            }
            finally { Undo(back, on); }
        }

        [Fact]
        public void DroppingASlotItemOnAGridItemSwapsOnlyWhatFitsTheSlot()
        {
            Loaded.Ensure();
            Action back = Spot(new Vector3(2400f, 0f, 0f));
            Action on = Set(Cfg.ExtraSlotsEnabled, true);
            InventoryGui gui = InventoryGui.instance;
            try
            {
                Inventory own = Me.GetInventory();
                gui.Show(null);
                HostSession.Frames(1);
                InventoryGrid grid = gui.m_playerGrid;
                ItemDrop.ItemData helmet = At(own, Gear("$item_helmet_a", ItemType.Helmet), 0, own.GetHeight());
                helmet.m_customData[ExtraSlots.TagKey] = "0";
                ItemDrop.ItemData wood = At(own, Stack("Wood", 3), 1, 1);
                ItemDrop.ItemData other = At(own, Gear("$item_helmet_b", ItemType.Helmet), 2, 1);
                MessageHud.instance.m_shown.Clear();

                // Onto wood: refused, nothing moves.
                gui.SetupDragItem(helmet, own, 1);
                // The helmet is dropped from its slot onto the wood.
                gui.OnSelectedItem(grid, wood, wood.m_gridPos);
                Assert.Equal(new Vector2i(0, own.GetHeight()), helmet.m_gridPos);
                Assert.Equal(new Vector2i(1, 1), wood.m_gridPos);
                // Wood cannot go into a helmet slot, so nothing moves and the wrong-slot message
                // is shown.
                Assert.True(Said("es_wrong"));

                // Onto another helmet: the two swap, and the new one is worn.
                gui.SetupDragItem(helmet, own, 1);
                // The helmet is dropped from its slot onto another helmet in the grid.
                gui.OnSelectedItem(grid, other, other.m_gridPos);
                Assert.Equal(new Vector2i(2, 1), helmet.m_gridPos);
                Assert.Equal(new Vector2i(0, own.GetHeight()), other.m_gridPos);
                // The slot's tag moves to the new helmet and is removed from the old one.
                Assert.Equal("0", other.m_customData[ExtraSlots.TagKey]);
                Assert.False(helmet.m_customData.ContainsKey(ExtraSlots.TagKey));
                // The helmet now in the slot is the one worn.
                Assert.True(other.m_equipped);
            }
            finally { gui.Hide(); Undo(back, on); }
        }

        [Fact]
        public void QuickSlotWithAModifierNeedsTheModifierAndAnEmptyCellDoesNothing()
        {
            Loaded.Ensure();
            Action back = Spot(new Vector3(2500f, 0f, 0f));
            // The modifier is given as a key name.
            Action[] set = { Set(Cfg.ExtraSlotsEnabled, true), Set(Cfg.ExtraSlotsQuick, true), Set(Cfg.ExtraSlotsModifier, "LeftAlt") };
            try
            {
                Inventory own = Me.GetInventory();
                ItemDrop.ItemData food = Gear("$item_food_test", ItemType.Consumable, 5, 10);
                // Tagged as slot 10, the slot of the second quick key, and placed at that slot's
                // cell.
                food.m_customData[ExtraSlots.TagKey] = "10";
                At(own, food, 10 % own.GetWidth(), own.GetHeight() + 10 / own.GetWidth());
                HostSession.Frames(1);

                // Without the modifier the key does nothing: the stack stays at 5.
                Press(Cfg.ExtraSlotsKey2.Value, 3);
                Assert.Equal(5, food.m_stack);
                // The first key's slot, 9, is empty, and pressing it changes nothing.
                Press(Cfg.ExtraSlotsKey1.Value, 3);
                Assert.Equal(5, food.m_stack);

                // Left Alt is held, so the second key now eats one: 5 becomes 4.
                Input.PressKey(KeyCode.LeftAlt);
                Press(Cfg.ExtraSlotsKey2.Value, 3);
                Assert.Equal(4, food.m_stack);
            }
            finally { Undo(back, set[0], set[1], set[2]); }
        }

        [Fact]
        public void EquippingFromTheGridMovesTheItemIntoItsSlot()
        {
            Loaded.Ensure();
            Action back = Spot(new Vector3(2600f, 0f, 0f));
            Action[] set = { Set(Cfg.ExtraSlotsEnabled, true), Set(Cfg.ExtraSlotsAutoSlot, true) };
            try
            {
                Inventory own = Me.GetInventory();
                // The legs start in an ordinary grid cell at (4,2).
                ItemDrop.ItemData legs = At(own, Gear("$item_legs_test", ItemType.Legs), 4, 2);
                HostSession.Frames(1);

                // Equipped the way a use from the grid equips it.
                Me.UseItem(own, legs, true);

                Assert.True(legs.m_equipped);
                // The legs' slot is index 2, the cell at x 2 in the first row past the grid.
                Assert.Equal(new Vector2i(2, own.GetHeight()), legs.m_gridPos);
                Assert.Equal("2", legs.m_customData[ExtraSlots.TagKey]);
            }
            finally { Undo(back, set[0], set[1]); }
        }

        [Fact]
        public void TakingBackAGravePutsSlotItemsIntoTheirSlots()
        {
            Loaded.Ensure();
            Vector3 at = new Vector3(2700f, 0f, 0f);
            Action back = Spot(at);
            Action on = Set(Cfg.ExtraSlotsEnabled, true);
            TombStone grave = null;
            try
            {
                Inventory own = Me.GetInventory();
                // The helmet is in slot 0 and three wood in the grid; both go to the grave.
                ItemDrop.ItemData helmet = At(own, Gear("$item_helmet_test", ItemType.Helmet), 0, own.GetHeight());
                helmet.m_customData[ExtraSlots.TagKey] = "0";
                At(own, Stack("Wood", 3), 1, 1);
                HostSession.Frames(1);

                Me.CreateTombStone();
                // The new grave is the one within 1 m of the spot (a squared distance under 1).
                foreach (TombStone t in UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
                    if ((t.transform.position - at).sqrMagnitude < 1f) grave = t;
                Assert.NotNull(grave);
                // The helmet has left the inventory for the grave.
                Assert.False(own.ContainsItem(helmet));

                // The owner uses the grave: everything comes back and the grave goes.
                Loaded.MovePlayer(at + new Vector3(0f, 0f, -2f));
                // The grave is used from 2 m away, by its owner.
                Loaded.Use(grave);
                // Compared with == so that a destroyed grave counts as gone.
                Assert.True(grave == null);

                // The helmet goes back into its slot cell and is worn again.
                Assert.Equal(new Vector2i(0, own.GetHeight()), helmet.m_gridPos);
                Assert.True(own.ContainsItem(helmet));
                Assert.True(helmet.m_equipped);
                Assert.Equal(3, own.CountItems("$item_wood"));
            }
            finally { Gone(grave); Undo(back, on); }
        }

        [Fact]
        public void ExtraRowsGrowTheInventoryAndShrinkOnlyAsRowsEmpty()
        {
            Loaded.Ensure();
            Action back = Spot(new Vector3(2800f, 0f, 0f));
            Inventory own = Me.GetInventory();
            // The game's own height, before any extra rows are added.
            int game = own.GetHeight();
            Action rows = Set(Cfg.ExtraInventoryRows, 2);
            try
            {
                // Thirty frames for the new rows to be added.
                HostSession.Frames(30);
                Assert.Equal(game + 2, own.GetHeight());

                // A full grid: the last row's item has nowhere to go, so that row stays.
                for (int i = 0; i < own.GetWidth() * own.GetHeight(); i++)
                    At(own, Gear("$item_rock" + i, ItemType.Material), i % own.GetWidth(), i / own.GetWidth());
                // Asking for no extra rows while the grid is full.
                Cfg.ExtraInventoryRows.Entry.BoxedValue = 0;
                HostSession.Frames(30);
                // The items in the extra rows have nowhere to go, so the height stays at game + 2.
                Assert.Equal(game + 2, own.GetHeight());

                // With room above, the rows empty into it and go.
                own.RemoveAll();
                // One wood in the last extra row, at y = game + 1, with the rest of the grid
                // empty.
                ItemDrop.ItemData low = At(own, Stack("Wood", 1), 3, game + 1);
                HostSession.Frames(30);
                // The wood moves up into the game's rows, and then the extra rows go.
                Assert.Equal(game, own.GetHeight());
                Assert.True(low.m_gridPos.y < game);
            }
            finally { Undo(back, rows); HostSession.Frames(30); }
        }

        // ---- 14. item drawers -----------------------------------------------------------------

        [Fact]
        public void ADrawerRefusesASecondKindOfItem()
        {
            Loaded.Ensure();
            Vector3 at = new Vector3(2900f, 0f, 0f);
            Action back = Spot(at);
            Action on = Set(Cfg.DrawersOn, true);
            GameObject drawer = null;
            InventoryGui gui = InventoryGui.instance;
            try
            {
                // Two hundred frames pass before the drawer prefab is looked up by name.
                HostSession.Frames(200);
                GameObject prefab = ZNetScene.instance.GetPrefab("Cynotix_UQ_Drawer_Wood");
                Assert.NotNull(prefab);
                drawer = UnityEngine.Object.Instantiate(prefab, at + Vector3.right * 2f, Quaternion.identity);
                drawer.SetActive(true);
                HostSession.Frames(2);
                Inventory box = drawer.GetComponent<Container>().GetInventory();
                // The first kind put in, stone, is what the drawer holds from now on.
                Assert.True(box.AddItem(Stack("Stone", 5)));
                // Its front shows the count in the game's font (redrawn every 0.25 s).
                HostSession.Frames(15);
                // The front shows 5, the stone count.
                Assert.Equal("5", drawer.GetComponentInChildren<TMPro.TextMeshPro>().text);
                Inventory own = Me.GetInventory();
                ItemDrop.ItemData wood = At(own, Stack("Wood", 3), 0, 1);
                // A second kind is refused by CanAddItem.
                Assert.False(box.CanAddItem(wood));

                // Opened as the use key opens it, then the wood picked up and dropped on a free cell of the drawer's grid.
                Loaded.Use(drawer.transform);
                HostSession.Frames(1);
                // Picks up the wood from its cell in the player's grid.
                Loaded.ClickCell(gui.m_playerGrid, wood.m_gridPos, KeyCode.Mouse0);
                // Drops it on the last cell of the drawer's first row, which is free.
                Loaded.ClickCell(gui.m_containerGrid, new Vector2i(box.GetWidth() - 1, 0), KeyCode.Mouse0);

                // The drop is refused: the drawer holds no wood and the player keeps it.
                Assert.Equal(0, box.CountItems("$item_wood"));
                Assert.True(own.ContainsItem(wood));
                // Stone is still accepted.
                Assert.True(box.CanAddItem(Stack("Stone", 1)));
            }
            finally { gui.Hide(); Loaded.Gone(drawer); Undo(back, on); }
        }

        // ---- 13. auto-pickup modes ------------------------------------------------------------

        [Fact]
        public void AutoPickupKeyCyclesToOnlyKnownItemsWhichPicksUpOnlyWhatIsCarried()
        {
            Loaded.Ensure();
            Vector3 at = new Vector3(3000f, 0f, 0f);
            Action back = Spot(at);
            Action on = Set(Cfg.AutoPickupModes, true);
            ItemDrop wood = null, stone = null;
            try
            {
                // Auto-pickup starts on, so the first press moves it to the next mode.
                Player.m_enableAutoPickup = true;
                MessageHud.instance.m_shown.Clear();
                // The first press moves to the only-known mode, and auto-pickup stays on.
                Press(KeyCode.V);
                Assert.True(AutoPickupModes.OnlyKnown);
                Assert.True(Player.m_enableAutoPickup);
                Assert.True(Said("ap_known"));

                // One carried stone makes stone a known item; wood is not carried.
                Me.GetInventory().AddItem(Stack("Stone", 1));
                wood = ItemDrop.DropItem(Stack("Wood", 3), 3, at + Vector3.right, Quaternion.identity);
                stone = ItemDrop.DropItem(Stack("Stone", 2), 2, at + Vector3.left, Quaternion.identity);
                // Forty frames for pickup to run on the two drops.
                HostSession.Frames(40);
                // Only stone is picked up, 1 + 2 = 3; the wood drop still lies on the ground.
                Assert.Equal(3, Me.GetInventory().CountItems("$item_stone"));
                Assert.Equal(0, Me.GetInventory().CountItems("$item_wood"));
                Assert.True(wood != null);

                Press(KeyCode.V);
                // The next press turns pickup off, and the press after that turns it back on in
                // the normal mode.
                Assert.False(Player.m_enableAutoPickup);
                Press(KeyCode.V);
                Assert.True(Player.m_enableAutoPickup);
                Assert.False(AutoPickupModes.OnlyKnown);
            }
            finally
            {
                // These statics are put back directly, since a test failing part way could leave
                // any mode set.
                AutoPickupModes.OnlyKnown = false;
                Player.m_enableAutoPickup = true;
                Gone(wood, stone);
                Undo(back, on);
            }
        }

        // ---- 9. unloading a cart -----------------------------------------------------------------

        [Fact]
        public void SendButtonOfAnOpenCartUnloadsIntoChestsThatHoldTheItems()
        {
            Loaded.Ensure();
            Vector3 at = new Vector3(3100f, 0f, 0f);
            Action back = Spot(at);
            Action on = Set(Cfg.CartUnload, true);
            Container cart = Chest(at + Vector3.right * 2f);
            Container chest = Chest(at + Vector3.left * 3f);
            InventoryGui gui = InventoryGui.instance;
            try
            {
                // A wagon component added to a chest, so the chest stands in for a cart.
                cart.m_wagon = cart.gameObject.AddComponent<Vagon>();
                HostSession.Frames(1);
                // The cart holds six stone and two wood; the chest nearby holds one stone, so it
                // accepts stone.
                cart.GetInventory().AddItem(Stack("Stone", 6));
                cart.GetInventory().AddItem(Stack("Wood", 2));
                chest.GetInventory().AddItem(Stack("Stone", 1));
                // Opens the cart in the inventory panel.
                gui.Show(cart, 1);
                // Thirty frames for the send button to be built beside the cart.
                HostSession.Frames(30);

                // The send button is the copy of the armour panel beside the open cart.
                Assert.True(QolUi.ScreenRect(gui.m_player.Find("UQ_Unload"), out Rect send));
                // Clicked 4 px inside its right edge, at the vertical centre.
                GuiLog.Click(new Vector2(send.xMax - 4f, send.center.y));
                HostSession.Frames(2);

                // All six stones go to the chest, 1 + 6 = 7; the wood stays in the cart because no
                // chest holds wood.
                Assert.Equal(7, chest.GetInventory().CountItems("$item_stone"));
                Assert.Equal(0, cart.GetInventory().CountItems("$item_stone"));
                Assert.Equal(2, cart.GetInventory().CountItems("$item_wood"));
            }
            finally
            {
                gui.Hide();
                Gone(cart, chest);
                Undo(back, on);
            }
        }

        // ---- 15. stackable chests -----------------------------------------------------------------

        [Fact]
        public void StackableChestsLetAChestCarryPiecesAndGiveItBackWhenTurnedOff()
        {
            Loaded.Ensure();
            Vector3 at = new Vector3(3200f, 0f, 0f);
            Action back = Spot(at);
            Container chest = Chest(at + Vector3.right * 2f);
            Action on = null;
            try
            {
                WearNTear wear = chest.GetComponent<WearNTear>();
                // By default the chest does not support pieces placed on it.
                Assert.False(wear.m_supports);

                // One frame after the setting is turned on, the chest supports pieces.
                on = Set(Cfg.StackableChests, true);
                HostSession.Frames(1);
                Assert.True(wear.m_supports);

                // Runs the undo now and clears it, so the finally does not run it a second time.
                on();
                on = null;
                HostSession.Frames(1);
                // Turning the setting off takes the support away again.
                Assert.False(wear.m_supports);
            }
            finally { if (on != null) on(); Gone(chest); Undo(back); }
        }

        [Fact]
        public void PouchCoinsGoToTheGraveUnlessKeptOnDeath()
        {
            Loaded.Ensure();
            Vector3 at = new Vector3(3300f, 0f, 0f);
            Action back = Spot(at);
            Action on = Set(Cfg.CoinPouchEnabled, true);
            Action keep = Set(Cfg.CoinPouchKeepOnDeath, true);
            List<TombStone> graves = new List<TombStone>();
            try
            {
                // Kept: the pouch still holds them after the grave is made.
                CoinPouch.SetAmount(Me, 40);
                // Each grave is made with a wood carried as well.
                Me.GetInventory().AddItem(Stack("Wood", 1));
                Me.CreateTombStone();
                // Kept on death: the pouch still holds all 40.
                Assert.Equal(40, CoinPouch.Amount(Me));

                // Not kept: they go with everything else.
                keep();
                // Cleared so the finally does not run the undo a second time.
                keep = null;
                Me.GetInventory().AddItem(Stack("Wood", 1));
                Me.CreateTombStone();
                // Not kept: the pouch is emptied when the grave is made.
                Assert.Equal(0, CoinPouch.Amount(Me));
                int inGraves = 0;
                foreach (TombStone t in UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
                {
                    // Only the graves within 1 m of the spot are counted, and all of them are
                    // remembered so the finally removes them.
                    if ((t.transform.position - at).sqrMagnitude > 1f) continue;
                    graves.Add(t);
                    // Coins are summed over every grave found: the first grave holds none, since
                    // its coins were kept.
                    inGraves += t.GetComponent<Container>().GetInventory().CountItems("$item_coins");
                }
                // All 40 coins from the pouch are in the graves.
                Assert.Equal(40, inGraves);
            }
            finally { CoinPouch.SetAmount(Me, 0); if (keep != null) keep(); Gone(graves.ToArray()); Undo(back, on); }
        }
    }
}
