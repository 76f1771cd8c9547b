/*
 * Turns a recorded disconnect into display text, and resets client management state when the
 * network session object is destroyed. DisconnectNotice holds one of two things: a kick or ban
 * with its server, sender, reason and time, or a mod-sync mismatch split into five entry lists.
 * Text renders either case through Translation keys, with optional emoji prefixes, and Section
 * writes one titled, counted block for each list. A Harmony postfix on ZNet.OnDestroy calls
 * Management.ResetClient.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal sealed class DisconnectNotice
    {
        internal int Kind;                 // 1 kick · 2 ban · 3 modsync
        internal string Server = "";
        internal string By = "";
        internal string Reason = "";
        internal DateTime When;
        internal readonly List<MgEntry> Missing = new List<MgEntry>();
        internal readonly List<MgEntry> Wrong = new List<MgEntry>();
        internal readonly List<MgEntry> Extra = new List<MgEntry>();
        internal readonly List<MgEntry> AdminOnly = new List<MgEntry>();
        internal readonly List<MgEntry> Patchers = new List<MgEntry>();

        /// <summary>
        /// For Kind 3, the title and the non-empty sections are followed by a blank line and the
        /// footer. Kind 2 renders as a ban, and every other Kind renders as a kick, including 1 and
        /// unknown values.
        /// </summary>
        internal string Text(bool emoji)
        {
            StringBuilder sb = new StringBuilder();
            // An empty server name shows as "?" in either title.
            string srv = string.IsNullOrEmpty(Server) ? "?" : Server;
            if (Kind == 3)
            {
                sb.AppendLine((emoji ? "❌ " : "") + Translation.T("dn_mods_title", srv));
                Section(sb, "dn_missing", Missing, emoji ? "📥 " : "");
                Section(sb, "dn_wrong", Wrong, emoji ? "🔄 " : "");
                Section(sb, "dn_extra", Extra, emoji ? "🗑\uFE0F " : "");
                Section(sb, "dn_admin_only", AdminOnly, emoji ? "🛡\uFE0F " : "");
                Section(sb, "dn_patchers", Patchers, emoji ? "🧩 " : "");
                sb.AppendLine();
                sb.Append(Translation.T("dn_mods_footer"));
            }
            else
            {
                sb.AppendLine((emoji ? (Kind == 2 ? "⛔ " : "⚠\uFE0F ") : "") + Translation.T(Kind == 2 ? "dn_banned" : "dn_kicked", srv));
                string by = Management.ResolveKey(By), reason = Management.ResolveKey(Reason);
                sb.AppendLine(Translation.T("dn_by") + " " + (string.IsNullOrEmpty(by) ? "?" : by));
                sb.AppendLine(Translation.T("dn_reason") + " " + (string.IsNullOrEmpty(reason) ? "-" : reason));
                // The invariant culture keeps the fixed day/month/year layout the same on every
                // system locale.
                sb.Append(Translation.T("dn_when") + " " + When.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        private static void Section(StringBuilder sb, string key, List<MgEntry> list, string icon)
        {
            // An empty list adds nothing, not even its blank separator line.
            if (list.Count == 0) return;
            sb.AppendLine();
            sb.AppendLine(icon + Translation.T(key) + " (" + list.Count + ")");
            for (int i = 0; i < list.Count; i++)
            {
                MgEntry e = list[i];
                // An entry without a name falls back to its Id.
                string name = string.IsNullOrEmpty(e.Name) ? e.Id : e.Name;
                // Version text gets a "v" before each side, so an Extra of "1.2 → 1.3" prints as "
                // v1.2 → v1.3".
                sb.AppendLine("• " + name + (!string.IsNullOrEmpty(e.Extra) ? "  v" + e.Extra.Replace(" → ", " → v") : ""));
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    internal static class ManagementSessionPatch
    {
        /// <summary>
        /// Runs after the network object is destroyed, so per-session management state does not
        /// carry into the next connection.
        /// </summary>
        private static void Postfix() { Management.ResetClient(); }
    }
}
