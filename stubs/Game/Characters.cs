// Stand-in for the game's characters: Character, Humanoid (equipment), hits and damage, status effects, attacks, projectiles (global namespace).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }
    public static List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_bossEvent = "";
    public string m_defeatSetGlobalKey = "";
    public float m_health = 10f;
    public float m_hitPoints = -1f;
    public float m_walkSpeed = 4f;
    public int m_level = 1;
    public bool m_dead;
    public bool m_tamed;
    public bool m_rpcsRegistered;
    /// <summary>
    /// Poison is kept here as a plain number drained in Update; in the game poison is a status
    /// effect on the character.
    /// </summary>
    public float m_poison;
    public HitData m_lastHit;
    public ZNetView m_nview;
    public SEMan m_seman;
    public BaseAI m_baseAI;
    public EffectList m_deathEffects = new EffectList();

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual void Awake()
    {
        if (!s_characters.Contains(this)) s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        m_rpcsRegistered = false;
        if (m_hitPoints < 0f) m_hitPoints = m_health;
        RegisterRpcs();
    }

    // A network object that woke after this component gets the handlers on Start.
    public virtual void Start() => RegisterRpcs();

    public void RegisterRpcs()
    {
        if (m_rpcsRegistered || m_nview == null || !m_nview.IsValid()) return;
        m_rpcsRegistered = true;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public virtual void OnDestroy() => s_characters.Remove(this);

    public virtual void Update()
    {
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        if (m_poison > 0f && !IsDead())
        {
            // Poison is dealt over time, at least one point a second.
            float d = Mathf.Min(m_poison, dt * Mathf.Max(1f, m_poison / 10f));
            m_poison -= d;
            SetHealth(GetHealth() - d);
        }
        // The owner writes where the character is to its network object, as the game's transform sync does.
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetPosition() != transform.position)
            m_nview.GetZDO().SetPosition(transform.position);
    }

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_dead;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_tamed = tamed;
    public BaseAI GetBaseAI() => m_baseAI;
    public SEMan GetSEMan() => m_seman;
    public virtual Skills GetSkills() => null;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    public float GetSkillFactor(Skills.SkillType skill) => GetSkills() != null ? GetSkills().GetSkillFactor(skill) : 0f;
    public virtual bool InAttack() => false;
    public virtual bool InMinorAction() => false;
    public virtual bool InEmote() => false;
    public virtual bool CanMove() => !IsDead() && !InMinorAction();
    public virtual bool IsTeleporting() => false;
    public virtual float GetBodyArmor() => 0f;
    public int GetLevel() => m_level;
    public string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    public virtual string GetHoverText() => GetHoverName();
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool insertFront = false) { }

    public float GetHealth() => m_hitPoints;
    public virtual float GetMaxHealth() => m_health;
    public void SetMaxHealth(float health) { m_health = health; if (m_hitPoints > health) m_hitPoints = health; }
    public void Heal(float hp) { if (!IsDead()) m_hitPoints = Mathf.Min(GetMaxHealth(), m_hitPoints + hp); }

    public void SetHealth(float health)
    {
        if (IsDead()) return;
        m_hitPoints = Mathf.Min(health, GetMaxHealth());
        if (m_hitPoints <= 0f)
        {
            m_hitPoints = 0f;
            m_dead = true;
            OnDeath();
        }
    }

    /// <summary>
    /// In this stub no weak spot is ever found, because the collider is ignored and -1 comes back;
    /// the game looks the collider up among the character's weak spots.
    /// </summary>
    public short FindWeakSpotIndex(Collider c) => -1;

    // A hit is sent to the character's owner, which applies it in RPC_Damage.
    public void Damage(HitData hit)
    {
        if (m_rpcsRegistered && m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
        else RPC_Damage(ZNet.GetUID(), hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead() || hit == null || (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())) return;
        m_lastHit = hit;
        float poison = hit.m_damage.m_poison;
        ApplyDamage(hit, hit.GetTotalDamage() - poison);
        if (poison > 0f) m_poison += poison;
    }

    // Armour takes off its value from a hit, down to a tenth of the hit.
    public void ApplyDamage(HitData hit, float damage)
    {
        // Only body armour reduces a hit here, and it is cut to no less than a tenth of the hit.
        // In the game the damage also goes through the character's resistances, blocking and
        // stagger, and armour follows a different curve.
        float armor = GetBodyArmor();
        if (armor > 0f) damage = Mathf.Max(damage * 0.1f, damage - armor);
        if (damage > 0f) SetHealth(GetHealth() - damage);
    }

    public virtual void OnDeath()
    {
        CharacterDrop drop = GetComponent<CharacterDrop>();
        Ragdoll ragdoll = null;
        GameObject[] made = m_deathEffects != null ? m_deathEffects.Create(transform.position, transform.rotation, null, 1f, -1) : null;
        if (made != null)
            foreach (GameObject go in made)
                if (go != null && ragdoll == null) ragdoll = go.GetComponent<Ragdoll>();
        if (ragdoll != null) ragdoll.Setup(Vector3.zero, 0f, 0f, 0f, drop);
        else if (drop != null) drop.OnDeath();
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory;
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem;
    public ItemDrop.ItemData m_hiddenRightItem, m_hiddenLeftItem;
    public Attack m_currentAttack;
    public HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();
    public EffectList m_consumeItemEffects = new EffectList();
    public VisEquipment m_visEquipment;

    public override void Awake()
    {
        base.Awake();
        if (m_inventory == null) m_inventory = new Inventory("Inventory", null, 8, 4);
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory;
    public virtual GameObject GetHoverObject() => null;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
    public override bool InAttack() => m_currentAttack != null && m_currentAttack.m_running;

    public ItemDrop.ItemData[] Slots() => new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem };

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && Array.IndexOf(Slots(), item) >= 0;

    public virtual bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (item == null || !item.IsEquipable()) return false;
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
        return true;
    }

    // Puts the item in its slot; what was there (and what it excludes) comes off first.
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || IsDead()) return false;
        if (IsItemEquiped(item)) return true;
        ItemDrop.ItemData.ItemType t = item.m_shared.m_itemType;
        switch (t)
        {
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, triggerEquipEffects); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, triggerEquipEffects); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, triggerEquipEffects); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, triggerEquipEffects); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, triggerEquipEffects); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, triggerEquipEffects); m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, triggerEquipEffects); m_ammoItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, triggerEquipEffects);
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) UnequipItem(m_rightItem, triggerEquipEffects);
                m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_leftItem, triggerEquipEffects); UnequipItem(m_rightItem, triggerEquipEffects); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_leftItem, triggerEquipEffects); UnequipItem(m_rightItem, triggerEquipEffects); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.Torch:
                if (m_rightItem != null && m_leftItem == null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon) m_leftItem = item;
                else { UnequipItem(m_rightItem, triggerEquipEffects); m_rightItem = item; }
                break;
            default:
                UnequipItem(m_rightItem, triggerEquipEffects);
                if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch) UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item; break;
        }
        item.m_equipped = true;
        if (m_rightItem == item) SetPlaceMode(item.m_shared.m_buildPieces);
        SetupEquipment();
        if (triggerEquipEffects) TriggerEquipEffect(item);
        return true;
    }

    // A tool with build pieces in the right hand puts its user in place mode with them (null: out of it).
    public virtual void SetPlaceMode(PieceTable buildPieces) { }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item)
        {
            m_rightItem = null;
            SetPlaceMode(null);
        }
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        item.m_equipped = false;
        SetupEquipment();
        if (triggerEquipEffects) item.m_shared.m_unequipEffect?.Create(transform.position, Quaternion.identity, null, 1f, -1);
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in Slots()) UnequipItem(item, false);
        UnequipItem(m_hiddenRightItem, false);
        UnequipItem(m_hiddenLeftItem, false);
    }

    public void TriggerEquipEffect(ItemDrop.ItemData item) => item?.m_shared.m_equipEffect?.Create(transform.position, Quaternion.identity, null, 1f, -1);

    public void SetupEquipment()
    {
        SetupVisEquipment(m_visEquipment);
        UpdateEquipmentStatusEffects();
    }

    public void SetupVisEquipment(VisEquipment vis)
    {
        if (vis == null) return;
        vis.m_rightItem = Hash(m_rightItem); vis.m_leftItem = Hash(m_leftItem); vis.m_chestItem = Hash(m_chestItem);
        vis.m_legItem = Hash(m_legItem); vis.m_shoulderItem = Hash(m_shoulderItem); vis.m_utilityItem = Hash(m_utilityItem);
        vis.m_trinketItem = m_trinketItem?.m_dropPrefab != null ? m_trinketItem.m_dropPrefab.name : "";
        vis.SetHelmetItem(Hash(m_helmetItem));
    }

    public static int Hash(ItemDrop.ItemData item) => item?.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;

    public int GetSetCount(string setName)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in Slots())
            if (item != null && !string.IsNullOrEmpty(setName) && item.m_shared.m_setName == setName) n++;
        return n;
    }

    public bool HaveSetEffect(ItemDrop.ItemData item) => item != null && item.m_shared.m_setStatusEffect != null
        && !string.IsNullOrEmpty(item.m_shared.m_setName) && item.m_shared.m_setSize > 0 && GetSetCount(item.m_shared.m_setName) >= item.m_shared.m_setSize;

    // The equipped items' effects and their full sets' effects are on; the others come off.
    public void UpdateEquipmentStatusEffects()
    {
        HashSet<StatusEffect> now = new HashSet<StatusEffect>();
        foreach (ItemDrop.ItemData item in Slots())
        {
            if (item == null) continue;
            if (item.m_shared.m_equipStatusEffect != null) now.Add(item.m_shared.m_equipStatusEffect);
            if (HaveSetEffect(item)) now.Add(item.m_shared.m_setStatusEffect);
        }
        foreach (StatusEffect se in m_equipmentStatusEffects)
            if (!now.Contains(se)) m_seman.RemoveStatusEffect(se.NameHash(), true);
        foreach (StatusEffect se in now)
            if (!m_seman.HaveStatusEffect(se.NameHash())) m_seman.AddStatusEffect(se);
        m_equipmentStatusEffects = now;
    }

    public float GetEquipmentWeight()
    {
        float w = 0f;
        foreach (ItemDrop.ItemData item in Slots()) if (item != null) w += item.m_shared.m_weight;
        return w;
    }

    public void UpdateEquipment(float dt)
    {
        foreach (ItemDrop.ItemData item in Slots())
            if (item != null && item.m_shared.m_useDurability) DrainEquipedItemDurability(item, dt);
    }

    public void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt)
    {
        item.m_durability -= item.m_shared.m_useDurabilityDrain * dt;
        if (item.m_durability > 0f) return;
        item.m_durability = 0f;
        UnequipItem(item, false);
        if (item.m_shared.m_destroyBroken) m_inventory.RemoveItem(item);
    }

    // An idle character takes up the weapon of its inventory with the most damage.
    public void EquipBestWeapon()
    {
        ItemDrop.ItemData best = null;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            if (item.IsWeapon() && (best == null || item.GetDamage().GetTotalDamage() > best.GetDamage().GetTotalDamage())) best = item;
        if (best != null && best != GetCurrentWeapon()) EquipItem(best);
    }

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack attack = weapon == null ? new Attack() : (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        if (!attack.Start(this, GetComponent<Rigidbody>(), GetComponent<ZSyncAnimation>(), GetComponentInChildren<CharacterAnimEvent>(), m_visEquipment, weapon, m_currentAttack, 0f, 0f)) return false;
        m_currentAttack = attack;
        return true;
    }

    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        // Used on what is looked at first (a hotbar item only), as when a stack is put into a piece.
        GameObject hover = fromInventoryGui ? null : GetHoverObject();
        Interactable target = hover != null ? hover.GetComponentInParent<Interactable>() : null;
        if (target != null && target.UseItem(this, item)) return;
        // ToggleEquipped judges the item itself (a patch may take over items it would refuse).
        if (ToggleEquipped(item)) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && ConsumeItem(inventory, item)) inventory.RemoveOneItem(item);
    }

    public virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        if (item.m_shared.m_consumeStatusEffect == null) return false;
        m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        return true;
    }

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || IsDead() || !drop.CanPickup(autoPickupDelay)) return false;
        string name = drop.m_itemData.m_shared.m_name;
        int stack = drop.m_itemData.m_stack;
        Sprite icon = drop.m_itemData.GetIcon();
        bool all = drop.Pickup(this);
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + name, stack, icon);
        return all;
    }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public float GetTotalElementalDamage() => m_fire + m_frost + m_lightning;
        public float GetTotalDamage() => m_damage + GetTotalPhysicalDamage() + GetTotalElementalDamage() + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public short m_toolTier;
    public Skills.SkillType m_skill;
    public ZDOID m_attacker;
    public Character m_attackerCharacter;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    // The attacker is found by its object id, so a hit that went through a package still knows it.
    public Character GetAttacker()
    {
        if (m_attackerCharacter != null) return m_attackerCharacter;
        if (m_attacker == ZDOID.None) return null;
        foreach (Character c in Character.s_characters)
            if (c != null && c.GetZDOID() == m_attacker) return c;
        return null;
    }

    public HitData Clone() => (HitData)MemberwiseClone();
}

public class SEMan
{
    public Character m_character;
    public ZNetView m_nview;
    /// <summary>
    /// Status effects live only in this local list. The game's manager also keeps them in step
    /// through the character's network object.
    /// </summary>
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects) if (se.NameHash() == nameHash) return se;
        return null;
    }

    // Adds a running copy of the effect; an effect already running is only restarted when asked.
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = -1)
    {
        if (statusEffect == null) return null;
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        StatusEffect copy = statusEffect.Clone();
        m_statusEffects.Add(copy);
        copy.Setup(m_character);
        return copy;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null) return false;
        se.Stop();
        m_statusEffects.Remove(se);
        return true;
    }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) RemoveStatusEffect(se.NameHash(), quiet);
    }

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) RemoveStatusEffect(se.NameHash(), true);
        }
    }

    public void ModifyHealthRegen(ref float regenMultiplier) { foreach (StatusEffect se in m_statusEffects) regenMultiplier *= se.m_healthRegenMultiplier; }
    public void ModifyStaminaRegen(ref float staminaMultiplier) { foreach (StatusEffect se in m_statusEffects) staminaMultiplier *= se.m_staminaRegenMultiplier; }
    public void ModifyEitrRegen(ref float eitrMultiplier) { foreach (StatusEffect se in m_statusEffects) eitrMultiplier *= se.m_eitrRegenMultiplier; }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public float m_cooldown;
    public bool m_hidden;
    public float m_healthRegenMultiplier = 1f, m_staminaRegenMultiplier = 1f, m_eitrRegenMultiplier = 1f;
    public Character m_character;

    public int NameHash() => name.GetStableHashCode();
    public StatusEffect Clone()
    {
        StatusEffect copy = Instantiate(this);
        copy.name = name;
        return copy;
    }
    public virtual void Setup(Character character) { m_character = character; m_time = 0f; }
    public virtual void Stop() { }
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public void ResetTime() => m_time = 0f;
    public float GetDuration() => m_time;
}

// An attack of a humanoid: started, then hits in front (melee), around (area) or by projectile.
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }
    public AttackType m_attackType;
    public float m_attackRange = 1.5f;
    public float m_attackAngle = 90f;
    public float m_attackDuration = 1f;
    public float m_attackStamina = 20f;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public bool m_consumeItem;
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public CharacterAnimEvent m_animEvent;
    public bool m_running;
    public float m_time;

    public Attack Clone() => (Attack)MemberwiseClone();

    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        // Only a player's stamina is checked and spent here, and the animation arguments are
        // ignored. The game's attack also weighs eitr, health cost and ammunition, and it starts
        // the weapon's animation.
        if (character == null) return false;
        if (character is Player player)
        {
            if (!player.HaveStamina(m_attackStamina)) return false;
            player.UseStamina(m_attackStamina);
        }
        m_character = character; m_weapon = weapon; m_animEvent = animEvent;
        m_running = true; m_time = 0f;
        return true;
    }

    public void StartWithoutAnimation(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character; m_weapon = weapon;
        OnAttackTrigger();
    }

    public void Update(float dt)
    {
        if (!m_running) return;
        float before = m_time;
        m_time += dt;
        // The hit fires on a timer at half the duration. In the game it is fired by the attack
        // animation's event.
        if (before < m_attackDuration * 0.5f && m_time >= m_attackDuration * 0.5f) OnAttackTrigger();
        if (m_time >= m_attackDuration) m_running = false;
    }

    public void OnAttackTrigger()
    {
        if (m_consumeItem) ConsumeItem();
        switch (m_attackType)
        {
            case AttackType.Projectile: case AttackType.TriggerProjectile: FireProjectileBurst(); break;
            case AttackType.Area: DoAreaAttack(); break;
            default: DoMeleeAttack(); break;
        }
    }

    public HitData NewHit()
    {
        HitData hit = new HitData { m_damage = m_weapon != null ? m_weapon.GetDamage() : new HitData.DamageTypes { m_blunt = 2f }, m_toolTier = (short)(m_weapon?.m_shared.m_toolTier ?? 0), m_skill = m_weapon?.m_shared.m_skillType ?? Skills.SkillType.None };
        hit.SetAttacker(m_character);
        return hit;
    }

    public void DoMeleeAttack() => HitAround(m_attackAngle);
    public void DoAreaAttack() => HitAround(360f);

    public void HitAround(float angle)
    {
        Vector3 from = m_character.transform.position;
        // Only characters are hit, picked from the global list by distance and facing angle, with
        // no line-of-sight test. The game's melee sweeps physics shapes and can also strike pieces
        // and other objects.
        foreach (Character c in Character.s_characters.ToArray())
        {
            if (c == null || c == m_character || c.IsDead()) continue;
            Vector3 d = c.transform.position - from;
            if (d.magnitude > m_attackRange || Vector3.Angle(m_character.transform.forward, d) > angle / 2f) continue;
            HitData hit = NewHit();
            hit.m_point = c.transform.position;
            hit.m_dir = d.normalized;
            c.Damage(hit);
        }
    }

    public void FireProjectileBurst()
    {
        if (m_attackProjectile == null) return;
        Transform t = m_character.transform;
        GameObject go = UnityEngine.Object.Instantiate(m_attackProjectile, t.position + Vector3.up, t.rotation);
        go.GetComponent<Projectile>()?.Setup(m_character, t.forward * m_projectileVel, 0f, NewHit(), m_weapon, null);
    }

    public void ConsumeItem()
    {
        if (m_weapon != null && m_character != null) m_character.GetInventory().RemoveOneItem(m_weapon);
    }
}

public class Projectile : MonoBehaviour
{
    public Character m_owner;
    public Vector3 m_vel;
    public HitData m_hitData;
    public float m_ttl = 4f;
    public float m_aoe;
    public GameObject m_spawnOnHit;
    public bool m_didHit;
    public Character m_hitCharacter;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        // The hitNoise, item and ammo arguments are ignored in this stub.
        m_owner = owner; m_vel = velocity; m_hitData = hitData;
    }

    public void Update()
    {
        if (m_didHit) return;
        float dt = Time.deltaTime;
        // The projectile flies straight with no gravity. It hits a character whose position is
        // within half a metre plus its area, instead of raycasting against colliders as the game's
        // projectile does.
        transform.position += m_vel * dt;
        m_ttl -= dt;
        if (m_ttl <= 0f) { Destroy(gameObject); return; }
        foreach (Character c in Character.s_characters.ToArray())
            if (c != null && c != m_owner && !c.IsDead() && Vector3.Distance(c.transform.position, transform.position) < 0.5f + m_aoe)
            {
                m_hitCharacter = c;
                OnHit(c.GetComponent<Collider>(), transform.position, false, Vector3.up);
                return;
            }
    }

    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        m_didHit = true;
        bool hitCharacter = false, didDamage = false;
        if (m_aoe > 0f) DoAOE(hitPoint, ref hitCharacter, ref didDamage);
        else
        {
            Character c = (collider != null ? collider.GetComponentInParent<Character>() : null) ?? m_hitCharacter;
            if (c != null && m_hitData != null)
            {
                HitData hit = m_hitData.Clone();
                hit.m_point = hitPoint;
                c.Damage(hit);
            }
        }
        if (m_spawnOnHit != null) SpawnOnHit(m_spawnOnHit, collider, normal);
        Destroy(gameObject);
    }

    public void DoAOE(Vector3 hitPoint, ref bool hitCharacter, ref bool didDamage)
    {
        foreach (Character c in Character.s_characters.ToArray())
            if (c != null && c != m_owner && !c.IsDead() && Vector3.Distance(c.transform.position, hitPoint) <= m_aoe && m_hitData != null)
            {
                HitData hit = m_hitData.Clone();
                hit.m_point = hitPoint;
                c.Damage(hit);
                hitCharacter = didDamage = true;
            }
    }

    public void SpawnOnHit(GameObject go, Collider collider, Vector3 normal)
    {
        GameObject made = Instantiate(go, transform.position, Quaternion.identity);
        made.GetComponent<Aoe>()?.Setup(m_owner, m_vel, 0f, m_hitData, null, null);
    }
}

public class Aoe : MonoBehaviour
{
    public Character m_owner;
    public HitData m_hitData;
    public float m_radius = 4f;
    public HitData.DamageTypes m_damage;
    public Character m_hitCharacter;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        // Velocity, hitNoise, item and ammo are ignored here.
        m_owner = owner;
        m_hitData = hitData;
    }

    public void Start()
    {
        // Each character in the radius is hit once, at start; OnHit passes over dead ones. The
        // game's area effect can last, hit again at intervals and reach objects as well as
        // characters.
        foreach (Character c in Character.s_characters.ToArray())
            if (c != null && c != m_owner && Vector3.Distance(c.transform.position, transform.position) <= m_radius)
            {
                m_hitCharacter = c;
                OnHit(c.GetComponent<Collider>(), c.transform.position);
            }
    }

    public bool OnHit(Collider collider, Vector3 hitPoint)
    {
        Character c = (collider != null ? collider.GetComponentInParent<Character>() : null) ?? m_hitCharacter;
        if (c == null || c.IsDead()) return false;
        HitData hit = m_hitData != null ? m_hitData.Clone() : new HitData { m_damage = m_damage };
        if (m_hitData == null) hit.SetAttacker(m_owner);
        hit.m_point = hitPoint;
        c.Damage(hit);
        return true;
    }
}
