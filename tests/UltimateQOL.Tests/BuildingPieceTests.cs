/*
 * Runs the mod's building features inside a live host game and checks what they do: kept roof
 * answers, ward sanctuaries, the sign editor, the build camera, the build menu's layout file,
 * "added by" lines, the station panel, armor stand swaps, the Ultimate Stone and the list of
 * refused players. Tests change settings through Set and pass the returned restore actions to Undo
 * in their finally blocks, where Loaded.Gone also removes the objects they made. Objects come from
 * Prefab, which builds a networked GameObject under HostSession.Prefabs, and from Place, which
 * puts an active copy into the world. Time moves only through HostSession.Frames, so each assert
 * depends on the frames run before it. Settings, ObjectDB items and the PieceManager list are
 * shared between tests, so each test removes what it added there.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Host;
using UnityEngine;
using Xunit;

namespace UltimateQOL.Tests
{
    // The building area, second part: big bases, signs, armor stands, the whitelist refusal list.
    public sealed class BuildingPieceTests
    {
        // ---- helpers ----------------------------------------------------------------------

        static Player Me => Player.m_localPlayer;

        // Sets a setting the way the file or the panel does; the returned action puts it back.
        static Action Set(Setting s, object v)
        {
            // The old value is read before the write, so the returned action restores the value
            // the setting had when Set was called, not its default.
            object was = s.Entry.BoxedValue;
            s.Entry.BoxedValue = v;
            return () => s.Entry.BoxedValue = was;
        }

        /// <summary>
        /// Runs the restore actions in reverse order. If two entries touch the same setting, the
        /// earliest saved value is written last and wins. The closing frame gives the game one
        /// update with the restored settings.
        /// </summary>
        static void Undo(params Action[] all)
        {
            for (int i = all.Length - 1; i >= 0; i--) all[i]();
            HostSession.Frames(1);
        }

        // A networked prefab of the test's own, kept inactive under the host's prefab holder.
        static GameObject Prefab(string name, params Type[] parts)
        {
            // The object is parented under the host's prefab holder, so it sits apart from the
            // placed copies that Place makes.
            GameObject go = new GameObject(name);
            go.transform.SetParent(HostSession.Prefabs.transform);
            // ZNetView is added before any requested part, then each type in parts is added in the
            // order given.
            go.AddComponent<ZNetView>();
            foreach (Type t in parts) go.AddComponent(t);
            return go;
        }

        static GameObject Place(GameObject prefab, Vector3 at)
        {
            // Instantiate is given no parent, so the copy lands at the scene root with the
            // prefab's components and the given position.
            GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            // The copy is switched on explicitly, so it is active however the prefab itself was
            // set.
            go.SetActive(true);
            return go;
        }

        // ---- 4. big-base performance ---------------------------------------------------------

        [Fact]
        public void BigBase_RoofAnswerKeptUntilAPieceIsPlacedNearby_OffAsksEachTime_ScenePassSkipped()
        {
            Loaded.Ensure();
            GameObject prefab = Prefab("uq_bigbase_wall", typeof(Piece), typeof(WearNTear));
            Vector3 at = new Vector3(6f, 0f, -6f);
            GameObject wall = Place(prefab, at);
            List<Piece> found = new List<Piece>();
            GameObject roof = null;
            // The setting is turned on after the wall is placed and before the first roof
            // question, so the first answer is the one that gets kept.
            Action[] undo = { Set(Cfg.BuildBigBase, true) };
            try
            {
                WearNTear w = wall.GetComponent<WearNTear>();
                // Nothing stands above the wall yet, so the first answer is no roof, and with the
                // setting on that answer is kept.
                Assert.False(w.HaveRoof());
                // A piece above that the game has not placed yet leaves the kept answer standing.
                roof = Place(prefab, at + new Vector3(0f, 3f, 0f));
                Assert.False(w.HaveRoof());
                // The copy is removed and the variable cleared, so the finally block does not pass
                // the removed object again.
                Loaded.Gone(roof);
                roof = null;

                // Placing through the player counts as a piece placed nearby. It drops the kept
                // answer, so the next question sees the new piece 3 m above and answers true.
                Me.PlacePiece(prefab.GetComponent<Piece>(), at + new Vector3(0f, 3f, 0f), Quaternion.identity, false);
                // Collects the placed piece within 0.5 m of its spot, so the finally block can
                // remove it.
                Piece.GetAllPiecesInRadius(at + new Vector3(0f, 3f, 0f), 0.5f, found);
                Assert.NotEmpty(found);
                Assert.True(w.HaveRoof());

                // Off: every question is answered afresh.
                Cfg.BuildBigBase.Entry.BoxedValue = false;
                // With the setting off, the roof piece is removed and the next question is
                // answered afresh, giving false at once.
                Loaded.Gone(found.ToArray());
                Assert.False(w.HaveRoof());

                // On, the scene's pass is skipped while nothing it rests on changed: an object gone without its ZDO
                // comes back only at the next full pass, half a second on.
                GameObject chest = Place(ZNetScene.instance.GetPrefab("piece_chest_wood"), at + new Vector3(3f, 0f, 0f));
                ZDO zdo = chest.GetComponent<ZNetView>().GetZDO();
                // The setting goes back on only after the chest exists, with one frame so the
                // scene's pass sees nothing changed.
                Cfg.BuildBigBase.Entry.BoxedValue = true;
                HostSession.Frames(1);
                // Only the GameObject is destroyed and the ZDO stays. Two frames later no instance
                // exists; after 30 more the full pass has rebuilt one from the ZDO.
                UnityEngine.Object.Destroy(chest);
                HostSession.Frames(2);
                Assert.Null(ZNetScene.instance.FindInstance(zdo));
                HostSession.Frames(30);
                ZNetView back = ZNetScene.instance.FindInstance(zdo);
                Assert.NotNull(back);
                Loaded.Gone(back);
            }
            finally { Undo(undo); Loaded.Gone(found.ToArray()); Loaded.Gone(roof, wall, prefab); }
        }

        // ---- 13. sanctuary -------------------------------------------------------------------

        // The local player's ward with a bed and a workbench inside, the ward switched on by Use.
        static PrivateArea WardWithBase(Vector3 at, List<GameObject> made)
        {
            // The test makes its own ward, bed and workbench prefabs, so no stock pieces are
            // needed.
            GameObject ward = Prefab("guard_stone_uq2", typeof(Piece), typeof(PrivateArea));
            GameObject bed = Prefab("bed_uq", typeof(Piece), typeof(Bed));
            GameObject bench = Prefab("piece_workbench_uq", typeof(Piece), typeof(CraftingStation));
            // The bench is given the game's workbench station name, because the prefab's own name
            // is a test name.
            bench.GetComponent<CraftingStation>().m_name = "$piece_workbench";
            // The prefabs go into the made list too, so the finally block removes them with the
            // placed copies.
            made.AddRange(new[] { ward, bed, bench });
            GameObject w = Place(ward, at);
            // The ward is marked as built by the local player, which makes it that player's ward
            // before Interact switches it on.
            w.GetComponent<Piece>().SetCreator(Me.GetPlayerID());
            made.Add(w);
            made.Add(Place(bed, at + new Vector3(2f, 0f, 0f)));
            made.Add(Place(bench, at + new Vector3(-2f, 0f, 0f)));
            PrivateArea area = w.GetComponent<PrivateArea>();
            // Interact by the owner toggles the ward on, and the assert checks that the use was
            // accepted.
            Assert.True(area.Interact(Me, false, false));
            return area;
        }

        [Fact]
        public void Sanctuary_BedAndBenchForTheMinutes_ShieldTheOwnerAndLockPvp_LosingTheBedEndsIt()
        {
            Loaded.Ensure();
            Vector3 at = new Vector3(8f, 0f, 8f);
            // The sanctuary needs one minute of world time: one minute under a ward with both a
            // bed and a bench.
            Action[] undo = { Set(Cfg.WardSystem, true), Set(Cfg.WardSanctuary, true), Set(Cfg.WardSanctuaryMinutes, 1) };
            List<GameObject> made = new List<GameObject>();
            GameObject boar = null;
            try
            {
                // The player stands 1 m from the ward's spot before it is built, so the player is
                // inside the ward from the start.
                Loaded.MovePlayer(at + new Vector3(0f, 0f, 1f));
                WardWithBase(at, made);
                boar = Place(ZNetScene.instance.GetPrefab("Boar"), at + new Vector3(0f, 0f, 3f));
                HitData hit = new HitData();
                hit.m_damage.m_blunt = 4f;
                // The hit counts as coming from the boar, so the shield is tested against a
                // creature's hit.
                hit.SetAttacker(boar.GetComponent<Character>());
                HostSession.Frames(1);
                Assert.True(Me.CanSwitchPVP());
                float full = Me.GetHealth();
                Me.Damage(hit);
                // Before the sanctuary starts, the 4 blunt damage lands in full. The check
                // compares to 3 decimals, and health is then reset for the next hit.
                Assert.Equal(full - 4f, Me.GetHealth(), 3);
                Me.SetHealth(full);

                // Not before the minutes have passed on the world clock.
                HostSession.Frames(6 * 50);
                // 300 frames pass without moving the world clock, so there is still no sanctuary.
                Assert.False(WardSystem.InSanctuary(Me.transform.position));
                // 120 seconds is added to the network time, past the one-minute setting. The
                // frames after it let the ward's next check see the new time.
                ZNet.instance.m_netTime += 120.0;
                HostSession.Frames(6 * 50 + 60);
                Assert.True(WardSystem.InSanctuary(Me.transform.position));
                // Inside the sanctuary the owner cannot switch PvP, and the same 4-damage hit
                // leaves health at full.
                Assert.False(Me.CanSwitchPVP());
                Me.Damage(hit);
                Assert.Equal(full, Me.GetHealth(), 3);

                // The bed goes: at the next check the ward is a plain ward again.
                Loaded.Gone(made.Find(g => g.name.StartsWith("bed_uq(")));
                // Another minute on the clock plus frames reaches the next check, which finds no
                // bed and ends the sanctuary.
                ZNet.instance.m_netTime += 60.0;
                HostSession.Frames(6 * 50 + 60);
                Assert.False(WardSystem.InSanctuary(Me.transform.position));
                Assert.True(Me.CanSwitchPVP());
            }
            finally
            {
                Undo(undo);
                // The player is moved back only if one still exists.
                if (Me != null) Loaded.MovePlayer(Vector3.zero);
                Loaded.Gone(boar);
                Loaded.Gone(made.ToArray());
            }
        }

        // ---- 14. sign styles -------------------------------------------------------------------

        [Fact]
        public void SignEditor_UseOpensIt_TypedTextAndBoldSavedCutToTheLimit()
        {
            Loaded.Ensure();
            GameObject prefab = Prefab("uq_sign", typeof(Sign));
            GameObject go = Place(prefab, new Vector3(1f, 0f, 1f));
            // The limit of 5 characters is what cuts the typed text later: "Hello world" keeps
            // only "Hello".
            Action[] undo = { Set(Cfg.SignStylesEnabled, true), Set(Cfg.SignMaxChars, 5) };
            try
            {
                Sign sign = go.GetComponent<Sign>();
                Loaded.Use(sign);
                Assert.True(SignEditor.IsOpen);
                // With styles on, using the sign opens the mod's editor and not the game's text
                // prompt.
                Assert.False(TextInput.IsVisible());
                HostSession.Frames(1);
                // Its labels are English, no key names.
                Assert.DoesNotContain(GuiLog.Controls, c => c.Kind == "Label" && c.Text.StartsWith("sg_"));

                // Types into the editor's field by its control id, then presses buttons by their
                // translated labels, one frame apart.
                GuiLog.Type("sg_text", "Hello world");
                GuiLog.Press(Translation.T("sg_bold"));
                HostSession.Frames(1);
                GuiLog.Press(Translation.T("sg_save"));
                HostSession.Frames(1);

                Assert.False(SignEditor.IsOpen);
                Assert.Equal("Hello", sign.GetText());
                // The style is stored as a string in the sign's ZDO under the mod's key. Parse
                // turns it back into a look whose flags must include the bold bit.
                SignLook look = SignLook.Parse(go.GetComponent<ZNetView>().GetZDO().GetString(SignStyles.DataKey, ""));
                Assert.NotNull(look);
                Assert.Equal(SignLook.FBold, look.Flags & SignLook.FBold);
            }
            finally
            {
                // If an assert failed while the editor was open, Escape closes it before the
                // settings are restored.
                if (SignEditor.IsOpen) { Input.PressKey(KeyCode.Escape); HostSession.Frames(1); }
                Undo(undo);
                Loaded.Gone(go, prefab);
            }
        }

        [Fact]
        public void SignEditor_OffOrCancelled_TheGamesPromptAndNoLook()
        {
            Loaded.Ensure();
            GameObject prefab = Prefab("uq_sign_off", typeof(Sign));
            GameObject go = Place(prefab, new Vector3(-1f, 0f, 1f));
            // The test starts with styles off, so the game's own sign prompt is expected.
            Action[] undo = { Set(Cfg.SignStylesEnabled, false) };
            try
            {
                Sign sign = go.GetComponent<Sign>();
                Loaded.Use(sign);
                Assert.False(SignEditor.IsOpen);
                Assert.True(TextInput.IsVisible());
                // The game's prompt is hidden by hand, because the test does not type into it.
                TextInput.instance.Hide();

                // Now on, the editor opens. Cancel must leave the sign's default text and write no
                // style string, so GetString falls back to its empty default.
                Cfg.SignStylesEnabled.Entry.BoxedValue = true;
                Loaded.Use(sign);
                GuiLog.Type("sg_text", "Nope");
                GuiLog.Press(Translation.T("sg_cancel"));
                HostSession.Frames(1);
                Assert.False(SignEditor.IsOpen);
                Assert.Equal(sign.m_defaultText, sign.GetText());
                Assert.Equal("", go.GetComponent<ZNetView>().GetZDO().GetString(SignStyles.DataKey, ""));
            }
            finally
            {
                TextInput.instance.Hide();
                if (SignEditor.IsOpen) { Input.PressKey(KeyCode.Escape); HostSession.Frames(1); }
                Undo(undo);
                Loaded.Gone(go, prefab);
            }
        }

        // ---- 5. build camera -------------------------------------------------------------------

        [Fact]
        public void BuildCam_KeyWithHammerAtABench_FreeCamera_EnemyEndsIt_ThenCooldown_AFarPlayerIsAnsweredAlone()
        {
            Loaded.Ensure();
            // Opening the camera needs no sanctuary and uses the F8 key. After it ends, a
            // 10-second cooldown applies, and combat sets a 5-second lock.
            Action[] undo =
            {
                Set(Cfg.BuildCamEnabled, true), Set(Cfg.BuildCamRequireSanct, false), Set(Cfg.BuildCamKey, "F8"),
                Set(Cfg.BuildCamCooldown, 10), Set(Cfg.BuildCamCombatSeconds, 5)
            };
            GameObject bench = Prefab("piece_workbench_uq5", typeof(Piece), typeof(CraftingStation));
            bench.GetComponent<CraftingStation>().m_name = "$piece_workbench";
            GameObject placed = null;
            // An empty object holds the PieceTable. The cloned hammer is made a tool whose only
            // build piece is the test bench.
            GameObject tableGo = new GameObject("Hammer");
            tableGo.transform.SetParent(HostSession.Prefabs.transform);
            GameObject hammerPrefab = HostSession.Item("uq_hammer", "$item_hammer", 1, 1f);
            ItemDrop.ItemData hammer = hammerPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
            hammer.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            hammer.m_shared.m_buildPieces = tableGo.AddComponent<PieceTable>();
            hammer.m_shared.m_buildPieces.m_pieces.Add(bench);
            GameObject boar = null;
            ZNetPeer far = null;
            try
            {
                // The hammer must be both in the inventory and equipped for the key to count as
                // hammer in hand.
                Me.GetInventory().AddItem(hammer);
                Me.EquipItem(hammer);
                // A hit taken in an earlier test may still hold the combat lock: wait it out.
                HostSession.Frames(260);
                // The bench's ghost before the player is no bench.
                Input.PressKey(KeyCode.F8);
                HostSession.Frames(1);
                Assert.False(BuildCam.Active);
                // The bench is placed about 2.8 m from the origin, and the next F8 opens the
                // camera.
                placed = Place(bench, new Vector3(2f, 0f, -2f));
                HostSession.Frames(1);
                // Old messages are cleared, so the Contains checks below only see what this press
                // and the boar produce.
                MessageHud.instance.m_shown.Clear();
                Input.PressKey(KeyCode.F8);
                HostSession.Frames(1);
                Assert.True(BuildCam.Active);
                Assert.True(GameCamera.instance.m_freeFly);
                Assert.Contains(Translation.T("bc_on", "F8"), MessageHud.instance.m_shown);

                boar = Place(ZNetScene.instance.GetPrefab("Boar"), new Vector3(5f, 0f, 5f));
                // The boar is set to a monster faction so it counts as an enemy. Thirty frames
                // later its presence has closed the camera and turned free flight off.
                boar.GetComponent<Character>().m_faction = Character.Faction.ForestMonsters;
                HostSession.Frames(30);
                Assert.False(BuildCam.Active);
                Assert.False(GameCamera.instance.m_freeFly);
                Assert.Contains(Translation.T("bc_exit_enemy"), MessageHud.instance.m_shown);

                Loaded.Gone(boar);
                // Right after the enemy exit, a new press is refused with the wait message instead
                // of opening the camera.
                Input.PressKey(KeyCode.F8);
                HostSession.Frames(1);
                Assert.False(BuildCam.Active);
                Assert.Contains(Translation.T("bc_why_wait"), MessageHud.instance.m_shown);

                // A player far from any bench asks for it: the refusal goes to that player's game, not the host's.
                far = Knock("uq-bcfar", "Farin", 7151);
                // The far player's reference point is set to (500, 0, 500), far from the bench
                // near the origin.
                far.m_refPos = new Vector3(500f, 0f, 500f);
                ZPackage ask = new ZPackage();
                ask.Write(true);
                // The request is sent as if from the far player to the host. Capture gathers the
                // answers sent to RpcAns meanwhile, and Single requires exactly one.
                ZPackage answer = Assert.Single(Loaded.Capture(BuildCam.RpcAns, () => ZRoutedRpc.instance.InvokeRoutedRPCAs(far.m_uid, ZNet.GetUID(), BuildCam.RpcReq, ask)));
                Assert.False(answer.ReadBool());
                // The answer holds false and the untranslated reason key, so the text is chosen by
                // the asking game.
                Assert.Equal("bc_why_bench", answer.ReadString());
                MessageHud.instance.m_shown.Clear();
                // The package is rewound so the same request can be read again from its start.
                ask.SetPos(0);
                ZRoutedRpc.instance.InvokeRoutedRPCAs(far.m_uid, ZNet.GetUID(), BuildCam.RpcReq, ask);
                HostSession.Frames(1);
                // The host's own message list gets no copy of the refusal meant for the far
                // player.
                Assert.DoesNotContain(Translation.T("bc_why_bench"), MessageHud.instance.m_shown);
            }
            finally
            {
                // The fake peer is dropped first, then the camera is closed if it is still on,
                // then the hammer, settings and objects are put back.
                if (far != null) ZNet.instance.Disconnect(far);
                if (BuildCam.Active) { Input.PressKey(KeyCode.F8); HostSession.Frames(1); }
                Me.UnequipItem(hammer);
                Undo(undo);
                Loaded.Gone(boar, placed, bench, hammerPrefab, tableGo);
            }
        }

        // ---- 7. build-menu layout ------------------------------------------------------------

        [Fact]
        public void BuildPanel_OpensWhereTheFileSays_MoveAndResizeDragsSavedToTheFile_OffBackToVanilla()
        {
            Loaded.Ensure();
            string file = System.IO.Path.Combine(ModPaths.Root, "build_panel.txt");
            // The file's earlier content is kept so the finally block can restore it, or delete
            // the file if it did not exist.
            string before = System.IO.File.Exists(file) ? System.IO.File.ReadAllText(file) : null;
            System.IO.Directory.CreateDirectory(ModPaths.Root);
            // The four numbers are an x and y offset from the window's own place, then extra width
            // and height. Here that means 40 right, 30 down and no size change.
            System.IO.File.WriteAllText(file, "40 -30 0 0");
            // The world's build menu window, opened with its button while the world's hammer is in hand.
            RectTransform win = (RectTransform)Hud.instance.m_buildUi.transform.Find("bar/SelectionWindow");
            // The window's place is read before the menu opens, so it is the game's own spot that
            // later positions are measured from.
            Vector2 home = win.anchoredPosition;
            ItemDrop.ItemData hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.Clone();
            Me.GetInventory().AddItem(hammer);
            // Hotbar key 1 takes the hammer from the first cell.
            Input.PressKey(KeyCode.Alpha1);
            HostSession.Frames(1);
            // The right mouse button opens the menu, and two frames let it open and take its
            // layout.
            void MenuButton() { Input.PressKey(KeyCode.Mouse1); HostSession.Frames(2); }
            Vector2 Centre(string part)
            {
                Vector3[] c = new Vector3[4];
                ((RectTransform)win.Find(part)).GetWorldCorners(c);
                // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so the
                // average of corners 0 and 2 is the centre.
                return (c[0] + c[2]) * 0.5f;
            }
            Action[] undo = { Set(Cfg.BuildPanelMove, true), Set(Cfg.BuildPanelResize, true) };
            try
            {
                MenuButton();
                // The menu opens at the offset from the file: home + (40, -30).
                Assert.Equal(home + new Vector2(40f, -30f), win.anchoredPosition);

                // The window's top strip dragged 10 right and 5 up moves it; the end of the drag saves the place.
                HostSession.Drag(Centre("UQOLGrab"), Centre("UQOLGrab") + new Vector2(10f, 5f));
                // (40, -30) plus the drag's (10, 5) is (50, -25). Only the position part of the
                // file changes.
                Assert.Equal(home + new Vector2(50f, -25f), win.anchoredPosition);
                Assert.Equal("50 -25 0 0", System.IO.File.ReadAllText(file));
                // The corner handle lights under the pointer; dragged 30 right and 20 down it grows the window with its
                // top left corner kept, and the end of the drag saves the size.
                ZInput.pointerPosition = Centre("UQOLResizer");
                HostSession.Frames(1);
                // With the pointer resting on the handle for one frame, its image alpha is 0.95.
                Assert.Equal(0.95f, win.Find("UQOLResizer").GetComponent<UnityEngine.UI.Image>().color.a);
                HostSession.Drag(Centre("UQOLResizer"), Centre("UQOLResizer") + new Vector2(30f, -20f));
                // The drag adds 30 to the width and 20 to the height, the downward 20 also
                // counting as growth. The window reaches 730 by 440, and the file's last two
                // numbers become 30 20.
                Assert.Equal(new Vector2(730f, 440f), win.sizeDelta);
                Assert.Equal("50 -25 30 20", System.IO.File.ReadAllText(file));
                // The moved window's buttons still choose: a click on the hammer's second piece, the chest.
                Loaded.PointAtPiece(1);
                Input.PressKey(KeyCode.Mouse0);
                HostSession.Frames(1);
                // Piece index 1 of the world hammer's table is expected to be the wooden chest.
                Assert.Equal("$piece_chestwood", Me.GetSelectedPiece().m_name);

                // Off the piece buttons, the menu button shuts and opens the menu again.
                Cfg.BuildPanelMove.Entry.BoxedValue = false;
                Cfg.BuildPanelResize.Entry.BoxedValue = false;
                // The pointer moves to the screen's corner, away from the piece buttons, so the
                // right button acts as the menu button and not on a piece.
                ZInput.pointerPosition = Vector3.zero;
                HostSession.Frames(1);
                MenuButton();
                MenuButton();
                // With both settings off, closing and reopening puts the window back at the game's
                // home position.
                Assert.Equal(home, win.anchoredPosition);
            }
            finally
            {
                // Out of build mode the menu shuts at the next frame.
                Me.UnequipItem(hammer);
                HostSession.Frames(1);
                Undo(undo);
                if (before != null) System.IO.File.WriteAllText(file, before); else System.IO.File.Delete(file);
            }
        }

        // ---- 7. "added by <mod>" lines --------------------------------------------------------

        [Fact]
        public void AddedBy_ModdedPieceAndItemNameTheirPlugin_TheGamesPieceNone()
        {
            Loaded.Ensure();
            // Another plug-in, loaded by the loader, lists a piece and an item of its own.
            BepInEx.BaseUnityPlugin addons = BepInEx.Bootstrap.Chainloader.LoadPlugin(typeof(TestAddons).Assembly.Location)[0];
            GameObject piece = new GameObject("uq_addon_piece");
            piece.transform.SetParent(HostSession.Prefabs.transform);
            piece.AddComponent<Piece>().m_description = "A test piece";
            GameObject item = HostSession.Item("uq_addon_item", "$uq_addon_item", 1, 1f);
            // Both objects go into the list that the PieceManager namespace declares at the end of
            // this file. The expected line names "Test Addons", the name in TestAddons' plug-in
            // attribute.
            PieceManager.BuildPiece.Added.AddRange(new[] { piece, item });
            GameObject hammer = HostSession.Item("uq_addon_hammer", "$item_hammer", 1, 1f);
            PieceTable table = hammer.AddComponent<PieceTable>();
            GameObject chest = ZNetScene.instance.GetPrefab("piece_chest_wood");
            // Index 0 is the game's chest, index 1 the addon piece and index 2 this mod's demister
            // post. Choose picks them by these indexes.
            table.m_pieces.AddRange(new[] { chest, piece, ZNetScene.instance.GetPrefab(DemisterPostSystem.PrefabName) });
            hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
            hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            // The hammer and item are registered in ObjectDB, so the game can find them as items.
            // The finally block removes them.
            ObjectDB.instance.m_items.AddRange(new[] { hammer, item });
            // The build menu's description of the piece chosen in it, with that hammer in hand.
            TMPro.TMP_Text desc = Hud.instance.m_pieceDescription;
            ItemDrop.ItemData held = hammer.GetComponent<ItemDrop>().m_itemData.Clone();
            Me.GetInventory().AddItem(held);
            // Each hotbar key matches a grid column. A hammer at column 2, for example, is taken
            // with Alpha3.
            Input.PressKey(KeyCode.Alpha1 + held.m_gridPos.x);
            HostSession.Frames(1);
            void Choose(int index) { Loaded.PointAtPiece(index); Input.PressKey(KeyCode.Mouse0); HostSession.Frames(2); }
            // The added line wraps the translated "added by" text in white, with the plug-in's
            // name inside in orange.
            string line = "<color=white>" + Translation.T("build_added_by", "<color=orange>Test Addons</color>") + "</color>";
            Action[] undo = { Set(Cfg.BuildPieceMod, true), Set(Cfg.ItemMod, true) };
            try
            {
                Choose(1);
                // The addon piece shows its own description, a newline, then the line naming Test
                // Addons. The addon item's tooltip ends the same way.
                Assert.Equal("A test piece\n" + line, desc.text);
                string tip = ItemDrop.ItemData.GetTooltip(item.GetComponent<ItemDrop>().m_itemData, 1, false, 0f, -1, false);
                Assert.EndsWith("\n" + line, tip);

                Choose(2);
                // The demister post belongs to this mod, so its line names Ultimate QOL instead.
                Assert.EndsWith("\n" + line.Replace("Test Addons", "Ultimate QOL"), desc.text);
                Choose(0);
                // The game's own chest gets no added line, so its description has no newline at
                // all.
                Assert.DoesNotContain("\n", desc.text);
            }
            finally
            {
                Undo(undo);
                Me.UnequipItem(held);
                Me.GetInventory().RemoveItem(held);
                HostSession.Frames(1);
                ObjectDB.instance.m_items.Remove(hammer);
                ObjectDB.instance.m_items.Remove(item);
                PieceManager.BuildPiece.Added.Clear();
                // The plug-in is removed from the loader's table by the id in its attribute, so
                // later lookups do not find the test plug-in.
                BepInEx.Bootstrap.Chainloader.PluginInfos.Remove("uq.test.addons");
                Loaded.Gone(addons.gameObject, piece, item, hammer);
            }
        }

        // ---- 11. station and device panel --------------------------------------------------

        // Holds the panel key for this frame and uses the object, as the player does.
        static void AltUse(GameObject go)
        {
            // The key is held for a frame before the use, so the use happens while the panel key
            // counts as down.
            Input.PressKey(KeyCode.LeftAlt);
            HostSession.Frames(1);
            Me.Interact(go, false, false);
        }

        [Fact]
        public void PiecePanel_AltUseOpensIt_SwitchOffSavedInThePiece_HostMayEditUnderTheAdminLock()
        {
            Loaded.Ensure();
            // The settings for the entry with this id: it is switched on, the panel key is Left
            // Alt, and anyone may edit at first.
            StationDef def = Cfg.Stations.Find(d => d.Id == "EitrRefinery");
            Action[] undo = { Set(def.Enabled, true), Set(Cfg.PiecePanelKey, "LeftAlt"), Set(Cfg.PiecePanelAdminOnly, false) };
            // A prefab with a Smelter, named after the station entry found above.
            GameObject prefab = Prefab("eitrrefinery", typeof(Piece), typeof(Smelter));
            GameObject go = Place(prefab, new Vector3(3f, 0f, 3f));
            ZNetView nv = go.GetComponent<ZNetView>();
            try
            {
                // A plain use without the panel key leaves the panel shut.
                Me.Interact(go, false, false);
                Assert.False(PiecePanel.IsOpen);

                AltUse(go);
                Assert.True(PiecePanel.IsOpen);
                HostSession.Frames(1);
                Assert.Contains(("Label", Translation.T("pp_auto")), GuiLog.Controls);
                // Pressing the "on" switch sets the piece's Off flag. It is kept in the piece's
                // own data, read back through PieceConfig.RawOf.
                GuiLog.Press(Translation.T("on"));
                HostSession.Frames(2);
                Assert.True(PieceSettings.Parse(PieceConfig.RawOf(nv)).Off);
                GuiLog.Press(Translation.T("close"));
                HostSession.Frames(1);
                Assert.False(PiecePanel.IsOpen);

                // Locked to admins: the host may still edit, so the switch turns back on.
                Cfg.PiecePanelAdminOnly.Entry.BoxedValue = true;
                AltUse(go);
                HostSession.Frames(1);
                // With the admin lock on, the host sees no read-only label and can still edit.
                // Pressing "off" clears the Off flag.
                Assert.DoesNotContain(("Label", Translation.T("pp_readonly")), GuiLog.Controls);
                GuiLog.Press(Translation.T("off"));
                HostSession.Frames(2);
                Assert.False(PieceSettings.Parse(PieceConfig.RawOf(nv)).Off);
            }
            finally
            {
                // Closes the panel if an assert stopped the test while it was open.
                if (PiecePanel.IsOpen) PiecePanel.Close();
                Undo(undo);
                Loaded.Gone(go, prefab);
            }
        }

        // ---- 15. armor stand swap and one of each kind ----------------------------------------

        // A stand with two slots that take one-handed weapons, and a sword kind registered in the item table.
        static ArmorStand Stand(Vector3 at, out GameObject prefab)
        {
            prefab = Prefab("uq_armorstand", typeof(ArmorStand));
            GameObject go = Place(prefab, at);
            ArmorStand stand = go.GetComponent<ArmorStand>();
            // Each slot gets its own child object with a Switch, which UseItem takes to name the
            // slot, and accepts only one-handed weapons.
            for (int i = 0; i < 2; i++)
            {
                GameObject sw = new GameObject("slot" + i);
                sw.transform.SetParent(go.transform, false);
                ArmorStand.ArmorStandSlot slot = new ArmorStand.ArmorStandSlot { m_switch = sw.AddComponent<Switch>() };
                slot.m_supportedTypes.Add(ItemDrop.ItemData.ItemType.OneHandedWeapon);
                stand.m_slots.Add(slot);
            }
            return stand;
        }

        static GameObject Sword(string name)
        {
            GameObject sword = HostSession.Item(name, "$" + name, 1, 1f);
            // The item is made a one-handed weapon so the stand's slots accept it. It is added to
            // ObjectDB, and each test removes it there in its finally block.
            sword.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            ObjectDB.instance.m_items.Add(sword);
            return sword;
        }

        static ItemDrop.ItemData Give(GameObject prefab)
        {
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            // The clone points back at its prefab, so items from the same sword can be found in
            // the inventory by m_dropPrefab.
            item.m_dropPrefab = prefab;
            Me.GetInventory().AddItem(item);
            return item;
        }

        [Fact]
        public void StandSwap_KeyOnAnEmptyStand_HangsTheWornSword()
        {
            Loaded.Ensure();
            ArmorStand stand = Stand(new Vector3(2f, 0f, 0f), out GameObject prefab);
            GameObject sword = Sword("uq_stand_sword");
            Action[] undo = { Set(Cfg.StandSwap, true), Set(Cfg.StandSwapKey, "G") };
            try
            {
                ItemDrop.ItemData item = Give(sword);
                Me.EquipItem(item);
                // The player faces the stand before the key, so the swap acts on that stand.
                Loaded.Face(stand.transform.position);
                Input.PressKey(KeyCode.G);
                // After five frames the swap is no longer busy. Slot 0 names the sword, and the
                // sword is gone from the inventory and from the hands.
                HostSession.Frames(5);
                Assert.False(StandSwap.Busy);
                Assert.Equal("uq_stand_sword", stand.GetAttachedItem(0));
                Assert.False(Me.GetInventory().ContainsItem(item));
                Assert.False(Me.IsItemEquiped(item));
            }
            finally
            {
                ObjectDB.instance.m_items.Remove(sword);
                Undo(undo);
                Loaded.Gone(stand, prefab, sword);
            }
        }

        [Fact]
        public void StandSwap_KeyOnAFullStand_TakesItsSwordsBackAndWearsOne_HangsTheWornSword()
        {
            Loaded.Ensure();
            ArmorStand stand = Stand(new Vector3(0f, 0f, -3f), out GameObject prefab);
            GameObject old = Sword("uq_full_old");
            GameObject worn = Sword("uq_full_worn");
            Action[] undo = { Set(Cfg.StandSwap, true), Set(Cfg.StandSwapKey, "G") };
            try
            {
                // Both slots are first filled with the old sword through the stand's own use, each
                // returning true.
                for (int i = 0; i < 2; i++) Assert.True(stand.UseItem(stand.m_slots[i].m_switch, Me, Give(old)));
                ItemDrop.ItemData item = Give(worn);
                Me.EquipItem(item);
                Loaded.Face(stand.transform.position);
                Input.PressKey(KeyCode.G);
                // One key press empties both slots into the inventory and equips one of the two
                // returned swords. It then hangs the worn sword in slot 0 and leaves slot 1 empty.
                HostSession.Frames(10);
                Assert.False(StandSwap.Busy);
                Assert.Equal("uq_full_worn", stand.GetAttachedItem(0));
                Assert.False(stand.HaveAttachment(1));
                List<ItemDrop.ItemData> back = Me.GetInventory().GetAllItems().FindAll(i => i.m_dropPrefab == old);
                Assert.Equal(2, back.Count);
                Assert.Contains(back, i => Me.IsItemEquiped(i));
            }
            finally
            {
                ObjectDB.instance.m_items.Remove(old);
                ObjectDB.instance.m_items.Remove(worn);
                Undo(undo);
                Loaded.Gone(stand, prefab, old, worn);
            }
        }

        [Fact]
        public void StandOneKind_SecondSwordRefusedWithAMessage_OffHangsIt()
        {
            Loaded.Ensure();
            ArmorStand stand = Stand(new Vector3(-2f, 0f, 0f), out GameObject prefab);
            GameObject sword = Sword("uq_kind_sword");
            Action[] undo = { Set(Cfg.StandOneKind, true) };
            try
            {
                Assert.True(stand.UseItem(stand.m_slots[0].m_switch, Me, Give(sword)));
                ItemDrop.ItemData second = Give(sword);
                MessageHud.instance.m_shown.Clear();
                // With one kind only, the second copy is still handled and UseItem returns true.
                // Nothing hangs in slot 1 and the refusal message is shown instead.
                Assert.True(stand.UseItem(stand.m_slots[1].m_switch, Me, second));
                Assert.False(stand.HaveAttachment(1));
                Assert.Contains(Translation.T("it_standone_msg"), MessageHud.instance.m_shown);

                Cfg.StandOneKind.Entry.BoxedValue = false;
                // With the rule off, the same item hangs in slot 1.
                Assert.True(stand.UseItem(stand.m_slots[1].m_switch, Me, second));
                Assert.True(stand.HaveAttachment(1));
            }
            finally
            {
                ObjectDB.instance.m_items.Remove(sword);
                Undo(undo);
                Loaded.Gone(stand, prefab, sword);
            }
        }

        // ---- 18. the Ultimate Stone -------------------------------------------------------------

        [Fact]
        public void UltimateStone_PlacedFueledAndLitByUse_EmptyOneStaysOut()
        {
            Loaded.Ensure();
            // Built from the world's stone pillar as soon as the world started.
            GameObject prefab = UStonePrefab.Prefab;
            Assert.NotNull(prefab);
            // Resin is the fuel and the stone is not set to burn without it, so fuel is needed to
            // light it.
            Action[] undo = { Set(Cfg.StoneEnabled, true), Set(Cfg.StoneFuelItem, "Resin"), Set(Cfg.StoneInfinite, false) };
            List<Piece> found = new List<Piece>();
            try
            {
                // 120 frames pass first so the world is settled before the test builds.
                HostSession.Frames(120);
                // Placed with the hammer on the flat ground 2 m in front of the player.
                Vector3 at = new Vector3(0f, 0f, 2f);
                // One entry per requirement, each with its amount, so the placement can take the
                // materials.
                foreach (Piece.Requirement r in prefab.GetComponent<Piece>().m_resources) Me.GetInventory().AddItem(r.m_resItem.gameObject, r.m_amount);
                using (Loaded.Building(prefab.GetComponent<Piece>())) Loaded.Place();
                HostSession.Frames(15);
                Piece.GetAllPiecesInRadius(at, 0.5f, found);
                // The placed stone is searched within 0.5 m of the build spot. A missing one fails
                // the NotNull check and does not throw here.
                UStoneMono stone = found.Count > 0 ? found[0].GetComponent<UStoneMono>() : null;
                Assert.NotNull(stone);
                ZDO zdo = stone.GetComponent<ZNetView>().GetZDO();

                // Without fuel it does not light.
                Loaded.Use(stone);
                HostSession.Frames(15);
                Assert.False(zdo.GetBool(UStone.KOn));

                Me.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Resin"), 3);
                ItemDrop.ItemData resin = Me.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == "$item_resin");
                // Resin used while looking at the stone goes into it.
                Me.UseItem(null, resin, false);
                HostSession.Frames(15);
                Assert.Equal(2, Me.GetInventory().CountItems("$item_resin"));
                Assert.True(UStone.Left1x(zdo) > 0f);

                // With fuel in it, one use lights the stone and the next puts it out.
                Loaded.Use(stone);
                HostSession.Frames(15);
                Assert.True(zdo.GetBool(UStone.KOn));
                Loaded.Use(stone);
                HostSession.Frames(15);
                Assert.False(zdo.GetBool(UStone.KOn));
            }
            finally
            {
                Undo(undo);
                Loaded.Gone(found.ToArray());
            }
        }

        // ---- 17. whitelist refusal noted ---------------------------------------------------

        static List<MgEntry> Refused()
        {
            // The list is read through reflection from a private static field, so the test sees
            // the same list the server adds to.
            FieldInfo f = typeof(Management).GetField("RefusedNow", BindingFlags.NonPublic | BindingFlags.Static);
            return (List<MgEntry>)f.GetValue(null);
        }

        // A player's game knocking at this server under a host name; its peer on the server.
        static ZNetPeer Knock(string host, string name, long uid)
        {
            // A loopback socket pair. The server connects its end, and the client end then speaks
            // for the fake player's game.
            ZLoopbackSocket.CreatePair("server", host, out ZLoopbackSocket serverEnd, out ZLoopbackSocket clientEnd);
            ZNetPeer peer = ZNet.instance.Connect(serverEnd);
            ZPackage info = new ZPackage();
            // The peer info holds the uid, the game and network versions, a position, the player's
            // name and one more string, in that order.
            info.Write(uid); info.Write(ZNet.c_version); info.Write(ZNet.c_networkVersion); info.Write(Vector3.zero); info.Write(name); info.Write("");
            new ZRpc(clientEnd).Invoke("PeerInfo", info);
            // Two frames let the server handle the peer info and decide whether to admit or refuse
            // the peer.
            HostSession.Frames(2);
            return peer;
        }

        [Fact]
        public void Refused_StrangerNotedByNameCutTo40_FriendAndNoWhitelistNot()
        {
            Loaded.Ensure();
            List<string> wl = ZNet.instance.m_permittedList.m_list;
            List<ZNetPeer> peers = new List<ZNetPeer>();
            try
            {
                // This first knock comes before the test adds anything to the permitted list, and
                // it must not be noted.
                peers.Add(Knock("uq-nolist", "Early", 7101));
                Assert.DoesNotContain(Refused(), m => m.Id == "uq-nolist");

                wl.Add("uq-friend");
                // A 50-character name is used so the noted entry shows the cut to 40.
                string longName = new string('x', 50);
                peers.Add(Knock("uq-stranger", longName, 7102));
                peers.Add(Knock("uq-friend", "Friend", 7103));
                List<MgEntry> refused = Refused();
                MgEntry e = refused.Find(m => m.Id == "uq-stranger");
                Assert.NotNull(e);
                Assert.Equal(new string('x', 40), e.Name);
                // The noted stranger sits at index 0. The friend on the permitted list is not
                // noted.
                Assert.Same(e, refused[0]);
                Assert.DoesNotContain(refused, m => m.Id == "uq-friend");
            }
            finally
            {
                wl.Remove("uq-friend");
                // Only entries whose id starts with "uq-" are removed, so other entries in the
                // list stay.
                Refused().RemoveAll(m => m.Id.StartsWith("uq-"));
                foreach (ZNetPeer p in peers) ZNet.instance.Disconnect(p);
                HostSession.Frames(1);
            }
        }
    }
}

// Another mod's plug-in, and the piece manager list it keeps its pieces and items in.
[BepInEx.BepInPlugin("uq.test.addons", "Test Addons", "1.0.0")]
public sealed class TestAddons : BepInEx.BaseUnityPlugin
{
}

namespace PieceManager
{
    /// <summary>
    /// A static list that the test fills with the addon's piece and item and clears in its finally
    /// block.
    /// </summary>
    public static class BuildPiece
    {
        public static List<GameObject> Added = new List<GameObject>();
    }
}
