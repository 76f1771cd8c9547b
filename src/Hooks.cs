using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class QolPlayerTakeInput
    {
        // No player input while a mod window blocks or a text field is being typed into.
        private static void Postfix(ref bool __result) { if (QolUi.Blocking || TypingGuard.Any) __result = false; }
    }

    /// <summary>
    /// The bool overload is picked by its parameter list, and the same blocking rule as for the
    /// player applies.
    /// </summary>
    [HarmonyPatch(typeof(PlayerController), "TakeInput", new Type[] { typeof(bool) })]
    internal static class QolControllerTakeInput
    {
        private static void Postfix(ref bool __result) { if (QolUi.Blocking || TypingGuard.Any) __result = false; }
    }

    // While a mod window blocks input, the cursor stays free and the camera does not capture the mouse.
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class QolCameraMouse
    {
        private static bool Prefix()
        {
            if (!QolUi.Blocking) return true;
            // The cursor calls are guarded so that a failure there still skips the game's capture.
            try { ZCursor.LockState = CursorLockMode.None; ZCursor.Show(); } catch { }
            // Returning false skips the game's method, so it cannot lock the cursor again.
            return false;
        }
    }

    [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
    internal static class QolScrollWheel
    {
        // The game's scroll wheel reads zero while a mod window blocks input or the map legend takes the wheel.
        private static bool Prefix(ref float __result)
        {
            if (!QolUi.Blocking && !MapLegend.WheelTaken) return true;
            __result = 0f;
            return false;
        }
    }

    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class QolMenuUpdate
    {
        // The pause menu does not react while a mod window blocks input.
        private static bool Prefix() { return !QolUi.Blocking; }
    }

    /// <summary>Fits text into a rect: when it does not fit, the font shrinks in steps down to 75%, and if
    /// that is not enough, the end is cut off with an ellipsis. Results are cached per text, style and box
    /// size. Use inside OnGUI: style metrics are not available elsewhere.</summary>
    internal static class TextFit
    {
        /// <summary>Draws a fitted label; only on Repaint.</summary>
        internal static void Label(Rect r, string text, GUIStyle style)
        {
            // Event.current is null outside OnGUI.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            string shown = text;
            GUIStyle st = style;
            Fit(r, ref shown, ref st);
            GUI.Label(r, shown ?? "", st);
        }

        const string Ellipsis = "…";
        const int MaxCache = 1024; // layout calls this per label, so the cache stays bounded
        readonly static Dictionary<Key, Result> Cache = new Dictionary<Key, Result>(256);

        // Styles are compared by reference.
        struct Key : IEquatable<Key>
        {
            internal string Text; internal GUIStyle Style; internal int W, H, Font;
            public bool Equals(Key o) { return W == o.W && H == o.H && Font == o.Font && ReferenceEquals(Style, o.Style) && string.Equals(Text, o.Text, StringComparison.Ordinal); }
            public override bool Equals(object obj) { return obj is Key && Equals((Key)obj); }
            public override int GetHashCode() { return ((((Text != null ? Text.GetHashCode() : 0) * 31 + (Style != null ? Style.GetHashCode() : 0)) * 31 + W) * 31 + H) * 31 + Font; }
        }
        sealed class Result { internal string Text; internal int Size; }

        internal static void Fit(Rect r, ref string text, ref GUIStyle style)
        {
            // Null or empty text, a missing style, or a box under 4 px on either side is left
            // unchanged.
            if (string.IsNullOrEmpty(text) || style == null || r.width < 4f || r.height < 4f) return;
            // Text that neither wraps nor clips is left as it is.
            if (style.clipping == TextClipping.Overflow && !style.wordWrap) return;
            // Box size is rounded to whole pixels, so widths of 100.4 and 100.6 become separate
            // entries 100 and 101. The font size is part of the key, so a style resized in place
            // gets a fresh result.
            Key key = new Key { Text = text, Style = style, W = Mathf.RoundToInt(r.width), H = Mathf.RoundToInt(r.height), Font = style.fontSize };
            Result res;
            if (!Cache.TryGetValue(key, out res))
            {
                // Both caches are dropped together so that Smaller cannot grow without bound
                // either. Cached sizes still work afterwards because SmallerStyle rebuilds copies
                // on demand.
                if (Cache.Count >= MaxCache) { Cache.Clear(); Smaller.Clear(); }
                res = Compute(text, style, r.width, r.height);
                // A null result, meaning the text fits as it is, is cached too, so fitting text is
                // measured only once per key.
                Cache[key] = res;
            }
            if (res == null) return;
            text = res.Text;
            if (res.Size > 0) style = SmallerStyle(style, res.Size);
        }

        readonly static GUIContent Content = new GUIContent();
        static bool Fits(string text, GUIStyle st, float w, float h)
        {
            Content.text = text;
            // Wrapped text is checked by height alone, without its vertical padding and with 1 px
            // of slack.
            if (st.wordWrap) return st.CalcHeight(Content, w) - st.padding.vertical <= h + 1f;
            Vector2 s = st.CalcSize(Content);
            int lines = 1;
            for (int i = 0; i < text.Length; i++)
                if (text[i] == '\n') lines++;
            // Unwrapped text must fit the width within 0.5 px and the height within 1 px, allowing
            // one line height per newline-separated line.
            return s.x <= w + 0.5f && lines * st.lineHeight <= h + 1f;
        }

        // Smaller copies of each style, indexed by font size.
        readonly static Dictionary<GUIStyle, GUIStyle[]> Smaller = new Dictionary<GUIStyle, GUIStyle[]>();
        static GUIStyle SmallerStyle(GUIStyle style, int size)
        {
            GUIStyle[] all;
            // The array is rebuilt when the style's own font size has grown past it.
            if (!Smaller.TryGetValue(style, out all) || all.Length <= style.fontSize) { all = new GUIStyle[Mathf.Max(1, style.fontSize + 1)]; Smaller[style] = all; }
            // A size outside the array returns the source style unchanged.
            if (size < 0 || size >= all.Length) return style;
            GUIStyle g = all[size];
            if (g == null)
            {
                // A full copy of the style; only the size differs.
                g = new GUIStyle(style) { fontSize = size };
                all[size] = g;
            }
            // Follow the current colour, alignment and rich text setting of the source style.
            g.normal.textColor = style.normal.textColor;
            g.alignment = style.alignment;
            g.richText = style.richText;
            return g;
        }

        // null when the text fits as it is; otherwise the first smaller size that fits (down to 75%),
        // or the smallest size with the longest prefix that fits with an ellipsis.
        static Result Compute(string text, GUIStyle style, float w, float h)
        {
            if (Fits(text, style, w, h)) return null;
            int size = style.fontSize;
            // Size 20 tries 19 down to 15, while size 10 tries 9 and 8. At 8 or less no smaller
            // size is tried, and size 0 (the style's default) never shrinks.
            int min = size > 0 ? Mathf.Max(8, Mathf.RoundToInt(size * 0.75f)) : 0;
            for (int s = size - 1; s >= min; s--)
                if (Fits(text, SmallerStyle(style, s), w, h)) return new Result { Text = text, Size = s };

            // Rich text cannot be cut at an arbitrary point: keep all of it at the smallest size.
            if (style.richText && text.IndexOf('<') >= 0) return new Result { Text = text, Size = min };

            // When not even the ellipsis fits, keep the text at the smallest size.
            GUIStyle small = min > 0 ? SmallerStyle(style, min) : style;
            if (!Fits(Ellipsis, small, w, h)) return new Result { Text = text, Size = min };
            // lo is a prefix length known to fit, with 0 being the bare ellipsis checked above.
            // The whole text already failed at this size, so hi starts one character short.
            int lo = 0, hi = text.Length - 1;   // longest prefix that fits with the ellipsis
            while (lo < hi)
            {
                // Rounding mid up keeps the loop moving when hi is lo + 1.
                int mid = (lo + hi + 1) / 2;
                // Trailing spaces are trimmed so the ellipsis never follows a blank.
                if (Fits(text.Substring(0, mid).TrimEnd() + Ellipsis, small, w, h)) lo = mid; else hi = mid - 1;
            }
            return new Result { Text = text.Substring(0, lo).TrimEnd() + Ellipsis, Size = min };
        }
    }

    internal static class ErrorGuards
    {
        /// <summary>
        /// A config entry that is not bound yet counts as on.
        /// </summary>
        internal static bool On { get { return Cfg.ErrorProtection == null || Cfg.ErrorProtection.Value; } }

        static readonly HashSet<string> Reported = new HashSet<string>(StringComparer.Ordinal);
        internal static void Once(string key, string message)
        {
            // Each key warns once, and after 512 distinct keys no new warnings are logged.
            if (Reported.Count < 512 && Reported.Add(key)) Plugin.Warn(message);
        }
    }

    /// <summary>When RemoveObjects throws a NullReferenceException, entries whose key, view or ZDO is gone
    /// are dropped from the scene's instance list, and the error is swallowed if any such entry was found.
    /// The first case is reported once; later ones are fixed silently.</summary>
    [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
    internal static class GuardRemoveObjects
    {
        static AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> SafeRef()
        {
            // A failed field lookup leaves the guard disabled instead of breaking the class's
            // static initialisation.
            try { return AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances"); }
            catch { return null; }
        }
        readonly static AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances = SafeRef();
        readonly static List<ZDO> Broken = new List<ZDO>(8);   // reused on every call

        /// <summary>
        /// In a Harmony finalizer, returning null swallows the exception and returning it rethrows
        /// it.
        /// </summary>
        static Exception Finalizer(ZNetScene __instance, Exception __exception)
        {
            if (__exception == null) return null;
            // Only null references are handled; any other error passes through unchanged.
            if (!(__exception is NullReferenceException) || !ErrorGuards.On || Instances == null || __instance == null) return __exception;
            try
            {
                Dictionary<ZDO, ZNetView> all = Instances(__instance);
                if (all == null) return __exception;
                Broken.Clear();
                foreach (KeyValuePair<ZDO, ZNetView> kv in all)
                    // an entry is broken when its key is gone, its view is destroyed or the view has no ZDO
                    if (kv.Key == null || kv.Value == null || kv.Value.GetZDO() == null) Broken.Add(kv.Key);
                // Entries are removed after the loop because changing a Dictionary during
                // enumeration throws.
                for (int i = 0; i < Broken.Count; i++) if (Broken[i] != null) all.Remove(Broken[i]);
                int n = Broken.Count;
                Broken.Clear();
                if (n == 0) return __exception;   // nothing broken here: the error was real
                ErrorGuards.Once("remove", "Error protection: removed " + n + " broken object entr" + (n == 1 ? "y" : "ies") + " from the game's list (an object destroyed the wrong way, usually by a mod). Further cases are fixed silently.");
                return null;                       // swallow the error
            }
            catch { return __exception; }
        }
    }

    /// <summary>On a client, an object whose prefab the game does not know (usually from a removed mod) is
    /// marked created instead of being retried every frame; the first such case is reported once.
    /// The stored data stays untouched. A server keeps the game's behaviour.</summary>
    [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
    internal static class GuardMissingPrefab
    {
        /// <summary>
        /// Any failure inside the guard lets the game's own method run.
        /// </summary>
        static bool Prefix(ZNetScene __instance, ZDO zdo, ref GameObject __result)
        {
            try
            {
                if (!ErrorGuards.On || zdo == null || __instance == null) return true;
                int hash = zdo.GetPrefab();
                // Hash 0 and known prefabs are left to the game's own handling.
                if (hash == 0 || __instance.GetPrefab(hash) != null) return true;
                // a server keeps the original handling and warning
                if (ZNet.instance == null || ZNet.instance.IsServer()) return true;
                // Marking the ZDO created stops the scene from trying it again. Returning false
                // skips the game's method, leaving the result null.
                zdo.Created = true;
                __result = null;
                // missing prefab hashes are tracked up to a limit; the message itself is shown once
                if (Missing.Count < 4096 && Missing.Add(hash))
                    ErrorGuards.Once("prefab", "Error protection: objects of a kind this game does not have (missing mod?) are skipped instead of being retried every frame.");
                return false;
            }
            catch { return true; }
        }
        readonly static HashSet<int> Missing = new HashSet<int>();
    }

    /// <summary>A NullReferenceException in Procreate is swallowed and reported once per creature kind.</summary>
    [HarmonyPatch(typeof(Procreation), "Procreate")]
    internal static class GuardProcreate
    {
        static Exception Finalizer(Procreation __instance, Exception __exception)
        {
            if (__exception == null) return null;
            // Other errors are rethrown. A null reference is always swallowed, even when building
            // the report fails.
            if (!(__exception is NullReferenceException) || !ErrorGuards.On) return __exception;
            try
            {
                // The key holds the prefab name, so each creature kind is reported once, within
                // the 512-key limit.
                string name = __instance != null ? Utils.GetPrefabName(__instance.gameObject) : "?";
                ErrorGuards.Once("breed:" + name, "Error protection: breeding of '" + name + "' failed (a part of the creature is missing, often from a mod); it is skipped for this creature.");
            }
            catch { }
            return null;
        }
    }

    /// <summary>Optional Epic Loot support: magic item data and rarity backgrounds for slots. The mod is only
    /// reached through reflection, and only when it is loaded.</summary>
    internal static class EpicLootCompat
    {
        internal const string Guid = "randyknapp.mods.epicloot";
        const string MagicKey = "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent";

        static PropertyInfo _shardOpen;
        static bool _shardLooked, _apiLooked, _apiBroken;
        static Func<GameObject, GameObject, ItemDrop.ItemData, bool, bool> _slotBackground;
        static int _present = -1;

        internal static bool Present
        {
            get
            {
                // The answer is cached only once it is decided: found, or absent once the start
                // screen or network exists. Earlier calls return false without caching.
                if (_present < 0)
                {
                    bool have;
                    // A lookup error returns false and leaves the answer open.
                    try { have = Chainloader.PluginInfos.ContainsKey(Guid); }
                    catch { return false; }
                    if (have) { _present = 1; }
                    else if (FejdStartup.instance != null || ZNet.instance != null) { _present = 0; }
                    else return false; // not decided yet: asked before the mod may have loaded
                }
                return _present == 1;
            }
        }

        static string Raw(ItemDrop.ItemData item)
        {
            Dictionary<string, string> d = item?.m_customData;
            string s;
            // A stored "null" string counts as no magic data.
            if (d == null || d.Count == 0 || !d.TryGetValue(MagicKey, out s) || string.IsNullOrEmpty(s) || s == "null") return null;
            return s;
        }

        /// <summary>True when the item carries Epic Loot magic data.</summary>
        internal static bool HasMagic(ItemDrop.ItemData item) { return Present && Raw(item) != null; }
        /// <summary>
        /// Without the mod, any two items count as having the same magic.
        /// </summary>
        internal static bool SameMagic(ItemDrop.ItemData a, ItemDrop.ItemData b) { return !Present || string.Equals(Raw(a), Raw(b), StringComparison.Ordinal); }

        /// <summary>True when both items carry the same custom data entries; always false without Epic Loot.</summary>
        internal static bool SameData(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            if (!Present) return false;
            // Both items must be non-null, and a missing dictionary counts as empty.
            Dictionary<string, string> x = a.m_customData, y = b.m_customData;
            int nx = x != null ? x.Count : 0, ny = y != null ? y.Count : 0;
            if (nx != ny) return false;
            if (nx == 0) return true;
            foreach (KeyValuePair<string, string> kv in x)
            {
                string other;
                if (!y.TryGetValue(kv.Key, out other) || !string.Equals(other, kv.Value, StringComparison.Ordinal)) return false;
            }
            return true;
        }

        /// <summary>True while Epic Loot's shard panel reports itself open.</summary>
        internal static bool ShardPanelOpen
        {
            get
            {
                if (!Present) return false;
                // The type and property are looked up once; a failed lookup stays null for the
                // session.
                if (!_shardLooked)
                {
                    _shardLooked = true;
                    try
                    {
                        Type t = AccessTools.TypeByName("EpicLoot.ShardStones.ShardUI");
                        _shardOpen = t != null ? AccessTools.Property(t, "IsOpen") : null;
                    }
                    catch { _shardOpen = null; }
                }
                if (_shardOpen == null) return false;
                // IsOpen is read as a static property, and an error reads as closed.
                try { return (bool)_shardOpen.GetValue(null, null); }
                catch { return false; }
            }
        }

        /// <summary>True when a prefix answered for the mod itself, so its postfixes must not run again.</summary>
        internal static bool Handled(bool runOriginal) { return !runOriginal && Present; }

        /// <summary>The mod's public static entry API.ApplyMagicItemBackground(cell, equiped, item, inventoryGrid).
        /// Looked up once and remembered, so each shown slot costs one delegate call. Null when this version
        /// of the mod does not have it.</summary>
        static Func<GameObject, GameObject, ItemDrop.ItemData, bool, bool> SlotApi()
        {
            // The hook is looked up and logged once, whether or not it exists.
            if (_apiLooked) return _slotBackground;
            _apiLooked = true;
            try
            {
                Type t = AccessTools.TypeByName("EpicLoot.API");
                MethodInfo m = t != null ? AccessTools.Method(t, "ApplyMagicItemBackground", new[] { typeof(GameObject), typeof(GameObject), typeof(ItemDrop.ItemData), typeof(bool) }) : null;
                // The method must be static and return bool. With throwOnBindFailure false,
                // CreateDelegate yields null on a signature mismatch instead of throwing.
                if (m != null && m.IsStatic && m.ReturnType == typeof(bool))
                    _slotBackground = (Func<GameObject, GameObject, ItemDrop.ItemData, bool, bool>)Delegate.CreateDelegate(typeof(Func<GameObject, GameObject, ItemDrop.ItemData, bool, bool>), m, false);
            }
            catch { _slotBackground = null; }
            Plugin.Log(_slotBackground != null ? "Epic Loot: rarity backgrounds are shown in the extra slots and the quick slot bar." : "Epic Loot: this version has no slot hook; the extra slots show items without the rarity background.");
            return _slotBackground;
        }

        /// <summary>Rarity border for one inventory slot; without a working hook the magic markers of the cell
        /// are hidden. Use only after the game has refreshed the cell for the exact item.</summary>
        internal static void SlotBackground(GameObject cell, ItemDrop.ItemData item, bool inventoryGrid)
        {
            if (cell == null || !Present) return;
            // After one exception the hook is never called again, and slots fall back to hidden
            // markers.
            Func<GameObject, GameObject, ItemDrop.ItemData, bool, bool> fn = _apiBroken ? null : SlotApi();
            Transform eq = cell.transform.Find("equiped");
            // The hook also needs the cell's "equiped" child.
            if (fn != null && eq != null)
            {
                // A successful call returns before the markers are hidden.
                try { fn(cell, eq.gameObject, item, inventoryGrid); return; }
                catch (Exception ex) { _apiBroken = true; Plugin.Warn("Epic Loot slot backgrounds turned off after an error: " + ex.Message); }
            }
            Hide(cell.transform.Find("magicItem"));
            Hide(cell.transform.Find("setItem"));
        }

        /// <summary>
        /// SetActive is called only on an active object, so repeated calls change nothing.
        /// </summary>
        static void Hide(Transform t) { if (t != null && t.gameObject.activeSelf) t.gameObject.SetActive(false); }
    }
}
