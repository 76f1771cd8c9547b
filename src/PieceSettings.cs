/*
 * Per-piece rules are an off switch, a set of disabled prefab names and per-prefab count limits,
 * kept as a compact text on the piece's ZDO. A client sends the serialized text through a ZNetView
 * RPC. Only the owner parses it, stores it again in normalized form, clears the status when the
 * piece is switched off, and wakes the stations and devices under the piece. Readers cache the
 * parse against the raw text, so a repeated read costs one string comparison. Hover text combines
 * a cached off flag, an integer status from the ZDO and the configured panel key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Parse returns the shared Default instance whenever nothing is set, so a caller that wants to
    /// change rules works on a Clone rather than on the parsed object.
    /// </summary>
    internal sealed class PieceSettings
    {
        internal const int MaxLimit = 1000;
        /// <summary>
        /// This caps each list at 64 names when parsing text. SetLimit itself does not enforce it.
        /// </summary>
        private const int MaxEntries = 64;

        internal bool Off;
        internal readonly HashSet<string> Disabled = new HashSet<string>(StringComparer.Ordinal);
        internal readonly Dictionary<string, int> Limits = new Dictionary<string, int>(StringComparer.Ordinal);

        internal static readonly PieceSettings Default = new PieceSettings();

        /// <summary>
        /// IsDefault also needs Off to be false, while HasRules ignores Off. A piece that is
        /// switched off with empty lists is therefore not default, but it has no rules.
        /// </summary>
        internal bool IsDefault { get { return !Off && Disabled.Count == 0 && Limits.Count == 0; } }
        internal bool HasRules { get { return Disabled.Count > 0 || Limits.Count > 0; } }

        internal bool Accepts(string prefab)
        {
            return prefab != null && !Disabled.Contains(prefab);
        }

        internal int Limit(string prefab)
        {
            int n;
            // A missing prefab yields 0, the same value that SetLimit removes and Parse drops.
            return prefab != null && Limits.TryGetValue(prefab, out n) ? n : 0;
        }

        internal PieceSettings Clone()
        {
            PieceSettings c = new PieceSettings();
            c.Off = Off;
            foreach (string d in Disabled) c.Disabled.Add(d);
            foreach (KeyValuePair<string, int> kv in Limits) c.Limits[kv.Key] = kv.Value;
            return c;
        }

        internal void SetLimit(string prefab, int value)
        {
            // Clamping comes first: 1500 is stored as 1000, and -5 or 0 removes the entry.
            value = Mathf.Clamp(value, 0, MaxLimit);
            if (value <= 0) Limits.Remove(prefab); else Limits[prefab] = value;
        }

        private static bool ValidName(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length > 80) return false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // These characters are the separators of the text form, and control characters are
                // refused too. A stored name can never split a field on the next parse.
                if (c == '|' || c == ',' || c == ':' || c == '=' || c < ' ') return false;
            }
            return true;
        }

        internal string Serialize()
        {
            // Default rules serialize to an empty string, which Parse maps back to Default.
            if (IsDefault) return "";
            StringBuilder sb = new StringBuilder(MaxEntries);
            // The leading "1" is the format version that Parse requires. For example, Off with
            // Disabled {a,b} and a limit c=5 gives "1|off|d=a,b|l=c:5", with names in set order.
            sb.Append('1');
            if (Off) sb.Append("|off");
            if (Disabled.Count > 0)
            {
                sb.Append("|d=");
                bool first = true;
                foreach (string n in Disabled)
                {
                    if (!first) sb.Append(',');
                    sb.Append(n);
                    first = false;
                }
            }
            if (Limits.Count > 0)
            {
                sb.Append("|l=");
                bool first = true;
                foreach (KeyValuePair<string, int> kv in Limits)
                {
                    if (!first) sb.Append(',');
                    // Invariant culture keeps the digits parseable on any locale.
                    sb.Append(kv.Key).Append(':').Append(kv.Value.ToString(CultureInfo.InvariantCulture));
                    first = false;
                }
            }
            return sb.ToString();
        }

        internal static PieceSettings Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return Default;
            PieceSettings p = new PieceSettings();
            try
            {
                string[] parts = text.Split('|');
                // Text without the version-1 header counts as no rules rather than as an error.
                if (parts.Length == 0 || parts[0] != "1") return Default;
                for (int i = 1; i < parts.Length; i++)
                {
                    string part = parts[i];
                    // Parts that match none of the prefixes are ignored.
                    if (part == "off") p.Off = true;
                    else if (part.StartsWith("d=", StringComparison.Ordinal))
                    {
                        // Invalid names are dropped silently, duplicates collapse in the set, and
                        // names past the 64th are ignored.
                        foreach (string name in part.Substring(2).Split(','))
                            if (ValidName(name) && p.Disabled.Count < MaxEntries) p.Disabled.Add(name);
                    }
                    else if (part.StartsWith("l=", StringComparison.Ordinal))
                    {
                        foreach (string entry in part.Substring(2).Split(','))
                        {
                            int idx = entry.LastIndexOf(':');
                            // A value of -1 means there is no colon, and 0 means an empty name;
                            // both entries are skipped.
                            if (idx <= 0) continue;
                            string name = entry.Substring(0, idx);
                            if (!ValidName(name) || p.Limits.Count >= MaxEntries) continue;
                            int amount;
                            if (!int.TryParse(entry.Substring(idx + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out amount)) continue;
                            // Zero and negative amounts are dropped and large ones are capped, so
                            // "c:5000" becomes 1000. A repeated name overwrites the earlier
                            // amount.
                            if (amount > 0) p.Limits[name] = Mathf.Min(amount, MaxLimit);
                        }
                    }
                }
            }
            catch { return Default; }
            // Text that parses to nothing collapses to the shared Default.
            return p.IsDefault ? Default : p;
        }
    }

    internal static class PieceConfig
    {
        internal const string RpcName = "Cynotix.UQ.PieceSet";
        /// <summary>
        /// Payloads longer than this are rejected in OnSet before any parsing.
        /// </summary>
        private const int MaxText = 4096;
        internal static readonly int KeyHash = "Cynotix.UQ.Piece".GetStableHashCode();
        /// <summary>
        /// HoverLines reads this status: 2 and 1 show warning lines, and any other value shows
        /// none.
        /// </summary>
        internal static readonly int StatusHash = "Cynotix.UQ.PieceLimit".GetStableHashCode();

        /// <summary>
        /// Returns the per-piece rules stored on the object, caching the parse against the stored text.
        /// </summary>
        internal static PieceSettings Read(ZNetView nv, ref string raw, ref PieceSettings cache)
        {
            ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (z == null) return PieceSettings.Default;
            string text = z.GetString(KeyHash, "");
            // The caller owns raw and cache. The cached object is returned only while the stored
            // text is unchanged, so a change made elsewhere triggers exactly one reparse.
            if (cache != null && string.Equals(text, raw, StringComparison.Ordinal)) return cache;
            raw = text;
            cache = PieceSettings.Parse(text);
            return cache;
        }

        internal static string RawOf(ZNetView nv)
        {
            ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            return z != null ? z.GetString(KeyHash, "") : "";
        }

        internal static int StatusOf(ZNetView nv)
        {
            ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            return z != null ? z.GetInt(StatusHash, 0) : 0;
        }

        internal static void SetStatus(ZDO zdo, int value)
        {
            if (zdo == null) return;
            // Repeated calls with an unchanged status leave the ZDO untouched.
            if (zdo.GetInt(StatusHash, 0) != value) zdo.Set(StatusHash, value);
        }

        internal static void RegisterRpc(ZNetView nv)
        {
            if (nv == null) return;
            try
            {
                // Unregistering first means that calling this again on the same view leaves a
                // single handler for the name.
                nv.Unregister(RpcName);
                nv.Register<string>(RpcName, (sender, text) => OnSet(nv, text));
            }
            catch (Exception ex) { Plugin.Warn("Piece panel message could not be registered: " + ex.Message); }
        }

        internal static void Send(ZNetView nv, PieceSettings p)
        {
            if (nv == null || !nv.IsValid() || p == null) return;
            // The message carries the whole rule set. OnSet replaces the stored text rather than
            // merging with it.
            nv.InvokeRPC(RpcName, p.Serialize());
        }

        private static void OnSet(ZNetView nv, string text)
        {
            try
            {
                // Non-owners ignore the message, so only the owner writes the rules.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                if (text == null || text.Length > MaxText) return;
                ZDO z = nv.GetZDO();
                PieceSettings p = PieceSettings.Parse(text);
                // Storing the re-serialized parse rather than the received text normalizes it.
                // Invalid names, extra entries and unknown parts are dropped, and text that parses
                // to no rules is stored as an empty string.
                z.Set(KeyHash, p.Serialize());
                // Switching a piece off clears its status, so the hover stops showing a limit
                // warning.
                if (p.Off) SetStatus(z, 0);
                Wake(nv.gameObject);
            }
            catch (Exception ex) { Plugin.Warn("Piece panel change failed: " + ex.Message); }
        }

        /// <summary>
        /// Wakes every station and device under the piece so a change to its rules is picked up at once.
        /// </summary>
        internal static void Wake(GameObject go)
        {
            if (go == null) return;
            StationState[] ss = go.GetComponentsInChildren<StationState>();
            for (int i = 0; i < ss.Length; i++) if (ss[i] != null) ss[i].Wake();
            DeviceState[] ds = go.GetComponentsInChildren<DeviceState>();
            for (int i = 0; i < ds.Length; i++) if (ds[i] != null) DeviceSystem.WakeNow(ds[i]);
        }

        /// <summary>
        /// How many pieces of the shared item the given containers hold.
        /// </summary>
        internal static int Count(List<Container> cs, string shared)
        {
            // An empty item name returns 0 without scanning, and null containers or missing
            // inventories add nothing.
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
        private static string _hoverRaw = "";
        private static bool _hoverOff;
        /// <summary>
        /// Starting at -10 makes the first UseKey call refresh at once.
        /// </summary>
        private static float _keysAt = -10f;

        internal static string ModifierLabel(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.LeftControl:
                case KeyCode.RightControl: return "Ctrl";
                case KeyCode.LeftShift:
                case KeyCode.RightShift: return "Shift";
                case KeyCode.LeftAlt:
                case KeyCode.RightAlt: return "Alt";
                // Other keys show their KeyCode name, so KeyCode.F gives "F".
                default: return k.ToString();
            }
        }

        internal static string UseKey()
        {
            // The localized use key is re-read at most every 3 seconds of unscaled time. A result
            // that still contains '$' was not translated, so "E" is used instead.
            if (Time.unscaledTime - _keysAt > 3f)
            {
                _keysAt = Time.unscaledTime;
                string u = GameAccess.Localize("$KEY_Use");
                _useKey = !string.IsNullOrEmpty(u) && u.IndexOf('$') < 0 ? u : "E";
            }
            return _useKey;
        }

        /// <summary>
        /// The piece's status line and the panel key hint, to be added to its hover text.
        /// </summary>
        internal static string HoverLines(ZNetView nv)
        {
            if (nv == null || !nv.IsValid()) return "";
            ZDO z = nv.GetZDO();
            string text = z.GetString(KeyHash, "");
            // _hoverRaw and _hoverOff form one cache shared by all pieces. Staying on one piece
            // parses once, while hovering alternately over pieces with different texts reparses on
            // every switch.
            if (!string.Equals(text, _hoverRaw, StringComparison.Ordinal))
            {
                _hoverRaw = text;
                _hoverOff = text.Length > 0 && PieceSettings.Parse(text).Off;
            }
            bool off = _hoverOff;

            string s = "";
            // The off state takes precedence, so no status line is shown while the piece is off.
            if (off) s += "\n<color=#FF7A66>" + Translation.T("pp_status_off") + "</color>";
            else
            {
                int status = z.GetInt(StatusHash, 0);
                if (status == 2) s += "\n<color=#FF7A66>" + Translation.T("pp_status_all") + "</color>";
                else if (status == 1) s += "\n<color=#FFB81A>" + Translation.T("pp_status_some") + "</color>";
            }
            KeyCode key = Cfg.PiecePanelKey != null ? Cfg.PiecePanelKey.Value : KeyCode.None;
            // The hint reads, for example, "[Ctrl + E] " followed by the translated text.
            if (key != KeyCode.None) s += "\n[<color=yellow><b>" + ModifierLabel(key) + " + " + UseKey() + "</b></color>] " + Translation.T("pp_hover");
            return s;
        }
    }
}
