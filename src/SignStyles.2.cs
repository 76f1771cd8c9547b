/*
 * Stores a per-sign text style and provides the shared helpers that apply it and reveal hidden
 * signs. SignLook is a versioned record of colour, size, flags, font, alignment, outline, glow and
 * depth that round-trips through a '|'-separated string, and a default look is written as an empty
 * string. SignStyles resolves TextMeshPro types, properties and enums by name and caches them, so
 * style code can set TMP_Text values without a direct reference. Ready is false when the sign's
 * widget field, its view field or TMP_Text itself is missing. It also keeps the registry of
 * SignStyle components that Initialize re-applies on each config change, a cached font list, and a
 * hammer-driven reveal of hidden signs that Tick runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UltimateQOL;

// Style and hide text signs.
//
// TMP_Text is read and written over reflection: the TextMeshPro types are looked up at
// runtime, not through a direct assembly reference.

// The style of one sign, stored as a '|'-separated string.
internal sealed class SignLook
{
    /// <summary>
    /// Bit flags held in Flags; together they span 0..31, the range Parse clamps to.
    /// </summary>
    internal const int FBold = 1, FItalic = 2, FUnderline = 4, FUpper = 8, FHidden = 16;

    internal bool HasColor;
    internal Color TextColor = Color.white;
    internal int Size = 100;          // percent of the sign's own size
    internal int Flags;
    internal string Font = "";        // TMP font asset; empty keeps the sign's
    internal int Align;               // 0 keep, 1 left, 2 center, 3 right
    internal int Outline;             // outline width percent
    internal Color OutlineColor = Color.black;
    internal int Glow;                // glow strength percent
    internal Color GlowColor = new Color(1f, 0.85f, 0.35f, 1f);
    internal int Depth = 50;          // 0..100

    internal bool Has(int f)
    {
        return (Flags & f) != 0;
    }
    internal void Set(int f, bool on)
    {
        // Example: Flags 5 (bold and underline) with Set(FBold, false) becomes 4.
        Flags = on ? (Flags | f) : (Flags & ~f);
    }
    internal bool IsDefault
    {
        get
        {
            // TextColor, OutlineColor, GlowColor and Depth are not compared, so a look that
            // differs only in those counts as default and serializes to an empty string.
            return !HasColor && Size == 100 && Flags == 0 && string.IsNullOrEmpty(Font)
                   && Align == 0 && Outline == 0 && Glow == 0;
        }
    }

    internal SignLook Clone()
    {
        // A shallow copy is enough here because every field is a value type or a string.
        return (SignLook)MemberwiseClone();
    }

    private static string Hex(Color c)
    {
        return ColorUtility.ToHtmlStringRGBA(c);
    }
    private static Color FromHex(string s, Color fallback)
    {
        Color c;
        // Colours are stored without '#', so it is added back before parsing; empty or unparsable
        // text gives the fallback.
        return string.IsNullOrEmpty(s) || !ColorUtility.TryParseHtmlString("#" + s, out c) ? fallback : c;
    }
    private static int Num(string s, int def, int min, int max)
    {
        int v;
        // Unparsable text gives def, and parsed values are clamped, so a stored size of 5000 reads
        // back as 1000.
        return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)
            ? Mathf.Clamp(v, min, max) : def;
    }

    internal string Serialize()
    {
        if (IsDefault) return "";
        StringBuilder sb = new StringBuilder(96);
        // Field positions are version, text colour (empty when none), size, flags, font, align,
        // outline, outline colour, glow, glow colour, depth; Parse reads the same positions.
        sb.Append("1|")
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
        return sb.ToString();
    }

    internal static SignLook Parse(string s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        string[] p = s.Split('|');
        // Short records and other versions are not read as a look.
        if (p.Length < 10 || p[0] != "1") return null;
        SignLook look = new SignLook();
        // A colour field that is present but not valid hex still sets HasColor, with the colour
        // falling back to white.
        look.HasColor = p[1].Length > 0;
        look.TextColor = FromHex(p[1], Color.white);
        look.Size = Num(p[2], 100, 10, 1000);
        look.Flags = Num(p[3], 0, 0, 31);
        look.Font = p[4];
        look.Align = Num(p[5], 0, 0, 3);
        look.Outline = Num(p[6], 0, 0, 100);
        look.OutlineColor = FromHex(p[7], Color.black);
        look.Glow = Num(p[8], 0, 0, 100);
        look.GlowColor = FromHex(p[9], new Color(1f, 0.85f, 0.35f, 1f));
        // Depth is optional, so a 10-field record keeps the default of 50.
        if (p.Length > 10) look.Depth = Num(p[10], 50, 0, 100);
        // A record that parses to the default look comes back as null, matching Serialize writing
        // "" for it.
        return look.IsDefault ? null : look;
    }
}

internal static class SignStyles
{
    internal const string DataKey = "Cynotix.UQ.SignLook";

    /// <summary>
    /// Tick treats zero or less as no hidden signs and skips all reveal work.
    /// </summary>
    internal static int HiddenCount;

    private static AccessTools.FieldRef<T, F> SafeRef<T, F>(string name)
    {
        try { return AccessTools.FieldRefAccess<T, F>(name); }
        catch { return null; }
    }

    /// <summary>
    /// Every registered SignStyle; destroyed entries are dropped on the next config change.
    /// </summary>
    internal static readonly List<SignStyle> All = new List<SignStyle>();
    internal static readonly FieldInfo WidgetField = AccessTools.Field(typeof(Sign), "m_textWidget");
    /// <summary>
    /// Resolved once at type load; a member that can't be bound leaves null here instead of
    /// throwing.
    /// </summary>
    internal static readonly AccessTools.FieldRef<Sign, ZNetView> ViewRef = SafeRef<Sign, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem = SafeRef<Humanoid, ItemDrop.ItemData>("m_rightItem");
    private static readonly AccessTools.FieldRef<Player, int> RemoveMask = SafeRef<Player, int>("m_removeRayMask");

    // TextMeshPro types, looked up at runtime.
    internal static readonly Type TmpText = AccessTools.TypeByName("TMPro.TMP_Text");
    internal static readonly Type FontAssetType = AccessTools.TypeByName("TMPro.TMP_FontAsset");
    internal static readonly Type FontStylesType = AccessTools.TypeByName("TMPro.FontStyles");
    internal static readonly Type AlignType = AccessTools.TypeByName("TMPro.TextAlignmentOptions");
    private static readonly FieldInfo FontMaterialField = FontAssetType != null
        ? AccessTools.Field(FontAssetType, "material") : null;
    /// <summary>
    /// Cache for Prop, keyed by property name.
    /// </summary>
    private static readonly Dictionary<string, PropertyInfo> Props = new Dictionary<string, PropertyInfo>();

    internal static void Initialize()
    {
        // Re-apply every known sign's style when the settings change.
        Cfg.Changed += delegate
        {
            // Walking backwards keeps indices valid while removing dead entries; a failing Refresh
            // is swallowed so it doesn't stop the remaining signs.
            for (int i = All.Count - 1; i >= 0; i--)
            {
                if (All[i] == null) { All.RemoveAt(i); continue; }
                try { All[i].Refresh(true); } catch { }
            }
        };
    }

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
        // Never below 100, and 300 when the setting is not bound.
        get { return Cfg.SignMaxSize != null ? Mathf.Max(100, Cfg.SignMaxSize.Value) : 300; }
    }

    // ---- reflection onto TMP_Text ------------------------------------------

    internal static PropertyInfo Prop(string name)
    {
        PropertyInfo info;
        if (Props.TryGetValue(name, out info)) return info;
        info = null;
        if (TmpText != null)
        {
            // GetProperty can throw AmbiguousMatchException when a name is declared more
            // than once; take the member declared on TMP_Text itself then.
            try { info = TmpText.GetProperty(name, BindingFlags.Public | BindingFlags.Instance); }
            catch (AmbiguousMatchException)
            {
                foreach (PropertyInfo p in TmpText.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    if (p.Name == name && p.DeclaringType == TmpText) { info = p; break; }
            }
        }
        // Misses are cached as null too, so a missing property is looked up only once.
        Props[name] = info;
        return info;
    }

    internal static object Get(Component tmp, string name)
    {
        PropertyInfo p = Prop(name);
        if (p == null || tmp == null) return null;
        // Read failures return null, the same result as a missing property.
        try { return p.GetValue(tmp, null); }
        catch { return null; }
    }

    internal static void Set(Component tmp, string name, object value)
    {
        PropertyInfo p = Prop(name);
        // Missing or read-only properties are skipped silently; only a set that throws is logged.
        if (p == null || tmp == null || !p.CanWrite) return;
        try { p.SetValue(tmp, value, null); }
        catch (Exception ex) { Plugin.Warn("Sign style (" + name + "): " + ex.Message); }
    }

    // fontStyle is a [Flags] enum; OR the picked styles onto whatever the sign already has.
    internal static object StyleValue(int baseStyle, SignLook look)
    {
        if (FontStylesType == null) return null;
        int styles = baseStyle;
        try
        {
            // Each picked flag is looked up by its enum name; if any lookup fails, the whole
            // result is null and the caller gets no style value.
            if (look.Has(SignLook.FBold)) styles |= Convert.ToInt32(Enum.Parse(FontStylesType, "Bold"));
            if (look.Has(SignLook.FItalic)) styles |= Convert.ToInt32(Enum.Parse(FontStylesType, "Italic"));
            if (look.Has(SignLook.FUnderline)) styles |= Convert.ToInt32(Enum.Parse(FontStylesType, "Underline"));
            if (look.Has(SignLook.FUpper)) styles |= Convert.ToInt32(Enum.Parse(FontStylesType, "UpperCase"));
            return Enum.ToObject(FontStylesType, styles);
        }
        catch { return null; }
    }

    internal static object AlignValue(int align)
    {
        // 0 or less means keep the sign's alignment and yields null; any value above 2 maps to
        // Right.
        if (AlignType == null || align <= 0) return null;
        try
        {
            switch (align)
            {
                case 1: return Enum.Parse(AlignType, "Left");
                case 2: return Enum.Parse(AlignType, "Center");
                default: return Enum.Parse(AlignType, "Right");
            }
        }
        catch { return null; }
    }

    internal static Material FontMaterial(Object font)
    {
        if (font == null || FontMaterialField == null) return null;
        // The material is read from the font asset's "material" field; a missing field or failed
        // read gives null.
        try { return FontMaterialField.GetValue(font) as Material; }
        catch { return null; }
    }

    private static readonly List<Object> FontList = new List<Object>();
    private static float _fontsAt = -100f;
    internal static List<Object> Fonts(bool refresh = false)
    {
        if (FontAssetType == null) return FontList;
        // A filled list is reused unless a refresh is asked for and the last scan is at least 60 s
        // old; an empty list is always rescanned. Example: a refresh asked 30 s after the last
        // scan returns the cached list.
        if (FontList.Count > 0 && (!refresh || Time.unscaledTime - _fontsAt < 60f)) return FontList;
        _fontsAt = Time.unscaledTime;
        FontList.Clear();
        try
        {
            // Deduplicate by name and leave fallback fonts out.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Object asset in Resources.FindObjectsOfTypeAll(FontAssetType))
            {
                if (asset == null || string.IsNullOrEmpty(asset.name)) continue;
                string nm = asset.name;
                if (nm.IndexOf("fallback", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (!seen.Add(nm)) continue;
                FontList.Add(asset);
            }
            // Sorting before the cut keeps the first 24 names alphabetically.
            FontList.Sort(delegate (Object a, Object b) { return string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase); });
            // At most 24 fonts are listed.
            if (FontList.Count > 24) FontList.RemoveRange(24, FontList.Count - 24);
        }
        catch (Exception ex) { Plugin.Warn("Sign fonts: " + ex.Message); }
        return FontList;
    }

    internal static Object FindFont(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        // The first pass searches the cached list; only a miss leads to a second pass that asks
        // for a rescan, which Fonts still limits to once a minute.
        for (int pass = 0; pass < 2; pass++)
        {
            List<Object> list = Fonts(pass == 1);
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null && string.Equals(list[i].name, name, StringComparison.OrdinalIgnoreCase))
                    return list[i];
        }
        return null;
    }

    // The asset's name without the "Valheim-" prefix and the SDF suffix.
    internal static string FontLabel(string name)
    {
        // An empty name stands for the sign's own font and shows the translated default label.
        if (string.IsNullOrEmpty(name)) return Translation.T("sg_font_default");
        string s = name;
        // 8 is the length of "Valheim-". Example: "Valheim-Norse SDF" becomes "Norse"; if
        // stripping leaves nothing, the full name is shown.
        if (s.StartsWith("Valheim-", StringComparison.OrdinalIgnoreCase)) s = s.Substring(8);
        s = s.Replace(" SDF", "").Replace("SDF", "").Trim();
        return s.Length > 0 ? s : name;
    }

    // ---- reveal on hammer ----------------------------------------------------

    internal static bool HammerInHand()
    {
        Player p = Player.m_localPlayer;
        if (p == null || RightItem == null) return false;
        ItemDrop.ItemData it = RightItem(p);
        // The hammer is recognised by the item's shared name token, so any item carrying that
        // token counts.
        return it != null && it.m_shared != null && it.m_shared.m_name == "$item_hammer";
    }

    // Only one at a time, and looking away forgets it.
    private static float _nextReveal;
    private static SignStyle _revealed;

    // Looks for a hidden sign at most every 0.1 s, and only while a sign is hidden.
    internal static void Tick()
    {
        // With no hidden signs, the current reveal is dropped and no raycast is made.
        if (HiddenCount <= 0) { _revealed = null; return; }
        // Nothing changes while the editor is open.
        if (SignEditor.IsOpen) return;
        // With the hammer in hand, Use opens the revealed sign.
        if (_revealed != null && _revealed.Sign != null && !QolUi.Modal
            && !ConfigPanel.IsOpen && !GameAccess.KeyboardBusy() && HammerInHand())
        {
            // The Use check runs every frame, ahead of the 0.1 s throttle, so a press between
            // raycasts is not missed.
            bool use = false;
            try { use = ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse"); }
            catch { }
            if (use) _revealed.Sign.Interact(Player.m_localPlayer, false, false);
        }

        if (Time.unscaledTime < _nextReveal) return;
        _nextReveal = Time.unscaledTime + 0.1f;

        SignStyle target = null;
        if (HammerInHand())
        {
            Camera cam = Utils.GetMainCamera();
            if (cam != null)
            {
                // -5: every layer but Ignore Raycast.
                int mask = RemoveMask != null && Player.m_localPlayer != null
                    ? RemoveMask(Player.m_localPlayer) : -5;
                // A bound mask of 0 would hit nothing, so it falls back to -5 as well.
                if (mask == 0) mask = -5;
                RaycastHit hit;
                // The ray reaches 14 m from the camera and ignores triggers; only a SignStyle that
                // is hidden at that moment becomes the target.
                if (Physics.Raycast(cam.transform.position, cam.transform.forward, out hit, 14f, mask,
                        QueryTriggerInteraction.Ignore) && hit.collider != null)
                {
                    SignStyle s = hit.collider.GetComponentInParent<SignStyle>();
                    if (s != null && s.HiddenNow) target = s;
                }
            }
        }

        // An unchanged target does nothing. Otherwise the old sign is hidden again before the new
        // one is shown, so looking away, where target is null, hides it.
        if (target == _revealed) return;
        if (_revealed != null) _revealed.SetRevealed(false);
        _revealed = target;
        if (_revealed != null) _revealed.SetRevealed(true);
    }

    internal static bool HasRevealed
    {
        get { return _revealed != null; }
    }
    internal static void ForgetReveal()
    {
        // Hides the revealed sign again and clears it, so the next Tick starts with nothing
        // revealed.
        if (_revealed != null) _revealed.SetRevealed(false);
        _revealed = null;
    }
}
