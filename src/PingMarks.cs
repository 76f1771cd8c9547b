using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL;

// The middle-click ping on the map, with two guards on top of vanilla, both
// off by default:
//  - LongPing: three quick middle-clicks ask the server for a long ping at the
//    clicked spot, shown bigger and in orange for a minute to everyone, and
//    only one per player at a time. The last seconds fade it out.
//  - PingAntiSpam: a ping within two seconds of the last one is dropped
//    locally, and pings from the same player that come too fast are ignored.
// DistanceToPing shows the distance in meters under the ping text and the pin.
internal static class PingMarks
{
    internal const string RpcAsk = "Cynotix.UQ.LongPingAsk";   // client asks, over our own RPC, not the pin's
    internal const string RpcShow = "Cynotix.UQ.LongPingShow";  // server fans it out

    // how long a long ping stays up
    internal const float LongSeconds = 60f;

    // the least gap between two of my own pings with anti-spam on
    private const float SpamGap = 2f;
    // the least gap between two messages, and between two pings of one sender
    private const float SpamGapIn = 1.5f;
    private static float _myUntil;

    /// <summary>
    /// Starting at -100 keeps the first click or ping from falling inside any gap.
    /// </summary>
    private static float _lastClick = -100f;
    private static float _lastPing = -100f;
    // when the wait message was last shown
    private static float _saidAt = -100f;
    private static float _askedAt = -100f;
    private static int _clicks;
    private static Vector2 _clickAt;
    private const float ClickGap = 0.45f;
    private const float ClickReach = 40f;

    // the timer fades it down instead of switching it
    internal static readonly Color Orange = new(1f, 0.55f, 0.08f, 1f); // #FF8C14FF

    private static readonly MethodInfo ToWorldMethod = AccessTools.Method(typeof(Minimap),
        "ScreenToWorldPoint", [typeof(Vector3)]);
    private static readonly Func<Minimap, Vector3, Vector3>? ToWorld =
        ToWorldMethod != null
            ? AccessTools.MethodDelegate<Func<Minimap, Vector3, Vector3>>(ToWorldMethod)
            : null;
    // the map's own one, so a swallowed click does not leave the pin name input open
    private static readonly MethodInfo? HideInput = AccessTools.Method(typeof(Minimap), "HidePinTextInput", [typeof(bool)]);
    /// <summary>
    /// This array is shared by every call and never changes.
    /// </summary>
    private static readonly object[] HideArgs = { false };

    private static void Hide(Minimap mm)
    {
        try { HideInput?.Invoke(mm, HideArgs); }
        catch { /* safe against a rename */ }
    }

    // three quick middle-clicks near each other ask for a long ping over our
    // own RPC; the server fans it out to everyone
    internal static bool OnMiddleClick(Minimap mm)
    {
        // With both off, the vanilla click goes through untouched.
        bool longOn = LongOn, spamOn = SpamOn;
        if (!longOn && !spamOn)
            return true;

        // Clicks, asks and anti-spam run on unscaledTime. _myUntil and Mark.Until are set from
        // Time.time in OnShow, so those two are only ever compared with Time.time.
        float t = Time.unscaledTime;
        Vector3 mouse = ZInput.pointerPosition;

        // my ping is on the air, a plain middle click hides the input the
        // same, and says why now and then (do not hammer the screen)
        if (longOn && Time.time < _myUntil)
        {
            // Clicks made while waiting do not count toward the next triple.
            _clicks = 0;
            Hide(mm);
            if (t - _saidAt > SpamGapIn)
            {
                _saidAt = t;
                Notify(Translation.T("ping_long_wait", Mathf.CeilToInt(_myUntil - Time.time)));
            }
            return false;
        }

        if (longOn)
        {
            Vector2 here = new(mouse.x, mouse.y);
            // A click counts toward the triple only if it comes within 0.45 s of the last click
            // and within 40 px of it. The squared compare checks against 1600 and avoids a square
            // root. Any other click starts the count again at 1.
            _clicks = t - _lastClick <= ClickGap && (here - _clickAt).sqrMagnitude <= ClickReach * ClickReach
                ? _clicks + 1
                : 1;
            _lastClick = t;
            _clickAt = here;

            // The count resets here, so a fourth quick click starts a new triple instead of asking
            // again.
            if (_clicks >= 3)
            {
                _clicks = 0;
                Hide(mm);
                AskLong(mm, mouse);
                return false;
            }
            if (_clicks == 2)
            {
                Hide(mm); // the second half of the triple would open the input on release
                return false;
            }
        }

        if (spamOn)
        {
            // The first click of a triple reaches this point and goes out as a vanilla ping.
            // OnShow later ends that vanilla text for the same player.
            if (t - _lastPing < SpamGap)
            {
                Hide(mm);
                return false;
            }
            _lastPing = t;
        }
        return true;
    }

    private static void AskLong(Minimap mm, Vector3 screen)
    {
        Player local = Player.m_localPlayer;
        // Without the screen-to-world conversion, the triple is swallowed and nothing is sent.
        if (local == null || ToWorld == null) return;
        // my own timer says first, so the server's answer is not needed
        // for the wait to show
        float left = _myUntil - Time.time;
        if (left > 0f)
        {
            Notify(Translation.T("ping_long_wait", Mathf.CeilToInt(left)));
            return;
        }

        // once per two seconds at most, while the answer is out
        float t = Time.unscaledTime;
        if (t - _askedAt < 2f) return;
        // The time is stored before sending, so every ask, answered or not, blocks the next one
        // for two seconds.
        _askedAt = t;

        Vector3 spot = ToWorld(mm, screen);
        // Height is taken from the asking player, not from the map conversion.
        spot.y = local.transform.position.y;
        ZPackage pkg = new();
        pkg.Write(spot);
        ServerAuth.ToServer(RpcAsk, pkg, OnAsk);
    }

    private static void Notify(string text)
    {
        if (MessageHud.instance != null)
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
    }

    // who has one up right now, server side, and until when
    private static readonly Dictionary<long, float> Active = new();
    private static readonly List<long> Gone = new(8);

    internal static void OnAsk(long sender, ZPackage pkg)
    {
        try
        {
            ZNet? z = ZNet.instance;
            // The server's own LongPing setting decides. When it is off, asks get no answer.
            if (z == null || !z.IsServer() || pkg == null || !LongOn || ZRoutedRpc.instance == null) return;
            Vector3 p = pkg.ReadVector3();
            // Out-of-range or NaN spots are dropped without any reply. The client then only waits
            // out its own two-second throttle.
            if (float.IsNaN(p.x) || float.IsNaN(p.y) || float.IsNaN(p.z)
                || Mathf.Abs(p.x) > 30000f || Mathf.Abs(p.z) > 30000f || Mathf.Abs(p.y) > 10000f)
                return;

            float now = Time.unscaledTime;
            // The server allows one per sender. A second ask while the first is live gets no
            // answer at all.
            if (Active.TryGetValue(sender, out float until) && now < until)
                return; // still one of theirs

            // The count must pass 128 before this runs. Tick also prunes every 10 s.
            if (Active.Count > 128) // lazy, only when someone asks anyway
                Prune(now);
            // The server's clock is unscaledTime plus 60. Clients time the mark from the seconds
            // sent in the packet.
            Active[sender] = now + LongSeconds;

            ZPackage show = new();
            show.Write(sender);
            show.Write(p);
            show.Write(NameOf(z, sender));
            show.Write(LongSeconds);
            // to everybody (0L), sent by the server
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcShow, show);
        }
        catch (Exception e) { Plugin.Warn("Long ping (server): " + e.Message); }
    }

    // The name shown on the first line; the server picks it, the clients
    // can not send their own
    private static string NameOf(ZNet z, long sender)
    {
        string? n = null;
        // A sender with our own UID has no peer entry, so the local player's name is used.
        if (sender == ZNet.GetUID())
        {
            Player p = Player.m_localPlayer;
            if (p != null) n = p.GetPlayerName();
        }
        else
        {
            ZNetPeer peer = z.GetPeer(sender);
            if (peer != null) n = peer.m_playerName;
        }
        n = PortalSystem.Clean(n ?? "", 40);
        // An empty or fully cleaned name shows as "?".
        return n.Length > 0 ? n : "?";
    }

    private static void Prune(float now)
    {
        Gone.Clear();
        // Expired keys are gathered first, since removing from a Dictionary while enumerating it
        // throws.
        foreach (KeyValuePair<long, float> e in Active)
            if (now >= e.Value) Gone.Add(e.Key);
        for (int i = 0; i < Gone.Count; i++) Active.Remove(Gone[i]);
        Gone.Clear();
    }

    private sealed class Mark
    {
        internal long Uid;
        internal Vector3 Pos;
        internal string? Name;
        internal string? Plain;  // the vanilla text, kept to flip back to
        internal float Until;
        // cached, this only changes when the distance does
        internal int Dist = -1;
        internal string? Line1;
        internal string DistText = "";
        internal Minimap.PinData? Pin;
        internal Component? PinIcon;
        internal Component? PinText;
        internal string? PinLabel;
        internal string? PinName;
        internal bool PinDistMode;
        internal int PinD = int.MinValue;
        // our own marker, one world text we keep alive each frame and fade
        internal GameObject? Gui;
        internal Component? Tmp;
        internal GameObject? IconGo;
        internal RectTransform? IconRt;
        internal Component? IconImg;
        internal bool Failed;
        // the set calls, only where the layout changed
        internal bool ShownDist;
        internal string? ShownName;
        internal int ShownD = int.MinValue;
        internal float Alpha = -1f;
    }

    private static readonly List<Mark> Marks = new(8);

    internal static void OnShow(long sender, ZPackage pkg)
    {
        try
        {
            if (pkg == null || !ServerAuth.FromServer(sender)) return;
            ZNet? z = ZNet.instance;
            if (z == null || z.IsDedicated()) return;
            long uid = pkg.ReadLong();
            Vector3 pos = pkg.ReadVector3();
            string name = pkg.ReadString();
            // The duration comes from the packet, so it is held to 1..120 s before anything is
            // timed by it.
            float left = Mathf.Clamp(pkg.ReadSingle(), 1f, 120f);
            float end = Time.time + left;
            // Our own ping starts the local wait even when the 32-mark cap below keeps the marker
            // from showing.
            if (uid == ZNet.GetUID())
                _myUntil = end;

            Mark? m = null;
            // There is one mark per player. A repeat moves the existing mark and restarts its
            // timer instead of adding a second one.
            for (int i = 0; i < Marks.Count; i++)
                if (Marks[i].Uid == uid) { m = Marks[i]; break; }
            if (m == null)
            {
                if (Marks.Count >= 32) return; // back to the vanilla one for the rest
                m = new Mark { Uid = uid };
                Marks.Add(m);
            }
            m.Pos = pos;
            m.Until = end;
            if (m.Name != name)
            {
                m.Name = name;
                m.Plain = name + ": PING";
                m.Line1 = name;
            }
            // Clearing these caches makes the next MapPins and PlaceMarks write the text, pin
            // label and color again.
            m.Dist = -1;   // new position, the numbers come again
            m.ShownD = int.MinValue;
            m.Alpha = -1f;
            m.PinD = int.MinValue;
            // A live pin is moved in place instead of being removed and added again.
            if (m.Pin != null) m.Pin.m_pos = pos; // the next MapPins will rename it
            // the vanilla ping text of the same player is ended, ours takes its place
            Chat? chat = Chat.instance;
            List<Chat.WorldTextInstance>? worldTexts = chat != null ? TextsRef(chat) : null;
            if (worldTexts != null)
                for (int i = 0; i < worldTexts.Count; i++)
                {
                    Chat.WorldTextInstance wt = worldTexts[i];
                    if (wt != null && wt.m_talkerID == uid && wt.m_type == Talker.Type.Ping)
                        wt.m_timer = 100000f;
                }
        }
        catch (Exception e) { Plugin.Warn("Long ping: " + e.Message); }
    }

    // cleanup only, the fade rides MapPins and PlaceMarks
    internal static void Tick()
    {
        // Leaving the world drops every marker and resets all state, including the local wait.
        if (ZNet.instance == null)
        {
            for (int i = 0; i < Marks.Count; i++) Drop(Marks[i]);
            if (Marks.Count > 0) Marks.Clear();
            if (Active.Count > 0) Active.Clear();
            if (Lines.Count > 0) Lines.Clear();
            _myUntil = 0f;
            return;
        }
        if (Marks.Count > 0)
        {
            float now = Time.time;
            // Turning LongPing off removes every mark on the next tick.
            bool on = LongOn;
            // Walking backwards keeps RemoveAt from skipping the next mark.
            for (int i = Marks.Count - 1; i >= 0; i--)
                if (now >= Marks[i].Until || !on)
                {
                    Drop(Marks[i]);
                    Marks.RemoveAt(i);
                }
        }
        // the server's list of who has one up, pruned of whoever has run out
        if (Active.Count > 0 && Time.unscaledTime >= _pruneAt)
        {
            _pruneAt = Time.unscaledTime + 10f;
            Prune(Time.unscaledTime);
        }
    }

    private static float _pruneAt;

    private static void Drop(Mark m)
    {
        // The pin is removed only while the map still exists. The references are cleared either
        // way.
        if (m.Pin != null && Minimap.instance != null) Minimap.instance.RemovePin(m.Pin);
        m.Pin = null;
        m.PinIcon = null;
        m.PinText = null;
        if (m.Gui != null) UnityEngine.Object.Destroy(m.Gui);
        m.Gui = null;
        m.Tmp = null;
        m.IconGo = null;
        m.IconRt = null;
        m.IconImg = null;
    }

    // a vanilla ping is dropped while the sender's long ping is up, and with
    // anti-spam on when it comes too soon after their last one
    private static readonly Dictionary<long, float> LastFrom = new();

    internal static bool AllowPing(long sender)
    {
        // This uses Time.time, like Until. While the sender's long ping is up, their vanilla pings
        // are refused even with anti-spam off.
        if (Marks.Count > 0 && LongOn)
        {
            float now = Time.time;
            for (int i = 0; i < Marks.Count; i++)
                if (Marks[i].Uid == sender && now < Marks[i].Until)
                    return false; // one at a time, for the same player
        }

        if (!SpamOn) return true;
        float t = Time.unscaledTime;
        if (LastFrom.TryGetValue(sender, out float last) && t - last < SpamGapIn)
            return false;
        // Past 64 senders everyone is forgotten at once, so each of them may ping once more
        // without the gap.
        if (LastFrom.Count > 64) LastFrom.Clear(); // only as many as ping in a row
        LastFrom[sender] = t;
        return true;
    }

    internal static bool LongOn => Cfg.LongPing != null && Cfg.LongPing.Value;
    internal static bool DistOn => Cfg.PingDistance != null && Cfg.PingDistance.Value;
    internal static bool SpamOn => Cfg.PingAntiSpam != null && Cfg.PingAntiSpam.Value;

    // The vanilla world pings, still ticking on their own; their text gets
    // the distance added while they are out
    private static readonly Dictionary<Chat.WorldTextInstance, Line> Lines = new();
    private static readonly AccessTools.FieldRef<Chat, List<Chat.WorldTextInstance>> TextsRef =
        AccessTools.FieldRefAccess<Chat, List<Chat.WorldTextInstance>>("m_worldTexts");
    private static readonly Type? ImageType = AccessTools.TypeByName("UnityEngine.UI.Image");
    private static readonly Type? GraphicType = AccessTools.TypeByName("UnityEngine.UI.Graphic");
    // the one that keeps a world text inside the screen
    private static readonly MethodInfo? ClampMethod = GameAccess.FindMethod(typeof(Chat), "ClampToScreenEdge");
    private static readonly object[] OneArg = new object[1];
    // the number plus its letter, built once per number
    private static readonly string[] MeterTexts = new string[2000];

    private static readonly Type? UguiText = AccessTools.TypeByName("TMPro.TextMeshProUGUI");


    // Every TMP text we set goes through one compiled setter, made the first
    // time it is needed; where the expression can not be built, reflection
    private static Action<Component, string>? _setText;
    private static bool _setResolved;
    private static Action<Component, Color>? _setColor;
    private static MethodInfo? _prefValues;
    private static PropertyInfo? _fontSize, _align, _sprite, _raycast;
    private static Func<Chat, Vector3, RectTransform, bool, Vector3>? _clamp;
    private static bool _uiResolved;

    private static bool SetterReady()
    {
        if (!_setResolved)
        {
            _setResolved = true;
            _setText = Setter<string>(AccessTools.TypeByName("TMPro.TMP_Text"), "text");
        }
        return _setText != null;
    }

    private static Action<Component, T>? Setter<T>(Type? type, string name)
    {
        try
        {
            PropertyInfo? prop = type?.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            // The property type must be exactly T. A property of a derived or convertible type
            // gives no setter.
            if (prop == null || prop.GetSetMethod() == null || prop.PropertyType != typeof(T))
                return null;
            try
            {
                ParameterExpression c = Expression.Parameter(typeof(Component), "c");
                ParameterExpression v = Expression.Parameter(typeof(T), "v");
                return Expression.Lambda<Action<Component, T>>(
                    Expression.Call(Expression.Convert(c, type!), prop.GetSetMethod()!, v), c, v).Compile();
            }
            catch
            {
                // If the expression can not be compiled, each set goes through reflection instead.
                return (c, v) => prop.SetValue(c, v, null);
            }
        }
        catch
        {
            return null;
        }
    }

    private static bool UiReady()
    {
        if (!_uiResolved)
        {
            _uiResolved = true;
            try
            {
                SetterReady();
                _setColor = Setter<Color>(GraphicType, "color");
                Type? tmp = AccessTools.TypeByName("TMPro.TMP_Text");
                if (tmp != null)
                {
                    _prefValues = tmp.GetMethod("GetPreferredValues", new[] { typeof(string) });
                    _fontSize = tmp.GetProperty("fontSize", BindingFlags.Instance | BindingFlags.Public);
                    _align = tmp.GetProperty("alignment", BindingFlags.Instance | BindingFlags.Public);
                }
                _sprite = ImageType?.GetProperty("sprite", BindingFlags.Instance | BindingFlags.Public);
                _raycast = GraphicType?.GetProperty("raycastTarget", BindingFlags.Instance | BindingFlags.Public);
                if (ClampMethod != null)
                    _clamp = AccessTools.MethodDelegate<Func<Chat, Vector3, RectTransform, bool, Vector3>>(ClampMethod);
            }
            catch (Exception e) { Plugin.Warn("Long ping text: " + e.Message); }
        }
        // The text, the color setter and the UGUI text type are required. Alignment, icon,
        // preferred size and clamp are only used when found.
        return _setText != null && _setColor != null && UguiText != null;
    }

    // The icon: a target drawn in white, so the tint of it is the color and
    // the fade too
    private static Texture2D? _target;
    private static Texture2D Target()
    {
        if (_target != null) return _target;
        const int s = 64;
        // The center of 31.5 sits between the two middle pixels, so the rings come out symmetric
        // on a 64-pixel grid.
        const float c = (s - 1) * 0.5f;
        // HideAndDontSave keeps the cached texture out of scene saves and asset unloads.
        Texture2D t = new(s, s, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave,
            wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        Color32[] px = new Color32[s * s];
        for (int y = 0; y < s; y++)
            for (int x = 0; x < s; x++)
            {
                float r = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                // two rings and the center dot, all antialiased on their own
                // edge, and a cross between the rings
                float a = Mathf.Max(Band(r, 26.5f, 3f), Mathf.Max(Band(r, 16f, 2.6f), Mathf.Clamp01(7.5f - r)));
                // Cross arms are 1.2 px to each side of both axes, drawn only between r 19 and 31.
                if (r > 19f && r < 31f && (Mathf.Abs(x - c) < 1.2f || Mathf.Abs(y - c) < 1.2f))
                    a = Mathf.Max(a, 1f);
                px[y * s + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(a) * 255f));
            }
        t.SetPixels32(px);
        // No mipmaps. The CPU copy is released, so the pixels can not be read back after this.
        t.Apply(false, true);
        _target = t;
        return t;
    }

    // 0..1 at distance r from a center of width 2*half at mid
    private static float Band(float r, float mid, float half)
    {
        // Full alpha within half - 0.5 of mid, fading to 0 one unit further out. With mid 26.5 and
        // half 3: r 26.5 gives 1, r 29.5 gives 0.5, and r 30 gives 0.
        return Mathf.Clamp01(half - Mathf.Abs(r - mid) + 0.5f);
    }

    private static Sprite? _targetSprite;
    private static Sprite TargetSprite()
    {
        if (_targetSprite != null) return _targetSprite;
        Texture2D t = Target();
        // The pivot is the center, so the target sits centered on its rect.
        _targetSprite = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
        _targetSprite.hideFlags = HideFlags.HideAndDontSave;
        return _targetSprite;
    }

    // The same marker on the map itself: a ping pin with the target icon
    private static readonly MethodInfo? AddPinMethod = GameAccess.FindMethod(typeof(Minimap), "AddPin");
    private static readonly FieldInfo? IconField = AccessTools.Field(typeof(Minimap.PinData), "m_iconElement");
    private static readonly PropertyInfo? PinTextProp = AccessTools.Property(typeof(Minimap.PinNameData), "PinNameText");
    private static object[]? _pinArgs; // the arguments past the fifth get their default value, built once
    private static Minimap.PinData? AddPin(Minimap mm, Vector3 pos, string label)
    {
        if (AddPinMethod == null) return null;
        if (_pinArgs == null)
        {
            // laid out after the overload that was found, so every argument
            // past the first five gets a default of its own type
            ParameterInfo[] ps = AddPinMethod.GetParameters();
            // With fewer than five parameters, _pinArgs stays null, and the parameters are read
            // again on the next call.
            if (ps.Length < 5) return null;
            _pinArgs = new object[ps.Length];
            for (int i = 5; i < ps.Length; i++)
            {
                Type t = ps[i].ParameterType;
                _pinArgs[i] = t == typeof(long) ? (object)0L : t.IsValueType ? Activator.CreateInstance(t) : null!;
            }
        }
        _pinArgs[0] = pos;
        _pinArgs[1] = Minimap.PinType.Ping;
        _pinArgs[2] = label;
        _pinArgs[3] = false;
        _pinArgs[4] = false;
        Minimap.PinData? pin = AddPinMethod.Invoke(mm, _pinArgs) as Minimap.PinData;
        // The label is cleared so the shared array does not keep the string alive.
        _pinArgs[2] = null!;
        if (pin != null) pin.m_icon = TargetSprite();
        return pin;
    }

    // The pins of the long pings, renamed when the distance changes and
    // faded with the marks
    internal static void MapPins(Minimap mm)
    {
        if (Marks.Count == 0 || mm == null || !LongOn || !UiReady()) return;
        Player local = Player.m_localPlayer;
        if (local == null) return;
        bool dist = DistOn;
        float now = Time.time;
        Vector3 pp = local.transform.position;
        for (int i = 0; i < Marks.Count; i++)
        {
            Mark m = Marks[i];
            float ddx = m.Pos.x - pp.x, ddz = m.Pos.z - pp.z;
            // Only the horizontal distance counts, rounded to whole meters. For example, dx 3 and
            // dz 4 give 5.
            int d = Mathf.RoundToInt(Mathf.Sqrt(ddx * ddx + ddz * ddz));
            if (d != m.Dist)
            {
                m.Dist = d;
                m.DistText = Meters(d);
            }

            // ReferenceEquals is enough here because OnShow assigns a new Name only when the text
            // differs. A repeat ping with the same name keeps the same string, so the pin is not
            // renamed.
            bool changed = m.PinDistMode != dist || (dist && m.PinD != m.Dist) || !ReferenceEquals(m.PinName, m.Name);
            if (changed)
            {
                m.PinDistMode = dist;
                m.PinD = m.Dist;
                m.PinName = m.Name;
                m.PinLabel = dist ? m.Name + "\n" + m.DistText : m.Plain;
            }
            if (m.Pin == null)
            {
                m.Pin = AddPin(mm, m.Pos, m.PinLabel!);
                m.PinIcon = null;
                m.PinText = null;
                if (m.Pin == null) continue;
                MapIcons.Tag(m.Pin, 5);
            }
            else if (changed)
            {
                m.Pin.m_name = m.PinLabel;
                if (m.PinText != null) _setText!(m.PinText, m.PinLabel!);
            }
            Color c = Orange;
            // Alpha stays at 1 until the last 3 s. For example, 1.5 s left gives 0.5, and 0 s left
            // gives 0.
            c.a = Mathf.Clamp01((m.Until - now) / 3f);
            if (m.PinIcon == null && IconField != null)
                m.PinIcon = IconField.GetValue(m.Pin) as Component;
            if (m.PinIcon != null) _setColor!(m.PinIcon, c);
            if (m.PinText == null && PinTextProp != null && m.Pin.m_NamePinData != null)
            {
                m.PinText = PinTextProp.GetValue(m.Pin.m_NamePinData, null) as Component;
                if (m.PinText != null) _setText!(m.PinText, m.PinLabel!);
            }
            if (m.PinText != null) _setColor!(m.PinText, c);
        }
    }

    /// <summary>
    /// Negative distances show as 0. Texts for 0..1999 are built once and kept; larger values are
    /// built on every call.
    /// </summary>
    private static string Meters(int d)
    {
        if (d < 0) d = 0;
        return d < MeterTexts.Length
            ? MeterTexts[d] ?? (MeterTexts[d] = QolUi.Num(d) + "m")
            : d.ToString(System.Globalization.CultureInfo.InvariantCulture) + "m";
    }

    // One vanilla ping text: its own head line, and the distance last written
    private sealed class Line
    {
        internal Component Tmp = null!;
        internal float Timer;      // the vanilla's own; a smaller one means a new ping
        internal string? Head;
        internal int Dist = -1;
    }

    internal static void WorldTexts(Chat chat)
    {
        if (!DistOn)
        {
            if (Lines.Count > 0) Lines.Clear();
            return;
        }
        Player local = Player.m_localPlayer;
        List<Chat.WorldTextInstance>? texts = chat != null ? TextsRef(chat) : null;
        if (local == null || texts == null || UguiText == null || !SetterReady()) return;
        // Entries for texts that have left the list are not removed one by one. Once they pile up
        // past 8, the whole map is rebuilt from the next frames.
        if (Lines.Count > texts.Count + 8) Lines.Clear(); // the list lost some since
        Vector3 p = local.transform.position;
        for (int i = 0; i < texts.Count; i++)
        {
            Chat.WorldTextInstance wt = texts[i];
            if (wt == null || wt.m_type != Talker.Type.Ping || wt.m_gui == null) continue;
            if (!Lines.TryGetValue(wt, out Line line))
            {
                // The search includes inactive children, so a hidden text is still found.
                line = new Line { Tmp = wt.m_gui.GetComponentInChildren(UguiText, true) };
                Lines[wt] = line;
            }
            if (line.Tmp == null) continue;
            // The head is built from the instance's own fields, never from the TMP text. Because
            // of that, the distance is never appended twice.
            if (line.Head == null || wt.m_timer < line.Timer)
            {
                line.Head = wt.m_name + ": " + wt.m_text;
                line.Dist = -1;
            }
            line.Timer = wt.m_timer;
            float dx = wt.m_position.x - p.x, dz = wt.m_position.z - p.z;
            int d = Mathf.RoundToInt(Mathf.Sqrt(dx * dx + dz * dz));
            if (d != line.Dist && _setText != null)
            {
                line.Dist = d;
                _setText(line.Tmp, line.Head + "\n" + Meters(d));
            }
        }
    }

    private static bool Build(Chat chat, Mark m)
    {
        if (m.Failed || chat.m_worldTextBase == null) return false;
        try
        {
            m.Gui = UnityEngine.Object.Instantiate(chat.m_worldTextBase, chat.transform);
            m.Gui.name = "UQ_LongPing";
            m.Gui.SetActive(true);
            Transform text = m.Gui.transform.Find("Text");
            m.Tmp = text != null ? text.GetComponent(UguiText!) : null;
            // Failed is set so this mark is never built again; it then lives out its time with the
            // pin only.
            if (m.Tmp == null) { m.Failed = true; Drop(m); return false; }
            if (_align != null && _align.PropertyType.IsEnum)
                _align.SetValue(m.Tmp, Enum.ToObject(_align.PropertyType, 514), null);

            if (ImageType != null && _sprite != null)
            {
                GameObject io = new("UQ_LongPingIcon");
                io.transform.SetParent(text, false);
                m.IconImg = io.AddComponent(ImageType);
                m.IconRt = io.GetComponent<RectTransform>();
                if (m.IconImg == null || m.IconRt == null) { UnityEngine.Object.Destroy(io); m.IconImg = null; m.IconRt = null; }
                else
                {
                    _sprite.SetValue(m.IconImg, TargetSprite(), null);
                    if (_raycast != null) _raycast.SetValue(m.IconImg, false, null);
                    m.IconRt.anchorMin = m.IconRt.anchorMax = m.IconRt.pivot = new Vector2(0.5f, 0.5f);
                    m.IconGo = io;
                }
            }
            m.ShownD = int.MinValue;
            m.ShownName = null;
            m.Alpha = -1f;
            return true;
        }
        catch (Exception e) { m.Failed = true; Drop(m); Plugin.Warn("Long ping text: " + e.Message); return false; }
    }

    // Our world texts: built when needed, the text set only when the name,
    // the distance or the mode changed, the color faded in the last seconds
    internal static void PlaceMarks(Chat chat)
    {
        if (Marks.Count == 0 || chat == null) return;
        // while the setting is off ours are gone, the vanilla ones are back
        if (!LongOn) return;
        Camera cam = Utils.GetMainCamera();
        Player local = Player.m_localPlayer;
        if (cam == null || local == null || !UiReady()) return;
        bool dist = DistOn;
        float now = Time.time;
        Vector3 pp = local.transform.position;
        for (int i = 0; i < Marks.Count; i++)
        {
            Mark m = Marks[i];
            if (m.Gui == null && !Build(chat, m)) continue;
            // the text itself is only made again when the whole meters change
            float ddx = m.Pos.x - pp.x, ddz = m.Pos.z - pp.z;
            int d = Mathf.RoundToInt(Mathf.Sqrt(ddx * ddx + ddz * ddz));
            if (d != m.Dist)
            {
                m.Dist = d;
                m.DistText = Meters(d);
            }

            bool layoutChanged = m.ShownDist != dist || m.ShownName != m.Name;
            if (layoutChanged || (dist && m.ShownD != m.Dist))
            {
                m.ShownDist = dist;
                m.ShownName = m.Name;
                m.ShownD = m.Dist;
                _setText!(m.Tmp!, dist ? m.Line1 + "\n" + m.DistText : m.Plain!);
                if (layoutChanged) Layout(m, dist);
            }
            // the color only when the alpha moved enough
            float a = Mathf.Clamp01((m.Until - now) / 3f);
            // Color is set only on moves above 0.01, not every frame, and again after a reset to
            // -1.
            if (Mathf.Abs(a - m.Alpha) > 0.01f)
            {
                m.Alpha = a;
                Color c = Orange;
                c.a = a;
                _setColor!(m.Tmp!, c);
                if (m.IconImg != null) _setColor!(m.IconImg!, c);
            }
            Place(chat, cam, m);
        }
    }

    private static void Layout(Mark m, bool dist)
    {
        if (m.IconGo == null) return;
        m.IconGo.SetActive(dist);
        if (!dist || _prefValues == null || _fontSize == null) return;
        try
        {
            float fs = (float)_fontSize.GetValue(m.Tmp!, null)!;
            OneArg[0] = m.Line1!;      // the name alone, the icon goes to its right
            Vector2 a = (Vector2)_prefValues.Invoke(m.Tmp!, OneArg)!;
            OneArg[0] = m.Line1 + "\n0m";  // the height of both lines
            Vector2 b = (Vector2)_prefValues.Invoke(m.Tmp!, OneArg)!;
            OneArg[0] = null!;
            float sz = fs * 0.85f;
            m.IconRt!.sizeDelta = new Vector2(sz, sz);
            // x is half the name width, plus a gap of 0.2 icon, plus half the icon. y lifts the
            // icon from the middle of both lines to the middle of the first. For example, with
            // font 20, sz is 17, and a name 100 wide gives x = 50 + 3.4 + 8.5 = 61.9.
            m.IconRt.anchoredPosition = new Vector2(a.x * 0.5f + sz * 0.2f + sz * 0.5f,
                b.y * 0.5f - a.y * 0.5f);
        }
        catch
        {
            m.IconGo.SetActive(false); // a preferred size that errored does not show over a wrong spot
        }
    }

    private static void Place(Chat chat, Camera cam, Mark m)
    {
        // a little above the spot itself
        Vector3 world = m.Pos + Vector3.up * 0.3f;
        Vector3 sp = Utils.WorldToScreenPointScaled(cam, world);
        // A negative z means the spot is behind the camera.
        if (sp.x < 0f || sp.x > Screen.width || sp.y < 0f || sp.y > Screen.height || sp.z < 0f)
        {
            // off screen: held at the left or right edge, so it tells where it points
            Transform ct = cam.transform;
            Vector3 to = world - ct.position;
            // The side is taken from the camera's right vector, because the projected x is not
            // usable behind the camera.
            bool left = Vector3.Dot(ct.right, to) < 0f;
            Vector3 h = to; h.y = 0f;
            Vector3 f = ct.forward; f.y = 0f; f.Normalize();
            // Flat forward is scaled to the horizontal distance and then raised by the height
            // difference. This gives a point ahead of the camera whose screen y follows the ping's
            // height. Only x is then pinned to an edge.
            f = f * h.magnitude + Vector3.up * to.y;
            sp = Utils.WorldToScreenPointScaled(cam, ct.position + f);
            sp.x = left ? 0f : Screen.width;
        }
        RectTransform? rt = m.Gui!.transform as RectTransform;
        if (_clamp != null && rt != null) sp = _clamp(chat, sp, rt, true);
        // Depth is capped at 100.
        sp.z = Mathf.Min(sp.z, 100f);
        m.Gui.transform.position = sp;
    }
}
