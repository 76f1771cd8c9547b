/*
 * Drives the mod's subsystems from one Unity component. Update runs each subsystem's per-frame
 * Tick, OnGUI draws their windows and texts, and OnRenderObject runs the farming preview. Every
 * call has its own try/catch, so one failing subsystem is logged and skipped while the rest keep
 * running that frame. Calls are bracketed by ModProfile.Start and ModProfile.Lap so each label
 * gets the time since the previous mark. Warmup is ticked from Update and spreads four font and
 * skin preparations over several frames after the local player appears.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using BepInEx.Bootstrap;
using SearchOption = System.IO.SearchOption;

namespace UltimateQOL
{
    // Owns the per-frame loop of the mod. Its only job is to give every subsystem a chance to run each frame.
    internal sealed class QolBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Returns the QolBehaviour already on the host, or adds one. Calling it more than once
        /// therefore never stacks a second copy, which would tick and draw every subsystem twice.
        /// </summary>
        internal static QolBehaviour Ensure(GameObject host)
        {
            var comp = host.GetComponent<QolBehaviour>();
            if (comp == null) comp = host.AddComponent<QolBehaviour>();
            // Tells Unity to skip the GUILayout layout pass for this component's OnGUI.
            comp.useGUILayout = false;
            return comp;
        }

        /// <summary>
        /// Maps each warning label to the unscaled time it was last logged. It is used only by
        /// Warn.
        /// </summary>
        private readonly Dictionary<string, float> _lastWarn = new Dictionary<string, float>();
        /// <summary>
        /// Logs a subsystem error at most once per label every 30 seconds. A subsystem that throws
        /// every frame would otherwise flood the log. For example, errors under "Farming" at 10 s,
        /// 20 s and 45 s log only at 10 s and 45 s, because 45 - 10 = 35 is not under 30.
        /// </summary>
        private void Warn(string where, Exception ex)
        {
            float now = Time.unscaledTime;
            // A label seen for the first time always logs. Different labels are throttled
            // independently.
            if (_lastWarn.TryGetValue(where, out float last) && now - last < 30f) return;
            _lastWarn[where] = now;
            Plugin.Warn(where + " error: " + ex.Message);
        }

        /// <summary>
        /// The order of the Tick calls is the order subsystems see the frame, so state one Tick
        /// writes is visible to Ticks further down in the same frame. Each Lap label measures only
        /// the call or calls since the previous mark.
        /// </summary>
        private void Update()
        {
            // Frame marks a new frame for the profiler, and Start sets the first mark that the
            // "Warm-up" lap is measured from.
            ModProfile.Frame();
            ModProfile.Start();
            try { Warmup.Tick(); } catch (Exception ex) { Warn("Warm-up", ex); }
            ModProfile.Lap("Warm-up");
            try { RecycleSystem.Tick(); } catch (Exception ex) { Warn("Recycling", ex); }
            ModProfile.Lap("Recycling");
            try { CoinPouch.Tick(); } catch (Exception ex) { Warn("Coin pouch", ex); }
            ModProfile.Lap("Coin pouch");
            try { ExtraSlots.Tick(); } catch (Exception ex) { Warn("Extra slots", ex); }
            ModProfile.Lap("Extra slots");
            try { FarmSystem.Tick(); } catch (Exception ex) { Warn("Farming", ex); }
            ModProfile.Lap("Farming");
            try { PortalSystem.Tick(); } catch (Exception ex) { Warn("Portals", ex); }
            ModProfile.Lap("Portals");
            try { ExtraWorldOptions.Tick(); } catch (Exception ex) { Warn("World options", ex); }
            ModProfile.Lap("World options");
            try { SleepVote.ClientTick(); } catch (Exception ex) { Warn("Sleep vote", ex); }
            ModProfile.Lap("Sleep vote");
            try { NaturalPlantRemoval.Tick(); } catch (Exception ex) { Warn("Garden removal", ex); }
            ModProfile.Lap("Garden removal");
            try { SignStyles.Tick(); } catch (Exception ex) { Warn("Hidden signs", ex); }
            ModProfile.Lap("Hidden signs");
            try { SmoothSave.Tick(); } catch (Exception ex) { Warn("Smooth world save", ex); }
            ModProfile.Lap("Smooth world save");
            try { SmoothProfile.Tick(); } catch (Exception ex) { Warn("Smooth character save", ex); }
            ModProfile.Lap("Smooth character save");
            try { RecipeSearch.Tick(); } catch (Exception ex) { Warn("Recipe search", ex); }
            ModProfile.Lap("Recipe search");
            try { CraftQuantity.Tick(); } catch (Exception ex) { Warn("Craft quantity", ex); }
            ModProfile.Lap("Craft quantity");
            try { QuickSlotHud.Tick(); } catch (Exception ex) { Warn("Quick slots HUD", ex); }
            ModProfile.Lap("Quick slots HUD");
            try { PiecePanel.Tick(); } catch (Exception ex) { Warn("Piece panel", ex); }
            ModProfile.Lap("Piece panel");
            try { WardSystem.Tick(); } catch (Exception ex) { Warn("Wards", ex); }
            ModProfile.Lap("Wards");
            try { WardPanel.Tick(); } catch (Exception ex) { Warn("Ward panel", ex); }
            ModProfile.Lap("Ward panel");
            try { WardMap.Tick(); } catch (Exception ex) { Warn("Wards on the map", ex); }
            ModProfile.Lap("Wards on the map");
            // These four ticks share a single lap, so the "Pings" timing also includes the boss
            // scoreboard and both boss panels.
            try { PingMarks.Tick(); } catch (Exception ex) { Warn("Pings", ex); }
            try { BossScore.Tick(); } catch (Exception ex) { Warn("Boss scoreboard", ex); }
            try { BossPanel.Tick(); } catch (Exception ex) { Warn("Boss panel", ex); }
            try { BossRecordsPanel.Tick(); } catch (Exception ex) { Warn("Boss records panel", ex); }
            ModProfile.Lap("Pings");
            try { ChestTags.Tick(); } catch (Exception ex) { Warn("Chest names on chests", ex); }
            ModProfile.Lap("Chest names on chests");
            try { PortalPhoto.Tick(); } catch (Exception ex) { Warn("Portal preview", ex); }
            ModProfile.Lap("Portal preview");
            try { AdminFreecam.Tick(); } catch (Exception ex) { Warn("Free camera", ex); }
            ModProfile.Lap("Free camera");
            try { BuildCam.Tick(); } catch (Exception ex) { Warn("Build camera", ex); }
            ModProfile.Lap("Build camera");
            try { GroundStack.Tick(); } catch (Exception ex) { Warn("Ground piles", ex); }
            ModProfile.Lap("Ground piles");
            try { SleepPause.Tick(); } catch (Exception ex) { Warn("Sleep pause", ex); }
            ModProfile.Lap("Sleep pause");
            try { AntiAfk.Tick(); } catch (Exception ex) { Warn("Anti-AFK", ex); }
            ModProfile.Lap("Anti-AFK");
            try { SharedXp.Tick(); } catch (Exception ex) { Warn("Shared experience", ex); }
            ModProfile.Lap("Shared experience");
            try { VersionNotice.Tick(); } catch (Exception ex) { Warn("Version notice", ex); }
            ModProfile.Lap("Version notice");
            try { UStoneClient.Tick(); } catch (Exception ex) { Warn("Ultimate Stone", ex); }
            ModProfile.Lap("Ultimate Stone");
        }

        /// <summary>
        /// Unity calls OnGUI once per GUI event, so everything here, including the profiler marks,
        /// can run several times in one frame. Later draw calls appear on top of earlier ones.
        /// </summary>
        private void OnGUI()
        {
            ModProfile.Start();
            // Anti-AFK input capture runs first and is not gated by dialog or covered.
            try { AntiAfk.Capture(); } catch (Exception ex) { Warn("Anti-AFK input", ex); }

            // Whether a game menu already holds the screen.
            bool dialog = QolUi.InventoryDialog;

            // GameLook is raised only around the one draw call and lowered in finally. An
            // exception therefore cannot leave it set for the unrelated draws that follow.
            try
            {
                QolUi.GameLook = true;
                if (!dialog) RecycleSystem.OnGui();
            }
            catch (Exception ex) { Warn("Recycling UI", ex); }
            finally { QolUi.GameLook = false; }

            try
            {
                QolUi.GameLook = true;
                if (!dialog) StandWindow.OnGui();
            }
            catch (Exception ex) { Warn("Armor stand window", ex); }
            finally { QolUi.GameLook = false; }

            try
            {
                QolUi.GameLook = true;
                if (!dialog) CoinPouch.OnGui();
            }
            catch (Exception ex) { Warn("Coin pouch UI", ex); }
            finally { QolUi.GameLook = false; }

            try
            {
                QolUi.GameLook = true;
                if (!dialog) ExtraSlots.OnGui();
            }
            catch (Exception ex) { Warn("Extra slots UI", ex); }
            finally { QolUi.GameLook = false; }

            // Farming and portal GUIs run even while a game menu is open, unlike the windows
            // above.
            try { FarmSystem.OnGui(); } catch (Exception ex) { Warn("Farming UI", ex); }

            try { PortalSystem.OnGui(); } catch (Exception ex) { Warn("Portals UI", ex); }

            // Covered is read once here, after the farming and portal GUIs. The overlays gated by
            // it below all use this snapshot, even if a later draw changes what QolUi reports.
            bool covered = QolUi.Covered;
            try { if (!covered) ExtraWorldOptions.DrawClock(); } catch (Exception ex) { Warn("Clock UI", ex); }
            try { if (!covered) PerfCounter.Draw(); } catch (Exception ex) { Warn("FPS counter", ex); }
            try { if (!covered) { SkillRewards.Draw(); PickupList.Draw(); } } catch (Exception ex) { Warn("Skill rewards UI", ex); }
            try { if (!dialog) ChestIgnore.OnGui(); } catch (Exception ex) { Warn("Chest ignore box", ex); }
            try
            {
                QolUi.GameLook = true;
                if (!dialog) CartUnload.OnGui();
            }
            catch (Exception ex) { Warn("Cart unload button", ex); }
            finally { QolUi.GameLook = false; }

            try { if (!covered) SkillProgress.Draw(); } catch (Exception ex) { Warn("Skill progress", ex); }
            try { if (!covered) BossHealthText.Draw(); } catch (Exception ex) { Warn("Boss health", ex); }
            try { if (!covered) EnemyHealthText.Draw(); } catch (Exception ex) { Warn("Enemy health", ex); }
            try { NjordSea.DrawGui(); } catch (Exception ex) { Warn("Njord's Wrath", ex); }
            try { DepositFeedback.DrawItem(); } catch (Exception ex) { Warn("Deposit UI", ex); }
            try { WorldSaveAction.DrawEscButton(); } catch (Exception ex) { Warn("Save button", ex); }
            try { QolUi.GameLook = true; SleepVote.Draw(); }
            catch (Exception ex) { Warn("Sleep vote UI", ex); }
            finally { QolUi.GameLook = false; }

            try { QolUi.GameLook = true; BossPanel.Draw(); }
            catch (Exception ex) { Warn("Boss panel UI", ex); }
            finally { QolUi.GameLook = false; }

            try { QolUi.GameLook = true; BossRecordsPanel.OnGui(); }
            catch (Exception ex) { Warn("Boss records panel UI", ex); }
            finally { QolUi.GameLook = false; }

            try { NoticeQueue.Draw(); } catch (Exception ex) { Warn("Notifications", ex); }
            try { QolUi.GameLook = true; Countdown.Draw(); }
            catch (Exception ex) { Warn("Restart countdown", ex); }
            finally { QolUi.GameLook = false; }

            try { SignHint.Draw(); } catch (Exception ex) { Warn("Hidden sign hint", ex); }
            try { if (!covered) PlayerExtras.DrawStability(); } catch (Exception ex) { Warn("Stability meter", ex); }
            try { if (!covered) ComfortAssist.OnGui(); } catch (Exception ex) { Warn("Comfort assistant", ex); }

            // The progress lock marks need both conditions: nothing covering the screen and no
            // game menu open.
            try { if (!covered && !dialog) ProgressLock.OnGui(); }
            catch (Exception ex) { Warn("Progress lock marks", ex); }

            try { QolUi.GameLook = true; SignEditor.OnGui(); } catch (Exception ex) { Warn("Sign editor", ex); }
            finally { QolUi.GameLook = false; }

            try { QolUi.GameLook = true; if (!dialog) RecipeSearch.OnGui(); }
            catch (Exception ex) { Warn("Recipe search box", ex); }
            finally { QolUi.GameLook = false; }

            try { QolUi.GameLook = true; RecipeTypeFilter.OnGui(); }
            catch (Exception ex) { Warn("Recipe type buttons", ex); }
            finally { QolUi.GameLook = false; }

            try { QolUi.GameLook = true; PiecePanel.OnGui(); }
            catch (Exception ex) { Warn("Piece panel UI", ex); }
            finally { QolUi.GameLook = false; }

            try { QolUi.GameLook = true; WardPanel.OnGui(); }
            catch (Exception ex) { Warn("Ward panel UI", ex); }
            finally { QolUi.GameLook = false; }

            try { WardMap.Draw(); } catch (Exception ex) { Warn("Wards on the map UI", ex); }
            try { StarBonus.DrawMap(); } catch (Exception ex) { Warn("Star rings on the map", ex); }
            try { PlayerRules.DrawMap(); } catch (Exception ex) { Warn("Spawn point on the map", ex); }
            try { UStoneClient.DrawMap(); } catch (Exception ex) { Warn("Ultimate Stone map", ex); }
            try { PortalMapTip.Draw(); } catch (Exception ex) { Warn("Portal map card", ex); }

            try { ChestTags.DrawClear(); } catch (Exception ex) { Warn("Chest name clear button", ex); }
            try { QolUi.GameLook = true; MapLegend.OnGui(); }
            catch (Exception ex) { Warn("Map legend", ex); }
            finally { QolUi.GameLook = false; }

            try { AntiAfk.Draw(); } catch (Exception ex) { Warn("Anti-AFK UI", ex); }

            try { ChestPeekIconHud.OnGui(); } catch (Exception ex) { Warn("Chest contents icons", ex); }
            try { QolUi.GameLook = true; ChestSearch.OnGui(); }
            catch (Exception ex) { Warn("Chest search panel", ex); }
            finally { QolUi.GameLook = false; }
            // This lap spans everything drawn since Start, so it times most of the on-screen
            // drawing as one figure.
            ModProfile.Lap("Windows and texts on screen");

            // Drawn last, on top of the other windows.
            try { QolUi.GameLook = true; StoragePanel.OnGui(); }
            catch (Exception ex) { Warn("Nearby chests panel", ex); }
            finally { QolUi.GameLook = false; }
            // Drawn after the nearby chests panel, so this window appears above it.
            try { QolUi.GameLook = true; TakeAmount.OnGui(); }
            catch (Exception ex) { Warn("Take amount window", ex); }
            finally { QolUi.GameLook = false; }
            ModProfile.Lap("Nearby chests panel window");
        }

        /// <summary>
        /// Unity calls this after a camera has rendered. The farming preview is drawn here rather
        /// than in OnGUI.
        /// </summary>
        private void OnRenderObject()
        {
            try { FarmSystem.OnRender(); } catch (Exception ex) { Warn("Farming preview", ex); }
        }
    }

    // Warm-up work, done one step at a time once the player is in the world.
    internal static class Warmup
    {
        /// <summary>
        /// Unscaled time of the next allowed step. Zero means no delay has been scheduled yet.
        /// </summary>
        private static float _at;
        /// <summary>
        /// Index of the next warm-up step to run. Once it reaches 4, all steps have been attempted
        /// and Tick does nothing more.
        /// </summary>
        private static int _step;

        /// <summary>
        /// Waits 2 seconds after the local player exists, then runs one step every 0.7 seconds. For
        /// example, with the player present from 100 s, step 0 runs on the first frame at or after
        /// 102 s, step 1 at or after 102.7 s, step 2 at 103.4 s and step 3 at 104.1 s.
        /// </summary>
        internal static void Tick()
        {
            if (_step >= 4) return;

            if (Player.m_localPlayer == null)
            {
                // Losing the player clears the schedule, so the next player gets the full 2-second
                // delay again. _step is kept, so steps already done are not repeated.
                _at = 0f;
                return;
            }

            float now = Time.unscaledTime;
            // The first frame with a player only schedules the start and runs no step.
            if (_at <= 0f)
            {
                _at = now + 2f;
                return;
            }
            if (now < _at) return;
            // The next step is scheduled before running this one, so the 0.7-second spacing holds
            // even if this step throws.
            _at = now + 0.7f;

            // _step advances before the work is called. A step that throws is caught and logged by
            // Update, is not retried, and the next frame due moves on to the following step.
            int step = _step++;
            switch (step)
            {
                case 0:
                    GameSkin.WarmUp();
                    break;

                case 1:
                    ChestTags.WarmFont();
                    break;

                case 2:
                    // When ItemDrawers is disabled, this step still uses its 0.7-second slot and
                    // counts as done.
                    if (ItemDrawers.Enabled) ItemDrawers.LookFont();
                    break;

                case 3:
                    SignStyles.WarmFonts();
                    break;
            }
        }
    }
}
