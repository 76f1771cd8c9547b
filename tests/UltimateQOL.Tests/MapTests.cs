/*
 * These xUnit tests drive the loaded plug-in inside a hosted game session and check what the
 * player would see: map mode, pins, chat world texts, centre messages, drawn GUI controls and
 * files written to disk. Every test starts with Me(), which brings up the session and the local
 * player. Config entries are switched only for the span of a using block through With, so a test
 * can assert both the switched-on behaviour and the return to normal once the block ends. Helpers
 * build what the tests act on: prefabs registered with the scene, portals tagged through their
 * ZDO, a cartography table, share packets relayed as if from the server, and map clicks worked out
 * from world points. Minimap.instance, the player and the scene are shared by all tests, so the
 * tests put the map mode back and remove their pins and objects in finally blocks or after the
 * using block.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Host;
using UnityEngine;
using Xunit;

namespace UltimateQOL.Tests
{
    /// <summary>Area "map": map rules, pins, portals, through the loaded plug-in.</summary>
    public sealed class MapTests
    {
        /// <summary>
        /// Returns the local player after making sure the session is loaded; tests call it first
        /// even when they discard the result, so that Minimap.instance and Chat.instance exist
        /// before they are read.
        /// </summary>
        private static Player Me()
        {
            Loaded.Ensure();
            // Ensure leaves a living, networked local player.
            return Player.m_localPlayer;
        }

        /// <summary>
        /// Takes alternating setting and value pairs and returns a handle; the values hold until it
        /// is disposed, and several tests assert after the using block that behaviour has gone
        /// back, so checks that need a setting must stay inside the block.
        /// </summary>
        private static IDisposable With(params object[] pairs) { return Loaded.With(pairs); }

        // The pointer on the large map's image where it shows this world point, then a click of this mouse button.
        private static void ClickMap(Vector3 at, KeyCode button)
        {
            // Moves the pointer to the spot on the large map image that shows a world point. It
            // then presses a mouse button there and runs one frame so the game and the plug-in
            // read the click.
            Minimap map = Minimap.instance;
            Vector3[] c = new Vector3[4];
            ((RectTransform)map.m_mapImageLarge.transform).GetWorldCorners(c);
            // World extent covered by the map image: texture pixels times world units per pixel.
            // The world origin sits at the image centre.
            float size = map.m_textureSize * map.m_pixelSize;
            // Corner 0 is bottom-left and corner 2 top-right, so x / size + 0.5 turns world x in
            // −size/2..size/2 into 0..1 across the image; e.g. with size 1000, x = 250 gives 0.75,
            // three quarters from the left edge. World z maps to screen y the same way, and Lerp
            // clamps points past the edge onto it.
            ZInput.pointerPosition = new Vector3(Mathf.Lerp(c[0].x, c[2].x, at.x / size + 0.5f), Mathf.Lerp(c[0].y, c[2].y, at.z / size + 0.5f), 0f);
            Input.PressKey(button);
            HostSession.Frames(1);
        }

        // ---- 3: map rules ------------------------------------------------------------------------

        [Fact]
        public void DisabledMapRefusesTheLargeMapAndTheSmallMapStays()
        {
            Me();
            Minimap map = Minimap.instance;
            // Starts from a known mode so the first press of M has a fixed starting point.
            map.SetMapMode(Minimap.MapMode.Small);
            using (With(Cfg.DisableMap, true))
            {
                // With the map disabled, M from Small does not reach Large; the mode becomes None.
                Input.PressKey(KeyCode.M);
                HostSession.Frames(2);
                Assert.Equal(Minimap.MapMode.None, map.m_mode);

                // A second press brings the small map back, so while disabled M moves between
                // Small and None only.
                Input.PressKey(KeyCode.M);
                HostSession.Frames(2);
                Assert.Equal(Minimap.MapMode.Small, map.m_mode);
            }
            // After the setting is restored, the same key from Small opens the large map, which
            // shows the block left no lasting change.
            Input.PressKey(KeyCode.M);
            HostSession.Frames(1);
            Assert.Equal(Minimap.MapMode.Large, map.m_mode);
            // Leaves the map in the mode the other tests expect.
            map.SetMapMode(Minimap.MapMode.Small);
        }

        [Fact]
        public void DisabledMinimapHidesTheSmallMapRoot()
        {
            Me();
            Minimap map = Minimap.instance;
            map.SetMapMode(Minimap.MapMode.Small);
            using (With(Cfg.DisableMinimap, true))
            {
                // One frame lets the plug-in apply the setting to the small map's root.
                HostSession.Frames(1);
                Assert.False(map.m_smallRoot.activeSelf);
            }
            // Once disposed, the root is active again after a frame, so the hiding follows the
            // setting rather than lasting.
            HostSession.Frames(1);
            Assert.True(map.m_smallRoot.activeSelf);
        }

        // ---- 13: portal limit ------------------------------------------------------------------

        [Fact]
        public void PlacingAPortalAtLimitZeroIsRefusedWithACentreMessageAndAWallIsNot()
        {
            Player me = Me();
            // A bare portal prefab with a view, a Piece and a TeleportWorld, parented under the
            // session's prefab holder, to be placed through the build path.
            GameObject portal = new GameObject("portal_wood");
            portal.transform.SetParent(HostSession.Prefabs.transform);
            portal.AddComponent<ZNetView>();
            Piece portalPiece = portal.AddComponent<Piece>();
            portal.AddComponent<TeleportWorld>();
            // A wall with only a Piece, as the control that the limit must not touch.
            GameObject wall = new GameObject("wood_wall");
            wall.transform.SetParent(HostSession.Prefabs.transform);
            Piece wallPiece = wall.AddComponent<Piece>();
            List<Piece> placed = new List<Piece>();
            // A limit of zero with PortalLimitAdmins also on.
            using (With(Cfg.PortalLimit, 0, Cfg.PortalLimitAdmins, true))
            {
                // Counts the messages already shown, so the check below counts only what placing
                // adds.
                int before = MessageHud.instance.m_shown.Count;
                // Building selects the piece for the build tool while its handle lives; Place then
                // puts one down.
                using (Loaded.Building(portalPiece)) Loaded.Place();
                using (Loaded.Building(wallPiece)) Loaded.Place();
                // Placed copies carry Unity's "(Clone)" suffix; filtering on both prefab names
                // keeps other pieces in the scene out of the list.
                placed.AddRange(Piece.s_allPieces.FindAll(p => p.name.EndsWith("(Clone)") && (p.name.StartsWith("portal_wood") || p.name.StartsWith("wood_wall"))));
                // Exactly one piece was placed, and it is the wall: the portal was refused.
                Assert.Equal("wood_wall(Clone)", Assert.Single(placed).name);
                // The refusal added exactly one centre message; the wall added none.
                Assert.Equal(before + 1, MessageHud.instance.m_shown.Count);
            }
            // Removes the placed copies first, then the two prefabs.
            Loaded.Gone(placed.ToArray());
            Loaded.Gone(portal, wall);
        }

        private static void Seconds(float seconds)
        {
            // Sets a fixed step of 0.5 s so simulated time passes quickly, then runs ceil(seconds
            // / 0.5) frames: 2.5 s gives 5 frames and 3 s gives 6. The finally puts the step back
            // even if a frame throws.
            float was = Time.frameStep;
            Time.frameStep = 0.5f;
            try { HostSession.Frames(Mathf.CeilToInt(seconds / 0.5f)); }
            finally { Time.frameStep = was; }
        }

        private static int Pings(Minimap map)
        {
            int n = 0;
            // Counts only pins of type Ping, so other pins on the map do not change the result.
            foreach (Minimap.PinData pin in map.m_pins) if (pin.m_type == Minimap.PinType.Ping) n++;
            return n;
        }

        // ---- 8: pings ----------------------------------------------------------------------------

        [Fact]
        public void WithAntiSpamASecondPingWithinTwoSecondsIsDroppedAndALaterOneGoesOut()
        {
            Me();
            Minimap map = Minimap.instance;
            // Long ping is off so the middle clicks below are plain pings.
            using (With(Cfg.PingAntiSpam, true, Cfg.LongPing, false))
            {
                map.SetMapMode(Minimap.MapMode.Large);
                // Three simulated seconds put any earlier ping outside the two-second window.
                Seconds(3f);
                int before = Pings(map);
                Input.PressKey(KeyCode.Mouse2);
                HostSession.Frames(5);
                // The second press comes five frames after the first, inside the window.
                Input.PressKey(KeyCode.Mouse2);
                HostSession.Frames(1);
                // Only the first press added a ping; the second was dropped.
                Assert.Equal(before + 1, Pings(map));

                // 2.5 s is five half-second frames, past the two-second window, so the next press
                // goes out.
                Seconds(2.5f);
                Input.PressKey(KeyCode.Mouse2);
                HostSession.Frames(1);
                Assert.Equal(before + 2, Pings(map));
            }
            // Removes every ping, counted or not, so later tests start without them.
            map.m_pins.RemoveAll(p => p.m_type == Minimap.PinType.Ping);
            map.SetMapMode(Minimap.MapMode.Small);
        }

        [Fact]
        public void ALongPingShowsOnTheOpenMapAtOnce()
        {
            Me();
            Minimap map = Minimap.instance;
            using (With(Cfg.LongPing, true, Cfg.PingAntiSpam, false))
            {
                map.SetMapMode(Minimap.MapMode.Large);
                // Two frames let the large map open before the clicks are aimed at its image.
                HostSession.Frames(2);
                // Three quick middle clicks on the open map send a long ping.
                for (int i = 0; i < 3; i++) { ClickMap(new Vector3(30f, 0f, 40f), KeyCode.Mouse2); HostSession.Frames(1); }
                HostSession.Frames(2);
                // The pin must lie within 1 unit of the clicked world point and carry "PING" in
                // its name.
                Assert.Contains(map.m_pins, p => Vector3.Distance(p.m_pos, new Vector3(30f, 0f, 40f)) < 1f && p.m_name.Contains("PING"));
            }
            map.SetMapMode(Minimap.MapMode.None);
        }

        [Fact]
        public void AFriendsPingTextShowsHowFarAwayItIs_UpdatedAsThePlayerMoves()
        {
            Me();
            using (With(Cfg.PingDistance, true, Cfg.LongPing, false))
            {
                Chat chat = Chat.instance;
                // Feeds the chat a ping from talker 77 at z = 120, as if another player had sent
                // it.
                chat.OnNewChatMessage(null, 77L, new Vector3(0f, 0f, 120f), Talker.Type.Ping, new UserInfo { Name = "Friend" }, "Ping");
                // The world text made for that talker, read below and expired in the finally.
                Chat.WorldTextInstance ping = chat.m_worldTexts.Find(t => t.m_talkerID == 77L);
                try
                {
                    HostSession.Frames(1);
                    // The distance line shows 120 m, the distance from the player to the ping
                    // point.
                    Assert.Equal("Friend: Ping\n120m", ping.m_textMeshField.text);
                    // Moving the player to z = 20 leaves 100 m to the ping, and the next frame's
                    // text shows that, so the text is worked out again as the player moves.
                    Loaded.MovePlayer(new Vector3(0f, 0f, 20f));
                    HostSession.Frames(1);
                    Assert.Equal("Friend: Ping\n100m", ping.m_textMeshField.text);
                }
                finally
                {
                    // Setting the timer to the time-to-live makes the chat drop the text on the
                    // next frame.
                    ping.m_timer = chat.m_worldTextTTL;
                    HostSession.Frames(1);
                }
            }
        }

        // ---- 4: cartography table ----------------------------------------------------------------

        [Fact]
        public void ReadingATableOpensTheDisabledMapUntilThePlayerWalksAway()
        {
            Player me = Me();
            Minimap map = Minimap.instance;
            // The table stands 1 unit from the player, within reach of the read switch.
            MapTable table = Table(me.transform.position + new Vector3(1f, 0f, 0f));
            GameObject go = table.gameObject;
            // The map is disabled and the table option is on, so only the table can open the map.
            using (With(Cfg.DisableMap, true, Cfg.CtOn, true))
            {
                try
                {
                    map.SetMapMode(Minimap.MapMode.Small);
                    // Reading the switch opens the large map in spite of the disabled map.
                    Loaded.Use(table.m_readSwitch);
                    HostSession.Frames(1);
                    Assert.Equal(Minimap.MapMode.Large, map.m_mode);

                    // Moving the table 30 units away and letting 2 s (four frames) pass takes the
                    // map out of Large.
                    go.transform.position = me.transform.position + new Vector3(30f, 0f, 0f);
                    Seconds(2f);
                    Assert.NotEqual(Minimap.MapMode.Large, map.m_mode);
                }
                finally
                {
                    UnityEngine.Object.Destroy(go);
                    map.SetMapMode(Minimap.MapMode.Small);
                    HostSession.Frames(1);
                }
            }
        }

        [Fact]
        public void ReadingATableWithTheOptionOffLeavesTheMapShut()
        {
            Player me = Me();
            Minimap map = Minimap.instance;
            MapTable table = Table(me.transform.position + new Vector3(1f, 0f, 0f));
            using (With(Cfg.DisableMap, true, Cfg.CtOn, false))
            {
                map.SetMapMode(Minimap.MapMode.Small);
                Loaded.Use(table.m_readSwitch);
                // Checked straight after use: with the option off, the disabled map stays shut.
                Assert.NotEqual(Minimap.MapMode.Large, map.m_mode);
            }
            UnityEngine.Object.Destroy(table.gameObject);
            HostSession.Frames(1);
        }

        // A cartography table with its read switch, which the table hooks up as it wakes.
        private static MapTable Table(Vector3 at)
        {
            GameObject go = new GameObject("piece_cartographytable");
            // Kept inactive while it is built, so the table's Awake, which Unity defers until
            // activation, runs only after the read switch is assigned.
            go.SetActive(false);
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            MapTable table = go.AddComponent<MapTable>();
            GameObject read = new GameObject("read");
            read.transform.SetParent(go.transform, false);
            table.m_readSwitch = read.AddComponent<Switch>();
            // Activation wakes the table with its switch already in place.
            go.SetActive(true);
            return table;
        }

        // ---- 9: shared portal network -------------------------------------------------------------

        private static TeleportWorld Portal(Vector3 at, string tag)
        {
            // Reuses a portal prefab the scene already knows. Otherwise it builds one and
            // registers it by name in the scene's list and by stable hash in its lookup, so that
            // copies rebuilt from their ZDOs find it.
            GameObject prefab = ZNetScene.instance.GetPrefab("portal_wood");
            if (prefab == null)
            {
                prefab = new GameObject("portal_wood");
                prefab.transform.SetParent(HostSession.Prefabs.transform);
                prefab.AddComponent<ZNetView>();
                prefab.AddComponent<Piece>().m_name = "$piece_portal";
                prefab.AddComponent<TeleportWorld>();
                ZNetScene.instance.m_prefabs.Add(prefab);
                ZNetScene.instance.m_namedPrefabs["portal_wood".GetStableHashCode()] = prefab;
            }
            // The hash is added only if missing, so repeated calls add no duplicates.
            if (!Game.instance.PortalPrefabHash.Contains("portal_wood".GetStableHashCode()))
                Game.instance.PortalPrefabHash.Add("portal_wood".GetStableHashCode());
            GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            // The tag is written to the new copy's ZDO; portals sharing a tag are paired, as the
            // cart test relies on.
            go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tag, tag);
            return go.GetComponent<TeleportWorld>();
        }

        private static bool Drawn(string text)
        {
            // Scans the controls recorded by GuiLog for one whose text contains the given text;
            // controls with no text are skipped.
            foreach (var c in GuiLog.Controls) if (c.Text != null && c.Text.Contains(text)) return true;
            return false;
        }

        [Fact]
        public void UsingAPortalOpensAPickerThatListsTheOtherPortals()
        {
            Player me = Me();
            TeleportWorld home = Portal(me.transform.position + new Vector3(2f, 0f, 0f), "HomeGate");
            // The second portal is 500 units away, so the picker must list portals beyond the
            // player's surroundings.
            TeleportWorld mine = Portal(me.transform.position + new Vector3(500f, 0f, 0f), "CopperMine");
            using (With(Cfg.PortalsEnabled, true))
            {
                try
                {
                    // Three simulated seconds (six frames) pass before the first portal is used.
                    Seconds(3f);
                    Loaded.Use(home);
                    HostSession.Frames(2);
                    Assert.True(Drawn("CopperMine"));
                    // Its search box's hint is the English text, not the text's key.
                    Assert.False(Drawn("ptu_search"));
                }
                finally
                {
                    // Closes the picker before destroying the portals it may list.
                    PortalUi.Close();
                    UnityEngine.Object.Destroy(home.gameObject);
                    UnityEngine.Object.Destroy(mine.gameObject);
                    HostSession.Frames(1);
                }
            }
        }
            // ---- helpers of the jobs below ---------------------------------------------------------------

        // A prefab of this file's own, registered with the scene so that its objects are rebuilt from their ZDOs.
        private static GameObject Prefab(string name, params Type[] parts)
        {
            GameObject go = ZNetScene.instance.GetPrefab(name);
            // Returns the scene's existing prefab of that name, so repeated tests share one
            // registration.
            if (go != null) return go;
            go = new GameObject(name);
            go.transform.SetParent(HostSession.Prefabs.transform);
            go.AddComponent<ZNetView>();
            // Components are added in the order given, after the view.
            foreach (Type t in parts) go.AddComponent(t);
            ZNetScene.instance.m_prefabs.Add(go);
            ZNetScene.instance.m_namedPrefabs[name.GetStableHashCode()] = go;
            return go;
        }

        private static Minimap.PinData PinAt(Vector3 at, float within)
        {
            foreach (Minimap.PinData p in Minimap.instance.m_pins)
            {
                float dx = p.m_pos.x - at.x, dz = p.m_pos.z - at.z;
                // Compares squared horizontal distance and ignores height, returning the first
                // match; e.g. within 2, a pin at (151, 5, −150) has dx = 1 and 1 < 4, so it
                // counts.
                if (dx * dx + dz * dz < within * within) return p;
            }
            return null;
        }

        // ---- 1: automatic map pins -------------------------------------------------------------------

        [Fact]
        public void ReadingARunestoneOfALocationPinsItSavesItAndARightClickRemovesIt()
        {
            Player me = Me();
            Minimap map = Minimap.instance;
            Vector3 at = new Vector3(150f, 0f, -150f);
            // A location object with the runestone as a child at the same point.
            GameObject loc = new GameObject("Runestone_Test");
            loc.transform.position = at;
            GameObject stoneGo = new GameObject("runestone");
            stoneGo.transform.SetParent(loc.transform);
            stoneGo.transform.position = at;
            RuneStone stone = stoneGo.AddComponent<RuneStone>();
            loc.AddComponent<Location>();
            // The folder the test searches for the saved place.
            string folder = ModPaths.Sub("AutoPins");
            using (With(Cfg.AutoPinsOn, true, Cfg.AutoPinRunestones, true))
            {
                try
                {
                    Seconds(2f);
                    // No pin exists before the stone is read.
                    Assert.Null(PinAt(at, 2f));
                    // Stands the player 2 units south of the stone before using it.
                    Loaded.MovePlayer(at - new Vector3(0f, 0f, 2f));
                    Loaded.Use(stone);
                    // The pin appears at the stone right after use, with no frame run.
                    Minimap.PinData pin = PinAt(at, 2f);
                    Assert.NotNull(pin);

                    // Saved in the character's file of discovered places (written in the background).
                    Seconds(6f);
                    bool saved = false;
                    // Polls up to 100 times with 50 ms sleeps, about five seconds of real time, as
                    // the file is written off the main thread. It looks for a line carrying the
                    // kind and the point 150, 0, −150.
                    for (int i = 0; i < 100 && !saved; i++)
                    {
                        if (System.IO.Directory.Exists(folder))
                            foreach (string f in System.IO.Directory.GetFiles(folder, "*.txt"))
                                if (System.IO.File.ReadAllText(f).Contains("Runestone|150|0|-150|")) saved = true;
                        if (!saved) System.Threading.Thread.Sleep(50);
                    }
                    Assert.True(saved);

                    // A right-click on it removes it.
                    map.SetMapMode(Minimap.MapMode.Large);
                    // A right click on the open map at the pin's point removes the pin.
                    ClickMap(at, KeyCode.Mouse1);
                    Assert.Null(PinAt(at, 2f));
                }
                finally
                {
                    // Removes any pin the test left if an assertion failed before the right click.
                    Minimap.PinData left = PinAt(at, 2f);
                    if (left != null) map.RemovePin(left);
                    map.SetMapMode(Minimap.MapMode.Small);
                    UnityEngine.Object.Destroy(loc);
                    HostSession.Frames(1);
                }
            }
        }

        // ---- 5: map sharing --------------------------------------------------------------------------

        // What the server relays when a player shared explored spots (kind 0) or a pin (kind 1).
        private static void Relay(long from, Vector3 pos, int kind, Minimap.PinType type, string name)
        {
            // Layout: sender id, kind, a fixed 1, the position; a pin adds its type as an int and
            // its name.
            ZPackage w = new ZPackage();
            w.Write(from);
            w.Write(kind);
            w.Write(1);
            w.Write(pos);
            if (kind == 1)
            {
                w.Write((int)type);
                w.Write(name);
            }
            // Sent to everyone, so this client receives its own relay like any other.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, MapShare.RpcShare, w);
        }

        [Fact]
        public void AnotherPlayersExploredSpotAndPinReachThisMapButThisPlayersOwnRelayDoesNot()
        {
            Me();
            Minimap map = Minimap.instance;
            Vector3 far = new Vector3(-3000f, 0f, 3000f);
            Vector3 pinAt = new Vector3(-2500f, 0f, 2500f);
            // A copy of the explored bits, put back in the finally so the test leaves no explored
            // area.
            System.Collections.BitArray explored = (System.Collections.BitArray)map.m_explored.Clone();
            using (With(Cfg.MapShareExplore, true, Cfg.MapSharePins, true))
            {
                try
                {
                    Assert.False(map.IsExplored(far));
                    // A relay carrying this client's own id is ignored: the far spot stays
                    // unexplored.
                    Relay(ZNet.GetUID(), far, 0, Minimap.PinType.None, "");
                    Seconds(2f);
                    Assert.False(map.IsExplored(far));

                    // The same spot from another id is marked explored.
                    Relay(90002L, far, 0, Minimap.PinType.None, "");
                    Seconds(2f);
                    Assert.True(map.IsExplored(far));

                    // Kind 1 with an Icon2 pin adds a pin with that name.
                    Relay(90002L, pinAt, 1, Minimap.PinType.Icon2, "Copper");
                    HostSession.Frames(1);
                    Minimap.PinData pin = PinAt(pinAt, 1f);
                    Assert.NotNull(pin);
                    Assert.Equal("Copper", pin.m_name);

                    // Only the plain icon pins are taken.
                    Relay(90002L, pinAt + new Vector3(50f, 0f, 0f), 1, Minimap.PinType.Death, "Grave");
                    HostSession.Frames(1);
                    Assert.Null(PinAt(pinAt + new Vector3(50f, 0f, 0f), 1f));
                }
                finally
                {
                    map.m_explored = explored;
                    Minimap.PinData pin = PinAt(pinAt, 1f);
                    if (pin != null) map.RemovePin(pin);
                }
            }
        }

        // ---- 6: ship and cart markers --------------------------------------------------------------------

        [Fact]
        public void AShipIsMarkedOnTheMapWithItsIconButNotBeyondTheNearOnlyDistance()
        {
            Player me = Me();
            // A prefab with a Piece and a Ship, standing in as a boat.
            GameObject prefab = Prefab("Karve_test", typeof(Piece), typeof(Ship));
            Piece piece = prefab.GetComponent<Piece>();
            // Gives the piece an icon if it has none, so the marker's icon can be compared by
            // reference.
            if (piece.m_icon == null) piece.m_icon = Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), Vector2.zero, 100f);
            // 30 units east and north, about 42.4 units from the player.
            Vector3 at = me.transform.position + new Vector3(30f, 0f, 30f);
            GameObject ship = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            try
            {
                using (With(Cfg.ShowShipsOnMap, true, Cfg.ShowCartsOnMap, false, Cfg.MapIconsNearOnly, false))
                {
                    // Five seconds (ten frames) give the plug-in time to place markers.
                    Seconds(5f);
                    Minimap.PinData marker = PinAt(at, 1f);
                    Assert.NotNull(marker);
                    // The marker uses the piece's own icon object, not a copy.
                    Assert.Same(piece.m_icon, marker.m_icon);

                    // Near-only with a distance of 10 puts the ship, about 42.4 away, out of
                    // range.
                    using (With(Cfg.MapIconsNearOnly, true, Cfg.MapIconsDistance, 10))
                    {
                        Seconds(2f);
                        Assert.Null(PinAt(at, 1f));
                    }
                }
                // Switched off: every marker goes.
                Seconds(2f);
                // With ship markers off after the outer block, the marker is gone too.
                Assert.Null(PinAt(at, 1f));
            }
            finally
            {
                // Destroyed through the scene so its ZDO goes with it.
                ZNetScene.instance.Destroy(ship);
                HostSession.Frames(1);
            }
        }

        // ---- 7: ward zones on the map ----------------------------------------------------------------------

        [Fact]
        public void AWardMarkedForTheMapIsListedWhenTheMapOpensAndAnUnmarkedOneIsNot()
        {
            Player me = Me();
            Minimap map = Minimap.instance;
            // A ward-like prefab with a Piece and a PrivateArea.
            GameObject prefab = Prefab("guard_stone_maptest", typeof(Piece), typeof(PrivateArea));
            Vector3 at = new Vector3(-200f, 0f, -200f);
            GameObject marked = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            GameObject plain = UnityEngine.Object.Instantiate(prefab, at + new Vector3(40f, 0f, 0f), Quaternion.identity);
            // Both wards are owned by the player and enabled, so they differ only in the map flag.
            foreach (GameObject w in new[] { marked, plain })
            {
                w.GetComponent<Piece>().SetCreator(me.GetPlayerID());
                w.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_enabled, true);
            }
            // Only the first ward is marked for the map.
            marked.GetComponent<ZNetView>().GetZDO().Set(WardMap.MapHash, true);
            using (With(Cfg.WardSystem, true, Cfg.WardMapAreas, true))
            {
                try
                {
                    map.SetMapMode(Minimap.MapMode.Large);
                    Seconds(3f);
                    // One ward is shown: the marked one; the plain one 40 units away is not.
                    Assert.Equal(1, WardMap.ShownCount);
                    // Drawn over the large map's image.
                    Assert.True(WardMap.MapView(out Rect view, out Rect uv));
                    // The view rectangle is 800 wide, compared to one decimal place.
                    Assert.Equal(800f, view.width, 1);
                }
                finally
                {
                    map.SetMapMode(Minimap.MapMode.Small);
                    ZNetScene.instance.Destroy(marked);
                    ZNetScene.instance.Destroy(plain);
                    HostSession.Frames(1);
                }
            }
        }

        [Fact]
        public void TheStarRingsChipShowsOnTheLargeMapOnlyWhileDistanceStarsAreOn()
        {
            Me();
            Minimap map = Minimap.instance;
            // Custom difficulty, distance stars and map rings all on.
            using (With(Cfg.DifficultyCustom, true, Cfg.DsOn, true, Cfg.DsMapRings, true))
            {
                try
                {
                    map.SetMapMode(Minimap.MapMode.Large);
                    HostSession.Frames(2);
                    // The chip is a Label whose text is the translated hide string.
                    Assert.Contains(GuiLog.Controls, c => c.Kind == "Label" && c.Text == Translation.T("ds_map_hide"));
                    // Turning distance stars off alone removes the chip two frames later.
                    using (With(Cfg.DsOn, false))
                    {
                        HostSession.Frames(2);
                        Assert.DoesNotContain(GuiLog.Controls, c => c.Text == Translation.T("ds_map_hide"));
                    }
                }
                finally
                {
                    map.SetMapMode(Minimap.MapMode.Small);
                    HostSession.Frames(1);
                }
            }
        }

        // ---- 10: portal pins on the map ----------------------------------------------------------------------

        [Fact]
        public void ClickingAPortalPinShowsItsCardAndASecondClickOpensThePortalPanel()
        {
            Player me = Me();
            Minimap map = Minimap.instance;
            TeleportWorld home = Portal(me.transform.position + new Vector3(2f, 0f, 0f), "HomeGate");
            TeleportWorld amber = Portal(new Vector3(300f, 0f, 300f), "AmberPass");
            Vector3 amberAt = amber.transform.position;
            TeleportWorld birch = Portal(new Vector3(100f, 0f, 300f), "BirchGate");
            // Birch's ZDO id, compared below with the pad the panel highlights.
            ZDOID birchId = birch.GetComponent<ZNetView>().GetZDO().m_uid;
            using (With(Cfg.PortalsEnabled, true, Cfg.PortalMapPins, true))
            {
                try
                {
                    Seconds(3f);
                    // After three seconds amber has a pin at its point.
                    Assert.NotNull(PinAt(amberAt, 1f));
                    map.SetMapMode(Minimap.MapMode.Large);
                    HostSession.Frames(1);

                    // A click on no portal pin is the map's own.
                    ClickMap(new Vector3(-300f, 0f, -300f), KeyCode.Mouse0);
                    HostSession.Frames(2);
                    Assert.False(PortalUi.IsOpen);
                    Assert.Equal(Minimap.MapMode.Large, map.m_mode);

                    // The first click on the pin shows its card, the second opens the panel.
                    ClickMap(amberAt, KeyCode.Mouse0);
                    HostSession.Frames(2);
                    Assert.False(PortalUi.IsOpen);

                    ClickMap(amberAt, KeyCode.Mouse0);
                    HostSession.Frames(2);
                    Assert.True(PortalUi.IsOpen);
                    // Opening the panel drops the map to Small.
                    Assert.Equal(Minimap.MapMode.Small, map.m_mode);
                    Assert.True(Drawn("AmberPass"));

                    // A click between the two pads shows their group card; a click that then picks only its second
                    // pad opens that pad.
                    PortalUi.Close();
                    map.SetMapMode(Minimap.MapMode.Large);
                    // 210 lies between birch at 100 and amber at 300 on the same line.
                    ClickMap(new Vector3(210f, 0f, 300f), KeyCode.Mouse0);
                    HostSession.Frames(2);
                    ClickMap(new Vector3(100f, 0f, 300f), KeyCode.Mouse0);
                    HostSession.Frames(2);
                    Assert.True(PortalUi.IsOpen);
                    // Reads the panel's private static highlight field by reflection and expects
                    // birch's id.
                    Assert.Equal(birchId, (ZDOID)typeof(PortalUi).GetField("_highlight", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
                }
                finally
                {
                    PortalUi.Close();
                    map.SetMapMode(Minimap.MapMode.Small);
                    ZNetScene.instance.Destroy(home.gameObject);
                    ZNetScene.instance.Destroy(amber.gameObject);
                    ZNetScene.instance.Destroy(birch.gameObject);
                    HostSession.Frames(1);
                }
            }
        }

        // ---- 12: a cart through a portal --------------------------------------------------------------------

        [Fact]
        public void AHitchedCartGoesThroughThePortalUnlessItCarriesWhatMayNotTravel()
        {
            Player me = Me();
            TeleportWorld from = Portal(me.transform.position + new Vector3(2f, 0f, 0f), "CartGate");
            // The second portal of the same tag stands 38 units east, so the two are paired.
            TeleportWorld to = Portal(me.transform.position + new Vector3(40f, 0f, 0f), "CartGate");
            GameObject prefab = Prefab("Cart_test", typeof(Piece), typeof(Vagon), typeof(Container));
            // The cart starts 3 units behind the player, within reach to hitch.
            GameObject cartGo = UnityEngine.Object.Instantiate(prefab, me.transform.position + new Vector3(0f, 0f, -3f), Quaternion.identity);
            Vagon cart = cartGo.GetComponent<Vagon>();
            ZDO cartZdo = cartGo.GetComponent<ZNetView>().GetZDO();
            GameObject ore = HostSession.Item("TestOreNoPortal", "$item_testorenoportal", 50, 1f);
            // The item is marked as not allowed through portals.
            ore.GetComponent<ItemDrop>().m_itemData.m_shared.m_teleportable = false;
            // The portal network is off so the plain paired portals carry the player, with cart
            // travel on.
            using (With(Cfg.PortalsEnabled, false, Cfg.PtCarts, true))
            {
                try
                {
                    // The server links the two portals of one tag.
                    Seconds(6f);
                    Assert.True(from.HaveTarget());
                    // Carrying what may not travel, the player stepping into the portal is refused.
                    me.GetInventory().AddItem(ore, 1);
                    // Stepping into the portal while carrying the item does not teleport.
                    Loaded.MovePlayer(from.transform.position);
                    HostSession.Frames(1);
                    Assert.False(me.IsTeleporting());
                    Assert.Contains(Localization.instance.Localize("$msg_noteleport"), MessageHud.instance.m_shown);
                    // Empties the inventory and moves away before the cart part.
                    me.GetInventory().RemoveAll();
                    Loaded.MovePlayer(Vector3.zero);

                    Loaded.Use(cart);
                    Assert.True(cart.IsAttached(me));
                    // The item now rides in the cart, not on the player.
                    cart.m_container.GetInventory().AddItem(ore, 1);

                    Loaded.MovePlayer(from.transform.position);
                    Seconds(4f);
                    // The player arrives within 5 units of the target portal, while the loaded
                    // cart stays more than 30 away from it.
                    Assert.True(Vector3.Distance(me.transform.position, to.transform.position) < 5f);
                    Assert.True(Vector3.Distance(cartZdo.GetPosition(), to.transform.position) > 30f);
                    // The plug-in's message about the cart's load is shown.
                    Assert.Contains(Translation.T("ptr_cart_items"), MessageHud.instance.m_shown);

                    Loaded.MovePlayer(Vector3.zero);
                    HostSession.Frames(1);
                    cart.m_container.GetInventory().RemoveAll();
                    // With the cart emptied, the player and the cart both arrive, the cart within
                    // 5 units of the player.
                    Loaded.MovePlayer(from.transform.position);
                    Seconds(6f);
                    Assert.True(Vector3.Distance(me.transform.position, to.transform.position) < 5f);
                    Assert.True(Vector3.Distance(cartZdo.GetPosition(), me.transform.position) < 5f);
                }
                finally
                {
                    Loaded.MovePlayer(Vector3.zero);
                    foreach (GameObject go in new[] { from.gameObject, to.gameObject })
                        if (go != null) ZNetScene.instance.Destroy(go);
                    // The cart may have been moved, so it is destroyed through its live instance
                    // if one exists, else its ZDO is removed directly if still present.
                    ZNetView live = ZNetScene.instance.FindInstance(cartZdo);
                    if (live != null) ZNetScene.instance.Destroy(live.gameObject);
                    else if (ZDOMan.instance.GetZDO(cartZdo.m_uid) != null) ZDOMan.instance.DestroyZDO(cartZdo);
                    UnityEngine.Object.Destroy(ore);
                    HostSession.Frames(1);
                }
            }
        }

        // ---- 14: dismantle vehicles ----------------------------------------------------------------------

        [Fact]
        public void ACartIsDismantledWithTheHammerOnlyNearAWorkbench()
        {
            Player me = Me();
            GameObject prefab = Prefab("Cart_dismantle_test", typeof(Piece), typeof(Vagon), typeof(BoxCollider));
            // Normal hammer removal is refused for this piece, so only the plug-in's dismantle can
            // remove it.
            prefab.GetComponent<Piece>().m_canBeRemoved = false;
            // The vehicle layer and the box collider let the remove ray hit the cart.
            prefab.layer = LayerMask.NameToLayer("vehicle");
            // The cart before the player, the hammer in hand; the remove button (middle mouse) aims at the cart, looked down at.
            GameObject cartGo = UnityEngine.Object.Instantiate(prefab, me.transform.position + new Vector3(0f, 0f, 3f), Quaternion.identity);
            Piece cart = cartGo.GetComponent<Piece>();
            GameObject bench = null;
            // A copy of the hammer's item data, unequipped in the finally.
            ItemDrop.ItemData hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.Clone();
            me.GetInventory().AddItem(hammer);
            // Hotbar key 1 takes the hammer from the first cell.
            Input.PressKey(KeyCode.Alpha1);
            HostSession.Frames(1);
            // Looks 30 degrees down so the aim falls on the cart.
            HostSession.Look(0f, -30f);
            // One middle-mouse press and two frames, the remove action.
            void Remove() { Input.PressKey(KeyCode.Mouse2); HostSession.Frames(2); }
            try
            {
                using (With(Cfg.DismantleVehicles, false)) Remove();
                // Unity's null check: a destroyed object compares equal to null, so this means the
                // cart still exists.
                Assert.True(cartGo != null);
                using (With(Cfg.DismantleVehicles, true))
                {
                    Remove();
                    Assert.True(cartGo != null);
                    // With the option on but no bench near, the game's missing-station message
                    // shows and the cart stays.
                    Assert.Contains(Localization.instance.Localize("$msg_missingstation"), MessageHud.instance.m_shown);
                    // The refusal leaves the piece's removable flag unchanged.
                    Assert.False(cart.m_canBeRemoved);

                    // A workbench station 2 units to the player's side.
                    bench = new GameObject("piece_workbench_test");
                    bench.transform.position = me.transform.position + new Vector3(-2f, 0f, 0f);
                    bench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
                    Remove();
                    // Near the bench the same press removes the cart.
                    Assert.True(cartGo == null);
                }
            }
            finally
            {
                me.UnequipItem(hammer);
                if (cartGo != null) ZNetScene.instance.Destroy(cartGo);
                if (bench != null) UnityEngine.Object.Destroy(bench);
                HostSession.Frames(1);
            }
        }
            // ---- 11: portal preview photos ----------------------------------------------------------------------

        [Fact]
        public void APortalNearThePlayerIsPhotographedIntoTheWorldsCacheFolderOnlyWithThePreviewOn()
        {
            Player me = Me();
            // The cache folder for this world, named by its UID in invariant digits.
            string folder = System.IO.Path.Combine(BepInEx.Paths.CachePath, "UltimateQOL", "PortalPhotos",
                ZNet.instance.GetWorldUID().ToString(System.Globalization.CultureInfo.InvariantCulture));
            TeleportWorld gate = Portal(me.transform.position + new Vector3(2f, 0f, 0f), "PhotoGate");
            // A second portal of the same tag, 58 units away.
            TeleportWorld other = Portal(me.transform.position + new Vector3(60f, 0f, 0f), "PhotoGate");
            Func<int> photos = () => System.IO.Directory.Exists(folder) ? System.IO.Directory.GetFiles(folder, "*.jpg").Length : 0;
            try
            {
                using (With(Cfg.PortalPreview, false))
                {
                    // 25 simulated seconds (fifty frames) with the preview off write no photo.
                    Seconds(25f);
                    Assert.Equal(0, photos());
                }
                using (With(Cfg.PortalPreview, true))
                {
                    Seconds(25f);
                    // Waits up to 100 rounds of 50 ms and one frame, as the photo may be written
                    // after the frames.
                    for (int i = 0; i < 100 && photos() == 0; i++) { System.Threading.Thread.Sleep(50); HostSession.Frames(1); }
                    Assert.True(photos() > 0);
                }
            }
            finally
            {
                ZNetScene.instance.Destroy(gate.gameObject);
                ZNetScene.instance.Destroy(other.gameObject);
                HostSession.Frames(1);
                // Removes the folder; any error is swallowed so cleanup cannot fail the test.
                try { if (System.IO.Directory.Exists(folder)) System.IO.Directory.Delete(folder, true); } catch { }
            }
        }

        // ---- 2: map legend and pin filter ----------------------------------------------------------------------

        [Fact]
        public void ClickingALegendRowHidesThatPinKindAndASecondClickShowsItAgain()
        {
            Me();
            Minimap map = Minimap.instance;
            // A bed pin the legend toggle acts on.
            Minimap.PinData bed = map.AddPin(new Vector3(-260f, 0f, 260f), Minimap.PinType.Bed, "", false, false, 0L);
            using (With(Cfg.PfMapIconLegend, true))
            {
                try
                {
                    map.SetMapMode(Minimap.MapMode.Large);
                    Seconds(1f);
                    Assert.True(MapIcons.IsShown(MapIcons.Beds));
                    ClickRow(Translation.T("mic_beds"));
                    Assert.False(MapIcons.IsShown(MapIcons.Beds));
                    Seconds(1f);
                    // A second after the row is hidden, the bed pin's UI element is inactive.
                    Assert.False(bed.m_uiElement.gameObject.activeSelf);
                    ClickRow(Translation.T("mic_beds"));
                    Assert.True(MapIcons.IsShown(MapIcons.Beds));
                    Seconds(1f);
                    Assert.True(bed.m_uiElement.gameObject.activeSelf);
                }
                finally
                {
                    // Shows beds again if an assertion failed while they were hidden, so later
                    // tests see them.
                    if (!MapIcons.IsShown(MapIcons.Beds)) MapIcons.Toggle(MapIcons.Beds);
                    map.RemovePin(bed);
                    map.SetMapMode(Minimap.MapMode.Small);
                    HostSession.Frames(1);
                }
            }
        }

        private static void ClickRow(string text)
        {
            // Index of the first Label with that text; RectOf takes the same index into the
            // recorded controls.
            int row = GuiLog.Controls.FindIndex(c => c.Kind == "Label" && c.Text == text);
            Assert.True(row >= 0, "legend row not drawn: " + text);
            // Clicks the centre of that row's rectangle, then runs two frames for the toggle to
            // apply.
            GuiLog.Click(GuiLog.RectOf(row).center);
            HostSession.Frames(2);
        }
}
}
