/*
 * Adds a drag handle that resizes the build panel, a line naming the source mod on piece
 * descriptions and item tooltips, a note of peers the server refuses, and warmth from torches and
 * fires. In the warmth code, each Tick picks one source in order: a lit torch in the local
 * player's own hand, then a nearby player's torch, then a nearby burning fire. Tick then sets
 * Warming and _warmSe, which the AddStatusEffect prefix reads through Blocks to refuse new cold
 * and freezing. Show and Hide keep one custom status effect on the player's SEMan that names the
 * current source. All of this state is static and shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UltimateQOL
{
    // A handle on the build panel that resizes it by dragging. The panel is kept
    // at least MinWidth x MinHeight and is clamped on screen when the drag ends.
    internal sealed class BuildPanelResizer : MonoBehaviour,
        IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerEnterHandler, IPointerExitHandler
    {
        private const float MinWidth = 300f;
        private const float MinHeight = 200f;
        /// <summary>
        /// Both flags feed Paint, so the handle stays highlighted while a drag continues even after
        /// the pointer leaves it.
        /// </summary>
        private bool _hover;
        private bool _drag;

        private void Paint()
        {
            // Alpha is 0.95 while hovered or dragged and 0.35 otherwise; without an Image the call
            // changes nothing.
            Image img = GetComponent<Image>();
            if (img != null)
                img.color = new Color(1f, 0.85f, 0.45f, _hover || _drag ? 0.95f : 0.35f);
        }

        public void OnPointerEnter(PointerEventData e)
        {
            _hover = true;
            Paint();
        }

        public void OnPointerExit(PointerEventData e)
        {
            _hover = false;
            Paint();
        }

        public void OnBeginDrag(PointerEventData e)
        {
            _drag = true;
            Paint();
        }

        public void OnDrag(PointerEventData e)
        {
            // The handle resizes its parent, so a handle without a RectTransform parent does
            // nothing.
            RectTransform rt = transform.parent as RectTransform;
            if (rt == null) return;
            // Divides the pointer's screen-pixel delta by the panel scale, so at scale 2 a 10 px
            // move changes the size by 5 units.
            Vector2 d = e.delta / BuildPanelLayout.Scale(rt);
            // The size is kept as an extra over BuildPanelLayout.Original, so the current extra is
            // the present sizeDelta minus that base.
            Vector2 deltaBefore = rt.sizeDelta - BuildPanelLayout.Original;
            // Screen y grows upward, so y is negated: moving the pointer down gives a negative
            // delta and makes the panel taller.
            BuildPanelLayout.SetExtra(deltaBefore + new Vector2(d.x, -d.y));
            // The new size is applied first and then measured; any axis that fell below its
            // minimum goes back to its old extra while the other axis keeps the move.
            if (rt.rect.width < MinWidth || rt.rect.height < MinHeight)
            {
                Vector2 adjusted = deltaBefore + new Vector2(d.x, -d.y);
                // Example: at width 305, a drag of -10 in x gives 295, below 300, so x keeps its
                // old extra and only the height change stays.
                if (rt.rect.width < MinWidth) adjusted.x = deltaBefore.x;
                if (rt.rect.height < MinHeight) adjusted.y = deltaBefore.y;
                BuildPanelLayout.SetExtra(adjusted);
            }
        }

        public void OnEndDrag(PointerEventData e)
        {
            _drag = false;
            Paint();
            RectTransform rt = transform.parent as RectTransform;
            if (rt != null)
            {
                // Clamping comes before the two reports, so the stored size and position are the
                // ones left after clamping.
                BuildPanelLayout.ClampOnScreen(rt);
                BuildPanelLayout.Resized(rt.sizeDelta);
                BuildPanelLayout.Moved(rt.anchoredPosition);
            }
        }
    }

    // Re-lays-out the panel whenever the build menu opens.
    [HarmonyPatch(typeof(BuildUi), "OpenBuildMenu")]
    internal static class BuildPanelOpenPatch
    {
        private static void Postfix(BuildUi __instance)
        {
            // A failure is caught so opening the menu goes on, and it is reported through
            // ErrorGuards.Once under a fixed key.
            try { BuildPanelLayout.OnOpen(__instance); }
            catch (Exception ex) { ErrorGuards.Once("p:BuildPanelLayout", "Build menu layout: " + ex.Message); }
        }
    }

    // ----------------------------------------------------------------------
    // Which mod each piece and item comes from.
    // ----------------------------------------------------------------------

    // A modded piece's description box grows by a line naming it.
    [HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
    internal static class PieceOriginPatch
    {
        /// <summary>
        /// Remembers the last piece and its lookup result, including an empty one, so repeated
        /// calls for the same piece skip ModCatalog.
        /// </summary>
        private static Piece _piece;
        private static string _mod;

        private static void Postfix(Hud __instance, Piece __0)
        {
            try
            {
                // The config entry may be unbound, and the description text is required, so either
                // case leaves the text untouched.
                if (Cfg.BuildPieceMod == null || !Cfg.BuildPieceMod.Value
                    || __instance == null || __0 == null || __instance.m_pieceDescription == null) return;
                if (!ReferenceEquals(__0, _piece))
                {
                    string n = __0.gameObject.name;
                    // Instantiated objects carry a 7-character "(Clone)" suffix, so
                    // "piece_x(Clone)" becomes "piece_x" before the lookup.
                    if (n.EndsWith("(Clone)", StringComparison.Ordinal)) n = n.Substring(0, n.Length - 7);
                    _piece = __0;
                    _mod = ModCatalog.OriginOf(n);
                }
                string mod = _mod;
                // Pieces with no known origin keep their description as it was.
                if (string.IsNullOrEmpty(mod)) return;
                TMPro.TMP_Text tx = __instance.m_pieceDescription;
                // Trailing whitespace is trimmed so exactly one newline comes before the origin
                // line.
                tx.text = (tx.text ?? "").TrimEnd() + "\n" + BuildPanelLayout.OriginLine(mod);
            }
            catch (Exception ex) { ErrorGuards.Once("p:PieceOrigin", "Piece origin: " + ex.Message); }
        }
    }

    // And a modded item's tooltip grows a line naming it.
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip",
        new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class ItemOriginPatch
    {
        // Uses the item's drop prefab name as the lookup key; items without a drop prefab, or with
        // the setting off, keep their tooltip.
        private static void Postfix(ItemDrop.ItemData __0, ref string __result)
        {
            try
            {
                if (Cfg.ItemMod == null || !Cfg.ItemMod.Value || __0 == null || __result == null
                    || __0.m_dropPrefab == null) return;
                string mod = ModCatalog.OriginOf(__0.m_dropPrefab.name);
                if (string.IsNullOrEmpty(mod)) return;
                // As with pieces, trailing whitespace is trimmed so one newline comes before the
                // origin line.
                __result = __result.TrimEnd() + "\n" + BuildPanelLayout.OriginLine(mod);
            }
            catch (Exception ex) { ErrorGuards.Once("p:ItemOrigin", "Item origin: " + ex.Message); }
        }
    }

    // ----------------------------------------------------------------------
    // Whitelist admission: note who got turned away, without suppressing anything.
    //
    // The prefix reads the joining peer's name from the package and rewinds it,
    // so the postfix can report the peer by name.
    // ----------------------------------------------------------------------

    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    internal static class RefusedPatch
    {
        /// <summary>
        /// Runs only on the server. It reads a long, a string, a uint and a Vector3, then takes the
        /// next string as the peer's name.
        /// </summary>
        private static void Prefix(ZNet __instance, ZPackage __1, out string __state)
        {
            __state = null;
            try
            {
                if (__instance == null || !__instance.IsServer() || __1 == null) return;
                // The start position is saved so the finally block can rewind, and the patched
                // method then reads the package from the same point.
                int p = __1.GetPos();
                try
                {
                    __1.ReadLong();
                    __1.ReadString();
                    __1.ReadUInt();
                    __1.ReadVector3();
                    // If any read throws, the outer catch leaves __state null and the postfix gets
                    // no name.
                    __state = __1.ReadString();
                }
                finally { __1.SetPos(p); }
            }
            catch { __state = null; }
        }

        private static void Postfix(ZNet __instance, ZRpc __0, string __state)
        {
            try
            {
                // The name may be null here when the prefix could not read it.
                if (__instance != null && __instance.IsServer()) Management.NoteRefused(__instance, __0, __state);
            }
            catch (Exception ex) { Plugin.Warn("Whitelist list: " + ex.Message); }
        }
    }

    // ----------------------------------------------------------------------
    // Torch warmth: a lit torch in hand, a nearby player's lit torch, or a nearby
    // lit fire keeps cold and freezing off the local player.
    // ----------------------------------------------------------------------
    internal static class TorchWarmth
    {
        /// <summary>
        /// Both switches read false while their config entry is unbound.
        /// </summary>
        internal static bool On { get { return Cfg.TorchWarmth != null && Cfg.TorchWarmth.Value; } }
        internal static bool PlacedOn { get { return Cfg.PlacedTorchWarmth != null && Cfg.PlacedTorchWarmth.Value; } }

        // The reach, derived from the fire_pit's heat area.
        private static float _radius = -1f;
        /// <summary>
        /// Finds the first Heat effect area on fire_pit that has a sphere collider, multiplies its
        /// radius by the largest lossy scale axis, halves it and clamps it to 1–3. A radius of 3 at
        /// scale 1 gives 1.5, and 10 gives 5, clamped to 3.
        /// </summary>
        internal static float Radius
        {
            get
            {
                if (_radius > 0f) return _radius;
                // Returns 1.5 without caching before ZNetScene exists, so the prefab is read on a
                // later call.
                if (ZNetScene.instance == null) return 1.5f;
                float r = 0f;
                try
                {
                    GameObject fp = ZNetScene.instance.GetPrefab("fire_pit");
                    if (fp != null)
                    {
                        EffectArea[] areas = fp.GetComponentsInChildren<EffectArea>(true);
                        for (int i = 0; i < areas.Length; i++)
                        {
                            EffectArea ea = areas[i];
                            if (ea == null || (ea.m_type & EffectArea.Type.Heat) == 0) continue;
                            SphereCollider sc = ea.GetComponent<Collider>() as SphereCollider;
                            if (sc == null) continue;
                            Vector3 s = ea.transform.lossyScale;
                            r = sc.radius * Mathf.Max(s.x, Mathf.Max(s.y, s.z));
                            break;
                        }
                    }
                }
                catch { r = 0f; }
                // When no heat area is found or the lookup throws, 1.5 is cached and no later call
                // looks again.
                _radius = r > 0f ? Mathf.Clamp(r * 0.5f, 1f, 3f) : 1.5f;
                return _radius;
            }
        }

        // A torch held by another living, non-swimming player within reach.
        private static readonly Dictionary<int, ItemDrop> TorchOf = new Dictionary<int, ItemDrop>();
        /// <summary>
        /// Returns the torch of the first qualifying player in GetAllPlayers order, not the nearest
        /// one.
        /// </summary>
        internal static ItemDrop OtherTorch(Player me)
        {
            float r = Radius;
            Vector3 mine = me.transform.position;
            List<Player> all = Player.GetAllPlayers();
            for (int k = 0; k < all.Count; k++)
            {
                Player other = all[k];
                if (other == null || ReferenceEquals(other, me)) continue;
                // Compares squared distances, so no square root is taken for each player.
                if ((other.transform.position - mine).sqrMagnitude > r * r) continue;
                if (other.IsDead() || other.IsSwimming()) continue;

                // Their equipped items are read from their networked state.
                ZNetView znv = other.GetComponent<ZNetView>();
                ZDO zdo = znv != null && znv.IsValid() ? znv.GetZDO() : null;
                if (zdo == null) continue;
                // The right-hand item is checked before the left.
                ItemDrop held = TorchItem(zdo.GetInt(ZDOVars.s_rightItem, 0));
                if (held == null) held = TorchItem(zdo.GetInt(ZDOVars.s_leftItem, 0));
                if (held != null) return held;
            }
            return null;
        }

        /// <summary>
        /// Maps an item hash to its torch prefab, or to null when the item is not a torch, and
        /// caches both results.
        /// </summary>
        private static ItemDrop TorchItem(int hash)
        {
            if (hash == 0) return null;
            ItemDrop hit;
            if (TorchOf.TryGetValue(hash, out hit)) return hit;
            hit = null;
            try
            {
                GameObject p = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
                ItemDrop id = p != null ? p.GetComponent<ItemDrop>() : null;
                if (id != null && id.m_itemData != null && AsTorch(id.m_itemData) != null) hit = id;
            }
            catch { hit = null; }
            // The result is cached only while ObjectDB exists, so a null from a lookup before it
            // loads is not kept for good.
            if (ObjectDB.instance != null) TorchOf[hash] = hit;
            return hit;
        }

        // A placed, burning fire within reach. It is re-found every couple of
        // seconds, which also notices fires placed since.
        private static readonly List<Piece> Near = new List<Piece>(64);
        private static Piece _placed;
        private static Fireplace _placedFire;
        /// <summary>
        /// Holds the Time.time of the next rescan.
        /// </summary>
        private static float _placedAt;
        internal static Piece PlacedFire(Player p)
        {
            if (!PlacedOn || p == null) { _placed = null; _placedFire = null; return null; }
            float now = Time.time;
            // Rescans when due, or when time ran back more than 3 s. With _placedAt 102 and now
            // 10, 10 < 99, so a rescan runs.
            if (now >= _placedAt || now < _placedAt - 3f)
            {
                _placedAt = now + 2f;
                FindPlaced(p.transform.position);
            }
            if (_placed == null || _placedFire == null) return null;
            // Between scans the cached fire is still checked for burning on each call, so a fire
            // that goes out stops warming at once.
            try { if (!_placedFire.IsBurning()) return null; }
            catch { return null; }
            return _placed;
        }

        private static void FindPlaced(Vector3 pos)
        {
            // Picks the nearest burning Fireplace within Radius. Near is cleared after use so the
            // list keeps no pieces.
            _placed = null; _placedFire = null;
            Near.Clear();
            try { Piece.GetAllPiecesInRadius(pos, Radius, Near); }
            catch { Near.Clear(); }
            float best = float.MaxValue;
            for (int i = 0; i < Near.Count; i++)
            {
                Piece pc = Near[i];
                if (pc == null) continue;
                Fireplace fp = pc.GetComponent<Fireplace>();
                if (fp == null) continue;
                // Fires that already carry their own heat area are left to the game.
                if (GivesHeat(pc)) continue;
                bool burning = false;
                try { burning = fp.IsBurning(); } catch { }
                if (!burning) continue;
                float d = (pc.transform.position - pos).sqrMagnitude;
                if (d < best) { best = d; _placed = pc; _placedFire = fp; }
            }
            Near.Clear();
        }

        /// <summary>
        /// Keyed by instance ID and cleared as a whole once it holds more than 1024 entries, so it
        /// cannot grow without bound.
        /// </summary>
        private static readonly Dictionary<int, bool> HeatOf = new Dictionary<int, bool>();
        private static bool GivesHeat(Piece pc)
        {
            int id = pc.GetInstanceID();
            bool hit;
            if (HeatOf.TryGetValue(id, out hit)) return hit;
            hit = false;
            try
            {
                EffectArea[] areas = pc.GetComponentsInChildren<EffectArea>(true);
                for (int i = 0; i < areas.Length; i++)
                {
                    if (areas[i] != null && (areas[i].m_type & EffectArea.Type.Heat) != 0) { hit = true; break; }
                }
            }
            catch { }
            if (HeatOf.Count > 1024) HeatOf.Clear();
            HeatOf[id] = hit;
            return hit;
        }

        // ----------------------------------------------------------------------
        // Turning cold off. Every add goes through SEMan.AddStatusEffect, where the
        // patch below asks Blocks() whether cold or freezing may be added.
        // ----------------------------------------------------------------------

        private static int ColdHash { get { return SEMan.s_statusEffectCold; } }
        private static int FreezingHash { get { return SEMan.s_statusEffectFreezing; } }
        private static int WetHash { get { return SEMan.s_statusEffectWet; } }

        private static SEMan _warmSe;               // only that player's cold is blocked
        private static bool _shown;
        private static int _warmHash;
        private static float _nextTick;
        /// <summary>
        /// Used in Make to clear the name hash the clone copies from the campfire effect.
        /// </summary>
        private static readonly FieldInfo NameHashField = AccessTools.Field(typeof(StatusEffect), "m_nameHash");
        private static readonly Dictionary<string, SE_Stats> Warm = new Dictionary<string, SE_Stats>();

        /// <summary>
        /// Read by Blocks; true only while Tick has found a source for the local player.
        /// </summary>
        internal static bool Warming;
        /// <summary>
        /// Refuses only cold and freezing, and only for the SEMan Tick recorded, so other
        /// characters are never affected.
        /// </summary>
        internal static bool Blocks(SEMan se, int nameHash)
        {
            if (!Warming || se == null || se != _warmSe) return false;
            return nameHash == ColdHash || nameHash == FreezingHash;
        }
        internal static void Tick()
        {
            // When both features are off but the effect is still shown, Tick goes on so Hide can
            // remove it.
            if (!On && !PlacedOn && !_shown) { Warming = false; _warmSe = null; return; }
            float now = Time.unscaledTime;
            // Throttles to one run per 0.5 s of unscaled time; the second test forces a run if the
            // clock ran back more than 2 s. With _nextTick at 100.5, a call at 100.2 is skipped
            // and one at 101 runs.
            if (now < _nextTick && now > _nextTick - 2f) return;
            _nextTick = now + 0.5f;
            Player p = Player.m_localPlayer;
            if (p == null) { Warming = false; _warmSe = null; return; }
            SEMan se = null;
            try { se = p.GetSEMan(); } catch { }
            if (se == null) { Warming = false; _warmSe = null; return; }
            if (p.IsDead())
            {
                Warming = false;
                _warmSe = null;
                Hide(se);
                return;
            }
            // Sources are tried in order, and each later one is looked at only when the earlier
            // ones give nothing.
            ItemDrop.ItemData t = On ? LitTorch(p) : null;   // a lit torch in the player's own hand
            ItemDrop other = null;
            // Another player's torch counts only while this player is neither swimming nor wet.
            if (t == null && On && !p.IsSwimming())
            {
                bool wetA = false;
                try { wetA = se.HaveStatusEffect(WetHash); } catch { }
                if (!wetA) other = OtherTorch(p);
            }
            // PlacedFire is called only when no torch is found, so its rescan timer only moves
            // forward then.
            Piece fire = t == null && other == null ? PlacedFire(p) : null;
            Warming = t != null || other != null || fire != null;
            _warmSe = Warming ? se : null;
            if (!Warming)
            {
                Hide(se);
                return;
            }
            // Blocking only stops new adds, so cold or freezing already present is removed here
            // each tick.
            try { if (se.HaveStatusEffect(ColdHash)) se.RemoveStatusEffect(ColdHash, true); } catch { }
            try { if (se.HaveStatusEffect(FreezingHash)) se.RemoveStatusEffect(FreezingHash, true); } catch { }
            // The status effect's name and icon follow whichever source was found.
            if (t != null)
            {
                Sprite ic = null;
                try { ic = t.GetIcon(); } catch { }
                Show(se, t.m_shared.m_name, ic);
            }
            else if (other != null)
            {
                Sprite ic = null;
                try { ic = other.m_itemData.GetIcon(); } catch { }
                Show(se, other.m_itemData.m_shared.m_name, ic);
            }
            else
            {
                // The placed fire shows its own name and icon.
                Show(se, fire.m_name, fire.m_icon);
            }
        }

        /// <summary>
        /// Keeps one effect per token in Warm. A different effect already shown is removed first,
        /// so at most one warmth effect is on at a time.
        /// </summary>
        private static void Show(SEMan se, string token, Sprite icon)
        {
            try
            {
                // The status effect is named by a localisation token.
                if (string.IsNullOrEmpty(token)) token = "$item_torch";
                SE_Stats st;
                // A null or missing entry is rebuilt; if Make gives null, nothing is shown this
                // tick.
                if (!Warm.TryGetValue(token, out st) || st == null)
                {
                    st = Make(token, icon);
                    if (st == null) return;
                    Warm[token] = st;
                }
                int h = ((StatusEffect)st).NameHash();
                if (_shown && h != _warmHash)
                {
                    try { se.RemoveStatusEffect(_warmHash, true); } catch { }
                    _shown = false;
                }
                // The effect is re-added when it is not on the SEMan, for example after something
                // else removed it.
                if (!_shown || !se.HaveStatusEffect(h))
                {
                    se.AddStatusEffect((StatusEffect)st, true, 0, 0f);
                    _warmHash = h;
                    _shown = true;
                }
            }
            catch (Exception ex) { ErrorGuards.Once("torch_status", "Torch warmth (status): " + ex.Message); }
        }

        // The status effect is cloned from the game's campfire effect where it is
        // available, and renamed; otherwise a fresh SE_Stats is made.
        private static SE_Stats Make(string token, Sprite icon)
        {
            // Cloning the campfire effect keeps its settings; the plain SE_Stats is made only when
            // the campfire effect is not available.
            SE_Stats st = null;
            try
            {
                SE_Stats camp = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectCampFire) as SE_Stats : null;
                if (camp != null) st = UnityEngine.Object.Instantiate(camp);
            }
            catch { st = null; }
            if (st == null) st = ScriptableObject.CreateInstance<SE_Stats>();
            st.name = "UltimateQOL_TorchWarmth_" + token;
            // Clears the hash copied from the campfire effect, so the renamed clone does not carry
            // the campfire's hash.
            try { if (NameHashField != null) NameHashField.SetValue(st, 0); } catch { }
            ((StatusEffect)st).m_name = token;
            ((StatusEffect)st).m_tooltip = "";
            ((StatusEffect)st).m_startMessage = "";
            ((StatusEffect)st).m_stopMessage = "";
            ((StatusEffect)st).m_repeatMessage = "";
            ((StatusEffect)st).m_ttl = 0f;           // permanent while we hold it
            ((StatusEffect)st).m_hidden = false;
            if (icon == null) icon = TorchIcon();
            if (icon != null) ((StatusEffect)st).m_icon = icon;
            // An effect without an icon is discarded, and Show then adds nothing.
            if (((StatusEffect)st).m_icon == null) return null;
            // Keeps the runtime object out of the hierarchy and out of saved data.
            st.hideFlags = HideFlags.HideAndDontSave;
            return st;
        }

        // The stock torch's icon, used when no other icon is given.
        private static Sprite TorchIcon()
        {
            try
            {
                GameObject pr = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Torch") : null;
                ItemDrop id = pr != null ? pr.GetComponent<ItemDrop>() : null;
                return id != null && id.m_itemData != null ? id.m_itemData.GetIcon() : null;
            }
            catch { return null; }
        }

        private static void Hide(SEMan se)
        {
            // Does nothing unless Show has an effect on, so it is safe to call every tick.
            if (!_shown) return;
            try { se.RemoveStatusEffect(_warmHash, true); } catch { }
            _shown = false;
        }

        /// <summary>
        /// A torch counts as lit only while equipped, in the right hand first, and while the player
        /// is neither swimming nor wet.
        /// </summary>
        internal static ItemDrop.ItemData LitTorch(Player p)
        {
            if (p == null) return null;
            ItemDrop.ItemData t = AsTorch(p.RightItem);
            if (t == null) t = AsTorch(p.LeftItem);
            if (t == null) return null;
            if (p.IsSwimming()) return null;
            try { SEMan se = p.GetSEMan(); if (se != null && se.HaveStatusEffect(WetHash)) return null; } catch { }
            return t;
        }

        private static ItemDrop.ItemData AsTorch(ItemDrop.ItemData it)
        {
            // An item counts as a torch by item type alone.
            if (it == null || it.m_shared == null) return null;
            return it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch ? it : null;
        }

        // A local player in shelter holding a lit torch gets one more comfort level.
        internal static void Comfort(Player p, ref int result)
        {
            // Applies only to the local player, since LitTorch reads that player's own equipment
            // and status.
            if (!On || p == null || !ReferenceEquals(p, Player.m_localPlayer)) return;
            try
            {
                if (p.InShelter() && LitTorch(p) != null) result += 1;
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Player), "GetComfortLevel")]
    internal static class TorchWarmthComfortPatch
    {
        /// <summary>
        /// Raises the comfort level the game computed by one while Comfort's conditions hold.
        /// </summary>
        private static void Postfix(Player __instance, ref int __result)
        {
            try { TorchWarmth.Comfort(__instance, ref __result); } catch { }
        }
    }

    // Blocks cold and freezing from being added while warming.
    [HarmonyPatch]
    internal static class TorchWarmthAddStatusPatch
    {
        // The public AddStatusEffect overload whose first parameter is the name hash.
        private static MethodBase TargetMethod()
        {
            // Returns the first public instance overload whose first parameter is an int; null if
            // none exists.
            foreach (MethodInfo m in typeof(SEMan).GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (m.Name != "AddStatusEffect") continue;
                ParameterInfo[] pp = m.GetParameters();
                if (pp.Length != 0 && pp[0].ParameterType == typeof(int)) return m;
            }
            return null;
        }
        /// <summary>
        /// Returning false skips the add. If Blocks throws, the add goes ahead.
        /// </summary>
        private static bool Prefix(SEMan __instance, int nameHash) { try { return !TorchWarmth.Blocks(__instance, nameHash); } catch { return true; } }
    }
}
