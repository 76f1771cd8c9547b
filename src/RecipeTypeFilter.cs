/*
 * Narrows the crafting and upgrade recipe lists to one group and draws the group tabs as a column
 * beside the crafting panel, hiding the game's repair button and redrawing it at the top of that
 * column. Count takes the recipe list, picks the tab set for the current station through
 * UpdateMode and tallies each recipe's group into Known, and Matches then keeps only recipes of
 * the selected group. OnGui runs on every GUI event: it lays out the column from the repair
 * button's screen rect, borrows that button's sprites or clones its objects for the tab art, and
 * on a click changes the selection and re-runs the game's crafting panel update. All state is
 * static and shared, so the tallies from Count decide which tabs OnGui shows and what their
 * tooltips say.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Filters the crafting and upgrade lists by type. At cooking stations the tabs
    // switch to food, mead or preparation groups instead of item types.
    internal static class RecipeTypeFilter
    {
        // Looked up by name where used, so a signature change can't kill the whole patch.
        private static readonly MethodInfo UpdatePanel = GameAccess.FindMethod(typeof(InventoryGui), "UpdateCraftingPanel");

        // Group slots; the food, mead and prep tab sets share these numbers.
        private const int FoodHealth = 1;
        private const int FoodStamina = 2;
        private const int FoodEitr = 3;
        private const int FoodBalanced = 4;
        /// <summary>
        /// Balanced (food), resist (mead) and feast (prep) all use slot 4, and boost and bait both
        /// use slot 5; only one tab set is in use at a time, so a slot never means two things in
        /// one count.
        /// </summary>
        private const int FoodResist = 4;
        private const int FoodFeast = 4;
        private const int FoodBoost = 5;
        private const int FoodBait = 5;

        /// <summary>
        /// Built once at type initialisation, so it follows the category order as it stands when
        /// this class is first touched.
        /// </summary>
        private static readonly Group[] TypeGroups = MakeTypeGroups();

        // One tab per item category, in the category order.
        private static Group[] MakeTypeGroups()
        {
            // Entry i of the order is paired with the i-th key, and the tab's icon index is the
            // category's numeric value.
            ItemCategories.Cat[] order = ItemCategories.Order;
            string[] keys = { "cat_all", "cat_food", "cat_weapon", "cat_ammo", "cat_armor", "cat_shield", "cat_material", "cat_tool", "cat_misc" };
            Group[] g = new Group[order.Length];
            for (int i = 0; i < order.Length; i++) g[i] = new Group((int)order[i], keys[i]);
            return g;
        }
        /// <summary>
        /// The array index of each group is its slot: index 1 holds FoodHealth, index 4
        /// FoodBalanced, matching what FoodGroup returns.
        /// </summary>
        private static readonly Group[] FoodGroups =
        {
            new Group(0,     "cat_all"),
            new Group(10,    "rt_health"),
            new Group(11,    "rt_stamina"),
            new Group(12,    "rt_eitr"),
            new Group(13,    "rt_balanced"),
        };
        /// <summary>
        /// Slots 1 to 5 line up with what EffectGroup returns: eitr is 3, health 1, stamina 2,
        /// resist 4, any other effect 5.
        /// </summary>
        private static readonly Group[] MeadGroups =
        {
            new Group(0,     "cat_all"),
            new Group(15,    "rt_m_health"),
            new Group(16,    "rt_m_stamina"),
            new Group(17,    "rt_m_eitr"),
            new Group(18,    "rt_m_resist"),
            new Group(19,    "rt_m_effect"),
        };
        /// <summary>
        /// Prep slots 1 to 3 come from food values, slot 4 from a feast name and slot 5 from a bait
        /// name, as GroupOf decides.
        /// </summary>
        private static readonly Group[] PrepGroups =
        {
            new Group(0,     "cat_all"),
            new Group(10,    "rt_health"),
            new Group(11,    "rt_stamina"),
            new Group(12,    "rt_eitr"),
            new Group(20,    "rt_feast"),
            new Group(21,    "rt_bait"),
        };

        /// <summary>
        /// Set only by UpdateMode; a change of mode also clears the selection there.
        /// </summary>
        private static Mode _mode = Mode.Types;
        /// <summary>
        /// Picks the tab set for the current mode, with item types for any mode not listed.
        /// </summary>
        private static Group[] Groups
        {
            get
            {
                switch (_mode)
                {
                    case Mode.Food: return FoodGroups;
                    case Mode.Mead: return MeadGroups;
                    case Mode.Prep: return PrepGroups;
                    default: return TypeGroups;
                }
            }
        }

        /// <summary>
        /// Nine slots cap every tab set: a group slot outside 1 to 8 is counted only in the total
        /// and never gets its own tab.
        /// </summary>
        private static readonly int[] Known = new int[9]; // slot 0 = total
        /// <summary>
        /// Kept in range by Count, which falls back to 0 when the selected slot has no recipes
        /// left.
        /// </summary>
        private static int _sel;                          // group slot, 0 = all
        private static readonly List<int> Visible = new List<int>(9);
        /// <summary>
        /// A missing config entry counts as off.
        /// </summary>
        internal static bool On { get { return Cfg.RecipeTypeFilter != null && Cfg.RecipeTypeFilter.Value; } }
        internal static bool Active { get { return On && _sel != 0; } }

        /// <summary>
        /// Starts true so the repair slot can show before any station has been checked; UpdateMode
        /// sets it from RepairableAt on each station change.
        /// </summary>
        private static bool _repairHere = true; // the selected station can repair with it

        /// <summary>
        /// Every later step reads the item's shared data, so a recipe missing any link in that
        /// chain is left out of both the counts and the filtered list.
        /// </summary>
        private static bool Valid(Recipe r)
        {
            return r != null && r.m_item != null && r.m_item.m_itemData != null && r.m_item.m_itemData.m_shared != null;
        }

        internal static bool Matches(Recipe r)
        {
            if (!Valid(r)) return false;
            // With slot 0 selected every valid recipe passes, so the filter only narrows once a
            // tab is picked.
            if (_sel == 0) return true;
            return GroupOf(r) == _sel;
        }

        // Which group slot a recipe counts towards.
        private static int GroupOf(Recipe r)
        {
            // The result is a slot of the current tab set, or -1 for a recipe that belongs to no
            // group and so shows only under all.
            ItemDrop.ItemData.SharedData sd = r.m_item.m_itemData.m_shared;
            switch (_mode)
            {
                case Mode.Food: return FoodGroup(r.m_item, true);
                case Mode.Mead: return MeadGroup(r.m_item);
                case Mode.Prep:
                    // Bait and feasts by name; the rest only by their food values.
                    string n = ((UnityEngine.Object)r.m_item).name.ToLowerInvariant();
                    if (n.StartsWith("fishingbait", StringComparison.Ordinal)) return FoodBait;
                    if (n.StartsWith("feast", StringComparison.Ordinal)) return FoodFeast;
                    // The balanced group is not used here, so FoodGroup yields health, stamina,
                    // eitr or -1, and anything else goes to no group.
                    int f = FoodGroup(r.m_item, false);
                    if (f < FoodHealth || f > FoodEitr) return -1;
                    return f;
                // In item-type mode the slot is the category's numeric value, the same number used
                // as that tab's icon.
                default: return (int)ItemCategories.Of(sd.m_itemType);
            }
        }

        // Which food group an item counts towards. Health wins when it ties.
        private static int FoodGroup(ItemDrop item, bool balanced)
        {
            ItemDrop.ItemData.SharedData sd = item.m_itemData.m_shared;
            // Consumables with some food value are judged directly; anything else needs an entry
            // in the cooking table whose output is itself food.
            if (!IsFood(sd))
            {
                // An item that is not food itself is judged by what a cooking station
                // turns it into.
                ItemDrop cooked;
                if (!CooksInto().TryGetValue(item.name, out cooked) || cooked == null || !IsFood(cooked.m_itemData.m_shared)) return -1;
                sd = cooked.m_itemData.m_shared;
            }
            // Eitr beats everything; otherwise health and stamina are compared, and with balanced
            // allowed a gap within 15 percent of the larger value wins first. For example health
            // 50 and stamina 45 give a limit of 7.5 and a gap of 5, so balanced; 50 and 40 give a
            // gap of 10, so health.
            float h = sd.m_food, s = sd.m_foodStamina;
            if (sd.m_foodEitr > 0f) return FoodEitr;
            float max = Mathf.Max(h, s);
            if (balanced && Mathf.Abs(h - s) <= max * 0.15f) return FoodBalanced;
            return h >= s ? FoodHealth : FoodStamina;
        }

        private static bool IsFood(ItemDrop.ItemData.SharedData sd)
        {
            // Only consumables count, and at least one of the three food values must be above
            // zero.
            return sd.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                && (sd.m_food > 0f || sd.m_foodStamina > 0f || sd.m_foodEitr > 0f);
        }

        // The group a mead falls into by its status effect. An item without an effect
        // of its own is judged on what a fermenter turns it into. Results are cached
        // per name once the fermenter table is known.
        private static readonly Dictionary<string, int> MeadCache = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// An item is looked up in the fermenter table only when it has no consume effect of its
        /// own; otherwise its own effect decides.
        /// </summary>
        private static int MeadGroup(ItemDrop item)
        {
            string n = item.name;
            int g;
            if (MeadCache.TryGetValue(n, out g)) return g;
            ItemDrop src = item;
            ItemDrop cooked;
            if (item.m_itemData.m_shared.m_consumeStatusEffect == null && FermentsInto().TryGetValue(n, out cooked) && cooked != null) src = cooked;
            g = EffectGroup(src.m_itemData.m_shared.m_consumeStatusEffect);
            // Results are stored only once the fermenter table has been built, so an answer worked
            // out before the scene existed is computed again later; the store stops growing at 512
            // names.
            if (MeadCache.Count < 512 && _fermentsInto != null) MeadCache[n] = g;
            return g;
        }

        // Built once from the fermenter prefabs: input name to output item.
        private static Dictionary<string, ItemDrop> _fermentsInto;
        private static Dictionary<string, ItemDrop> FermentsInto()
        {
            // Once built, the same table is returned for the rest of the session.
            if (_fermentsInto != null) return _fermentsInto;
            // Without a scene an empty table is returned and nothing is kept, so the next call
            // tries to build it again.
            if (ZNetScene.instance == null) return new Dictionary<string, ItemDrop>();
            _fermentsInto = new Dictionary<string, ItemDrop>(StringComparer.Ordinal);
            try
            {
                // Every prefab with a Fermenter is scanned; for an input listed more than once the
                // first conversion found is the one kept.
                foreach (GameObject go in ZNetScene.instance.m_prefabs)
                {
                    Fermenter f = go != null ? go.GetComponent<Fermenter>() : null;
                    if (f == null || f.m_conversion == null) continue;
                    foreach (Fermenter.ItemConversion ic in f.m_conversion)
                    {
                        if (ic == null || ic.m_from == null || ic.m_to == null) continue;
                        if (!_fermentsInto.ContainsKey(ic.m_from.name)) _fermentsInto[ic.m_from.name] = ic.m_to;
                    }
                }
            }
            catch { }
            // An exception ends the scan, and whatever was collected up to then is returned and
            // kept.
            return _fermentsInto;
        }

        // Built once from the cooking station prefabs: input name to output item.
        private static Dictionary<string, ItemDrop> _cooksInto;
        private static Dictionary<string, ItemDrop> CooksInto()
        {
            // Built and kept the same way as the fermenter table: nothing is kept while the scene
            // is missing, and the first conversion per input name wins.
            if (_cooksInto != null) return _cooksInto;
            if (ZNetScene.instance == null) return new Dictionary<string, ItemDrop>();
            _cooksInto = new Dictionary<string, ItemDrop>(StringComparer.Ordinal);
            try
            {
                foreach (GameObject go in ZNetScene.instance.m_prefabs)
                {
                    CookingStation c = go != null ? go.GetComponent<CookingStation>() : null;
                    if (c == null || c.m_conversion == null) continue;
                    foreach (CookingStation.ItemConversion ic in c.m_conversion)
                    {
                        if (ic == null || ic.m_from == null || ic.m_to == null) continue;
                        // Keyed by the input prefab's name, which FoodGroup looks up through the
                        // item's name.
                        if (!_cooksInto.ContainsKey(ic.m_from.name)) _cooksInto[ic.m_from.name] = ic.m_to;
                    }
                }
            }
            catch { }
            return _cooksInto;
        }

        // No effect counts towards nothing; an effect that is not SE_Stats, or one
        // with no recognised stat, counts as a plain effect.
        private static int EffectGroup(StatusEffect se)
        {
            // The cast happens before the null check but gives null for a null effect, so the
            // order of the two tests does not change the result.
            SE_Stats s = se as SE_Stats;
            if (se == null) return -1;
            if (s == null) return FoodBoost;
            // The tests run in order eitr, health, stamina, resistances, so an effect raising both
            // eitr and health counts as eitr.
            if (s.m_eitrUpFront > 0f || s.m_eitrOverTime > 0f || s.m_eitrRegenMultiplier > 1f) return FoodEitr;
            if (s.m_healthUpFront > 0f || s.m_healthOverTime > 0f || s.m_healthRegenMultiplier > 1f) return FoodHealth;
            if (s.m_staminaUpFront > 0f || s.m_staminaOverTime > 0f || s.m_staminaRegenMultiplier > 1f) return FoodStamina;
            // Any damage modifier on a stats effect puts it in the resist group once no
            // regeneration stat matched.
            if (s.m_mods != null && s.m_mods.Count > 0) return FoodResist;
            return FoodBoost;
        }

        // Recounts every group and repairs the selection.
        internal static void Count(List<Recipe> recipes)
        {
            // The mode is refreshed first so the recipes are grouped with the tab set OnGui will
            // draw.
            UpdateMode();
            Array.Clear(Known, 0, Known.Length);
            for (int i = 0; i < recipes.Count; i++)
            {
                Recipe r = recipes[i];
                if (!Valid(r)) continue;
                int g = GroupOf(r);
                if (g > 0 && g < Known.Length) Known[g]++;
                // The total counts every valid recipe, including ones with no group, so the all
                // tab always matches the full list.
                Known[0]++;
            }
            // A selection whose group emptied out, or that lies outside the slots, falls back to
            // all.
            if (_sel != 0 && (_sel >= Known.Length || Known[_sel] == 0)) _sel = 0;
        }

        // Nothing to filter: off, panel hidden, an inventory dialog on top, or
        // neither the craft nor the upgrade tab open.
        private static bool PanelShown(out InventoryGui gui)
        {
            gui = InventoryGui.instance;
            // The filter does nothing while it is off, the inventory GUI is missing or hidden, or
            // its crafting panel is inactive.
            if (!On || gui == null || !InventoryGui.IsVisible()) return false;
            if (gui.m_crafting == null || !gui.m_crafting.gameObject.activeInHierarchy) return false;
            if (QolUi.InventoryDialog) return false;
            // A failure while asking which tab is open counts as neither tab.
            try { return gui.InCraftTab() || gui.InUpradeTab(); } catch { return false; }
        }

        private static void Refresh(InventoryGui gui)
        {
            if (gui == null || UpdatePanel == null) return;
            // The game's panel update is called by reflection with true so the list is rebuilt
            // under the new selection; a failure is only logged.
            try { GameAccess.Call(UpdatePanel, gui, true); }
            catch (Exception ex) { Plugin.Warn("Recipe type filter refresh: " + ex.Message); }
        }

        private static Component UiField(FieldInfo f, InventoryGui gui)
        {
            // A field that is missing, holds no Component, or fails to read gives null.
            try { return f != null && gui != null ? f.GetValue(gui) as Component : null; }
            catch { return null; }
        }

        // --- Repair icon ----------------------------------------------------

        // Whether any durable item is crafted or repaired at this station. When it
        // cannot be told, the answer is yes.
        private static bool RepairableAt(CraftingStation st)
        {
            // With no station to check the answer is yes; that answer is not stored.
            if (st == null) return true;
            string nm = st.m_name ?? "";
            bool answer;
            // Answers are stored by station name, so every station sharing a name shares one
            // answer; a null name is stored under the empty string.
            if (RepairCache.TryGetValue(nm, out answer)) return answer;
            answer = false;
            try
            {
                // Without the object database, or on an exception while scanning, the answer is
                // yes and nothing is stored, so the next call tries again.
                if (ObjectDB.instance == null) return true;
                foreach (Recipe r in ObjectDB.instance.m_recipes)
                {
                    if (r == null || r.m_item == null || r.m_item.m_itemData == null || r.m_item.m_itemData.m_shared == null) continue;
                    if (!r.m_item.m_itemData.m_shared.m_useDurability) continue;
                    // Only items that use durability count; the first recipe crafted or repaired
                    // at a station of this name settles the answer.
                    if ((r.m_craftingStation != null && r.m_craftingStation.m_name == nm)
                        || (r.m_repairStation != null && r.m_repairStation.m_name == nm)) { answer = true; break; }
                }
            }
            catch { return true; }
            RepairCache[nm] = answer;
            return answer;
        }

        private static readonly Dictionary<string, bool> RepairCache = new Dictionary<string, bool>(StringComparer.Ordinal);

        /// <summary>
        /// The canvas group type is resolved by name; when it cannot be found the alpha property
        /// stays null and SetRepairHidden does nothing, leaving the repair button visible.
        /// </summary>
        private static readonly Type CanvasGroupType = Type.GetType("UnityEngine.CanvasGroup, UnityEngine.UIModule");
        private static readonly PropertyInfo CanvasAlpha = CanvasGroupType != null ? CanvasGroupType.GetProperty("alpha") : null;
        private static readonly PropertyInfo CanvasRaycasts = CanvasGroupType != null ? CanvasGroupType.GetProperty("blocksRaycasts") : null;

        /// <summary>
        /// The game's own repair action, invoked when the redrawn repair slot is clicked.
        /// </summary>
        private static readonly MethodInfo RepairPressedM = GameAccess.FindMethod(typeof(InventoryGui), "OnRepairPressed");
        private static readonly List<Component> RepairGroups = new List<Component>(2);
        private static readonly FieldInfo RepairButtonF = AccessTools.Field(typeof(InventoryGui), "m_repairButton");
        private static readonly FieldInfo RepairGlowF = AccessTools.Field(typeof(InventoryGui), "m_repairButtonGlow");
        /// <summary>
        /// Starting well in the past keeps the click flash at zero until the first repair click.
        /// </summary>
        private static float _repairFlashAt = -10f;
        private static bool _repairHidden;
        /// <summary>
        /// The inventory GUI the borrowed button, glow, sprites and clones belong to; a different
        /// instance makes OnGui fetch them all again.
        /// </summary>
        private static InventoryGui _skinnedGui;
        private static Component _repairButton;
        private static Component _repairGlow;
        /// <summary>
        /// Whether the repair panel lies under the crafting panel, which decides when OnGui may
        /// give the button back while the panel is not shown.
        /// </summary>
        private static bool _repairInsideCrafting;

        // The tab art is borrowed from the repair button: its normal and disabled
        // sprites, and the repair panel's background for the backs.
        private static readonly Type SelectableT = AccessTools.TypeByName("UnityEngine.UI.Selectable");
        /// <summary>
        /// UI types and properties are reached by reflection, and each missing one leaves
        /// LoadTabSkin unable to borrow the sprites.
        /// </summary>
        private static readonly Type ImageT = AccessTools.TypeByName("UnityEngine.UI.Image");
        private static readonly PropertyInfo SelImage = SelectableT != null ? AccessTools.Property(SelectableT, "image") : null;
        private static readonly PropertyInfo SelState = SelectableT != null ? AccessTools.Property(SelectableT, "spriteState") : null;
        private static readonly PropertyInfo ImgSprite = ImageT != null ? AccessTools.Property(ImageT, "sprite") : null;
        private static Sprite _tabNormal, _tabActive, _tabBack;
        private static Rect _backRel;       // back panel inside the button, as fractions of it
        private static float _pxPerUnit = 1f;
        /// <summary>
        /// Cleared for each new inventory GUI, so the sprites are borrowed once per GUI instance.
        /// </summary>
        private static bool _tabSkinDone;

        private static readonly Color TabIcon = ItemCategories.Bone;
        private static readonly Color TabIconHover = ItemCategories.BoneHover;
        private static readonly Color TabIconOn = ItemCategories.GoldIcon;
        /// <summary>
        /// The same bone colour at 45 percent alpha marks the repair glyph while nothing can be
        /// repaired.
        /// </summary>
        private static readonly Color TabIconOff = new Color(ItemCategories.Bone.r, ItemCategories.Bone.g, ItemCategories.Bone.b, 0.45f);
        private static readonly Color TabWarm = new Color(1f, 0.85f, 0.66f, 1f);
        /// <summary>
        /// Clones of the repair panel (backs) and of the repair button (plates), one pair per row,
        /// built by EnsureCopies.
        /// </summary>
        private static readonly List<GameObject> Woods = new List<GameObject>(10);
        private static readonly List<GameObject> Plates = new List<GameObject>(10);
        /// <summary>
        /// One flag per back and per plate, passed by reference to UiClone.Place on every placement
        /// and kept here between frames.
        /// </summary>
        private static readonly List<bool> WoodNorm = new List<bool>(10), PlateNorm = new List<bool>(10);
        private static Color _plateColor = Color.white;
        /// <summary>
        /// Once a clone fails, no more clones are tried until a new inventory GUI resets this.
        /// </summary>
        private static bool _copyFailed;

        /// <summary>
        /// Cached tooltip text, rebuilt only when the group label, its count or the translation
        /// version changes.
        /// </summary>
        private static string _tipText;
        private static string _tipName;
        private static int _tipCount = -1;
        private static int _tipLang = -1;

        private static void SetRepairHidden(InventoryGui gui, bool hide)
        {
            // Nothing happens when the state already matches the request.
            if (hide == _repairHidden || CanvasAlpha == null) return;
            try
            {
                // Cached the first time the button is hidden.
                if (hide && RepairGroups.Count == 0 && gui != null)
                {
                    // The repair panel gets a canvas group, and so does the button when it sits
                    // outside that panel, so both fade together.
                    AddGroup(gui.m_repairPanel != null ? gui.m_repairPanel.gameObject : null);
                    Component mine = _repairButton;
                    if (mine != null && (gui.m_repairPanel == null || !mine.transform.IsChildOf(gui.m_repairPanel)))
                        AddGroup(mine.gameObject);
                }
                // Walking backwards lets destroyed entries be removed without skipping the next
                // one; hiding sets alpha 0 and stops the groups catching clicks.
                for (int i = RepairGroups.Count - 1; i >= 0; i--)
                {
                    if (RepairGroups[i] == null) { RepairGroups.RemoveAt(i); continue; }
                    CanvasAlpha.SetValue(RepairGroups[i], hide ? 0f : 1f, null);
                    if (CanvasRaycasts != null) CanvasRaycasts.SetValue(RepairGroups[i], !hide, null);
                }
                // On an exception the state is marked shown, so a later call will try again.
                _repairHidden = hide;
            }
            catch (Exception ex) { _repairHidden = false; Plugin.Warn("Repair icon: " + ex.Message); }
        }

        private static void AddGroup(GameObject go)
        {
            if (go == null) return;
            // An existing canvas group is reused; one is added only when the object has none.
            Component g = go.GetComponent(CanvasGroupType);
            if (g == null) g = go.AddComponent(CanvasGroupType);
            if (g != null) RepairGroups.Add(g);
        }

        static Rect _strip;
        private static CraftingStation _modeStation;

        // The tab set follows the station: mead cauldron or kettle, cauldron, prep
        // table, or item types everywhere else.
        private static void UpdateMode()
        {
            Player p = Player.m_localPlayer;
            CraftingStation st = p != null ? p.GetCurrentCraftingStation() : null;
            // Work is done only when the player's station changes, compared by reference, so the
            // repair scan and name tests do not run each frame.
            if ((object)st == (object)_modeStation) return;
            _modeStation = st;
            Mode want = Mode.Types;
            if (st != null)
            {
                string n = Utils.GetPrefabName(st.gameObject).ToLowerInvariant();
                // The mead names are tested before plain cauldron, since a mead cauldron's name
                // also contains "cauldron".
                if (n.Contains("meadcauldron") || n.Contains("meadketill")) want = Mode.Mead;
                else if (n.Contains("cauldron")) want = Mode.Food;
                else if (n.Contains("preptable")) want = Mode.Prep;
            }
            _repairHere = RepairableAt(st);
            // Switching tab sets clears the selection, since a slot number means a different group
            // in each set.
            if (want != _mode) { _mode = want; _sel = 0; }
        }

        // With the no-cost cheat on in the craft tab at a station, keeps only the
        // recipes that station can make.
        internal static void KeepStation(List<Recipe> recipes)
        {
            Player p = Player.m_localPlayer;
            InventoryGui gui = InventoryGui.instance;
            if (p == null || gui == null || recipes == null) return;
            bool craft = false;
            try { craft = gui.InCraftTab(); } catch { }
            // Only with the no-cost cheat on in the craft tab is anything removed; the upgrade tab
            // and normal play are left alone.
            if (!craft || !p.NoCostCheat()) return;
            if (p.GetCurrentCraftingStation() == null) return;
            // Null recipes are dropped along with those the current station cannot make.
            recipes.RemoveAll(r => r == null || !p.RequiredCraftingStation(r, 1, false));
        }

        // The recipe list's viewport on screen, or the panel minus a margin when it
        // cannot be read.
        private static Rect ListRect(InventoryGui gui, Rect panel)
        {
            try
            {
                RectTransform root = gui.m_recipeListRoot;
                RectTransform vp = root != null ? root.parent as RectTransform : null;
                Rect vr;
                // The viewport is accepted only when it is over 100 pixels tall and no taller than
                // the panel plus one pixel.
                if (vp != null && QolUi.ScreenRect(vp, out vr) && vr.height > 100f && vr.height <= panel.height + 1f)
                    return vr;
            }
            catch { }
            // The fallback insets the panel by 10 scaled pixels on each side.
            float mg = 10f * QolUi.Scale;
            return new Rect(panel.x + mg, panel.y + mg, panel.width - mg * 2f, panel.height - mg * 2f);
        }

        // A hover tag beside the tab strip, on whichever side has the room.
        private static void DrawTag(string label, Rect anchor, bool left, float margin)
        {
            float s = QolUi.Scale;
            GUIStyle st = QolUi.Name;
            float w = QolUi.Width(st, label) + 20f * s;
            float h = Mathf.Round(28f * s);
            // The preferred side is tried first; if the tag would pass the left screen edge it
            // moves right of the strip, and if it then passes the right edge it goes back to the
            // left.
            float x = left ? _strip.x - w - margin : _strip.xMax + margin;
            if (x < 0f) x = _strip.xMax + margin;
            if (x + w > Screen.width) x = _strip.x - w - margin;
            // The tag is centred vertically on the hovered button.
            Rect t = new Rect(x, anchor.y + Mathf.Round((anchor.height - h) * 0.5f), w, h);
            QolUi.Tip(t);
            QolUi.Label(new Rect(t.x + 10f * s, t.y, t.width - 20f * s, t.height), label, st);
        }

        // The tab sprites are the repair button's own graphics, borrowed once per
        // skinning, with the repair panel's rect relative to the button.
        private static void LoadTabSkin(InventoryGui gui, Rect rep)
        {
            // Runs at most once per skinning, and only when every reflected property was found.
            if (_tabSkinDone || SelImage == null || SelState == null || ImgSprite == null) return;
            try
            {
                Component mine = _repairButton;
                Component img = mine != null ? SelImage.GetValue(mine, null) as Component : null;
                Sprite normal = img != null ? ImgSprite.GetValue(img, null) as Sprite : null;
                // Without the button's normal sprite nothing is kept and the skin is tried again
                // on the next call.
                if (normal == null) return;
                object state = SelState.GetValue(mine, null);
                PropertyInfo disProp = state != null ? state.GetType().GetProperty("disabledSprite") : null;
                Sprite dis = disProp != null ? disProp.GetValue(state, null) as Sprite : null;
                _tabActive = normal;
                // The selected tab uses the button's normal sprite and the other tabs its disabled
                // sprite, falling back to the normal one.
                _tabNormal = dis != null ? dis : normal;
                _tabBack = null;
                _backRel = new Rect();
                Rect por;
                Component mainImg = gui.m_repairPanel != null && ImageT != null ? gui.m_repairPanel.GetComponent(ImageT) : null;
                if (mainImg != null && QolUi.ScreenRect(gui.m_repairPanel, out por) && por.width > 4f)
                {
                    _tabBack = ImgSprite.GetValue(mainImg, null) as Sprite;
                    // The panel rect is stored as fractions of the button rect; a button at x 100
                    // with width 50 and a panel at x 90 with width 80 gives x -0.2 and width 1.6.
                    _backRel = new Rect((por.x - rep.x) / rep.width, (por.y - rep.y) / rep.height,
                        por.width / rep.width, por.height / rep.height);
                }
                // Screen pixels per canvas unit of the button.
                RectTransform tr = mine.transform as RectTransform;
                // Ratio of the button's on-screen width to its own rect width, used by SliceScale.
                _pxPerUnit = tr != null && tr.rect.width > 1f ? (float)rep.width / tr.rect.width : 1f;
                _tabSkinDone = true;
            }
            catch { }
        }

        // Scale for a sprite's sliced border when drawn at k times the button size.
        private static float SliceScale(Sprite sp, float k)
        {
            // A missing sprite or zero pixels per unit counts as 100, so that case gives a factor
            // of exactly the pixel ratio times k.
            float ppu = sp != null && sp.pixelsPerUnit > 0f ? sp.pixelsPerUnit : 100f;
            // For example 100 pixels per unit, a pixel ratio of 1.5 and k of 0.8 give a border
            // scale of 1.2.
            return (100f / ppu) * _pxPerUnit * k;
        }

        private static void DrawBack(Rect r, float k)
        {
            // The back is placed around the tab with the same fractions measured from the repair
            // panel.
            GameSkin.Sliced(new Rect(r.x + _backRel.x * r.width, r.y + _backRel.y * r.height,
                _backRel.width * r.width, _backRel.height * r.height), _tabBack, SliceScale(_tabBack, k));
        }

        private static void DrawTab(Rect r, bool lit, bool hover, float k)
        {
            Sprite sp = lit ? _tabActive : _tabNormal;
            // Unlit hovered tabs get the warm tint halfway to white; the tint multiplies the
            // current GUI colour, which is restored afterwards.
            Color c = GUI.color, t = hover && !lit ? Color.Lerp(TabWarm, Color.white, 0.5f) : TabWarm;
            GUI.color = new Color(c.r * t.r, c.g * t.g, c.b * t.b, c.a);
            GameSkin.Sliced(r, sp, SliceScale(sp, k));
            GUI.color = c;
        }

        // The backs are clones of the repair panel and the plates clones of the
        // repair button, each plate parented under its back.
        private static bool EnsureCopies(InventoryGui gui, int count)
        {
            // After a failed clone this stays false until OnGui meets a new inventory GUI.
            if (_copyFailed) return false;
            // A copy destroyed from outside invalidates the whole set.
            for (int i = 0; i < Woods.Count; i++)
                if (Woods[i] == null || Plates[i] == null) { ForgetCopies(); break; }
            Component mine = _repairButton;
            Transform main = gui.m_repairPanel;
            // Without the button, the repair panel or the panel's parent there is nothing to clone
            // from, and that also counts as a failure.
            if (mine == null || main == null || main.parent == null) { _copyFailed = true; return false; }
            // Only missing pairs are made, so existing clones keep their place and state.
            while (Woods.Count < count)
            {
                int n = Woods.Count;
                GameObject wood = UiClone.Make(main, main.parent, "UQ_TypeWood" + n, true, false);
                GameObject plate = wood != null ? UiClone.Make(mine.transform, wood.transform, "UQ_TypePlate" + n, true, false) : null;
                // If either clone fails, the half-made back is destroyed and every existing copy
                // is hidden.
                if (wood == null || plate == null)
                {
                    if (wood != null) UnityEngine.Object.Destroy(wood);
                    _copyFailed = true;
                    HideCopies(0);
                    return false;
                }
                UiClone.BackgroundOnly(wood);
                UiClone.OnlyRootImage(plate);
                ShowCopy(wood);
                ShowCopy(plate);
                // Taking the repair panel's sibling index puts the back before that panel, so the
                // back draws underneath it.
                wood.transform.SetSiblingIndex(main.GetSiblingIndex()); // below the repair button's panel
                // The plate colour is read from the first plate and reused for every plate's tint.
                if (n == 0) _plateColor = UiClone.ImageColor(plate.transform);
                Woods.Add(wood);
                Plates.Add(plate);
                WoodNorm.Add(false);
                PlateNorm.Add(false);
            }
            return true;
        }

        // A clone may carry a hidden canvas group over from the original; make it
        // visible and let clicks through.
        private static void ShowCopy(GameObject go)
        {
            if (go == null || CanvasGroupType == null) return;
            Component g = go.GetComponent(CanvasGroupType);
            if (g == null) return;
            try
            {
                if (CanvasAlpha != null) CanvasAlpha.SetValue(g, 1f, null);
                // Raycasts are turned off so the clones never take clicks; OnGui handles clicks
                // itself.
                if (CanvasRaycasts != null) CanvasRaycasts.SetValue(g, false, null);
            }
            catch { }
        }

        private static void PlaceCopy(int i, Rect plate, Rect back, bool lit, bool hover)
        {
            bool wn = WoodNorm[i], pn = PlateNorm[i];
            // If either placement fails the back is hidden, and the plate goes with it as its
            // child.
            if (!UiClone.Place(Woods[i], back, ref wn) || !UiClone.Place(Plates[i], plate, ref pn)) UiClone.Hide(Woods[i]);
            WoodNorm[i] = wn;
            PlateNorm[i] = pn;
            // Hovering an unlit plate moves its colour 20 percent towards white.
            Color c = hover && !lit ? Color.Lerp(_plateColor, Color.white, 0.2f) : _plateColor;
            UiClone.SetSprite(Plates[i].transform, lit ? _tabActive : _tabNormal, c);
        }

        private static void HideCopies(int from)
        {
            // Copies from the given index on are hidden, not destroyed, so they can be placed
            // again later.
            for (int i = from; i < Woods.Count; i++) UiClone.Hide(Woods[i]);
        }

        private static void ForgetCopies()
        {
            // Destroying each back also removes the plate parented under it.
            for (int i = 0; i < Woods.Count; i++)
                if (Woods[i] != null) UnityEngine.Object.Destroy(Woods[i]);
            Woods.Clear();
            Plates.Clear();
            WoodNorm.Clear();
            PlateNorm.Clear();
        }

        private static Rect BackRect(Rect r)
        {
            // Same mapping as DrawBack, used to place the cloned backs.
            return new Rect(r.x + _backRel.x * r.width, r.y + _backRel.y * r.height, _backRel.width * r.width, _backRel.height * r.height);
        }

        private static void DrawTabIcon(Rect r, int icon, Color tint, string name)
        {
            // The icon is inset by 20 percent on each side: a 50 pixel tab gets a 30 pixel icon.
            float p = Mathf.Round(r.width * 0.2f);
            ItemCategories.DrawIndex(new Rect(r.x + p, r.y + p, r.width - p * 2f, r.height - p * 2f), icon, tint, name);
        }

        internal static void OnGui()
        {
            InventoryGui gui;
            if (!PanelShown(out gui))
            {
                // Give the repair button back when the filter is off, or when the
                // inventory shows without the crafting panel holding the button.
                if (!On && _sel != 0) _sel = 0;
                // The button is given back when the filter is off, or when the inventory is open
                // but the crafting panel holding the button is not what hid it.
                if (_repairHidden && (!On || (InventoryGui.IsVisible() && !_repairInsideCrafting))) SetRepairHidden(gui, false);
                HideCopies(0);
                return;
            }
            // A new inventory GUI means new buttons: everything borrowed from them
            // is fetched again.
            if ((object)gui != (object)_skinnedGui)
            {
                _skinnedGui = gui;
                _repairHidden = false;
                _repairButton = UiField(RepairButtonF, gui);
                _repairGlow = UiField(RepairGlowF, gui);
                _tabSkinDone = false;
                RepairGroups.Clear();
                ForgetCopies();
                _copyFailed = false;
                // Whether the repair panel sits under the crafting panel decides the give-back
                // test above.
                try { _repairInsideCrafting = gui.m_repairPanel != null && gui.m_crafting != null && gui.m_repairPanel.IsChildOf(gui.m_crafting); }
                catch { _repairInsideCrafting = false; }
            }
            Rect panel;
            // A panel that cannot be measured, or is too small, gets no tabs and no copies.
            if (!QolUi.ScreenRect(gui.m_crafting, out panel) || panel.width < 50f || panel.height < 120f)
            {
                HideCopies(0);
                return;
            }
            float s = QolUi.Scale;
            UpdateMode();
            Group[] groups = Groups;
            Visible.Clear();
            // The all tab always shows, other groups only with recipes, and the selected group
            // even when empty.
            for (int g = 0; g < groups.Length && g < Known.Length; g++)
                if (g == 0 || Known[g] > 0 || g == _sel) Visible.Add(g);
            int n = Visible.Count;
            // A missing config entry counts as on, so tabs are the default.
            bool asTabs = Cfg.RecipeTypeButtons == null || Cfg.RecipeTypeButtons.Value;
            float margin = Mathf.Round(4f * s), sep;
            Rect list = ListRect(gui, panel);

            // The row stands on the repair button when it sits left of the panel.
            Rect repair = default(Rect);
            Component mine = _repairButton;
            bool repairFound = mine != null && QolUi.ScreenRect(mine.transform, out repair) && repair.width > 8f && repair.height > 8f;
            // The column is built on the repair button only when it sits left of the panel and the
            // game's repair action was found.
            bool repairLeftish = repairFound && repair.center.x < panel.x && RepairPressedM != null;
            if (!repairLeftish) SetRepairHidden(gui, false);
            // The repair slot joins the column only at a station where something durable can be
            // repaired, and only while the button itself is active.
            bool showRepair = repairLeftish && _repairHere && mine.gameObject.activeInHierarchy;

            // The two tab skins are the repair button's two graphics: active on the
            // selected tab, normal elsewhere.
            if (asTabs && repairLeftish) LoadTabSkin(gui, repair);
            // Skinned tabs need both borrowed sprites; otherwise the plain icon buttons are drawn.
            bool skinned = asTabs && repairLeftish && _tabNormal != null && _tabActive != null;

            // Button size is capped by the repair button and by the list height the
            // buttons have to share.
            int rows = n + (showRepair ? 1 : 0);
            // Unskinned buttons are at most 46 scaled pixels and at most 62 percent of the repair
            // button: at scale 1 with a 60 pixel button that is 37.2.
            float target = skinned ? repair.width : Mathf.Min(46f * s, repairFound ? repair.width * 0.62f : 46f * s);
            if (skinned && _backRel.width > 0f)
            {
                // Keep the backs within the room left of the crafting panel.
                float room = panel.x - repair.center.x, rel = 0.74f + _backRel.x;
                // Limits the button so its back, scaled by the stored fractions, still fits in the
                // room left of the panel.
                if (room > 0f && rel > 0.05f) target = Mathf.Min(target, room / rel);
            }
            float gap = skinned ? 0.18f : 0.15f;
            // The list height is shared by all rows and their gaps; 600 pixels over 6 skinned rows
            // gives 600 / 6.9, so at most 86 pixels.
            float btn = Mathf.Floor(Mathf.Min(target, list.height / (rows + (rows - 1) * gap)));
            // Buttons under 16 pixels are not drawn at all, and the game's repair button is shown
            // again.
            if (btn < 16f) { SetRepairHidden(gui, false); HideCopies(0); return; }
            // Unskinned gaps spread the rows over the list height but stay between 15 and 90
            // percent of a button.
            sep = skinned ? Mathf.Round(btn * gap) : Mathf.Clamp(rows > 1 ? (list.height - rows * btn) / (rows - 1) : 0f, btn * 0.15f, btn * 0.9f);
            // The column starts at the top of the list viewport.
            float x0 = list.y;
            float cx = repairLeftish ? repair.center.x : panel.x - margin - btn * 0.75f;
            // The column is kept at least 2 pixels from the screen's left edge.
            if (cx - btn * 0.5f < 2f) cx = btn * 0.5f + 2f;
            // The backs keep this original centre while the buttons may move right below.
            float tabCx = cx;

            // With a back wider than the button, centre the buttons on the part of
            // the back left of the panel.
            if (skinned && _backRel.width > 0f)
            {
                Rect beacon = BackRect(new Rect(cx - btn * 0.5f, 0f, btn, btn));
                float far = Mathf.Min(beacon.xMax, panel.x);
                // The shift happens only when the part of the back left of the panel is wider than
                // a button.
                if (far - beacon.x > btn) cx = Mathf.Round((beacon.x + far) * 0.5f);
            }
            // With the repair slot shown, the group tabs start one button and one gap lower.
            float top = showRepair ? x0 + btn + sep : x0;
            float stackH = n * btn + (n - 1) * sep;
            // The strip covers the group tabs plus one gap of padding all round; DrawTag places
            // tags beside it.
            _strip = new Rect(cx - btn * 0.5f - sep, top - sep, btn + sep * 2f, stackH + sep * 2f);
            bool leftTag = _strip.center.x < panel.center.x;

            Rect? hovered = null;
            // Ratio of the drawn button to the real repair button, used to scale sliced borders.
            float skin = repairFound ? btn / repair.width : 1f;

            // The real repair button is hidden because the column draws its own repair slot.
            if (repairLeftish) SetRepairHidden(gui, true);
            bool useCopies = skinned && _backRel.width > 0f && EnsureCopies(gui, rows);
            if (!useCopies && Event.current.type == EventType.Repaint) HideCopies(0);
            // Copy slot 0 belongs to the repair slot when it is shown, so group copies start after
            // it.
            int slot = showRepair ? 1 : 0;

            // Without copies the backs are drawn directly, clipped at the panel's
            // left edge.
            if (skinned && !useCopies && Event.current.type == EventType.Repaint && _tabBack != null)
            {
                // The group clips the backs at the panel's left edge; its origin is the screen
                // origin, so rects need no offset.
                GUI.BeginGroup(new Rect(0f, 0f, Mathf.Max(0f, panel.x), Screen.height));
                if (showRepair) DrawBack(new Rect(Mathf.Round(tabCx - btn * 0.5f), Mathf.Round(x0), btn, btn), skin);
                for (int i = 0; i < n; i++)
                {
                    DrawBack(new Rect(Mathf.Round(tabCx - btn * 0.5f), Mathf.Round(top + i * (btn + sep)), btn, btn), skin);
                }
                GUI.EndGroup();
            }

            if (showRepair)
            {
                Rect box = new Rect(Mathf.Round(cx - btn * 0.5f), Mathf.Round(x0), btn, btn);
                Component glow = _repairGlow;
                bool canCraft = glow != null && glow.gameObject.activeInHierarchy;
                bool hover = box.Contains(Event.current.mousePosition);
                // A left click on the repair slot is always consumed, but repair runs only while
                // the game's repair glow is active.
                if (hover && Event.current.type == EventType.MouseDown && Event.current.button == 0)
                {
                    Event.current.Use();
                    if (canCraft)
                    {
                        _repairFlashAt = Time.unscaledTime;
                        try { if (RepairPressedM != null) RepairPressedM.Invoke(gui, null); }
                        catch (Exception ex) { Plugin.Warn("Repair icon: " + ex.Message); }
                    }
                }
                if (hover) hovered = box;
                // The flash fades from 1 to 0 over 0.3 seconds: 0.15 seconds after a click it is
                // 0.5.
                float flash = Mathf.Clamp01(1f - (Time.unscaledTime - _repairFlashAt) / 0.3f);
                if (skinned)
                {
                    if (Event.current.type == EventType.Repaint)
                    {
                        // The back rect is shifted by the difference between the two centres, so
                        // backs stay put when the buttons moved.
                        if (useCopies) PlaceCopy(0, box, BackRect(new Rect(box.x + tabCx - cx, box.y, box.width, box.height)),
                            canCraft || flash > 0f, hover && canCraft);
                        else DrawTab(box, canCraft || flash > 0f, hover && canCraft, skin);
                        // The repair glyph, dimmed while nothing can be repaired and
                        // flashed gold after a click.
                        Color rc = canCraft ? (hover ? TabIconHover : TabIcon) : TabIconOff;
                        if (flash > 0f) rc = Color.Lerp(rc, ItemCategories.GoldIcon, flash);
                        DrawTabIcon(box, 9, rc, "R");
                    }
                }
                else ItemCategories.RepairIcon(box, canCraft, hover, flash, false);
            }
            // Copies beyond those used this frame are hidden, for example after a group emptied
            // out.
            if (useCopies && Event.current.type == EventType.Repaint) HideCopies(slot + n);
            bool craft = false;
            try { craft = gui.InCraftTab(); } catch { }
            int hoverKey = -1;
            Rect hoverBox = default(Rect);
            for (int i = 0; i < n; i++)
            {
                int k = Visible[i];
                Rect box = new Rect(Mathf.Round(cx - btn * 0.5f), Mathf.Round(top + i * (btn + sep)), btn, btn);
                bool hover = box.Contains(Event.current.mousePosition);
                bool pressed;
                if (skinned)
                {
                    if (Event.current.type == EventType.Repaint)
                    {
                        // The back uses the same centre offset as the repair slot.
                        if (useCopies) PlaceCopy(slot + i, box, BackRect(new Rect(box.x + tabCx - cx, box.y, box.width, box.height)), _sel == k, hover);
                        else DrawTab(box, _sel == k, hover, skin);
                        DrawTabIcon(box, groups[k].Icon, _sel == k ? TabIconOn : hover ? TabIconHover : TabIcon, Translation.T(groups[k].Key));
                    }
                    pressed = hover && Event.current.type == EventType.MouseDown && Event.current.button == 0;
                    if (pressed) Event.current.Use();
                }
                else pressed = ItemCategories.IconButton(box, groups[k].Icon, Translation.T(groups[k].Key), _sel == k, false, out hover);
                if (pressed)
                {
                    // Clicking the selected tab returns to all; clicking another selects it, and
                    // the panel is rebuilt either way.
                    _sel = _sel == k ? 0 : k;
                    Refresh(gui);
                }
                if (hover)
                {
                    hoverKey = k;
                    hoverBox = box;
                }
            }
            // The repair tag shows only when no group tab is hovered.
            if (hovered.HasValue && hoverKey < 0 && Event.current.type == EventType.Repaint)
            {
                string k = GameAccess.Localize("$inventory_repairbutton");
                // An empty localisation, or one beginning with '[' or '$', is not shown.
                if (!string.IsNullOrEmpty(k) && k[0] != '[' && k[0] != '$')
                    DrawTag(k, hovered.Value, leftTag, margin);
            }
            if (hoverKey >= 0 && Event.current.type == EventType.Repaint)
            {
                string group = Translation.T(groups[hoverKey].Key);
                string label = group;
                if (craft)
                {
                    // The label is compared by reference, so a new string for the same group
                    // rebuilds the text.
                    if (_tipText == null || (object)_tipName != (object)group || _tipCount != Known[hoverKey] || _tipLang != Translation.Version)
                    {
                        _tipName = group;
                        _tipCount = Known[hoverKey];
                        _tipLang = Translation.Version;
                        // In the craft tab the tag carries the group's recipe count through the
                        // "cat_tip" text; the upgrade tab shows the bare name.
                        _tipText = Translation.T("cat_tip", group, Known[hoverKey]);
                    }
                    label = _tipText;
                }
                DrawTag(label, hoverBox, leftTag, margin);
            }
        }

        /// <summary>
        /// A tab's icon index and translation key; its position in the tab set is its group slot.
        /// </summary>
        private struct Group
        {
            internal int Icon;
            internal string Key;

            internal Group(int icon, string key)
            {
                Icon = icon;
                Key = key;
            }
        }

        /// <summary>
        /// Which tab set is in use, chosen from the station's prefab name in UpdateMode.
        /// </summary>
        internal enum Mode
        {
            Types = 0,
            Food = 1,
            Mead = 2,
            Prep = 3,
        }
    }
}
