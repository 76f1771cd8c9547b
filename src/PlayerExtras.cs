/*
 * Harmony postfixes adjust game behaviour, gated by static flags. A container-less inventory
 * opening is reported to WorldQol as a station, TopFirst is forced true for inventories
 * ContainerRegistry tracks, and each Location's Awake is forwarded to WorldQol. The camera
 * position is pulled in front of obstacles. PlayerExtras.Tick refreshes CameraOn and StabilityOn
 * from config; both start false, so the camera patch and DrawStability do nothing until Tick has
 * run.
 */
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Tell WorldQol when the inventory opens without a container, i.e. at a station.
    [HarmonyPatch(typeof(InventoryGui), "Show", new System.Type[] { typeof(Container), typeof(int) })]
    internal static class QolRepairPatch
    {
        static void Postfix(Container __0)
        {
            // Only a station opening counts, not a chest being looked into.
            if (!WorldQol.RepairOn || __0 != null) return;
            WorldQol.StationOpened();
        }
    }

    [HarmonyPatch(typeof(Inventory), "TopFirst", new System.Type[] { typeof(ItemDrop.ItemData) })]
    internal static class QolTopFirstPatch
    {
        static void Postfix(Inventory __instance, ref bool __result)
        {
            // Only a false result is upgraded; a true answer from the game is never changed.
            if (!WorldQol.TopOn || __result) return;
            if (ContainerRegistry.Tracked(__instance)) __result = true;
        }
    }

    [HarmonyPatch(typeof(Location), "Awake")]
    internal static class QolWishboneLocationPatch
    {
        /// <summary>
        /// Exceptions are swallowed so a failing handler cannot break the location's own Awake.
        /// </summary>
        static void Postfix(Location __instance) { if (!WorldQol.WishOn) return; try { WorldQol.LocationLoaded(__instance); } catch { } }
    }

    // Keep the camera in front of whatever lies between its target and its position.
    [HarmonyPatch(typeof(GameCamera), "CollideRay2")]
    internal static class CameraClipPatch
    {
        /// <summary>
        /// __1 is the ray start and __2, passed by ref, is the camera position the game will use.
        /// </summary>
        static void Postfix(GameCamera __instance, Vector3 __1, ref Vector3 __2)
        {
            if (!PlayerExtras.CameraOn) return;
            Vector3 dir = __2 - __1;
            float len = dir.magnitude;
            // Very short rays are skipped rather than normalising a near-zero vector.
            if (len < 0.1f) return;
            dir /= len;
            RaycastHit hit;
            int mask = __instance.m_blockCameraMask.value;
            // A 0.25 sphere, not a thin ray, also catches geometry that would clip the near plane;
            // triggers are ignored.
            if (Physics.SphereCast(__1, 0.25f, dir, out hit, len, mask, QueryTriggerInteraction.Ignore)
                && hit.distance < len)
            {
                // Example: a hit at 3 on a 6-long ray puts the camera 3 units from the start; the
                // 0.05 floor keeps it off the start point.
                __2 = __1 + dir * Mathf.Max(0.05f, hit.distance);
            }
        }
    }

    internal static class PlayerExtras
    {
        internal static bool CameraOn, StabilityOn;
        static float _next;
        /// <summary>
        /// These lookups are null if the methods are not found, and DrawStability then draws
        /// nothing.
        /// </summary>
        static readonly System.Reflection.MethodInfo SupportM = AccessTools.Method(typeof(WearNTear), "GetSupport", System.Type.EmptyTypes);
        static readonly System.Reflection.MethodInfo MaxSupportM = AccessTools.Method(typeof(WearNTear), "GetMaxSupport", System.Type.EmptyTypes);
        static readonly System.Reflection.MethodInfo MinSupportM = AccessTools.Method(typeof(WearNTear), "GetMinSupport", System.Type.EmptyTypes);
        static GUIStyle _style;
        /// <summary>
        /// _scale starts at -1 so the first draw always builds the style.
        /// </summary>
        static float _scale = -1f, _textAt;
        static string _text;

        internal static void Tick()
        {
            float now = Time.unscaledTime;
            if (now < _next) return;
            // Config is re-read at most once per second of unscaled time, so a toggle takes up to
            // a second to apply.
            _next = now + 1f;
            CameraOn = Cfg.PfCamClip != null && Cfg.PfCamClip.Value;
            StabilityOn = Cfg.PfStability != null && Cfg.PfStability.Value;
        }

        // A line with the support of the piece under the crosshair, while a hammer is in hand.
        internal static void DrawStability()
        {
            if (!StabilityOn || SupportM == null || MaxSupportM == null || MinSupportM == null) return;
            // OnGUI also runs for layout and input events; drawing only on Repaint avoids repeated
            // work.
            if (Event.current.type != EventType.Repaint) return;
            Player me = Player.m_localPlayer;
            if (me == null || !SignStyles.HammerInHand()) return;
            float now = Time.unscaledTime;
            // Support is re-queried at most every 0.2 seconds; between queries the cached text is
            // redrawn.
            if (now - _textAt > 0.2f)
            {
                _textAt = now;
                _text = null;
                Piece piece = me.GetHoveringPiece();
                WearNTear wnt = piece != null ? piece.GetComponent<WearNTear>() : null;
                if (wnt != null)
                {
                    float s = (float)SupportM.Invoke(wnt, null);
                    float max = (float)MaxSupportM.Invoke(wnt, null), min = (float)MinSupportM.Invoke(wnt, null);
                    if (max > 0f)
                    {
                        // Example: support 60, min 20, max 100 gives 40/80 = 50%, shown green. The
                        // 0.0001 floor avoids dividing by zero when max equals min.
                        float pct = Mathf.Clamp01((s - min) / Mathf.Max(0.0001f, max - min)) * 100f;
                        // Green while comfortable, amber once it is worth caring about, red when falling is close.
                        string color = pct >= 50f ? "#7fe07f" : (pct >= 20f ? "#ffd060" : "#ff6050");
                        _text = "<color=" + color + ">" + Translation.T("pf_stab_text", pct.ToString("0", System.Globalization.CultureInfo.InvariantCulture)) + "</color>";
                        if (pct < 10f) _text += "  <color=#ff6050>" + Translation.T("pf_stab_fall") + "</color>";
                    }
                }
            }
            if (string.IsNullOrEmpty(_text)) return;
            float scale = QolUi.Scale;
            // The style is rebuilt only when the UI scale moves by more than 0.01.
            if (_style == null || Mathf.Abs(_scale - scale) > 0.01f)
            {
                _scale = scale;
                _style = new GUIStyle(GUI.skin.label);
                _style.fontSize = Mathf.RoundToInt(17f * scale);
                _style.alignment = TextAnchor.MiddleCenter;
                _style.normal.textColor = Color.white;
                _style.fontStyle = FontStyle.Bold;
                _style.richText = true;
            }
            // The line spans the screen width, 70 scaled units below the centre.
            TextFit.Label(new Rect(0f, Screen.height * 0.5f + 70f * scale, Screen.width, 28f * scale), _text, _style);
        }
    }
}
