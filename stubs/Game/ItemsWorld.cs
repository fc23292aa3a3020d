// Stand-in for the game's containers, item database, recipes, build pieces, crafting stations, wards, effects, portals, ships and other world objects (global namespace).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Minimal versions of world objects that keep only enough state and networking to run. Several
/// register themselves in a static list in Awake and leave it in OnDestroy, and most lasting values
/// live on the ZDO of the object's ZNetView. A container fills its Inventory once from its
/// DropTable when its owner first loads it. While it is the owner, it saves the inventory bytes
/// into the ZDO on every change, and each second it reloads them when the stored bytes differ from
/// the last ones seen. Opening, stacking and taking all go as an RPC request and response: the
/// answering peer checks privacy, claims ownership when it grants, and replies with the result.
/// Damage to a WearNTear goes by RPC to the owner, which lowers the stored health and, once health
/// reaches zero, removes the object and drops the piece's recoverable resources.
/// </summary>
public class DropTable
{
    public List<DropData> m_drops = new List<DropData>();

    public class DropData
    {
        public GameObject m_item;
        public int m_stackMin = 1;
        public int m_stackMax = 1;
        public float m_weight = 1f;
    }

    public List<ItemDrop.ItemData> GetDropListItems()
    {
        List<ItemDrop.ItemData> list = new List<ItemDrop.ItemData>();
        foreach (DropData d in m_drops)
        {
            ItemDrop drop = d.m_item != null ? d.m_item.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = d.m_item;
            item.m_stack = UnityEngine.Random.Range(d.m_stackMin, d.m_stackMax + 1);
            list.Add(item);
        }
        return list;
    }
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    public ZNetView m_rootObjectOverride;
    public GameObject m_wagon;
    public GameObject m_open;
    public GameObject m_closed;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public ZNetView m_nview;
    public Piece m_piece;
    public Inventory m_inventory;
    public bool m_inUse;
    public bool m_loading;
    public byte[] m_lastData;

    public void Awake()
    {
        m_nview = m_rootObjectOverride ? m_rootObjectOverride.GetComponent<ZNetView>() : GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespons", RPC_OpenRespons);
        m_nview.Register<long>("RPC_RequestStack", RPC_RequestStack);
        m_nview.Register<bool>("RPC_StackResponse", RPC_StackResponse);
        m_nview.Register<long>("RequestTakeAll", RPC_RequestTakeAll);
        m_nview.Register<bool>("TakeAllRespons", RPC_TakeAllResponse);
        if (m_nview.IsOwner() && !m_nview.GetZDO().GetBool(ZDOVars.s_addedDefaultItems, false))
        {
            AddDefaultItems();
            m_nview.GetZDO().Set(ZDOVars.s_addedDefaultItems, true);
        }
        Load();
        InvokeRepeating(nameof(CheckForChanges), 0f, 1f);
    }

    public void AddDefaultItems()
    {
        foreach (ItemDrop.ItemData item in m_defaultItems.GetDropListItems()) m_inventory.AddItem(item);
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
    public bool IsInUse() => m_inUse || (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1);

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
        if (m_open != null) m_open.SetActive(inUse);
        if (m_closed != null) m_closed.SetActive(!inUse);
        (inUse ? m_openEffects : m_closeEffects).Create(transform.position, transform.rotation);
    }
    public string GetHoverName() => m_name;

    public string GetHoverText()
    {
        string text = m_inventory.NrOfItems() == 0 ? m_name + " ( $piece_container_empty )" : m_name;
        text += "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public bool CheckAccess(long playerID)
    {
        switch (m_privacy)
        {
            case PrivacySetting.Private: return m_piece == null || m_piece.GetCreator() == 0 || m_piece.GetCreator() == playerID;
            default: return true;
        }
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position)) return true;
        Player player = character as Player;
        long id = player != null ? player.GetPlayerID() : 0L;
        if (!CheckAccess(id))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        m_nview.InvokeRPC("RequestOpen", id);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public void RPC_RequestOpen(long uid, long playerID)
    {
        bool granted = !IsInUse() && CheckAccess(playerID);
        if (granted) m_nview.ClaimOwnership();
        m_nview.InvokeRPC(uid, "OpenRespons", granted);
    }

    public void RPC_OpenRespons(long uid, bool granted)
    {
        if (Player.m_localPlayer == null) return;
        if (granted && InventoryGui.instance != null) InventoryGui.instance.Show(this);
        else if (!granted) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    public void StackAll()
    {
        if (Player.m_localPlayer != null) m_nview.InvokeRPC("RPC_RequestStack", Player.m_localPlayer.GetPlayerID());
    }

    public void RPC_RequestStack(long uid, long playerID)
    {
        bool granted = CheckAccess(playerID);
        if (granted) m_nview.ClaimOwnership();
        m_nview.InvokeRPC(uid, "RPC_StackResponse", granted);
    }

    public void RPC_StackResponse(long uid, bool granted)
    {
        if (granted && Player.m_localPlayer != null) m_inventory.StackAll(Player.m_localPlayer.GetInventory(), true);
    }

    public bool TakeAll(Humanoid character)
    {
        Player player = character as Player;
        m_nview.InvokeRPC("RequestTakeAll", player != null ? player.GetPlayerID() : 0L);
        return true;
    }

    public void RPC_RequestTakeAll(long uid, long playerID)
    {
        bool granted = CheckAccess(playerID);
        if (granted) m_nview.ClaimOwnership();
        m_nview.InvokeRPC(uid, "TakeAllRespons", granted);
    }

    public void RPC_TakeAllResponse(long uid, bool granted)
    {
        if (granted && Player.m_localPlayer != null) Player.m_localPlayer.GetInventory().MoveAll(m_inventory);
    }

    public void OnContainerChanged()
    {
        if (!m_loading && IsOwner()) Save();
    }

    public void CheckForChanges()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        Load();
        if (m_autoDestroyEmpty && IsOwner() && !IsInUse() && m_inventory.NrOfItems() == 0) m_nview.Destroy();
    }

    public void Save()
    {
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_lastData = pkg.GetArray();
        m_nview.GetZDO().Set(ZDOVars.s_items, m_lastData);
    }

    public void Load()
    {
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_items, null);
        if (data == null || (m_lastData != null && System.Linq.Enumerable.SequenceEqual(data, m_lastData))) return;
        m_lastData = data;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(data)); }
        finally { m_loading = false; }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
            if (item != null && item.name == name) return item;
        return null;
    }

    public GameObject GetItemPrefab(int hash)
    {
        foreach (GameObject item in m_items)
            if (item != null && item.name.GetStableHashCode() == hash) return item;
        return null;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (Recipe recipe in m_recipes)
            if (recipe != null && recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return recipe;
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects)
            if (se != null && se.NameHash() == nameHash) return se;
        return null;
    }

    // Takes over another database's content (the game does this when the main menu's database hands over).
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public CraftingStation GetRequiredStation(int quality) => m_craftingStation != null ? m_craftingStation : m_repairStation;
    public int GetRequiredStationLevel(int quality) => Math.Max(1, m_minStationLevel) + (quality - 1);
    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        need = 0;
        singleReqItem = null;
        return m_amount * craftMultiplier;
    }
}

public class Piece : StaticTarget
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Feasts = 5, Food = 6, Meads = 7, Max = 8, All = 100 }
    public static List<Piece> s_allPieces = new List<Piece>();
    public bool m_targetNonPlayerBuilt = true;
    public Sprite m_icon;
    public string m_name = "";
    public string m_description = "";
    public bool m_enabled = true;
    public PieceCategory m_category;
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_waterPiece;
    public bool m_clipEverything;
    public bool m_notOnWood;
    public bool m_notOnTiltingSurface;
    public bool m_inCeilingOnly;
    public bool m_notOnFloor;
    public bool m_noClipping;
    public bool m_onlyInTeleportArea;
    public bool m_allowedInDungeons;
    public bool m_vegetationGroundOnly;
    public bool m_canBeRemoved = true;
    public bool m_primaryTarget;
    public bool m_randomTarget = true;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public ZNetView m_nview;
    public long m_creator;

    public void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_creator = m_nview.GetZDO().GetLong("creator", 0L);
    }

    public void OnDestroy() => s_allPieces.Remove(this);

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set("creator", uid);
    }

    public long GetCreator() => m_creator;
    public bool IsCreator() => Player.m_localPlayer != null && m_creator == Player.m_localPlayer.GetPlayerID();
    public bool IsPlacedByPlayer() => m_creator != 0L;
    public bool CanBeRemoved() => m_canBeRemoved;
    public bool IsPriorityTarget() => m_primaryTarget && (m_targetNonPlayerBuilt || IsPlacedByPlayer());
    public bool IsRandomTarget() => m_randomTarget && (m_targetNonPlayerBuilt || IsPlacedByPlayer());

    // Drops what removing the piece gives back (the recoverable resources).
    public void DropResources()
    {
        foreach (Requirement req in m_resources)
        {
            if (req.m_resItem == null || !req.m_recover || req.m_amount <= 0) continue;
            ItemDrop.DropItem(req.m_resItem.m_itemData, req.m_amount, transform.position + Vector3.up, Quaternion.identity);
        }
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel)
        {
            return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
        }
    }
}

public class StaticTarget : MonoBehaviour { }

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public bool m_useCategories = true;
    public Piece.PieceCategory m_selectedCategory;
    public List<List<Piece>> m_availablePieces = new List<List<Piece>>();
    public Vector2i[] m_selectedPiece = new Vector2i[(int)Piece.PieceCategory.Max];

    // Sorts the table's enabled pieces into their categories (all in one list when categories are off).
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        for (int i = 0; i < (int)Piece.PieceCategory.Max; i++) m_availablePieces.Add(new List<Piece>());
        foreach (GameObject go in m_pieces)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece == null || !piece.m_enabled) continue;
            if (knownRecipies != null && !noPlacementCost && !knownRecipies.Contains(piece.m_name)) continue;
            int cat = m_useCategories ? Math.Min((int)piece.m_category, (int)Piece.PieceCategory.Max - 1) : 0;
            m_availablePieces[cat].Add(piece);
        }
    }

    public Piece GetSelectedPiece()
    {
        int cat = (int)m_selectedCategory;
        if (cat < 0 || cat >= m_availablePieces.Count) return null;
        Vector2i at = m_selectedPiece[cat];
        int index = at.y * 15 + at.x;
        List<Piece> list = m_availablePieces[cat];
        return index >= 0 && index < list.Count ? list[index] : null;
    }
}

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public Sprite m_icon;
    public bool m_hasCraftTab = true;
    public EffectList m_craftItemEffects = new EffectList();
    public EffectList m_craftItemDoneEffects = new EffectList();
    public EffectList m_repairItemDoneEffects = new EffectList();
    public CraftingStation m_upgrader;
    public int m_level = 1;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_allStations.Contains(this)) m_allStations.Add(this);
    }

    public void OnDestroy() => m_allStations.Remove(this);

    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat) return false;
        Player player = user as Player;
        if (player == null || !CheckUsable(player, true)) return false;
        player.SetCraftingStation(this);
        if (InventoryGui.instance != null) InventoryGui.instance.Show(null);
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverName() => m_name;
    public string GetHoverText() => Localization.instance != null ? Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use") : m_name;
    /// <summary>
    /// In this stub every player can always use the station, and the message flag is ignored,
    /// unlike the game, where the station can refuse use, for example when it lacks a required roof
    /// or fire.
    /// </summary>
    public bool CheckUsable(Player player, bool showMessage = true) => true;
    /// <summary>
    /// In this stub the checkExtensions flag is ignored and the result is just m_level, so nearby
    /// station extensions never raise it, unlike the game, where they add to the level.
    /// </summary>
    public int GetLevel(bool checkExtensions = true) => m_level;
}

public class WearNTear : MonoBehaviour
{
    public static List<WearNTear> s_allInstances = new List<WearNTear>();
    public Action m_onDestroyed;
    public Action m_onDamaged;
    public bool m_supports = true;
    public float m_health = 100f;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public ZNetView m_nview;
    public Piece m_piece;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        s_allInstances.Add(this);
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public void OnDestroy() => s_allInstances.Remove(this);
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        ApplyDamage(hit.m_damage.GetTotalDamage(), hit);
    }

    public bool ApplyDamage(float damage, HitData hitData = null)
    {
        if (damage <= 0f) return false;
        float health = GetHealth() - damage;
        m_nview.GetZDO().Set("health", health);
        m_onDamaged?.Invoke();
        if (health <= 0f) Destroy(hitData);
        return true;
    }

    public void Remove(bool blockDrop = false)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (!blockDrop && m_piece != null) m_piece.DropResources();
        m_onDestroyed?.Invoke();
        m_nview.Destroy();
    }

    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        m_destroyedEffect.Create(transform.position, transform.rotation);
        Remove(blockDrop);
    }
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_follow;
        public bool m_randomRotation;
        public bool m_scale;
    }

    // Spawns every enabled effect prefab at the position (attached to the parent when asked).
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, GameObject source = null)
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (!e.m_enabled || e.m_prefab == null || (variant >= 0 && e.m_variant >= 0 && e.m_variant != variant)) continue;
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, e.m_randomRotation ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) : baseRot);
            if (e.m_scale) go.transform.localScale = Vector3.one * scale;
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent);
            made.Add(go);
        }
        return made.ToArray();
    }
}

public class PrivateArea : MonoBehaviour, Hoverable, Interactable
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public string m_name = "Guard stone";
    public float m_radius = 10f;
    public bool m_enabledByDefault;
    public Piece m_piece;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    public void OnDestroy() => m_allAreas.Remove(this);
    public bool IsEnabled() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool("enabled", m_enabledByDefault) : m_enabledByDefault;
    public void SetEnabled(bool on) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("enabled", on); else m_enabledByDefault = on; }
    public bool IsInside(Vector3 point, float radius) => Vector3.Distance(transform.position, point) < m_radius + radius;

    public List<KeyValuePair<long, string>> GetPermittedPlayers()
    {
        List<KeyValuePair<long, string>> list = new List<KeyValuePair<long, string>>();
        if (m_nview == null || !m_nview.IsValid()) return list;
        int n = m_nview.GetZDO().GetInt("permitted", 0);
        for (int i = 0; i < n; i++) list.Add(new KeyValuePair<long, string>(m_nview.GetZDO().GetLong("pu_id" + i, 0L), m_nview.GetZDO().GetString("pu_name" + i, "")));
        return list;
    }

    public bool IsPermitted(long playerID)
    {
        foreach (KeyValuePair<long, string> p in GetPermittedPlayers())
            if (p.Key == playerID) return true;
        return false;
    }

    // True when no enabled ward that the local player neither built nor is permitted on covers the point.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long id = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea area in m_allAreas)
        {
            if (area == null || !area.IsEnabled() || !area.IsInside(point, radius)) continue;
            if (area.m_piece != null && area.m_piece.GetCreator() == id) continue;
            if (area.IsPermitted(id)) continue;
            if (flash && Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_privatezone");
            return false;
        }
        return true;
    }

    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name;
    public bool Interact(Humanoid user, bool hold, bool alt) { if (!hold && m_piece != null && m_piece.IsCreator()) SetEnabled(!IsEnabled()); return true; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class TeleportWorld : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    public float m_exitDistance = 1f;
    public bool m_allowAllItems;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.Register<string>("SetTag", RPC_SetTag);
    }

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag, "") : "";
    public void SetText(string text) { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("SetTag", text); }
    public void RPC_SetTag(long sender, string tag) { if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_tag, tag); }
    public string GetHoverName() => "$piece_portal";
    public string GetHoverText() => "$piece_portal_tag: \"" + GetText() + "\"";
    public bool Interact(Humanoid user, bool hold, bool alt) { if (!hold && TextInput.instance != null) TextInput.instance.RequestText(this, "$piece_portal_tag", 10); return true; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    // The other portal with the same tag, if any.
    public ZDO FindTarget()
    {
        string tag = GetText();
        foreach (TeleportWorld other in FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
            if (other != this && other.m_nview != null && other.m_nview.IsValid() && other.GetText() == tag) return other.m_nview.GetZDO();
        return null;
    }

    public bool HaveTarget() => FindTarget() != null;
    public bool TargetFound() => HaveTarget();

    public void Teleport(Player player)
    {
        ZDO target = FindTarget();
        if (target == null || !player.GetInventory().IsTeleportable(m_allowAllItems)) return;
        Quaternion rot = target.GetRotation();
        player.TeleportTo(target.GetPosition() + rot * Vector3.forward * m_exitDistance + Vector3.up, rot, true);
    }
}

public class TeleportWorldTrigger : MonoBehaviour
{
    public TeleportWorld m_teleportWorld;

    public void Awake() => m_teleportWorld = GetComponentInParent<TeleportWorld>();

    public void OnTriggerEnter(Collider colliderIn)
    {
        Player player = colliderIn.GetComponent<Player>();
        if (player == null || player != Player.m_localPlayer || m_teleportWorld == null) return;
        m_teleportWorld.Teleport(player);
    }
}

public class Ship : MonoBehaviour
{
    public static List<Ship> Instances = new List<Ship>();
    public GameObject m_sailObject;
    public Cloth m_sailCloth;
    public float m_sailSize = 1f;

    public void OnEnable() => Instances.Add(this);
    public void OnDisable() => Instances.Remove(this);
    public void FixedUpdate() => UpdateSailSize(Time.fixedDeltaTime);
    public void UpdateSailSize(float dt) { if (m_sailObject != null) m_sailObject.transform.localScale = new Vector3(1f, m_sailSize, 1f); }
}

public class ParticleMist : MonoBehaviour
{
    public static ParticleMist instance;
    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }
}

public class Floating : MonoBehaviour
{
    public float m_waterLevelOffset;
    public float m_forceDistance = 1f;
    public float m_force = 0.5f;
    public float m_balanceForceFraction = 0.02f;
    public float m_damping = 0.05f;
    public EffectList m_impactEffects = new EffectList();
}

public class MapTable : MonoBehaviour, Interactable
{
    public EffectList m_writeEffects = new EffectList();

    // Use writes the player's shared map (the saved pins) onto the table.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (hold || nview == null || !nview.IsValid() || Minimap.instance == null) return false;
        nview.GetZDO().Set("data", Minimap.instance.GetSharedMapData(nview.GetZDO().GetByteArray("data")));
        m_writeEffects.Create(transform.position, transform.rotation);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }
    public static List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type = Type.None;
    public float m_radius = 5f;

    public void Awake() => s_allAreas.Add(this);
    public void OnDestroy() => s_allAreas.Remove(this);

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea a in s_allAreas)
            if (a != null && (a.m_type & type) != 0 && Vector3.Distance(a.transform.position, p) <= a.m_radius + radius) return a;
        return null;
    }
}
