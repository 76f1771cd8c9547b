using System.Collections.Generic;
using System.IO;
using Host;
using Xunit;

// The plug-in, its settings and Harmony's patches are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UltimateQOL.Tests
{
    // Loads the plug-in once per test run the way stubs/Host does, into a world of its own.
    internal static class Loaded
    {
        internal static string Root = Path.Combine(Path.GetTempPath(), "uqol-tests-" + System.Environment.ProcessId);

        // The world's objects when it started (the local player's among them).
        private static HashSet<ZDOID> s_startZdos;

        // Also brings the shared world back to its start where an earlier test left it otherwise: a living local
        // player at the origin with an empty inventory, no networked object but those the world started with, no
        // window open, the game not paused.
        internal static void Ensure()
        {
            if (HostSession.Plugin == null && Directory.Exists(Root)) Directory.Delete(Root, true);
            HostSession.Start(Root, typeof(UltimateQOL.Plugin).Assembly.Location);
            if (s_startZdos == null) s_startZdos = new HashSet<ZDOID>(ZDOMan.instance.m_objectsByID.Keys);
            // A dead player comes back through the game's respawn, ten seconds after the death.
            float step = UnityEngine.Time.frameStep;
            UnityEngine.Time.frameStep = 0.5f;
            try { for (int i = 0; i < 40 && Game.instance.m_requestRespawn; i++) HostSession.Frames(1); }
            finally { UnityEngine.Time.frameStep = step; }
            Player p = Player.m_localPlayer;
            ZNetView view = p != null ? p.GetComponent<ZNetView>() : null;
            if (p == null || p.IsDead() || view == null || !view.IsValid())
            {
                Player.m_localPlayer = null;
                if (p != null) Gone(p);
                Game.instance.SpawnPlayer(UnityEngine.Vector3.zero, false);
                HostSession.Frames(1);
            }
            p = Player.m_localPlayer;
            ZDO own = p.GetComponent<ZNetView>().GetZDO();
            bool removed = false;
            foreach (ZDO zdo in new List<ZDO>(ZDOMan.instance.m_objectsByID.Values))
            {
                if (zdo == own || s_startZdos.Contains(zdo.m_uid)) continue;
                ZNetView live = ZNetScene.instance.FindInstance(zdo);
                if (live != null) ZNetScene.instance.Destroy(live.gameObject);
                else ZDOMan.instance.DestroyZDO(zdo);
                removed = true;
            }
            // The world started with no creature: those a test made without a valid ZDO are not gone yet.
            foreach (Character c in new List<Character>(Character.GetAllCharacters()))
            {
                if (c == null || c == p) continue;
                ZNetView cv = c.GetComponent<ZNetView>();
                if (cv != null && cv.IsValid()) ZNetScene.instance.Destroy(c.gameObject);
                else UnityEngine.Object.Destroy(c.gameObject);
                removed = true;
            }
            MovePlayer(UnityEngine.Vector3.zero);
            p.transform.rotation = UnityEngine.Quaternion.identity;
            p.m_lookYaw = UnityEngine.Quaternion.identity;
            p.m_lookPitch = 0f;
            p.SetMouseLook(UnityEngine.Vector2.zero);
            p.SetHealth(p.GetMaxHealth());
            p.m_stamina = p.m_maxStamina;
            p.GetInventory().RemoveAll();
            Minimap.instance.m_pins.RemoveAll(pin => pin.m_type == Minimap.PinType.Death);
            if (ConfigPanel.IsOpen) ConfigPanel.Close();
            if (Minimap.instance.m_mode != Minimap.MapMode.Small) Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            if (Menu.IsVisible()) Menu.instance.Hide();
            Game.m_paused = false;
            // The world is the server: values a test replayed as a client's must not outlive it.
            ZNet.m_isServer = true;
            Cfg.ClearServerValues();
            if (removed) HostSession.Frames(1);
        }

        // Moves the local player with its ZDO: the scene keeps only the objects whose ZDO is near the player, so a
        // player moved without it would be taken away at the next frame.
        internal static void MovePlayer(UnityEngine.Vector3 at)
        {
            Player p = Player.m_localPlayer;
            p.transform.position = at;
            ZNetView view = p.GetComponent<ZNetView>();
            if (view != null && view.IsValid()) view.GetZDO().SetPosition(at);
        }

        // Turns the local player to face a point with the mouse, for a frame: the game's hover finds what stands there.
        internal static void Face(UnityEngine.Vector3 at)
        {
            Player p = Player.m_localPlayer;
            UnityEngine.Vector3 to = at - p.transform.position;
            float yaw = UnityEngine.Quaternion.LookRotation(new UnityEngine.Vector3(to.x, 0f, to.z)).eulerAngles.y;
            HostSession.Look(UnityEngine.Mathf.DeltaAngle(p.m_lookYaw.eulerAngles.y, yaw), 0f);
        }

        // Faces the thing and presses the Use key in that frame (with the alternative key for alt), then one frame more.
        internal static void Use(UnityEngine.Component thing, bool alt = false)
        {
            UnityEngine.Input.PressKey(UnityEngine.KeyCode.E);
            if (alt) UnityEngine.Input.PressKey(UnityEngine.KeyCode.LeftShift);
            Face(thing.transform.position);
            HostSession.Frames(1);
        }

        // Removes what a test made, then one frame: networked objects through the scene, so that their ZDO goes too
        // and the scene does not build them again; others plainly.
        internal static void Gone(params UnityEngine.Object[] all)
        {
            foreach (UnityEngine.Object o in all)
            {
                if (o == null) continue;
                UnityEngine.GameObject go = o is UnityEngine.Component c ? c.gameObject : o as UnityEngine.GameObject;
                if (go == null) UnityEngine.Object.Destroy(o);
                else if (go.GetComponent<ZNetView>() != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
                else UnityEngine.Object.Destroy(go);
            }
            HostSession.Frames(1);
        }

        // What this process sends under a routed RPC name while act runs (the handler is held back meanwhile): the
        // calls it handles itself and those it sends over its connections, read at the far end of each.
        internal static List<ZPackage> Capture(string rpc, System.Action act)
        {
            ZRoutedRpc r = ZRoutedRpc.instance;
            int hash = rpc.GetStableHashCode();
            System.Delegate real = r.m_functions[hash];
            List<ZPackage> got = new List<ZPackage>();
            HashSet<byte[]> before = new HashSet<byte[]>(Arrived(r));
            int heard = s_heard.Count;
            r.m_functions[hash] = (System.Action<long, ZPackage>)((sender, pkg) => got.Add(pkg));
            try { act(); }
            finally { r.m_functions[hash] = real; }
            int routed = "RoutedRPC".GetStableHashCode();
            List<byte[]> arrived = s_heard.GetRange(heard, s_heard.Count - heard);
            arrived.AddRange(Arrived(r));
            foreach (byte[] bytes in new HashSet<byte[]>(arrived))
            {
                if (before.Contains(bytes)) continue;
                ZPackage pkg = new ZPackage(bytes);
                if (pkg.ReadInt() != routed) continue;
                ZRoutedRpc.RoutedRPCData data = new ZRoutedRpc.RoutedRPCData();
                data.Deserialize(pkg.ReadPackage());
                if (data.m_methodHash != hash) continue;
                data.m_parameters.SetPos(0);
                got.Add(data.m_parameters.ReadPackage());
            }
            return got;
        }

        // What lies unread at the far end of each connection.
        private static List<byte[]> Arrived(ZRoutedRpc r)
        {
            List<byte[]> all = new List<byte[]>();
            foreach (ZNetPeer peer in r.m_peers)
                if (peer.m_socket is ZLoopbackSocket end && end.m_other != null) all.AddRange(end.m_other.m_received);
            return all;
        }

        // The game at the other end of a test's connection: its side is read every frame, as its own frame loop
        // would, so it answers the pings and stays connected. The test registers what it listens to on the ZRpc.
        internal static ZRpc Remote(ZLoopbackSocket end)
        {
            if (s_remotes == null) s_remotes = new UnityEngine.GameObject("_RemoteGames").AddComponent<RemoteGames>();
            ZRpc rpc = new ZRpc(end);
            s_remotes.All.Add(rpc);
            return rpc;
        }

        private static RemoteGames s_remotes;
        // Every package those games took in, for Capture.
        private static readonly List<byte[]> s_heard = new List<byte[]>();

        private sealed class RemoteGames : UnityEngine.MonoBehaviour
        {
            internal readonly List<ZRpc> All = new List<ZRpc>();

            private void Update()
            {
                All.RemoveAll(r => !r.IsConnected());
                foreach (ZRpc r in All.ToArray())
                {
                    s_heard.AddRange(((ZLoopbackSocket)r.GetSocket()).m_received);
                    r.Update(UnityEngine.Time.deltaTime);
                }
            }
        }

        // Sets settings the way the file does (setting, value, ...); Dispose puts the old values back.
        internal static System.IDisposable With(params object[] pairs)
        {
            return new Undo(pairs);
        }

        // Puts a build tool that offers these pieces into the local player's hands: the game's build mode, the first
        // piece selected. Dispose puts the tool away, which ends build mode.
        internal static System.IDisposable Building(params Piece[] pieces)
        {
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData tool = new ItemDrop.ItemData();
            tool.m_shared.m_name = "$item_testhammer";
            tool.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            UnityEngine.GameObject table = new UnityEngine.GameObject("_TestPieces");
            tool.m_shared.m_buildPieces = table.AddComponent<PieceTable>();
            foreach (Piece piece in pieces) tool.m_shared.m_buildPieces.m_pieces.Add(piece.gameObject);
            p.GetInventory().AddItem(tool);
            p.EquipItem(tool);
            return new Done(() => { p.UnequipItem(tool); p.GetInventory().RemoveItem(tool); Gone(table); });
        }

        // Presses the attack button for one frame and lets it go: in build mode the game places the selected piece at
        // its ghost.
        internal static void Place()
        {
            UnityEngine.Input.PressKey(UnityEngine.KeyCode.Mouse0);
            HostSession.Frames(2);
        }

        // In build mode: opens the build menu with its button if it is shut, and rests the pointer on the button of the
        // tool's piece at this index (one frame, so the menu sees the pointer).
        internal static BuildUiPieceButton PointAtPiece(int index)
        {
            BuildUi ui = Hud.instance.m_buildUi;
            if (!ui.gameObject.activeSelf)
            {
                UnityEngine.Input.PressKey(UnityEngine.KeyCode.Mouse1);
                HostSession.Frames(1);
            }
            UnityEngine.Vector3[] c = new UnityEngine.Vector3[4];
            ((UnityEngine.RectTransform)ui.m_pieceButtons[index].transform).GetWorldCorners(c);
            ZInput.pointerPosition = (c[0] + c[2]) * 0.5f;
            HostSession.Frames(1);
            return ui.m_pieceButtons[index];
        }

        // Clicks a cell of a shown inventory grid with the mouse as the game's pointer does (Mouse0 picks up or drops,
        // Mouse1 uses), with any other keys held in the same frame.
        internal static void ClickCell(InventoryGrid grid, Vector2i pos, params UnityEngine.KeyCode[] keys)
        {
            UnityEngine.Vector3[] c = new UnityEngine.Vector3[4];
            ((UnityEngine.RectTransform)grid.m_elements.Find(e => e.m_pos.x == pos.x && e.m_pos.y == pos.y).transform).GetWorldCorners(c);
            ZInput.pointerPosition = (c[0] + c[2]) * 0.5f;
            foreach (UnityEngine.KeyCode key in keys) UnityEngine.Input.PressKey(key);
            HostSession.Frames(1);
        }

        private sealed class Done : System.IDisposable
        {
            private readonly System.Action _undo;
            internal Done(System.Action undo) { _undo = undo; }
            public void Dispose() { _undo(); }
        }

        private sealed class Undo : System.IDisposable
        {
            private readonly List<KeyValuePair<Setting, object>> _old = new List<KeyValuePair<Setting, object>>();

            internal Undo(object[] pairs)
            {
                for (int i = 0; i < pairs.Length; i += 2)
                {
                    Setting s = (Setting)pairs[i];
                    _old.Add(new KeyValuePair<Setting, object>(s, s.Entry.BoxedValue));
                    s.Entry.BoxedValue = pairs[i + 1];
                }
            }

            public void Dispose()
            {
                for (int i = _old.Count - 1; i >= 0; i--) _old[i].Key.Entry.BoxedValue = _old[i].Value;
            }
        }
    }
}
