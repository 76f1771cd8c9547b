/*
 * Restyles sign text from a look string saved in the sign's networked ZDO, and can hide the sign
 * board while keeping the text visible. Sign.Awake attaches a SignStyle; Sign.UpdateText calls
 * Refresh, which reapplies only when the saved string changed. Apply captures the text widget's
 * original font, material, style, alignment, color and transform once, restores them, then layers
 * font, size, outline, glow halo and hiding on top. Hidden signs disable board renderers, move the
 * text toward the board and count in the shared HiddenCount; other patches suppress interaction
 * and hover on them unless a hammer is held.
 */
namespace UltimateQOL {
    using System;
    using System.Collections.Generic;
    using HarmonyLib;
    using UnityEngine;
    internal sealed class SignStyle : MonoBehaviour {
        private Sign _sign;
        private ZNetView _view;
        /// <summary>
        /// Text widget read by reflection from the sign; its properties are read and written by
        /// name through SignStyles.Get and Set.
        /// </summary>
        private Component _tmp;
        private Transform _tt;
        /// <summary>
        /// Set on the first capture attempt, so a sign without a widget is not searched again.
        /// </summary>
        private bool _captured;
        private UnityEngine.Object _origFont;
        private Material _origMat;
        private object _origStyle;
        private object _origAlign;
        private int _origStyleInt;
        private Color _origColor = Color.white;
        private Vector3 _origPos;
        private Vector3 _origScale;
        private Material _mat;
        private Material _haloMat;
        private GameObject _halo;
        private Component _haloTmp;
        /// <summary>
        /// Board renderers, with their pre-hide enabled state at the same index in _boardOn,
        /// restored when the sign is unhidden.
        /// </summary>
        private readonly List<Renderer> _board = new List<Renderer>();
        private readonly List<bool> _boardOn = new List<bool>();
        private bool _hidden;
        private bool _revealed;
        /// <summary>
        /// True while this sign adds one to SignStyles.HiddenCount; keeps every increment paired
        /// with exactly one decrement across hide, unhide and destroy.
        /// </summary>
        private bool _countedHidden;
        /// <summary>
        /// Fraction from 0 to 1 of the way from the original text position to the pushed position,
        /// used while hidden and not revealed.
        /// </summary>
        private float _depth = 0.5f;
        private Vector3 _pushedPos;
        /// <summary>
        /// Last saved string applied, compared ordinally to skip reapplying an unchanged look.
        /// </summary>
        private string _applied;
        /// <summary>
        /// While a preview shows, Refresh returns at once so saved data cannot overwrite the
        /// previewed look.
        /// </summary>
        private bool _preview;
        /// <summary>
        /// True once a look altered the widget; lets a null look skip capture when nothing needs
        /// undoing.
        /// </summary>
        private bool _modified;
        internal Sign Sign { get { return _sign; } }
        internal ZNetView View { get { return _view; } }
        internal bool HiddenNow { get { return _hidden; } }
        private void Awake() {
            _sign = GetComponent<Sign>();
            // Uses the view reached through the ViewRef delegate when it is set, otherwise the
            // ZNetView on the same object.
            _view = _sign != null && SignStyles.ViewRef != null ? SignStyles.ViewRef(_sign) : GetComponent<ZNetView>();
            SignStyles.All.Add(this);
        }
        private void Start() { Refresh(true); }
        private void OnDestroy() {
            SignStyles.All.Remove(this);
            if (_countedHidden) { SignStyles.HiddenCount--; _countedHidden = false; }
            if (_mat != null) Destroy(_mat);
            if (_haloMat != null) Destroy(_haloMat);
        }
        internal string Saved() {
            if (!SignStyles.Enabled || _view == null || !_view.IsValid()) return "";
            return _view.GetZDO().GetString("Cynotix.UQ.SignLook", "");
        }
        internal void Refresh(bool force) {
            if (_preview) return;
            string s = Saved();
            // Unchanged data still resyncs the halo, since UpdateText may have changed the words
            // or the text transform.
            if (!force && string.Equals(s, _applied, StringComparison.Ordinal)) {
                SyncHaloText();
                return;
            }
            _applied = s;
            Apply(SignLook.Parse(s));
        }
        internal void Preview(SignLook look) { _preview = true; Apply(look); }
        /// <summary>
        /// Forced refresh so the saved look replaces whatever the preview left.
        /// </summary>
        internal void EndPreview() { _preview = false; Refresh(true); }
        private bool Capture() {
            // Later calls report success only if the first attempt found a widget.
            if (_captured) return _tmp != null;
            _captured = true;
            try { _tmp = SignStyles.WidgetField != null && _sign != null ? SignStyles.WidgetField.GetValue(_sign) as Component : null; }
            catch { _tmp = null; }
            if (_tmp == null) return false;
            _tt = _tmp.transform;
            _origFont = SignStyles.Get(_tmp, "font") as UnityEngine.Object;
            _origMat = SignStyles.Get(_tmp, "fontSharedMaterial") as Material;
            _origStyle = SignStyles.Get(_tmp, "fontStyle");
            // The style enum is kept as an int so StyleValue can combine it with the look; 0 if it
            // cannot be converted.
            try { _origStyleInt = _origStyle != null ? Convert.ToInt32(_origStyle) : 0; }
            catch { _origStyleInt = 0; }
            _origAlign = SignStyles.Get(_tmp, "alignment");
            object c = SignStyles.Get(_tmp, "color");
            if (c is Color) _origColor = (Color)c;
            _origPos = _tt.localPosition;
            _origScale = _tt.localScale;
            return true;
        }
        private void Restore() {
            if (_tmp == null) return;
            RemoveHalo();
            if (_origFont != null) SignStyles.Set(_tmp, "font", _origFont);
            if (_origMat != null) SignStyles.Set(_tmp, "fontSharedMaterial", _origMat);
            if (_mat != null) { Destroy(_mat); _mat = null; }
            if (_origStyle != null) SignStyles.Set(_tmp, "fontStyle", _origStyle);
            if (_origAlign != null) SignStyles.Set(_tmp, "alignment", _origAlign);
            SignStyles.Set(_tmp, "color", _origColor);
            _tt.localPosition = _origPos;
            _tt.localScale = _origScale;
            _modified = false;
        }
        private void Apply(SignLook look) {
            if (look == null && !_modified) {
                SetHidden(false);
                return;
            }
            if (!Capture()) {
                SetHidden(false);
                return;
            }
            // Each apply starts from the original values, so looks never stack; Restore also drops
            // the previous halo and outline material.
            Restore();
            if (look == null) {
                SetHidden(false);
                return;
            }
            _modified = true;
            Material baseMat = _origMat;
            // A found font brings its own material, or keeps the widget's current one, and that
            // becomes the base for outline and glow copies.
            UnityEngine.Object f = SignStyles.FindFont(look.Font);
            if (f != null) {
                SignStyles.Set(_tmp, "font", f);
                Material m = SignStyles.FontMaterial(f);
                if (m == null) m = SignStyles.Get(_tmp, "fontSharedMaterial") as Material;
                if (m != null) { baseMat = m; SignStyles.Set(_tmp, "fontSharedMaterial", m); }
            }
            object st = SignStyles.StyleValue(_origStyleInt, look);
            if (st != null) SignStyles.Set(_tmp, "fontStyle", st);
            object al = SignStyles.AlignValue(look.Align);
            if (al != null) SignStyles.Set(_tmp, "alignment", al);
            if (look.HasColor) SignStyles.Set(_tmp, "color", look.TextColor);
            // Size is a percentage clamped to 10..MaxSize; for example 150 scales the original
            // transform by 1.5.
            float sc = Mathf.Clamp(look.Size, 10, SignStyles.MaxSize) / 100f;
            _tt.localScale = _origScale * sc;
            // Outline edits a copy of the base material so the shared font material stays
            // untouched; width reaches 0.45 at 100, so 50 gives 0.225.
            if (look.Outline > 0 && baseMat != null) {
                _mat = new Material(baseMat);
                _mat.name = baseMat.name + " (UQ outline)";
                float w = (look.Outline / 100f) * 0.45f;
                if (_mat.HasProperty("_OutlineWidth")) _mat.SetFloat("_OutlineWidth", w);
                if (_mat.HasProperty("_OutlineColor")) _mat.SetColor("_OutlineColor", look.OutlineColor);
                _mat.EnableKeyword("OUTLINE_ON");
                SignStyles.Set(_tmp, "fontSharedMaterial", _mat);
            }
            if (look.Glow > 0 && baseMat != null) MakeHalo(look, baseMat);
            _depth = Mathf.Clamp01(look.Depth / 100f);
            // Hiding needs both the look's hidden flag and SignStyles.AllowHidden.
            SetHidden(look.Has(SignLook.FHidden) && SignStyles.AllowHidden);
        }
        private void MakeHalo(SignLook look, Material baseMat) {
            try {
                // The halo is a clone of the text object at the same sibling index, drawn with a
                // wider, softer outline material.
                _halo = Instantiate(_tmp.gameObject, _tt.parent);
                _halo.name = "UQ_SignGlow";
                _halo.transform.SetSiblingIndex(_tt.GetSiblingIndex());
                _haloTmp = _halo.GetComponent(_tmp.GetType());
                if (_haloTmp == null) { RemoveHalo(); return; }
                float k = look.Glow / 100f;
                Color blur = look.GlowColor;
                // Glow strength k scales colors: at 100 the face alpha is 0.4 and outline alpha
                // 0.8; at 0 they are 0.1 and 0.35.
                blur.a = 0.1f + 0.3f * k;
                SignStyles.Set(_haloTmp, "color", blur);
                _haloMat = new Material(baseMat);
                _haloMat.name = baseMat.name + " (UQ glow)";
                Color oc = look.GlowColor;
                oc.a = 0.35f + 0.45f * k;
                if (_haloMat.HasProperty("_OutlineWidth")) _haloMat.SetFloat("_OutlineWidth", 0.15f + 0.3f * k);
                if (_haloMat.HasProperty("_OutlineColor")) _haloMat.SetColor("_OutlineColor", oc);
                if (_haloMat.HasProperty("_OutlineSoftness")) _haloMat.SetFloat("_OutlineSoftness", 0.4f + 0.6f * k);
                if (_haloMat.HasProperty("_FaceDilate")) _haloMat.SetFloat("_FaceDilate", 0.1f + 0.3f * k);
                _haloMat.EnableKeyword("OUTLINE_ON");
                SignStyles.Set(_haloTmp, "fontSharedMaterial", _haloMat);
                SyncHaloText();
            } catch (Exception e) {
                // Any failure is logged and the partly built halo is removed, leaving the styled
                // text without glow.
                Plugin.Warn("Sign glow: " + e.Message);
                RemoveHalo();
            }
        }
        private void RemoveHalo() {
            if (_halo != null) Destroy(_halo);
            _halo = null;
            _haloTmp = null;
            if (_haloMat != null) { Destroy(_haloMat); _haloMat = null; }
        }
        internal void SyncHaloText() {
            if (_haloTmp == null || _tmp == null) return;
            string a = SignStyles.Get(_tmp, "text") as string;
            string b = SignStyles.Get(_haloTmp, "text") as string;
            // Text is copied only when it differs, then the halo follows the text transform.
            if (!string.Equals(a, b, StringComparison.Ordinal)) SignStyles.Set(_haloTmp, "text", a ?? "");
            Transform h = _halo.transform;
            h.localPosition = _tt.localPosition;
            h.localRotation = _tt.localRotation;
            h.localScale = _tt.localScale;
        }
        private void SetHidden(bool hide) {
            if (!hide) {
                // Renderers are restored only if this sign actually hid them, each to its recorded
                // enabled state.
                if (_hidden) {
                    for (int i = 0; i < _board.Count; i++) if (_board[i] != null) _board[i].enabled = _boardOn[i];
                    _board.Clear();
                    _boardOn.Clear();
                }
                _hidden = false;
                _revealed = false;
                if (_countedHidden) { SignStyles.HiddenCount--; _countedHidden = false; }
                return;
            }
            if (!_hidden) {
                _board.Clear();
                _boardOn.Clear();
                Bounds b = default(Bounds);
                bool any = false;
                // Collects every renderer below the sign, inactive ones included, except the text
                // and halo, and joins the bounds of the enabled ones.
                Renderer[] rs = GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < rs.Length; i++) {
                    Renderer r = rs[i];
                    if (r == null) continue;
                    if (_tt != null && r.transform.IsChildOf(_tt)) continue;
                    if (_halo != null && r.transform.IsChildOf(_halo.transform)) continue;
                    _board.Add(r);
                    _boardOn.Add(r.enabled);
                    if (r.enabled) {
                        if (!any) { b = r.bounds; any = true; }
                        else b.Encapsulate(r.bounds);
                    }
                }
                _pushedPos = _tt != null ? _tt.localPosition : Vector3.zero;
                if (any && _tt != null && _tt.parent != null) {
                    Vector3 fwd = _tt.forward;
                    float lo = 0f;
                    float hi = 0f;
                    bool hit = false;
                    // Projects the eight corners of each board mesh's local bounds onto the text's
                    // forward axis, giving how far the board reaches in front of and behind the
                    // text.
                    MeshFilter[] fs = GetComponentsInChildren<MeshFilter>(true);
                    for (int k = 0; k < fs.Length; k++) {
                        MeshFilter f = fs[k];
                        if (f == null || f.sharedMesh == null) continue;
                        if (_tt != null && f.transform.IsChildOf(_tt)) continue;
                        Renderer gr = f.GetComponent<Renderer>();
                        if (gr == null || !_board.Contains(gr)) continue;
                        Bounds mb = f.sharedMesh.bounds;
                        for (int c = 0; c < 8; c++) {
                            Vector3 p = new Vector3((c & 1) == 0 ? mb.min.x : mb.max.x, (c & 2) == 0 ? mb.min.y : mb.max.y, (c & 4) == 0 ? mb.min.z : mb.max.z);
                            float t = Vector3.Dot(f.transform.TransformPoint(p) - _tt.position, fwd);
                            if (!hit) { lo = hi = t; hit = true; }
                            else {
                                if (t < lo) lo = t;
                                if (t > hi) hi = t;
                            }
                        }
                    }
                    if (!hit) {
                        // Without usable meshes, the board is taken to span from the text to twice
                        // the forward distance of the joined bounds' center.
                        float t = Vector3.Dot(b.center - _tt.position, fwd);
                        lo = Mathf.Min(0f, 2f * t);
                        hi = Mathf.Max(0f, 2f * t);
                    }
                    // Moves toward the farther side, stopping 0.015 short and at most 0.25; hi 0.1
                    // and lo -0.02 give push 0.1 and gap 0.085.
                    float push = Mathf.Abs(hi) >= Mathf.Abs(lo) ? hi : lo;
                    float gap = Mathf.Clamp(Mathf.Abs(push) - 0.015f, 0f, 0.25f);
                    // A gap of 0.001 or less keeps the original position as the pushed position.
                    if (gap > 0.001f) _pushedPos = _tt.parent.InverseTransformPoint(_tt.position + fwd * (Mathf.Sign(push) * gap));
                }
                _hidden = true;
                _revealed = false;
                // Newly hidden signs start unrevealed; hiding an already hidden sign keeps its
                // reveal state.
                if (!_countedHidden) { SignStyles.HiddenCount++; _countedHidden = true; }
            }
            ShowBoard(_revealed);
        }
        internal void SetRevealed(bool on) {
            // Ignored on signs that are not hidden, so it cannot turn board renderers off on
            // normal signs.
            if (!_hidden) return;
            _revealed = on;
            ShowBoard(on);
        }
        private void ShowBoard(bool show) {
            for (int i = 0; i < _board.Count; i++) if (_board[i] != null) _board[i].enabled = show && _boardOn[i];
            if (_tt != null) {
                // Revealed shows the original layout; otherwise depth 0.5 puts the text halfway to
                // the pushed position.
                Vector3 p = show ? _origPos : Vector3.Lerp(_origPos, _pushedPos, _depth);
                _tt.localPosition = p;
                if (_halo != null) _halo.transform.localPosition = p;
            }
        }
    }
    [HarmonyPatch(typeof(Sign), "Awake")]
    internal static class SignStyleAttach {
        private static void Postfix(Sign __instance) {
            // Attached only once SignStyles is ready and only if the sign has no SignStyle yet.
            if (__instance != null && SignStyles.Ready && __instance.GetComponent<SignStyle>() == null)
                __instance.gameObject.AddComponent<SignStyle>();
        }
    }
    [HarmonyPatch(typeof(Sign), "UpdateText")]
    internal static class SignStyleUpdate {
        private static void Postfix(Sign __instance) {
            if (__instance == null) return;
            SignStyle ss = __instance.GetComponent<SignStyle>();
            if (ss == null) return;
            // Errors are logged instead of propagating into the game's text update.
            try { ss.Refresh(false); } catch (Exception e) { Plugin.Warn("Sign style: " + e.Message); }
        }
    }
    [HarmonyPatch(typeof(Sign), "Interact")]
    internal static class SignHiddenInteract {
        /// <summary>
        /// Non-hold interaction with a hidden sign is cancelled with a false result unless a hammer
        /// is held; hold and every other case run the original.
        /// </summary>
        private static bool Prefix(Sign __instance, bool hold, ref bool __result) {
            if (hold || __instance == null) return true;
            SignStyle ss = __instance.GetComponent<SignStyle>();
            if (ss == null || !ss.HiddenNow || SignStyles.HammerInHand()) return true;
            __result = false;
            return false;
        }
    }
    [HarmonyPatch(typeof(Sign), "GetHoverText")]
    internal static class SignHiddenHover {
        private static void Postfix(Sign __instance, ref string __result) {
            if (__instance == null) return;
            SignStyle ss = __instance.GetComponent<SignStyle>();
            // Blank hover text keeps a hidden sign from showing a prompt to players without a
            // hammer.
            if (ss != null && ss.HiddenNow && !SignStyles.HammerInHand()) __result = "";
        }
    }
    [HarmonyPatch(typeof(TextInput), "RequestText")]
    internal static class SignEditorRequest {
        private static bool Prefix(TextReceiver sign) {
            if (!SignStyles.Enabled) return true;
            Sign s = sign as Sign;
            if (s == null) return true;
            // The game's own text input is skipped when SignEditor.Open reports it took over.
            return !SignEditor.Open(s);
        }
    }
}
