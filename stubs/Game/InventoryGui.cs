// Stand-in for the game's InventoryGui: the inventory window with the player grid, an open container and crafting.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public class RecipeDataPair
    {
        public Recipe Recipe { get; set; }
        public ItemDrop.ItemData ItemData { get; set; }
    }

    public static InventoryGui instance;

    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_crafting;
    public RectTransform m_infoPanel;
    public RectTransform m_recipeListRoot;
    public GameObject m_recipeElementPrefab;
    public float m_recipeListSpace = 30f;
    public List<GameObject> m_recipeList = new List<GameObject>();
    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    public GameObject[] m_recipeRequirementList = new GameObject[0];
    public RectTransform m_repairPanel;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public InventoryGrid ContainerGrid { get { return m_containerGrid; } }
    public GameObject m_trophiesPanel;
    public GameObject m_achievementsPanel;
    public GameObject m_skillsDialog;
    public GameObject m_textsDialog;
    public GameObject m_variantDialog;
    public GameObject m_splitDialog;
    public EffectList m_moveItemEffects = new EffectList();
    public TMP_Text m_armor;
    public TMP_Text m_weight;
    public TMP_Text m_containerWeight;
    public Button m_craftButton;
    public Button m_repairButton;
    public Image m_repairButtonGlow;
    public Button m_tabCraft;
    public Button m_tabUpgrade;

    public bool m_visible;
    public Container m_currentContainer;
    public RecipeDataPair m_selectedRecipe;
    public Recipe m_craftRecipe;
    public float m_craftTimer = -1f;
    public float m_craftDuration = 2f;
    public int m_multiCraftAmount = 1;
    public bool m_touchMultiCrafting;
    public ItemDrop.ItemData m_dragItem;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public GameObject m_dragGo;
    public Inventory m_dragInventory;
    public int m_dragAmount;
    public bool m_upgradeTab;

    public bool IsSkillsPanelOpen { get { return m_skillsDialog != null && m_skillsDialog.activeInHierarchy; } }
    public bool IsTrophisPanelOpen { get { return m_trophiesPanel != null && m_trophiesPanel.activeInHierarchy; } }
    public bool IsAchievementsPanelOpen { get { return m_achievementsPanel != null && m_achievementsPanel.activeInHierarchy; } }
    public bool IsTextPanelOpen { get { return m_textsDialog != null && m_textsDialog.activeInHierarchy; } }

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    public bool IsContainerOpen() { return m_currentContainer != null; }
    public bool InCraftTab() { return !m_upgradeTab; }
    public bool InUpradeTab() { return m_upgradeTab; }

    /// <summary>
    /// activeGroup is ignored in this stub. In the game, it picks which tab group the window opens
    /// on.
    /// </summary>
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
        if (container != null) container.SetInUse(true);
        if (m_container != null) m_container.gameObject.SetActive(container != null);
        UpdateCraftingPanel();
    }

    public void Hide()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        if (Player.m_localPlayer != null) Player.m_localPlayer.m_currentStation = null;
        m_visible = false;
        if (m_container != null) m_container.gameObject.SetActive(false);
        if (m_skillsDialog != null) m_skillsDialog.SetActive(false);
        SetupDragItem(null, null, 1);
    }

    // Starts or ends dragging an item: the picture under the pointer exists only while an item is dragged.
    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null) Destroy(m_dragGo);
        m_dragGo = null;
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item == null) return;
        m_dragGo = new GameObject("DragItem", typeof(RectTransform));
        m_dragGo.transform.SetParent(transform, false);
    }

    public void Update()
    {
        // The inventory key opens the window, and closes it.
        if (!m_visible)
        {
            if (ZInput.GetButtonDown("Inventory") && Player.m_localPlayer != null && !Console.IsVisible() && !TextInput.IsVisible()) Show(null);
            return;
        }
        if (ZInput.GetButtonDown("Inventory"))
        {
            Hide();
            return;
        }
        Player player = Player.m_localPlayer;
        if (player == null) return;
        float dt = Time.deltaTime;
        if (m_playerGrid != null) m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        if (m_containerGrid != null && m_currentContainer != null)
            m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
        UpdateRecipe(player, dt);
        UpdateItemDrag();
    }

    public void UpdateItemDrag()
    {
        if (m_dragGo != null) m_dragGo.transform.position = ZInput.pointerPosition;
    }

    public void UpdateRecipe(Player player, float dt)
    {
        SetupRequirementList(player);
        if (m_craftTimer < 0f || m_selectedRecipe == null) return;
        m_craftTimer += dt;
        if (m_craftTimer < m_craftDuration) return;
        DoCrafting(player);
        m_craftTimer = -1f;
    }

    // One row a recipe, under the list's root, m_recipeListSpace apart; pressing a row selects its recipe. A selected
    // recipe no longer listed is dropped.
    public void UpdateRecipeList(List<Recipe> recipes)
    {
        foreach (GameObject row in m_recipeList) Destroy(row);
        m_recipeList.Clear();
        m_availableRecipes.Clear();
        foreach (Recipe recipe in recipes)
        {
            if (m_recipeElementPrefab == null || m_recipeListRoot == null) break;
            if (recipe.m_item == null) continue;
            GameObject row = Instantiate(m_recipeElementPrefab, m_recipeListRoot);
            ((RectTransform)row.transform).anchoredPosition = new Vector2(0f, -m_recipeList.Count * m_recipeListSpace);
            row.transform.Find("name").GetComponent<TMP_Text>().text = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name);
            row.GetComponent<Button>().onClick.AddListener(() => OnSelectedRecipe(row));
            m_recipeList.Add(row);
            m_availableRecipes.Add(new RecipeDataPair { Recipe = recipe });
        }
        if (m_selectedRecipe != null && !recipes.Contains(m_selectedRecipe.Recipe)) m_selectedRecipe = null;
    }

    public void OnSelectedRecipe(GameObject button)
    {
        int index = m_recipeList.IndexOf(button);
        if (index >= 0) m_selectedRecipe = m_availableRecipes[index];
    }

    // The selected recipe's requirements, one row each; rows beyond them are hidden.
    public void SetupRequirementList(Player player)
    {
        Piece.Requirement[] resources = m_selectedRecipe != null ? m_selectedRecipe.Recipe.m_resources : new Piece.Requirement[0];
        int quality = m_selectedRecipe != null && m_selectedRecipe.ItemData != null ? m_selectedRecipe.ItemData.m_quality + 1 : 1;
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            if (i < resources.Length) SetupRequirement(m_recipeRequirementList[i].transform, resources[i], player, true, quality, m_multiCraftAmount);
            else m_recipeRequirementList[i].SetActive(false);
        }
    }

    /// <summary>
    /// focusView is ignored here, and every recipe in ObjectDB is listed. The game lists only the
    /// recipes the local player knows.
    /// </summary>
    public void UpdateCraftingPanel(bool focusView = false)
    {
        if (ObjectDB.instance == null) return;
        UpdateRecipeList(new List<Recipe>(ObjectDB.instance.m_recipes));
    }

    public void OnCraftPressed()
    {
        if (m_selectedRecipe == null) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftTimer = 0f;
    }

    public void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        if (recipe == null || recipe.m_item == null) return;
        int quality = m_selectedRecipe != null && m_selectedRecipe.ItemData != null ? m_selectedRecipe.ItemData.m_quality + 1 : 1;
        if (!player.HaveRequirements(recipe, false, quality)) return;
        player.ConsumeResources(recipe.m_resources, quality, -1, m_multiCraftAmount);
        ItemDrop.ItemData item = recipe.m_item.m_itemData.Clone();
        item.m_dropPrefab = recipe.m_item.gameObject;
        item.m_stack = recipe.m_amount * m_multiCraftAmount;
        item.m_quality = quality;
        item.m_crafterID = player.GetPlayerID();
        item.m_crafterName = player.GetPlayerName();
        player.GetInventory().AddItem(item);
    }

    /// <summary>Shows one requirement row: the resource and how many the player has of it.</summary>
    public bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
    {
        if (req.m_resItem == null)
        {
            elementRoot.gameObject.SetActive(false);
            return false;
        }
        elementRoot.gameObject.SetActive(true);
        int need = req.GetAmount(quality) * craftMultiplier;
        int have = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name, -1, true);
        Transform amount = elementRoot.Find("res_amount");
        TMP_Text text = amount != null ? amount.GetComponent<TMP_Text>() : null;
        if (text != null) text.text = have + "/" + need;
        return true;
    }

    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (m_dragItem == null)
        {
            if (item == null) return;
            SetupDragItem(item, grid.GetInventory(), item.m_stack);
            return;
        }
        if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos))
        {
            m_moveItemEffects.Create(transform.position, Quaternion.identity, null, 1f);
        }
        SetupDragItem(null, null, 1);
    }

    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        if (item == null || player == null) return;
        player.UseItem(grid.GetInventory(), item, true);
    }

    public void OnDropOutside()
    {
        if (m_dragItem == null || Player.m_localPlayer == null) return;
        Transform at = Player.m_localPlayer.transform;
        ItemDrop.DropItem(m_dragItem, m_dragAmount, at.position + at.forward + Vector3.up, at.rotation);
        m_dragInventory.RemoveItem(m_dragItem, m_dragAmount);
        SetupDragItem(null, null, 1);
    }

    /// <summary>
    /// Any worn item counts here, with no crafting station needed. In the game, only items that the
    /// current station can repair count.
    /// </summary>
    public bool HaveRepairableItems()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return false;
        List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();
        player.GetInventory().GetWornItems(worn);
        return worn.Count > 0;
    }

    /// <summary>
    /// This stub restores the first worn item to full, whatever station is in use. The game repairs
    /// only an item that the current crafting station can handle.
    /// </summary>
    public void RepairOneItem()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();
        player.GetInventory().GetWornItems(worn);
        if (worn.Count == 0) return;
        worn[0].m_durability = worn[0].GetMaxDurability();
        player.Message(MessageHud.MessageType.Center, "$msg_repaired " + worn[0].m_shared.m_name);
    }

    public void OnRepairPressed()
    {
        RepairOneItem();
    }

    // The skills button: the skills dialog opens, set up for the player.
    public void OnOpenSkills()
    {
        if (m_skillsDialog == null || Player.m_localPlayer == null) return;
        m_skillsDialog.SetActive(true);
        m_skillsDialog.GetComponent<SkillsDialog>().Setup(Player.m_localPlayer);
    }
}
