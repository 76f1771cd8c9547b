using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Server-wide death notifications ("X died", "X was slain by ..."), one line per death.
    /// The victim's own client reports its death with the cause taken from its last hit; the server
    /// resolves the sender's real player name (guard against spoofing), rate-limits per sender and
    /// broadcasts the line. Every client shows it as a notification.
    /// </summary>
    internal static class DeathNotice
    {
        private const string RpcReport = "UQOL_DeathReport";    // victim peer -> server: cause (+killer name)
        private const string RpcShow = "UQOL_DeathShow";        // server -> peers: who died, cause text
        private const int MaxText = 64;                         // cap per string (name / killer name)

        // Cause kinds (ints, written on the wire).
        internal const int Died = 0;
        internal const int KilledBy = 1;    // {name}, {by}
        internal const int Fall = 2;
        internal const int Drowned = 3;
        internal const int Burned = 4;
        internal const int Froze = 5;
        internal const int Poison = 6;
        internal const int Smoke = 7;
        internal const int Lava = 8;
        internal const int Crushed = 9;
        internal const int EdgeOfWorld = 10; // past the World's Edge

        private static ZRoutedRpc _registeredOn;
        private static Sprite _icon;
        private static bool _iconTried;

        /// <summary>
        /// This is false while the config entry isn't bound yet.
        /// </summary>
        internal static bool On { get { return Cfg.DeathMessages != null && Cfg.DeathMessages.Value; } }

        /// <summary>RPCs must be registered on both ends before any remote RPC arrives -- re-registered
        /// for each new ZRoutedRpc instance.</summary>
        internal static void EnsureRegistered()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Each instance is registered once. A repeated Awake on the same instance does
            // nothing.
            if (rpc == null || rpc == _registeredOn) return;
            _registeredOn = rpc;
            // Sender ids and timestamps from an earlier session are dropped with the old RPC
            // instance.
            LastReport.Clear();     // fresh server session
            rpc.Register<ZPackage>(RpcReport, OnReport);
            rpc.Register<ZPackage>(RpcShow, OnShow);
        }

        // ---- reporting (dying player's client) ----

        internal static void ReportLocalDeath(Player p, HitData hit)
        {
            if (!On || p == null || ZRoutedRpc.instance == null || ZNet.instance == null) return;
            int cause = Died;
            string killerName = "";
            if (hit != null)
            {
                Character attacker = null;
                try { attacker = hit.GetAttacker(); } catch { }
                // A self-inflicted hit has no outside killer, so the cause falls back to the hit
                // type.
                if (attacker != null && attacker != p)
                {
                    cause = KilledBy;
                    Player ap = attacker as Player;
                    // A creature's m_name may be a $-key. Receivers localize it in TextOf.
                    killerName = ap != null ? ap.GetPlayerName() : attacker.m_name;
                }
                else
                    cause = CauseOf(hit.m_hitType);
            }

            ZPackage pkg = new ZPackage();
            pkg.Write(cause);
            // The client cleans before sending to keep the package small. The server still cleans
            // again.
            pkg.Write(Clean(killerName));

            if (ZNet.instance.IsServer())
            {
                // client host: nothing to send to ourselves -- handle it like an incoming report
                pkg.SetPos(0);
                // Using our own session id makes OnReport take the local player's name.
                OnReport(ZDOMan.GetSessionID(), pkg);
                return;
            }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcReport, new object[] { pkg });
        }

        /// <summary>Maps the hit type of a death without an attacker to a cause kind; anything else
        /// is a plain death.</summary>
        private static int CauseOf(HitData.HitType t)
        {
            switch (t)
            {
                case HitData.HitType.Fall: return Fall;
                case HitData.HitType.Drowning:
                case HitData.HitType.Water: return Drowned;
                case HitData.HitType.Burning:
                case HitData.HitType.CinderFire:
                case (HitData.HitType)23: return Burned;
                case HitData.HitType.Freezing: return Froze;
                case HitData.HitType.Poisoned: return Poison;
                case HitData.HitType.Smoke: return Smoke;
                case HitData.HitType.AshlandsOcean:
                case (HitData.HitType)22: return Lava;
                case HitData.HitType.Impact:
                case HitData.HitType.Cart:
                case HitData.HitType.Tree:
                case HitData.HitType.Structural:
                case HitData.HitType.Stalagtite:
                case (HitData.HitType)24: return Crushed;
                case HitData.HitType.EdgeOfWorld: return EdgeOfWorld;
                default: return Died;
            }
        }

        private static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Angle brackets are removed so a name can't open or close rich-text tags inside the
            // coloured notice. Newlines become spaces to keep one line. For example, "a<b>c\n"
            // becomes "abc", and anything past 64 chars is cut.
            s = s.Replace("<", "").Replace(">", "").Replace("\n", " ").Trim();
            return s.Length <= MaxText ? s : s.Substring(0, MaxText);
        }

        // ---- server side ----

        private static void OnReport(long sender, ZPackage pkg)
        {
            try
            {
                ZNet net = ZNet.instance;
                if (!On || net == null || !net.IsServer() || pkg == null) return;

                // who (spoof guard): the real sender's character name
                string name = null;
                // The name comes from the sender's session, never from the payload, so a client
                // can only announce its own character.
                if (sender == ZDOMan.GetSessionID())
                {
                    Player lp = Player.m_localPlayer;       // server's own player died (host client)
                    name = lp != null ? lp.GetPlayerName() : null;
                }
                else
                {
                    ZNetPeer peer = net.GetPeer(sender);
                    name = peer != null ? peer.m_playerName : null;
                }
                if (string.IsNullOrEmpty(name)) return;

                // rate limit per sender
                float now = Time.unscaledTime;
                float last;
                // A report within 5 s of the last accepted one from the same sender is dropped and
                // does not restart the window. For example, accepted at 100.0, dropped at 103.0,
                // accepted at 105.0.
                if (LastReport.TryGetValue(sender, out last) && now - last < 5f) return;
                // Past 256 entries the whole map is emptied, which also resets the windows of
                // recent senders.
                if (LastReport.Count > 256) LastReport.Clear();       // tidy leftovers
                LastReport[sender] = now;

                // Out-of-range causes are clamped rather than rejected: 99 becomes EdgeOfWorld and
                // -3 becomes Died.
                int cause = Mathf.Clamp(pkg.ReadInt(), 0, EdgeOfWorld);
                string by = Clean(pkg.ReadString());
                // A kill report without a killer name would render an empty name, so it becomes a
                // plain death.
                if (cause == KilledBy && by.Length == 0) cause = Died;   // attacker unknown: plain died

                ZPackage show = new ZPackage();
                show.Write(Clean(name));
                show.Write(cause);
                show.Write(by);
                // Target 0 addresses every peer. On the host, OnShow accepts it because the sender
                // is its own session id.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcShow, new object[] { show });
            }
            catch (Exception ex) { Plugin.Warn("Death message: " + ex.Message); }
        }

        private static readonly Dictionary<long, float> LastReport = new Dictionary<long, float>();

        // ---- client side ----

        private static void OnShow(long sender, ZPackage pkg)
        {
            try
            {
                if (!On || pkg == null || ZNet.instance == null || ZRoutedRpc.instance == null) return;
                // Only the server sends death notices; ignore any other sender.
                if (ZNet.instance.IsServer())
                {
                    // Only notices from the server are shown, whether it is this process or the
                    // remote server peer.
                    if (sender != ZDOMan.GetSessionID()) return;
                }
                else
                {
                    ZNetPeer sp = ZNet.instance.GetServerPeer();
                    if (sp == null || sender != sp.m_uid) return;
                }
                // A process with no local player, such as a dedicated server, shows nothing.
                if (Player.m_localPlayer == null) return;

                // Fields are cleaned again on receipt because the bytes come off the wire.
                string name = Clean(pkg.ReadString());
                int cause = Mathf.Clamp(pkg.ReadInt(), 0, EdgeOfWorld);
                string by = Clean(pkg.ReadString());
                if (name.Length == 0) return;

                string text = TextOf(name, cause, by);
                Sprite icon = Icon();
                if (Cfg.LeftSideNotifications != null && Cfg.LeftSideNotifications.Value)
                    NoticeQueue.Add(text, 0, icon);
                else if (MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text, 0, icon, false, true);
            }
            catch (Exception ex) { Plugin.Warn("Death message: " + ex.Message); }
        }

        private static string TextOf(string name, int cause, string by)
        {
            string who = "<color=#FFC34D>" + name + "</color>";
            switch (cause)
            {
                case KilledBy:
                {
                    // attacker names may be $-keys -- localize those
                    string n = by.StartsWith("$", System.StringComparison.Ordinal) ? GameAccess.Localize(by) : by;
                    return Translation.T("dm_killed_by", who, "<color=#FF8A6A>" + n + "</color>");
                }
                case Fall: return Translation.T("dm_fall", who);
                case Drowned: return Translation.T("dm_drowned", who);
                case Burned: return Translation.T("dm_burned", who);
                case Froze: return Translation.T("dm_froze", who);
                case Poison: return Translation.T("dm_poison", who);
                case Smoke: return Translation.T("dm_smoke", who);
                case Lava: return Translation.T("dm_lava", who);
                case Crushed: return Translation.T("dm_crushed", who);
                case EdgeOfWorld: return Translation.T("dm_edge", who);
                default: return Translation.T("dm_died", who);
            }
        }

        private static Sprite Icon()
        {
            if (_icon != null || _iconTried) return _icon;
            // Without a minimap, the lookup is put off so a later notice can try again.
            if (Minimap.instance == null) return null;      // retry later
            // After one attempt the result is kept, even if null. Notices then show without an
            // icon.
            _iconTried = true;
            try
            {
                MethodInfo m = AccessTools.Method(typeof(Minimap), "GetSprite", new[] { typeof(Minimap.PinType) });
                if (m != null) _icon = m.Invoke(Minimap.instance, new object[] { Minimap.PinType.Death }) as Sprite;   // Death pin icon
            }
            catch { }
            return _icon;
        }
    }

    /// <summary>After the game's ZNet.Awake, make sure the notice RPCs are registered on this instance.</summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class DeathNoticeNetAwake
    {
        private static void Postfix()
        {
            try { DeathNotice.EnsureRegistered(); }
            catch (Exception ex) { Plugin.Warn("Death message registration failed: " + ex.Message); }
        }
    }

    /// <summary>Report every local player death before the game's handler runs.</summary>
    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class DeathNoticeOnDeath
    {
        /// <summary>
        /// This is null if the field can't be resolved. Deaths are then reported as plain "died".
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, HitData> LastHit = SafeRef();

        private static AccessTools.FieldRef<Character, HitData> SafeRef()
        {
            try { return AccessTools.FieldRefAccess<Character, HitData>("m_lastHit"); }
            catch { return null; }
        }

        private static void Prefix(Player __instance)
        {
            try
            {
                // Only the local player reports, so each death is sent once, by the victim's own
                // client.
                if (!DeathNotice.On || __instance == null || (object)__instance != (object)Player.m_localPlayer) return;
                DeathNotice.ReportLocalDeath(__instance, LastHit != null ? LastHit(__instance) : null);
            }
            catch { }
        }
    }
}
