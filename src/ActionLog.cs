/*
 * Records an opt-in, time-limited log of player actions for a game mod and writes it into a text
 * report. A console command toggles recording into a fixed ring of one-line, timestamped entries.
 * While recording, Harmony hooks report inventory changes, items on the ground, piece refunds and
 * crafting, each with the methods that called them. All log state sits in ActionLog behind one
 * lock, and Put is only called with that lock held. Start clears the ring before it enables the
 * hooks; Stop, leaving the world or the 15-minute timeout disables them again, and Append copies
 * the ring out oldest-first.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL {

    internal static class ActionLog {
        internal const string Command = "ultimateqol_log";
        /// <summary>
        /// Ring capacity: once 400 lines are stored, each new line overwrites the oldest and is
        /// counted in _dropped.
        /// </summary>
        private const int MaxLines = 400;
        /// <summary>
        /// Put cuts stamped lines to MaxLine - 8 = 192 characters, so a collapsed line with a
        /// suffix such as " (x99)" still stays under 200.
        /// </summary>
        private const int MaxLine = 200;
        // Safety net: a log left on stops recording by itself.
        private const double AutoOffSeconds = 15 * 60;
        // A busy burst would flood the ring within seconds and erase what matters;
        // past this rate extra lines are only counted.
        private const int MaxPerSecond = 20;

        private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        /// <summary>
        /// Guards the ring and every counter below; Put relies on its callers holding it.
        /// </summary>
        static readonly object Gate = new object();
        static readonly string[] Ring = new string[MaxLines];
        /// <summary>
        /// Monotonic seconds since type initialisation; both the auto-off timeout and the
        /// one-second rate window measure against it rather than wall-clock time.
        /// </summary>
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// _next is the slot the next new line goes into, _count is the number of stored lines (at
        /// most MaxLines), and _dropped is the number of lines overwritten.
        /// </summary>
        static int _next;
        static int _count;
        static int _dropped;
        /// <summary>
        /// Read without the lock for a cheap early exit in Add and Allow; Add checks it again once
        /// it holds the lock.
        /// </summary>
        static bool _on;
        static double _startedAt;
        static DateTime _startedUtc;
        /// <summary>
        /// Repeat collapse state: the unstamped text of the last line, its stamped form, its slot
        /// (-1 when there is none yet) and how many extra times it came in.
        /// </summary>
        static string _lastText;
        static string _lastBase;
        static int _lastSlot = -1;
        static int _repeat;
        /// <summary>
        /// Rate window: when the current second began, how many lines it has allowed, and how many
        /// it refused.
        /// </summary>
        static double _winStart;
        static int _winCount;
        static int _skipped;

        internal static bool On { get { return _on; } }

        /// <summary>
        /// Writes "area | text" unless the log is off; the first call after 15 minutes writes a
        /// stop line instead and switches recording off.
        /// </summary>
        internal static void Add(string area, string text) {
            if (!_on) return;
            bool stopped = false;
            try {
                double now = Clock.Elapsed.TotalSeconds;
                lock (Gate) {
                    // Stop may have switched recording off between the unlocked check and taking
                    // the lock.
                    if (!_on) return;
                    // Example: started at Clock 100 s, a call at 1001 s gives 901 > 900, so this
                    // call ends the log.
                    if (now - _startedAt > AutoOffSeconds) {
                        _on = false;
                        stopped = true;
                        Put("log | stopped by itself after 15 minutes");
                    } else Put(area + " | " + text);
                }
            } catch { }
            // Hooks are removed after the lock is released and the stop line is already in the
            // ring.
            if (stopped) ActionLogHooks.Disable();
        }

        /// <summary>
        /// Fixed one-second window: with 25 calls in one second the first 20 return true and 5 are
        /// counted. The next call after the second is over writes "5 more lines skipped" and opens
        /// a new window. The craft and hammer lines do not go through here, so they are never
        /// limited.
        /// </summary>
        internal static bool Allow() {
            if (!_on) return false;
            lock (Gate) {
                double now = Clock.Elapsed.TotalSeconds;
                if (now - _winStart >= 1) {
                    if (_skipped > 0) {
                        Put("log | " + _skipped + " more lines skipped (too many at once)");
                        _skipped = 0;
                    }
                    _winStart = now;
                    _winCount = 0;
                }
                if (_winCount >= MaxPerSecond) { _skipped++; return false; }
                _winCount++;
                return true;
            }
        }

        // One event per line. Repeats in a row collapse into "(xN)".
        private static void Put(string text) {
            // Line breaks become spaces, so each event stays on exactly one report line.
            text = (text ?? "").Replace('\n', ' ').Replace('\r', ' ');
            // Repeats are matched on the unstamped text, so a new timestamp does not stop
            // collapsing. A third identical event gives _repeat 2 and rewrites the same slot as
            // "... (x3)". It keeps the first timestamp and leaves _count unchanged.
            if (_lastSlot >= 0 && string.Equals(text, _lastText, StringComparison.Ordinal)) {
                _repeat++;
                Ring[_lastSlot] = _lastBase + " (x" + (_repeat + 1) + ")";
                return;
            }
            string stamped = DateTime.UtcNow.ToString("HH:mm:ss.f", CI) + " " + text;
            if (stamped.Length > MaxLine - 8) stamped = stamped.Substring(0, MaxLine - 8);
            _lastText = text;
            _lastBase = stamped;
            // Remembered so a following repeat can rewrite this slot in place.
            _lastSlot = _next;
            _repeat = 0;
            Ring[_next] = stamped;
            _next = (_next + 1) % MaxLines;
            // Once the ring is full, the slot just written held the oldest line, so that loss is
            // counted.
            if (_count < MaxLines) _count++;
            else _dropped++;
        }

        /// <summary>
        /// Formats an item as "name qQuality xStack". It prefers the prefab name and falls back to
        /// the shared name, then "?", and gives "none" for null.
        /// </summary>
        internal static string Item(ItemDrop.ItemData it) {
            if (it == null) return "none";
            try {
                string name = it.m_dropPrefab != null ? it.m_dropPrefab.name :
                    (it.m_shared != null ? it.m_shared.m_name : "?");
                return name + " q" + it.m_quality + " x" + it.m_stack;
            } catch { return "?"; }
        }

        /// <summary>
        /// The first argument picks the mode: "on"/"start" or "off"/"stop". Anything else,
        /// including no argument, flips the current state.
        /// </summary>
        internal static void Run(Terminal.ConsoleEventArgs args) {
            Terminal ctx = args != null ? args.Context : null;
            string m = args != null && args.Length > 1 ? args[1].ToLowerInvariant() : "";
            bool turnOn;
            if (m == "on" || m == "start") turnOn = true;
            else if (m == "off" || m == "stop") turnOn = false;
            else turnOn = !_on;
            if (turnOn) ActionLog.Start(ctx);
            else ActionLog.Stop(ctx);
        }

        /// <summary>
        /// Always clears the ring and counters, even when recording is already on, so "on" during a
        /// recording drops the earlier lines. Enable then reports "already on" and leaves the hooks
        /// as they are.
        /// </summary>
        private static void Start(Terminal ctx) {
            lock (Gate) {
                for (int i = 0; i < MaxLines; i++) Ring[i] = null;
                _next = 0; _count = 0; _dropped = 0;
                _lastSlot = -1; _lastText = null; _lastBase = null; _repeat = 0;
                _skipped = 0; _winCount = 0;
                _startedAt = Clock.Elapsed.TotalSeconds;
                _startedUtc = DateTime.UtcNow;
                _on = true;
            }
            // With no ZNet instance the log was started outside a world. Otherwise the line names
            // the role and, for a client, whether the server reported the mod and its version.
            string where = "main menu";
            try {
                ZNet z = ZNet.instance;
                if (z != null)
                    where = z.IsDedicated() ? "dedicated server" :
                        (z.IsServer() ? "hosting" :
                         "client of a server (server mod " +
                         (ConfigSync.ServerHasMod ? (string.IsNullOrEmpty(ConfigSync.ServerVersion) ? "yes" : ConfigSync.ServerVersion) : "NO") + ")");
            } catch { }
            // The first two lines record the context and Enable's result, such as "6 installed, 1
            // not possible".
            Add("log", "started | mod " + Plugin.Version + " | " + where);
            Add("log", "hooks: " + ActionLogHooks.Enable());
            if (ctx != null) ctx.AddString(Translation.T("alog_on"));
        }

        /// <summary>
        /// A null console means the world-leave patch called it, which the stop line says. The
        /// count is read under the lock, and hooks are disabled even if the log was already off.
        /// </summary>
        internal static void Stop(Terminal ctx) {
            int count;
            lock (Gate) {
                if (_on) {
                    _on = false;
                    Put(ctx != null ? "log | stopped" : "log | stopped (left the world)");
                }
                count = _count;
            }
            ActionLogHooks.Disable();
            if (ctx != null) ctx.AddString(Translation.T("alog_off", count.ToString(CI)));
        }

        /// <summary>
        /// Appends nothing when the ring is empty. Otherwise it writes a header with state, start
        /// time, line count, dropped lines and hook stats, then the lines oldest-first.
        /// </summary>
        internal static void Append(System.Text.StringBuilder b) {
            lock (Gate) {
                if (_count == 0) return;
                b.Append("---- ACTION LOG (").Append(_on ? "recording" : "stopped")
                 .Append(", started ").Append(_startedUtc.ToString("HH:mm", CI)).Append(" UTC, ")
                 .Append(_count).Append(" lines");
                if (_dropped > 0) b.Append(", ").Append(_dropped).Append(" older lines dropped");
                b.Append(") ----\n");
                b.Append("hooks ").Append(ActionLogHooks.Stats()).Append('\n');
                // When full, the oldest line sits at _next. Example: after 450 new lines _next is
                // 50, so slots 50..399 come out first, then 0..49.
                int start = _count < MaxLines ? 0 : _next;
                for (int i = 0; i < _count; i++) b.Append(Ring[(start + i) % MaxLines]).Append('\n');
            }
        }
    }

    // Harmony hooks that exist only while the log records: inventory changes, items
    // destroyed, dropped or created on the ground, and refunds of dismantled pieces.
    // Every line carries the calling methods.
    internal static class ActionLogHooks {
        internal const string OwnerId = "Cynotix.UltimateQOL.ActionLog";

        private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        static Harmony _harmony;
        /// <summary>
        /// Hook calls that passed their own filters, counted before any rate limit; Enable resets
        /// it along with the error fields.
        /// </summary>
        static int _seen;
        static int _errors;
        static string _lastError = "";

        internal static string Stats() {
            return "called " + _seen + " times, " + _errors + " errors" +
                   (_errors > 0 ? " (last: " + _lastError + ")" : "");
        }

        /// <summary>
        /// Keeps only the latest error type and message, cut to 100 characters for the stats line.
        /// </summary>
        private static void Fail(Exception ex) {
            _errors++;
            try {
                _lastError = ex.GetType().Name + ": " + ex.Message;
                if (_lastError.Length > 100) _lastError = _lastError.Substring(0, 100);
            } catch { }
        }

        /// <summary>
        /// Patches every declared Inventory method named RemoveItem, RemoveOneItem or AddItem,
        /// covering all overloads, plus five single targets. Each Patch call sits in its own try,
        /// so one failure only raises the "not possible" count. The outer catch only catches
        /// failures outside those per-target tries.
        /// </summary>
        internal static string Enable() {
            if (_harmony != null) return "already on";
            int ok = 0, no = 0;
            _seen = 0; _errors = 0; _lastError = "";
            try {
                // A separate Harmony id, so UnpatchAll(Id) removes only these hooks and leaves the
                // mod's other patches in place.
                _harmony = new Harmony(OwnerId);
                // One prefix serves every overload, because InvPrefix reads the arguments through
                // __args and __originalMethod rather than typed parameters.
                var pre = new HarmonyMethod(AccessTools.Method(typeof(ActionLogHooks), "InvPrefix"));
                foreach (var m in AccessTools.GetDeclaredMethods(typeof(Inventory))) {
                    // Generic and abstract methods are skipped and not counted either way.
                    if (m == null || m.IsGenericMethod || m.IsAbstract) continue;
                    if (m.Name != "RemoveItem" && m.Name != "RemoveOneItem" && m.Name != "AddItem") continue;
                    try { _harmony.Patch(m, prefix: pre); ok++; } catch { no++; }
                }
                try {
                    _harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Destroy", new Type[]{typeof(GameObject)}),
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(ActionLogHooks), "DestroyPrefix")));
                    ok++;
                } catch { no++; }
                try {
                    _harmony.Patch(AccessTools.Method(typeof(ItemDrop), "DropItem", null),
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(ActionLogHooks), "DropPrefix")));
                    ok++;
                } catch { no++; }
                try {
                    _harmony.Patch(AccessTools.Method(typeof(ItemDrop), "OnCreateNew", new Type[]{typeof(ItemDrop), typeof(bool)}),
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(ActionLogHooks), "CreatePrefix")));
                    ok++;
                } catch { no++; }
                try {
                    _harmony.Patch(AccessTools.Method(typeof(Piece), "DropResources", null),
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(ActionLogHooks), "RefundPrefix")));
                    ok++;
                } catch { no++; }
                try {
                    _harmony.Patch(AccessTools.Method(typeof(Player), "RemovePiece", null),
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(ActionLogHooks), "RemovePostfix")));
                    ok++;
                } catch { no++; }
            } catch (Exception ex) { return "failed: " + ex.Message; }
            return ok + " installed" + (no > 0 ? ", " + no + " not possible" : "");
        }

        internal static void Disable() {
            // _harmony is cleared before unpatching, so Enable can run again even if UnpatchAll throws,
            // and a second Disable does nothing.
            Harmony h = _harmony; _harmony = null;
            if (h == null) return;
            try { h.UnpatchAll(h.Id); } catch { }
        }

        /// <summary>
        /// Looked up once when the type initialises; either may be null, and both are checked
        /// before use.
        /// </summary>
        private static readonly MethodInfo FreeBuildKeyM = AccessTools.Method(typeof(Piece), "FreeBuildKey");
        private static readonly FieldInfo LootBoxF = AccessTools.Field(typeof(Piece), "m_destroyedLootPrefab");

        /// <summary>
        /// True only when the inventory is the local player's, compared by reference.
        /// </summary>
        private static bool Own(Inventory inv) {
            Player lp = Player.m_localPlayer;
            return lp != null && ReferenceEquals(inv, lp.GetInventory());
        }

        private static void InvPrefix(Inventory __instance, MethodBase __originalMethod, object[] __args) {
            try {
                if (!ActionLog.On || __instance == null || __originalMethod == null) return;
                // Counted before the AddItem filter and the rate limit, so Stats also includes
                // calls that wrote no line.
                _seen++;
                bool own = Own(__instance);
                // Additions to other inventories are skipped; removals from them still show.
                if (!own && __originalMethod.Name == "AddItem") return;
                if (!ActionLog.Allow()) return;
                ActionLog.Add("inv", __originalMethod.Name + " " +
                    (own ? "own inventory" : "inventory " + __instance.GetName()) +
                    " | " + Describe(__args) + " | by " + Caller());
            } catch (Exception ex) { Fail(ex); }
        }

        /// <summary>
        /// Only destroyed objects with an ItemDrop and item data are logged or counted; every other
        /// destroy passes silently.
        /// </summary>
        private static void DestroyPrefix(GameObject __0) {
            try {
                if (!ActionLog.On || __0 == null) return;
                ItemDrop drop = __0.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null) return;
                _seen++;
                if (!ActionLog.Allow()) return;
                // Only x and z, rounded to whole units, go into the line; height is left out.
                Vector3 p = __0.transform.position;
                ActionLog.Add("ground", "destroy " + ActionLog.Item(drop.m_itemData) +
                    " at " + Mathf.RoundToInt(p.x) + "," + Mathf.RoundToInt(p.z) +
                    " | by " + Caller());
            } catch (Exception ex) { Fail(ex); }
        }

        /// <summary>
        /// Reads the arguments by position: item, amount, then position. It needs at least three,
        /// and a non-Vector3 third argument gives 0,0.
        /// </summary>
        private static void DropPrefix(object[] __args) {
            try {
                if (!ActionLog.On || __args == null || __args.Length < 3) return;
                _seen++;
                if (!ActionLog.Allow()) return;
                ItemDrop.ItemData it = __args[0] as ItemDrop.ItemData;
                Vector3 p = __args[2] is Vector3 ? (Vector3)__args[2] : Vector3.zero;
                ActionLog.Add("ground", "drop " + ActionLog.Item(it) + " amount " + Convert.ToString(__args[1]) +
                    " at " + Mathf.RoundToInt(p.x) + "," + Mathf.RoundToInt(p.z) +
                    " | by " + Caller());
            } catch (Exception ex) { Fail(ex); }
        }

        /// <summary>
        /// Runs before the refund, so the line shows the piece's listed resources and settings as
        /// they were at that moment.
        /// </summary>
        private static void RefundPrefix(Piece __instance) {
            try {
                if (!ActionLog.On || __instance == null) return;
                _seen++;
                if (!ActionLog.Allow()) return;
                var sb = new System.Text.StringBuilder(160);
                sb.Append("refund of ").Append(__instance.name)
                  .Append(" | placed by a player ").Append(__instance.IsPlacedByPlayer())
                  .Append(" | gives back: ");
                int shown = 0;
                if (__instance.m_resources != null) {
                    for (int i = 0; i < __instance.m_resources.Length; i++) {
                        var r = __instance.m_resources[i];
                        if (r == null || r.m_resItem == null) continue;
                        // The post-increment adds a separator before every entry except the first
                        // one shown.
                        if (shown++ > 0) sb.Append(", ");
                        sb.Append(r.m_resItem.name).Append(' ').Append(r.GetAmount(0))
                          .Append(r.m_recover ? "" : " (does not come back)");
                    }
                }
                if (shown == 0) sb.Append("nothing listed");
                // The world setting is only named when the reflected call returns a GlobalKeys
                // value; otherwise it shows "?" and counts as off.
                string key = "?"; bool freeOn = false;
                try {
                    object k = FreeBuildKeyM != null ? FreeBuildKeyM.Invoke(__instance, null) : null;
                    if (k is GlobalKeys) {
                        key = k.ToString();
                        freeOn = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey((GlobalKeys)k);
                    }
                } catch { }
                sb.Append(" | world setting ").Append(key)
                  .Append(freeOn ? " IS ON: the game gives nothing back" : " is off");
                // Notes the loot box when the piece's destroyed-loot field holds a value; reading
                // errors are ignored.
                try { if (LootBoxF != null && LootBoxF.GetValue(__instance) != null)
                    sb.Append(" | materials go into a loot box"); } catch { }
                ActionLog.Add("piece", sb.ToString() + " | by " + Caller());
            } catch (Exception ex) { Fail(ex); }
        }

        private static void CreatePrefix(ItemDrop __0) {
            try {
                if (!ActionLog.On || __0 == null || __0.m_itemData == null) return;
                _seen++;
                if (!ActionLog.Allow()) return;
                Vector3 p = __0.transform.position;
                ActionLog.Add("ground", "new item " + ActionLog.Item(__0.m_itemData) +
                    " at " + Mathf.RoundToInt(p.x) + "," + Mathf.RoundToInt(p.z) +
                    " | by " + Caller());
            } catch (Exception ex) { Fail(ex); }
        }

        /// <summary>
        /// A postfix, so it can report the hammer's result. It does not call Allow, so these lines
        /// bypass the rate limit.
        /// </summary>
        private static void RemovePostfix(bool __result) {
            try {
                if (!ActionLog.On) return;
                _seen++;
                ActionLog.Add("piece", "dismantle with the hammer: " + (__result ? "done" : "refused"));
            } catch (Exception ex) { Fail(ex); }
        }

        /// <summary>
        /// Joins the arguments with ", ", skipping nulls. Items use ActionLog.Item, Vector2i prints
        /// as "(x,y)" and the rest uses invariant-culture text. Example: an item and a grid slot
        /// give "Wood q1 x10, (2,3)".
        /// </summary>
        private static string Describe(object[] args) {
            if (args == null || args.Length == 0) return "";
            var sb = new System.Text.StringBuilder(80);
            for (int i = 0; i < args.Length; i++) {
                object a = args[i];
                if (a == null) continue;
                if (sb.Length > 0) sb.Append(", ");
                var it = a as ItemDrop.ItemData;
                if (it != null) sb.Append(ActionLog.Item(it));
                else if (a is Vector2i) { var v = (Vector2i)a; sb.Append('(').Append(v.x).Append(',').Append(v.y).Append(')'); }
                else sb.Append(Convert.ToString(a, CI));
            }
            return sb.ToString();
        }

        // Up to three methods up the stack, skipping Inventory, HarmonyLib, MonoMod,
        // System and dynamic (DMD) frames so the interesting caller shows first.
        private static string Caller() {
            try {
                // Skipping two frames leaves out Caller and the hook that called it. At most 16
                // frames are examined, so a deep chain of skipped frames can give fewer than three
                // names or "unknown".
                StackTrace st = new StackTrace(2, false);
                var sb = new System.Text.StringBuilder(120);
                int put = 0;
                int n = Math.Min(st.FrameCount, 16);
                for (int i = 0; i < n && put < 3; i++) {
                    MethodBase m = st.GetFrame(i).GetMethod();
                    Type t = m != null ? m.DeclaringType : null;
                    if (t == null) continue;
                    string ns = t.FullName ?? t.Name;
                    if (t == typeof(Inventory) || ns.StartsWith("HarmonyLib", StringComparison.Ordinal) || ns.StartsWith("MonoMod", StringComparison.Ordinal) ||
                        ns.StartsWith("System.", StringComparison.Ordinal) || ns.StartsWith("DMD", StringComparison.Ordinal) || m.Name.StartsWith("DMD<", StringComparison.Ordinal)) continue;
                    string an = "?";
                    try { an = t.Assembly.GetName().Name; } catch { }
                    if (put > 0) sb.Append(" < ");
                    // Each kept frame prints as Type.Method[assembly], joined with " < " from
                    // nearest to farthest.
                    sb.Append(t.Name).Append('.').Append(m.Name).Append('[').Append(an).Append(']');
                    put++;
                }
                return put > 0 ? sb.ToString() : "unknown";
            } catch { return "unknown"; }
        }

    }

    // Leaving the world stops the log.
    [HarmonyPatch(typeof(Game), "OnDestroy")]
    internal static class ActionLogStopPatch {
        /// <summary>
        /// Passing no console makes Stop write "stopped (left the world)"; any exception is
        /// swallowed.
        /// </summary>
        private static void Postfix() { try { ActionLog.Stop(null); } catch { } }
    }

    /// <summary>
    /// The prefix logs the selected recipe, station and cost before crafting. For an upgrade it
    /// keeps the item so the postfix can log it again afterwards.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class ActionLogCraftPatch {
        /// <summary>
        /// Field accessors built once; Make returns null when the field is not found or the
        /// accessor cannot be built.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, Recipe> RecipeRef = Make<Recipe>("m_craftRecipe");
        // A missing field gives a null ref instead of breaking the patch.
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> UpgradeRef = Make<ItemDrop.ItemData>("m_craftUpgradeItem");
        private static AccessTools.FieldRef<InventoryGui, T> Make<T>(string name) {
            try { return AccessTools.Field(typeof(InventoryGui), name) != null
                    ? AccessTools.FieldRefAccess<InventoryGui, T>(name) : null; } catch { return null; }
        }
        /// <summary>
        /// Passes the upgrade item from Prefix to Postfix of the same call; Prefix clears it first
        /// so a stale item is never logged.
        /// </summary>
        private static ItemDrop.ItemData _upgrading;
        private static void Prefix(InventoryGui __instance, Player __0) {
            _upgrading = null;
            if (!ActionLog.On) return;
            try {
                Recipe r = RecipeRef != null ? RecipeRef(__instance) : null;
                ItemDrop.ItemData up = UpgradeRef != null ? UpgradeRef(__instance) : null;
                // Without a usable recipe only one line is written and the cost line is skipped.
                if (r == null || r.m_item == null || r.m_item.m_itemData == null || r.m_item.m_itemData.m_shared == null) {
                    ActionLog.Add("craft", "pressed with no recipe selected"); return;
                }
                _upgrading = up;
                // Target quality: upgrading a q2 item gives level 3, which also selects the
                // required station level and the cost amounts; a new item uses 1.
                int level = up != null ? up.m_quality + 1 : 1;
                CraftingStation st = __0 != null ? __0.GetCurrentCraftingStation() : null;
                var sb = new System.Text.StringBuilder(160);
                sb.Append(up != null ? "UPGRADE " + ActionLog.Item(up) + " to q" + level : "MAKE " + r.m_item.name)
                  .Append(" | recipe enabled ").Append(r.m_enabled)
                  .Append(" | item max level ").Append(r.m_item.m_itemData.m_shared.m_maxQuality)
                  .Append(" | station ").Append(st != null ? st.m_name + " lvl " + st.GetLevel(true) : "none")
                  .Append(" needs lvl ").Append(r.GetRequiredStationLevel(level))
                  .Append(" | mod recipe: ")
                  .Append(MegingjordLevels.IsRecipe(r) ? "Megingjord" : WisplightLevels.IsRecipe(r) ? "Wisplight" : "no");
                ActionLog.Add("craft", sb.ToString());
                Inventory inv = __0 != null ? __0.GetInventory() : null;
                var cost = new System.Text.StringBuilder(160);
                cost.Append("cost").Append(r.m_requireOnlyOneIngredient ? " (any one of)" : "").Append(": ");
                if (r.m_resources != null) {
                    for (int i = 0; i < r.m_resources.Length; i++) {
                        Piece.Requirement req = r.m_resources[i];
                        if (req == null || req.m_resItem == null || req.m_resItem.m_itemData == null ||
                            req.m_resItem.m_itemData.m_shared == null) continue;
                        // Counted in the player's inventory by shared name, with -1 when there is
                        // no player. It prints as have/need, for example "Wood 5/10".
                        int have = inv != null ? inv.CountItems(req.m_resItem.m_itemData.m_shared.m_name, -1, true) : -1;
                        if (i > 0) cost.Append(", ");
                        cost.Append(req.m_resItem.name).Append(' ').Append(have).Append('/').Append(req.GetAmount(level));
                    }
                }
                ActionLog.Add("craft", cost.ToString());
            } catch (Exception ex) { ActionLog.Add("craft", "log failed: " + ex.Message); }
        }
        /// <summary>
        /// Logs only for upgrades; if the log stopped in between, the saved item is simply dropped.
        /// </summary>
        private static void Postfix() {
            if (_upgrading == null) return;
            if (!ActionLog.On) { _upgrading = null; return; }
            // Cleared before Add, so a failure while writing cannot leave the item for a later
            // craft.
            var it = _upgrading; _upgrading = null;
            ActionLog.Add("craft", "after: " + ActionLog.Item(it));
        }
    }
}
