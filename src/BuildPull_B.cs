/*
 * Right-clicking a piece in the build menu moves that piece's recipe materials from nearby
 * containers into the local player's inventory. Poll is the single entry point. It is called by a
 * prefix on the HUD's right-click handler, which skips the game's own handler when Poll returns
 * true, and on every BuildUi update. Pull fills the shared Pool through ContainerRegistry, removes
 * items requirement by requirement, adds them to the inventory and reports in a top-left message.
 * Amounts held back while a container claim is pending go into RetryLeft, and Poll pulls them once
 * more about 1.8 s later if the build menu is still open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Right-clicking a build piece pulls its recipe from nearby containers into
    // the player's inventory. Materials held back by a container that is still
    // being claimed are retried once, shortly after.
    internal static class BuildPull
    {
        /// <summary>
        /// Frame on which a click was last consumed. Any later Poll call in that same frame returns
        /// false at once.
        /// </summary>
        static int _handledFrame = -1;
        /// <summary>
        /// Time.time of the last accepted pull. Starting at -10 keeps the first click from being
        /// debounced.
        /// </summary>
        static float _lastAt = -10f;
        /// <summary>
        /// Scratch list filled by ContainerRegistry.Query and cleared after every use. Prewarm and
        /// Pull both use it.
        /// </summary>
        static readonly List<Container> Pool = new List<Container>(32);

        /// <summary>
        /// Menu state from the previous poll, so Prewarm runs only when the menu goes from closed
        /// to open.
        /// </summary>
        static bool _menuWasOpen;
        /// <summary>
        /// Time.time at which the pending retry fires. -1 means no retry is scheduled.
        /// </summary>
        static float _retryAt = -1f;
        static Piece _retryPiece;
        /// <summary>
        /// Item shared name mapped to the amount still owed by containers whose claim was pending.
        /// Filled by Pull and consumed by Retry.
        /// </summary>
        static readonly Dictionary<string, int> RetryLeft =
            new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Passed as Pull's "only" argument to mean the full recipe.
        /// </summary>
        static readonly Dictionary<string, int> NoLimit = null;

        /// <summary>
        /// Private fields read through reflection. Either can be null, and HoveredPiece checks for
        /// that before use.
        /// </summary>
        static readonly FieldInfo HoveredButtonField =
            AccessTools.Field(typeof(BuildUi), "m_currentHoveredPieceButton");
        static readonly FieldInfo HoveredPieceField = AccessTools.Field(typeof(Hud), "m_hoveredPiece");

        /// <summary>
        /// Reads false until the config entry exists.
        /// </summary>
        internal static bool On { get { return Cfg.BuildPullMaterials != null && Cfg.BuildPullMaterials.Value; } }

        /// <summary>
        /// fromGameClick is true when the game's own right-click handler called in, so the
        /// mouse-button check is skipped. Returns true only when a click on a hovered piece was
        /// consumed, including debounced clicks.
        /// </summary>
        internal static bool Poll(bool fromGameClick)
        {
            try
            {
                if (!On || _handledFrame == Time.frameCount) return false;
                Player player = Player.m_localPlayer;
                Hud hud = Hud.instance;
                bool open = player != null && hud != null && !player.IsDead()
                    && Hud.IsPieceSelectionVisible();
                if (open && !_menuWasOpen) Prewarm(player);
                _menuWasOpen = open;

                // Checked on every poll before the click test, so a due retry fires without any
                // new input.
                if (_retryAt >= 0f && Time.time >= _retryAt) Retry(player);

                if (!fromGameClick && !ZInput.GetMouseButtonDown(1)) return false;
                if (!open) return false;
                Piece piece = HoveredPiece(hud);
                if (piece == null) return false;
                _handledFrame = Time.frameCount;
                // Debounce: a click within 0.15 s of the last pull counts as handled but pulls
                // nothing. For example, a pull at t=10.00 followed by a click at 10.10 gives 0.10
                // < 0.15, so the click is swallowed.
                if (Time.time - _lastAt < 0.15f) return true;
                _lastAt = Time.time;
                // A fresh click cancels any scheduled retry and drops its leftover amounts.
                _retryAt = -1f;
                _retryPiece = null;
                RetryLeft.Clear();
                Pull(player, piece, NoLimit, true);
                return true;
            }
            catch (Exception e) { Plugin.Warn("Right-click materials: " + e.Message); return false; }
        }

        /// <summary>
        /// Prefers the piece on the build UI's hovered button and falls back to the HUD's hovered
        /// piece. Reflection failures give null.
        /// </summary>
        static Piece HoveredPiece(Hud hud)
        {
            try
            {
                if (hud.m_buildUi != null && HoveredButtonField != null)
                {
                    BuildUiPieceButton button = HoveredButtonField.GetValue(hud.m_buildUi) as BuildUiPieceButton;
                    if (button != null && button.Piece != null) return button.Piece;
                }
                if (HoveredPieceField != null)
                    return HoveredPieceField.GetValue(hud) as Piece;
            }
            catch { }
            return null;
        }

        static void Say(Player player, string text)
        {
            player.Message(MessageHud.MessageType.TopLeft, text, 0, null);
        }

        // Piece resources name items with the game's own "$" keys
        // (see GameAccess.Localize).
        static string Pretty(string shared)
        {
            return GameAccess.Localize(shared);
        }

        /// <summary>
        /// Calls ContainerRegistry.PlayerReady on every container within building range when the
        /// menu opens. Errors are ignored, and Pool is cleared either way.
        /// </summary>
        static void Prewarm(Player player)
        {
            try
            {
                ContainerRegistry.Query(player.transform.position, Cfg.BuildingRange.Value, false,
                    player.GetPlayerID(), Pool);
                for (int i = 0; i < Pool.Count; i++) ContainerRegistry.PlayerReady(Pool[i]);
            }
            catch { }
            Pool.Clear();
        }

        /// <summary>
        /// The schedule is cleared first so the retry fires only once. RetryLeft is copied and then
        /// emptied because Pull refills it with whatever is still pending. mayRetry=false makes any
        /// new leftovers count as missing.
        /// </summary>
        static void Retry(Player player)
        {
            _retryAt = -1f;
            Piece piece = _retryPiece;
            _retryPiece = null;
            if (player == null || piece == null || RetryLeft.Count == 0) return;
            if (!Hud.IsPieceSelectionVisible()) return;
            Dictionary<string, int> left = new Dictionary<string, int>(RetryLeft,
                StringComparer.Ordinal);
            RetryLeft.Clear();
            Pull(player, piece, left, false);
        }

        // only == null pulls the piece's full recipe (right-click); a dictionary
        // pulls exactly those leftover amounts (the retry).
        static void Pull(Player player, Piece piece, Dictionary<string, int> only, bool mayRetry)
        {
            string pieceName = Pretty(piece.m_name);
            Piece.Requirement[] reqs = piece.m_resources;
            if (reqs == null || reqs.Length == 0)
            {
                Say(player, Translation.T("pull_free", pieceName));
                return;
            }
            // Reset before querying. It is read after each requirement's container loop to tell a
            // pending claim apart from a plain shortage.
            ContainerRegistry.PlayerClaimPending = false;
            ContainerRegistry.Query(player.transform.position, Cfg.BuildingRange.Value, false,
                player.GetPlayerID(), Pool);
            if (Pool.Count == 0)
            {
                Say(player, Translation.T("pull_nochest"));
                return;
            }
            Inventory inv = player.GetInventory();
            // With CraftKeepOne on, one of each item stays in every container, so removable is the
            // count minus 1.
            int keep = Cfg.CraftKeepOne != null && Cfg.CraftKeepOne.Value ? 1 : 0;
            List<string> pulledTexts = new List<string>(4);
            List<string> shortNames = new List<string>(4);
            bool overflow = false, claimed = false;
            for (int r = 0; r < reqs.Length; r++)
            {
                Piece.Requirement req = reqs[r];
                if (req == null || req.m_resItem == null) continue;
                ItemDrop.ItemData data = req.m_resItem.m_itemData;
                string name = data.m_shared.m_name;
                int need = req.GetAmount(1);
                if (only != null)
                {
                    int left;
                    // On a retry the amount is capped by the leftover: with a recipe of 10 and 4
                    // left, need becomes 4. Items with no leftover get 0 and are skipped.
                    need = only.TryGetValue(name, out left) ? Mathf.Min(need, left) : 0;
                }
                if (need <= 0) continue;
                int space = ContainerRegistry.FreeSpaceFor(inv, data);
                // Only what fits is pulled. With need 10 and space 6, want becomes 6 and overflow
                // is set.
                int want = Mathf.Min(need, space);
                if (want < need) overflow = true;
                if (want > 0)
                {
                    int got = 0;
                    // Containers are drained in Pool order until want is met.
                    for (int s = 0; s < Pool.Count && got < want; s++)
                    {
                        Inventory src = Pool[s].GetInventory();
                        if (src == null || src.CountItems(name) <= keep) continue;
                        // A container that PrepareWrite rejects is skipped without being touched.
                        if (!ContainerRegistry.PrepareWrite(Pool[s])) continue;
                        int removable = src.CountItems(name) - keep;
                        int take = Mathf.Min(want - got, removable);
                        if (take <= 0) continue;
                        int before = src.CountItems(name);
                        src.RemoveItem(name, take);
                        // Counts only what actually left the container, measured from the count
                        // before and after and clamped to 0..take.
                        got += Mathf.Clamp(before - src.CountItems(name), 0, take);
                    }
                    if (got < want)
                    {
                        // A pending claim stores the remainder for the retry. Otherwise the
                        // shortage sets claimed, which later picks the short note.
                        if (ContainerRegistry.PlayerClaimPending) RetryLeft[name] = want - got;
                        else claimed = true;
                    }
                    // If nothing was taken, the item is reported as short unless it is waiting for
                    // the retry.
                    if (got <= 0) { if (!RetryLeft.ContainsKey(name)) shortNames.Add(Pretty(name)); continue; }
                    // Whatever doesn't fit in the inventory is dropped in front of the player.
                    ItemDrop.ItemData probe = ContainerTransfer.Template(req.m_resItem);
                    // added is how many the inventory accepted. The same template item is used for
                    // dropping the rest.
                    int added = ContainerRegistry.AddExact(inv, probe, got);
                    if (added < got)
                    {
                        Transform pc = player.transform;
                        ItemDrop.DropItem(probe, got - added,
                            pc.position + pc.forward + Vector3.up, pc.rotation);
                        overflow = true;
                    }
                    pulledTexts.Add(got + " " + Pretty(name));
                }
            }
            Pool.Clear();
            // Container contents changed, so cached nearby counts are invalidated.
            NearbyCounts.InvalidateAll();

            // Leftovers are retried once; after that they count as missing.
            bool leftover = RetryLeft.Count > 0;
            // On the first pass, leftovers schedule a retry 1.8 s later. On the retry pass they
            // are listed as short and set claimed instead.
            if (leftover && mayRetry)
            {
                _retryPiece = piece;
                _retryAt = Time.time + 1.5f + 0.3f;
            }
            else if (leftover)
            {
                foreach (string key in RetryLeft.Keys) shortNames.Add(Pretty(key));
                RetryLeft.Clear();
                claimed = true;
            }

            if (pulledTexts.Count == 0)
            {
                // Nothing moved: "wait" if a retry is scheduled, "full" if only inventory space
                // was lacking, otherwise the list of short items.
                if (leftover && mayRetry) Say(player, Translation.T("pull_wait"));
                else if (overflow && shortNames.Count == 0) Say(player, Translation.T("pull_full"));
                else Say(player, Translation.T("pull_none", string.Join(", ", shortNames.ToArray())));
                return;
            }
            try
            {
                if (player.m_pickupEffects != null)
                    player.m_pickupEffects.Create(player.transform.position, Quaternion.identity);
            }
            catch { }
            // The full-inventory note takes precedence over the shortage note. Neither note is
            // used when everything arrived.
            string note = overflow ? Translation.T("pull_sfx_full")
                : claimed || shortNames.Count > 0 ? Translation.T("pull_sfx_short") : "";
            Say(player, Translation.T("pull_done", string.Join(", ", pulledTexts.ToArray()), note));
        }
    }

    /// <summary>
    /// Returning false skips the game's own right-click handling when Poll consumed the click.
    /// </summary>
    [HarmonyPatch(typeof(Hud), "OnRightClickPiece")]
    internal static class BuildPullHudPatch
    {
        static bool Prefix()
        {
            return !BuildPull.Poll(true);
        }
    }

    /// <summary>
    /// Runs Poll on every build UI update, which both catches right-clicks and fires due retries.
    /// </summary>
    [HarmonyPatch(typeof(BuildUi), "Update")]
    internal static class BuildPullUiPatch
    {
        static void Prefix()
        {
            BuildPull.Poll(false);
        }
    }
}
