/*
 * Drives how drawer-type containers look and behave in the world. A per-object component builds a
 * model look and a front label showing the item icon, count text and fill bar, slides the front
 * out while the container is in use, and pulses a preview on the local player's placement ghost.
 * Harmony patches size the container from a saved cols*100+rows value on Awake and Load, store the
 * used size on Save, add a count line to hover text, and block adds that ItemDrawers.Refuse
 * rejects. State shared across objects sits in ItemDrawers: Boxes maps each registered inventory
 * to its component and Holders collects WearNTear parts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltimateQOL
{
    internal sealed class DrawerMono : MonoBehaviour
    {
        /// <summary>
        /// Both are squared distances because they are compared with sqrMagnitude: 256 is 16 units
        /// and 8100 is 90 units. Inside NearSq the label is shown and checks run every 0.25 s;
        /// beyond FarSq the model renderers are switched off.
        /// </summary>
        private const float NearSq = 256f;
        private const float FarSq = 8100f;
        /// <summary>
        /// Pull is how far the front slides along local z, and PullTime is how many seconds a full
        /// slide takes, so Move advances at Pull / PullTime, about 0.4545 units per second.
        /// </summary>
        private const float Pull = 0.1f;
        private const float PullTime = 0.22f;
        /// <summary>
        /// Bar size and its height below the icon, in label-local units; FillZ and TextZ are small
        /// depth offsets that keep the fill and the text apart from the bar background so they do
        /// not z-fight.
        /// </summary>
        private const float BarW = 0.48f;
        private const float BarH = 0.1f;
        private const float BarY = -0.185f;
        private const float Edge = 0.008f;
        private const float FillZ = -0.0015f;
        private const float TextZ = -0.0045f;

        /// <summary>
        /// Null when the player has no such field or access fails, in which case IsPlacementGhost
        /// always answers false; _lookWarned is static, so at most one look warning is logged for
        /// all drawers together.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> GhostRef = MakeGhostRef();
        private static bool _lookWarned;

        /// <summary>
        /// Index used for per-kind sizes and models; Awake clamps it to zero or above.
        /// </summary>
        internal int Kind;
        private ZNetView _nview;
        private Container _box;
        private Inventory _inv;
        private Transform _body;
        private Transform _label;
        private Transform _front;
        private SpriteRenderer _icon;
        private SpriteRenderer _barBack;
        private SpriteRenderer _barFill;
        private SpriteRenderer _glowBack;
        private Component _text;
        private GameObject _amount;
        private string _shownName;
        /// <summary>
        /// What the label last showed; -1 forces the first ShowContent to draw and also stops the
        /// first draw from counting as a change that pulses.
        /// </summary>
        private int _shownCount = -1;
        private int _shownCap = -1;
        /// <summary>
        /// Unscaled times before which the throttled Update work and the resize check may not run
        /// again.
        /// </summary>
        private float _next;
        private float _nextFit;
        private bool _dirty = true;
        /// <summary>
        /// The LengthMode the shape was last fitted for; it stays -1 if fitting fails in Awake, so
        /// CheckLength retries.
        /// </summary>
        private int _lenMode = -1;
        private Transform _preview;
        private SpriteRenderer _previewFrame;
        private SpriteRenderer _previewBar;
        /// <summary>
        /// Latched once the network view is valid, meaning this is a placed piece and not a ghost,
        /// so preview work stops for good.
        /// </summary>
        private bool _notGhost;
        private WearNTear _wear;
        private Renderer[] _looks;
        /// <summary>
        /// Failed look builds, capped at 20; once the cap is reached, retries wait 10 s instead of
        /// 0.5 s.
        /// </summary>
        private int _lookTries;
        private float _nextLookTry;
        private bool _looked;
        /// <summary>
        /// Starts true to match freshly built renderers, which are enabled.
        /// </summary>
        private bool _lookShown = true;
        private bool _open;
        /// <summary>
        /// Current slide distance, from 0 to Pull; _pulseAt is when the icon pulse began, or -1
        /// when none is running.
        /// </summary>
        private float _pull;
        private bool _moving;
        private float _pulseAt = -1f;
        private Vector3 _iconScale = Vector3.one;
        private string _hover;
        private string _hoverName;
        /// <summary>
        /// Hover text cache; _hoverLang holds the Translation.Version it was built for, so a
        /// language change rebuilds it.
        /// </summary>
        private bool _hoverDirty = true;
        private int _hoverCount = -1;
        private int _hoverCap = -1;
        private int _hoverLang = -1;
        /// <summary>
        /// NaN means the face depth is unknown and LabelSpot falls back to DrawerLook.FrontZ.
        /// </summary>
        private float _faceZ = float.NaN;

        private void Awake()
        {
            // KindOf can return a negative value, which the patches below treat as "not a drawer";
            // here it is clamped to 0 so lookups stay in range.
            Kind = Mathf.Max(0, ItemDrawers.KindOf(gameObject.name));
            _nview = GetComponent<ZNetView>();
            _box = GetComponent<Container>();
            _wear = GetComponent<WearNTear>();
            // Added to Holders here and removed in OnDestroy, so the set tracks live drawers only.
            if (_wear != null) ItemDrawers.Holders.Add(_wear);
            Transform body = transform.Find("UQ_Body");
            _body = body != null ? body : transform;
            // If FitShape throws, _lenMode stays -1 and CheckLength tries the fit again on the
            // next frame.
            try
            {
                ItemDrawers.FitShape(gameObject);
                _lenMode = ItemDrawers.LengthMode;
            }
            catch { }
        }

        private static AccessTools.FieldRef<Player, GameObject> MakeGhostRef()
        {
            try
            {
                return AccessTools.Field(typeof(Player), "m_placementGhost") != null
                    ? AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost") : null;
            }
            catch { return null; }
        }

        private bool IsPlacementGhost()
        {
            Player player = Player.m_localPlayer;
            try
            {
                // The ghost is found by reference to the player's placement object; any access
                // error is treated as not a ghost.
                return player != null && GhostRef != null && ReferenceEquals(GhostRef(player), gameObject);
            }
            catch { return false; }
        }

        private void PreviewTick()
        {
            if (_notGhost) return;
            // A valid network view only exists on a placed, networked piece, so the first time it
            // is seen the preview is given up permanently.
            if (_nview != null && _nview.IsValid())
            {
                _notGhost = true;
                return;
            }
            if (_preview == null)
            {
                // The preview is built lazily, only after the look exists, has a front, and this
                // object is really the local player's ghost.
                if (!_looked || _front == null || !IsPlacementGhost()) return;
                MakePreview();
                if (_preview == null) return;
            }
            // wave runs from 0 to 1 about every 1.4 s (4.5 rad/s); frame alpha goes from 0.55 to
            // 0.95 and bar alpha from 0.28 to 0.50.
            float wave = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 4.5f);
            if (_previewFrame != null) _previewFrame.color = new Color(0.72f, 0.95f, 1f, 0.55f + 0.4f * wave);
            if (_previewBar != null) _previewBar.color = new Color(0.72f, 0.95f, 1f, 0.28f + 0.22f * wave);
        }

        private void MakePreview()
        {
            GameObject root = new GameObject("UQ_FrontPreview");
            root.layer = gameObject.layer;
            root.transform.SetParent(_front, false);
            root.transform.localPosition = LabelSpot;
            // Turned 180° about Y like the real label from MakeLabel, so both face outward the
            // same way; the frame and bar copy the icon and bar positions.
            root.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            GameObject frame = new GameObject("UQ_PreviewFrame");
            frame.layer = gameObject.layer;
            frame.transform.SetParent(root.transform, false);
            frame.transform.localPosition = new Vector3(0f, 0.07f, 0f);
            frame.transform.localScale = new Vector3(0.29f, 0.29f, 1f);
            _previewFrame = frame.AddComponent<SpriteRenderer>();
            _previewFrame.sprite = ItemDrawers.FrameSprite();
            Quiet(_previewFrame, 3);
            _previewBar = Bar(root.transform, "UQ_PreviewBar", new Vector3(0f, BarY, 0f), new Vector3(BarW, BarH, 1f), new Color(0.72f, 0.95f, 1f, 0.4f), 1);
            _preview = root.transform;
        }

        private void CheckLength()
        {
            int mode = ItemDrawers.LengthMode;
            // Work only happens when the global length setting has changed since the last fit.
            if (mode == _lenMode) return;
            _lenMode = mode;
            Transform old;
            try
            {
                ItemDrawers.FitShape(gameObject);
            }
            catch (Exception x)
            {
                Plugin.Warn("Item drawer length: " + x.Message);
            }
            old = _body != null ? _body.Find("DrawerLook_Root") : null;
            if (old == null) return;
            // The label is moved out first; otherwise it would be destroyed together with the old
            // look it is parented to.
            if (_label != null) _label.SetParent(transform, false);
            // Destroy only takes effect at the end of the frame, so the old root is renamed and
            // hidden to keep TryLook's Find("DrawerLook_Root") from picking it up during a rebuild
            // in the same frame.
            old.name = "UQ_OldLook";
            old.gameObject.SetActive(false);
            Destroy(old.gameObject);
            _looks = null;
            _front = null;
            _preview = null;
            _previewFrame = null;
            _previewBar = null;
            _faceZ = float.NaN;
            if (_label != null) _label.localPosition = LabelSpot;
            // Clearing the build state lets TryLook rebuild right away with a fresh retry budget.
            _looked = false;
            _lookShown = true;
            _lookTries = 0;
            _nextLookTry = 0f;
        }

        private void Start()
        {
            // First attempts only; Update keeps retrying both until they succeed.
            TryLook();
            TryRegisterInventory();
        }

        private void TryRegisterInventory()
        {
            // Registration needs a valid network view and inventory, and runs once; later calls
            // return early after _inv is set.
            if (_inv != null || _box == null || _nview == null || !_nview.IsValid()) return;
            Inventory inv = _box.GetInventory();
            if (inv == null) return;
            _inv = inv;
            // Overwrites any earlier owner of the same inventory; OnDestroy removes the entry only
            // if it still points to this component.
            ItemDrawers.Boxes[_inv] = this;
            _inv.m_onChanged += OnChanged;
            _dirty = true;
            _hoverDirty = true;
        }

        private void OnDestroy()
        {
            if (_wear != null) ItemDrawers.Holders.Remove(_wear);
            if (_inv == null) return;
            DrawerMono owner;
            // The identity check keeps a newer component registered for the same inventory from
            // being removed by mistake.
            if (ItemDrawers.Boxes.TryGetValue(_inv, out owner) && ReferenceEquals(owner, this))
                ItemDrawers.Boxes.Remove(_inv);
            _inv.m_onChanged -= OnChanged;
        }

        private void OnChanged()
        {
            _dirty = true;
            _hoverDirty = true;
        }

        private ZDO Data
        {
            get
            {
                // Null until the object is networked; callers treat null as "no data yet".
                if (_nview == null || !_nview.IsValid()) return null;
                return _nview.GetZDO();
            }
        }

        private bool InUse
        {
            get
            {
                ZDO zdo = Data;
                // && binds tighter than ||, so ItemDrawers.OpenOn is still consulted when there is
                // no ZDO.
                return zdo != null && zdo.GetInt(ZDOVars.s_inUse, 0) == 1 || ItemDrawers.OpenOn(this);
            }
        }

        private void TryLook()
        {
            // Waits for game databases and the retry timer; a dedicated server has no viewer, so
            // it marks the look as done without building it.
            if (_looked || _body == null || ObjectDB.instance == null || ZNetScene.instance == null || Time.unscaledTime < _nextLookTry) return;
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                _looked = true;
                return;
            }
            // Retries are at least 0.5 s apart even on success paths that return early below.
            _nextLookTry = Time.unscaledTime + 0.5f;
            Transform root;
            try
            {
                DrawerLook.Build(_body, Kind, gameObject.layer);
            }
            catch (Exception x)
            {
                // A partly built root is removed so the next attempt starts clean and Find does
                // not see stale parts.
                Transform broken = _body.Find("DrawerLook_Root");
                if (broken != null) Destroy(broken.gameObject);
                if (_lookTries < 20) _lookTries++;
                if (_lookTries >= 20) _nextLookTry = Time.unscaledTime + 10f;
                if (!_lookWarned)
                {
                    _lookWarned = true;
                    Plugin.Warn("Item drawer look: " + x.Message);
                }
                return;
            }
            root = _body.Find("DrawerLook_Root");
            // A build with no Renderer, inactive ones included, is treated as a failure, because
            // the game models may not be loaded yet.
            if (root == null || root.GetComponentInChildren<Renderer>(true) == null)
            {
                if (root != null) Destroy(root.gameObject);
                if (_lookTries < 20) _lookTries++;
                if (_lookTries >= 20)
                {
                    _nextLookTry = Time.unscaledTime + 10f;
                    if (!_lookWarned)
                    {
                        _lookWarned = true;
                        Plugin.Warn("Item drawer look: waiting for game models for kind " + Kind.ToString() + "; retrying periodically.");
                    }
                }
                return;
            }
            // Pushes the whole look along z by the configured Shift; LabelSpot subtracts the same
            // Shift when the label sits inside it.
            root.localPosition = new Vector3(0f, 0f, ItemDrawers.Shift);
            _looks = root.GetComponentsInChildren<Renderer>(true);
            _looked = true;
            _front = _body.Find("DrawerLook_Root/DrawerLook_Front");
            try
            {
                _faceZ = DrawerLook.FaceZ(_body, Kind);
            }
            catch
            {
                _faceZ = float.NaN;
            }
            // Putting the label under the front makes it slide with the front when the drawer
            // opens.
            if (_label != null && _front != null) _label.SetParent(_front, false);
            if (_label != null) _label.localPosition = LabelSpot;
        }

        private void ShowLook(bool show)
        {
            // Renderers are only touched when visibility actually changes.
            if (_looks == null || show == _lookShown) return;
            _lookShown = show;
            for (int i = 0; i < _looks.Length; i++)
            {
                if (_looks[i] != null) _looks[i].enabled = show;
            }
        }

        private void Update()
        {
            // The length check comes first so a look it discards can be rebuilt in the same frame.
            CheckLength();
            if (!_looked) TryLook();
            if (!_notGhost && _inv == null) PreviewTick();
            float now = Time.unscaledTime;
            // The slide and pulse animation runs every frame while active, outside the
            // once-per-second throttle.
            if (_moving) Move(now);
            if (now < _next) return;
            _next = now + 1f;
            if (_inv == null)
            {
                TryRegisterInventory();
                if (_inv == null) return;
            }
            Player player = Player.m_localPlayer;
            // With no local player the distance counts as 0: the look stays visible but near is
            // false, so the label hides.
            float distSq = player != null ? (player.transform.position - transform.position).sqrMagnitude : 0f;
            ShowLook(player == null || distSq < FarSq);
            bool near = player != null && distSq < NearSq;
            if (near) _next = now + 0.25f;
            bool open = near && InUse;
            // A change between open and closed starts the animation; Move clears _moving when it
            // settles.
            if (open != _open)
            {
                _open = open;
                _moving = true;
            }
            if (now >= _nextFit)
            {
                _nextFit = now + 2f;
                try
                {
                    Fit();
                }
                catch (Exception x)
                {
                    // After a resize error the next attempt waits 30 s instead of 2 s, to avoid
                    // repeating the warning.
                    _nextFit = now + 30f;
                    Plugin.Warn("Item drawer size: " + x.Message);
                }
            }
            if (!near)
            {
                if (_label != null && _label.gameObject.activeSelf) _label.gameObject.SetActive(false);
                return;
            }
            // When the label was hidden after being far away, ShowContent runs again to show it
            // even if nothing is dirty.
            if (!_dirty && _label != null && _label.gameObject.activeSelf) return;
            try
            {
                ShowContent();
            }
            catch (Exception x)
            {
                // A display error delays the next throttled pass by 10 s.
                _next = now + 10f;
                Plugin.Warn("Item drawer front: " + x.Message);
            }
        }

        private void Move(float now)
        {
            float target = _open ? Pull : 0f;
            // At 60 fps each frame moves about 0.0167 * 0.1 / 0.22 ≈ 0.0076, so a full slide takes
            // about 13 frames, or 0.22 s.
            _pull = Mathf.MoveTowards(_pull, target, Time.unscaledDeltaTime * Pull / PullTime);
            if (_front != null)
                _front.localPosition = new Vector3(0f, 0f, Mathf.SmoothStep(0f, Pull, _pull / Pull));
            else if (_label != null)
                _label.localPosition = LabelSpot + new Vector3(0f, 0f, _pull);
            bool pulsing = false;
            if (_pulseAt >= 0f && _icon != null)
            {
                // Pulse lasts 0.35 s; scale follows 1 + 0.14·sin(πt), peaking at 1.14 halfway and
                // back to 1 at the end.
                float t = (now - _pulseAt) / 0.35f;
                pulsing = t < 1f;
                _icon.transform.localScale = _iconScale * (1f + (pulsing ? 0.14f * Mathf.Sin(t * Mathf.PI) : 0f));
                if (!pulsing) _pulseAt = -1f;
            }
            // MoveTowards lands exactly on the target, so animation stops once the slide has
            // arrived and no pulse is running.
            _moving = pulsing || !Mathf.Approximately(_pull, target);
        }

        private void Fit()
        {
            ZDO zdo = Data;
            // No resize or migration while someone has the container open, so the inventory does
            // not change shape under them.
            if (zdo == null || InUse) return;
            // Only the owner writes the legacy data into the inventory and ZDO.
            if (_nview.IsOwner()) Migrate(zdo);
            if (ItemDrawers.Resize(_box, _inv, ItemDrawers.Cols(Kind), ItemDrawers.Rows(Kind)))
            {
                _dirty = true;
                _hoverDirty = true;
            }
        }

        /// <summary>
        /// Moves a count and item name stored in the old ZDO keys into the real inventory, saving
        /// progress after each stack so an interrupted run resumes where it stopped.
        /// </summary>
        private void Migrate(ZDO z)
        {
            int left = z.GetInt(ItemDrawers.KOldCount, 0);
            string itemName = z.GetString(ItemDrawers.KOldItem, "");
            // Nothing left: leftover keys are cleared, but only if they hold something, to avoid
            // needless writes.
            if (left <= 0)
            {
                if (left != 0 || itemName.Length != 0)
                {
                    z.Set(ItemDrawers.KOldCount, 0, false);
                    z.Set(ItemDrawers.KOldItem, "");
                }
                return;
            }
            ItemDrop drop = ItemDrawers.Drop(itemName);
            // If the item name does not resolve, the data is kept untouched for a later pass.
            if (drop == null) return;
            int stack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            // Adds in full stacks, capped at 200 rounds: 250 left with a stack size of 100 adds
            // 100, 100, then 50.
            for (int i = 0; left > 0 && i < 200; i++)
            {
                int amount = Mathf.Min(left, stack);
                if (!_inv.CanAddItem(drop.gameObject, amount) || !_inv.AddItem(drop.gameObject, amount)) break;
                left -= amount;
                z.Set(ItemDrawers.KOldCount, left, false);
            }
            if (left > 0)
                left = ItemDrawers.SpillRemaining(drop, left, transform.TransformPoint(new Vector3(0f, 1f / 3f, 1.0666667f)));
            z.Set(ItemDrawers.KOldCount, left, false);
            // The item name is cleared only once nothing is left, so a partial remainder can still
            // be resolved next time.
            if (left == 0) z.Set(ItemDrawers.KOldItem, "");
        }

        /// <summary>
        /// The first valid item decides what the drawer holds; only stacks that ItemDrawers.Same
        /// matches to it are counted, and other items are ignored. Empty gives null, 0, 0.
        /// </summary>
        internal void Content(out ItemDrop.ItemData kept, out int count, out int cap)
        {
            kept = null;
            count = 0;
            cap = 0;
            if (_inv == null) return;
            List<ItemDrop.ItemData> items = _inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null || item.m_shared == null) continue;
                if (kept == null) kept = item;
                if (ItemDrawers.Same(kept, item)) count += item.m_stack;
            }
            if (kept != null)
                cap = _inv.GetWidth() * _inv.GetHeight() * Mathf.Max(1, kept.m_shared.m_maxStackSize);
        }

        internal string HoverLine()
        {
            // Fast path: nothing changed since the last build and the language is the same.
            if (!_hoverDirty && _hover != null && _hoverLang == Translation.Version) return _hover;
            ItemDrop.ItemData kept;
            int count, cap;
            Content(out kept, out count, out cap);
            string name = kept != null ? kept.m_shared.m_name : "";
            // Content is recomputed, but if the values match, the cached string is reused instead
            // of building a new one.
            if (_hover != null && name == _hoverName && count == _hoverCount && cap == _hoverCap && _hoverLang == Translation.Version)
            {
                _hoverDirty = false;
                return _hover;
            }
            _hoverName = name;
            _hoverCount = count;
            _hoverCap = cap;
            _hoverLang = Translation.Version;
            _hover = kept == null
                ? Translation.T("dr_empty")
                : GameAccess.Localize(name) + "  " + count.ToString(CultureInfo.InvariantCulture) + " / " + cap.ToString(CultureInfo.InvariantCulture);
            _hoverDirty = false;
            return _hover;
        }

        private Vector3 LabelSpot
        {
            get
            {
                // Uses the measured face depth, or the per-kind default when it is unknown.
                float z = float.IsNaN(_faceZ) ? DrawerLook.FrontZ(Kind) : _faceZ;
                // When the label sits under the front, the look root is already moved by Shift, so
                // it is subtracted to keep the label on the face; 0.006 lifts it slightly off the
                // surface.
                if (_front != null) z -= ItemDrawers.Shift;
                return new Vector3(0f, 1f / 3f, z + 0.006f);
            }
        }

        private void ShowContent()
        {
            // Cleared first, so a change that arrives during the refresh marks it dirty again.
            _dirty = false;
            ItemDrop.ItemData kept;
            int count, cap;
            Content(out kept, out count, out cap);
            if (_label == null) MakeLabel();
            if (_label == null) return;
            // Text creation is retried if it failed before; resetting _shownCount forces the new
            // text to be filled in below.
            if (_text == null && _amount != null)
            {
                _text = ItemDrawers.MakeText(_amount);
                if (_text != null)
                {
                    SetupText();
                    _shownCount = -1;
                }
            }
            if (!_label.gameObject.activeSelf) _label.gameObject.SetActive(true);
            string name = kept != null ? kept.m_shared.m_name : "";
            // Nothing visible has changed, so only the activation above was needed.
            if (name == _shownName && count == _shownCount && cap == _shownCap) return;
            // Pulses only when a count was shown before and the same item's count changed, not on
            // the first display or on an item swap.
            bool pulse = _shownCount >= 0 && name == _shownName && count != _shownCount;
            _shownName = name;
            _shownCount = count;
            _shownCap = cap;
            Sprite icon = kept != null ? kept.GetIcon() : null;
            _icon.sprite = icon;
            _icon.enabled = icon != null;
            float rimmed = 1f;
            if (_glowBack != null)
            {
                Sprite rim = icon != null ? ItemDrawers.Rim(icon) : null;
                _glowBack.sprite = rim != null ? rim : ItemDrawers.GlowSprite();
                _glowBack.color = rim != null ? new Color(0.92f, 0.9f, 0.86f, 0.3f) : new Color(1f, 0.97f, 0.9f, 0.08f);
                // rimmed is 1 when a rim sprite from the icon is used, or -1 for the generic glow,
                // which needs a different scale below.
                rimmed = rim != null ? 1f : -1f;
                _glowBack.enabled = icon != null;
            }
            if (icon != null)
            {
                Vector3 size = icon.bounds.size;
                float longest = Mathf.Max(0.0001f, Mathf.Max(size.x, size.y));
                // Fits the icon's longest side to 0.29 units: an icon 0.64 wide gets a scale of
                // about 0.453.
                float scale = 0.29f / longest;
                _iconScale = new Vector3(scale, scale, scale);
                _icon.transform.localScale = _iconScale;
                if (_glowBack != null)
                {
                    // The glow is a child of the icon, so it already inherits the icon's scale;
                    // the generic sprite is also multiplied by longest.
                    float glow = rimmed > 0f ? 1.1f : longest * 1.1f;
                    _glowBack.transform.localScale = new Vector3(glow, glow, 1f);
                    _glowBack.transform.localPosition = Vector3.zero;
                }
            }
            if (_text != null)
                ItemDrawers.Set(_text, "text", kept == null ? "" : count.ToString("N0", CultureInfo.InvariantCulture).Replace(',', ' '));
            float fill = cap > 0 ? Mathf.Clamp01((float)count / cap) : 0f;
            _barBack.enabled = kept != null;
            _barFill.enabled = kept != null && fill > 0f;
            float inner = 0.464f;
            // The fill is never thinner than 3% of the inner width, so a nearly empty drawer still
            // shows a sliver.
            float width = inner * Mathf.Max(fill, 0.03f);
            _barFill.transform.localScale = new Vector3(width, 0.084f, 1f);
            // Anchored on the left edge: at count 200 of 400, width is 0.232 and x is -0.232 +
            // 0.116 = -0.116.
            _barFill.transform.localPosition = new Vector3(-inner * 0.5f + width * 0.5f, BarY, FillZ);
            _barFill.color = ItemDrawers.FillColor(fill);
            if (pulse)
            {
                _pulseAt = Time.unscaledTime;
                _moving = true;
            }
        }

        private void MakeLabel()
        {
            GameObject root = new GameObject("UQ_DrawerFront");
            root.layer = gameObject.layer;
            // Parented to the front when the look exists, so it slides out with it; otherwise it
            // stays on the root transform.
            root.transform.SetParent(_front != null ? _front : transform, false);
            root.transform.localPosition = LabelSpot;
            root.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            GameObject icon = new GameObject("UQ_Icon");
            icon.layer = gameObject.layer;
            icon.transform.SetParent(root.transform, false);
            icon.transform.localPosition = new Vector3(0f, 0.07f, 0f);
            _icon = icon.AddComponent<SpriteRenderer>();
            // Sorting orders stack back to front: bar back 1, glow and fill 2, icon 3, text 4.
            Quiet(_icon, 3);
            GameObject glow = new GameObject("UQ_IconGlow");
            glow.layer = gameObject.layer;
            // As a child of the icon, the glow follows the icon's scale and pulse.
            glow.transform.SetParent(icon.transform, false);
            _glowBack = glow.AddComponent<SpriteRenderer>();
            _glowBack.enabled = false;
            Quiet(_glowBack, 2);
            GameObject amount = new GameObject("UQ_Amount");
            amount.layer = gameObject.layer;
            amount.transform.SetParent(root.transform, false);
            amount.transform.localPosition = new Vector3(0f, BarY, TextZ);
            _amount = amount;
            // May return null; ShowContent then retries text creation later.
            _text = ItemDrawers.MakeText(amount);
            if (_text != null) SetupText();
            _barBack = Bar(root.transform, "UQ_BarBack", new Vector3(0f, BarY, 0f), new Vector3(BarW, BarH, 1f), new Color(0.04f, 0.035f, 0.03f, 0.97f), 1);
            _barFill = Bar(root.transform, "UQ_BarFill", new Vector3(0f, BarY, FillZ), new Vector3(0.464f, 0.084f, 1f), Color.white, 2);
            _label = root.transform;
        }

        private void SetupText()
        {
            // The text box matches the bar's inner width, so auto-sized digits stay inside the
            // bar.
            RectTransform rect = _amount.GetComponent<RectTransform>();
            if (rect != null) rect.sizeDelta = new Vector2(0.464f, 0.115f);
            // Properties are set by name through ItemDrawers.Set; the font size scales between
            // 0.12 and 0.95 to fit the box.
            ItemDrawers.Set(_text, "enableAutoSizing", true);
            ItemDrawers.Set(_text, "fontSizeMin", 0.12f);
            ItemDrawers.Set(_text, "fontSizeMax", 0.95f);
            ItemDrawers.Set(_text, "overflowMode", 0);
            Renderer r = _amount.GetComponent<Renderer>();
            if (r != null) Quiet(r, 4);
        }

        private static void Quiet(Renderer r, int order)
        {
            // Label sprites neither cast nor receive shadows, and draw in the given sorting order.
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.sortingOrder = order;
        }

        private SpriteRenderer Bar(Transform parent, string name, Vector3 pos, Vector3 scale, Color color, int order)
        {
            GameObject go = new GameObject(name) { layer = gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            // All bars share one sprite and differ only in position, scale, color and order.
            sr.sprite = ItemDrawers.BarSprite();
            sr.color = color;
            Quiet(sr, order);
            return sr;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ItemDrawerScenePatch
    {
        /// <summary>
        /// Any error is swallowed so scene start-up continues.
        /// </summary>
        private static void Postfix(ZNetScene __instance)
        {
            try
            {
                ItemDrawers.OnSceneAwake(__instance);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ItemDrawerAwakePatch
    {
        /// <summary>
        /// Sets the grid size before the original Awake runs, taking the larger of the per-kind
        /// size and the saved size, so a drawer never comes up smaller than it was saved.
        /// </summary>
        private static void Prefix(Container __instance)
        {
            try
            {
                int kind = ItemDrawers.KindOf(__instance.gameObject.name);
                if (kind < 0) return;
                int cols = ItemDrawers.Cols(kind);
                int rows = ItemDrawers.Rows(kind);
                ZNetView nview = __instance.GetComponent<ZNetView>();
                ZDO zdo = nview != null ? nview.GetZDO() : null;
                int saved = zdo != null ? zdo.GetInt(ItemDrawers.KSize, 0) : 0;
                if (saved > 0)
                {
                    // The saved value packs cols*100+rows: 705 becomes 7 columns and 5 rows.
                    cols = Mathf.Max(cols, saved / 100);
                    rows = Mathf.Max(rows, saved % 100);
                }
                __instance.m_width = cols;
                __instance.m_height = rows;
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Container), "Load")]
    internal static class ItemDrawerLoadPatch
    {
        /// <summary>
        /// Before the original Load, the inventory is grown to at least the saved size so the
        /// stored items have room; it only ever grows.
        /// </summary>
        private static void Prefix(Container __instance)
        {
            try
            {
                if (ItemDrawers.KindOf(__instance.gameObject.name) < 0) return;
                Inventory inv = __instance.GetInventory();
                if (inv == null) return;
                ZNetView nview = __instance.GetComponent<ZNetView>();
                ZDO zdo = nview != null ? nview.GetZDO() : null;
                int saved = zdo != null ? zdo.GetInt(ItemDrawers.KSize, 0) : 0;
                if (saved <= 0) return;
                int cols = saved / 100;
                int rows = saved % 100;
                if (cols > inv.GetWidth() || rows > inv.GetHeight())
                    ItemDrawers.Resize(__instance, inv, Mathf.Max(cols, inv.GetWidth()), Mathf.Max(rows, inv.GetHeight()));
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Container), "Save")]
    internal static class ItemDrawerSavePatch
    {
        /// <summary>
        /// Before the original Save, stores the used columns and rows as cols*100+rows, so rows
        /// must stay below 100 to decode correctly; it writes only when the value differs.
        /// </summary>
        private static void Prefix(Container __instance)
        {
            try
            {
                if (ItemDrawers.KindOf(__instance.gameObject.name) < 0) return;
                Inventory inv = __instance.GetInventory();
                if (inv == null) return;
                ZNetView nview = __instance.GetComponent<ZNetView>();
                ZDO zdo = nview != null ? nview.GetZDO() : null;
                if (zdo == null) return;
                int cols, rows;
                ItemDrawers.Used(inv, out cols, out rows);
                int size = cols * 100 + rows;
                if (zdo.GetInt(ItemDrawers.KSize, 0) != size) zdo.Set(ItemDrawers.KSize, size, false);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Container), "GetHoverText")]
    internal static class ItemDrawerHoverPatch
    {
        /// <summary>
        /// A one-entry cache shared by all containers: the last input text, drawer line and
        /// combined result.
        /// </summary>
        private static string _in;
        private static string _line;
        private static string _out;

        private static void Postfix(Container __instance, ref string __result)
        {
            // Skips the work when no drawer is registered or the game produced no text.
            if (ItemDrawers.Boxes.Count == 0 || string.IsNullOrEmpty(__result)) return;
            try
            {
                DrawerMono drawer = __instance.GetComponent<DrawerMono>();
                if (drawer == null) return;
                string line = drawer.HoverLine();
                // The same input and line as last time reuses the earlier result without building
                // a new string.
                if (_out != null && string.Equals(__result, _in, StringComparison.Ordinal) && string.Equals(line, _line, StringComparison.Ordinal))
                {
                    __result = _out;
                    return;
                }
                _in = __result;
                _line = line;
                int cut = __result.IndexOf('\n');
                // The drawer line goes after the first line: "Drawer\n[E] Open" becomes
                // "Drawer\n<line>\n[E] Open"; with no newline it is appended.
                __result = cut < 0 ? __result + "\n" + line : __result.Substring(0, cut) + "\n" + line + __result.Substring(cut);
                _out = __result;
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Inventory), "CanAddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int) })]
    internal static class DrawerCanAddPatch
    {
        private static bool Prefix(Inventory __instance, object[] __args, ref bool __result)
        {
            // When Refuse does not apply, returning true lets the original CanAddItem run
            // unchanged.
            if (ItemDrawers.Boxes.Count == 0 || !ItemDrawers.Refuse(__instance, __args[0] as ItemDrop.ItemData, false)) return true;
            // Returning false skips the original, so the forced false result is what callers get.
            __result = false;
            return false;
        }
    }
}
