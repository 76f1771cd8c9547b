// Stand-in for the game's and the loader's start: loads the plug-in the way the loader does, then starts a world
// (a server with a local player) with the game's core objects and a few prefabs, and steps frames.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Host
{
    public static class HostSession
    {
        public static string Root;
        public static BaseUnityPlugin Plugin;
        public static GameObject Prefabs;
        public static GameObject Main;

        // Loads the plug-in from <root>/BepInEx/plugins/UltimateQOL (copied there from pluginDll's folder) with its
        // config in <root>/BepInEx/config, then starts the world. Once per process: Harmony patches are global.
        public static void Start(string root, string pluginDll)
        {
            if (Plugin != null) return;
            Root = Path.GetFullPath(root);
            Application.SetDataRoot(Root);
            Paths.SetRoot(Path.Combine(Root, "BepInEx"));
            string folder = Path.Combine(Paths.PluginPath, "UltimateQOL");
            Directory.CreateDirectory(folder);
            Directory.CreateDirectory(Paths.ConfigPath);
            string from = Path.GetDirectoryName(Path.GetFullPath(pluginDll));
            File.Copy(pluginDll, Path.Combine(folder, Path.GetFileName(pluginDll)), true);
            string texts = Path.Combine(from, "Translations");
            if (Directory.Exists(texts))
            {
                Directory.CreateDirectory(Path.Combine(folder, "Translations"));
                foreach (string f in Directory.GetFiles(texts)) File.Copy(f, Path.Combine(folder, "Translations", Path.GetFileName(f)), true);
            }
            // The plug-in finds the Steam types by name only, so their assembly is loaded first, as in the game.
            typeof(Steamworks.CSteamID).ToString();
            List<BaseUnityPlugin> loaded = Chainloader.LoadPlugin(Path.Combine(folder, Path.GetFileName(pluginDll)));
            Plugin = loaded.Count > 0 ? loaded[0] : null;
            EngineLoop.Step();
            StartWorld();
        }

        // The game's world scene: network as a server with a local player, the scene's managers, the HUDs, the console.
        public static void StartWorld()
        {
            Prefabs = new GameObject("_Prefabs");
            EngineLoop.HoldAsAsset(Prefabs);
            List<GameObject> items = new List<GameObject>
            {
                Item("Wood", "$item_wood", 50, 2f),
                Item("Stone", "$item_stone", 50, 2f),
                Item("Resin", "$item_resin", 50, 0.3f),
                Item("Coins", "$item_coins", 999, 0.01f)
            };
            items.Add(Hammer());
            List<GameObject> prefabs = new List<GameObject>(items) { Chest(), Creature("Boar", "$enemy_boar") };
            prefabs.AddRange(BuildSources());
            prefabs.Add(Creature("Neck", "$enemy_neck"));
            prefabs.Add(Creature("Serpent", "$enemy_serpent"));
            WorldParts(items, prefabs);
            Trees(items, prefabs);
            Crops(items, prefabs);
            Bosses(items, prefabs);
            prefabs.AddRange(Usables());
            prefabs.AddRange(Workshop(items));
            Archery(items, prefabs);

            ZNet.SetServer(true, false, "Local", "", new World { m_name = "Local", m_uid = 1 });
            Main = new GameObject("_GameMain");
            Main.SetActive(false);
            Main.AddComponent<ZNet>();
            ZNetScene scene = Main.AddComponent<ZNetScene>();
            scene.m_prefabs.AddRange(prefabs);
            ObjectDB db = Main.AddComponent<ObjectDB>();
            db.m_items.AddRange(items);
            db.m_recipes.Add(ClubRecipe(items));
            db.m_recipes.Add(HammerRecipe(items));
            Main.AddComponent<ZoneSystem>();
            Main.AddComponent<EnvMan>();
            Main.AddComponent<Game>();
            Main.AddComponent<MessageHud>();
            Main.AddComponent<Hud>();
            Main.AddComponent<Minimap>();
            Main.AddComponent<InventoryGui>();
            Main.AddComponent<Chat>();
            Main.AddComponent<Console>();
            Main.AddComponent<EnemyHud>();
            Main.AddComponent<Menu>();
            Main.AddComponent<DamageText>();
            Main.AddComponent<StoreGui>().m_coinPrefab = items[3].GetComponent<ItemDrop>();
            Main.AddComponent<UnityEngine.EventSystems.EventSystem>();
            SceneParts();
            Windows();
            Land();
            BuildMenu(items[4], prefabs);
            SeaSpawns(prefabs.Find(p => p.name == "Serpent"));
            Main.SetActive(true);
            Game.instance.PortalPrefabHash.Add("portal_wood".GetStableHashCode());
            EngineLoop.Step();
            // The start's area loads before the player comes, as behind the game's loading screen.
            while (ZoneSystem.instance.CreateLocalZones()) { }
            GameObject player = new GameObject("Player");
            player.transform.SetParent(Prefabs.transform);
            player.AddComponent<ZNetView>();
            SkillDefs(player.AddComponent<Skills>());
            player.AddComponent<ZSyncTransform>();
            player.AddComponent<Player>().m_faction = Character.Faction.Players;
            player.AddComponent<PlayerController>();
            PlayerParts(player);
            Game.instance.m_playerPrefab = player;
            Game.instance.SpawnPlayer(Vector3.zero, false);
            EngineLoop.Step();
        }

        // The zones' spawning: a serpent in the sea at night, one at a time, a turn each 1000 seconds at a tenth's chance.
        private static void SeaSpawns(GameObject serpent)
        {
            SpawnSystemList list = Main.AddComponent<SpawnSystemList>();
            list.m_spawners.Add(new SpawnSystem.SpawnData { m_name = "Serpent", m_prefab = serpent, m_biome = Heightmap.Biome.Ocean, m_spawnAtDay = false, m_spawnChance = 10f, m_spawnInterval = 1000f, m_maxSpawned = 1 });
            Main.AddComponent<SpawnSystem>().m_spawnLists.Add(list);
        }

        // The world's prefabs around the creatures: the boar's body (a ragdoll that drops its loot), its loot (raw meat,
        // leather scraps), its steps, the mushroom it tames with; the player's grave.
        private static void WorldParts(List<GameObject> items, List<GameObject> prefabs)
        {
            GameObject meat = Item("RawMeat", "$item_meat_raw", 20, 0.5f), leather = Item("LeatherScraps", "$item_leatherscraps", 50, 0.5f);
            items.AddRange(new[] { meat, leather });
            GameObject body = new GameObject("boar_ragdoll");
            body.transform.SetParent(Prefabs.transform);
            body.AddComponent<ZNetView>();
            body.AddComponent<Ragdoll>();
            GameObject boar = prefabs.Find(p => p.name == "Boar");
            boar.GetComponent<Character>().m_deathEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = body } };
            CharacterDrop drop = boar.AddComponent<CharacterDrop>();
            drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = meat, m_amountMin = 1, m_amountMax = 2 });
            drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = leather, m_amountMin = 1, m_amountMax = 2 });
            boar.AddComponent<FootStep>().m_effects.Add(Steps());
            // The boar is tameable: hungry, it eats the mushrooms lying near it.
            GameObject mushroom = Item("Mushroom", "$item_mushroomcommon", 50, 0.1f);
            mushroom.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            // The player's food too: health and stamina for 15 minutes.
            ItemDrop.ItemData.SharedData food = mushroom.GetComponent<ItemDrop>().m_itemData.m_shared;
            food.m_food = food.m_foodStamina = 15f;
            food.m_foodBurnTime = 900f;
            items.Add(mushroom);
            prefabs.Add(mushroom);
            boar.GetComponent<MonsterAI>().m_consumeItems.Add(mushroom.GetComponent<ItemDrop>());
            boar.AddComponent<Tameable>().m_fedDuration = 600f;
            // Two tame, fed boars side by side breed: a piglet that grows up into a boar.
            GameObject piglet = Creature("Boar_piggy", "$enemy_boarpiggy");
            piglet.AddComponent<Growup>().m_grownPrefab = boar;
            boar.AddComponent<Procreation>().m_offspring = piglet;

            GameObject grave = new GameObject("Player_tombstone");
            grave.transform.SetParent(Prefabs.transform);
            grave.AddComponent<ZNetView>();
            // The grave before its container: the Use key goes to the grave, which takes everything back.
            grave.AddComponent<TombStone>();
            Container chest = grave.AddComponent<Container>();
            chest.m_name = "$piece_tombstone";
            chest.m_width = 8;
            chest.m_height = 4;

            prefabs.AddRange(new[] { meat, leather, body, grave, piglet });
        }

        // A turnip crop: picked, it drops a turnip and is gone; its sapling, planted with a turnip seed, grows into it.
        private static void Crops(List<GameObject> items, List<GameObject> prefabs)
        {
            GameObject turnip = Item("Turnip", "$item_turnip", 50, 0.3f), seeds = Item("TurnipSeeds", "$item_turnipseeds", 100, 0.1f);
            GameObject crop = new GameObject("Pickable_Turnip"), sapling = new GameObject("sapling_turnip");
            foreach (GameObject go in new[] { crop, sapling })
            {
                go.transform.SetParent(Prefabs.transform);
                go.AddComponent<ZNetView>();
            }
            crop.AddComponent<Pickable>().m_itemPrefab = turnip;
            crop.AddComponent<BoxCollider>();
            Plant plant = sapling.AddComponent<Plant>();
            plant.m_grownPrefabs = new[] { crop };
            plant.m_biome = Heightmap.Biome.Meadows;
            plant.m_growTime = 3000f;
            sapling.AddComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = seeds.GetComponent<ItemDrop>(), m_amount = 1 } };
            items.AddRange(new[] { turnip, seeds });
            prefabs.AddRange(new[] { turnip, seeds, crop, sapling });
        }

        // A beech of the world's woods, felled with a stone axe into its stump, and its sapling that grows into a beech; a
        // wild dandelion.
        private static void Trees(List<GameObject> items, List<GameObject> prefabs)
        {
            GameObject axe = Item("AxeStone", "$item_axe_stone", 1, 2f);
            ItemDrop.ItemData.SharedData shared = axe.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            shared.m_attack = new Attack { m_attackRange = 2.5f };
            shared.m_damages.m_chop = 25f;
            shared.m_skillType = Skills.SkillType.WoodCutting;
            GameObject tree = new GameObject("Beech1"), stump = new GameObject("Beech_Stub"), sapling = new GameObject("Beech_Sapling");
            GameObject dandelion = new GameObject("Pickable_Dandelion");
            foreach (GameObject go in new[] { tree, stump, sapling, dandelion })
            {
                go.transform.SetParent(Prefabs.transform);
                go.AddComponent<ZNetView>();
            }
            tree.AddComponent<TreeBase>().m_stubPrefab = stump;
            tree.AddComponent<SphereCollider>();
            Plant plant = sapling.AddComponent<Plant>();
            plant.m_name = "$prop_beech_sapling";
            plant.m_grownPrefabs = new[] { tree };
            plant.m_biome = Heightmap.Biome.Meadows;
            plant.m_growTime = 3000f;
            plant.m_growTimeMax = 5000f;
            // Picked, it gives a dandelion and grows back after four hours.
            GameObject flower = Item("Dandelion", "$item_dandelion", 50, 0.1f);
            Pickable pickable = dandelion.AddComponent<Pickable>();
            pickable.m_overrideName = "$item_dandelion";
            pickable.m_itemPrefab = flower;
            pickable.m_respawnTimeMinutes = 240f;
            dandelion.AddComponent<BoxCollider>();
            items.AddRange(new[] { axe, flower });
            prefabs.AddRange(new[] { axe, tree, stump, sapling, dandelion, flower });
        }

        // The first boss: Eikthyr (its kill sets the world's key; it strikes back), its altar that takes two deer trophies,
        // a battle axe that reaches a creature two metres ahead, and a wood shield to block with.
        private static void Bosses(List<GameObject> items, List<GameObject> prefabs)
        {
            GameObject trophy = Item("TrophyDeer", "$item_trophy_deer", 20, 2f), axe = Item("Battleaxe", "$item_battleaxe", 1, 3f);
            GameObject shield = Item("ShieldWood", "$item_shield_wood", 1, 4f);
            shield.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Shield;
            shield.GetComponent<ItemDrop>().m_itemData.m_shared.m_blockPower = 10f;
            ItemDrop.ItemData.SharedData shared = axe.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            shared.m_attack = new Attack { m_attackRange = 2.5f };
            shared.m_damages.m_slash = 60f;
            shared.m_skillType = Skills.SkillType.Axes;
            // Its model's attach point, where the body holds it (in the hand or on the back).
            Part("attach", axe, Vector3.zero);
            // It strikes with its antlers what stands within two metres, every two seconds.
            GameObject boss = Creature("Eikthyr", "$enemy_eikthyr", true), antler = Item("Eikthyr_antler", "$item_eikthyr_antler", 1, 0f);
            antler.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            antler.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack = new Attack { m_attackRange = 2f };
            antler.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_pierce = 20f;
            boss.GetComponent<Humanoid>().m_defaultItems = new[] { antler };
            boss.GetComponent<MonsterAI>().m_minAttackInterval = 2f;
            Character eikthyr = boss.GetComponent<Character>();
            eikthyr.m_boss = true;
            eikthyr.m_faction = Character.Faction.Boss;
            eikthyr.m_health = 500f;
            eikthyr.m_defeatSetGlobalKey = "defeated_eikthyr";
            GameObject altar = new GameObject("offeraltar_deer");
            altar.transform.SetParent(Prefabs.transform);
            altar.AddComponent<ZNetView>();
            OfferingBowl bowl = altar.AddComponent<OfferingBowl>();
            bowl.m_name = "$piece_offerbowl";
            bowl.m_bossItem = trophy.GetComponent<ItemDrop>();
            bowl.m_bossItems = 2;
            bowl.m_bossPrefab = boss;
            items.AddRange(new[] { trophy, axe, shield });
            prefabs.AddRange(new[] { trophy, axe, shield, boss, altar });
        }

        // A bow drawn before it shoots its arrow (a projectile), and the wood arrows it takes; a crossbow loaded before it
        // shoots (with a recoil), and its bone bolts; a grappling hook.
        private static void Archery(List<GameObject> items, List<GameObject> prefabs)
        {
            GameObject arrow = new GameObject("bow_projectile");
            arrow.transform.SetParent(Prefabs.transform);
            arrow.AddComponent<Projectile>().m_gravity = 2f;
            GameObject bow = Item("Bow", "$item_bow", 1, 1f), arrows = Item("ArrowWood", "$item_arrow_wood", 100, 0.1f);
            ItemDrop.ItemData.SharedData shared = bow.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Bow;
            shared.m_skillType = Skills.SkillType.Bows;
            shared.m_ammoType = "$ammo_arrows";
            shared.m_attack = new Attack { m_bowDraw = true, m_attackProjectile = arrow, m_projectileVel = 60f, m_attackStamina = 0f };
            shared.m_damages.m_pierce = 22f;
            // Its model's attach point, where the body holds it (in the hand or on the back).
            Part("attach", bow, Vector3.zero);
            shared = arrows.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Ammo;
            shared.m_ammoType = "$ammo_arrows";
            GameObject crossbow = Item("CrossbowArbalest", "$item_crossbow_arbalest", 1, 3f), bolts = Item("BoltBone", "$item_bolt_bone", 100, 0.1f);
            shared = crossbow.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Bow;
            shared.m_skillType = Skills.SkillType.Crossbows;
            shared.m_ammoType = "$ammo_bolts";
            shared.m_attack = new Attack { m_requiresReload = true, m_attackProjectile = arrow, m_projectileVel = 80f, m_attackStamina = 0f, m_recoilPushback = 2f };
            shared = bolts.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Ammo;
            shared.m_ammoType = "$ammo_bolts";
            items.AddRange(new[] { bow, arrows, crossbow, bolts });
            prefabs.AddRange(new[] { bow, arrows, crossbow, bolts });
            // A grappling hook: its attack and its special attack each throw a hook (a networked grappling point) that
            // catches where it hits.
            GameObject grapple = Item("GrapplingHook", "$item_grapplinghook", 1, 1f);
            shared = grapple.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            foreach (bool secondary in new[] { false, true })
            {
                GameObject hook = new GameObject(secondary ? "grapplinghook_projectile_secondary" : "grapplinghook_projectile");
                hook.transform.SetParent(Prefabs.transform);
                hook.AddComponent<ZNetView>();
                hook.AddComponent<Projectile>().m_gravity = 1f;
                hook.AddComponent<GrapplingPoint>().m_secondary = secondary;
                Attack thrown = new Attack { m_attackProjectile = hook, m_projectileVel = 30f, m_attackStamina = 0f };
                if (secondary) shared.m_secondaryAttack = thrown;
                else shared.m_attack = thrown;
                prefabs.Add(hook);
            }
            items.Add(grapple);
            prefabs.Add(grapple);
        }

        // A step: its sound and its dust.
        private static FootStep.StepEffect Steps()
        {
            GameObject sound = new GameObject("sfx_footstep"), dust = new GameObject("vfx_footstep_dust");
            sound.transform.SetParent(Prefabs.transform);
            dust.transform.SetParent(Prefabs.transform);
            return new FootStep.StepEffect { m_effectPrefabs = new[] { sound, dust } };
        }

        // The parts of the player's body: what it shows in its hands and on its back, its steps, its physics body, the
        // grave it leaves, its eyes (the head, where the camera and the aim start).
        private static void PlayerParts(GameObject player)
        {
            player.GetComponent<Player>().m_eye = Part("Eye", player, new Vector3(0f, 1.6f, 0f)).transform;
            player.AddComponent<VisEquipment>();
            player.AddComponent<FootStep>().m_effects.Add(Steps());
            player.AddComponent<Rigidbody>();
            player.GetComponent<Player>().m_tombstone = ZNetScene.instance.GetPrefab("Player_tombstone");
        }

        // The land: flat ground (a terrain collider) at the start's height over the area loaded around it, and one small
        // dungeon location 80 m east of the start (an entrance with a locked door, used with the Use key, its rooms and
        // exit high above), spawned as its zone loads. The sea lies farther east (the world generator's).
        private static void Land()
        {
            GameObject ground = new GameObject("Terrain");
            ground.layer = LayerMask.NameToLayer("terrain");
            BoxCollider box = ground.AddComponent<BoxCollider>();
            box.size = new Vector3(320f, 1f, 320f);
            box.center = new Vector3(0f, -0.5f, 0f);

            GameObject crypt = new GameObject("Crypt2");
            crypt.transform.SetParent(Prefabs.transform);
            crypt.AddComponent<Location>();
            GameObject interior = new GameObject("DG_ForestCrypt");
            interior.transform.SetParent(crypt.transform);
            interior.transform.localPosition = new Vector3(0f, 5000f, 0f);
            interior.AddComponent<ZNetView>();
            DungeonGenerator dg = interior.AddComponent<DungeonGenerator>();
            dg.m_minRooms = 3;
            dg.m_maxRooms = 6;
            // It stands in the Black Forest, as the game's burial chambers do: a terrain tile of that biome under it.
            Part("Heightmap", crypt, Vector3.zero).AddComponent<Heightmap>().m_biome = Heightmap.Biome.BlackForest;
            // Its entrance on the west side, facing the way in, and the exit inside, each the other's target point.
            Teleport entrance = Part("Entrance", crypt, new Vector3(-3f, 0f, 0f)).AddComponent<Teleport>();
            entrance.transform.localRotation = Quaternion.Euler(0f, -90f, 0f);
            Teleport exit = Part("Exit", crypt, new Vector3(0f, 5000f, 0f)).AddComponent<Teleport>();
            entrance.m_targetPoint = exit;
            exit.m_targetPoint = entrance;
            // Its door, which a crypt key opens for good.
            GameObject key = Item("CryptKey", "$item_cryptkey", 1, 0.1f), door = new GameObject("crypt_door");
            door.transform.SetParent(crypt.transform, false);
            door.AddComponent<ZNetView>();
            Door lockDoor = door.AddComponent<Door>();
            lockDoor.m_name = "$name_door";
            lockDoor.m_keyItem = key.GetComponent<ItemDrop>();
            lockDoor.m_canNotBeClosed = true;
            Main.GetComponent<ObjectDB>().m_items.Add(key);
            Main.GetComponent<ZNetScene>().m_prefabs.AddRange(new[] { key, door });
            // The scene builds the dungeon again from its ZDO when the player comes back.
            Main.GetComponent<ZNetScene>().m_prefabs.Add(interior);
            Main.GetComponent<ZoneSystem>().m_locationInstances.Add(new ZoneSystem.LocationInstance { m_name = "Crypt2", m_position = new Vector3(80f, 0f, 0f), m_placed = false, m_prefab = crypt });
        }

        // The scene's windows on a 1920x1080 screen: the inventory (the player panel with its grid of cells and the
        // Armor and Weight panels over its right edge, the container panel with its grid below it, shown while a
        // container is open, and the crafting panel on their left), the text input dialog and the hotbar with its
        // cells' amount texts.
        private static void Windows()
        {
            InventoryGui gui = Main.GetComponent<InventoryGui>();
            gui.m_player = Panel("Player", Main.transform, new Vector2(700f, 820f), new Vector2(690f, 320f));
            gui.m_armor = SidePanel("Armor", gui.m_player, 90f);
            gui.m_weight = SidePanel("Weight", gui.m_player, -90f);
            RectTransform cell = Panel("InventoryElement", Prefabs.transform, Vector2.zero, new Vector2(64f, 64f));
            cell.anchorMin = cell.anchorMax = cell.pivot = new Vector2(0f, 1f);
            InventoryElement element = cell.gameObject.AddComponent<InventoryElement>();
            element.m_icon = Panel("icon", cell, Vector2.zero, new Vector2(56f, 56f)).gameObject.AddComponent<UnityEngine.UI.Image>();
            element.m_queued = Panel("queued", cell, Vector2.zero, new Vector2(64f, 64f)).gameObject.AddComponent<UnityEngine.UI.Image>();
            element.m_queued.enabled = false;
            element.m_noteleport = Panel("noteleport", cell, Vector2.zero, new Vector2(20f, 20f)).gameObject.AddComponent<UnityEngine.UI.Image>();
            RectTransform grid = Panel("PlayerGrid", gui.m_player, new Vector2(-330f, 145f), new Vector2(560f, 280f));
            grid.pivot = new Vector2(0f, 1f);
            gui.m_playerGrid = grid.gameObject.AddComponent<InventoryGrid>();
            gui.m_playerGrid.m_elementPrefab = cell.gameObject;
            gui.m_container = Panel("Container", Main.transform, new Vector2(700f, 470f), new Vector2(690f, 300f));
            RectTransform chest = Panel("ContainerGrid", gui.m_container, new Vector2(-330f, 125f), new Vector2(560f, 210f));
            chest.pivot = new Vector2(0f, 1f);
            gui.m_containerGrid = chest.gameObject.AddComponent<InventoryGrid>();
            gui.m_containerGrid.m_elementPrefab = cell.gameObject;
            gui.m_container.gameObject.SetActive(false);
            gui.m_crafting = Panel("Crafting", Main.transform, new Vector2(180f, 650f), new Vector2(330f, 660f));
            CraftingParts(gui);

            TextInput input = Main.AddComponent<TextInput>();
            input.m_panel = Panel("TextInput", Main.transform, new Vector2(960f, 540f), new Vector2(600f, 200f)).gameObject;
            input.m_inputField = Panel("InputField", input.m_panel.transform, Vector2.zero, new Vector2(500f, 40f)).gameObject.AddComponent<TMPro.TMP_InputField>();
            input.m_panel.SetActive(false);

            GameObject slot = Panel("HotkeyElement", Prefabs.transform, Vector2.zero, new Vector2(64f, 64f)).gameObject;
            Panel("amount", slot.transform, new Vector2(0f, -20f), new Vector2(60f, 20f)).gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            Panel("HotKeyBar", Main.transform, new Vector2(300f, 1000f), new Vector2(560f, 70f)).gameObject.AddComponent<HotkeyBar>().m_elementPrefab = slot;
            TextFont();
        }

        // The game's TextMeshPro font, loaded with the game, with its material.
        private static void TextFont()
        {
            TMPro.TMP_FontAsset font = ScriptableObject.CreateInstance<TMPro.TMP_FontAsset>();
            font.name = "AveriaSerifLibre-Bold SDF";
            font.material = new Material(new Shader("TextMeshPro/Distance Field")) { name = font.name + " Material" };
        }

        // The crafting panel's recipe list (one row a recipe, its name on it), its requirement rows, the craft button
        // and, in its top left corner, the repair button; the skills button on the player panel opens the skills dialog.
        private static void CraftingParts(InventoryGui gui)
        {
            RectTransform list = Panel("RecipeList", gui.m_crafting, new Vector2(0f, 40f), new Vector2(310f, 420f));
            gui.m_recipeListRoot = Panel("Content", list, new Vector2(0f, 195f), new Vector2(300f, 30f));
            RectTransform row = Panel("RecipeElement", Prefabs.transform, Vector2.zero, new Vector2(300f, 28f));
            row.gameObject.AddComponent<UnityEngine.UI.Button>();
            Panel("name", row, Vector2.zero, new Vector2(280f, 24f)).gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            gui.m_recipeElementPrefab = row.gameObject;
            gui.m_recipeRequirementList = new GameObject[4];
            for (int i = 0; i < 4; i++)
            {
                RectTransform req = Panel("res" + i, gui.m_crafting, new Vector2(-120f + 80f * i, -215f), new Vector2(70f, 70f));
                Panel("res_amount", req, new Vector2(0f, -25f), new Vector2(70f, 20f)).gameObject.AddComponent<TMPro.TextMeshProUGUI>();
                gui.m_recipeRequirementList[i] = req.gameObject;
            }
            gui.m_craftButton = Button("Craft", gui.m_crafting, new Vector2(0f, -280f), new Vector2(200f, 50f), "$inventory_craftbutton", gui.OnCraftPressed);
            gui.m_repairPanel = Panel("RepairPanel", gui.m_crafting, new Vector2(-125f, 290f), new Vector2(60f, 60f));
            gui.m_repairPanel.gameObject.AddComponent<UnityEngine.UI.Image>();
            gui.m_repairButton = Button("RepairButton", gui.m_repairPanel, Vector2.zero, new Vector2(50f, 50f), "", gui.OnRepairPressed);
            gui.m_skillsDialog = Panel("SkillsDialog", Main.transform, new Vector2(960f, 540f), new Vector2(600f, 700f)).gameObject;
            gui.m_skillsDialog.AddComponent<SkillsDialog>();
            gui.m_skillsDialog.SetActive(false);
            Button("Skills", gui.m_player, new Vector2(290f, 0f), new Vector2(80f, 40f), "$skills_button", gui.OnOpenSkills);
        }

        // A button with its image and label, running this step when pressed.
        private static UnityEngine.UI.Button Button(string name, Transform parent, Vector2 at, Vector2 size, string text, UnityEngine.Events.UnityAction pressed)
        {
            RectTransform rt = Panel(name, parent, at, size);
            UnityEngine.UI.Button button = rt.gameObject.AddComponent<UnityEngine.UI.Button>();
            button.image = rt.gameObject.AddComponent<UnityEngine.UI.Image>();
            button.onClick.AddPersistentListener(pressed);
            if (text.Length > 0) Panel("Text", rt, Vector2.zero, size).gameObject.AddComponent<TMPro.TextMeshProUGUI>().text = text;
            return button;
        }

        // The hammer's pieces (the repair tool, then the chest, the ward, the sign, the fire pit and the portal) and the
        // build menu: its window 'bar/SelectionWindow' with the view that holds one 64x64 button a piece and the chosen
        // piece's description above it, shut until the build menu button opens it in build mode.
        private static void BuildMenu(GameObject hammer, List<GameObject> prefabs)
        {
            PieceTable table = hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            GameObject repair = new GameObject("Repair");
            repair.transform.SetParent(Prefabs.transform);
            Piece tool = repair.AddComponent<Piece>();
            tool.m_name = "$piece_repair";
            tool.m_repairPiece = true;
            table.m_pieces.Add(repair);
            table.m_pieces.Add(prefabs.Find(p => p.name == "piece_chest_wood"));
            table.m_pieces.Add(prefabs.Find(p => p.name == "guard_stone"));
            table.m_pieces.Add(prefabs.Find(p => p.name == "sign"));
            table.m_pieces.Add(prefabs.Find(p => p.name == "fire_pit"));
            // The portal, of ten wood.
            GameObject portal = prefabs.Find(p => p.name == "portal_wood");
            portal.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = prefabs.Find(p => p.name == "Wood").GetComponent<ItemDrop>(), m_amount = 10 } };
            table.m_pieces.Add(portal);

            RectTransform root = Panel("BuildHud", Main.transform, new Vector2(960f, 540f), new Vector2(1920f, 1080f));
            RectTransform window = Panel("SelectionWindow", Panel("bar", root, new Vector2(0f, 150f), new Vector2(760f, 460f)), Vector2.zero, new Vector2(700f, 420f));
            BuildUi ui = root.gameObject.AddComponent<BuildUi>();
            ui.m_pieceView = Panel("Pieces", window, new Vector2(0f, -20f), new Vector2(660f, 360f));
            Main.GetComponent<Hud>().m_pieceDescription = Panel("Description", window, new Vector2(0f, 173f), new Vector2(660f, 26f)).gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            RectTransform button = Panel("BuildUiPieceButton", Prefabs.transform, Vector2.zero, new Vector2(64f, 64f));
            button.anchorMin = button.anchorMax = button.pivot = new Vector2(0f, 1f);
            button.gameObject.AddComponent<BuildUiPieceButton>();
            ui.m_pieceButtonPrefab = button.gameObject;
            Main.GetComponent<Hud>().m_buildUi = ui;
            root.gameObject.SetActive(false);
        }

        // A window part at this offset from its parent's centre.
        private static RectTransform Panel(string name, Transform parent, Vector2 at, Vector2 size)
        {
            RectTransform rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            rt.sizeDelta = size;
            rt.anchoredPosition = at;
            return rt;
        }

        // The Armor or Weight panel: its picture, icon and text, straddling the player panel's right edge.
        private static TMPro.TMP_Text SidePanel(string name, RectTransform player, float y)
        {
            RectTransform panel = Panel(name, player, new Vector2(345f, y), new Vector2(80f, 80f));
            panel.gameObject.AddComponent<UnityEngine.UI.Image>();
            Panel("icon", panel, new Vector2(0f, 10f), new Vector2(40f, 40f)).gameObject.AddComponent<UnityEngine.UI.Image>();
            return Panel("text", panel, new Vector2(0f, -25f), new Vector2(70f, 24f)).gameObject.AddComponent<TMPro.TextMeshProUGUI>();
        }

        // Runs one line as the game's console does.
        public static void Command(string line)
        {
            if (global::Console.instance != null) global::Console.instance.TryRunCommand(line);
        }

        // A mouse click on what shows this text: a window's button (by the label on it), or a control of the panels
        // drawn each frame, in the first frame that draws it (within a second, for a window that is opening).
        public static void Press(string text)
        {
            for (int i = 0; i < 50; i++)
            {
                foreach (UnityEngine.UI.Button button in UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsSortMode.None))
                {
                    TMPro.TMP_Text label = button.GetComponentInChildren<TMPro.TMP_Text>();
                    if (button.gameObject.activeInHierarchy && label != null && label.text == text) { button.onClick.Invoke(); return; }
                }
                GuiLog.Press(text);
                Frames(1);
                if (!GuiLog.Waiting(text)) return;
            }
        }

        // The mouse moved by DX DY for a frame: the look turns (degrees, right and up).
        public static void Look(float x, float y)
        {
            ZInput.m_mouseDelta = new Vector2(x, y);
            try { Frames(1); }
            finally { ZInput.m_mouseDelta = Vector2.zero; }
        }

        // The mouse wheel turned this many notches (up; negative down) for a frame: the game's wheel axis, and a scroll
        // event for the panel at the pointer (IMGUI counts three lines a notch, down positive).
        public static void Wheel(float notches)
        {
            ZInput.m_mouseScrollWheel = notches * 0.1f;
            GuiLog.Queue(new Event { type = EventType.ScrollWheel, delta = new Vector2(0f, -3f * notches), mousePosition = new Vector2(ZInput.pointerPosition.x, Screen.height - ZInput.pointerPosition.y) });
            try { Frames(1); }
            finally { ZInput.m_mouseScrollWheel = 0f; }
        }

        // Mouse0 held on X1 Y1 while the pointer moves to X2 Y2 over ten frames, then let go.
        public static void Drag(Vector2 from, Vector2 to)
        {
            ZInput.pointerPosition = from;
            Frames(1);
            for (int i = 0; i <= 10; i++)
            {
                ZInput.pointerPosition = Vector2.Lerp(from, to, i / 10f);
                Input.PressKey(KeyCode.Mouse0);
                Frames(1);
            }
            Frames(1);
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) EngineLoop.Step();
        }

        public static GameObject Item(string name, string token, int stack, float weight)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(Prefabs.transform);
            go.AddComponent<ZNetView>();
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = token;
            drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            drop.m_itemData.m_shared.m_maxStackSize = stack;
            drop.m_itemData.m_shared.m_weight = weight;
            drop.m_itemData.m_shared.m_icons = new[] { Blank() };
            drop.m_itemData.m_dropPrefab = go;
            // A drop lies in the world as a body on the item layer, as the game's item prefabs do.
            go.AddComponent<Rigidbody>();
            go.AddComponent<SphereCollider>();
            go.layer = LayerMask.NameToLayer("item");
            return go;
        }

        private static GameObject Chest()
        {
            GameObject go = new GameObject("piece_chest_wood");
            go.transform.SetParent(Prefabs.transform);
            go.AddComponent<ZNetView>();
            go.AddComponent<Piece>().m_name = "$piece_chestwood";
            Container c = go.AddComponent<Container>();
            c.m_name = "$piece_chestwood";
            c.m_width = 5;
            c.m_height = 2;
            go.AddComponent<WearNTear>().m_supports = false;
            // Its model: a box 1.6 wide, 0.9 high and 0.9 deep standing on the ground.
            GameObject model = new GameObject("model");
            model.transform.SetParent(go.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = Box(new Vector3(1.6f, 0.9f, 0.9f));
            model.AddComponent<MeshRenderer>();
            // Its body, which the hammer aims at (repair, remove).
            BoxCollider body = model.AddComponent<BoxCollider>();
            body.size = new Vector3(1.6f, 0.9f, 0.9f);
            body.center = new Vector3(0f, 0.45f, 0f);
            return go;
        }

        // A box mesh of this size standing on its origin: eight corners, two triangles a side.
        private static Mesh Box(Vector3 size)
        {
            Mesh mesh = new Mesh();
            Vector3[] corners = new Vector3[8];
            for (int i = 0; i < 8; i++) corners[i] = new Vector3(((i & 1) - 0.5f) * size.x, ((i >> 1) & 1) * size.y, ((i >> 2) - 0.5f) * size.z);
            mesh.vertices = corners;
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            return mesh;
        }

        private static GameObject Creature(string name, string token, bool humanoid = false)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(Prefabs.transform);
            go.AddComponent<ZNetView>();
            (humanoid ? go.AddComponent<Humanoid>() : go.AddComponent<Character>()).m_name = token;
            go.AddComponent<MonsterAI>();
            // Its body, which shots and hits strike.
            go.AddComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
            return go;
        }

        // A blank placeholder for art the host does not have (item icons).
        private static Sprite Blank()
        {
            return Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 100f);
        }

        // The hammer with its piece table, the game's build menu for pieces.
        private static GameObject Hammer()
        {
            GameObject go = Item("Hammer", "$item_hammer", 1, 2f);
            GameObject table = new GameObject("_HammerPieceTable");
            table.transform.SetParent(Prefabs.transform);
            ItemDrop.ItemData.SharedData shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            shared.m_buildPieces = table.AddComponent<PieceTable>();
            // It wears as it builds, and is mended at a workbench.
            shared.m_useDurability = true;
            return go;
        }

        // The game's pieces that the plug-in copies: a black marble column and a Dvergr demister (mist post), a stone
        // pillar (Ultimate Stone).
        private static List<GameObject> BuildSources()
        {
            GameObject lamp = Piece("dverger_demister", "$piece_demister");
            ParticleSystemForceField field = lamp.AddComponent<ParticleSystemForceField>();
            field.endRange = 20f;
            lamp.AddComponent<Demister>().m_forceField = field;
            return new List<GameObject> { Piece("blackmarble_column_1", "$piece_blackmarble_column"), lamp, Piece("stone_pillar", "$piece_stonepillar") };
        }

        // Things the player uses by looking at them and pressing Use, their parts on the side facing the spawner: a bed, a
        // workbench, a boat with its physics body and helm, an armor stand with two slots (right and left hand), an
        // obliterator with its lever and a cartography table with its read and write switches, a ward and a sign; a
        // portal, stepped into.
        private static List<GameObject> Usables()
        {
            GameObject bed = Piece("bed", "$piece_bed");
            bed.AddComponent<Bed>();
            GameObject bench = Piece("piece_workbench", "$piece_workbench");
            bench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
            GameObject karve = Piece("Karve", "$ship_karve");
            karve.AddComponent<Rigidbody>().mass = 1000f;
            karve.AddComponent<Ship>();
            Part("helm", karve, new Vector3(0f, 0f, -1f)).AddComponent<ShipControlls>();
            // Its hull on the vehicles' layer, down to the water; a ship is not removed with the hammer.
            karve.layer = LayerMask.NameToLayer("vehicle");
            BoxCollider hull = karve.AddComponent<BoxCollider>();
            hull.size = new Vector3(2f, 3f, 3f);
            hull.center = new Vector3(0f, -0.5f, 0f);
            karve.GetComponent<Piece>().m_canBeRemoved = false;
            // Its hold: a container beside the helm, kept by the ship's network object.
            Container hold = Part("hold", karve, new Vector3(1.2f, 0f, 0.5f)).AddComponent<Container>();
            hold.m_name = "$ship_karve";
            hold.m_width = 4;
            hold.m_height = 2;
            hold.m_rootObjectOverride = karve;
            GameObject stand = Piece("ArmorStand", "$piece_armorstand");
            ArmorStand slots = stand.AddComponent<ArmorStand>();
            for (int i = 0; i < 2; i++)
                slots.m_slots.Add(new ArmorStand.ArmorStandSlot { m_switch = Part("slot" + i, stand, new Vector3(i - 0.5f, 0f, -0.5f)).AddComponent<Switch>(), m_slot = i == 0 ? VisSlot.HandRight : VisSlot.HandLeft });
            GameObject burner = Piece("incinerator", "$piece_incinerator");
            burner.AddComponent<Container>().m_name = "$piece_incinerator";
            burner.AddComponent<Incinerator>();
            Part("lever", burner, new Vector3(0f, 0f, -1f)).AddComponent<Switch>();
            GameObject table = Piece("piece_cartographytable", "$piece_cartographytable");
            MapTable map = table.AddComponent<MapTable>();
            map.m_readSwitch = Part("read", table, new Vector3(-0.5f, 0f, -0.5f)).AddComponent<Switch>();
            map.m_writeSwitch = Part("write", table, new Vector3(0.5f, 0f, -0.5f)).AddComponent<Switch>();
            GameObject portal = Piece("portal_wood", "$piece_portal");
            portal.AddComponent<TeleportWorld>();
            // Its frame, which the hammer aims at.
            BoxCollider frame = portal.AddComponent<BoxCollider>();
            frame.size = new Vector3(3f, 3f, 0.5f);
            frame.center = new Vector3(0f, 1.5f, 0f);
            // A ward and a sign with its text.
            GameObject ward = Piece("guard_stone", "$piece_guardstone");
            ward.AddComponent<PrivateArea>().m_name = "$piece_guardstone";
            GameObject sign = Piece("sign", "$piece_sign");
            sign.AddComponent<Sign>().m_textWidget = Part("Text", sign, new Vector3(0f, 0f, -0.05f)).AddComponent<TMPro.TextMeshProUGUI>();
            return new List<GameObject> { bed, bench, karve, stand, burner, table, portal, ward, sign };
        }

        // A charcoal kiln turning wood into coal (added to the items, with a club and a torch), a station the plug-in fills
        // from chests; a fire pit; a cooking station.
        private static List<GameObject> Workshop(List<GameObject> items)
        {
            GameObject coal = Item("Coal", "$item_coal", 50, 2f), club = Item("Club", "$item_club", 1, 2f);
            club.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            GameObject torch = Item("Torch", "$item_torch", 1, 1f);
            torch.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Torch;
            items.AddRange(new[] { coal, club, torch });
            GameObject kiln = Piece("charcoal_kiln", "$piece_charcoalkiln");
            Smelter smelter = kiln.AddComponent<Smelter>();
            smelter.m_name = "$piece_charcoalkiln";
            smelter.m_maxOre = 25;
            smelter.m_maxFuel = 0;
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = items[0].GetComponent<ItemDrop>(), m_to = coal.GetComponent<ItemDrop>() });
            smelter.m_addOreSwitch = Part("add_ore", kiln, new Vector3(0f, 0f, -1f)).AddComponent<Switch>();
            smelter.m_outputPoint = Part("output", kiln, new Vector3(1f, 0f, -1f)).transform;
            // A fire pit the hammer builds from five stone and two wood, burning wood.
            GameObject pit = Piece("fire_pit", "$piece_firepit");
            pit.GetComponent<Piece>().m_resources = new[]
            {
                new Piece.Requirement { m_resItem = items[1].GetComponent<ItemDrop>(), m_amount = 5 },
                new Piece.Requirement { m_resItem = items[0].GetComponent<ItemDrop>(), m_amount = 2 }
            };
            Fireplace fire = pit.AddComponent<Fireplace>();
            fire.m_name = "$piece_firepit";
            fire.m_fuelItem = items[0].GetComponent<ItemDrop>();
            fire.m_startFuel = 0f;
            fire.m_secPerFuel = 60f;
            // Its flames hold its heat area (5 m, a trigger on the layer that raycasts pass), there while it burns.
            fire.m_enabledObject = Part("_enabled", pit, Vector3.zero);
            fire.m_enabledObject.SetActive(false);
            fire.m_enabledObject.layer = LayerMask.NameToLayer("Ignore Raycast");
            SphereCollider heat = fire.m_enabledObject.AddComponent<SphereCollider>();
            heat.radius = 5f;
            heat.isTrigger = true;
            fire.m_enabledObject.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat;
            // A cooking station: raw meat on its slot turns to cooked meat over a fire.
            GameObject cooked = Item("CookedMeat", "$item_meat_cooked", 20, 0.5f), grill = Piece("piece_cookingstation", "$piece_cookingstation");
            items.Add(cooked);
            CookingStation station = grill.AddComponent<CookingStation>();
            station.m_name = "$piece_cookingstation";
            station.m_slots = new[] { Part("slot0", grill, new Vector3(0f, 0.5f, 0f)).transform };
            station.m_conversion.Add(new CookingStation.ItemConversion { m_from = items.Find(i => i.name == "RawMeat").GetComponent<ItemDrop>(), m_to = cooked.GetComponent<ItemDrop>() });
            return new List<GameObject> { coal, club, torch, kiln, pit, cooked, grill };
        }

        // A club of five wood, crafted by hand (no station): one recipe in the crafting panel's list.
        private static Recipe ClubRecipe(List<GameObject> items)
        {
            GameObject club = items.Find(i => i.name == "Club");
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_Club";
            recipe.m_item = club.GetComponent<ItemDrop>();
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = items[0].GetComponent<ItemDrop>(), m_amount = 5 } };
            return recipe;
        }

        // A hammer of three wood and two stone, by hand: the list's second row.
        private static Recipe HammerRecipe(List<GameObject> items)
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_Hammer";
            recipe.m_item = items[4].GetComponent<ItemDrop>();
            recipe.m_resources = new[]
            {
                new Piece.Requirement { m_resItem = items[0].GetComponent<ItemDrop>(), m_amount = 3 },
                new Piece.Requirement { m_resItem = items[1].GetComponent<ItemDrop>(), m_amount = 2 }
            };
            return recipe;
        }

        private static GameObject Part(string name, GameObject parent, Vector3 at)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = at;
            return go;
        }

        private static GameObject Piece(string name, string token)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(Prefabs.transform);
            go.AddComponent<ZNetView>();
            go.AddComponent<Piece>().m_name = token;
            go.AddComponent<WearNTear>();
            return go;
        }

        // One definition a skill, with the description key the skills window shows.
        private static void SkillDefs(Skills skills)
        {
            foreach (Skills.SkillType type in Enum.GetValues(typeof(Skills.SkillType)))
            {
                if (type == Skills.SkillType.None || type == Skills.SkillType.All) continue;
                skills.m_skills.Add(new Skills.SkillDef { m_skill = type, m_description = "$skill_" + type.ToString().ToLowerInvariant() + "_description" });
            }
        }

        // The windows and HUD parts the game's scene holds that the plug-in reads: the status-effect list, the food
        // slots and the guardian power texts of the HUD, the enemy plates with their star rows, the pause menu's save
        // button, the large map's image, the chat's world text, the camera.
        private static void SceneParts()
        {
            Hud hud = Main.GetComponent<Hud>();
            hud.m_statusEffectListRoot = Rect("StatusEffects", Main.transform);
            hud.m_statusEffectTemplate = Rect("StatusEffect", Prefabs.transform);
            Text("Name", hud.m_statusEffectTemplate);
            Text("TimeText", hud.m_statusEffectTemplate);
            hud.m_gpName = Text("GuardianPowerName", Main.transform);
            hud.m_gpCooldown = Text("GuardianPowerCooldown", Main.transform);
            hud.m_foodBarRoot = Rect("FoodBar", Main.transform);
            hud.m_foodIcons = new UnityEngine.UI.Image[3];
            hud.m_foodTime = new TMPro.TMP_Text[3];
            for (int i = 0; i < 3; i++)
            {
                RectTransform slot = Rect("food" + i, hud.m_foodBarRoot);
                slot.sizeDelta = new Vector2(40f, 40f);
                hud.m_foodIcons[i] = Rect("foodicon", slot).gameObject.AddComponent<UnityEngine.UI.Image>();
                hud.m_foodTime[i] = Text("foodtime", slot);
            }

            // One weather, clear, in every biome, cold at night: the player gets the Cold status effect.
            EnvMan env = Main.GetComponent<EnvMan>();
            EnvSetup clear = new EnvSetup { m_name = "Clear", m_isColdAtNight = true, m_fogDensityDay = 0.002f, m_fogDensityNight = 0.002f };
            foreach (string name in new[] { "Cold", "Freezing" })
            {
                StatusEffect se = ScriptableObject.CreateInstance<StatusEffect>();
                se.name = name;
                se.m_name = "$se_" + name.ToLowerInvariant() + "_name";
                Main.GetComponent<ObjectDB>().m_StatusEffects.Add(se);
            }
            env.m_environments.Add(clear);
            foreach (Heightmap.Biome biome in Enum.GetValues(typeof(Heightmap.Biome)))
                env.m_biomes.Add(new BiomeSector { Biome = biome, m_environments = { new EnvEntry { m_environment = "Clear", m_env = clear } } });

            EnemyHud enemies = Main.GetComponent<EnemyHud>();
            enemies.m_baseHud = Plate("BaseHud");
            enemies.m_baseHudBoss = Plate("BaseHudBoss");

            Menu menu = Main.GetComponent<Menu>();
            menu.m_root = Rect("Menu", Main.transform).gameObject;
            menu.m_root.SetActive(false);
            RectTransform save = Rect("save", Rect("MenuEntries", menu.m_root.transform));
            menu.m_saveButton = save.gameObject.AddComponent<UnityEngine.UI.Button>();
            Text("Text", save).text = "$menu_save";
            // Its logout button (the game asks to confirm first).
            Button("logout", save.parent, new Vector2(0f, -50f), new Vector2(200f, 40f), "$menu_logout", () => { Menu.instance.Hide(); Game.instance.Logout(); });

            Minimap map = Main.GetComponent<Minimap>();
            map.m_largeRoot = Rect("large", Main.transform).gameObject;
            map.m_largeRoot.SetActive(false);
            RectTransform image = Rect("map", map.m_largeRoot.transform);
            image.sizeDelta = new Vector2(800f, 800f);
            image.position = new Vector3(960f, 540f, 0f);
            map.m_mapImageLarge = image.gameObject.AddComponent<UnityEngine.UI.RawImage>();
            // The small map in the top right corner.
            RectTransform small = Rect("small", Main.transform);
            small.sizeDelta = new Vector2(260f, 260f);
            small.position = new Vector3(1780f, 930f, 0f);
            map.m_smallRoot = small.gameObject;
            RectTransform smallImage = Rect("map", small);
            smallImage.sizeDelta = new Vector2(250f, 250f);
            map.m_mapImageSmall = smallImage.gameObject.AddComponent<UnityEngine.UI.RawImage>();

            Chat chat = Main.GetComponent<Chat>();
            chat.m_worldTextBase = Rect("WorldText", Prefabs.transform).gameObject;
            Text("Text", chat.m_worldTextBase.transform);

            GameObject camera = new GameObject("_GameCamera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            camera.AddComponent<GameCamera>();
        }

        // An enemy plate: its health bars (slow, fast, a friend's fast) and number, and the game's star rows of level 2
        // (one star) and level 3 (two).
        private static GameObject Plate(string name)
        {
            RectTransform plate = Rect(name, Prefabs.transform);
            RectTransform health = Rect("Health", plate);
            health.sizeDelta = new Vector2(100f, 8f);
            foreach (string bar in new[] { "health_slow", "health_fast", "health_fast_friendly" })
                Rect(bar, health).gameObject.AddComponent<GuiBar>();
            Text("HealthText", health);
            Rect("star", Rect("level_2", plate));
            RectTransform level3 = Rect("level_3", plate);
            for (int i = 0; i < 2; i++) Rect("star", level3).localPosition = new Vector3(-10f + 20f * i, 0f, 0f);
            return plate.gameObject;
        }

        private static RectTransform Rect(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        private static TMPro.TMP_Text Text(string name, Transform parent)
        {
            return Rect(name, parent).gameObject.AddComponent<TMPro.TextMeshProUGUI>();
        }
    }
}
