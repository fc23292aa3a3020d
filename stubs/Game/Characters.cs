// Stand-in for the game's characters, players, creatures' AI, skills and status effects (global namespace).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour { }
public class Humanoid : Character { public void EquipItem() { } }
public class Player : Humanoid
{
    public void ConsumeResources() { } public void GetFirstRequiredItem() { } public void GetTotalFoodValue() { } public void HaveRequirements() { } public void Message() { } public void TeleportTo() { } public void ToggleEquipped() { } public void UpdateKnownRecipesList() { } public void UseHotbarItem() { }
    public class MinorActionData { }
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    public class Food { }
}
public class BaseAI : MonoBehaviour { }
public class MonsterAI : BaseAI { public void UpdateConsumeItem() { } }
public class PlayerController : MonoBehaviour { public void TakeInput() { } }
public class TombStone : MonoBehaviour { }
public class CreatureSpawner : MonoBehaviour { }
public class Ragdoll : MonoBehaviour { public void Setup() { } }
public class VisEquipment : MonoBehaviour { public void SetHelmetItem() { } }
public class CharacterAnimEvent : MonoBehaviour { }
public class ZSyncAnimation : MonoBehaviour { }
public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0 }
    public class Skill { }
    public class SkillDef { }
}
public class StatusEffect : ScriptableObject { }
public class SEMan { }
public class HitData { }
public class Attack { }
