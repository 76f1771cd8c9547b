/*
 * Broadcasts two kinds of routed package, a ground blast and an evolve order, and handles both on
 * receipt. OnMessage reads the leading kind code, clamps the blast values and either queues a
 * blast or evolves the named creature. Queued blasts live in a capped list that Tick advances each
 * frame: visuals are built only near the local player, and damage is dealt once at the detonation
 * time through Hurt, which hits only targets this machine owns. Temporary helpers get a deadline
 * stamped on their ZDO by Expire or picked up by Expired, and Tick's periodic sweep destroys the
 * expired ones this machine owns. Busy reports pending work and Clear drops it.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL
{
    // Trait effects of infused creatures: the ground blast around a creature and
    // the evolve step, both sent on one routed RPC to every client.
    internal static class CreatureTraitFx
    {
        /// <summary>
        /// The package layout is positional, so the reads in OnMessage must follow the exact order
        /// of the writes in SendBlast and SendEvolve.
        /// </summary>
        internal const string Rpc = "Cynotix.UQ.TraitFx";
        const int KindBlast = 1;
        const int KindEvolve = 2;
        /// <summary>
        /// Writes the kind, position, radius, delay, damage and element in that order. Any
        /// exception is swallowed so callers never see a send failure.
        /// </summary>
        internal static void SendBlast(Vector3 at, float radius, float delay, float damage, int element)
        {
            try
            {
                // Without a routed RPC instance there is no network session, and nothing is sent.
                if (ZRoutedRpc.instance == null) return;
                ConfigSync.EnsureRegistered();
                var pkg = new ZPackage();
                pkg.Write(KindBlast);
                pkg.Write(at);
                pkg.Write(radius);
                pkg.Write(delay);
                pkg.Write(damage);
                pkg.Write(element);
                // Nothing is queued locally here; a blast only exists once OnMessage receives it.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pkg);
            }
            catch { }
        }
        // The creature is named by its id; each client that has it evolves it.
        internal static void SendEvolve(Character creature)
        {
            try
            {
                if (ZRoutedRpc.instance == null || creature == null) return;
                var zid = creature.GetZDOID();
                // A creature with no network id could not be looked up by receivers, so no order
                // is sent.
                if (zid.IsNone()) return;
                ConfigSync.EnsureRegistered();
                var pkg = new ZPackage();
                pkg.Write(KindEvolve);
                pkg.Write(zid);
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pkg);
            }
            catch { }
        }

        /// <summary>
        /// Nothing is handled while CreatureInfusions.Running is false, and an unknown kind is
        /// ignored. A truncated or malformed package throws inside the try and is dropped.
        /// </summary>
        internal static void OnMessage(long sender, ZPackage pkg)
        {
            try
            {
                if (pkg == null || !CreatureInfusions.Running) return;
                int kind = pkg.ReadInt();
                if (kind == KindBlast)
                {
                    var at = pkg.ReadVector3();
                    // The values come from another peer, so each is clamped: a radius of 12
                    // becomes 8, a delay of 0.1 becomes 0.5, and element 9 becomes 6.
                    float r = Mathf.Clamp(pkg.ReadSingle(), 1f, 8f);
                    float d = Mathf.Clamp(pkg.ReadSingle(), 0.5f, 3f);
                    float dmg = Mathf.Clamp(pkg.ReadSingle(), 0f, 200f);
                    int el = Mathf.Clamp(pkg.ReadInt(), 0, 6);
                    AddBlast(at, r, d, dmg, el);
                }
                else if (kind == KindEvolve)
                {
                    var zid = pkg.ReadZDOID();
                    // FindInstance gives null when the creature isn't loaded on this machine, and
                    // then it is simply not evolved here.
                    var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zid) : null;
                    var c = go != null ? go.GetComponent<Character>() : null;
                    if (c != null) CreatureInfusions.Evolve(c);
                }
            }
            catch { }
        }

        // One pending blast. Kept whether or not it is drawn here, so its damage
        // is dealt exactly once on every client.
        sealed class Blast { public Vector3 At; public float Radius; public float Damage; public float Start; public float Boom; public float End; public int Element; public bool Done; public GameObject Go; public Light Light; public LineRenderer Line; }

        /// <summary>
        /// Once 24 blasts are pending, AddBlast drops new ones entirely, their damage included.
        /// </summary>
        const int MaxBlasts = 24;

        // Shared material for the ring line drawn on the ground.
        static Material _lineMat;
        /// <summary>
        /// It starts at zero, so the first helper sweep runs on the first Tick that has helpers.
        /// </summary>
        static float _nextHelpers;

        /// <summary>
        /// For example, at time 10 with delay 1.5, Boom is 11.5 and End is 11.85. The 0.35 seconds
        /// after the boom are the fade-out.
        /// </summary>
        static void AddBlast(Vector3 at, float radius, float delay, float damage, int element)
        {
            if (Blasts.Count >= MaxBlasts) return;
            float now = Time.time;
            var b = new Blast { At = at, Radius = radius, Damage = damage, Element = element,
                                Start = now, Boom = now + delay, End = now + delay + 0.35f };
            // A batch-mode process builds no visuals but still keeps the blast, so its damage is
            // still dealt.
            if (!Application.isBatchMode)
            {
                // Only built when the local player is near enough to see it.
                try
                {
                    var me = Player.m_localPlayer;
                    // Compares squared distances to avoid a square root, which gives a 120 metre
                    // range.
                    if (me != null && (me.transform.position - at).sqrMagnitude < 120f * 120f)
                        Build(b);
                }
                catch { }
            }
            Blasts.Add(b);
        }

        /// <summary>
        /// The ring points are set in local space, so they stay centred on the object, which sits
        /// 0.2 above the blast point.
        /// </summary>
        static void Build(Blast b)
        {
            b.Go = new GameObject("UQ_TraitBlast");
            b.Go.transform.position = b.At + Vector3.up * 0.2f;
            // A point light that grows brighter towards the detonation.
            b.Light = b.Go.AddComponent<Light>();
            b.Light.type = LightType.Point;
            b.Light.shadows = LightShadows.None;
            b.Light.color = new Color(1f, 0.35f, 0.1f);
            b.Light.range = b.Radius * 2f;
            b.Light.intensity = 1f;

            // The material is made once and shared by every ring. If neither shader is found, the
            // blast keeps only its light.
            if (_lineMat == null)
            {
                var sh = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
                if (sh != null)
                {
                    _lineMat = new Material(sh);
                    _lineMat.hideFlags = HideFlags.HideAndDontSave;
                }
            }
            if (_lineMat == null) return;

            b.Line = b.Go.AddComponent<LineRenderer>();
            b.Line.sharedMaterial = _lineMat;
            b.Line.useWorldSpace = false;
            b.Line.loop = true;
            b.Line.positionCount = 40;
            b.Line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            b.Line.receiveShadows = false;
            // The 40 points are spaced 9 degrees apart, and loop closes the last point back to the
            // first.
            for (int i = 0; i < 40; i++)
            {
                float a = i * Mathf.PI * 2f / 40;
                b.Line.SetPosition(i, new Vector3(Mathf.Cos(a) * b.Radius, 0f, Mathf.Sin(a) * b.Radius));
            }
        }

        // Size, brightness and fade. Called every frame from OnUpdate.
        internal static void Tick(float now)
        {
            // Iterating backwards lets RemoveAt drop entries without skipping the next one.
            for (int k = Blasts.Count - 1; k >= 0; k--)
            {
                var b = Blasts[k];
                try
                {
                    if (now >= b.End)
                    {
                        if (b.Go != null) Object.Destroy(b.Go);
                        Blasts.RemoveAt(k);
                        continue;
                    }

                    // The boom. Damage is dealt here, whether or not the effect
                    // was built on this client.
                    if (!b.Done && now >= b.Boom) { b.Done = true; Hurt(b); }

                    // Blasts with no visuals stop here, once the boom check is done.
                    if (b.Go == null) continue;

                    if (!b.Done)
                    {
                        // Growing and brightening towards the detonation instead of
                        // drawing the same size for the whole of it.
                        float f = Mathf.Clamp01((now - b.Start) / Mathf.Max(0.1f, b.Boom - b.Start));
                        float pulse = 0.5f + 0.5f * Mathf.Sin((now - b.Start) * (8f + 22f * f));
                        if (b.Light != null) b.Light.intensity = 1f + 3f * f * pulse;
                        if (b.Line != null)
                        {
                            var c = new Color(1f, 0.25f + 0.3f * pulse, 0.05f, 0.45f + 0.5f * pulse);
                            b.Line.startColor = c;
                            b.Line.endColor = c;
                            float wdt = 0.1f + 0.12f * f; b.Line.startWidth = wdt; b.Line.endWidth = wdt;
                        }
                    }
                    else
                    {
                        // Out, and then it goes.
                        float f = Mathf.Clamp01((b.End - now) / 0.35f);
                        // After the boom the light reaches twice as far and starts at intensity 9,
                        // and f falls from 1 to 0 over the 0.35 second fade.
                        if (b.Light != null) { b.Light.range = b.Radius * 4f; b.Light.intensity = 9f * f; }
                        if (b.Line != null)
                        {
                            var c = new Color(1f, 0.8f, 0.4f, f);
                            b.Line.startColor = c;
                            b.Line.endColor = c;
                            b.Line.startWidth = 0.6f * f + 0.05f;
                            b.Line.endWidth = b.Line.startWidth;
                        }
                    }
                }
                catch
                {
                    // Any failure destroys that blast's visuals and drops it from the list.
                    try { if (b.Go != null) Object.Destroy(b.Go); } catch { }
                    Blasts.RemoveAt(k);
                }
            }

            // Every two seconds: dropping stale helpers and destroying the expired
            // ones this client owns.
            if (Helpers.Count > 0 && now >= _nextHelpers)
            {
                // Sweeping only every two seconds keeps the ZDO ownership checks off the per-frame
                // path.
                _nextHelpers = now + 2f;
                for (int i = Helpers.Count - 1; i >= 0; i--)
                {
                    var h = Helpers[i];
                    // Entries whose view is gone or no longer valid are dropped without any
                    // destroy call.
                    if (h.View == null || !h.View.IsValid()) { Helpers.RemoveAt(i); continue; }
                    if (now < h.Leave) continue;
                    bool mine = false;
                    try { mine = h.View.IsOwner(); } catch { }
                    // Only the owner destroys a helper. Other machines keep their entry until its
                    // view becomes invalid.
                    if (!mine) continue;
                    Helpers.RemoveAt(i);
                    try
                    {
                        if (ZNetScene.instance != null)
                            ZNetScene.instance.Destroy(h.View.gameObject);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// True while any blast or tracked helper remains.
        /// </summary>
        internal static bool Busy { get { return Blasts.Count > 0 || Helpers.Count > 0; } }

        // Only the local player and tames this machine owns are hurt here, so
        // every target is hit once, by the client that owns it.
        static void Hurt(Blast b)
        {
            // A zero-damage blast is visual only.
            if (b.Damage <= 0f) return;
            var all = Character.GetAllCharacters();
            float r2 = b.Radius * b.Radius;
            for (int i = 0; i < all.Count; i++)
            {
                var c = all[i];
                if (c == null || c.IsDead()) continue;
                // The local player, plus non-player tamed characters this machine owns. Every
                // other target is left to the machine that owns it.
                bool mine = c == Player.m_localPlayer || (!c.IsPlayer() && c.IsTamed() && c.IsOwner());
                if (!mine) continue;
                var d = c.GetCenterPoint() - b.At;
                // The +1 widens the squared test slightly: with radius 4 the limit is 17, about
                // 4.12 metres.
                if (d.sqrMagnitude > r2 + 1f) continue;
                var hit = new HitData();
                // A share of it in the creature's element, the rest blunt.
                float rest = b.Element != 0 ? b.Damage * 0.4f : 0f;
                hit.m_damage.m_blunt = b.Damage - rest;
                switch (b.Element)
                {
                    case 1: hit.m_damage.m_fire = rest; break;
                    case 2: hit.m_damage.m_frost = rest; break;
                    case 3: hit.m_damage.m_lightning = rest; break;
                    case 4: hit.m_damage.m_poison = rest; break;
                    case 5: hit.m_damage.m_spirit = rest; break;
                    case 6: hit.m_damage.m_fire = rest * 0.5f; hit.m_damage.m_lightning = rest * 0.5f; break;
                }
                hit.m_point = c.GetCenterPoint();
                d.y = 0f;
                // The push is horizontal, away from the blast point. A target exactly at the
                // centre is pushed up instead.
                hit.m_dir = d.sqrMagnitude > 0.01f ? d.normalized : Vector3.up;
                hit.m_pushForce = 40f;
                c.Damage(hit);
            }
        }
        readonly static int UntilKey = "Cynotix.UQ.Until".GetStableHashCode();
        readonly static List<Blast> Blasts = new List<Blast>();

        // Temporary helpers. The time to leave lives on the ZDO rather than in a
        // field, so it survives the helper streaming out of this machine's area.
        struct Helper { public ZNetView View; public float Leave; }
        readonly static List<Helper> Helpers = new List<Helper>();

        /// <summary>
        /// Stamps an absolute network-time deadline, cut to whole seconds by the long cast, and
        /// tracks a local Time.time deadline for the sweep. Past 64 tracked helpers the ZDO is
        /// still stamped but the helper goes untracked.
        /// </summary>
        internal static void Expire(ZNetView view, double seconds)
        {
            if (view == null || view.GetZDO() == null || ZNet.instance == null) return;
            view.GetZDO().Set(UntilKey, (long)(ZNet.instance.GetTimeSeconds() + seconds));
            if (Helpers.Count < 64)
                Helpers.Add(new Helper { View = view, Leave = Time.time + (float)seconds });
        }
        /// <summary>
        /// A stored value of 0 means no deadline. An owner past the deadline destroys the helper at
        /// once; otherwise the helper is tracked for the sweep. Returns whether the deadline has
        /// passed.
        /// </summary>
        internal static bool Expired(ZNetView view, ZDO zdo)
        {
            long e = zdo.GetLong(UntilKey, 0);
            if (e == 0 || ZNet.instance == null) return false;
            double left = e - ZNet.instance.GetTimeSeconds();
            if (left <= 0 && view.IsOwner() && ZNetScene.instance != null)
            { ZNetScene.instance.Destroy(view.gameObject); return true; }
            // Tracked once per view, so a helper seen again is not counted twice.
            if (left > 0 || !view.IsOwner())
            {
                if (Helpers.Count < 64)
                {
                    bool dup = false;
                    for (int i = 0; i < Helpers.Count && !dup; i++) dup = Helpers[i].View == view;
                    // For a non-owner already past the deadline, Leave is the current time, so the
                    // next sweep looks at it.
                    if (!dup) Helpers.Add(new Helper { View = view, Leave = Time.time + Mathf.Max(0f, (float)left) });
                }
            }
            return left <= 0;
        }
        /// <summary>
        /// Clears both lists and destroys the blast visuals, but leaves the helper objects in the
        /// world.
        /// </summary>
        internal static void Clear()
        {
            for (int i = 0; i < Blasts.Count; i++)
                try { if (Blasts[i].Go != null) Object.Destroy(Blasts[i].Go); } catch { }
            Blasts.Clear();
            Helpers.Clear();
        }
    }
}
