/*
 * Changes how bows and crossbows behave for the local player, using Harmony patches on the game's
 * attack, projectile, humanoid and player methods. The fire prefix stores the weapon's settings in
 * Firing and scales projectile speed and accuracy. While Firing is set, the projectile setup
 * patches change gravity, roll criticals, raise sneak hits and attach a retrievable arrow. The
 * fire finalizer then restores the changed attack values and clears Firing, so these changes reach
 * only projectiles spawned inside that one call. Draw and reload speed scale with skill, Tick
 * handles the zoom, cancel and ammo-cycle keys, and static flags carry state between each patch
 * and the game method it wraps.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class Archery
    {
        // The set being fired. Projectiles are spawned inside that same call,
        // so the speed and critical buffs bit only those arrows.
        internal static ArcheryDef Firing;

        /// <summary>
        /// Picks the bow or crossbow settings from the weapon's skill type. Any other skill, a null
        /// weapon or missing shared data gives null, and callers treat null as "not an archery
        /// weapon".
        /// </summary>
        internal static ArcheryDef For(ItemDrop.ItemData weapon)
        {
            if (weapon == null || weapon.m_shared == null) return null;
            if (weapon.m_shared.m_skillType == Skills.SkillType.Bows) return Cfg.Bow;
            if (weapon.m_shared.m_skillType == Skills.SkillType.Crossbows) return Cfg.Crossbow;
            return null;
        }

        /// <summary>
        /// Turns a percent setting into a factor, so 150 gives 1.5. A missing setting uses the
        /// fallback, so Pct(null, 100) is 1.0, which callers read as no change.
        /// </summary>
        private static float Pct(IntSetting s, int fallback) { return (s != null ? s.Value : fallback) / 100f; }

        // 1.0 at skill 0, full configured value at skill 100. Shared by drawing and reloading.
        internal static float SkillFactor(Player p, ArcheryDef d)
        {
            // Example: Speed 150 at skill level 40 gives max 1.5 and skill 0.4, so the factor is 1
            // + 0.5 × 0.4 = 1.2. A setting at or below 100% returns 1 and never slows the player.
            float max = Pct(d.Speed, 100);
            if (max <= 1.0001f || p == null) return 1f;

            float skill = 0f;
            // If the skill lookup throws, skill stays 0 and the factor is 1. The clamp stops
            // levels above 100 from going past the configured maximum.
            try { skill = Mathf.Clamp01(p.GetSkillLevel(d.Skill) / 100f); } catch { }
            return 1f + (max - 1f) * skill;
        }

        // The speed and accuracy changes are applied to the firing attack and, when it differs,
        // to the attack of the loaded ammo. Velocity scaling keeps the firing direction.
        internal sealed class FireState
        {
            /// <summary>
            /// A is the firing attack and B is the ammo's own attack. The other fields hold their
            /// original velocity and accuracy values, which AfterFire writes back.
            /// </summary>
            internal Attack A, B;
            internal float V, Vm, Ac, Acm;
            internal float BV, BVm, BAc, BAcm;
        }

        // Read once rather than on every shot.
        private static readonly FieldInfo AttackCharacter = AccessTools.Field(typeof(Attack), "m_character");
        private static readonly FieldInfo AttackWeapon = AccessTools.Field(typeof(Attack), "m_weapon");
        private static readonly FieldInfo AttackAmmo = AccessTools.Field(typeof(Attack), "m_ammoItem");

        /// <summary>
        /// Runs before the game fires a burst. It returns null when no attack value was changed,
        /// and AfterFire accepts null.
        /// </summary>
        internal static FireState BeforeFire(Attack a)
        {
            // Clearing first means a burst from another character or a non-archery weapon never
            // sees settings left over from an earlier shot.
            Firing = null;

            Player local = Player.m_localPlayer;
            if (local == null || a == null || AttackCharacter == null || AttackWeapon == null) return null;
            // Only the local player's attacks are changed. Bursts from other characters return
            // here with Firing still null.
            if (AttackCharacter.GetValue(a) != local) return null;

            ArcheryDef d = For(AttackWeapon.GetValue(a) as ItemDrop.ItemData);
            if (d == null) return null;

            // Firing is set before the early return below, so gravity, critical, sneak and
            // retrieval still apply when velocity and accuracy are left alone.
            Firing = d;

            float vel = Pct(d.Velocity, 100);
            // keep is the share of the accuracy values that remains. Accuracy 30 gives 1 - 0.3 =
            // 0.7, and values of 100 or more give 0.
            float keep = 1f - Mathf.Clamp01(Pct(d.Accuracy, 0));
            // With nothing to scale, no state is returned and nothing has to be restored.
            if (Mathf.Approximately(vel, 1f) && keep >= 0.9999f) return null;

            // The originals are captured before Scale changes them, and AfterFire writes these
            // exact values back.
            FireState s = new FireState { A = a, V = a.m_projectileVel, Vm = a.m_projectileVelMin, Ac = a.m_projectileAccuracy, Acm = a.m_projectileAccuracyMin };
            Scale(a, vel, keep);

            ItemDrop.ItemData ammo = AttackAmmo != null ? AttackAmmo.GetValue(a) as ItemDrop.ItemData : null;
            Attack inner = ammo != null && ammo.m_shared != null ? ammo.m_shared.m_attack : null;
            // The ammo's attack is scaled too when it is a different object; for example, Velocity
            // 120 multiplies both attacks' velocities by 1.2. The reference check stops the same
            // attack from being scaled twice.
            if (inner != null && !ReferenceEquals(a, inner))
            {
                s.B = inner;
                s.BV = inner.m_projectileVel;
                s.BVm = inner.m_projectileVelMin;
                s.BAc = inner.m_projectileAccuracy;
                s.BAcm = inner.m_projectileAccuracyMin;
                Scale(inner, vel, keep);
            }
            return s;
        }

        /// <summary>
        /// Multiplies both velocity fields and both accuracy fields in place on the given attack.
        /// </summary>
        private static void Scale(Attack a, float vel, float keep)
        {
            a.m_projectileVel *= vel;
            a.m_projectileVelMin *= vel;
            a.m_projectileAccuracy *= keep;
            a.m_projectileAccuracyMin *= keep;
        }

        /// <summary>
        /// Called from the fire finalizer, so it runs whether the burst finished or threw. Clearing
        /// Firing here ends the period in which projectile setup applies archery changes.
        /// </summary>
        internal static void AfterFire(FireState s)
        {
            Firing = null;
            if (s == null) return;
            if (s.A != null) { s.A.m_projectileVel = s.V; s.A.m_projectileVelMin = s.Vm; s.A.m_projectileAccuracy = s.Ac; s.A.m_projectileAccuracyMin = s.Acm; }
            if (s.B != null) { s.B.m_projectileVel = s.BV; s.B.m_projectileVelMin = s.BVm; s.B.m_projectileAccuracy = s.BAc; s.B.m_projectileAccuracyMin = s.BAcm; }
        }

        // -------- Archery Update: gravity, critical, sneak, retrieval chance --------

        internal sealed class ShotState
        {
            /// <summary>
            /// Holds the HitData values from before SetupShot changed them; AfterSetup copies them
            /// back.
            /// </summary>
            internal HitData Hit;
            internal HitData.DamageTypes Damage;
            internal float Backstab;
        }

        // Instance ids of critical projectiles waiting for their first hit. The set is cleared once
        // it grows past 256 entries.
        private static readonly HashSet<int> Crits = new HashSet<int>();

        /// <summary>
        /// Runs in the projectile setup prefix while Firing is set. Gravity is applied even when
        /// there is no hit data, but the sneak and critical changes need hit data.
        /// </summary>
        internal static ShotState SetupShot(Projectile pr, HitData hit)
        {
            ArcheryDef d = Firing;
            if (d == null || pr == null) return null;

            float gravity = Pct(d.Gravity, 100);
            // Gravity 50 halves this projectile's gravity. The change is made on the projectile
            // itself and is not put back afterwards.
            if (!Mathf.Approximately(gravity, 1f)) pr.m_gravity *= gravity;

            if (hit == null) return null;

            float sneak = Pct(d.Sneak, 100);
            int cc = d.CritChance != null ? d.CritChance.Value : 0;
            // With CritChance 25 the roll passes when the random value × 100 is below 25, so about
            // one shot in four. A value of 0 or less never rolls.
            bool crit = cc > 0 && UnityEngine.Random.value * 100f < cc;
            // With no sneak boost and no critical, the hit data is left as it is and no state is
            // returned.
            if (sneak <= 1.0001f && !crit) return null;

            ShotState s = new ShotState();
            s.Hit = hit;
            s.Damage = hit.m_damage;
            s.Backstab = hit.m_backstabBonus;

            // Sneak 200 doubles this shot's backstab bonus.
            if (sneak > 1.0001f) hit.m_backstabBonus *= sneak;
            if (crit)
            {
                // CritDamage defaults to 200, which scales the hit's damage by 2.0. The floor of 1
                // stops a low setting from reducing damage.
                hit.m_damage.Modify(Mathf.Max(1f, Pct(d.CritDamage, 200)));
                // Clearing past 256 entries keeps the ids of criticals that never hit anything
                // from piling up. A pending critical that is cleared this way simply shows no
                // indicator.
                if (Crits.Count > 256) Crits.Clear();
                // The instance id lets Hit recognise this projectile on its first impact.
                Crits.Add(pr.GetInstanceID());
            }
            return s;
        }

        /// <summary>
        /// Runs in the setup postfix. It restores the hit data whenever state exists, and only then
        /// goes on to the retrieval roll.
        /// </summary>
        internal static void AfterSetup(Projectile pr, ItemDrop.ItemData ammo, ShotState s)
        {
            // Putting the numbers back keeps every later shot unaffected.
            if (s != null && s.Hit != null)
            {
                s.Hit.m_damage = s.Damage;
                s.Hit.m_backstabBonus = s.Backstab;
            }

            ArcheryDef d = Firing;
            // No archery shot, no projectile, no ammo, or a Retrieve value of 0 or less means no
            // arrow is dropped.
            if (d == null || pr == null || ammo == null || d.Retrieve == null || d.Retrieve.Value <= 0) return;

            // The dropped item is a single clone of the fired arrow.
            if (UnityEngine.Random.value * 100f >= d.Retrieve.Value) return;

            ItemDrop.ItemData item = ammo.Clone();
            // These two values are reset so the drop is one loose item rather than a stack marked
            // as equipped.
            item.m_stack = 1;
            item.m_equipped = false;

            // Setting the spawn item and all three spawn flags lets the arrow drop whether it
            // lands on terrain, a character or a WearNTear object.
            pr.m_spawnItem = item;
            pr.m_spawnOnTerrain = true;
            pr.m_spawnOnCharacters = true;
            pr.m_spawnOnWearNTear = true;
        }

        // Tells a critical apart from a normal hit and puts the usual indicator above the target.
        internal static void Hit(Projectile pr, Collider collider, Vector3 point)
        {
            // The empty-set check is a quick exit. Remove both tests for the id and uses it up, so
            // only the first hit of a critical projectile shows the text.
            if (pr == null || Crits.Count == 0) return;
            if (!Crits.Remove(pr.GetInstanceID())) return;

            if (collider == null) return;
            GameObject target = Projectile.FindHitObject(collider);
            // A hit on terrain or an object without a Character still uses up the id but shows
            // nothing.
            if (target == null || target.GetComponent<Character>() == null) return;
            if (DamageText.instance == null) return;

            Vector3 where = point + Vector3.up * 0.6f;
            string text = Translation.T("arc_crit");

            // AddInworldText takes a distance scale as well.
            if (InworldText != null)
            {
                Camera cam = Utils.GetMainCamera();
                float scale = cam != null ? Vector3.Distance(cam.transform.position, where) : 10f;
                GameAccess.Call(InworldText, DamageText.instance,
                    (object)DamageText.TextType.Bonus, where, scale, text, false);
            }
            else
            {
                DamageText.instance.ShowText(DamageText.TextType.Bonus, where, text, false);
            }
        }

        /// <summary>
        /// This is null when the method cannot be found, which sends Hit down the ShowText path.
        /// </summary>
        private static readonly MethodInfo InworldText = GameAccess.FindMethod(typeof(DamageText), "AddInworldText");
        /// <summary>
        /// Each FieldRef is null when its field cannot be found, and every user checks for null
        /// before calling it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, float> DrawTime = SafeRef<Humanoid, float>("m_attackDrawTime");
        private static readonly AccessTools.FieldRef<Character, bool> AttackHold = SafeRef<Character, bool>("m_attackHold");
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> ZAnim = SafeRef<Character, ZSyncAnimation>("m_zanim");
        private static readonly AccessTools.FieldRef<GameCamera, float> FovBase = SafeRef<GameCamera, float>("m_fovBase");

        /// <summary>
        /// Swallows the lookup failure and returns null, so a missing field turns off only the
        /// feature that needs it.
        /// </summary>
        private static AccessTools.FieldRef<T, F> SafeRef<T, F>(string name)
        {
            try { return AccessTools.FieldRefAccess<T, F>(name); } catch { return null; }
        }

        /// <summary>
        /// Postfix on the draw percentage. Only a draw in progress, strictly between 0 and 1, is
        /// sped up, and only when the bow Speed setting is above 100. For example, a half-drawn bow
        /// at 0.5 with factor 1.2 reads 0.6, and the result is capped at 1.
        /// </summary>
        internal static void DrawPercentage(Humanoid h, ref float result)
        {
            if (result <= 0f || result >= 1f) return;

            ArcheryDef d = Cfg.Bow;
            if (d == null || d.Speed == null || d.Speed.Value <= 100) return;

            Player local = Player.m_localPlayer;
            // The reference check against the local player keeps other humanoids at their normal
            // draw speed.
            if (!ReferenceEquals(h, local) || For(local.GetCurrentWeapon()) != d) return;

            result = Mathf.Min(1f, result * SkillFactor(local, d));
        }

        /// <summary>
        /// Postfix on the reload time. Dividing by the skill factor shortens the reload, so 2 s
        /// with factor 1.2 becomes about 1.67 s.
        /// </summary>
        internal static void LoadingTime(ItemDrop.ItemData item, ref float result)
        {
            ArcheryDef d = Cfg.Crossbow;
            if (d == null || d.Speed == null || d.Speed.Value <= 100 || item == null || item.m_shared == null) return;
            if (item.m_shared.m_skillType != Skills.SkillType.Crossbows) return;

            Player local = Player.m_localPlayer;
            // Only the crossbow the local player is holding is changed; other crossbow items asked
            // for their loading time are not.
            if (local == null || !ReferenceEquals(local.GetCurrentWeapon(), item)) return;

            result = result / SkillFactor(local, d);
        }

        // --- run while held, no recoil, twin bows, keys ---

        internal static bool IgnoreDraw;

        /// <summary>
        /// Postfix on Attack.Start for the local player. With Run on, a bow attack's speed factor
        /// is raised to at least 1. With Recoil below 100, a crossbow's pushback is scaled; for
        /// example, Recoil 40 leaves 40% of it.
        /// </summary>
        internal static void Started(Attack a, Humanoid character, ItemDrop.ItemData weapon)
        {
            if (a == null || !ReferenceEquals(character, Player.m_localPlayer)) return;

            ArcheryDef d = For(weapon);
            if (d == null) return;

            if (d.IsBow && d.Run != null && d.Run.Value && a.m_speedFactor < 1f) a.m_speedFactor = 1f;
            if (!d.IsBow && d.Recoil != null && d.Recoil.Value < 100) a.m_recoilPushback = a.m_recoilPushback * Mathf.Clamp01(d.Recoil.Value / 100f);
        }

        /// <summary>
        /// Decides, for each CheckRun call, whether IsDrawingBow should report false. It needs the
        /// Run option and the bow settings to match the local player's current weapon.
        /// </summary>
        internal static bool RunAllowed(Humanoid h)
        {
            ArcheryDef d = Cfg.Bow;
            if (d == null || d.Run == null || !d.Run.Value) return false;

            Player local = Player.m_localPlayer;
            return ReferenceEquals(h, local) && For(local.GetCurrentWeapon()) == d;
        }

        // --- zoom / cancel / ammo cycle ---

        private static bool _zoomed, _cancelled;

        private static bool UsesKeys(ArcheryDef d)
        {
            return d != null && ((d.Zoom != null && d.Zoom.Value) || (d.Cancel != null && d.Cancel.Value) || (d.Cycle != null && d.Cycle.Value));
        }

        /// <summary>
        /// Reads the archery keys. It needs a living local player holding a bow or crossbow;
        /// otherwise it only resets the zoom and any pending cancel.
        /// </summary>
        internal static void Tick()
        {
            // Existing zoom or cancel state keeps this method running after every key option is
            // turned off, so the camera can still be reset.
            bool active = _zoomed || _cancelled || UsesKeys(Cfg.Bow) || UsesKeys(Cfg.Crossbow);
            if (!active) return;

            Player p = Player.m_localPlayer;
            ItemDrop.ItemData weapon = p != null && !p.IsDead() ? p.GetCurrentWeapon() : null;
            ArcheryDef d = For(weapon);

            if (d == null)
            {
                if (_zoomed) Zoom(false, null);
                _cancelled = false;
                return;
            }

            // Keys are ignored while the keyboard is busy, while modal UI is open, and while the
            // inventory or map is open.
            bool busy = GameAccess.KeyboardBusy() || QolUi.Modal || TypingGuard.Any || InventoryGui.IsVisible() || Minimap.IsOpen();

            bool want = false;
            if (d.Zoom != null && d.Zoom.Value && !busy)
            {
                KeyCode zk = d.ZoomKey != null ? d.ZoomKey.Value : KeyCode.None;
                // A bow zooms while drawing, and needs no key when ZoomKey is None. A crossbow
                // zooms only while a bound key is held.
                if (d.IsBow) want = p.IsDrawingBow() && (zk == KeyCode.None || GameAccess.KeyHeld(zk));
                else want = zk != KeyCode.None && GameAccess.KeyHeld(zk);
            }
            // Zoom is called only when the wanted state changes, so the camera is not reset on
            // every Tick.
            if (want != _zoomed) Zoom(want, d);

            // A cancel counts only if the bow is drawing when the key goes down. HoldCancelled
            // then uses up the flag.
            if (d.IsBow && d.Cancel != null && d.Cancel.Value && !busy && d.CancelKey != null && p.IsDrawingBow() && GameAccess.KeyDown(d.CancelKey.Value))
                _cancelled = true;

            if (d.Cycle != null && d.Cycle.Value && !busy && d.CycleKey != null && GameAccess.KeyDown(d.CycleKey.Value))
                NextAmmo(p, weapon);
        }

        private static void Zoom(bool on, ArcheryDef d)
        {
            GameCamera cam = GameCamera.instance;
            // Without a camera there is nothing to change, so the flag is just cleared.
            if (cam == null) { _zoomed = false; return; }

            try
            {
                if (on)
                {
                    // The zoom amount is clamped to 110–400% and divides the field of view, so 200
                    // turns 60 degrees into 30.
                    float amount = Mathf.Clamp(d != null && d.ZoomAmount != null ? d.ZoomAmount.Value : 200, 110, 400) / 100f;
                    // The base field of view is preferred; m_fov is the fallback when it cannot be read.
                    float curr = 0f;
                    try { if (FovBase != null) curr = FovBase(cam); } catch { }
                    // A base value of 1 or less is treated as unreadable.
                    if (curr <= 1f) curr = cam.m_fov;
                    cam.SetTempFOV(curr / amount, 0.15f);
                }
                else cam.ResetTempFOV();
            }
            catch { }

            // _zoomed follows the request even if the camera call threw, so Tick does not try the
            // same change again.
            _zoomed = on;
        }

        // Consumes a cancel request: the draw timer is cleared and the game's draw update is skipped.
        internal static bool HoldCancelled(Player p, ItemDrop.ItemData weapon)
        {
            // Runs in the UpdateAttackBowDraw prefix. Returning true makes the patch skip the
            // game's draw update for this call.
            if (!_cancelled || !ReferenceEquals(p, Player.m_localPlayer)) return false;
            // Without the needed fields the request is dropped rather than left pending forever.
            if (DrawTime == null || AttackHold == null) { _cancelled = false; return false; }

            // Zeroing the draw time clears the charge built up so far.
            DrawTime(p) = 0f;

            // The draw animation is stopped as well.
            try
            {
                string anim = weapon != null && weapon.m_shared != null && weapon.m_shared.m_attack != null ? weapon.m_shared.m_attack.m_drawAnimationState : null;
                ZSyncAnimation z = ZAnim != null ? ZAnim(p) : null;
                if (!string.IsNullOrEmpty(anim) && z != null) z.SetBool(anim, false);
            }
            catch { }

            if (!AttackHold(p)) _cancelled = false; // held bows keep cancelling until the button comes up
            return true;
        }

        /// <summary>
        /// Reused between key presses to hold the distinct ammo names, so no new list is built each
        /// time.
        /// </summary>
        private static readonly List<string> Names = new List<string>(8);

        /// <summary>
        /// Moves to the next ammo name the weapon accepts, in ordinal name order. With names A, B,
        /// C and B equipped the next is C, C wraps round to A, and with nothing equipped (index -1)
        /// it starts at A.
        /// </summary>
        private static void NextAmmo(Player p, ItemDrop.ItemData weapon)
        {
            string need = weapon.m_shared.m_ammoType;
            if (string.IsNullOrEmpty(need)) return;

            Inventory inv = p.GetInventory();
            if (inv == null) return;

            List<ItemDrop.ItemData> items = inv.GetAllItems();
            Names.Clear();

            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData it = items[i];
                if (it == null || it.m_shared == null || it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo) continue;
                // Names are kept unique, so several stacks of the same arrow count once.
                if (it.m_shared.m_ammoType != need || Names.Contains(it.m_shared.m_name)) continue;
                Names.Add(it.m_shared.m_name);
            }

            if (Names.Count == 0) { GameAccess.Message(Translation.T("arc_ammo_none")); return; }

            Names.Sort(StringComparer.Ordinal);
            ItemDrop.ItemData worn = p.GetAmmoItem();
            int current = worn != null && worn.m_shared != null ? Names.IndexOf(worn.m_shared.m_name) : -1;

            string next = Names[(current + 1) % Names.Count];
            // A single kind that is already equipped has nowhere to move, so the "none" message is
            // shown instead of equipping it again.
            if (current >= 0 && Names.Count == 1) { GameAccess.Message(Translation.T("arc_ammo_none")); return; }

            ItemDrop.ItemData pick = null;
            int total = 0;
            // The first stack with the chosen name is equipped, and every stack with that name is
            // added up for the message.
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData it = items[i];
                if (it == null || it.m_shared == null || it.m_shared.m_name != next || it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo) continue;
                if (pick == null) pick = it;
                total += it.m_stack;
            }

            if (pick == null) return;
            p.EquipItem(pick, true);
            GameAccess.Message(Translation.T("arc_ammo", GameAccess.Localize(next), total));
        }
    }

    /// <summary>
    /// Harmony passes the state returned by the prefix to the finalizer, which puts the values
    /// back.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    internal static class ArcheryFirePatch
    {
        private static void Prefix(Attack __instance, out Archery.FireState __state)
        {
            __state = null;
            // If BeforeFire throws, __state stays null and Firing is cleared, so projectile setup
            // makes no changes.
            try { __state = Archery.BeforeFire(__instance); }
            catch { Archery.Firing = null; }
        }

        // Finalizer so the saved values are put back even if the games side throws.
        private static Exception Finalizer(Exception __exception, Archery.FireState __state)
        {
            // Returning the exception unchanged lets Harmony rethrow any exception from the game's
            // method as usual.
            Archery.AfterFire(__state);
            return __exception;
        }
    }

    // Adjusts each fired projectile: gravity, sneak hit, critical, retrieval.
    [HarmonyPatch(typeof(Projectile), "Setup")]
    internal static class ArcherySetupPatch
    {
        /// <summary>
        /// __state carries the original hit values to the postfix.
        /// </summary>
        private static void Prefix(Projectile __instance, HitData hitData, out Archery.ShotState __state)
        {
            __state = null;
            if (Archery.Firing == null) return;
            try { __state = Archery.SetupShot(__instance, hitData); } catch { }
        }

        private static void Postfix(Projectile __instance, ItemDrop.ItemData ammo, Archery.ShotState __state)
        {
            // The postfix also runs when state exists but Firing is null, so changed hit data is
            // still restored.
            if (Archery.Firing == null && __state == null) return;
            try { Archery.AfterSetup(__instance, ammo, __state); } catch { }
        }
    }

    // Shows the critical indicator when a critical projectile hits.
    [HarmonyPatch(typeof(Projectile), "OnHit")]
    internal static class ArcheryHitPatch
    {
        private static void Prefix(Projectile __instance, Collider collider, Vector3 hitPoint)
        {
            try { Archery.Hit(__instance, collider, hitPoint); } catch { }
        }
    }

    // --- archery: charge speed and reload speed ---

    [HarmonyPatch(typeof(Humanoid), "GetAttackDrawPercentage")]
    internal static class ArcheryDrawPatch
    {
        private static void Postfix(Humanoid __instance, ref float __result)
        {
            try { Archery.DrawPercentage(__instance, ref __result); } catch { }
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeaponLoadingTime")]
    internal static class ArcheryReloadPatch
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            try { Archery.LoadingTime(__instance, ref __result); } catch { }
        }
    }

    [HarmonyPatch(typeof(Attack), "Start")]
    internal static class ArcheryStartPatch
    {
        private static void Postfix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon)
        {
            try { Archery.Started(__instance, character, weapon); } catch { }
        }
    }

    // While CheckRun runs, a drawn bow is not reported as drawing, so the player may keep running.
    [HarmonyPatch(typeof(Humanoid), "CheckRun")]
    internal static class ArcheryRunPatch
    {
        private static void Prefix(Humanoid __instance)
        {
            try { Archery.IgnoreDraw = Archery.RunAllowed(__instance); } catch { Archery.IgnoreDraw = false; }
        }

        /// <summary>
        /// Clearing the flag in the finalizer makes IsDrawingBow report normally again after
        /// CheckRun, even if CheckRun throws.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            Archery.IgnoreDraw = false;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "IsDrawingBow")]
    internal static class ArcheryDrawingPatch
    {
        private static void Postfix(ref bool __result)
        {
            // Outside CheckRun IgnoreDraw is false, so other callers get the real result.
            if (Archery.IgnoreDraw) __result = false;
        }
    }

    // Skips the bow draw update while a cancel request is pending.
    [HarmonyPatch(typeof(Player), "UpdateAttackBowDraw")]
    internal static class ArcheryCancelPatch
    {
        private static bool Prefix(Player __instance, ItemDrop.ItemData weapon)
        {
            // If the cancel check throws, the game's draw update runs as normal.
            try { return !Archery.HoldCancelled(__instance, weapon); }
            catch { return true; }
        }
    }
}
