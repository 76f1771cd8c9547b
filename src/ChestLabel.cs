/*
 * Lets players name built containers and shows the name in hover text and as a floating tag. A
 * Harmony postfix on Container.Awake adds a ChestLabel to each container that is also a Piece. An
 * alt-interact with a hammer opens a text prompt whose result reaches SetText, which sends a
 * rename request to the server. The server checks rate, distance and ward access and then writes
 * the name into the container's ZDO, either itself or through the owning peer. Each label sits in
 * ChestTags.All while enabled, and TagStep rereads the name only after the ZDO data revision
 * changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Per-container component that is also the TextReceiver given to TextInput, so the entered
    /// name comes back through SetText.
    /// </summary>
    internal sealed class ChestLabel : MonoBehaviour, TextReceiver
    {
        private ZNetView _view;
        private GameObject _tag;
        /// <summary>
        /// Name the current tag was built from; null until the first read.
        /// </summary>
        private string _tagText;
        /// <summary>
        /// Set when ChestTags.Build fails and LastNotAChest is true; from then on TagStep returns
        /// at once until DropTag clears it.
        /// </summary>
        private bool _tagNone;
        /// <summary>
        /// Last ZDO data revision read; uint.MaxValue forces a reread on the next TagStep after a
        /// reset.
        /// </summary>
        private uint _tagRev = uint.MaxValue;

        /// <summary>
        /// Routed RPC names: RpcRename carries a request to the server and RpcApply carries the
        /// approved name to the ZDO owner. NameKey is the ZDO string key, so every peer reads the
        /// same name.
        /// </summary>
        internal const string RpcRename = "Cynotix.UQ.ChestRenameReq";
        internal const string RpcApply = "Cynotix.UQ.ChestRenameApply";
        private const string NameKey = "Cynotix.UQ.ChestName";

        private void Awake() { _view = GetComponent<ZNetView>(); }

        private void OnEnable() { ChestTags.All.Add(this); }

        /// <summary>
        /// Removing the label from ChestTags.All and dropping the tag leaves no floating tag behind
        /// a disabled container.
        /// </summary>
        private void OnDisable()
        {
            ChestTags.All.Remove(this);
            DropTag();
        }

        /// <summary>
        /// Resets every tag field to its starting value, so the next TagStep rereads the name and
        /// may build a new tag.
        /// </summary>
        internal void DropTag()
        {
            if (_tag != null) UnityEngine.Object.Destroy(_tag);
            _tag = null;
            _tagText = null;
            _tagRev = uint.MaxValue;
            _tagNone = false;
        }

        /// <summary>
        /// max2 is a squared distance compared with sqrMagnitude. Example: with max2 = 100 (10 m),
        /// a viewer 12 m away (d2 144) hides the tag, and one beyond 30 m (d2 &gt; 900) destroys
        /// it, so it is rebuilt on return.
        /// </summary>
        internal void TagStep(Vector3 me, float max2)
        {
            if (_tagNone) return;
            // Without a valid ZDO there is no name to read, so any existing tag is dropped.
            if (_view == null || !_view.IsValid())
            {
                if (_tag != null) DropTag();
                return;
            }
            float d2 = (transform.position - me).sqrMagnitude;
            if (d2 > max2)
            {
                if (_tag == null) return;
                if (d2 > max2 * 9f) { UnityEngine.Object.Destroy(_tag); _tag = null; }
                else if (_tag.activeSelf) _tag.SetActive(false);
                return;
            }
            var zdo = _view.GetZDO();
            uint rev = zdo.DataRevision;
            // The string lookup runs only after a data revision change, not on every step.
            if (rev != _tagRev)
            {
                _tagRev = rev;
                string t = zdo.GetString(NameKey, "");
                // Only a changed name discards the tag; an unrelated data change keeps the
                // existing one.
                if (!string.Equals(t, _tagText, StringComparison.Ordinal))
                {
                    if (_tag != null) UnityEngine.Object.Destroy(_tag);
                    _tag = null;
                    _tagText = t;
                }
            }
            if (string.IsNullOrEmpty(_tagText)) return;
            if (_tag == null)
            {
                // When TakeBuild refuses, the tag stays missing and building is tried again on a
                // later step.
                if (!ChestTags.TakeBuild()) return;
                _tag = ChestTags.Build(this, _tagText);
                // After a failed build, LastNotAChest decides whether to stop for good or retry
                // later.
                if (_tag == null) { _tagNone = ChestTags.LastNotAChest; return; }
            }
            if (!_tag.activeSelf) _tag.SetActive(true);
        }

        // ---- shared contract ----
        public string GetText()
        {
            // Reads straight from the ZDO, so hover text shows a new name as soon as the ZDO
            // update arrives; empty without a valid view.
            if (_view == null || !_view.IsValid()) return "";
            return _view.GetZDO().GetString(NameKey, "");
        }

        public void SetText(string text)
        {
            if (_view == null || !_view.IsValid()) return;
            // The package holds the ZDO id and then the sanitized name, the order OnRequest and
            // OnApply read them in. Passing OnRequest lets a host handle its own request without
            // an RPC.
            var pkg = new ZPackage();
            pkg.Write(_view.GetZDO().m_uid);
            pkg.Write(Sanitize(text));
            ServerAuth.ToServer(RpcRename, pkg, OnRequest);
        }

        /// <summary>
        /// Server-side handler. Checks run in this order: server role and config flag, sender rate,
        /// a valid ZDO whose prefab has both Container and Piece, sender distance (36 is 6
        /// squared), then ward access. The name is sanitized again because it comes from the
        /// client.
        /// </summary>
        internal static void OnRequest(long sender, ZPackage pkg)
        {
            try
            {
                var znet = ZNet.instance;
                if (znet == null || !znet.IsServer() || pkg == null || Cfg.RenameContainers == null || !Cfg.RenameContainers.Value) return;
                if (!ServerAuth.RateOk(sender)) return;
                var id = pkg.ReadZDOID();
                string text = Sanitize(pkg.ReadString());
                var zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
                if (zdo == null || !zdo.IsValid() || ZNetScene.instance == null) return;
                // only relabel real container prefabs that also carry Piece
                var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (prefab == null || prefab.GetComponent<Container>() == null || prefab.GetComponent<Piece>() == null) return;
                var pos = zdo.GetPosition();
                // reject requests for containers more than 6 m away from the sender
                if (!ServerAuth.Sender(sender, out var at, out var player) || (at - pos).sqrMagnitude > 36f) return;
                // respect private areas for container renaming
                if (!ServerAuth.WardAllows(pos, player)) return;
                long owner = zdo.GetOwner();
                // Only the owner can write ZDO data. A ZDO owned by another peer gets the name
                // forwarded to that peer through RpcApply, and an unowned one is claimed by the
                // server first.
                if (owner != 0L && owner != ZDOMan.GetSessionID())
                {
                    if (ZRoutedRpc.instance == null) return;
                    var apply = new ZPackage();
                    apply.Write(id);
                    apply.Write(text);
                    ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcApply, apply);
                    return;
                }
                if (owner == 0L) zdo.SetOwner(ZDOMan.GetSessionID());
                // If claiming did not make this server the owner, nothing is written.
                if (!zdo.IsOwner()) return;
                zdo.Set(NameKey, text);
            }
            catch (Exception ex)
            {
                Plugin.Warn("Chest rename request: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on the owning peer. It takes packages only from the server as judged by
        /// ServerAuth.FromServer, and writes only while this peer still owns the ZDO.
        /// </summary>
        internal static void OnApply(long sender, ZPackage pkg)
        {
            try
            {
                if (pkg == null || !ServerAuth.FromServer(sender) || ZDOMan.instance == null) return;
                var id = pkg.ReadZDOID();
                string text = Sanitize(pkg.ReadString());
                var zdo = ZDOMan.instance.GetZDO(id);
                if (zdo != null && zdo.IsValid() && zdo.IsOwner())
                    zdo.Set(NameKey, text);
            }
            catch (Exception ex)
            {
                Plugin.Warn("Chest rename apply: " + ex.Message);
            }
        }

        /// <summary>
        /// Null or whitespace becomes empty, which clears the name. Newlines become spaces and
        /// angle brackets are removed so the name cannot add rich-text tags to the hover text. The
        /// result is trimmed and cut to 32 characters, the prompt's limit. Example: "
        /// &lt;b&gt;Ore\nBox&lt;/b&gt; " becomes "bOre Box/b".
        /// </summary>
        private static string Sanitize(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            s = s.Replace("\n", " ").Replace("\r", " ").Replace("<", "").Replace(">", "").Trim();
            return s.Length > 32 ? s.Substring(0, 32) : s;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Container), "Awake")]
    internal static class ChestLabelAttach
    {
        /// <summary>
        /// Only containers that are also Pieces get a label, so only built containers can be named;
        /// the existing-component check prevents a second label.
        /// </summary>
        private static void Postfix(Container __instance)
        {
            if (__instance == null) return;
            if (__instance.GetComponent<Piece>() == null) return;
            if (__instance.GetComponent<ChestLabel>() != null) return;
            __instance.gameObject.AddComponent<ChestLabel>();
        }
    }

    // Renaming needs a hammer in inventory row 0 or equipped.
    internal static class ChestLabelRules
    {
        private static string _hint = "Shift + E";
        /// <summary>
        /// Starts far in the past so the first KeyHint call builds the hint.
        /// </summary>
        private static float _hintAt = -100f;

        /// <summary>
        /// Rebuilds at most every 3 s of unscaled time. A localized key that is empty or still
        /// contains '$' counts as untranslated and falls back to "Shift" or "E".
        /// </summary>
        internal static string KeyHint()
        {
            if (UnityEngine.Time.unscaledTime - _hintAt < 3f) return _hint;
            _hintAt = UnityEngine.Time.unscaledTime;
            string use = GameAccess.Localize("$KEY_Use");
            if (string.IsNullOrEmpty(use) || use.IndexOf('$') >= 0) use = "E";
            string alt = GameAccess.Localize("$KEY_AltPlace");
            if (string.IsNullOrEmpty(alt) || alt.IndexOf('$') >= 0) alt = "Shift";
            _hint = alt + " + " + use;
            return _hint;
        }

        /// <summary>
        /// Finds hammers by shared item name; any hammer in row 0 or equipped is enough.
        /// </summary>
        internal static bool HammerOnBelt()
        {
            var player = Player.m_localPlayer;
            if (player == null) return false;
            var inv = player.GetInventory();
            if (inv == null) return false;
            var all = inv.GetAllItems();
            for (int i = 0; i < all.Count; i++)
            {
                var item = all[i];
                if (item == null || item.m_shared == null) continue;
                if (item.m_shared.m_name != "$item_hammer") continue;
                // row 0 or equipped
                if (item.m_gridPos.y == 0 || item.m_equipped) return true;
            }
            return false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Container), "Interact")]
    internal static class ChestLabelUse
    {
        private static bool Prefix(Container __instance, bool hold, bool alt, ref bool __result)
        {
            // Only a single alt-interact press is taken over. Held or plain use, and any failed
            // check, fall through to normal container use.
            if (hold || !alt) return true;
            if (Cfg.RenameContainers == null || !Cfg.RenameContainers.Value) return true;
            if (__instance == null || TextInput.instance == null) return true;
            if (!ChestLabelRules.HammerOnBelt()) return true;
            // the game's own ward access check
            if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)) return true;
            var label = __instance.GetComponent<ChestLabel>();
            if (label == null) return true;
            // Opens the game's text prompt with a 32-character limit; the entered name returns
            // through label.SetText. Returning false skips the original Interact, and __result
            // true marks it handled.
            TextInput.instance.RequestText(label, "$hud_rename", 32);
            __result = true;
            return false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Container), "GetHoverText")]
    internal static class ChestLabelHover
    {
        /// <summary>
        /// -1 never equals a real Translation.Version, so the first hover builds fresh text.
        /// </summary>
        private static int _lang = -1;

        // cache of the last hover text input and the text built from it
        private static string _in, _display, _out;
        /// <summary>
        /// The cache is reused only when the incoming text, name, hammer state, key hint and
        /// language all match the last call.
        /// </summary>
        private static bool _hammer;
        private static string _keys;

        private static void Postfix(Container __instance, ref string __result)
        {
            if (Cfg.RenameContainers == null || !Cfg.RenameContainers.Value || __instance == null) return;
            try
            {
                var label = __instance.GetComponent<ChestLabel>();
                if (label == null) return;
                if (string.IsNullOrEmpty(__result)) return;
                string display = label.GetText();
                bool hammer = ChestLabelRules.HammerOnBelt();
                // Reusing _out avoids rebuilding strings on every call while the same container
                // stays hovered.
                if (_out != null && hammer == _hammer && string.Equals(ChestLabelRules.KeyHint(), _keys) && _lang == Translation.Version
                    && string.Equals(display, _display) && string.Equals(__result, _in))
                {
                    __result = _out;
                    return;
                }
                _in = __result;
                _display = display;
                _hammer = hammer;
                _keys = ChestLabelRules.KeyHint();
                _lang = Translation.Version;
                // The name becomes a coloured bold first line; the rename hint is added only while
                // a hammer qualifies.
                if (!string.IsNullOrEmpty(display)) __result = "<color=#6CEB5C><b>" + display + "</b></color>\n" + __result;
                if (hammer) __result = __result + "\n[<color=yellow><b>" + ChestLabelRules.KeyHint() + "</b></color>] " + Translation.T("chest_rename");
                _out = __result;
            }
            catch (Exception ex)
            {
                // Exceptions are caught so the game's hover text is still returned.
                ErrorGuards.Once("p:ChestLabelHover", "Chest name on hover: " + ex.Message);
            }
        }
    }
}
