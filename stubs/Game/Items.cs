// Stand-in for the game's items, inventories, containers, pieces, crafting stations and world objects (global namespace).
using System;
using System.Collections.Generic;
using UnityEngine;

public interface Hoverable { }
public interface Interactable { }
public interface TextReceiver { }
public class Container : MonoBehaviour { public void Interact() { } }
public class ItemDrop : MonoBehaviour
{
    public class ItemData { public void GetTooltip() { } public class SharedData { } public enum ItemType { None = 0 } }
}
public class Inventory { public void AddItem() { } public void CanAddItem() { } public void CountItems() { } public void MoveItemToThis() { } public void RemoveItem() { } }
public class CookingStation : MonoBehaviour { }
public class Fermenter : MonoBehaviour { }
public class Smelter : MonoBehaviour { }
public class Fireplace : MonoBehaviour { }
public class Beehive : MonoBehaviour { }
public class Switch : MonoBehaviour { }
public class CraftingStation : MonoBehaviour { public void Interact() { } }
public class Piece : MonoBehaviour
{
    public void CanBeRemoved() { }
    public class Requirement { }
}
public class PieceTable : MonoBehaviour { public void UpdateAvailable() { } }
public class WearNTear : MonoBehaviour { }
public class Ship : MonoBehaviour { }
public class TeleportWorld : MonoBehaviour { }
public class TeleportWorldTrigger : MonoBehaviour { }
public class ParticleMist : MonoBehaviour { }
public class Floating : MonoBehaviour { }
public class PrivateArea : MonoBehaviour { }
public class ObjectDB : MonoBehaviour { public void CopyOtherDB() { } }
public class Recipe : ScriptableObject { }
public class EffectList { }
public struct Vector2i { }
