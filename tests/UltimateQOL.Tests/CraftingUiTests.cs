using System;
using System.Collections.Generic;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace UltimateQOL.Tests
{
    /// <summary>The drawn crafting and build-menu helpers: the recipe search box, the recipe type tabs and the comfort
    /// assistant, driven through the IMGUI stand-in (typing, pressing, clicking) with the plug-in as the loader starts it.</summary>
    public sealed class CraftingUiTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<Action> _undo = new List<Action>();

        public CraftingUiTests()
        {
            Loaded.Ensure();
        }

        public void Dispose()
        {
            for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
            foreach (GameObject go in _made) if (go != null) UnityEngine.Object.Destroy(go);
            HostSession.Frames(2);
        }

        // Changes a setting the way the panel or the file does, and puts it back after the test.
        private void Set(Setting s, object value)
        {
            object old = s.Entry.BoxedValue;
            s.Entry.BoxedValue = value;
            _undo.Add(() => s.Entry.BoxedValue = old);
        }

        // A recipe for an item prefab of its own (not registered: the lists below are handed to the game's method).
        private Recipe NewRecipe(string item, string description, ItemDrop.ItemData.ItemType type, params string[] resources)
        {
            GameObject prefab = HostSession.Item(item, "$item_" + item.ToLowerInvariant(), 1, 1f);
            _made.Add(prefab);
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_description = description;
            drop.m_itemData.m_shared.m_itemType = type;
            Recipe r = ScriptableObject.CreateInstance<Recipe>();
            r.name = "Recipe_" + item;
            r.m_item = drop;
            r.m_resources = resources.Select(n => new Piece.Requirement
            {
                m_resItem = ObjectDB.instance.GetItemPrefab(n).GetComponent<ItemDrop>(), m_amount = 1
            }).ToArray();
            return r;
        }

        // The inventory open on its craft tab, as the game opens it.
        private InventoryGui CraftPanel()
        {
            InventoryGui gui = InventoryGui.instance;
            gui.Show(null);
            _undo.Add(gui.Hide);
            return gui;
        }

        // What the game's recipe list keeps of these recipes, through the patched InventoryGui.UpdateRecipeList.
        private static List<Recipe> Listed(params Recipe[] recipes)
        {
            List<Recipe> list = new List<Recipe>(recipes);
            InventoryGui.instance.UpdateRecipeList(list);
            return list;
        }

        private static void Type(string text)
        {
            GuiLog.Type("rs_query", text);
            // One frame draws the field with the text, then the list is rebuilt once the query has settled (0.15 s).
            HostSession.Frames(12);
        }

        // ---- crafting job 7: the recipe search box ----

        [Fact]
        public void RecipeSearch_EveryTypedTermMustMatchNameDescriptionOrResources()
        {
            Set(Cfg.RecipeSearch, true);
            Recipe axe = NewRecipe("UqsAxe", "A sturdy bronze blade", ItemDrop.ItemData.ItemType.OneHandedWeapon, "Wood", "Stone");
            Recipe torch = NewRecipe("UqsTorch", "Lights the dark", ItemDrop.ItemData.ItemType.Torch, "Wood", "Resin");
            Recipe knife = NewRecipe("UqsKnife", "Cuts", ItemDrop.ItemData.ItemType.OneHandedWeapon, "Stone");
            CraftPanel();
            HostSession.Frames(1);
            Assert.Contains(GuiLog.Controls, c => c.Kind == "TextField");

            // "dark" only in the torch's description, "wood" in two recipes' resources: both terms must match.
            Type("DARK  wood");
            Assert.Equal(new[] { torch }, Listed(axe, torch, knife));

            // A name term and a resource term.
            Type("uqsknife stone");
            Assert.Equal(new[] { knife }, Listed(axe, torch, knife));

            // The clear button empties the box and the full list comes back.
            GuiLog.Press("x");
            HostSession.Frames(12);
            Assert.Equal(new[] { axe, torch, knife }, Listed(axe, torch, knife));
        }

        [Fact]
        public void RecipeSearch_BlankQueryOffSettingOrClosedPanelFilterNothing()
        {
            Set(Cfg.RecipeSearch, true);
            Recipe axe = NewRecipe("UqsAxe2", "Chops", ItemDrop.ItemData.ItemType.OneHandedWeapon, "Wood");
            Recipe knife = NewRecipe("UqsKnife2", "Cuts", ItemDrop.ItemData.ItemType.OneHandedWeapon, "Stone");
            InventoryGui gui = CraftPanel();
            HostSession.Frames(1);

            // Only spaces give no terms.
            Type("   ");
            Assert.Equal(new[] { axe, knife }, Listed(axe, knife));

            // A term nothing holds empties the list; the setting off keeps the game's list whole.
            Type("zqxjv");
            Assert.Empty(Listed(axe, knife));
            Set(Cfg.RecipeSearch, false);
            Assert.Equal(new[] { axe, knife }, Listed(axe, knife));
            Set(Cfg.RecipeSearch, true);
            Assert.Empty(Listed(axe, knife));

            // Closing the inventory drops the query, so the next open starts unfiltered.
            gui.Hide();
            HostSession.Frames(1);
            gui.Show(null);
            HostSession.Frames(1);
            Assert.Equal(new[] { axe, knife }, Listed(axe, knife));
        }

        // ---- crafting job 8: the recipe type tabs ----

        // The index in this frame's controls of the tab label drawn for a group (the icon sheet is not shipped, so
        // each tab shows its name's first letter).
        private static int TabLabel(string key)
        {
            string letter = Translation.T(key).Substring(0, 1);
            for (int i = GuiLog.Controls.Count - 1; i >= 0; i--)
                if (GuiLog.Controls[i].Kind == "Label" && GuiLog.Controls[i].Text == letter) return i;
            return -1;
        }

        private static void ClickTab(string key)
        {
            int i = TabLabel(key);
            Assert.True(i >= 0, "no tab drawn for " + key);
            GuiLog.Click(GuiLog.RectOf(i).center);
            HostSession.Frames(1);
            HostSession.Frames(1);
        }

        [Fact]
        public void RecipeTypeTabs_ShowTheStationsTypes_AndAClickedTabKeepsOnlyItsType()
        {
            Set(Cfg.RecipeTypeFilter, true);
            Set(Cfg.RecipeTypeButtons, false);
            Recipe sword = NewRecipe("UqtSword", "", ItemDrop.ItemData.ItemType.OneHandedWeapon, "Stone");
            Recipe bow = NewRecipe("UqtBow", "", ItemDrop.ItemData.ItemType.Bow, "Wood");
            Recipe stew = NewRecipe("UqtStew", "", ItemDrop.ItemData.ItemType.Consumable, "Resin");
            // The game's own rebuild (after a click) lists the object database's recipes.
            ObjectDB.instance.m_recipes.AddRange(new[] { sword, bow, stew });
            _undo.Add(() => ObjectDB.instance.m_recipes.RemoveAll(r => r == sword || r == bow || r == stew));
            CraftPanel();
            // The game builds the station's list, which the filter counts per type.
            Assert.Equal(3, Listed(sword, bow, stew).Count);
            HostSession.Frames(1);

            // Tabs: All and the types this list holds, none for the others.
            Assert.True(TabLabel("cat_all") >= 0);
            Assert.True(TabLabel("cat_weapon") >= 0);
            Assert.True(TabLabel("cat_food") >= 0);
            Assert.Equal(-1, TabLabel("cat_shield"));

            ClickTab("cat_weapon");
            Assert.Equal(new[] { sword, bow }, Listed(sword, bow, stew));

            // Clicking the picked tab again goes back to all.
            ClickTab("cat_weapon");
            Assert.Equal(new[] { sword, bow, stew }, Listed(sword, bow, stew));

            // A picked type the next station's list lacks falls back to all, so the list never goes empty by a stale tab.
            ClickTab("cat_food");
            Assert.Equal(new[] { stew }, Listed(sword, bow, stew));
            Assert.Equal(new[] { sword, bow }, Listed(sword, bow));
            Assert.Equal(new[] { sword, bow, stew }, Listed(sword, bow, stew));
        }

        // ---- player job 9: the comfort assistant ----

        [Fact]
        public void ComfortAssistant_HoveredComfortPieceInHammerMenu_ShowsTheComfortCard()
        {
            Set(Cfg.ComfortHelper, true);
            Player me = Player.m_localPlayer;

            // Comfort pieces the player knows, offered by the hammer in hand: a bench, and a chair of a group.
            Piece Prefab(string name, int comfort, Piece.ComfortGroup group)
            {
                GameObject go = new GameObject(name);
                go.transform.SetParent(HostSession.Prefabs.transform);
                _made.Add(go);
                Piece p = go.AddComponent<Piece>();
                p.m_name = "$piece_" + name;
                p.m_comfort = comfort;
                p.m_comfortGroup = group;
                return p;
            }
            Piece piece = Prefab("uqcbench", 2, Piece.ComfortGroup.None);
            Piece chair = Prefab("uqcchair", 1, Piece.ComfortGroup.Chair);
            GameObject tableGo = new GameObject("uqc_table");
            tableGo.transform.SetParent(HostSession.Prefabs.transform);
            _made.Add(tableGo);
            PieceTable table = tableGo.AddComponent<PieceTable>();
            table.m_pieces.Add(piece.gameObject);
            table.m_pieces.Add(chair.gameObject);
            GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
            if (hammer == null)
            {
                hammer = HostSession.Item("Hammer", "$item_hammer", 1, 2f);
                ObjectDB.instance.m_items.Add(hammer);
                GameObject added = hammer;
                _undo.Add(() => { ObjectDB.instance.m_items.Remove(added); UnityEngine.Object.Destroy(added); });
            }
            ItemDrop.ItemData.SharedData shared = hammer.GetComponent<ItemDrop>().m_itemData.m_shared;
            PieceTable oldTable = shared.m_buildPieces;
            shared.m_buildPieces = table;
            me.m_knownRecipes.Add(piece.m_name);
            me.m_knownRecipes.Add(chair.m_name);
            ItemDrop.ItemData held = hammer.GetComponent<ItemDrop>().m_itemData.Clone();
            held.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            me.GetInventory().AddItem(held);
            me.EquipItem(held);

            _undo.Add(() =>
            {
                me.UnequipItem(held);
                me.m_knownRecipes.Remove(piece.m_name);
                me.m_knownRecipes.Remove(chair.m_name);
                shared.m_buildPieces = oldTable;
            });
            // The build menu open, the pointer on the piece's card.
            Loaded.PointAtPiece(0);
            HostSession.Frames(15);

            // The card: the piece's comfort, and (no shelter here) what it needs to count; no gain chip on the menu.
            List<string> texts = GuiLog.Controls.Select(c => c.Text).ToList();
            Assert.Contains(Translation.T("ca_tip_title", 2), texts);
            Assert.Contains(Translation.T("ca_g_shelter"), texts);
            string now = Translation.T("ca_tip_now", 1, "\u0001").Split('\u0001')[0];
            Assert.Contains(texts, t => t != null && t.StartsWith(now, StringComparison.Ordinal));
            Assert.DoesNotContain("+2", texts);

            // Under a roof, by a built throne of the chair's group: the bench not built yet is a gain (its chip and
            // line, though its ghost stands before the player); the lesser chair is the same as the throne.
            GameObject roof = new GameObject("uqc_roof");
            _made.Add(roof);
            roof.transform.position = me.transform.position + new Vector3(0f, 3f, 0f);
            roof.AddComponent<BoxCollider>().size = new Vector3(4f, 0.2f, 4f);
            Piece throne = UnityEngine.Object.Instantiate(Prefab("uqcthrone", 2, Piece.ComfortGroup.Chair), me.transform.position + Vector3.right, Quaternion.identity);
            _made.Add(throne.gameObject);
            HostSession.Frames(15);
            texts = GuiLog.Controls.Select(c => c.Text).ToList();
            Assert.Contains("+2", texts);
            string gain = Translation.T("ca_g_gain", 2, "\u0001").Split('\u0001')[0];
            Assert.Contains(texts, t => t != null && t.StartsWith(gain, StringComparison.Ordinal));
            Loaded.PointAtPiece(1);
            HostSession.Frames(1);
            Assert.Contains(Translation.T("ca_g_same", GameAccess.Localize(throne.m_name), 2), GuiLog.Controls.Select(c => c.Text));

            // The personal opt-out hides it.
            Set(Cfg.PoComfort, true);
            HostSession.Frames(2);
            Assert.DoesNotContain(Translation.T("ca_tip_title", 2), GuiLog.Controls.Select(c => c.Text));
        }
    }
}
