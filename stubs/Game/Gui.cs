// Stand-in for the game's its GUI: the inventory window, HUD, minimap, menus and messages (global namespace).
using System;
using System.Collections.Generic;
using UnityEngine;

public class InventoryGui : MonoBehaviour { public void CanRepair() { } public void DoCrafting() { } public void Hide() { } public void OnCraftCancelPressed() { } public void OnCraftPressed() { } public void SetupRequirement() { } public void Show() { } public void Update() { } public void UpdateCraftingPanel() { } public void UpdateRecipe() { } public void UpdateRecipeList() { } }
public class InventoryGrid : MonoBehaviour
{
    public void DropItem() { }
    public enum Modifier { Select, Split, Move, Drop }
}
public class InventoryElement { }
public class Hud : MonoBehaviour { public void UpdateBlackScreen() { } }
public class Minimap : MonoBehaviour
{
    public void SetMapMode() { }
    public class PinData { }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3 }
    public enum MapMode { None, Small, Large }
}
public class Menu : MonoBehaviour { }
public class MessageHud : MonoBehaviour { }
public class KeyHints : MonoBehaviour { }
public class HotkeyBar : MonoBehaviour { }
public class SkillsDialog : MonoBehaviour { }
public class TextInput : MonoBehaviour { }
public class FejdStartup : MonoBehaviour { }
public class LoadingIndicator : MonoBehaviour { }
public class DamageText : MonoBehaviour { }
public class BuildUi : MonoBehaviour { }
public class GuiBar : MonoBehaviour { }
public class UIGroupHandler : MonoBehaviour { }
