/*
 * Lets players give a player-built storage box a name of up to 32 characters, stored on the box's
 * own ZDO. Shift + E with a hammer on the belt opens a text prompt. The entered text comes back
 * through SetText, which packs the box id and the cleaned name and passes them to
 * ServerAuth.ToServer. On the server, OnRequest checks the feature flag, rate, prefab, reach and
 * wards, then writes the name itself or forwards it through RpcApply to the peer that owns the
 * ZDO. The hover patch reads the stored name back and shows it above the box's usual text.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // A name for a storage box, for locating it in a crowded base. The name belongs to the box, stored on
    // its own network object, so it is the same for everyone who opens it and survives a restart.
    internal sealed class ChestLabel : MonoBehaviour, TextReceiver
    {
        /// <summary>
        /// Names are stored under this ZDO key, so changing it leaves names already saved under the
        /// old key unread.
        /// </summary>
        private const string NameKey = "Cynotix.UQ.ChestName";
        /// <summary>
        /// RpcRename carries a client's request to the server, and RpcApply carries the server's
        /// forwarded write to the owning peer.
        /// </summary>
        internal const string RpcRename = "Cynotix.UQ.ChestRenameReq";
        internal const string RpcApply = "Cynotix.UQ.ChestRenameApply";

        private ZNetView _view;

        private void Awake() { _view = GetComponent<ZNetView>(); }

        /// <summary>
        /// Returns an empty string when the box has no valid view or no name stored.
        /// </summary>
        public string GetText() => _view != null && _view.IsValid() ? _view.GetZDO().GetString(NameKey, "") : "";

        public void SetText(string text)
        {
            if (_view == null || !_view.IsValid()) return;
            var pkg = new ZPackage();
            pkg.Write(_view.GetZDO().m_uid);
            // This is cleaned again on the server, so a request that skips this step still gets
            // the same limits.
            pkg.Write(Sanitize(text));
            ServerAuth.ToServer(RpcRename, pkg, OnRequest);
        }

        internal static void OnRequest(long sender, ZPackage pkg)
        {
            try
            {
                ZNet znet = ZNet.instance;
                // The server's own RenameContainers setting decides, whatever the requesting
                // client has set.
                if (znet == null || !znet.IsServer() || pkg == null || Cfg.RenameContainers == null || !Cfg.RenameContainers.Value) return;
                if (!ServerAuth.RateOk(sender)) return;

                // Reads in the same order SetText writes: the ZDOID first, then the string.
                ZDOID target = pkg.ReadZDOID();
                string name = Sanitize(pkg.ReadString());

                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(target) : null;
                if (zdo == null || !zdo.IsValid() || ZNetScene.instance == null) return;
                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                // Accepts only prefabs with both Container and Piece, the same boxes
                // ChestLabelAttach gives a ChestLabel.
                if (prefab == null || prefab.GetComponent<Container>() == null || prefab.GetComponent<Piece>() == null) return;

                // A player-built box, within reach of the sender, and not behind someone else's ward.
                if (!ServerAuth.Sender(sender, out Vector3 position, out long playerId)) return;
                // 36 is 6 squared, so the sender's reported position must be within 6 units of the
                // box, measured in 3D.
                if ((position - zdo.GetPosition()).sqrMagnitude > 36f) return;
                if (!ServerAuth.WardAllows(zdo.GetPosition(), playerId)) return;

                // When another peer owns the box, the server asks that peer to write the name.
                long owner = zdo.GetOwner();
                // An owner of 0 means nobody owns the ZDO; any other id that is not the server's
                // session means a remote peer holds it.
                if (owner != 0 && owner != ZDOMan.GetSessionID())
                {
                    if (ZRoutedRpc.instance == null) return;
                    var apply = new ZPackage();
                    apply.Write(target);
                    apply.Write(name);
                    ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcApply, apply);
                    return;
                }
                // The server claims an unowned box, then writes only if it really is the owner.
                if (owner == 0) zdo.SetOwner(ZDOMan.GetSessionID());
                if (zdo.IsOwner()) zdo.Set(NameKey, name);
            }
            catch (Exception e) { Plugin.Warn("Chest rename request: " + e.Message); }
        }

        internal static void OnApply(long sender, ZPackage pkg)
        {
            try
            {
                // Only a write forwarded by the server is accepted, and the name is cleaned again
                // before it is stored.
                if (pkg == null || !ServerAuth.FromServer(sender) || ZDOMan.instance == null) return;
                ZDOID target = pkg.ReadZDOID();
                string name = Sanitize(pkg.ReadString());
                ZDO zdo = ZDOMan.instance.GetZDO(target);
                // If ownership moved away while the message was in transit, the name is dropped.
                if (zdo != null && zdo.IsValid() && zdo.IsOwner()) zdo.Set(NameKey, name);
            }
            catch (Exception e) { Plugin.Warn("Chest rename apply: " + e.Message); }
        }

        private static string Sanitize(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            // Example: "  Ore\n<b>Iron</b>  " becomes "  Ore bIron/b  " and then "Ore bIron/b".
            // Removing the angle brackets keeps a name from adding its own rich-text tags to the
            // hover text.
            s = s.Replace("\n", " ").Replace("\r", " ").Replace("<", "").Replace(">", "").Trim();
            // The 32-character cap matches the limit passed to RequestText.
            return s.Length > 32 ? s.Substring(0, 32) : s;
        }
    }

    // Hammer on the hot bar (or equipped), not anywhere in the bag.
    internal static class ChestLabelRules
    {
        internal static bool HammerOnBelt()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return false;
            Inventory inv = player.GetInventory();
            if (inv == null) return false;
            var items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData it = items[i];
                if (it == null || it.m_shared == null || it.m_shared.m_name != "$item_hammer") continue;
                // Grid row 0 is the hot bar, so a hammer elsewhere in the bag counts only while
                // equipped.
                if (it.m_gridPos.y == 0 || it.m_equipped) return true;
            }
            return false;
        }
    }

    // Shift + E on a storage box, with a hammer on the belt, asks for a new name instead of opening it.
    [HarmonyPatch(typeof(Container), "Interact")]
    internal static class ChestLabelUse
    {
        private static bool Prefix(Container __instance, bool hold, bool alt, ref bool __result)
        {
            // Returning true lets the game's own Interact run, so a held or non-alt use opens the
            // box as usual.
            if (hold || !alt || Cfg.RenameContainers == null || !Cfg.RenameContainers.Value) return true;
            if (__instance == null || TextInput.instance == null || !ChestLabelRules.HammerOnBelt()) return true;
            // This client-side ward check only decides whether to show the prompt. The server
            // repeats its own check in WardAllows.
            if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)) return true;

            ChestLabel label = __instance.GetComponent<ChestLabel>();
            if (label == null) return true;
            TextInput.instance.RequestText(label, "$hud_rename", 32);
            // Reporting success and skipping the original method keeps the box from also opening.
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Container), "GetHoverText")]
    internal static class ChestLabelHover
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            if (Cfg.RenameContainers == null || !Cfg.RenameContainers.Value || __instance == null) return;
            ChestLabel label = __instance.GetComponent<ChestLabel>();
            // An empty hover text is left empty, so nothing is added where the game shows nothing.
            if (label == null || string.IsNullOrEmpty(__result)) return;

            string name = label.GetText();
            // Sanitize has already removed angle brackets, so a stored name cannot add its own
            // tags here.
            if (!string.IsNullOrEmpty(name)) __result = "<color=#6CEB5C><b>" + name + "</b></color>\n" + __result;
            if (ChestLabelRules.HammerOnBelt()) __result += "\n[<color=yellow><b>Shift + E</b></color>] " + Translation.T("chest_rename");
        }
    }
}
