/*
 * Adds extra ore and scrap smelting recipes to the blast furnace while a config switch is on and
 * player rules are active, and takes them out again when that stops being true. A Harmony postfix
 * on Smelter.Awake adds them to each furnace as it is created. When the config changes,
 * PlayerRules calls ApplyAll, which walks every loaded smelter to add or strip the recipes. Added
 * records each conversion object this code inserted, so stripping removes only those and leaves
 * the furnace's own recipes alone.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
	internal static class BlastFurnace
	{
		/// <summary>
		/// Read in pairs: each even index is an input item prefab and the next entry is its output,
		/// e.g. "TinOre" at 2 smelts into "Tin" at 3.
		/// </summary>
		private static readonly string[] Pairs =
		{
			"CopperOre", "Copper",
			"TinOre", "Tin",
			"IronScrap", "Iron",
			"IronOre", "Iron",
			"SilverOre", "Silver",
			"CopperScrap", "Copper",
			"BronzeScrap", "Bronze",
		};

		private static bool On =>
			Cfg.BfAllOres != null && Cfg.BfAllOres.Value && PlayerRules.Active;

		private static bool IsBlastFurnace(Smelter s)
		{
			// A blast furnace is a plain Smelter, so it is told apart by its name token.
			return s != null && s.m_name == "$piece_blastfurnace";
		}

		internal static void OnAwake(Smelter s)
		{
			if (On && IsBlastFurnace(s)) AddTo(s);
		}

		internal static void ApplyAll()
		{
			bool on = On;
			// When the feature is off and nothing was ever added, there is nothing to undo, so the
			// scene search is skipped.
			if (!on && Added.Count == 0) return;

			foreach (Smelter s in UnityEngine.Object.FindObjectsByType<Smelter>(FindObjectsSortMode.None))
			{
				if (!IsBlastFurnace(s)) continue;
				if (on) AddTo(s);
				else RemoveFrom(s);
			}
			// Cleared only after the removal loop, because RemoveFrom looks entries up in Added.
			if (!on) Added.Clear();
		}

		private static void AddTo(Smelter s)
		{
			ObjectDB db = ObjectDB.instance;
			// If ObjectDB is not ready during Awake, nothing is added; the furnace gets its
			// recipes only on a later ApplyAll.
			if (db == null || s.m_conversion == null) return;

			for (int i = 0; i < Pairs.Length; i += 2)
			{
				// Skipping inputs already present keeps repeated Awake and ApplyAll calls from
				// adding duplicates.
				if (Has(s, Pairs[i])) continue;

				GameObject fromG = db.GetItemPrefab(Pairs[i]);
				GameObject toG = db.GetItemPrefab(Pairs[i + 1]);
				ItemDrop from = fromG != null ? fromG.GetComponent<ItemDrop>() : null;
				ItemDrop to = toG != null ? toG.GetComponent<ItemDrop>() : null;
				// A missing prefab skips only that pair.
				if (from == null || to == null) continue;

				Smelter.ItemConversion c = new Smelter.ItemConversion
				{
					m_from = from,
					m_to = to
				};
				s.m_conversion.Add(c);
				Added.Add(c);
			}
		}

		private static bool Has(Smelter s, string prefab)
		{
			for (int i = 0; i < s.m_conversion.Count; i++)
			{
				Smelter.ItemConversion c = s.m_conversion[i];
				if (c != null && c.m_from != null
					&& c.m_from.gameObject.name == prefab) return true;
			}
			return false;
		}

		private static void RemoveFrom(Smelter s)
		{
			if (s.m_conversion == null) return;
			// Iterates backwards so RemoveAt does not shift entries that have not been checked
			// yet.
			for (int i = s.m_conversion.Count - 1; i >= 0; i--)
			{
				if (Added.Contains(s.m_conversion[i]))
					s.m_conversion.RemoveAt(i);
			}
		}

		private static readonly HashSet<Smelter.ItemConversion> Added =
			new HashSet<Smelter.ItemConversion>();
	}

	[HarmonyPatch(typeof(Smelter), nameof(Smelter.Awake))]
	internal static class BlastFurnaceOresPatch
	{
		private static void Postfix(Smelter __instance)
		{
			// Exceptions are swallowed so a failure here cannot break the smelter's own Awake.
			try { BlastFurnace.OnAwake(__instance); }
			catch { }
		}
	}
}
