/*
 * Adds four features to the game. While the config panel is open, it blocks player, camera,
 * scroll-wheel and pause-menu input. It replaces the game's literal player limit of 10 with a
 * configured value, both by rewriting IL and through a Steam prefix. It remembers in the item's
 * custom data whether a crossbow was loaded, so the state survives being put away and equipped
 * again. It adds a world save to the pause menu: the request goes to the server by routed RPC, the
 * server checks permission and a cooldown, and the reply comes back as a centre message and a
 * button countdown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>While the panel is open the player takes no input.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
    internal static class PlayerTakeInputPanelPatch
    {
        /// <summary>
        /// Runs after the game has decided, so forcing false while the panel is open overrides
        /// whatever the player would otherwise do with input.
        /// </summary>
        static void Postfix(ref bool __result)
        {
            if (ConfigPanel.IsOpen) __result = false;
        }
    }

    /// <summary>
    /// The controller overload gets the same override, so input blocked in the player is not
    /// reopened through the controller path.
    /// </summary>
    [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput), new[] { typeof(bool) })]
    internal static class PlayerControllerTakeInputPanelPatch
    {
        static void Postfix(ref bool __result)
        {
            if (ConfigPanel.IsOpen) __result = false;
        }
    }

    /// <summary>Keeps the camera away from an open Panel; the cursor itself is ZCursor's job.</summary>
    [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateMouseCapture))]
    internal static class GameCameraMousePanelPatch
    {
        /// <summary>
        /// Returning false skips the camera's own capture every call while the panel is open. The
        /// cursor is unlocked and shown here so the panel can still be clicked.
        /// </summary>
        static bool Prefix()
        {
            if (!ConfigPanel.IsOpen) return true;
            try { ZCursor.LockState = CursorLockMode.None; ZCursor.Show(); }
            catch { /* the camera stays skipped even if the cursor could not be freed */ }
            return false;
        }
    }

    /// <summary>Every inventory grid scrolls with the wheel; a settings page has nothing under it.</summary>
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
    internal static class ScrollWheelPanelPatch
    {
        /// <summary>
        /// Every caller of the scroll wheel reads 0 while the panel is open, not only inventory
        /// grids.
        /// </summary>
        static bool Prefix(ref float __result)
        {
            if (!ConfigPanel.IsOpen) return true;
            __result = 0f;
            return false;
        }
    }

    /// <summary>The pause menu does not react while the panel is open.</summary>
    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class MenuUpdatePanelPatch
    {
        static bool Prefix()
        {
            return !ConfigPanel.IsOpen;
        }
    }

    /// <summary>
    /// The game code keeps pushing its constant 10, and a call to Choose is inserted right after
    /// it. Because Choose takes and returns one int, the stack stays balanced.
    /// </summary>
    internal static class PlayerLimitOverride
    {
        /// <summary>
        /// Returns the game's own value when the setting is off or not yet bound. Otherwise it
        /// clamps the configured limit: 100 becomes 64, 0 becomes 1.
        /// </summary>
        internal static int Choose(int vanilla)
        {
            return Cfg.PlayerLimitEnabled != null && Cfg.PlayerLimitEnabled.Value
                ? Mathf.Clamp(Cfg.PlayerLimit.Value, 1, 64)
                : vanilla;
        }

        /// <summary>
        /// Has two modes. With requiresPlayerCheck, it takes the first call named GetNrOfPlayers
        /// and patches the first literal 10 within the next 11 instructions. Without it, it patches
        /// every literal 10 that is directly stored to a field named MaxPlayers or passed straight
        /// to set_MaxPlayerCount.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions, bool requiresPlayerCheck)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            int changed = 0;
            System.Reflection.MethodInfo choose = AccessTools.Method(typeof(PlayerLimitOverride), nameof(Choose));
            for (int i = 0; i < code.Count; i++)
            {
                if (requiresPlayerCheck)
                {
                    MethodInfo got = code[i].operand as MethodInfo;
                    if (!(got != null && got.Name == "GetNrOfPlayers")) continue;
                    for (int j = i + 1; j < Math.Min(code.Count, i + 12); j++)
                        if (IsTen(code[j])) { code.Insert(j + 1, new CodeInstruction(OpCodes.Call, choose)); changed++; break; }
                    // This stops the whole scan at the first GetNrOfPlayers call, whether or not a
                    // 10 followed it.
                    break; // one check; admission needs nothing else
                }
                if (!IsTen(code[i]) || i + 1 >= code.Count) continue;
                CodeInstruction next = code[i + 1];
                bool field = next.opcode == OpCodes.Stfld && next.operand is FieldInfo f && f.Name == "MaxPlayers";
                MethodInfo property = next.operand as MethodInfo;
                if (!field && !(property != null && property.Name == "set_MaxPlayerCount")) continue;
                code.Insert(i + 1, new CodeInstruction(OpCodes.Call, choose));
                changed++;
                // Steps over the inserted call so the next iteration examines the store
                // instruction, not the new call.
                i++;
            }
            // When nothing matched, the instructions are returned as they were, so the game keeps
            // its own limit.
            if (changed == 0) Plugin.Warn("Player limit: game IL did not match; leaving vanilla limit on this backend.");
            return code;
        }

        /// <summary>
        /// Accepts both the short and the full load-constant forms. The short form's operand is a
        /// signed byte, hence Convert rather than a cast.
        /// </summary>
        static bool IsTen(CodeInstruction ins)
        {
            return ins.opcode == OpCodes.Ldc_I4_S && Convert.ToInt32(ins.operand) == 10 || ins.opcode == OpCodes.Ldc_I4 && Convert.ToInt32(ins.operand) == 10;
        }
    }

    /// <summary>Uses the configured player limit when a new peer is admitted.</summary>
    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    internal static class PlayerCapacityAdmissionPatch
    {
        /// <summary>
        /// In admission only the constant compared after the player count is replaced; no other 10
        /// in the method is touched.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return PlayerLimitOverride.Rewrite(instructions, true);
        }
    }

    [HarmonyPatch]
    internal static class PlayerCapacityCrossplayPatch
    {
        /// <summary>
        /// Looks the methods up by name and yields only those that exist, so a build without
        /// crossplay matchmaking supplies no targets here.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            MethodInfo create = AccessTools.Method("ZPlayFabMatchmaking:CreateLobby");
            MethodInfo createAndJoin = AccessTools.Method("ZPlayFabMatchmaking:CreateAndJoinNetwork");
            if (create != null) yield return create;
            if (createAndJoin != null) yield return createAndJoin;
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return PlayerLimitOverride.Rewrite(instructions, false);
        }
    }

    /// <summary>The Steam game server's player cap follows the same limit.</summary>
    [HarmonyPatch]
    internal static class PlayerCapacitySteamPatch
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method("Steamworks.SteamGameServer:SetMaxPlayerCount");
        }

        /// <summary>
        /// Rewrites the argument before Steam receives it, so the server's advertised cap follows
        /// Choose.
        /// </summary>
        static void Prefix(ref int cPlayersMax)
        {
            cPlayersMax = PlayerLimitOverride.Choose(cPlayersMax);
        }
    }
    /// <summary>Remembers whether a crossbow was loaded when it was put away and loads it again when it is equipped.</summary>
    internal static class CrossbowMemory
    {
        /// <summary>
        /// Stored per item in m_customData as "1" for loaded and "0" for not loaded.
        /// </summary>
        const string DataKey = "Cynotix.UQ.CrossbowCharged";
        /// <summary>
        /// All three members are found by reflection and may be null; every use checks them first.
        /// </summary>
        static readonly FieldInfo AttackOwner = AccessTools.Field(typeof(Attack), "m_character");
        static readonly System.Reflection.FieldInfo WeaponLoaded = AccessTools.Field(typeof(Player), "m_weaponLoaded");
        static readonly MethodInfo SetLoaded = AccessTools.Method(typeof(Player), "SetWeaponLoaded", new System.Type[] { typeof(ItemDrop.ItemData) });

        internal static bool IsCrossbow(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_shared.m_skillType == Skills.SkillType.Crossbows;
        }

        /// <summary>
        /// Runs as a prefix, so the loaded state is read before the game's unequip can clear it. If
        /// m_weaponLoaded holds an item, the crossbow counts as loaded only when that item is this
        /// one; otherwise IsWeaponLoaded decides.
        /// </summary>
        internal static void Unequip(Humanoid humanoid, ItemDrop.ItemData item)
        {
            if (Cfg.KeepCrossbowLoaded == null || !Cfg.KeepCrossbowLoaded.Value || humanoid == null || humanoid != Player.m_localPlayer) return;
            if (!IsCrossbow(item)) return;
            bool loaded = WeaponLoaded != null && WeaponLoaded.FieldType == typeof(ItemDrop.ItemData)
                ? WeaponLoaded.GetValue(humanoid) == item
                : ((Player)humanoid).IsWeaponLoaded();
            item.m_customData[DataKey] = loaded ? "1" : "0";
        }

        /// <summary>
        /// Runs after the game's own equip handling and restores only a stored "1". It prefers
        /// SetWeaponLoaded and falls back to writing the field directly when the method is missing.
        /// </summary>
        internal static void Equip(Humanoid humanoid, ItemDrop.ItemData item)
        {
            if (Cfg.KeepCrossbowLoaded == null || !Cfg.KeepCrossbowLoaded.Value || humanoid == null || humanoid != Player.m_localPlayer) return;
            if (!IsCrossbow(item)) return;
            string value;
            if (item.m_customData.TryGetValue(DataKey, out value) && value == "1")
            {
                try
                {
                    if (SetLoaded != null) SetLoaded.Invoke(humanoid, new object[] { item });
                    else if (WeaponLoaded != null && WeaponLoaded.FieldType == typeof(ItemDrop.ItemData)) WeaponLoaded.SetValue(humanoid, item);
                }
                catch (Exception ex) { Plugin.Warn("Crossbow restore: " + ex.Message); }
            }
        }

        /// <summary>
        /// Clears the flag when the local player fires, so a crossbow emptied by a shot is not
        /// restored as loaded on its next equip.
        /// </summary>
        internal static void Shot(Attack attack)
        {
            if (Cfg.KeepCrossbowLoaded == null || !Cfg.KeepCrossbowLoaded.Value || attack == null || AttackOwner == null) return;
            Humanoid owner = AttackOwner.GetValue(attack) as Humanoid;
            if (owner == null || owner != Player.m_localPlayer) return;
            ItemDrop.ItemData weapon = owner.GetCurrentWeapon();
            if (IsCrossbow(weapon)) weapon.m_customData[DataKey] = "0";
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    internal static class CrossbowUnequipPatch
    {
        static void Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            CrossbowMemory.Unequip(__instance, item);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class CrossbowEquipPatch
    {
        static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
        {
            CrossbowMemory.Equip(__instance, item);
        }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    internal static class CrossbowShotPatch
    {
        static void Prefix(Attack __instance)
        {
            CrossbowMemory.Shot(__instance);
        }
    }

    // ---------------------------------------------------------------------
    // Escape-menu world save
    // ---------------------------------------------------------------------
    internal static class WorldSaveAction
    {
        internal const string RequestRpc = "Cynotix.UQ.WorldSaveRequest";
        internal const string ResultRpc = "Cynotix.UQ.WorldSaveReply";
        /// <summary>
        /// Both timestamps start far in the past, so the first request and the first save are never
        /// throttled.
        /// </summary>
        static float _lastAccepted = -10000f;
        static float _lastRequest = -10000f;
        /// <summary>
        /// Throttles button presses to one per 1.5 seconds of unscaled time. A host runs the save
        /// directly with sender 0; a client sends an empty request to the server peer.
        /// </summary>
        internal static void Request()
        {
            if (Time.unscaledTime - _lastRequest < 1.5f || ZNet.instance == null || !Cfg.ManualWorldSave.Value) return;
            _lastRequest = Time.unscaledTime;
            if (ZNet.instance.IsServer()) { Execute(0L); return; }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server != null && ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RequestRpc, new ZPackage());
        }
        internal static void Receive(long sender, ZPackage pkg)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer()) Execute(sender);
        }
        /// <summary>
        /// Sender 0 stands for the host itself and skips the permission check. A remote sender must
        /// still be a known peer, and must be an admin unless saving is open to everyone. The
        /// cooldown is at least one minute. With 5 minutes it is 300 s, and a save accepted 120 s
        /// earlier gives a wait of 180 s.
        /// </summary>
        static void Execute(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            string result; int wait = 0;
            float cooldown = Mathf.Max(1, Cfg.SaveCooldownMinutes.Value) * 60f;

            // Save() already runs on its own interval; this is a deliberate, rate-limited extra.
            if (!Cfg.ManualWorldSave.Value) result = "world_save_disabled";
            else
            {
                ZNetPeer who = sender == 0L ? null : ZNet.instance.GetPeer(sender);
                // Despite its name, this holds the time elapsed since the last accepted save.
                float remaining = Time.realtimeSinceStartup - _lastAccepted;
                if (sender != 0L && (who == null || (!Cfg.SaveForEveryone.Value && !ConfigSync.IsPeerAdmin(who)))) result = "world_save_denied";
                else if (remaining < cooldown)
                {
                    result = "world_save_cooldown";
                    wait = Mathf.Max(1, Mathf.CeilToInt(cooldown - remaining));
                }
                else try
                {
                    ZNet.instance.Save(false, true, !ZNet.instance.IsDedicated());
                    _lastAccepted = Time.realtimeSinceStartup;
                    // An accepted save reports the full cooldown, so the requester's button starts
                    // counting down immediately.
                    result = "world_save_accepted"; wait = Mathf.CeilToInt(cooldown);
                }
                catch (Exception ex) { Plugin.Warn("Manual save failed: " + ex.Message); result = "world_save_failed"; }
            }

            if (sender == 0L) Show(result, wait);
            else if (ZRoutedRpc.instance != null)
            {
                ZPackage reply = new ZPackage(); reply.Write(result); reply.Write(wait);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, ResultRpc, reply);
            }
        }
        /// <summary>
        /// Accepts replies only from the current server peer and reads them in the order Execute
        /// wrote them: the string, then the int. A malformed package is ignored.
        /// </summary>
        internal static void ReceiveResult(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer() || pkg == null) return;
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null || sender != server.m_uid) return;
            try
            {
                string key = pkg.ReadString();
                int wait = pkg.ReadInt();
                Show(key, wait);
            }
            catch { /* a malformed reply is ignored */ }
        }
        /// <summary>
        /// 3725 seconds gives "1:02:05" and 185 gives "03:05"; hours appear only when nonzero, and
        /// negative input counts as zero.
        /// </summary>
        internal static string Clock(int seconds)
        {
            seconds = Mathf.Max(0, seconds); int h = seconds / 3600, m = (seconds % 3600) / 60, s = seconds % 60;
            return h > 0 ? h + ":" + m.ToString("00") + ":" + s.ToString("00") : m.ToString("00") + ":" + s.ToString("00");
        }
        /// <summary>
        /// Any positive wait blocks the button locally until then. Only the cooldown message
        /// receives the clock as an argument.
        /// </summary>
        static void Show(string key, int wait)
        {
            if (wait > 0) _blockedUntil = Time.unscaledTime + wait;
            GameAccess.Center(wait > 0 && key == "world_save_cooldown" ? Translation.T(key, Clock(wait)) : Translation.T(key));
        }
        static float _blockedUntil;
        /// <summary>
        /// Rounds the remaining block up, so 0.2 s left still shows "00:01" instead of the plain
        /// label.
        /// </summary>
        internal static string ButtonText()
        {
            int wait = Mathf.CeilToInt(_blockedUntil - Time.unscaledTime);
            return wait > 0 ? Translation.T("world_save_button_wait", Clock(wait)) : Translation.T("world_save_button");
        }
        static GameObject _menuButton;
        static readonly FieldInfo MenuSave = AccessTools.Field(typeof(Menu), "m_saveButton");
        static readonly FieldInfo MenuRebuild = AccessTools.Field(typeof(Menu), "m_rebuildLayout");
        /// <summary>
        /// Called on every menu Show and SetButtonsEnabled; _menuButton prevents a second clone. It
        /// clones the native save button and places it right after that button. Components are
        /// matched by type name through reflection, and the clone is kept only if at least one
        /// click event could be wired. Setting m_rebuildLayout asks the menu to lay out the new
        /// row.
        /// </summary>
        internal static void AddMenuButton(Menu menu)
        {
            if (menu == null || MenuSave == null || Cfg.ManualWorldSave == null || !Cfg.ManualWorldSave.Value || ZNet.instance == null) return;
            if (!Cfg.SaveForEveryone.Value && !ConfigSync.LocalCanEdit) return;
            if (_menuButton != null) return;
            try
            {
                Component original = MenuSave.GetValue(menu) as Component;
                if (original == null || original.transform.parent == null) return;
                GameObject button = UnityEngine.Object.Instantiate(original.gameObject, original.transform.parent);
                button.name = "UltimateQOL_SaveServer"; button.transform.SetSiblingIndex(original.transform.GetSiblingIndex() + 1);
                _labels.Clear(); _labelProps.Clear();
                Component[] comps = button.GetComponentsInChildren<Component>(true);
                bool wired = false;
                for (int i = 0; i < comps.Length; i++)
                {
                    Component c = comps[i]; if (c == null) continue;
                    Type t = c.GetType();
                    if (t.Name == "Button")
                    {
                        PropertyInfo onClick = t.GetProperty("onClick"); if (onClick == null || !onClick.CanWrite) continue;
                        // A new event object replaces the cloned one, so the copy does not keep
                        // the original save button's click handlers.
                        object eventObj = Activator.CreateInstance(onClick.PropertyType);
                        MethodInfo add = onClick.PropertyType.GetMethod("AddListener"); if (add == null) continue;
                        ParameterInfo[] p = add.GetParameters(); if (p.Length != 1) continue;
                        // Request takes no arguments, which is what allows it to bind to the
                        // button's single-parameter AddListener as a plain delegate.
                        Delegate handler = Delegate.CreateDelegate(p[0].ParameterType, typeof(WorldSaveAction).GetMethod("Request", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic));
                        add.Invoke(eventObj, new object[] { handler });
                        onClick.SetValue(c, eventObj, null); wired = true;
                    }
                    PropertyInfo prop = t.GetProperty("text", BindingFlags.Public | BindingFlags.Instance);
                    // Any string text property on a component whose type name mentions Text or TMP
                    // is treated as a label and updated later by DrawEscButton.
                    if (prop != null && prop.PropertyType == typeof(string) && (t.Name.Contains("Text") || t.Name.Contains("TMP")))
                    {
                        prop.SetValue(c, Translation.T("world_save_button"), null);
                        _labels.Add(c); _labelProps.Add(prop);
                    }
                }
                if (!wired)
                {
                    UnityEngine.Object.Destroy(button);
                    _labels.Clear(); _labelProps.Clear();
                    return;
                }
                button.SetActive(true);
                _menuButton = button;
                if (MenuRebuild != null) MenuRebuild.SetValue(menu, true);
            }
            catch (Exception ex) { Plugin.Warn("Could not create native Esc save button: " + ex.Message); }
        }
        /// <summary>
        /// Called when the menu is destroyed, so the next menu instance gets a fresh clone.
        /// Clearing _shownLabel forces its labels to be written again.
        /// </summary>
        internal static void ResetButton() { _menuButton = null; _labels.Clear(); _labelProps.Clear(); _shownLabel = ""; }
        static readonly GUIStyle ButtonStyle = new GUIStyle();
        static readonly List<Component> _labels = new List<Component>(2);
        static readonly List<System.Reflection.PropertyInfo> _labelProps = new List<System.Reflection.PropertyInfo>(2);
        static string _shownLabel = "";

        // Keeps the native pause-menu button in step with the settings and its countdown; without a native
        // button, draws one while the pause menu is open.
        internal static void DrawEscButton()
        {

        // Writes labels only when the text changes, which avoids setting the text on every GUI
        // call during a countdown.
        if (_menuButton != null && Cfg.ManualWorldSave != null)
        {
            // Follows the settings while the pause menu stays open.
            bool visible = Cfg.ManualWorldSave.Value && ZNet.instance != null && (Cfg.SaveForEveryone.Value || ConfigSync.LocalCanEdit);
            if (_menuButton.activeSelf != visible) _menuButton.SetActive(visible);
            if (visible)
            {
                string label = ButtonText();
                if (label != _shownLabel)
                {
                    _shownLabel = label;
                    for (int i = 0; i < _labels.Count; i++) try { if (_labels[i] != null) _labelProps[i].SetValue(_labels[i], label, null); } catch { }
                }
            }
        }
            if (Cfg.ManualWorldSave == null || !Cfg.ManualWorldSave.Value || ZNet.instance == null || !Menu.IsVisible() || ConfigPanel.IsOpen || Player.m_localPlayer == null) return;
            if (!Cfg.SaveForEveryone.Value && !ConfigSync.LocalCanEdit) return;
            // The OnGUI fallback appears only when no native button could be created.
            if (_menuButton != null) return; // native row is enough; never draw a second OnGUI clone
            float w = 240f, h = 34f;
            if (!_styleReady)
            {
                _styleReady = true;
                ButtonStyle.alignment = TextAnchor.MiddleCenter;
                ButtonStyle.fontSize = 17;
                ButtonStyle.fontStyle = FontStyle.Bold;
                ButtonStyle.normal.textColor = new Color(0.97f, 0.86f, 0.65f);
                ButtonStyle.hover.textColor = Color.white;
            }
            // Centred horizontally, with its top edge at 83% of the screen height.
            Rect r = new Rect((Screen.width - w) * 0.5f, Screen.height * 0.83f, w, h);
            QolUi.Card(r);
            if (GUI.Button(r, ButtonText(), ButtonStyle)) Request();
        }
        static bool _styleReady;
    }

    [HarmonyPatch(typeof(Menu), nameof(Menu.Show))]
    internal static class EscWorldSaveMenuPatch
    {
        static void Postfix(Menu __instance) { WorldSaveAction.AddMenuButton(__instance); }
    }

    [HarmonyPatch(typeof(Menu), nameof(Menu.SetButtonsEnabled))]
    internal static class EscWorldSaveMenuRefreshPatch
    {
        static void Postfix(Menu __instance) { WorldSaveAction.AddMenuButton(__instance); }
    }

    [HarmonyPatch(typeof(Menu), nameof(Menu.OnDestroy))]
    internal static class EscWorldSaveMenuDestroyPatch
    {
        static void Postfix() { WorldSaveAction.ResetButton(); }
    }
}
