/*
 * Plain data holders for a management panel: MgData carries a role, an admin-manage flag, the
 * server name, several lists of MgEntry rows and a list of log text, and each MgEntry row has a
 * role, an id, a name and an extra text field.
 */
using System.Collections.Generic;

namespace UltimateQOL
{
    internal sealed class MgEntry
    {
        internal int Role;
        /// <summary>
        /// Text fields start as empty strings rather than null, so readers can use them without
        /// null checks.
        /// </summary>
        internal string Id = "";
        internal string Name = "";
        internal string Extra = "";
    }

    /// <summary>One management panel's worth of server information, as it was received.</summary>
    internal sealed class MgData
    {
        internal int Role;
        internal bool AdminManage;
        internal string ServerName = "";
        /// <summary>
        /// Every list is a readonly reference created once, so refilling one means clearing and
        /// adding rather than assigning a new list.
        /// </summary>
        internal readonly List<MgEntry> Online = new List<MgEntry>();
        internal readonly List<MgEntry> Whitelist = new List<MgEntry>();
        internal readonly List<MgEntry> Admins = new List<MgEntry>();
        internal readonly List<MgEntry> Moderators = new List<MgEntry>();
        internal readonly List<MgEntry> Banned = new List<MgEntry>();
        internal readonly List<MgEntry> Recent = new List<MgEntry>();
        internal readonly List<MgEntry> Refused = new List<MgEntry>();
        internal readonly List<string> Log = new List<string>();
        internal readonly List<MgEntry> Mods = new List<MgEntry>();
        internal readonly List<MgEntry> Patchers = new List<MgEntry>();
    }
}
