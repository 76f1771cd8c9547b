/*
 * Holds a per-sign text look, turns it into one pipe-separated string and back, and applies it to
 * TextMesh Pro through cached reflection that degrades to doing nothing when a type or member is
 * missing. SignLook is the value: Serialize writes the fields in the order Parse reads them, and
 * Parse clamps each number so any stored string yields a usable look. SignStyles keeps the
 * reflection handles, builds the TMP enum values for style and alignment, and caches a sorted list
 * of the loaded font assets. With the hammer in hand, Tick raycasts from the main camera at most
 * ten times a second and reveals a hidden sign under the crosshair, lets the Use button interact
 * with it, and SignHint draws the prompt while one is revealed. HiddenCount and the revealed sign
 * are shared by Tick and SignHint.Draw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // --------------------------------------------------------- sign looks
    //
    // TextMesh Pro only, reached by reflection.  A sign whose widget is some
    // other text system is left alone.
    //
    // How a sign's look is stored
    //
    //   One string per sign, under SignStyles.DataKey:
    //
    //     1|<rrggbbaa|''>|<size>|<flags>|<font>|<align>|<outlW>|<outlRGBA>|<glowW>|<glowRGBA>|<depth>
    //
    //   Every number is clamped when read, so a hand-edited value or one
    //   written by another version cannot make the text unreadable:
    //     size    10..1000  (percent)
    //     flags   bit 1 bold  2 italic  4 underline  8 upper case  16 hidden
    //     font    a font asset the game has, matched by name
    //     align   0 the prefab's own  1 left  2 center  3 right
    //     outline / glow  width 0..100
    //     depth   0..100 (50 the default)
    internal sealed class SignLook
    {
        /// <summary>
        /// Parse clamps Flags to 0..31, which is exactly the five bits together (1+2+4+8+16).
        /// </summary>
        internal const int FBold = 1, FItalic = 2, FUnderline = 4, FUpper = 8, FHidden = 16;

        /// <summary>
        /// TextColor only counts while HasColor is set; Serialize writes an empty color field
        /// otherwise.
        /// </summary>
        internal Color TextColor = Color.white;
        internal bool HasColor;
        /// <summary>
        /// A percentage: 100 leaves the size unchanged.
        /// </summary>
        internal int Size = 100;
        internal int Flags;
        /// <summary>
        /// The real asset name, matched case-insensitively by FindFont; empty keeps the prefab's
        /// font.
        /// </summary>
        internal string Font = "";
        internal int Align;
        internal int Outline;
        internal Color OutlineColor = Color.black;
        internal int Glow;
        internal Color GlowColor = new Color(1f, 0.85f, 0.35f, 1f);
        /// <summary>
        /// Read only when the stored string has an eleventh field; a ten-field string keeps 50.
        /// </summary>
        internal int Depth = 50;

        internal bool Has(int f) { return (Flags & f) != 0; }
        /// <summary>
        /// Example: Flags 5 (bold and underline), Set(FUnderline, false) gives 5 &amp; ~4 = 1.
        /// </summary>
        internal void Set(int f, bool on) { Flags = on ? (Flags | f) : (Flags & ~f); }
        /// <summary>
        /// Compares neither the outline and glow colors nor Depth, so only the widths, size, flags,
        /// font, alignment and HasColor decide it.
        /// </summary>
        internal bool IsDefault
        {
            get
            {
                return !HasColor && Size == 100 && Flags == 0
                    && string.IsNullOrEmpty(Font) && Align == 0 && Outline == 0 && Glow == 0;
            }
        }
        /// <summary>
        /// Every field is a value type or an immutable string, so the shallow copy is independent
        /// of the original.
        /// </summary>
        internal SignLook Clone() { return (SignLook)MemberwiseClone(); }

        /// <summary>
        /// Eight hex digits, RRGGBBAA, with no '#'; FromHex puts the '#' back before parsing.
        /// </summary>
        private static string Hex(Color c) { return ColorUtility.ToHtmlStringRGBA(c); }

        private static Color FromHex(string s, Color fallback)
        {
            Color c;
            // An empty or unparsable field gives the fallback instead.
            return string.IsNullOrEmpty(s) || !ColorUtility.TryParseHtmlString("#" + s, out c) ? fallback : c;
        }

        private static int Num(string s, int def, int min, int max)
        {
            int v;
            // Text that is not an integer (empty, "1.5") gives def; an integer out of range is
            // clamped, e.g. "5000" for size becomes 1000.
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)
                ? Mathf.Clamp(v, min, max) : def;
        }

        internal string Serialize()
        {
            // Parse also maps an all-default look to null, so the two ends agree that "nothing
            // stored" means the plain sign.
            if (IsDefault) return "";   // a default sign stores nothing
            var b = new StringBuilder(96);
            b.Append("1|")
                .Append(HasColor ? Hex(TextColor) : "").Append('|')
                .Append(Size.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(Flags.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append((Font ?? "").Replace("|", "")).Append('|')
                .Append(Align.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(Outline.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(Hex(OutlineColor)).Append('|')
                .Append(Glow.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(Hex(GlowColor)).Append('|')
                .Append(Depth.ToString(CultureInfo.InvariantCulture));
            return b.ToString();
        }

        internal static SignLook Parse(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var p = s.Split('|');
            // Ten fields are the minimum; the depth field is optional.
            if (p.Length < 10 || p[0] != "1") return null;   // unknown format: show the plain sign
            var l = new SignLook();
            // A non-empty but invalid hex still sets HasColor, with white as the color.
            l.HasColor = p[1].Length > 0;
            l.TextColor = FromHex(p[1], Color.white);
            l.Size = Num(p[2], 100, 10, 1000);
            l.Flags = Num(p[3], 0, 0, 31);
            // Taken as written; whether such a font exists is only checked when FindFont looks it
            // up.
            l.Font = p[4];
            l.Align = Num(p[5], 0, 0, 3);
            l.Outline = Num(p[6], 0, 0, 100);
            l.OutlineColor = FromHex(p[7], Color.black);
            l.Glow = Num(p[8], 0, 0, 100);
            l.GlowColor = FromHex(p[9], new Color(1f, 0.85f, 0.35f, 1f));
            if (p.Length > 10) l.Depth = Num(p[10], 50, 0, 100);
            return l.IsDefault ? null : l;
        }
    }

    internal static class SignStyles
    {
        // A field this game version lacks yields null instead of an exception.
        private static AccessTools.FieldRef<T, F> SafeRef<T, F>(string name)
        {
            // FieldRefAccess throws for a missing field; callers test the result for null before
            // using it.
            try { return AccessTools.FieldRefAccess<T, F>(name); } catch { return null; }
        }

        internal const string DataKey = "Cynotix.UQ.SignLook";
        /// <summary>
        /// Each entry is refreshed when the configuration changes; null entries are pruned there.
        /// </summary>
        internal static readonly List<SignStyle> All = new List<SignStyle>();
        /// <summary>
        /// Kept as a FieldInfo because the widget's type is only known at run time.
        /// </summary>
        internal static readonly FieldInfo WidgetField = AccessTools.Field(typeof(Sign), "m_textWidget");
        internal static readonly AccessTools.FieldRef<Sign, ZNetView> ViewRef = SafeRef<Sign, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem = SafeRef<Humanoid, ItemDrop.ItemData>("m_rightItem");
        private static readonly AccessTools.FieldRef<Player, int> RemoveMask = SafeRef<Player, int>("m_removeRayMask");
        /// <summary>
        /// Tick and SignHint.Draw do nothing while this is zero or less.
        /// </summary>
        internal static int HiddenCount;
        private static float _nextReveal;
        /// <summary>
        /// The hidden sign currently shown; it gets SetRevealed(true), and SetRevealed(false) when
        /// replaced or forgotten.
        /// </summary>
        private static SignStyle _revealed;

        /// <summary>
        /// TypeByName gives null when TextMesh Pro is not loaded; Ready is then false and Get and
        /// Set do nothing.
        /// </summary>
        internal static readonly Type TmpText = AccessTools.TypeByName("TMPro.TMP_Text");
        internal static readonly Type FontAssetType = AccessTools.TypeByName("TMPro.TMP_FontAsset");
        internal static readonly Type FontStylesType = AccessTools.TypeByName("TMPro.FontStyles");
        internal static readonly Type AlignType = AccessTools.TypeByName("TMPro.TextAlignmentOptions");
        private static readonly FieldInfo FontMaterialField = FontAssetType != null ? AccessTools.Field(FontAssetType, "material") : null;
        private static readonly Dictionary<string, PropertyInfo> Props = new Dictionary<string, PropertyInfo>();

        internal static bool Ready
        {
            get { return WidgetField != null && TmpText != null && ViewRef != null; }
        }

        internal static bool Enabled
        {
            get { return Cfg.SignStylesEnabled != null && Cfg.SignStylesEnabled.Value && Ready; }
        }
        internal static bool AllowHidden
        {
            get { return Enabled && Cfg.SignAllowHidden != null && Cfg.SignAllowHidden.Value; }
        }
        internal static int MaxSize
        {
            // At least 100, and 300 without a setting; a configured 50 becomes 100.
            get { return Cfg.SignMaxSize != null ? Mathf.Max(100, Cfg.SignMaxSize.Value) : 300; }
        }

        internal static void Initialize()
        {
            Cfg.Changed += () =>
            {
                // Walks backwards so RemoveAt does not skip the entry after a removed one, and
                // each sign's failure is caught so the rest still refresh.
                for (var i = All.Count - 1; i >= 0; i--)
                {
                    if (All[i] == null) { All.RemoveAt(i); continue; }
                    try { All[i].Refresh(true); } catch { }
                }
            };
        }

        internal static PropertyInfo Prop(string name)
        {
            PropertyInfo pi;
            // The cache holds nulls too, so each name is reflected at most once.
            if (Props.TryGetValue(name, out pi)) return pi;   // cached, missing ones too
            pi = null;
            if (TmpText != null)
            {
                // GetProperty throws AmbiguousMatchException when more than one public property
                // has this name.
                try { pi = TmpText.GetProperty(name, BindingFlags.Public | BindingFlags.Instance); }
                catch (AmbiguousMatchException)
                {
                    // Some subclasses shadow these; take TMP_Text's own.
                    foreach (var c in TmpText.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    {
                        if (c.Name == name && c.DeclaringType == TmpText) { pi = c; break; }
                    }
                }
            }
            Props[name] = pi;   // a name this version lacks is remembered as missing
            return pi;
        }

        internal static object Get(Component tmp, string name)
        {
            var p = Prop(name);
            if (p == null || tmp == null) return null;
            try { return p.GetValue(tmp, null); } catch { return null; }
        }

        internal static void Set(Component tmp, string name, object value)
        {
            var p = Prop(name);
            // A read-only property is skipped without a message; only a failing setter is logged,
            // with the property name.
            if (p == null || tmp == null || !p.CanWrite) return;
            try { p.SetValue(tmp, value, null); }
            catch (Exception e) { Plugin.Warn("Sign style (" + name + "): " + e.Message); }
        }

        internal static object StyleValue(int baseStyle, SignLook look)
        {
            if (FontStylesType == null) return null;
            // The TMP enum values are looked up by name and ORed onto baseStyle, so they need not
            // equal SignLook's bits; FHidden has no style and is not mapped.
            var v = baseStyle;
            try
            {
                if (look.Has(SignLook.FBold)) v |= Convert.ToInt32(Enum.Parse(FontStylesType, "Bold"));
                if (look.Has(SignLook.FItalic)) v |= Convert.ToInt32(Enum.Parse(FontStylesType, "Italic"));
                if (look.Has(SignLook.FUnderline)) v |= Convert.ToInt32(Enum.Parse(FontStylesType, "Underline"));
                if (look.Has(SignLook.FUpper)) v |= Convert.ToInt32(Enum.Parse(FontStylesType, "UpperCase"));
                // Any missing enum name makes the whole result null, and Set is then handed null.
                return Enum.ToObject(FontStylesType, v);
            }
            catch { return null; }
        }

        internal static object AlignValue(int align)
        {
            if (AlignType == null || align <= 0) return null;   // leave the prefab's alignment alone
            try
            {
                // After Parse's clamp, 3 is the only value left for Right.
                return Enum.Parse(AlignType, align == 2 ? "Center" : (align == 1 ? "Left" : "Right"));
            }
            catch { return null; }
        }

        internal static Material FontMaterial(UnityEngine.Object font)
        {
            if (font == null || FontMaterialField == null) return null;
            try { return FontMaterialField.GetValue(font) as Material; } catch { return null; }
        }

        // The font assets the game has loaded, cached; a refresh enumerates
        // them again at most once a minute.

        private static readonly List<UnityEngine.Object> FontList = new List<UnityEngine.Object>();
        /// <summary>
        /// An empty list is enumerated again on every call, so fonts loaded later are still found.
        /// </summary>
        private static float _fontsAt = -100f;

        internal static void WarmFonts() { Fonts(); }

        internal static List<UnityEngine.Object> Fonts(bool refresh = false)
        {
            if (FontAssetType == null) return FontList;
            // The cache is kept unless it is empty, or a refresh is asked for and 60 seconds have
            // passed; a refresh 30 seconds after the last one returns the cached list.
            if (FontList.Count > 0 && (!refresh || Time.unscaledTime - _fontsAt < 60f)) return FontList;
            _fontsAt = Time.unscaledTime;
            FontList.Clear();
            try
            {
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var f in Resources.FindObjectsOfTypeAll(FontAssetType))
                {
                    if (f == null || string.IsNullOrEmpty(f.name)) continue;
                    var nm = f.name;
                    // Fallback fonts are skipped, and of names that differ only in case the first
                    // one found is kept.
                    if (nm.IndexOf("fallback", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (!seen.Add(nm)) continue;
                    FontList.Add(f);
                }
                FontList.Sort(delegate(UnityEngine.Object a, UnityEngine.Object b)
                {
                    return string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase);
                });
                // Only the first 24 in alphabetical order remain.
                if (FontList.Count > 24) FontList.RemoveRange(24, FontList.Count - 24);
            }
            catch (Exception e) { Plugin.Warn("Sign fonts: " + e.Message); }
            return FontList;
        }

        internal static UnityEngine.Object FindFont(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            for (var pass = 0; pass < 2; pass++)
            {
                // The refresh on the second pass is itself limited to once a minute, so it can
                // return the same list.
                var list = Fonts(pass == 1);   // second pass: the enumeration may have been stale
                for (var i = 0; i < list.Count; i++)
                    if (list[i] != null && string.Equals(list[i].name, name, StringComparison.OrdinalIgnoreCase)) return list[i];
            }
            return null;   // a game that renamed its fonts still shows its own signs
        }

        // Font asset names carry Valheim's prefix and the "SDF" suffix; the
        // label drops both, while the saved look keeps the real asset name.
        internal static string FontLabel(string name)
        {
            if (string.IsNullOrEmpty(name)) return Translation.T("sg_font_default");
            var d = name;
            // "Valheim-" is eight characters; e.g. "Valheim-Abc SDF" becomes "Abc".
            if (d.StartsWith("Valheim-", StringComparison.OrdinalIgnoreCase)) d = d.Substring(8);
            d = d.Replace(" SDF", "").Replace("SDF", "").Trim();
            // If nothing is left, as for a name that is only "SDF", the raw name is shown.
            return d.Length > 0 ? d : name;
        }

        internal static bool HammerInHand()
        {
            var p = Player.m_localPlayer;
            if (p == null || RightItem == null) return false;
            var it = RightItem.Invoke(p);
            // Matches the item's shared name token, not a localized name.
            return it != null && it.m_shared != null && it.m_shared.m_name == "$item_hammer";
        }

        // With the hammer in hand, a hidden sign under the crosshair is
        // revealed and can be used.
        internal static bool HasRevealed { get { return _revealed != null; } }
        internal static void ForgetReveal()
        {
            if (_revealed != null) _revealed.SetRevealed(false);
            _revealed = null;
        }

        internal static void Tick()
        {
            // Drops the reference without calling SetRevealed.
            if (HiddenCount <= 0) { _revealed = null; return; }
            // While the editor is open the current reveal is kept as it is.
            if (SignEditor.IsOpen) return;

            // The Use press is checked every frame, ahead of the 0.1 second limit below, so a
            // press between two raycasts still counts.
            if (_revealed != null && _revealed.Sign != null && !QolUi.Modal && !ConfigPanel.IsOpen
                && !GameAccess.KeyboardBusy() && HammerInHand())
            {
                var use = false;
                // An exception from ZInput counts as no press.
                try { use = ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse"); } catch { }
                if (use) _revealed.Sign.Interact(Player.m_localPlayer, false, false);
            }

            // The raycast runs at most ten times a second.
            if (Time.unscaledTime < _nextReveal) return;
            _nextReveal = Time.unscaledTime + 0.1f;
            SignStyle hit = null;
            if (HammerInHand())
            {
                var cam = Utils.GetMainCamera();
                if (cam != null)
                {
                    // -5: every layer except Ignore Raycast
                    var mask = RemoveMask != null && Player.m_localPlayer != null ? RemoveMask.Invoke(Player.m_localPlayer) : -5;
                    // A mask of 0 would hit nothing, so it falls back to -5 as well.
                    if (mask == 0) mask = -5;
                    RaycastHit hitInfo;
                    // Reaches 14 units and ignores trigger colliders.
                    if (Physics.Raycast(cam.transform.position, cam.transform.forward, out hitInfo, 14f, mask, QueryTriggerInteraction.Ignore)
                        && hitInfo.collider != null)
                    {
                        // GetComponentInParent lets a collider on a child of the sign count; only
                        // a sign hidden right now is taken.
                        var ss = hitInfo.collider.GetComponentInParent<SignStyle>();
                        if (ss != null && ss.HiddenNow) hit = ss;
                    }
                }
            }
            // Same target as before: nothing toggles. Otherwise the old sign is hidden again and
            // the new one revealed, and putting the hammer away makes hit null, which hides it.
            if (hit == _revealed) return;
            if (_revealed != null) _revealed.SetRevealed(false);
            _revealed = hit;
            if (_revealed != null) _revealed.SetRevealed(true);
        }
    }

    internal static class SignHint
    {
        private static GUIStyle _style;
        private static string _hint;
        private static int _hintLang = -1;
        private static float _hintAt;
        /// <summary>
        /// -1 makes the first draw build the style.
        /// </summary>
        private static float _scale = -1f;

        internal static void Draw()
        {
            if (SignStyles.HiddenCount <= 0 || SignEditor.IsOpen || !SignStyles.HammerInHand()) return;
            // Drawing only on Repaint keeps the layout and input passes from drawing it too.
            if (!SignStyles.HasRevealed || Event.current.type != EventType.Repaint) return;

            var s = QolUi.Scale;
            // The style is rebuilt when the UI scale changes by more than 0.01.
            if (_style == null || Mathf.Abs(_scale - s) > 0.01f)
            {
                _scale = s;
                _style = new GUIStyle(GUI.skin.label);
                _style.fontSize = Mathf.RoundToInt(18f * s);
                _style.alignment = TextAnchor.MiddleCenter;
                _style.normal.textColor = Color.white;
                _style.fontStyle = FontStyle.Bold;
            }
            // Lasts two seconds, so a shortcut rebound while the sign is
            // in view is the one the next draw shows.
            if (_hint == null || _hintLang != Translation.Version || Time.unscaledTime - _hintAt > 2f)
            {
                var use = GameAccess.Localize("$KEY_Use");
                // A missing binding, or one returned still holding a '$' token, shows "E".
                if (string.IsNullOrEmpty(use) || use.IndexOf('$') >= 0) use = "E";
                var fresh = "<color=yellow>[" + use + "]</color> " + Translation.T("sg_edit_hidden");
                // Reassign only on a real change.
                if (!String.Equals(fresh, _hint, StringComparison.Ordinal)) _hint = fresh;
                _hintLang = Translation.Version;
                _hintAt = Time.unscaledTime;
            }
            // A full-width band 30*s tall, 40*s below the screen centre; at 1080 pixels high and
            // scale 1 it starts at y = 580.
            var r = new Rect(0f, Screen.height * 0.5f + 40f * s, Screen.width, 30f * s);
            // Needed for the color tag in the hint to render rather than show as text.
            _style.richText = true;
            TextFit.Label(r, _hint, _style);
        }
    }
}
