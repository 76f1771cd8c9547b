/*
 * Adds a manual world-save button to the Esc menu by cloning the game's save button, and handles
 * the save on the server. The Menu patches call AddMenuButton on Show and SetButtonsEnabled, and
 * ResetButton on OnDestroy. On repaint, DrawEscButton retries creation, shows or hides the button
 * per config and refreshes its countdown label. A click calls Request, which saves directly on a
 * host or sends RequestRpc. Execute checks permission and cooldown, saves, and replies with
 * ResultRpc, and Show turns the reply into a center message and a local blocked time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class WorldSaveAction
    {
        internal const string RequestRpc = "Cynotix.UQ.WorldSaveRequest";
        internal const string ResultRpc  = "Cynotix.UQ.WorldSaveReply";

        /// <summary>
        /// Private Menu fields read by reflection; a missing save-button field stops the button
        /// from being created.
        /// </summary>
        private static readonly FieldInfo MenuSave = AccessTools.Field(typeof(Menu), "m_saveButton");
        private static readonly FieldInfo MenuRebuild = AccessTools.Field(typeof(Menu), "m_rebuildLayout");

        private static GameObject _menuButton;
        private static Component _buttonComp;
        private static PropertyInfo _interactable;
        private static float _nextCheck;
        private static float _nextTry;
        /// <summary>
        /// Unscaled local time until which the button shows a countdown.
        /// </summary>
        private static float _blockedUntil;
        /// <summary>
        /// Server realtimeSinceStartup of the last accepted save; -10000 keeps the first request
        /// clear of any shorter cooldown.
        /// </summary>
        private static float _lastAccepted = -10000f;
        private static float _lastRequest = -10000f;
        private static readonly List<Component> _labels = new List<Component>(2);
        private static readonly List<PropertyInfo> _labelProps = new List<PropertyInfo>(2);
        private static string _shownLabel = "";

        internal static void AddMenuButton(Menu menu)
        {
            if (menu == null || MenuSave == null || Cfg.ManualWorldSave == null || !Cfg.ManualWorldSave.Value
                || ZNet.instance == null
                || (!Cfg.SaveForEveryone.Value && !ConfigSync.LocalCanEdit))
                return;
            // Returns if a button already exists, so repeated Show and SetButtonsEnabled calls add
            // at most one.
            if (_menuButton != null)
                return;
            try
            {
                var source = MenuSave.GetValue(menu) as Component;
                if (source == null || source.transform.parent == null)
                    return;

                var go = UnityEngine.Object.Instantiate(source.gameObject, source.transform.parent);
                go.name = "UltimateQOL_SaveServer";
                // The clone is placed directly after the original save button.
                go.transform.SetSiblingIndex(source.transform.GetSiblingIndex() + 1);
                _labels.Clear();
                _labelProps.Clear();

                var components = go.GetComponentsInChildren<Component>(true);
                bool wired = false;
                Component bestLabel = null;
                PropertyInfo bestProp = null;
                int bestDepth = int.MaxValue;
                var prunable = new List<Component>(2);
                foreach (var component in components)
                {
                    if (component == null)
                        continue;
                    var type = component.GetType();
                    // UI types are matched by name through reflection. Only the Button on the
                    // clone's root is wired: a new onClick event with Request as its listener
                    // replaces the copied one.
                    if (type.Name == "Button" && component.gameObject == go)
                    {
                        var onClick = type.GetProperty("onClick");
                        if (onClick == null || !onClick.CanWrite)
                            continue;
                        var evt = Activator.CreateInstance(onClick.PropertyType);
                        var add = onClick.PropertyType.GetMethod("AddListener");
                        if (add == null)
                            continue;
                        var parameters = add.GetParameters();
                        if (parameters.Length != 1)
                            continue;
                        // CreateDelegate needs Request's signature to match the listener's
                        // delegate type.
                        var action = Delegate.CreateDelegate(parameters[0].ParameterType, typeof(WorldSaveAction).GetMethod("Request", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic));
                        add.Invoke(evt, new object[] { action });
                        onClick.SetValue(component, evt, null);
                        _buttonComp = component;
                        _interactable = type.GetProperty("interactable", BindingFlags.Public | BindingFlags.Instance);
                        SetUsable();
                        wired = true;
                        continue;
                    }

                    var text = type.GetProperty("text", BindingFlags.Public | BindingFlags.Instance);
                    if (text == null || text.PropertyType != typeof(string) || !text.CanWrite)
                        continue;
                    // A label candidate has a writable string text property and a type name
                    // containing Text or TMP.
                    bool textLike = type.Name.Contains("Text") || type.Name.Contains("TMP");
                    if (!textLike)
                        continue;
                    // Depth counts parents up to the clone root. The shallowest label wins and
                    // ties keep the first found. Example: a depth-1 label replaces a depth-2 one,
                    // which is then hidden.
                    int depth = 0;
                    for (var up = component.transform; up != null && up != go.transform; up = up.parent)
                        depth++;
                    if (depth < bestDepth)
                    {
                        if (bestLabel != null)
                            prunable.Add(bestLabel);
                        bestLabel = component;
                        bestProp = text;
                        bestDepth = depth;
                    }
                    else
                    {
                        prunable.Add(component);
                    }
                }
                if (bestLabel != null)
                {
                    bestProp.SetValue(bestLabel, Translation.T("world_save_button"), null);
                    _labels.Add(bestLabel);
                    _labelProps.Add(bestProp);
                }
                // Only the shallowest label is kept; the other text objects of the copy are hidden.
                for (int i = 0; i < prunable.Count; i++)
                    if (prunable[i] != null && prunable[i].gameObject != go)
                        prunable[i].gameObject.SetActive(false);

                // A clone with no wired button would do nothing when clicked, so it is destroyed.
                if (!wired)
                {
                    UnityEngine.Object.Destroy(go);
                    _labels.Clear();
                    _labelProps.Clear();
                    return;
                }
                go.SetActive(true);
                _menuButton = go;
                if (MenuRebuild != null)
                    MenuRebuild.SetValue(menu, true);
            }
            catch (Exception ex)
            {
                Plugin.Warn("Could not create native Esc save button: " + ex.Message);
            }
        }

        /// <summary>
        /// Only clears references, so the next AddMenuButton builds a new button.
        /// </summary>
        internal static void ResetButton()
        {
            _menuButton = null;
            _buttonComp = null;
            _labels.Clear();
            _labelProps.Clear();
            _shownLabel = "";
        }

        /// <summary>
        /// Forces interactable to true, since the clone copies the original's state; errors are
        /// ignored.
        /// </summary>
        private static void SetUsable()
        {
            try
            {
                if (_buttonComp == null || _interactable == null || !_interactable.CanWrite)
                    return;
                var value = _interactable.GetValue(_buttonComp, null);
                if (!(value is bool) || !(bool)value)
                    _interactable.SetValue(_buttonComp, true, null);
            }
            catch { }
        }

        internal static void DrawEscButton()
        {
            // Does its work only on Repaint events, once per GUI frame.
            if (UnityEngine.Event.current == null || UnityEngine.Event.current.type != EventType.Repaint)
                return;
            float now = UnityEngine.Time.unscaledTime;
            bool enabled = Cfg.ManualWorldSave != null && Cfg.ManualWorldSave.Value && ZNet.instance != null
                && (Cfg.SaveForEveryone.Value || ConfigSync.LocalCanEdit);
            if (_menuButton == null)
            {
                if (enabled && Menu.IsVisible() && Menu.instance != null && now >= _nextTry)
                {
                    // Creation is retried at most once a second while the menu is visible.
                    _nextTry = now + 1f;
                    AddMenuButton(Menu.instance);
                }
                return;
            }
            if (_menuButton.activeSelf != enabled)
                _menuButton.SetActive(enabled);
            if (!enabled || !Menu.IsVisible() || now < _nextCheck)
                return;
            // Usability and label refresh are throttled to every 0.5 s.
            _nextCheck = now + 0.5f;
            SetUsable();
            string text = ButtonText();
            for (int i = 0; i < _labels.Count; i++)
                try
                {
                    if (_labels[i] == null)
                        continue;
                    // Writes the label only when its text differs.
                    if (!string.Equals(_labelProps[i].GetValue(_labels[i], null) as string, text, StringComparison.Ordinal))
                        _labelProps[i].SetValue(_labels[i], text, null);
                }
                catch { }
            _shownLabel = text;
        }

        internal static void Request()
        {
            // Client-side throttle of 1.5 s; the server applies its own cooldown.
            if (UnityEngine.Time.unscaledTime - _lastRequest < 1.5f || ZNet.instance == null || !Cfg.ManualWorldSave.Value)
                return;
            _lastRequest = UnityEngine.Time.unscaledTime;
            if (ZNet.instance.IsServer())
            {
                // A host runs Execute with sender 0, which skips the peer and admin check.
                Execute(0L);
                return;
            }
            var server = ZNet.instance.GetServerPeer();
            if (server == null || ZRoutedRpc.instance == null)
                return;
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RequestRpc, new ZPackage());
        }

        internal static void Receive(long sender, ZPackage pkg)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer())
                Execute(sender);
        }

        private static void Execute(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            string result;
            int wait = 0;
            // At least one minute: a config of 0 or less gives 60 s, and 5 gives 300 s.
            float cooldown = Mathf.Max(1, Cfg.SaveCooldownMinutes.Value) * 60f;
            if (!Cfg.ManualWorldSave.Value)
                result = "world_save_disabled";
            else
            {
                var peer = sender == 0L ? null : ZNet.instance.GetPeer(sender);
                // Seconds since the last accepted save.
                float remaining = UnityEngine.Time.realtimeSinceStartup - _lastAccepted;
                // A remote sender must be a known peer and, unless SaveForEveryone is on, an
                // admin.
                if (sender != 0L && (peer == null || (!Cfg.SaveForEveryone.Value && !ConfigSync.IsPeerAdmin(peer))))
                    result = "world_save_denied";
                else if (remaining < cooldown)
                {
                    result = "world_save_cooldown";
                    // Example: with a 300 s cooldown and 120 s elapsed, wait is 180.
                    wait = Mathf.Max(1, Mathf.CeilToInt(cooldown - remaining));
                }
                else
                {
                    try
                    {
                        ZNet.instance.Save(false, true, !ZNet.instance.IsDedicated());
                        _lastAccepted = UnityEngine.Time.realtimeSinceStartup;
                        result = "world_save_accepted";
                        // After a successful save, the requester blocks its button for the full
                        // cooldown.
                        wait = Mathf.CeilToInt(cooldown);
                    }
                    catch (Exception ex)
                    {
                        Plugin.Warn("Manual save failed: " + ex.Message);
                        result = "world_save_failed";
                    }
                }
            }
            // Sender 0 is the host, so the result is shown locally instead of sent.
            if (sender == 0L)
            {
                Show(result, wait);
                return;
            }
            if (ZRoutedRpc.instance != null)
            {
                var pkg = new ZPackage();
                pkg.Write(result);
                pkg.Write(wait);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, ResultRpc, pkg);
            }
        }

        /// <summary>
        /// Formats seconds as mm:ss, or h:mm:ss from one hour on. Example: 3725 gives 1:02:05, 75
        /// gives 01:15, and negatives give 00:00.
        /// </summary>
        internal static string Clock(int seconds)
        {
            seconds = Mathf.Max(0, seconds);
            int h = seconds / 3600, m = (seconds % 3600) / 60, s = seconds % 60;
            return h > 0 ? h + ":" + m.ToString("00") + ":" + s.ToString("00") : m.ToString("00") + ":" + s.ToString("00");
        }

        /// <summary>
        /// Any positive wait sets the local countdown, but only the cooldown message gets the
        /// formatted time as its argument.
        /// </summary>
        private static void Show(string key, int wait)
        {
            if (wait > 0)
                _blockedUntil = UnityEngine.Time.unscaledTime + wait;
            GameAccess.Center(wait > 0 && key == "world_save_cooldown" ? Translation.T(key, Clock(wait)) : Translation.T(key));
        }

        internal static string ButtonText()
        {
            // Rounds up, so 0.3 s left still shows 00:01.
            int left = Mathf.CeilToInt(_blockedUntil - UnityEngine.Time.unscaledTime);
            return left <= 0 ? Translation.T("world_save_button") : Translation.T("world_save_button_wait", Clock(left));
        }

        internal static void ReceiveResult(long sender, ZPackage pkg)
        {
            // Accepts results only from the server peer; a malformed package is ignored.
            if (ZNet.instance == null || ZNet.instance.IsServer() || pkg == null)
                return;
            var server = ZNet.instance.GetServerPeer();
            if (server == null || sender != server.m_uid)
                return;
            try
            {
                string key = pkg.ReadString();
                Show(key, pkg.ReadInt());
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Menu), "Show")]
    internal static class EscWorldSaveMenuPatch
    {
        /// <summary>
        /// Both Show and SetButtonsEnabled try to add the button; AddMenuButton's own guard
        /// prevents duplicates.
        /// </summary>
        private static void Postfix(Menu __instance)
        {
            WorldSaveAction.AddMenuButton(__instance);
        }
    }

    [HarmonyPatch(typeof(Menu), "SetButtonsEnabled")]
    internal static class EscWorldSaveMenuRefreshPatch
    {
        private static void Postfix(Menu __instance)
        {
            WorldSaveAction.AddMenuButton(__instance);
        }
    }

    [HarmonyPatch(typeof(Menu), "OnDestroy")]
    internal static class EscWorldSaveMenuDestroyPatch
    {
        private static void Postfix()
        {
            // A destroyed menu forgets its button so the next menu instance gets a new one.
            WorldSaveAction.ResetButton();
        }
    }
}
