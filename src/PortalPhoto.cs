using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace UltimateQOL;

/// <summary>
/// Photos are keyed by the spot of the gate they were taken at plus a sky slot. A gate shows the
/// photos of the spot its link leads to. Worker jobs do their file work under DiskLock and report
/// back only through the Saved and ReadDone queues. Their results carry an epoch, so any that come
/// back after a wipe or session reset are ignored.
/// </summary>
internal static class PortalPhoto
{
    // Photographs what lies in front of each gate's exit, and shows the picture of the
    // destination inside the gates the player stands near.
    private const int W = 1024, H = 1536;
    private const float ShowRange = 15f;
    private const float RefreshSeconds = 300f;   // a world worth redrawing every five minutes
    private const float ExtraGap = 2f;           // at most one extra world per this many seconds
    private const float ArriveSeconds = 3f;      // no photo this soon after arriving
    private const float SettleSeconds = 1.5f;    // how long the scene must hold still before a photo
    private const int MaxLoaded = 8;
    private const string OffKey = "UQOL.PortalPreviewOff";
    private const int MaxNear = 4;
    private const float ArrivalKeep = 90f;

    /// <summary>
    /// These are shared sky weights, and every SkyLight call overwrites them.
    /// </summary>
    private static readonly float[] Weights = new float[4];
    /// <summary>
    /// Old is the slotless photo, stored without a suffix, after the four sky slots.
    /// </summary>
    internal const int Day = 0, Dawn = 1, Dusk = 2, Night = 3, Old = 4, Lights = 4;

    // What plays if a slot is missing, per slot. Sunset and sunrise substitute for one another.
    private static readonly int[][] Instead = new[]
    {
        new[] { Day, Dawn, Dusk, Night, Old },
        new[] { Dawn, Dusk, Day, Night, Old },
        new[] { Dusk, Dawn, Day, Night, Old },
        new[] { Night, Dusk, Dawn, Day, Old },
    };

    /// <summary>
    /// Entries may be null or have lost their portal; every loop skips those.
    /// </summary>
    internal static readonly List<PortalPhotoTag> Loaded = new(16);
    private static bool _wasOn;
    private static bool _wasTeleporting;
    private static Player _player;
    private static readonly System.Reflection.FieldInfo InstancesField = AccessTools.Field(typeof(ZNetScene), "m_instances");
    private static int _lastCount = -1;
    private static float _arrivedAt = -100f;
    private static PortalPhotoTag _arrival;
    private static bool _usedPortal;
    private static TeleportWorld _usedSource;
    private static float _usedAt;
    private static float _stableSince;
    private static float _nextScan;
    private static float _nextExtra;
    private static readonly List<PortalPhotoTag> Near = new(MaxNear);
    private static readonly List<PortalPhotoTag> NearNew = new(MaxNear);
    /// <summary>
    /// NearT and NearD are parallel lists sorted by squared distance. The spare slot takes an
    /// insert before the fifth entry is cut.
    /// </summary>
    private static readonly List<PortalPhotoTag> NearT = new(MaxNear + 1);
    private static readonly List<float> NearD = new(MaxNear + 1);

    internal static bool AdminOn => Cfg.PortalPreview is { Value: true };

    internal static bool PlayerOn
    {
        get
        {
            Player p = Player.m_localPlayer;
            // Only the value "1" turns previews off. No player means off, and no custom data means
            // on.
            return p != null && (p.m_customData == null || !p.m_customData.TryGetValue(OffKey, out string v) || v != "1");
        }
    }

    internal static bool On => AdminOn && PlayerOn;

    // How much of the sky each slot has, summing to one: noon, dawn, dusk and night.
    internal static void SkyLight(float[] w)
    {
        // Pure noon is the result whenever the sky manager is missing or every weight comes out
        // zero.
        w[0] = 1f; w[1] = 0f; w[2] = 0f; w[3] = 0f;
        EnvMan env = EnvMan.instance;
        if (env == null) return;
        // Night peaks at f = 0 and 1, noon at 0.5. The transition widths are kept above zero
        // because they divide below.
        float f = env.GetDayFraction(), hT = Mathf.Max(0.001f, env.m_sunHorizonTransitionH), hL = Mathf.Max(0.001f, env.m_sunHorizonTransitionL);
        // Night is 1 at f = 0 and f = 1, and reaches 0 at 0.25 and 0.75. The square root widens
        // it, so f = 0.125 gives sqrt(0.5) = 0.71.
        float night = Mathf.Pow(Mathf.Max(1f - Mathf.Clamp01(f / 0.25f), Mathf.Clamp01((f - 0.75f) / 0.25f)), 0.5f);
        // Noon is 0 outside 0.25 to 0.75; f = 0.375 also gives 0.71.
        float noon = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(f - 0.5f) / 0.25f), 0.5f);
        // Dawn peaks at 0.26, rising over hL before it and falling over hT after. Dusk mirrors it
        // at 0.74 with the widths swapped.
        float dawn = Mathf.Min(Mathf.Clamp01(1f - (f - 0.26f) / -hL), Mathf.Clamp01(1f - (f - 0.26f) / hT));
        float dusk = Mathf.Min(Mathf.Clamp01(1f - (f - 0.74f) / -hT), Mathf.Clamp01(1f - (f - 0.74f) / hL));
        float sum = night + noon + dawn + dusk;
        if (sum <= 0.0001f) return;
        w[0] = noon / sum; w[1] = dawn / sum; w[2] = dusk / sum; w[3] = night / sum;
    }

    private static int ShotSlot()
    {
        SkyLight(Weights);
        // A photo is filed under a slot only when the sky clearly shows it. Night needs a
        // practically pure night sky.
        if (Weights[3] >= 0.999f) return Night;
        if (Weights[1] >= 0.6f) return Dawn;
        if (Weights[2] >= 0.6f) return Dusk;
        if (Weights[0] >= 0.75f) return Day;
        return -1;   // the sky is mixing: no shot belongs to the moment
    }

    // Works out what is drawn and whether anything needs fetching. The drawn picture is the
    // best slot for the sky that is already here, a much newer slot replaces an outdated one,
    // and the second picture is what is blended over it. The tint makes up for the light
    // that the chosen pictures do not carry.
    private static bool Plan(PortalPhotoTag t, float[] w)
    {
        int a = 0;
        // a is the strongest slot. On equal weights the lower index wins: day, then dawn, dusk and
        // night.
        for (int i = 1; i < 4; i++) if (w[i] > w[a]) a = i;
        int b = -1;
        for (int i = 0; i < 4; i++)
        {
            // The second slot must carry more than 0.02 of the sky.
            if (i == a || w[i] <= 0.02f) continue;
            if (b < 0 || w[i] > w[b]) b = i;
        }
        int chosen = -1, fallback = -1;
        int[] order = Instead[a];
        for (int k = 0; k < order.Length; k++)
        {
            // Want also starts reading a photo that is on disk. The walk therefore stops at the
            // first slot being read, including one this call just started, and lower choices are
            // neither loaded nor shown meanwhile.
            int s = Want(new PhotoKey(t.TargetSpot, order[k]));
            if (s == 2) { chosen = order[k]; break; }
            if (s == 1) break;                 // a better one is already being fetched: wait for it
        }
        // Only the four sky slots count as newest. StampOf here spends the per-scan budget, so a
        // date not yet read counts as 0 until a later scan.
        long newest = 0; int newestSlot = -1;
        for (int s = 0; s <= 3; s++)
        {
            long st = StampOf(new PhotoKey(t.TargetSpot, s), true);
            if (st > newest) { newest = st; newestSlot = s; }
        }
        // A pick is outdated when it is a sky-slot photo more than an hour (StaleTicks) older than
        // the newest slot of the same place.
        bool worse = chosen >= 0 && chosen != Old && newestSlot >= 0 && chosen != newestSlot
                     && StampOf(new PhotoKey(t.TargetSpot, chosen), false) < newest - StaleTicks;
        // The newest slot replaces a missing, slotless or outdated pick only once it is loaded.
        // Until then Want has started its read.
        if ((chosen < 0 || chosen == Old || worse) && newestSlot >= 0 && newestSlot != chosen
            && Want(new PhotoKey(t.TargetSpot, newestSlot)) == 2)
            chosen = newestSlot;
        // With nothing else ready, the gate keeps what it showed for the same target. Marking it
        // used keeps Trim from evicting it.
        if (chosen < 0 && t.ShowA.Spot == t.TargetSpot && t.ShowA.Slot >= 0
            && Photos.TryGetValue(t.ShowA, out Photo kept) && kept.Tex != null)
        {
            kept.Used = Time.unscaledTime;
            chosen = t.ShowA.Slot;
        }
        if (chosen < 0) return false;

        float blend = 0f;
        // The second picture is blended only over the sky's own main slot, and only when it is not
        // outdated and already loaded. For example, weights 0.6 and 0.3 give a blend of 0.3 / 0.9
        // = 0.33.
        if (b >= 0 && b != chosen && chosen == a
            && StampOf(new PhotoKey(t.TargetSpot, b), false) >= newest - StaleTicks
            && Request(new PhotoKey(t.TargetSpot, b)))
        { fallback = b; blend = w[b] / (w[a] + w[b]); }
        t.ShowA = new PhotoKey(t.TargetSpot, chosen);
        t.ShowB = new PhotoKey(t.TargetSpot, fallback);
        t.Mix = blend;

        // This is the share of night and of dawn or dusk that the drawn pictures already carry,
        // weighted by how much of each is shown.
        float nightAmt = (chosen == Night ? 1f - blend : 0f) + (fallback == Night ? blend : 0f);
        float lightAmt = (chosen == Dawn || chosen == Dusk ? 1f - blend : 0f)
                         + (fallback == Dawn || fallback == Dusk ? blend : 0f);
        // Only the uncovered rest tints. A day photo under a night weight of 0.5 is drawn halfway
        // to the night blue.
        float night = Mathf.Max(0f, w[Night] - nightAmt);
        float light = Mathf.Max(0f, w[Dawn] + w[Dusk] - lightAmt);
        Color dark = Color.Lerp(Color.white, new Color(0.42f, 0.48f, 0.72f), night);
        // Sunrise and sunset warmth is applied at 60% of its uncovered weight.
        t.Tint = Color.Lerp(dark, new Color(1.00f, 0.80f, 0.62f), light * 0.6f);
        return true;
    }

    // A quarter-unit cell of world space, packed into one key.
    internal static long Spot(Vector3 p)
    {
        // Negative coordinates wrap into the 18 bits by two's complement. For example, z = -2 is
        // -8 quarter units, stored as 262136. Positions 65536 units apart share a value.
        long x = Mathf.RoundToInt(p.x * 4f) & 0x3FFFF, y = Mathf.RoundToInt(p.y * 4f) & 0x3FFFF, z = Mathf.RoundToInt(p.z * 4f) & 0x3FFFF;
        // Bit 62 is always set, so a real spot is never 0, and 0 can mean "no gate" everywhere.
        // Each axis keeps 18 bits of quarter units: x at bits 36-53, z at 18-35, y at 0-17.
        return (1L << 62) | (x << 36) | (z << 18) | y;
    }

    private static ZDO ZdoOf(TeleportWorld tw)
    {
        ZNetView v = tw != null && PortalSystem.TwNView != null ? PortalSystem.TwNView(tw) : null;
        return v == null || !v.IsValid() ? null : v.GetZDO();
    }

    // The spot of the gate this one leads to: the portal registry first, then the link stored on the gate.
    internal static long TargetSpotOf(TeleportWorld tw)
    {
        ZDO z = ZdoOf(tw);
        if (z == null) return 0;
        ZDOID t = ZDOID.None;
        if (PortalSystem.Active && PortalSystem.Reg.TryGetValue(z.m_uid, out PortalInfo info) && info != null) t = info.Target;
        if (t.IsNone()) t = z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
        if (t.IsNone()) return 0;
        if (PortalSystem.Active && PortalSystem.Reg.TryGetValue(t, out PortalInfo other)) return Spot(other.Pos);
        ZDO o = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(t) : null;
        return o == null ? 0 : Spot(o.GetPosition());
    }

    internal static long SpotOf(TeleportWorld tw)
    {
        ZDO z = ZdoOf(tw);
        return z == null ? 0 : Spot(z.GetPosition());
    }

    // ------------------------------------------------------------- lifecycle

    // Called when the local player uses a portal. The gate used is remembered as the source,
    // so the arrival search never picks the gate you left.
    internal static void UsedPortal(TeleportWorld source, Player player)
    {
        if (player == null || player != Player.m_localPlayer || !On) return;
        _usedPortal = true; _usedSource = source;
        _usedAt = Time.unscaledTime;
    }

    private static bool Settled(float now)
    {
        // The count of spawned instances across scans tells whether the area is still loading. -1
        // means it could not be read.
        int count = -1;
        try { count = (ZNetScene.instance != null && InstancesField != null) ? (InstancesField.GetValue(ZNetScene.instance) as System.Collections.ICollection)?.Count ?? -1 : -1; }
        catch { }
        // The comparison is against the count at the last reset, not the previous scan. Slow
        // growth therefore also restarts the wait once it passes four in total.
        if (count < 0 || _lastCount < 0 || Mathf.Abs(count - _lastCount) > 4) { _lastCount = count; _stableSince = now; }
        float passed = now - _arrivedAt;
        if (passed < ArriveSeconds) return false;
        if (passed >= 20f) return true;                           // too busy to ever settle: take what there is
        // Past 12 seconds, a smoothed frame time of 0.12 s (about 8 fps) is enough. Before that it
        // must be at most 0.07 s, with the count steady for 1.5 seconds.
        if (passed >= 12f) return Time.smoothDeltaTime <= 0.12f;
        if (Time.smoothDeltaTime > 0.07f) return false;
        return now - _stableSince >= SettleSeconds || count < 0;  // wait until the arrival loading is done
    }

    private static PortalPhotoTag ClosestPortal(Vector3 me, float range)
    {
        PortalPhotoTag best = null; float bestD = range * range;
        for (int i = 0; i < Loaded.Count; i++)
        {
            PortalPhotoTag t = Loaded[i];
            if (t == null || t.Portal == null) continue;
            float d = (t.transform.position - me).sqrMagnitude;
            if (d < bestD) { bestD = d; best = t; }
        }
        return best;
    }

    internal static void Tick()
    {
        // A dedicated server has no local player or camera.
        if (ZNet.instance == null || ZNet.instance.IsDedicated()) return;
        if (!On)
        {
            // Textures, the pending readback and the render target are freed only on the change to
            // off.
            if (_wasOn) { Near.Clear(); FreeAll(); Discard(); FreeTarget(); }
            _wasOn = false;
            Toggle(); // so it can be switched back on while it is off
            return;
        }
        _wasOn = true;
        Toggle();

        Player p = Player.m_localPlayer;
        if (p == null) return;
        float now = Time.unscaledTime;
        // A different Player object counts as an arrival, so no photo is taken in its first three
        // seconds.
        if (p != _player) { _player = p; _arrivedAt = now; }

        bool tel = p.IsTeleporting();
        PortalPhotoTag portal = null;
        if (_usedPortal)
        {
            // The window stays open while the teleport lasts. It closes 15 seconds (ShowRange)
            // after the teleport ends, or on death.
            if (tel) _usedAt = now;
            if (now - _usedAt > ShowRange || p.IsDead()) _usedPortal = false;
            else if (!tel)
            {
                // Out of the teleport: the nearest gate other than the one used is the arrival.
                PortalPhotoTag u = ClosestPortal(p.transform.position, 8f);
                // The gate just used is excluded, so when two linked gates stand close together
                // the source is not taken as the arrival.
                if (u != null && u.Portal != null && u.Portal != _usedSource) { portal = u; _usedPortal = false; }
            }
        }
        if ((_wasTeleporting && !tel) || portal != null)
        {
            _arrivedAt = now;
            // Without a gate found through the source, the nearest gate within 8 units counts as
            // the arrival.
            _arrival = portal ?? ClosestPortal(p.transform.position, 8f);
            if (_arrival != null) _usedPortal = false;
        }
        _wasTeleporting = tel;

        // Finish clears _busy, so no new capture starts until the last one has been handed on.
        Finish();

        // Planning, photography and the sweep run twice a second. Drawing and the reveal run every
        // frame.
        if (now >= _nextScan) { _nextScan = now + 0.5f; Scan(p, now); Sweep(now); }
        Draw(p.transform.position);
    }

    // ------------------------------------------------------------- the world

    private static void Scan(Player p, float now)
    {
        NearNew.Clear();
        // Each scan decodes at most one finished read and looks up at most six file dates.
        _decodeBudget = true;
        _stampBudget = 6;
        Vector3 me = p.transform.position;
        SkyLight(Weights);
        // 36 is a squared distance, so the photo candidate must be within 6 units.
        PortalPhotoTag nearest = null; float nearestD = 36f;

        // Distance first, since every later step is for the few gates that are actually near.
        NearD.Clear(); NearT.Clear();
        for (int i = 0; i < Loaded.Count; i++)
        {
            PortalPhotoTag t = Loaded[i];
            if (t == null || t.Portal == null) continue;
            float d = (t.transform.position - me).sqrMagnitude;
            if (d < nearestD) { nearestD = d; nearest = t; }
            // Out of range hides the window at once instead of fading it.
            if (d > ShowRange * ShowRange) { t.Reveal = 0f; continue; }
            // This inserts into a list kept sorted by distance. Equal distances go after existing
            // ones, and anything past the fourth falls off.
            int at = NearD.Count;
            while (at > 0 && NearD[at - 1] > d) at--;
            if (at >= MaxNear) continue;
            NearT.Insert(at, t); NearD.Insert(at, d);
            if (NearT.Count > MaxNear) { NearT.RemoveAt(MaxNear); NearD.RemoveAt(MaxNear); }
        }
        for (int i = 0; i < NearT.Count; i++)
        {
            PortalPhotoTag t = NearT[i];
            long ts = TargetSpotOf(t.Portal);
            if (ts == 0) { t.Reveal = 0f; continue; }
            t.TargetSpot = ts;
            // Plan runs while Near still holds the previous list. Trim counts both lists as on
            // screen, so it never evicts a picture either one draws.
            if (Plan(t, Weights)) NearNew.Add(t);
        }
        NearT.Clear();
        Near.Clear(); Near.AddRange(NearNew); NearNew.Clear();

        // Only one capture is ever in flight (_busy). None starts while QolUi is modal or
        // AdminFreecam or BuildCam is active.
        if (!Settled(now) || p.IsTeleporting() || p.IsDead() || _busy || QolUi.Modal
            || AdminFreecam.Active || BuildCam.Active) return;

        // The gate just arrived at is photographed first; otherwise the nearest one.
        PortalPhotoTag t0 = null; bool arrived = false;
        // The arrival gate keeps first call for 90 seconds, and only while it is within 60 units.
        if (_arrival != null && _arrival.Portal != null && now - _arrivedAt < ArrivalKeep
            && (_arrival.transform.position - me).sqrMagnitude < 60f * 60f)
        { t0 = _arrival; arrived = true; }
        else { _arrival = null; t0 = nearest; }
        int shotSlot = ShotSlot();
        // The photo is filed under the gate's own spot, and every gate linked to that spot shows
        // it.
        long spot0 = t0 != null ? SpotOf(t0.Portal) : 0;
        // A place with no photo of any kind gets one even while the sky is mixing, under its
        // strongest slot.
        if (shotSlot < 0 && spot0 != 0 && !HasAny(spot0)) shotSlot = Strongest();
        if (shotSlot >= 0)
        {
            if (t0 != null)
            {
                PhotoKey id = new(spot0, shotSlot);
                // At an arrival the photo refreshes after 120 seconds (0.4 of 300) instead of 300.
                if (spot0 != 0 && Due(id, now, arrived))
                {
                    // An area not yet loaded waits for a later scan. That skips the extra too, and
                    // the arrival gate stays first.
                    if (ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(t0.transform.position)) return;
                    Capture(t0.Portal, id, now); if (arrived) _arrival = null; _nextExtra = now + ExtraGap; return;
                }
                // If the arrival photo is still fresh, this gate gives up first call.
                if (arrived) _arrival = null;
            }
            // Other gates within 15 units are photographed too, the nearest due one first, at most
            // one every ExtraGap seconds.
            if (now >= _nextExtra && ZNetScene.instance != null)
            {
                PortalPhotoTag extra = null; PhotoKey extraId = new(0, -1);
                float bestD = ShowRange * ShowRange;
                for (int i = 0; i < Loaded.Count; i++)
                {
                    PortalPhotoTag t = Loaded[i];
                    if (t == null || t.Portal == null || t == t0) continue;
                    float d = (t.transform.position - me).sqrMagnitude;
                    if (d >= bestD) continue;
                    long ts = SpotOf(t.Portal);
                    if (ts == 0) continue;
                    PhotoKey id = new(ts, shotSlot);
                    if (!Due(id, now, false) || !ZNetScene.instance.IsAreaReady(t.transform.position)) continue;
                    bestD = d; extra = t; extraId = id;
                }
                if (extra != null) { _nextExtra = now + ExtraGap; Capture(extra.Portal, extraId, now); }
            }
        }
    }

    // With nothing loaded and nothing on disk, the nearest gate is photographed at whatever
    // level the sky is at, so the first time a world is entered it is not bare.
    private static int Strongest()
    {
        SkyLight(Weights);
        int s = 0; for (int i = 1; i < 4; i++) if (Weights[i] > Weights[s]) s = i;
        return s;
    }

    // Whether a place has a photo of any slot, loaded, in flight or on disk.
    private static bool HasAny(long spot)
    {
        for (int s = 0; s <= Old; s++)
        {
            PhotoKey id = new(spot, s);
            if (Photos.ContainsKey(id) || Reading.Contains(id) || Writing.Contains(id)) return true;
            if (Exists(id)) return true;
        }
        return false;
    }

    private static void Toggle()
    {
        if (!AdminOn || Cfg.PortalPreviewKey == null) return;
        KeyCode key = Cfg.PortalPreviewKey.Value;
        if (key == KeyCode.None || !GameAccess.KeyDown(key)) return;
        Player p = Player.m_localPlayer;
        // The key does nothing while typing, in the console, in chat or a modal, or without
        // hovering a gate.
        if (p == null || QolUi.Modal || TypingGuard.Any || Console.IsVisible()
            || (Chat.instance != null && Chat.instance.HasFocus())) return;
        GameObject hover = p.GetHoverObject();
        if (hover == null || hover.GetComponentInParent<TeleportWorld>() == null) return;
        TogglePlayer();
    }

    // The preference is stored on the character, so it follows the character rather than the session.
    internal static void TogglePlayer()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        bool on = !PlayerOn;
        if (p.m_customData != null)
        {
            if (on) p.m_customData.Remove(OffKey);
            else p.m_customData[OffKey] = "1";
        }
        if (!on) ClearAll();   // off means none at all, so saved pictures go as well
        GameAccess.Message(Translation.T(on ? "pt_preview_now_on" : "pt_preview_now_off"));
    }

    private static int _hoverLang = -1;
    private static KeyCode _hoverKey = KeyCode.None;
    private static string _hoverLine;
    private static bool _hoverOn;
    private static string _hoverBase, _hoverFull;
    internal static string Hover(string text)
    {
        if (!AdminOn || Cfg.PortalPreviewKey == null || string.IsNullOrEmpty(text)) return text;
        KeyCode k = Cfg.PortalPreviewKey.Value;
        if (k == KeyCode.None) return text;
        bool on = PlayerOn;
        // The hint line is rebuilt when the key, the on/off state or the language changes.
        if (_hoverLine == null || k != _hoverKey || on != _hoverOn || _hoverLang != Translation.Version)
        {
            _hoverKey = k; _hoverOn = on; _hoverLang = Translation.Version;
            _hoverLine = "\n[<color=yellow><b>" + k + "</b></color>] " + Translation.T(on ? "pt_preview_hover_on" : "pt_preview_hover_off");
            _hoverBase = null;
        }
        // The joined string is rebuilt only when a different string instance arrives, so repeated
        // calls with the same text return the same instance.
        if (!ReferenceEquals(text, _hoverBase)) { _hoverBase = text; _hoverFull = text + _hoverLine; }
        return _hoverFull;
    }

    // ------------------------------------------------------------------- disk

    private static long _folderWorld = long.MinValue;
    private static readonly Dictionary<PhotoKey, float> TakenAt = new();
    private static readonly Dictionary<PhotoKey, bool> OnDisk = new();
    private static readonly Dictionary<PhotoKey, string> PhotoPaths = new();
    private static readonly string[] SlotEnds = { "_day.jpg", "_dawn.jpg", "_dusk.jpg", "_night.jpg", ".jpg" };
    private static readonly long StaleTicks = TimeSpan.FromHours(1).Ticks;

    // When each photo was taken, so a library of hundreds of photos is read once, not each time they are near.
    private static readonly Dictionary<PhotoKey, long> Stamp = new();
    private static readonly HashSet<PhotoKey> Writing = new();
    private static readonly List<Renderer> Hidden = new(64);
    private static readonly ConcurrentQueue<SaveResult> Saved = new();
    private static float _listSeenAt = -1f;
    private static string _folder;
    private static int _stampBudget;

    private sealed class SaveResult
    {
        internal PhotoKey Id;
        internal int Epoch;
        internal bool Ok;
    }

    private static string Folder()
    {
        long uid = 0;
        try { uid = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0; } catch { }
        if (_folder != null && uid == _folderWorld) return _folder;
        // The date, presence, taken-time and path caches are per world, so a world change empties
        // them.
        _folderWorld = uid; OnDisk.Clear(); Stamp.Clear(); TakenAt.Clear(); PhotoPaths.Clear();
        // Every world whose id reads as 0 shares one folder named "world".
        string world = uid != 0 ? uid.ToString(CultureInfo.InvariantCulture) : "world";
        _folder = Path.Combine(Path.Combine(Path.Combine(Paths.CachePath, "UltimateQOL"), "PortalPhotos"), world);
        return _folder;
    }

    private static string FileOf(PhotoKey id)
    {
        // Folder must run before the lookup. On a world change it empties PhotoPaths, so a path
        // from the old world is never returned.
        string folder = Folder();
        if (PhotoPaths.TryGetValue(id, out string one)) return one;
        one = Path.Combine(folder, NameOf(id.Spot, id.Slot));
        // The cache is cleared whole once it passes 512 entries.
        if (PhotoPaths.Count > 512) PhotoPaths.Clear();
        PhotoPaths[id] = one;
        return one;
    }

    /// <summary>
    /// For example, the spot of position zero, 1 &lt;&lt; 62, is named "s4000000000000000_day.jpg".
    /// Slots outside 0 to 4 are clamped. The startup sweep keeps only names starting with "s".
    /// </summary>
    private static string NameOf(long spot, int slot)
        => "s" + spot.ToString("x", CultureInfo.InvariantCulture) + SlotEnds[Mathf.Clamp(slot, 0, 4)];

    // Whether the photo is on disk, remembered together with its date.
    private static bool Exists(PhotoKey id)
    {
        if (OnDisk.TryGetValue(id, out bool have)) return have;
        DateTime at = File.GetLastWriteTimeUtc(FileOf(id));
        have = at.Year > 1700;   // a file that was never written reads back as 1601
        OnDisk[id] = have;
        if (have) Stamp[id] = at.Ticks;
        return have;
    }

    // Reading the date of every photograph costs a disk access each, and a world's
    // library is hundreds of them. So a few a scan, taken as they are needed.
    private static long StampOf(PhotoKey id, bool ask)
    {
        if (Stamp.TryGetValue(id, out long t)) return t;
        if (OnDisk.TryGetValue(id, out _)) return 0;                    // already looked at
        if (!ask || _stampBudget <= 0) return 0;                        // no budget left to look
        _stampBudget--;
        if (!Exists(id) || !Stamp.TryGetValue(id, out t)) return 0;
        return t;
    }

    // Whether a photo is old enough to be taken again: after five minutes, or two at an arrival.
    private static bool Due(PhotoKey id, float now, bool arrived)
    {
        float refresh = arrived ? RefreshSeconds * 0.4f : RefreshSeconds;
        if (TakenAt.TryGetValue(id, out float t)) return now - t >= refresh;
        // An arrival looks at the disk without spending the budget; any other gate spends it.
        long stored = arrived ? (Exists(id) ? StampOf(id, false) : 0) : StampOf(id, true);
        if (stored == 0 && !OnDisk.ContainsKey(id)) return false;   // no time left to look: wait for a later scan
        // A photo that was looked up and is not on disk is taken now.
        if (stored == 0) return true;
        double age = (DateTime.UtcNow.Ticks - stored) / 1e7;
        // A negative age, from a clock set back, also counts as due.
        if (age < 0 || age >= refresh) return true;
        // For example, at now = 500 a photo 100 seconds old stores 400. With a 300-second refresh
        // it is due at 700, without touching the disk again.
        TakenAt[id] = now - (float)age;   // still fresh: do not look at it again until it has been redrawn
        return false;
    }

    // ------------------------------------------------------------- the photo

    // One in flight at a time: the render is read back on the next frame.
    private static RenderTexture _rt;
    private static bool _busy, _pendingRead;
    private static PhotoKey _pendingId;
    private static Texture2D _pendingTex;
    private static int _fails;
    private static bool _broken;
    private static float _retryAt;

    // The world is rendered from the gate's exit point into a texture, with the player hidden
    // and camera effects off. Everything changed on the camera is put back when it is done.
    private static void Capture(TeleportWorld tw, PhotoKey id, float now)
    {
        if (_broken || now < _retryAt) return;   // the picture path has failed before; do not log every few minutes
        Camera cam = Utils.GetMainCamera();
        Player p = Player.m_localPlayer;
        if (cam == null || p == null || !cam.enabled) return;
        bool faulted = false;
        // The photo is marked taken before rendering so later scans do not choose it again. A
        // failure removes the mark.
        TakenAt[id] = now;

        RenderTexture save = cam.targetTexture;
        Vector3 pos = cam.transform.position; Quaternion rot = cam.transform.rotation;
        float fov = cam.fieldOfView;
        Hidden.Clear();
        try
        {
            if (_rt == null) { _rt = new RenderTexture(W, H, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { hideFlags = HideFlags.HideAndDontSave }; }
            if (!_rt.IsCreated()) _rt.Create();

            Transform tr = tw.transform;
            Vector3 forward = tr.forward;
            // The camera sits at eye height, 1.7 above a point at least one unit in front of the
            // exit.
            Vector3 aim = tr.position + forward * Mathf.Max(1f, tw.m_exitDistance) + Vector3.up * 1.7f;
            p.GetComponentsInChildren(true, Hidden);
            // Renderers already hidden are left out of the list, so restoring does not turn them
            // on.
            for (int i = Hidden.Count - 1; i >= 0; i--)
                if (Hidden[i] == null || Hidden[i].forceRenderingOff) Hidden.RemoveAt(i);
                else Hidden[i].forceRenderingOff = true;

            // The view is tilted 5 degrees downward.
            cam.transform.SetPositionAndRotation(aim, Quaternion.LookRotation(forward, Vector3.up) * Quaternion.Euler(5f, 0f, 0f));
            cam.targetTexture = _rt; cam.fieldOfView = 70f; cam.aspect = (float)W / H;
            Effects(false);
            cam.Render();
        }
        catch (Exception e)
        {
            faulted = true;
            CaptureFailed(id, now, "taken", e);
        }
        finally
        {
            Effects(true);
            for (int i = 0; i < Hidden.Count; i++) if (Hidden[i] != null) Hidden[i].forceRenderingOff = false;
            Hidden.Clear();
            cam.targetTexture = save; cam.fieldOfView = fov; cam.ResetAspect();
            cam.transform.SetPositionAndRotation(pos, rot);
        }
        if (faulted) return;

        // _busy is set before the readback so nothing else is captured until Finish takes the
        // texture.
        _busy = true; _pendingId = id;
        try
        {
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = _rt;
            Texture2D tex = NewTexture();
            tex.ReadPixels(new Rect(0, 0, W, H), 0, 0, false);
            RenderTexture.active = prev;
            _pendingTex = tex; _pendingRead = true;
        }
        catch (Exception e) { _busy = false; CaptureFailed(id, now, "read", e); }
    }

    private static void CaptureFailed(PhotoKey id, float now, string what, Exception ex)
    {
        TakenAt.Remove(id); _fails++;
        // Retries wait 30, 60, 90 and 120 seconds. The fifth failure in a row stops photos until
        // ResetSession, and only the first and fifth failures are logged.
        _retryAt = now + 30f * _fails;
        if (_fails >= 5) { _broken = true; Plugin.Warn("Portal preview: the photo could not be " + what + " 5 times in a row, no more photos this session (" + ex.Message + ")."); }
        else if (_fails == 1) Plugin.Warn("Portal preview: the photo could not be " + what + ", trying again later (" + ex.Message + ").");
    }

    private static bool _effectsLooked, _effectsOff;
    private static MethodInfo _setBlur, _setAA, _setDof, _setCA, _apply;
    private static void Effects(bool restore)
    {
        try
        {
            CameraEffects ce = CameraEffects.instance;
            if (ce == null) return;
            if (!_effectsLooked)
            {
                _effectsLooked = true;
                Type t = typeof(CameraEffects);
                // Each effect method is looked up once. A missing one just leaves that effect on.
                _setBlur = AccessTools.Method(t, "SetMotionBlur", new[] { typeof(bool) });
                _setAA = AccessTools.Method(t, "SetAntiAliasing", new[] { typeof(bool) });
                _setDof = AccessTools.Method(t, "SetDof", new[] { typeof(bool) });
                _setCA = AccessTools.Method(t, "SetCA", new[] { typeof(bool) });
                _apply = AccessTools.Method(t, "ApplySettings", Type.EmptyTypes);
            }
            if (restore)
            {
                // Restoring is a single ApplySettings call that reapplies the game's own settings.
                // It runs only if the effects were switched off here.
                if (!_effectsOff) return;
                _effectsOff = false;
                if (_apply != null) _apply.Invoke(ce, null);
                return;
            }
            if (_apply == null) return;   // a game without the method changes nothing rather than everything
            object[] off = { false };
            if (_setBlur != null) _setBlur.Invoke(ce, off);
            if (_setAA != null) _setAA.Invoke(ce, off);
            if (_setDof != null) _setDof.Invoke(ce, off);
            if (_setCA != null) _setCA.Invoke(ce, off);
            _effectsOff = true;
        }
        catch { }
    }

    // ------------------------------------------------------------- pictures

    // Photos are stored as JPEG. Where the engine can encode a pixel array, the encoding
    // runs on a worker thread; otherwise it is done here before the file is written.
    private static MethodInfo _encode, _decode, _encodeArray;
    private static bool _imgLooked;
    private static volatile bool _arrayFailed;
    private static int _epoch;
    private static int _savesSincePrune = 25;
    private static bool _swept;
    private static float _nextOldWorlds;

    private static Texture2D NewTexture()
    {
        Texture2D tex = new(W, H, TextureFormat.RGBA32, true) { hideFlags = HideFlags.HideAndDontSave };
        tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Trilinear; tex.anisoLevel = 4;
        return tex;
    }

    private static void Finish()
    {
        while (Saved.TryDequeue(out SaveResult done))
            if (done.Epoch == _epoch)
            {
                Writing.Remove(done.Id);
                // A failed save makes the photo due again 60 seconds later: its taken time is set
                // 240 seconds back against a 300-second refresh.
                if (done.Ok) OnDisk[done.Id] = true;
                else { TakenAt[done.Id] = Time.unscaledTime - RefreshSeconds + 60f; Stamp.Remove(done.Id); OnDisk.Remove(done.Id); }
            }
        if (!_pendingRead) return;
        _pendingRead = false;
        Texture2D tex = _pendingTex; _pendingTex = null;
        PhotoKey id = _pendingId;
        _busy = false;
        if (tex == null) return;
        try
        {
            ImageCalls();
            // With the array encoder only the pixels are copied here and the encoding runs on a worker.
            Color32[] pixels = _encodeArray != null && !_arrayFailed ? tex.GetPixels32() : null;
            byte[] jpg = pixels == null ? EncodeJpg(tex, 95) : null;
            _fails = 0;
            Gen.TryGetValue(id, out int g); Gen[id] = g + 1;   // anything read of this photo before this fails the next check
            Reading.Remove(id);
            Stamp[id] = DateTime.UtcNow.Ticks;
            // The texture stays loaded only if a nearby gate leads here. Otherwise any older
            // loaded copy goes too, so it is not shown after the new one.
            if (ShownNearby(id.Spot)) { tex.Apply(true, false); Keep(id, tex); }
            else
            {
                if (Photos.TryGetValue(id, out Photo old)) { if (old.Tex != null) Object.Destroy(old.Tex); Photos.Remove(id); }
                Object.Destroy(tex);
            }
            // With no encoder at all, nothing is written, but the photo still counts as taken for
            // this session.
            if (pixels == null && jpg == null) return;
            // The slotless photo of the same place is superseded: it is dropped and its file deleted.
            Writing.Add(id);
            string path = FileOf(id), folder = Folder(), oldPath = FileOf(new PhotoKey(id.Spot, Old));
            PhotoKey oldKey = new(id.Spot, Old);
            if (Photos.TryGetValue(oldKey, out Photo oldPhoto)) { if (oldPhoto.Tex != null) Object.Destroy(oldPhoto.Tex); Photos.Remove(oldKey); }
            // The slotless photo is treated as gone before its file is deleted.
            OnDisk[oldKey] = false;
            // A wipe raises the generation, so a save still queued then writes nothing.
            int gen = Volatile.Read(ref _generation);
            int epoch = _epoch;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                lock (DiskLock) try
                {
                    if (gen != Volatile.Read(ref _generation)) return;   // switched off while waiting
                    if (jpg == null)
                    {
                        try { jpg = _encodeArray.Invoke(null, new object[] { pixels, GraphicsFormat.R8G8B8A8_SRGB, (uint)W, (uint)H, 0u, 95 }) as byte[]; }
                        catch { jpg = null; }
                        // After one failure, the array encoder is not used again; this photo is
                        // reported unsaved.
                        if (jpg == null || jpg.Length == 0) { _arrayFailed = true; Saved.Enqueue(new SaveResult { Id = id, Epoch = epoch }); return; }
                    }
                    Directory.CreateDirectory(folder);
                    // The whole file is written under a .tmp name before ModPaths.Publish receives
                    // it.
                    string tmp = path + ".tmp";
                    File.WriteAllBytes(tmp, jpg);
                    ModPaths.Publish(tmp, path);
                    Saved.Enqueue(new SaveResult { Id = id, Epoch = epoch, Ok = true });   // the file is the photo; the rest is bookkeeping
                    try { if (File.Exists(oldPath)) File.Delete(oldPath); } catch { }
                    // The counter starts at 25, so the first save prunes and then every 25th save
                    // does. It is only touched under DiskLock.
                    if (++_savesSincePrune >= 25) { _savesSincePrune = 0; Prune(folder); }
                }
                catch { Saved.Enqueue(new SaveResult { Id = id, Epoch = epoch }); }   // a failed save is put right on the next take
            });
        }
        catch (Exception e)
        {
            // The texture is destroyed only if it was not handed to Photos.
            if (tex != null && (!Photos.TryGetValue(id, out Photo p) || !ReferenceEquals(p.Tex, tex))) Object.Destroy(tex);
            Writing.Remove(id);
            Plugin.Warn("Portal preview: the photo could not be saved (" + e.Message + ").");
        }
    }

    internal static void Forget(long spot)
    {
        if (spot == 0) return;
        for (int s = 0; s <= Old; s++) Forget(new PhotoKey(spot, s));
    }

    private static void Forget(PhotoKey id)
    {
        if (Photos.TryGetValue(id, out Photo p)) { if (p.Tex != null) Object.Destroy(p.Tex); Photos.Remove(id); }
        TakenAt.Remove(id); Stamp.Remove(id); Reading.Remove(id);
        Gen.TryGetValue(id, out int g); Gen[id] = g + 1;
        // A photo never looked up counts as possibly on disk, so its file is deleted too.
        bool had = !OnDisk.TryGetValue(id, out bool d) || d;
        OnDisk[id] = false;
        // Without a folder resolved this session, no disk work is queued.
        if (!had || _folder == null) return;
        string path = FileOf(id);
        ThreadPool.QueueUserWorkItem(_ => { lock (DiskLock) try { if (File.Exists(path)) File.Delete(path); } catch { } });   // the same lock as a write: one disk job at a time
    }

    // First, once a session: files in the current folder without the current naming go, and
    // other world folders untouched for sixty days go. Then, once the portal list has been
    // known for half a minute, photos of places no known gate stands at any more are deleted.
    private static void Sweep(float now)
    {
        if (now >= _nextOldWorlds && _nextOldWorlds >= 0f)
        {
            // Setting -1 stops this part for good; nothing here sets it back.
            _nextOldWorlds = -1f;
            string worlds = Path.Combine(Path.Combine(Paths.CachePath, "UltimateQOL"), "PortalPhotos");
            string current = Folder();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    string[] before;
                    // The lock is taken per step, not across the loop, so reads and saves can run
                    // in between.
                    lock (DiskLock) before = Directory.Exists(current) ? Directory.GetFiles(current, "*.jpg") : Array.Empty<string>();
                    foreach (string f in before)
                        if (!Path.GetFileName(f).StartsWith("s", StringComparison.Ordinal))
                        {
                            lock (DiskLock) try { File.Delete(f); } catch { }
                            Thread.Sleep(5);   // let other disk work take its turn
                        }
                    string[] folders;
                    lock (DiskLock) folders = Directory.Exists(worlds) ? Directory.GetDirectories(worlds) : Array.Empty<string>();
                    DateTime old = DateTime.UtcNow.AddDays(-60);
                    foreach (string dir in folders)
                    {
                        // The current world's folder is never removed.
                        if (string.Equals(Path.GetFullPath(dir), Path.GetFullPath(current), StringComparison.OrdinalIgnoreCase)) continue;
                        lock (DiskLock) try { if (Directory.GetLastWriteTimeUtc(dir) < old) Directory.Delete(dir, true); } catch { }
                        Thread.Sleep(20);
                    }
                }
                catch { }
            });
        }
        // The stale-photo pass runs once per session, and only with the portal registry active and
        // loaded.
        if (_swept || !PortalSystem.Active || !PortalSystem.HaveData) return;
        if (_listSeenAt < 0f) { _listSeenAt = now; return; }
        if (now - _listSeenAt < 30f) return;     // gates still loading add to the list: wait for them
        if (PortalSystem.Reg.Count == 0) return; // nothing known is not the same as nothing here
        _swept = true;
        // These are the names of all five slots at every registered gate's spot; any other .jpg in
        // the folder is deleted.
        HashSet<string> keep = new(StringComparer.OrdinalIgnoreCase);
        foreach (PortalInfo g in PortalSystem.Reg.Values)
        {
            long ts = Spot(g.Pos);
            for (int v = 0; v <= Old; v++) keep.Add(NameOf(ts, v));
        }
        string folder = Folder();
        int gen = Volatile.Read(ref _generation);
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                // The generation is checked under the lock before listing and before each delete,
                // so a wipe queued meanwhile stops this pass.
                string[] files; lock (DiskLock) { if (gen != Volatile.Read(ref _generation) || !Directory.Exists(folder)) return; files = Directory.GetFiles(folder, "*.jpg"); }
                foreach (string f in files)
                    if (!keep.Contains(Path.GetFileName(f)))
                    {
                        lock (DiskLock) { if (gen != Volatile.Read(ref _generation)) return; try { File.Delete(f); } catch { } }
                        Thread.Sleep(5);
                    }
            }
            catch { }
        });
    }

    // Keeps a world's picture folder from growing for ever; the oldest files go first.
    private static void Prune(string folder)
    {
        try
        {
            string[] files = Directory.GetFiles(folder, "*.jpg");
            // Above 900 files, the oldest by write time go until 900 remain, so 930 files lose 30.
            // A file whose date cannot be read sorts as oldest.
            if (files.Length <= 900) return;
            long[] stamp = new long[files.Length];
            for (int i = 0; i < files.Length; i++) try { stamp[i] = File.GetLastWriteTimeUtc(files[i]).Ticks; } catch { }
            Array.Sort(stamp, files);
            for (int i = 0; i < files.Length - 900; i++) try { File.Delete(files[i]); } catch { }
        }
        catch { }
    }

    private static void ImageCalls()
    {
        if (_imgLooked) return;
        _imgLooked = true;
        Type ic = AccessTools.TypeByName("UnityEngine.ImageConversion");
        if (ic == null) return;
        _encode = ic.GetMethod("EncodeToJPG", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Texture2D), typeof(int) }, null);
        try
        {
            _encodeArray = ic.GetMethod("EncodeArrayToJPG", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Array), typeof(GraphicsFormat), typeof(uint), typeof(uint), typeof(uint), typeof(int) }, null);
        }
        catch { _encodeArray = null; }
        _decode = ic.GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) }, null);
    }

    private static byte[] EncodeJpg(Texture2D tex, int quality)
    {
        ImageCalls();
        if (_encode == null) return null;
        return _encode.Invoke(null, new object[] { tex, quality }) as byte[];
    }

    // Compressed and without its CPU copy, a photo takes little memory.
    private static void Shrink(Texture2D tex)
    {
        if (tex == null) return;
        // If compressing fails, the CPU copy is still dropped.
        try { tex.Compress(false); tex.Apply(false, true); } catch { try { tex.Apply(false, true); } catch { } }
    }

    private static void Keep(PhotoKey id, Texture2D tex)
    {
        Shrink(tex);
        if (Photos.TryGetValue(id, out Photo oldFor) && oldFor.Tex != null && !ReferenceEquals(oldFor.Tex, tex)) Object.Destroy(oldFor.Tex);
        Photos[id] = new Photo { Tex = tex, Used = Time.unscaledTime };
        Trim();
    }

    private static void Trim()
    {
        while (Photos.Count > MaxLoaded)
        {
            PhotoKey old = new(0, -1); float oldest = float.MaxValue;
            foreach (KeyValuePair<PhotoKey, Photo> kv in Photos)
                if (kv.Value.Used < oldest && !OnScreen(kv.Key)) { oldest = kv.Value.Used; old = kv.Key; }
            if (old.Slot < 0) break;
            if (Photos.TryGetValue(old, out Photo p) && p.Tex != null) Object.Destroy(p.Tex);
            Photos.Remove(old);
        }
    }

    private static bool OnScreen(PhotoKey k) => Shows(Near, k) || Shows(NearNew, k);

    private static bool Shows(List<PortalPhotoTag> list, PhotoKey k)
    {
        for (int i = 0; i < list.Count; i++)
        {
            PortalPhotoTag t = list[i];
            // The second picture counts only above the 0.01 mix that Draw also requires.
            if (t != null && (t.ShowA == k || (t.Mix > 0.01f && t.ShowB == k))) return true;
        }
        return false;
    }

    private static bool ShownNearby(long spot)
    {
        for (int i = 0; i < Near.Count; i++) if (Near[i] != null && Near[i].TargetSpot == spot) return true;
        for (int i = 0; i < NearNew.Count; i++) if (NearNew[i] != null && NearNew[i].TargetSpot == spot) return true;
        return false;
    }

    // 2 when the photo is here, 1 while it is being read, 0 otherwise.
    private static int Want(PhotoKey id)
    {
        if (Request(id)) return 2;
        return Reading.Contains(id) ? 1 : 0;
    }

    // Says whether a photo is loaded, and otherwise starts reading it from disk.
    // At most one finished read is decoded per scan.
    private static bool _decodeBudget;
    private static int _generation;                // raised on a full wipe, so queued disk work from before it stops
    private static bool Request(PhotoKey id)
    {
        if (Photos.TryGetValue(id, out Photo have) && have.Tex != null) { have.Used = Time.unscaledTime; return true; }
        // The one decode per scan may belong to any photo, not necessarily the one asked for.
        if (_decodeBudget && ReadDone.TryDequeue(out ReadResult done))
        {
            _decodeBudget = false;   // when a burst of files finish together, the rest decode the next scan
            Gen.TryGetValue(done.Id, out int g);
            // A result is current only if no wipe (epoch) and no new take or Forget (generation)
            // came after the read started. A stale result leaves Reading alone, because that entry
            // was cleared when it went stale and may now belong to a newer read.
            bool current = done.Epoch == _epoch && done.Gen == g;
            if (current) Reading.Remove(done.Id);
            if (current && done.Data != null) Decode(done.Id, done.Data);
            else if (current) { OnDisk[done.Id] = false; Stamp.Remove(done.Id); }   // no file there
            if (done.Id == id && Photos.ContainsKey(id)) return true;
        }
        if (Reading.Contains(id) || Writing.Contains(id)) return false;
        if (!Exists(id)) return false;
        string path = FileOf(id);
        Gen.TryGetValue(id, out int gAtRead);
        int epoch = _epoch;
        Reading.Add(id);
        ThreadPool.QueueUserWorkItem(_ =>
        {
            byte[] data = null;
            lock (DiskLock) try { data = File.ReadAllBytes(path); } catch { }
            ReadDone.Enqueue(new ReadResult { Id = id, Data = data, Gen = gAtRead, Epoch = epoch });
        });
        return false;
    }

    private static void Decode(PhotoKey id, byte[] data)
    {
        Texture2D tex = null;
        try
        {
            ImageCalls();
            if (_decode == null) { OnDisk[id] = false; return; }
            tex = NewTexture();
            object ok = _decode.Invoke(null, new object[] { tex, data, false });
            // A file that does not decode is treated as missing, so it is taken again when due.
            if (ok is not bool b || !b) { Object.Destroy(tex); OnDisk[id] = false; Stamp.Remove(id); return; }
            Keep(id, tex); tex = null;
        }
        catch { if (tex != null) { Photos.Remove(id); Object.Destroy(tex); } OnDisk[id] = false; Stamp.Remove(id); }
    }

    // ------------------------------------------------------------- drawing

    private static int _goFrame = -1;
    private static bool _goSome;

    // The picture is drawn on a round mesh built once; only its texture coordinates move
    // every frame, so the scenery breathes, swirls and shifts with where the player stands.
    // One material serves every gate; each draw sets its picture and tint through a property block.
    private static Material _mat;
    private static MaterialPropertyBlock _block;
    private static bool _matLooked;
    private static readonly int MainTex = Shader.PropertyToID("_MainTex"), ColorId = Shader.PropertyToID("_Color");

    private static Material Mat()
    {
        if (_mat != null || _matLooked) return _mat;
        // Shaders are looked up once. Without any of them, nothing is drawn and the warning
        // appears only once.
        _matLooked = true;
        Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent") ?? Shader.Find("UI/Default");
        if (sh == null) { Plugin.Warn("Portal preview: no picture shader in this game; the photos are not shown."); return null; }
        _mat = new Material(sh) { name = "UQ_PortalPhoto", hideFlags = HideFlags.HideAndDontSave };
        _block = new MaterialPropertyBlock();
        return _mat;
    }

    private const int Rings = 6, Seg = 40;
    private static Vector3[] _baseV;
    private static float[] _baseR, _baseA;
    private static int[] _tris;
    private static Color32[] _colors;

    private static void BuildBase()
    {
        if (_baseV != null) return;
        // One centre vertex plus 6 rings of 40 gives 241 vertices.
        int n = 1 + Rings * Seg;
        _baseV = new Vector3[n]; _baseR = new float[n]; _baseA = new float[n]; _colors = new Color32[n];
        _baseV[0] = Vector3.zero; _colors[0] = new Color32(255, 255, 255, 255);
        for (int r = 1; r <= Rings; r++)
        {
            float rr = r / (float)Rings;
            for (int s = 0; s < Seg; s++)
            {
                int i = 1 + (r - 1) * Seg + s;
                float a = Mathf.PI * 2f * s / Seg;
                _baseV[i] = new Vector3(Mathf.Cos(a) * 0.5f * rr, Mathf.Sin(a) * 0.5f * rr, 0f);
                _baseR[i] = rr; _baseA[i] = a;
                // Darkens and fades out over the outer part of the disc.
                float u = Mathf.Clamp01((rr - 0.72f) / 0.28f);
                // From 0.72 of the radius outward, rings darken to 45% grey and fade to alpha 0 at
                // the rim. The ring at 5/6 keeps grey 198 and alpha 213.
                byte ca = (byte)Mathf.RoundToInt(255f * (1f - 0.55f * u));
                byte al = (byte)Mathf.RoundToInt(255f * (1f - u * u));
                _colors[i] = new Color32(ca, ca, ca, al);
            }
        }
        // 40 centre triangles plus 2 × 40 between each of the 5 ring pairs gives 440 triangles.
        _tris = new int[Seg * 3 * (2 * Rings - 1)];
        int t = 0;
        for (int s = 0; s < Seg; s++) { _tris[t++] = 0; _tris[t++] = 1 + (s + 1) % Seg; _tris[t++] = 1 + s; }
        for (int r = 1; r < Rings; r++)
        {
            int i0 = 1 + (r - 1) * Seg, o0 = 1 + r * Seg;
            for (int s = 0; s < Seg; s++)
            {
                int s1 = (s + 1) % Seg;
                _tris[t++] = i0 + s; _tris[t++] = i0 + s1; _tris[t++] = o0 + s;
                _tris[t++] = i0 + s1; _tris[t++] = o0 + s1; _tris[t++] = o0 + s;
            }
        }
    }

    internal static Mesh NewMesh()
    {
        BuildBase();
        Mesh m = new() { name = "UQ_PortalView", hideFlags = HideFlags.HideAndDontSave };
        m.MarkDynamic();
        m.vertices = _baseV; m.colors32 = _colors; m.uv = new Vector2[_baseV.Length]; m.triangles = _tris;
        // The bounds are fixed because vertices never move; only the texture coordinates change.
        m.bounds = new Bounds(Vector3.zero, new Vector3(1.2f, 1.2f, 0.5f));
        return m;
    }

    private static void Animate(PortalPhotoTag t, Vector2 view, float time)
    {
        Vector2[] uv = t.Uv;
        // The disc spans 0.83 of the picture's width, breathing by ±0.0325 with a per-gate phase.
        float zoom = 0.83f + 0.0325f * Mathf.Sin(time * 0.35f + t.Phase);
        // A player fully to one side shifts the centre by 0.078 horizontally, or 0.052 vertically.
        float cx = 0.5f + Mathf.Clamp(view.x, -1f, 1f) * 0.078f + 0.013f * Mathf.Sin(time * 0.21f + t.Phase);
        float cy = 0.5f + Mathf.Clamp(view.y, -1f, 1f) * 0.052f;
        for (int i = 0; i < uv.Length; i++)
        {
            Vector3 p = _baseV[i]; float re = _baseR[i];
            float breath = (0.0052f + 0.0156f * re * re) * Mathf.Sin(time * 1.7f - re * 9f + t.Phase);
            float swirl = 0.0078f * re * Mathf.Cos(time * 1.15f + _baseA[i] * 3f + t.Phase);
            // The centre vertex has no direction, so it gets no radial or swirl offset.
            float rx = re > 0 ? Mathf.Cos(_baseA[i]) : 0f, ry = re > 0 ? Mathf.Sin(_baseA[i]) : 0f;
            uv[i] = new Vector2(cx + p.x * zoom + rx * breath - ry * swirl,
                                cy + p.y * zoom + ry * breath + rx * swirl);
        }
        t.View.uv = uv;
    }

    private static bool MayGo(TeleportWorld portal)
    {
        Player p = Player.m_localPlayer;
        if (p == null) return false;
        if (portal.m_allowAllItems) return true;
        int f = Time.frameCount;
        // The teleport check runs once per frame for all gates. A check that throws lets the
        // window open.
        if (f != _goFrame) { _goFrame = f; _goSome = false; try { _goSome = p.IsTeleportable(false); } catch { _goSome = true; } }
        return _goSome;
    }

    private static void Draw(Vector3 me)
    {
        if (Near.Count == 0) return;
        Material mat = Mat();
        if (mat == null) return;
        float time = Time.time;
        // dt is capped so a long frame does not jump the reveal.
        float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);

        for (int i = 0; i < Near.Count; i++)
        {
            PortalPhotoTag t = Near[i];
            if (t == null || t.Portal == null) continue;
            if (!Photos.TryGetValue(t.ShowA, out Photo snap) || snap.Tex == null) continue;
            Photo second = null;
            if (t.Mix > 0.01f && (!Photos.TryGetValue(t.ShowB, out second) || second.Tex == null)) second = null;
            if (!t.Opening(out Vector3 anchor, out Vector3 fwd, out Vector3 oUp, out float openW, out float openH)) continue;

            Vector3 rel = me - anchor;
            float gateReach = t.Portal.m_activationRange > 0.5f ? t.Portal.m_activationRange : 5f;
            // The window opens only for a player standing where they can use the gate: in range, in front of it.
            bool sees = Vector3.Dot(rel, fwd) > 0.05f && (me - t.Portal.transform.position).sqrMagnitude <= gateReach * gateReach && MayGo(t.Portal);
            // The window opens over 1.65 seconds and closes over 0.5.
            t.Reveal = Mathf.Clamp01(t.Reveal + (sees ? dt / 1.65f : -dt / 0.5f));
            if (t.Reveal <= 0.001f) continue;

            float fade = t.Reveal * t.Reveal * (3f - 2f * t.Reveal);
            // As the window grows, the picture resolves from blur to its crisp mip.
            snap.Tex.mipMapBias = (1f - fade) * 6f;
            if (second != null) second.Tex.mipMapBias = snap.Tex.mipMapBias;
            if (t.View == null) t.MakeView();
            // The disc faces back out of the opening, toward the player.
            Quaternion rot = Quaternion.LookRotation(-fwd, oUp);
            Vector3 right = rot * Vector3.right;
            // Dividing by at least 1 keeps each view component within -1 to 1.
            float s = Mathf.Max(1f, rel.magnitude);
            // Where the player stands against the opening, so the scenery shifts as they move.
            Vector2 view = new(-Vector3.Dot(rel, right) / s, -Vector3.Dot(rel, oUp) / s);
            Animate(t, view, time);
            Color tint = t.Tint;

            _block.Clear();
            _block.SetTexture(MainTex, snap.Tex);
            _block.SetColor(ColorId, new Color(tint.r, tint.g, tint.b, fade));
            // The picture sits 0.04 in front of the opening. The second one, at 0.045, lies over
            // it with alpha fade × Mix.
            Graphics.DrawMesh(t.View, Matrix4x4.TRS(anchor + fwd * 0.04f, rot,
                new Vector3(openW, openH, 1f)), mat, 0, null, 0, _block, ShadowCastingMode.Off, false);
            if (second != null)
            {
                _block.Clear();
                _block.SetTexture(MainTex, second.Tex);
                _block.SetColor(ColorId, new Color(tint.r, tint.g, tint.b, fade * t.Mix));
                Graphics.DrawMesh(t.View, Matrix4x4.TRS(anchor + fwd * 0.045f, rot,
                    new Vector3(openW, openH, 1f)), mat, 0, null, 0, _block, ShadowCastingMode.Off, false);
            }
        }
    }

    private static readonly List<PhotoKey> Drop = new(8);
    private static readonly object DiskLock = new();

    private static void Discard()
    {
        if (_pendingTex != null) Object.Destroy(_pendingTex);
        _pendingTex = null; _pendingRead = false; _busy = false;
    }

    private static readonly Dictionary<PhotoKey, Photo> Photos = new();
    private static readonly HashSet<PhotoKey> Reading = new();

    // Per-photo generations, so a read that finishes after the photo changed is thrown away.
    private static readonly ConcurrentQueue<ReadResult> ReadDone = new();
    private static readonly Dictionary<PhotoKey, int> Gen = new();

    private sealed class Photo
    {
        internal Texture2D Tex;
        internal float Used;
    }

    private sealed class ReadResult
    {
        internal PhotoKey Id;
        internal byte[] Data;
        internal int Gen;
        internal int Epoch;
    }

    // A full wipe: everything loaded goes, and all saved photos are deleted in the background.
    private static void ClearAll()
    {
        FreeAll(); Discard(); Near.Clear(); OnDisk.Clear(); Stamp.Clear(); TakenAt.Clear(); Reading.Clear(); Writing.Clear();
        // Reads and saves queued before this report under the old epoch and are ignored.
        _epoch++;
        while (ReadDone.TryDequeue(out _)) { }
        int generation = Interlocked.Increment(ref _generation);
        string root = Path.Combine(Path.Combine(Paths.CachePath, "UltimateQOL"), "PortalPhotos");
        // The whole PortalPhotos folder goes, every world's, under the disk lock so it does not
        // overlap a read or save.
        ThreadPool.QueueUserWorkItem(_ => { lock (DiskLock) try { if (Directory.Exists(root)) Directory.Delete(root, true); } catch { } });
        Plugin.Log("Portal preview: switched off by the player, saved photos removed (" + generation + ").");
    }

    private static void FreeTarget()
    {
        if (_rt == null) return;
        try { _rt.Release(); Object.Destroy(_rt); } catch { }
        _rt = null;
    }

    private static void FreeAll()
    {
        foreach (Photo p in Photos.Values) if (p.Tex != null) Object.Destroy(p.Tex);
        Photos.Clear();
    }

    // Drops everything held for the last session, so the next one starts clean.
    internal static void ResetSession()
    {
        FreeAll(); Near.Clear(); Reading.Clear(); Writing.Clear(); _epoch++;
        while (ReadDone.TryDequeue(out _)) { }
        _broken = false; _fails = 0; _retryAt = 0f;
        // Clearing _folder makes the next Folder call empty the per-world caches, even in the same
        // world.
        _swept = false; _listSeenAt = -1f; _arrival = null; _player = null; _folder = null;
        _busy = false; _pendingRead = false;
        if (_pendingTex != null) { Object.Destroy(_pendingTex); _pendingTex = null; }
    }
}
