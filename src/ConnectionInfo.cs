/*
 * Reports how the current game session is hosted and which online backend it uses, as translated
 * text for display. Each query reads ZNet state on demand and falls back to Unknown if ZNet
 * throws. TopText joins the hosting and backend names into two labelled lines.
 */
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Read-only facts about the current session's hosting and online backend.
    internal static class ConnectionInfo
    {
        internal enum Hosting { Unknown, Local, Dedicated, Remote }
        internal enum Backend { Unknown, Steamworks, PlayFab, None }

        internal static Backend CurrentBackend()
        {
            try
            {
                // Outside a session no network backend is in use.
                if (ZNet.instance == null)
                    return Backend.None;
                // Any backend other than Steamworks or PlayFab maps to Unknown.
                switch (ZNet.m_onlineBackend)
                {
                    case OnlineBackendType.Steamworks:
                        return Backend.Steamworks;
                    case OnlineBackendType.PlayFab:
                        return Backend.PlayFab;
                    default:
                        return Backend.Unknown;
                }
            }
            catch
            {
                return Backend.Unknown;
            }
        }

        internal static Hosting CurrentHosting()
        {
            try
            {
                ZNet net = ZNet.instance;
                // Without a ZNet instance hosting is Unknown, while the backend query reports None
                // in the same case.
                if (net == null)
                    return Hosting.Unknown;
                // A client connected to another machine's server is Remote. Only a server
                // distinguishes dedicated from a listen host, which is Local.
                if (!net.IsServer())
                    return Hosting.Remote;
                return net.IsDedicated() ? Hosting.Dedicated : Hosting.Local;
            }
            catch
            {
                return Hosting.Unknown;
            }
        }

        internal static string HostingName(Hosting h)
        {
            switch (h)
            {
                case Hosting.Local: return Translation.T("cn_host_local");
                case Hosting.Dedicated: return Translation.T("cn_host_dedicated");
                case Hosting.Remote: return Translation.T("cn_host_remote");
            }
            return Translation.T("cn_unknown");
        }

        /// <summary>
        /// None and Unknown share the same text, so outside a session the backend reads as unknown.
        /// </summary>
        internal static string BackendName(Backend b)
        {
            switch (b)
            {
                case Backend.Steamworks: return Translation.T("cn_backend_steam");
                case Backend.PlayFab: return Translation.T("cn_backend_playfab");
            }
            return Translation.T("cn_unknown");
        }

        internal static string TopText()
        {
            // Result: hosting label, colon, hosting name, a newline, then the backend label and
            // name. Every word comes from the translation table.
            return Translation.T("cn_host_label") + ": " +
                HostingName(CurrentHosting()) + "\n" +
                Translation.T("cn_backend_label") + ": " +
                BackendName(CurrentBackend());
        }
    }
}
