/*
 * Applies server-set player rules on the local client: forced PvP state, respawning at the death
 * point, a configured spawn point, short spawn protection shown as bubbles, control over the
 * arrival shout, skipping the Valkyrie intro, and hiding chosen map location icons. Every rule is
 * gated by Active, which is true only when this client is the authority or the server has the mod.
 * The Harmony patches at the end pass game events into PlayerRules, and it keeps its session state
 * in static fields. Tick, called repeatedly, re-applies PvP, ends protection and animates bubbles.
 * Config changes and flips of Active both go through OnConfig.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
	internal static class PlayerRules
	{
		internal static bool Active => ConfigSync.IsAuthority || ConfigSync.ServerHasMod;

		/// <summary>
		/// A missing setting reads as 0, which is the "off" mode for every mode property.
		/// </summary>
		private static int Val(IntSetting s) => s?.Value ?? 0;

		private static bool On(BoolSetting s) => s != null && s.Value && Active;

		/// <summary>
		/// Clamped so that out-of-range config values fall to the nearest mode, e.g. PrPvp 5 gives
		/// 2 and -1 gives 0. 0 leaves PvP alone, 1 forces it on and 2 forces it off.
		/// </summary>
		internal static int PvpMode => Active ? Mathf.Clamp(Val(Cfg.PrPvp), 0, 2) : 0;
		internal static int RespawnMode => Active ? Mathf.Clamp(Val(Cfg.PrRespawn), 0, 2) : 0;
		/// <summary>
		/// 0 leaves shouts alone, 1 turns them into normal chat, 2 drops them and 3 replaces their
		/// text.
		/// </summary>
		internal static int ArrivalMode => Active ? Mathf.Clamp(Val(Cfg.PrArrival), 0, 3) : 0;
		internal static bool NoValkyrie => On(Cfg.PrNoValkyrie);
		internal static bool ProtectOn => On(Cfg.PrProtect);

		internal static void Initialize()
		{
			Cfg.Changed += OnConfig;
		}

		private static void OnConfig()
		{
			// Clearing the signature makes BuildIconNames rebuild the icon list on the next filter
			// call.
			_iconSig = null;
			try { BlastFurnace.ApplyAll(); }
			catch (Exception e) { ErrorGuards.Once("bf:cfg", "Blast furnace ores: " + e.Message); }
			try { FloatingItems.Apply(); }
			catch (Exception e) { ErrorGuards.Once("fl:cfg", "Floating items: " + e.Message); }
		}

		internal static void Tick()
		{
			float now = Time.time;
			Player p = Player.m_localPlayer;

			// The Active check uses the one-second PvP timer. That timer only advances while a
			// local player exists, so with no player the check runs on every tick.
			if (now >= _nextPvp)
			{
				bool active = Active;
				if (active != _wasActive)
				{
					_wasActive = active;
					// _wasActive starts false, so the first tick that sees Active as true also
					// reapplies the features that depend on config.
					OnConfig();
				}
			}

			if (p != null && now >= _nextPvp)
			{
				_nextPvp = now + 1f;
				int mode = PvpMode;
				if (mode != 0)
				{
					bool want = mode == 1;
					// Skipped while dead; mode 1 forces PvP on, mode 2 forces it off.
					if (p.IsPVPEnabled() != want && !p.IsDead())
						p.SetPVP(want);
				}
			}

			// Protection ends when its time runs out or as soon as the local player is in an
			// attack.
			if (_protectUntil > 0f && now > _protectUntil)
				EndProtection();
			else if (_protectUntil > 0f && p != null && p.InAttack())
				EndProtection();

			// Players are rescanned every 0.5 s, but existing bubbles are pulsed on every tick.
			if (Bubbles.Count > 0 || now >= _nextScan)
			{
				if (now >= _nextScan)
				{
					_nextScan = now + 0.5f;
					ScanBubbles();
				}
				if (Bubbles.Count > 0)
					PulseBubbles(now);
			}
		}

		internal static void OnDamaged(Character c, HitData hit)
		{
			if (hit == null || c != Player.m_localPlayer) return;
			Character a = hit.GetAttacker();
			// Self-damage does not count. The flag drives respawn mode 2 and the skill-loss skip,
			// and it resets on each spawn.
			_lastHitByPlayer = a != null && a.IsPlayer() && a != c;
		}

		internal static void OnSpawned(Player p)
		{
			if (p != Player.m_localPlayer) return;

			_lastHitByPlayer = false;
			_graveRespawn = false;

			if (ProtectOn)
				StartProtection(p);
		}

		internal static void OnDeathPoint(PlayerProfile profile, Vector3 point)
		{
			int mode = RespawnMode;
			if (mode == 0 || profile == null) return;
			// Mode 1 always respawns at the death point; mode 2 does so only if the last hit came
			// from another player.
			if (mode == 2 && !_lastHitByPlayer) return;

			// The death point is stored as the logout point, and the next after-death respawn
			// request is flagged to be handled as a normal one.
			profile.SetLogoutPoint(point);
			_graveRespawn = true;
		}

		internal static void OnRequestRespawn(ref bool afterDeath)
		{
			// One-shot: only the first after-death request following a flagged death is changed.
			if (!_graveRespawn || !afterDeath) return;

			_graveRespawn = false;
			afterDeath = false;
		}

		internal static bool SkipSkillLoss()
		{
			return _lastHitByPlayer && On(Cfg.PrPvpSkill);
		}

		internal static string FormatPoint(Vector3 p)
		{
			// The invariant culture keeps '.' as the decimal mark, e.g. (12.34, 5, -7.06) becomes
			// "12.3, 5.0, -7.1".
			return p.x.ToString("0.0", CultureInfo.InvariantCulture) + ", "
				+ p.y.ToString("0.0", CultureInfo.InvariantCulture) + ", "
				+ p.z.ToString("0.0", CultureInfo.InvariantCulture);
		}

		internal static bool TryParse(string text, out Vector3 p)
		{
			// This compares references, not contents. The same string instance returns the cached
			// result without splitting again, while an equal but distinct string is parsed afresh.
			if ((object)text == (object)_parsedText) { p = _parsed; return _parsedOk; }

			_parsedText = text;
			_parsedOk = false;
			// The cache is reset first, so every early return below leaves a failure cached for
			// this text.
			_parsed = p = Vector3.zero;

			if (string.IsNullOrEmpty(text)) return false;

			// Consecutive separators collapse, e.g. "100; 20  -300" gives three parts.
			string[] parts = text.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length != 2 && parts.Length != 3) return false;

			float[] v = new float[parts.Length];
			for (int i = 0; i < parts.Length; i++)
			{
				if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]))
					return false;
				if (float.IsNaN(v[i]) || float.IsInfinity(v[i]))
					return false;
			}

			// Two numbers are taken as x and z with y at 0, e.g. "150, -80" gives (150, 0, -80).
			p = parts.Length == 3 ? new Vector3(v[0], v[1], v[2]) : new Vector3(v[0], 0f, v[1]);
			// Only the horizontal axes are bounded, to ±10500; y is not checked.
			if (Mathf.Abs(p.x) > 10500f || Mathf.Abs(p.z) > 10500f)
				return false;

			_parsed = p;
			_parsedOk = true;
			return true;
		}

		internal static bool SpawnPoint(out Vector3 p)
		{
			p = Vector3.zero;
			return Active && Cfg.PrSpawn != null && TryParse(Cfg.PrSpawn.Value, out p);
		}

		internal static string SpawnSummary(string text)
		{
			if (string.IsNullOrEmpty(text))
				return Translation.T("pr_spawn_none");
			if (!TryParse(text, out Vector3 p))
				return Translation.T("pr_spawn_bad");
			return Translation.T("pr_spawn_at", Mathf.RoundToInt(p.x), Mathf.RoundToInt(p.z));
		}

		internal static void Copied()
		{
			Player lp = Player.m_localPlayer;
			if (lp != null)
				lp.Message(MessageHud.MessageType.TopLeft, Translation.T("pr_spawn_copied"), 0, null);
		}

		internal static void BeforeFindSpawn(Game game)
		{
			if (game == null || !SpawnPoint(out Vector3 p)) return;

			PlayerProfile profile = game.GetPlayerProfile();
			// A custom spawn point the player set themselves takes precedence over the configured
			// one.
			if (profile == null || profile.HaveCustomSpawnPoint()) return;

			if (_afterDeath == null)
				_afterDeath = AccessTools.FieldRefAccess<Game, bool>("m_respawnAfterDeath");

			// On a plain login, an existing logout point wins, so the configured point applies on
			// a first entry or after a death.
			if (!_afterDeath(game) && profile.HaveLogoutPoint()) return;

			profile.SetLogoutPoint(p);
			_afterDeath(game) = false;
		}

		internal static void DrawMap()
		{
			// Drawn only during repaint events and only for clients allowed to edit the config.
			if (Event.current.type != EventType.Repaint || !ConfigSync.LocalCanEdit)
				return;

			if (!SpawnPoint(out Vector3 p) || Minimap.instance == null || Minimap.instance.m_mode != Minimap.MapMode.Large)
				return;

			if (ConfigPanel.IsOpen || QolUi.Modal) return;
			if (!WardMap.MapToGui(p, out Vector2 gp)) return;

			float s = QolUi.Scale;
			// The marker is a 14 px square at scale 1, centred on the map point, with a 2 px dark
			// border.
			float d = 14f * s;
			Rect r = new Rect(gp.x - d * 0.5f, gp.y - d * 0.5f, d, d);

			QolUi.Fill(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f),
				new Color(0f, 0f, 0f, 0.7f));
			QolUi.Fill(r, new Color(1f, 0.78f, 0.15f, 1f));

			// The style is rebuilt only when the UI scale moves by more than 0.01, or when the
			// language version changes the cached text.
			if (_markStyle == null || Mathf.Abs(_markScale - s) > 0.01f)
			{
				_markScale = s;
				_markStyle = new GUIStyle(GUI.skin.label)
				{
					fontStyle = FontStyle.Bold,
					wordWrap = false,
					clipping = TextClipping.Overflow,
					fontSize = Mathf.RoundToInt(12f * s)
				};
			}
			if (_markText == null || _markLang != Translation.Version)
			{
				_markText = Translation.T("pr_spawn_mark");
				_markLang = Translation.Version;
			}

			// A dark copy offset by 1 px is drawn first as a shadow under the gold label.
			_markStyle.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
			GUI.Label(new Rect(r.xMax + 5f * s, r.y - 3f * s + 1f, 200f * s, 20f * s),
				_markText, _markStyle);
			_markStyle.normal.textColor = new Color(1f, 0.85f, 0.35f, 1f);
			GUI.Label(new Rect(r.xMax + 4f * s, r.y - 3f * s, 200f * s, 20f * s),
				_markText, _markStyle);
		}

		internal static void RespawnBegin()
		{
			// The flag is scoped to Game.UpdateRespawn by ArrivalScopePatch, whose finalizer
			// clears it even if an exception is thrown.
			_inRespawn = ArrivalMode != 0;
		}

		internal static void RespawnEnd()
		{
			_inRespawn = false;
		}

		internal static bool OnSendText(ref Talker.Type type, ref string text)
		{
			// Returning false cancels the send, and only shouts sent while the flag is set are
			// affected.
			if (!_inRespawn || type != Talker.Type.Shout) return true;

			switch (ArrivalMode)
			{
				case 1:
					type = Talker.Type.Normal;
					return true;
				case 2:
					return false;
				case 3:
					string t = Cfg.PrArrivalText?.Value;
					if (!string.IsNullOrEmpty(t))
						text = t.Length > 200 ? t.Substring(0, 200) : t;
					return true;
			}
			return true;
		}

		internal static bool Protected(Character c)
		{
			// Only the local player is shielded. SpawnProtectionPatch uses this check to skip
			// incoming damage RPCs.
			return _protectUntil > 0f && c == Player.m_localPlayer && Time.time < _protectUntil;
		}

		private static void StartProtection(Player p)
		{
			// Clamped to 1–15 s, e.g. unset or 0 gives 1 and 30 gives 15.
			float seconds = Mathf.Clamp(Val(Cfg.PrProtectSeconds), 1, 15);
			_protectUntil = Time.time + seconds;

			ZNetView view = p.GetComponent<ZNetView>();
			if (view != null && view.IsValid() && ZNet.instance != null)
				view.GetZDO().Set(ProtKey,
					(long)((ZNet.instance.GetTimeSeconds() + seconds) * 1000.0));

			// Forces a scan on the next tick so the bubble appears at once.
			_nextScan = 0f;
		}

		internal static void OnAttack(Humanoid who)
		{
			if (_protectUntil > 0f && who == Player.m_localPlayer)
				EndProtection();
		}

		private static void EndProtection()
		{
			_protectUntil = -1f;

			Player p = Player.m_localPlayer;
			if (p == null) return;
			ZNetView view = p.GetComponent<ZNetView>();
			// The ZDO is written only when a nonzero value is present.
			if (view != null && view.IsValid() && view.GetZDO().GetLong(ProtKey, 0L) != 0L)
				view.GetZDO().Set(ProtKey, 0L);
		}

		private static void ScanBubbles()
		{
			if (Application.isBatchMode || ZNet.instance == null) return;

			double now = ZNet.instance.GetTimeSeconds();
			List<Player> players = Player.GetAllPlayers();

			for (int i = 0; i < players.Count; i++)
			{
				Player p = players[i];
				if (p == null || p.IsDead()) continue;
				ZNetView view = p.GetComponent<ZNetView>();
				if (view == null || !view.IsValid()) continue;

				long kv = view.GetZDO().GetLong(ProtKey, 0L);
				if (kv == 0) continue;
				double until = kv / 1000.0;
				// Expired values and values more than 20 s ahead are skipped; the latter is beyond
				// the 15 s maximum.
				if (until <= now || until - now > 20.0) continue;

				bool have = false;
				// A player who already has a bubble gets a refreshed expiry instead of a second
				// bubble; new bubbles are capped at MaxBubbles.
				for (int j = 0; j < Bubbles.Count && !have; j++)
					if (Bubbles[j].P == p) { have = true; Bubbles[j].Until = until; }

				if (!have && Bubbles.Count < MaxBubbles)
					MakeBubble(p, until);
			}

			// Every bubble's expiry is re-read from its ZDO, so an expiry reset to 0 by
			// EndProtection removes the bubble on the next pulse.
			for (int i = Bubbles.Count - 1; i >= 0; i--)
			{
				Bubble b = Bubbles[i];
				if (b.P == null) continue;
				ZNetView view = b.P.GetComponent<ZNetView>();
				long kv = (view != null && view.IsValid())
					? view.GetZDO().GetLong(ProtKey, 0L) : 0L;
				b.Until = kv / 1000.0;
			}
		}

		private static void MakeBubble(Player p, double until)
		{
			// The base material is created once; each bubble gets its own copy so their alpha can
			// differ.
			if (_bubbleMat == null)
			{
				Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
				if (sh == null) return;
				_bubbleMat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
			}

			GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
			go.name = "UQ_SpawnBubble";
			Collider col = go.GetComponent<Collider>();
			// The collider is removed so the sphere is purely visual.
			if (col != null) UnityEngine.Object.Destroy(col);

			Renderer r = go.GetComponent<Renderer>();
			Material mat = new Material(_bubbleMat) { hideFlags = HideFlags.HideAndDontSave };
			if (r != null)
			{
				r.sharedMaterial = mat;
				r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
				r.receiveShadows = false;
			}

			go.transform.SetParent(p.transform, false);
			// The player's centre point is converted to local space because the sphere is parented
			// without keeping world position.
			go.transform.localPosition = p.transform.InverseTransformPoint(p.GetCenterPoint());
			go.transform.localScale = Vector3.one * 2.3f;

			Bubbles.Add(new Bubble { P = p, Go = go, Mat = mat, Until = until });
		}

		private static void PulseBubbles(float now)
		{
			double srv = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;

			for (int i = Bubbles.Count - 1; i >= 0; i--)
			{
				Bubble b = Bubbles[i];
				double left = b.Until - srv;
				if (b.P == null || b.Go == null || left <= 0.0 || b.P.IsDead())
				{
					// Both the sphere and its material copy are destroyed, because the copy is not
					// shared.
					if (b.Go != null) UnityEngine.Object.Destroy(b.Go);
					if (b.Mat != null) UnityEngine.Object.Destroy(b.Mat);
					Bubbles.RemoveAt(i);
					continue;
				}

				// Alpha pulses between 0.05 and 0.15 and fades out over the last second, e.g. with
				// 0.5 s left the peak is 0.075.
				float fade = Mathf.Clamp01((float)left);
				float pulse = (0.10f + 0.05f * Mathf.Sin(now * 3.0f)) * fade;
				b.Mat.color = new Color(BubbleColor.r, BubbleColor.g, BubbleColor.b, pulse);
			}
		}

		private static bool BuildIconNames()
		{
			// A non-null _iconSig marks the list as valid. It is set before building, so even an
			// inactive empty result is cached until OnConfig clears it.
			if (_iconSig != null)
				return IconNames.Count > 0;

			_iconSig = Array.Empty<string>();
			IconNames.Clear();
			if (!Active) return false;

			if (On(Cfg.MiHideTemple)) IconNames.Add("StartTemple");
			if (On(Cfg.MiHideHaldor)) IconNames.Add("Vendor_BlackForest");
			if (On(Cfg.MiHideHildir)) IconNames.Add("Hildir_camp");
			if (On(Cfg.MiHideBogWitch)) IconNames.Add("BogWitch_Camp");
			if (On(Cfg.MiHideForge)) IconNames.Add("UpgradeStation");

			string extra = Cfg.MiHideOther?.Value;
			if (!string.IsNullOrEmpty(extra))
			{
				string[] parts = extra.Split(',');
				// Extra names are comma-separated. Names shorter than 3 characters are dropped,
				// and the total, built-ins included, stops at 40. For example, "Dolmen, x, Crypt"
				// adds Dolmen and Crypt.
				for (int i = 0; i < parts.Length && IconNames.Count < MaxIcons; i++)
				{
					string n = parts[i].Trim();
					if (n.Length >= MinIconName) IconNames.Add(n);
				}
			}
			return IconNames.Count > 0;
		}

		internal static void FilterIcons(Dictionary<Vector3, string> icons)
		{
			if (icons == null || icons.Count == 0 || !BuildIconNames())
				return;

			// Matching keys are collected first because the dictionary cannot be changed while it
			// is being enumerated.
			Drop.Clear();

			foreach (KeyValuePair<Vector3, string> kv in icons)
			{
				string prefab = kv.Value;
				if (string.IsNullOrEmpty(prefab)) continue;

				for (int i = 0; i < IconNames.Count; i++)
				{
					// A case-insensitive substring match, so "crypt" hides any location prefab
					// whose name contains it.
					if (prefab.IndexOf(IconNames[i], StringComparison.OrdinalIgnoreCase) >= 0)
					{
						Drop.Add(kv.Key);
						break;
					}
				}
			}

			for (int i = 0; i < Drop.Count; i++)
			{
				icons.Remove(Drop[i]);
			}
			Drop.Clear();
		}

		private const int MaxBubbles = 32;
		private const int MaxIcons = 40;
		private const int MinIconName = 3;

		private static float _nextPvp;
		private static float _nextScan;
		private static bool _wasActive;
		private static bool _lastHitByPlayer;
		private static bool _graveRespawn;
		private static string _parsedText;
		private static bool _parsedOk;
		private static Vector3 _parsed;
		private static AccessTools.FieldRef<Game, bool> _afterDeath;
		private static GUIStyle _markStyle;
		private static string _markText;
		private static bool _inRespawn;
		private static Material _bubbleMat;
		private static string[] _iconSig;

		/// <summary>
		/// A stable hash gives every client the same ZDO key for the protection expiry.
		/// </summary>
		private static readonly int ProtKey = "Cynotix.UQ.Prot".GetStableHashCode();
		private static readonly char[] Separators = { ',', ';', ' ', '\t' };

		private static float _markScale = -1f;
		private static int _markLang = -1;

		private static float _protectUntil = -1f;

		private static readonly List<Bubble> Bubbles = new List<Bubble>();
		private static readonly Color BubbleColor = new Color(0.55f, 0.85f, 1f, 1f);

		private static readonly List<Vector3> Drop = new List<Vector3>(8);
		private static readonly List<string> IconNames = new List<string>(8);

		private sealed class Bubble
		{
			internal Player P;
			internal GameObject Go;
			internal Material Mat;
			internal double Until;
		}
	}

	[HarmonyPatch(typeof(Player), nameof(Player.CanSwitchPVP))]
	internal static class FixedPvpSwitchPatch
	{
		private static void Postfix(Player __instance, ref bool __result)
		{
			// Blocks manual PvP toggling for the local player while a PvP mode is forced.
			if (__result && PlayerRules.PvpMode != 0 && __instance == Player.m_localPlayer)
				__result = false;
		}
	}

	[HarmonyPatch(typeof(Player), nameof(Player.SetPVP))]
	internal static class FixedPvpSetPatch
	{
		private static void Prefix(Player __instance, ref bool enabled)
		{
			int mode = PlayerRules.PvpMode;
			// Any call that sets the local player's PvP state is overridden with the forced value.
			if (mode != 0 && __instance == Player.m_localPlayer)
				enabled = mode == 1;
		}
	}

	[HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
	internal static class PlayerRulesDamagePatch
	{
		private static void Postfix(Character __instance, HitData hit)
		{
			if (__instance != Player.m_localPlayer) return;
			try { PlayerRules.OnDamaged(__instance, hit); } catch { }
		}
	}

	[HarmonyPatch(typeof(Character), "RPC_Damage")]
	internal static class SpawnProtectionPatch
	{
		[HarmonyPriority(Priority.First)]
		private static bool Prefix(Character __instance)
		{
			// Returning false skips the damage RPC entirely while protection lasts.
			return !PlayerRules.Protected(__instance);
		}
	}

	[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
	internal static class SpawnProtectionAttackPatch
	{
		private static void Postfix(Humanoid __instance, bool __result)
		{
			// Only an attack that actually starts ends protection.
			if (__result) PlayerRules.OnAttack(__instance);
		}
	}

	[HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
	internal static class PlayerRulesSpawnedPatch
	{
		private static void Postfix(Player __instance)
		{
			try { PlayerRules.OnSpawned(__instance); } catch { }
		}
	}

	[HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.SetDeathPoint))]
	internal static class RespawnAtDeathPointPatch
	{
		private static void Postfix(PlayerProfile __instance, Vector3 point)
		{
			if (PlayerRules.RespawnMode == 0) return;
			try { PlayerRules.OnDeathPoint(__instance, point); } catch { }
		}
	}

	[HarmonyPatch(typeof(Game), nameof(Game.RequestRespawn))]
	internal static class RespawnRequestPatch
	{
		private static void Prefix(ref bool afterDeath)
		{
			PlayerRules.OnRequestRespawn(ref afterDeath);
		}
	}

	[HarmonyPatch(typeof(Game), nameof(Game.FindSpawnPoint))]
	internal static class CustomSpawnPatch
	{
		private static void Prefix(Game __instance)
		{
			try { PlayerRules.BeforeFindSpawn(__instance); } catch { }
		}
	}

	[HarmonyPatch(typeof(Game), nameof(Game.UpdateRespawn))]
	internal static class ArrivalScopePatch
	{
		private static void Prefix() { PlayerRules.RespawnBegin(); }

		/// <summary>
		/// Clears the respawn scope even when UpdateRespawn throws, then passes the original
		/// exception on.
		/// </summary>
		private static Exception Finalizer(Exception __exception)
		{
			PlayerRules.RespawnEnd();
			return __exception;
		}
	}

	[HarmonyPatch(typeof(Chat), nameof(Chat.SendText))]
	internal static class ArrivalMessagePatch
	{
		private static bool Prefix(ref Talker.Type type, ref string text)
		{
			// On error the text is sent unchanged.
			try { return PlayerRules.OnSendText(ref type, ref text); }
			catch { return true; }
		}
	}

	[HarmonyPatch(typeof(Game), nameof(Game.SpawnPlayer))]
	internal static class NoValkyriePatch
	{
		private static void Prefix(Game __instance, ref bool spawnValkyrie)
		{
			if (!spawnValkyrie || !PlayerRules.NoValkyrie) return;

			spawnValkyrie = false;
			// If the intro is already running, it is skipped as well.
			try { if (__instance.InIntro(true)) __instance.SkipIntro(); }
			catch { }
		}
	}

	[HarmonyPatch(typeof(Game), nameof(Game.ShowIntro))]
	internal static class NoIntroPatch
	{
		private static bool Prefix()
		{
			// The intro is suppressed whenever the no-Valkyrie rule is on.
			return !PlayerRules.NoValkyrie;
		}
	}

	[HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.GetLocationIcons))]
	internal static class HideMapIconsPatch
	{
		private static void Postfix(Dictionary<Vector3, string> icons)
		{
			try { PlayerRules.FilterIcons(icons); }
			catch { }
		}
	}
}
