/*
 * Drives the mod's player features through a live host session and checks what the game state
 * shows afterwards. Each fact gets the local player through Me and turns settings on for the span
 * of a using block through With, which undoes them on Dispose. It then presses keys, steps frames
 * and asserts on players, items, creatures, the camera and messages. Game state a fact touches
 * directly, such as items in hand, stamina, skill levels, clock step, position and spawned
 * objects, is put back by hand in finally blocks, because later facts reuse the same world. Small
 * builders make the test items, hits and sturdy creatures, and Hold, Wheel and DieAndRespawn turn
 * user actions into runs of frames.
 */
using System;
using System.Collections.Generic;
using Host;
using UnityEngine;
using Xunit;

namespace UltimateQOL.Tests
{
    /// <summary>The player area: free camera, beds, archery, combat, boats, Njord's Wrath, player rules, shared XP, skills, camera views.</summary>
    public sealed class PlayerTests
    {
        // ---- helpers -------------------------------------------------------------------

        /// <summary>The local player, back at the world's start.</summary>
        private static Player Me()
        {
            // Ensure is called on every fetch, so a fact can run first or alone. The player
            // returned is whichever one is local at that moment, which changes after
            // DieAndRespawn.
            Loaded.Ensure();
            return Player.m_localPlayer;
        }

        /// <summary>Sets settings the way the file does (setting, value, setting, value...), undone on Dispose.</summary>
        private static IDisposable With(params object[] pairs) { return Loaded.With(pairs); }

        /// <summary>
        /// A bare shield with 10 block power. The parry fact raises it to 16, and the stagger fact
        /// sets this 10 against a 500 blunt hit.
        /// </summary>
        private static ItemDrop.ItemData Shield()
        {
            ItemDrop.ItemData shield = new ItemDrop.ItemData();
            shield.m_shared.m_name = "$item_shield_test";
            shield.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Shield;
            shield.m_shared.m_blockPower = 10f;
            return shield;
        }

        /// <summary>
        /// A null attack leaves the attack the new item already has. The ammo-switch fact passes
        /// null because it needs only the bow's type and skill.
        /// </summary>
        private static ItemDrop.ItemData Bow(Attack attack)
        {
            ItemDrop.ItemData bow = new ItemDrop.ItemData();
            bow.m_shared.m_name = "$item_bow_test";
            bow.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Bow;
            bow.m_shared.m_skillType = Skills.SkillType.Bows;
            if (attack != null) bow.m_shared.m_attack = attack;
            return bow;
        }

        /// <summary>
        /// One point of blunt damage means each landed swing takes exactly one point of health. The
        /// knockback fact relies on this when it counts a 1000-health creature down to 998 after
        /// two swings.
        /// </summary>
        private static ItemDrop.ItemData Weapon(Skills.SkillType skill)
        {
            ItemDrop.ItemData weapon = new ItemDrop.ItemData();
            weapon.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            weapon.m_shared.m_skillType = skill;
            weapon.m_shared.m_damages.m_blunt = 1f;
            return weapon;
        }

        /// <summary>
        /// The hit is marked blockable so that a raised shield takes it. The block, parry-cost and
        /// guard facts all depend on that.
        /// </summary>
        private static HitData Blunt(float damage)
        {
            HitData hit = new HitData();
            hit.m_damage.m_blunt = damage;
            hit.m_blockable = true;
            return hit;
        }

        /// <summary>
        /// A Boar set to the forest faction with 1000 health. The large pool keeps the creature
        /// alive through several hits and puts its stagger threshold at 500 under a factor of 0.5.
        /// </summary>
        private static Character Creature(Vector3 at)
        {
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), at, Quaternion.identity);
            Character c = go.GetComponent<Character>();
            c.m_faction = Character.Faction.ForestMonsters;
            c.SetMaxHealth(1000f);
            c.SetHealth(1000f);
            return c;
        }

        private static void Gone(params UnityEngine.Object[] objects) { Loaded.Gone(objects); }

        // Holds these keys down for so many seconds of frames, as a user does.
        private static void Hold(float seconds, params KeyCode[] keys)
        {
            // The frame count is rounded up so at least the asked time passes. For example, one
            // second at a 0.02 s frame gives 50 frames, and 0.38 s gives 19.
            for (int i = Mathf.CeilToInt(seconds / Time.deltaTime); i > 0; i--)
            {
                // Each key is pressed again on every frame, so it counts as held for the whole
                // span and not just its first frame.
                foreach (KeyCode key in keys) Input.PressKey(key);
                HostSession.Frames(1);
            }
        }

        private static bool Shown(string key)
        {
            // Matching is by substring, so a key such as msg_bedwet is found inside the full text
            // of a shown message.
            foreach (string m in MessageHud.instance.m_shown)
                if (m.Contains(key)) return true;
            return false;
        }

        // ---- 1. admin free camera ----------------------------------------------------------

        [Fact]
        public void FreeCamera_KeyFliesTheCamera_BodyHiddenInvulnerable_KeyAgainRestores()
        {
            // God mode and the public-position flag are read before anything changes. The last
            // assert compares against the first, and finally puts back the second.
            Player me = Me();
            bool god = me.InGodMode();
            bool shared = ZNet.instance.IsReferencePositionPublic();
            // The player list the server sends to everyone: my row's map position.
            bool OnOthersMaps() => ZNet.instance.GetPlayerList().Find(i => i.m_characterID == me.GetZDOID()).m_publicPosition;
            // The finally block toggles the camera off again if an assert failed while it was
            // active, so later facts do not start in free flight.
            try
            {
                using (With(Cfg.FreecamEnabled, true))
                {
                    // The player shows their position on the map, as the map's checkbox does.
                    ZNet.instance.SetPublicReferencePosition(true);
                    // One F10 press and two frames turn on god mode, ghost mode and free fly. They
                    // also set the hidden flag in the player's ZDO and drop the position from the
                    // server's player list, even though the position was just made public.
                    Input.PressKey(KeyCode.F10);
                    HostSession.Frames(2);
                    Assert.True(AdminFreecam.Active);
                    Assert.True(me.InGodMode());
                    Assert.True(me.InGhostMode());
                    Assert.True(GameCamera.instance.InFreeFly());
                    Assert.True(me.m_nview.GetZDO().GetBool(AdminFreecam.HiddenHash));
                    Assert.False(OnOthersMaps());

                    // A second press undoes ghost mode, free fly and the hidden map row within one
                    // frame. God mode lingers on.
                    Input.PressKey(KeyCode.F10);
                    HostSession.Frames(1);
                    Assert.False(AdminFreecam.Active);
                    Assert.False(GameCamera.instance.InFreeFly());
                    Assert.False(me.InGhostMode());
                    Assert.True(OnOthersMaps());
                    // God mode stays 3 s after leaving, then goes back to what it was.
                    HostSession.Frames(Mathf.CeilToInt(3.5f / Time.deltaTime));
                    // The 3.5 s wait clears the 3 s linger with room to spare. God mode must then
                    // match the state captured before the flight, not simply be off.
                    Assert.Equal(god, me.InGodMode());
                }
            }
            finally { ZNet.instance.SetPublicReferencePosition(shared); if (AdminFreecam.Active) { Input.PressKey(KeyCode.F10); HostSession.Frames(1); } }
        }

        /// <summary>
        /// With the setting off, F10 changes nothing: the camera stays off and ghost mode is never
        /// set.
        /// </summary>
        [Fact]
        public void FreeCamera_OffInTheSettings_KeyDoesNothing()
        {
            Player me = Me();
            using (With(Cfg.FreecamEnabled, false))
            {
                Input.PressKey(KeyCode.F10);
                HostSession.Frames(1);
                Assert.False(AdminFreecam.Active);
                Assert.False(me.InGhostMode());
            }
        }

        // ---- 2. sleep in any bed -------------------------------------------------------------

        [Fact]
        public void AnyBed_SleepsInAnotherPlayersBed_NotWithoutTheSettingOrWhenWet()
        {
            // A bed is built by hand at (-40, 0, 40) and given a fixed owner id that is not the
            // player's own. The player sleeping in it is refused without the setting and refused
            // while wet.
            Player me = Me();
            Vector3 at = new Vector3(-40f, 0f, 40f);
            GameObject go = new GameObject("TestBed");
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            Bed bed = go.AddComponent<Bed>();
            // The owner is written into the bed's ZDO. The assert after the successful sleep
            // checks the value is unchanged, so lying down did not claim the bed.
            bed.m_nview.GetZDO().Set(ZDOVars.s_owner, 424242L);
            GameObject fire = new GameObject("TestFire");
            // A heat area one metre east of the bed is part of the setup under which the last Use
            // puts the player to bed.
            fire.transform.position = at + Vector3.right;
            fire.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat;
            double time = ZNet.instance.m_netTime;
            Vector3 pos = me.transform.position;
            // Net time is moved to one second past ten whole day lengths. Both the time and the
            // player's position are saved first and restored in finally.
            ZNet.instance.m_netTime = EnvMan.instance.m_dayLengthSec * 10.0 + 1.0;
            // The player stands two metres south of the bed before each Use.
            Loaded.MovePlayer(at + new Vector3(0f, 0f, -2f));
            try
            {
                // Without the setting, using another owner's bed leaves the player up.
                Loaded.Use(bed);
                Assert.False(me.InBed());
                using (With(Cfg.SleepAnyBed, true))
                {
                    // The wet effect goes straight into the status list rather than through
                    // weather. It is cleared again right after the refused attempt.
                    me.GetSEMan().m_statusEffects.Add(new StatusEffect { m_nameHash = SEMan.s_statusEffectWet });
                    // Clearing shown messages first lets Shown see only what this attempt
                    // produced.
                    MessageHud.instance.m_shown.Clear();
                    Loaded.Use(bed);
                    Assert.False(me.InBed());
                    Assert.True(Shown("msg_bedwet"));
                    me.GetSEMan().m_statusEffects.Clear();

                    Loaded.Use(bed);
                    Assert.True(me.InBed());
                    Assert.Equal(424242L, bed.GetOwner());
                    // The server reads the player in bed from its ZDO: everybody sleeps, so the night is skipped.
                    Assert.True(me.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_inBed));
                    HostSession.Frames(1);
                    Assert.True(EnvMan.instance.m_skipTime);
                }
            }
            finally
            {
                // The skip flag is turned off first, then the player is detached and taken out of
                // bed before being moved back. This keeps later facts from starting mid-sleep.
                EnvMan.instance.m_skipTime = false;
                me.AttachStop();
                me.m_inBed = false;
                Loaded.MovePlayer(pos);
                me.GetSEMan().m_statusEffects.Clear();
                ZNet.instance.m_netTime = time;
                Gone(bed, fire.transform);
            }
        }

        // ---- 4. auto eat -------------------------------------------------------------------

        [Fact]
        public void AutoEat_FoodBelowTheSetTimeIsEatenAgain_NotWithThePersonalOptOut()
        {
            // A honey item with a 40 s burn time, 8 health and 35 stamina is eaten by hand once.
            // The mod must eat it again when less than 10 s remain, and the personal opt-out must
            // stop that.
            Player me = Me();
            GameObject prefab = HostSession.Item("TestHoney", "$item_honey", 50, 0.2f);
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            shared.m_food = 8f;
            shared.m_foodStamina = 35f;
            shared.m_foodBurnTime = 40f;
            Inventory inv = me.GetInventory();
            // The inventory and food list are emptied so counts start at exactly three and m_foods
            // holds only this honey.
            inv.RemoveAll();
            me.m_foods.Clear();
            inv.AddItem(prefab, 3);
            float step = Time.frameStep;
            // With a half-second frame step, each frame is 0.5 s. Step, inventory, foods and the
            // item prefab are restored or removed in finally.
            Time.frameStep = 0.5f;
            try
            {
                using (With(Cfg.AutoEat, true, Cfg.AutoEatSeconds, 10))
                {
                    // The hand-eaten first portion takes the count from 3 to 2.
                    me.UseItem(inv, inv.GetAllItems()[0], false);
                    // 25 s in, 15 s are left: not yet.
                    HostSession.Frames(50);
                    // After 50 frames, 25 s of the 40 s have passed and 15 s are left, which is
                    // above the 10 s threshold, so nothing more has been eaten.
                    Assert.Equal(2, inv.CountItems("$item_honey", -1, true));
                    // Below 10 s left the honey is eaten again.
                    HostSession.Frames(14);
                    // Fourteen more frames reach 32 s, leaving 8 s, so the honey is eaten again.
                    // It refreshes the single entry, whose time is back above 30, rather than
                    // adding a second one, and the count drops to 1.
                    Assert.Single(me.m_foods);
                    Assert.True(me.m_foods[0].m_time > 30f);
                    Assert.Equal(1, inv.CountItems("$item_honey", -1, true));

                    // With the personal opt-out it runs out.
                    using (With(Cfg.PoAutoEat, true))
                    {
                        // Ninety frames are 45 s, longer than the whole 40 s burn. Without the
                        // refill, the food expires and the last honey stays in the inventory.
                        HostSession.Frames(90);
                        Assert.Empty(me.m_foods);
                        Assert.Equal(1, inv.CountItems("$item_honey", -1, true));
                    }
                }
            }
            finally { Time.frameStep = step; inv.RemoveAll(); me.m_foods.Clear(); UnityEngine.Object.Destroy(prefab); }
        }

        // ---- 8. boats ------------------------------------------------------------------------

        [Fact]
        public void BoatNudge_KeyPushesTheStalledBoatThePlayerSteers_OnlyOnceInAWhile()
        {
            // A Karve spawns three metres ahead, and using its helm makes the player steer it. The
            // J key must push it once and then ignore an immediate repeat.
            Player me = Me();
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), new Vector3(0f, 0f, 3f), Quaternion.identity);
            Rigidbody body = go.GetComponent<Rigidbody>();
            try
            {
                Loaded.Use(go.GetComponentInChildren<ShipControlls>());
                Assert.Equal(go.GetComponent<Ship>(), me.GetControlledShip());
                using (With(Cfg.BoatNudge, true))
                {
                    Input.PressKey(KeyCode.J);
                    HostSession.Frames(1);
                    // One frame after the press, the speed is read from the rigidbody. The comment
                    // below explains the expected 4.1, from 4 forward and 1 up.
                    float speed = body.linearVelocity.magnitude;
                    // Strength 4: a change of speed of 4 along the view and 1 up, about 4.1 whatever the boat weighs.
                    Assert.InRange(speed, 3.9f, 4.2f);
                    // A second press at once is ignored (1.5 s between nudges).
                    Input.PressKey(KeyCode.J);
                    // The repeat press comes within the 1.5 s gap, so speed may not rise. The
                    // 0.001 margin allows for float noise and the boat slowing down.
                    HostSession.Frames(1);
                    Assert.True(body.linearVelocity.magnitude <= speed + 0.001f);
                }
            }
            finally { me.m_controlledShip = null; Gone(go); }
        }

        /// <summary>
        /// The Karve's push is scaled by BoatKarve. At 300 percent, one second of the slow sail
        /// setting reaches about 9 instead of about 3, and the 7 to 11 range allows for drag.
        /// </summary>
        [Fact]
        public void BoatSpeed_TheSailSetAtTheHelmPushesTheKarveByTheSetPercent()
        {
            Player me = Me();
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), new Vector3(0f, 0f, 3f), Quaternion.identity);
            Ship ship = go.GetComponent<Ship>();
            try
            {
                using (With(Cfg.BoatKarve, 300))
                {
                    // Forward at the helm sets the sail to slow: a second of it takes the Karve to about 3 at 100 %, 9 at 300 %.
                    Loaded.Use(go.GetComponentInChildren<ShipControlls>());
                    Input.PressKey(KeyCode.W);
                    HostSession.Frames(50);
                    Assert.Equal(Ship.Speed.Slow, ship.GetSpeedSetting());
                    Assert.InRange(ship.GetSpeed(), 7f, 11f);
                }
            }
            finally { me.m_controlledShip = null; Gone(go); }
        }

        // ---- 3. archery ----------------------------------------------------------------------

        [Fact]
        public void Archery_BowShotFliesFasterAndDropsLess_AsSet()
        {
            // A projectile object with gravity 2 is parented under the session's prefab holder and
            // fired from a bow with velocity 20. Velocity 200 percent and gravity 50 percent must
            // reach the shot and must not stay on the bow.
            Player me = Me();
            GameObject arrow = new GameObject("TestArrowProjectile");
            arrow.transform.SetParent(HostSession.Prefabs.transform);
            arrow.AddComponent<Projectile>().m_gravity = 2f;
            ItemDrop.ItemData bow = Bow(new Attack { m_attackProjectile = arrow, m_projectileVel = 20f, m_attackStamina = 0f });
            ItemDrop.ItemData old = me.m_rightItem;
            me.m_rightItem = bow;
            Projectile shot = null;
            try
            {
                using (With(Cfg.Bow.Velocity, 200, Cfg.Bow.Gravity, 50))
                {
                    // The current attack is kept so that, after the shot, its velocity can be
                    // checked as restored to 20.
                    Assert.True(me.StartAttack(null, false));
                    Attack attack = me.m_currentAttack;
                    HostSession.Frames(1);
                    // Only projectiles owned by this player count, so leftovers from other facts
                    // are not picked up.
                    foreach (Projectile p in UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None))
                        if (p.m_owner == me) shot = p;
                    Assert.NotNull(shot);
                    // Twenty at 200 percent gives 40, and gravity 2 at 50 percent gives 1.
                    Assert.Equal(40f, shot.m_vel.magnitude, 2);
                    Assert.Equal(1f, shot.m_gravity, 3);
                    // The bow's own numbers are put back after the shot.
                    Assert.Equal(20f, attack.m_projectileVel, 3);
                }
            }
            finally { me.m_rightItem = old; Gone(shot, arrow.transform); }
        }

        /// <summary>
        /// A drawing bow with no stamina cost is held with sprint and forward. Stamina shows
        /// whether the run really happened, since the draw itself costs nothing.
        /// </summary>
        [Fact]
        public void Archery_RunWhileDrawingTheBow_OnlyWithTheSetting()
        {
            Player me = Me();
            ItemDrop.ItemData bow = Bow(new Attack { m_bowDraw = true, m_attackStamina = 0f });
            ItemDrop.ItemData old = me.m_rightItem;
            me.m_rightItem = bow;
            try
            {
                // Drawing stops the run: a second of it costs nothing, stamina only regenerates.
                me.m_stamina = 20f;
                // Without the setting, drawing cancels the run. A second of it lets stamina
                // regenerate from 20.
                Hold(1f, KeyCode.Mouse0, KeyCode.LeftShift, KeyCode.W);
                Assert.True(me.IsDrawingBow());
                Assert.True(me.m_stamina > 20f);

                // A frame with no keys held separates the two runs.
                HostSession.Frames(1);
                using (With(Cfg.Bow.Run, true))
                {
                    me.m_stamina = 20f;
                    Hold(1f, KeyCode.Mouse0, KeyCode.LeftShift, KeyCode.W);
                    Assert.True(me.IsDrawingBow());
                    // With the setting, the same second of holding drains stamina below 20,
                    // because the player now runs while drawing.
                    Assert.True(me.m_stamina < 20f);
                }
            }
            finally { HostSession.Frames(1); me.m_rightItem = old; me.m_stamina = me.m_maxStamina; }
        }

        /// <summary>
        /// The world's bow attack is borrowed so that letting go really fires an arrow. Zooming
        /// must follow the draw and end after release.
        /// </summary>
        [Fact]
        public void Archery_DrawingTheBowZoomsUntilItIsLetGo()
        {
            Player me = Me();
            GameCamera gc = GameCamera.instance;
            ItemDrop.ItemData old = me.m_rightItem;
            // The world's bow: its arrow flies when the drawn bow is let go.
            me.m_rightItem = Bow(ObjectDB.instance.GetItemPrefab("Bow").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack);
            // Shots gathers this player's projectiles each time it is called. Finally uses it to
            // remove whatever was fired.
            List<Projectile> Shots() => new List<Projectile>(UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None)).FindAll(p => p.m_owner == me);
            try
            {
                using (With(Cfg.Bow.Zoom, true, Cfg.Bow.ZoomKey, "", Cfg.Bow.ZoomAmount, 200))
                {
                    // Drawn for a second: the view is half as wide, and stays so while drawn.
                    Hold(1f, KeyCode.Mouse0);
                    // A zoom amount of 200 halves the field of view while the bow stays drawn.
                    Assert.Equal(gc.m_fovBase / 2f, gc.m_fov, 3);
                    // No arrow exists while the button is held. The next frame without the press
                    // lets go, and exactly one arrow is fired.
                    Assert.Empty(Shots());
                    HostSession.Frames(1);
                    Assert.Single(Shots());
                    // Half a second after release, the view is back at its base width.
                    HostSession.Frames(Mathf.CeilToInt(0.5f / Time.deltaTime));
                    Assert.Equal(gc.m_fovBase, gc.m_fov, 3);
                }
            }
            finally { me.m_rightItem = old; HostSession.Frames(1); Gone(Shots().ToArray()); }
        }

        /// <summary>
        /// A crossbow attack with 2 m of recoil and no stamina cost. The recoil setting must scale
        /// how far the shot pushes the player back.
        /// </summary>
        [Fact]
        public void Archery_CrossbowShotPushesThePlayerBackAsSet()
        {
            Player me = Me();
            ItemDrop.ItemData old = me.m_rightItem;
            me.m_rightItem = Bow(new Attack { m_recoilPushback = 2f, m_attackStamina = 0f });
            // The crossbow skill type is what separates this item from a bow, even though its item
            // type is still Bow.
            me.m_rightItem.m_shared.m_skillType = Skills.SkillType.Crossbows;
            try
            {
                using (With(Cfg.Crossbow.Recoil, 25))
                {
                    // A quarter of the crossbow's two metres of recoil.
                    Vector3 at = me.transform.position;
                    // Two metres at 25 percent is 0.5 m, measured two frames after the press from
                    // where the player stood.
                    Input.PressKey(KeyCode.Mouse0);
                    HostSession.Frames(2);
                    Assert.Equal(0.5f, Vector3.Distance(at, me.transform.position), 3);
                }
            }
            finally { me.m_rightItem = old; }
        }

        [Fact]
        public void Archery_AmmoSwitchKeyEquipsTheNextArrowsAndKeepsTheBow()
        {
            // A bow and two stacks of its ammo type are added, with wood before flint. B must move
            // to the next stack and wrap around while leaving the bow in hand.
            Player me = Me();
            ItemDrop.ItemData bow = Bow(null);
            bow.m_shared.m_ammoType = "$ammo_arrows";
            Inventory inv = me.GetInventory();
            inv.AddItem(bow);
            foreach (string name in new[] { "$item_arrow_wood", "$item_arrow_flint" })
            {
                ItemDrop.ItemData arrows = new ItemDrop.ItemData();
                arrows.m_shared.m_name = name;
                arrows.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Ammo;
                arrows.m_shared.m_ammoType = "$ammo_arrows";
                inv.AddItem(arrows);
            }
            try
            {
                using (With(Cfg.Bow.Cycle, true))
                {
                    me.EquipItem(bow);
                    // The first press moves to flint and the second returns to wood, so the key
                    // cycles through both stacks rather than stopping at the last.
                    Input.PressKey(KeyCode.B);
                    HostSession.Frames(2);
                    Assert.Equal("$item_arrow_flint", me.GetAmmoItem().m_shared.m_name);
                    Input.PressKey(KeyCode.B);
                    HostSession.Frames(1);
                    Assert.Equal("$item_arrow_wood", me.GetAmmoItem().m_shared.m_name);
                    Assert.Same(bow, me.GetCurrentWeapon());
                }
            }
            finally { me.UnequipItem(me.GetAmmoItem()); me.UnequipItem(bow); inv.RemoveAll(); }
        }

        [Fact]
        public void Archery_ACriticalArrowShowsItsTextOverTheCreatureItHits()
        {
            // An arrow with no spread is fired at a Boar six metres along z. At 100 percent crit
            // chance, the hit must put the crit text over the creature.
            Player me = Me();
            GameObject arrow = new GameObject("TestArrowProjectile");
            arrow.transform.SetParent(HostSession.Prefabs.transform);
            arrow.AddComponent<Projectile>();
            ItemDrop.ItemData bow = Bow(new Attack { m_attackProjectile = arrow, m_projectileVel = 20f, m_projectileAccuracy = 0f, m_attackStamina = 0f });
            ItemDrop.ItemData old = me.m_rightItem;
            me.m_rightItem = bow;
            GameObject boar = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), new Vector3(0f, 0f, 6f), Quaternion.identity);
            // World texts are cleared first, so the assert sees only what this hit produced.
            DamageText.instance.m_worldTexts.Clear();
            try
            {
                using (With(Cfg.Bow.CritChance, 100))
                {
                    Assert.True(me.StartAttack(null, false));
                    // Thirty frames give the arrow time to fly the distance and land.
                    HostSession.Frames(30);
                    Assert.Contains(DamageText.instance.m_worldTexts, t => t.m_text == Translation.T("arc_crit"));
                }
            }
            finally { me.m_rightItem = old; Gone(boar, arrow.transform); }
        }

        // ---- 5. weapons on the back --------------------------------------------------------

        [Fact]
        public void BackWeapons_LastUsedWeaponShowsOnTheBack_RememberedInCustomData()
        {
            // A sword prefab is built with an attach child and carried as a real inventory item.
            // After it is unequipped, it must show on the back and be remembered in the player's
            // custom data.
            Player me = Me();
            VisEquipment vis = me.m_visEquipment;
            GameObject prefab = HostSession.Item("TestSword", "$item_sword_test", 1, 1f);
            new GameObject("attach").transform.SetParent(prefab.transform);
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            shared.m_skillType = Skills.SkillType.Swords;
            Inventory inv = me.GetInventory();
            inv.RemoveAll();
            try
            {
                using (With(Cfg.BackWeapons, true))
                {
                    // The sword comes from the prefab, so the inventory item is tied to the prefab
                    // name that both asserts below use.
                    inv.AddItem(prefab, 1);
                    ItemDrop.ItemData sword = inv.GetAllItems()[0];
                    Assert.True(me.EquipItem(sword));
                    me.UnequipItem(sword);
                    HostSession.Frames(1);
                    // Custom data holds the prefab name, and the left back slot holds that name's
                    // stable hash.
                    Assert.Contains("TestSword", me.m_customData["Cynotix.UQ.BackWeapons"]);
                    Assert.Equal("TestSword".GetStableHashCode(), vis.m_leftBackItem);

                    // In the hand it is not on the back as well.
                    me.EquipItem(sword);
                    HostSession.Frames(1);
                    // While the sword is in the hand, the back slot is empty.
                    Assert.Equal(0, vis.m_leftBackItem);
                    me.UnequipItem(sword);
                }
                HostSession.Frames(1);
                // Once the setting is undone, a frame later the back slot is cleared too.
                Assert.Equal(0, vis.m_leftBackItem);
            }
            finally { inv.RemoveAll(); me.m_customData.Remove("Cynotix.UQ.BackWeapons"); UnityEngine.Object.Destroy(prefab); HostSession.Frames(1); }
        }

        // ---- 12. server player rules -------------------------------------------------------

        [Fact]
        public void PlayerRules_FixedPvpIsForcedAndLocked()
        {
            // The fixed PvP rule must turn PvP on and refuse both the switch and a direct
            // SetPVP(false). The player's own PvP state is put back in finally.
            Player me = Me();
            bool pvp = me.IsPVPEnabled();
            try
            {
                using (With(Cfg.PrPvp, 1))
                {
                    // The wait of over a second gives the rule time to take hold before the
                    // checks.
                    HostSession.Frames(Mathf.CeilToInt(1.2f / Time.deltaTime));
                    Assert.True(me.IsPVPEnabled());
                    Assert.False(me.CanSwitchPVP());
                    me.SetPVP(false);
                    Assert.True(me.IsPVPEnabled());
                }
                // Outside the scope, switching PvP is allowed again.
                Assert.True(me.CanSwitchPVP());
            }
            finally { me.SetPVP(pvp); }
        }

        [Fact]
        public void PlayerRules_SpawnPointFromTheSetting_BadTextIgnored()
        {
            // Only the load is needed here. The player itself is never read.
            Me();
            Game game = Game.instance;
            // Respawn-after-death is forced on for the spawn lookups and restored in finally.
            bool after = game.m_respawnAfterDeath;
            game.m_respawnAfterDeath = true;
            try
            {
                using (With(Cfg.PrSpawn, "100;-250"))
                {
                    Vector3 point;
                    bool used;
                    // The text "100;-250" is read as x then z, so the spawn point lands at x 100
                    // and z -250.
                    Assert.True(game.FindSpawnPoint(out point, out used, 0f));
                    Assert.Equal(100f, point.x, 2);
                    Assert.Equal(-250f, point.z, 2);
                }
                // A logout point is set and the flag forced on again before the second lookup.
                game.GetPlayerProfile().SetLogoutPoint(new Vector3(5f, 0f, 5f));
                game.m_respawnAfterDeath = true;
                using (With(Cfg.PrSpawn, "north of the lake"))
                {
                    Vector3 point;
                    bool used;
                    game.FindSpawnPoint(out point, out used, 0f);
                    // With unreadable text, the lookup does not use the earlier z, and the summary
                    // shows the bad-spawn text instead.
                    Assert.NotEqual(-250f, point.z);
                    Assert.Equal(Translation.T("pr_spawn_bad"), PlayerRules.SpawnSummary("north of the lake"));
                }
            }
            finally { game.m_respawnAfterDeath = after; }
        }

        // Kills the local player where it stands, then waits for the game to bring it back (ten seconds later).
        private static Player DieAndRespawn(Player me)
        {
            // A hit of 100000 plain damage is sure to kill the player.
            HitData hit = new HitData();
            hit.m_damage.m_damage = 100000f;
            me.Damage(hit);
            Assert.True(me.IsDead());
            // The loop stops as soon as a new local player exists, or after 1000 frames, so a
            // stuck respawn fails the NotSame check instead of hanging.
            for (int i = 0; i < 1000 && Player.m_localPlayer == me; i++) HostSession.Frames(1);
            Assert.NotSame(me, Player.m_localPlayer);
            return Player.m_localPlayer;
        }

        [Fact]
        public void PlayerRules_RespawnAtTheDeathPlace()
        {
            // The player is moved to (30, 0, 30) and killed there. With the respawn rule set, the
            // new player must appear at exactly that point.
            Player me = Me();
            Vector3 at = new Vector3(30f, 0f, 30f);
            Loaded.MovePlayer(at);
            using (With(Cfg.PrRespawn, 1))
            {
                Player again = DieAndRespawn(me);
                Assert.Equal(at, again.transform.position);
            }
        }

        [Fact]
        public void PlayerRules_ArrivalShoutAfterTheRespawnIsTheSetText()
        {
            // After a respawn, the last chat line must end with the set arrival text. The part
            // before ": " is the speaker and is not checked.
            Player me = Me();
            using (With(Cfg.PrArrival, 3, Cfg.PrArrivalText, "Back from the dead"))
            {
                DieAndRespawn(me);
                Assert.EndsWith(": Back from the dead", Chat.instance.m_chatBuffer[Chat.instance.m_chatBuffer.Count - 1]);
            }
        }

        [Fact]
        public void PlayerRules_SpawnProtectionDropsACreaturesHit_OnceItEndsHitsHurtAgain()
        {
            // Spawn protection of one second must drop a creature's bite just after respawn and
            // let it through once the second is over.
            Player me = Me();
            using (With(Cfg.PrProtect, true, Cfg.PrProtectSeconds, 1))
            {
                Player again = DieAndRespawn(me);
                // The boar stands two metres east of the new player. Bite returns the health lost
                // to one 5-point blunt hit from it.
                Character boar = Creature(again.transform.position + new Vector3(2f, 0f, 0f));
                float Bite()
                {
                    float before = again.GetHealth();
                    HitData bite = Blunt(5f);
                    bite.SetAttacker(boar);
                    again.Damage(bite);
                    return before - again.GetHealth();
                }
                try
                {
                    // Just spawned: the bite is dropped.
                    Assert.Equal(0f, Bite());
                    // Over 1.2 s passes, beyond the one-second protection. The same bite then
                    // costs all 5 points.
                    HostSession.Frames(Mathf.CeilToInt(1.2f / Time.deltaTime));
                    // Once the second is over, a creature's bite hurts again.
                    Assert.Equal(5f, Bite(), 3);
                }
                finally { Gone(boar); }
            }
        }

        // ---- 14. skill rules -----------------------------------------------------------------

        [Fact]
        public void SkillRules_DeathLossAndProtectedLevel_ZeroGainSkillLearnsNothing()
        {
            // Death loss of 10 percent with a floor at level 20, and a gain rate of zero for
            // Clubs.
            Player me = Me();
            Skills skills = me.GetSkills();
            Skills.Skill axes = skills.GetSkill(Skills.SkillType.Axes);
            Skills.Skill clubs = skills.GetSkill(Skills.SkillType.Clubs);
            float a = axes.m_level, c = clubs.m_level;
            try
            {
                // Every pair inside the scope is undone on Dispose, including the per-skill gain
                // entry.
                using (With(Cfg.SkillsCustom, true, Cfg.SkillDeathLoss, 10, Cfg.SkillLossFloor, 20, SkillRules.Gain[Skills.SkillType.Clubs], 0))
                {
                    axes.m_level = 50f;
                    clubs.m_level = 21f;
                    MessageHud.instance.m_shown.Clear();
                    // The respawned player comes back with the lowered skills.
                    me = DieAndRespawn(me);
                    // After the respawn, axes and clubs are fetched again from the new player's
                    // skills. The finally block restores those, not the dead player's.
                    axes = me.GetSkills().GetSkill(Skills.SkillType.Axes);
                    clubs = me.GetSkills().GetSkill(Skills.SkillType.Clubs);
                    // Axes go from 50 to 45. Clubs would drop from 21 to 18.9 but are held at the
                    // floor of 20.
                    Assert.Equal(45f, axes.m_level, 3);
                    Assert.Equal(20f, clubs.m_level, 3);
                    Assert.True(Shown("msg_skills_lowered"));

                    // A club's hit that lands teaches nothing.
                    clubs.m_accumulator = 0f;
                    // The club swing goes at a boar one metre to the right. The boar is removed
                    // before the assert, and the accumulator must still be 0 because the zero gain
                    // rate teaches nothing.
                    me.m_rightItem = Weapon(Skills.SkillType.Clubs);
                    Character boar = Creature(me.transform.position + Vector3.right);
                    Input.PressKey(KeyCode.Mouse0);
                    HostSession.Frames(1);
                    Gone(boar);
                    Assert.Equal(0f, clubs.m_accumulator);
                }
            }
            finally { axes.m_level = a; clubs.m_level = c; }
        }

        // ---- 17. camera views ----------------------------------------------------------------

        // Turns the mouse wheel for one frame (negative: out).
        private static void Wheel(float turn)
        {
            // The scroll value is reset in finally, so later frames do not keep scrolling even if
            // a frame throws.
            ZInput.m_mouseScrollWheel = turn;
            try { HostSession.Frames(1); }
            finally { ZInput.m_mouseScrollWheel = 0f; }
        }

        [Fact]
        public void CameraViews_FartherZoomAndFirstPerson()
        {
            // Scrolling out must stop at the game's maximum unless the far-view setting raises it.
            // Scrolling in with first person allowed must put the camera at the eye.
            Player me = Me();
            GameCamera gc = GameCamera.instance;
            try
            {
                // With no settings, scrolling out ends at the camera's own maximum distance.
                Wheel(-2f);
                Assert.Equal(gc.m_maxDistance, gc.m_distance, 3);
                using (With(Cfg.ViewFarAllow, true, Cfg.ViewFarMax, 20, Cfg.ViewFarDist, 15))
                {
                    // With far view allowed, the same scroll ends at the set distance of 15.
                    Wheel(-2f);
                    Assert.Equal(15f, gc.m_distance, 3);
                }
                using (With(Cfg.ViewFpAllow, true, Cfg.ViewFpOn, true, Cfg.ViewFpKey, ""))
                {
                    // Scrolling in and one more frame switch to first person. The camera sits at
                    // the player's eye, and the player turns with it.
                    Wheel(2f);
                    HostSession.Frames(1);
                    Assert.True(PlayerView.InFp);
                    Assert.True(me.AlwaysRotateCamera());
                    Assert.Equal(me.m_eye.position, gc.transform.position);
                }
                // Two frames after the settings are undone, first person is off again. Finally
                // resets the distance to 4 for later facts.
                HostSession.Frames(2);
                Assert.False(PlayerView.InFp);
            }
            finally { gc.m_distance = 4f; }
        }

        [Fact]
        public void BoatCamera_AtTheHelmTheWheelZoomsOutToTheSetDistance_BackOnLand()
        {
            // A bare ship with a child helm stands three metres ahead. At the helm, scrolling out
            // must reach the set boat distance, and the camera must drop back to normal after the
            // player leaves and walks away.
            Player me = Me();
            GameCamera gc = GameCamera.instance;
            GameObject go = new GameObject("TestKarve");
            go.transform.position = new Vector3(0f, 0f, 3f);
            go.AddComponent<ZNetView>();
            Ship ship = go.AddComponent<Ship>();
            GameObject wheel = new GameObject("helm");
            wheel.transform.SetParent(go.transform, false);
            ShipControlls helm = wheel.AddComponent<ShipControlls>();
            try
            {
                using (With(Cfg.BoatCameraDistance, 12))
                {
                    // Used, the helm makes the player steer the ship; used again, the player leaves it.
                    Loaded.Use(helm);
                    Assert.Same(ship, me.GetControlledShip());
                    Wheel(-2f);
                    Assert.Equal(12f, gc.m_distance, 3);
                    Loaded.Use(helm);
                    Assert.Null(me.GetControlledShip());
                    // The player is moved 20 m south of the ship, so one frame later the camera is
                    // back at its normal maximum.
                    Loaded.MovePlayer(new Vector3(0f, 0f, -20f));
                    HostSession.Frames(1);
                    Assert.Equal(gc.m_maxDistance, gc.m_distance, 3);
                }
            }
            finally { me.m_controlledShip = null; gc.m_distance = 4f; Gone(ship); }
        }

        // ---- 6. block and parry ------------------------------------------------------------

        [Fact]
        public void Parry_WindowComesFromTheSetting()
        {
            // A shield with 16 block power meets Eikthyr's 20 pierce strike 0.4 s after the block
            // starts. Whether that counts as a parry depends on the window setting.
            Player me = Me();
            ItemDrop.ItemData old = me.m_leftItem;
            me.m_leftItem = Shield();
            me.m_leftItem.m_shared.m_blockPower = 16f;
            // Stagger damage starts at zero, so earlier hits cannot stagger the player mid-strike.
            me.m_staggerDamage = 0f;
            // Eikthyr a metre ahead strikes with its antlers (20 pierce) 0.4 s after the shield went up.
            Humanoid boss = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Eikthyr"), me.transform.position + me.transform.forward, Quaternion.identity).GetComponent<Humanoid>();
            // The strike begins 0.38 s into the block and gets 0.02 s more to land, which puts the
            // hit at about 0.4 s.
            void Strike()
            {
                Hold(0.38f, KeyCode.Mouse1);
                Assert.True(boss.StartAttack(me, false));
                Hold(0.02f, KeyCode.Mouse1);
            }
            try
            {
                using (With(Cfg.ParryWindowMs, 500))
                {
                    // A parry with a 500 ms window (block power doubled).
                    Strike();
                    // With a 500 ms window, 0.4 s is inside it. The doubled power of 32 covers the
                    // 20 pierce, so health stays full.
                    Assert.Equal(me.GetMaxHealth(), me.GetHealth(), 3);
                }
                // One frame between strikes ends the first block, so the second starts a new one.
                HostSession.Frames(1);
                using (With(Cfg.ParryWindowMs, 250))
                {
                    me.m_staggerDamage = 0f;
                    Strike();
                    // With a 250 ms window, 0.4 s is outside it. A plain block of 16 against 20
                    // lets 4 points through.
                    Assert.Equal(me.GetMaxHealth() - 4f, me.GetHealth(), 3);
                }
            }
            finally { HostSession.Frames(1); Gone(boss); me.m_leftItem = old; me.m_staggerDamage = 0f; me.m_stamina = me.m_maxStamina; me.SetHealth(me.GetMaxHealth()); }
        }

        [Fact]
        public void Block_StaggeredByTheHit_StillReducesDamageWhenReliable()
        {
            // A 500 blunt hit against 10 block power staggers the player. The reliable-block
            // setting must still take off the block power.
            Player me = Me();
            ItemDrop.ItemData old = me.m_leftItem;
            me.m_leftItem = Shield();
            try
            {
                // 500 blunt against 10 block power staggers the player (over half its health).
                me.m_staggerDamage = 0f;
                // The block timer is set to 5 s, as if the block had been raised long ago.
                me.m_blockTimer = 5f;
                HitData hit = Blunt(500f);
                me.BlockAttack(hit, null);
                // Without the setting, the stagger leaves the hit at its full 500.
                Assert.Equal(500f, hit.GetTotalDamage(), 3);

                using (With(Cfg.BlockStaggerReliable, true))
                {
                    me.m_staggerDamage = 0f;
                    me.m_blockTimer = 5f;
                    hit = Blunt(500f);
                    me.BlockAttack(hit, null);
                    // With the setting, 500 minus the shield's 10 gives 490.
                    Assert.Equal(490f, hit.GetTotalDamage(), 3);
                }
            }
            finally { me.m_leftItem = old; me.m_staggerDamage = 0f; me.m_stamina = me.m_maxStamina; }
        }

        // ---- 7. combat rules ---------------------------------------------------------------

        [Fact]
        public void CombatRules_ParryCostsTheSetPercentOfStamina()
        {
            // With parry cost at 50 percent, a parried 5-point hit costs half the plain block's 10
            // stamina. A block outside the window keeps the full 10.
            Player me = Me();
            ItemDrop.ItemData old = me.m_leftItem;
            me.m_leftItem = Shield();
            try
            {
                using (With(Cfg.ParryCostPct, 50))
                {
                    // After 0.1 s of holding the block, the hit is parried, and stamina goes from
                    // 40 to 35.
                    Hold(0.1f, KeyCode.Mouse1);
                    me.m_stamina = 40f;
                    me.Damage(Blunt(5f));
                    Assert.Equal(35f, me.m_stamina, 3);
                    // A plain block (outside the window) keeps the game's cost.
                    HostSession.Frames(1);
                    // After a free frame and half a second of holding, the block is no longer a
                    // parry, and stamina goes from 40 to 30.
                    Hold(0.5f, KeyCode.Mouse1);
                    me.m_stamina = 40f;
                    me.Damage(Blunt(5f));
                    Assert.Equal(30f, me.m_stamina, 3);
                }
            }
            finally { HostSession.Frames(1); me.m_leftItem = old; me.m_staggerDamage = 0f; me.m_stamina = me.m_maxStamina; }
        }

        [Fact]
        public void CombatRules_MeleeKnockbackScaled_RangedAndCreatureHitsKept()
        {
            // A sword with 40 attack force at 50 percent knockback. Only the player's own melee
            // hits must be scaled.
            Player me = Me();
            Character wolf = Creature(new Vector3(1f, 0f, 0f));
            ItemDrop.ItemData old = me.m_rightItem;
            me.m_rightItem = Weapon(Skills.SkillType.Swords);
            me.m_rightItem.m_shared.m_attackForce = 40f;
            try
            {
                using (With(Cfg.KnockbackPct, 50))
                {
                    // Two swings with the attack button, each held a moment: each lands once with half the sword's push.
                    for (int swing = 0; swing < 2; swing++)
                    {
                        // The last hit is cleared before each swing, so a stale hit cannot pass
                        // the check.
                        wolf.m_lastHit = null;
                        Hold(0.1f, KeyCode.Mouse0);
                        HostSession.Frames(1);
                        Assert.Equal(20f, wolf.m_lastHit.m_pushForce, 3);
                    }
                    // Each of the two swings takes one point, from 1000 to 998, which shows each
                    // landed only once.
                    Assert.Equal(998f, wolf.GetHealth(), 3);

                    // A ranged bow hit from the player keeps its full 40 push.
                    HitData arrow = Blunt(1f);
                    arrow.m_pushForce = 40f;
                    arrow.m_skill = Skills.SkillType.Bows;
                    arrow.m_ranged = true;
                    arrow.SetAttacker(me);
                    wolf.Damage(arrow);
                    Assert.Equal(40f, wolf.m_lastHit.m_pushForce, 3);

                    // Not the player's hit: the creature's own knockback is left alone.
                    HitData other = Blunt(1f);
                    // A hit with no attacker set also keeps its 40.
                    other.m_pushForce = 40f;
                    other.m_skill = Skills.SkillType.Swords;
                    wolf.Damage(other);
                    Assert.Equal(40f, wolf.m_lastHit.m_pushForce, 3);
                }
            }
            finally { me.m_rightItem = old; Gone(wolf); }
        }

        [Fact]
        public void CombatRules_StaggeredEnemyResistsForTheSetTime_OffAtZero()
        {
            // The stagger-resist time and percent decide whether a creature just staggered can be
            // staggered again.
            Me();
            // The creature stands far from the start, at (30, 0, 10).
            Character wolf = Creature(new Vector3(30f, 0f, 10f));
            try
            {
                using (With(Cfg.StaggerResistSec, 2, Cfg.StaggerResistPct, 0))
                {
                    // 1000 health, factor 0.5: 500 stagger damage staggers.
                    Assert.True(wolf.AddStaggerDamage(600f, Vector3.forward));
                    // Right after the first stagger, the resist time is running. At 0 percent, the
                    // second 600 does not stagger, and no stagger damage is kept.
                    Assert.False(wolf.AddStaggerDamage(600f, Vector3.forward));
                    Assert.Equal(0f, wolf.m_staggerDamage, 3);
                    // After 2.5 s, the two-second resist has ended, and 600 staggers again.
                    HostSession.Frames(Mathf.CeilToInt(2.5f / Time.deltaTime));
                    Assert.True(wolf.AddStaggerDamage(600f, Vector3.forward));
                }
                using (With(Cfg.StaggerResistSec, 0, Cfg.StaggerResistPct, 0))
                {
                    // With a resist time of zero, two hits in a row both stagger.
                    Assert.True(wolf.AddStaggerDamage(600f, Vector3.forward));
                    Assert.True(wolf.AddStaggerDamage(600f, Vector3.forward));
                }
            }
            finally { Gone(wolf); }
        }

        [Fact]
        public void CombatRules_FreeSprintOnlyWhileNothingTargetsThePlayer()
        {
            // Sprinting must cost nothing while no creature targets the player, and cost the usual
            // stamina once one does.
            Player me = Me();
            Character wolf = Creature(new Vector3(30f, 0f, 20f));
            // The local player is of the players' faction: a creature that sees or hears it takes it as its target
            // by itself, so this one starts deaf and blind.
            wolf.GetComponent<MonsterAI>().m_viewRange = 0f;
            wolf.GetComponent<MonsterAI>().m_hearRange = 0f;
            try
            {
                using (With(Cfg.FreeSprint, true))
                {
                    // Running for a second with nothing after the player costs nothing: stamina only regenerates.
                    HostSession.Frames(Mathf.CeilToInt(0.6f / Time.deltaTime));
                    // A wait of over half a second comes before each run. The second wait follows
                    // the target change, so it is in place before stamina is measured.
                    me.m_stamina = 20f;
                    Hold(1f, KeyCode.LeftShift, KeyCode.W);
                    Assert.True(me.m_stamina > 20f);

                    // Targeted, the run drains it.
                    wolf.GetComponent<MonsterAI>().m_targetCreature = me;
                    // The view range is widened along with setting the target, so the creature
                    // keeps the player as its target.
                    wolf.GetComponent<MonsterAI>().m_viewRange = 1000f;
                    HostSession.Frames(Mathf.CeilToInt(0.6f / Time.deltaTime));
                    me.m_stamina = 20f;
                    Hold(1f, KeyCode.LeftShift, KeyCode.W);
                    Assert.True(me.m_stamina < 20f);
                }
            }
            finally { Gone(wolf); HostSession.Frames(1); me.m_stamina = me.m_maxStamina; }
        }

        // ---- 16. skill abilities -----------------------------------------------------------

        [Fact]
        public void SkillAbility_GuardUnlockedByBlocking_LowersBlockStamina()
        {
            // Blocking at level 30, with Guard unlocking at 20 at 50 percent power, halves a plain
            // block's 10 stamina. At level 10, the full cost stays.
            Player me = Me();
            ItemDrop.ItemData old = me.m_leftItem;
            me.m_leftItem = Shield();
            Skills.Skill blocking = me.GetSkills().GetSkill(Skills.SkillType.Blocking);
            float level = blocking.m_level;
            try
            {
                using (With(SkillRewards.Guard.On, true, SkillRewards.Guard.Level, 20, SkillRewards.Guard.Power, 50))
                {
                    blocking.m_level = 30f;
                    // SkillRewards.ForgetLevels is called after each direct write to m_level in
                    // these facts, including in finally.
                    SkillRewards.ForgetLevels();
                    // Half a second of holding the block makes it a plain block rather than a
                    // parry, so 40 goes to 35 under Guard.
                    Hold(0.5f, KeyCode.Mouse1);
                    me.m_stamina = 40f;
                    me.Damage(Blunt(5f));
                    Assert.Equal(35f, me.m_stamina, 3);

                    // Below the unlock level the game's cost stays.
                    blocking.m_level = 10f;
                    // Below the unlock level, the same hit costs the full 10, so 40 goes to 30.
                    SkillRewards.ForgetLevels();
                    Hold(0.1f, KeyCode.Mouse1);
                    me.m_stamina = 40f;
                    me.Damage(Blunt(5f));
                    Assert.Equal(30f, me.m_stamina, 3);
                }
            }
            finally { HostSession.Frames(1); blocking.m_level = level; SkillRewards.ForgetLevels(); me.m_leftItem = old; me.m_stamina = me.m_maxStamina; }
        }

        [Fact]
        public void SkillAbility_RunDodgeAndFallCostLessOnceUnlocked()
        {
            // Run, Dodge and Jump at level 30, each with an ability that unlocks at 20 at 50
            // percent power. Running, dodging and falling must each cost half.
            Player me = Me();
            Skills.Skill run = me.GetSkills().GetSkill(Skills.SkillType.Run);
            Skills.Skill dodge = me.GetSkills().GetSkill(Skills.SkillType.Dodge);
            Skills.Skill jump = me.GetSkills().GetSkill(Skills.SkillType.Jump);
            float[] levels = { run.m_level, dodge.m_level, jump.m_level };
            // The ground height is saved so the drop starts exactly five metres above it.
            float ground = ZoneSystem.instance.m_groundHeight;
            try
            {
                using (With(SkillRewards.Breath.On, true, SkillRewards.Breath.Level, 20, SkillRewards.Breath.Power, 50,
                    SkillRewards.LightStep.On, true, SkillRewards.LightStep.Level, 20, SkillRewards.LightStep.Power, 50,
                    SkillRewards.SoftLanding.On, true, SkillRewards.SoftLanding.Level, 20, SkillRewards.SoftLanding.Power, 50))
                {
                    run.m_level = dodge.m_level = jump.m_level = 30f;
                    SkillRewards.ForgetLevels();

                    // A second's run costs 5 of the game's 10 (while 6 come back).
                    me.m_stamina = 20f;
                    // A second's run costs 5 instead of 10 while 6 regenerate, so 20 becomes 21.
                    Hold(1f, KeyCode.LeftShift, KeyCode.W);
                    Assert.Equal(21f, me.m_stamina, 1);

                    // A dodge (jump with the block held) costs 5 of 10.
                    HostSession.Frames(1);
                    // A one-frame hold of block and jump is a dodge. It costs 5 instead of 10, so
                    // 40 becomes 35.
                    me.m_stamina = 40f;
                    Hold(Time.deltaTime, KeyCode.Mouse1, KeyCode.Space);
                    Assert.Equal(35f, me.m_stamina, 0);

                    // A drop of five metres onto the ground hurts half its 6.25.
                    HostSession.Frames(1);
                    // One frame at five metres up and then one on the ground counts as a
                    // five-metre fall. Half of 6.25 is 3.125 damage.
                    Loaded.MovePlayer(new Vector3(0f, ground + 5f, 0f));
                    HostSession.Frames(1);
                    Loaded.MovePlayer(new Vector3(0f, ground, 0f));
                    HostSession.Frames(1);
                    Assert.Equal(me.GetMaxHealth() - 3.125f, me.GetHealth(), 2);
                }
            }
            finally
            {
                run.m_level = levels[0];
                dodge.m_level = levels[1];
                jump.m_level = levels[2];
                SkillRewards.ForgetLevels();
                // The player goes back to the origin, so the next fact does not start on the
                // landing spot.
                Loaded.MovePlayer(Vector3.zero);
                me.m_stamina = me.m_maxStamina;
            }
        }

        [Fact]
        public void SkillAbility_ReachingTheUnlockLevelAnnouncesIt_SkillsWindowListsIt()
        {
            // Raising Jump to the unlock level must announce the ability. The skills window must
            // then add the ability to Jump's tooltip, and only once.
            Player me = Me();
            Skills.Skill jump = me.GetSkills().GetSkill(Skills.SkillType.Jump);
            float level = jump.m_level;
            InventoryGui gui = InventoryGui.instance;
            // The Skills button is found by name under the inventory window's player panel.
            UnityEngine.UI.Button skills = gui.m_player.Find("Skills").GetComponent<UnityEngine.UI.Button>();
            try
            {
                using (With(SkillRewards.SoftLanding.On, true, SkillRewards.SoftLanding.Level, 5, SkillRewards.SoftLanding.Power, 50))
                {
                    // Starting at level 4 with an empty accumulator, raises repeat until level 5
                    // is reached. The limit of 100 stops the loop if the level never rises.
                    jump.m_level = 4f;
                    jump.m_accumulator = 0f;
                    MessageHud.instance.m_shown.Clear();
                    for (int i = 0; i < 100 && jump.m_level < 5f; i++) me.RaiseSkill(Skills.SkillType.Jump, 1f);
                    Assert.True(Shown(Translation.T("sr_unlocked", SkillRewards.SoftLanding.Name)));

                    // The skills button of the inventory window opens the skills dialog.
                    gui.Show(null);
                    // Clicking the button must open the skills panel.
                    skills.onClick.Invoke();
                    Assert.True(gui.IsSkillsPanelOpen);
                    SkillsDialog dialog = gui.m_skillsDialog.GetComponent<SkillsDialog>();
                    string tip = null;
                    foreach (GameObject e in dialog.m_elements)
                    {
                        string t = e.GetComponent<UITooltip>().m_text;
                        if (t.StartsWith("$skill_jump_description", StringComparison.Ordinal)) tip = t;
                    }
                    Assert.NotNull(tip);
                    Assert.Contains(SkillRewards.SoftLanding.Name, tip);
                    // Opening the window again does not stack the line.
                    skills.onClick.Invoke();
                    // The second click rebuilds the tooltip. It must equal the first one, so the
                    // ability line is not added twice.
                    foreach (GameObject e in dialog.m_elements)
                    {
                        string t = e.GetComponent<UITooltip>().m_text;
                        if (t.StartsWith("$skill_jump_description", StringComparison.Ordinal)) Assert.Equal(tip, t);
                    }
                }
            }
            finally
            {
                jump.m_level = level;
                SkillRewards.ForgetLevels();
                gui.Hide();
            }
        }

        [Fact]
        public void SkillAbility_Thrifty_CraftingGivesOneMaterialBack()
        {
            // Thrifty at 100 percent power with crafting at level 50. Using 4 of 10 wood must give
            // one back, leaving 7, and show a message naming the material.
            Player me = Me();
            Skills.Skill crafting = me.GetSkills().GetSkill(Skills.SkillType.Crafting);
            float level = crafting.m_level;
            ItemDrop wood = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>();
            Inventory inv = me.GetInventory();
            try
            {
                using (With(SkillRewards.Thrifty.On, true, SkillRewards.Thrifty.Level, 10, SkillRewards.Thrifty.Power, 100))
                {
                    crafting.m_level = 50f;
                    SkillRewards.ForgetLevels();
                    inv.RemoveAll();
                    inv.AddItem(wood.gameObject, 10);
                    MessageHud.instance.m_shown.Clear();
                    // The requirement asks for 4 wood for one item at quality 1.
                    me.ConsumeResources(new[] { new Piece.Requirement { m_resItem = wood, m_amount = 4 } }, 1, -1, 1);
                    Assert.Equal(7, inv.CountItems("$item_wood", -1, true));
                    Assert.True(Shown(Translation.T("sr_thrifty_msg", GameAccess.Localize("$item_wood"))));
                }
            }
            finally { crafting.m_level = level; SkillRewards.ForgetLevels(); inv.RemoveAll(); }
        }

        [Fact]
        public void SkillAbility_VeinMining_OneOreHitBreaksTheDeposit_NotWithoutTheAbility()
        {
            // Two copper deposits of five parts each are hit with a 10-point pickaxe. Vein mining
            // must break the rest of a deposit after one hit, but only at or above the unlock
            // level.
            Player me = Me();
            Skills.Skill pick = me.GetSkills().GetSkill(Skills.SkillType.Pickaxes);
            float level = pick.m_level;
            GameObject ore = HostSession.Item("TestCopperOre", "$item_copperore", 50, 1f);
            // Rock builds five parts one metre apart, each with its own box collider, before
            // adding the MineRock5. The facts read the parts back through m_hitAreas.
            MineRock5 Rock(Vector3 at)
            {
                GameObject go = new GameObject("TestCopperDeposit");
                go.transform.position = at;
                for (int i = 0; i < 5; i++)
                {
                    GameObject part = new GameObject("area" + i);
                    part.transform.SetParent(go.transform);
                    part.transform.position = at + Vector3.right * i;
                    part.AddComponent<BoxCollider>();
                }
                MineRock5 r = go.AddComponent<MineRock5>();
                r.m_dropItems.m_drops.Add(new DropTable.DropData { m_item = ore });
                return r;
            }
            // A pickaxe swing in front of the deposit's first part.
            void Swing(MineRock5 r)
            {
                // Swing stands the player one metre back along z from the deposit's first part and
                // swings once.
                Loaded.MovePlayer(r.m_hitAreas[0].m_collider.transform.position + Vector3.back);
                Input.PressKey(KeyCode.Mouse0);
                HostSession.Frames(1);
            }
            ItemDrop.ItemData old = me.m_rightItem;
            me.m_rightItem = Weapon(Skills.SkillType.Pickaxes);
            me.m_rightItem.m_shared.m_damages = new HitData.DamageTypes { m_pickaxe = 10f };
            // The two deposits are ten metres apart along z.
            MineRock5 rock = Rock(new Vector3(-30f, 0f, -30f));
            MineRock5 plain = Rock(new Vector3(-30f, 0f, -40f));
            try
            {
                using (With(SkillRewards.Vein.On, true, SkillRewards.Vein.Level, 10, SkillRewards.Vein.Power, 10, Cfg.SrVeinKey, ""))
                {
                    pick.m_level = 50f;
                    SkillRewards.ForgetLevels();
                    Swing(rock);
                    HostSession.Frames(3);
                    // Every part ends at 90 health or below, and exactly four are broken.
                    Assert.True(rock.m_hitAreas.TrueForAll(a => a.m_health <= 90f));
                    Assert.True(rock.m_hitAreas.FindAll(a => a.m_health <= 0f).Count == 4);

                    // Below the unlock level only the struck piece is hit.
                    pick.m_level = 5f;
                    // At level 5, below the unlock level of 10, only the struck part loses any
                    // health.
                    SkillRewards.ForgetLevels();
                    Swing(plain);
                    HostSession.Frames(3);
                    Assert.Equal(1, plain.m_hitAreas.FindAll(a => a.m_health < 100f).Count);
                }
            }
            finally
            {
                me.m_rightItem = old;
                pick.m_level = level;
                SkillRewards.ForgetLevels();
                // Ore dropped by broken parts is found by its name prefix and destroyed along with
                // the prefab.
                foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    if (d.name.StartsWith("TestCopperOre", StringComparison.Ordinal)) UnityEngine.Object.Destroy(d.gameObject);
                UnityEngine.Object.Destroy(ore);
                Gone(rock, plain);
            }
        }

        [Fact]
        public void SkillAbility_SpearReturn_AThrownSpearComesBackAndIsPickedUp()
        {
            // A thrown spear that lands must come back into the inventory only when Spears is at
            // or above the unlock level.
            Player me = Me();
            Skills.Skill spears = me.GetSkills().GetSkill(Skills.SkillType.Spears);
            float level = spears.m_level;
            GameObject prefab = HostSession.Item("TestSpear", "$item_spear_test", 1, 1f);
            Inventory inv = me.GetInventory();
            inv.RemoveAll();
            // Throw puts a spear projectile ten metres ahead and calls OnHit directly with no
            // collider. Because it spawns on terrain, it leaves the spear as an item on the
            // ground.
            Projectile Throw()
            {
                GameObject go = new GameObject("TestSpearProjectile");
                go.transform.position = me.transform.position + Vector3.forward * 10f;
                Projectile pr = go.AddComponent<Projectile>();
                pr.m_owner = me;
                pr.m_skill = Skills.SkillType.Spears;
                pr.m_spawnOnTerrain = true;
                pr.m_spawnItem = prefab.GetComponent<ItemDrop>().m_itemData;
                pr.OnHit(null, go.transform.position, false, Vector3.up);
                return pr;
            }
            // Each throw gets two seconds of frames for a return to happen.
            int frames = Mathf.CeilToInt(2f / Time.deltaTime);
            try
            {
                using (With(SkillRewards.SpearReturn.On, true, SkillRewards.SpearReturn.Level, 10, SkillRewards.SpearReturn.Power, 1))
                {
                    spears.m_level = 5f;
                    SkillRewards.ForgetLevels();
                    Throw();
                    HostSession.Frames(frames);
                    // At level 5, below 10, the spear stays on the ground.
                    Assert.Equal(0, inv.CountItems("$item_spear_test", -1, true));

                    spears.m_level = 50f;
                    SkillRewards.ForgetLevels();
                    Throw();
                    HostSession.Frames(frames);
                    // At level 50, the same throw puts the spear back in the inventory.
                    Assert.Equal(1, inv.CountItems("$item_spear_test", -1, true));
                }
            }
            finally
            {
                spears.m_level = level;
                SkillRewards.ForgetLevels();
                inv.RemoveAll();
                foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    if (d.name.StartsWith("TestSpear", StringComparison.Ordinal)) UnityEngine.Object.Destroy(d.gameObject);
                UnityEngine.Object.Destroy(prefab);
                HostSession.Frames(1);
            }
        }

        // ---- 18. comfort and encumbrance rules ---------------------------------------------

        [Fact]
        public void ComfortRules_AutoPickupWhileOverweight_OnlyWithTheSetting()
        {
            // Five stones against a carry limit of 1 make the player encumbered. Resin dropped at
            // the player's feet must be picked up only with the setting.
            Player me = Me();
            float max = me.m_maxCarryWeight;
            Inventory inv = me.GetInventory();
            GameObject stone = ObjectDB.instance.GetItemPrefab("Stone");
            inv.RemoveAll();
            inv.AddItem(stone, 5);
            me.m_maxCarryWeight = 1f;
            ItemDrop drop = ItemDrop.DropItem(ObjectDB.instance.GetItemPrefab("Resin").GetComponent<ItemDrop>().m_itemData, 1, me.transform.position, Quaternion.identity);
            try
            {
                Assert.True(me.IsEncumbered());
                // Over half a second passes while encumbered without the setting, and no resin is
                // picked up.
                HostSession.Frames(Mathf.CeilToInt(0.6f / Time.deltaTime));
                Assert.Equal(0, inv.CountItems("$item_resin", -1, true));
                using (With(Cfg.PickupEncumbered, true))
                {
                    Assert.True(me.IsEncumbered());
                    // Picked up once: the drop is gone for good, so a second passes without another.
                    HostSession.Frames(Mathf.CeilToInt(1f / Time.deltaTime));
                    // With the setting, the one resin is picked up. Since the drop is gone, the
                    // count stays at 1.
                    Assert.Equal(1, inv.CountItems("$item_resin", -1, true));
                }
                // The no-encumbrance setting makes the same load count as not encumbered.
                using (With(Cfg.NoEncumbered, true))
                    Assert.False(me.IsEncumbered());
            }
            finally { me.m_maxCarryWeight = max; inv.RemoveAll(); if (drop != null) Gone(drop); }
        }

        [Fact]
        public void ComfortRules_MapRevealRadiusFollowsTheSetting()
        {
            // The map's explore radius must follow the reveal percent on land, and both the reveal
            // and sailing percents while on a boat.
            Me();
            // The game's own radius is read one frame after load and is the base for each check.
            HostSession.Frames(1);
            float game = Minimap.instance.m_exploreRadius;
            using (With(Cfg.MapRevealPct, 200, Cfg.MapRevealSailPct, 50))
            {
                HostSession.Frames(1);
                // At 200 percent, the radius doubles.
                Assert.Equal(game * 2f, Minimap.instance.m_exploreRadius, 2);

                // On a boat the sailing percent applies on top: 200 % of 50 %.
                GameObject go = new GameObject("TestRaft");
                // A bare ship at the player's position with the player in its crew is treated as
                // being on a boat.
                go.transform.position = Player.m_localPlayer.transform.position;
                Ship raft = go.AddComponent<Ship>();
                raft.m_players.Add(Player.m_localPlayer);
                try
                {
                    HostSession.Frames(1);
                    // At 200 percent of 50 percent, the result is 100 percent, which is the game's
                    // own radius.
                    Assert.Equal(game, Minimap.instance.m_exploreRadius, 2);
                }
                finally { Gone(raft); }
            }
            HostSession.Frames(1);
            Assert.Equal(game, Minimap.instance.m_exploreRadius, 2);
        }

        // ---- 10. food never decays -----------------------------------------------------------

        [Fact]
        public void FoodNoDecay_EatenFoodKeepsItsFullValues()
        {
            // Food with 20 health, 30 stamina and a 600 s burn. Halfway through it gives less, but
            // with no-decay it must give full values again.
            Player me = Me();
            ItemDrop.ItemData food = new ItemDrop.ItemData();
            food.m_shared.m_name = "$item_test_berries";
            food.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            food.m_shared.m_food = 20f;
            food.m_shared.m_foodStamina = 30f;
            food.m_shared.m_foodBurnTime = 600f;
            me.m_foods.Clear();
            float step = Time.frameStep;
            // Each frame is one second, so 300 frames are half the burn time.
            Time.frameStep = 1f;
            try
            {
                Assert.True(me.EatFood(food));
                // Half its time gone, the food gives less stamina.
                HostSession.Frames(300);
                // Halfway through, the food adds less than its full 30 stamina to the maximum.
                Assert.True(me.m_maxStamina < me.m_baseStamina + 30f);
                using (With(Cfg.FoodNoDecay, true))
                {
                    HostSession.Frames(1);
                    // With the setting on, one frame later the full 30 is back. The food's health
                    // total is the base health plus the full 20.
                    Assert.Equal(me.m_baseStamina + 30f, me.m_maxStamina);
                    float hp, stamina, eitr;
                    me.GetTotalFoodValue(out hp, out stamina, out eitr);
                    Assert.Equal(me.m_health + 20f, hp);
                }
            }
            finally { Time.frameStep = step; me.m_foods.Clear(); }
        }

        [Fact]
        public void GrappleAutoPull_SecondaryThrowPullsAtOnce_PrimaryWaits()
        {
            // A grappling hook is taken from the item database, added and equipped. Only the
            // secondary throw may pull the thrower at once.
            Player me = Me();
            ItemDrop.ItemData hook = ObjectDB.instance.GetItemPrefab("GrapplingHook").GetComponent<ItemDrop>().m_itemData.Clone();
            me.GetInventory().AddItem(hook);
            try
            {
                me.EquipItem(hook);
                using (With(Cfg.GrappleAutoPull, true))
                {
                    // Each throw's hook catches on the ground ahead; only the special attack's pulls the thrower.
                    me.m_body.linearVelocity = Vector3.zero;
                    // After a primary throw and 60 frames, the player has not moved.
                    Input.PressKey(KeyCode.Mouse0);
                    HostSession.Frames(60);
                    Assert.Equal(Vector3.zero, me.m_body.linearVelocity);
                    // After a middle-button throw, the player is being pulled faster than 5.
                    Input.PressKey(KeyCode.Mouse2);
                    HostSession.Frames(60);
                    Assert.True(me.m_body.linearVelocity.magnitude > 5f);
                }
            }
            finally
            {
                me.m_body.linearVelocity = Vector3.zero;
                me.UnequipItem(hook);
                me.GetInventory().RemoveItem(hook);
            }
        }

        // ---- 11. Njord's Wrath --------------------------------------------------------------

        [Fact]
        public void Njord_AdminCommandTogglesTheSeaFogForEveryone_ItFadesInAndOut_UnknownArgumentShowsUse()
        {
            // The fog command must toggle forced sea fog with a console reply and fade the density
            // in and out. An unknown argument must print the usage.
            Me();
            List<string> console = global::Console.instance.m_chatBuffer;
            bool fog = NjordSea.ForceFog;
            float step = Time.frameStep;
            // Each frame is half a second, so 14 frames give seven seconds for the fade.
            Time.frameStep = 0.5f;
            try
            {
                using (With(Cfg.NjordWrath, true))
                {
                    // Forced fog is switched off first, so the first command turns it on. The
                    // earlier value is restored in finally.
                    NjordSea.ForceFog = false;
                    console.Clear();
                    HostSession.Command("ultimateqol_njord fog");
                    HostSession.Frames(14);
                    Assert.True(NjordSea.ForceFog);
                    Assert.Contains(console, l => l.Contains("fog on for everyone"));
                    // With fog on, the density rises above 0.005.
                    Assert.True(RenderSettings.fogDensity > 0.005f);
                    HostSession.Command("ultimateqol_njord fog");
                    HostSession.Frames(14);
                    Assert.False(NjordSea.ForceFog);
                    Assert.Contains(console, l => l.Contains("fog back to normal"));
                    // Back to the host's clear weather's own fog.
                    Assert.Equal(0.002f, RenderSettings.fogDensity, 4);

                    console.Clear();
                    // An unknown word prints the usage line listing the known commands.
                    HostSession.Command("ultimateqol_njord storm");
                    Assert.Contains(console, l => l.Contains("ultimateqol_njord fog | bolt"));
                }
            }
            finally { Time.frameStep = step; NjordSea.ForceFog = fog; }
        }

        [Fact]
        public void Njord_TestCommandsPutAWhirlpoolPoisonedWaterAndTheGhostShipOnTheDeepSea_NotOnLand()
        {
            // Whirlpool, poisoned water and ghost ship commands must refuse on land and work out
            // on the open sea.
            Me();
            List<string> console = global::Console.instance.m_chatBuffer;
            // The game's longship, which the ghost ship is a copy of.
            GameObject longship = new GameObject("VikingShip");
            // A bare ship named VikingShip is registered under the stable hash of its name, so a
            // lookup by that name finds it. Finally removes the entry.
            longship.transform.SetParent(HostSession.Prefabs.transform);
            longship.AddComponent<Ship>();
            ZNetScene.instance.m_namedPrefabs[longship.name.GetStableHashCode()] = longship;
            try
            {
                using (With(Cfg.NjordWrath, true))
                {
                    console.Clear();
                    // At the start point, the whirlpool command reports that there is no open deep
                    // sea.
                    HostSession.Command("ultimateqol_njord whirl");
                    Assert.Contains(console, l => l.Contains("no open deep sea here"));

                    // Out on the world's sea, east of the start.
                    Loaded.MovePlayer(new Vector3(500f, 0f, 0f));
                    // At x 500, all three commands reply. Two frames later, the ghost ship is
                    // active.
                    console.Clear();
                    HostSession.Command("ultimateqol_njord whirl");
                    HostSession.Command("ultimateqol_njord poison");
                    HostSession.Command("ultimateqol_njord ghost");
                    HostSession.Frames(2);
                    Assert.Contains(console, l => l.Contains("Njord test: a whirlpool"));
                    Assert.Contains(console, l => l.Contains("Njord test: poisoned water"));
                    Assert.Contains(console, l => l.Contains("a ghost ship rises"));
                    Assert.True(NjordGhost.Active);
                }
            }
            finally
            {
                // The clear command runs in finally so a ghost ship or whirlpool does not carry
                // over to other facts.
                HostSession.Command("ultimateqol_njord clear");
                ZNetScene.instance.m_namedPrefabs.Remove(longship.name.GetStableHashCode());
                Gone(longship);
            }
        }

        // ---- 13. shared XP -------------------------------------------------------------------

        [Fact]
        public void SharedXp_TeammatesCombatXpReachesTheHostInRange_ScaledByThePercent()
        {
            // Two fake peers stand 5 m and 500 m from the host. At 25 percent within 30 m, only
            // the near one's shared XP must reach the host's sword skill.
            Player me = Me();
            ItemDrop.ItemData sword = new ItemDrop.ItemData();
            sword.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            sword.m_shared.m_skillType = Skills.SkillType.Swords;
            ItemDrop.ItemData old = me.m_rightItem;
            me.m_rightItem = sword;
            Skills.Skill swords = me.GetSkills().GetSkill(Skills.SkillType.Swords);
            float level = swords.m_level, acc = swords.m_accumulator;
            // Peers are made with no socket, given fixed ids and positions, and removed in
            // finally.
            ZNetPeer near = new ZNetPeer(null, false) { m_uid = 5551, m_refPos = me.transform.position + Vector3.right * 5f };
            ZNetPeer far = new ZNetPeer(null, false) { m_uid = 5552, m_refPos = me.transform.position + Vector3.right * 500f };
            ZNet.instance.m_peers.Add(near);
            ZNet.instance.m_peers.Add(far);
            try
            {
                using (With(Cfg.XpShare, true, Cfg.XpSharePercent, 25, Cfg.XpShareRange, 30))
                {
                    swords.m_level = 10f;
                    swords.m_accumulator = 0f;
                    ZPackage pkg = new ZPackage();
                    pkg.Write(2f);
                    // The share is sent as if it came from the near peer. Its 2 points at 25
                    // percent add 0.5 to the accumulator.
                    ZRoutedRpc.instance.InvokeRoutedRPCAs(near.m_uid, ZNet.GetUID(), SharedXp.RpcShare, pkg);
                    Assert.Equal(0.5f, swords.m_accumulator, 3);

                    swords.m_accumulator = 0f;
                    pkg = new ZPackage();
                    pkg.Write(2f);
                    // The far peer is 500 m away, beyond the 30 m range, so nothing is added.
                    ZRoutedRpc.instance.InvokeRoutedRPCAs(far.m_uid, ZNet.GetUID(), SharedXp.RpcShare, pkg);
                    Assert.Equal(0f, swords.m_accumulator);
                }
            }
            finally
            {
                ZNet.instance.m_peers.Remove(near);
                ZNet.instance.m_peers.Remove(far);
                swords.m_level = level;
                swords.m_accumulator = acc;
                me.m_rightItem = old;
            }
        }

        // ---- 15. skill progress HUD ----------------------------------------------------------

        [Fact]
        public void SkillProgress_ReplacesTheGameSkillUpMessage()
        {
            // When a skill-up happens while the skill bars are on, the game's own skill-up message
            // must not appear. With the bars off, it appears as usual.
            Player me = Me();
            Skills.Skill run = me.GetSkills().GetSkill(Skills.SkillType.Run);
            float level = run.m_level;
            try
            {
                // Each second of running raises Run a step: each run here starts less than a step short of a level.
                using (With(Cfg.SkillBars, true))
                {
                    // Run is set to level 3 with an accumulator of 4. A 1.1 s run takes it to
                    // level 4, and no skill-up message appears.
                    run.m_level = 3f;
                    run.m_accumulator = 4f;
                    MessageHud.instance.m_shown.Clear();
                    me.m_stamina = me.m_maxStamina;
                    Hold(1.1f, KeyCode.LeftShift, KeyCode.W);
                    Assert.Equal(4f, run.m_level);
                    Assert.False(Shown("msg_skillup"));
                }
                using (With(Cfg.SkillBars, false))
                {
                    // With the bars off, an accumulator of 5.6 at the new level lets the same run
                    // bring the game's own message back.
                    run.m_accumulator = 5.6f;
                    MessageHud.instance.m_shown.Clear();
                    me.m_stamina = me.m_maxStamina;
                    Hold(1.1f, KeyCode.LeftShift, KeyCode.W);
                    Assert.True(Shown("msg_skillup"));
                }
            }
            finally { run.m_level = level; me.m_stamina = me.m_maxStamina; }
        }
    }
}
