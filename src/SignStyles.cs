/*
 * Styles each sign's text from a look string stored on its ZDO. A Harmony postfix on Sign.Awake
 * attaches one SignStyle per sign. Refresh parses the saved string into a SignLook, and Apply
 * writes it to the sign's text widget through the SignStyles reflection helpers. Every apply first
 * captures the widget's original settings (only the first time) and restores them, so looks never
 * stack. After that it layers font, style, alignment, colour, scale, an outline material and an
 * optional glow copy. The UpdateText postfix re-applies only when the saved string changed. The
 * Interact, GetHoverText and RequestText patches handle hidden signs and open SignEditor.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Applies the look saved on a sign's zdo to its text widget: font, style, alignment,
    /// colour, size, outline, a glow copy behind the text, and an optional hidden board.
    /// </summary>
    internal sealed class SignStyle : MonoBehaviour
    {
        /// <summary>
        /// ZDO string key holding the sign's look. Saved reads it, and an empty value means the
        /// sign has no look.
        /// </summary>
        private const string LookKey = "Cynotix.UQ.SignLook";
        /// <summary>
        /// Bit tested with look.Has to request a hidden board. Apply honours it only while
        /// SignStyles.AllowHidden is true.
        /// </summary>
        private const int HiddenFlag = 16;

        private Sign _sign;
        private ZNetView _view;
        private Component _tmp;
        private Transform _tt;
        /// <summary>
        /// Set on the first Capture attempt even when no widget is found, so the reflection lookup
        /// is never retried.
        /// </summary>
        private bool _captured;
        /// <summary>
        /// Original widget settings from Capture. Restore writes them back before every new look.
        /// </summary>
        private UnityEngine.Object _origFont;
        private Material _origMat;
        private object _origStyle;
        private object _origAlign;
        private int _origStyleInt;
        private Color _origColor = Color.white;
        private Vector3 _origPos;
        private Vector3 _origScale;
        /// <summary>
        /// Per-sign outline material copy owned by this component, destroyed in Restore and
        /// OnDestroy.
        /// </summary>
        private Material _mat;
        private Material _haloMat;
        private GameObject _halo;
        private Component _haloTmp;
        private bool _hidden;
        private bool _revealed;
        /// <summary>
        /// Ensures SignStyles.HiddenCount is raised at most once per sign and lowered exactly once
        /// when unhidden or destroyed.
        /// </summary>
        private bool _countedHidden;
        /// <summary>
        /// Local position of the text pushed back through the board. ShowBoard lerps toward it by
        /// _depth, which runs from 0 to 1.
        /// </summary>
        private Vector3 _pushedPos;
        private float _depth = 0.5f;
        /// <summary>
        /// Parallel lists with the same index: each board renderer and whether it was enabled
        /// before hiding.
        /// </summary>
        private readonly List<Renderer> _board = new List<Renderer>();
        private readonly List<bool> _boardOn = new List<bool>();
        /// <summary>
        /// Last look string applied, compared ordinally in Refresh to skip work when nothing
        /// changed.
        /// </summary>
        private string _applied;
        /// <summary>
        /// While true, Refresh does nothing, so UpdateText calls cannot overwrite the look being
        /// previewed in the editor.
        /// </summary>
        private bool _preview;
        /// <summary>
        /// True while the widget differs from its originals. It lets Apply skip Capture and Restore
        /// when no look was ever applied.
        /// </summary>
        private bool _modified;

        internal Sign Sign { get { return _sign; } }
        internal ZNetView View { get { return _view; } }
        internal bool HiddenNow { get { return _hidden; } }

        private void Awake()
        {
            _sign = GetComponent<Sign>();
            // Prefers the view returned by the SignStyles.ViewRef accessor and falls back to a
            // ZNetView on the same object.
            _view = _sign != null && SignStyles.ViewRef != null ? SignStyles.ViewRef.Invoke(_sign) : GetComponent<ZNetView>();
            // Registered in the shared SignStyles.All set and removed again in OnDestroy.
            SignStyles.All.Add(this);
        }

        private void Start()
        {
            // Forces the first application, whatever _applied holds.
            Refresh(true);
        }

        private void OnDestroy()
        {
            SignStyles.All.Remove(this);
            // Keeps the shared hidden count balanced when a sign is destroyed while still hidden.
            if (_countedHidden)
            {
                SignStyles.HiddenCount--;
                _countedHidden = false;
            }
            if (_mat != null) { UnityEngine.Object.Destroy(_mat); }
            if (_haloMat != null) { UnityEngine.Object.Destroy(_haloMat); }
        }

        internal string Saved()
        {
            // When the feature is off or the view is invalid, this returns the same empty string
            // as a sign with no saved look.
            if (!SignStyles.Enabled || _view == null || !_view.IsValid()) { return ""; }
            return _view.GetZDO().GetString(LookKey, "");
        }

        internal void Refresh(bool force)
        {
            if (_preview) { return; }
            string saved = Saved();
            // An unchanged string skips Apply, but the text may have changed, so the glow copy is
            // still resynced.
            if (!force && string.Equals(saved, _applied, System.StringComparison.Ordinal))
            {
                SyncHaloText();
                return;
            }
            _applied = saved;
            Apply(SignLook.Parse(saved));
        }

        internal void Preview(SignLook look)
        {
            // The flag is set before Apply so later UpdateText refreshes leave the preview alone.
            _preview = true;
            Apply(look);
        }

        internal void EndPreview()
        {
            _preview = false;
            // Forced so the saved look replaces the preview even when the saved string equals
            // _applied.
            Refresh(true);
        }

        /// <summary>Remembers the widget's original settings once, so a look can always be undone.</summary>
        private bool Capture()
        {
            // Later calls only report whether the first attempt found a widget.
            if (_captured) { return _tmp != null; }
            _captured = true;
            try
            {
                // The widget comes from a reflected field on Sign. Any exception counts as no
                // widget.
                _tmp = SignStyles.WidgetField != null && _sign != null ? SignStyles.WidgetField.GetValue(_sign) as Component : null;
            }
            catch
            {
                _tmp = null;
            }
            if (_tmp == null) { return false; }
            _tt = _tmp.transform;
            _origFont = SignStyles.Get(_tmp, "font") as UnityEngine.Object;
            _origMat = SignStyles.Get(_tmp, "fontSharedMaterial") as Material;
            _origStyle = SignStyles.Get(_tmp, "fontStyle");
            try
            {
                // The style is also kept as an int, which StyleValue receives as its base when
                // building the new style.
                _origStyleInt = _origStyle != null ? System.Convert.ToInt32(_origStyle) : 0;
            }
            catch
            {
                _origStyleInt = 0;
            }
            _origAlign = SignStyles.Get(_tmp, "alignment");
            object color = SignStyles.Get(_tmp, "color");
            // Only a boxed Color is stored. Otherwise the white default stays as the original
            // colour.
            if (color is Color) { _origColor = (Color)color; }
            _origPos = _tt.localPosition;
            _origScale = _tt.localScale;
            return true;
        }

        /// <summary>
        /// Colour, position and scale are always reset. Font, material, style and alignment are
        /// reset only if Capture read them as non-null.
        /// </summary>
        private void Restore()
        {
            if (_tmp == null) { return; }
            RemoveHalo();
            if (_origFont != null) { SignStyles.Set(_tmp, "font", _origFont); }
            if (_origMat != null) { SignStyles.Set(_tmp, "fontSharedMaterial", _origMat); }
            if (_mat != null)
            {
                UnityEngine.Object.Destroy(_mat);
                _mat = null;
            }
            if (_origStyle != null) { SignStyles.Set(_tmp, "fontStyle", _origStyle); }
            if (_origAlign != null) { SignStyles.Set(_tmp, "alignment", _origAlign); }
            SignStyles.Set(_tmp, "color", _origColor);
            _tt.localPosition = _origPos;
            _tt.localScale = _origScale;
            _modified = false;
        }

        private void Apply(SignLook look)
        {
            // No look and nothing changed means there is nothing to undo. Any earlier hiding is
            // still cleared.
            if (look == null && !_modified)
            {
                SetHidden(false);
                return;
            }
            if (!Capture())
            {
                SetHidden(false);
                return;
            }
            // Restoring first means each look starts from the originals. For example, scale
            // multiplies _origScale rather than the last scaled value.
            Restore();
            if (look == null)
            {
                SetHidden(false);
                return;
            }
            _modified = true;
            // The template for the outline and glow copies. It becomes the new font's material
            // when one is found, so the copies match the font in use.
            Material baseMat = _origMat;
            UnityEngine.Object font = SignStyles.FindFont(look.Font);
            if (font != null)
            {
                SignStyles.Set(_tmp, "font", font);
                Material fontMat = SignStyles.FontMaterial(font);
                // Falls back to whatever material the widget holds after the font change.
                if (fontMat == null) { fontMat = SignStyles.Get(_tmp, "fontSharedMaterial") as Material; }
                if (fontMat != null)
                {
                    baseMat = fontMat;
                    SignStyles.Set(_tmp, "fontSharedMaterial", fontMat);
                }
            }
            object style = SignStyles.StyleValue(_origStyleInt, look);
            if (style != null) { SignStyles.Set(_tmp, "fontStyle", style); }
            object align = SignStyles.AlignValue(look.Align);
            if (align != null) { SignStyles.Set(_tmp, "alignment", align); }
            if (look.HasColor) { SignStyles.Set(_tmp, "color", look.TextColor); }
            // Size is a percentage clamped to 10..MaxSize. Size 150 gives 1.5 times the original
            // scale when MaxSize allows it, and Size 5 gives 0.1.
            float scale = Mathf.Clamp(look.Size, 10, SignStyles.MaxSize) / 100f;
            _tt.localScale = _origScale * scale;
            if (look.Outline > 0 && baseMat != null)
            {
                _mat = new Material(baseMat);
                _mat.name = baseMat.name + " (UQ outline)";
                // Outline percent maps to a width: 50 gives 0.225 and 100 gives 0.45. Each
                // property is set only if the shader has it.
                float width = look.Outline / 100f * 0.45f;
                if (_mat.HasProperty("_OutlineWidth")) { _mat.SetFloat("_OutlineWidth", width); }
                if (_mat.HasProperty("_OutlineColor")) { _mat.SetColor("_OutlineColor", look.OutlineColor); }
                _mat.EnableKeyword("OUTLINE_ON");
                SignStyles.Set(_tmp, "fontSharedMaterial", _mat);
            }
            // The glow copies baseMat, not the outline material, so its own outline settings start
            // from the font material.
            if (look.Glow > 0 && baseMat != null) { MakeHalo(look, baseMat); }
            // Depth percent clamped to 0..1. For example, 50 puts hidden text halfway to the
            // pushed position.
            _depth = Mathf.Clamp01(look.Depth / 100f);
            // Without the flag or permission, this unhides and restores any board hidden by an
            // earlier look.
            SetHidden(look.Has(HiddenFlag) && SignStyles.AllowHidden);
        }

        /// <summary>A copy of the text widget behind the original, with a soft wide outline.</summary>
        private void MakeHalo(SignLook look, Material baseMat)
        {
            try
            {
                // Clones the widget under the same parent and moves the clone to the widget's
                // sibling index, placing it just before the widget.
                _halo = Instantiate(_tmp.gameObject, _tt.parent);
                _halo.name = "UQ_SignGlow";
                _halo.transform.SetSiblingIndex(_tt.GetSiblingIndex());
                // The halo's text component is found by the widget's runtime type.
                _haloTmp = _halo.GetComponent(_tmp.GetType());
                if (_haloTmp == null)
                {
                    RemoveHalo();
                    return;
                }
                // Glow percent becomes strength. At Glow 50 the face alpha is 0.25, edge alpha
                // 0.575, outline width 0.3, softness 0.7 and dilate 0.25.
                float strength = look.Glow / 100f;
                Color face = look.GlowColor;
                face.a = 0.1f + 0.3f * strength;
                SignStyles.Set(_haloTmp, "color", face);
                _haloMat = new Material(baseMat);
                _haloMat.name = baseMat.name + " (UQ glow)";
                Color edge = look.GlowColor;
                edge.a = 0.35f + 0.45f * strength;
                if (_haloMat.HasProperty("_OutlineWidth")) { _haloMat.SetFloat("_OutlineWidth", 0.15f + 0.3f * strength); }
                if (_haloMat.HasProperty("_OutlineColor")) { _haloMat.SetColor("_OutlineColor", edge); }
                if (_haloMat.HasProperty("_OutlineSoftness")) { _haloMat.SetFloat("_OutlineSoftness", 0.4f + 0.6f * strength); }
                if (_haloMat.HasProperty("_FaceDilate")) { _haloMat.SetFloat("_FaceDilate", 0.1f + 0.3f * strength); }
                _haloMat.EnableKeyword("OUTLINE_ON");
                SignStyles.Set(_haloTmp, "fontSharedMaterial", _haloMat);
                SyncHaloText();
            }
            catch (System.Exception e)
            {
                // On any failure the partial copy and its material are removed, so the sign keeps
                // its plain styled text.
                Plugin.Warn("Sign glow: " + e.Message);
                RemoveHalo();
            }
        }

        private void RemoveHalo()
        {
            // References are cleared even when the halo was already gone.
            if (_halo != null) { UnityEngine.Object.Destroy(_halo); }
            _halo = null;
            _haloTmp = null;
            if (_haloMat != null)
            {
                UnityEngine.Object.Destroy(_haloMat);
                _haloMat = null;
            }
        }

        internal void SyncHaloText()
        {
            if (_haloTmp == null || _tmp == null) { return; }
            string text = SignStyles.Get(_tmp, "text") as string;
            string haloText = SignStyles.Get(_haloTmp, "text") as string;
            // Text is copied only when it differs. The transform is copied on every call so
            // scaling and moves carry over to the glow.
            if (!string.Equals(text, haloText, System.StringComparison.Ordinal))
            {
                SignStyles.Set(_haloTmp, "text", text ?? "");
            }
            Transform haloTransform = _halo.transform;
            haloTransform.localPosition = _tt.localPosition;
            haloTransform.localRotation = _tt.localRotation;
            haloTransform.localScale = _tt.localScale;
        }

        /// <summary>Hides the board's renderers and pushes the writing back into where the board was.</summary>
        private void SetHidden(bool hide)
        {
            // Unhiding gives every board renderer back its recorded enabled state and then empties
            // both lists.
            if (!hide)
            {
                if (_hidden)
                {
                    for (int i = 0; i < _board.Count; i++)
                    {
                        if (_board[i] != null) { _board[i].enabled = _boardOn[i]; }
                    }
                    _board.Clear();
                    _boardOn.Clear();
                }
                _hidden = false;
                _revealed = false;
                if (_countedHidden)
                {
                    SignStyles.HiddenCount--;
                    _countedHidden = false;
                }
                return;
            }
            // Only the first hide call collects the board and computes the push. Repeated calls
            // just reapply ShowBoard with the current reveal state.
            if (!_hidden)
            {
                _board.Clear();
                _boardOn.Clear();
                Bounds bounds = default(Bounds);
                bool hasBounds = false;
                // The board is every renderer under the sign, inactive ones included, except those
                // in the text widget or the glow copy. Bounds cover only renderers that are
                // enabled.
                foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer == null) { continue; }
                    if (_tt != null && renderer.transform.IsChildOf(_tt)) { continue; }
                    if (_halo != null && renderer.transform.IsChildOf(_halo.transform)) { continue; }
                    _board.Add(renderer);
                    _boardOn.Add(renderer.enabled);
                    if (renderer.enabled)
                    {
                        if (!hasBounds)
                        {
                            bounds = renderer.bounds;
                            hasBounds = true;
                        }
                        else
                        {
                            bounds.Encapsulate(renderer.bounds);
                        }
                    }
                }
                // Defaults to no push when no distance can be measured.
                _pushedPos = _tt != null ? _tt.localPosition : Vector3.zero;
                if (hasBounds && _tt != null && _tt.parent != null)
                {
                    // Measures the board's extent along the text's forward axis, from each board
                    // mesh's corners taken into world space.
                    Vector3 forward = _tt.forward;
                    float min = 0f;
                    float max = 0f;
                    bool hasMesh = false;
                    foreach (MeshFilter filter in GetComponentsInChildren<MeshFilter>(true))
                    {
                        if (filter == null || filter.sharedMesh == null) { continue; }
                        if (_tt != null && filter.transform.IsChildOf(_tt)) { continue; }
                        Renderer renderer = filter.GetComponent<Renderer>();
                        if (renderer == null || !_board.Contains(renderer)) { continue; }
                        Bounds meshBounds = filter.sharedMesh.bounds;
                        // The three bits of corner pick min or max on x, y and z, giving all 8 box
                        // corners.
                        for (int corner = 0; corner < 8; corner++)
                        {
                            Vector3 point = new Vector3(
                                (corner & 1) == 0 ? meshBounds.min.x : meshBounds.max.x,
                                (corner & 2) == 0 ? meshBounds.min.y : meshBounds.max.y,
                                (corner & 4) == 0 ? meshBounds.min.z : meshBounds.max.z);
                            float along = Vector3.Dot(filter.transform.TransformPoint(point) - _tt.position, forward);
                            if (!hasMesh)
                            {
                                min = max = along;
                                hasMesh = true;
                            }
                            else
                            {
                                min = Mathf.Min(min, along);
                                max = Mathf.Max(max, along);
                            }
                        }
                    }
                    // Without a usable mesh, the board is assumed symmetric about its bounds
                    // centre. A centre 0.05 ahead gives a range of 0 to 0.1.
                    if (!hasMesh)
                    {
                        float centre = Vector3.Dot(bounds.center - _tt.position, forward);
                        min = Mathf.Min(0f, 2f * centre);
                        max = Mathf.Max(0f, 2f * centre);
                    }
                    // The far side is the extent with the larger magnitude, less 0.015 and clamped
                    // to 0..0.25. With max 0.1 and min -0.02, push is 0.085 forward.
                    float far = Mathf.Abs(max) >= Mathf.Abs(min) ? max : min;
                    float push = Mathf.Clamp(Mathf.Abs(far) - 0.015f, 0f, 0.25f);
                    if (push > 0.001f)
                    {
                        // Converted into parent space so ShowBoard can lerp it with _origPos.
                        _pushedPos = _tt.parent.InverseTransformPoint(_tt.position + forward * (Mathf.Sign(far) * push));
                    }
                }
                _hidden = true;
                _revealed = false;
                if (!_countedHidden)
                {
                    SignStyles.HiddenCount++;
                    _countedHidden = true;
                }
            }
            ShowBoard(_revealed);
        }

        /// <summary>
        /// Has no effect unless the sign is hidden. Revealing shows the board and returns the text
        /// to its original spot.
        /// </summary>
        internal void SetRevealed(bool on)
        {
            if (!_hidden) { return; }
            _revealed = on;
            ShowBoard(on);
        }

        private void ShowBoard(bool show)
        {
            for (int i = 0; i < _board.Count; i++)
            {
                // A renderer reappears only if it was enabled before hiding.
                if (_board[i] != null) { _board[i].enabled = show && _boardOn[i]; }
            }
            if (_tt != null)
            {
                Vector3 pos = show ? _origPos : Vector3.Lerp(_origPos, _pushedPos, _depth);
                _tt.localPosition = pos;
                // The glow copy moves with the text so it stays behind it.
                if (_halo != null) { _halo.transform.localPosition = pos; }
            }
        }
    }

    [HarmonyPatch(typeof(Sign), "Awake")]
    internal static class SignStyleAttach
    {
        private static void Postfix(Sign __instance)
        {
            // Attached only once SignStyles reports Ready, and never twice on the same sign.
            if (__instance != null && SignStyles.Ready && __instance.GetComponent<SignStyle>() == null)
            {
                __instance.gameObject.AddComponent<SignStyle>();
            }
        }
    }

    [HarmonyPatch(typeof(Sign), "UpdateText")]
    internal static class SignStyleUpdate
    {
        private static void Postfix(Sign __instance)
        {
            if (__instance == null) { return; }
            SignStyle style = __instance.GetComponent<SignStyle>();
            if (style == null) { return; }
            try
            {
                // Non-forced, so text edits alone do not rebuild the look. Exceptions are logged
                // so the sign's own update is not interrupted.
                style.Refresh(false);
            }
            catch (System.Exception e)
            {
                Plugin.Warn("Sign style: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Sign), "Interact")]
    internal static class SignHiddenInteract
    {
        private static bool Prefix(Sign __instance, bool hold, ref bool __result)
        {
            // A tap on a hidden sign is swallowed and returns false unless a hammer is held. Hold
            // interactions always run normally.
            if (hold || __instance == null) { return true; }
            SignStyle style = __instance.GetComponent<SignStyle>();
            if (style == null || !style.HiddenNow || SignStyles.HammerInHand()) { return true; }
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Sign), "GetHoverText")]
    internal static class SignHiddenHover
    {
        private static void Postfix(Sign __instance, ref string __result)
        {
            if (__instance == null) { return; }
            try
            {
                SignStyle style = __instance.GetComponent<SignStyle>();
                if (style != null && style.HiddenNow && !SignStyles.HammerInHand())
                {
                    // Blanks the hover prompt of hidden signs unless a hammer is held. Errors are
                    // reported once under a fixed key.
                    __result = "";
                }
            }
            catch (System.Exception e)
            {
                ErrorGuards.Once("p:SignHidden", "Hidden sign hover: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(TextInput), "RequestText")]
    internal static class SignEditorRequest
    {
        private static bool Prefix(TextReceiver sign)
        {
            if (!SignStyles.Enabled) { return true; }
            Sign target = sign as Sign;
            if (target == null) { return true; }
            // The stock text input runs only when the feature is off, the receiver is not a Sign,
            // or SignEditor.Open returns false.
            return !SignEditor.Open(target);
        }
    }
}
