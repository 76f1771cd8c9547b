/*
 * Shows short-lived item-count feedback on the local client: a "-" and "+" list above the local
 * player, a red "-" list over whatever items were taken from, and a green glow pulse with a "+"
 * list on a chest. Flash and Taken add per-item totals to static parallel lists that share one
 * expiry time, and DrawItem paints those lists during repaint. FlashChest, UnloadIn and UnloadOut
 * attach or reuse DepositPulse and UnloadList components; each component keeps its own totals and
 * destroys itself when its time runs out. Broadcast sends a chest deposit to all peers through a
 * routed RPC. OnBroadcast replays it as a chest pulse only if ServerAuth.FromServer accepts the
 * sender and the local player is near the chest and facing it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL;

/// <summary>Shows server-confirmed chest deposits at cursor level.</summary>
internal static class DepositFeedback
{
    /// <summary>
    /// Broadcast invokes the routed RPC under this name, and the receiving side routes by the same
    /// string, so the two must match.
    /// </summary>
    internal const string RpcName = "Cynotix.UQ.DepositFx";
    /// <summary>
    /// Seconds a list or pulse stays up, for UnloadList and DepositPulse as well.
    /// </summary>
    internal const float Duration = 3.64f;
    /// <summary>
    /// Parallel lists where index i of names, counts and lines describes one item; Out holds items
    /// leaving the player (drawn as red "-") and In holds items gained (drawn as "+").
    /// </summary>
    static readonly List<string> OutNames = new(8), InNames = new(8);
    static readonly List<int> OutCounts = new(8), InCounts = new(8);
    /// <summary>
    /// Cached display strings; null means the count changed, and DrawItem rebuilds the string the
    /// next time it draws.
    /// </summary>
    static readonly List<string> OutLines = new(8), InLines = new(8);
    /// <summary>
    /// Starts at -1, which no real UI scale equals, so the first Style call always builds the
    /// styles.
    /// </summary>
    static float _itemScale = -1;
    /// <summary>
    /// Unscaled time at which both the Out and In lists expire; the two directions share this one
    /// deadline.
    /// </summary>
    static float _listUntil;
    static GUIStyle _itemStyle, _shadowStyle, _redStyle;

    /// <summary>
    /// False on dedicated servers and whenever the config entry is missing or switched off.
    /// </summary>
    static bool Visible => Cfg.DepositFeedback != null && Cfg.DepositFeedback.Value &&
        ZNet.instance != null && !ZNet.instance.IsDedicated();

    /// <summary>
    /// Records a deposit from the player into a chest: pulses the chest and adds count to the
    /// player's "-" line for that item. An expired window clears both lists first; otherwise the
    /// count merges into the existing line, and every call moves the deadline to Duration seconds
    /// from now. Example: depositing 20 and then 30 of one item inside the window leaves a single
    /// line "-50".
    /// </summary>
    internal static void Flash(Container chest, string itemName, int count)
    {
        if (!Visible || chest == null) return;
        FlashChest(chest, itemName, count);
        float now = Time.unscaledTime;
        if (now > _listUntil) ClearLists();
        _listUntil = now + Duration;
        // Linear search over a short list; DrawItem shows at most 8 lines.
        int i = OutNames.IndexOf(itemName);
        if (i < 0) { OutNames.Add(itemName); OutCounts.Add(count); OutLines.Add(null); i = OutNames.Count - 1; }
        else OutCounts[i] += count;
        // Nulling the cached string makes DrawItem rebuild it with the new total.
        OutLines[i] = null;
    }

    /// <summary>
    /// Clears both directions together, because they share _listUntil.
    /// </summary>
    static void ClearLists()
    {
        OutNames.Clear(); OutCounts.Clear(); OutLines.Clear();
        InNames.Clear(); InCounts.Clear(); InLines.Clear();
    }
    /// <summary>
    /// Mirror of Flash for items taken out of a chest: shows a red list above the chest through
    /// UnloadOut and a "+" line above the player. Zero or negative counts are dropped here.
    /// </summary>
    internal static void Taken(Container chest, string itemName, int count)
    {
        if (!Visible || chest == null || count <= 0) return;
        UnloadOut(chest, itemName, count);
        float now = Time.unscaledTime;
        if (now > _listUntil) ClearLists();
        _listUntil = now + Duration;
        int i = InNames.IndexOf(itemName);
        if (i < 0) { InNames.Add(itemName); InCounts.Add(count); InLines.Add(null); i = InNames.Count - 1; }
        else InCounts[i] += count;
        InLines[i] = null;
    }

    /// <summary>
    /// Reuses the chest's existing DepositPulse so repeated deposits merge into one list and extend
    /// one pulse instead of stacking components.
    /// </summary>
    internal static void FlashChest(Container chest, string itemName, int count)
    {
        if (!Visible || chest == null) return;
        var fx = chest.GetComponent<DepositPulse>();
        if (fx == null) fx = chest.gameObject.AddComponent<DepositPulse>();
        fx.StartPulse(itemName, count);
    }
    /// <summary>Shader pulse and floating '+' list on a chest, shown regardless of the deposit setting.</summary>
    internal static void UnloadIn(Container chest, string itemName, int count)
    {
        // Unlike FlashChest, this skips the Visible config check and only refuses dedicated
        // servers.
        if (chest == null || ZNet.instance == null || ZNet.instance.IsDedicated()) return;
        var fx = chest.GetComponent<DepositPulse>();
        if (fx == null) fx = chest.gameObject.AddComponent<DepositPulse>();
        fx.StartPulse(itemName, count);
    }
    /// <summary>Floating '-' item list above whatever the items were taken from.</summary>
    internal static void UnloadOut(Component vehicle, string itemName, int count)
    {
        // Takes any Component, so the list can hang over sources that are not chests; it uses the
        // same reuse-or-add pattern as FlashChest.
        if (vehicle == null || ZNet.instance == null || ZNet.instance.IsDedicated()) return;
        var fx = vehicle.GetComponent<UnloadList>();
        if (fx == null) fx = vehicle.gameObject.AddComponent<UnloadList>();
        fx.Add(itemName, count);
    }

    // ---- other players ----

    internal static void Broadcast(Container chest, string itemName, int count)
    {
        // Any exception is logged through Plugin.Warn and goes no further, so a failed send never
        // reaches the caller.
        try
        {
            if (chest == null || Cfg.DepositFeedback == null || !Cfg.DepositFeedback.Value ||
                ZRoutedRpc.instance == null) return;
            ZNetView zn = chest.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid()) return;
            // The write order ZDOID, string, int must match the read order in OnBroadcast.
            var pkg = new ZPackage();
            pkg.Write(zn.GetZDO().m_uid);
            pkg.Write(itemName);
            pkg.Write(count);
            // Target 0L addresses every peer through ZRoutedRpc.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, pkg);
        }
        catch (System.Exception e) { Plugin.Warn("Deposit effect: " + e.Message); }
    }

    /// <summary>
    /// Handler for RpcName. It drops messages whose sender ServerAuth.FromServer rejects, then
    /// accepts only positive counts and names of at most 64 characters. It calls FlashChest and not
    /// Flash, so the list above the local player is unaffected.
    /// </summary>
    internal static void OnBroadcast(long sender, ZPackage pkg)
    {
        try
        {
            if (!Visible || pkg == null || ZNetScene.instance == null) return;
            if (!ServerAuth.FromServer(sender)) return;
            ZDOID uid = pkg.ReadZDOID();
            string itemName = pkg.ReadString();
            int count = pkg.ReadInt();
            if (count <= 0 || itemName == null || itemName.Length > 64) return;
            // FindInstance yields null when the chest is not loaded locally, and then nothing is
            // shown.
            var go = ZNetScene.instance.FindInstance(uid);
            var chest = go != null ? go.GetComponent<Container>() : null;
            if (chest != null && PlayerIsLookingAt(chest.transform.position))
                FlashChest(chest, itemName, count);
        }
        catch (System.Exception e) { Plugin.Warn("Deposit effect received: " + e.Message); }
    }

    /// <summary>
    /// True when the player is within 10 m of the point (100 is 10 squared) and the camera's
    /// forward direction is within about 23 degrees (dot 0.92) of a spot 0.5 m above it. A
    /// near-zero offset counts as looking, which avoids normalising a zero vector.
    /// </summary>
    static bool PlayerIsLookingAt(Vector3 point)
    {
        Player local = Player.m_localPlayer;
        Camera cam = Utils.GetMainCamera();
        if (local == null || cam == null) return false;
        if ((local.transform.position - point).sqrMagnitude > 100f) return false;
        Vector3 to = point + Vector3.up * 0.5f - cam.transform.position;
        return to.sqrMagnitude < 0.01f ||
            Vector3.Dot(cam.transform.forward, to.normalized) >= 0.92f;
    }

    // ---- compact screen text ----

    internal static void Line(
        float cx, float y, string text, Color tint, bool red = false)
    {
        // Draws one scaled 260x22 label centred on cx: first a shadow offset by s pixels, then the
        // text with GUI.color set to tint so its alpha fades. GUI.color is restored afterwards so
        // later GUI drawing is unaffected.
        float s = QolUi.Scale;
        var rect = new Rect(cx - 130 * s, y, 260 * s, 22 * s);
        GUI.Label(new Rect(rect.x + s, rect.y + s, rect.width, rect.height), text, Style(true));
        Color previousColor = GUI.color;
        GUI.color = tint;
        GUIStyle lineStyle = Style(false);
        if (red)
        {
            // The red style is copied lazily from the current item style; Style nulls it when the
            // scale changes, so it is rebuilt at the new font size.
            if (_redStyle == null)
            {
                _redStyle = new GUIStyle(lineStyle);
                _redStyle.normal.textColor = new Color(1f, 0.34f, 0.3f, 1f);
            }
            lineStyle = _redStyle;
        }
        GUI.Label(rect, text, lineStyle);
        GUI.color = previousColor;
    }

    /// <summary>
    /// Rebuilds the item and shadow styles only when the UI scale changes; the font is 15*s, so s =
    /// 1.2 gives size 18.
    /// </summary>
    static GUIStyle Style(bool shadow)
    {
        float s = QolUi.Scale;
        if (_itemStyle == null || _itemScale != s)
        {
            _itemScale = s;
            _redStyle = null;
            _itemStyle = new GUIStyle(GUI.skin.label);
            _itemStyle.alignment = TextAnchor.MiddleCenter;
            _itemStyle.fontStyle = FontStyle.Bold;
            _itemStyle.fontSize = Mathf.RoundToInt(15 * s);
            _itemStyle.wordWrap = false;
            _itemStyle.clipping = TextClipping.Overflow;
            _itemStyle.normal.textColor = new Color(0.56f, 1f, 0.52f, 1f);
            _shadowStyle = new GUIStyle(_itemStyle);
            _shadowStyle.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
        }
        return shadow ? _shadowStyle : _itemStyle;
    }

    /// <summary>
    /// Falls back to the raw item name if localization throws.
    /// </summary>
    internal static string Localized(string item)
    {
        try { return GameAccess.Localize(item); } catch { return item; }
    }

    /// <summary>Screen text above the local player.</summary>
    internal static void DrawItem()
    {
        // Draws only in the repaint pass of OnGUI, skipping the layout and input events.
        if (Event.current.type != EventType.Repaint) return;
        if (Time.unscaledTime > _listUntil || Player.m_localPlayer == null ||
            OutNames.Count + InNames.Count == 0) return;
        Camera cam = Utils.GetMainCamera();
        if (cam == null) return;
        // Anchors 2.6 m above the player; a point behind the camera has z <= 0 and is skipped.
        Vector3 a = cam.WorldToScreenPoint(
            Player.m_localPlayer.transform.position + Vector3.up * 2.6f);
        if (a.z <= 0f) return;

        // Alpha stays 1 until the last 0.6 s, then falls linearly to 0; with 0.3 s left it is 0.5.
        float fade = Mathf.Clamp01((_listUntil - Time.unscaledTime) / 0.6f);
        Color tint = new Color(1f, 1f, 1f, fade);
        // At most 8 lines in total, with Out lines first; 6 Out and 5 In entries show 6 and 2.
        int outs = Mathf.Min(OutNames.Count, 8);
        int ins = Mathf.Min(InNames.Count, 8 - outs);
        float lh = 22 * QolUi.Scale;
        // WorldToScreenPoint counts y from the bottom and GUI counts from the top, so y is flipped
        // and then raised by the stack height so the last line ends at the anchor.
        float y = Screen.height - a.y - lh * (outs + ins);
        for (int i = 0; i < outs; i++)
        {
            if (OutLines[i] == null) OutLines[i] = "-" + OutCounts[i] + " " + Localized(OutNames[i]);
            Line(a.x, y + lh * i, OutLines[i], tint, red: true);
        }
        for (int i = 0; i < ins; i++)
        {
            if (InLines[i] == null) InLines[i] = "+" + InCounts[i] + " " + Localized(InNames[i]);
            Line(a.x, y + lh * (outs + i), InLines[i], tint, red: false);
        }
    }
}

/// <summary>Text floating above a chest.</summary>
internal sealed class UnloadList : MonoBehaviour
{
    /// <summary>
    /// Per-object copy of the list with its own expiry; Update destroys the component once it
    /// expires, so the next UnloadOut adds a fresh one.
    /// </summary>
    readonly List<string> _names = new List<string>(8);
    readonly List<int> _counts = new List<int>(8);
    readonly List<string> _lines = new List<string>(8);
    float _end;
    /// <summary>
    /// Turns off the GUI layout pass; OnGUI draws only on repaint anyway.
    /// </summary>
    void Awake() { useGUILayout = false; }

    internal void Add(string item, int amount)
    {
        float now = Time.unscaledTime;
        // _end starts at 0, so the first Add, or any Add after expiry, starts from empty lists.
        if (_end <= now) { _names.Clear(); _counts.Clear(); _lines.Clear(); }
        int i = _names.IndexOf(item);
        if (i < 0) { _names.Add(item); _counts.Add(amount); _lines.Add(null); }
        else { _counts[i] += amount; _lines[i] = null; }
        _end = now + DepositFeedback.Duration;
        enabled = true;
    }

    /// <summary>
    /// Destroys the component once its time is up.
    /// </summary>
    void Update() { if (Time.unscaledTime >= _end) Destroy(this); }

    void OnGUI()
    {
        if (Event.current.type != EventType.Repaint || Time.unscaledTime >= _end || _names.Count == 0) return;
        Camera cam = Utils.GetMainCamera();
        if (cam == null) return;
        Vector3 a = cam.WorldToScreenPoint(transform.position + Vector3.up * 2.0f);
        // Skips drawing when the anchor is behind the camera or off screen.
        if (a.z <= 0 || a.x < 0 || a.x > Screen.width || a.y < 0 || a.y > Screen.height) return;
        float fade = Mathf.Clamp01((_end - Time.unscaledTime) / 0.6f);
        Color tint = new Color(1f, 1f, 1f, fade);
        int n = Mathf.Min(_names.Count, 8);
        float lh = 22 * QolUi.Scale;
        float y = Screen.height - a.y - lh * n;
        for (int i = 0; i < n; i++)
        {
            if (_lines[i] == null) _lines[i] = "-" + _counts[i] + " " + DepositFeedback.Localized(_names[i]);
            DepositFeedback.Line(a.x, y + lh * i, _lines[i], tint, red: true);
        }
    }
}

/// <summary>Shader color pulse. Restore uses each renderer's original property block
/// instead of clearing it.</summary>
internal sealed class DepositPulse : MonoBehaviour
{
    static readonly int EmissionProperty = Shader.PropertyToID("_EmissionColor");
    static readonly Color Glow = new Color(0.25f, 2.4f, 0.35f, 1f);
    /// <summary>
    /// Up to 8 renderers, captured on the first StartPulse together with their original property
    /// blocks.
    /// </summary>
    readonly List<Target> _parts = new List<Target>(8);
    struct Target { internal Renderer Renderer; internal MaterialPropertyBlock Before; internal int ShaderColor; internal bool Emission; }

    /// <summary>
    /// The tint goes to _Color when the material has it, otherwise to _BaseColor; renderers with
    /// neither are skipped.
    /// </summary>
    static readonly int ColorProperty = Shader.PropertyToID("_Color");
    static readonly int BaseColorProperty = Shader.PropertyToID("_BaseColor");
    readonly List<string> _names = new List<string>(8);
    readonly List<int> _counts = new List<int>(8);
    readonly List<string> _lines = new List<string>(8);
    MaterialPropertyBlock _pulse;
    float _end, _start;

    void Awake() { useGUILayout = false; }

    internal void StartPulse(string item, int amount)
    {
        // Renderers, including inactive children, are scanned once; later pulses reuse the
        // captured list.
        if (_parts.Count == 0)
        {
            Renderer[] found = GetComponentsInChildren<Renderer>(true);
            for (int scan = 0; scan < found.Length && _parts.Count < 8; scan++)
            {
                Renderer r = found[scan];
                if (r == null || r.sharedMaterial == null) continue;
                int shaderColor = r.sharedMaterial.HasProperty(ColorProperty) ? ColorProperty
                    : r.sharedMaterial.HasProperty(BaseColorProperty) ? BaseColorProperty : 0;
                if (shaderColor == 0) continue;
                var before = new MaterialPropertyBlock();
                // Snapshot of the renderer's own block, which Update and OnDisable put back when
                // the pulse ends.
                r.GetPropertyBlock(before);
                _parts.Add(new Target { Renderer = r, Before = before,
                    ShaderColor = shaderColor, Emission = r.sharedMaterial.HasProperty(EmissionProperty) });
            }
        }
        int i = _names.IndexOf(item);
        if (i < 0) { _names.Add(item); _counts.Add(amount); _lines.Add(null); }
        else { _counts[i] += amount; _lines[i] = null; }
        float now = Time.unscaledTime;
        // _start resets only after a pulse has ended, so merged deposits keep the current fade-in
        // and beat phase.
        if (_end <= now) _start = now;
        _end = now + DepositFeedback.Duration;
        enabled = true;
    }

    void Update()
    {
        // On expiry every captured renderer gets its original block back before the component
        // removes itself.
        if (Time.unscaledTime >= _end)
        {
            for (int i = 0; i < _parts.Count; i++)
                if (_parts[i].Renderer != null) _parts[i].Renderer.SetPropertyBlock(_parts[i].Before);
            Destroy(this);
            return;
        }
        if (_pulse == null) _pulse = new MaterialPropertyBlock();
        float life = Time.unscaledTime - _start;
        // fade ramps in over 0.25 s and out over the last 0.6 s. beat swings between 0.4 and 1.0
        // with a period of about 1.31 s (2π/4.8), so heat stays within 0 to 1.
        float fade = Mathf.Clamp01(life / 0.25f) *
            Mathf.Clamp01((_end - Time.unscaledTime) / 0.6f);
        float beat = 0.7f + 0.3f * Mathf.Cos(life * 4.8f);
        float heat = fade * beat;
        // At heat 1 the colour equals Glow, whose green channel exceeds 1, and the emission gain
        // peaks.
        Color tint = Color.Lerp(Color.white, Glow, heat);
        Color gain = new Color(0.05f, 0.9f, 0.12f, 1f) * heat;
        for (int i = 0; i < _parts.Count; i++)
        {
            Target target = _parts[i];
            if (target.Renderer == null) continue;
            // Reads the renderer's current block first so its other properties survive; only the
            // colour and emission values are overridden.
            target.Renderer.GetPropertyBlock(_pulse);
            _pulse.SetColor(target.ShaderColor, tint);
            if (target.Emission) _pulse.SetColor(EmissionProperty, gain);
            target.Renderer.SetPropertyBlock(_pulse);
        }
    }

    void OnGUI()
    {
        if (Event.current.type != EventType.Repaint || Time.unscaledTime >= _end || _names.Count == 0) return;
        Camera cam = Utils.GetMainCamera();
        if (cam == null) return;
        // Anchored 1.6 m up, below UnloadList's 2.0 m, so both lists can show on one chest.
        Vector3 a = cam.WorldToScreenPoint(transform.position + Vector3.up * 1.6f);
        if (a.z <= 0 || a.x < 0 || a.x > Screen.width || a.y < 0 || a.y > Screen.height) return;
        float fade = Mathf.Clamp01((_end - Time.unscaledTime) / 0.6f);
        Color tint = new Color(1f, 1f, 1f, fade);
        int n = Mathf.Min(_names.Count, 8);
        float lh = 22 * QolUi.Scale;
        float y = Screen.height - a.y - lh * n;
        for (int i = 0; i < n; i++)
        {
            if (_lines[i] == null) _lines[i] = "+" + _counts[i] + " " + DepositFeedback.Localized(_names[i]);
            DepositFeedback.Line(a.x, y + lh * i, _lines[i], tint, red: false);
        }
    }

    /// <summary>
    /// Unity also calls OnDisable before destroying the component or when its object is
    /// deactivated, so the colours are restored even if Update never reaches its expiry branch.
    /// </summary>
    void OnDisable()    // restores to the original stored block, never clears the renderer.
    {
        for (int i = 0; i < _parts.Count; i++)
            if (_parts[i].Renderer != null) _parts[i].Renderer.SetPropertyBlock(_parts[i].Before);
    }
}
