/*
 * Resolves game fields and methods by name through HarmonyLib's AccessTools into static field refs
 * and open delegates, each left null with a logged warning when the member cannot be found. The
 * wrappers below check those nulls before every call. The remaining helpers read input and UI
 * state, localize tokens, look up prefab names and icons, and show HUD messages. Each one catches
 * exceptions and returns a neutral value such as false, null, "" or the input, so a failing game
 * call costs only that one result.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // One place for every dependency on the Valheim game code. Everything UQOL
    // reads or calls goes through here, each access already wrapped, so that a
    // game renamed by a hotfix can be nulled out without the whole mod dying with
    // it. Its one promise is that the game stays playable: a feature whose game
    // member is gone skips its own work, and the rest of the mod keeps running.
    internal static class GameAccess
    {
        /// <summary>
        /// Checks that the field exists with AccessTools.Field before building the ref, so a
        /// missing field logs a warning and yields null instead of throwing from FieldRefAccess.
        /// Any other failure also yields null, so every caller must test the ref before invoking
        /// it.
        /// </summary>
        private static HarmonyLib.AccessTools.FieldRef<T, F> Field<T, F>(string name)
        {
            try
            {
                if (AccessTools.Field(typeof(T), name) == null)
                {
                    Plugin.Warn("Game field not found: " + typeof(T).Name + "." + name);
                    return null;
                }
                return AccessTools.FieldRefAccess<T, F>(name);
            }
            catch (Exception e)
            {
                Plugin.Warn("Game field unavailable: " + typeof(T).Name + "." + name + " (" + e.Message + ")");
                return null;
            }
        }

        /// <summary>
        /// Finds the method by name and exact parameter types, then builds an open-instance
        /// delegate (no bound target) whose first argument is the object. For example,
        /// Smelter.SetFuel(float) becomes Action&lt;Smelter, float&gt;. A missing method or one
        /// that fails to bind gives a warning and null.
        /// </summary>
        private static D MakeDelegate<D>(Type type, string name, params Type[] args) where D : Delegate
        {
            MethodInfo m;
            try
            {
                m = AccessTools.Method(type, name, args);
                if (m == null)
                {
                    Plugin.Warn("Game method not found: " + type.Name + "." + name);
                    return null;
                }
                return AccessTools.MethodDelegate<D>(m, null, true);
            }
            catch (Exception e)
            {
                Plugin.Warn("Game method unavailable: " + type.Name + "." + name + " (" + e.Message + ")");
                return null;
            }
        }

        /// <summary>
        /// These refs and delegates are all resolved once, when the class is first used. Any of
        /// them may be null for the rest of the session.
        /// </summary>
        internal static readonly HarmonyLib.AccessTools.FieldRef<Smelter, ZNetView> SmelterNView = Field<Smelter, ZNetView>("m_nview");
        internal static readonly HarmonyLib.AccessTools.FieldRef<Smelter, bool> SmelterHaveRoof = Field<Smelter, bool>("m_haveRoof");
        internal static readonly HarmonyLib.AccessTools.FieldRef<Smelter, bool> SmelterBlockedSmoke = Field<Smelter, bool>("m_blockedSmoke");
        internal static readonly Action<Smelter, string, bool> SmelterQueueOre = MakeDelegate<Action<Smelter, string, bool>>(typeof(Smelter), "QueueOre", typeof(string), typeof(bool));
        internal static readonly Action<Smelter, float> SmelterSetFuel = MakeDelegate<Action<Smelter, float>>(typeof(Smelter), "SetFuel", typeof(float));
        internal static readonly Action<Smelter, float> SmelterSetBakeTimer = MakeDelegate<Action<Smelter, float>>(typeof(Smelter), "SetBakeTimer", typeof(float));
        internal static readonly HarmonyLib.AccessTools.FieldRef<Container, ZNetView> ContainerNView = Field<Container, ZNetView>("m_nview");
        internal static readonly HarmonyLib.AccessTools.FieldRef<Container, Piece> ContainerPiece = Field<Container, Piece>("m_piece");
        /// <summary>
        /// An empty argument list selects the parameterless Load, and Func&lt;Container, bool&gt;
        /// requires it to return bool. A null here makes ContainerRegistry.PrepareWrite refuse
        /// every write.
        /// </summary>
        internal static readonly Func<Container, bool> ContainerLoad = MakeDelegate<Func<Container, bool>>(typeof(Container), "Load");
        internal static readonly HarmonyLib.AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> GridElements = Field<InventoryGrid, List<InventoryElement>>("m_elements");
        /// <summary>
        /// Kept as a plain FieldInfo rather than a field ref, and null when InventoryElement has no
        /// such field.
        /// </summary>
        internal static readonly FieldInfo ElementQueued = AccessTools.Field(typeof(InventoryElement), "m_queued");

        /// <summary>
        /// Returns null both for a null object and for an unresolved ref, so callers handle "no
        /// view" and "no access" as one case and bail out.
        /// </summary>
        internal static ZNetView NView(Smelter s) { return s != null && SmelterNView != null ? SmelterNView(s) : null; }
        internal static ZNetView NView(Container c) { return c != null && ContainerNView != null ? ContainerNView(c) : null; }
        /// <summary>
        /// Looked up once from the game's variable table and reused for every in-use check.
        /// </summary>
        private static readonly int InUseHash = ZDOVars.s_inUse;

        /// <summary>
        /// An invalid or missing view counts as busy so callers skip the container. The owner never
        /// sees its own container as busy. Otherwise the ZDO's in-use int is read with a default of
        /// 0, so an unset key means free and only a value of 1 means another client has it open.
        /// </summary>
        internal static bool BusyForOthers(Container c, ZNetView nview)
        {
            if (nview == null || !nview.IsValid())
            {
                return true;
            }
            if (nview.IsOwner())
            {
                return false;
            }
            ZDO zdo = nview.GetZDO();
            return zdo != null && zdo.GetInt(InUseHash, 0) == 1;
        }

        /// <summary>
        /// Public always passes. Any setting other than Public or Private is refused outright.
        /// Private is refused for automation and otherwise allowed only when the piece's creator id
        /// equals playerId. If the piece ref is unresolved, the creator cannot be checked, so the
        /// answer is false.
        /// </summary>
        internal static bool PrivacyAllows(Container c, long playerId, bool automation)
        {
            if (c.m_privacy == Container.PrivacySetting.Public)
            {
                return true;
            }
            if (c.m_privacy != Container.PrivacySetting.Private)
            {
                return false;
            }
            if (automation)
            {
                return false;
            }
            Piece piece = ContainerPiece != null ? ContainerPiece(c) : null;
            return piece != null && piece.GetCreator() == playerId;
        }

        /// <summary>
        /// KeyCode.None short-circuits, so an unbound hotkey never reads as pressed. GetKeyDown is
        /// true only on the press frame, and an input exception reads as not pressed.
        /// </summary>
        internal static bool KeyDown(KeyCode key)
        {
            if (key == KeyCode.None)
            {
                return false;
            }
            try
            {
                return ZInput.GetKeyDown(key, false);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same guards as KeyDown, but GetKey stays true for every frame the key is held.
        /// </summary>
        internal static bool KeyHeld(KeyCode key)
        {
            if (key == KeyCode.None)
            {
                return false;
            }
            try
            {
                return ZInput.GetKey(key, false);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reports whether the console, chat, a text prompt, the menu, map text entry or the store
        /// is in front, so hotkeys do not fire while the player is typing. The first check that
        /// matches returns. An exception part-way through is swallowed, so the method then returns
        /// false.
        /// </summary>
        internal static bool KeyboardBusy()
        {
            try
            {
                if (Console.IsVisible())
                {
                    return true;
                }
                if (Chat.instance != null && Chat.instance.HasFocus())
                {
                    return true;
                }
                if (TextInput.IsVisible())
                {
                    return true;
                }
                if (Menu.IsVisible())
                {
                    return true;
                }
                if (Minimap.InTextInput())
                {
                    return true;
                }
                if (StoreGui.IsVisible())
                {
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        // Localization resolves its method and property once. References into the
        // game are never frozen in: a hotfix that renames Localize or the
        // selected-language member must cost us that one feature, not the mod.
        private static bool _locResolved;
        private static PropertyInfo _locInstance;
        private static MethodInfo _locLocalize;
        private static MethodInfo _locSelected;

        /// <summary>
        /// The flag is set before the lookup, so a failed or partial resolve is never retried.
        /// Whatever was not found simply stays null.
        /// </summary>
        private static void ResolveLocalization()
        {
            if (_locResolved) return;
            _locResolved = true;
            try
            {
                Type t = AccessTools.TypeByName("Localization");
                if (t == null) return;
                _locInstance = t.GetProperty("instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                // Only a public instance Localize taking a single string matches. The instance
                // property may be public or non-public but must be static.
                _locLocalize = t.GetMethod("Localize", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(string) }, null);
                _locSelected = t.GetMethod("GetSelectedLanguage", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
            }
            catch
            {
                // Absent: Localize below gives the token back unchanged.
            }
        }

        /// <summary>
        /// Text without a '$' skips reflection entirely, and null becomes "". For example, "Wood"
        /// comes back as is, while "$item_wood" goes to the game's Localize. When that call is
        /// unavailable or throws, the token is returned unchanged.
        /// </summary>
        internal static string Localize(string token)
        {
            if (string.IsNullOrEmpty(token) || token.IndexOf('$') < 0)
            {
                return token ?? "";
            }
            ResolveLocalization();
            try
            {
                object inst = _locInstance != null ? _locInstance.GetValue(null, null) : null;
                if (inst != null && _locLocalize != null)
                {
                    return (string)_locLocalize.Invoke(inst, new object[] { token });
                }
            }
            catch
            {
                // Fall through to the raw token.
            }
            return token;
        }

        // The language the game is set to, by the game's own name for it.
        internal static string SelectedLanguage()
        {
            // Tries three sources in order: the game's GetSelectedLanguage (only when it returns a
            // non-empty string), then the "language" player preference, then "English".
            ResolveLocalization();
            try
            {
                object inst = _locInstance != null ? _locInstance.GetValue(null, null) : null;
                if (inst != null && _locSelected != null)
                {
                    string lang = _locSelected.Invoke(inst, null) as string;
                    if (!string.IsNullOrEmpty(lang))
                    {
                        return lang;
                    }
                }
            }
            catch
            {
                // Fall through.
            }
            try
            {
                return PlayerPrefs.GetString("language", "English");
            }
            catch
            {
                return "English";
            }
        }

        // The menu's own picture of a piece.
        internal static Sprite PieceIcon(string prefab)
        {
            // Returns null when the scene is not ready, the prefab is unknown, or the prefab has
            // no Piece.
            try
            {
                if (ZNetScene.instance == null)
                {
                    return null;
                }
                GameObject go = ZNetScene.instance.GetPrefab(prefab);
                Piece p = go != null ? go.GetComponent<Piece>() : null;
                return p != null ? p.m_icon : null;
            }
            catch
            {
                return null;
            }
        }

        // The piece's name as the player sees it.
        internal static string PieceName(string prefab)
        {
            // On any miss this returns "", whereas ItemName below falls back to the prefab name
            // itself.
            try
            {
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                Piece p = go != null ? go.GetComponent<Piece>() : null;
                return p != null ? Localize(p.m_name) : "";
            }
            catch
            {
                return "";
            }
        }

        // The item's own name and picture, which is how the game shows it.
        internal static string ItemName(string prefab)
        {
            try
            {
                GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
                // m_shared.m_name holds a '$' token, so it goes through Localize. If the prefab is
                // unknown, the prefab name is returned.
                return d != null ? Localize(d.m_itemData.m_shared.m_name) : prefab;
            }
            catch
            {
                return prefab;
            }
        }

        internal static Sprite ItemIcon(string prefab)
        {
            try
            {
                if (ObjectDB.instance == null)
                {
                    return null;
                }
                GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
                ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
                return d != null ? d.m_itemData.GetIcon() : null;
            }
            catch
            {
                return null;
            }
        }

        // The same line the game shows when you take something, so it fades like one.
        internal static void Message(string text)
        {
            // Uses the top-left message slot with amount 0 and no icon. When the HUD does not
            // exist yet, nothing is shown.
            try
            {
                if (MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text, 0, null, false, false);
                }
            }
            catch
            {
            }
        }

        // The line the game puts dead centre.
        internal static void Center(string text)
        {
            try
            {
                // Same call as Message, but in the centre slot.
                if (MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, false);
                }
            }
            catch
            {
            }
        }
    }
}
