/*
 * Right-clicking a piece in the open build menu pulls that piece's required materials from nearby
 * containers into the player's inventory. Two Harmony prefixes call Poll: one on the game's
 * right-click handler and one on the build menu's Update, which reads the mouse itself. A
 * per-frame guard lets only one of them act in a given frame. Pull queries the containers in
 * building range, takes each requirement up to the inventory's free space and reports the result
 * in a top-left message. A shortfall caused by a container claim is stored and pulled once more
 * about 1.8 seconds later, and that second attempt never schedules another.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL;

internal static class BuildPull
{
    /// <summary>
    /// Frame of the last handled click. Both patches can call Poll in the same frame, so the second
    /// call stops at the guard and returns false.
    /// </summary>
    private static int _handledFrame = -1;
    /// <summary>
    /// Starts at -10 so the first click is never caught by the 0.15 second debounce.
    /// </summary>
    private static float _lastAt = -10f;
    /// <summary>
    /// Scratch list shared by Prewarm and Pull. ContainerRegistry.Query fills it, and it is cleared
    /// after each use.
    /// </summary>
    private static readonly List<Container> Pool = new List<Container>(32);

    /// <summary>
    /// Menu visibility seen on the previous Poll, so Prewarm runs only when the menu goes from
    /// closed to open.
    /// </summary>
    private static bool _menuWasOpen;
    private static Piece _retryPiece;
    /// <summary>
    /// A negative value means no deferred pull is scheduled.
    /// </summary>
    private static float _retryAt = -1f;
    /// <summary>
    /// Amount still owed per shared item name for the deferred pull. Pull fills it when a draw
    /// falls short while a claim is pending.
    /// </summary>
    private static readonly Dictionary<string, int> RetryLeft =
        new Dictionary<string, int>(StringComparer.Ordinal);
    /// <summary>
    /// A null limit tells Pull to use each requirement's full amount.
    /// </summary>
    private static readonly Dictionary<string, int> NoLimit = null;

    /// <summary>
    /// AccessTools gives null when the field is not found, and HoveredPiece then skips that lookup.
    /// </summary>
    private static readonly FieldInfo HoveredButtonField =
        AccessTools.Field(typeof(BuildUi), "m_currentHoveredPieceButton");

    private static readonly FieldInfo HoveredPieceField =
        AccessTools.Field(typeof(Hud), "m_hoveredPiece");

    internal static bool On
    {
        get { return Cfg.BuildPullMaterials != null && Cfg.BuildPullMaterials.Value; }
    }

    /// <summary>
    /// Returns true when the click was taken, which makes the Hud patch skip the game's handler.
    /// With fromGameClick the mouse button is not read, because the game's handler was itself the
    /// click.
    /// </summary>
    internal static bool Poll(bool fromGameClick)
    {
        try
        {
            if (!On || _handledFrame == Time.frameCount) return false;

            Player player = Player.m_localPlayer;
            Hud hud = Hud.instance;
            bool menuOpen = player != null && hud != null && !player.IsDead() &&
                            Hud.IsPieceSelectionVisible();
            // Get the nearby chests ready the moment the build menu opens.
            if (menuOpen && !_menuWasOpen) Prewarm(player);
            _menuWasOpen = menuOpen;

            // The due check runs on every call, clicked or not. A deferred pull therefore fires on
            // the first Poll after its time.
            if (_retryAt >= 0f && Time.time >= _retryAt) Retry(player);

            if (!fromGameClick && !ZInput.GetMouseButtonDown(1)) return false;
            if (!menuOpen) return false;

            Piece piece = HoveredPiece(hud);
            if (piece == null) return false;

            // The frame is marked before the debounce, so a throttled click still blocks the
            // second patch in the same frame.
            _handledFrame = Time.frameCount;
            // A quick repeat click still counts as taken but pulls nothing. For example, clicks at
            // 10.00 s and 10.10 s give one pull, and the game's handler is skipped both times.
            if (Time.time - _lastAt < 0.15f) return true;
            _lastAt = Time.time;

            // A manual retrieve wins over a deferred remainder.
            _retryAt = -1f;
            _retryPiece = null;
            RetryLeft.Clear();
            Pull(player, piece, NoLimit, true);
            return true;
        }
        catch (Exception e)
        {
            Plugin.Warn("Right-click materials: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Tries the build-menu button under the cursor first, then the Hud's hovered piece. Any
    /// reflection error gives null.
    /// </summary>
    private static Piece HoveredPiece(Hud hud)
    {
        try
        {
            if (hud.m_buildUi != null && HoveredButtonField != null)
            {
                BuildUiPieceButton b = HoveredButtonField.GetValue(hud.m_buildUi) as BuildUiPieceButton;
                if (b != null && b.Piece != null) return b.Piece;
            }
            if (HoveredPieceField != null) return HoveredPieceField.GetValue(hud) as Piece;
        }
        catch { }
        return null;
    }

    private static void Say(Player player, string text)
    {
        player.Message(MessageHud.MessageType.TopLeft, text);
    }

    private static string Pretty(string shared)
    {
        return GameAccess.Localize(shared);
    }

    /// <summary>
    /// Readies each container in range as soon as the menu opens. Errors are ignored, and the pool
    /// is cleared either way.
    /// </summary>
    private static void Prewarm(Player player)
    {
        try
        {
            ContainerRegistry.Query(player.transform.position,
                Cfg.BuildingRange.Value, false, player.GetPlayerID(), Pool);
            for (int i = 0; i < Pool.Count; i++) ContainerRegistry.PlayerReady(Pool[i]);
        }
        catch { }
        Pool.Clear();
    }

    /// <summary>
    /// Clears the schedule first, so the deferred pull runs at most once. It gives up if the
    /// player, the piece or the remainder is gone.
    /// </summary>
    private static void Retry(Player player)
    {
        _retryAt = -1f;
        Piece piece = _retryPiece;
        _retryPiece = null;
        if (player == null || piece == null || RetryLeft.Count == 0) return;
        // If the menu has closed by then, nothing is pulled.
        if (!Hud.IsPieceSelectionVisible()) return;
        // A copy is passed because Pull writes new remainders into RetryLeft while it reads the
        // limits.
        Dictionary<string, int> only =
            new Dictionary<string, int>(RetryLeft, StringComparer.Ordinal);
        RetryLeft.Clear();
        // mayRetry is false, so any shortfall on this pass is reported instead of being deferred
        // again.
        Pull(player, piece, only, false);
    }

    private static void Pull(Player player, Piece piece, Dictionary<string, int> only, bool mayRetry)
    {
        string name = Pretty(piece.m_name);
        Piece.Requirement[] reqs = piece.m_resources;
        if (reqs == null || reqs.Length == 0)
        {
            Say(player, Translation.T("pull_free", name));
            return;
        }

        // Pull reads this flag after each requirement to choose between deferring and reporting.
        // Clearing it here keeps an earlier pull's value from carrying over.
        ContainerRegistry.PlayerClaimPending = false;

        ContainerRegistry.Query(player.transform.position,
            Cfg.BuildingRange.Value, false, player.GetPlayerID(), Pool);
        if (Pool.Count == 0)
        {
            Say(player, Translation.T("pull_nochest"));
            return;
        }

        Inventory inv = player.GetInventory();
        // With CraftKeepOne set, every container keeps one of each item.
        int keep = Cfg.CraftKeepOne != null && Cfg.CraftKeepOne.Value ? 1 : 0;

        List<string> got = new List<string>(4);
        List<string> lack = new List<string>(4);
        bool full = false;
        bool shortByDraw = false;
        for (int r = 0; r < reqs.Length; r++)
        {
            Piece.Requirement req = reqs[r];
            if (req == null || req.m_resItem == null) continue;

            ItemDrop.ItemData sample = req.m_resItem.m_itemData;
            string shared = sample.m_shared.m_name;
            int need = req.GetAmount(1);
            if (only != null)
            {
                int left;
                // With a limit map, need becomes the smaller of the recipe amount and the
                // remainder. Items not in the map get 0 and are skipped.
                need = only.TryGetValue(shared, out left) ? Mathf.Min(need, left) : 0;
            }
            if (need <= 0) continue;

            int room = ContainerRegistry.FreeSpaceFor(inv, sample);
            // Only what fits is taken. For example, need 10 with room 6 gives take 6 and marks the
            // inventory as full.
            int take = Mathf.Min(need, room);
            if (take < need) full = true;
            if (take <= 0) continue;

            int taken = 0;
            for (int i = 0; i < Pool.Count && taken < take; i++)
            {
                Inventory cinv = Pool[i].GetInventory();
                if (cinv == null) continue;
                int avail = cinv.CountItems(shared, -1, false);
                if (avail <= keep) continue;
                if (!ContainerRegistry.PrepareWrite(Pool[i])) continue;
                // The count is taken again after PrepareWrite, and the kept item is left behind.
                // For example, 5 in a chest with keep 1 allows a grab of up to 4.
                avail = cinv.CountItems(shared, -1, false) - keep;
                int grab = Mathf.Min(take - taken, avail);
                if (grab <= 0) continue;
                cinv.RemoveItem(shared, grab, -1, false);
                taken += grab;
            }
            if (taken < take)
            {
                // A chest claimed by someone else: top the shortfall up later.
                if (ContainerRegistry.PlayerClaimPending) RetryLeft[shared] = take - taken;
                else shortByDraw = true;
            }

            // An item waiting for a deferred pull is not listed as lacking.
            if (taken <= 0)
            {
                if (!RetryLeft.ContainsKey(shared)) lack.Add(Pretty(shared));
                continue;
            }

            ItemDrop.ItemData give = ContainerTransfer.Template(req.m_resItem, false);
            // Whatever AddExact cannot place is dropped in front of the player, so nothing taken
            // from the chests is lost.
            int added = ContainerRegistry.AddExact(inv, give, taken);
            if (added < taken)
            {
                Transform pt = player.transform;
                ItemDrop.DropItem(give, taken - added, pt.position + pt.forward + Vector3.up, pt.rotation);
                full = true;
            }
            got.Add(taken + " " + Pretty(shared));
        }
        Pool.Clear();
        // Container contents have changed, so the cached nearby counts are invalidated.
        NearbyCounts.InvalidateAll();

        bool deferred = RetryLeft.Count > 0;
        if (deferred && mayRetry)
        {
            _retryPiece = piece;
            // The deferred pull is scheduled 1.8 seconds from now.
            _retryAt = Time.time + 1.5f + 0.3f;
        }
        else if (deferred)
        {
            foreach (string wanted in RetryLeft.Keys) lack.Add(Pretty(wanted));
            RetryLeft.Clear();
            // Second snag of this one pull: whatever is still missing is a
            // genuine shortfall, not another wait.
            shortByDraw = true;
        }

        // Message priority when nothing was taken: waiting for a deferred pull, then a full
        // inventory with nothing missing, then the list of missing items.
        if (got.Count == 0)
        {
            if (deferred && mayRetry) Say(player, Translation.T("pull_wait"));
            else if (full && lack.Count == 0) Say(player, Translation.T("pull_full"));
            else Say(player, Translation.T("pull_none", string.Join(", ", lack.ToArray())));
            return;
        }

        try
        {
            if (player.m_pickupEffects != null)
                player.m_pickupEffects.Create(player.transform.position, Quaternion.identity, null, 1f, -1, ZDOID.None);
        }
        catch { }

        // The suffix reports a full inventory before any shortage. It is empty when everything
        // asked for was taken.
        string sfx = full ? Translation.T("pull_sfx_full")
            : (shortByDraw || lack.Count > 0 ? Translation.T("pull_sfx_short") : "");
        Say(player, Translation.T("pull_done", string.Join(", ", got.ToArray()), sfx));
    }
}

[HarmonyPatch(typeof(Hud), "OnRightClickPiece")]
internal static class BuildPullHudPatch
{
    // Skips the game's handler when the click pulled materials.
    private static bool Prefix()
    {
        // Returning false from a Harmony prefix skips the original method, so the game's handler
        // runs only when no pull happened.
        return !BuildPull.Poll(true);
    }
}

// Polls the right mouse button directly while the build menu updates, so a
// click is caught even before the game's own handler sees it.
[HarmonyPatch(typeof(BuildUi), "Update")]
internal static class BuildPullUiPatch
{
    private static void Prefix()
    {
        BuildPull.Poll(false);
    }
}
