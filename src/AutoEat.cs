/*
 * Once a second, compares the local player's current foods with those seen on the previous check
 * and remembers each one that has gone, with the time it went. It then eats the food with the
 * least time left once that is at or below the set threshold, or else one remembered food still in
 * the inventory, so at most one item is used per check. Remembered state is dropped whenever the
 * feature is off or the local player changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL;

/// <summary>Re-eats a food you've had before, once its effect runs out.</summary>
internal static class AutoEat
{
    private const float Every = 1f;
    /// <summary>
    /// A remembered food older than this is dropped instead of eaten, at most one entry per check.
    /// </summary>
    private const float RememberSeconds = 300f;

    /// <summary>
    /// When the method is not found this is null, and Eat uses the item without asking.
    /// </summary>
    private static readonly MethodInfo CanEatM = AccessTools.Method(typeof(Player), "CanEat", new[] { typeof(ItemDrop.ItemData), typeof(bool) });
    /// <summary>
    /// Busy uses only those found on Player with no parameters and a bool result.
    /// </summary>
    private static readonly string[] BusyNames = { "InAttack", "InDodge", "IsTeleporting", "InCutscene", "InBed", "IsSleeping", "InMinorAction" };

    private static float _next;
    private static Player _for;
    /// <summary>
    /// Food id to the unscaled time it was noticed gone.
    /// </summary>
    private static readonly Dictionary<string, float> Missed = new Dictionary<string, float>(StringComparer.Ordinal);
    private static readonly List<string> Seen = new List<string>(4);
    /// <summary>
    /// Ids from the previous check; any that are not in Seen have just run out.
    /// </summary>
    private static readonly List<string> Before = new List<string>(4);
    private static List<MethodInfo> _busy;

    internal static bool On => Cfg.AutoEat != null && Cfg.AutoEat.Value && (Cfg.PoAutoEat == null || !Cfg.PoAutoEat.Value);

    internal static void Tick()
    {
        var now = Time.unscaledTime;
        if (now < _next) return;
        _next = now + Every;

        var me = Player.m_localPlayer;
        if (!On || me == null) { Missed.Clear(); Before.Clear(); _for = null; return; }
        if (me != _for) { Missed.Clear(); Before.Clear(); _for = me; }

        // A failure pushes the next check 30 seconds out instead of one.
        try { Step(me, now); }
        catch (Exception ex) { _next = now + 30f; Plugin.Warn("Auto eat: " + ex.Message); }
    }

    private static void Step(Player me, float now)
    {
        // Returning here leaves Before as it was, so a food that ran out while the player was busy
        // is still noticed on the next free check.
        if (me.IsDead() || Busy(me)) return;
        var foods = me.GetFoods();
        if (foods == null) return;

        Seen.Clear();
        for (int i = 0; i < foods.Count; i++)
        {
            var id = IdOf(foods[i]);
            if (id != null) Seen.Add(id);
        }

        // A food we had seen last tick that is no longer here has just spent its effect
        for (int i = 0; i < Before.Count; i++)
            if (!Seen.Contains(Before[i])) Missed[Before[i]] = now;
        Before.Clear(); Before.AddRange(Seen);

        var inv = me.GetInventory();
        if (inv == null) return;

        // First, the food closest to running out, once it is below the set time
        var min = Cfg.AutoEatSeconds != null ? Mathf.Max(0, Cfg.AutoEatSeconds.Value) : 30f;
        Player.Food lowest = null;
        for (int i = 0; i < foods.Count; i++)
        {
            var f = foods[i];
            if (f == null || f.m_item == null) continue;
            if (f.m_time > min) continue;
            if (lowest == null || f.m_time < lowest.m_time) lowest = f;
        }
        if (lowest != null && Eat(me, inv, IdOf(lowest))) return;

        // Then one you have missed and could now eat again.
        if (Missed.Count == 0) return;
        string missing = null, expired = null;
        // Only one entry is settled per check: one that is too old or back among the current foods
        // is removed uneaten, or else the first that can be eaten is eaten and removed. Entries
        // that fail to eat stay for later checks.
        foreach (var kv in Missed)
        {
            if (now - kv.Value > RememberSeconds) { expired = kv.Key; break; }
            if (Seen.Contains(kv.Key)) { expired = kv.Key; break; }
            if (Eat(me, inv, kv.Key)) { missing = kv.Key; break; }
        }
        if (expired != null) Missed.Remove(expired);
        if (missing != null) Missed.Remove(missing);
    }

    /// <summary>
    /// Uses the first stack whose id matches; if CanEat refuses that stack, false is returned
    /// without looking at later stacks.
    /// </summary>
    private static bool Eat(Player me, Inventory inv, string id)
    {
        if (id == null) return false;
        var items = inv.GetAllItems();
        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            if (it == null || it.m_stack <= 0 || IdOf(it) != id) continue;

            if (CanEatM != null)
            {
                bool ok = false;
                try { ok = (bool)CanEatM.Invoke(me, new object[] { it, false }); } catch { ok = false; }
                if (!ok) return false;
            }

            me.UseItem(inv, it, false);
            return true;
        }
        return false;
    }

    /// <summary>The name a food is tracked under.</summary>
    private static string IdOf(Player.Food f)
    {
        if (f == null) return null;
        if (!string.IsNullOrEmpty(f.m_name)) return f.m_name;
        // Falls back to the item's id when the food has no name.
        return IdOf(f.m_item);
    }

    private static string IdOf(ItemDrop.ItemData it)
    {
        if (it == null) return null;
        return it.m_dropPrefab != null ? it.m_dropPrefab.name : (it.m_shared == null ? null : it.m_shared.m_name);
    }

    private static bool Busy(Player me)
    {
        if (_busy == null)
        {
            _busy = new List<MethodInfo>(BusyNames.Length);
            for (int i = 0; i < BusyNames.Length; i++)
            {
                var m = AccessTools.Method(typeof(Player), BusyNames[i], Type.EmptyTypes);
                if (m != null && m.ReturnType == typeof(bool)) _busy.Add(m);
            }
        }
        for (int i = 0; i < _busy.Count; i++)
        {
            // A method that throws counts as not busy.
            try { if ((bool)_busy[i].Invoke(me, null)) return true; } catch { }
        }
        return false;
    }
}
