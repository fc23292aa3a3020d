// Stand-in for the game's player: Player (stats, food, equipment queue, crafting requirements, place mode, save data), its controller, profile, camera and tombstone (global namespace).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public enum PlayerStatType { Deaths, Beehives, BeesHarvested, ItemStackAll, Portals }

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public class MinorActionData
    {
        public enum ActionType { Equip, Unequip, Reload }
        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public string m_progressText = "";
        public float m_time;
        public float m_duration;
    }

    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
        public bool CanEatAgain() => m_time < m_item.m_shared.m_foodBurnTime / 2f;
    }

    public static Player m_localPlayer;
    public static List<Player> s_players = new List<Player>();
    public static FieldInfo[] s_equipmentModifierSourceFields = Array.FindAll(typeof(ItemDrop.ItemData.SharedData).GetFields(),
        f => f.FieldType == typeof(float) && f.Name.EndsWith("Modifier"));

    public long m_playerID;
    public string m_playerName = "";
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public List<Food> m_foods = new List<Food>();
    public List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    public float[] m_equipmentModifierValues = new float[s_equipmentModifierSourceFields.Length];
    public Skills m_skills;
    public float m_baseHP = 25f, m_baseStamina = 50f;
    public float m_stamina = 50f, m_maxStamina = 50f, m_eitr, m_maxEitr;
    public float m_staminaRegen = 6f, m_eitrRegen = 2f, m_healthRegenTimer;
    public float m_maxCarryWeight = 300f;
    public float m_maxInteractDistance = 5f;
    public float m_autoPickupRange = 2f;
    public bool m_enableAutoPickup = true;
    public float m_adrenaline;
    public bool m_noPlacementCost;
    public bool m_teleporting, m_distantTeleport;
    public float m_teleportTimer;
    public Vector3 m_teleportTargetPos;
    public Quaternion m_teleportTargetRot;
    public CraftingStation m_currentStation;
    public PieceTable m_buildPieces;
    public GameObject m_placementGhost;
    public GameObject m_hovering;
    public GameObject m_tombstone;
    public StatusEffect m_guardianSE;
    public float m_guardianPowerCooldown;
    public EffectList m_removeEffects = new EffectList();

    public static List<Player> GetAllPlayers() => s_players;
    public static bool IsPlacementGhost(GameObject obj) => m_localPlayer != null && obj != null && m_localPlayer.m_placementGhost == obj;

    // The first player with a live network object (or none at all) becomes the local player.
    public override void Awake()
    {
        base.Awake();
        if (!s_players.Contains(this)) s_players.Add(this);
        m_inventory.m_onChanged += OnInventoryChanged;
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        m_skills.m_player = this;
        // The player prefab's model carries the animator and its event relay.
        if (GetComponentInChildren<CharacterAnimEvent>() == null)
        {
            GameObject visual = new GameObject("Visual");
            visual.transform.SetParent(transform, false);
            visual.AddComponent<Animator>();
            visual.AddComponent<CharacterAnimEvent>();
        }
        m_faction = Faction.Players;
        m_health = m_baseHP;
        m_hitPoints = m_baseHP;
        if (m_localPlayer == null && (m_nview == null || m_nview.IsValid())) SetLocalPlayer();
    }

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (profile != null && m_playerID == 0L) SetPlayerID(profile.GetPlayerID(), profile.GetName());
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public override bool IsPlayer() => true;
    public void SetPlayerID(long playerID, string name) { m_playerID = playerID; m_playerName = name; }
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public override Skills GetSkills() => m_skills;
    public override bool IsTeleporting() => m_teleporting;
    public bool IsTeleportable(bool allowAllItems = false) => m_inventory.IsTeleportable(allowAllItems);
    public override GameObject GetHoverObject() => m_hovering;

    // What the player looks at within reach (from the eyes along the facing).
    public void UpdateHover()
    {
        // Hover is cast from a fixed eye height along the body's facing. The game casts from the
        // camera's view instead.
        Vector3 eye = transform.position + Vector3.up * 1.6f;
        m_hovering = null;
        float best = float.MaxValue;
        foreach (RaycastHit hit in Physics.RaycastAll(eye, transform.forward, m_maxInteractDistance))
            if (hit.collider != null && hit.collider.GetComponentInParent<Player>() != this && hit.distance < best)
            {
                best = hit.distance;
                m_hovering = hit.collider.gameObject;
            }
    }
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public bool NoCostCheat() => m_noPlacementCost;
    public bool InPlaceMode() => m_buildPieces != null;
    public Piece GetSelectedPiece() => m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;
    public List<Food> GetFoods() => m_foods;
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public void AddAdrenaline(float v) => m_adrenaline += v;
    public override bool InMinorAction() => m_actionQueue.Count > 0;

    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown)
    {
        se = m_guardianSE;
        cooldown = m_guardianPowerCooldown;
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool insertFront = false)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon, insertFront);
    }

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (skill != Skills.SkillType.None) m_skills.RaiseSkill(skill, value);
    }

    public override float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
            if (item != null) armor += item.GetArmor();
        return armor;
    }

    public override void Update()
    {
        base.Update();
        if (this != m_localPlayer || IsDead()) return;
        float dt = Time.deltaTime;
        UpdateTeleport(dt);
        UpdateHover();
        UpdateFood(dt, false);
        UpdateStats(dt);
        UpdateActionQueue(dt);
        UpdateEquipment(dt);
        m_currentAttack?.Update(dt);
        AutoPickup(dt);
        if (!TakeInput()) return;
        for (int i = 1; i <= 8; i++)
            if (ZInput.GetButtonDown("Hotbar" + i)) UseHotbarItem(i);
        if (ZInput.GetButtonDown("Use")) Interact(m_hovering, false, ZInput.GetButton("AltPlace"));
        if (InPlaceMode() && ZInput.GetButtonDown("Remove")) RemovePiece();
        if (InPlaceMode() && ZInput.GetButtonDown("Attack")) PlacePiece(GetSelectedPiece());
        if (!InPlaceMode() && ZInput.GetButtonDown("Attack")) StartAttack(null, false);
    }

    // Use on what the player looks at: the first Interactable up its parents.
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable target = go != null ? go.GetComponentInParent<Interactable>() : null;
        return target != null && target.Interact(this, hold, alt);
    }

    // The hammer's remove: the piece looked at goes, with its resources, when it may be removed.
    public bool RemovePiece()
    {
        Piece piece = m_hovering != null ? m_hovering.GetComponentInParent<Piece>() : null;
        if (piece == null) return false;
        if (!piece.CanBeRemoved())
        {
            Message(MessageHud.MessageType.Center, "$msg_cantremovenow");
            return false;
        }
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear != null) wear.Remove();
        else ZNetScene.instance.Destroy(piece.gameObject);
        m_removeEffects.Create(piece.transform.position, Quaternion.identity);
        return true;
    }

    public override void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        UpdateAvailablePiecesList();
    }

    // The hammer's place: the piece goes up two metres in front of the player, who pays for it, when
    // the player has what it needs.
    public bool PlacePiece(Piece piece)
    {
        if (piece == null) return false;
        // Only the resource counts are checked here. There is no crafting-station range or
        // placement-ghost test as in the game.
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        GameObject go = Instantiate(piece.gameObject, transform.position + transform.forward * 2f, transform.rotation);
        go.GetComponent<Piece>().SetCreator(m_playerID);
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources, 0);
        return true;
    }

    public bool TakeInput() => !InventoryGui.IsVisible() && !Menu.IsVisible() && !TextInput.IsVisible() && !Minimap.IsOpen()
        && (Chat.instance == null || !Chat.instance.HasFocus()) && !GameCamera.InFreeFly();

    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    // ---- stats and food

    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food f in m_foods)
        {
            hp += f.m_health;
            stamina += f.m_stamina;
            eitr += f.m_eitr;
        }
    }

    public bool CanEat(ItemDrop.ItemData item)
    {
        foreach (Food f in m_foods)
            if (f.m_item.m_shared.m_name == item.m_shared.m_name && !f.CanEatAgain()) return false;
        return m_foods.Count < 3 || m_foods.Exists(f => f.m_item.m_shared.m_name == item.m_shared.m_name);
    }

    public bool EatFood(ItemDrop.ItemData item)
    {
        if (!CanEat(item)) return false;
        m_foods.RemoveAll(f => f.m_item.m_shared.m_name == item.m_shared.m_name);
        ItemDrop.ItemData.SharedData s = item.m_shared;
        m_foods.Add(new Food { m_name = item.m_dropPrefab != null ? item.m_dropPrefab.name : s.m_name, m_item = item, m_time = s.m_foodBurnTime, m_health = s.m_food, m_stamina = s.m_foodStamina, m_eitr = s.m_foodEitr });
        UpdateFood(0f, true);
        return true;
    }

    public override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData s = item.m_shared;
        bool food = s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f;
        if (food && !EatFood(item)) return false;
        if (s.m_consumeStatusEffect != null) m_seman.AddStatusEffect(s.m_consumeStatusEffect, true);
        return food || s.m_consumeStatusEffect != null;
    }

    public void UpdateFood(float dt, bool forceUpdate)
    {
        foreach (Food f in m_foods) f.m_time -= dt;
        m_foods.RemoveAll(f => f.m_time <= 0f);
        // Each food counts in full until its time runs out. In the game a food's bonus falls away
        // as its time runs down.
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp);
        m_maxStamina = stamina;
        m_maxEitr = eitr;
        m_stamina = Mathf.Min(m_stamina, m_maxStamina);
        m_eitr = Mathf.Min(m_eitr, m_maxEitr);
    }

    // Stamina and eitr come back each second; health every ten seconds by the foods' regen.
    public void UpdateStats(float dt)
    {
        float sm = 1f, em = 1f, hm = 1f;
        m_seman.ModifyStaminaRegen(ref sm);
        m_seman.ModifyEitrRegen(ref em);
        // Stamina comes back every frame, with no pause after use. The game waits a short delay
        // after stamina is spent before it regenerates.
        m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * sm * dt);
        m_eitr = Mathf.Min(m_maxEitr, m_eitr + m_eitrRegen * (em + GetEquipmentEitrRegenModifier()) * dt);
        m_healthRegenTimer += dt;
        if (m_healthRegenTimer < 10f) return;
        m_healthRegenTimer = 0f;
        float regen = 1f;
        foreach (Food f in m_foods) regen += f.m_item.m_shared.m_foodRegen;
        m_seman.ModifyHealthRegen(ref hm);
        Heal(regen * hm);
    }

    public bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);

    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();

    public float GetEquipmentEitrRegenModifier()
    {
        float v = 0f;
        foreach (ItemDrop.ItemData item in Slots()) if (item != null) v += item.m_shared.m_eitrRegenModifier;
        return v;
    }

    // Each modifier value is the sum of that shared-data field over the equipped items.
    public void UpdateModifiers()
    {
        for (int i = 0; i < m_equipmentModifierValues.Length; i++)
        {
            float v = 0f;
            foreach (ItemDrop.ItemData item in Slots())
                if (item != null) v += (float)s_equipmentModifierSourceFields[i].GetValue(item.m_shared);
            m_equipmentModifierValues[i] = v;
        }
    }

    public void OnInventoryChanged()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) m_knownMaterial.Add(item.m_shared.m_name);
        UpdateKnownRecipesList();
        UpdateModifiers();
    }

    // Items in reach fly to the player while the load allows.
    public void AutoPickup(float dt)
    {
        if (IsTeleporting() || !m_enableAutoPickup) return;
        foreach (Collider c in Physics.OverlapSphere(transform.position + Vector3.up, m_autoPickupRange))
        {
            ItemDrop drop = c != null ? c.GetComponentInParent<ItemDrop>() : null;
            // A drop already taken (its network object gone, itself not yet) is not taken twice.
            if (drop == null || (drop.m_nview != null && !drop.m_nview.IsValid()) || !drop.CanPickup() || !m_inventory.CanAddItem(drop.m_itemData)) continue;
            if (drop.m_itemData.GetWeight() + m_inventory.GetTotalWeight() > GetMaxCarryWeight()) continue;
            Pickup(drop.gameObject, true, true);
        }
    }

    // ---- equipment actions

    public override bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (item == null || !item.IsEquipable()) return false;
        if (InAttack()) return true;
        if (item.m_shared.m_equipDuration <= 0f)
        {
            if (IsItemEquiped(item)) UnequipItem(item);
            else EquipItem(item);
        }
        else if (IsItemEquiped(item)) QueueUnequipAction(item);
        else QueueEquipAction(item);
        return true;
    }

    public void QueueEquipAction(ItemDrop.ItemData item)
    {
        if (item == null) return;
        if (IsEquipActionQueued(item)) { RemoveEquipAction(item); return; }
        m_actionQueue.Add(new MinorActionData { m_type = MinorActionData.ActionType.Equip, m_item = item, m_duration = item.m_shared.m_equipDuration, m_progressText = "$hud_equipping " + item.m_shared.m_name });
    }

    public void QueueUnequipAction(ItemDrop.ItemData item)
    {
        if (item == null) return;
        if (IsEquipActionQueued(item)) { RemoveEquipAction(item); return; }
        m_actionQueue.Add(new MinorActionData { m_type = MinorActionData.ActionType.Unequip, m_item = item, m_duration = item.m_shared.m_equipDuration, m_progressText = "$hud_unequipping " + item.m_shared.m_name });
    }

    public bool IsEquipActionQueued(ItemDrop.ItemData item) => item != null && m_actionQueue.Exists(a => a.m_item == item
        && (a.m_type == MinorActionData.ActionType.Equip || a.m_type == MinorActionData.ActionType.Unequip));

    public void RemoveEquipAction(ItemDrop.ItemData item) => m_actionQueue.RemoveAll(a => a.m_item == item
        && (a.m_type == MinorActionData.ActionType.Equip || a.m_type == MinorActionData.ActionType.Unequip));

    public void UpdateActionQueue(float dt)
    {
        if (m_actionQueue.Count == 0) return;
        MinorActionData action = m_actionQueue[0];
        action.m_time += dt;
        if (action.m_time < action.m_duration) return;
        m_actionQueue.RemoveAt(0);
        if (action.m_type == MinorActionData.ActionType.Equip) EquipItem(action.m_item);
        else if (action.m_type == MinorActionData.ActionType.Unequip) UnequipItem(action.m_item);
    }

    public bool GetActionProgress(out string name, out float progress, out MinorActionData data)
    {
        data = m_actionQueue.Count > 0 ? m_actionQueue[0] : null;
        name = data?.m_progressText;
        progress = data != null && data.m_duration > 0f ? Mathf.Clamp01(data.m_time / data.m_duration) : 0f;
        return data != null;
    }

    public void EquipInventoryItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
            if (item.m_equipped)
            {
                item.m_equipped = false;
                EquipItem(item, false);
            }
    }

    public void UnequipDeathDropItems()
    {
        UnequipItem(m_rightItem, false);
        UnequipItem(m_leftItem, false);
        UnequipItem(m_ammoItem, false);
    }

    // ---- teleport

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

    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        // The move happens after a fixed two seconds. The game also waits for the destination area
        // to load.
        if (m_teleportTimer < 2f) return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        m_teleporting = false;
    }

    // ---- recipes, pieces and requirements

    public bool KnowStationLevel(string name, int level) => m_knownStations.TryGetValue(name, out int have) && have >= level;

    public void UpdateKnownRecipesList()
    {
        if (ObjectDB.instance != null)
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
                if (recipe != null && recipe.m_enabled && recipe.m_item != null && !m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name) && HaveRequirements(recipe, true, 0))
                    m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
        List<PieceTable> tables = new List<PieceTable>();
        m_inventory.GetAllPieceTables(tables);
        foreach (PieceTable table in tables)
            foreach (GameObject go in table.m_pieces)
            {
                Piece piece = go != null ? go.GetComponent<Piece>() : null;
                if (piece != null && piece.m_enabled && HaveRequirements(piece, RequirementMode.IsKnown)) m_knownRecipes.Add(piece.m_name);
            }
        UpdateAvailablePiecesList();
    }

    public void UpdateAvailablePiecesList()
    {
        if (m_buildPieces != null) m_buildPieces.UpdateAvailable(m_knownRecipes, this, false, m_noPlacementCost);
    }

    public bool RequiredCraftingStation(Recipe recipe, int qualityLevel)
    {
        CraftingStation need = recipe.m_craftingStation;
        if (need == null) return true;
        return m_currentStation != null && m_currentStation.m_name == need.m_name && m_currentStation.GetLevel() >= Math.Max(recipe.m_minStationLevel, qualityLevel);
    }

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (discover)
        {
            if (recipe.m_craftingStation != null && !KnowStationLevel(recipe.m_craftingStation.m_name, recipe.m_minStationLevel)) return false;
        }
        else if (!RequiredCraftingStation(recipe, qualityLevel)) return false;
        if (!discover && m_noPlacementCost) return true;
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (req.m_resItem == null) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (discover) { if (req.m_amount > 0 && !m_knownMaterial.Contains(name)) return false; }
            else if (m_inventory.CountItems(name) < req.GetAmount(qualityLevel) * amount) return false;
        }
        return true;
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (mode != RequirementMode.IsKnown && m_noPlacementCost) return true;
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem == null) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.IsKnown) { if (!m_knownMaterial.Contains(name)) return false; }
            else if (mode == RequirementMode.CanAlmostBuild) { if (!m_inventory.HaveItem(name)) return false; }
            else if (m_inventory.CountItems(name) < req.m_amount) return false;
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
            if (req.m_resItem != null)
            {
                int amount = req.GetAmount(qualityLevel) * multiplier;
                if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
            }
    }

    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier)
    {
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (req.m_resItem == null) continue;
            amount = req.GetAmount(qualityLevel) * craftMultiplier;
            extraAmount = req.m_extraAmountOnlyOneIngredient;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (item.m_shared.m_name == name && inventory.CountItems(name, item.m_quality) >= amount) return item;
        }
        amount = 0;
        extraAmount = 0;
        return null;
    }

    // ---- death and saving

    public override void OnDeath()
    {
        // What is worn and held is still on when the grave is made, which takes it all off.
        CreateTombStone();
        m_foods.Clear();
        m_actionQueue.Clear();
        m_seman.RemoveAllStatusEffects(true);
        m_skills.OnDeath();
        if (Game.instance != null && this == m_localPlayer)
        {
            // A death pin marks the grave on the map.
            if (Minimap.instance != null) Minimap.instance.AddPin(transform.position, Minimap.PinType.Death, "", true, false);
            Game.instance.IncrementPlayerStat(PlayerStatType.Deaths);
            Game.instance.RequestRespawn(10f, true);
        }
    }

    // Everything carried goes into a grave at the player's place.
    public void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0) return;
        UnequipAllItems();
        GameObject go = m_tombstone != null ? Instantiate(m_tombstone, transform.position, transform.rotation) : new GameObject("Player_tombstone");
        go.transform.position = transform.position;
        // A grave is a network object, as the game's grave prefab is.
        if (go.GetComponent<ZNetView>() == null) go.AddComponent<ZNetView>();
        Container container = go.GetComponent<Container>() ?? go.AddComponent<Container>();
        TombStone stone = go.GetComponent<TombStone>() ?? go.AddComponent<TombStone>();
        Inventory grave = container.GetInventory();
        // The grave is as big as the player's inventory, so all that was carried fits.
        grave.m_width = m_inventory.GetWidth();
        grave.SetHeight(m_inventory.GetHeight());
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
            if (grave.AddItem(item)) m_inventory.RemoveItem(item);
        stone.Setup(m_playerName, m_playerID);
    }

    public void Save(ZPackage pkg)
    {
        // This layout holds far less than the game's player save. Save and Load here must stay in
        // the same field order, and data from the game's save cannot be read by this Load.
        pkg.Write(1);
        pkg.Write(GetMaxHealth());
        pkg.Write(GetHealth());
        pkg.Write(m_stamina);
        m_inventory.Save(pkg);
        WriteSet(pkg, m_knownRecipes);
        WriteSet(pkg, m_knownMaterial);
        pkg.Write(m_knownStations.Count);
        foreach (KeyValuePair<string, int> kv in m_knownStations) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_foods.Count);
        foreach (Food f in m_foods) { pkg.Write(f.m_name); pkg.Write(f.m_time); }
        m_skills.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        m_health = pkg.ReadSingle();
        m_hitPoints = pkg.ReadSingle();
        // A player saved dead rises with full health.
        if (m_hitPoints <= 0f) m_hitPoints = m_health;
        m_stamina = pkg.ReadSingle();
        m_inventory.Load(pkg);
        ReadSet(pkg, m_knownRecipes);
        ReadSet(pkg, m_knownMaterial);
        m_knownStations.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_knownStations[pkg.ReadString()] = pkg.ReadInt();
        m_customData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_foods.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            string name = pkg.ReadString();
            float time = pkg.ReadSingle();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
            m_foods.Add(new Food { m_name = name, m_item = drop.m_itemData, m_time = time, m_health = s.m_food, m_stamina = s.m_foodStamina, m_eitr = s.m_foodEitr });
        }
        m_skills.Load(pkg);
        EquipInventoryItems();
        UpdateFood(0f, true);
    }

    public static void WriteSet(ZPackage pkg, HashSet<string> set)
    {
        pkg.Write(set.Count);
        foreach (string s in set) pkg.Write(s);
    }

    public static void ReadSet(ZPackage pkg, HashSet<string> set)
    {
        set.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) set.Add(pkg.ReadString());
    }
}

public class PlayerController : MonoBehaviour
{
    public Player m_character;

    public void Awake() => m_character = GetComponent<Player>();

    public bool TakeInput() => m_character != null && m_character == Player.m_localPlayer && m_character.TakeInput();
}

// A character's save: the player's id and name and its saved player data.
public class PlayerProfile
{
    public static bool s_bypassCheatChecks;
    public long m_playerID;
    public string m_playerName;
    public byte[] m_playerData;

    public PlayerProfile(string name, long playerID)
    {
        m_playerName = name;
        m_playerID = playerID;
    }

    public long GetPlayerID() => m_playerID;
    public string GetName() => m_playerName;

    public void SavePlayerData(Player player)
    {
        ZPackage pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, m_playerName);
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
    }
}

public class PlayerCustomizaton : MonoBehaviour
{
    public static PlayerCustomizaton s_barber;
    public static bool IsBarberGuiVisible() => s_barber != null && s_barber.isActiveAndEnabled;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public bool m_freeFly;
    public Camera m_camera;

    public void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
    }

    public void OnDestroy() { if (instance == this) instance = null; }
    public static bool InFreeFly() => instance != null && instance.m_freeFly;
}

// A dead player's grave: a container that remembers its owner.
public class TombStone : MonoBehaviour, Hoverable, Interactable
{
    public Container m_container;
    public ZNetView m_nview;
    public string m_ownerName = "";
    public long m_owner;

    public void Awake()
    {
        m_container = GetComponent<Container>();
        m_nview = GetComponent<ZNetView>();
    }

    public void Setup(string ownerName, long ownerUID)
    {
        m_ownerName = ownerName;
        m_owner = ownerUID;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_owner, ownerUID);
    }

    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner, m_owner) : m_owner;
    public string GetHoverName() => m_ownerName;
    public string GetHoverText() => m_ownerName + (IsOwner() ? "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open" : "");
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public bool IsOwner() => Player.m_localPlayer != null && GetOwner() == Player.m_localPlayer.GetPlayerID();

    public bool EasyFitInInventory(Player player)
    {
        Inventory into = player.GetInventory(), from = m_container.GetInventory();
        int free = into.GetEmptySlots() - from.NrOfItems();
        if (free < 0)
            foreach (ItemDrop.ItemData item in from.GetAllItems())
                if (into.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) >= item.m_stack) free++;
        return free >= 0 && into.GetTotalWeight() + from.GetTotalWeight() <= player.GetMaxCarryWeight();
    }

    // The owner takes everything back; the empty grave goes away.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        Player player = character as Player;
        // Anyone but the owner gets nothing here, and so does an owner whose things would not fit.
        // In the game the grave then opens as an ordinary container.
        if (hold || player == null || !IsOwner()) return false;
        Inventory from = m_container.GetInventory();
        if (!EasyFitInInventory(player)) return false;
        m_container.TakeAll(player);
        if (from.NrOfItems() == 0)
        {
            if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
            else Destroy(gameObject);
        }
        return true;
    }
}
