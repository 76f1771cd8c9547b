using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Scheduled restart of a dedicated server. The times are stored in UTC as "HH:mm, HH:mm" and
    // the panel shows them in the admin's own time. Before each time the players are warned in chat
    // at the chosen minutes; in the last minute a message shows in the middle of the screen, a
    // countdown at the bottom, and new connections are refused. At the time the world is saved, the
    // characters are flushed, the players are disconnected and the server quits. The one restart
    // stored in RsSkip (yyyyMMddHHmm, UTC) is left out.
    internal static class ServerRestart
    {
        internal const string RpcName = "Cynotix.UQ.Restart";
        private const string StampFormat = "yyyyMMddHHmm";
        /// <summary>Message kinds sent to the players.</summary>
        private const int MsgWarn = 0, MsgLastMinute = 1, MsgCancelled = 2, MsgNow = 3;
        private const int Idle = 0, LastMinute = 1, Saving = 2;
        /// <summary>Longest wait for the characters to be saved before the players are disconnected.</summary>
        private const float SaveWaitSeconds = 20f;

        private static ZRoutedRpc _registeredOn;
        private static ZNet _session;
        private static int _phase;
        private static DateTime _target;
        /// <summary>The smallest warning minute already sent for the current target.</summary>
        private static int _warned = int.MaxValue;
        private static float _nextCheck;
        private static float _giveUpAt;
        private static string _parsedText;
        private static List<int> _parsed = new List<int>();

        /// <summary>A restart is under way (its last minute or later).</summary>
        internal static bool Busy { get { return _phase != Idle; } }

        internal static void EnsureRegistered()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == _registeredOn) { return; }
            _registeredOn = rpc;
            rpc.Register<ZPackage>(RpcName, OnMessage);
        }

        // ---------------------------------------------------------------- server side

        internal static void Tick()
        {
            ZNet net = ZNet.instance;
            // Dedicated servers only; clients get the messages.
            if (net == null || !net.IsServer() || !net.IsDedicated()) { return; }
            if (!ReferenceEquals(net, _session))
            {
                _session = net;
                _phase = Idle;
                _target = DateTime.MinValue;
                _warned = int.MaxValue;
                _nextCheck = 0f;
            }
            // Once a second is enough for a schedule in minutes, except while the save is awaited.
            if (_phase < Saving && Time.unscaledTime < _nextCheck) { return; }
            _nextCheck = Time.unscaledTime + 1f;
            Step(net, DateTime.UtcNow);
        }

        private static void Step(ZNet net, DateTime now)
        {
            if (_phase == Saving) { Finish(net); return; }
            if (_phase == LastMinute && now >= _target) { Begin(net); return; }
            DateTime next;
            bool has = Next(now, true, out next);
            if (_phase == LastMinute && (!has || next != _target))
            {
                // Cancelled from the panel, or the times changed, during the last minute.
                _phase = Idle;
                Send(MsgCancelled, 0);
                Plugin.Log("Scheduled restart cancelled.");
            }
            if (!has) { _target = DateTime.MinValue; return; }
            if (next != _target) { _target = next; _warned = int.MaxValue; }
            double left = (next - now).TotalSeconds;
            int mark = Mark(left);
            if (mark < _warned)
            {
                // The minutes really left: a server started 20 minutes before says 20, not 30.
                _warned = mark;
                Send(MsgWarn, Mathf.Max(1, Mathf.CeilToInt((float)(left / 60d))));
            }
            if (left <= 60d && _phase == Idle)
            {
                _phase = LastMinute;
                Send(MsgLastMinute, Mathf.Max(1, Mathf.CeilToInt((float)left)));
                Plugin.Log("Scheduled restart in " + Mathf.CeilToInt((float)left) + " s; new connections are refused.");
            }
        }

        /// <summary>The smallest chosen warning minute that has come, or int.MaxValue.</summary>
        private static int Mark(double left)
        {
            int[] minutes = { 1, 5, 15, 30, 60 };
            BoolSetting[] on = { Cfg.RsWarn1, Cfg.RsWarn5, Cfg.RsWarn15, Cfg.RsWarn30, Cfg.RsWarn60 };
            for (int i = 0; i < minutes.Length; i++)
            {
                if (on[i] != null && on[i].Value && left <= minutes[i] * 60d) { return minutes[i]; }
            }
            return int.MaxValue;
        }

        // The time has come: the world is saved and each remote character is flushed before the
        // players are disconnected.
        private static void Begin(ZNet net)
        {
            _phase = Saving;
            _giveUpAt = Time.unscaledTime + SaveWaitSeconds;
            Send(MsgNow, 0);
            Plugin.Log("Scheduled restart: saving the world and disconnecting the players.");
            try { net.Save(true); }
            catch (Exception ex) { Plugin.Warn("Scheduled restart save: " + ex.Message); }
            List<ZNetPeer> peers = net.GetPeers();
            for (int i = 0; i < peers.Count; i++)
            {
                try { CdServer.FlushBeforeKick(peers[i]); }
                catch (Exception ex) { Plugin.Warn("Scheduled restart character save: " + ex.Message); }
            }
        }

        private static void Finish(ZNet net)
        {
            List<ZNetPeer> peers = new List<ZNetPeer>(net.GetPeers());
            bool saved = true;
            for (int i = 0; i < peers.Count; i++) { saved &= CdServer.KickMayProceed(peers[i]); }
            // A character save that never answers keeps the server up for at most 20 s.
            if (!saved && Time.unscaledTime < _giveUpAt) { return; }
            for (int i = 0; i < peers.Count; i++)
            {
                try { net.Disconnect(peers[i]); }
                catch (Exception ex) { Plugin.Warn("Scheduled restart disconnect: " + ex.Message); }
            }
            Plugin.Log("Scheduled restart: shutting down.");
            // The game closes now, or once the last character saves are written; nothing is left to do.
            _phase = Idle;
            Application.Quit();
        }

        private static void Send(int kind, int value)
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) { return; }
            EnsureRegistered();
            ZPackage pkg = new ZPackage();
            pkg.Write(kind);
            pkg.Write(value);
            rpc.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, pkg);
        }

        // ---------------------------------------------------------------- client side

        private static void OnMessage(long sender, ZPackage pkg)
        {
            if (pkg == null || !ServerAuth.FromServer(sender)) { return; }
            try
            {
                int kind = pkg.ReadInt();
                int value = pkg.ReadInt();
                switch (kind)
                {
                    case MsgWarn:
                        Chat(Translation.T("rs_msg_warn", value));
                        break;
                    case MsgLastMinute:
                        GameAccess.Center(Translation.T("rs_msg_last"));
                        Countdown.Start(value);
                        break;
                    case MsgCancelled:
                        Countdown.Stop();
                        Chat(Translation.T("rs_msg_cancelled"));
                        break;
                    case MsgNow:
                        Countdown.Stop();
                        GameAccess.Center(Translation.T("rs_msg_now"));
                        break;
                }
            }
            catch (Exception ex) { Plugin.Warn("Restart message: " + ex.Message); }
        }

        private static void Chat(string text)
        {
            if (global::Chat.instance != null) { global::Chat.instance.AddString(text); }
        }

        // ---------------------------------------------------------------- schedule and panel

        /// <summary>
        /// The minutes of the day in a list of "HH:mm" times, sorted, each once. Entries that are
        /// not a time are left out: "5:00, 17:30, x" gives 300 and 1050.
        /// </summary>
        private static List<int> Parse(string text)
        {
            List<int> list = new List<int>();
            if (string.IsNullOrEmpty(text)) { return list; }
            string[] parts = text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                string[] hm = parts[i].Split(':');
                int h, m;
                if (hm.Length != 2 || !int.TryParse(hm[0], NumberStyles.None, CultureInfo.InvariantCulture, out h)
                    || !int.TryParse(hm[1], NumberStyles.None, CultureInfo.InvariantCulture, out m)) { continue; }
                if (h > 23 || m > 59 || hm[1].Length != 2) { continue; }
                int minute = h * 60 + m;
                if (!list.Contains(minute)) { list.Add(minute); }
            }
            list.Sort();
            return list;
        }

        private static List<int> StoredTimes()
        {
            string text = Cfg.RsTimes != null ? Cfg.RsTimes.Value : "";
            if (!string.Equals(text, _parsedText, StringComparison.Ordinal))
            {
                _parsedText = text;
                _parsed = Parse(text);
            }
            return _parsed;
        }

        private static string Format(List<int> minutes)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < minutes.Count; i++)
            {
                if (i > 0) { sb.Append(", "); }
                sb.Append((minutes[i] / 60).ToString("00", CultureInfo.InvariantCulture)).Append(':')
                  .Append((minutes[i] % 60).ToString("00", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Shifts each time of day by the offset, around the clock. Today's offset of the local time
        /// zone is used for every time.
        /// </summary>
        private static List<int> Shift(List<int> minutes, int offset)
        {
            List<int> list = new List<int>(minutes.Count);
            for (int i = 0; i < minutes.Count; i++)
            {
                int m = ((minutes[i] + offset) % 1440 + 1440) % 1440;
                if (!list.Contains(m)) { list.Add(m); }
            }
            list.Sort();
            return list;
        }

        private static int LocalOffset()
        {
            return (int)Math.Round(TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMinutes);
        }

        /// <summary>The stored UTC times as the admin's local times, for the panel's field.</summary>
        internal static string ToLocalText(string stored)
        {
            return Format(Shift(Parse(stored), LocalOffset()));
        }

        /// <summary>The local times typed in the panel, as UTC times to store. What is not a time is dropped.</summary>
        internal static string ToStoredText(string local)
        {
            return Format(Shift(Parse(local), -LocalOffset()));
        }

        /// <summary>What the field means: the stored UTC times and the admin's time zone.</summary>
        internal static string TimesExample()
        {
            List<int> times = StoredTimes();
            int offset = LocalOffset();
            string zone = "UTC" + (offset < 0 ? "-" : "+") + (Math.Abs(offset) / 60).ToString(CultureInfo.InvariantCulture)
                + (Math.Abs(offset) % 60 != 0 ? ":" + (Math.Abs(offset) % 60).ToString("00", CultureInfo.InvariantCulture) : "");
            if (times.Count == 0) { return Translation.T("rs_times_none", zone); }
            return Translation.T("rs_times_ex", Format(times), zone);
        }

        /// <summary>
        /// The first restart after now, in UTC. With skip, the one cancelled in RsSkip is passed
        /// over. False when no time is set.
        /// </summary>
        private static bool Next(DateTime now, bool skip, out DateTime next)
        {
            next = DateTime.MinValue;
            List<int> times = StoredTimes();
            if (times.Count == 0) { return false; }
            string skipped = skip && Cfg.RsSkip != null ? Cfg.RsSkip.Value : "";
            // Three days cover a single daily time whose next run is cancelled.
            for (int day = 0; day < 3; day++)
            {
                for (int i = 0; i < times.Count; i++)
                {
                    DateTime t = DateTime.SpecifyKind(now.Date, DateTimeKind.Utc).AddDays(day).AddMinutes(times[i]);
                    if (t <= now || t.ToString(StampFormat, CultureInfo.InvariantCulture) == skipped) { continue; }
                    next = t;
                    return true;
                }
            }
            return false;
        }

        /// <summary>True while RsSkip names the restart that comes next.</summary>
        internal static bool HasCancelled()
        {
            string skipped = Cfg.RsSkip != null ? Cfg.RsSkip.Value : "";
            DateTime next;
            if (string.IsNullOrEmpty(skipped) || !Next(DateTime.UtcNow, false, out next)) { return false; }
            return next.ToString(StampFormat, CultureInfo.InvariantCulture) == skipped;
        }

        /// <summary>
        /// The value the panel's button stores in RsSkip: the next restart, or empty to bring back
        /// the one cancelled.
        /// </summary>
        internal static string CancelValue()
        {
            DateTime next;
            if (HasCancelled() || !Next(DateTime.UtcNow, false, out next)) { return ""; }
            return next.ToString(StampFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>When the next restart comes, in local time, and how long until then.</summary>
        internal static string NextText()
        {
            DateTime now = DateTime.UtcNow;
            DateTime next;
            if (!Next(now, true, out next)) { return Translation.T("rs_next_none"); }
            string at = next.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
            string wait = AutomationSystem.Duration((float)(next - now).TotalSeconds);
            DateTime skipped;
            if (HasCancelled() && Next(now, false, out skipped))
                return Translation.T("rs_next_skipped", skipped.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture), at, wait);
            return Translation.T("rs_next_at", at, wait);
        }
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ServerRestartNetAwake
    {
        private static void Postfix()
        {
            try { ServerRestart.EnsureRegistered(); }
            catch (Exception ex) { Plugin.Warn("Restart message registration failed: " + ex.Message); }
        }
    }

    /// <summary>In the last minute before a restart new connections are refused.</summary>
    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    internal static class ServerRestartRefusePatch
    {
        private static bool Prefix(ZNet __instance, ZRpc rpc)
        {
            if (!ServerRestart.Busy || __instance == null || !__instance.IsServer() || rpc == null) { return true; }
            try { rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorFull); }
            catch { }
            return false;
        }
    }
}
