using System;
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Take things through a portal along with the player: the cart the player
    // is hitched to, and on a key press the nearest empty boat or the tamed
    // creatures following the player. They are claimed before the jump and
    // moved next to the player once the jump has arrived.
    internal static class PortalTransport
    {
        // What a ride is. The cart is detached back there and attached again
        // here. A boat is only moved; a tame is moved and told to follow.
        private const int KindCart = 0, KindBoat = 1, KindTame = 2;

        /// <summary>
        /// Cap on tames per jump; Followers stops counting here, so the hover count also never
        /// shows more than 12.
        /// </summary>
        private const int MaxTames = 12;
        /// <summary>
        /// If the player has not arrived and every ride has not finished within this many seconds
        /// of leaving, the whole run is dropped.
        /// </summary>
        private const float GiveUpSeconds = 60f;

        // Time given to the moved objects to load here before the run ends.
        private const float SettleSeconds = 20f;

        /// <summary>
        /// One object taken on the current jump. Moved means its position has been written here;
        /// Done means nothing more is tried for it.
        /// </summary>
        private sealed class Ride
        {
            internal ZDOID Id;
            internal int Kind;
            internal int Index;
            internal bool Follow;
            internal bool Moved;
            internal bool Done;
            /// <summary>
            /// The cart and tame entries overwrite these. A boat keeps the defaults, but it is
            /// placed by Water and never by Spot.
            /// </summary>
            internal float Radius = 0.8f; // capsule to stand it on
            internal float Height = 1.6f;
        }

        /// <summary>
        /// Holds the rides of one jump only; Refused empties it.
        /// </summary>
        private static readonly List<Ride> Rides = new List<Ride>(8);

        // Looked up once.
        private static readonly MethodInfo VagonAttached =
            AccessTools.Method(typeof(Vagon), "IsAttached", new Type[] { typeof(Character) });

        private static readonly MethodInfo VagonDetach =
            AccessTools.Method(typeof(Vagon), "Detach");

        private static readonly FieldInfo ShipPlayers =
            AccessTools.Field(typeof(Ship), "m_players");

        private static readonly FieldInfo LoadedCarts =
            AccessTools.Field(typeof(Vagon), "m_instances");

        // Layers to stand on and layers that block a spot.
        private static readonly int FloorMask =
            LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");

        private static readonly int WallMask = LayerMask.GetMask(
            "Default", "static_solid", "terrain", "piece", "Default_small", "vehicle");

        // Pieces and hulls a boat must not be set down inside.
        private static readonly int DockMask = LayerMask.GetMask("piece", "vehicle", "static_solid");

        /// <summary>
        /// Reused buffer for TakeTames, cleared before and after, so no Character is kept between
        /// jumps.
        /// </summary>
        private static readonly List<Character> Found = new List<Character>(12);

        // Capsule centres already used this run, so one spot cannot take several.
        private static readonly List<Vector3> Taken = new List<Vector3>(16);

        internal static bool AnyOn
        {
            get { return (Cfg.PtCarts != null && Cfg.PtCarts.Value) || BoatsOn || TamesOn; }
        }

        private static bool BoatsOn
        {
            get { return Cfg.PtBoats != null && Cfg.PtBoats.Value; }
        }

        private static bool TamesOn
        {
            get { return Cfg.PtTames != null && Cfg.PtTames.Value; }
        }

        // How near a portal a boat or tame has to be.
        private static float Range
        {
            // Read as a distance and compared squared: 30 becomes 900. Values outside 5 to 100 are
            // clamped.
            get { return Cfg.PtRange != null ? Mathf.Clamp(Cfg.PtRange.Value, 5, 100) : 30f; }
        }

        /// <summary>
        /// True only while TeleportWorld.Teleport runs, so a TeleportTo from anywhere else takes no
        /// rides.
        /// </summary>
        private static bool _inPortal;
        private static bool _waiting;
        // What the key asked for this jump, decided at press time so an
        // ordinary portal touch takes neither.
        private static bool _wantBoat;
        private static bool _wantTames;

        // Portal the key was pressed at.
        private static Vector3 _wantAt;
        /// <summary>
        /// The jump's destination; the player counts as arrived within 60 m of it.
        /// </summary>
        private static Vector3 _target;
        /// <summary>
        /// Start of the run on the unscaled clock, so pausing or time scale does not stretch the
        /// timeouts.
        /// </summary>
        private static float _since;
        /// <summary>
        /// The cart detached for this jump, kept so a refused jump can hitch it again.
        /// </summary>
        private static Vagon _unhooked;

        // Portal hover text, cached per portal and settings.
        private static TeleportWorld _hoverPortal;
        private static float _hoverNext;
        private static bool _hoverBoat;
        private static int _hoverTames;
        /// <summary>
        /// A sign never produced by a real state, so the first hover always builds the string.
        /// </summary>
        private static int _hoverSign = int.MinValue;
        private static string _hoverBase;
        private static string _hoverFull;

        // When all rides had moved - the settle is timed from this.
        private static float _movedAt;

        internal static void EnterPortal(bool inside)
        {
            _inPortal = inside;
        }

        /// <summary>
        /// Copy the key's request and clear it straight away, so a later jump that the key did not
        /// start takes no boat or tames.
        /// </summary>
        internal static void Leave(Player player, Vector3 target)
        {
            bool boat = _wantBoat;
            bool tames = _wantTames;
            Vector3 at = _wantAt;
            _wantBoat = _wantTames = false;

            // Starting a jump discards anything still unfinished from an earlier run.
            Refused();

            if (!_inPortal || !AnyOn || player == null || player != Player.m_localPlayer)
            {
                return;
            }

            // Carts need no key: an attached cart goes on every portal jump.
            if (Cfg.PtCarts.Value) TakeCart(player);
            if (boat && BoatsOn) TakeBoat(player, at);
            if (tames && TamesOn) TakeTames(player, at);

            // Nothing was claimed, so there is nothing to wait for.
            if (Rides.Count == 0)
            {
                return;
            }

            _target = target;
            _since = Time.unscaledTime;
            _waiting = true;
        }

        /// <summary>
        /// Resets all run state. It is used on refusal, on giving up, when the run is done, and at
        /// the start of each Leave.
        /// </summary>
        internal static void Refused()
        {
            Rides.Clear();
            Taken.Clear();
            _waiting = false;
            _movedAt = 0f;
            _unhooked = null;
        }

        internal static void JumpFailed(Player player)
        {
            // Read before Refused clears it.
            Vagon cart = _unhooked;
            Refused();
            if (cart == null || player == null)
            {
                return;
            }

            try
            {
                // Interact on the detached cart hitches it to the player again. Errors are ignored
                // so the failed jump still completes.
                cart.Interact(player, false, false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Takes only the first cart found attached to this player. A cart with items that may not
        /// travel stays attached, and the player is told.
        /// </summary>
        private static void TakeCart(Player player)
        {
            if (VagonAttached == null)
            {
                return;
            }

            IList<Vagon> carts = null;
            try
            {
                // The cast yields null if the field is not a list of carts, and then the scene
                // search below is used.
                carts = LoadedCarts != null ? LoadedCarts.GetValue(null) as IList<Vagon> : null;
            }
            catch
            {
            }

            if (carts == null)
            {
                carts = UnityEngine.Object.FindObjectsByType<Vagon>(FindObjectsSortMode.None);
            }

            for (int i = 0; i < carts.Count; i++)
            {
                Vagon cart = carts[i];
                if (cart == null)
                {
                    continue;
                }

                bool attached = false;
                try
                {
                    // A failed call counts as not attached.
                    attached = (bool)VagonAttached.Invoke(cart, new object[] { player });
                }
                catch
                {
                }

                if (!attached)
                {
                    continue;
                }

                // A cart holding items that may not go through a portal stays behind.
                if (!Travels(cart.m_container != null ? cart.m_container.GetInventory() : null))
                {
                    Say(player, "ptr_cart_items");
                    return;
                }

                ZNetView view = cart.GetComponent<ZNetView>();
                // Claim it before detaching so the cart travels with us.
                if (view == null || !view.IsValid()) return;
                view.ClaimOwnership();

                try
                {
                    if (VagonDetach != null) VagonDetach.Invoke(cart, null);
                }
                catch
                {
                }

                // Set even if Detach failed or was not found, so JumpFailed still tries to hitch
                // it again.
                _unhooked = cart;
                Rides.Add(new Ride { Id = view.GetZDO().m_uid, Kind = KindCart, Radius = 1.1f, Height = 1.6f });
                return;
            }
        }

        private static Ship NearestBoat(Vector3 portal)
        {
            // Starting at Range squared means no boat farther than Range can win.
            float best = Range * Range;
            Ship found = null;
            List<IMonoUpdater> all = Ship.Instances;
            if (all == null)
            {
                return null;
            }

            for (int i = 0; i < all.Count; i++)
            {
                // Instances holds updaters; anything that is not a Ship becomes null and is
                // skipped in Consider.
                Consider(all[i] as Ship, portal, ref best, ref found);
            }

            return found;
        }

        /// <summary>
        /// Keeps s when it is no farther than the best so far; on a tie the later one wins. Riders
        /// are read only for boats that are near enough.
        /// </summary>
        private static void Consider(Ship s, Vector3 portal, ref float best, ref Ship found)
        {
            if (s == null)
            {
                return;
            }

            Vector3 position = s.transform.position;
            Rigidbody body = s.GetComponent<Rigidbody>();
            if (body != null)
            {
                // The nearest point of the hull, so a long ship counts by
                // its nearest part.
                position = body.ClosestPointOnBounds(portal);
            }

            float d = (position - portal).sqrMagnitude;
            if (d > best)
            {
                return;
            }

            // Leave a boat with someone aboard to the players on it.
            List<Player> riders = null;
            try
            {
                riders = ShipPlayers != null ? ShipPlayers.GetValue(s) as List<Player> : null;
            }
            catch
            {
            }

            // If the field cannot be read, the boat counts as empty.
            if (riders != null && riders.Count > 0)
            {
                return;
            }

            best = d;
            found = s;
        }

        /// <summary>
        /// Counts tames within Range of the portal that follow this player and carry no rider, at
        /// most MaxTames. With a null list it only counts, as the hover and the key check do.
        /// </summary>
        private static int Followers(Player player, Vector3 portal, List<Character> into)
        {
            List<Character> all = Character.GetAllCharacters();
            float best = Range * Range;
            int count = 0;
            for (int i = 0; i < all.Count && count < MaxTames; i++)
            {
                Character c = all[i];
                if (c == null || c.IsPlayer() || c.IsDead() || !c.IsTamed()) continue;

                // Tames are measured from their origin, not from their bounds as boats are.
                if ((c.transform.position - portal).sqrMagnitude > best) continue;

                MonsterAI ai = c.GetComponent<MonsterAI>();
                if (ai == null) continue;

                // Only those following us.
                if (ai.GetFollowTarget() != player.gameObject) continue;

                // Skip one with a rider.
                Sadle sadle = c.GetComponentInChildren<Sadle>();
                if (sadle != null && sadle.HaveValidUser()) continue;

                if (into != null) into.Add(c);
                count++;
            }
            return count;
        }

        private static void TakeBoat(Player player, Vector3 portal)
        {
            Ship boat = NearestBoat(portal);
            if (boat == null) return;

            // Only the first container under the boat is checked.
            Container box = boat.GetComponentInChildren<Container>();
            if (!Travels(box != null ? box.GetInventory() : null))
            {
                Say(player, "ptr_boat_items");
                return;
            }

            ZNetView view = boat.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            view.ClaimOwnership();

            Rides.Add(new Ride { Id = view.GetZDO().m_uid, Kind = KindBoat });
        }

        private static void TakeTames(Player player, Vector3 portal)
        {
            Found.Clear();
            Followers(player, portal, Found);

            for (int i = 0; i < Found.Count; i++)
            {
                Character tame = Found[i];
                ZNetView view = tame.GetComponent<ZNetView>();
                // A tame without a valid net view is left behind.
                if (view == null || !view.IsValid()) continue;

                view.ClaimOwnership();
                Rides.Add(new Ride
                {
                    Id = view.GetZDO().m_uid,
                    Kind = KindTame,
                    Index = i,
                    Follow = true,        // told to follow on arrival
                    Radius = Mathf.Clamp(tame.GetRadius(), 0.3f, 3f),
                    Height = Mathf.Clamp(tame.GetHeight(), 0.5f, 6f)
                });
            }

            Found.Clear();
        }

        /// <summary>
        /// A null inventory travels. One item that may not travel keeps the whole inventory back.
        /// </summary>
        private static bool Travels(Inventory inv)
        {
            if (inv == null)
            {
                return true;
            }

            List<ItemDrop.ItemData> items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                if (!BossPortal.MayTravel(items[i])) return false;
            }

            return true;
        }

        private static void Say(Player p, string key)
        {
            try
            {
                // Errors are ignored; a missing message must not stop the jump.
                p.Message(MessageHud.MessageType.Center, Translation.T(key));
            }
            catch
            {
            }
        }

        // The key with its modifier, as shown in the hover text.
        private static string Combo(KeySetting key)
        {
            // For example, with LeftShift and B this gives "Shift+B". A null key shows "?".
            KeyCode mod = Cfg.PtModifier != null ? Cfg.PtModifier.Value : KeyCode.None;
            string k = key != null ? key.Value.ToString() : "?";
            return mod == KeyCode.None ? k : ShortName(mod) + "+" + k;
        }

        private static string ShortName(KeyCode k)
        {
            // Left and right variants share one name to keep the hint short.
            if (k == KeyCode.LeftShift || k == KeyCode.RightShift) return "Shift";
            if (k == KeyCode.LeftControl || k == KeyCode.RightControl) return "Ctrl";
            if (k == KeyCode.LeftAlt || k == KeyCode.RightAlt) return "Alt";
            return k.ToString();
        }

        // Hover text: which keys do what at this portal. Nothing added when
        // the key would do nothing so the prompt stays short.
        internal static string Hover(TeleportWorld portal, string text)
        {
            if (portal == null || string.IsNullOrEmpty(text) || (!BoatsOn && !TamesOn)) return text;

            Player me = Player.m_localPlayer;
            if (me == null) return text;

            // Hover text is asked for every frame the player looks at the portal,
            // so the lookups run once a second, and the string only builds again
            // when something that feeds it has changed.
            float now = Time.unscaledTime;
            // Looked up again on another portal, or once a second has passed.
            if (portal != _hoverPortal || now >= _hoverNext)
            {
                _hoverPortal = portal;
                _hoverNext = now + 1f;
                Vector3 at = portal.transform.position;
                _hoverBoat = BoatsOn && NearestBoat(at) != null;
                _hoverTames = TamesOn ? Followers(me, at, null) : 0;
            }

            if (!_hoverBoat && _hoverTames == 0) return text;

            // Packs every input into one int. For example, a boat and 3 tames with versions 1 and
            // 2 give 1 + 6 + 64 + 16384 = 16455. The tame part is at most 25, so it stays below
            // 64.
            int sign = (_hoverBoat ? 1 : 0) + _hoverTames * 2
                       + Translation.Version * 64 + Cfg.Version * 8192;
            // The base is compared by reference. A new string with the same content still rebuilds
            // the hint.
            if (sign != _hoverSign || !ReferenceEquals(text, _hoverBase))
            {
                const string hint = "\n[<color=yellow><b>{0}</b></color>] {1}";
                string add = "";
                if (_hoverBoat) add += string.Format(hint, Combo(Cfg.PtBoatKey), Translation.T("ptr_go_boat"));
                if (_hoverTames > 0) add += string.Format(hint, Combo(Cfg.PtTameKey), Translation.T("ptr_go_tames", _hoverTames));
                _hoverSign = sign;
                _hoverBase = text;
                _hoverFull = text + add;
            }
            return _hoverFull;
        }

        /// <summary>
        /// Handles the boat and tame keys at the hovered portal. If both are pressed in one frame,
        /// the boat key wins. Every check runs before any flag is set, so a refused press claims
        /// nothing.
        /// </summary>
        private static void Keys()
        {
            if (!BoatsOn && !TamesOn) return;

            bool boat = BoatsOn && Cfg.PtBoatKey != null && Cfg.PtBoatKey.Value != KeyCode.None
                        && GameAccess.KeyDown(Cfg.PtBoatKey.Value);
            bool tames = !boat && TamesOn && Cfg.PtTameKey != null && Cfg.PtTameKey.Value != KeyCode.None
                        && GameAccess.KeyDown(Cfg.PtTameKey.Value);
            if (!boat && !tames) return;

            // With a modifier set, it has to be held as well.
            KeyCode mod = Cfg.PtModifier != null ? Cfg.PtModifier.Value : KeyCode.None;
            if (mod != KeyCode.None && !GameAccess.KeyHeld(mod)) return;

            Player me = Player.m_localPlayer;
            if (me == null || me.IsDead() || me.IsTeleporting() || GameAccess.KeyboardBusy()) return;

            // The portal is the one under the cursor, found through the parents of the hovered
            // object.
            GameObject hovered = me.GetHoverObject();
            TeleportWorld portal = hovered != null ? hovered.GetComponentInParent<TeleportWorld>() : null;
            if (portal == null) return;

            Vector3 at = portal.transform.position;

            // Say why it will not go rather than setting off and doing nothing.
            if (boat && NearestBoat(at) == null)
            {
                Say(me, "ptr_no_boat");
                return;
            }

            // The far portal needs open water near it for the boat.
            Vector3 landing;
            Vector3 spot;
            // An unlinked portal skips this check. On arrival, Move checks for water again.
            if (boat && Destination(portal, out landing) && !Water(landing, out spot))
            {
                Say(me, "ptr_boat_dest_water");
                return;
            }

            if (tames && Followers(me, at, null) == 0)
            {
                Say(me, "ptr_no_tames");
                return;
            }

            // Set only for the Teleport call. Its TeleportTo prefix reaches Leave, which reads
            // these flags; the finally block clears them if Leave was never reached.
            _wantBoat = boat;
            _wantTames = tames;
            _wantAt = at;

            try
            {
                portal.Teleport(me);
            }
            finally
            {
                _wantBoat = _wantTames = false;
            }
        }

        /// <summary>
        /// Keys runs first, so a press is handled even when no run is waiting.
        /// </summary>
        internal static void Tick()
        {
            float now = Time.unscaledTime;

            Keys();

            if (!_waiting)
            {
                return;
            }

            Player me = Player.m_localPlayer;
            // Past GiveUpSeconds the run is dropped, even if the player has not yet arrived.
            if (me == null || ZNetScene.instance == null || ZDOMan.instance == null
                || now - _since > GiveUpSeconds)
            {
                Refused();
                return;
            }

            // Travelling right now - ours moves on a later tick.
            if (me.IsTeleporting()) return;

            // Not arrived yet.
            if ((me.transform.position - _target).sqrMagnitude > 60f * 60f) return;

            bool moving = false;
            for (int i = 0; i < Rides.Count; i++)
            {
                Ride r = Rides[i];
                if (r.Done) continue;

                // Move it first, then finish it once it has loaded here.
                try
                {
                    // A ride can be moved and finished on the same tick. An exception marks only
                    // that ride done, so the others carry on.
                    if (!r.Moved) Move(r, me);
                    if (r.Moved) Finish(r, me);
                }
                catch
                {
                    r.Done = true;
                }

                if (!r.Done) moving = true;
            }

            // Nothing left to do, out of time, or all moved and settled.
            if (!moving || now - _since > GiveUpSeconds - 1f
                || (Rides.Count > 0 && AllMovedFor(now)))
            {
                Refused();
            }
        }

        // True once every ride has moved and SettleSeconds have passed since.
        private static bool AllMovedFor(float now)
        {
            for (int i = 0; i < Rides.Count; i++)
            {
                if (!Rides[i].Moved) return false;
            }

            if (_movedAt <= 0f) _movedAt = now;
            bool settled = now - _movedAt > SettleSeconds;
            if (settled) _movedAt = 0f;
            return settled;
        }

        // Put a ride next to the player here: a boat in open water nearby,
        // anything else on a free spot in front of the player.
        private static void Move(Ride r, Player me)
        {
            // Its ZDO is gone, so there is nothing to move.
            ZDO zdo = ZDOMan.instance.GetZDO(r.Id);
            if (zdo == null)
            {
                r.Done = true;
                r.Moved = true;
                return;
            }

            Vector3 me_pos = me.transform.position;
            Vector3 me_fwd = me.transform.forward;
            // Flattened to the ground. When the player looks straight up or down, world forward is
            // used instead.
            me_fwd.y = 0f;
            if (me_fwd.sqrMagnitude < 0.01f) me_fwd = Vector3.forward;
            me_fwd.Normalize();
            Vector3 at;
            Quaternion rot = Quaternion.LookRotation(me_fwd, Vector3.up);

            if (r.Kind == KindBoat)
            {
                Vector3 landing;
                if (!Water(me_pos, out landing))
                {
                    Say(me, "ptr_boat_water");
                    // Left with Moved false. The run then ends through the done check instead of
                    // the settle.
                    r.Done = true;
                    return;
                }

                at = landing;

                // Point the prow away from the player, out to the water.
                Vector3 seaward = landing - me_pos;
                seaward.y = 0f;
                rot = Quaternion.LookRotation(seaward.sqrMagnitude > 0.01f
                    ? seaward : me_fwd, Vector3.up);
            }
            else
            {
                at = Spot(me_pos, me_fwd, r);
            }

            // Take it before writing its position.
            if (!zdo.IsOwner())
            {
                // Take ownership before writing the position.
                zdo.SetOwner(ZDOMan.GetSessionID());
            }

            // Move a loaded instance directly as well, so it does not keep
            // its old transform.
            ZNetView view = ZNetScene.instance.FindInstance(zdo);
            if (view != null)
            {
                Transform t = view.transform;
                t.position = at;
                t.rotation = rot;

                // Snap the body and stop it so it does not carry on moving.
                Rigidbody body = view.GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.position = at;
                    body.rotation = rot;
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
            }

            zdo.SetPosition(at);
            zdo.SetRotation(rot);

            // A moved tame gets its home reset to where it was set down.
            if (r.Kind == KindTame && TameHome.On)
            {
                TameHome.SetHome(zdo, view != null ? view.GetComponent<BaseAI>() : null, at);
            }

            r.Moved = true;

            // A boat, or a tame not told to follow, has nothing more to do. A
            // cart and a follower wait in Finish until they have loaded here.
            if (r.Kind == KindBoat || (r.Kind == KindTame && !r.Follow))
            {
                r.Done = true;
            }
        }

        /// <summary>
        /// Returns without marking done while the object is not yet loaded here, so Tick tries
        /// again until the run gives up.
        /// </summary>
        private static void Finish(Ride r, Player me)
        {
            if (r.Done) return;

            ZDO zdo = ZDOMan.instance.GetZDO(r.Id);
            if (zdo == null) return;
            ZNetView view = ZNetScene.instance.FindInstance(zdo);
            if (view == null) return;

            if (r.Kind == KindCart)
            {
                Vagon cart = view.GetComponent<Vagon>();
                bool attached = false;
                try
                {
                    attached = cart != null && VagonAttached != null
                               && (bool)VagonAttached.Invoke(cart, new object[] { me });
                }
                catch
                {
                }

                // Hitched only within 7 m. A farther cart, or one already attached, is still
                // marked done below, so there is a single try once it has loaded.
                if (cart != null && !attached
                    && (cart.transform.position - me.transform.position).sqrMagnitude < 7f * 7f)
                {
                    // Hitch the cart again when it is near.
                    LineUp(cart, me, zdo);
                    cart.Interact(me, false, false);
                }
            }
            else if (r.Kind == KindTame)
            {
                MonsterAI ai = view.GetComponent<MonsterAI>();
                if (ai != null) ai.SetFollowTarget(me.gameObject);
            }

            r.Done = true;
        }

        // Bring the player to the cart's attach point before hitching: onto the
        // floor there when the way is clear, else turn the cart to face the player.
        private static void LineUp(Vagon cart, Player me, ZDO zdo)
        {
            if (cart.m_attachPoint == null) return;

            Vector3 player = me.transform.position;
            // The spot where the player stands to pull: the attach point minus its offset.
            Vector3 spot = cart.m_attachPoint.position - cart.m_attachOffset;
            // Already within 0.6 m horizontally, so there is nothing to line up.
            if (new Vector3(spot.x - player.x, 0f, spot.z - player.z).sqrMagnitude < 0.6f * 0.6f)
            {
                return;
            }

            // Clear line at chest height to the spot and a floor under it.
            Vector3 foot = player + Vector3.up * 1.2f;
            RaycastHit cast;
            Vector3 stand;
            Quaternion lookAt;
            Rigidbody here;
            if (!Physics.Linecast(foot, new Vector3(spot.x, foot.y, spot.z), FloorMask, QueryTriggerInteraction.Ignore)
                && Physics.Raycast(new Vector3(spot.x, player.y + 1.5f, spot.z),
                    Vector3.down, out cast, 4f, FloorMask, QueryTriggerInteraction.Ignore))
            {
                // Raised 5 cm so the player does not start inside the floor.
                Vector3 on = cast.point + Vector3.up * 0.05f;
                me.transform.position = on;
                Rigidbody body = me.GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.position = on;
                    body.linearVelocity = Vector3.zero;
                }
                return;
            }

            // Otherwise turn the cart so its attach point faces the player.
            stand = new Vector3(player.x - cart.transform.position.x, 0f,
                                player.z - cart.transform.position.z);
            // The player is at the cart's centre, so there is no direction to turn to.
            if (stand.sqrMagnitude < 0.01f)
            {
                return;
            }

            lookAt = Quaternion.LookRotation(stand.normalized, Vector3.up);
            // The attach point lies behind the cart's origin, so turn a further 180° to bring it
            // to the player's side.
            if (cart.transform.InverseTransformPoint(cart.m_attachPoint.position).z < 0f)
            {
                lookAt = lookAt * Quaternion.Euler(0f, 180f, 0f);
            }
            cart.transform.rotation = lookAt;

            here = cart.GetComponent<Rigidbody>();
            if (here != null)
            {
                here.rotation = lookAt;
                here.angularVelocity = Vector3.zero;
            }
            // The rotation goes to the ZDO only while this client owns it.
            if (zdo != null && zdo.IsOwner()) zdo.SetRotation(lookAt);
        }

        // A free spot in front of the player: rings of angles ahead, each spot
        // with a clear line to it, floor below, room for the capsule and not
        // on one already taken this run.
        private static Vector3 Spot(Vector3 at, Vector3 fwd, Ride r)
        {
            // Up to 27 probes: 9 angles in each of 3 rings. With radius 0.8 the rings lie at 2.2,
            // 4.4 and 6.6 m.
            Quaternion look = Quaternion.LookRotation(fwd, Vector3.up);
            Vector3 up = Vector3.up * 1.2f;
            float agent = r.Radius;

            float[] angles = { 0f, 25f, -25f, 50f, -50f, 75f, -75f, 100f, -100f };
            for (int ring = 0; ring < 3; ring++)
            {
                float dist = 1.4f + agent + ring * (agent * 2f + 0.6f);
                for (int i = 0; i < angles.Length; i++)
                {
                    Vector3 dir = look * Quaternion.Euler(0f, angles[i], 0f) * Vector3.forward;
                    Vector3 probe = at + dir * dist;

                    RaycastHit hit;
                    if (Physics.Linecast(up + at, new Vector3(probe.x, up.y + at.y, probe.z), WallMask, QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }

                    if (!Physics.Raycast(new Vector3(probe.x, at.y + 1.5f, probe.z),
                        Vector3.down, out hit, 4f, FloorMask, QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }

                    // Room for a capsule as tall as the creature.
                    Vector3 centre = hit.point + Vector3.up * 0.05f;
                    // For radius 0.8 and height 1.6, both ends of the capsule sit at 0.95 m, so it
                    // checks a sphere of radius 0.72.
                    float tall = Mathf.Max(agent * 2f, r.Height);
                    if (Physics.CheckCapsule(centre + Vector3.up * (agent + 0.15f),
                        centre + Vector3.up * Mathf.Max(agent + 0.15f, tall - agent),
                        agent * 0.9f, WallMask, QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }

                    // Not on top of one already placed.
                    bool taken = false;
                    for (int t = 0; t < Taken.Count && !taken; t++)
                    {
                        // Closer than the radius plus 0.9 m to a used spot counts as taken; only
                        // this ride's radius is used.
                        taken = (Taken[t] - centre).sqrMagnitude < (agent + 0.9f) * (agent + 0.9f);
                    }

                    if (taken) continue;

                    // Kept until Refused, so later rides on this run avoid the spot. The fallback
                    // below is not recorded, so several rides can share it.
                    Taken.Add(centre);
                    return centre + Vector3.up * 0.2f;
                }
            }

            // Nowhere free - put it where the player stands.
            return at + Vector3.up * 0.2f;
        }

        // Position of the portal this one is linked to.
        private static bool Destination(TeleportWorld portal, out Vector3 at)
        {
            // False when the portal is unlinked or the linked portal's ZDO is not known here.
            at = Vector3.zero;
            ZNetView view = portal.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null || ZDOMan.instance == null)
            {
                return false;
            }

            ZDO other = ZDOMan.instance.GetZDO(zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
            if (other == null)
            {
                return false;
            }

            at = other.GetPosition();
            return true;
        }

        // Ground height: the loaded heightmap where there is one, else the
        // world generator's.
        private static float Ground(Vector3 p)
        {
            if (Heightmap.FindHeightmap(p) != null)
            {
                return ZoneSystem.instance.GetGroundHeight(p);
            }

            WorldGenerator wg = WorldGenerator.instance;
            return wg != null ? wg.GetHeight(p.x, p.z) : ZoneSystem.instance.GetGroundHeight(p);
        }

        // Look in widening rings around a point for water deep enough for a
        // boat and clear of pieces and hulls.
        private static bool Water(Vector3 at, out Vector3 spot)
        {
            // Left at the starting point when no water is found.
            spot = at;
            if (ZoneSystem.instance == null) return false;

            float surface = ZoneSystem.instance.m_waterLevel;

            // Rings at 6, 12, up to 60 m, nearest first. Points per ring are max(8, round(r ×
            // 0.8)): 8 at 6 m, 10 at 12 m, 48 at 60 m.
            for (float radius = 6f; radius <= 64f; radius += 6f)
            {
                int n = Mathf.Max(8, Mathf.RoundToInt(radius * 0.8f));
                for (int i = 0; i < n; i++)
                {
                    float angle = i * Mathf.PI * 2f / n;
                    Vector3 probe = at + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                    // The ground has to lie at least 2 m below the water surface.
                    if (Ground(probe) > surface - 2f) continue;   // too shallow
                    if (Physics.CheckSphere(
                        new Vector3(probe.x, surface + 0.5f, probe.z),
                        3f, DockMask, QueryTriggerInteraction.Ignore)) continue;    // not inside a dock or hull
                    spot = new Vector3(probe.x, surface, probe.z);
                    return true;
                }
            }
            return false;
        }
    }
}
