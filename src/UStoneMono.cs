/*
 * Runs the client side of one Ultimate Stone piece: hover text, use-key and fuel input, and the
 * visual show of lifting pillars, inked rings, rune glow, arcs, bolts and light. It acts on the
 * piece's synced ZDO: Check reads power state from it every half second and either snaps the look
 * to its end pose or lets Update animate the change. Update then runs, in order: lift and ink
 * easing, Pose, hit decay, Glow, sparks and Arcs, Lighting, and finally Bolts once the pillars are
 * fully up. Pose, Glow and InkOne share one MaterialPropertyBlock, so each clears it before
 * setting a colour. Player actions are sent as messages through UStoneClient, and the owning
 * client hands back stored fuel when the piece is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace UltimateQOL
{
    // Client copy (only active pieces): draws the burning — the thunders, the sparks, the
    // lightning that drops onto structures — the rune pulse, the hum and the light.
    internal sealed class UStoneMono : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Both are fetched in Awake; the WearNTear's destroy event drives the fuel return.
        /// </summary>
        private ZNetView _nview;
        private WearNTear _wnt;

        /// <summary>
        /// Pieces of the UQ_Look child hierarchy, filled by FindLook; the renderers can be null and
        /// each use checks for that.
        /// </summary>
        private Transform _outer, _inner, _circle;
        private Renderer _letters, _outerR, _innerR, _circleR, _stoneGlow, _stepGlow;
        private readonly Transform[] _thunder = new Transform[3];
        private readonly ParticleSystem[] _sparks = new ParticleSystem[3];
        private ParticleSystem _hitSparks;
        private Light _light; private Transform _lightT;
        private MaterialPropertyBlock _mpb;
        /// <summary>
        /// Per-pillar landing bookkeeping: _down marks a pillar as resting, and _landAt is when it
        /// touched down, which times the bounce.
        /// </summary>
        private readonly bool[] _down = new bool[3];
        private readonly float[] _landAt = new float[3];

        /// <summary>
        /// Forces the first Check to jump straight to the end pose instead of animating from
        /// nothing.
        /// </summary>
        private bool _snap = true;
        /// <summary>
        /// Power state read from the ZDO: 0 off, 1 burning, 2 paused; -1 until the first Check so
        /// that check always counts as a change.
        /// </summary>
        private int _state = -1;
        private bool _look, _near, _sentPlaced, _sparking, _arcing, _lightOn;
        private int _boltFrom, _pair; private Vector3 _boltTo;
        /// <summary>
        /// A _boltEnd below zero means no bolt is on screen.
        /// </summary>
        private float _nextCheck, _nextBolt, _nextJitter, _nextArc, _boltEnd = -1f;
        /// <summary>
        /// _lift and _ink run 0..1 toward the powered target, and _hit runs 1..0 after each bolt;
        /// the Shown fields start at -1 so the first Glow always writes its colours.
        /// </summary>
        private float _orbit, _lift, _ink, _hit, _flashAt = -10f, _glowShown = -1f, _lettersShown = -1f, _ringsShown = -1f;
        private readonly LineRenderer[] _bolts = new LineRenderer[4], _arcs = new LineRenderer[3];
        private readonly Vector3[] _pts = new Vector3[9], _arcPts = new Vector3[6];
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        // Rest pose of each pillar.
        private static readonly Vector3[] RestPos = { new Vector3(0.60f, 0.385f, 0.40f), new Vector3(-0.57f, 0.385f, 0.34f), new Vector3(0.10f, 0.385f, -0.53f) };
        /// <summary>
        /// Rest rotation of each pillar, paired by index with RestPos.
        /// </summary>
        private static readonly Quaternion[] RestRot = { Quaternion.Euler(14f, 40f, 78f), Quaternion.Euler(-9f, 160f, 96f), Quaternion.Euler(22f, 285f, 64f) };
        private Component _zap;
        private string _hover;
        private float _hoverAt = -10f;
        /// <summary>
        /// Every live stone that had a ZDO when it woke.
        /// </summary>
        internal static readonly List<UStoneMono> All = new List<UStoneMono>(8);

        /// <summary>
        /// Null when there is no view or the view has no ZDO; callers bail out on null.
        /// </summary>
        internal ZDO Zdo => _nview != null ? _nview.GetZDO() : null;

        private void Awake()
        {
            // Without a ZDO the stone is not registered and the look is never found, so Update
            // returns at once.
            _nview = GetComponent<ZNetView>();
            if (_nview == null || _nview.GetZDO() == null) return;
            All.Add(this);
            _wnt = GetComponent<WearNTear>();
            // Subscribed here and unsubscribed in OnDestroy so the handler never outlives this
            // component.
            if (_wnt != null) _wnt.m_onDestroyed += OnPieceDestroyed;
            // Headless has nothing to draw.
            if (!UStone.Headless) FindLook();
        }

        // Announce first placement — once, from the player who placed the piece.
        private void Start()
        {
            // Sends the placed message at most once per instance, and only when the ZDO has no KOk
            // value yet and its creator is the local player.
            ZDO zdo = Zdo; Player pl = Player.m_localPlayer;
            if (zdo == null || pl == null || _sentPlaced) return;
            if (zdo.GetInt(UStone.KOk, 0) != 0) return;
            if (zdo.GetLong(ZDOVars.s_creator) != pl.GetPlayerID()) return;
            _sentPlaced = true;
            UStoneClient.SendPlaced(zdo.m_uid);
        }
        private void OnDestroy()
        {
            // Runs even if Awake returned early; removing an instance that is not in the list
            // changes nothing.
            All.Remove(this);
            if (_wnt != null) _wnt.m_onDestroyed -= OnPieceDestroyed;
        }

        // Owner: when the stone goes, hand back the fuel it still holds.
        private void OnPieceDestroyed()
        {
            // Errors are only logged, so a failure here cannot break the piece's destruction.
            try
            {
                ZDO zdo = Zdo;
                // Only the ZDO owner drops fuel, so other clients never spawn duplicates.
                if (zdo == null || _nview == null || !_nview.IsOwner()) return;
                int units = UStone.WholeUnits(UStone.Left1x(zdo));
                if (units <= 0) return;

                GameObject fp = UStone.FuelPrefab();
                ItemDrop drop = fp != null ? fp.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData == null) return;

                // Clamped to at least 1 so the loop below always shrinks units and ends.
                int stack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
                Vector3 pos = transform.position + Vector3.up * 0.6f;
                // Splits the fuel into full stacks plus a remainder: 130 units with a stack size
                // of 50 drop as 50, 50 and 30, each scattered up to 0.3 around a point 0.6 above
                // the stone.
                while (units > 0)
                {
                    int take = Mathf.Min(units, stack);
                    units -= take;
                    // A fresh clone per drop, so no two stacks share one item object.
                    ItemDrop.ItemData stackItem = drop.m_itemData.Clone();
                    stackItem.m_dropPrefab = fp;
                    ItemDrop.DropItem(stackItem, take, pos + UnityEngine.Random.insideUnitSphere * 0.3f,
                        Quaternion.identity);
                }
            }
            catch (Exception e) { Plugin.Warn("Ultimate Stone fuel return: " + e.Message); }
        }

        // ---- Hover ----

        public string GetHoverName() { return "Ultimate Stone"; }
        public float GetHoverOffset() { return 0f; }

        /// <summary>
        /// Caches the built text for 0.25 s of unscaled time so the hover does not rebuild every
        /// frame; setting _hover to null forces a rebuild on the next call.
        /// </summary>
        public string GetHoverText()
        {
            if (_hover != null && Time.unscaledTime - _hoverAt < 0.25f) return _hover;
            _hoverAt = Time.unscaledTime;
            _hover = BuildHover();
            return _hover;
        }

        /// <summary>
        /// Shows owner, blocked notice, burning/paused/inactive state, fuel or infinite, spawner
        /// mode and cap, then the key hints; when the system is off it stops after the first
        /// notice.
        /// </summary>
        private string BuildHover()
        {
            ZDO zdo = Zdo;
            if (zdo == null) return "Ultimate Stone";

            StringBuilder sb = new StringBuilder(256);
            sb.Append("Ultimate Stone");

            if (!UStone.Enabled)
            {
                sb.Append("\n<color=#FF7A66>").Append(Translation.T("us_hover_system_off")).Append("</color>");
                return sb.ToString();
            }

            string who = zdo.GetString(UStone.KName, "");
            if (who.Length > 0) sb.Append('\n').Append(Translation.T("us_hover_owner", who));

            bool burning = zdo.GetBool(UStone.KOn, false);
            bool paused = zdo.GetBool(UStone.KPaused, false);
            // A KOk of 2 reads as blocked, and the notice is shown only while StoneAdminsBuild is
            // set.
            if (Cfg.StoneAdminsBuild != null && Cfg.StoneAdminsBuild.Value &&
                zdo.GetInt(UStone.KOk, 0) == 2)
                sb.Append("\n<color=#FF7A66>").Append(Translation.T("us_hover_blocked")).Append("</color>");
            sb.Append('\n');
            if (!burning) sb.Append(Translation.T("us_hover_inactive"));
            else if (paused) sb.Append("<color=#C084FC>").Append(Translation.T("us_hover_paused")).Append("</color>");
            else sb.Append("<color=#7CFC9A>").Append(Translation.T("us_hover_active")).Append("</color>");

            float left = UStone.Left1x(zdo);
            if (UStone.Infinite) sb.Append('\n').Append(Translation.T("us_hover_fuel_inf"));
            else sb.Append('\n').Append(Translation.T("us_hover_fuel",
                UStone.Units(left), UStone.Capacity, UStone.Clock(UStone.Remaining(zdo))));

            bool spawners = zdo.GetBool(UStone.KSpawners, false);
            // When the server forbids spawners, that message replaces the on/off value.
            string spMode = !UStone.SpawnersAllowed ? Translation.T("us_hover_sp_server")
                          : Translation.T(spawners ? "us_hover_sp_on" : "us_hover_sp_off");
            sb.Append('\n').Append(Translation.T("us_hover_spawners", spMode));
            // Spawners are capped — surface it so players aren't left wondering why their
            // bubble isn't spawning anymore.
            if (spawners && zdo.GetBool(UStone.KCap, false))
                sb.Append(" · <color=#FFB81A>").Append(Translation.T("us_hover_cap")).Append("</color>");

            string keyLabel = PieceConfig.UseKey();
            sb.Append("\n[<color=yellow><b>").Append(keyLabel).Append("</b></color>] ")
              .Append(Translation.T(burning ? "us_hover_turn_off" : "us_hover_turn_on"));
            sb.Append("\n[<color=yellow><b>").Append(GameAccess.Localize("$KEY_AltPlace")).Append(" + ").Append(keyLabel).Append("</b></color>] ")
              .Append(Translation.T("us_hover_show"));
            KeyCode sk = Cfg.StoneSpawnerKey != null ? Cfg.StoneSpawnerKey.Value : KeyCode.None;
            if (UStone.SpawnersAllowed && sk != KeyCode.None)
                sb.Append("\n[<color=yellow><b>").Append(PieceConfig.ModifierLabel(sk)).Append(" + ").Append(keyLabel).Append("</b></color>] ")
                  .Append(Translation.T("us_hover_spawn_key"));
            // The 1-8 fuel hint is hidden in infinite mode, where fuel is not used.
            if (!UStone.Infinite)
                sb.Append("\n[<color=yellow><b>1-8</b></color>] ")
                  .Append(Translation.T("us_hover_add", UStone.FuelName()));
            return sb.ToString();
        }

        // E toggles · spawner key + E cycles the spawner filter ·
        // alt + E shows the covered area.
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Rejects held presses and anyone but the local player; everything after returns true,
            // which marks the press as handled.
            if (hold || user == null || user != Player.m_localPlayer) return false;
            ZDO zdo = Zdo;
            if (zdo == null) return false;
            // Clears the hover cache so the next hover shows the new state.
            _hover = null;

            if (!UStone.Enabled) { UStone.Message("us_msg_disabled"); return true; }

            // Held spawner key + E → spawner filter, checked before anything else.
            KeyCode sk = Cfg.StoneSpawnerKey != null ? Cfg.StoneSpawnerKey.Value : KeyCode.None;
            // Checked before alt so that spawner key plus E never toggles the stone.
            if (sk != KeyCode.None && GameAccess.KeyHeld(sk))
            {
                UStoneClient.SendAction(zdo.m_uid, UStone.ActSpawners);
                return true;
            }

            // Hold alt → show the power area (client-only, no server needed).
            if (alt) { UStoneClient.ShowArea(this); return true; }

            // Only a request is sent; the stone's look changes once the ZDO reflects it, through
            // Check.
            UStoneClient.SendAction(zdo.m_uid, UStone.ActToggle);
            return true;
        }

        // Only the configurable fuel: 1 per press, or as much as fits with shift.
        // Any other item falls through to normal interaction (open build menus, etc.).
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Returning false for any item that is not the fuel token lets the game handle it
            // normally.
            if (user == null || item == null || user != Player.m_localPlayer || !UStone.Enabled) return false;
            ZDO zdo = Zdo;
            string token = UStone.FuelToken();
            if (zdo == null || token == null || item.m_shared == null || item.m_shared.m_name != token) return false;
            _hover = null;
            if (UStone.Infinite) { UStone.Message("us_msg_infinite"); return true; }

            // With no fuel in the inventory the press is still consumed, but nothing is sent.
            int have = user.GetInventory().CountItems(token);
            if (have <= 0) return true;
            // Free room in whole units: capacity 100 with 70 held leaves 30.
            int cap = UStone.Capacity - UStone.Units(UStone.Left1x(zdo));
            if (cap <= 0) { UStone.Message("us_msg_full"); return true; }

            bool shift = GameAccess.KeyHeld(KeyCode.LeftShift) || GameAccess.KeyHeld(KeyCode.RightShift);
            // Shift sends as much as both the room and the inventory allow: 45 carried with 30
            // free sends 30; without shift it sends 1.
            UStoneClient.SendFuel(zdo.m_uid, shift ? Mathf.Min(have, cap) : 1, token);
            return true;
        }

        // ---- Look (client only) ----

        private void FindLook()
        {
            // Returns without setting _look if the art child is missing, which keeps Update idle.
            Transform look = transform.Find("UQ_Look");
            if (look == null) return;
            _outer = look.Find("OuterRing"); _inner = look.Find("InnerRing");
            _circle = look.Find("Circle"); _letters = Rend(look, "Letters");
            _outerR = _outer != null ? _outer.GetComponent<Renderer>() : null;
            _innerR = _inner != null ? _inner.GetComponent<Renderer>() : null;
            _circleR = _circle != null ? _circle.GetComponent<Renderer>() : null;
            _stoneGlow = Rend(look, "StoneGlow"); _stepGlow = Rend(look, "StepGlow");
            Transform thr = look.Find("Thunder");
            for (int i = 0; i < 3; i++)
            {
                _thunder[i] = thr != null ? thr.Find("Thunder" + i) : null;
                Transform sp = _thunder[i] != null ? _thunder[i].Find("Sparks") : null;
                _sparks[i] = sp != null ? sp.GetComponent<ParticleSystem>() : null;
                Transform ar = _thunder[i] != null ? _thunder[i].Find("Arc") : null;
                _arcs[i] = ar != null ? ar.GetComponent<LineRenderer>() : null;
            }
            for (int i = 0; i < 4; i++)
            {
                Transform b = look.Find("Bolt" + i);
                _bolts[i] = b != null ? b.GetComponent<LineRenderer>() : null;
            }
            Transform hs = look.Find("HitSparks");
            _hitSparks = hs != null ? hs.GetComponent<ParticleSystem>() : null;
            Transform fl = look.Find("Flash");
            _light = fl != null ? fl.GetComponent<Light>() : null;
            _lightT = fl;
            _mpb = new MaterialPropertyBlock();
            // Only these four parts are required; every other part is optional and checked for
            // null where it is used.
            _look = _outer != null && _inner != null && _letters != null && _thunder[0] != null;
            // A random orbit phase and first-check offset keep several stones from moving and
            // polling in lockstep.
            _orbit = UnityEngine.Random.value * Mathf.PI * 2f;
            _nextCheck = UnityEngine.Random.value * 0.5f;
        }

        private static Renderer Rend(Transform look, string name)
        {
            // Null when the child or its renderer is missing.
            Transform t = look.Find(name); return t != null ? t.GetComponent<Renderer>() : null;
        }

        private void Update()
        {
            if (!_look) return;
            float now = Time.time;
            // Polls the ZDO and the camera distance every 0.5 s; beyond that range, all per-frame
            // animation stops.
            if (now >= _nextCheck) { _nextCheck = now + 0.5f; Check(); }
            if (!_near) return;

            float dt = Time.deltaTime;
            float want = _state != 0 ? 1f : 0f;

            // Rises over 1.8 s and falls over 0.8 s from end to end.
            if (_lift != want)
                _lift = Mathf.MoveTowards(_lift, want, dt / (want > _lift ? 1.8f : 0.8f));

            bool slow = _state != 0;
            // The rings and the orbit turn at full rate while the stone is on (burning or paused)
            // and at a quarter rate while off.
            float cycle = slow ? 1f : 0.25f;
            // Rings only spin while they're drawn or about to be.
            if (_ink > 0f || want > 0f)
            {
                _outer.Rotate(0f, 25.7831f * cycle * dt, 0f, Space.Self);
                _inner.Rotate(0f, -45.836624f * cycle * dt, 0f, Space.Self);
                if (_circle != null) _circle.Rotate(0f, 11.459156f * cycle * dt, 0f, Space.Self);
            }

            // Ink drains away as the pillars descend, and fills back as they rise — the same edge,
            // reversed. Power up: nothing → carved, lifting, burning. Power out: reverse.
            if (_ink != want)
            {
                // Fills or drains fully in 1.2 s, and Ink pushes the new alpha to the renderers.
                _ink = Mathf.MoveTowards(_ink, want, dt / 1.2f);
                Ink();
            }

            if (_lift > 0f)
                _orbit += 1.3f * cycle * dt;

            // Pose while lifted, and for a second after the last landing so the bounce plays out.
            if (_lift > 0f || now - Mathf.Max(_landAt[0], Mathf.Max(_landAt[1], _landAt[2])) < 1f)
                Pose(now);

            // A hit flash fades from 1 to 0 over 0.7 s.
            if (_hit > 0f) _hit = Mathf.MoveTowards(_hit, 0f, dt / 0.7f);
            Glow(now);

            // Sparks and arcs start only once the lift is almost complete, and the particle
            // systems are told only when that flag flips.
            bool sparking = _state != 0 && _lift >= 0.98f;
            if (sparking != _sparking)
            {
                _sparking = sparking;
                for (int i = 0; i < 3; i++) UStoneSparks.Play(_sparks[i], sparking);
            }
            Arcs(now, sparking);

            Lighting(now);
            // Bolts need a full lift; any other time, a bolt still showing is hidden.
            if (_state != 0 && _lift >= 0.99f) Bolts(now);
            else if (_boltEnd >= 0f) HideBolts();
        }

        private void Pose(float now)
        {
            bool burning = _state != 0;
            for (int i = 0; i < 3; i++)
            {
                Transform th = _thunder[i];
                if (th == null) continue;

                // Staggers the pillars: pillar 0 moves over lift 0..0.7, pillar 1 over 0.15..0.85,
                // pillar 2 over 0.3..1; at a lift of 0.5 they sit at 0.71, 0.5 and 0.29.
                float l = Mathf.Clamp01((_lift - i * 0.15f) / 0.7f);

                // The three pillars sit 120 degrees apart on a 0.85 radius circle that _orbit
                // turns.
                float ang = _orbit + i * Mathf.PI * 2f / 3f;
                // Where the pillar flies — a circle above the stone.
                Vector3 flyPos = new Vector3(Mathf.Cos(ang) * 0.85f,
                    3.2f + Mathf.Sin(now * 2f + i) * 0.08f, Mathf.Sin(ang) * 0.85f);
                Quaternion flyRot = Quaternion.Euler(now * 23f + i * 40f,
                    now * 64f + i * 120f, now * 11f);

                Vector3 pos;
                Quaternion rot;
                if (l <= 0f)
                {
                    // Landing: a dry little bounce on the ground.
                    if (!_down[i]) { _down[i] = true; _landAt[i] = now; }
                    // The bounce decays and ends after 0.8 s: at 0.1 s it is 0.07 × |sin 1.2| ×
                    // e^-0.6 ≈ 0.036 above rest.
                    float ba = now - _landAt[i];
                    float bounce = ba >= 0.8f ? 0f
                        : 0.07f * Mathf.Abs(Mathf.Sin(ba * 12f)) * Mathf.Exp(-ba * 6f);
                    pos = RestPos[i] + Vector3.up * bounce;
                    rot = RestRot[i];
                }
                else
                {
                    // Clearing this lets the next landing record a new time.
                    _down[i] = false;
                    if (burning)
                    {
                        // A real ascent: an arc up into the ring.
                        float t = Mathf.SmoothStep(0f, 1f, l);
                        float arc = Mathf.Sin(t * Mathf.PI) * 0.35f;   // how high the loop reaches
                        pos = Vector3.Lerp(RestPos[i], flyPos, t) + Vector3.up * arc;
                        rot = Quaternion.Slerp(RestRot[i], flyRot, t);
                    }
                    else
                    {
                        // Powering down: they come apart — climb, a little outward, and spin away.
                        float t = 1f - (1f - l) * (1f - l);
                        // Going down, x and z move linearly while height uses an ease-out, so
                        // pillars drop quickly at first and then drift inward; the extra z spin
                        // shrinks from 200 degrees to none as l reaches 1.
                        pos = new Vector3(Mathf.Lerp(RestPos[i].x, flyPos.x, l),
                            Mathf.Lerp(RestPos[i].y, flyPos.y, t), Mathf.Lerp(RestPos[i].z, flyPos.z, l));
                        rot = Quaternion.Slerp(RestRot[i], flyRot * Quaternion.Euler(0f, 0f, (1f - l) * 200f), l);
                    }
                }
                th.localPosition = pos;
                th.localRotation = rot;
            }
        }

        private void Ink()
        {
            // Only alpha carries the ink amount; 0 hides the renderer in InkOne.
            Color ink = new Color(1f, 1f, 1f, _ink);
            InkOne(_outerR, ink);
            InkOne(_innerR, ink);
            InkOne(_circleR, ink);
            // The rings grow in with the ink.
            if (_ink > 0.01f)
            {
                // Scale runs from 0.9 at no ink to 1.0 at full ink; below 0.01 the rings are
                // hidden, so the scale is left alone.
                float grow = 0.9f + 0.1f * _ink;
                _outer.localScale = new Vector3(grow, 1f, grow);
                _inner.localScale = new Vector3(grow, 1f, grow);
            }
        }

        private void InkOne(Renderer r, Color tint)
        {
            if (r == null) return;
            // Disables near-invisible renderers rather than drawing them at zero alpha, and
            // touches enabled only when it changes.
            bool on = tint.a > 0.01f;
            if (r.enabled != on) r.enabled = on;
            if (!on) return;
            // The block is shared with Glow and RuneGlow, so it is cleared before every use.
            _mpb.Clear();
            _mpb.SetColor(ColorId, tint);
            r.SetPropertyBlock(_mpb);
        }

        private void Glow(float now)
        {
            float ink = _ink;
            // Squaring the hit makes the flash fall off fast: halfway through the decay it is at a
            // quarter strength.
            float hit = _hit * _hit;
            bool burning = _state != 0;
            // The letters breathe gold while burning and flash blue on a hit.
            float breath = burning ? 0.75f + 0.25f * Mathf.Sin(now * 2.2f) : 0.3f;
            Color gold = new Color(UStoneArt.Gold.r * breath, UStoneArt.Gold.g * breath,
                UStoneArt.Gold.b * breath, 1f);

            Color lets = Color.Lerp(UStoneArt.LettersOff, gold, ink);
            Color flash = new Color(UStoneArt.FlashBlue.r * 2.4f, UStoneArt.FlashBlue.g * 2.4f,
                UStoneArt.FlashBlue.b * 2.6f, 1f);
            // The flash is scaled by ink, so uncarved letters do not flash.
            lets = Color.Lerp(lets, flash, hit * ink);
            // A weighted sum of the four channels serves as a cheap change test, so the property
            // block is written only when the colour really moved.
            float shown = lets.r + lets.g * 3f + lets.b * 7f + lets.a * 11f;
            if (Mathf.Abs(shown - _lettersShown) > 0.002f)
            {
                _lettersShown = shown;
                _mpb.Clear();
                _mpb.SetColor(ColorId, lets);
                _letters.SetPropertyBlock(_mpb);
            }

            // A hit pushes the rings toward flash-white — but only while they're drawn at all.
            if (ink > 0.01f && Mathf.Abs(hit - _ringsShown) > 0.002f)
            {
                _ringsShown = hit;
                // Channels above 1 brighten the rings, with blue pushed hardest; alpha stays the
                // current ink.
                Color ringCol = new Color(1f + hit * 1.2f, 1f + hit * 1.4f, 1f + hit * 1.8f, _ink);
                InkOne(_outerR, ringCol); InkOne(_innerR, ringCol); InkOne(_circleR, ringCol);
            }

            // The idle glow breathes between 0.09 and 0.23 at full ink while on, and is zero
            // otherwise.
            float idle = burning ? (0.16f + 0.07f * Mathf.Sin(now * 1.7f)) * ink : 0f;
            float total = idle + hit * ink;
            // Skips both renderers when the combined level barely changed since the last write.
            if (Mathf.Abs(total - _glowShown) < 0.002f) return;
            _glowShown = total;
            RuneGlow(_stoneGlow, idle, hit * ink);
            RuneGlow(_stepGlow, idle * 0.6f, hit * ink * 0.8f);
        }

        private void RuneGlow(Renderer r, float idle, float hit)
        {
            if (r == null) return;
            // Alpha is the clamped sum of idle and hit; below 0.005 the renderer is switched off.
            float a = Mathf.Clamp01(idle + hit);
            bool on = a > 0.005f;
            if (r.enabled != on) r.enabled = on;
            if (!on) return;
            float b = 1f + 1.8f * hit;   // a hit punches past the breathing glow
            _mpb.Clear();
            _mpb.SetColor(ColorId, new Color(UStoneArt.RuneBlue.r * b, UStoneArt.RuneBlue.g * b,
                UStoneArt.RuneBlue.b * b, a));
            r.SetPropertyBlock(_mpb);
        }

        private void Arcs(float now, bool turning)
        {
            // turning false hides every arc once and then returns; Check calls this with false
            // when the stone goes out of range or off.
            if (!turning)
            {
                if (_arcing)
                {
                    _arcing = false;
                    for (int i = 0; i < 3; i++)
                        if (_arcs[i] != null) _arcs[i].enabled = false;
                }
                return;
            }
            _arcing = true;
            if (now < _nextArc) return;
            // Arcs are redrawn every 0.05–0.09 s, with each one given a 55% chance to show per
            // redraw.
            _nextArc = now + UnityEngine.Random.Range(0.05f, 0.09f);
            float reach = 0.1428f;      // tucked under the stone — the bolts carry the lightning
            for (int i = 0; i < 3; i++)
            {
                LineRenderer lr = _arcs[i];
                if (lr == null) continue;
                bool on = UnityEngine.Random.value < 0.55f;   // they don't all fire every step
                if (lr.enabled != on) lr.enabled = on;
                if (!on) continue;
                // From the hub out along a random direction — a spark that reaches, not one that sits.
                Vector3 dir = UnityEngine.Random.onUnitSphere;
                Vector3 side = Vector3.Cross(dir, UnityEngine.Random.onUnitSphere).normalized;
                if (side.sqrMagnitude < 0.01f) side = Vector3.up;
                float curl = UnityEngine.Random.Range(50f, 130f);
                for (int p = 0; p < _arcPts.Length; p++)
                {
                    float f = p / (float)(_arcPts.Length - 1);
                    // Each point bends curl × f degrees around a random axis from the start
                    // direction, and gets its own 1–1.3 length jitter, which makes the spark
                    // jagged.
                    _arcPts[p] = Quaternion.AngleAxis(curl * f, side) * dir * (reach * UnityEngine.Random.Range(1f, 1.3f));
                }
                lr.SetPositions(_arcPts);
            }
        }

        // A steady glow while burning, plus a short flare after each bolt.
        private void Lighting(float now)
        {
            if (_light == null) return;
            // Fades from 1 to 0 over 0.45 s after a bolt: at 0.15 s it is about 0.67.
            float flare = Mathf.Clamp01(1f - (now - _flashAt) / 0.45f);
            float want = _state != 0 ? 0.55f : 0f;
            want *= _ink;
            // The StoneFlashLight setting can turn the light off completely.
            bool on = (want > 0.01f || flare > 0f) && Cfg.StoneFlashLight != null && Cfg.StoneFlashLight.Value;
            if (on != _lightOn) { _lightOn = on; _light.enabled = on; }
            if (!on) return;
            float j = flare > 0f ? 0.7f + 0.3f * UnityEngine.Random.value : 1f;
            // The flare term is squared and flickers by 0.7–1.0 per frame; at flare 0.67 that adds
            // up to about 2.1 intensity on top of the steady 0.55 × ink.
            _light.intensity = want + 4.8f * flare * flare * j;
            _light.range = 8f + 6f * flare;
        }

        private void Check()
        {
            ZDO zdo = Zdo;
            if (zdo == null) return;
            // State comes from the synced ZDO; the stone never decides power.
            int state = !UStone.Enabled || !zdo.GetBool(UStone.KOn, false) ? 0
                      : (zdo.GetBool(UStone.KPaused, false) ? 2 : 1);

            Camera cam = Utils.GetMainCamera();
            // With no camera the distance becomes 9999, which counts as out of range.
            float dist = cam != null ? Vector3.Distance(cam.transform.position, transform.position) : 9999f;
            float limit = Cfg.StoneEffectsDistance != null ? Cfg.StoneEffectsDistance.Value : 40;
            bool near = dist <= limit;

            // Marks the first poll, or any change of state or range.
            bool host = state != _state || near != _near || _snap;
            _state = state;
            _near = near;

            if (host)
            {
                // Out of range (or fresh): settle straight to the right pose — no replaying
                // the rise or the unfold for pillars that have been sitting there all along.
                // A live edge in range plays out on its own.
                if (!near || _snap)
                {
                    _snap = false;
                    float target = state != 0 ? 1f : 0f;
                    _lift = target;
                    _ink = target;                       // carved when burning, uncarved when off — no drawing-in at a glance
                    _hit = 0f;
                    for (int i = 0; i < 3; i++)
                    {
                        _down[i] = true;
                        _landAt[i] = -10f;   // at rest already, no landing bounce
                    }
                    Ink();
                    Pose(Time.time);
                    Glow(Time.time);
                }
            }

            // Shuts off sparks, bolts and arcs from here, because Update returns early once the
            // stone is not near and would never do it.
            if (!near || state == 0)
            {
                if (_sparking)
                {
                    _sparking = false;
                    for (int i = 0; i < 3; i++) UStoneSparks.Play(_sparks[i], false);
                }
                if (_boltEnd >= 0f) HideBolts();
                Arcs(0f, false);
            }
            if (!near && _lightOn && _light != null)
            {
                _lightOn = false;
                _light.enabled = false;
            }
        }

        // One of the three pillars fires every 3–7 seconds.
        private void Bolts(float now)
        {
            // While a bolt is showing it is re-jittered every 0.05 s until its 0.25 s end, then
            // hidden.
            if (_boltEnd >= 0f)
            {
                if (now >= _boltEnd) HideBolts();
                else if (now >= _nextJitter) { _nextJitter = now + 0.05f; DrawBolt(); }
            }
            if (now < _nextBolt) return;

            // The next strike comes 3–7 s later from a random pillar.
            _nextBolt = now + UnityEngine.Random.Range(3f, 7f);
            _boltEnd = now + 0.25f;
            _nextJitter = now + 0.05f;
            _boltFrom = UnityEngine.Random.Range(0, 3);
            // Alternates between line renderers 0–1 and 2–3 from one strike to the next.
            _pair = _pair == 0 ? 2 : 0;
            Vector3 outward;
            // The hit point is local to the stone and converted to world space below for the
            // sparks, sound and light.
            _boltTo = HitPoint(_boltFrom, out outward);
            DrawBolt();

            Vector3 hit = transform.TransformPoint(_boltTo);
            Vector3 catalyst = transform.TransformDirection(outward);
            // Starting the hit at 1 drives the letter, ring and rune flash in Glow, and _flashAt
            // starts the light flare.
            _hit = 1f;
            _flashAt = now;

            // The flash light sits just off the hit.
            if (_lightT != null) _lightT.position = hit + catalyst * 0.6f;

            UStoneSparks.Burst(_hitSparks, hit, catalyst, UnityEngine.Random.Range(14, 24));
            UStoneSound.Play(gameObject, ref _zap, hit);
        }

        // Aims at the side of the structure facing the pillar, or at its top about a fifth
        // of the time.
        private Vector3 HitPoint(int k, out Vector3 outward)
        {
            // s picks the strike height z = 0.3 + 2.6s, between 1.08 and 2.43; at s = 0.5, z is
            // 1.6.
            float s = UnityEngine.Random.Range(0.3f, 0.82f);
            // The top point is used 18% of the time, or whenever the pillar is missing.
            if (_thunder[k] == null || UnityEngine.Random.value < 0.18f)
            {
                outward = Vector3.up;
                return new Vector3(0.03f, 2.86f, -0.01f);
            }
            Vector3 o = transform.InverseTransformPoint(_thunder[k].position);
            float wx = UStoneArt.HalfW(s), wz = UStoneArt.HalfT(s);
            float z = 0.3f + 2.6f * s;
            // Compares the pillar's offset in units of each half-extent, so the face the pillar
            // sits most squarely in front of is chosen.
            if (Mathf.Abs(o.x) / wx > Mathf.Abs(o.z) / wz)
            {
                float sn = o.x >= 0f ? 1f : -1f;
                outward = new Vector3(sn, 0f, 0f);
                // Lands just outside the chosen face, 0.01 off it, at a random spread within 60%
                // of the half-depth.
                return new Vector3(sn * (wx + 0.01f), z, UnityEngine.Random.Range(-0.6f, 0.6f) * wz);
            }
            float sz = o.z >= 0f ? 1f : -1f;
            outward = new Vector3(0f, 0f, sz);
            return new Vector3(UnityEngine.Random.Range(-0.75f, 0.75f) * wx, z, sz * (wz + 0.01f));
        }

        private void DrawBolt()
        {
            Transform t = _thunder[_boltFrom];
            // With no pillar, the bolt starts 3.2 above the stone.
            Vector3 from = t != null ? t.position : transform.position + Vector3.up * 3.2f;
            Vector3 span = transform.TransformPoint(_boltTo) - from;
            Vector3 sideways = Vector3.Cross(span, Vector3.up);
            // A vertical span has no horizontal cross product, so a fixed axis is used instead.
            if (sideways.sqrMagnitude < 1e-4f) sideways = Vector3.right;
            sideways.Normalize();
            Vector3 beside = Vector3.Cross(span.normalized, sideways);
            // Zigzag amplitude is 12% of the bolt's length, shaped by a sine so the ends stay
            // pinned: a 3 m bolt can stray up to 0.36 on each axis at its middle point.
            float wild = span.magnitude * 0.12f;
            for (int i = 0; i < 9; i++)
            {
                float f = i / 8f;
                Vector3 p = from + span * f;
                if (i > 0 && i < 8)
                {
                    float w = wild * Mathf.Sin(f * Mathf.PI);
                    p += sideways * (UnityEngine.Random.Range(-1f, 1f) * w)
                       + beside  * (UnityEngine.Random.Range(-1f, 1f) * w);
                }
                _pts[i] = p;
            }
            for (int i = 0; i < 4; i++)
            {
                LineRenderer lr = _bolts[i];
                if (lr == null) continue;
                // Both renderers of the current pair get the same points, and the other pair is
                // switched off.
                bool on = i == _pair || i == _pair + 1;
                if (on) lr.SetPositions(_pts);
                if (lr.enabled != on) lr.enabled = on;
            }
        }

        private void HideBolts()
        {
            // Resets the marker so Update and Check know no bolt is on screen.
            _boltEnd = -1f;
            for (int i = 0; i < 4; i++)
                if (_bolts[i] != null && _bolts[i].enabled) _bolts[i].enabled = false;
        }
    }
}
