/*
 * Holds three per-frame helpers and the two Harmony patches that feed them. Dungeon generators add
 * themselves to a live list on Awake. A throttled Tick checks the nearby ones, counts the lootable
 * chests inside, and marks or unmarks the nearest saved map pin, storing that state with the
 * instance's reset stamp in the player's custom data. Pickup messages for the local player go to a
 * fading on-screen list instead, which also shows join and leave notices and is drawn on repaint.
 * A separate once-per-second tick sets the mist's maximum particle size and restores the original
 * value when the option is off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace UltimateQOL {
  // Remembers, per character, dungeons whose chests have been looted: a cross on the map pin.
  // Instances are matched by position; the server's reset stamp invalidates memories.
  // The memory lives in the player's custom data.
  internal static class LootedDungeons {
    /// <summary>
    /// Generators seen since Awake; entries for destroyed instances are pruned in Appeared and
    /// Tick.
    /// </summary>
    internal static readonly List<DungeonGenerator> Live = new List<DungeonGenerator>(8);
    private static readonly List<Container> Scratch = new List<Container>(256);
    /// <summary>
    /// Reflected accessors to Minimap's private pin list and pin-update flag; each is null if the
    /// field lookup throws, which stops Tick or skips the refresh request.
    /// </summary>
    private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins =
      Ref<List<Minimap.PinData>>("m_pins");
    private static readonly AccessTools.FieldRef<Minimap, bool> PinUpdate = Ref<bool>("m_pinUpdateRequired");
    private const string DataKey = "UQOL_looted";
    private const string ResetKey = "Cynotix.UQ.dgreset";
    /// <summary>
    /// Unscaled time before which Tick does nothing, so the dungeon check runs at most once every 3
    /// seconds.
    /// </summary>
    private static float _next;

    private static AccessTools.FieldRef<Minimap, T> Ref<T>(string name) {
      try { return AccessTools.FieldRefAccess<Minimap, T>(name); }
      catch { return null; }
    }

    internal static bool On { get { return Cfg.AutoPinLooted != null && Cfg.AutoPinLooted.Value; } }

    internal static void Appeared(DungeonGenerator dg) {
      if (dg == null) return;
      // Destroyed generators compare equal to null under Unity's object equality, so they are
      // cleared before the duplicate check.
      Live.RemoveAll(delegate (DungeonGenerator x) { return x == null; });
      if (!Live.Contains(dg)) Live.Add(dg);
    }

    internal static void Tick() {
      if (!On || Live.Count == 0) return;
      float now = Time.unscaledTime;
      if (now < _next) return;
      _next = now + 3f;
      Player p = Player.m_localPlayer;
      Minimap mm = Minimap.instance;
      if (p == null || mm == null || (object)Pins == null) return;
      Vector3 me = p.transform.position;
      // Walks backwards so that RemoveAt of a destroyed entry does not skip the next one.
      for (int i = Live.Count - 1; i >= 0; i--) {
        DungeonGenerator dg = Live[i];
        if (dg == null) { Live.RemoveAt(i); continue; }
        Vector3 at = dg.transform.position;
        float dx = at.x - me.x, dz = at.z - me.z;
        // Skips generators more than 200 units away horizontally (40000 is 200 squared); inside
        // also needs the player above height 4000 and within 150 units (22500 is 150 squared).
        if (dx * dx + dz * dz > 40000f) continue;
        Check(p, mm, dg, at, me.y > 4000f && dx * dx + dz * dz < 22500f);
      }
    }

    private static void Check(Player p, Minimap mm, DungeonGenerator dg, Vector3 at, bool inside) {
      ZNetView nv = dg.GetComponent<ZNetView>();
      // Stamp is 0 when there is no valid view or no stored value. A remembered stamp that differs
      // clears the cross and rewrites the record with the current stamp, before any chest count.
      int resetStamp = nv != null && nv.IsValid() ? nv.GetZDO().GetInt(ResetKey, 0) : 0;
      int mem;
      bool had = Find(p, at, out mem);
      if (had && mem != resetStamp) { SetCross(mm, at, false); Remember(p, at, resetStamp, false); return; }
      // Chests are only counted while the player is inside the instance.
      if (!inside) return;
      // One read, two questions: how many lootable chests are there and how many are already empty.
      int chests = 0, empty = 0;
      ContainerRegistry.Snapshot(Scratch);
      for (int i = 0; i < Scratch.Count; i++) {
        Container c = Scratch[i];
        // Containers with no default drop list, or an empty one, are not counted as chests.
        if (c == null || c.m_defaultItems == null || c.m_defaultItems.m_drops == null
            || c.m_defaultItems.m_drops.Count == 0) continue;
        Vector3 cp = c.transform.position;
        float cdx = cp.x - at.x, cdz = cp.z - at.z;
        // A chest must be above height 4000 and within 150 units horizontally of the generator;
        // containers that carry a Piece component are excluded next.
        if (cp.y < 4000f || cdx * cdx + cdz * cdz > 22500f) continue;
        if (c.GetComponent<Piece>() != null) continue;
        Inventory inv = c.GetInventory();
        if (inv == null) continue;
        chests++;
        if (inv.NrOfItems() == 0) empty++;
      }
      Scratch.Clear();
      if (chests == 0) return;
      // Example: 5 chests with all 5 empty and no record sets the cross; 5 chests with 3 empty and
      // a record clears it. All empty with a record, or some full with none, changes nothing. The
      // record is written only when a pin was found, so an unpinned dungeon is checked again on
      // later ticks.
      if (empty == chests && !had) { if (SetCross(mm, at, true)) Remember(p, at, resetStamp, true); }
      else if (empty < chests && had) { SetCross(mm, at, false); Remember(p, at, resetStamp, false); }
    }

    private static bool SetCross(Minimap mm, Vector3 at, bool cross) {
      List<Minimap.PinData> pins = Pins(mm);
      if (pins == null) return false;
      Minimap.PinData best = null;
      // Picks the saved pin nearest the dungeon, within 40 units (1600 is 40 squared); unsaved
      // pins are ignored. Returns true even if the pin already had the wanted state.
      float bd = 1600f;
      for (int i = 0; i < pins.Count; i++) {
        Minimap.PinData pin = pins[i];
        if (pin == null || !pin.m_save) continue;
        float dx = pin.m_pos.x - at.x, dz = pin.m_pos.z - at.z;
        float h = dx * dx + dz * dz;
        if (h < bd) { bd = h; best = pin; }
      }
      if (best == null) return false;
      if (best.m_checked != cross) {
        best.m_checked = cross;
        // Raises the minimap's pin-update flag only when the checked state actually changed.
        if ((object)PinUpdate != null) PinUpdate(mm) = true;
      }
      return true;
    }

    // Records are "x,z,stamp;..." keyed to the instance footprint with a little slack.
    private static bool Find(Player p, Vector3 at, out int stamp) {
      stamp = 0;
      string s;
      // No custom data, no key or an empty string means no record. Entries without three integer
      // fields are skipped.
      if (p.m_customData == null || !p.m_customData.TryGetValue(DataKey, out s) || string.IsNullOrEmpty(s)) return false;
      string[] entries = s.Split(';');
      for (int i = 0; i < entries.Length; i++) {
        string[] f = entries[i].Split(',');
        int x, z, k;
        if (f.Length < 3 || !int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out x)
            || !int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out z)
            || !int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out k)) continue;
        // Matches within 20 units on each axis, and the first match wins. Example: a record at
        // 1000,-250 matches a dungeon at (1012.4, y, -238.9) because the differences, 12.4 and
        // 11.1, are both under 20.
        if (Mathf.Abs(x - at.x) < 20f && Mathf.Abs(z - at.z) < 20f) { stamp = k; return true; }
      }
      return false;
    }

    private static void Remember(Player p, Vector3 at, int stamp, bool add) {
      if (p.m_customData == null) return;
      string raw;
      p.m_customData.TryGetValue(DataKey, out raw);
      StringBuilder sb = new StringBuilder(64);
      // Rebuilds the list without any entry near this position, then appends one new entry if
      // adding, so after this call the position has at most one record.
      string[] entries = string.IsNullOrEmpty(raw) ? new string[0] : raw.Split(';');
      int kept = 0;
      for (int i = 0; i < entries.Length; i++) {
        string[] f = entries[i].Split(',');
        int x, z;
        if (f.Length < 3 || !int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out x)
            || !int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out z)) continue;
        if (Mathf.Abs(x - at.x) < 20f && Mathf.Abs(z - at.z) < 20f) continue;
        // Keeps the first 300 other entries and drops the rest; the new record is still appended
        // after them.
        if (kept++ >= 300) break;
        if (sb.Length > 0) sb.Append(';');
        sb.Append(entries[i]);
      }
      if (add) {
        if (sb.Length > 0) sb.Append(';');
        sb.Append(Mathf.RoundToInt(at.x).ToString(CultureInfo.InvariantCulture)).Append(',')
          .Append(Mathf.RoundToInt(at.z).ToString(CultureInfo.InvariantCulture)).Append(',')
          .Append(stamp.ToString(CultureInfo.InvariantCulture));
      }
      // An empty result removes the key rather than storing an empty string.
      if (sb.Length == 0) { p.m_customData.Remove(DataKey); return; }
      p.m_customData[DataKey] = sb.ToString();
    }
  }

  // On-screen list of things being picked up, shared with player join/leave notices.
  internal static class PickupList {
    /// <summary>
    /// One row, either an item pickup or a join or leave notice (Notice true, Amount 1 for joined
    /// and 0 for left). Text and AmountText are filled lazily in Draw, and AmountText is reset to
    /// null to force a new measurement.
    /// </summary>
    private sealed class Line {
      internal string Name;
      internal string Text;
      internal string AmountText;
      internal float AmountW;
      internal Sprite Icon;
      internal int Amount;
      internal float Start;
      internal float Until;
      internal bool Notice;
      internal Color Accent;
    }
    private static readonly List<Line> Lines = new List<Line>(12);
    private static Texture2D _person;
    private static float _styleScale = -1f;
    private static GUIStyle _name, _amount;
    private static readonly GUIContent Measure = new GUIContent();

    internal static bool On { get { return Cfg.PfPickList != null && Cfg.PfPickList.Value; } }

    internal static bool Add(Character who, ItemDrop.ItemData item, int amount) {
      // Returns false when it does not take the message (option off, no item data, or not the
      // local player), so the patch lets the game show its own message.
      if (!On || who == null || item == null || item.m_shared == null || who != Player.m_localPlayer) return false;
      float now = Time.unscaledTime;
      float life = Mathf.Clamp(Cfg.PfPickSeconds != null ? Cfg.PfPickSeconds.Value : 4, 1, 15);
      string name = item.m_shared.m_name;
      // An unexpired item row with the same name takes the new amount and restarts its lifetime.
      // Example: picking up 3 and then 2 of the same item within the lifetime gives one row
      // showing x5.
      for (int i = 0; i < Lines.Count; i++) {
        if (!Lines[i].Notice && Lines[i].Name == name && Lines[i].Until > now) {
          Lines[i].Amount += amount;
          Lines[i].AmountText = null;
          Lines[i].Until = now + life;
          return true;
        }
      }
      // Lifetime is clamped to 1 to 15 seconds and the row count to 1 to 12; the oldest rows are
      // removed first to make room.
      int cap = Mathf.Clamp(Cfg.PfPickLines != null ? Cfg.PfPickLines.Value : 6, 1, 12);
      while (Lines.Count >= cap) Lines.RemoveAt(0);
      Lines.Add(new Line { Name = name, Icon = item.GetIcon(), Amount = amount, Start = now, Until = now + life });
      return true;
    }

    internal static void AddNotice(string player, bool joined) {
      if (string.IsNullOrEmpty(player)) return;
      float now = Time.unscaledTime;
      // Notices last 2 seconds longer than pickups and are never merged.
      float life = Mathf.Clamp(Cfg.PfPickSeconds != null ? Cfg.PfPickSeconds.Value : 4, 1, 15) + 2f;
      int cap = Mathf.Clamp(Cfg.PfPickLines != null ? Cfg.PfPickLines.Value : 6, 1, 12);
      while (Lines.Count >= cap) Lines.RemoveAt(0);
      Lines.Add(new Line {
        Name = player, Text = player, AmountText = null, Amount = joined ? 1 : 0,
        Notice = true,
        Accent = joined ? new Color(0.42f, 0.86f, 0.38f, 1f) : new Color(0.95f, 0.38f, 0.32f, 1f),
        Start = now, Until = now + life
      });
    }

    /// <summary>
    /// Builds a 32 by 32 white silhouette once, with coverage in alpha: a head disc of radius 6.2
    /// centred at y 22.5 and a half ellipse for the body from y 1, each edge softened over about
    /// one pixel.
    /// </summary>
    private static Texture2D Person() {
      if (_person != null) return _person;
      Texture2D t = new Texture2D(32, 32, TextureFormat.RGBA32, false);
      t.wrapMode = TextureWrapMode.Clamp;
      t.filterMode = FilterMode.Bilinear;
      t.hideFlags = HideFlags.HideAndDontSave;
      Color32[] px = new Color32[32 * 32];
      for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++) {
        float fx = x + 0.5f, fy = y + 0.5f;
        float head = 6.2f - Mathf.Sqrt((fx - 16f) * (fx - 16f) + (fy - 22.5f) * (fy - 22.5f));
        float nx = (fx - 16f) / 12.5f, ny = (fy - 1f) / 13f;
        float body = fy < 1f ? -1f : (1f - Mathf.Sqrt(nx * nx + ny * ny)) * 12.5f;
        float cov = Mathf.Clamp01(Mathf.Max(head, body) + 0.5f);
        px[y * 32 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(cov * 255f));
      }
      t.SetPixels32(px);
      // Passing true for makeNoLongerReadable releases the CPU-side pixels, so the texture cannot
      // be edited after this.
      t.Apply(false, true);
      _person = t;
      return _person;
    }

    internal static void Draw() {
      // Runs only on Repaint, so expiry and drawing happen once per frame rather than once for
      // every GUI event.
      if (Lines.Count == 0 || Event.current.type != EventType.Repaint) return;
      float now = Time.unscaledTime;
      bool on = On;
      for (int i = Lines.Count - 1; i >= 0; i--)
        if (Lines[i].Until <= now || (!on && !Lines[i].Notice)) Lines.RemoveAt(i);
      if (Lines.Count == 0 || Player.m_localPlayer == null || Menu.IsVisible()) return;
      float s = QolUi.Scale * Mathf.Clamp(Cfg.PfPickSize != null ? Cfg.PfPickSize.Value : 100, 50, 200) / 100f;
      // Styles are rebuilt when the scale changes, and cached amount widths are cleared because
      // they were measured at the old font size.
      if (_name == null || _styleScale != s) {
        _styleScale = s;
        _name = new GUIStyle(GUI.skin.label) {
          fontSize = Mathf.RoundToInt(15f * s), alignment = TextAnchor.MiddleLeft,
          fontStyle = FontStyle.Bold, clipping = TextClipping.Clip, wordWrap = false
        };
        for (int i = 0; i < Lines.Count; i++) Lines[i].AmountText = null;
        _name.normal.textColor = new Color(0.95f, 0.9f, 0.8f, 1f);
        _amount = new GUIStyle(_name) { alignment = TextAnchor.MiddleRight };
        _amount.normal.textColor = new Color(1f, 0.78f, 0.25f, 1f);
      }
      int corner = Mathf.Clamp(Cfg.PfPickCorner != null ? Cfg.PfPickCorner.Value : 3, 0, 3);
      // Corner 0 is top-left, 1 top-right, 2 bottom-left and 3 bottom-right, as the two flags
      // derive.
      bool right = corner == 1 || corner == 3, bottom = corner >= 2;
      float bg = Mathf.Clamp(Cfg.PfPickBg != null ? Cfg.PfPickBg.Value : 70, 0, 100) / 100f;
      float h = 30f * s, gap = 4f * s, ico = 24f * s, pad = 8f * s;
      float w = Mathf.Min(300f * s, Screen.width * 0.4f);
      float margin = 16f * s;
      // Bottom stacks start 120 scaled units above the margin and grow upward; top stacks start 60
      // scaled units below it and grow downward.
      float baseY = bottom ? Screen.height - margin - 120f * QolUi.Scale - h : margin + 60f * QolUi.Scale;
      Color prevColor = GUI.color;
      for (int n = 0; n < Lines.Count; n++) {
        // For bottom corners the list is walked newest first, so the newest row sits on the base
        // line and older rows stack above it.
        Line l = Lines[bottom ? Lines.Count - 1 - n : n];
        float age = now - l.Start, left = l.Until - now;
        // Fades in over 0.15 s and out over the last 0.5 s, and slides 30 scaled units in from the
        // screen edge over 0.2 s. Example: at age 0.1 s with 3 s left, alpha is 0.67 and the slide
        // is 15 times s.
        float alpha = Mathf.Clamp01(Mathf.Min(age / 0.15f, left / 0.5f));
        float slide = (1f - Mathf.Clamp01(age / 0.2f)) * 30f * s;
        float x = right ? Screen.width - margin - w + slide : margin - slide;
        float y = bottom ? baseY - n * (h + gap) : baseY + n * (h + gap);
        Rect r = new Rect(x, y, w, h);
        GUI.color = new Color(1f, 1f, 1f, alpha);
        if (bg > 0f) {
          QolUi.Fill(r, new Color(0.07f, 0.06f, 0.05f, 0.85f * bg));
          Color accent = l.Notice ? new Color(l.Accent.r, l.Accent.g, l.Accent.b, 0.9f)
                                  : new Color(0.85f, 0.62f, 0.2f, 0.9f);
          QolUi.Fill(new Rect(right ? r.xMax - 3f * s : r.x, r.y, 3f * s, r.height), accent);
        }
        float nameX = r.x + pad + (right ? 0f : 3f * s);
        if (l.Notice) {
          GUI.color = new Color(l.Accent.r, l.Accent.g, l.Accent.b, alpha);
          GUI.DrawTexture(new Rect(nameX, r.y + (h - ico) * 0.5f, ico, ico), Person(), ScaleMode.ScaleToFit, true);
          GUI.color = new Color(1f, 1f, 1f, alpha);
        } else if (l.Icon != null && l.Icon.texture != null) {
          Rect c = l.Icon.textureRect; Texture2D t = l.Icon.texture;
          // Converts the sprite's pixel rect within its texture to 0 to 1 coordinates, so only
          // that sprite is drawn.
          Rect uv = new Rect(c.x / t.width, c.y / t.height, c.width / t.width, c.height / t.height);
          GUI.DrawTextureWithTexCoords(new Rect(nameX, r.y + (h - ico) * 0.5f, ico, ico), t, uv, true);
        }
        if (l.Text == null) l.Text = GameAccess.Localize(l.Name);
        if (l.AmountText == null) {
          // Notices show a translated word chosen by Amount, and pickups show x and the count; the
          // width is measured once and kept until the amount or the scale changes.
          l.AmountText = l.Notice ? Translation.T(l.Amount == 1 ? "pf_join_word" : "pf_leave_word")
                                  : "x" + l.Amount.ToString(CultureInfo.InvariantCulture);
          Measure.text = l.AmountText;
          l.AmountW = Mathf.Ceil(_amount.CalcSize(Measure).x + 2f * s);
        }
        float amtW = l.AmountW;
        float nx = nameX + ico + 8f * s;
        // The name gets what is left of the row after padding, icon and the measured amount width;
        // TextFit.Fit may replace both the text and the style to fit it.
        Rect nameRect = new Rect(nx, r.y, r.xMax - pad - amtW - 8f * s - nx, h);
        Rect amtRect = new Rect(r.xMax - pad - amtW - (right ? 3f * s : 0f), r.y, amtW, h);
        string text = l.Text;
        GUIStyle gs = _name;
        TextFit.Fit(nameRect, ref text, ref gs);
        Shadowed(nameRect, text, gs, alpha);
        if (l.Notice) {
          // Notice amounts use the accent colour, and the shared style's colour is put back
          // afterwards.
          Color was = _amount.normal.textColor;
          _amount.normal.textColor = l.Accent;
          Shadowed(amtRect, l.AmountText, _amount, alpha);
          _amount.normal.textColor = was;
        } else {
          Shadowed(amtRect, l.AmountText, _amount, alpha);
        }
      }
      GUI.color = prevColor;
    }

    /// <summary>
    /// Draws a black copy 1.5 pixels down and right under the text, both faded by alpha, then
    /// restores the style's colour so the cached styles stay unchanged.
    /// </summary>
    private static void Shadowed(Rect r, string text, GUIStyle st, float alpha) {
      Color c = st.normal.textColor;
      st.normal.textColor = new Color(0f, 0f, 0f, 0.75f * alpha);
      GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), text, st);
      st.normal.textColor = new Color(c.r, c.g, c.b, alpha);
      GUI.Label(r, text, st);
      st.normal.textColor = c;
    }
  }

  // The particle mist that fills valleys and coats the camera — its size.
  internal static class MistControl {
    /// <summary>
    /// Mist instance whose renderer was captured, with the maximum particle size it had at capture,
    /// used for restoring.
    /// </summary>
    private static ParticleMist _for;
    private static ParticleSystemRenderer _ren;
    private static float _origSize;
    private static float _next;
    private static int _applied;

    internal static void Tick() {
      float now = Time.unscaledTime;
      if (now < _next) return;
      _next = now + 1f;
      ParticleMist m = ParticleMist.instance;
      // Target is 100, meaning size 1.0, when both options are on; 0 means restore the original
      // size.
      int want = Cfg.PfOn != null && Cfg.PfOn.Value && Cfg.PfMistSize != null && Cfg.PfMistSize.Value ? 100 : 0;
      // Once the mist is gone, all captured state is forgotten, so a new instance is captured
      // fresh.
      if (m == null) { _for = null; _ren = null; _applied = 0; return; }
      if (m != _for) {
        // A new instance is not captured while the option is off, so its size is never changed.
        if (want == 0) return;
        _for = m; _ren = m.GetComponent<ParticleSystemRenderer>();
        _origSize = _ren != null ? _ren.maxParticleSize : 0f;
        _applied = 0;
      }
      if (want == _applied) return;
      _applied = want;
      // Example: want 100 sets maxParticleSize to 1.0; switching off later puts back the size read
      // at capture.
      if (_ren != null) _ren.maxParticleSize = want == 0 ? _origSize : want / 100f;
    }
  }

  [HarmonyPatch(typeof(Character), "ShowPickupMessage")]
  internal static class PickupListPatch {
    /// <summary>
    /// Returning false skips the game's own pickup message; any exception falls back to letting it
    /// run.
    /// </summary>
    private static bool Prefix(Character __instance, ItemDrop.ItemData __0, int __1) {
      if (!PickupList.On) return true;
      try { return !PickupList.Add(__instance, __0, __1); } catch { return true; }
    }
  }

  [HarmonyPatch(typeof(DungeonGenerator), "Awake")]
  internal static class LootedDungeonsAwakePatch {
    /// <summary>
    /// Registers each generator as it wakes; exceptions are swallowed so none leave Awake.
    /// </summary>
    private static void Postfix(DungeonGenerator __instance) { try { LootedDungeons.Appeared(__instance); } catch { } }
  }
}
