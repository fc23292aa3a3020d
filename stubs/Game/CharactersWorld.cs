// Stand-in for the game's skills, creature AI, taming, drops, ragdolls, spawners, equipment visuals and animation sync (global namespace).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Creature and player behaviour is wired through shared components and network objects. MonsterAI
/// searches for, walks to and eats listed items, then passes each one through m_onConsumedItem to
/// Tameable, which counts taming down. CharacterDrop rolls random drop lists, which Ragdoll stores
/// as hashes in its network object and spawns once its timer runs out. CreatureSpawner links the
/// creature it spawns to its own network object and respawns it after a delay once it is gone. Most
/// network-side updates run only on the owner of the object.
/// </summary>
public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Blocking = 6, ElementalMagic = 9, BloodMagic = 10, Pickaxes = 12, WoodCutting = 13, Run = 102, Dodge = 108, All = 999 }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) => m_info = info;

        // Experience gathers until the next level's need is met; levels stop at 100.
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            if (m_accumulator < GetNextLevelRequirement()) return false;
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }

        public float GetNextLevelRequirement() => Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;
        public float GetLevelPercentage() => m_level >= 100f ? 0f : Mathf.Clamp01(m_accumulator / GetNextLevelRequirement());
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    public Player m_player;
    public float m_DeathLowerFactor = 0.05f;

    // The player prefab's list holds a definition for every skill; Jotunn then adds the skills
    // registered with its SkillManager.
    public void Awake()
    {
        m_player = GetComponent<Player>();
        if (m_skills.Count == 0)
            foreach (SkillType type in Enum.GetValues(typeof(SkillType)))
                if (type != SkillType.None && type != SkillType.All) m_skills.Add(new SkillDef { m_skill = type });
        foreach (Jotunn.Configs.SkillConfig config in Jotunn.Managers.SkillManager.Instance.Skills)
            if (GetSkillDef(config.UID) == null)
                m_skills.Add(new SkillDef { m_skill = config.UID, m_icon = config.Icon, m_description = config.Description, m_increseStep = config.IncreaseStep });
    }

    public SkillDef GetSkillDef(SkillType type) => m_skills.Find(d => d.m_skill == type);

    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill skill)) return skill;
        SkillDef def = GetSkillDef(skillType);
        if (def == null) return null;
        return m_skillData[skillType] = new Skill(def);
    }

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        Skill skill = GetSkill(skillType);
        if (skill == null || !skill.Raise(factor) || m_player == null) return;
        m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + skillType.ToString().ToLowerInvariant() + ": " + (int)skill.m_level, 0, skill.m_info.m_icon);
    }

    public float GetSkillLevel(SkillType skillType) => GetSkill(skillType)?.m_level ?? 0f;
    public float GetSkillFactor(SkillType skillType) => GetSkillLevel(skillType) / 100f;
    public List<Skill> GetSkillList() => new List<Skill>(m_skillData.Values);

    public void OnDeath()
    {
        foreach (Skill skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * m_DeathLowerFactor;
            skill.m_accumulator = 0f;
        }
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_skillData.Count);
        foreach (KeyValuePair<SkillType, Skill> kv in m_skillData)
        {
            pkg.Write((int)kv.Key);
            pkg.Write(kv.Value.m_level);
            pkg.Write(kv.Value.m_accumulator);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_skillData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            SkillType type = (SkillType)pkg.ReadInt();
            float level = pkg.ReadSingle(), acc = pkg.ReadSingle();
            Skill skill = GetSkill(type);
            if (skill == null) continue;
            skill.m_level = level;
            skill.m_accumulator = acc;
        }
    }
}

public class BaseAI : MonoBehaviour
{
    public static List<BaseAI> s_instances = new List<BaseAI>();
    public Character m_character;
    public ZNetView m_nview;
    public ZSyncAnimation m_animator;

    public virtual void Awake()
    {
        s_instances.Add(this);
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponent<ZSyncAnimation>();
    }

    public void OnDestroy() => s_instances.Remove(this);

    public void Update()
    {
        if (m_character != null && !m_character.IsDead() && (m_nview == null || !m_nview.IsValid() || m_nview.IsOwner())) UpdateAI(Time.deltaTime);
    }

    public virtual void UpdateAI(float dt) { }

    // Walks straight at the point; true once within dist of it.
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        // Moves the transform directly in a straight line, with no pathfinding, unlike the game's
        // BaseAI, which steers the character along a computed path.
        Vector3 d = point - transform.position;
        d.y = 0f;
        if (d.magnitude <= dist) return true;
        float speed = (m_character != null ? m_character.m_walkSpeed : 4f) * (run ? 2f : 1f) * dt;
        LookAt(point);
        transform.position += d.normalized * Mathf.Min(speed, d.magnitude - dist);
        return d.magnitude - speed <= dist;
    }

    public void LookAt(Vector3 point)
    {
        Vector3 d = point - transform.position;
        d.y = 0f;
        if (d.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(d.normalized);
    }

    public bool IsLookingAt(Vector3 point, float minAngle)
    {
        Vector3 d = point - transform.position;
        d.y = 0f;
        return d.sqrMagnitude < 0.0001f || Vector3.Angle(transform.forward, d) < minAngle;
    }

    /// <summary>
    /// Always true in this stub, so no target is ever judged unreachable; the game's BaseAI asks
    /// its pathfinder.
    /// </summary>
    public bool HavePath(Vector3 target) => true;
}

public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;
    public float m_consumeSearchInterval = 10f;
    public float m_consumeSearchTimer;
    public ItemDrop m_consumeTarget;
    public Action<ItemDrop> m_onConsumedItem;
    public GameObject m_follow;

    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;

    public override void UpdateAI(float dt)
    {
        if (UpdateConsumeItem(m_character as Humanoid, dt)) return;
        if (m_follow != null) MoveTo(dt, m_follow.transform.position, 3f, false);
    }

    // A hungry creature walks to the nearest item it eats in range and eats it.
    public bool UpdateConsumeItem(Humanoid humanoid, float dt)
    {
        if (m_consumeItems == null || m_consumeItems.Count == 0) return false;
        Tameable tameable = GetComponent<Tameable>();
        if (tameable != null && !tameable.IsHungry()) return false;
        m_consumeSearchTimer += dt;
        if (m_consumeSearchTimer > m_consumeSearchInterval)
        {
            m_consumeSearchTimer = 0f;
            m_consumeTarget = FindClosestConsumableItem(m_consumeSearchRange);
        }
        if (m_consumeTarget == null) return false;
        Vector3 at = m_consumeTarget.transform.position;
        if (!MoveTo(dt, at, m_consumeRange, false)) return true;
        LookAt(at);
        if (!IsLookingAt(at, 20f)) return true;
        ItemDrop eaten = m_consumeItems.Find(i => i.m_itemData.m_shared.m_name == m_consumeTarget.m_itemData.m_shared.m_name);
        m_onConsumedItem?.Invoke(eaten);
        humanoid?.m_consumeItemEffects.Create(transform.position, Quaternion.identity, null, 1f, -1);
        m_animator?.SetTrigger("consume");
        if (m_consumeTarget.m_itemData.m_stack > 1) m_consumeTarget.SetStack(m_consumeTarget.m_itemData.m_stack - 1);
        else Destroy(m_consumeTarget.gameObject);
        m_consumeTarget = null;
        return true;
    }

    public ItemDrop FindClosestConsumableItem(float maxRange)
    {
        ItemDrop best = null;
        float bestDist = float.MaxValue;
        foreach (Collider c in Physics.OverlapSphere(transform.position, maxRange))
        {
            ItemDrop drop = c != null ? c.GetComponentInParent<ItemDrop>() : null;
            if (drop == null || !m_consumeItems.Exists(i => i != null && i.m_itemData.m_shared.m_name == drop.m_itemData.m_shared.m_name)) continue;
            float d = Vector3.Distance(drop.transform.position, transform.position);
            if (d < bestDist) { best = drop; bestDist = d; }
        }
        return best;
    }
}

// A saddle: ridden while a player uses it.
public class Sadle : MonoBehaviour
{
    public Player m_user;
    public bool HaveValidUser() => m_user != null && !m_user.IsDead();
}

// A creature that is tamed by being fed.
public class Tameable : MonoBehaviour
{
    public Sadle m_saddle;
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public float m_remainingTime = -1f;
    public DateTime m_lastFed = DateTime.MinValue;
    public Character m_character;
    public MonsterAI m_monsterAI;

    public void Awake()
    {
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_remainingTime < 0f) m_remainingTime = m_tamingTime;
        if (m_monsterAI != null) m_monsterAI.m_onConsumedItem += OnConsumedItem;
    }

    public DateTime Now() => ZNet.instance != null ? ZNet.instance.GetTime() : DateTime.Now;
    public bool IsHungry() => (Now() - m_lastFed).TotalSeconds > m_fedDuration;
    public bool IsTamed() => m_character != null && m_character.IsTamed();

    public void OnConsumedItem(ItemDrop item)
    {
        if (IsHungry()) m_lastFed = Now();
        if (IsTamed()) return;
        // Each eaten item cuts a fixed 30 seconds of taming time here; the game's Tameable instead
        // counts taming time down while the creature stays fed and keeps that time in the network
        // object.
        m_remainingTime -= 30f;
        if (m_remainingTime <= 0f) Tame();
    }

    public void Tame()
    {
        if (m_character == null) return;
        m_character.SetTamed(true);
        m_remainingTime = 0f;
    }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();
    public bool m_dropsEnabled = true;

    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
        if (!m_dropsEnabled) return list;
        foreach (Drop d in m_drops)
        {
            if (d.m_prefab == null || UnityEngine.Random.value > d.m_chance) continue;
            int n = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1);
            if (n > 0) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, n));
        }
        return list;
    }

    public void OnDeath() => DropItems(GenerateDropList(), transform.position + Vector3.up * 0.75f, 0.5f);

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> kv in drops)
            for (int i = 0; i < kv.Value; i++)
            {
                Vector3 at = centerPos + new Vector3(UnityEngine.Random.Range(-dropArea, dropArea), 0f, UnityEngine.Random.Range(-dropArea, dropArea));
                Instantiate(kv.Key, at, Quaternion.identity);
            }
    }
}

// A dead body: it keeps its creature's drops in its network object until they are spawned.
public class Ragdoll : MonoBehaviour
{
    public GameObject m_lootSpawnJoint;
    public float m_ttl = 8f;
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    public void Setup(Vector3 velocity, float hue, float saturation, float value, CharacterDrop characterDrop)
    {
        if (characterDrop == null || m_nview == null || !m_nview.IsValid()) return;
        List<KeyValuePair<GameObject, int>> drops = characterDrop.GenerateDropList();
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_drops, drops.Count);
        for (int i = 0; i < drops.Count; i++)
        {
            zdo.Set(("drop_hash" + i).GetStableHashCode(), drops[i].Key.name.GetStableHashCode());
            zdo.Set(("drop_amount" + i).GetStableHashCode(), drops[i].Value);
        }
    }

    public void Update()
    {
        m_ttl -= Time.deltaTime;
        if (m_ttl > 0f) return;
        m_ttl = float.MaxValue;
        SpawnLoot(GetAverageBodyPosition());
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
        else Destroy(gameObject);
    }

    public Vector3 GetAverageBodyPosition()
    {
        Rigidbody[] bodies = GetComponentsInChildren<Rigidbody>();
        if (bodies.Length == 0) return transform.position;
        Vector3 sum = Vector3.zero;
        foreach (Rigidbody b in bodies) sum += b.transform.position;
        return sum / bodies.Length;
    }

    public void SpawnLoot(Vector3 center)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        int count = zdo.GetInt(ZDOVars.s_drops, 0);
        List<KeyValuePair<GameObject, int>> drops = new List<KeyValuePair<GameObject, int>>();
        for (int i = 0; i < count; i++)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetInt(("drop_hash" + i).GetStableHashCode(), 0)) : null;
            if (prefab != null) drops.Add(new KeyValuePair<GameObject, int>(prefab, zdo.GetInt(("drop_amount" + i).GetStableHashCode(), 0)));
        }
        zdo.Set(ZDOVars.s_drops, 0);
        CharacterDrop.DropItems(drops, center, 0.5f);
    }
}

// Spawns its creature when a player comes near, again after the respawn time once it is gone.
public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public float m_respawnTimeMinuts = 20f;
    public float m_triggerDistance = 60f;
    public ZNetView m_nview;
    public static readonly int s_aliveTime = "alive_time".GetStableHashCode();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating(nameof(UpdateSpawner), 1f, 5f);
    }

    public void UpdateSpawner()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_creaturePrefab == null) return;
        ZDO zdo = m_nview.GetZDO();
        ZDOConnection connection = zdo.GetConnection();
        bool spawned = connection != null && connection.m_type == ZDOExtraData.ConnectionType.Spawned;
        long now = ZNet.instance.GetTime().Ticks;
        if (spawned)
        {
            if (ZDOMan.instance.GetZDO(connection.m_target) != null) { zdo.Set(s_aliveTime, now); return; }
            if (m_respawnTimeMinuts <= 0f) return;
            if (new TimeSpan(now - zdo.GetLong(s_aliveTime, 0L)).TotalMinutes < m_respawnTimeMinuts) return;
        }
        bool near = false;
        foreach (Player p in Player.GetAllPlayers())
            if (p != null && Vector3.Distance(p.transform.position, transform.position) < m_triggerDistance) near = true;
        if (near) Spawn();
    }

    public ZNetView Spawn()
    {
        GameObject go = Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) m_nview.GetZDO().SetConnection(ZDOExtraData.ConnectionType.Spawned, view.GetZDO().m_uid);
        m_nview.GetZDO().Set(s_aliveTime, ZNet.instance.GetTime().Ticks);
        return view;
    }
}

// What a character wears, as item hashes; written to its network object for others to see.
public class VisEquipment : MonoBehaviour
{
    public int m_leftItem, m_rightItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_beardItem, m_hairItem, m_utilityItem;
    public int m_leftBackItem, m_rightBackItem, m_shoulderItemVariant, m_leftItemVariant, m_leftBackItemVariant;
    public int m_rightItemQuality, m_rightBackItemQuality, m_shoulderItemQuality, m_leftItemQuality, m_leftBackItemQuality;
    public int m_modelIndex;
    public string m_trinketItem = "";
    public Vector3 m_skinColor = Vector3.one, m_hairColor = Vector3.one;
    public int m_currentHelmetItemHash, m_currentChestItemHash, m_writtenLook;
    public ZNetView m_nview;
    public bool m_isPlayer;
    public bool m_isArmorStand;
    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_helmet;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_isPlayer = GetComponent<Player>() != null;
    }

    public void SetHelmetItem(int itemHash) => m_helmetItem = itemHash;

    public void Update() => CustomUpdate(Time.deltaTime, Time.time);

    public void CustomUpdate(float deltaTime, float time) => UpdateEquipmentVisuals();

    /// <summary>
    /// Only writes the look to the network object when it changes; no item models are attached or
    /// removed here, unlike the game's class, which instantiates them on the character.
    /// </summary>
    public void UpdateEquipmentVisuals()
    {
        m_currentHelmetItemHash = m_helmetItem;
        m_currentChestItemHash = m_chestItem;
        int look = HashCode.Combine(m_helmetItem, m_chestItem, m_shoulderItem, m_shoulderItemVariant, m_hairItem, m_beardItem, m_modelIndex, HashCode.Combine(m_skinColor, m_hairColor));
        if (look == m_writtenLook || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_writtenLook = look;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_helmetItem, m_helmetItem);
        zdo.Set(ZDOVars.s_chestItem, m_chestItem);
        zdo.Set(ZDOVars.s_shoulderItem, m_shoulderItem);
        zdo.Set(ZDOVars.s_shoulderItemVariant, m_shoulderItemVariant);
        zdo.Set(ZDOVars.s_hairItem, m_hairItem);
        zdo.Set(ZDOVars.s_beardItem, m_beardItem);
        zdo.Set(ZDOVars.s_modelIndex, m_modelIndex);
        zdo.Set(ZDOVars.s_skinColor, m_skinColor);
        zdo.Set(ZDOVars.s_hairColor, m_hairColor);
    }
}

// Drives the character's animation speed and sends animation events.
public class CharacterAnimEvent : MonoBehaviour
{
    public Animator m_animator;
    public Character m_character;

    public void Awake()
    {
        m_animator = GetComponent<Animator>();
        m_character = GetComponentInParent<Character>();
    }

    public void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    // Outside attacks, minor actions and emotes, while the character can move, the animator runs at normal speed.
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_character != null && m_animator != null && !m_character.InAttack() && !m_character.InMinorAction() && !m_character.InEmote() && m_character.CanMove())
            m_animator.speed = 1f;
    }

    public void Speed(float speedScale)
    {
        if (m_animator != null) m_animator.speed = speedScale;
    }
}

// Animation parameters, kept by name.
public class ZSyncAnimation : MonoBehaviour
{
    public Dictionary<string, object> m_values = new Dictionary<string, object>();
    public List<string> m_triggers = new List<string>();

    /// <summary>
    /// Only records the trigger name in a list; the game's class also sets the trigger on the
    /// Animator and syncs it to other peers.
    /// </summary>
    public void SetTrigger(string name) => m_triggers.Add(name);
    public void SetBool(string name, bool value) => m_values[name] = value;
    public void SetFloat(string name, float value) => m_values[name] = value;
    public void SetInt(string name, int value) => m_values[name] = value;
}
