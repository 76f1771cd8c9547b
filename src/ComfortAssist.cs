/*
 * Shows how much comfort a piece would add at the player's position while the hammer's build menu
 * is open, or while a comfort piece is being placed. Tick rebuilds the state every 0.25 s through
 * Refresh. Refresh scans nearby comfort pieces and computes the current Total. In the menu,
 * Refresh also judges each known hammer piece by running Total again with that piece added to
 * Extra. OnGui draws only on Repaint: it shows "+N" chips on build-menu buttons and a tooltip for
 * the hovered button. Glow tints the already-counted piece that the hovered or selected piece
 * competes with. All state is static, so OnGui only has something to draw after Tick has run
 * Refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL;

// Tells you what a piece is worth before you commit to it, and how to get more
// of it. Over it in the build menu and you see the gain and what triggers it.
static class ComfortAssist
{
    static readonly List<Piece> Near = new(48);       // radius scan, ours
    static readonly List<Piece> Work = new(64);       // scan + Extra, for Total
    static readonly List<Piece> Extra = new(4);       // pieces judged as if built
    static readonly List<Piece> Counted = new(24);    // the count's members

    /// <summary>
    /// _next is the unscaled time of the next allowed Refresh.
    /// </summary>
    static bool _menu, _active;
    static float _next;
    static Comparison<Piece> _sort;

    /// <summary>
    /// Results of the last Refresh. _knownAt is the earliest time the known-piece list may be
    /// rebuilt.
    /// </summary>
    static bool _shelter;
    static int _total;
    static Piece _hovered;
    static Piece _glowFor;
    static float _knownAt;

    /// <summary>
    /// Off whenever the PoComfort option is on.
    /// </summary>
    internal static bool On =>
        Cfg.ComfortHelper != null && Cfg.ComfortHelper.Value &&
        (Cfg.PoComfort == null || !Cfg.PoComfort.Value);

    /// <summary>
    /// Pieces in Extra are not built yet, so their base value is used. Built pieces report
    /// GetComfort, which can fall to zero, as Unlit checks.
    /// </summary>
    static int ComfortOf(Piece p) => Extra.Contains(p) ? p.m_comfort : p.GetComfort();

    // Group first, then the highest comfort, then the name, so the piece that
    // counts sits first among its duplicates.
    static int Sort(Piece a, Piece b)
    {
        if (a.m_comfortGroup != b.m_comfortGroup) return a.m_comfortGroup.CompareTo(b.m_comfortGroup);
        float ca = ComfortOf(a), cb = ComfortOf(b);
        if (ca != cb) return cb.CompareTo(ca);
        // The name order is reversed ordinal. It only decides ties between pieces of equal group
        // and comfort.
        return string.CompareOrdinal(b.m_name, a.m_name);
    }

    // Base comfort plus the best piece of each group or name. counted is the
    // ones the count adds.
    static int Total(bool shelter, List<Piece> counted)
    {
        counted?.Clear();
        // Outside shelter the total is 1 and counted stays empty, so Rival finds nothing.
        if (!shelter) return 1;

        Work.Clear();
        Work.AddRange(Near);
        Work.AddRange(Extra);
        // Caches the delegate so each sort does not create a new one.
        _sort ??= Sort;
        Work.Sort(_sort);

        // Example in shelter: a group-1 bench (2) and chair (1) plus an ungrouped rug (1). After
        // sorting, the chair follows the bench and is skipped, so the total is 2 + 2 + 1 = 5.
        int comfort = 2;
        for (int i = 0; i < Work.Count; i++)
        {
            Piece p = Work[i];
            if (i > 0)
            {
                Piece q = Work[i - 1];
                if ((p.m_comfortGroup != 0 && p.m_comfortGroup == q.m_comfortGroup) || p.m_name == q.m_name)
                    continue;
            }
            int c = ComfortOf(p);
            comfort += c;
            // Only pieces that add comfort are recorded, and Rival searches only these.
            if (counted != null && c > 0) counted.Add(p);
        }
        return comfort;
    }

    internal static void Tick()
    {
        Player me = Player.m_localPlayer;
        Hud hud = Hud.instance;
        bool playing = On && me != null && hud != null && !me.IsDead();

        // The menu counts only with the hammer in hand. Placement preview is a separate state for
        // a selected piece that has comfort.
        bool menu = playing && Hud.IsPieceSelectionVisible() && SignStyles.HammerInHand();
        Piece selected = playing && !menu && me.InPlaceMode() ? me.GetSelectedPiece() : null;
        bool preview = selected != null && selected.m_comfort > 0;

        _menu = menu;
        if (!menu && !preview)
        {
            // Leaving both states clears the glow once, not on every tick.
            if (_active) { _active = false; _hovered = null; _glowFor = null; _knownAt = 0f; Glow(null); }
            return;
        }

        float now = Time.unscaledTime;
        if (!_active || now >= _next)
        {
            _next = now + 0.25f;
            _active = true;
            // A failed Refresh logs a warning and backs off for 5 seconds instead of 0.25.
            try { Refresh(me, hud); }
            catch (Exception e) { _next = now + 5f; Plugin.Warn("Comfort assistant: " + e.Message); }
        }

        _hovered = menu ? Hovered(hud) : null;
        Piece lit = menu ? _hovered : selected;
        // The glow is recomputed only when the lit piece changes. Refresh clears _glowFor, so the
        // glow is chosen again after every refresh.
        if (!ReferenceEquals(lit, _glowFor))
        {
            _glowFor = lit;
            Glow(lit != null && lit.m_comfort > 0 ? Rival(lit) : null);
        }
    }

    static void Refresh(Player me, Hud hud)
    {
        Vector3 at = me.transform.position;
        float r = WorldQol.ComfortRadius;

        Near.Clear();
        Piece.GetAllComfortPiecesInRadius(at, r, Near);
        // Walks backwards so removals do not shift the entries still to be checked.
        for (int i = Near.Count - 1; i >= 0; i--)
            if (Near[i] == null || Near[i].m_comfort <= 0) Near.RemoveAt(i);

        _shelter = me.InShelter();
        // Clears any hypothetical piece so _total and Counted reflect only what is built.
        Extra.Clear();
        _total = Total(_shelter, Counted);

        _glowFor = null;
        if (_menu)
        {
            if (Time.unscaledTime >= _knownAt)
            {
                _knownAt = Time.unscaledTime + 2f;
                FindKnown(me);
            }

            Verdicts.Clear();
            // Verdicts are rebuilt for the known pieces on every refresh, even when the known list
            // itself was kept.
            for (int i = 0; i < Known.Count; i++) Verdicts[Known[i]] = Judge(Known[i]);
            FindButtons(hud);
        }
    }

    static Verdict Judge(Piece p)
    {
        var v = new Verdict();
        if (p == null || p.m_comfort <= 0) return v;
        Extra.Clear();
        Extra.Add(p);
        // Example with a total of 5 that counts a group-1 bench of 2: a group-1 piece of 3 sorts
        // first and replaces the bench, giving 6, a gain of 1. A group-1 chair of 1 leaves 5, so
        // it is marked Same.
        int after = Total(_shelter, null);
        Extra.Clear();

        v.Gain = after - _total;
        // A gain together with a same-name nearby piece that gives nothing now marks the card
        // Unlit.
        if (v.Gain > 0 && Unlit(p)) v.Mark = Mark.Unlit;
        else v.Mark = v.Gain > 0 ? Mark.Gain : Mark.Same;
        return v;
    }

    // A nearby piece of the same name that gives no comfort right now.
    static bool Unlit(Piece p)
    {
        for (int i = 0; i < Near.Count; i++)
        {
            Piece q = Near[i];
            if (q.m_name == p.m_name && q.GetComfort() <= 0) return true;
        }
        return false;
    }

    // The hammer's comfort pieces whose recipe the player knows.
    static void FindKnown(Player me)
    {
        Known.Clear();
        ObjectDB db = ObjectDB.instance;
        GameObject hammer = db != null ? db.GetItemPrefab("Hammer") : null;
        ItemDrop drop = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
        // The candidate list comes from the Hammer prefab's piece table. It keeps only enabled
        // comfort pieces whose recipe the player knows.
        PieceTable table = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
            ? drop.m_itemData.m_shared.m_buildPieces : null;
        if (table == null || table.m_pieces == null) return;

        for (int i = 0; i < table.m_pieces.Count; i++)
        {
            GameObject o = table.m_pieces[i];
            Piece p = o != null ? o.GetComponent<Piece>() : null;
            if (p == null || p.m_comfort <= 0 || !p.m_enabled || !me.IsRecipeKnown(p.m_name)) continue;
            Known.Add(p);
        }
    }

    // The same expression as SE_Rested, read off the effect the game rests with.
    static float RestedMinutes(int comfort)
    {
        try
        {
            var rested = ObjectDB.instance != null
                ? ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectRested) as SE_Rested : null;
            if (rested == null) return 0f;
            // Comfort 1 and below adds nothing. For example, a base of 300 s and 60 s per level
            // give (300 + 4 × 60) / 60 = 9 minutes at comfort 5.
            return (rested.m_baseTTL + Mathf.Max(0, comfort - 1) * rested.m_TTLPerComfortLevel) / 60f;
        }
        catch { return 0f; }
    }

    /// <summary>
    /// A Verdict starts as None. Judge leaves it there for null or non-comfort pieces.
    /// </summary>
    internal enum Mark { None, Gain, Unlit, Same }

    struct Verdict
    {
        internal Mark Mark;
        internal int Gain;
    }

    static readonly Color Green = new(0.62f, 1f, 0.58f, 1f);
    static readonly Color Amber = new(1f, 0.86f, 0.46f, 1f);
    static readonly Color Grey = new(0.93f, 0.90f, 0.84f, 1f);
    static readonly Color Shadow = new(0f, 0f, 0f, 0.75f);

    static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
    /// <summary>
    /// The glow colour is scaled to 0.35 of its strength.
    /// </summary>
    static readonly Color GlowColor = new Color(1f, 0.7f, 0.25f, 1f) * 0.35f;

    static readonly Dictionary<Piece, Verdict> Verdicts = new();
    static readonly List<Piece> Known = new(48);
    /// <summary>
    /// Each reflected field may be null; the feature that reads it then does nothing.
    /// </summary>
    static readonly FieldInfo ButtonsF = AccessTools.Field(typeof(BuildUi), "m_pieceButtons");
    static readonly FieldInfo ViewF = AccessTools.Field(typeof(BuildUi), "m_pieceView");
    static readonly FieldInfo HoverF = AccessTools.Field(typeof(BuildUi), "m_currentHoveredPieceButton");
    static List<BuildUiPieceButton> _buttons;
    static Component _view;
    static BuildUiPieceButton _hoverButton;

    static GUIStyle _chip, _tipTitle, _tipLine, _tipMeta;
    static Piece _tipFor;
    static int _tipTotal = -1, _tipLang = -1;
    static bool _tipShelter;
    static string _tipName, _tipSay, _tipRested, _tipRule;
    static Color _tipColor;
    static float _styleScale = -1f;

    static void Styles()
    {
        float k = QolUi.Scale;
        // Styles are rebuilt only when the scale moves by 0.01 or more.
        if (_chip != null && Mathf.Abs(k - _styleScale) < 0.01f) return;
        _styleScale = k;
        _chip = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold,
            fontSize = Mathf.RoundToInt(13 * k), clipping = TextClipping.Overflow
        };
        _tipTitle = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold,
            fontSize = Mathf.RoundToInt(16 * k), wordWrap = true
        };
        _tipLine = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.UpperLeft, fontStyle = FontStyle.Bold,
            fontSize = Mathf.RoundToInt(14 * k), wordWrap = true
        };
        _tipMeta = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.UpperLeft, fontSize = Mathf.RoundToInt(13 * k), wordWrap = true
        };
    }

    internal static void OnGui()
    {
        // Drawing happens only on Repaint; clicks and layout events pass through untouched.
        if (!_active || !_menu) return;
        Event e = Event.current;
        if (e == null || e.type != EventType.Repaint) return;
        QolUi.Ensure();
        Styles();
        Marks();
        QolUi.GameLook = true;
        // The finally block resets GameLook even if Tip throws.
        try { Tip(); }
        finally { QolUi.GameLook = false; }
    }

    static void Marks()
    {
        // Outside shelter no chips are drawn.
        if (_buttons == null || !_shelter) return;
        Rect clip = new Rect(0, 0, Screen.width, Screen.height);
        // Buttons more than 1 px outside the piece view's rect, such as scrolled-off ones, are
        // skipped.
        if (_view != null && QolUi.ScreenRect(_view, out Rect vr)) clip = vr;

        float k = QolUi.Scale;
        float chip = 24f * k, cap = 17f * k;
        for (int i = 0; i < _buttons.Count; i++)
        {
            BuildUiPieceButton btn = _buttons[i];
            if (btn == null || !btn.gameObject.activeInHierarchy) continue;
            Piece p = btn.Piece;
            if (p == null || p.m_comfort <= 0 || !Verdicts.TryGetValue(p, out Verdict v)) continue;
            if (v.Mark != Mark.Gain && v.Mark != Mark.Unlit) continue;
            if (!QolUi.ScreenRect(btn.transform, out Rect r) || r.width < 8f) continue;
            if (r.yMin < clip.yMin - 1f || r.yMax > clip.yMax + 1f) continue;

            // A Gain card shows the delta in green. An Unlit card shows the piece's base comfort
            // in amber.
            string text = "+" + (v.Mark == Mark.Gain ? v.Gain : p.m_comfort)
                .ToString(CultureInfo.InvariantCulture);
            Color c = v.Mark == Mark.Gain ? Green : Amber;
            Rect box = new Rect(r.xMax - chip - 3f * k, r.yMin + 3f * k, chip, cap);
            QolUi.Fill(box, new Color(0.05f, 0.045f, 0.04f, 0.86f));
            QolUi.Fill(new Rect(box.x, box.yMax - 2f * k, box.width, 2f * k), c);
            _chip.normal.textColor = c;
            GUI.Label(box, text, _chip);
        }
    }

    static void Tip()
    {
        Piece p = _hovered;
        if (p == null || p.m_comfort <= 0 || _hoverButton == null) return;
        if (!Verdicts.TryGetValue(p, out Verdict v)) return;
        if (!QolUi.ScreenRect(_hoverButton.transform, out Rect card) || card.width < 8f) return;

        // The tooltip strings are rebuilt only when the piece, total, shelter state or language
        // changes.
        if (!ReferenceEquals(p, _tipFor) || _tipTotal != _total || _tipShelter != _shelter || _tipLang != Translation.Version)
        {
            _tipFor = p;
            _tipTotal = _total;
            _tipShelter = _shelter;
            _tipLang = Translation.Version;
            _tipName = Translation.T("ca_tip_title", p.m_comfort);
            _tipSay = Say(p, v, out _tipColor);
            // Only a Gain raises the projected total; an Unlit piece adds nothing until it gives
            // comfort.
            int after = _shelter && v.Mark == Mark.Gain ? _total + v.Gain : _total;
            _tipRested = Translation.T("ca_tip_now", _total, Mathf.RoundToInt(RestedMinutes(_total)));
            if (after != _total)
                _tipRested += "\n" + Translation.T("ca_tip_rested_up", Mathf.RoundToInt(RestedMinutes(_total)), Mathf.RoundToInt(RestedMinutes(after)));
            // The description says comfort counts once per group; name the winner
            // so a dimmed card reads as a rule, not a broken build.
            _tipRule = _shelter && v.Mark == Mark.Same && Rival(p) != null
                ? Translation.T("ca_rule_group")
                : null;
        }

        float k = QolUi.Scale;
        float width = 290f * k, pad = 12f * k;
        float inner = width - pad * 2f, gap = 6f * k;
        float title = QolUi.Height(_tipTitle, _tipName, inner);
        float line = QolUi.Height(_tipLine, _tipSay, inner);
        float meta = QolUi.Height(_tipMeta, _tipRested, inner);
        float rule = string.IsNullOrEmpty(_tipRule) ? 0f : QolUi.Height(_tipMeta, _tipRule, inner);
        // At scale 1, with a title of 20, a line of 40, meta of 36 and no rule: 12 + 20 + 6 + 40 +
        // 6 + 1 + 6 + 36 + 12 = 139.
        float height = pad + title + gap + line + gap + 1f + gap + meta + (rule > 0f ? gap + rule : 0f) + pad;

        // The tooltip goes right of the card, flips to the left if it would pass the screen edge,
        // and is then clamped to an 8 px margin.
        float x = card.xMax + 8f * k;
        if (x + width > Screen.width - 8f) x = card.xMin - width - 8f * k;
        x = Mathf.Clamp(x, 8f, Screen.width - width - 8f);
        // The Max keeps the clamp range valid when the tooltip is taller than the screen.
        float y = Mathf.Clamp(card.yMin, 8f, Mathf.Max(8f, Screen.height - height - 8f));
        QolUi.Window(new Rect(x, y, width, height));

        float cy = y + pad;
        Text(new Rect(x + pad, cy, inner, title), _tipName, _tipTitle, QolUi.Gold);
        cy += title + gap;
        Text(new Rect(x + pad, cy, inner, line), _tipSay, _tipLine, _tipColor);
        cy += line + gap;
        QolUi.Fill(new Rect(x + pad, cy, inner, 1f), new Color(1f, 1f, 1f, 0.18f));
        cy += 1f + gap;
        Text(new Rect(x + pad, cy, inner, meta), _tipRested, _tipMeta, Grey);
        cy += meta;
        if (rule > 0f)
        {
            Text(new Rect(x + pad, cy + gap, inner, rule), _tipRule, _tipMeta,
                new Color(0.85f, 0.82f, 0.74f, 1f));
        }
    }

    static void Text(Rect r, string text, GUIStyle style, Color color)
    {
        // The shadow offset is at least 1 px, even at small scales.
        float k = Mathf.Max(1f, QolUi.Scale);
        style.normal.textColor = Shadow;
        GUI.Label(new Rect(r.x + k, r.y + k, r.width, r.height), text, style);
        style.normal.textColor = color;
        GUI.Label(r, text, style);
    }

    // One sentence at the current total. The delta was already on a card as a
    // "+"; this is what the delta means, and what would earn more of it.
    static string Say(Piece p, Verdict v, out Color color)
    {
        // The checks run in order: no shelter, then unlit, then a gain, then the piece that
        // already counts.
        if (!_shelter)
        {
            color = Amber;
            return Translation.T("ca_g_shelter");
        }

        if (v.Mark == Mark.Unlit)
        {
            color = Amber;
            return Translation.T("ca_g_unlit");
        }

        if (v.Gain > 0)
        {
            color = Green;
            return Translation.T("ca_g_gain", v.Gain, _total + v.Gain);
        }

        color = Grey;
        Piece h = Rival(p);
        if (h != null) return Translation.T("ca_g_same", GameAccess.Localize(h.m_name), ComfortOf(h));
        return Translation.T("ca_g_nothing");
    }

    // The one Total counted that answers for the same comfort.
    static Piece Rival(Piece p)
    {
        // A grouped piece matches on group and an ungrouped one on name. Counted is empty outside
        // shelter, so the result is then null.
        for (int i = 0; i < Counted.Count; i++)
        {
            Piece c = Counted[i];
            if (c == null) continue;
            if (p.m_comfortGroup != 0 ? c.m_comfortGroup == p.m_comfortGroup : c.m_name == p.m_name)
                return c;
        }
        return null;
    }

    static GameObject _lit;

    static void Glow(Piece one)
    {
        MaterialMan m = MaterialMan.instance;
        GameObject want = one != null ? one.gameObject : null;

        // The previous object is reset only when a different one, or none, is wanted.
        if (_lit != null && !ReferenceEquals(_lit, want) && m != null)
        {
            try { m.ResetValue(_lit, EmissionId); } catch { }
        }
        _lit = null;

        if (want == null || m == null) return;
        // _lit is set only after SetValue succeeds, so a failure leaves nothing to reset later.
        try { m.SetValue(want, EmissionId, GlowColor, false); _lit = want; } catch { }
    }

    static void FindButtons(Hud hud)
    {
        // Both are cleared first, so a missing build UI leaves null values that Marks skips.
        _buttons = null;
        _view = null;
        if (hud.m_buildUi == null || ButtonsF == null) return;
        _buttons = ButtonsF.GetValue(hud.m_buildUi) as List<BuildUiPieceButton>;
        _view = ViewF != null ? ViewF.GetValue(hud.m_buildUi) as Component : null;
    }

    static Piece Hovered(Hud hud)
    {
        _hoverButton = null;
        if (hud.m_buildUi == null || HoverF == null) return null;
        var b = HoverF.GetValue(hud.m_buildUi) as BuildUiPieceButton;
        // An inactive hovered button counts as no hover, and Tip then draws nothing.
        if (b == null || !b.gameObject.activeInHierarchy) return null;
        _hoverButton = b;
        return b.Piece;
    }
}
