using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // ==================================================================
    //  Deposit feedback.
    // ==================================================================
    //  Two things show where items just went:
    //
    //  * the chest itself pulses for a moment (DepositPulse), and
    //  * above the player a "-N  Item" list counts up what went in, for a
    //    few seconds after the last deposit. Several fast deposits STACK
    //    into one list ("-5  Wood, -2  Resin").
    internal static class DepositFeedback
    {
        internal const string RpcName = "Cynotix.UQ.DepositFx";

        /// <summary>How long the on-player list stays after the last
        /// deposit; deposits within it add to the same list.</summary>
        internal const float Duration = 3.64f;

        private static float _listUntil;
        private static GUIStyle _itemStyle;
        private static GUIStyle _shadowStyle;
        private static GUIStyle _redStyle;

        private static bool Visible
        {
            // This is false on a dedicated server, which has no screen to draw on.
            get { return Cfg.DepositFeedback != null && Cfg.DepositFeedback.Value && ZNet.instance != null && !ZNet.instance.IsDedicated(); }
        }

        /// <summary>Local player who made the deposit: flashes the chest they
        /// used and refreshes their own count.</summary>
        internal static void Flash(Container chest, string itemName, int count)
        {
            if (!Visible || chest == null) return;
            FlashChest(chest, itemName, count);
            float now = Time.unscaledTime;
            // Once the window has run out the list starts over. Inside the window counts add to
            // the same entry, for example -3 then -2 Wood shows -5 Wood.
            if (now > _listUntil) { OutNames.Clear(); OutCounts.Clear(); }
            _listUntil = now + Duration;
            int slot = OutNames.IndexOf(itemName);
            if (slot >= 0) OutCounts[slot] += count;
            else { OutNames.Add(itemName); OutCounts.Add(count); }
        }

        /// <summary>Anyone's deposit: just the chest lights up, since another
        /// player's cumulative count is not this player's to keep.</summary>
        internal static void FlashChest(Container chest, string itemName, int count)
        {
            if (!Visible || chest == null) return;
            var pulse = chest.GetComponent<DepositPulse>();
            if (pulse == null) pulse = chest.gameObject.AddComponent<DepositPulse>();
            pulse.StartPulse(itemName, count);
        }

        // ---- other players -------------------------------------------------

        internal static void Broadcast(Container chest, string itemName, int count)
        {
            try
            {
                if (chest == null || Cfg.DepositFeedback == null || !Cfg.DepositFeedback.Value) return;
                if (ZRoutedRpc.instance == null) return;
                var nview = chest.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid()) return;
                var pkg = new ZPackage();
                pkg.Write(nview.GetZDO().m_uid);
                pkg.Write(itemName);
                pkg.Write(count);
                // Target 0 is a broadcast to every peer. Receivers accept it only when it comes
                // from the server.
                ZRoutedRpc.instance.InvokeRoutedRPC(0, RpcName, new object[] { pkg });
            }
            catch (Exception ex) { Plugin.Warn("Deposit effect: " + ex.Message); }
        }

        internal static void OnBroadcast(long sender, ZPackage pkg)
        {
            try
            {
                if (!Visible || pkg == null || ZNetScene.instance == null) return;
                if (!ServerAuth.FromServer(sender)) return;
                var uid = pkg.ReadZDOID();
                var itemName = pkg.ReadString();
                var count = pkg.ReadInt();
                // Negative or zero counts, null names and names over 64 characters are dropped.
                if (count <= 0 || itemName == null || itemName.Length > 64) return;
                var go = ZNetScene.instance.FindInstance(uid);
                var chest = go != null ? go.GetComponent<Container>() : null;
                // Only lights up for those close enough to look at it.
                if (chest != null && PlayerIsLookingAt(chest.transform.position)) FlashChest(chest, itemName, count);
            }
            catch (Exception ex) { Plugin.Warn("Deposit effect received: " + ex.Message); }
        }

        private static bool PlayerIsLookingAt(Vector3 point)
        {
            var player = Player.m_localPlayer;
            var cam = Utils.GetMainCamera();
            if (player == null || cam == null) return false;
            // The player must be within 10 m (100 is the squared distance). The dot product of
            // 0.92 is roughly a 23° cone around the camera's forward.
            if ((player.transform.position - point).sqrMagnitude > 100f) return false;
            var to = (point + Vector3.up * 0.5f) - cam.transform.position;
            // A point almost at the camera has no usable direction, so it counts as seen.
            if (to.sqrMagnitude < 0.01f) return true;
            return Vector3.Dot(cam.transform.forward, to.normalized) >= 0.92f;
        }

        // A bold label over a black-shadow twin a pixel away.
        private static GUIStyle Style(bool shadow)
        {
            if (_itemStyle == null)
            {
                _itemStyle = new GUIStyle(GUI.skin.label);
                _itemStyle.alignment = TextAnchor.MiddleCenter;
                _itemStyle.fontStyle = FontStyle.Bold;
                _itemStyle.fontSize = 15;
                _itemStyle.normal.textColor = new Color(0.56f, 1f, 0.52f);
                _shadowStyle = new GUIStyle(_itemStyle);
                _shadowStyle.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
            }
            return shadow ? _shadowStyle : _itemStyle;
        }

        internal static void Line(float cx, float y, string text, Color tint, bool red = false)
        {
            var rect = new Rect(cx - 130f, y, 260f, 22f);
            GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), text, Style(true));
            var prev = GUI.color;
            GUI.color = tint;
            GUIStyle style = Style(false);
            if (red)
            {
                if (_redStyle == null) { _redStyle = new GUIStyle(style); _redStyle.normal.textColor = new Color(1f, 0.34f, 0.3f); }
                style = _redStyle;
            }
            GUI.Label(rect, text, style);
            GUI.color = prev;
        }

        internal static string Localized(string item)
        {
            try { return GameAccess.Localize(item); } catch { return item; }
        }

        private static readonly List<string> OutNames = new List<string>(8);
        private static readonly List<int> OutCounts = new List<int>(8);

        internal static void DrawItem()
        {
            // Drawn only on Repaint. IMGUI calls OnGUI for layout and input events too, and
            // drawing then would paint the list several times.
            if (Event.current.type != EventType.Repaint || Time.unscaledTime > _listUntil || Player.m_localPlayer == null) return;
            if (OutNames.Count == 0) return;
            var cam = Utils.GetMainCamera();
            if (cam == null) return;
            var head = cam.WorldToScreenPoint(Player.m_localPlayer.transform.position + Vector3.up * 2.6f);
            if (head.z <= 0) return; // behind the camera
            // Fades out over the last 0.6 s.
            float keep = Mathf.Clamp01((_listUntil - Time.unscaledTime) / 0.6f);
            var tint = new Color(1f, 1f, 1f, keep);
            // Only the first eight items are drawn, although the lists can hold more.
            int shown = Mathf.Min(OutNames.Count, 8);
            // Stacked above the head, the first item on top.
            float y = Screen.height - head.y - 22f * shown;
            for (int i = 0; i < shown; i++)
                Line(head.x, y + 22f * i, "-" + OutCounts[i] + " " + Localized(OutNames[i]), tint, true);
        }
    }

}
