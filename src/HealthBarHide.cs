/*
 * Hides creature health bars and boss bars by scaling their transforms to zero, and keeps each
 * original scale so it can be put back. Update fills Keys and Values through HudStars.Snapshot,
 * finds the bar fields on each data object by reflection, and passes every bar transform to Set.
 * Field lookups are redone only when the data type changes. Shrunk holds the scales of hidden
 * transforms: RestoreAll empties it once both options are off, and Prune drops destroyed entries
 * when it grows past 256.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace UltimateQOL {
  internal static class HealthBarHide {
    private static readonly List<Character> Keys = new List<Character>();
    private static readonly List<object> Values = new List<object>();
    /// <summary>
    /// Maps each hidden transform to the scale it had before hiding; if a transform is a key here,
    /// it is currently shrunk.
    /// </summary>
    private static readonly Dictionary<Transform, Vector3> Shrunk = new Dictionary<Transform, Vector3>();
    private static readonly List<Transform> Scratch = new List<Transform>();
    private static FieldInfo[] _parts;
    private static FieldInfo _gui;
    private static System.Type _dataType;

    private static bool HideCreatures { get { return Cfg.HudHideEnemyBars != null && Cfg.HudHideEnemyBars.Value; } }
    private static bool HideBosses { get { return Cfg.HudHideBossBar != null && Cfg.HudHideBossBar.Value; } }

    internal static void Update() {
      bool hideCreatures = HideCreatures, hideBosses = HideBosses;
      if (!hideCreatures && !hideBosses) {
        if (Shrunk.Count > 0) RestoreAll();
        return;
      }
      if (!HudStars.Snapshot(Keys, Values)) {
        Keys.Clear(); Values.Clear(); return;
      }
      try {
        for (int i = 0; i < Keys.Count; i++) {
          Character c = Keys[i];
          object data = Values[i];
          if (c == null || data == null || c.IsPlayer()) continue;
          // If the data type has no m_gui field the loop stops for this frame, and the finally
          // block still clears both snapshot lists.
          if (!Resolve(data.GetType())) return;
          if (c.IsBoss()) {
            GameObject gui = _gui.GetValue(data) as GameObject;
            if (gui != null) Set(gui.transform, hideBosses);
          } else {
            for (int k = 0; k < _parts.Length; k++) {
              Component part = _parts[k] != null ? _parts[k].GetValue(data) as Component : null;
              if (part != null) Set(part.transform, hideCreatures);
            }
          }
        }
        if (Shrunk.Count > 256) Prune();
      } finally { Keys.Clear(); Values.Clear(); }
    }

    private static bool Resolve(System.Type t) {
      if (_dataType == t) return _gui != null;
      _dataType = t;
      const BindingFlags F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
      _gui = t.GetField("m_gui", F);
      _parts = new[] {
        t.GetField("m_healthFast", F), t.GetField("m_healthFastFriendly", F),
        t.GetField("m_healthSlow", F), t.GetField("m_healthText", F)
      };
      return _gui != null;
    }

    private static void Set(Transform tr, bool hide) {
      Vector3 remembered;
      bool had = Shrunk.TryGetValue(tr, out remembered);
      if (hide) {
        // Already hidden: zero the scale again if something reset it, but keep the first
        // remembered scale instead of overwriting it with zero.
        if (had) { if (tr.localScale != Vector3.zero) tr.localScale = Vector3.zero; return; }
        Shrunk[tr] = tr.localScale;
        tr.localScale = Vector3.zero;
      } else if (had) {
        tr.localScale = remembered;
        Shrunk.Remove(tr);
      }
    }

    private static void RestoreAll() {
      foreach (KeyValuePair<Transform, Vector3> p in Shrunk)
        if (p.Key != null) p.Key.localScale = p.Value;
      Shrunk.Clear();
    }

    private static void Prune() {
      Scratch.Clear();
      foreach (Transform t in Shrunk.Keys) if (t == null) Scratch.Add(t);
      for (int i = 0; i < Scratch.Count; i++) Shrunk.Remove(Scratch[i]);
      Scratch.Clear();
    }
  }
}
