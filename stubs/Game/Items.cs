// Stand-in for the game's items and inventories: Inventory, ItemDrop with ItemData/SharedData, Vector2i, the item save format and the hover/interact interfaces (global namespace).
using System;
using System.Collections.Generic;
using UnityEngine;

public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public interface TextReceiver { string GetText(); void SetText(string text); }

// The game's version type: a version number (major.minor.build) that compares as System.Version does, and
// the item record formats (109 kept a legacy bit 0 in the last byte, 110 writes it cleared).
public sealed class Version : IComparable<Version>, IEquatable<Version>
{
    public enum Item { Legacy = 109, Current = 110 }
    public readonly System.Version m_value;
    public Version(int major, int minor, int build = 0) { m_value = new System.Version(major, minor, build); }
    public Version(System.Version value) { m_value = value ?? new System.Version(); }
    public int Major => m_value.Major;
    public int Minor => m_value.Minor;
    public int Build => m_value.Build;
    public static bool TryParse(string text, out Version version)
    {
        bool ok = System.Version.TryParse(text, out System.Version v);
        version = ok ? new Version(v) : null;
        return ok;
    }
    public int CompareTo(Version other) => other is null ? 1 : m_value.CompareTo(other.m_value);
    public bool Equals(Version other) => !(other is null) && m_value.Equals(other.m_value);
    public override bool Equals(object o) => o is Version v && Equals(v);
    public override int GetHashCode() => m_value.GetHashCode();
    public override string ToString() => m_value.ToString();
    public static bool operator ==(Version a, Version b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(Version a, Version b) => !(a == b);
    public static bool operator <(Version a, Version b) => Compare(a, b) < 0;
    public static bool operator >(Version a, Version b) => Compare(a, b) > 0;
    public static bool operator <=(Version a, Version b) => Compare(a, b) <= 0;
    public static bool operator >=(Version a, Version b) => Compare(a, b) >= 0;
    public static implicit operator System.Version(Version v) => v?.m_value;
    private static int Compare(Version a, Version b) => a is null ? (b is null ? 0 : -1) : a.CompareTo(b);
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;
    public static readonly Vector2i zero = new Vector2i(0, 0);
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2i v && Equals(v);
    public override int GetHashCode() => x * 7919 ^ y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public float m_totalWeight;
    public bool m_temoraryInventory;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetHeight(int height) { m_height = height; Changed(); }
    public int NrOfItems() => m_inventory.Count;
    public float GetTotalWeight() => m_totalWeight;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public void GetAllItems(string name, List<ItemDrop.ItemData> items)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name) items.Add(item);
    }

    public void GetAllPieceTables(List<PieceTable> tables)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_buildPieces != null && !tables.Contains(item.m_shared.m_buildPieces)) tables.Add(item.m_shared.m_buildPieces);
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    public int GetEmptySlots()
    {
        return m_width * m_height - m_inventory.Count;
    }


    // The first free cell; items that do not go first fill row 1 and below before row 0 (the hotbar).
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int i = 0; i < m_height; i++)
        {
            int y = topFirst || m_height == 1 ? i : (i + 1) % m_height;
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    public bool TopFirst(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.ItemType t = item.m_shared.m_itemType;
        return t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
            || t == ItemDrop.ItemData.ItemType.Bow || t == ItemDrop.ItemData.ItemType.Shield || t == ItemDrop.ItemData.ItemType.Tool || t == ItemDrop.ItemData.ItemType.Torch;
    }

    // Whether two items may share a stack.
    public static bool Stackable(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel && a.m_shared.m_maxStackSize > 1;
    }

    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int space = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_worldLevel == (int)worldLevel) space += Math.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
        return space;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = GetEmptySlots() * max;
        if (max > 1)
            foreach (ItemDrop.ItemData have in m_inventory)
                if (Stackable(have, item)) room += Math.Max(0, max - have.m_stack);
        return room >= stack;
    }

    // Tops up partial stacks first, then fills the first free cells; what does not fit stays in item.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        if (item.m_stack <= 0) return true;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        if (max > 1)
            foreach (ItemDrop.ItemData have in m_inventory)
            {
                if (item.m_stack <= 0) break;
                if (have == item || !Stackable(have, item) || have.m_stack >= max) continue;
                int n = Math.Min(max - have.m_stack, item.m_stack);
                have.m_stack += n;
                item.m_stack -= n;
            }
        bool ok = true;
        while (item.m_stack > 0)
        {
            Vector2i pos = FindEmptySlot(TopFirst(item));
            if (pos.x < 0) { ok = false; break; }
            ItemDrop.ItemData put = item.m_stack <= max ? item : item.Clone();
            put.m_stack = Math.Min(item.m_stack, max);
            put.m_gridPos = pos;
            m_inventory.Add(put);
            if (put == item) break;
            item.m_stack -= max;
        }
        Changed();
        return ok;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        ItemDrop.ItemData at = GetItemAt(pos.x, pos.y);
        if (at != null)
        {
            if (!Stackable(at, item) || at.m_stack + item.m_stack > at.m_shared.m_maxStackSize) return false;
            at.m_stack += item.m_stack;
        }
        else
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    // Moves up to amount of item into cell x,y: merged into a matching stack or placed as a copy; item's stack goes
    // down by what moved (within this inventory a whole stack just changes cell).
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool fromMove)
    {
        amount = Math.Min(amount, item.m_stack);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height || amount <= 0) return false;
        ItemDrop.ItemData at = GetItemAt(x, y);
        bool all = true;
        if (at == item) return true;
        if (at != null)
        {
            if (!Stackable(at, item)) return false;
            int n = Math.Min(at.m_shared.m_maxStackSize - at.m_stack, amount);
            if (n <= 0) return false;
            at.m_stack += n;
            item.m_stack -= n;
            all = n == amount;
        }
        else if (amount == item.m_stack && m_inventory.Contains(item))
        {
            item.m_gridPos = new Vector2i(x, y);
        }
        else
        {
            ItemDrop.ItemData clone = item.Clone();
            clone.m_stack = amount;
            clone.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(clone);
            item.m_stack -= amount;
        }
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return all;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false)
    {
        return AddItem(name, stack, quality, variant, crafterID, crafterName, new Vector2i(-1, -1), false, pickedUp, false);
    }

    // Makes a new item from the prefab of that name and adds it, at position when one is given.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool cheated, bool pickedUp, bool dropIfFullInv)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Math.Max(1, stack);
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_cheated = cheated;
        item.m_pickedUp = pickedUp;
        item.m_worldLevel = (byte)Game.m_worldLevel;
        item.m_durability = item.GetMaxDurability();
        bool ok;
        if (position.x >= 0)
        {
            ok = AddItem(item, item.m_stack, position.x, position.y, false);
            if (ok) item = GetItemAt(position.x, position.y);
        }
        else ok = AddItem(item);
        if (!ok && item.m_stack > 0)
        {
            if (!dropIfFullInv || Player.m_localPlayer == null) return null;
            ItemDrop.DropItem(item, item.m_stack, Player.m_localPlayer.transform.position + Vector3.up, Quaternion.identity);
        }
        return item;
    }

    // The loader's add: an item of the prefab with that hash, with every saved field.
    public bool AddItem(int prefabHash, int stack, float durability, Vector2i pos, bool equipped, int quality, int variant, long crafterID, string crafterName, Dictionary<string, string> customData, int worldLevel, bool pickedUp, bool cheated, bool skipPositionCheck)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabHash) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_durability = durability;
        item.m_equipped = equipped;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_customData = customData != null ? new Dictionary<string, string>(customData) : new Dictionary<string, string>();
        item.m_worldLevel = (byte)worldLevel;
        item.m_pickedUp = pickedUp;
        item.m_cheated = cheated;
        bool free = pos.x >= 0 && pos.y >= 0 && pos.x < m_width && pos.y < m_height && GetItemAt(pos.x, pos.y) == null;
        if (free || skipPositionCheck)
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
            Changed();
            return true;
        }
        return AddItem(item);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality) || (worldLevelBased && item.m_worldLevel < Game.m_worldLevel)) continue;
            int n = Math.Min(item.m_stack, amount);
            item.m_stack -= n;
            amount -= n;
            if (item.m_stack <= 0) m_inventory.RemoveAt(i);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if ((name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality) && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel)) n += item.m_stack;
        return n;
    }

    public bool HaveItem(string name, bool matchWorldLevel = true) => CountItems(name, -1, matchWorldLevel) > 0;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public bool ContainsItemByName(string name)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name) return true;
        return false;
    }

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if ((isPrefabName ? item.m_dropPrefab != null && item.m_dropPrefab.name == name : item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality)) return item;
        return null;
    }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        return m_inventory.FindAll(i => i.m_equipped);
    }

    public bool IsTeleportable(bool allowAllItems = false)
    {
        // The world modifier that lets everything through counts as well.
        if (allowAllItems || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll))) return true;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (!item.m_shared.m_teleportable) return false;
        return true;
    }

    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == this) return;
        if (AddItem(item)) fromInventory.RemoveItem(item);
        else if (item.m_stack <= 0) fromInventory.RemoveItem(item);
        else fromInventory.Changed();
    }

    // A whole stack moved onto an empty cell of another inventory goes over as the same item.
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (fromInventory != this && amount >= item.m_stack && x >= 0 && y >= 0 && x < m_width && y < m_height && GetItemAt(x, y) == null)
        {
            fromInventory.m_inventory.Remove(item);
            item.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(item);
            fromInventory.Changed();
            Changed();
            return true;
        }
        bool ok = AddItem(item, amount, x, y, true);
        if (fromInventory != this)
        {
            if (item.m_stack <= 0 || m_inventory.Contains(item)) fromInventory.m_inventory.Remove(item);
            fromInventory.Changed();
        }
        return ok;
    }

    // Everything goes over: into the same cell where that is free, else wherever it fits.
    public void MoveAll(Inventory fromInventory)
    {
        List<ItemDrop.ItemData> rest = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.m_inventory))
            if (!MoveItemToThis(fromInventory, item, item.m_stack, item.m_gridPos.x, item.m_gridPos.y)) rest.Add(item);
        foreach (ItemDrop.ItemData item in rest)
            if (AddItem(item) || item.m_stack <= 0) fromInventory.m_inventory.Remove(item);
        fromInventory.Changed();
        Changed();
    }

    // Moves everything that tops up a stack already in this inventory; returns how many items moved.
    public int StackAll(Inventory fromInventory, bool message)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.m_inventory))
        {
            if (item.m_equipped || item.m_shared.m_maxStackSize <= 1 || !ContainsItemByName(item.m_shared.m_name)) continue;
            int before = item.m_stack;
            if (AddItem(item) || item.m_stack <= 0) fromInventory.m_inventory.Remove(item);
            moved += before - Math.Max(0, item.m_stack);
        }
        if (moved > 0) { fromInventory.Changed(); Changed(); }
        if (message && moved > 0 && Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_stackall " + moved);
        return moved;
    }

    public void UpdateTotalWeight()
    {
        float w = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) w += item.GetWeight();
        m_totalWeight = w;
    }

    // The one change notice (callers pass false, false): weight is recounted and m_onChanged raised.
    public void Changed(bool skipWeight = false, bool skipNotify = false)
    {
        if (!skipWeight) UpdateTotalWeight();
        if (!skipNotify) m_onChanged?.Invoke();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write((int)Version.Item.Current);
        pkg.Write((ushort)m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory) item.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        int count = version >= 108 ? pkg.ReadUShort() : pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            (int prefab, ItemDrop.ItemData d) = ItemDrop.ItemData.Load(pkg, (Version.Item)version);
            if (prefab != 0 && d.m_stack > 0)
                AddItem(prefab, d.m_stack, d.m_durability, d.m_gridPos, d.m_equipped, d.m_quality, d.m_variant, d.m_crafterID, d.m_crafterName, d.m_customData, d.m_worldLevel, d.m_pickedUp, d.m_cheated, false);
        }
        Changed();
    }
}

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public static List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;
    public Floating m_floating;
    public float m_spawnTime;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_floating = GetComponent<Floating>();
        m_spawnTime = Time.time;
        // A spawned copy names its prefab, never itself (a copy's reference to its own prefab is made to point at the copy).
        if ((m_itemData.m_dropPrefab == null || m_itemData.m_dropPrefab == gameObject) && ObjectDB.instance != null) m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(PrefabName(gameObject.name));
        // Only live, networked drops are listed (a prefab template has no valid view).
        if (m_nview == null || !m_nview.IsValid()) return;
        if (!s_instances.Contains(this)) s_instances.Add(this);
        m_nview.Register("RequestOwn", RPC_RequestOwn);
        if (m_nview.GetZDO().GetBool("hasItemData", false)) LoadFromZDO(m_itemData, m_nview.GetZDO());
        else if (m_nview.IsOwner()) SaveToZDO(m_itemData, m_nview.GetZDO());
    }

    public void OnDestroy() => s_instances.Remove(this);

    public static string PrefabName(string name)
    {
        int at = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (at >= 0 ? name.Substring(0, at) : name).Trim();
    }

    public bool CanPickup(bool autoPickupDelay = true)
    {
        if (m_nview == null || !m_nview.IsValid()) return true;
        return !autoPickupDelay || Time.time - m_spawnTime > 0.5f;
    }

    public void RequestOwn()
    {
        if (m_nview == null || !m_nview.IsValid() || m_nview.IsOwner()) return;
        m_nview.InvokeRPC("RequestOwn");
    }

    public void RPC_RequestOwn(long uid)
    {
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Math.Max(1, Math.Min(stack, m_itemData.m_shared.m_maxStackSize));
        Save();
    }

    public void Save()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) SaveToZDO(m_itemData, m_nview.GetZDO());
    }

    public void Load()
    {
        if (m_nview != null && m_nview.IsValid()) LoadFromZDO(m_itemData, m_nview.GetZDO());
    }

    public string GetHoverText() => Localization.instance != null ? Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup") : GetHoverName();
    public string GetHoverName() => m_itemData.m_stack > 1 ? m_itemData.m_shared.m_name + " x" + m_itemData.m_stack : m_itemData.m_shared.m_name;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null || !CanPickup(false)) return false;
        return user.Pickup(gameObject, true, false);
    }

    // Moves this drop into the user's inventory (what fits); the drop goes away when all of it fitted (Humanoid.Pickup calls this).
    public bool Pickup(Humanoid user)
    {
        Inventory inv = user.GetInventory();
        if (inv == null) return false;
        // The drop's own item goes into the inventory, as the game's pickup does.
        ItemData item = m_itemData;
        item.m_pickedUp = true;
        bool all = inv.AddItem(item);
        if (all || item.m_stack <= 0)
        {
            if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
            else Destroy(gameObject);
            return true;
        }
        SetStack(item.m_stack);
        return false;
    }

    public bool UseItem(Humanoid user, ItemData item) => false;

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null) return null;
        GameObject copy = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = copy.GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    // A freshly spawned drop: full durability, this world level, saved to its ZDO.
    public static void OnCreateNew(ItemDrop item, bool cheated = false)
    {
        if (item == null) return;
        item.m_itemData.m_durability = item.m_itemData.GetMaxDurability();
        item.m_itemData.m_worldLevel = (byte)Game.m_worldLevel;
        item.m_itemData.m_cheated = cheated;
        item.Save();
    }

    public static void SaveToZDO(ItemData item, ZDO zdo)
    {
        zdo.Set("hasItemData", true);
        zdo.Set("durability", item.m_durability);
        zdo.Set("stack", item.m_stack);
        zdo.Set("quality", item.m_quality);
        zdo.Set("variant", item.m_variant);
        zdo.Set("crafterID", item.m_crafterID);
        zdo.Set("crafterName", item.m_crafterName ?? "");
        zdo.Set("worldLevel", (int)item.m_worldLevel);
        zdo.Set("pickedUp", item.m_pickedUp);
        zdo.Set("cheated", item.m_cheated);
        zdo.Set("dataCount", item.m_customData.Count);
        int i = 0;
        foreach (KeyValuePair<string, string> kv in item.m_customData)
        {
            zdo.Set("data_" + i, kv.Key);
            zdo.Set("data__" + i++, kv.Value);
        }
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo)
    {
        item.m_durability = zdo.GetFloat("durability", item.m_durability);
        item.m_stack = zdo.GetInt("stack", item.m_stack);
        item.m_quality = zdo.GetInt("quality", item.m_quality);
        item.m_variant = zdo.GetInt("variant", item.m_variant);
        item.m_crafterID = zdo.GetLong("crafterID", item.m_crafterID);
        item.m_crafterName = zdo.GetString("crafterName", item.m_crafterName);
        item.m_worldLevel = (byte)zdo.GetInt("worldLevel", item.m_worldLevel);
        item.m_pickedUp = zdo.GetBool("pickedUp", item.m_pickedUp);
        item.m_cheated = zdo.GetBool("cheated", item.m_cheated);
        int n = zdo.GetInt("dataCount", 0);
        item.m_customData.Clear();
        for (int i = 0; i < n; i++) item.m_customData[zdo.GetString("data_" + i, "")] = zdo.GetString("data__" + i, "");
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public byte m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public bool m_cheated;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsEquipable()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.Tool || t == ItemType.OneHandedWeapon || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Bow
                || t == ItemType.Shield || t == ItemType.Helmet || t == ItemType.Chest || t == ItemType.Legs || t == ItemType.Shoulder || t == ItemType.Ammo
                || t == ItemType.Torch || t == ItemType.Utility || t == ItemType.Trinket;
        }

        public bool IsWeapon()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Torch;
        }

        public bool IsSameType(ItemData other) => other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality && m_variant == other.m_variant && m_worldLevel == other.m_worldLevel;
        public float GetWeight(int stackOverride = -1) => GetNonStackedWeight() * (stackOverride >= 0 ? stackOverride : m_stack);
        public float GetNonStackedWeight() => m_shared.m_weight + m_shared.m_scaleWeightByQuality * m_shared.m_weight * (m_quality - 1);
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Math.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetDurabilityPercentage() { float max = GetMaxDurability(); return max <= 0f ? 1f : Mathf.Clamp01(m_durability / max); }
        public float GetArmor() => GetArmor(m_quality, m_worldLevel);
        /// <summary>
        /// worldLevel is ignored in this stub, so armor grows only with quality; the game's version
        /// also adds a bonus for each world level.
        /// </summary>
        public float GetArmor(int quality, float worldLevel) => m_shared.m_armor + Math.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);
        /// <summary>
        /// This stub returns the base damages whatever quality and worldLevel are passed, unlike
        /// the game, whose damage also grows by m_damagesPerLevel for each quality level above 1.
        /// </summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel) => m_shared.m_damages;
        public float GetBaseBlockPower() => GetBaseBlockPower(m_quality);
        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + Math.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
        public float GetDeflectionForce() => GetDeflectionForce(m_quality);
        public float GetDeflectionForce(int quality) => m_shared.m_deflectionForce + Math.Max(0, quality - 1) * m_shared.m_deflectionForcePerLevel;

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            return icons == null || icons.Length == 0 ? null : icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        /// <summary>
        /// This stub's tooltip holds only the description, weight, quality, durability, no-teleport
        /// and quest lines, while the game's tooltip also lists stats such as damage, armor and
        /// block.
        /// </summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool appending = false)
        {
            SharedData s = item.m_shared;
            System.Text.StringBuilder text = new System.Text.StringBuilder(s.m_description ?? "");
            text.Append("\n\n$item_weight: ").Append(item.GetWeight(stackOverride).ToString("0.0"));
            if (s.m_maxQuality > 1 && !crafting) text.Append("\n$item_quality: ").Append(qualityLevel);
            if (s.m_useDurability) text.Append("\n$item_durability: ").Append(Mathf.CeilToInt(item.GetDurabilityPercentage() * 100f)).Append("%");
            if (!s.m_teleportable) text.Append("\n$item_noteleport");
            if (s.m_questItem) text.Append("\n$item_questitem");
            return text.ToString();
        }

        // One item record: prefab hash, x, y, quality, flags, the flagged fields, then a last flag byte.
        public void Save(ZPackage pkg)
        {
            int flags = (m_equipped ? 1 : 0) | (m_pickedUp ? 2 : 0) | (m_stack != 1 ? 4 : 0) | (m_variant != 0 ? 8 : 0) | (m_durability != 0f ? 16 : 0)
                | (m_crafterID != 0 || !string.IsNullOrEmpty(m_crafterName) ? 32 : 0) | (m_worldLevel != 0 ? 64 : 0) | (m_customData.Count > 0 ? 128 : 0);
            pkg.Write(m_dropPrefab != null ? PrefabName(m_dropPrefab.name).GetStableHashCode() : 0);
            pkg.Write((byte)m_gridPos.x);
            pkg.Write((byte)m_gridPos.y);
            pkg.Write((byte)m_quality);
            pkg.Write((byte)flags);
            if ((flags & 4) != 0) pkg.Write((ushort)Math.Min(m_stack, ushort.MaxValue));
            if ((flags & 8) != 0) pkg.Write((ushort)m_variant);
            if ((flags & 16) != 0) pkg.Write(BitConverter.SingleToInt32Bits(m_durability));
            if ((flags & 32) != 0) { pkg.Write(m_crafterID); pkg.Write(m_crafterName ?? ""); }
            if ((flags & 64) != 0) pkg.Write((int)m_worldLevel);
            if ((flags & 128) != 0)
            {
                pkg.WriteNumItems(m_customData.Count);
                foreach (KeyValuePair<string, string> kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            }
            pkg.Write((byte)(m_cheated ? 2 : 0));
        }

        public static (int, ItemData) Load(ZPackage pkg, Version.Item version)
        {
            ItemData item = new ItemData();
            int prefab = pkg.ReadInt();
            item.m_gridPos = new Vector2i(pkg.ReadByte(), pkg.ReadByte());
            item.m_quality = pkg.ReadByte();
            int flags = pkg.ReadByte();
            item.m_equipped = (flags & 1) != 0;
            item.m_pickedUp = (flags & 2) != 0;
            item.m_stack = (flags & 4) != 0 ? pkg.ReadUShort() : 1;
            item.m_variant = (flags & 8) != 0 ? pkg.ReadUShort() : 0;
            item.m_durability = (flags & 16) != 0 ? BitConverter.Int32BitsToSingle(pkg.ReadInt()) : 0f;
            if ((flags & 32) != 0) { item.m_crafterID = pkg.ReadLong(); item.m_crafterName = pkg.ReadString(); }
            if ((flags & 64) != 0) item.m_worldLevel = (byte)pkg.ReadInt();
            int custom = (flags & 128) != 0 ? pkg.ReadNumItems() : 0;
            for (int i = 0; i < custom; i++) { string key = pkg.ReadString(); item.m_customData[key] = pkg.ReadString(); }
            item.m_cheated = (pkg.ReadByte() & 2) != 0;
            return (prefab, item);
        }

        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9, Customization = 10,
            Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19,
            Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public string m_description = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_scaleWeightByQuality;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public float m_equipDuration = 1f;
            public PieceTable m_buildPieces;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_consumeStatusEffect;
            public float m_movementModifier;
            public float m_eitrRegenModifier;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public float m_armor = 10f;
            public float m_armorPerLevel = 1f;
            public bool m_useDurability;
            public bool m_destroyBroken = true;
            public bool m_canBeReparied = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_useDurabilityDrain = 1f;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public string m_ammoType = "";
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public Skills.SkillType m_skillType;
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_equipEffect = new EffectList();
            public EffectList m_unequipEffect = new EffectList();
        }
    }
}
