/*
 * Client half of the Ultimate Stone feature: it sends stone actions, fuel deposits and placement
 * notices to the server, and turns the server's replies into on-screen messages, map pins, a
 * status icon and a timed area overlay on the map. Fuel is taken from the inventory before the
 * request is sent and stored per request id, so a reply or a timeout can hand back whatever the
 * server did not accept. Server replies fill the pin list and the inside flag. Tick later turns
 * these into minimap pins and the status effect, at most every half second. DrawMap paints the
 * area overlay that ShowArea starts, during repaint events.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL
{
    internal static class UStoneClient
    {
        /// <summary>
        /// Fuel already removed from the inventory for one request: the item token, the exact count
        /// removed, and the unscaled time it was sent, which the 20 second timeout is measured
        /// from.
        /// </summary>
        private sealed class Pend
        {
            internal string Token;
            internal int Taken;
            internal float At;
        }

        /// <summary>
        /// One stone as reported by the server's map list; only X and Z are sent, so Pos.y is
        /// always 0.
        /// </summary>
        private struct Pin
        {
            internal Vector3 Pos;
            internal bool On;
            internal string Owner;
        }

        /// <summary>
        /// Keyed by request id; an entry lives until the matching OnResult arrives or FuelTimeouts
        /// refunds it.
        /// </summary>
        private static readonly Dictionary<int, Pend> PendingFuel = new Dictionary<int, Pend>();
        /// <summary>
        /// Request ids whose fuel was already refunded by the timeout, mapped to their token, so a
        /// late success can take the fuel back out of the inventory.
        /// </summary>
        private static readonly Dictionary<int, string> LateFuel = new Dictionary<int, string>();
        /// <summary>
        /// Scratch list for FuelTimeouts, because PendingFuel cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<int> Expired = new List<int>(4);
        /// <summary>
        /// Request counter; SendAction pre-increments it, so the first request id is 1.
        /// </summary>
        private static int _req;
        private static readonly List<Pin> Pins = new List<Pin>(8);
        /// <summary>
        /// Pins currently placed on _map, kept so they can be removed before the next rebuild.
        /// </summary>
        private static readonly List<Minimap.PinData> MapPins = new List<Minimap.PinData>(8);
        private static Minimap _map;
        private static ZNet _net;
        private static bool _pinsDirty;
        private static bool _asked;

        /// <summary>
        /// Passes on a host, or on a client when the server runs the mod; otherwise it shows a
        /// console message and the caller sends nothing.
        /// </summary>
        private static bool ServerReady()
        {
            ZNet net = ZNet.instance;
            if (net == null)
                return false;
            if (net.IsServer() || ConfigSync.ServerHasMod)
                return true;

            UStone.Message("console_server_no_mod");
            return false;
        }

        internal static void SendAction(ZDOID id, int act, int amount = 0)
        {
            if (!ServerReady())
                return;

            // Each request takes a fresh id, so replies can be matched to PendingFuel entries.
            int req = ++_req;
            // Field order here (protocol, id, stone, action, amount) must match what the server
            // reads.
            ZPackage pkg = new ZPackage();
            pkg.Write(UStone.Protocol);
            pkg.Write(req);
            pkg.Write(id);
            pkg.Write(act);
            pkg.Write(amount);
            ServerAuth.ToServer("UQOL_US_Action", pkg, UStoneServer.OnAction);
        }

        internal static void SendFuel(ZDOID id, int amount, string token)
        {
            if (!ServerReady())
                return;

            Player player = Player.m_localPlayer;
            Inventory inv = player != null ? player.GetInventory() : null;
            if (inv == null || amount <= 0 || string.IsNullOrEmpty(token))
                return;

            // Taken is measured as the count before minus the count after, so it is the amount
            // really removed even if RemoveItem removed less than asked. With 7 carried and 10
            // asked, 7 are removed and taken is 7.
            int have = inv.CountItems(token);
            inv.RemoveItem(token, Mathf.Min(amount, have));
            int taken = have - inv.CountItems(token);
            if (taken <= 0)
                return;

            // The entry is keyed by _req + 1 because SendAction pre-increments _req, so the key
            // equals the id that goes out. If nothing is sent, the entry is refunded later by
            // FuelTimeouts.
            PendingFuel[_req + 1] = new Pend { Token = token, Taken = taken, At = Time.unscaledTime };
            SendAction(id, UStone.ActFuel, taken);
        }

        /// <summary>
        /// Returns count fuel items: it fills the inventory first, then drops the rest in front of
        /// the player in stacks of at most the max stack size. With 120 to return, 50 fitting and a
        /// stack size of 50, the drops are 50 and then 20.
        /// </summary>
        private static void GiveBack(int count)
        {
            if (count <= 0)
                return;

            try
            {
                Player player = Player.m_localPlayer;
                GameObject fuel = UStone.FuelPrefab();
                ItemDrop drop = fuel != null ? fuel.GetComponent<ItemDrop>() : null;
                if (player == null || drop == null || drop.m_itemData == null)
                {
                    Plugin.Warn("Ultimate Stone: could not give back " + count + " fuel.");
                    return;
                }

                ItemDrop.ItemData tpl = ContainerTransfer.Template(drop);
                // AddExact's result is subtracted from count, so left is whatever did not fit into
                // the inventory.
                int left = count - ContainerRegistry.AddExact(player.GetInventory(), tpl, count);
                int stack = Mathf.Max(1, tpl.m_shared.m_maxStackSize);
                Transform pos = player.transform;
                while (left > 0)
                {
                    int amount = Mathf.Min(stack, left);
                    // Drops appear one unit ahead of the player and one unit up.
                    ItemDrop.DropItem(tpl, amount, pos.position + pos.forward + Vector3.up, pos.rotation);
                    left -= amount;
                }
            }
            catch (Exception ex)
            {
                Plugin.Warn("Ultimate Stone fuel give back: " + ex.Message);
            }
        }

        /// <summary>
        /// Refunds every fuel request older than 20 seconds without a reply, and remembers its
        /// token in LateFuel in case the server's answer still arrives.
        /// </summary>
        private static void FuelTimeouts()
        {
            if (PendingFuel.Count == 0)
                return;
            float now = Time.unscaledTime;
            Expired.Clear();
            foreach (KeyValuePair<int, Pend> p in PendingFuel)
                if (now - p.Value.At > 20f)
                    Expired.Add(p.Key);
            for (int i = 0; i < Expired.Count; i++)
            {
                Pend pend = PendingFuel[Expired[i]];
                PendingFuel.Remove(Expired[i]);
                // LateFuel is emptied whenever it holds more than 32 entries, so it cannot grow
                // without bound; a reply arriving after such a clear is not matched.
                if (LateFuel.Count > 32)
                    LateFuel.Clear();
                LateFuel[Expired[i]] = pend.Token;
                GiveBack(pend.Taken);
            }
            Expired.Clear();
        }

        /// <summary>
        /// Same server check as ServerReady, but without the console message.
        /// </summary>
        internal static void SendPlaced(ZDOID id)
        {
            ZNet net = ZNet.instance;
            if (net == null || (!net.IsServer() && !ConfigSync.ServerHasMod))
                return;

            ZPackage pkg = new ZPackage();
            pkg.Write(UStone.Protocol);
            pkg.Write(id);
            ServerAuth.ToServer("UQOL_US_Placed", pkg, UStoneServer.OnPlaced);
        }

        /// <summary>
        /// Handles a server result: it settles any pending fuel, then shows the message for the
        /// result code.
        /// </summary>
        internal static void OnResult(long sender, ZPackage pkg)
        {
            try
            {
                if (!ServerAuth.FromServer(sender) || pkg == null)
                    return;
                if (pkg.ReadInt() != UStone.Protocol)
                    return;
                // Read order (protocol, request, code, value) must match the server's write order.
                int req = pkg.ReadInt();
                int code = pkg.ReadInt();
                int value = pkg.ReadInt();

                Pend pend;
                bool mine = PendingFuel.TryGetValue(req, out pend);
                if (mine)
                {
                    PendingFuel.Remove(req);
                    // Only a fuel-added result counts as accepted, capped at what was taken. With
                    // 10 taken and value 7, 3 are refunded; a value of 12 is capped to 10, so
                    // nothing is refunded; any other code refunds all 10.
                    int added = code == UStone.ResFuelAdded ? Mathf.Clamp(value, 0, pend.Taken) : 0;
                    GiveBack(pend.Taken - added);
                }

                string lateToken;
                // A success for a request that already timed out: the timeout gave the fuel back,
                // so the accepted amount is removed from the inventory again.
                if (!mine && code == UStone.ResFuelAdded && value > 0 && LateFuel.TryGetValue(req, out lateToken))
                {
                    LateFuel.Remove(req);
                    Player late = Player.m_localPlayer;
                    if (late != null)
                        late.GetInventory().RemoveItem(lateToken, value);
                    // Marking it as ours lets the fuel-added message below be shown for this late
                    // reply.
                    mine = true;
                }

                switch (code)
                {
                    case UStone.ResOn: UStone.Message("us_msg_on"); break;
                    case UStone.ResOff: UStone.Message("us_msg_off"); break;
                    case UStone.ResNoFuel: UStone.Message("us_msg_no_fuel", UStone.FuelName()); break;
                    case UStone.ResFull: UStone.Message("us_msg_full"); break;
                    case UStone.ResPlayerLimit: UStone.Message("us_msg_player_limit", value); break;
                    case UStone.ResServerLimit: UStone.Message("us_msg_server_limit", value); break;
                    case UStone.ResDenied: UStone.Message("us_msg_denied"); break;
                    case UStone.ResAdminsOnly: UStone.Message("us_msg_admins_only"); break;
                    case UStone.ResSpawnersOn: UStone.Message("us_msg_sp_on"); break;
                    case UStone.ResSpawnersOff: UStone.Message("us_msg_sp_off"); break;
                    case UStone.ResSpawnersOffServer: UStone.Message("us_msg_sp_server"); break;
                    case UStone.ResDisabled: UStone.Message("us_msg_disabled"); break;
                    case UStone.ResTooFar: UStone.Message("us_msg_too_far"); break;
                    case UStone.ResInfinite: UStone.Message("us_msg_infinite"); break;
                    // Fuel-added messages appear only for requests matched above and for a
                    // positive amount; the other codes show their message whatever the request id.
                    case UStone.ResFuelAdded:
                        if (mine && value > 0)
                            UStone.Message("us_msg_fuel_added", value, UStone.FuelName());
                        break;
                }
            }
            catch (Exception ex)
            {
                Plugin.Warn("Ultimate Stone answer: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies a stone state pushed by the server, but only when this client owns the stone's
        /// ZDO and its prefab is the stone. The reads must follow the server's write order exactly.
        /// </summary>
        internal static void OnApply(long sender, ZPackage pkg)
        {
            try
            {
                if (!ServerAuth.FromServer(sender) || pkg == null)
                    return;
                if (pkg.ReadInt() != UStone.Protocol)
                    return;
                ZDOID id = pkg.ReadZDOID();
                bool on = pkg.ReadBool();
                bool paused = pkg.ReadBool();
                long endMs = pkg.ReadLong();
                float left = pkg.ReadSingle();
                float rate = pkg.ReadSingle();
                bool spawners = pkg.ReadBool();
                int ok = pkg.ReadInt();
                bool cap = pkg.ReadBool();
                string name = pkg.ReadString();

                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
                if (zdo == null || !zdo.IsOwner() || zdo.GetPrefab() != UStone.PrefabHash)
                    return;
                UStone.Write(zdo, on, paused, endMs, left, rate, spawners, ok, cap, name);
            }
            catch (Exception ex)
            {
                Plugin.Warn("Ultimate Stone state: " + ex.Message);
            }
        }

        /// <summary>
        /// Any error in this handler is swallowed without a warning.
        /// </summary>
        internal static void OnInside(long sender, ZPackage pkg)
        {
            try
            {
                if (!ServerAuth.FromServer(sender) || pkg == null)
                    return;
                if (pkg.ReadInt() != UStone.Protocol)
                    return;
                SetInside(pkg.ReadBool());
            }
            catch
            {
            }
        }

        private static bool _inside;
        private static bool _hasSe;
        private static float _nextAsk;
        private static float _nextTick;
        private static StatusEffect _se;
        private static Vector3 _flashAt;
        private static float _flashStart;
        /// <summary>
        /// A negative value means no area overlay is active; DrawMap checks for this first.
        /// </summary>
        private static float _flashUntil = -1f;
        private static Texture2D _white;

        internal static void SetInside(bool inside)
        {
            _inside = inside;
        }

        /// <summary>
        /// Creates the status effect once and reuses it; HideAndDontSave keeps Unity from showing
        /// or saving it.
        /// </summary>
        private static StatusEffect Effect()
        {
            if (_se != null)
                return _se;
            _se = ScriptableObject.CreateInstance<StatusEffect>();
            _se.name = "UQOL_UltimateStoneArea";
            _se.hideFlags = HideFlags.HideAndDontSave;
            _se.m_ttl = 0f;
            return _se;
        }

        private static void StatusTick()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                _hasSe = false;
                return;
            }
            SEMan sem = player.GetSEMan();
            if (sem == null)
                return;

            // A missing icon option counts as enabled.
            bool want = _inside && UStone.Enabled &&
                        (Cfg.StoneStatusIcon == null || Cfg.StoneStatusIcon.Value);
            StatusEffect se = Effect();
            int hash = se.NameHash();
            bool has = sem.HaveStatusEffect(hash);
            // Name, tooltip and icon are set only when the effect is added, so they are refreshed
            // each time it is added again.
            if (want && !has)
            {
                se.m_name = "Ultimate Stone";
                se.m_tooltip = Translation.T("us_status_desc");
                se.m_icon = GameAccess.ItemIcon("Thunderstone") ?? UStoneArt.Icon;
                sem.AddStatusEffect(se, false, 0, 0f);
            }
            else if (!want && has)
            {
                sem.RemoveStatusEffect(hash, true);
            }
            _hasSe = want;
        }

        /// <summary>
        /// Replaces the whole pin list from the server. The count is clamped to 0..1000 before the
        /// loop, and setting _asked stops MapTick from asking again.
        /// </summary>
        internal static void OnMapList(long sender, ZPackage pkg)
        {
            try
            {
                if (!ServerAuth.FromServer(sender) || pkg == null)
                    return;
                if (pkg.ReadInt() != UStone.Protocol)
                    return;
                int count = Mathf.Clamp(pkg.ReadInt(), 0, 1000);
                Pins.Clear();
                for (int i = 0; i < count; i++)
                {
                    float x = pkg.ReadSingle();
                    float z = pkg.ReadSingle();
                    bool on = pkg.ReadBool();
                    string owner = pkg.ReadString();
                    Pins.Add(new Pin { Pos = new Vector3(x, 0f, z), On = on, Owner = owner });
                }
                // If a read fails partway, these flags stay unset, Pins keeps the stones read so
                // far, and MapTick asks again.
                _asked = true;
                _pinsDirty = true;
            }
            catch (Exception ex)
            {
                Plugin.Warn("Ultimate Stone map list: " + ex.Message);
            }
        }

        private static void MapTick()
        {
            // A different ZNet instance means a new session, so the server is asked again and the
            // old pins and inside state are dropped.
            if (ZNet.instance != _net)
            {
                _net = ZNet.instance;
                _asked = false;
                Pins.Clear();
                _pinsDirty = true;
                _inside = false;
            }

            Minimap minimap = Minimap.instance;
            // Pin objects belong to a single Minimap, so a new map only forgets the old
            // references; the rebuild then places fresh pins.
            if (minimap != _map)
            {
                _map = minimap;
                MapPins.Clear();
                _pinsDirty = true;
            }
            if (minimap == null || ZNet.instance == null)
                return;

            // Only remote clients ask the server for the list, at most once every 30 seconds until
            // a list arrives.
            if (!_asked && !ZNet.instance.IsServer() && ConfigSync.ServerHasMod && Time.unscaledTime >= _nextAsk)
            {
                _nextAsk = Time.unscaledTime + 30f;
                ZPackage pkg = new ZPackage();
                pkg.Write(UStone.Protocol);
                ServerAuth.ToServer("UQOL_US_MapAsk", pkg, UStoneServer.OnMapAsk);
            }

            // Pins are rebuilt only after a change, not on every tick.
            if (!_pinsDirty)
                return;
            _pinsDirty = false;

            for (int i = 0; i < MapPins.Count; i++)
            {
                if (MapPins[i] == null)
                    continue;
                try { minimap.RemovePin(MapPins[i]); } catch { }
            }
            MapPins.Clear();
            // When the feature is disabled, the old pins are still removed but no new ones are
            // added.
            if (!UStone.Enabled)
                return;

            UStoneArt.Build();
            for (int i = 0; i < Pins.Count; i++)
            {
                Minimap.PinData pin = PortalPins.AddPin(minimap, Pins[i].Pos,
                    "Ultimate Stone", Minimap.PinType.None, false);
                if (pin == null)
                    continue;
                MapIcons.Tag(pin, 14);
                // The icon shows whether the stone is on or off; if the sprite is missing, the pin
                // keeps its default icon.
                Sprite icon = Pins[i].On ? UStoneArt.PinOn : UStoneArt.PinOff;
                if (icon != null)
                    pin.m_icon = icon;
                MapPins.Add(pin);
            }
        }

        /// <summary>
        /// Starts the area overlay for the stone's position, unless an overlay is already running.
        /// </summary>
        internal static void ShowArea(UStoneMono stone)
        {
            if (stone == null || UStone.Headless)
                return;
            if (_flashUntil > Time.unscaledTime || UStoneAreaFx.Showing)
            {
                // The remaining time is rounded up and shown as at least 1 second. With 2.3
                // seconds left it shows 3; when only the effect is still showing and the timer has
                // passed, it shows 1.
                UStone.Message("us_msg_area_active", Mathf.Max(1, Mathf.CeilToInt(_flashUntil - Time.unscaledTime)));
                return;
            }

            // If the option is missing, the overlay lasts 30 seconds.
            float seconds = Cfg.StoneShowSeconds != null ? Cfg.StoneShowSeconds.Value : 30;
            UStoneAreaFx.Play(stone.transform.position, seconds);
            _flashAt = stone.transform.position;
            _flashStart = Time.unscaledTime;
            _flashUntil = Time.unscaledTime + seconds;
        }

        /// <summary>
        /// Converts the configured 0..255 channels to a 0..1 colour, defaulting to 192, 132, 252.
        /// </summary>
        internal static Color AreaColor()
        {
            int r = Cfg.StoneColorR != null ? Cfg.StoneColorR.Value : 192;
            int g = Cfg.StoneColorG != null ? Cfg.StoneColorG.Value : 132;
            int b = Cfg.StoneColorB != null ? Cfg.StoneColorB.Value : 252;
            return new Color(r / 255f, g / 255f, b / 255f, 1f);
        }

        /// <summary>
        /// Paints the area overlay on the map: one tinted, outlined square for each zone in a
        /// (2r+1) by (2r+1) block around the stone's zone. It runs only on repaint events and ends
        /// the overlay once its time has passed.
        /// </summary>
        internal static void DrawMap()
        {
            if (_flashUntil < 0f || Event.current.type != EventType.Repaint)
                return;
            float now = Time.unscaledTime;
            if (now > _flashUntil)
            {
                _flashUntil = -1f;
                return;
            }
            if (ConfigPanel.IsOpen || QolUi.Modal)
                return;
            Minimap minimap = Minimap.instance;
            Rect rect;
            Rect view;
            if (minimap == null || !WardMap.MapView(out rect, out view))
                return;

            if (_white == null)
            {
                _white = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _white.hideFlags = HideFlags.HideAndDontSave;
                _white.SetPixel(0, 0, Color.white);
                _white.Apply();
            }
            float size = minimap.m_textureSize;
            float pixel = minimap.m_pixelSize;
            float half = size * 0.5f;
            // The zone containing the stone is the centre; each zone is 64 world units wide,
            // centred on its index times 64.
            Vector2s center = ZoneSystem.GetZone(_flashAt);
            int r = UStone.Radius;
            // The overlay fades in over the first 0.6 seconds and fades out over the last second.
            float fade = Mathf.Clamp01((_flashUntil - now) / 1f) * Mathf.Clamp01((now - _flashStart) / 0.6f);
            // The fill alpha pulses between 0.1 and 1.0 of its base value, at 5 radians per
            // second.
            float pulse = 0.55f + 0.45f * Mathf.Sin((now - _flashStart) * 5f);
            Color ring = AreaColor();

            Color prevColor = GUI.color;
            // Inside the group, coordinates are relative to the map rect.
            GUI.BeginGroup(rect);
            for (int z = -r; z <= r; z++)
            {
                for (int x = -r; x <= r; x++)
                {
                    // World edges of zone (center + offset): for zone x 2 this gives 96 to 160.
                    float x0 = (center.x + x) * 64f - 32f;
                    float z0 = (center.y + z) * 64f - 32f;
                    // World position to map texture UV: divide by the size of one map pixel, shift
                    // by half the texture so world 0 lands at the middle, then divide by the
                    // texture size.
                    float u0 = (x0 / pixel + half) / size;
                    float v0 = (z0 / pixel + half) / size;
                    float u1 = ((x0 + 64f) / pixel + half) / size;
                    float v1 = ((z0 + 64f) / pixel + half) / size;
                    float px0 = (u0 - view.x) * rect.width / view.width;
                    float px1 = (u1 - view.x) * rect.width / view.width;
                    // GUI y grows downwards, so v is flipped and the upper UV edge v1 gives the
                    // top pixel edge py0.
                    float py0 = (1f - (v1 - view.y) / view.height) * rect.height;
                    float py1 = (1f - (v0 - view.y) / view.height) * rect.height;
                    // Each box is kept at least one pixel wide and high, so zones stay visible
                    // when the map is zoomed far out.
                    Rect box = Rect.MinMaxRect(px0, py0,
                        Mathf.Max(px0 + 1f, px1), Mathf.Max(py0 + 1f, py1));

                    GUI.color = new Color(ring.r, ring.g, ring.b, 0.30f * pulse * fade);
                    GUI.DrawTexture(box, _white);
                    GUI.color = new Color(ring.r, ring.g, ring.b, 0.85f * fade);
                    // Border thickness is 3 percent of the box width, and at least 1 pixel.
                    float t = Mathf.Max(1f, box.width * 0.03f);
                    GUI.DrawTexture(new Rect(box.x, box.y, box.width, t), _white);
                    GUI.DrawTexture(new Rect(box.x, box.yMax - t, box.width, t), _white);
                    GUI.DrawTexture(new Rect(box.x, box.y, t, box.height), _white);
                    GUI.DrawTexture(new Rect(box.xMax - t, box.y, t, box.height), _white);
                }
            }
            GUI.EndGroup();
            // The previous GUI colour is restored so other GUI drawing is not tinted.
            GUI.color = prevColor;
        }

        /// <summary>
        /// Runs its work at most every 0.5 seconds, and never without a network instance or on a
        /// dedicated server. Timeouts run first, so refunds happen before the map and status
        /// updates.
        /// </summary>
        internal static void Tick()
        {
            if (Time.unscaledTime < _nextTick)
                return;
            _nextTick = Time.unscaledTime + 0.5f;

            ZNet net = ZNet.instance;
            if (net == null || net.IsDedicated())
                return;

            FuelTimeouts();
            MapTick();
            StatusTick();
        }
    }
}
