// Stand-in for the game's inventory window: InventoryGui with its grids, drag and drop, containers and crafting panel (global namespace).
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using StandIn;

public class InventoryGui : MonoBehaviour
{
    public struct RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData item, GameObject element, bool canCraft)
        {
            Recipe = recipe; ItemData = item; InterfaceElement = element; CanCraft = canCraft;
        }
        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public GameObject InterfaceElement { get; }
        public bool CanCraft { get; }
    }

    public static InventoryGui instance;
    public RectTransform m_inventoryRoot, m_player, m_container, m_crafting, m_recipeListRoot;
    public InventoryGrid m_playerGrid, m_containerGrid;
    public TMP_Text m_containerName, m_containerWeight, m_weight, m_armor, m_recipeName, m_recipeDecription, m_itemCraftType, m_minStationLevelText, m_craftingStationName;
    public Image m_recipeIcon, m_minStationLevelIcon, m_craftingStationIcon;
    public Button m_craftButton, m_craftCancelButton, m_tabCraft, m_tabUpgrade, m_dropButton, m_takeAllButton, m_stackAllButton, m_repairButton;
    public GameObject[] m_recipeRequirementList;
    public GameObject m_recipeElementPrefab, m_dragGo;
    public UIGroupHandler[] m_uiGroups = new UIGroupHandler[0];
    public EffectList m_groupSwitchEffects = new EffectList(), m_moveItemEffects = new EffectList(), m_craftItemEffects = new EffectList(), m_craftItemDoneEffects = new EffectList(), m_repairItemDoneEffects = new EffectList();
    public float m_autoCloseDistance = 4f, m_recipeListSpace = 30f, m_recipeListBaseSize = 300f, m_craftDuration = 2f, m_craftTimer = -1f;
    public int m_multiCraftAmount = 1, m_activeGroup = 1, m_selectedVariant, m_dragAmount = 1;
    public bool m_multiCrafting, m_visible;
    public Container m_currentContainer;
    public SkillsDialog m_skillsDialog;
    public TextsDialog m_textsDialog;
    public ItemDrop.ItemData m_dragItem, m_craftUpgradeItem;
    public Inventory m_dragInventory;
    public Recipe m_craftRecipe;
    public int m_craftVariant;
    public RecipeDataPair m_selectedRecipe;
    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    public Color m_minStationLevelBasecolor = Color.white;
    public List<Recipe> m_tempRecipes = new List<Recipe>();

    public void Awake()
    {
        instance = this;
        if (m_inventoryRoot != null) return;
        m_inventoryRoot = GuiMake.Rect("root", transform);
        m_player = GuiMake.Rect("Player", m_inventoryRoot);
        // The box round the player grid's 8x4 slots (70 apart, the first at the grid's middle).
        GuiMake.Place(GuiMake.Rect("Bkg", m_player, typeof(Image)), 245f, -105f, 570f, 290f);
        m_playerGrid = GuiMake.Rect("PlayerGrid", m_player).gameObject.AddComponent<InventoryGrid>();
        foreach (string chip in new[] { "Armor", "Weight" })
        {
            RectTransform card = GuiMake.Rect(chip, m_player);
            GuiMake.Rect("bkg", card, typeof(Image));
            GuiMake.Rect(chip == "Armor" ? "armor_icon" : "weight_icon", card, typeof(Image));
            TMP_Text text = GuiMake.Text(chip == "Armor" ? "ac_text" : "weight_text", card, "0");
            if (chip == "Armor") m_armor = text; else m_weight = text;
        }
        m_container = GuiMake.Rect("Container", m_inventoryRoot);
        GuiMake.Rect("Bkg", m_container, typeof(Image));
        m_containerGrid = GuiMake.Rect("ContainerGrid", m_container).gameObject.AddComponent<InventoryGrid>();
        m_containerName = GuiMake.Text("container_name", m_container, "");
        m_containerWeight = GuiMake.Text("Weight", m_container, "");
        m_takeAllButton = GuiMake.Button("TakeAll", m_container, "$inventory_takeall", OnTakeAll);
        m_stackAllButton = GuiMake.Button("StackAll", m_container, "$inventory_stackall", OnStackAll);
        m_dropButton = GuiMake.Button("Drop", m_container, "$inventory_drop", OnDropOutside);
        m_crafting = GuiMake.Rect("Crafting", m_inventoryRoot);
        GuiMake.Rect("Bkg", m_crafting, typeof(Image));
        m_recipeListRoot = GuiMake.Rect("RecipeList", m_crafting);
        m_recipeElementPrefab = GuiMake.Rect("RecipeElement", transform, typeof(Image), typeof(Button)).gameObject;
        GuiMake.Rect("icon", m_recipeElementPrefab.transform, typeof(Image));
        GuiMake.Text("name", m_recipeElementPrefab.transform, "");
        m_recipeElementPrefab.SetActive(false);
        m_recipeName = GuiMake.Text("RecipeName", m_crafting, "");
        m_recipeDecription = GuiMake.Text("Description", m_crafting, "");
        m_itemCraftType = GuiMake.Text("CraftType", m_crafting, "");
        m_recipeIcon = GuiMake.Rect("RecipeIcon", m_crafting, typeof(Image)).GetComponent<Image>();
        m_minStationLevelIcon = GuiMake.Rect("MinStationLevelIcon", m_crafting, typeof(Image)).GetComponent<Image>();
        m_minStationLevelText = GuiMake.Text("MinStationLevel", m_crafting, "");
        m_craftingStationName = GuiMake.Text("StationName", m_crafting, "");
        m_craftingStationIcon = GuiMake.Rect("StationIcon", m_crafting, typeof(Image)).GetComponent<Image>();
        m_craftButton = GuiMake.Button("CraftButton", m_crafting, "$inventory_craftbutton", OnCraftPressed);
        m_craftCancelButton = GuiMake.Button("CraftCancel", m_crafting, "$inventory_craftcancel", OnCraftCancelPressed);
        m_tabCraft = GuiMake.Button("TabCraft", m_crafting, "$inventory_craftingtab", OnTabCraftPressed);
        m_tabUpgrade = GuiMake.Button("TabUpgrade", m_crafting, "$inventory_upgradetab", OnTabUpgradePressed);
        RectTransform repair = GuiMake.Rect("RepairSimple", m_crafting, typeof(Image));
        m_repairButton = GuiMake.Button("RepairButton", repair, "", RepairOneItem);
        RectTransform reqs = GuiMake.Rect("Requirements", m_crafting);
        m_recipeRequirementList = new GameObject[4];
        for (int i = 0; i < 4; i++) m_recipeRequirementList[i] = GuiMake.Requirement("res_" + i, reqs);
        m_craftButton.gameObject.AddComponent<UITooltip>();
        m_uiGroups = new[] { m_containerGrid.m_uiGroup, m_playerGrid.m_uiGroup, m_crafting.gameObject.AddComponent<UIGroupHandler>() };
        m_playerGrid.m_onSelected = OnSelectedItem;
        m_playerGrid.m_onRightClick = OnRightClickItem;
        m_containerGrid.m_onSelected = OnSelectedItem;
        m_containerGrid.m_onRightClick = OnRightClickItem;
        m_playerGrid.OnMoveToLowerInventoryGrid = MoveToLowerInventoryGrid;
        m_containerGrid.OnMoveToUpperInventoryGrid = MoveToUpperInventoryGrid;
        m_skillsDialog = GuiMake.Rect("SkillsDialog", transform).gameObject.AddComponent<SkillsDialog>();
        m_skillsDialog.gameObject.SetActive(false);
        m_textsDialog = GuiMake.Rect("TextsDialog", transform).gameObject.AddComponent<TextsDialog>();
        m_textsDialog.gameObject.SetActive(false);
        GuiMake.Button("Skills", m_player, "$inventory_skills", OnOpenSkills);
                GuiMake.Place(m_player, 0f, 200f, 600f, 340f);
        GuiMake.Place(m_container, 0f, -200f, 600f, 340f);
        GuiMake.Place(m_crafting, -620f, 0f, 570f, 640f);
        m_inventoryRoot.gameObject.SetActive(false);
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public bool InCraftTab() => !m_tabCraft.interactable;

    public void Show(Container container, int activeGroup = 1)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || player.IsTeleporting()) return;
        m_visible = true;
        m_inventoryRoot.gameObject.SetActive(true);
        if (m_currentContainer != null && m_currentContainer != container) m_currentContainer.SetInUse(false);
        m_currentContainer = container;
        if (container != null) container.SetInUse(true);
        m_tabCraft.interactable = false;
        m_tabUpgrade.interactable = true;
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        UpdateContainer(player);
        UpdateCraftingPanel();
        SetActiveGroup(activeGroup, false);
    }

    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        SetupDragItem(null, null, 1);
        CloseContainer();
        m_craftTimer = -1f;
        m_skillsDialog.gameObject.SetActive(false);
        m_inventoryRoot.gameObject.SetActive(false);
    }

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (!m_visible)
        {
            if (ZInput.GetButtonDown("Inventory") && !player.IsDead() && player.TakeInput()) Show(null);
            return;
        }
        if (player.IsDead() || ZInput.GetButtonDown("Inventory") || ZInput.GetKeyDown(KeyCode.Escape))
        {
            ZInput.ResetButtonStatus("Menu");
            Hide();
            return;
        }
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        UpdateContainer(player);
        UpdateItemDrag();
        UpdateInventoryWeight(player);
        UpdateContainerWeight();
        UpdateRecipe(player, Time.deltaTime);
    }

    public void OnOpenSkills()
    {
        if (Player.m_localPlayer != null) m_skillsDialog.Setup(Player.m_localPlayer);
    }

    public void SetActiveGroup(int index, bool playSound)
    {
        if (m_uiGroups.Length == 0) return;
        m_activeGroup = Mathf.Clamp(index, 0, m_uiGroups.Length - 1);
        for (int i = 0; i < m_uiGroups.Length; i++)
            if (m_uiGroups[i] != null) m_uiGroups[i].SetActive(i == m_activeGroup);
        if (playSound) m_groupSwitchEffects.Create(transform.position, Quaternion.identity);
    }

    public void SetActiveGroup(UIGroupHandler group, bool playSound)
    {
        int index = Array.IndexOf(m_uiGroups, group);
        if (index >= 0) SetActiveGroup(index, playSound);
    }

    public void UpdateContainer(Player player)
    {
        if (m_currentContainer != null && m_currentContainer.IsOwner())
        {
            m_container.gameObject.SetActive(true);
            m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
            m_containerName.text = m_currentContainer.GetInventory().GetName();
            if (Vector3.Distance(m_currentContainer.transform.position, player.transform.position) > m_autoCloseDistance) CloseContainer();
        }
        else
        {
            m_container.gameObject.SetActive(false);
            if (m_dragInventory != null && m_dragInventory != player.GetInventory()) SetupDragItem(null, null, 1);
        }
    }

    public void CloseContainer()
    {
        if (m_dragInventory != null && Player.m_localPlayer != null && m_dragInventory != Player.m_localPlayer.GetInventory()) SetupDragItem(null, null, 1);
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_containerGrid.UpdateInventory(null, null, null);
        m_container.gameObject.SetActive(false);
    }

    public void UpdateInventoryWeight(Player player)
    {
        m_weight.text = Mathf.CeilToInt(player.GetInventory().GetTotalWeight()) + "/" + Mathf.CeilToInt(player.GetMaxCarryWeight());
    }

    public void UpdateContainerWeight()
    {
        if (m_currentContainer != null) m_containerWeight.text = Mathf.CeilToInt(m_currentContainer.GetInventory().GetTotalWeight()).ToString();
    }

    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsTeleporting()) return;
        if (m_dragGo != null)
        {
            if (m_dragItem.m_shared.m_questItem && m_dragInventory != grid.GetInventory())
            {
                player.Message(MessageHud.MessageType.Center, "$msg_cantoffer");
                return;
            }
            if (m_dragInventory != grid.GetInventory() && player.IsItemEquiped(m_dragItem))
            {
                player.RemoveEquipAction(m_dragItem);
                player.UnequipItem(m_dragItem, true);
            }
            if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos)) SetupDragItem(null, null, 1);
            UpdateCraftingPanel();
            return;
        }
        if (item == null) return;
        if (mod == InventoryGrid.Modifier.Move)
        {
            if (item.m_shared.m_questItem || m_currentContainer == null) return;
            Inventory from = grid.GetInventory();
            Inventory target = from == m_currentContainer.GetInventory() ? player.GetInventory() : m_currentContainer.GetInventory();
            if (player.IsItemEquiped(item))
            {
                player.RemoveEquipAction(item);
                player.UnequipItem(item, true);
            }
            target.MoveItemToThis(from, item);
            m_moveItemEffects.Create(transform.position, Quaternion.identity);
        }
        else if (mod == InventoryGrid.Modifier.Split && item.m_stack > 1)
        {
            ShowSplitDialog(item, grid.GetInventory());
        }
        else if (mod == InventoryGrid.Modifier.Drop)
        {
            SetupDragItem(item, grid.GetInventory(), item.m_stack);
            OnDropOutside();
        }
        else
        {
            SetupDragItem(item, grid.GetInventory(), item.m_stack);
        }
        UpdateCraftingPanel();
    }

    public void ShowSplitDialog(ItemDrop.ItemData item, Inventory fromInventory) { SetupDragItem(item, fromInventory, item.m_stack / 2); }

    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null && Player.m_localPlayer != null) Player.m_localPlayer.UseItem(grid.GetInventory(), item, true);
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null) Destroy(m_dragGo);
        m_dragGo = null;
        m_dragItem = null;
        m_dragInventory = null;
        if (item == null) return;
        m_dragGo = GuiMake.Rect("drag_item", transform, typeof(Image)).gameObject;
        m_dragGo.GetComponent<Image>().sprite = item.GetIcon();
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    public void UpdateItemDrag()
    {
        if (m_dragGo == null) return;
        if (m_dragItem == null || m_dragInventory == null || !m_dragInventory.ContainsItem(m_dragItem)) SetupDragItem(null, null, 1);
    }

    public void OnDropOutside()
    {
        Player player = Player.m_localPlayer;
        if (m_dragItem == null || m_dragInventory == null || player == null || !m_dragInventory.ContainsItem(m_dragItem)) return;
        if (m_dragItem.m_shared.m_questItem) return;
        if (player.IsItemEquiped(m_dragItem) && m_dragAmount >= m_dragItem.m_stack) player.UnequipItem(m_dragItem, true);
        ItemDrop.ItemData dropped = m_dragItem;
        int amount = Mathf.Min(m_dragAmount, dropped.m_stack);
        if (amount >= dropped.m_stack)
        {
            m_dragInventory.RemoveItem(dropped);
        }
        else
        {
            m_dragInventory.RemoveItem(dropped, amount);
            dropped = dropped.Clone();
            dropped.m_stack = amount;
        }
        ItemDrop.DropItem(dropped, amount, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
        SetupDragItem(null, null, 1);
    }

    public void OnTakeAll()
    {
        if (m_currentContainer == null || Player.m_localPlayer == null) return;
        SetupDragItem(null, null, 1);
        m_currentContainer.TakeAll(Player.m_localPlayer);
    }

    public void OnStackAll()
    {
        if (m_currentContainer == null || Player.m_localPlayer == null) return;
        SetupDragItem(null, null, 1);
        m_currentContainer.StackAll();
    }

    // Down from the player's grid: the chest's top row below it.
    public void MoveToLowerInventoryGrid(Vector2i previousGridPosition)
    {
        if (m_currentContainer == null) return;
        SetActiveGroup(0, false);
        m_containerGrid.SetGamepadSelection(new Vector2i(previousGridPosition.x, 0));
    }

    // Up from the chest's grid: the player's bottom row above it.
    public void MoveToUpperInventoryGrid(Vector2i previousGridPosition)
    {
        SetActiveGroup(1, false);
        m_playerGrid.SetGamepadSelection(new Vector2i(previousGridPosition.x, Mathf.Max(0, m_playerGrid.GetInventory().GetHeight() - 1)));
    }

    public RectTransform GetSelectedGamepadElement()
    {
        RectTransform element = m_playerGrid.GetGamepadSelectedElement();
        return element != null ? element : m_containerGrid.GetGamepadSelectedElement();
    }

    public void ClearTouchSelection()
    {
        m_playerGrid.ClearTouchSelection();
        m_containerGrid.ClearTouchSelection();
    }

    // Crafting panel.
    public void OnTabCraftPressed()
    {
        m_tabCraft.interactable = false;
        m_tabUpgrade.interactable = true;
        UpdateCraftingPanel();
    }

    public void OnTabUpgradePressed()
    {
        m_tabCraft.interactable = true;
        m_tabUpgrade.interactable = false;
        UpdateCraftingPanel();
    }

    public void UpdateCraftingPanel(bool focusView = false)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        m_tempRecipes.Clear();
        CraftingStation station = player.GetCurrentCraftingStation();
        if (ObjectDB.instance != null)
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe == null || !recipe.m_enabled || recipe.m_item == null) continue;
                if (!player.NoCostCheat() && !player.m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name)) continue;
                CraftingStation need = recipe.GetRequiredStation(1);
                if (need != null && (station == null || station.m_name != need.m_name || station.GetLevel() < recipe.GetRequiredStationLevel(1))) continue;
                m_tempRecipes.Add(recipe);
            }
        UpdateRecipeList(m_tempRecipes);
    }

    public void UpdateRecipeList(List<Recipe> recipes)
    {
        Player player = Player.m_localPlayer;
        Recipe selected = m_selectedRecipe.Recipe;
        ItemDrop.ItemData selectedItem = m_selectedRecipe.ItemData;
        foreach (RecipeDataPair pair in m_availableRecipes)
            if (pair.InterfaceElement != null) Destroy(pair.InterfaceElement);
        m_availableRecipes.Clear();
        foreach (Recipe recipe in recipes)
        {
            if (InCraftTab())
            {
                AddRecipeToList(player, recipe, null, player.HaveRequirements(recipe, false, 1));
                continue;
            }
            var items = new List<ItemDrop.ItemData>();
            player.GetInventory().GetAllItems(recipe.m_item.m_itemData.m_shared.m_name, items);
            foreach (ItemDrop.ItemData item in items)
                if (item.m_quality < item.m_shared.m_maxQuality)
                    AddRecipeToList(player, recipe, item, player.HaveRequirements(recipe, false, item.m_quality + 1));
        }
        int keep = m_availableRecipes.FindIndex(p => p.Recipe == selected && p.ItemData == selectedItem);
        SetRecipe(keep >= 0 ? keep : 0, false);
    }

    public void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        GameObject element = Instantiate(m_recipeElementPrefab, m_recipeListRoot);
        element.SetActive(true);
        element.name = recipe.name;
        element.transform.Find("name").GetComponent<TMP_Text>().text = recipe.m_item.m_itemData.m_shared.m_name;
        element.transform.Find("icon").GetComponent<Image>().sprite = recipe.m_item.m_itemData.GetIcon();
        int index = m_availableRecipes.Count;
        Button button = element.GetComponent<Button>();
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(() => SetRecipe(index, false));
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, element, canCraft));
    }

    public void SetRecipe(int index, bool center)
    {
        // The center argument is ignored here. The game's version can scroll the recipe list to
        // bring the chosen entry into view.
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : default;
        m_selectedVariant = 0;
    }

    public void UpdateRecipe(Player player, float dt)
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        m_craftButton.gameObject.SetActive(m_craftTimer < 0f);
        m_craftCancelButton.gameObject.SetActive(m_craftTimer >= 0f);
        if (recipe == null)
        {
            m_recipeName.text = "";
            m_recipeDecription.text = "";
            m_craftButton.interactable = false;
            foreach (GameObject slot in m_recipeRequirementList) HideRequirement(slot.transform);
            return;
        }
        int quality = m_selectedRecipe.ItemData != null ? m_selectedRecipe.ItemData.m_quality + 1 : 1;
        m_recipeName.text = recipe.m_item.m_itemData.m_shared.m_name;
        m_recipeIcon.sprite = recipe.m_item.m_itemData.GetIcon();
        m_recipeDecription.text = recipe.m_item.m_itemData.m_shared.m_description;
        int index = 0;
        foreach (Piece.Requirement req in recipe.m_resources)
            if (index < m_recipeRequirementList.Length && SetupRequirement(m_recipeRequirementList[index].transform, req, player, true, quality, m_multiCraftAmount)) index++;
        for (; index < m_recipeRequirementList.Length; index++) HideRequirement(m_recipeRequirementList[index].transform);
        bool can = player.HaveRequirements(recipe, false, quality, m_multiCraftAmount) || player.NoCostCheat();
        m_craftButton.interactable = can && m_craftTimer < 0f;
        if (m_craftTimer >= 0f)
        {
            m_craftTimer += dt;
            if (m_craftTimer >= m_craftDuration)
            {
                DoCrafting(player);
                m_craftTimer = -1f;
            }
        }
    }

    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1)
    {
        if (req.m_resItem == null)
        {
            HideRequirement(elementRoot);
            return false;
        }
        int amount = req.GetAmount(quality) * craftMultiplier;
        if (amount <= 0)
        {
            HideRequirement(elementRoot);
            return false;
        }
        elementRoot.gameObject.SetActive(true);
        Image icon = elementRoot.Find("res_icon").GetComponent<Image>();
        icon.gameObject.SetActive(true);
        icon.sprite = req.m_resItem.m_itemData.GetIcon();
        elementRoot.Find("res_name").GetComponent<TMP_Text>().text = req.m_resItem.m_itemData.m_shared.m_name;
        TMP_Text count = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
        count.text = amount.ToString();
        count.color = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) < amount ? Color.red : Color.white;
        UITooltip tip = elementRoot.GetComponent<UITooltip>();
        if (tip != null) tip.m_text = req.m_resItem.m_itemData.m_shared.m_name;
        return true;
    }

    public static void HideRequirement(Transform elementRoot) { elementRoot.gameObject.SetActive(false); }

    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_selectedRecipe.Recipe == null) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftVariant = m_selectedVariant;
        m_craftTimer = 0f;
        if (m_craftDuration <= 0f || player.NoCostCheat())
        {
            DoCrafting(player);
            m_craftTimer = -1f;
        }
    }

    public void OnCraftCancelPressed() { m_craftTimer = -1f; }

    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null) return;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        ItemDrop.ItemData made = m_craftRecipe.m_item.m_itemData;
        if (quality > made.m_shared.m_maxQuality) return;
        if (!player.HaveRequirements(m_craftRecipe, false, quality, m_multiCraftAmount) && !player.NoCostCheat()) return;
        Inventory inventory = player.GetInventory();
        if (m_craftUpgradeItem != null && !inventory.ContainsItem(m_craftUpgradeItem)) return;
        int amount = m_craftRecipe.m_amount * m_multiCraftAmount;
        if (m_craftUpgradeItem == null && !inventory.CanAddItem(m_craftRecipe.m_item.gameObject, amount))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noroom");
            return;
        }
        if (m_craftUpgradeItem != null)
        {
            player.UnequipItem(m_craftUpgradeItem, true);
            Vector2i at = m_craftUpgradeItem.m_gridPos;
            inventory.RemoveItem(m_craftUpgradeItem);
            inventory.AddItem(m_craftRecipe.m_item.gameObject.name, 1, quality, m_craftVariant, player.GetPlayerID(), player.GetPlayerName(), at, false, false, true);
        }
        else
        {
            inventory.AddItem(m_craftRecipe.m_item.gameObject.name, amount, quality, m_craftVariant, player.GetPlayerID(), player.GetPlayerName(), new Vector2i(-1, -1), false, false, true);
        }
        if (!player.NoCostCheat()) player.ConsumeResources(m_craftRecipe.m_resources, quality, -1, m_multiCraftAmount);
        m_craftItemDoneEffects.Create(player.transform.position, Quaternion.identity);
        UpdateCraftingPanel();
    }

    public bool CanRepair(ItemDrop.ItemData item)
    {
        Player player = Player.m_localPlayer;
        if (player == null || !item.m_shared.m_canBeReparied) return false;
        CraftingStation station = player.GetCurrentCraftingStation();
        if (station == null) return false;
        Recipe recipe = ObjectDB.instance.GetRecipe(item);
        if (recipe == null) return false;
        CraftingStation need = recipe.GetRequiredStation(item.m_quality);
        return need != null && need.m_name == station.m_name && station.GetLevel() >= recipe.GetRequiredStationLevel(item.m_quality);
    }

    public bool HaveRepairableItems()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return false;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability() && CanRepair(item)) return true;
        return false;
    }

    public void RepairOneItem()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability() && CanRepair(item))
            {
                item.m_durability = item.GetMaxDurability();
                m_repairItemDoneEffects.Create(player.transform.position, Quaternion.identity);
                player.Message(MessageHud.MessageType.Center, "$msg_repaired " + item.m_shared.m_name);
                return;
            }
    }
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    public Inventory m_inventory;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    public RectTransform m_gridRoot, m_tooltipAnchor;
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    public int m_width = 4, m_height = 4;
    public UIGroupHandler m_uiGroup;
    public Scrollbar m_scrollbar;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    public Action<Vector2i> OnMoveToUpperInventoryGrid, OnMoveToLowerInventoryGrid;
    public Vector2i m_selected = new Vector2i(0, 0);

    public void Awake()
    {
        if (m_gridRoot != null) return;
        m_gridRoot = GuiMake.Rect("Root", transform);
        m_tooltipAnchor = (RectTransform)transform;
        m_uiGroup = gameObject.AddComponent<UIGroupHandler>();
        RectTransform prefab = GuiMake.Rect("InventoryElement", transform, typeof(Image), typeof(Button), typeof(InventoryElement), typeof(UITooltip));
        m_elementPrefab = prefab.gameObject;
        GuiMake.Place(prefab, 0f, 0f, 64f, 64f);
        // The slot's blank picture, as the game's slots have one.
        prefab.GetComponent<Image>().sprite = Sprite.Create(new Texture2D(64, 64), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        InventoryElement element = m_elementPrefab.GetComponent<InventoryElement>();
        element.m_button = m_elementPrefab.GetComponent<Button>();
        element.m_button.targetGraphic = prefab.GetComponent<Image>();
        element.m_tooltip = m_elementPrefab.GetComponent<UITooltip>();
        element.m_icon = GuiMake.Rect("icon", prefab, typeof(Image)).GetComponent<Image>();
        element.m_durability = GuiMake.Rect("durability", prefab, typeof(GuiBar)).GetComponent<GuiBar>();
        element.m_equiped = GuiMake.Rect("equiped", prefab, typeof(Image)).GetComponent<Image>();
        element.m_queued = GuiMake.Rect("queued", prefab, typeof(Image)).GetComponent<Image>();
        element.m_noteleport = GuiMake.Rect("noteleport", prefab, typeof(Image)).GetComponent<Image>();
        element.m_food = GuiMake.Rect("foodicon", prefab, typeof(Image)).GetComponent<Image>();
        element.m_amount = GuiMake.Text("amount", prefab, "");
        element.m_quality = GuiMake.Text("quality", prefab, "");
        element.m_selected = GuiMake.Rect("selected", prefab, typeof(Image)).gameObject;
        element.m_dropFocus = GuiMake.Rect("dropfocus", prefab, typeof(Image)).gameObject;
        m_elementPrefab.SetActive(false);
    }

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGamepad();
        UpdateGui(player, dragItem);
    }

    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int width = m_inventory != null ? m_inventory.GetWidth() : 0, height = m_inventory != null ? m_inventory.GetHeight() : 0;
        if (width != m_width || height != m_height || m_elements.Count != width * height || m_elements.Exists(x => x == null))
        {
            foreach (InventoryElement old in m_elements)
                if (old != null) Destroy(old.gameObject);
            m_elements.Clear();
            m_width = width;
            m_height = height;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    GameObject go = Instantiate(m_elementPrefab, m_gridRoot);
                    go.SetActive(true);
                    ((RectTransform)go.transform).anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                    InventoryElement element = go.GetComponent<InventoryElement>();
                    element.Position = new Vector2i(x, y);
                    element.m_grid = this;
                    element.m_button.onClick = new Button.ButtonClickedEvent();
                    element.m_button.onClick.AddListener(() => OnLeftClick(element));
                    m_elements.Add(element);
                }
        }
        foreach (InventoryElement element in m_elements)
        {
            element.m_used = false;
            element.m_icon.enabled = false;
            element.m_amount.enabled = false;
            element.m_quality.enabled = false;
            element.m_equiped.enabled = false;
            element.m_queued.enabled = false;
            element.m_noteleport.enabled = false;
            element.m_food.enabled = false;
            element.m_durability.gameObject.SetActive(false);
            element.m_tooltip.Set("", "");
        }
        if (m_inventory == null) return;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            InventoryElement element = GetElement(item.m_gridPos.x, item.m_gridPos.y, width);
            if (element == null) continue;
            element.m_used = true;
            element.m_icon.enabled = true;
            element.m_icon.sprite = item.GetIcon();
            element.m_icon.color = item == dragItem ? Color.grey : Color.white;
            element.m_amount.enabled = item.m_shared.m_maxStackSize > 1;
            element.m_amount.text = item.m_stack + "/" + item.m_shared.m_maxStackSize;
            element.m_quality.enabled = item.m_shared.m_maxQuality > 1;
            element.m_quality.text = item.m_quality.ToString();
            element.m_equiped.enabled = player != null && item.m_equipped;
            element.m_noteleport.enabled = !item.m_shared.m_teleportable;
            element.m_food.enabled = item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f;
            element.m_tooltip.Set(item.m_shared.m_name, ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, item.m_worldLevel));
            bool worn = item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
            element.m_durability.gameObject.SetActive(worn);
            if (worn) element.m_durability.SetValue(item.GetDurabilityPercentage());
        }
    }

    // The d-pad moves the active grid's selection; up from its top row or down from its bottom row
    // hands over to the grid above or below.
    public void UpdateGamepad()
    {
        if (m_inventory == null) return;
        if (m_uiGroup != null && m_uiGroup.IsActive)
        {
            int dx = (ZInput.GetButtonDown("JoyDPadRight") ? 1 : 0) - (ZInput.GetButtonDown("JoyDPadLeft") ? 1 : 0);
            int dy = (ZInput.GetButtonDown("JoyDPadDown") ? 1 : 0) - (ZInput.GetButtonDown("JoyDPadUp") ? 1 : 0);
            if (dy < 0 && m_selected.y <= 0) OnMoveToUpperInventoryGrid?.Invoke(m_selected);
            else if (dy > 0 && m_selected.y >= m_inventory.GetHeight() - 1) OnMoveToLowerInventoryGrid?.Invoke(m_selected);
            else m_selected = new Vector2i(m_selected.x + dx, m_selected.y + dy);
        }
        m_selected = new Vector2i(Mathf.Clamp(m_selected.x, 0, Mathf.Max(0, m_inventory.GetWidth() - 1)), Mathf.Clamp(m_selected.y, 0, Mathf.Max(0, m_inventory.GetHeight() - 1)));
    }

    public InventoryElement GetElement(int x, int y, int width)
    {
        int index = y * width + x;
        return x >= 0 && x < width && index >= 0 && index < m_elements.Count ? m_elements[index] : null;
    }

    public Modifier CurrentModifier()
    {
        if (ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift)) return Modifier.Split;
        if (ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl)) return Modifier.Move;
        return Modifier.Select;
    }

    public void OnLeftClick(InventoryElement element)
    {
        if (m_inventory == null || element == null) return;
        m_onSelected?.Invoke(this, m_inventory.GetItemAt(element.Position.x, element.Position.y), element.Position, CurrentModifier());
    }

    public void OnRightClick(InventoryElement element)
    {
        if (m_inventory == null || element == null) return;
        m_onRightClick?.Invoke(this, m_inventory.GetItemAt(element.Position.x, element.Position.y), element.Position);
    }

    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData itemAt = m_inventory.GetItemAt(pos.x, pos.y);
        if (itemAt == item) return true;
        if (itemAt != null && (itemAt.m_shared.m_name != item.m_shared.m_name || itemAt.m_quality != item.m_quality || itemAt.m_shared.m_maxStackSize == 1))
        {
            if (item.m_stack != amount) return false;
            Vector2i old = item.m_gridPos;
            if (Player.m_localPlayer != null && fromInventory != m_inventory && Player.m_localPlayer.IsItemEquiped(itemAt))
            {
                Player.m_localPlayer.RemoveEquipAction(itemAt);
                Player.m_localPlayer.UnequipItem(itemAt, true);
            }
            m_inventory.RemoveItem(itemAt);
            if (!m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y))
            {
                m_inventory.AddItem(itemAt, pos);
                return false;
            }
            fromInventory.AddItem(itemAt, old);
            return true;
        }
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }

    public void ResetView() { m_selected = new Vector2i(0, 0); }

    // Clamped to the grid on its next update.
    public void SetGamepadSelection(Vector2i pos) { m_selected = pos; }

    public RectTransform GetGamepadSelectedElement()
    {
        if (m_uiGroup == null || !m_uiGroup.IsActive || m_inventory == null) return null;
        InventoryElement element = GetElement(m_selected.x, m_selected.y, m_inventory.GetWidth());
        return element != null ? (RectTransform)element.transform : null;
    }

    public void ClearTouchSelection()
    {
        foreach (InventoryElement element in m_elements)
            if (element != null) element.m_selected.SetActive(false);
    }
}

public class InventoryElement : MonoBehaviour
{
    public Vector2i Position;
    public InventoryGrid m_grid;
    public bool m_used;
    public Button m_button;
    public Image m_icon, m_equiped, m_queued, m_noteleport, m_food;
    public GuiBar m_durability;
    public UITooltip m_tooltip;
    public TMP_Text m_quality, m_amount;
    public GameObject m_selected, m_dropFocus;
}

namespace StandIn
{
    // Builds the stand-in GUI's plain UI objects.
    public static class GuiMake
    {
        public static RectTransform Rect(string name, Transform parent, params Type[] components)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            foreach (Type type in components) go.AddComponent(type);
            return (RectTransform)go.transform;
        }

        public static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
        }

        public static TMP_Text Text(string name, Transform parent, string text)
        {
            TMP_Text label = Rect(name, parent, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            label.text = text;
            return label;
        }

        // A requirement row: the item's icon, name and amount.
        public static GameObject Requirement(string name, Transform parent)
        {
            RectTransform row = Rect(name, parent, typeof(Image), typeof(UITooltip));
            Rect("res_icon", row, typeof(Image));
            Text("res_name", row, "");
            Text("res_amount", row, "");
            return row.gameObject;
        }

        public static Button Button(string name, Transform parent, string label, UnityEngine.Events.UnityAction onClick)
        {
            RectTransform rect = Rect(name, parent, typeof(Image), typeof(Button), typeof(ButtonSfx));
            Text("Text", rect, label);
            Button button = rect.GetComponent<Button>();
            button.onClick.AddListener(onClick);
            return button;
        }
    }
}
