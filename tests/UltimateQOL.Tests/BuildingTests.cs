/*
 * Runs the building features of the loaded plug-in inside the host world, one fact per feature.
 * Most tests make their own piece prefab and switch the settings they need through Set. They then
 * drive the player with moves, key presses, placements and uses, and check the built pieces, their
 * ZDO values, their health or the drawn GUI. Each test ends in a finally block that runs its undo
 * actions in reverse and removes what it made, so the shared world from Loaded.Ensure is handed
 * back for the next test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace UltimateQOL.Tests
{
    // The building area: snap points, kept poses, station range, no-build zones, area repair, structure rules.
    public sealed class BuildingTests
    {
        // ---- helpers ----------------------------------------------------------------------

        static Player Me => Player.m_localPlayer;

        // Loads the plug-in once and brings the world back to its start.
        static void Ready()
        {
            Loaded.Ensure();
        }

        // Sets a setting the way the file or the panel does; the returned action puts it back.
        static Action Set(Setting s, object v)
        {
            // The old value is captured at the time of the call. A test may later write the same
            // setting directly, as SmartSnap does with SnapContainers, and this action still
            // restores the value from before the test.
            object was = s.Entry.BoxedValue;
            s.Entry.BoxedValue = v;
            return () => s.Entry.BoxedValue = was;
        }

        static void Undo(params Action[] all)
        {
            // Restores run last-made first, so when two of them touch the same setting, the value
            // from before both is the one left. HostSession.Frames(1) runs once, after all of
            // them.
            for (int i = all.Length - 1; i >= 0; i--) all[i]();
            HostSession.Frames(1);
        }

        static void Gone(params Component[] all) { Loaded.Gone(all); }

        // A piece prefab of the test's own, kept inactive under the host's prefab holder.
        static Piece PiecePrefab(string name, bool wear, params Type[] extra)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(HostSession.Prefabs.transform);
            go.AddComponent<ZNetView>();
            Piece piece = go.AddComponent<Piece>();
            // The leading $ makes m_name read like a game key. Built compares on this m_name,
            // while the tests' FindAll calls match the GameObject name with "(Clone)".
            piece.m_name = "$" + name;
            if (wear) go.AddComponent<WearNTear>();
            // Extra types are added in the order given after ZNetView and Piece;
            // typeof(BoxCollider) is how the repair test gives its walls a collider.
            foreach (Type t in extra) go.AddComponent(t);
            return piece;
        }

        // How many of this piece the world holds built (the prefab and the placement ghost have no ZDO).
        static int Built(Piece prefab)
        {
            // Counts every Piece in the world with this m_name and a valid view. Pieces built
            // earlier in the same test stay counted, so counts in a test only build on each other.
            return UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Count(p => p.m_name == prefab.m_name && p.GetComponent<ZNetView>().IsValid());
        }

        static Piece Place(Piece prefab, Vector3 at)
        {
            // Instantiate copies the inactive prefab, so the copy starts inactive too and
            // SetActive(true) brings it into the world. These pieces bypass the build tool
            // entirely.
            GameObject go = UnityEngine.Object.Instantiate(prefab.gameObject, at, Quaternion.identity);
            go.SetActive(true);
            return go.GetComponent<Piece>();
        }

        // ---- 1. smart snap points ---------------------------------------------------------

        [Fact]
        public void SmartSnap_ABuiltChestSnapsCornerToCornerOfTheNextOne_SwitchedOffNot()
        {
            Ready();
            Piece chest = PiecePrefab("uq_snap_chest", true, typeof(Container));
            BoxCollider box = chest.gameObject.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 0.5f, 0f);
            box.size = new Vector3(1.6f, 1f, 0.8f);
            // The ghost stands 2 m ahead of the player; this chest's corners lie 0.1 m right and ahead of its corners.
            Piece placed = Place(chest, new Vector3(1.7f, 0f, 2.1f));
            Action[] undo = { Set(Cfg.SmartSnap, true), Set(Cfg.SnapContainers, true) };
            List<Piece> built = new List<Piece>();
            try
            {
                using (Loaded.Building(chest)) Loaded.Place();
                // Written directly, yet still undone by the Set action above, which captured the
                // value from before the test.
                Cfg.SnapContainers.Entry.BoxedValue = false;
                using (Loaded.Building(chest)) Loaded.Place();
                // Leaving out the hand-placed chest keeps only the two built by the tool, in
                // s_allPieces order: the snapped one first, the unsnapped one second.
                built.AddRange(Piece.s_allPieces.FindAll(p => p.name == "uq_snap_chest(Clone)" && p != placed));
                Assert.Equal(2, built.Count);
                // The box is 1.6 m wide and 0.8 m deep. The placed chest's left edge is 1.7 - 0.8
                // = 0.9, against 0.8 for a ghost at (0, 0, 2); its back edge is 2.1 - 0.4 = 1.7,
                // against 1.6. Snapping shifts the ghost by (0.1, 0, 0.1) to (0.1, 0, 2.1), so the
                // two corners meet.
                Assert.True((built[0].transform.position - new Vector3(0.1f, 0f, 2.1f)).sqrMagnitude < 1e-6f);
                // With SnapContainers off the chest is built where the ghost stood, at (0, 0, 2),
                // with no shift.
                Assert.True((built[1].transform.position - new Vector3(0f, 0f, 2f)).sqrMagnitude < 1e-6f);
            }
            finally { Undo(undo); Gone(built.ToArray()); Gone(placed, chest); }
        }

        // ---- 3. keep the placed pose -----------------------------------------------------

        [Fact]
        public void KeepRotation_PlacedPieceKeepsThePlayersTurnAndIsMarked()
        {
            Ready();
            Piece prefab = PiecePrefab("uq_keep_piece", true, typeof(RandomPieceRotation));
            Action[] undo = { Set(Cfg.AbKeepRotation, true) };
            List<Piece> found = new List<Piece>();
            try
            {
                // A 30 degree turn about the vertical axis is the pose to keep, even though the
                // prefab carries RandomPieceRotation.
                Me.transform.rotation = Quaternion.Euler(0f, 30f, 0f);
                using (Loaded.Building(prefab)) Loaded.Place();
                found.AddRange(Piece.s_allPieces.FindAll(p => p.name == "uq_keep_piece(Clone)"));
                Piece placed = Assert.Single(found);
                Assert.Equal(30f, placed.transform.rotation.eulerAngles.y, 2);
                // Besides the angle, the built piece's ZDO holds true under
                // PlacedKeep.RotationMark.
                Assert.True(placed.GetComponent<ZNetView>().GetZDO().GetBool(PlacedKeep.RotationMark));
            }
            finally { Me.transform.rotation = Quaternion.identity; Undo(undo); Gone(found.ToArray()); Gone(prefab); }
        }

        // ---- 6. build-station range --------------------------------------------------------

        [Fact]
        public void BuildRadiusZero_NoStationNeeded_HundredIsVanilla()
        {
            Ready();
            // A wall that needs a workbench, built far from any.
            Piece wall = PiecePrefab("uq_range_wall", false);
            // The bench is itself one of the test's inactive piece prefabs, never built, so no
            // station of that name stands anywhere near.
            wall.m_craftingStation = PiecePrefab("uq_range_bench", false, typeof(CraftingStation)).GetComponent<CraftingStation>();
            wall.m_craftingStation.m_name = "$piece_workbench";
            Action[] undo = { Set(Cfg.BuildRadius, 100) };
            Vector3 was = Me.transform.position;
            IDisposable building = Loaded.Building(wall);
            try
            {
                Loaded.MovePlayer(new Vector3(-300f, 0f, 300f));
                Loaded.Place();
                // With BuildRadius 100 the wall at (-300, 0, 300) is refused for want of a
                // station, so nothing is built.
                Assert.Equal(0, Built(wall));
                Cfg.BuildRadius.Entry.BoxedValue = 0;
                Loaded.Place();
                // With BuildRadius 0 the same Place, from the same spot, builds the wall.
                Assert.Equal(1, Built(wall));
            }
            finally { building.Dispose(); Loaded.MovePlayer(was); Undo(undo); Gone(wall, wall.m_craftingStation); }
        }

        // ---- 8. build in no-build zones ----------------------------------------------------

        [Fact]
        public void NoBuildZones_TraderFreedByItsOption_DungeonHeightByItsOwn()
        {
            Ready();
            GameObject go = new GameObject("Vendor_BlackForest");
            go.transform.position = new Vector3(-400f, 0f, -400f);
            go.AddComponent<Location>();
            Piece prefab = PiecePrefab("uq_nobuild_wall", false);
            Action[] undo = { Set(Cfg.BuildTraders, false), Set(Cfg.BuildDungeon, false) };
            Vector3 was = Me.transform.position;
            IDisposable building = Loaded.Building(prefab);
            try
            {
                // The ghost stands two metres before the player, 5 m from the trader.
                Loaded.MovePlayer(new Vector3(-395f, 0f, -402f));
                Loaded.Place();
                // With BuildTraders off, the ghost 5 m from the trader's Location is refused.
                Assert.Equal(0, Built(prefab));
                Cfg.BuildTraders.Entry.BoxedValue = true;
                Loaded.Place();
                // This first wall stays in the world, so every later count starts from 1.
                Assert.Equal(1, Built(prefab));

                // At dungeon height (an interior), also by a location: only the dungeon option frees both.
                go.transform.position = new Vector3(-400f, 5000f, -400f);
                Loaded.MovePlayer(new Vector3(-395f, 5000f, -402f));
                // Traders are off again, so at this height only turning BuildDungeon on can raise
                // the count; until then it stays at 1.
                Cfg.BuildTraders.Entry.BoxedValue = false;
                Loaded.Place();
                Assert.Equal(1, Built(prefab));
                Cfg.BuildDungeon.Entry.BoxedValue = true;
                Loaded.Place();
                Assert.Equal(2, Built(prefab));
            }
            finally { building.Dispose(); Loaded.MovePlayer(was); Undo(undo); Loaded.Gone(go, prefab); }
        }

        // ---- 9. area repair -----------------------------------------------------------------

        [Fact]
        public void AreaRepair_OneHammerRepairFixesTheDamagedPiecesAround()
        {
            Ready();
            Piece prefab = PiecePrefab("uq_repair_wall", true, typeof(BoxCollider));
            Vector3 at = new Vector3(340f, 0f, 340f);
            // a sits where the player will aim, b 5 m and c 40 m to its east. With RepairAllRange
            // 10, only a and b lie within range.
            Piece a = Place(prefab, at), b = Place(prefab, at + new Vector3(5f, 0f, 0f)), c = Place(prefab, at + new Vector3(40f, 0f, 0f));
            WearNTear wa = a.GetComponent<WearNTear>(), wb = b.GetComponent<WearNTear>(), wc = c.GetComponent<WearNTear>();
            Action[] undo = { Set(Cfg.RepairAllEnabled, true), Set(Cfg.RepairAllRange, 10f) };
            Vector3 was = Me.transform.position;
            // The world's hammer in hand, its first piece the repair tool.
            ItemDrop.ItemData hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.Clone();
            Me.GetInventory().AddItem(hammer);
            Me.EquipItem(hammer);
            try
            {
                // Aiming at a, two metres before it and looking down at it, the attack button repairs it.
                Loaded.MovePlayer(at - new Vector3(0f, 0f, 2f));
                HostSession.Look(0f, -40f);
                // The 0.6 expected for c after SetHealth(60) shows these walls have 100 health at
                // full. a and b reaching 1 means a single swing raised both, one from 40 and one
                // from 50.
                wa.SetHealth(40f); wb.SetHealth(50f); wc.SetHealth(60f);
                Loaded.Place();
                Assert.Equal(1f, wa.GetHealthPercentage());
                Assert.Equal(1f, wb.GetHealthPercentage());
                // Beyond RepairAllRange.
                Assert.Equal(0.6f, wc.GetHealthPercentage(), 3);
            }
            finally { Me.UnequipItem(hammer); Loaded.MovePlayer(was); Undo(undo); Gone(a, b, c, prefab); }
        }

        // ---- 10. structure rules -------------------------------------------------------------

        [Fact]
        public void StructureRules_CreatureHitsSparePlayerBuiltPiecesOnly()
        {
            Ready();
            Piece prefab = PiecePrefab("woodwall_uq", true);
            Vector3 at = new Vector3(360f, 0f, 360f);
            // built gets the local player as creator below; wild gets no creator from the test.
            // Both start at full health.
            Piece built = Place(prefab, at), wild = Place(prefab, at + new Vector3(2f, 0f, 0f));
            built.SetCreator(Me.GetPlayerID());
            GameObject boar = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), at, Quaternion.identity);
            boar.SetActive(true);
            Action[] undo = { Set(Cfg.SiNoCreature, true) };
            try
            {
                HitData hit = new HitData();
                // 30 blunt damage with the boar's Character as attacker. A hit that lands takes 30
                // of the wall's 100 health, which gives the 0.7 below.
                hit.m_damage.m_blunt = 30f;
                hit.SetAttacker(boar.GetComponent<Character>());
                built.GetComponent<WearNTear>().Damage(hit);
                wild.GetComponent<WearNTear>().Damage(hit);
                // With SiNoCreature on, the boar's hit leaves the player-built wall at full while
                // still landing on the wild one.
                Assert.Equal(1f, built.GetComponent<WearNTear>().GetHealthPercentage());
                Assert.Equal(0.7f, wild.GetComponent<WearNTear>().GetHealthPercentage(), 3);

                // The same HitData is sent again with only the rule switched off, so the setting
                // is the one difference between the two results for built.
                Cfg.SiNoCreature.Entry.BoxedValue = false;
                built.GetComponent<WearNTear>().Damage(hit);
                Assert.Equal(0.7f, built.GetComponent<WearNTear>().GetHealthPercentage(), 3);
            }
            finally { Undo(undo); Gone(built, wild, prefab); Loaded.Gone(boar); }
        }
            // ---- 12. player wards --------------------------------------------------------------

        [Fact]
        public void Ward_OwnerTogglesOnUseThroughTheServer_OthersWardRefuses()
        {
            Ready();
            Piece prefab = PiecePrefab("guard_stone_uq", true, typeof(PrivateArea));
            Action[] undo = { Set(Cfg.WardSystem, true) };
            Vector3 at = new Vector3(380f, 0f, 380f);
            Vector3 was = Me.transform.position;
            // Mine built with the hammer from two metres before it; its hover text names the builder.
            Loaded.MovePlayer(at - new Vector3(0f, 0f, 2f));
            using (Loaded.Building(prefab)) Loaded.Place();
            // The ghost stood 2 m ahead of the player at at - 2 z, so the ward built by the tool
            // is the area found exactly at at. theirs is placed by hand 30 m east and given a
            // creator id one above the local player's.
            Piece mine = PrivateArea.m_allAreas.Single(a => a.transform.position == at).m_piece, theirs = Place(prefab, at + new Vector3(30f, 0f, 0f));
            theirs.SetCreator(Me.GetPlayerID() + 1);
            try
            {
                PrivateArea area = mine.GetComponent<PrivateArea>();
                Assert.Contains(Translation.T("wd_owner", Me.GetPlayerName()), area.GetHoverText());
                Assert.NotNull(mine.GetComponent<WardState>());
                // A newly built ward starts off. One Use by its owner switches it on, and the
                // hover text then shows the on state.
                Assert.False(area.IsEnabled());
                Loaded.Use(area);
                Assert.True(area.IsEnabled());
                Assert.Contains("( on )", area.GetHoverText());
                // In build mode Use reaches the ward, not the nearer build ghost before it.
                Loaded.MovePlayer(at - new Vector3(0f, 0f, 2.5f));
                // Ten frames with the tool out come before the Use; the ward switching off again
                // shows that this second Use reached it.
                using (Loaded.Building(prefab)) { HostSession.Frames(10); Loaded.Use(area); }
                Assert.False(area.IsEnabled());

                PrivateArea other = theirs.GetComponent<PrivateArea>();
                HostSession.Frames(10);
                Loaded.MovePlayer(theirs.transform.position - new Vector3(0f, 0f, 2f));
                Loaded.Use(other);
                Assert.False(other.IsEnabled());
                // Another player's ward stays off, and the last message MessageHud recorded is the
                // no-toggle text.
                Assert.Equal(Translation.T("wd_no_toggle"), MessageHud.instance.m_shown.LastOrDefault());
            }
            finally { Loaded.MovePlayer(was); Undo(undo); Gone(mine, theirs, prefab); }
        }

        [Fact]
        public void WardPanel_AShapeChangeRefusedForAnothersWard_KeepsTheRectanglesLength()
        {
            Ready();
            Piece prefab = PiecePrefab("guard_stone_uq3", true, typeof(PrivateArea));
            Action[] undo = { Set(Cfg.WardSystem, true), Set(Cfg.WardAllowCircle, true), Set(Cfg.WardAllowRect, true), Set(Cfg.PiecePanelKey, "LeftAlt") };
            Vector3 at = new Vector3(460f, 0f, 380f);
            Vector3 was = Me.transform.position;
            Piece mine = Place(prefab, at), theirs = Place(prefab, at + new Vector3(0f, 0f, 25f));
            mine.SetCreator(Me.GetPlayerID());
            theirs.SetCreator(Me.GetPlayerID() + 1);
            // Mine a rectangle 20 m to each side and 10 m ahead and behind; theirs a circle of 8 m, 25 m ahead, which a circle of 20 m reaches.
            ZDO zdo = mine.GetComponent<ZNetView>().GetZDO(), other = theirs.GetComponent<ZNetView>().GetZDO();
            // Shape 2 with X 20 and Z 10 reaches 10 m ahead, and 10 + 8 = 18 m falls short of
            // theirs at 25 m. As a circle of 20 it would reach 20 + 8 = 28 m, past 25, so the
            // change would overlap.
            zdo.Set(WardSystem.ShapeHash, 2); zdo.Set(WardSystem.XHash, 20f); zdo.Set(WardSystem.ZHash, 10f);
            other.Set(WardSystem.ShapeHash, 0); other.Set(WardSystem.XHash, 8f);
            Loaded.MovePlayer(at - new Vector3(0f, 0f, 2f));
            try
            {
                // The panel key held with Use opens the panel.
                Input.PressKey(KeyCode.LeftAlt);
                HostSession.Frames(1);
                Me.Interact(mine.gameObject, false, false);
                Assert.True(WardPanel.IsOpen);
                HostSession.Press(Translation.T("wd_shape_circle"));
                HostSession.Frames(2);
                // GuiLog.Controls holds only what was drawn since the last frame began, so these
                // asserts read the panel as drawn after the refused change: the overlap notice and
                // the rectangle's unchanged area text.
                Assert.Contains(GuiLog.Controls, c => c.Text == Translation.T("wd_overlap"));
                Assert.Contains(GuiLog.Controls, c => c.Text == WardPanel.AreaText(2, 20f, 10f));
                // The stored Z stays 10, so the refused change left the rectangle's length in the
                // ZDO.
                Assert.Equal(10f, zdo.GetFloat(WardSystem.ZHash, 0f));
            }
            finally { if (WardPanel.IsOpen) WardPanel.Close(); Loaded.MovePlayer(was); Undo(undo); Gone(mine, theirs, prefab); }
        }

        [Fact]
        public void WardPanel_TheOwnerAddsAnOnlinePlayer_WhoIsPermittedUntilRemoved()
        {
            Ready();
            Piece prefab = PiecePrefab("guard_stone_uq4", true, typeof(PrivateArea));
            Action[] undo = { Set(Cfg.WardSystem, true), Set(Cfg.PiecePanelKey, "LeftAlt") };
            Vector3 at = new Vector3(520f, 0f, 380f);
            Vector3 was = Me.transform.position;
            Loaded.MovePlayer(at - new Vector3(0f, 0f, 2f));
            Piece mine = Place(prefab, at);
            mine.SetCreator(Me.GetPlayerID());
            // A friend online on this server, whose character names his player id.
            ZLoopbackSocket.CreatePair("server", "ward-friend", out ZLoopbackSocket serverEnd, out ZLoopbackSocket clientEnd);
            ZNetPeer peer = ZNet.instance.Connect(serverEnd);
            ZPackage info = new ZPackage();
            info.Write(7707L); info.Write(ZNet.c_version); info.Write(ZNet.c_networkVersion); info.Write(Vector3.zero); info.Write("Friend"); info.Write("");
            new ZRpc(clientEnd).Invoke("PeerInfo", info);
            HostSession.Frames(2);
            // The friend's character ZDO is registered by hand with id (7707, 1) and linked to the
            // peer. Its player id, 7707000, differs from the peer uid 7707; the permission checks
            // use the player id.
            ZDO character = new ZDO(new ZDOID(7707L, 1), at);
            ZDOMan.instance.m_objectsByID[character.m_uid] = character;
            character.Set(ZDOVars.s_playerID, 7707000L);
            peer.m_characterID = character.m_uid;
            try
            {
                Input.PressKey(KeyCode.LeftAlt);
                HostSession.Frames(1);
                Me.Interact(mine.gameObject, false, false);
                Assert.True(WardPanel.IsOpen);
                HostSession.Frames(2);
                WardState ws = mine.GetComponent<WardState>();
                HostSession.Press(Translation.T("wd_p_add"));
                HostSession.Frames(10);
                // After the add, the ward's state permits player id 7707000, and the panel lists
                // the friend by name.
                Assert.True(WardSystem.IsPermitted(ws, 7707000L));
                Assert.Contains(GuiLog.Controls, c => c.Text == "Friend");
                HostSession.Press(Translation.T("wd_p_remove"));
                HostSession.Frames(2);
                // After the remove, the same player id is no longer permitted.
                Assert.False(WardSystem.IsPermitted(ws, 7707000L));
            }
            finally
            {
                if (WardPanel.IsOpen) WardPanel.Close();
                // The peer is disconnected and the hand-made ZDO unregistered, so no extra player
                // is left online for later tests.
                ZNet.instance.Disconnect(peer);
                ZDOMan.instance.m_objectsByID.Remove(character.m_uid);
                Loaded.MovePlayer(was); Undo(undo); Gone(mine, prefab);
            }
        }

        // ---- 16. torch warmth -----------------------------------------------------------------

        [Fact]
        public void TorchWarmth_ALitTorchUnderARoofAddsComfort_NotInTheOpen()
        {
            Ready();
            Vector3 was = Me.transform.position;
            Vector3 at = new Vector3(420f, 0f, 420f);
            Loaded.MovePlayer(at);
            // The torch is built from bare ItemData with only the torch name and the Torch item
            // type.
            ItemDrop.ItemData torch = new ItemDrop.ItemData();
            torch.m_shared.m_name = "$item_torch";
            torch.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Torch;
            Me.GetInventory().AddItem(torch);
            Me.EquipItem(torch);
            GameObject roof = null;
            Action[] undo = { Set(Cfg.TorchWarmth, true) };
            try
            {
                // Read before the roof exists, so open is the comfort level under the sky with the
                // torch equipped.
                int open = Me.GetComfortLevel();
                roof = new GameObject("uq_roof");
                roof.transform.position = at + new Vector3(0f, 3f, 0f);
                // The roof is a plain 4 by 4 m box 3 m above the player with no Piece on it;
                // adding it alone raises comfort by one.
                roof.AddComponent<BoxCollider>().size = new Vector3(4f, 0.2f, 4f);
                Assert.Equal(open + 1, Me.GetComfortLevel());
                // A wet player's torch does not warm.
                Me.GetSEMan().m_statusEffects.Add(new StatusEffect { m_nameHash = SEMan.s_statusEffectWet });
                // Adding the wet effect straight into m_statusEffects brings comfort back down to
                // the open level.
                Assert.Equal(open, Me.GetComfortLevel());
            }
            finally
            {
                Me.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);
                Me.UnequipItem(torch);
                Loaded.MovePlayer(was);
                Undo(undo);
                if (roof != null) Loaded.Gone(roof);
            }
        }

        [Fact]
        public void PlacedFire_BlocksColdNearby_NotOnceItIsOut()
        {
            Ready();
            Piece prefab = PiecePrefab("fire_uq", true, typeof(Fireplace));
            Vector3 was = Me.transform.position;
            Vector3 at = new Vector3(400f, 0f, 400f);
            Loaded.MovePlayer(at);
            // TorchWarmth is off and no torch is equipped, so any warming here comes from the
            // placed fire.
            Action[] undo = { Set(Cfg.TorchWarmth, false), Set(Cfg.PlacedTorchWarmth, true) };
            Player me = Me;
            SEMan se = me.GetSEMan();
            Piece fire = null;
            try
            {
                // At night (time only goes forward) the world's weather makes the player cold before the fire is lit.
                while (!EnvMan.IsNight()) ZNet.instance.m_netTime += 60.0;
                HostSession.Frames(1);
                Assert.True(se.HaveStatusEffect(SEMan.s_statusEffectCold));
                // The fire stands half a metre east of the player.
                fire = Place(prefab, at + new Vector3(0.5f, 0f, 0f));
                // The job looks for fires every two seconds.
                HostSession.Frames(110);
                Assert.True(TorchWarmth.Warming);
                // AddStatusEffect returning null shows that a new cold effect is refused while the
                // fire warms.
                Assert.Null(se.AddStatusEffect(SEMan.s_statusEffectCold));
                Assert.False(se.HaveStatusEffect(SEMan.s_statusEffectCold));

                // With no fuel the fire is out, and within 30 frames Warming is false and the cold
                // is back.
                fire.GetComponent<Fireplace>().SetFuel(0f);
                HostSession.Frames(30);
                Assert.False(TorchWarmth.Warming);
                Assert.True(se.HaveStatusEffect(SEMan.s_statusEffectCold));
            }
            finally
            {
                se.RemoveStatusEffect(SEMan.s_statusEffectCold, true);
                if (me != null) Loaded.MovePlayer(was);
                Undo(undo);
                Gone(fire, prefab);
            }
        }
    
        // ---- 2. freeze and nudge the build ghost -------------------------------------------

        [Fact]
        public void FreezeGhost_InsertHoldsIt_ArrowNudgesByTheStep_InsertAgainReleases()
        {
            Ready();
            Piece prefab = PiecePrefab("uq_ghost_piece", false);
            Player me = Me;
            Vector3 was = me.transform.position;
            Quaternion turn = me.transform.rotation;
            // With AbGrid 0 and AbMoveStep 0.5, the asserts below expect one UpArrow press to move
            // the ghost exactly 0.5 m.
            Action[] undo =
            {
                Set(Cfg.AbEnabled, true), Set(Cfg.AbKey, "Insert"), Set(Cfg.AbGrid, 0f), Set(Cfg.AbMoveStep, 0.5f)
            };
            // The ghost stands where the player builds, inside the area the scene keeps loaded.
            Loaded.MovePlayer(new Vector3(420f, 0f, 420f));
            // Facing identity makes the player's forward +z, the axis on which the UpArrow nudge
            // is checked.
            me.transform.rotation = Quaternion.identity;
            IDisposable tool = Loaded.Building(prefab);
            try
            {
                GameObject ghost = me.m_placementGhost;
                HostSession.Frames(1);
                // held is the ghost's position after one frame with the tool out; the frozen
                // checks compare against it.
                Vector3 held = ghost.transform.position;
                Assert.Equal(Player.PlacementStatus.Valid, me.GetPlacementStatus());

                Input.PressKey(KeyCode.Insert);
                HostSession.Frames(1);
                // Frozen: the player steps aside, the ghost stays.
                Loaded.MovePlayer(me.transform.position + new Vector3(1f, 0f, 0f));
                HostSession.Frames(1);
                Assert.Equal(held, ghost.transform.position);

                Input.PressKey(KeyCode.UpArrow);
                HostSession.Frames(1);
                // One UpArrow press moves the frozen ghost 0.5 m along z, and placement stays
                // Valid.
                Assert.Equal(held.z + 0.5f, ghost.transform.position.z, 3);
                Assert.Equal(Player.PlacementStatus.Valid, me.GetPlacementStatus());

                Input.PressKey(KeyCode.Insert);
                HostSession.Frames(1);
                // Once released, the ghost follows the player again, who stood 1 m further east,
                // so its x becomes held.x + 1.
                Assert.Equal(held.x + 1f, ghost.transform.position.x, 3);
            }
            finally
            {
                tool.Dispose();
                Loaded.MovePlayer(was);
                me.transform.rotation = turn;
                Undo(undo);
                Gone(prefab);
            }
        }
    }
}
