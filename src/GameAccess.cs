using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UltimateQOL
{
    /// <summary>
    /// Game API that may change between Valheim versions goes through here: each member is looked up
    /// once, resolved by NAME when its parameters changed, and simply reported missing when it is gone,
    /// so the feature degrades and the mod keeps working.
    /// </summary>
    internal static class GameAccess
    {
        /// <summary>
        /// Null for a null type, an empty name, no match, or any lookup error other than an
        /// ambiguous match.
        /// </summary>
        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (type == null || string.IsNullOrEmpty(name)) return null;
            // When the member is still there with its familiar signature nothing else happens at all.
            try { return AccessTools.Method(type, name); }
            catch (AmbiguousMatchException) { /* overloads changed too — pick by shape below */ }
            catch (Exception) { return null; }

            // Parameters or overloads changed: choose by NAME. With several results the one with
            // the most parameters is taken.
            MethodInfo best = null;
            try
            {
                // DeclaredOnly means inherited methods are never candidates in this fallback.
                foreach (MethodInfo m in type.GetMethods(BindingFlags.Instance | BindingFlags.Static |
                                                         BindingFlags.Public | BindingFlags.NonPublic |
                                                         BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name) continue;
                    // Strict greater-than, so among equal parameter counts the first one
                    // GetMethods returned is kept.
                    if (best == null || m.GetParameters().Length > best.GetParameters().Length) best = m;
                }
            }
            catch { best = null; }
            return best;
        }

        // Calls a method found by name; parameters beyond the given arguments get their defaults.
        internal static object Call(MethodInfo m, object target, params object[] args)
        {
            // m must not be null. With more arguments than parameters, the extras are dropped.
            ParameterInfo[] ps = m.GetParameters();
            // A null argument array counts as no arguments.
            if (args == null) args = new object[0];
            // With an exact count the caller's array is passed as is, so ref/out results land in
            // it.
            if (ps.Length == args.Length) return m.Invoke(target, args);

            object[] full = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                if (i < args.Length) { full[i] = args[i]; continue; }
                // For ref/out parameters the element type decides the default, e.g. int& gives 0.
                Type pt = ps[i].ParameterType.IsByRef ? ps[i].ParameterType.GetElementType() : ps[i].ParameterType;
                // A declared default wins; otherwise a value type gets its zero value (false, 0)
                // and a reference type gets null.
                full[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : (pt != null && pt.IsValueType ? Activator.CreateInstance(pt) : null);
            }
            return m.Invoke(target, full);
        }

        // ---- capability probing ----
        private static AccessTools.FieldRef<T, F> Field<T, F>(string name)
        {
            try
            {
                // Checks that the field exists first, so a missing field gives a warning and null
                // instead of an exception.
                if (AccessTools.Field(typeof(T), name) == null) { Plugin.Warn("Game field not found: " + typeof(T).Name + "." + name); return null; }
                return AccessTools.FieldRefAccess<T, F>(name);
            }

            catch (Exception e) { Plugin.Warn("Game field unavailable: " + typeof(T).Name + "." + name + " (" + e.Message + ")"); return null; }
        }

        /// <summary>
        /// Exact parameter types are required here. A changed signature gives null, without the
        /// by-name fallback of FindMethod.
        /// </summary>
        private static D MakeDelegate<D>(Type type, string name, params Type[] args) where D : Delegate
        {
            try
            {
                MethodInfo m = AccessTools.Method(type, name, args);
                if (m == null) { Plugin.Warn("Game method not found: " + type.Name + "." + name); return null; }
                return AccessTools.MethodDelegate<D>(m);
            }
            catch (Exception e) { Plugin.Warn("Game method unavailable: " + type.Name + "." + name + " (" + e.Message + ")"); return null; }
        }

        // ---- resolved once at startup; null when the game no longer has the member ----
        internal static readonly AccessTools.FieldRef<Smelter, ZNetView> SmelterNView = Field<Smelter, ZNetView>("m_nview");
        internal static readonly AccessTools.FieldRef<Smelter, bool> SmelterHaveRoof = Field<Smelter, bool>("m_haveRoof");
        internal static readonly AccessTools.FieldRef<Smelter, bool> SmelterBlockedSmoke = Field<Smelter, bool>("m_blockedSmoke");
        /// <summary>
        /// The Smelter is passed as the first delegate argument.
        /// </summary>
        internal static readonly Action<Smelter, string, bool> SmelterQueueOre = MakeDelegate<Action<Smelter, string, bool>>(typeof(Smelter), "QueueOre", typeof(string), typeof(bool));
        internal static readonly Action<Smelter, float> SmelterSetFuel = MakeDelegate<Action<Smelter, float>>(typeof(Smelter), "SetFuel", typeof(float));
        internal static readonly Action<Smelter, float> SmelterSetBakeTimer = MakeDelegate<Action<Smelter, float>>(typeof(Smelter), "SetBakeTimer", typeof(float));
        internal static readonly AccessTools.FieldRef<Container, ZNetView> ContainerNView = Field<Container, ZNetView>("m_nview");
        internal static readonly AccessTools.FieldRef<Container, Piece> ContainerPiece = Field<Container, Piece>("m_piece");
        internal static readonly Func<Container, bool> ContainerLoad = MakeDelegate<Func<Container, bool>>(typeof(Container), "Load");
        internal static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> GridElements = Field<InventoryGrid, List<InventoryElement>>("m_elements");
        /// <summary>
        /// Plain FieldInfo: null without a warning when absent.
        /// </summary>
        internal static readonly FieldInfo ElementQueued = AccessTools.Field(typeof(InventoryElement), "m_queued");
        private static readonly int InUseHash = ZDOVars.s_inUse;

        /// <summary>
        /// Null when either the object or the game field is missing.
        /// </summary>
        internal static ZNetView NView(Smelter s) { return s == null || SmelterNView == null ? null : SmelterNView(s); }
        internal static ZNetView NView(Container c) { return c == null || ContainerNView == null ? null : ContainerNView(c); }

        // A container without a valid view, or one that someone else is using, is not written at all.
        internal static bool BusyForOthers(Container c, ZNetView nview)
        {
            // An absent or invalid view counts as busy, so nothing is written.
            if (nview == null || !nview.IsValid()) return true;
            // The owner is never blocked by the in-use flag.
            if (nview.IsOwner()) return false;
            ZDO zdo = nview.GetZDO();
            // Only the exact value 1 counts as in use; a missing ZDO counts as free.
            return zdo != null && zdo.GetInt(InUseHash, 0) == 1;
        }

        /// <summary>
        /// c must not be null. Any privacy setting other than Private and Public is refused.
        /// </summary>
        internal static bool PrivacyAllows(Container c, long playerId, bool automation)
        {
            switch (c.m_privacy)
            {
                case Container.PrivacySetting.Private:
                    // Never for automation, only for the player who built it.
                    if (automation) return false;
                    Piece piece = ContainerPiece == null ? null : ContainerPiece(c);
                    // Also refused when the piece field could not be resolved.
                    return piece != null && piece.GetCreator() == playerId;
                case Container.PrivacySetting.Public: return true;
                default: return false;
            }
        }

        // Input calls may throw when the game's input is not available.
        internal static bool KeyDown(KeyCode key) { try { return key != KeyCode.None && ZInput.GetKeyDown(key, false); } catch { return false; } }
        /// <summary>
        /// KeyCode.None never reads as pressed or held.
        /// </summary>
        internal static bool KeyHeld(KeyCode key) { try { return key != KeyCode.None && ZInput.GetKey(key, false); } catch { return false; } }
        /// <summary>
        /// True while any text field, console, menu or store is up, so hotkeys don't fire while
        /// typing. An exception counts as not busy.
        /// </summary>
        internal static bool KeyboardBusy()
        {
            try
            {
                if (Console.IsVisible()) return true;
                if (Chat.instance != null && Chat.instance.HasFocus()) return true;
                if (TextInput.IsVisible()) return true;
                if (Menu.IsVisible()) return true;
                if (Minimap.InTextInput()) return true;
                if (StoreGui.IsVisible()) return true;
            }
            catch { }
            return false;
        }

        // Tokens such as "$item_stone" are resolved through the game's localizer, so labels follow
        // the language the player picked. Token-free strings pass through.
        private static bool _locResolved;
        private static PropertyInfo _locInstance;
        private static MethodInfo _locLocalize;
        private static MethodInfo _locSelected;

        /// <summary>
        /// Runs once: the flag is set before the try, so a failed lookup is never retried and
        /// callers take their fallbacks.
        /// </summary>
        private static void ResolveLocalization()
        {
            if (_locResolved) return;
            _locResolved = true;
            try
            {
                Type loc = AccessTools.TypeByName("Localization");
                if (loc == null) return;
                _locInstance = loc.GetProperty("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                // Only the Localize(string) overload is bound.
                _locLocalize = loc.GetMethod("Localize", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string) }, null);
                _locSelected = loc.GetMethod("GetSelectedLanguage", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            }
            catch { }
        }

        // Bound once per localizer instance; when the method cannot be turned into a delegate
        // the reflection call is used instead.
        private static object _locTarget;
        private static Func<string, string> _locFn;

        internal static string Localize(string token)
        {
            // Null becomes "", and text without '$' is returned without touching the localizer.
            if (string.IsNullOrEmpty(token) || token.IndexOf('$') < 0) return token ?? "";
            ResolveLocalization();
            try
            {
                object inst = _locInstance != null ? _locInstance.GetValue(null, null) : null;
                if (inst != null && _locLocalize != null)
                {
                    // When the localizer instance changes, the delegate is rebound to the new
                    // object.
                    if (!ReferenceEquals(inst, _locTarget))
                    {
                        _locTarget = inst;
                        _locFn = null;
                        // With throwOnBindFailure false a mismatch gives null, and the reflection
                        // Invoke below is used.
                        try { _locFn = Delegate.CreateDelegate(typeof(Func<string, string>), inst, _locLocalize, false) as Func<string, string>; }
                        catch { _locFn = null; }
                    }
                    return _locFn != null ? _locFn(token) : (string)_locLocalize.Invoke(inst, new object[] { token });
                }
            }
            catch { }
            // On any failure the token comes back unchanged.
            return token;
        }

        /// <summary>The game's selected language; "English" when it cannot be read.</summary>
        internal static string SelectedLanguage()
        {
            ResolveLocalization();
            try
            {
                object inst = _locInstance != null ? _locInstance.GetValue(null, null) : null;
                if (inst != null && _locSelected != null)
                {
                    string l = _locSelected.Invoke(inst, null) as string;
                    // An empty or non-string result counts as unreadable.
                    if (!string.IsNullOrEmpty(l)) return l;
                }
            }
            catch { }
            try { return PlayerPrefs.GetString("language", "English"); } catch { return "English"; }
        }

        /// <summary>Prefab of a constructible piece: icon and localized name.</summary>
        internal static Sprite PieceIcon(string prefab)
        {
            try
            {
                // "@death" is not a prefab; it maps to the map's death-pin icon.
                if (prefab == "@death") return MapIcon(Minimap.PinType.Death);
                if (ZNetScene.instance == null) return null;
                GameObject go = ZNetScene.instance.GetPrefab(prefab);
                Piece piece = go != null ? go.GetComponent<Piece>() : null;
                return piece != null ? piece.m_icon : null;
            }
            catch { return null; }
        }

        internal static string PieceName(string prefab)
        {
            try
            {
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                Piece piece = go != null ? go.GetComponent<Piece>() : null;
                // An unknown prefab gives "" here, whereas ItemName returns the prefab name.
                return piece != null ? Localize(piece.m_name) : "";
            }
            catch { return ""; }
        }

        /// <summary>Name of an item as the player would see it in the inventory.</summary>
        internal static string ItemName(string prefab)
        {
            try
            {
                GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                return drop != null ? Localize(drop.m_itemData.m_shared.m_name) : prefab;
            }
            catch { return prefab; }
        }

        /// <summary>The map's own symbol for a pin kind.</summary>
        internal static Sprite MapIcon(Minimap.PinType type)
        {
            Minimap m = Minimap.instance;
            if (m == null || m.m_icons == null) return null;
            // The first entry for the pin type wins.
            for (int i = 0; i < m.m_icons.Count; i++) if (m.m_icons[i].m_name == type) return m.m_icons[i].m_icon;
            return null;
        }

        /// <summary>Icon of an item prefab (filter rows).</summary>
        internal static Sprite ItemIcon(string prefab)
        {
            try
            {
                if (ObjectDB.instance == null) return null;
                GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                return drop != null ? drop.m_itemData.GetIcon() : null;
            }
            catch { return null; }
        }

        /// <summary>A small message in the top-left corner.</summary>
        internal static void Message(string text)
        {
            // Exceptions are swallowed, so a message can be silently dropped.
            try { if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text, 0, null, false, false); } catch { }
        }

        /// <summary>A big message in the middle of the screen.</summary>
        internal static void Center(string text)
        {
            try { if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, false); } catch { }
        }
    }
}
