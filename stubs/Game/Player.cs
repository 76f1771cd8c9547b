// Stand-in for the game's Player: the player character, with its foods, known recipes, build mode, teleport and custom data.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Player : Humanoid
{
    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild
    }

    public enum PlacementStatus
    {
        Valid,
        Invalid,
        BlockedbyPlayer,
        NoBuildZone,
        PrivateZone,
        MoreSpace,
        NoTeleportArea,
        ExtensionMissingStation,
        WrongBiome,
        NeedCultivated,
        NeedDirt,
        NotInDungeon,
        NoRayHits
    }

    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public static HashSet<string> m_addUniqueKeyQueue = new HashSet<string>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public List<Food> m_foods = new List<Food>();
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public HashSet<string> m_uniques = new HashSet<string>();
    public Skills m_skills;
    public SEMan m_seman;

    public float m_maxPlaceDistance = 5f;
    public float m_deepSnowBuildHeight = 1f;
    public float m_placeRotationDegrees = 22.5f;
    public float m_maxInteractDistance = 5f;
    public float m_autoPickupRange = 2f;
    public float m_crouchSpeed = 2f;
    public float m_baseStamina = 50f;
    public float m_runStaminaDrain = 10f;
    public float m_dodgeStaminaUsage = 10f;
    public float m_maxCarryWeight = 300f;
    public float m_guardianPowerCooldown;
    public StatusEffect m_guardianSE;
    public EffectList m_pickupEffects = new EffectList();
    public GameObject m_tombstone;

    public long m_playerID;
    public string m_playerName = "";
    public float m_stamina = 50f;
    public float m_maxStamina = 50f;
    public float m_eitr;
    public float m_maxEitr;
    public bool m_pvp;
    public bool m_godMode;
    public bool m_ghostMode;
    public bool m_noPlacementCost;
    public bool m_isLoading;
    public static bool m_enableAutoPickup = true;
    public bool m_autoRun;
    public Quaternion m_lookYaw = Quaternion.identity;
    public float m_lookPitch;
    public bool m_attached;
    public bool m_sleeping;
    public bool m_inBed;
    public bool m_crouching;
    public Vector3 m_moveDir;
    public bool m_queuedDodge;
    public Ship m_controlledShip;
    public CraftingStation m_currentStation;

    public PieceTable m_buildPieces;
    public Piece m_selectedPiece;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public Piece m_hoveringPiece;
    public GameObject m_hovering;
    public Character m_hoveringCreature;
    public bool m_useHeld;
    public int m_buildRemoveDebt;
    public int m_removeRayMask = LayerMask.GetMask("Default", "piece", "piece_nonsolid");
    public ItemDrop.ItemData m_weaponLoaded;
    public ItemDrop.ItemData m_weaponLoading;
    public float m_weaponLoadingTime;

    public bool m_teleporting;
    public bool m_distantTeleport;
    public float m_teleportTimer;
    public Vector3 m_teleportTargetPos;
    public Quaternion m_teleportTargetRot = Quaternion.identity;

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
        if (m_skills == null) m_skills = gameObject.AddComponent<Skills>();
        m_skills.m_player = this;
        m_seman = new SEMan(this, m_nview);
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public override bool IsPlayer()
    {
        return true;
    }

    public static List<Player> GetAllPlayers()
    {
        return s_players;
    }

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player player in s_players)
        {
            if (Vector3.Distance(player.transform.position, point) < range) players.Add(player);
        }
    }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player closest = null;
        float best = maxRange;
        foreach (Player player in s_players)
        {
            float distance = Vector3.Distance(player.transform.position, point);
            if (distance < best)
            {
                best = distance;
                closest = player;
            }
        }
        return closest;
    }

    public static bool IsPlayerInRange(Vector3 point, float range)
    {
        foreach (Player player in s_players)
        {
            if (Vector3.Distance(player.transform.position, point) < range) return true;
        }
        return false;
    }

    /// <summary>
    /// This stub ignores minNoise. In the game, a player within range counts only if its noise
    /// range also reaches minNoise.
    /// </summary>
    public static bool IsPlayerInRange(Vector3 point, float range, float minNoise)
    {
        return IsPlayerInRange(point, range);
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
            m_nview.GetZDO().Set("playerName", name);
        }
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public string GetPlayerName()
    {
        return m_playerName;
    }

    public override Skills GetSkills()
    {
        return m_skills;
    }

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    public float GetSkillLevel(Skills.SkillType skill)
    {
        return m_skills.GetSkillLevel(skill);
    }

    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        m_skills.RaiseSkill(skill, value);
    }

    /// <summary>
    /// Nothing happens here. In the game, a skill gain shows a level-up message and effect.
    /// </summary>
    public void OnSkillLevelup(Skills.SkillType skill, float level)
    {
    }

    // A player's messages show on the screen of the machine that plays it.
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool insertFront = false)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon, insertFront);
    }

    // Each frame of the local player: the auto pickup and hide keys, then build mode, stats, the weather's cold, food,
    // teleport and pickup.
    public void Update()
    {
        if (this != m_localPlayer) return;
        float dt = Time.deltaTime;
        bool takeInput = TakeInput();
        if (takeInput)
        {
            bool joyPress = ZInput.GetButtonDown("JoyAutoPickup");
            if (ZInput.GetButtonDown("AutoPickup") | joyPress)
            {
                m_enableAutoPickup = !m_enableAutoPickup;
                Message(MessageHud.MessageType.TopLeft, m_enableAutoPickup ? "$msg_autopickup_on" : "$msg_autopickup_off");
            }
            if (ZInput.GetButtonDown("Hide"))
            {
                if (RightItem != null || LeftItem != null) HideHandItems();
                else ShowHandItems();
            }
            for (int i = 1; i <= 8; i++)
            {
                if (ZInput.GetButtonDown("Hotbar" + i)) UseHotbarItem(i);
            }
        }
        UpdateHover();
        if (takeInput) UpdateUse();
        UpdatePlacement(takeInput, dt);
        // The block timer runs while the block is held.
        m_blockTimer = m_blocking ? m_blockTimer + dt : 9999f;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon != null && weapon.m_shared.m_attack != null && weapon.m_shared.m_attack.m_bowDraw) UpdateAttackBowDraw(weapon, dt);
        UpdateAttack(dt);
        UpdateWeaponLoading(weapon, dt);
        CheckRun(m_moveDir, dt);
        UpdateWalking(dt);
        UpdateDodge(dt);
        UpdateGroundContact(dt);
        UpdateStats(dt);
        UpdateEnvStatusEffects(dt);
        UpdateFood(dt, false);
        UpdateTeleport(dt);
        AutoPickup(dt);
    }

    public ItemDrop.ItemData RightItem { get { return m_rightItem; } }

    public ItemDrop.ItemData LeftItem { get { return m_leftItem; } }

    public void HideHandItems()
    {
        m_hiddenRightItem = m_rightItem;
        m_hiddenLeftItem = m_leftItem;
        UnequipItem(m_rightItem, true);
        UnequipItem(m_leftItem, true);
    }

    public bool TakeInput()
    {
        // No input reaches the player while a window or the console holds it.
        if (InventoryGui.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() || Console.IsVisible()) return false;
        return !m_teleporting && !IsDead() && !InCutscene();
    }

    public bool AlwaysRotateCamera()
    {
        return InPlaceMode();
    }

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        // At the helm the movement keys steer the ship instead of the player.
        if (m_controlledShip != null)
        {
            m_controlledShip.ApplyControlls(movedir);
            movedir = Vector3.zero;
        }
        m_crouching = crouch;
        m_moveDir = movedir;
        m_run = run;
        m_attackHold = attackHold;
        // Raising the block starts its timer (the parry window counts from here).
        if (blockHold && !m_blocking) m_blockTimer = 0f;
        m_blocking = blockHold;
        // Jump with the block held dodges.
        if (dodge || (jump && blockHold)) m_queuedDodge = true;
        if (autoRun) m_autoRun = !m_autoRun;
        // A bow shoots when the attack is let go (UpdateAttackBowDraw), any other weapon as it is pressed.
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        bool bowDraw = weapon != null && weapon.m_shared.m_attack != null && weapon.m_shared.m_attack.m_bowDraw;
        if (attack && !InPlaceMode() && !bowDraw) StartAttack(null, false);
        if (secondaryAttack && !InPlaceMode()) StartAttack(null, true);
    }

    // A dodge costs stamina as the effects make it; without enough there is no dodge.
    public void UpdateDodge(float dt)
    {
        // This stub only spends stamina. The game also plays the dodge roll, during which hits do
        // not land.
        if (!m_queuedDodge) return;
        m_queuedDodge = false;
        float staminaUse = m_dodgeStaminaUsage;
        m_seman.ModifyDodgeStaminaUsage(m_dodgeStaminaUsage, ref staminaUse);
        if (HaveStamina(staminaUse)) UseStamina(staminaUse);
    }

    // Landing after a drop of more than four metres hurts as the effects make it; the ground is the flat terrain
    // (an interior counts as ground).
    public void UpdateGroundContact(float dt)
    {
        float y = transform.position.y;
        if (!InInterior() && ZoneSystem.instance != null && y > ZoneSystem.instance.GetGroundHeight(transform.position) + 0.1f)
        {
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, y);
            return;
        }
        float fall = m_maxAirAltitude - y;
        m_maxAirAltitude = -10000f;
        if (fall <= 4f) return;
        float damage = Mathf.Clamp01((fall - 4f) / 16f) * 100f;
        m_seman.ModifyFallDamage(damage, ref damage);
        HitData hit = new HitData { m_hitType = HitData.HitType.Fall, m_point = transform.position, m_dir = Vector3.down };
        hit.m_damage.m_damage = damage;
        Damage(hit);
    }

    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw *= Quaternion.Euler(0f, mouseLook.x, 0f);
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        // The eyes look up and down with it.
        if (m_eye != null && m_eye != transform) m_eye.localRotation = Quaternion.Euler(m_lookPitch, 0f, 0f);
    }

    public void FaceLookDirection()
    {
        transform.rotation = m_lookYaw;
    }

    // The hotbar is the inventory's first row: hotbar key 1 uses the item in its first cell.
    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    // The movement keys move the player where it looks, turned that way: crouched slower, running (with stamina)
    // faster; the flat ground takes no climbing or collisions.
    public void UpdateWalking(float dt)
    {
        if (m_moveDir.magnitude < 0.1f || IsAttached() || IsTeleporting()) return;
        FaceLookDirection();
        float speed = m_crouching ? m_crouchSpeed : m_run && HaveStamina() ? m_runSpeed : m_speed;
        transform.position += m_lookYaw * m_moveDir.normalized * speed * dt;
    }

    // Picks up the loose items within reach, the ones the game lets be picked up and that fit.
    public void AutoPickup(float dt)
    {
        if (!m_enableAutoPickup || IsTeleporting()) return;
        if (IsEncumbered()) return;
        foreach (ItemDrop item in ItemDrop.s_instances.ToArray())
        {
            if (item == null || Vector3.Distance(item.transform.position, transform.position) > m_autoPickupRange) continue;
            if (!item.CanPickup(true)) continue;
            if (!m_inventory.CanAddItem(item.m_itemData, -1)) continue;
            Pickup(item.gameObject, true, true);
        }
    }

    // The hover: the nearest thing that can be hovered or used within reach, at most 45 degrees off where the player
    // faces (its piece too); the build ghost is not hovered.
    public void UpdateHover()
    {
        m_hovering = null;
        float best = m_maxInteractDistance;
        foreach (MonoBehaviour thing in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
        {
            if (!(thing is Hoverable) && !(thing is Interactable)) continue;
            if (m_placementGhost != null && thing.transform.IsChildOf(m_placementGhost.transform)) continue;
            Vector3 to = thing.transform.position - GetEyePoint();
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            if (to.magnitude >= best || flat.magnitude < 0.01f || Vector3.Dot(flat.normalized, transform.forward) < 0.7f) continue;
            best = to.magnitude;
            m_hovering = thing.gameObject;
        }
        m_hoveringPiece = m_hovering != null ? m_hovering.GetComponentInParent<Piece>() : null;
    }

    // The Use key uses what is hovered: held on from the last frame it is a hold, with the alternative key an alt use.
    public void UpdateUse()
    {
        bool use = ZInput.GetButton("Use");
        if (use) Interact(m_hovering, m_useHeld, ZInput.GetButton("AltPlace"));
        m_useHeld = use;
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable interactable = go != null ? go.GetComponentInParent<Interactable>() : null;
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    public GameObject GetHoverObject()
    {
        return m_hovering;
    }

    public Character GetHoverCreature()
    {
        return m_hoveringCreature;
    }

    public Piece GetHoveringPiece()
    {
        return m_hoveringPiece;
    }

    // Stamina, eitr and the guardian power cooldown.
    public void UpdateStats(float dt)
    {
        // Here stamina comes back at a flat 6 per second with no wait after use, and eitr never
        // comes back. In the game, regeneration starts after a delay and effects scale it.
        m_maxStamina = m_baseStamina;
        float hp, stamina, eitr;
        GetTotalFoodValue(out hp, out stamina, out eitr);
        m_maxStamina += stamina;
        m_maxEitr = eitr;
        m_stamina = Mathf.Min(m_maxStamina, m_stamina + dt * 6f);
        m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
        if (m_seman != null) m_seman.Update(dt);
    }

    // Freezing weather gives Freezing, cold weather Cold; inside a heat area neither.
    public void UpdateEnvStatusEffects(float dt)
    {
        // This stub handles only Cold and Freezing, with no frost resistance. The game also sets
        // the shelter, fire, wet and resting effects here.
        bool heat = EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Heat) != null;
        bool freezing = !heat && EnvMan.IsFreezing();
        bool cold = !heat && !freezing && EnvMan.IsCold();
        if (freezing) m_seman.AddStatusEffect(SEMan.s_statusEffectFreezing, true);
        else m_seman.RemoveStatusEffect(SEMan.s_statusEffectFreezing, true);
        if (cold) m_seman.AddStatusEffect(SEMan.s_statusEffectCold, true);
        else m_seman.RemoveStatusEffect(SEMan.s_statusEffectCold, true);
    }

    // Foods run out as their time passes, their values falling with the time left.
    public void UpdateFood(float dt, bool forceUpdate)
    {
        for (int i = m_foods.Count - 1; i >= 0; i--)
        {
            Food food = m_foods[i];
            food.m_time -= dt;
            if (food.m_time <= 0f)
            {
                m_foods.RemoveAt(i);
                continue;
            }
            float left = Mathf.Clamp01(food.m_time / food.m_item.m_shared.m_foodBurnTime);
            food.m_health = food.m_item.m_shared.m_food * left;
            food.m_stamina = food.m_item.m_shared.m_foodStamina * left;
            food.m_eitr = food.m_item.m_shared.m_foodEitr * left;
        }
    }

    public List<Food> GetFoods()
    {
        return m_foods;
    }

    /// <summary>
    /// The game starts health from the base health and stamina from the base stamina. Here health
    /// starts from m_health and stamina from zero, and UpdateStats adds m_baseStamina itself.
    /// </summary>
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_health;
        stamina = 0f;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    // A food already eaten can be eaten again once less than half its time is left.
    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        foreach (Food food in m_foods)
        {
            if (food.m_item.m_shared.m_name == item.m_shared.m_name) return food.m_time < food.m_item.m_shared.m_foodBurnTime / 2f;
        }
        return m_foods.Count < 3;
    }

    public bool EatFood(ItemDrop.ItemData item)
    {
        if (!CanEat(item, true)) return false;
        // Eaten again, a food is renewed in its slot.
        Food eaten = m_foods.Find(food => food.m_item.m_shared.m_name == item.m_shared.m_name);
        if (eaten == null) m_foods.Add(eaten = new Food());
        eaten.m_name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        eaten.m_item = item;
        eaten.m_time = item.m_shared.m_foodBurnTime;
        eaten.m_health = item.m_shared.m_food;
        eaten.m_stamina = item.m_shared.m_foodStamina;
        eaten.m_eitr = item.m_shared.m_foodEitr;
        return true;
    }

    public bool IsEncumbered()
    {
        return m_inventory.GetTotalWeight() > GetMaxCarryWeight();
    }

    /// <summary>
    /// This stub returns only the base weight. In the game, status effects, such as a belt's, add
    /// to it.
    /// </summary>
    public float GetMaxCarryWeight()
    {
        return m_maxCarryWeight;
    }

    /// <summary>
    /// This stub adds up every comfort piece within 10 m. The game adds a point for shelter and,
    /// only when sheltered, counts the best piece of each comfort group.
    /// </summary>
    public int GetComfortLevel()
    {
        List<Piece> pieces = new List<Piece>();
        Piece.GetAllComfortPiecesInRadius(transform.position, 10f, pieces);
        int comfort = 1;
        foreach (Piece piece in pieces) comfort += piece.GetComfort();
        return comfort;
    }

    public bool UseStamina(float v)
    {
        m_stamina = Mathf.Max(0f, m_stamina - v);
        return true;
    }

    public bool HaveStamina(float amount = 0f)
    {
        return m_stamina >= amount;
    }

    public void AddStamina(float v)
    {
        m_stamina = Mathf.Min(m_maxStamina, m_stamina + v);
    }

    public void UseEitr(float v)
    {
        m_eitr = Mathf.Max(0f, m_eitr - v);
    }

    public bool HaveEitr(float amount = 0f)
    {
        return m_eitr >= amount;
    }

    public void AddEitr(float v)
    {
        m_eitr = Mathf.Min(m_maxEitr, m_eitr + v);
    }

    public float GetMaxEitr()
    {
        return m_maxEitr;
    }

    /// <summary>
    /// This does nothing here. In the game it raises the player's noise range, which is how
    /// creatures hear the player.
    /// </summary>
    public void AddNoise(float range)
    {
    }

    public Vector3 GetEyePoint()
    {
        return m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.6f;
    }

    public bool InWater()
    {
        return IsSwimming();
    }

    public bool IsCrouching()
    {
        return m_crouching;
    }

    public bool IsPVPEnabled()
    {
        return m_pvp;
    }

    /// <summary>
    /// Switching is always allowed here. The game refuses the switch for a while after combat.
    /// </summary>
    public bool CanSwitchPVP()
    {
        return true;
    }

    public void SetPVP(bool enabled)
    {
        m_pvp = enabled;
    }

    public bool InGodMode()
    {
        return m_godMode;
    }

    public void SetGodMode(bool godMode)
    {
        m_godMode = godMode;
    }

    public bool InGhostMode()
    {
        return m_ghostMode;
    }

    public void SetGhostMode(bool ghostmode)
    {
        m_ghostMode = ghostmode;
    }

    public bool NoCostCheat()
    {
        return m_noPlacementCost;
    }

    public bool PlacementCostDisabled { get { return m_noPlacementCost; } }

    /// <summary>
    /// This is always false here, so TakeInput never refuses on this ground. In the game it is true
    /// during the intro and cutscene animations.
    /// </summary>
    public bool InCutscene()
    {
        return false;
    }

    // Something solid straight above the head counts as shelter.
    public bool InShelter()
    {
        // This stub casts a single 30 m ray upward. The game samples how much of the space around
        // the player is covered and also needs a roof.
        return Physics.Raycast(GetCenterPoint(), Vector3.up, out RaycastHit hit, 30f);
    }

    public bool InBed()
    {
        return m_inBed;
    }

    public bool IsSleeping()
    {
        return m_sleeping;
    }

    public bool IsAttached()
    {
        return m_attached;
    }

    /// <summary>
    /// This is always false here. In the game it is true while the player rides a saddled creature.
    /// </summary>
    public bool IsRiding()
    {
        return false;
    }

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset)
    {
        m_attached = true;
        m_inBed = isBed;
        transform.position = attachPoint.position;
        // The server reads who lies in bed from the players' ZDOs.
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inBed, isBed);
    }

    public void AttachStop()
    {
        m_attached = false;
        m_inBed = false;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inBed, false);
    }

    public bool IsAttachedToShip()
    {
        return m_attached && GetStandingOnShip() != null;
    }

    public Ship GetControlledShip()
    {
        return m_controlledShip;
    }

    public Ship GetStandingOnShip()
    {
        foreach (Ship ship in Ship.s_currentShips)
        {
            if (ship.m_players.Contains(this)) return ship;
        }
        return null;
    }

    public string GetGuardianPowerName()
    {
        return m_guardianSE != null ? m_guardianSE.name : "";
    }

    public bool HaveUniqueKey(string name)
    {
        return m_uniques.Contains(name);
    }

    public void AddUniqueKey(string name)
    {
        m_uniques.Add(name);
    }

    public bool RemoveUniqueKey(string name)
    {
        return m_uniques.Remove(name);
    }

    public List<string> GetUniqueKeys()
    {
        return new List<string>(m_uniques);
    }

    public bool IsMaterialKnown(string name)
    {
        return m_knownMaterial.Contains(name);
    }

    public bool IsRecipeKnown(string name)
    {
        return m_knownRecipes.Contains(name);
    }

    public void AddKnownRecipe(Recipe recipe)
    {
        // A recipe learnt for the first time is announced with an unlock toast.
        if (m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name) && MessageHud.instance != null)
            MessageHud.instance.QueueUnlockMsg(null, "$msg_newrecipe", recipe.m_item.m_itemData.m_shared.m_name);
    }

    public void AddKnownPiece(Piece piece)
    {
        m_knownRecipes.Add(piece.m_name);
    }

    // A new material teaches each recipe whose materials are all known now.
    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (!m_knownMaterial.Add(item.m_shared.m_name) || ObjectDB.instance == null) return;
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe.m_enabled && recipe.m_item != null && !m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name)
                && Array.TrueForAll(recipe.m_resources, r => r.m_resItem == null || m_knownMaterial.Contains(r.m_resItem.m_itemData.m_shared.m_name)))
                AddKnownRecipe(recipe);
        }
    }

    public CraftingStation GetCurrentCraftingStation()
    {
        return m_currentStation;
    }

    public bool RequiredCraftingStation(Recipe recipe, int qualityLevel, bool checkLevel)
    {
        CraftingStation required = recipe.GetRequiredStation(qualityLevel);
        if (required == null) return true;
        CraftingStation current = GetCurrentCraftingStation();
        return current != null && current.m_name == required.m_name;
    }

    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem == null) continue;
            int need = requirement.GetAmount(qualityLevel) * amount;
            if (m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name, -1, true) < need) return false;
        }
        return true;
    }

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (!discover && !RequiredCraftingStation(recipe, qualityLevel, true)) return false;
        return m_noPlacementCost || HaveRequirementItems(recipe, discover, qualityLevel, amount);
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (mode == RequirementMode.IsKnown) return m_knownRecipes.Contains(piece.m_name);
        if (m_noPlacementCost) return true;
        // Building needs the piece's crafting station in range.
        if (mode == RequirementMode.CanBuild && piece.m_craftingStation != null
            && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null) return false;
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem == null) continue;
            string item = requirement.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.CanAlmostBuild)
            {
                if (!m_inventory.HaveItem(item, true)) return false;
            }
            else if (m_inventory.CountItems(item, -1, true) < requirement.m_amount)
            {
                return false;
            }
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement requirement in requirements)
        {
            if (requirement.m_resItem == null) continue;
            int amount = requirement.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality, true);
        }
    }

    public bool InPlaceMode()
    {
        return m_buildPieces != null;
    }

    public Piece GetSelectedPiece()
    {
        return m_selectedPiece;
    }

    public PlacementStatus GetPlacementStatus()
    {
        return m_placementStatus;
    }

    /// <summary>
    /// This is empty in this stub. The game rebuilds the tool's list of pieces that the player
    /// knows and can build.
    /// </summary>
    public void UpdateAvailablePiecesList()
    {
    }

    // Build mode with a tool's pieces, the first one selected; null leaves build mode.
    public void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        GameObject first = buildPieces != null ? buildPieces.m_pieces.Find(prefab => prefab != null && prefab.GetComponent<Piece>() != null) : null;
        m_selectedPiece = first != null ? first.GetComponent<Piece>() : null;
        SetupPlacementGhost();
    }

    // The build menu's choice: another piece of the tool's table.
    public void SetSelectedPiece(Piece piece)
    {
        m_selectedPiece = piece;
        SetupPlacementGhost();
    }

    // The ghost is a copy of the selected piece that follows the aim point (the repair tool has none); it is no network
    // object.
    public void SetupPlacementGhost()
    {
        if (m_placementGhost != null)
        {
            UnityEngine.Object.Destroy(m_placementGhost);
            m_placementGhost = null;
        }
        if (m_selectedPiece == null || m_selectedPiece.m_repairPiece) return;
        ZNetView.m_forceDisableInit = true;
        m_placementGhost = UnityEngine.Object.Instantiate(m_selectedPiece.gameObject);
        ZNetView.m_forceDisableInit = false;
        m_placementGhost.name = m_selectedPiece.gameObject.name;
        // The ghost is no built piece: it counts for no comfort.
        Piece.s_allComfortPieces.Remove(m_placementGhost.GetComponent<Piece>());
    }

    // In build mode the attack button places the selected piece that the player can pay for, at the tool's stamina and
    // wear, or, with the repair piece selected, repairs the hovered piece; the remove button removes the hovered piece.
    // The open build menu takes the clicks.
    public void UpdatePlacement(bool takeInput, float dt)
    {
        UpdateWearNTearHover();
        if (!InPlaceMode()) return;
        UpdatePlacementGhost(false);
        if (!takeInput || Hud.IsPieceSelectionVisible()) return;
        if (ZInput.GetButtonDown("Remove")) RemovePiece();
        if (!ZInput.GetButtonDown("Attack")) return;
        Piece piece = GetSelectedPiece();
        if (piece != null && piece.m_repairPiece)
        {
            Repair(RightItem, piece);
            return;
        }
        if (piece == null || m_placementGhost == null || !HaveStamina(GetBuildStamina())) return;
        if (!m_noPlacementCost && !HaveRequirements(piece, RequirementMode.CanBuild)) return;
        if (!TryPlacePiece(piece)) return;
        UseStamina(GetBuildStamina());
        // The tool wears with each piece placed.
        if (RightItem.m_shared.m_useDurability) RightItem.m_durability -= GetPlaceDurability(RightItem);
    }

    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null)
        {
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        Piece piece = m_placementGhost.GetComponent<Piece>();
        // Here the ghost stands 2 m in front of the player and faces the same way. The game puts
        // it where the aim ray hits, within the placing distance, and turns it by the chosen
        // rotation.
        m_placementGhost.transform.position = transform.position + transform.forward * 2f;
        m_placementGhost.transform.rotation = transform.rotation;
        SnapPlacementGhost();
        Heightmap.Biome biome = Heightmap.FindBiome(m_placementGhost.transform.position);
        StationExtension extension = m_placementGhost.GetComponent<StationExtension>();
        if (piece.m_onlyInBiome != Heightmap.Biome.None && (piece.m_onlyInBiome & biome) == 0)
        {
            m_placementStatus = PlacementStatus.WrongBiome;
        }
        else if (extension != null && !CraftingStation.m_allStations.Exists(station => extension.m_craftingStation != null
            && station.m_name == extension.m_craftingStation.m_name
            && Vector3.Distance(station.transform.position, m_placementGhost.transform.position) < extension.m_maxStationDistance))
        {
            m_placementStatus = PlacementStatus.ExtensionMissingStation;
        }
        else if (extension != null && extension.OtherExtensionInRange(piece.m_spaceRequirement))
        {
            m_placementStatus = PlacementStatus.MoreSpace;
        }
        else if (Location.IsInsideNoBuildLocation(m_placementGhost.transform.position)
            || (InInterior(m_placementGhost.transform.position) && (EnvMan.instance == null || !EnvMan.instance.CheckInteriorBuildingOverride())))
        {
            m_placementStatus = PlacementStatus.NoBuildZone;
        }
        else if (!PrivateArea.CheckAccess(m_placementGhost.transform.position, 0f, flashGuardStone, false))
        {
            m_placementStatus = PlacementStatus.PrivateZone;
        }
        else
        {
            m_placementStatus = PlacementStatus.Valid;
        }
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    /// <summary>
    /// This does nothing here. The game colours the ghost to show whether it can be placed.
    /// </summary>
    public void SetPlacementGhostValid(bool valid)
    {
    }

    // The ghost's snap point nearest to a snap point of a piece near it, within half a metre, is moved onto that point.
    private void SnapPlacementGhost()
    {
        List<Transform> own = new List<Transform>();
        m_placementGhost.GetComponent<Piece>().GetSnapPoints(own);
        if (own.Count == 0) return;
        List<Piece> near = new List<Piece>();
        Piece.GetAllPiecesInRadius(m_placementGhost.transform.position, 10f, near);
        List<Transform> others = new List<Transform>();
        foreach (Piece other in near)
        {
            if (other.gameObject != m_placementGhost) other.GetSnapPoints(others);
        }
        Transform from = null, to = null;
        float best = 0.5f;
        foreach (Transform a in own)
        {
            foreach (Transform b in others)
            {
                float distance = Vector3.Distance(a.position, b.position);
                if (distance < best)
                {
                    best = distance;
                    from = a;
                    to = b;
                }
            }
        }
        if (from != null) m_placementGhost.transform.position += to.position - from.position;
    }

    // In build mode the hovered piece is the first one the aim hits within reach (the remove ray's layers).
    public void UpdateWearNTearHover()
    {
        m_hoveringPiece = null;
        if (!InPlaceMode()) return;
        Transform eye = m_eye != null ? m_eye : transform;
        RaycastHit[] hits = new RaycastHit[8];
        int count = Physics.RaycastNonAlloc(eye.position, eye.forward, hits, m_maxPlaceDistance, m_removeRayMask);
        for (int i = 0; i < count; i++)
        {
            Piece piece = hits[i].collider.GetComponentInParent<Piece>();
            if (piece == null || piece.gameObject == m_placementGhost) continue;
            m_hoveringPiece = piece;
            return;
        }
    }

    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(false);
        if (m_placementStatus != PlacementStatus.Valid || m_placementGhost == null) return false;
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true);
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources, 0, -1, 1);
        return true;
    }

    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        GameObject placed = UnityEngine.Object.Instantiate(piece.gameObject, pos, rot);
        Piece placedPiece = placed.GetComponent<Piece>();
        placedPiece.SetCreator(GetPlayerID());
        ZNetView placedView = placed.GetComponent<ZNetView>();
        if (placedView != null && placedView.IsValid()) placedView.GetZDO().Set(ZDOVars.s_creatorName, GetPlayerName());
        placedPiece.OnPlaced();
        WearNTear wear = placed.GetComponent<WearNTear>();
        if (wear != null) wear.OnPlaced();
    }

    public bool CheckCanRemovePiece(Piece piece)
    {
        return piece.CanBeRemoved();
    }

    // Removes the hovered piece, giving its resources back.
    public bool RemovePiece()
    {
        Piece piece = m_hoveringPiece;
        if (piece == null || !piece.m_canBeRemoved || !CheckCanRemovePiece(piece)) return false;
        if (!PrivateArea.CheckAccess(piece.transform.position, 0f, true, false)) return false;
        piece.DropResources();
        ZNetView view = piece.GetComponent<ZNetView>();
        if (view != null) view.Destroy();
        else UnityEngine.Object.Destroy(piece.gameObject);
        return true;
    }

    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        Piece piece = m_hoveringPiece;
        WearNTear wear = piece != null ? piece.GetComponent<WearNTear>() : null;
        if (wear != null) wear.Repair();
    }

    public float GetBuildStamina()
    {
        return RightItem != null ? RightItem.m_shared.m_attack.m_attackStamina : 0f;
    }

    public float GetPlaceDurability(ItemDrop.ItemData tool)
    {
        return tool.m_shared.m_useDurabilityDrain;
    }

    public bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (!item.IsEquipable()) return false;
        if (IsItemEquiped(item)) UnequipItem(item, true);
        else EquipItem(item, true);
        return true;
    }

    public void RemoveEquipAction(ItemDrop.ItemData item)
    {
    }

    public ItemDrop.ItemData GetAmmoItem()
    {
        return m_ammoItem;
    }

    // The bow draws while the attack is held and shoots when it is released.
    public void UpdateAttackBowDraw(ItemDrop.ItemData weapon, float dt)
    {
        if (!m_attackHold && m_attackDrawTime > 0f && !InPlaceMode()) StartAttack(null, false);
        m_attackDrawTime = m_attackHold ? m_attackDrawTime + dt : 0f;
    }

    public void SetWeaponLoaded(ItemDrop.ItemData weapon)
    {
        m_weaponLoaded = weapon;
    }

    public bool IsWeaponLoaded()
    {
        return m_weaponLoaded != null;
    }

    public void StartWeaponLoading(ItemDrop.ItemData weapon)
    {
        if (m_weaponLoading != weapon) m_weaponLoadingTime = 0f;
        m_weaponLoading = weapon;
    }

    // The weapon being loaded is loaded once its load time has passed in hand.
    public void UpdateWeaponLoading(ItemDrop.ItemData weapon, float dt)
    {
        if (m_weaponLoading == null) return;
        if (weapon != m_weaponLoading)
        {
            m_weaponLoading = null;
            return;
        }
        m_weaponLoadingTime += dt;
        if (m_weaponLoadingTime < weapon.GetWeaponLoadingTime()) return;
        m_weaponLoading = null;
        SetWeaponLoaded(weapon);
    }

    public bool IsTeleporting()
    {
        return m_teleporting;
    }

    public bool IsTeleportable(bool requirementCheck = true)
    {
        return m_inventory.IsTeleportable();
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    // A teleport lands after two seconds.
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer < 2f) return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        // The look turns with the body, as the game sets the look direction on arrival.
        m_lookYaw = m_teleportTargetRot;
        // A distant teleport (the loading screen) ends on a later update, once the target's area is loaded.
        if (m_distantTeleport && (m_teleportTimer - dt < 2f || (ZNetScene.instance != null && !ZNetScene.instance.IsAreaReady(m_teleportTargetPos)))) return;
        m_teleporting = false;
    }

    public void OnSpawned(bool spawnValkyrie)
    {
    }

    // The body stays where it fell until the respawn takes it away.
    public override void OnDeath()
    {
        m_dead = true;
        Game.instance.GetPlayerProfile().SetDeathPoint(transform.position);
        // The map marks the place with a death pin.
        if (Minimap.instance != null) Minimap.instance.AddPin(transform.position, Minimap.PinType.Death, "", true, false);
        CreateTombStone();
        m_foods.Clear();
        if (m_skills != null) m_skills.OnDeath();
        Game.instance.RequestRespawn(10f, true);
    }

    // The inventory moves into a tomb stone where the player died.
    public void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0) return;
        GameObject tomb;
        if (m_tombstone != null)
        {
            tomb = UnityEngine.Object.Instantiate(m_tombstone, transform.position, transform.rotation);
        }
        else
        {
            // The grave is what is used (before its container), so it wakes once both are on.
            tomb = new GameObject("Player_tombstone");
            tomb.SetActive(false);
            tomb.transform.position = transform.position;
            tomb.AddComponent<ZNetView>();
            tomb.AddComponent<TombStone>();
            tomb.AddComponent<Container>();
            tomb.SetActive(true);
        }
        Container container = tomb.GetComponent<Container>();
        TombStone stone = tomb.GetComponent<TombStone>();
        // Each item keeps its cell where the grave has it free, else goes wherever there is room.
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
        {
            if (!container.GetInventory().AddItem(item, item.m_gridPos)) container.GetInventory().AddItem(item);
        }
        m_inventory.RemoveAll();
        stone.Setup(m_playerName, m_playerID);
    }

    /// <summary>
    /// The game's save also begins with a version number and holds much more, such as foods, stats,
    /// known stations and appearance. This stub writes only custom data, recipes, unique keys,
    /// inventory and skills.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> entry in m_customData)
        {
            pkg.Write(entry.Key);
            pkg.Write(entry.Value);
        }
        pkg.Write(m_knownRecipes.Count);
        foreach (string recipe in m_knownRecipes) pkg.Write(recipe);
        pkg.Write(m_uniques.Count);
        foreach (string key in m_uniques) pkg.Write(key);
        m_inventory.Save(pkg);
        m_skills.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        m_isLoading = true;
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_knownRecipes.Clear();
        count = pkg.ReadInt();
        for (int i = 0; i < count; i++) m_knownRecipes.Add(pkg.ReadString());
        m_uniques.Clear();
        count = pkg.ReadInt();
        for (int i = 0; i < count; i++) m_uniques.Add(pkg.ReadString());
        m_inventory.Load(pkg);
        m_skills.Load(pkg);
        m_isLoading = false;
    }
}
