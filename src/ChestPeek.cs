using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

// Hover a chest to see what's inside.
//
// The chest's hover text gets extra lines listing the stored items, summed by
// localized name. Nothing is shown unless the local player may open the chest: the
// ward check comes first, then the game's own Container.CheckAccess, resolved by
// reflection. The list is read off the chest's own inventory, so there is no
// network traffic.
namespace UltimateQOL;

internal static class ChestPeek
{
    /// <summary>
    /// A chest with more than this many kinds lists MaxLines - 1 of them and a "more" line; at
    /// exactly eight kinds all eight are listed.
    /// </summary>
    private const int MaxLines = 8;

    // Container.CheckAccess(long), or null when it can't be resolved
    private static readonly Func<Container, long, bool> CanOpen = MakeAccess();

    // The list of what's in a chest is built once and kept. The chest's ZDO
    // revision is re-read every time the tooltip is drawn, and the list is redone
    // if that number has moved. If the revision can't be read, a half-second's
    // reuse is the floor instead.
    private sealed class Entry
    {
        // the chest's ZNetView, looked up once per entry
        internal ZNetView View;
        /// <summary>
        /// uint.MaxValue stands for "no revision read", which also tells the cache to use its
        /// half-second timer instead.
        /// </summary>
        internal uint Rev;
        /// <summary>
        /// Time.time of the last build; starting at -99 keeps the timer from reusing anything on
        /// the first draw.
        /// </summary>
        internal float At;
        internal string Text;
        /// <summary>
        /// Distinct names found, counting ones with no sprite, so it can be larger than
        /// Icons.Count.
        /// </summary>
        internal int Kinds;
        // distinct items for the icon strip, at most MaxIcons of them
        internal readonly List<IconCount> Icons = new List<IconCount>(MaxIcons);
    }

    // The icon strip holds at most this many cells.
    internal const int MaxIcons = 12;

    // Reused for every build instead of a fresh dictionary per chest.
    private static readonly Dictionary<int, Entry> Cache = new Dictionary<int, Entry>();
    /// <summary>
    /// Keyed by localized name, so items whose names translate the same are merged into one line.
    /// </summary>
    private static readonly Dictionary<string, int> Sum = new Dictionary<string, int>();
    private static readonly Dictionary<string, Sprite> Icon = new Dictionary<string, Sprite>();
    private static readonly List<KeyValuePair<string, int>> Sorted = new List<KeyValuePair<string, int>>();

    internal static bool On
    {
        get { return Cfg.ChestPeek != null && Cfg.ChestPeek.Value; }
    }

    internal static bool IconsOn
    {
        get { return On && Cfg.ChestPeekIcons != null && Cfg.ChestPeekIcons.Value; }
    }

    // set from the Container.GetHoverText patch while icons are on: feeds the HUD
    // strip. HoveredAt is the last time the game drew a hover for this chest - if
    // the pointer leaves, GetHoverText stops firing and the mark ages out.
    private static Container _hovered;
    private static float _hoveredAt;

    internal static Container Hovered
    {
        get { return _hovered; }
    }

    internal static float HoveredAt
    {
        get { return _hoveredAt; }
    }

    internal static void MarkHovered(Container c)
    {
        _hovered = c;
        _hoveredAt = Time.time;
    }

    // The cached icon list for this chest, or null if it has none yet. `kinds` is
    // the number of distinct items, which feeds the "+N" cell.
    internal static List<IconCount> IconsFor(Container c, out int kinds)
    {
        kinds = 0;
        if (c == null) return null;
        Entry e;
        // No entry exists until Lines has built one for this chest, so the strip stays empty until
        // then.
        if (!Cache.TryGetValue(c.GetInstanceID(), out e)) return null;
        kinds = e.Kinds;
        return e.Icons;
    }

    // Container.CheckAccess(long), resolved by name. null = no such method, and the
    // check is then skipped.
    private static Func<Container, long, bool> MakeAccess()
    {
        try
        {
            MethodInfo m = AccessTools.Method(typeof(Container), "CheckAccess",
                new Type[] { typeof(long) });
            return m != null
                ? AccessTools.MethodDelegate<Func<Container, long, bool>>(m)
                : null;
        }
        catch { return null; }
    }

    // Returns the lines to append, or null for "say nothing".
    internal static string Lines(Container c)
    {
        Player p = Player.m_localPlayer;
        if (p == null || c == null) return null;

        // no access, no peek
        if (!PrivateArea.CheckAccess(c.transform.position, 0f, false, false)) return null;
        // If CanOpen can't be resolved, only the ward check guards the peek.
        if (CanOpen != null && !CanOpen(c, p.GetPlayerID())) return null;

        int id = c.GetInstanceID();
        Entry e;
        if (!Cache.TryGetValue(id, out e))
        {
            // The whole cache is dropped at once. Entries come back one at a time as chests are
            // hovered again.
            if (Cache.Count > 256) Cache.Clear(); // bounds long sessions
            // Together, the MaxValue revision and the old time make sure the first lookup builds
            // the list.
            e = new Entry { View = c.GetComponent<ZNetView>(), Rev = uint.MaxValue, At = -99f };
            Cache[id] = e;
        }

        // Don't ask a chest for its revision once its ZNetView is no longer valid.
        var zdo = e.View != null && e.View.IsValid() ? e.View.GetZDO() : null;
        float now = Time.time;
        // When the revision can be read, only that number is compared and time plays no part. A
        // null Text always forces a rebuild.
        if ((zdo != null ? zdo.DataRevision == e.Rev : now - e.At < 0.5f) && e.Text != null)
            return e.Text;
        // The stamp is written before Build, so a Build that throws isn't retried until the
        // revision moves or half a second passes.
        e.Rev = zdo != null ? zdo.DataRevision : uint.MaxValue;
        e.At = now;

        Build(c.GetInventory(), e);
        return e.Text;
    }

    // Sums the chest's items by localized name, fills the icon list and builds the
    // text. The dictionaries are reused between builds.
    private static void Build(Inventory inv, Entry e)
    {
        e.Icons.Clear();
        e.Kinds = 0;
        // An empty string, unlike null, means access is allowed but there is nothing to add.
        if (inv == null) { e.Text = ""; return; }
        List<ItemDrop.ItemData> items = inv.GetAllItems();
        if (items.Count == 0) { e.Text = ""; return; }

        Sum.Clear();
        Icon.Clear();
        for (int i = 0; i < items.Count; i++)
        {
            ItemDrop.ItemData it = items[i];
            if (it == null || it.m_shared == null) continue;

            string name = GameAccess.Localize(it.m_shared.m_name);
            int have;
            Sum.TryGetValue(name, out have);
            // A stack of zero or less still counts as one item.
            Sum[name] = have + Mathf.Max(1, it.m_stack);

            if (!Icon.ContainsKey(name))
            {
                Sprite s = null;
                // A name whose GetIcon throws is stored with a null sprite, so it isn't tried
                // again in this build.
                try { s = it.GetIcon(); } catch { }
                Icon[name] = s;
            }
        }

        // The first icon per name wins. Sorted by count descending, then by name.
        Sorted.Clear();
        foreach (KeyValuePair<string, int> kv in Sum) Sorted.Add(kv);
        // Ties are ordered by ordinal name so the order doesn't change between builds.
        Sorted.Sort((a, b) => b.Value == a.Value ? string.CompareOrdinal(a.Key, b.Key) : b.Value.CompareTo(a.Value));
        e.Kinds = Sorted.Count;

        // the top items by count; a sprite that can't be resolved is left out
        for (int i = 0; i < Sorted.Count && e.Icons.Count < MaxIcons; i++)
        {
            Sprite s;
            Icon.TryGetValue(Sorted[i].Key, out s);
            if (s == null) continue;
            e.Icons.Add(new IconCount { Icon = s, Count = Sorted[i].Value });
        }

        // The leading newline sets the list apart from the game's label with one blank line.
        var sb = new StringBuilder("\n");
        // With 10 kinds, 7 are listed and peek_more gets 3. With 5 kinds, all 5 are listed.
        int n = Sorted.Count > MaxLines ? MaxLines - 1 : Sorted.Count; // leave room for "+ more"
        for (int i = 0; i < n; i++)
        {
            sb.Append('\n').Append(Sorted[i].Key)
              .Append(" <color=orange>x")
              .Append(Sorted[i].Value.ToString(CultureInfo.InvariantCulture))
              .Append("</color>");
        }
        if (n < Sorted.Count)
            sb.Append("\n<color=#a0a0a0>").Append(Translation.T("peek_more", Sorted.Count - n)).Append("</color>");

        e.Text = sb.ToString();
    }

    internal static void Forget(Container c)
    {
        if (c != null) Cache.Remove(c.GetInstanceID());
    }

    // One count per distinct item a chest holds - what the HUD strip draws its cells
    // and stack counts from.
    internal struct IconCount
    {
        internal Sprite Icon;
        internal int Count;
    }
}
