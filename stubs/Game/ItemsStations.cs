// Stand-in for the game's processing stations: smelters, cooking stations, fermenters, fireplaces, beehives and their switches (global namespace).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Imitates the game's processing stations. Each station registers its network calls in Awake, and
/// a use or a switch checks the player's inventory and then asks the owner to change the station's
/// shared data. A repeating tick, every second or every two seconds for the fermenter, advances the
/// timers kept in that data. Switch passes use and hover on to the callbacks a station gives it in
/// Awake. StationUtil copies a prefab's item data and drops it at an output point.
/// </summary>
public class Switch : MonoBehaviour, Hoverable, Interactable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public delegate string TooltipCallback();
    public Callback m_onUse;
    public TooltipCallback m_onHover;
    public string m_hoverText = "";
    public string m_name = "";
    public float m_holdRepeatInterval = -1f;
    public float m_lastUseTime;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold && (m_holdRepeatInterval <= 0f || Time.time - m_lastUseTime < m_holdRepeatInterval)) return false;
        m_lastUseTime = Time.time;
        return m_onUse != null && m_onUse(this, character, null);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);
    public string GetHoverText() => m_onHover != null ? m_onHover() : (Localization.instance != null ? Localization.instance.Localize(m_hoverText) : m_hoverText);
    public string GetHoverName() => m_name;
}

// Shared helpers of the stations: the ZDO, the network view and the first item of a list the inventory holds.
public static class StationUtil
{
    public static ItemDrop.ItemData FindFirst(Inventory inventory, IEnumerable<ItemDrop> from)
    {
        foreach (ItemDrop d in from)
        {
            if (d == null) continue;
            ItemDrop.ItemData item = inventory.GetItem(d.m_itemData.m_shared.m_name);
            if (item != null) return item;
        }
        return null;
    }

    public static void Spawn(ItemDrop prefab, int amount, Transform at, Transform fallback)
    {
        if (prefab == null) return;
        Vector3 pos = at != null ? at.position : fallback.position + Vector3.up;
        ItemDrop.ItemData item = prefab.m_itemData.Clone();
        item.m_dropPrefab = prefab.gameObject;
        ItemDrop.OnCreateNew(ItemDrop.DropItem(item, amount, pos, Quaternion.identity));
    }
}

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
    public string m_name = "Smelter";
    public string m_addOreTooltip = "$piece_smelter_additem";
    public Switch m_addWoodSwitch;
    public Switch m_addOreSwitch;
    public Switch m_emptyOreSwitch;
    public Transform m_outputPoint;
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 4;
    public float m_secPerProduct = 10f;
    public ItemConversion[] m_conversion = new ItemConversion[0];
    public EffectList m_oreAddedEffects = new EffectList();
    public EffectList m_fuelAddedEffects = new EffectList();
    public EffectList m_produceEffects = new EffectList();
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        if (m_addOreSwitch != null) { m_addOreSwitch.m_onUse = OnAddOre; m_addOreSwitch.m_onHover = OnHoverAddOre; }
        if (m_addWoodSwitch != null) { m_addWoodSwitch.m_onUse = OnAddFuel; m_addWoodSwitch.m_onHover = OnHoverAddFuel; }
        if (m_emptyOreSwitch != null) m_emptyOreSwitch.m_onUse = OnEmpty;
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register("RPC_EmptyProcessed", RPC_EmptyProcessed);
        InvokeRepeating(nameof(UpdateSmelter), 1f, 1f);
    }

    public ZDO Zdo => m_nview.GetZDO();
    public int GetQueueSize() => Zdo.GetInt(ZDOVars.s_queued, 0);
    public float GetFuel() => Zdo.GetFloat(ZDOVars.s_fuel, 0f);
    public bool IsItemAllowed(ItemDrop.ItemData item) => GetItemConversion(item.m_dropPrefab != null ? item.m_dropPrefab.name : "") != null;

    public ItemConversion GetItemConversion(string itemName)
    {
        foreach (ItemConversion c in m_conversion)
            if (c.m_from != null && c.m_from.gameObject.name == itemName) return c;
        return null;
    }

    public ItemDrop.ItemData FindCookableItem(Inventory inventory)
    {
        List<ItemDrop> from = new List<ItemDrop>();
        foreach (ItemConversion c in m_conversion) from.Add(c.m_from);
        return StationUtil.FindFirst(inventory, from);
    }

    public string OnHoverAddOre() => Localization.instance != null ? Localization.instance.Localize(m_name + " (" + GetQueueSize() + "/" + m_maxOre + ")\n[<color=yellow><b>$KEY_Use</b></color>] " + m_addOreTooltip) : m_name;
    public string OnHoverAddFuel() => m_name + " (" + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel + ")";

    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null) item = FindCookableItem(user.GetInventory());
        if (item == null) { user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems"); return false; }
        if (!IsItemAllowed(item)) { user.Message(MessageHud.MessageType.Center, "$msg_wontwork"); return false; }
        if (GetQueueSize() >= m_maxOre) { user.Message(MessageHud.MessageType.Center, "$msg_itsfull"); return false; }
        user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name);
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name, item.m_cheated);
        return true;
    }

    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuelItem == null) return false;
        if (item != null && item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name) { user.Message(MessageHud.MessageType.Center, "$msg_wrongitem"); return false; }
        if (GetFuel() > m_maxFuel - 1) { user.Message(MessageHud.MessageType.Center, "$msg_itsfull"); return false; }
        if (!user.GetInventory().HaveItem(m_fuelItem.m_itemData.m_shared.m_name)) { user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + m_fuelItem.m_itemData.m_shared.m_name); return false; }
        user.GetInventory().RemoveItem(m_fuelItem.m_itemData.m_shared.m_name, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    public bool OnEmpty(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        m_nview.InvokeRPC("RPC_EmptyProcessed");
        return true;
    }

    public void RPC_AddOre(long sender, string name, bool cheated)
    {
        if (!m_nview.IsOwner() || GetItemConversion(name) == null) return;
        int n = GetQueueSize();
        Zdo.Set("item" + n, name);
        Zdo.Set(ZDOVars.s_queued, n + 1);
        m_oreAddedEffects.Create(transform.position, transform.rotation);
    }

    public void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        Zdo.Set(ZDOVars.s_fuel, Mathf.Min(GetFuel() + 1f, m_maxFuel));
        m_fuelAddedEffects.Create(transform.position, transform.rotation);
    }

    public void RPC_EmptyProcessed(long sender)
    {
        if (!m_nview.IsOwner()) return;
        int done = Zdo.GetInt("SpawnAmount", 0);
        ItemConversion c = GetItemConversion(Zdo.GetString("SpawnOre", ""));
        if (done > 0 && c != null) StationUtil.Spawn(c.m_to, done, m_outputPoint, transform);
        Zdo.Set("SpawnAmount", 0);
    }

    public string GetQueuedOre() => GetQueueSize() > 0 ? Zdo.GetString("item0", "") : "";

    public void RemoveOneOre()
    {
        int n = GetQueueSize();
        for (int i = 0; i < n - 1; i++) Zdo.Set("item" + i, Zdo.GetString("item" + (i + 1), ""));
        Zdo.Set("item" + (n - 1), "");
        Zdo.Set(ZDOVars.s_queued, Math.Max(0, n - 1));
    }

    // One second of work: with ore queued and enough fuel, the bake timer runs; a full product comes out at the output point.
    public void UpdateSmelter()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        string ore = GetQueuedOre();
        float fuelUse = m_fuelItem != null ? m_fuelPerProduct : 0f;
        if (ore == "" || GetFuel() < fuelUse) return;
        // The timer grows by one on each tick and only while the owner runs the tick, so no time
        // counts while no one owns the smelter. The game's smelter instead measures the world time
        // that has passed since its last update.
        float timer = Zdo.GetFloat("bakeTimer", 0f) + 1f;
        if (timer >= m_secPerProduct)
        {
            timer = 0f;
            RemoveOneOre();
            Zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - fuelUse));
            ItemConversion c = GetItemConversion(ore);
            // Each product is dropped as soon as it is made, and "SpawnAmount" is never raised
            // here, so RPC_EmptyProcessed finds nothing to give. The game's smelter can instead
            // stack finished products and hand them out through the empty switch.
            if (c != null) StationUtil.Spawn(c.m_to, 1, m_outputPoint, transform);
            m_produceEffects.Create(transform.position, transform.rotation);
        }
        Zdo.Set("bakeTimer", timer);
    }
}

public class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }
    public enum Status { NotDone, Done, Burnt }
    public string m_name = "Cooking station";
    public Switch m_addFoodSwitch;
    public Switch m_addFuelSwitch;
    public Transform[] m_slots = new Transform[0];
    public Transform m_spawnPoint;
    public float m_spawnForce = 5f;
    public bool m_spawnFullDurability;
    public ItemConversion[] m_conversion = new ItemConversion[0];
    public ItemDrop m_overCookedItem;
    public bool m_canOvercookItems = true;
    public bool m_requireFire = true;
    public Transform[] m_fireCheckPoints = new Transform[0];
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public int m_secPerFuel = 5000;
    public Skills.SkillType m_skill;
    public EffectList m_addEffect = new EffectList();
    public EffectList m_doneEffect = new EffectList();
    public EffectList m_burntEffect = new EffectList();
    public EffectList m_pickEffector = new EffectList();
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        if (m_addFoodSwitch != null) m_addFoodSwitch.m_onUse = OnAddFoodSwitch;
        if (m_addFuelSwitch != null) m_addFuelSwitch.m_onUse = OnAddFuelSwitch;
        m_nview.Register<string, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<Vector3>("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
        m_nview.Register<int, string>("RPC_SetSlotVisual", RPC_SetSlotVisual);
        InvokeRepeating(nameof(UpdateCooking), 1f, 1f);
    }

    public ZDO Zdo => m_nview.GetZDO();
    public string GetSlot(int i) => Zdo.GetString("slot" + i, "");
    public float GetFuel() => Zdo.GetFloat(ZDOVars.s_fuel, 0f);

    public ItemConversion GetItemConversion(string itemName)
    {
        foreach (ItemConversion c in m_conversion)
            if (c.m_from != null && c.m_from.gameObject.name == itemName) return c;
        return null;
    }

    public bool IsItemAllowed(string itemName) => GetItemConversion(itemName) != null;

    public bool IsFireLit()
    {
        if (m_useFuel) return GetFuel() > 0f;
        // Checks only the first fire check point, against fireplaces within 1.5 m. The game's
        // cooking station instead tests its check points for a burning effect area.
        Vector3 at = m_fireCheckPoints.Length > 0 ? m_fireCheckPoints[0].position : transform.position;
        foreach (Fireplace f in Fireplace.s_all)
            if (f != null && f.IsBurning() && Vector3.Distance(f.transform.position, at) < 1.5f) return true;
        return false;
    }

    public int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
            if (GetSlot(i) == "") return i;
        return -1;
    }

    public bool HaveDoneItem()
    {
        for (int i = 0; i < m_slots.Length; i++)
            if (GetSlot(i) != "" && Zdo.GetInt("slotstatus" + i, 0) != (int)Status.NotDone) return true;
        return false;
    }

    public ItemDrop.ItemData FindCookableItem(Inventory inventory)
    {
        List<ItemDrop> from = new List<ItemDrop>();
        foreach (ItemConversion c in m_conversion) from.Add(c.m_from);
        return StationUtil.FindFirst(inventory, from);
    }

    public string GetHoverName() => m_name;

    public string GetHoverText()
    {
        string text = m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_cstand_cook";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        return OnInteract(user);
    }

    // Takes a done (or burnt) item off; with nothing done, cooks the first cookable item the user carries.
    public bool OnInteract(Humanoid user)
    {
        if (HaveDoneItem())
        {
            m_nview.InvokeRPC("RPC_RemoveDoneItem", user.transform.position);
            return true;
        }
        ItemDrop.ItemData food = FindCookableItem(user.GetInventory());
        if (food == null) { user.Message(MessageHud.MessageType.Center, "$msg_nocookitems"); return false; }
        return UseItem(user, food);
    }

    public bool OnAddFoodSwitch(Switch caller, Humanoid user, ItemDrop.ItemData item) => item != null ? UseItem(user, item) : OnInteract(user);

    public bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuelItem == null) return false;
        if (item != null && item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name) { user.Message(MessageHud.MessageType.Center, "$msg_wrongitem"); return false; }
        if (GetFuel() > m_maxFuel - 1) { user.Message(MessageHud.MessageType.Center, "$msg_itsfull"); return false; }
        if (!user.GetInventory().HaveItem(m_fuelItem.m_itemData.m_shared.m_name)) { user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + m_fuelItem.m_itemData.m_shared.m_name); return false; }
        user.GetInventory().RemoveItem(m_fuelItem.m_itemData.m_shared.m_name, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
        if (!IsItemAllowed(name)) return false;
        if (GetFreeSlot() < 0) { user.Message(MessageHud.MessageType.Center, "$msg_nocookroom"); return false; }
        if (m_requireFire && !IsFireLit()) { user.Message(MessageHud.MessageType.Center, "$msg_needfire"); return false; }
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddItem", name, item.m_cheated);
        return true;
    }

    public void RPC_AddItem(long sender, string itemName, bool cheated)
    {
        if (!m_nview.IsOwner() || !IsItemAllowed(itemName)) return;
        int slot = GetFreeSlot();
        if (slot < 0) return;
        Zdo.Set("slot" + slot, itemName);
        Zdo.Set("slot" + slot, 0f);
        Zdo.Set("slotstatus" + slot, (int)Status.NotDone);
        Zdo.Set(ZDOVars.s_cheatedQueued + slot, cheated);
        m_addEffect.Create(m_slots[slot].position, Quaternion.identity);
    }

    public void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner()) Zdo.Set(ZDOVars.s_fuel, Mathf.Min(GetFuel() + 1f, m_maxFuel));
    }

    public void RPC_RemoveDoneItem(long sender, Vector3 userPoint)
    {
        if (!m_nview.IsOwner()) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = GetSlot(i);
            if (item == "" || Zdo.GetInt("slotstatus" + i, 0) == (int)Status.NotDone) continue;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            if (prefab != null) StationUtil.Spawn(prefab.GetComponent<ItemDrop>(), 1, m_spawnPoint, m_slots[i]);
            Zdo.Set("slot" + i, "");
            Zdo.Set("slot" + i, 0f);
            Zdo.Set("slotstatus" + i, 0);
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, "");
            m_pickEffector.Create(m_slots[i].position, Quaternion.identity);
            return;
        }
    }

    public void RPC_SetSlotVisual(long sender, int slot, string item) { }

    // One second of cooking: raw items turn done after their cook time, done items burn after twice that.
    // "slot"+i holds the slot's item name and, as a float, its cook time, which counts on once done.
    public void UpdateCooking()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        bool lit = !m_requireFire || IsFireLit();
        // Fuel drops by a fixed share on each one-second tick. For example, with the default 5000
        // that is 1/5000 of a unit per tick. No world time is counted while the owner is away.
        if (m_useFuel && lit) Zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - 1f / m_secPerFuel));
        if (!lit) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = GetSlot(i);
            if (item == "" || Zdo.GetInt("slotstatus" + i, 0) == (int)Status.Burnt) continue;
            float time = Zdo.GetFloat("slot" + i, 0f) + 1f;
            Zdo.Set("slot" + i, time);
            ItemConversion c = GetItemConversion(item);
            if (c != null && time >= c.m_cookTime)
            {
                Zdo.Set("slot" + i, c.m_to.gameObject.name);
                Zdo.Set("slotstatus" + i, (int)Status.Done);
                m_doneEffect.Create(m_slots[i].position, Quaternion.identity);
                continue;
            }
            if (c == null && m_canOvercookItems && m_overCookedItem != null && Zdo.GetInt("slotstatus" + i, 0) == (int)Status.Done && time >= 2f * CookTimeOf(item))
            {
                Zdo.Set("slot" + i, m_overCookedItem.gameObject.name);
                Zdo.Set("slotstatus" + i, (int)Status.Burnt);
                m_burntEffect.Create(m_slots[i].position, Quaternion.identity);
            }
        }
    }

    public float CookTimeOf(string doneItem)
    {
        foreach (ItemConversion c in m_conversion)
            if (c.m_to != null && c.m_to.gameObject.name == doneItem) return c.m_cookTime;
        return 10f;
    }
}

public class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }
    public enum Status { Empty, Fermenting, Exposed, Ready }
    public string m_name = "Fermentation barrel";
    public float m_fermentationDuration = 2400f;
    public ItemConversion[] m_conversion = new ItemConversion[0];
    public Transform m_outputPoint;
    public EffectList m_addedEffects = new EffectList();
    public EffectList m_tapEffects = new EffectList();
    public bool m_hasRoof;
    public bool m_exposed;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<int, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_Tap", RPC_Tap);
        InvokeRepeating(nameof(SlowUpdate), 2f, 2f);
    }

    // Every two seconds the barrel looks again whether it has a roof.
    public void SlowUpdate() => UpdateCover(2f);

    public ZDO Zdo => m_nview.GetZDO();

    public ItemConversion GetConversion(int hash)
    {
        foreach (ItemConversion c in m_conversion)
            if (c.m_from != null && c.m_from.gameObject.name.GetStableHashCode() == hash) return c;
        return null;
    }

    public double GetFermentationTime()
    {
        long start = Zdo.GetLong(ZDOVars.s_startTime, 0L);
        return start == 0 ? -1.0 : (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds;
    }

    public Status GetStatus()
    {
        if (Zdo.GetInt(ZDOVars.s_content, 0) == 0) return Status.Empty;
        if (GetFermentationTime() > m_fermentationDuration) return Status.Ready;
        UpdateCover(0f);
        return m_exposed ? Status.Exposed : Status.Fermenting;
    }

    // The barrel has a roof when a collider other than its own lies straight above it (within 30 m).
    public void UpdateCover(float dt, bool forceUpdate = false)
    {
        RaycastHit[] hits = new RaycastHit[8];
        // Casts a single ray straight up, so any collider above gives a full roof. The game's
        // fermenter instead samples cover around the barrel and also treats a barrel with too
        // little cover as exposed.
        int n = Physics.RaycastNonAlloc(transform.position + Vector3.up * 0.5f, Vector3.up, hits, 30f);
        m_hasRoof = false;
        for (int i = 0; i < n; i++)
            if (hits[i].collider != null && !hits[i].collider.transform.IsChildOf(transform)) m_hasRoof = true;
        m_exposed = !m_hasRoof;
    }

    public ItemDrop.ItemData FindCookableItem(Inventory inventory)
    {
        List<ItemDrop> from = new List<ItemDrop>();
        foreach (ItemConversion c in m_conversion) from.Add(c.m_from);
        return StationUtil.FindFirst(inventory, from);
    }

    public string GetHoverName() => m_name;
    public string GetHoverText() => Localization.instance != null ? Localization.instance.Localize(m_name + " ( $piece_fermenter_" + GetStatus().ToString().ToLowerInvariant() + " )") : m_name;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        Status status = GetStatus();
        if (status == Status.Ready) { m_nview.InvokeRPC("RPC_Tap"); return true; }
        if (status != Status.Empty) return false;
        ItemDrop.ItemData item = FindCookableItem(user.GetInventory());
        if (item == null) { user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems"); return true; }
        return UseItem(user, item);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        UpdateCover(0f, true);
        if (!m_hasRoof || m_exposed) { user.Message(MessageHud.MessageType.Center, m_hasRoof ? "$piece_fermenter_exposed" : "$piece_fermenter_needroof"); return false; }
        if (GetStatus() != Status.Empty || item.m_dropPrefab == null) return false;
        int hash = item.m_dropPrefab.name.GetStableHashCode();
        if (GetConversion(hash) == null) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddItem", hash, item.m_cheated);
        return true;
    }

    public void RPC_AddItem(long sender, int itemHash, bool cheated)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Empty || GetConversion(itemHash) == null) return;
        Zdo.Set(ZDOVars.s_content, itemHash);
        Zdo.Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
        Zdo.Set(ZDOVars.s_cheatedQueued, cheated);
        m_addedEffects.Create(transform.position, transform.rotation);
    }

    public void RPC_Tap(long sender)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Ready) return;
        ItemConversion c = GetConversion(Zdo.GetInt(ZDOVars.s_content, 0));
        Zdo.Set(ZDOVars.s_content, 0);
        Zdo.Set(ZDOVars.s_startTime, 0L);
        Zdo.Set(ZDOVars.s_cheatedQueued, false);
        m_tapEffects.Create(transform.position, transform.rotation);
        if (c != null) StationUtil.Spawn(c.m_to, c.m_producedItems, m_outputPoint, transform);
    }
}

public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public static List<Fireplace> s_all = new List<Fireplace>();
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public bool m_canRefill = true;
    public bool m_canTurnOff;
    public float m_holdRepeatInterval = 0.2f;
    public ItemDrop m_fuelItem;
    public EffectList m_fuelAddedEffects = new EffectList();
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_all.Add(this);
        if (m_nview == null || m_nview.GetZDO() == null) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        InvokeRepeating(nameof(UpdateFireplace), 1f, 1f);
    }

    public void OnDestroy() => s_all.Remove(this);
    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
    public bool IsBurning() => m_infiniteFuel || GetFuel() > 0f;

    public void UpdateFireplace()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_infiniteFuel) return;
        // Burns 1/m_secPerFuel of a unit on each tick the owner runs, so with the defaults of 3 s
        // per unit and 3 start fuel, the fire lasts about nine ticks. The game's fireplace instead
        // subtracts fuel for the world time that has passed since its last update.
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - 1f / m_secPerFuel));
    }

    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name + " (" + Mathf.CeilToInt(GetFuel()) + "/" + (int)m_maxFuel + ")";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // The hold and alt arguments are ignored here, and m_holdRepeatInterval and m_canTurnOff
        // are never read. The game's fireplace repeats refueling while the key is held.
        if (!m_canRefill || m_fuelItem == null) return false;
        return UseItem(user, null);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_canRefill || m_fuelItem == null) return false;
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != fuel) return false;
        if (GetFuel() > m_maxFuel - 1f) { user.Message(MessageHud.MessageType.Center, "$msg_cantaddmore"); return false; }
        if (!user.GetInventory().HaveItem(fuel)) { user.Message(MessageHud.MessageType.Center, "$msg_outof " + fuel); return false; }
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    public void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Min(GetFuel() + 1f, m_maxFuel));
        m_fuelAddedEffects.Create(transform.position, transform.rotation);
    }
}

public class Beehive : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Beehive";
    public ItemDrop m_honeyItem;
    public int m_maxHoney = 4;
    public float m_secPerUnit = 1200f;
    public Transform m_spawnPoint;
    public EffectList m_spawnEffect = new EffectList();
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register("RPC_Extract", RPC_Extract);
        InvokeRepeating(nameof(UpdateBees), 1f, 1f);
    }

    public int GetHoneyLevel() => m_nview.GetZDO().GetInt(ZDOVars.s_level, 0);

    public void UpdateBees()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        // Counts only ticks the owner runs. It does not check biome or free space, which the
        // game's beehive requires before it makes honey.
        float t = zdo.GetFloat("product", 0f) + 1f;
        if (t >= m_secPerUnit) { t = 0f; zdo.Set(ZDOVars.s_level, Math.Min(GetHoneyLevel() + 1, m_maxHoney)); }
        zdo.Set("product", t);
    }

    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name + " ( " + GetHoneyLevel() + " / " + m_maxHoney + " )";
    public bool Interact(Humanoid user, bool hold, bool alt) { if (hold || GetHoneyLevel() <= 0) return false; m_nview.InvokeRPC("RPC_Extract"); return true; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public void RPC_Extract(long caller)
    {
        int level = GetHoneyLevel();
        if (!m_nview.IsOwner() || level <= 0) return;
        m_spawnEffect.Create(transform.position, transform.rotation);
        StationUtil.Spawn(m_honeyItem, level, m_spawnPoint, transform);
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
    }
}
