/*
 * Relays Unity's per-frame callbacks from one component to many static feature classes: Update
 * ticks feature logic, OnGUI draws the immediate-mode UI, and OnRenderObject draws the farming
 * preview. Every call has its own try/catch, so an exception in one feature is logged and the
 * features after it still run in the same callback. Warnings share a per-label throttle held on
 * the component. Calls run in the listed order, so changing that order changes which feature sees
 * the other's per-frame state first and which GUI is drawn after another.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// The one MonoBehaviour the plugin owns. Everything that must run each frame or
    /// draw during OnGUI lives off this single object instead of being spread around
    /// anywhere that happens to have an Update.
    /// </summary>
    internal sealed class QolBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Reuses an existing component so that repeated calls never stack a second copy, which
        /// would tick and draw every feature twice. The useGUILayout flag is set on every call, not
        /// only when the component is added. With it false, Unity skips the Layout event for OnGUI,
        /// so drawing code called from here has to use explicit rectangles rather than GUILayout.
        /// </summary>
        internal static QolBehaviour Ensure(GameObject host)
        {
            QolBehaviour behaviour = host.GetComponent<QolBehaviour>();
            if (behaviour == null) behaviour = host.AddComponent<QolBehaviour>();
            behaviour.useGUILayout = false;
            return behaviour;
        }

        /// <summary>
        /// Maps a warning label to the unscaled time at which it was last logged. Entries are never
        /// removed, so the map holds at most one entry per distinct label.
        /// </summary>
        private readonly Dictionary<string, float> _lastWarn = new Dictionary<string, float>();

        // Logs the first failure of each kind, then goes quiet for 30 s, so a feature
        // that fails every frame does not flood the log.
        void Warn(string where, System.Exception ex)
        {
            // Unscaled time keeps the throttle running while the time scale is zero. Example: a
            // failure at 10 s is logged, a repeat at 25 s is dropped, and one at 41 s is logged
            // again. The stamp moves only when a message is written, so a feature that fails every
            // frame logs about once every 30 s.
            float now = Time.unscaledTime;
            float last;
            if (_lastWarn.TryGetValue(where, out last) && now - last < 30f) return;
            _lastWarn[where] = now;
            Plugin.Warn(where + " error: " + ex.Message);
        }

        void Update()
        {
            try { RecycleSystem.Tick(); } catch (System.Exception ex) { Warn("Recycling", ex); }
            try { ExtraSlots.Tick(); } catch (System.Exception ex) { Warn("Extra slots", ex); }
            try { FarmSystem.Tick(); } catch (System.Exception ex) { Warn("Farming", ex); }
            try { PortalSystem.Tick(); } catch (System.Exception ex) { Warn("Portals", ex); }
            try { ExtraWorldOptions.Tick(); } catch (System.Exception ex) { Warn("World options", ex); }
            try { SleepVote.ClientTick(); } catch (System.Exception ex) { Warn("Sleep vote", ex); }
            try { NaturalPlantRemoval.Tick(); } catch (System.Exception ex) { Warn("Garden removal", ex); }
            try { QuickBenchRepair.Tick(); } catch (System.Exception ex) { Warn("Automatic bench repair", ex); }
            try { SignStyles.Tick(); } catch (System.Exception ex) { Warn("Hidden signs", ex); }
            try { SmoothSave.Tick(); } catch (System.Exception ex) { Warn("Smooth world save", ex); }
            try { SmoothProfile.Tick(); } catch (System.Exception ex) { Warn("Smooth character save", ex); }
            try { RecipeSearch.Tick(); } catch (System.Exception ex) { Warn("Recipe search", ex); }
            try { CraftQuantity.Tick(); } catch (System.Exception ex) { Warn("Craft quantity", ex); }
            try { QuickSlotHud.Tick(); } catch (System.Exception ex) { Warn("Quick slots HUD", ex); }
            try { PiecePanel.Tick(); } catch (System.Exception ex) { Warn("Piece panel", ex); }
            try { WardSystem.Tick(); } catch (System.Exception ex) { Warn("Wards", ex); }
            try { WardPanel.Tick(); } catch (System.Exception ex) { Warn("Ward panel", ex); }
            try { AdminFreecam.Tick(); } catch (System.Exception ex) { Warn("Free camera", ex); }
            try { BuildCam.Tick(); } catch (System.Exception ex) { Warn("Build camera", ex); }
            try { GroundStack.Tick(); } catch (System.Exception ex) { Warn("Ground piles", ex); }
            try { SleepPause.Tick(); } catch (System.Exception ex) { Warn("Sleep pause", ex); }
        }

        /// <summary>
        /// OnGUI can run several times per frame, once for each GUI event, so these draw calls and
        /// any exceptions they raise can repeat within a single frame.
        /// </summary>
        void OnGUI()
        {
            try { RecycleSystem.OnGui(); } catch (System.Exception ex) { Warn("Recycling UI", ex); }
            try { ExtraSlots.OnGui(); } catch (System.Exception ex) { Warn("Extra slots UI", ex); }
            try { FarmSystem.OnGui(); } catch (System.Exception ex) { Warn("Farming UI", ex); }
            try { PortalSystem.OnGui(); } catch (System.Exception ex) { Warn("Portals UI", ex); }
            try { ExtraWorldOptions.DrawClock(); } catch (System.Exception ex) { Warn("Clock UI", ex); }
            try { DepositFeedback.DrawItem(); } catch (System.Exception ex) { Warn("Deposit UI", ex); }
            try { WorldSaveAction.DrawEscButton(); } catch (System.Exception ex) { Warn("Save button", ex); }
            try { SleepVote.Draw(); } catch (System.Exception ex) { Warn("Sleep vote UI", ex); }
            try { NoticeQueue.Draw(); } catch (System.Exception ex) { Warn("Notifications", ex); }
            try { SignHint.Draw(); } catch (System.Exception ex) { Warn("Hidden sign hint", ex); }
            try { SignEditor.OnGui(); } catch (System.Exception ex) { Warn("Sign editor", ex); }
            try { RecipeSearch.OnGui(); } catch (System.Exception ex) { Warn("Recipe search box", ex); }
            try { PiecePanel.OnGui(); } catch (System.Exception ex) { Warn("Piece panel UI", ex); }
            try { WardPanel.OnGui(); } catch (System.Exception ex) { Warn("Ward panel UI", ex); }
            try { MapLegend.OnGui(); } catch (System.Exception ex) { Warn("Map legend", ex); }
        }

        /// <summary>
        /// Unity calls this after a camera has rendered the scene, which is the point at which the
        /// farming preview is drawn.
        /// </summary>
        void OnRenderObject()
        {
            try { FarmSystem.OnRender(); } catch (System.Exception ex) { Warn("Farming preview", ex); }
        }
    }
}
