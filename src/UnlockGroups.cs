using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Unlock toasts: the unlock messages queued during one AddKnownRecipe, AddKnownPiece
    // or AddKnownItem call are grouped by kind and station into one toast. That toast
    // lists the names and cycles its icon through every one of them. A group is shown
    // 1 s after its last entry.
    internal static class UnlockGroups
    {
        /// <summary>
        /// One pending toast per kind and station pair; names and icons stay in call order.
        /// </summary>
        private sealed class Group
        {
            internal string Kind;                                           // recipe | piece | item
            internal string Where;                                          // station name token ("" for items)
            internal string Topic;                                          // unmodified kind label, used when the group flushes as an ordinary toast
            internal readonly List<Sprite> Icons = new List<Sprite>();      // one per call that had an icon
            internal readonly List<string> Names = new List<string>();      // one per call, "" when the item has no name
        }

        private sealed class Cycle
        {
            internal Sprite[] Icons;
            internal Behaviour Image;
            internal float Since;
            /// <summary>
            /// Starts at -1, a frame that never occurs, so the first Animate after attaching always
            /// sets a sprite.
            /// </summary>
            internal int Shown = -1;
        }

        private static readonly List<Group> Pending = new List<Group>();
        private static readonly List<Cycle> Cycles = new List<Cycle>();
        /// <summary>
        /// Instance IDs of toasts already bound to a cycle. Cleared only once no cycle is left, so
        /// no live toast can be bound twice.
        /// </summary>
        private static readonly HashSet<int> Seen = new HashSet<int>();

        private static readonly System.Reflection.FieldInfo UnlockMessages =
            AccessTools.Field(typeof(MessageHud), "m_unlockMessages");
        private static System.Reflection.PropertyInfo _spriteProp;

        private static string _kind, _where;

        private static float _lastAdd;
        private static float _nextAttach;
        private static bool _flushing;

        internal static bool On => Cfg.GroupUnlocks != null && Cfg.GroupUnlocks.Value;

        internal static void Begin(string kind, string where)
        {
            _kind = kind;
            _where = where ?? "";
        }

        internal static void End() => _kind = null;

        // Returns true when the call was grouped and must NOT queue its own toast.
        internal static bool Capture(Sprite icon, string topic, string description)
        {
            // Flush queues its toasts through the patched QueueUnlockMsg. Without _flushing they
            // would be captured again and never shown.
            if (!On || _flushing || _kind == null) return false;

            Group g = null;
            for (int i = 0; i < Pending.Count; i++)
                if (Pending[i].Kind == _kind && Pending[i].Where == _where) { g = Pending[i]; break; }

            if (g == null)
            {
                // At most 16 groups. A further kind and station returns false and shows its own
                // toast as usual.
                if (Pending.Count >= 16) return false;
                g = new Group { Kind = _kind, Where = _where, Topic = topic };
                Pending.Add(g);
            }

            // Past 200 names the entry is dropped without a toast, and _lastAdd is not moved on.
            if (g.Names.Count >= 200) return true;

            if (icon != null) g.Icons.Add(icon);
            g.Names.Add(description ?? "");
            _lastAdd = Time.time;
            return true;
        }

        internal static void Tick(MessageHud hud)
        {
            // _lastAdd is shared, so every pending group flushes together 1 s after the last
            // capture of any group.
            if (Pending.Count > 0 && Time.time - _lastAdd > 1f) Flush(hud);
            if (Cycles.Count > 0) Animate(hud);
        }

        private static void Flush(MessageHud hud)
        {
            _flushing = true;
            try
            {
                for (int n = 0; n < Pending.Count; n++)
                {
                    Group g = Pending[n];
                    Sprite first = g.Icons.Count > 0 ? g.Icons[0] : null;

                    // A group of one is shown exactly as it would have been, with its original
                    // topic.
                    if (g.Names.Count == 1)
                    {
                        hud.QueueUnlockMsg(first, g.Topic, g.Names[0]);
                        continue;
                    }

                    string where = string.IsNullOrEmpty(g.Where) ? "" : GameAccess.Localize(g.Where);
                    string topic = g.Kind == "recipe" ? Translation.T("nt_unlock_recipes", where, g.Names.Count)
                                 : g.Kind == "piece"  ? Translation.T("nt_unlock_pieces", where, g.Names.Count)
                                 : Translation.T("nt_unlock_items", g.Names.Count);

                    StringBuilder body = new StringBuilder();
                    // For 7 names: the first 4, then "nt_unlock_more" with 3.
                    int show = Mathf.Min(g.Names.Count, 4);
                    for (int i = 0; i < show; i++)
                    {
                        if (i > 0) body.Append(", ");
                        body.Append(GameAccess.Localize(g.Names[i]));
                    }
                    if (g.Names.Count > show)
                        body.Append("  ").Append(Translation.T("nt_unlock_more", g.Names.Count - show));

                    hud.QueueUnlockMsg(first, topic, body.ToString());
                    // Cycling needs a first icon to match the toast by, and at least two icons. At
                    // most 16 cycles.
                    if (first != null && g.Icons.Count > 1 && Cycles.Count < 16)
                        Cycles.Add(new Cycle { Icons = g.Icons.ToArray(), Since = Time.time });
                }
            }
            finally
            {
                // Cleared in finally, so a group that throws is not retried on every tick.
                Pending.Clear();
                _flushing = false;
            }
        }

        private static void Animate(MessageHud hud)
        {
            IList shown = UnlockMessages != null ? UnlockMessages.GetValue(hud) as IList : null;
            float now = Time.time;
            for (int i = Cycles.Count - 1; i >= 0; i--)
            {
                Cycle c = Cycles[i];
                if (c.Image == null)
                {
                    // Not attached yet. Drop it if its toast never shows.
                    if (now - c.Since > 120f) { Cycles.RemoveAt(i); continue; }
                    // _nextAttach is shared, so across all cycles only one Attach runs per 0.2 s.
                    if (shown != null && now >= _nextAttach) { _nextAttach = now + 0.2f; Attach(c, shown); }
                    continue;
                }
                if (!c.Image)
                {
                    Cycles.RemoveAt(i);                 // toast was destroyed
                    continue;
                }
                // Two frames a second, in step with game time. With 3 icons at t = 10.6: (int)21.2
                // = 21, 21 % 3 = 0.
                int frame = (int)(now * 2f) % c.Icons.Length;
                if (frame == c.Shown) continue;
                c.Shown = frame;
                // _spriteProp was set by the Attach that bound Image. Any failure drops the cycle
                // instead of retrying.
                try { _spriteProp.SetValue(c.Image, c.Icons[frame], null); }
                catch { Cycles.RemoveAt(i); }
            }
            if (Cycles.Count == 0) Seen.Clear();
        }

        // The toasts are in the hud's private m_unlockMessages; the icon is an Image
        // beneath each. Matched by sprite, skipping toasts already attached to a cycle.
        private static void Attach(Cycle cy, IList shown)
        {
            for (int i = 0; i < shown.Count; i++)
            {
                GameObject msg = shown[i] as GameObject;
                if (msg == null || Seen.Contains(msg.GetInstanceID())) continue;

                foreach (Behaviour b in msg.GetComponentsInChildren<Behaviour>(true))
                {
                    // Matched by type name, through reflection. The sprite property is taken from
                    // the first Image found.
                    if (b == null || b.GetType().Name != "Image") continue;
                    if (_spriteProp == null) _spriteProp = b.GetType().GetProperty("sprite");
                    if (_spriteProp == null) return;
                    // Compares object references, so it matches only the exact first sprite of the
                    // group.
                    if (_spriteProp.GetValue(b, null) == cy.Icons[0])
                    {
                        Seen.Add(msg.GetInstanceID());
                        cy.Image = b;
                        return;
                    }
                }
            }
        }
    }
}
