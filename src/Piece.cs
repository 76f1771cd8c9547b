using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // One placed piece's own setup, the form a station and a device share
    internal sealed class PieceSettings
    {
        // The highest trigger a count can take.
        internal const int MaxLimit = 1000;

        // Caps how many entries a stored policy may carry.
        private const int MaxEntries = 64;

        /// <summary>
        /// Prefab names compare ordinally, exactly as stored.
        /// </summary>
        internal bool Off;
        internal readonly HashSet<string> Disabled = new HashSet<string>(StringComparer.Ordinal);
        internal readonly Dictionary<string, int> Limits = new Dictionary<string, int>(StringComparer.Ordinal);

        internal bool IsDefault { get { return !Off && Disabled.Count == 0 && Limits.Count == 0; } }

        // Not IsDefault: being switched off is not a rule
        internal bool HasRules { get { return Disabled.Count > 0 || Limits.Count > 0; } }

        /// <summary>
        /// One instance is returned for every piece without a policy, so a change to it would show
        /// on all of them.
        /// </summary>
        internal static readonly PieceSettings Default = new PieceSettings();

        /// <summary>
        /// A null prefab is never accepted.
        /// </summary>
        internal bool Accepts(string prefab) { return prefab != null && !Disabled.Contains(prefab); }

        /// <summary>
        /// 0 means no cap.
        /// </summary>
        internal int Limit(string prefab)
        {
            int n;
            return prefab != null && Limits.TryGetValue(prefab, out n) ? n : 0;
        }

        internal PieceSettings Clone()
        {
            var c = new PieceSettings();
            c.Off = Off;
            foreach (string s in Disabled) c.Disabled.Add(s);
            foreach (KeyValuePair<string, int> kv in Limits) c.Limits[kv.Key] = kv.Value;
            return c;
        }

        /// <summary>
        /// Values are clamped to 0..MaxLimit, and 0 removes the cap. 1500 stores 1000, and -3
        /// removes the entry.
        /// </summary>
        internal void SetLimit(string prefab, int value)
        {
            value = Mathf.Clamp(value, 0, MaxLimit);
            if (value <= 0) Limits.Remove(prefab);
            else Limits[prefab] = value;
        }

        // A prefab is a controlled internal name: no separator character of the
        // stored form and no control code
        private static bool ValidName(string s)
        {
            // Names longer than 80 characters are rejected.
            if (string.IsNullOrEmpty(s) || s.Length > 80) return false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Any of these characters would split the name apart when Parse reads it.
                if (c == '|' || c == ',' || c == ':' || c == '=' || c < 32) return false;
            }
            return true;
        }

        /// <summary>
        /// For example, off with one disabled item a and a cap of 5 on b gives "1|off|d=a|l=b:5". A
        /// default policy gives "", which Parse reads back as Default.
        /// </summary>
        internal string Serialize()
        {
            if (IsDefault) return "";
            var sb = new StringBuilder(64);
            // The version comes first; Parse rejects any other leading field.
            sb.Append('1');
            if (Off) sb.Append("|off");
            if (Disabled.Count > 0)
            {
                sb.Append("|d=");
                var first = true;
                foreach (string s in Disabled) { if (!first) sb.Append(','); sb.Append(s); first = false; }
            }
            if (Limits.Count > 0)
            {
                sb.Append("|l=");
                var first = true;
                foreach (KeyValuePair<string, int> kv in Limits)
                {
                    if (!first) sb.Append(',');
                    // Invariant digits, so a stored count reads the same under any locale.
                    sb.Append(kv.Key).Append(':').Append(kv.Value.ToString(CultureInfo.InvariantCulture));
                    first = false;
                }
            }
            return sb.ToString();
        }

        // Reads a stored policy normalized by Serialize(), not arbitrary text. A missing or unknown version reads as the default
        internal static PieceSettings Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return Default;
            var p = new PieceSettings();
            try
            {
                string[] fields = text.Split('|');
                if (fields.Length == 0 || fields[0] != "1") return Default;
                for (int i = 1; i < fields.Length; i++)
                {
                    string f = fields[i];
                    // A field it does not recognise is skipped, not treated as an error.
                    if (f == "off") p.Off = true;
                    else if (f.StartsWith("d=", StringComparison.Ordinal))
                    {
                        foreach (string s in f.Substring(2).Split(','))
                            if (ValidName(s) && p.Disabled.Count < MaxEntries) p.Disabled.Add(s);
                    }
                    else if (f.StartsWith("l=", StringComparison.Ordinal))
                    {
                        foreach (string e in f.Substring(2).Split(','))
                        {
                            int colon = e.LastIndexOf(':');
                            // No colon, or an empty name, skips the entry.
                            if (colon <= 0) continue;
                            string name = e.Substring(0, colon);
                            int value;
                            if (ValidName(name) && p.Limits.Count < MaxEntries
                                && int.TryParse(e.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                                && value > 0) p.Limits[name] = Mathf.Min(value, MaxLimit);
                        }
                    }
                }
            }
            catch { return Default; }
            // A text that yields no setting returns the shared Default.
            return p.IsDefault ? Default : p;
        }
    }

    // The storage and the network message both types use. Every write a panel
    // makes goes out through Send, so the owner of the piece stores it.
    internal static class PieceConfig
    {
        internal const string RpcName = "Cynotix.UQ.PieceSet";

        // The string property a placed piece's policy presently carries, as
        // PieceSettings.Serialize writes it. A string rather than one integer per
        // field, so a new field never needs another property.
        internal static readonly int KeyHash = "Cynotix.UQ.Piece".GetStableHashCode();

        // What a piece's limit rule last decided, which the hover text shows.
        internal static readonly int StatusHash = "Cynotix.UQ.PieceLimit".GetStableHashCode();

        // A forged packet could claim anything; this refuses absurd input.
        private const int MaxText = 4096;

        /// <summary>
        /// The caller owns raw and cache for its piece. Without a ZDO, Default is returned and both
        /// are left untouched.
        /// </summary>
        internal static PieceSettings Read(ZNetView nv, ref string raw, ref PieceSettings cache)
        {
            ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (z == null) return PieceSettings.Default;
            string s = z.GetString(KeyHash, "");

            // The parsed settings are reused while the stored string is unchanged
            if (cache != null && string.Equals(s, raw, StringComparison.Ordinal)) return cache;
            raw = s;
            cache = PieceSettings.Parse(s);
            return cache;
        }

        // The STORED form, not the settings parsed from it.
        internal static string RawOf(ZNetView nv)
        {
            ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            return z == null ? "" : z.GetString(KeyHash, "");
        }

        /// <summary>
        /// 1 means some items are held back by a limit and 2 means all are, as HoverLines shows
        /// them; 0 means neither.
        /// </summary>
        internal static int StatusOf(ZNetView nv)
        {
            ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            return z == null ? 0 : z.GetInt(StatusHash, 0);
        }

        // Writes only when the value actually changes.
        internal static void SetStatus(ZDO zdo, int value)
        {
            if (zdo == null) return;
            // An unchanged status causes no write.
            if (zdo.GetInt(StatusHash, 0) != value) zdo.Set(StatusHash, value);
        }

        // Registered per NetView, so the receiver is the object whose panel the
        // player just edited.
        internal static void RegisterRpc(ZNetView nv)
        {
            if (nv == null) return;
            try
            {
                // Unregistering first lets a view be registered again without colliding with its
                // old handler.
                nv.Unregister(RpcName);
                nv.Register<string>(RpcName, (long sender, string text) => { OnSet(nv, text); });
            }
            catch (Exception e) { Plugin.Warn("Piece panel message could not be registered: " + e.Message); }
        }

        internal static void Send(ZNetView nv, PieceSettings p)
        {
            if (nv == null || !nv.IsValid() || p == null) return;
            // Sent as text, so the owner parses it again rather than trusting it.
            nv.InvokeRPC(RpcName, p.Serialize());
        }

        private static void OnSet(ZNetView nv, string text)
        {
            try
            {
                // Only the owner stores the policy; every other receiver ignores the message.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                if (text == null || text.Length > MaxText) return;
                ZDO z = nv.GetZDO();
                // Parsing and serializing again stores only the normalized form, with invalid or
                // excess entries removed.
                PieceSettings p = PieceSettings.Parse(text);
                z.Set(KeyHash, p.Serialize());
                // A switched-off piece drops its limit status, so the hover shows only the off
                // state.
                if (p.Off) SetStatus(z, 0);
                Wake(nv.gameObject);
            }
            catch (Exception e) { Plugin.Warn("Piece panel change failed: " + e.Message); }
        }

        // Lets every station and device on the piece notice a changed rule at once.
        internal static void Wake(GameObject go)
        {
            if (go == null) return;
            StationState[] stationStates = go.GetComponentsInChildren<StationState>();
            for (int i = 0; i < stationStates.Length; i++) if (stationStates[i] != null) stationStates[i].Wake();
            DeviceState[] devices = go.GetComponentsInChildren<DeviceState>();
            for (int i = 0; i < devices.Length; i++) if (devices[i] != null) DeviceSystem.WakeNow(devices[i]);
        }

        /// <summary>
        /// An empty item name counts 0, and null containers are skipped.
        /// </summary>
        internal static int Count(List<Container> cs, string shared)
        {
            if (string.IsNullOrEmpty(shared)) return 0;
            int n = 0;
            for (int i = 0; i < cs.Count; i++)
            {
                Inventory inv = cs[i] != null ? cs[i].GetInventory() : null;
                if (inv != null) n += inv.CountItems(shared, -1, false);
            }
            return n;
        }

        private static string _useKey = "E";
        private static float _keysAt = -10f;

        /// <summary>
        /// One slot shared by every hovered piece, so moving between pieces with different policies
        /// parses each time.
        /// </summary>
        private static bool _hoverOff;
        private static string _hoverRaw = "";

        // The last hover decoration, plus the exact facts it was built from, so
        // it is rebuilt only when one of them changes
        private static string _lines;
        private static string _linesUse;
        private static bool _linesOff;
        private static int _linesStatus;
        private static KeyCode _linesMod;
        private static int _linesLang = -1;

        internal static string ModifierLabel(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.LeftControl: case KeyCode.RightControl: return "Ctrl";
                case KeyCode.LeftShift: case KeyCode.RightShift: return "Shift";
                case KeyCode.LeftAlt: case KeyCode.RightAlt: return "Alt";
                default: return k.ToString();
            }
        }

        // The hint names the game's own use key live, read at most every few
        // seconds.
        internal static string UseKey()
        {
            if (Time.unscaledTime - _keysAt > 3f)
            {
                _keysAt = Time.unscaledTime;
                string t = GameAccess.Localize("$KEY_Use");
                // An empty or untranslated result, still holding '$', falls back to "E".
                _useKey = string.IsNullOrEmpty(t) || t.IndexOf('$') >= 0 ? "E" : t;
            }
            return _useKey;
        }

        // The limit decoration, possibly empty: the piece's state and the key
        // that opens its panel.
        internal static string HoverLines(ZNetView nv)
        {
            if (nv == null || !nv.IsValid()) return "";
            ZDO zdo = nv.GetZDO();
            string raw = zdo.GetString(KeyHash, "");
            if (!string.Equals(raw, _hoverRaw, StringComparison.Ordinal))
            {
                _hoverRaw = raw;
                _hoverOff = raw.Length > 0 && PieceSettings.Parse(raw).Off;
            }
            bool off = _hoverOff;
            // Off overrides any status still stored.
            int status = off ? 0 : zdo.GetInt(StatusHash, 0);

            KeyCode key = Cfg.PiecePanelKey != null ? Cfg.PiecePanelKey.Value : KeyCode.None;

            string use = key != KeyCode.None ? UseKey() : null;

            // The cached text is reused only when all six facts match the last build.
            if (_lines != null && off == _linesOff && status == _linesStatus
                && key == _linesMod && Translation.Version == _linesLang
                && string.Equals(use, _linesUse, StringComparison.Ordinal)) return _lines;

            string lines = "";
            // Off outranks "all", which outranks "some"; any other status adds no line.
            if (off) lines += "\n<color=#FF7A66>" + Translation.T("pp_status_off") + "</color>";
            else if (status == 2) lines += "\n<color=#FF7A66>" + Translation.T("pp_status_all") + "</color>";
            else if (status == 1) lines += "\n<color=#FFB81A>" + Translation.T("pp_status_some") + "</color>";

            // With no panel key set, there is no hint and the use key is not read.
            if (key != KeyCode.None) lines += "\n[<color=yellow><b>" + ModifierLabel(key) + " + " + use + "</b></color>] " + Translation.T("pp_hover");
            _lines = lines; _linesOff = off; _linesStatus = status; _linesMod = key; _linesLang = Translation.Version; _linesUse = use;
            return lines;
        }
    }

    [HarmonyPatch]
    internal static class DeviceHoverPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Every structure whose hover text gets the mod's lines, with the game
            // method that builds it
            string[][] hoverStructures =
            {
                new string[] { "Fireplace",         "GetHoverText" },
                new string[] { "CookingStation",    "HoverText" },
                new string[] { "CookingStation",    "OnHoverFuelSwitch" },
                new string[] { "Fermenter",         "GetHoverText" },
                new string[] { "Beehive",           "GetHoverText" },
                new string[] { "SapCollector",      "GetHoverText" },
                new string[] { "ShieldGenerator",   "GetHoverText" },
                new string[] { "ShieldGenerator",   "OnHoverAddFuel" },
                new string[] { "Turret",            "GetHoverText" },
            };
            foreach (string[] sm in hoverStructures)
            {
                MethodInfo m = GameAccess.FindMethod(AccessTools.TypeByName(sm[0]), sm[1]);
                // Only parameterless methods that return text are patched
                if (m != null && m.ReturnType == typeof(string) && m.GetParameters().Length == 0) yield return m;
            }
        }

        private static void Postfix(Component __instance, ref string __result, MethodBase __originalMethod)
        {
            try
            {
                DeviceState st = DeviceSystem.Get(__instance);
                // Only player-placed pieces get lines, and an empty hover stays empty.
                if (st == null || st.Piece == null || !st.Piece.IsPlacedByPlayer()) return;
                if (string.IsNullOrEmpty(__result)) return;
                if (st.Def.ShowTime != null && st.Def.ShowTime.Value)
                    // the fuel switch's hover gets no time line
                    if (__originalMethod == null || __originalMethod.Name != "OnHoverFuelSwitch")
                        __result += DeviceSystem.TimeLines(st);
                if (st.Def.Enabled.Value) __result += PieceConfig.HoverLines(st.NView);
            }
            catch { }
        }
    }
}
