using System;
using System.Collections.Generic;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace UltimateQOL.Tests
{
    /// <summary>The crafting area: devices and stations fed from chests, crafting and building from chests, recipes,
    /// recycling and the item rules, each through the plug-in as the loader starts it.</summary>
    public sealed class CraftingTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<Action> _undo = new List<Action>();

        public CraftingTests()
        {
            Loaded.Ensure();
        }

        public void Dispose()
        {
            // Through the scene, so the object's ZDO goes too and the scene does not bring it back.
            foreach (GameObject go in _made) if (go != null) ZNetScene.instance.Destroy(go);
            HostSession.Frames(2);
            for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
            HostSession.Frames(2);
        }

        // Changes a setting the way the panel or the file does, and puts it back after the test.
        private void Set(Setting s, object value)
        {
            object old = s.Entry.BoxedValue;
            s.Entry.BoxedValue = value;
            _undo.Add(() => s.Entry.BoxedValue = old);
        }

        // An item prefab known to the object database and the scene.
        private static GameObject ItemPrefab(string name, string token, int stack = 50)
        {
            GameObject known = ObjectDB.instance.GetItemPrefab(name);
            if (known != null) return known;
            GameObject go = HostSession.Item(name, token, stack, 1f);
            ObjectDB.instance.m_items.Add(go);
            Register(go);
            return go;
        }

        private static void Register(GameObject prefab)
        {
            ZNetScene.instance.m_prefabs.Add(prefab);
            ZNetScene.instance.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }

        private static ItemDrop Drop(string name) { return ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>(); }

        // Places a prefab in the world as a player's build.
        private GameObject Place(GameObject prefab, Vector3 at)
        {
            GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            _made.Add(go);
            Piece piece = go.GetComponent<Piece>();
            if (piece != null) piece.SetCreator(Player.m_localPlayer.GetPlayerID());
            return go;
        }

        private Container Chest(Vector3 at, params (string name, int count)[] items)
        {
            Container c = Place(ZNetScene.instance.GetPrefab("piece_chest_wood"), at).GetComponent<Container>();
            foreach (var it in items) c.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(it.name), it.count);
            return c;
        }

        private static GameObject NewPrefab(string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(HostSession.Prefabs.transform);
            go.AddComponent<ZNetView>();
            go.AddComponent<Piece>().m_name = "$" + name;
            Register(go);
            return go;
        }


        private static DeviceDef Device(string id) { return Cfg.Devices.First(d => d.Id == id); }

        private GameObject FirePrefab()
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("fire_pit");
            if (prefab != null) return prefab;
            prefab = NewPrefab("fire_pit");
            Fireplace f = prefab.AddComponent<Fireplace>();
            f.m_fuelItem = Drop("Wood");
            f.m_startFuel = 0f;
            f.m_maxFuel = 10f;
            f.m_secPerFuel = 60f;
            return prefab;
        }

        // Job 1: a player's fire next to a chest is filled with the chest's wood; with infinite fuel it stays full.
        [Fact]
        public void Fire_IsFilledFromChest_AndKeptFullWithInfiniteFuel()
        {
            DeviceDef def = Device("Fires");
            Set(def.Enabled, true);
            Container chest = Chest(new Vector3(2f, 0f, 2f), ("Wood", 30));
            Fireplace fire = Place(FirePrefab(), new Vector3(0f, 0f, 2f)).GetComponent<Fireplace>();

            HostSession.Frames(40 * 60);
            Assert.True(fire.GetFuel() > 9f);
            Assert.Equal(20, chest.GetInventory().CountItems("$item_wood"));

            Set(def.InfiniteFuel, true);
            fire.SetFuel(2f);
            HostSession.Frames(5);
            Assert.True(fire.m_infiniteFuel);
            Assert.Equal(10f, fire.GetFuel());
            Assert.Equal(20, chest.GetInventory().CountItems("$item_wood"));

            // A cooking station over the fire at Speed 200 cooks meat in half the game's 10 s.
            Set(Device("Cooking").Speed, 200);
            CookingStation grill = Place(ZNetScene.instance.GetPrefab("piece_cookingstation"), new Vector3(0f, 0f, 2f)).GetComponent<CookingStation>();
            grill.GetComponent<ZNetView>().InvokeRPC("RPC_AddItem", "RawMeat");
            HostSession.Frames(6 * 50);
            Assert.True(grill.HaveDoneItem());
        }


        // Job 1 (hover): with the production time shown, a player's beehive tells on hover how long until the next honey.
        [Fact]
        public void Beehive_Hover_ShowsTimeToNextHoney()
        {
            Set(Device("Beehive").ShowTime, true);
            ItemPrefab("HoneyTest", "$item_honeytest");
            GameObject prefab = ZNetScene.instance.GetPrefab("beehive");
            if (prefab == null)
            {
                prefab = NewPrefab("beehive");
                Beehive b = prefab.AddComponent<Beehive>();
                b.m_name = "$piece_beehive";
                b.m_honeyItem = Drop("HoneyTest");
            }
            // The hive stands on meadows ground.
            GameObject ground = new GameObject("Heightmap");
            ground.transform.position = new Vector3(-20f, 0f, -20f);
            _made.Add(ground);
            ground.AddComponent<Heightmap>().m_biome = Heightmap.Biome.Meadows;
            Beehive hive = Place(prefab, new Vector3(-20f, 0f, -20f)).GetComponent<Beehive>();
            HostSession.Frames(1);

            string hover = hive.GetHoverText();

            Assert.StartsWith("$piece_beehive", hover);
            Assert.Contains("\n<color=#FFB81A>", hover);
            Assert.Contains("20m 00s", hover);
        }

        // Job 3: the statistics command prints the scheduler's report on the console.
        [Fact]
        public void StatsCommand_PrintsTheSchedulerReport()
        {
            Set(Device("Fires").Enabled, true);
            Place(FirePrefab(), new Vector3(0f, 0f, -3f));
            HostSession.Frames(5);
            int before = global::Console.instance.m_chatBuffer.Count;

            HostSession.Command(Plugin.StatsCommand);

            List<string> lines = global::Console.instance.m_chatBuffer.Skip(before).ToList();
            Assert.Contains(lines, l => l.StartsWith("Devices: ") && l.Contains("(automation on: ") && !l.StartsWith("Devices: 0 "));
            Assert.Contains(lines, l => l.StartsWith("Scheduler: budget "));
        }


        private static Recipe NewRecipe(string item, string token, params (string name, int amount)[] resources)
        {
            GameObject prefab = ItemPrefab(item, token, 1);
            Recipe r = ScriptableObject.CreateInstance<Recipe>();
            r.name = "Recipe_" + item;
            r.m_item = prefab.GetComponent<ItemDrop>();
            r.m_resources = resources.Select(x => new Piece.Requirement { m_resItem = Drop(x.name), m_amount = x.amount }).ToArray();
            return r;
        }

        private void Give(string name, int count)
        {
            Inventory inv = Player.m_localPlayer.GetInventory();
            inv.RemoveItem(ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.m_shared.m_name, 9999);
            if (count > 0) inv.AddItem(ObjectDB.instance.GetItemPrefab(name), count);
            _undo.Add(() => inv.RemoveItem(ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.m_shared.m_name, 9999));
        }

        private static int Carried(string token) { return Player.m_localPlayer.GetInventory().CountItems(token); }

        // Opens the inventory with the recipe listed first in its crafting panel (above the world's club) and presses
        // the recipe's row.
        private InventoryGui Choose(Recipe recipe)
        {
            InventoryGui gui = InventoryGui.instance;
            ObjectDB.instance.m_recipes.Insert(0, recipe);
            _undo.Add(() => { gui.Hide(); ObjectDB.instance.m_recipes.Remove(recipe); });
            gui.Show(null);
            HostSession.Press(Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name));
            return gui;
        }

        // Job 4: a craft the own inventory can't pay is paid from the inventory first, then from the chest in range.
        [Fact]
        public void Craft_TakesMissingMaterialsFromNearbyChest()
        {
            Set(Cfg.CraftFromContainers, true);
            Recipe recipe = NewRecipe("AxeTest", "$item_axetest", ("Stone", 5), ("Wood", 3));
            Give("Stone", 2);
            Give("Wood", 3);
            Give("AxeTest", 0);
            Container chest = Chest(new Vector3(4f, 0f, 0f), ("Stone", 10));
            InventoryGui gui = Choose(recipe);
            HostSession.Frames(1);
            // The requirement rows count the chest's stone with the carried.
            Assert.Equal("<color=#FFFFFF>12/5</color>", gui.m_recipeRequirementList[0].transform.Find("res_amount").GetComponent<TMPro.TMP_Text>().text);

            gui.m_craftButton.onClick.Invoke();
            HostSession.Frames(3 * 60);

            Assert.Equal(1, Carried("$item_axetest"));
            Assert.Equal(0, Carried("$item_stone"));
            Assert.Equal(0, Carried("$item_wood"));
            Assert.Equal(7, chest.GetInventory().CountItems("$item_stone"));
        }

        // Job 4: a piece placed with the attack button is paid from the inventory first, then from the chest in range.
        [Fact]
        public void Build_TakesMissingMaterialsFromNearbyChest()
        {
            Set(Cfg.BuildFromContainers, true);
            Give("Wood", 1);
            Container chest = Chest(new Vector3(-4f, 0f, 0f), ("Wood", 10));
            Piece wall = (ZNetScene.instance.GetPrefab("piece_buildtest") ?? NewPrefab("piece_buildtest")).GetComponent<Piece>();
            wall.m_resources = new[] { new Piece.Requirement { m_resItem = Drop("Wood"), m_amount = 5 } };
            using (Loaded.Building(wall))
            {
                HostSession.Frames(3 * 60);
                Loaded.Place();
            }

            GameObject built = Assert.Single(Piece.s_allPieces, p => p.name == "piece_buildtest(Clone)").gameObject;
            _made.Add(built);
            Assert.Equal(0, Carried("$item_wood"));
            Assert.Equal(6, chest.GetInventory().CountItems("$item_wood"));
        }

        // Job 5: right-clicking a piece in the build menu pulls its materials from the chests in range.
        [Fact]
        public void BuildMenuRightClick_PullsThePiecesMaterialsFromChests()
        {
            Set(Cfg.BuildPullMaterials, true);
            Give("Wood", 0);
            Give("Stone", 0);
            Container chest = Chest(new Vector3(-4f, 0f, 0f), ("Wood", 10));
            Piece wall = NewPrefab("piece_walltest").GetComponent<Piece>();
            wall.m_resources = new[] { new Piece.Requirement { m_resItem = Drop("Wood"), m_amount = 4 }, new Piece.Requirement { m_resItem = Drop("Stone"), m_amount = 2 } };
            // The build menu open, the pointer on the wall's button, the right mouse button; the menu stays open.
            using (Loaded.Building(wall))
            {
                Loaded.PointAtPiece(0);
                Input.PressKey(KeyCode.Mouse1);
                HostSession.Frames(1);
                Assert.True(Hud.IsPieceSelectionVisible());
            }

            Assert.Equal(4, Carried("$item_wood"));
            Assert.Equal(6, chest.GetInventory().CountItems("$item_wood"));
            Assert.Equal(0, Carried("$item_stone"));
        }


        // Job 6: the wheel over the CRAFT button chooses how many to craft, capped by the materials; the craft makes them all.
        [Fact]
        public void CraftQuantity_WheelOverCraftButton_ChoosesCount_CappedByMaterials()
        {
            Set(Cfg.CraftQuantity, true);
            Recipe recipe = NewRecipe("ArrowTest", "$item_arrowtest", ("Wood", 2));
            Give("Wood", 14);
            Give("ArrowTest", 0);
            InventoryGui gui = Choose(recipe);
            HostSession.Frames(2);

            // The pointer rests on the button; three turns of the wheel ask for 4, the wood is enough for 7.
            ZInput.pointerPosition = gui.m_craftButton.transform.position;
            for (int i = 0; i < 3; i++) HostSession.Wheel(1f);
            HostSession.Frames(1);
            Assert.Equal(4, gui.m_multiCraftAmount);

            // Ten more turns stop at what the wood pays for.
            for (int i = 0; i < 10; i++) HostSession.Wheel(1f);
            HostSession.Frames(1);
            Assert.Equal(7, gui.m_multiCraftAmount);

            ZInput.pointerPosition = new Vector3(-1000f, -1000f, 0f);
            gui.m_craftButton.onClick.Invoke();
            HostSession.Frames(3 * 60);
            Assert.Equal(7, Carried("$item_arrowtest"));
            Assert.Equal(0, Carried("$item_wood"));
        }


        // Opens the inventory and puts the pointer over the cell of the player's grid that shows the slot at.
        private void PointAt(Vector2i at)
        {
            InventoryGui gui = InventoryGui.instance;
            gui.Show(null);
            _undo.Add(() => { gui.Hide(); ZInput.pointerPosition = Vector3.zero; });
            HostSession.Frames(1);
            InventoryElement cell = gui.m_playerGrid.m_elements.First(e => e.m_pos.x == at.x && e.m_pos.y == at.y);
            Vector3[] corners = new Vector3[4];
            cell.GetElementRectTransform().GetWorldCorners(corners);
            ZInput.pointerPosition = (corners[0] + corners[2]) * 0.5f;
        }

        // Job 9: the recycle key over an item removes it and gives back half of its recipe's cost, with a centre message;
        // so does dropping a dragged item on the trash slot.
        [Fact]
        public void RecycleKey_OverItem_RemovesIt_AndReturnsHalfTheRecipe()
        {
            Set(Cfg.RecycleEnabled, true);
            Recipe recipe = NewRecipe("KnifeTest", "$item_knifetest", ("Stone", 5), ("Wood", 2));
            ObjectDB.instance.m_recipes.Add(recipe);
            _undo.Add(() => ObjectDB.instance.m_recipes.Remove(recipe));
            Give("Stone", 0);
            Give("Wood", 0);
            Give("KnifeTest", 0);
            Inventory inv = Player.m_localPlayer.GetInventory();
            inv.AddItem(ObjectDB.instance.GetItemPrefab("KnifeTest"), 1);
            PointAt(inv.GetAllItems().First(i => i.m_shared.m_name == "$item_knifetest").m_gridPos);
            int shown = MessageHud.instance.m_shown.Count;
            HostSession.Frames(1);

            Input.PressKey(KeyCode.Delete);
            HostSession.Frames(1);

            Assert.Equal(0, Carried("$item_knifetest"));
            Assert.Equal(2, Carried("$item_stone"));
            Assert.Equal(1, Carried("$item_wood"));
            Assert.True(MessageHud.instance.m_shown.Count > shown);

            // A knife picked up and dropped on the trash slot beside the armour panel goes the same way, and the drag ends.
            InventoryGui gui = InventoryGui.instance;
            inv.AddItem(ObjectDB.instance.GetItemPrefab("KnifeTest"), 1);
            ItemDrop.ItemData knife = inv.GetAllItems().First(i => i.m_shared.m_name == "$item_knifetest");
            Loaded.ClickCell(gui.m_playerGrid, knife.m_gridPos, KeyCode.Mouse0);
            Assert.True(QolUi.ScreenRect(gui.m_player.Find("UQ_Trash"), out Rect trash));
            ZInput.pointerPosition = new Vector3(trash.xMax - 4f, Screen.height - trash.center.y, 0f);
            HostSession.Frames(1);
            Input.PressKey(KeyCode.Mouse0);
            HostSession.Frames(1);

            Assert.Equal(0, Carried("$item_knifetest"));
            Assert.Equal(4, Carried("$item_stone"));
            Assert.Null(gui.m_dragItem);
        }


        // Job 10: the admin's recipe and build-cost lists change the recipes and pieces; unknown names are listed as
        // problems; emptying the lists puts the game's values back.
        [Fact]
        public void RecipeAndBuildCostChanges_AreApplied_ThenRestored()
        {
            Recipe recipe = NewRecipe("ClubTest", "$item_clubtest", ("Wood", 4));
            ObjectDB.instance.m_recipes.Add(recipe);
            _undo.Add(() => ObjectDB.instance.m_recipes.Remove(recipe));
            Piece wall = (ZNetScene.instance.GetPrefab("piece_walltest") ?? NewPrefab("piece_walltest")).GetComponent<Piece>();
            Piece.Requirement[] wallCost = { new Piece.Requirement { m_resItem = Drop("Wood"), m_amount = 4 } };
            wall.m_resources = wallCost;

            Set(Cfg.RecipeChanges, "Recipe_ClubTest|1|-|2|3|Stone:2:1:0;Recipe_Nothing|1||||");
            Set(Cfg.BuildCostChanges, "piece_walltest|||||Resin:6");
            HostSession.Frames(1);

            Assert.Equal(3, recipe.m_amount);
            Assert.Equal(2, recipe.m_minStationLevel);
            Piece.Requirement req = Assert.Single(recipe.m_resources);
            Assert.Equal("$item_stone", req.m_resItem.m_itemData.m_shared.m_name);
            Assert.Equal(new[] { 2, 1 }, new[] { req.m_amount, req.m_amountPerLevel });
            Assert.False(req.m_recover);
            Assert.Equal("$item_resin", Assert.Single(wall.m_resources).m_resItem.m_itemData.m_shared.m_name);
            Assert.Contains("Recipe_Nothing", RecipeEdits.Problems);

            Cfg.RecipeChanges.Entry.BoxedValue = "";
            Cfg.BuildCostChanges.Entry.BoxedValue = "";
            HostSession.Frames(1);

            Assert.Equal(1, recipe.m_amount);
            Assert.Equal(1, recipe.m_minStationLevel);
            Assert.Equal("$item_wood", Assert.Single(recipe.m_resources).m_resItem.m_itemData.m_shared.m_name);
            Assert.Same(wallCost[0].m_resItem, Assert.Single(wall.m_resources).m_resItem);
            Assert.Empty(RecipeEdits.Problems);
        }

        // Job 11: the item list changes an item's shared data (a weight, a stack size, a yes/no) and
        // puts the game's values back when the entry is removed; an edited stack size holds beside the stack size setting.
        [Fact]
        public void ItemChanges_ChangeSharedItemData_ThenRestore()
        {
            Set(Cfg.MmOn, true);
            ItemDrop.ItemData.SharedData stone = Drop("Stone").m_itemData.m_shared, wood = Drop("Wood").m_itemData.m_shared;
            float weight = stone.m_weight;
            int stack = stone.m_maxStackSize, woodStack = wood.m_maxStackSize;
            bool teleport = stone.m_teleportable;

            Set(Cfg.ItemChanges, "Stone|wt=5.5,stk=120,tp=0,nope=3");
            // The materials' stack size setting, changed meanwhile, scales the other items and leaves the edited one.
            Set(Cfg.StackMaterials, 200);
            HostSession.Frames(3 * 60);
            Assert.Equal(5.5f, stone.m_weight);
            Assert.Equal(120, stone.m_maxStackSize);
            Assert.False(stone.m_teleportable);
            Assert.Equal(2 * woodStack, wood.m_maxStackSize);

            // Without the edit, the setting's stack size comes back.
            Cfg.ItemChanges.Entry.BoxedValue = "";
            HostSession.Frames(3 * 60);
            Assert.Equal(weight, stone.m_weight);
            Assert.Equal(2 * stack, stone.m_maxStackSize);
            Assert.Equal(teleport, stone.m_teleportable);
            // The game's stacks again for later tests.
            Cfg.StackMaterials.Entry.BoxedValue = 100;
            HostSession.Frames(3 * 60);
        }


        // Job 12: the materials' stack size setting raises their stack size; a saved stack above the size is kept
        // when the inventory is loaded.
        [Fact]
        public void StackSizes_RaiseMaterialStacks_AndKeepOversizedSavedStacks()
        {
            ItemDrop.ItemData.SharedData stone = Drop("Stone").m_itemData.m_shared;
            Set(Cfg.StackMaterials, 300);
            HostSession.Frames(3 * 60);
            Assert.Equal(150, stone.m_maxStackSize);

            Inventory saved = new Inventory("saved", null, 4, 2);
            saved.AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 140);
            ZPackage pkg = new ZPackage();
            saved.Save(pkg);
            Cfg.StackMaterials.Entry.BoxedValue = 100;
            HostSession.Frames(3 * 60);
            Assert.Equal(50, stone.m_maxStackSize);

            Inventory loaded = new Inventory("loaded", null, 4, 2);
            loaded.Load(new ZPackage(pkg.GetArray()));
            Assert.Equal(140, Assert.Single(loaded.GetAllItems()).m_stack);
        }


        // Job 15: a workbench that needs a roof opens in the open air once the no-roof rule is on.
        [Fact]
        public void StationNoRoof_LetsAWorkbenchOpenWithoutARoof()
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("piece_workbenchtest") ?? NewPrefab("piece_workbenchtest");
            CraftingStation sp = prefab.GetComponent<CraftingStation>() ?? prefab.AddComponent<CraftingStation>();
            sp.m_name = "$piece_workbench";
            sp.m_craftRequireRoof = true;
            CraftingStation bench = Place(prefab, new Vector3(20f, 0f, 20f)).GetComponent<CraftingStation>();
            _undo.Add(() => InventoryGui.instance.Hide());
            Loaded.MovePlayer(new Vector3(20f, 0f, 18f));

            Loaded.Use(bench);
            Assert.False(InventoryGui.IsVisible());

            Set(Cfg.StationNoRoof, true);
            Loaded.Use(bench);
            Assert.True(InventoryGui.IsVisible());
            // The station keeps needing a roof for everything else.
            Assert.True(bench.m_craftRequireRoof);
        }

        // Job 15: a station upgrade built beyond the game's reach of its station and close to another is refused; the
        // reach and spacing settings let the same one be built.
        [Fact]
        public void StationUpgrade_ReachAndSpacingSettingsLetAFarAndCloseOneBeBuilt()
        {
            GameObject bench = ZNetScene.instance.GetPrefab("piece_workbenchtest") ?? NewPrefab("piece_workbenchtest");
            CraftingStation station = bench.GetComponent<CraftingStation>() ?? bench.AddComponent<CraftingStation>();
            station.m_name = "$piece_workbench";
            GameObject block = ZNetScene.instance.GetPrefab("piece_chopblocktest") ?? NewPrefab("piece_chopblocktest");
            Piece upgrade = block.GetComponent<Piece>();
            upgrade.m_spaceRequirement = 2f;
            (block.GetComponent<StationExtension>() ?? block.AddComponent<StationExtension>()).m_craftingStation = station;
            // The next upgrade goes 2 m ahead of the player: 7 m from the bench, 1 m from the other upgrade.
            Place(bench, new Vector3(0f, 0f, 9f));
            Place(block, new Vector3(0f, 0f, 3f));
            HostSession.Frames(1);
            int Built() => Piece.s_allPieces.Count(p => p.name == "piece_chopblocktest(Clone)");

            using (Loaded.Building(upgrade)) Loaded.Place();
            Assert.Equal(1, Built());
            Set(Cfg.StationReach, 200);
            using (Loaded.Building(upgrade)) Loaded.Place();
            Assert.Equal(1, Built());

            Set(Cfg.StationSpacingOn, true);
            Set(Cfg.StationSpacing, 5);
            using (Loaded.Building(upgrade)) Loaded.Place();
            _made.AddRange(Piece.s_allPieces.Where(p => p.name == "piece_chopblocktest(Clone)").Select(p => p.gameObject));
            Assert.Equal(2, Built());
        }

        private Door CryptDoor()
        {
            ItemPrefab("CryptKey", "$item_cryptkey", 1);
            GameObject prefab = ZNetScene.instance.GetPrefab("crypt_door_test");
            if (prefab == null)
            {
                prefab = NewPrefab("crypt_door_test");
                Door d = prefab.AddComponent<Door>();
                d.m_keyItem = Drop("CryptKey");
                d.m_checkGuardStone = false;
            }
            Loaded.MovePlayer(new Vector3(0f, 0f, 23f));
            return Place(prefab, new Vector3(0f, 0f, 25f)).GetComponent<Door>();
        }

        // Job 18: opening a crypt door with the key uses one key up.
        [Fact]
        public void CryptDoor_OpenedWithTheKey_UsesOneKey()
        {
            Set(Cfg.ConsumeSwampKey, true);
            Door door = CryptDoor();
            Give("CryptKey", 2);

            Loaded.Use(door);

            Assert.Equal(1, Carried("$item_cryptkey"));
            Assert.NotEqual(0, door.GetState());
        }

        // Without a key the door stays shut with the game's one need-key message; a held press takes nothing, nor
        // does a press inside another's ward, which the game answers without opening.
        [Fact]
        public void CryptDoor_WithoutKeyHeldOrWarded_TakesNothing()
        {
            Set(Cfg.ConsumeSwampKey, true);
            Door door = CryptDoor();
            Give("CryptKey", 0);
            List<string> shown = MessageHud.instance.m_shown;
            int before = shown.Count;
            Loaded.Use(door);
            Assert.Equal(0, door.GetState());
            Assert.Single(shown.Skip(before));

            Give("CryptKey", 1);
            door.Interact(Player.m_localPlayer, true, false);
            Assert.Equal(1, Carried("$item_cryptkey"));

            GameObject wardPrefab = ZNetScene.instance.GetPrefab("guard_stone_crypt_test") ?? NewPrefab("guard_stone_crypt_test");
            if (wardPrefab.GetComponent<PrivateArea>() == null) wardPrefab.AddComponent<PrivateArea>();
            GameObject ward = Place(wardPrefab, door.transform.position);
            ward.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID() + 1);
            ward.GetComponent<PrivateArea>().SetEnabled(true);
            door.m_checkGuardStone = true;
            Loaded.Use(door);
            Assert.Equal(0, door.GetState());
            Assert.Equal(1, Carried("$item_cryptkey"));
        }


        // Job 17: recipes learnt together (picking up their one material teaches all three) show one grouped unlock toast
        // instead of one each.
        [Fact]
        public void RecipesLearntTogether_ShowOneGroupedToast()
        {
            Set(Cfg.GroupUnlocks, true);
            GameObject material = ItemPrefab("LearnMat", "$item_learnmat");
            Recipe[] learnt = { NewRecipe("ToastA", "$item_toasta", ("LearnMat", 1)), NewRecipe("ToastB", "$item_toastb", ("LearnMat", 2)), NewRecipe("ToastC", "$item_toastc", ("LearnMat", 3)) };
            Player player = Player.m_localPlayer;
            ObjectDB.instance.m_recipes.AddRange(learnt);
            Give("LearnMat", 0);
            _undo.Add(() =>
            {
                foreach (Recipe r in learnt) { ObjectDB.instance.m_recipes.Remove(r); player.m_knownRecipes.Remove(r.m_item.m_itemData.m_shared.m_name); }
                player.m_knownMaterial.Remove("$item_learnmat");
            });
            List<string> shown = MessageHud.instance.m_shown;
            int before = shown.Count;

            Loaded.Use(Place(material, player.transform.position + player.transform.forward * 1.5f).GetComponent<ItemDrop>());
            HostSession.Frames(2 * 60);

            string toast = Assert.Single(shown.Skip(before), m => m.Contains("$item_toast"));
            Assert.StartsWith("New recipes (by hand): 3", toast);
            foreach (Recipe r in learnt) Assert.Contains(r.m_item.m_itemData.m_shared.m_name, toast);
        }


        // Job 13: with Megingjord levels on, the belt gets levels and an upgrade recipe at the forge, and a level 3
        // belt worn adds two steps of carry weight.
        [Fact]
        public void Megingjord_GetsUpgradeRecipe_AndCarryWeightPerLevel()
        {
            GameObject beltPrefab = ItemPrefab("BeltStrength", "$item_beltstrength", 1);
            ItemDrop.ItemData.SharedData belt = beltPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            belt.m_maxQuality = 1;
            GameObject forge = ZNetScene.instance.GetPrefab("forge") ?? NewPrefab("forge");
            if (forge.GetComponent<CraftingStation>() == null) forge.AddComponent<CraftingStation>().m_name = "$piece_forge";
            Set(Cfg.MegCost, "Stone:3,NoSuchItem:2");
            Set(Cfg.MegUpgrade, true);
            Player player = Player.m_localPlayer;
            float carry = player.GetMaxCarryWeight();
            HostSession.Frames(3 * 60);

            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item == beltPrefab.GetComponent<ItemDrop>());
            Assert.Same(forge.GetComponent<CraftingStation>(), recipe.m_craftingStation);
            Assert.Equal(4, belt.m_maxQuality);
            Piece.Requirement cost = Assert.Single(recipe.m_resources);
            Assert.Equal(3, cost.m_amountPerLevel);

            player.GetInventory().AddItem(beltPrefab, 1);
            ItemDrop.ItemData worn = player.GetInventory().GetAllItems().First(i => i.m_shared == belt);
            _undo.Add(() => player.GetInventory().RemoveItem(worn));
            worn.m_quality = 3;
            worn.m_equipped = true;
            HostSession.Frames(1);
            Assert.Equal(carry + 100f, player.GetMaxCarryWeight());

            // Switched off, the recipe goes and the belt has its own single level again.
            Cfg.MegUpgrade.Entry.BoxedValue = false;
            HostSession.Frames(3 * 60);
            Assert.DoesNotContain(recipe, ObjectDB.instance.m_recipes);
            Assert.Equal(1, belt.m_maxQuality);
        }




        // Job 14: with the mist post on, a network prefab built from the black marble column and the Dvergr demister
        // is registered and offered on the Hammer for 20 black marble and 10 wisps.
        [Fact]
        public void MistPost_IsRegisteredFromTheStart_AndOfferedOnTheHammer()
        {
            // Built from the world's own column and demister as soon as the world started, though still off.
            GameObject post = ZNetScene.instance.GetPrefab(DemisterPostSystem.PrefabName);
            Assert.NotNull(post);
            ItemPrefab("BlackMarble", "$item_blackmarble");
            ItemPrefab("Wisp", "$item_wisp");
            PieceTable table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Set(Cfg.DemisterPostEnabled, true);

            HostSession.Frames(3 * 60);

            Assert.Contains(post, table.m_pieces);
            Piece piece = post.GetComponent<Piece>();
            Assert.True(piece.m_enabled);
            Assert.Equal(new[] { "$item_blackmarble:20", "$item_wisp:10" },
                piece.m_resources.Select(r => r.m_resItem.m_itemData.m_shared.m_name + ":" + r.m_amount).ToArray());

            // Switched off, the Hammer no longer offers it.
            Cfg.DemisterPostEnabled.Entry.BoxedValue = false;
            HostSession.Frames(3 * 60);
            Assert.DoesNotContain(post, table.m_pieces);
        }

        // Job 14: a placed post's mist radius is the setting's share of the demister's, following its changes; at 0
        // the lamp is off.
        [Fact]
        public void MistPost_RadiusFollowsTheRangeSetting()
        {
            Set(Cfg.DemisterPostRange, 150);
            HostSession.Frames(3 * 60);
            GameObject post = Place(ZNetScene.instance.GetPrefab(DemisterPostSystem.PrefabName), new Vector3(-30f, 0f, 30f));
            HostSession.Frames(2);
            Demister lamp = post.GetComponentInChildren<Demister>(true);
            Assert.Equal(30f, lamp.m_forceField.endRange);

            Cfg.DemisterPostRange.Entry.BoxedValue = 50;
            HostSession.Frames(3 * 60);
            Assert.Equal(10f, lamp.m_forceField.endRange);
            Assert.True(lamp.enabled);

            Cfg.DemisterPostRange.Entry.BoxedValue = 0;
            HostSession.Frames(3 * 60);
            Assert.False(lamp.enabled);
        }


        // Job 16: opening the inventory at a crafting station repairs the worn gear.
        [Fact]
        public void InventoryOpenedAtStation_RepairsWornGear()
        {
            Set(Cfg.RepairOnWorkbenchOpen, true);
            GameObject prefab = ItemPrefab("SwordTest", "$item_swordtest", 1);
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_useDurability = true;
            shared.m_maxDurability = 100f;
            shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            Give("SwordTest", 0);
            Player player = Player.m_localPlayer;
            player.GetInventory().AddItem(prefab, 1);
            player.GetInventory().AddItem(prefab, 1);
            List<ItemDrop.ItemData> swords = player.GetInventory().GetAllItems().Where(i => i.m_shared == shared).ToList();
            foreach (ItemDrop.ItemData sword in swords) sword.m_durability = 10f;
            GameObject benchPrefab = ZNetScene.instance.GetPrefab("piece_workbenchtest") ?? NewPrefab("piece_workbenchtest");
            CraftingStation sp = benchPrefab.GetComponent<CraftingStation>() ?? benchPrefab.AddComponent<CraftingStation>();
            sp.m_craftRequireRoof = false;
            CraftingStation bench = Place(benchPrefab, new Vector3(20f, 0f, -20f)).GetComponent<CraftingStation>();
            _undo.Add(() => InventoryGui.instance.Hide());
            Loaded.MovePlayer(new Vector3(20f, 0f, -22f));

            // Used, the bench opens the inventory as the player's station until the window closes.
            Loaded.Use(bench);
            Assert.Same(bench, player.GetCurrentCraftingStation());
            HostSession.Frames(5);

            Assert.All(swords, sw => Assert.Equal(100f, sw.m_durability));
            InventoryGui.instance.Hide();
            Assert.Null(player.GetCurrentCraftingStation());
        }

        // Job 3: pressing E on a smelter's ore slot with no ore on hand feeds one from a nearby chest.
        [Fact]
        public void Smelter_UseWithoutOreFeedsOneFromANearbyChest()
        {
            ItemPrefab("CopperOre", "$item_copperore");
            ItemPrefab("Copper", "$item_copper");
            Set(Cfg.StationFromContainers, true);
            GameObject prefab = ZNetScene.instance.GetPrefab("smelter_pull");
            if (prefab == null)
            {
                prefab = NewPrefab("smelter_pull");
                GameObject slot = new GameObject("add_ore");
                slot.transform.SetParent(prefab.transform);
                Smelter sp = prefab.AddComponent<Smelter>();
                sp.m_addOreSwitch = slot.AddComponent<Switch>();
                sp.m_conversion = new List<Smelter.ItemConversion> { new Smelter.ItemConversion { m_from = Drop("CopperOre"), m_to = Drop("Copper") } };
            }
            Container chest = Chest(new Vector3(3f, 0f, 4f), ("CopperOre", 5));
            Smelter s = Place(prefab, new Vector3(0f, 0f, 4f)).GetComponent<Smelter>();
            HostSession.Frames(2);

            Loaded.Use(s.m_addOreSwitch);
            Assert.Equal(1, s.GetQueueSize());
            Assert.Equal(4, chest.GetInventory().CountItems("$item_copperore"));
            Assert.Equal(0, Player.m_localPlayer.GetInventory().CountItems("$item_copperore"));
        }

        // ---- rules, branches and error paths the jobs rest on ----

        private Smelter SmelterWithChest(Vector3 at, out Container chest, int ore, int coal)
        {
            ItemPrefab("CopperOre", "$item_copperore");
            ItemPrefab("Copper", "$item_copper");
            ItemPrefab("Coal", "$item_coal");
            GameObject prefab = ZNetScene.instance.GetPrefab("smelter") ?? NewPrefab("smelter");
            Smelter sp = prefab.GetComponent<Smelter>() ?? prefab.AddComponent<Smelter>();
            sp.m_fuelItem = Drop("Coal");
            sp.m_conversion = new List<Smelter.ItemConversion> { new Smelter.ItemConversion { m_from = Drop("CopperOre"), m_to = Drop("Copper") } };
            sp.m_secPerProduct = 5f;
            chest = Chest(at + new Vector3(3f, 0f, 0f), ("CopperOre", ore), ("Coal", coal));
            return Place(prefab, at).GetComponent<Smelter>();
        }

        // With keep-one on, the station leaves one of each kind in the chest; with automation off it takes nothing.
        [Fact]
        public void Smelter_KeepOneLeavesOneInTheChest_AndOffTakesNothing()
        {
            Set(Station("Smelter").Enabled, true);
            Set(Cfg.CraftKeepOne, true);
            Container chest;
            Smelter s = SmelterWithChest(new Vector3(-30f, 0f, 0f), out chest, 4, 3);
            HostSession.Frames(3 * 60);
            Assert.Equal(3, s.GetQueueSize());
            Assert.Equal(1, chest.GetInventory().CountItems("$item_copperore"));
            Assert.Equal(1, chest.GetInventory().CountItems("$item_coal"));

            Station("Smelter").Enabled.Entry.BoxedValue = false;
            Container other;
            Smelter idle = SmelterWithChest(new Vector3(-30f, 0f, 30f), out other, 4, 3);
            HostSession.Frames(3 * 60);
            Assert.Equal(0, idle.GetQueueSize());
            Assert.Equal(4, other.GetInventory().CountItems("$item_copperore"));
        }

        // A fire no player built is left alone by the automation.
        [Fact]
        public void Fire_NotBuiltByAPlayer_IsNotFilled()
        {
            Set(Device("Fires").Enabled, true);
            Container chest = Chest(new Vector3(32f, 0f, 2f), ("Wood", 30));
            GameObject wild = UnityEngine.Object.Instantiate(FirePrefab(), new Vector3(30f, 0f, 2f), Quaternion.identity);
            _made.Add(wild);
            HostSession.Frames(40 * 60);
            Assert.Equal(0f, wild.GetComponent<Fireplace>().GetFuel());
            Assert.Equal(30, chest.GetInventory().CountItems("$item_wood"));
        }

        // Without crafting from containers the chest is not counted and the craft does not happen.
        [Fact]
        public void Craft_WithoutTheSetting_IgnoresTheChest()
        {
            Set(Cfg.CraftFromContainers, false);
            Recipe recipe = NewRecipe("AxeTest", "$item_axetest", ("Stone", 5));
            Give("Stone", 2);
            Give("AxeTest", 0);
            Container chest = Chest(new Vector3(4f, 0f, -6f), ("Stone", 10));
            Choose(recipe).m_craftButton.onClick.Invoke();
            HostSession.Frames(3 * 60);
            Assert.Equal(0, Carried("$item_axetest"));
            Assert.Equal(2, Carried("$item_stone"));
            Assert.Equal(10, chest.GetInventory().CountItems("$item_stone"));
        }

        // Edit lines are clamped (level 10, amount 9999, a requirement at least 1) and a line with too few fields is
        // dropped whole.
        [Fact]
        public void RecipeChanges_AreClamped_AndShortLinesDropped()
        {
            Recipe recipe = NewRecipe("ClubTest2", "$item_clubtest2", ("Wood", 4));
            ObjectDB.instance.m_recipes.Add(recipe);
            _undo.Add(() => ObjectDB.instance.m_recipes.Remove(recipe));
            Set(Cfg.RecipeChanges, "Recipe_ClubTest2|1||99|20000|Stone:0;Recipe_ClubTest2|0|");
            HostSession.Frames(1);
            Assert.True(recipe.m_enabled);
            Assert.Equal(10, recipe.m_minStationLevel);
            Assert.Equal(9999, recipe.m_amount);
            Assert.Equal(1, Assert.Single(recipe.m_resources).m_amount);
        }

        // Quest items are refused by the recycle key: the item stays and nothing is given.
        [Fact]
        public void RecycleKey_RefusesQuestItems()
        {
            Set(Cfg.RecycleEnabled, true);
            GameObject prefab = ItemPrefab("QuestTest", "$item_questtest", 1);
            prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_questItem = true;
            Give("QuestTest", 1);
            Inventory inv = Player.m_localPlayer.GetInventory();
            PointAt(inv.GetAllItems().First(i => i.m_shared.m_name == "$item_questtest").m_gridPos);
            int shown = MessageHud.instance.m_shown.Count;
            HostSession.Frames(1);

            Input.PressKey(KeyCode.Delete);
            HostSession.Frames(1);

            Assert.Equal(1, Carried("$item_questtest"));
            Assert.Contains(MessageHud.instance.m_shown.Skip(shown), m => m.Contains(Translation.T("rcu_cant")));
        }

        private static StationDef Station(string id) { return Cfg.Stations.First(s => s.Id == id); }

        // Job 2: a smelter next to a chest takes ore and fuel from it when its queue is low, and the product goes back in.
        [Fact]
        public void Smelter_TakesOreAndFuelFromChest_AndStoresItsProduct()
        {
            ItemPrefab("CopperOre", "$item_copperore");
            ItemPrefab("Copper", "$item_copper");
            ItemPrefab("Coal", "$item_coal");
            StationDef def = Station("Smelter");
            Set(def.Enabled, true);
            Set(def.StoreOutput, true);

            GameObject prefab = ZNetScene.instance.GetPrefab("smelter") ?? NewPrefab("smelter");
            Smelter sp = prefab.GetComponent<Smelter>() ?? prefab.AddComponent<Smelter>();
            sp.m_fuelItem = Drop("Coal");
            sp.m_conversion = new List<Smelter.ItemConversion> { new Smelter.ItemConversion { m_from = Drop("CopperOre"), m_to = Drop("Copper") } };
            sp.m_secPerProduct = 5f;
            Container chest = Chest(new Vector3(3f, 0f, 0f), ("CopperOre", 20), ("Coal", 30));
            Smelter s = Place(prefab, new Vector3(0f, 0f, 0f)).GetComponent<Smelter>();

            // The station's update runs every second; ore and fuel come in at once, the queue fills to the game's 10.
            HostSession.Frames(3 * 60);
            Assert.Equal(10, s.GetQueueSize());
            Assert.Equal(10, chest.GetInventory().CountItems("$item_copperore"));
            Assert.Equal(20, chest.GetInventory().CountItems("$item_coal"));
            Assert.Equal(10f, s.GetFuel());

            // Products are stored in the chest instead of dropped.
            HostSession.Frames(12 * 60);
            Assert.True(chest.GetInventory().CountItems("$item_copper") >= 1, "q=" + s.GetQueueSize() + " fuel=" + s.GetFuel() + " bake=" + s.GetBakeTimer() + " spp=" + s.m_secPerProduct + " drops=" + UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Length + " chests=" + string.Join(",", UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Select(c => c.transform.position + ":" + c.GetInventory().NrOfItems() + ":" + c.GetInventory().CountItems("$item_copper"))) + " player=" + Player.m_localPlayer.GetInventory().CountItems("$item_copper"));
        }
    }
}
