/*
 * Declares the mod's settings, binds them into a BepInEx ConfigFile, and carries values saved
 * under older sections and keys over to where they live now. Bind has to run first: it stores the
 * file and binds each entry through Synced (marked admin-only), Local or the hidden Retired. Each
 * merge step runs right after the entry it writes into is bound. At the end, leftover file entries
 * are mapped through the section-rename, key-rename and move tables, and the settings listed as
 * removed are deleted. The shared state is the dictionary of orphaned entries that BepInEx keeps
 * for file lines no binding has claimed, read by reflection; InFile, TakeOldPlace, AdoptRenamed
 * and ForgetRetired all read or remove from it. AdoptOldFile copies an older config file into
 * place when there is no current one, then reloads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using TortaTra.Core;
using HarmonyLib;
using UnityEngine;

namespace TortaTra.Config
{
    /// <summary>All settings. Anything that changes what the server lets happen is synced
    /// so every client plays by the server's rules. Display-only toggles stay local to each player.</summary>
    internal static class Cfg
    {
        /// <summary>
        /// Current headings. The number prefix is part of the heading text BepInEx writes. Changing
        /// any of these strings puts the entry under a new heading, and the value saved under the
        /// old one is left orphaned in the file unless the rename or move tables carry it over.
        /// </summary>
        private const string SecGeneral = "1 - General";
        private const string SecInventory = "2 - Inventory";
        private const string SecBackpack = "2.1 - Backpack";
        private const string SecCrafting = "3 - Crafting";
        private const string SecSources = "4 - Sources";
        private const string SecStorage = "5 - Storage";
        private const string SecStations = "6 - Stations";
        private const string SecPortals = "7 - Portals";
        private const string SecWorld = "7.1 - World";
        /// <summary>
        /// The headings marked "(local)" hold only entries bound through Local: map and compass,
        /// HUD, the helmet toggle and the keys.
        /// </summary>
        private const string SecMap = "8 - Map and compass (local)";
        private const string SecHud = "9 - HUD (local)";
        private const string SecDisplay = "10 - Display (local)";
        /// <summary>
        /// Shares the number 10 with SecDisplay but is a separate heading. It holds the two opacity
        /// settings, which are bound through Synced, so the display settings are split by whether
        /// they are admin-only.
        /// </summary>
        private const string SecDisplayServer = "10 - Display";
        private const string SecKeys = "11 - Keys (local)";

        /// <summary>
        /// The three left-hand modifiers that the descriptions of the drawer key settings offer as
        /// the choices.
        /// </summary>
        public static readonly KeyCode[] DrawerKeys =
            { KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.LeftAlt };
        /// <summary>
        /// Modifiers that count as a former shared slot key. Adopt carries an old value over only
        /// when it is one of these. RetiredSlotKeys takes its defaults from here: index 0 (LeftAlt)
        /// for the quick and ammo keys, index 4 (LeftShift) for the food key.
        /// </summary>
        public static readonly KeyCode[] SlotKeys =
            { KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftControl, KeyCode.RightControl,
              KeyCode.LeftShift, KeyCode.RightShift };

        // the sections and keys the first releases used, which later ones read back;
        // carried over or dropped when the file is loaded
        private const string PreGeneral = "1 - General";
        /// <summary>
        /// PreSources, PreRefill and PreUI are the headings the hidden Retired entries are bound
        /// under, so the adopt steps can read what an older file saved there.
        /// </summary>
        private const string PreSources = "2 - Sources";
        private const string PreCrafting = "3 - Crafting";
        private const string PreRefill = "4 - Refill";
        private const string PreCollect = "5 - Collect";
        private const string PreInventory = "6 - Inventory";
        private const string PrePortals = "7 - Portals";
        private const string PreStations = "8 - Stations";
        private const string PreTimers = "9 - Production timers (local)";
        private const string PreEnvironment = "10 - Environment (local)";
        private const string PreMarkers = "11 - Markers (local)";
        private const string PreUI = "12 - Interface (local)";
        private const string PreHud = "13 - HUD (local)";
        private const string OldSecUI = "6 - Interface (local)";
        private const string OldSecInventory = "9 - Inventory";
        /// <summary>
        /// The main keys of the three ammo slots, used both for their defaults and by Adopt. Both
        /// index it by slot number, so it needs at least as many letters as AmmoSlotKeys has
        /// entries.
        /// </summary>
        private static readonly KeyCode[] OldAmmoLetters =
            { KeyCode.R, KeyCode.T, KeyCode.Z };

        // settings that were removed entirely; their entries disappear from the file
        // when it is loaded
        private static readonly string[][] Gone =
        {
            new[] { "2 - Sources", "Container range" },
            new[] { "2 - Sources", "Drawer range" },
            new[] { "2 - Sources", "Ground item range" },
            new[] { "2 - Sources", "Blocked containers" },
            new[] { "4 - Refill", "Scan interval" },
            new[] { "4 - Refill", "Fuel reserve" },
            new[] { "4 - Refill", "Material reserve" },
            new[] { "4 - Refill", "Blocked fuel" },
            new[] { "4 - Refill", "Blocked material" },
            new[] { "4 - Refill", "Station range" },
            new[] { "4 - Refill", "Transfers per pass" },
            new[] { "6 - Interface (local)", "Trash volume" },
            new[] { "6 - Interface (local)", "Trash sound" },
            new[] { "6 - Interface (local)", "Trash icon" },
            new[] { "6 - Interface (local)", "Drawer size (m)" },
            new[] { "6 - Interface (local)", "Drawer surface from piece" },
            new[] { "6 - Interface (local)", "Drawer keeps the borrowed relief" },
            new[] { "6 - Interface (local)", "Drawer texture tiles per meter" },
            new[] { "6 - Interface (local)", "Drawer uses the model UVs" },
            new[] { "9 - Inventory", "Extra inventory pages" },
            new[] { "12 - Interface (local)", "Quick slot key" },
            new[] { "12 - Interface (local)", "Food slot key" },
            new[] { "12 - Interface (local)", "Ammo slot key" }
        };

        // sections that were renamed
        private static readonly Dictionary<string, string> RenamedSections =
            new Dictionary<string, string>
            {
                { "5 - Stations", "8 - Stations" },
                { "6 - Interface (local)", "12 - Interface (local)" },
                { "7 - Production timers (local)", "9 - Production timers (local)" },
                { "8 - Collect", "5 - Collect" },
                { "9 - Inventory", "6 - Inventory" },
                { "10 - Portals", "7 - Portals" },
                { "11 - Environment (local)", "10 - Environment (local)" },
                { "12 - Markers (local)", "11 - Markers (local)" },
                { "13 - Positions (local)", "13 - HUD (local)" }
            };

        // keys that were renamed (kept apart from the sections)
        private static readonly Dictionary<string, string> RenamedKeys = new Dictionary<string, string>
        {
            { "13 - Positions (local)\nHud slots own position", "TortaTra Slots own position" },
            { "13 - Positions (local)\nHud slots X", "TortaTra Slots X" },
            { "13 - Positions (local)\nHud slots Y", "TortaTra Slots Y" },
            { "13 - Positions (local)\nOwn corner HUD", "TortaTra HUD" },
            { "13 - Positions (local)\nOwn corner HUD size", "TortaTra HUD size" },
            { "13 - Positions (local)\nOwn corner HUD own position", "TortaTra HUD own position" },
            { "13 - Positions (local)\nOwn corner HUD X", "TortaTra HUD X" },
            { "13 - Positions (local)\nOwn corner HUD Y", "TortaTra HUD Y" }
        };

        // settings that were moved under another heading (kept apart from the renames)
        private static readonly Dictionary<string, string[]> Moves = new Dictionary<string, string[]>
        {
            { "1 - General\nEnabled", new[] { "1 - General", "Enabled" } },
            { "1 - General\nScan interval", new[] { "1 - General", "Scan interval" } },
            { "1 - General\nBuild drawers", new[] { "5 - Storage", "Build drawers" } },
            { "1 - General\nBuild feeding trough", new[] { "5 - Storage", "Build feeding trough" } },
            { "1 - General\nBuild bee boxes", new[] { "5 - Storage", "Build bee boxes" } },
            { "2 - Sources\nUse containers", new[] { "4 - Sources", "Use containers" } },
            { "2 - Sources\nUse foreign private containers", new[] { "4 - Sources", "Use foreign private containers" } },
            { "2 - Sources\nUse item drawers", new[] { "4 - Sources", "Use item drawers" } },
            { "2 - Sources\nUse ground items", new[] { "4 - Sources", "Use ground items" } },
            { "2 - Sources\nKeep per container", new[] { "4 - Sources", "Keep per container" } },
            { "2 - Sources\nKeep only these", new[] { "4 - Sources", "Keep only these" } },
            { "3 - Crafting\nCraft from containers", new[] { "3 - Crafting", "Craft from containers" } },
            { "3 - Crafting\nBuild from containers", new[] { "3 - Crafting", "Build from containers" } },
            { "3 - Crafting\nCrafting range", new[] { "3 - Crafting", "Crafting range" } },
            { "3 - Crafting\nMulti craft", new[] { "3 - Crafting", "Multi craft" } },
            { "3 - Crafting\nAuto repair", new[] { "3 - Crafting", "Auto repair" } },
            { "3 - Crafting\nRepair anything at any station", new[] { "3 - Crafting", "Repair anything at any station" } },
            { "4 - Refill\nRefill enabled", new[] { "6 - Stations", "Refill enabled" } },
            { "4 - Refill\nRefill fuel", new[] { "6 - Stations", "Refill fuel" } },
            { "4 - Refill\nRefill material", new[] { "6 - Stations", "Refill material" } },
            { "4 - Refill\nStation supply range", new[] { "6 - Stations", "Station supply range" } },
            { "4 - Refill\nBlocked items", new[] { "6 - Stations", "Blocked items" } },
            { "6 - Inventory\nExtra inventory", new[] { "2 - Inventory", "Extra inventory" } },
            { "6 - Inventory\nExtra inventory page count", new[] { "2 - Inventory", "Extra inventory page count" } },
            { "6 - Inventory\nExtra inventory weight", new[] { "2 - Inventory", "Extra inventory weight" } },
            { "6 - Inventory\nEquipment page", new[] { "2 - Inventory", "Equipment page" } },
            { "6 - Inventory\nQuick stack", new[] { "5 - Storage", "Quick stack" } },
            { "6 - Inventory\nRestock", new[] { "5 - Storage", "Restock" } },
            { "6 - Inventory\nQuick stack range", new[] { "5 - Storage", "Quick stack range" } },
            { "7 - Portals\nPortal picker", new[] { "7 - Portals", "Portal picker" } },
            { "7 - Portals\nPortals on large map", new[] { "7 - Portals", "Portals on large map" } },
            { "7 - Portals\nPortals on minimap", new[] { "7 - Portals", "Portals on minimap" } },
            { "7 - Portals\nPortal names", new[] { "7 - Portals", "Portal names" } },
            { "7 - Portals\nOre through portals", new[] { "7 - Portals", "Ore through portals" } },
            { "7 - Portals\nTamed animals come along", new[] { "7 - Portals", "Tamed animals come along" } },
            { "5 - Collect\nCollect enabled", new[] { "5 - Storage", "Collect enabled" } },
            { "5 - Collect\nCollect range", new[] { "5 - Storage", "Collect range" } },
            { "5 - Collect\nDrawers first", new[] { "5 - Storage", "Drawers first" } },
            { "5 - Collect\nEmpty drawers claim a kind", new[] { "5 - Storage", "Empty drawers claim a kind" } },
            { "8 - Stations\nSmelter", new[] { "6 - Stations", "Smelter" } },
            { "8 - Stations\nCharcoal kiln", new[] { "6 - Stations", "Charcoal kiln" } },
            { "8 - Stations\nBlast furnace", new[] { "6 - Stations", "Blast furnace" } },
            { "8 - Stations\nCooking station", new[] { "6 - Stations", "Cooking station" } },
            { "8 - Stations\nLazy cooking", new[] { "6 - Stations", "Lazy cooking" } },
            { "8 - Stations\nFrost foundry", new[] { "6 - Stations", "Frost foundry" } },
            { "8 - Stations\nFermenter", new[] { "6 - Stations", "Fermenter" } },
            { "8 - Stations\nWindmill", new[] { "6 - Stations", "Windmill" } },
            { "8 - Stations\nSpinning wheel", new[] { "6 - Stations", "Spinning wheel" } },
            { "8 - Stations\nEitr refinery", new[] { "6 - Stations", "Eitr refinery" } },
            { "8 - Stations\nCampfire", new[] { "6 - Stations", "Campfire" } },
            { "8 - Stations\nHearth", new[] { "6 - Stations", "Hearth" } },
            { "8 - Stations\nStanding torch", new[] { "6 - Stations", "Standing torch" } },
            { "8 - Stations\nWall torch", new[] { "6 - Stations", "Wall torch" } },
            { "8 - Stations\nBrazier", new[] { "6 - Stations", "Brazier" } },
            { "8 - Stations\nBonfire", new[] { "6 - Stations", "Bonfire" } },
            { "8 - Stations\nOther fireplaces", new[] { "6 - Stations", "Other fireplaces" } },
            { "9 - Production timers (local)\nEnabled", new[] { "6 - Stations", "Production timers" } },
            { "9 - Production timers (local)\nFermenters", new[] { "6 - Stations", "Timer fermenters" } },
            { "9 - Production timers (local)\nCooking stations", new[] { "6 - Stations", "Timer cooking stations" } },
            { "9 - Production timers (local)\nProcessing stations", new[] { "6 - Stations", "Timer processing stations" } },
            { "9 - Production timers (local)\nBurn time", new[] { "6 - Stations", "Timer burn time" } },
            { "9 - Production timers (local)\nQueue estimate", new[] { "6 - Stations", "Timer queue estimate" } },
            { "9 - Production timers (local)\nBeehives", new[] { "6 - Stations", "Timer beehives" } },
            { "12 - Interface (local)\nLanguage", new[] { "1 - General", "Language" } },
            { "12 - Interface (local)\nToggle key", new[] { "11 - Keys (local)", "Toggle key" } },
            { "12 - Interface (local)\nStatus messages", new[] { "1 - General", "Status messages" } },
            { "12 - Interface (local)\nVerbose log", new[] { "1 - General", "Verbose log" } },
            { "12 - Interface (local)\nQuick slot 1 key", new[] { "11 - Keys (local)", "Quick slot 1 key" } },
            { "12 - Interface (local)\nQuick slot 2 key", new[] { "11 - Keys (local)", "Quick slot 2 key" } },
            { "12 - Interface (local)\nQuick slot 3 key", new[] { "11 - Keys (local)", "Quick slot 3 key" } },
            { "12 - Interface (local)\nQuick slot 4 key", new[] { "11 - Keys (local)", "Quick slot 4 key" } },
            { "12 - Interface (local)\nQuick slot 5 key", new[] { "11 - Keys (local)", "Quick slot 5 key" } },
            { "12 - Interface (local)\nQuick slot 6 key", new[] { "11 - Keys (local)", "Quick slot 6 key" } },
            { "12 - Interface (local)\nFood slot 1 key", new[] { "11 - Keys (local)", "Food slot 1 key" } },
            { "12 - Interface (local)\nFood slot 2 key", new[] { "11 - Keys (local)", "Food slot 2 key" } },
            { "12 - Interface (local)\nFood slot 3 key", new[] { "11 - Keys (local)", "Food slot 3 key" } },
            { "12 - Interface (local)\nAmmo slot 1 key", new[] { "11 - Keys (local)", "Ammo slot 1 key" } },
            { "12 - Interface (local)\nAmmo slot 2 key", new[] { "11 - Keys (local)", "Ammo slot 2 key" } },
            { "12 - Interface (local)\nAmmo slot 3 key", new[] { "11 - Keys (local)", "Ammo slot 3 key" } },
            { "12 - Interface (local)\nQuick stack key", new[] { "11 - Keys (local)", "Quick stack key" } },
            { "12 - Interface (local)\nRestock key", new[] { "11 - Keys (local)", "Restock key" } },
            { "12 - Interface (local)\nDrawer take one key", new[] { "11 - Keys (local)", "Drawer take one key" } },
            { "12 - Interface (local)\nDrawer store all key", new[] { "11 - Keys (local)", "Drawer store all key" } },
            { "11 - Markers (local)\nMarkers", new[] { "8 - Map and compass (local)", "Markers" } },
            { "11 - Markers (local)\nMarker key", new[] { "11 - Keys (local)", "Marker key" } },
            { "13 - HUD (local)\nTortaTra Slots own position", new[] { "9 - HUD (local)", "TortaTra Slots own position" } },
            { "13 - HUD (local)\nTortaTra Slots X", new[] { "9 - HUD (local)", "TortaTra Slots X" } },
            { "13 - HUD (local)\nTortaTra Slots Y", new[] { "9 - HUD (local)", "TortaTra Slots Y" } },
            { "13 - HUD (local)\nTortaTra HUD", new[] { "9 - HUD (local)", "TortaTra HUD" } },
            { "13 - HUD (local)\nTortaTra HUD size", new[] { "9 - HUD (local)", "TortaTra HUD size" } },
            { "13 - HUD (local)\nTortaTra HUD own position", new[] { "9 - HUD (local)", "TortaTra HUD own position" } },
            { "13 - HUD (local)\nTortaTra HUD X", new[] { "9 - HUD (local)", "TortaTra HUD X" } },
            { "13 - HUD (local)\nTortaTra HUD Y", new[] { "9 - HUD (local)", "TortaTra HUD Y" } },
            { "13 - HUD (local)\nCompass", new[] { "8 - Map and compass (local)", "Compass" } },
            { "13 - HUD (local)\nCompass size", new[] { "8 - Map and compass (local)", "Compass size" } },
            { "13 - HUD (local)\nCompass markers", new[] { "8 - Map and compass (local)", "Compass markers" } },
            { "13 - HUD (local)\nCompass own position", new[] { "8 - Map and compass (local)", "Compass own position" } },
            { "13 - HUD (local)\nCompass X", new[] { "8 - Map and compass (local)", "Compass X" } },
            { "13 - HUD (local)\nCompass Y", new[] { "8 - Map and compass (local)", "Compass Y" } },
            { "12 - Interface (local)\nInventory before extra pages", new[] { "2 - Inventory", "Inventory before extra pages" } },
            { "12 - Interface (local)\nTrash bin", new[] { "2 - Inventory", "Trash bin" } },
            { "12 - Interface (local)\nFold button", new[] { "2 - Inventory", "Fold button" } },
            { "12 - Interface (local)\nLogo under minimap", new[] { "8 - Map and compass (local)", "Logo under minimap" } },
            { "12 - Interface (local)\nCrafting search", new[] { "3 - Crafting", "Crafting search" } },
            { "12 - Interface (local)\nShow helmet", new[] { "10 - Display (local)", "Show helmet" } },
            { "10 - Environment (local)\nMist opacity", new[] { "10 - Display", "Mist opacity" } },
            { "10 - Environment (local)\nSail opacity", new[] { "10 - Display", "Sail opacity" } },
            { "10 - Display (local)\nMist opacity", new[] { "10 - Display", "Mist opacity" } },
            { "10 - Display (local)\nSail opacity", new[] { "10 - Display", "Sail opacity" } },
            { "12 - Interface (local)\nMore from ZendeRen", new[] { "1 - General", "More from ZendeRen" } },
            { "12 - Interface (local)\nMore from link", new[] { "1 - General", "More from link" } }
        };

        /// <summary>Largest reach in meters; also the upper bound of the collect range.</summary>
        public const float StationRadius = 64f;

        /// <summary>Hard cap on container scans per pass, protects against huge bases.</summary>
        public const int TransfersPerPass = 64;

        // General
        public static ConfigEntry<bool> ModEnabled;
        /// <summary>
        /// Like the other ConfigEntry fields here, this is null until Bind assigns it. Code that
        /// can run before Bind has to check for null, as DrawersBeforeChests does.
        /// </summary>
        public static ConfigEntry<bool> BuildDrawers;
        /// <summary>
        /// Held between 5000 and 100000 by the range given in Bind; the default is 10000.
        /// </summary>
        public static ConfigEntry<int> DrawerCapacity;
        public static ConfigEntry<bool> ChestCategories;
        public static ConfigEntry<bool> ChestSortButton;
        public static ConfigEntry<bool> BuildFeedingTrough;
        public static ConfigEntry<bool> BuildBeeBoxes;

        /// <summary>
        /// Reads true while DrawersFirst is still unbound. That matches the setting's default of
        /// true, so drawers come first both before and after Bind on a fresh file.
        /// </summary>
        public static bool DrawersBeforeChests =>
            DrawersFirst == null || DrawersFirst.Value;

        /// <summary>
        /// One interval shared by refilling and collecting, 0.5 to 30 seconds. A value set under
        /// the retired "4 - Refill" heading is copied in by AdoptOldScanInterval.
        /// </summary>
        public static ConfigEntry<float> ScanInterval;

        // Sources
        public static ConfigEntry<bool> UseContainers;
        public static ConfigEntry<bool> UseForeignPrivateContainers;
        public static ConfigEntry<bool> UseDrawers;
        public static ConfigEntry<bool> UseGroundItems;
        /// <summary>
        /// How many of each item every source keeps back for stations, 0 to 5000. Filled from the
        /// larger of the two retired reserves when it is still at its default.
        /// </summary>
        public static ConfigEntry<int> KeepInContainer;
        /// <summary>
        /// Comma-separated prefab names. Empty means the amount kept applies to every item.
        /// </summary>
        public static ConfigEntry<string> ReservedItems;

        // Crafting
        public static ConfigEntry<bool> CraftFromContainers;
        public static ConfigEntry<bool> BuildFromContainers;
        /// <summary>
        /// One radius, 1 to 200 meters, replacing the three per-source ranges. AdoptOldRanges fills
        /// it from the largest of them.
        /// </summary>
        public static ConfigEntry<float> CraftRange;
        public static ConfigEntry<bool> MultiCraftEnabled;
        public static ConfigEntry<bool> AutoRepairEnabled;
        public static ConfigEntry<bool> RepairAnywhere;
        public static ConfigEntry<bool> Salvage;
        /// <summary>
        /// Percent of the materials given back, 1 to 100.
        /// </summary>
        public static ConfigEntry<int> SalvageReturn;

        // Stations
        public static ConfigEntry<bool> ManualRefill;
        public static ConfigEntry<bool> RefillEnabled;
        public static ConfigEntry<bool> RefillFuel;
        public static ConfigEntry<bool> RefillMaterial;
        public static ConfigEntry<bool> StationChoice;
        /// <summary>
        /// A separate radius measured around the station, not around the player; 1 to 200 meters.
        /// </summary>
        public static ConfigEntry<float> StationSupplyRange;
        /// <summary>
        /// Comma-separated prefab names. The two retired block lists are merged into it by
        /// AdoptOldBlockLists.
        /// </summary>
        public static ConfigEntry<string> BlockedStationItems;
        public static ConfigEntry<bool> PortalPicker;
        public static ConfigEntry<bool> TravelRune;
        public static ConfigEntry<string> TravelRuneCost;
        public static ConfigEntry<bool> PortalsOnMap;
        public static ConfigEntry<bool> PortalsOnMinimap;
        public static ConfigEntry<bool> PortalNames;
        public static ConfigEntry<bool> TamesThroughPortals;
        /// <summary>
        /// A multiplier of 1 to 100 on stack sizes.
        /// </summary>
        public static ConfigEntry<int> StackFactor;
        /// <summary>
        /// Percent of the game's weight, 0 to 100.
        /// </summary>
        public static ConfigEntry<int> ItemWeight;
        public static ConfigEntry<bool> PortalsAllowAllItems;
        public static ConfigEntry<bool> ProtectPortals;
        public static ConfigEntry<bool> FloatingItems;
        public static ConfigEntry<bool> InstantLoot;
        public static ConfigEntry<bool> RegrowChests;
        public static ConfigEntry<bool> RegrowCamps;
        public static ConfigEntry<string> FloatingExceptions;
        /// <summary>
        /// In-game days, 1 to 100.
        /// </summary>
        public static ConfigEntry<int> RegrowDays;
        public static ConfigEntry<bool> CollectEnabled;
        /// <summary>
        /// Capped at StationRadius (64 m) by the range given in Bind.
        /// </summary>
        public static ConfigEntry<float> CollectRange;
        public static ConfigEntry<bool> DrawerAutoAssign;
        /// <summary>
        /// A single KeyCode rather than a KeyboardShortcut, because it is held together with the
        /// use key instead of being pressed as a combination.
        /// </summary>
        public static ConfigEntry<KeyCode> DrawerTakeOneKey;
        public static ConfigEntry<KeyCode> DrawerStoreAllKey;
        public static ConfigEntry<bool> DrawersFirst;
        public static ConfigEntry<bool> StationSmelter;
        public static ConfigEntry<bool> StationKiln;
        public static ConfigEntry<bool> StationBlastFurnace;
        public static ConfigEntry<bool> StationCookingStation;
        public static ConfigEntry<bool> LazyCooking;
        public static ConfigEntry<bool> LazyHarvest;
        public static ConfigEntry<bool> StationFermenter;
        public static ConfigEntry<bool> StationWindmill;
        public static ConfigEntry<bool> StationSpinningWheel;
        public static ConfigEntry<bool> StationEitrRefinery;
        public static ConfigEntry<bool> StationCampfire;
        public static ConfigEntry<bool> StationHearth;
        public static ConfigEntry<bool> StationStandingTorch;
        public static ConfigEntry<bool> StationWallTorch;
        public static ConfigEntry<bool> StationBrazier;
        public static ConfigEntry<bool> StationBonfire;
        public static ConfigEntry<bool> StationOtherFireplace;
        public static ConfigEntry<bool> StationFrostFoundry;

        // Timers
        public static ConfigEntry<bool> TimersEnabled;
        public static ConfigEntry<bool> TimerFermenters;
        public static ConfigEntry<bool> TimerCooking;
        public static ConfigEntry<bool> TimerProcessing;
        public static ConfigEntry<bool> TimerBurnTime;
        public static ConfigEntry<bool> TimerQueueTime;
        public static ConfigEntry<bool> TimerBeehives;

        // Interface, local
        public static ConfigEntry<string> Language;
        public static ConfigEntry<KeyboardShortcut> ToggleKey;
        public static ConfigEntry<bool> ShowStatusMessages;
        public static ConfigEntry<bool> LoadingScreen;
        public static ConfigEntry<bool> CaltabexUi;
        public static ConfigEntry<bool> SimpleView;
        public static ConfigEntry<bool> VerboseLog;
        public static ConfigEntry<bool> TrashBin;
        public static ConfigEntry<bool> FoldButton;
        public static ConfigEntry<bool> PagesMoved;
        /// <summary>
        /// Fractions of the screen from 0 to 1 on each axis; 0.5 is the middle.
        /// </summary>
        public static ConfigEntry<float> PagesX, PagesY;
        public static ConfigEntry<bool> MinimapLogo;
        public static ConfigEntry<bool> MinimapClock;
        public static ConfigEntry<bool> TooltipCompare;
        public static ConfigEntry<bool> AutoEquipArmor;
        public static ConfigEntry<bool> EquipmentCharacter;
        public static ConfigEntry<bool> SkillProgress;
        public static ConfigEntry<bool> EnemyHealthNumber;
        public static ConfigEntry<bool> EnemyStars;
        public static ConfigEntry<int> EnemyBarSize;
        public static ConfigEntry<int> EnemyBarDistance;
        public static ConfigEntry<bool> CaltabexSkills;
        public static ConfigEntry<bool> CombatTempo;
        public static ConfigEntry<bool> ArmorSetBonus;
        public static ConfigEntry<bool> DeathRespawn;
        public static ConfigEntry<bool> ShowHelmet;
        public static ConfigEntry<bool> CraftingSearch;
        /// <summary>
        /// Percent, 0 to 100. Both opacities are bound through Synced, so they are admin-only while
        /// the other display toggles are local.
        /// </summary>
        public static ConfigEntry<int> MistOpacity;
        public static ConfigEntry<int> SailOpacity;
        public static ConfigEntry<bool> MoreFrom;
        public static ConfigEntry<string> MoreFromLink;
        public static ConfigEntry<bool> ExtraInventory;
        public static ConfigEntry<bool> EquipmentPage;

        /// <summary>
        /// Five backpack levels, each with its own size and its own recipe.
        /// </summary>
        public static ConfigEntry<bool> Backpack;
        /// <summary>
        /// Arrays with one entry per backpack level: index 0 is level 1. Bind sizes them from its
        /// five-entry default arrays.
        /// </summary>
        public static ConfigEntry<int>[] BackpackColumns, BackpackRows;
        /// <summary>
        /// Cost text in the form "Name:amount, Name:amount".
        /// </summary>
        public static ConfigEntry<string>[] BackpackCosts;
        public static ConfigEntry<int> BackpackContentWeight;
        public static ConfigEntry<bool> BackpackInBackpack;
        public static ConfigEntry<bool> BackpackPickupFirst, BackpackForCrafting, BackpackOnBack;
        /// <summary>
        /// Percent, 0 to 100. It applies to the extra pages and to the equipment page.
        /// </summary>
        public static ConfigEntry<int> ExtraInventoryWeight;
        /// <summary>
        /// 1 to 3 extra pages.
        /// </summary>
        public static ConfigEntry<int> ExtraPageCount;

        // Inventory
        public static ConfigEntry<bool> QuickStackEnabled;
        public static ConfigEntry<bool> RestockEnabled;
        public static ConfigEntry<float> QuickStackRange;
        public static ConfigEntry<KeyboardShortcut> QuickStackKey;
        public static ConfigEntry<KeyboardShortcut> RestockKey;
        public static ConfigEntry<bool> MainInventoryFirst;
        /// <summary>
        /// Bind creates 8 quick slot keys, 3 food slot keys and 3 ammo slot keys.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut>[] QuickSlotKeys, FoodSlotKeys, AmmoSlotKeys;

        // Markers
        public static ConfigEntry<bool> MarkersEnabled;
        public static ConfigEntry<KeyboardShortcut> MarkerKey;
        public static ConfigEntry<bool> MarkerSound;
        public static ConfigEntry<bool> MarkerShare;

        public static ConfigEntry<KeyboardShortcut> FetchMaterialsKey;

        /// <summary>
        /// Own position of the slots next to the health bar. A position saved by an older version
        /// is read once through TakeOldHudSlotsPlace.
        /// </summary>
        public static ConfigEntry<bool> HudSlotsMoved;
        public static ConfigEntry<float> HudSlotsX;
        public static ConfigEntry<float> HudSlotsY;

        // Whole HUD
        public static ConfigEntry<int> CornerHudSize;
        public static ConfigEntry<bool> WidgetArmour;
        public static ConfigEntry<bool> WidgetWeight;
        public static ConfigEntry<bool> CornerHudMoved;
        public static ConfigEntry<bool> StatusEffectList;
        public static ConfigEntry<int> StatusEffectSize;
        public static ConfigEntry<bool> StatusEffectBars;
        /// <summary>
        /// Fractions of the screen, 0 to 1. An older saved position comes back through
        /// TakeOldCornerHudPlace.
        /// </summary>
        public static ConfigEntry<float> CornerHudX;
        public static ConfigEntry<float> CornerHudY;

        // Compass strip
        public static ConfigEntry<bool> Compass;

        public static ConfigEntry<bool> CompassMarkers;
        public static ConfigEntry<bool> CompassGrave;
        public static ConfigEntry<bool> CompassBosses;
        /// <summary>
        /// Percent, 50 to 200.
        /// </summary>
        public static ConfigEntry<int> CompassSize;
        public static ConfigEntry<bool> CompassMoved;
        public static ConfigEntry<float> CompassX;
        public static ConfigEntry<float> CompassY;

        /// <summary>
        /// The file Bind was given. TakeOldPlace reads and saves it, and returns false while it is
        /// still null.
        /// </summary>
        private static ConfigFile _file;

        /// <summary>Retired settings' values are found back under their current place, so a
        /// renamed setting is carried over instead of losing what was set.</summary>
        private static bool Resolve(ConfigDefinition old, out ConfigDefinition now)
        {
            // Maps an orphaned entry from an older file to where it lives now, in three steps:
            // section rename, then key rename, then move. The key rename is looked up under the
            // old section name and the move under the renamed one. Example: "13 - Positions
            // (local)" / "Hud slots X" becomes section "13 - HUD (local)" and key "TortaTra
            // Slots X", and the move then takes it to "9 - HUD (local)" / "TortaTra Slots X".
            // Returns true only when the section was renamed or a move applied; a key rename alone
            // reports false.
            string section;
            // Each table is looked up exactly once, never in a chain. This matters because some
            // renames swap numbers: "5 - Stations" becomes "8 - Stations", while "8 - Collect"
            // becomes "5 - Collect". Looking up a second time would send stations settings on to
            // Collect.
            var renamed = RenamedSections.TryGetValue(old.Section, out section);
            if (!renamed) { section = old.Section; }

            string key;
            if (!RenamedKeys.TryGetValue(old.Section + "\n" + old.Key, out key)) { key = old.Key; }

            string[] moved;
            // The move table is keyed by section and key joined with a line break. Keys are never
            // written with a line break (Safe replaces it), so the joined text cannot be confused
            // with another pair.
            var relocated = Moves.TryGetValue(section + "\n" + key, out moved);
            if (relocated) { section = moved[0]; key = moved[1]; }

            now = new ConfigDefinition(section, key);
            return renamed || relocated;
        }

        /// <summary>
        /// Tells whether the file holds an unclaimed entry that ends up at the given section and
        /// key, under its current name or any older one. It only searches the orphaned entries, so
        /// it has to be asked before the entry itself is bound, which claims a saved value. It
        /// reports presence only, never the value, and returns false when the reflected dictionary
        /// cannot be read.
        /// </summary>
        private static bool InFile(ConfigFile file, string section, string key)
        {
            // OrphanedEntries is not public on ConfigFile, so it is fetched by reflection. The
            // null-conditional call and the "as" cast turn a missing property or an unexpected
            // type into null rather than an exception.
            var defs = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")
                ?.GetValue(file) as Dictionary<ConfigDefinition, string>;
            if (defs == null) { return false; }
            foreach (var d in defs.Keys)
            {
                ConfigDefinition now;
                // When Resolve finds no section rename and no move, the orphan's own definition is
                // compared, so a setting saved under its current name still counts.
                var c = Resolve(d, out now) ? now : d;
                if (c.Section == section && c.Key == key) { return true; }
            }
            return false;
        }

        /// <summary>
        /// A position an older version kept, taken out of the file and deleted;
        /// false when there was none. Two ints, one per axis.
        /// </summary>
        internal static bool TakeOldPlace(string section, string keyX, string keyY,
            out Vector2 units)
        {
            // Reads the X and Y values an older version kept for a moved element and deletes both
            // from the orphans. Example: orphan "13 - HUD (local)" / "Compass X" = "120" moves to
            // "8 - Map and compass (local)" / "Compass X", so units.x becomes 120. These old keys
            // differ from the current "position X" keys, so AdoptRenamed finds no bound target and
            // leaves them here to be taken.
            units = Vector2.zero;
            var orphans = _file == null ? null
                : AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")
                    ?.GetValue(_file) as Dictionary<ConfigDefinition, string>;
            if (orphans == null || orphans.Count == 0) { return false; }
            var found = false;
            // Iterates over a copy because entries are removed from the dictionary inside the
            // loop.
            foreach (var kv in new List<KeyValuePair<ConfigDefinition, string>>(orphans))
            {
                ConfigDefinition now;
                var d = Resolve(kv.Key, out now) ? now : kv.Key;
                if (d.Section != section || (d.Key != keyX && d.Key != keyY)) { continue; }
                int n;
                // A value that does not parse leaves n at 0, so that axis reads 0, yet the entry
                // is still removed and counted as found.
                int.TryParse(kv.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
                // Only X or Y can reach this point, so anything that is not X is Y. If just one of
                // the two was saved, the other axis stays 0 and the method still returns true.
                if (d.Key == keyX) { units.x = n; } else { units.y = n; }
                orphans.Remove(kv.Key);
                found = true;
            }
            // Saved only when something was removed, so the deleted entries are gone from disk and
            // a second call finds nothing.
            if (found) { _file.Save(); }
            return found;
        }

        /// <summary>
        /// Looks under SecHud because the move table takes the old HUD slot position keys there.
        /// </summary>
        internal static bool TakeOldHudSlotsPlace(out Vector2 units)
        {
            return TakeOldPlace(SecHud, "TortaTra Slots X", "TortaTra Slots Y", out units);
        }

        /// <summary>
        /// Same heading as the HUD slots. Only the key names tell the two elements apart.
        /// </summary>
        internal static bool TakeOldCornerHudPlace(out Vector2 units)
        {
            return TakeOldPlace(SecHud, "TortaTra HUD X", "TortaTra HUD Y", out units);
        }

        /// <summary>
        /// The compass position was moved to the map heading, so it is looked up there, not under
        /// SecHud.
        /// </summary>
        internal static bool TakeOldCompassPlace(out Vector2 units)
        {
            return TakeOldPlace(SecMap, "Compass X", "Compass Y", out units);
        }

        /// <summary>
        /// Binds the three shared slot modifiers of the first releases as hidden entries, so that
        /// their saved values can be read. The defaults come from SlotKeys: LeftAlt for quick and
        /// ammo, LeftShift for food. Adopt treats a value equal to these defaults as never set.
        /// </summary>
        private static ConfigEntry<KeyCode>[] RetiredSlotKeys(ConfigFile file)
        {
            return new[]
            {
                Retired(file, PreUI, "Quick slot key", SlotKeys[0]),
                Retired(file, PreUI, "Food slot key", SlotKeys[4]),
                Retired(file, PreUI, "Ammo slot key", SlotKeys[0])
            };
        }

        /// <summary>Each slot key was one shared by all slots before slots had keys of
        /// their own; a slot's key keeps the old shared key as its modifier, so
        /// what was set up before keeps working.</summary>
        private static void AdoptOldSlotKeys(ConfigEntry<KeyCode>[] old)
        {
            // Quick slot i gets the digit key i+1 as its main key, so quick slot 3 becomes Alpha3
            // plus the old modifier. The eight quick slots map to Alpha1 to Alpha8, which follow
            // each other in Unity's KeyCode.
            Adopt(old[0], QuickSlotKeys, i => KeyCode.Alpha1 + i);
            Adopt(old[1], FoodSlotKeys, i => KeyCode.Alpha1 + i);
            // Ammo slots use letters rather than digits, matching their defaults.
            Adopt(old[2], AmmoSlotKeys, i => OldAmmoLetters[i]);
        }

        private static void Adopt(ConfigEntry<KeyCode> held, ConfigEntry<KeyboardShortcut>[] keys,
            Func<int, KeyCode> main)
        {
            // Nothing is carried over when the old key was never changed from its default, or when
            // it is not a modifier from SlotKeys. A plain letter saved there would otherwise
            // become the modifier of every slot.
            if (held.Value == (KeyCode)held.DefaultValue || Array.IndexOf(SlotKeys, held.Value) < 0)
            {
                return;
            }
            for (var i = 0; i < keys.Length; i++)
            {
                // Only slots still at their default are rewritten, so a key the player already set
                // per slot wins. Example: old food key RightShift, with food slot 2 still at
                // Alpha2+LeftShift, gives Alpha2+RightShift.
                if (keys[i].Value.Equals((KeyboardShortcut)keys[i].DefaultValue))
                {
                    keys[i].Value = new KeyboardShortcut(main(i), held.Value);
                }
            }
        }

        /// <summary>The two separate reserves were merged into one; the larger value carries
        /// over when the new one was still untouched.</summary>
        private static void AdoptOldReserves(ConfigFile file)
        {
            // The two reserves are bound as hidden ints defaulting to 0, so a file without them
            // reads 0. They are bound before the early return so ForgetRetired still finds them to
            // delete.
            var fuel = Retired(file, PreRefill, "Fuel reserve", 0);
            var material = Retired(file, PreRefill, "Material reserve", 0);
            // Leaves any reserve the player already set on the merged setting untouched.
            if (KeepInContainer.Value != (int)KeepInContainer.DefaultValue) { return; }
            // Example: fuel reserve 3 and material reserve 10 give 10. When both are 0, the merged
            // setting keeps its default.
            var kept = Mathf.Max(fuel.Value, material.Value);
            if (kept > 0) { KeepInContainer.Value = kept; }
        }

        private static void AdoptOldScanInterval(ConfigFile file)
        {
            // The retired default of 2.0 equals the current default, so a changed old value is
            // carried only into a still-default new one. Example: old 5 with new 2 gives 5. Floats
            // are compared exactly, which works here because both sides come from the same saved
            // text or the same literal.
            var old = Retired(file, PreRefill, "Scan interval", 2.0f);
            if (ScanInterval.Value == (float)ScanInterval.DefaultValue
                && old.Value != (float)old.DefaultValue)
            {
                ScanInterval.Value = old.Value;
            }
        }

        /// <summary>The three per-source ranges were merged into one; the largest one
        /// carries over when the new setting was still untouched.</summary>
        private static void AdoptOldRanges(ConfigFile file)
        {
            // The retired defaults (40, 40 and 10 m) are the reference for telling whether the
            // player changed any of the three.
            var container = Retired(file, PreSources, "Container range", 40f);
            var drawer = Retired(file, PreSources, "Drawer range", 40f);
            var ground = Retired(file, PreSources, "Ground item range", 10f);
            if (CraftRange.Value != (float)CraftRange.DefaultValue) { return; }
            // One changed range is enough to carry the largest over. Example: container 40, drawer
            // 60, ground 10 gives 60. If only ground was lowered to 5, the maximum is 40, the same
            // as the default.
            if (container.Value != (float)container.DefaultValue
                || drawer.Value != (float)drawer.DefaultValue
                || ground.Value != (float)ground.DefaultValue)
            {
                CraftRange.Value = Mathf.Max(container.Value, Mathf.Max(drawer.Value, ground.Value));
            }
        }

        /// <summary>Settings that were removed entirely still live in old config files;
        /// BepInEx keeps unknown entries as orphaned and rewrites the file without them.</summary>
        private static void ForgetRetired(ConfigFile file)
        {
            // Definitions in Gone are matched exactly as written, without going through Resolve. A
            // removed setting has to be listed under each heading it could still appear under.
            var orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")
                ?.GetValue(file) as Dictionary<ConfigDefinition, string>;
            var count = 0;
            foreach (var e in Gone)
            {
                var def = new ConfigDefinition(e[0], e[1]);
                // Removes the bound entry when one exists. The hidden Retired bindings for
                // reserves, ranges, block lists, scan interval and slot keys are listed in Gone,
                // so they are dropped here after the adopt steps have read them.
                var inWrite = file.Remove(def);
                var inOrphans = orphans != null && orphans.Remove(def);
                // Counts each listed definition found either bound or orphaned. Example: a bound
                // "Fuel reserve" and an orphaned "Trash icon" give 2.
                if (inWrite || inOrphans) { count++; }
            }
            // Nothing was removed, so the file is left unsaved and nothing is logged.
            if (count == 0) { return; }
            file.Save();
            Log.Info($"Removed {count} retired setting(s) from the config file.");
        }

        private static void AdoptOldBlockLists(ConfigFile file)
        {
            // Both retired lists default to empty text, so a file without them adds nothing to the
            // merge.
            var fuel = Retired(file, PreRefill, "Blocked fuel", "");
            var material = Retired(file, PreRefill, "Blocked material", "");
            // Merges only while the current list is at its default, so a list the player already
            // edited is kept as it is.
            if (BlockedStationItems.Value != (string)BlockedStationItems.DefaultValue) { return; }
            var all = new List<string>();
            // The current default list comes first, so its names lead the merged text. Example:
            // fuel "Wood, FineWood" and empty material give "FineWood, RoundLog, Wood".
            foreach (var list in new[] { BlockedStationItems.Value, fuel.Value, material.Value })
            {
                foreach (var name in (list ?? string.Empty).Split(','))
                {
                    var t = name.Trim();
                    // Blank pieces from stray commas are skipped. Duplicates are caught by exact,
                    // case-sensitive comparison after trimming.
                    if (t.Length > 0 && !all.Contains(t)) { all.Add(t); }
                }
            }
            var merged = string.Join(", ", all.ToArray());
            // Assigns only when the merged text differs. With both retired lists empty, the join
            // reproduces the default and nothing is written.
            if (merged != BlockedStationItems.Value) { BlockedStationItems.Value = merged; }
        }

        // All of the station refills speak one sentence; only the name and what else is part
        // of it differ per station.
        private static string Refills(string station, string what)
        {
            // Example: Refills("Hearth", "its fuel") begins "Hearth: fetches its fuel from chests
            // and drawers nearby by itself."
            return station + ": fetches " + what + " from chests and drawers nearby by itself."
                + " Needs \"Refill enabled\". Off: you fill it yourself, as in the game.";
        }

        /// <summary>
        /// Binds one entry marked IsAdminOnly through ConfigurationManagerAttributes. Its key
        /// passes through Safe, and the optional range goes into the description.
        /// </summary>
        private static ConfigEntry<T> Synced<T>(ConfigFile file, string section, string key,
            T value, string description, AcceptableValueBase range = null)
        {
            return file.Bind(section, Safe(key), value, new ConfigDescription(description, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// BepInEx refuses a key whose name contains these, and throws at startup;
        /// they are replaced by spaces.
        /// </summary>
        private static string Safe(string key)
        {
            // Keys only: sections are not passed through here. Example: "A=B" becomes "A B". The
            // result is trimmed, so a forbidden character at the start or end disappears instead
            // of leaving a space.
            const string bad = "=\n\t\\\"'[]";
            if (key.IndexOfAny(bad.ToCharArray()) < 0) { return key; }
            var sb = new StringBuilder(key.Length);
            foreach (var c in key) { sb.Append(bad.IndexOf(c) < 0 ? c : ' '); }
            var s = sb.ToString().Trim();
            // Logged on every call that changes a key, which means once per bind of that key at
            // each start.
            Log.Warning($"Config key \"{key}\" contains characters BepInEx forbids; using \"{s}\" instead.");
            return s;
        }

        /// <summary>
        /// The same as Synced except that IsAdminOnly is false. Settings that only change what one
        /// player sees or presses go through here.
        /// </summary>
        private static ConfigEntry<T> Local<T>(ConfigFile file, string section, string key, T value,
            string description, AcceptableValueBase range = null)
        {
            return file.Bind(section, Safe(key), value, new ConfigDescription(description, range,
                new ConfigurationManagerAttributes { IsAdminOnly = false }));
        }

        /// <summary>
        /// Binds each setting and runs the migration steps. Each Adopt step comes right after the
        /// entry it writes into, because it reads and sets that entry's Value. The final block,
        /// which maps the renamed entries and removes the retired ones, must stay last.
        /// </summary>
        public static void Bind(ConfigFile file)
        {
            // Stored first, so that TakeOldPlace works once Bind returns.
            _file = file;

            ModEnabled = Synced(file, SecGeneral, "Enabled", true,
                "Master switch. Turns off crafting from containers and all automatic refilling.");

            ScanInterval = Synced(file, SecGeneral, "Scan interval", 2.0f,
                "Seconds between passes, for refilling and for collecting alike. Lower reacts sooner and costs more.",
                new AcceptableValueRange<float>(0.5f, 30f));
            // Runs only after ScanInterval is bound, because it compares against that entry's
            // default.
            AdoptOldScanInterval(file);
            CaltabexSkills = Synced(file, SecGeneral, "TortaTra skills", false,
                "The game's skills under stronger rules: every skill learns 1.5 times as fast, and some raise a maximum with each level - blocking health, run and dodge stamina, elemental and blood magic eitr, woodcutting and pickaxes carry weight - and the same skills refill their value faster, up to five times at level 100. Combat tempo learns from hits on living creatures and makes attacks faster. Levels are kept in the game's own skills. Turning this feature off keeps levels and removes the bonuses; without the mod, the game's own skill levels remain.");

            CombatTempo = Synced(file, SecGeneral, "Combat tempo", false,
                "Train Combat tempo through damaging hits on living creatures. Each level adds 0.5% attack animation speed, up to 50% at level 100. Each successful attack gives 0.25 XP before learning bonuses, regardless of targets hit. Needs TortaTra skills; off keeps your level and removes the speed bonus. Bow draw and crossbow reload times are unchanged.");
            ArmorSetBonus = Synced(file, SecGeneral, "TortaTra armour set bonus", false,
                "Every piece of the game's armour sets - helmet, chest and legs - adds max. health and stamina while worn, the mage sets eitr too: more for later biomes, heavy sets more health, light sets more stamina; one more per quality level. Armour values stay as in the game; capes, clothing and armour of other mods add nothing.");

            // Admin-only like the other gameplay rules. The description ties it to the equipment
            // page.
            DeathRespawn = Synced(file, SecGeneral, "Rise at your grave", true,
                "With a Fuling totem in its slot on the equipment page, dying opens a window:"
                + " rise at your grave for one totem, or at your bed as in the game."
                + " The totem in that slot stays with you when you die. Needs the equipment page.");

            BuildDrawers = Synced(file, SecStorage, "Build drawers", true, "Item drawers in the hammer menu. Off: no new ones; built ones stay and work.");

            // Range 5000 to 100000. A value outside it in the file is brought back into range by
            // the AcceptableValueRange.
            DrawerCapacity = Synced(file, SecStorage, "Drawer capacity", 10000, "How many items one drawer holds, 5000 to 100000. Lowered, a drawer holding more keeps it and only takes no more.", new AcceptableValueRange<int>(5000, 100000));

            ChestCategories = Synced(file, SecStorage, "Chest categories", false, "Shift + E on a chest: give the chest categories, single items in or out, a priority and a name. Quick stack, tidying up and the chest's place stacks then put items into the chests made for them, even empty ones. Off: chests take what they already hold, as before; names are not shown.");
            // One of the few storage settings bound through Local: the sort button is a per-player
            // display choice, while the chest categories rule above is admin-only.
            ChestSortButton = Local(file, SecStorage, "Chest A-Z button", false, "Show an A-Z button on open chests. Sorts by the item names in your game language; keeps all stacks and their contents intact. Default off.");
            BuildFeedingTrough = Synced(file, SecStorage, "Build feeding trough", true, "The feeding trough in the hammer menu. Off: no new ones; built ones stay and work.");
            BuildBeeBoxes = Synced(file, SecStorage, "Build bee boxes", true, "Bee boxes in the hammer menu. Off: no new ones; built ones stay and work.");

            UseContainers = Synced(file, SecSources, "Use containers", true, "Pull items from chests in range.");
            UseForeignPrivateContainers = Synced(file, SecSources, "Use foreign private containers", false, "Also use ward protected or password locked chests, and drawers behind wards, owned by other players.");
            UseDrawers = Synced(file, SecSources, "Use item drawers", true, "Pull items from TortaTra drawers.");
            UseGroundItems = Synced(file, SecSources, "Use ground items", false,
                "Pull loose items lying on the ground in range.");
            // Bound early under Sources, yet merged only later by AdoptOldReserves. Nothing in
            // between reads it, so the later call still sees the value as loaded.
            KeepInContainer = Synced(file, SecSources, "Keep per container", 0,
                "Leave this many of every item in every single chest, drawer and stack on the ground"
                + " for stations: they never take the last of it. Crafting, building and restocking"
                + " still use everything. 0 lets stations use everything too.",
                new AcceptableValueRange<int>(0, 5000));
            ReservedItems = Synced(file, SecSources, "Keep only these", "",
                "Comma separated prefab names the amount above is kept of. Empty keeps it of every item.");

            CraftFromContainers = Synced(file, SecCrafting, "Craft from containers", true, "Use external sources when crafting and upgrading at a station.");
            BuildFromContainers = Synced(file, SecCrafting, "Build from containers", true, "Use external sources for the building hammer, cultivator and hoe.");
            CraftRange = Synced(file, SecCrafting, "Crafting range", 40f,
                "Radius in meters around the player. Chests, drawers and ground items within it count while crafting, building and upgrading.",
                new AcceptableValueRange<float>(1f, 200f));
            // Needs CraftRange bound, because it reads that entry's default and value.
            AdoptOldRanges(file);
            // Local, while the neighbouring crafting rules are admin-only.
            MultiCraftEnabled = Local(file, SecCrafting, "Multi craft", true,
                "Show quantity and Max controls for repeated crafting. Disable the standalone MultiCraft mod first.");
            AutoRepairEnabled = Synced(file, SecCrafting, "Auto repair", true,
                "Repair every repairable item as soon as a crafting station is used. Repairing is free in Valheim, this only saves the clicks.");
            RepairAnywhere = Synced(file, SecCrafting, "Repair anything at any station", false,
                "Every crafting station repairs every repairable item, whichever station made it and whatever level that station is. Off: only the station of the item's recipe, at the level the recipe needs, as in the game.");
            Salvage = Synced(file, SecCrafting, "Salvage tab", true,
                "Another tab at every crafting station: items made at that station are taken apart"
                + " there and give back part of their materials, every quality level included."
                + " Not listed: what you wear, the hotbar (1-8) and items enchanted with Epic Loot"
                + " by Samplemaker and the Epic Loot Team."
                + " Items made in batches, such as arrows, only in whole batches.");
            // Range 1 to 100, so some material always comes back.
            SalvageReturn = Synced(file, SecCrafting, "Salvage return percent", 50,
                "How much of the materials taking an item apart gives back, rounded up."
                + " Worn items give the same as new ones.",
                new AcceptableValueRange<int>(1, 100));

            ManualRefill = Synced(file, SecStations, "Manual refilling from containers", true,
                "Use stations normally to add one material or fuel from nearby sources when you carry none. Uses Station supply range, source permissions, blocked items and reserves. Independent of automatic refill and crafting/building from containers.");
            RefillEnabled = Synced(file, SecStations, "Refill enabled", true, "Automatically top up stations in range.");
            RefillFuel = Synced(file, SecStations, "Refill fuel", true, "Add coal, wood and other fuel.");
            RefillMaterial = Synced(file, SecStations, "Refill material", true, "Add ore, dough, food and other input material.");
            StationChoice = Synced(file, SecStations, "Choose station materials", true,
                "Shift + E on a station TortaTra refills (smelter, blast furnace, charcoal kiln,"
                + " cooking station, oven, fermenter) opens a window to pause it, to stop it once"
                + " enough of what it makes is stored nearby, and with several materials to tick"
                + " which ones it gets. Off: Shift + E is as in the game and every station is"
                + " refilled with everything.");
            StationSupplyRange = Synced(file, SecStations, "Station supply range", 20f,
                "How far a station reaches into chests, drawers and ground items around itself. Independent of the crafting ranges under Sources.",
                new AcceptableValueRange<float>(1f, 200f));
            // Sits after StationSupplyRange but writes KeepInContainer, which was bound earlier
            // under Sources.
            AdoptOldReserves(file);
            BlockedStationItems = Synced(file, SecStations, "Blocked items", "FineWood, RoundLog",
                "Comma separated prefab names never fetched from sources for manual or automatic refilling, neither as fuel nor as material. Fine wood and core wood are blocked by default: a charcoal kiln accepts both, and they are worth far more than the charcoal they turn into.");
            // Needs BlockedStationItems bound, to compare with its default "FineWood, RoundLog".
            AdoptOldBlockLists(file);

            // Asked before Extra inventory is bound: binding takes a saved value out of the
            // orphaned entries, after which InFile could no longer see it. The same holds for
            // hadBackpack further down. Resolve lets the question also find the setting under its
            // older "6 - Inventory" or "9 - Inventory" headings.
            var hadInventory = InFile(file, SecInventory, "Extra inventory");
            ExtraInventory = Synced(file, SecInventory, "Extra inventory", false,
                "Up to three more pages of inventory, eight by five, under your own. What they weigh is set below."
                + " Only one can be enabled at a time: Extra inventory or Backpack."
                + " Turn Backpack off before enabling Extra inventory."
                + " If both are enabled in this file, Extra inventory takes precedence."
                + " Switching it off moves what fits into your inventory; the rest is kept,"
                + " uncounted, until it is switched on again - though it still stops ore at a portal, and goes into the grave.");
            // Range 1 to 3, matching the "up to three pages" of the setting above.
            ExtraPageCount = Synced(file, SecInventory, "Extra inventory page count", 3,
                "How many extra pages there are, 1 to 3. Fewer moves what lies on the pages"
                + " taken away onto the others and then into your inventory; the rest is kept,"
                + " uncounted, until the number goes up again - though it still stops ore at a portal.",
                new AcceptableValueRange<int>(1, 3));
            ExtraInventoryWeight = Synced(file, SecInventory, "Extra inventory weight", 0,
                "How heavy what lies on the extra pages and the equipment page is,"
                + " in percent of the game's own weight. 0 weighs nothing, 50 half, 100 as much as in the backpack.",
                new AcceptableValueRange<int>(0, 100));
            StackFactor = Synced(file, SecInventory, "Item stack factor", 1,
                "Every stackable item's stack size times this, 1 to 100 (1 as in the game;"
                + " 2 makes 50 wood 100). Unstackable items stay single. Lowered again,"
                + " stacks over the size are split onto free slots when they are loaded,"
                + " or stay on their stack without one - nothing is lost.",
                new AcceptableValueRange<int>(1, 100));
            ItemWeight = Synced(file, SecInventory, "Item weight", 100,
                "What every item weighs, in percent of the game's weight, in steps of 5:"
                + " 100 as in the game, 50 half, 0 nothing. How much you can carry stays the same.",
                new AcceptableValueRange<int>(0, 100));
            EquipmentPage = Synced(file, SecInventory, "Equipment page", true,
                "A page of named slots beside the extra pages: armour, cape, trinket, four utilities,"
                + " food, ammunition, keys and six quick slots, each taking only its own kind of item."
                + " Works with or without the extra pages."
                + " Switching it off moves what fits into your inventory; the rest is kept"
                + " until it is switched on again - though it still stops ore at a portal.");
            // A file that already had the extra inventory but no backpack setting keeps the
            // backpack off, so the two are not both on.
            var hadBackpack = InFile(file, SecBackpack, "Backpack");
            // Defaults to on, but see the check that follows.
            Backpack = Synced(file, SecBackpack, "Backpack", true,
                "A craftable backpack (workbench) for its own slot on the equipment page,"
                + " under the totem. Worn, it has a tab of its own beside the pages, as large as"
                + " its level says below. Requires Equipment page on and Extra inventory off"
                + " (F11 - Inventory). Only one can be enabled at a time: Extra inventory or"
                + " Backpack. Off: none can be made, a worn one goes into your inventory,"
                + " and what it holds stays in it.");
            // Only presence is tested, not the value. A file with Extra inventory saved as off but
            // no Backpack line still turns Backpack off. A file that already has a Backpack line
            // keeps what it says.
            if (hadInventory && !hadBackpack) { Backpack.Value = false; }
            {
            // Default width and height per level, so the slots grow from 5×2 = 10 at level 1 to
            // 8×5 = 40 at level 5. The loop runs over columns.Length, so rows and defaults need at
            // least as many entries.
            var columns = new[] { 5, 5, 5, 6, 8 };
            var rows = new[] { 2, 3, 4, 4, 5 };
            var defaults = new[]
            {
                // Each level needs more of each item than the one before.
                "LeatherScraps:2, DeerHide:2, BronzeNails:1, FineWood:1",
                "LeatherScraps:3, DeerHide:3, BronzeNails:2, FineWood:2",
                "LeatherScraps:4, DeerHide:4, BronzeNails:3, FineWood:3",
                "LeatherScraps:5, DeerHide:5, BronzeNails:4, FineWood:4",
                "LeatherScraps:6, DeerHide:6, BronzeNails:5, FineWood:5"
            };
            BackpackColumns = new ConfigEntry<int>[columns.Length];
            BackpackRows = new ConfigEntry<int>[rows.Length];
            BackpackCosts = new ConfigEntry<string>[defaults.Length];
            // Keys are built from the level number, for example "Level 3 rows". Renumbering levels
            // would leave the old values orphaned.
            for (var i = 0; i < columns.Length; i++)
            {
                var level = i + 1;
                // Width 1 to 8 and height 1 to 5. Level 5's defaults sit at both limits.
                BackpackColumns[i] = Synced(file, SecBackpack, $"Level {level} columns", columns[i],
                    $"How many slots wide the backpack is at level {level}, 1 to 8.",
                    new AcceptableValueRange<int>(1, 8));
                BackpackRows[i] = Synced(file, SecBackpack, $"Level {level} rows", rows[i],
                    $"How many rows the backpack has at level {level}, 1 to 5.",
                    new AcceptableValueRange<int>(1, 5));
                // Level 1 describes making the backpack, the later levels describe upgrading it.
                // The workbench level named in the text equals the backpack level.
                BackpackCosts[i] = Synced(file, SecBackpack, $"Level {level} cost", defaults[i],
                    (level == 1 ? "What making the backpack costs" : $"What upgrading the backpack to level {level} costs")
                    + $", at a workbench of level {level}: item names as the game knows them, each with its"
                    + " amount, separated by commas - LeatherScraps:2, DeerHide:2.");
            }
            }
            // Percent, 0 to 100. It applies to what lies inside a backpack.
            BackpackContentWeight = Synced(file, SecBackpack, "Contents weight", 80,
                "What lies in a backpack weighs, in percent of the game's own weight.",
                new AcceptableValueRange<int>(0, 100));
            BackpackInBackpack = Synced(file, SecBackpack, "Backpack in a backpack", false,
                "On: a backpack can be put into another one. Never into itself.");
            BackpackPickupFirst = Synced(file, SecBackpack, "Picked up items into the backpack first", true,
                "On: what you pick up or take out of a drawer goes into the worn backpack first,"
                + " then where it went before. Off: the backpack takes only what you put in by hand.");
            BackpackForCrafting = Synced(file, SecBackpack, "Contents count for crafting", true,
                "On: what lies in the worn backpack counts and pays for crafting and building,"
                + " as the inventory does.");
            // Local because it only changes what this player sees of other players.
            BackpackOnBack = Local(file, SecBackpack, "Show backpacks on backs", true,
                "Worn backpacks hang on the players' backs - yours and everyone else's with TortaTra."
                + " Off: you see none; only for you.");

            QuickStackEnabled = Synced(file, SecStorage, "Quick stack", true, "Store what you carry in the chests and drawers nearby that already hold that kind. The hotbar, the equipment page, worn items and favourites (Alt-click) stay with you.");
            RestockEnabled = Synced(file, SecStorage, "Restock", true, "Top up the ammunition, food and potions you carry to full stacks from the chests and drawers nearby.");
            // Range 1 to 128 m, separate from the crafting and collect ranges.
            QuickStackRange = Synced(file, SecStorage, "Quick stack range", 10f,
                "Radius in meters around the player for quick stacking and restocking.",
                new AcceptableValueRange<float>(1f, 128f));

            PortalPicker = Synced(file, SecPortals, "Portal picker", true,
                "Walking into a portal opens the map with every other portal to choose from."
                + " Off: portals work like in the normal game, linked by name.");
            TravelRune = Synced(file, SecPortals, "Travel rune", true,
                "A craftable rune (artisan table) that opens the portal picker from anywhere;"
                + " reading it takes you to the chosen portal and uses it up. Only while the portal picker is on.");
            // The default cost uses the same "Name:amount, ..." text as the backpack levels.
            TravelRuneCost = Synced(file, SecPortals, "Travel rune cost", "SurtlingCore:1, FreezeGland:1, RoundLog:10, GreydwarfEye:10, Silver:1",
                "What making a travel rune costs: item names as the game knows them, each with its amount, separated by commas - SurtlingCore:1, Silver:1.");
            PortalsOnMap = Synced(file, SecPortals, "Portals on large map", false,
                "Every portal is shown on the large map for every player. Off keeps other players' bases hidden.");
            PortalsOnMinimap = Synced(file, SecPortals, "Portals on minimap", false,
                "Every portal is also shown on the minimap in the corner.");
            PortalNames = Synced(file, SecPortals, "Portal names", true,
                "Names beside the portal markers on the map. The portal picker always shows them.");
            PortalsAllowAllItems = Synced(file, SecPortals, "Ore through portals", false,
                "Ore, metal and everything else may go through portals, as the world modifier allows it."
                + " Off: the game's own rule. A world that has the modifier keeps it.");
            ProtectPortals = Synced(file, SecPortals, "Protected portals", false,
                "Portals take no damage from anything - monsters, weapons, fire, missing support"
                + " - and monsters do not go for them. Only the hammer takes them down.");
            FloatingItems = Synced(file, SecWorld, "Items float", false,
                "Every item that falls into water or tar floats instead of sinking;"
                + " items already on the bottom come up when the area loads again.");
            FloatingExceptions = Synced(file, SecWorld, "Items that still sink", "",
                "Items that keep sinking: their names as the game knows them, separated by commas -"
                + " Stone, Flint.");
            InstantLoot = Synced(file, SecWorld, "Loot at once", false,
                "A creature's loot falls the moment it dies, not when its body vanishes."
                + " The body still falls and vanishes as before.");
            RegrowChests = Synced(file, SecWorld, "Refill chests", false,
                "Chests the world placed (dungeons, villages, camps) fill again from their own loot"
                + " table some days after they were emptied, when their area loads again."
                + " Chests players built are never touched.");
            RegrowCamps = Synced(file, SecWorld, "Repopulate camps", false,
                "Creatures the world places only once (camps, villages, dungeons) come back some"
                + " days after they died, when their area loads again. Bosses and creatures that"
                + " carry something for a quest or that cannot go through portals do not.");
            // 1 to 100 in-game days. The description gives 20 minutes per day, so the default of
            // 30 is ten hours of play.
            RegrowDays = Synced(file, SecWorld, "Days until they return", 30,
                "In-game days (20 minutes each) after which emptied chests and dead camp creatures"
                + " return.", new AcceptableValueRange<int>(1, 100));
            TamesThroughPortals = Synced(file, SecPortals, "Tamed animals come along", true,
                "Tamed animals told to follow you come along through portals and keep following."
                + " Only animals within 50 m, and not one somebody is riding.");

            CollectEnabled = Synced(file, SecStorage, "Collect enabled", false,
                "Chests pull in loose items lying near them, but only of a kind they already hold."
                + " Off by default: it moves things in your world.");
            // Upper bound StationRadius, so collect range and station reach share one limit of 64
            // m.
            CollectRange = Synced(file, SecStorage, "Collect range", 10f,
                "How far a chest or drawer reaches for loose items around itself.",
                new AcceptableValueRange<float>(1f, StationRadius));
            // The entry that DrawersBeforeChests reads.
            DrawersFirst = Synced(file, SecStorage, "Drawers first", true,
                "On: drawers come before chests - loose items are stored in drawers first,"
                + " and crafting, building and stations take from drawers first. Off: chests first.");
            DrawerAutoAssign = Synced(file, SecStorage, "Empty drawers claim a kind", true,
                "An unassigned drawer claims nearby items only when no assigned drawer or matching chest"
                + " within collection range has room for the whole stack.");
            // Each station toggle gets its description from Refills, so the wording differs only
            // by station name and what it takes.
            StationSmelter = Synced(file, SecStations, "Smelter", true, Refills("Smelter", "its fuel and material"));
            StationKiln = Synced(file, SecStations, "Charcoal kiln", true, Refills("Charcoal kiln", "its wood"));
            StationBlastFurnace = Synced(file, SecStations, "Blast furnace", true, Refills("Blast furnace", "its fuel and material"));
            // Off by default, unlike the smelting stations. So are "Other fireplaces" and the lazy
            // options.
            StationCookingStation = Synced(file, SecStations, "Cooking station", false, Refills("Cooking station, oven and stone oven", "their fuel and food"));
            LazyCooking = Synced(file, SecStations, "Lazy cooking", false,
                "Food that is done drops out of cooking stations and ovens by itself, before it can burn"
                + " - as if taken with E. Only where the game lets food burn.");
            LazyHarvest = Synced(file, SecStations, "Lazy harvest", false,
                "Beehives, bee boxes and fermenters are emptied by themselves while you are near,"
                + " into a chest or drawer close by that already holds that kind."
                + " With nowhere to put it, it stays in the station.");
            StationFrostFoundry = Synced(file, SecStations, "Frost foundry", true, Refills("Frost foundry", "liquid frost as fuel, and the unfinished gold gear it finishes,"));
            StationFermenter = Synced(file, SecStations, "Fermenter", true, Refills("Fermenter", "its mead bases"));
            StationWindmill = Synced(file, SecStations, "Windmill", true, Refills("Windmill", "its grain"));
            StationSpinningWheel = Synced(file, SecStations, "Spinning wheel", true, Refills("Spinning wheel", "its flax"));
            StationEitrRefinery = Synced(file, SecStations, "Eitr refinery", true, Refills("Eitr refinery", "its fuel and sap"));
            StationCampfire = Synced(file, SecStations, "Campfire", true, Refills("Campfire and fire pit", "their fuel"));
            StationHearth = Synced(file, SecStations, "Hearth", true, Refills("Hearth", "its fuel"));
            StationStandingTorch = Synced(file, SecStations, "Standing torch", true, Refills("Standing iron and wood torches", "their fuel"));
            StationWallTorch = Synced(file, SecStations, "Wall torch", true, Refills("Wall mounted torches and sconces", "their fuel"));
            StationBrazier = Synced(file, SecStations, "Brazier", true, Refills("Braziers", "their fuel"));
            StationBonfire = Synced(file, SecStations, "Bonfire", true, Refills("Bonfires", "their fuel"));
            StationOtherFireplace = Synced(file, SecStations, "Other fireplaces", false, Refills("Any other refillable fireplace added by the game or another mod", "its fuel"));

            // The timer toggles are Local: they only change what one player sees when looking at a
            // station.
            TimersEnabled = Local(file, SecStations, "Production timers", true, "Show production timers when looking at a station.");
            TimerFermenters = Local(file, SecStations, "Timer fermenters", true, "Show fermentation time.");
            TimerCooking = Local(file, SecStations, "Timer cooking stations", true, "Show cooking and oven slot timers.");
            TimerProcessing = Local(file, SecStations, "Timer processing stations", true, "Show processing time for smelters, kilns, windmills and spinning wheels.");
            TimerBurnTime = Local(file, SecStations, "Timer burn time", true, "Show time until cooked food burns.");
            TimerQueueTime = Local(file, SecStations, "Timer queue estimate", true, "Estimate the remaining queue duration, assuming sufficient fuel.");
            TimerBeehives = Local(file, SecStations, "Timer beehives", true,
                "Show when the next product is ready, at the game's beehives and birds' nests and at bee boxes.");

            Language = Local(file, SecGeneral, "Language", "Auto", "Language of TortaTra: Auto follows the game, or the name of a file in the locales folder beside the mod, such as en_EN or de_DE.");
            // Rewrites two older language values to the locale file names used now. Any other
            // value is left as it is.
            if (Language.Value == "English") { Language.Value = "en_EN"; }
            else if (Language.Value == "Deutsch") { Language.Value = "de_DE"; }
            // F11, the key the HUD and position descriptions refer to.
            ToggleKey = Local(file, SecKeys, "Toggle key", new KeyboardShortcut(KeyCode.F11), "Opens and closes the TortaTra window.");
            LoadingScreen = Local(file, SecGeneral, "Own loading screen", true,
                "On: TortaTra's loading screen while the world loads. Off: the game's own.");
            CaltabexUi = Local(file, SecGeneral, "CaltabexUI", false,
                "On: TortaTra's windows in the CaltabexUI look - flat dark brown, a modern font in capitals."
                + " Off: the game's look.");
            SimpleView = Local(file, SecGeneral, "Simple settings view", true,
                "On: the TortaTra window shows each feature's main switch. Off: every setting."
                + " Switched at the top of the window; hidden settings keep working as set.");
            ShowStatusMessages = Local(file, SecGeneral, "Status messages", false, "Print a short centre screen message on every refill.");
            VerboseLog = Local(file, SecGeneral, "Verbose log", false, "Write detailed diagnostics to the BepInEx log.");

            // Defaults are digits 1 to 8 with LeftAlt. The cast steps from Alpha1, so slot i
            // defaults to Alpha(i+1).
            QuickSlotKeys = new ConfigEntry<KeyboardShortcut>[8];
            for (var i = 0; i < QuickSlotKeys.Length; i++)
            {
                QuickSlotKeys[i] = Local(file, SecKeys, $"Quick slot {i + 1} key",
                    new KeyboardShortcut((KeyCode)((int)KeyCode.Alpha1 + i), KeyCode.LeftAlt),
                    $"Uses quick slot {i + 1} of the equipment page.");
            }

            // Digits 1 to 3 with LeftShift, so the food keys differ from the quick slot keys on
            // the same digits.
            FoodSlotKeys = new ConfigEntry<KeyboardShortcut>[3];
            for (var i = 0; i < FoodSlotKeys.Length; i++)
            {
                FoodSlotKeys[i] = Local(file, SecKeys, $"Food slot {i + 1} key",
                    new KeyboardShortcut((KeyCode)((int)KeyCode.Alpha1 + i), KeyCode.LeftShift),
                    $"Eats from food slot {i + 1} of the equipment page."
                    + " With the slot empty, the key does what it does in the game.");
            }

            // Letters from OldAmmoLetters with LeftAlt. Three slots, as many letters as that array
            // holds.
            AmmoSlotKeys = new ConfigEntry<KeyboardShortcut>[3];
            for (var i = 0; i < AmmoSlotKeys.Length; i++)
            {
                AmmoSlotKeys[i] = Local(file, SecKeys, $"Ammo slot {i + 1} key",
                    new KeyboardShortcut(OldAmmoLetters[i], KeyCode.LeftAlt),
                    $"Equips the ammunition of ammo slot {i + 1} of the equipment page.");
            }

            QuickStackKey = Local(file, SecKeys, "Quick stack key", new KeyboardShortcut(KeyCode.K),
                "Stores what you carry in the chests and drawers nearby.");
            RestockKey = Local(file, SecKeys, "Restock key", new KeyboardShortcut(KeyCode.L),
                "Tops up ammunition, food and potions from the chests and drawers nearby.");
            // Defaults LeftControl and LeftShift are two of the three keys in DrawerKeys, so the
            // two drawer keys start out different.
            DrawerTakeOneKey = Local(file, SecKeys, "Drawer take one key", KeyCode.LeftControl,
                "Held with Use on a drawer: takes one item, or releases an empty drawer."
                + " One of: LeftControl, LeftShift, LeftAlt - the right hand key counts too.");
            DrawerStoreAllKey = Local(file, SecKeys, "Drawer store all key", KeyCode.LeftShift,
                "Held with Use on a drawer: stores everything of its kind you carry."
                + " One of: LeftControl, LeftShift, LeftAlt - the right hand key counts too.");

            MarkersEnabled = Local(file, SecMap, "Markers", true,
                "A key sets a marker where you stand, named after what you look at;"
                + " the large map lists them by name; a click on one on the map ticks it off."
                + " Kept with the character, for each world.");
            MarkerKey = Local(file, SecKeys, "Marker key", new KeyboardShortcut(KeyCode.B),
                "Sets a marker where you stand.");
            MarkerSound = Local(file, SecMap, "Marker sound", true,
                "Setting a marker plays the writing sound of the game's cartography table, only for you.");
            MarkerShare = Local(file, SecMap, "Share markers at the cartography table", true,
                "Writing to a cartography table shares your markers of the groups shown, as the game"
                + " shares its own pins: whoever reads it sees them as map pins. Hidden groups stay yours.");

            // Middle mouse button with LeftControl.
            FetchMaterialsKey = Local(file, SecKeys, "Fetch materials key",
                new KeyboardShortcut(KeyCode.Mouse2, KeyCode.LeftControl),
                "With the hammer, cultivator or hoe: puts the materials of the chosen piece from"
                + " nearby chests, drawers and the ground into your inventory.");

            // The own-position switch, X and Y come in threes here and for the HUD, the compass
            // and the extra pages. X and Y are ignored by their description while the switch is
            // off.
            HudSlotsMoved = Local(file, SecHud, "TortaTra Slots own position", false,
                "Off: the ammunition, food and quick slots beside the health bar stand where they"
                + " always did, next to it. On: at X and Y.");
            // Named "position X" rather than the older "X", so an old saved pixel value never
            // lands here. TakeOldHudSlotsPlace hands it out instead.
            HudSlotsX = Local(file, SecHud, "TortaTra Slots position X", 0.5f,
                "Where it stands across the screen: 0 flush with the left edge, 1 flush with the"
                + " right, 0.5 in the middle. Shown in F11 as pixels of the game's resolution.",
                new AcceptableValueRange<float>(0f, 1f));
            HudSlotsY = Local(file, SecHud, "TortaTra Slots position Y", 0.5f,
                "Where it stands up the screen: 0 flush with the lower edge, 1 flush with the"
                + " upper, 0.5 in the middle. Shown in F11 as pixels of the game's resolution.",
                new AcceptableValueRange<float>(0f, 1f));
            WidgetArmour = Local(file, SecHud, "Widget armor", true,
                "In the TortaTra HUD, right of the ammunition slots: your armor.");
            WidgetWeight = Local(file, SecHud, "Widget weight", true,
                "In the TortaTra HUD, right of the ammunition slots: what you carry and how much you can.");
            // Percent, 50 to 150.
            CornerHudSize = Local(file, SecHud, "TortaTra HUD size", 100,
                "In percent: the size of the whole HUD.",
                new AcceptableValueRange<int>(50, 150));
            StatusEffectList = Local(file, SecHud, "Status effects as a list", true,
                "On: the game's status effects, top right, as a list going down - icon, name and the"
                + " time left in one row each. Off: the game's own tiles.");
            // Percent, 50 to 150, the same range as the HUD size.
            StatusEffectSize = Local(file, SecHud, "Status effects list size", 100,
                "The list's size in percent.", new AcceptableValueRange<int>(50, 150));
            StatusEffectBars = Local(file, SecHud, "Status effects bar", true,
                "In the list, a bar under each status effect that runs out, showing the part left.");
            CornerHudMoved = Local(file, SecHud, "TortaTra HUD own position", false,
                "Off: where the game's health panel is. On: at X and Y.");
            CornerHudX = Local(file, SecHud, "TortaTra HUD position X", 0.5f,
                "Where it stands across the screen: 0 flush with the left edge, 1 flush with the"
                + " right, 0.5 in the middle. Shown in F11 as pixels of the game's resolution.",
                new AcceptableValueRange<float>(0f, 1f));
            CornerHudY = Local(file, SecHud, "TortaTra HUD position Y", 0.5f,
                "Where it stands up the screen: 0 flush with the lower edge, 1 flush with the"
                + " upper, 0.5 in the middle. Shown in F11 as pixels of the game's resolution.",
                new AcceptableValueRange<float>(0f, 1f));

            // The compass entries are Local and sit under the map heading, where the move table
            // also put the older compass keys.
            Compass = Local(file, SecMap, "Compass", false, "A compass line at the top of the screen: the eight directions and a tick every 15 degrees pass along it as you turn.");
            // Percent, 50 to 200. The description gives 600 interface units at 100, so 50 is 300
            // wide and 200 is 1200.
            CompassSize = Local(file, SecMap, "Compass size", 100, "In percent. 100: 600 interface units wide.", new AcceptableValueRange<int>(50, 200));
            CompassMarkers = Local(file, SecMap, "Compass markers", false, "Your own markers on the compass line, in their direction: the 12 nearest within 500 m; the one nearest the middle with its name and distance.");
            CompassGrave = Local(file, SecMap, "Compass grave", true, "Your grave on the compass line, from the game's death pin of your latest death. Once you have stood at it and the grave is gone, the pin leaves the map.");
            CompassBosses = Local(file, SecMap, "Compass bosses", true, "The bosses you have found - shown on the map by a runestone - on the compass line, in their direction at any distance; the one looked towards with its name and distance. Crossed out on the map: not shown.");
            CompassMoved = Local(file, SecMap, "Compass own position", false, "Off: at the top middle of the screen. On: at X and Y.");
            // Fractions 0 to 1. An older saved compass position is read through
            // TakeOldCompassPlace.
            CompassX = Local(file, SecMap, "Compass position X", 0.5f, "Where it stands across the screen: 0 flush with the left edge, 1 flush with the right, 0.5 in the middle. Shown in F11 as pixels of the game's resolution.", new AcceptableValueRange<float>(0f, 1f));
            CompassY = Local(file, SecMap, "Compass position Y", 0.5f, "Where it stands up the screen: 0 flush with the lower edge, 1 flush with the upper, 0.5 in the middle. Shown in F11 as pixels of the game's resolution.", new AcceptableValueRange<float>(0f, 1f));

            MainInventoryFirst = Local(file, SecInventory, "Inventory before extra pages", false,
                "On: what you pick up or take from chests, graves and drawers fills your own inventory"
                + " first, and the extra pages only once it is full. Off: the extra pages first.");
            TrashBin = Local(file, SecInventory, "Trash bin", true, "Show a bin in the corner of the inventory. What you drop on it is gone.");
            FoldButton = Local(file, SecInventory, "Fold button", false,
                "Show the button at the top of the page rail that folds the extra pages and the equipment page away."
                + " Off: no button, and the pages stay open.");
            // The extra pages have no older saved position to take over.
            PagesMoved = Local(file, SecInventory, "Extra pages own position", false,
                "Off: the extra pages and the equipment page stand under the inventory, as always."
                + " On: at X and Y.");
            PagesX = Local(file, SecInventory, "Extra pages position X", 0.5f,
                "Where they stand across the screen: 0 flush with the left edge, 1 flush with the"
                + " right, 0.5 in the middle. Shown in F11 as pixels of the game's resolution.",
                new AcceptableValueRange<float>(0f, 1f));
            PagesY = Local(file, SecInventory, "Extra pages position Y", 0.5f,
                "Where they stand up the screen: 0 flush with the lower edge, 1 flush with the"
                + " upper, 0.5 in the middle. Shown in F11 as pixels of the game's resolution.",
                new AcceptableValueRange<float>(0f, 1f));
            MinimapLogo = Local(file, SecMap, "Logo under minimap", true, "Show the TortaTra logo just below the minimap.");
            EquipmentCharacter = Local(file, SecInventory, "Character on the equipment page", true,
                "Your character in the middle of the equipment page, wearing what you wear, turned with the mouse. Off: the figure.");
            AutoEquipArmor = Local(file, SecInventory, "Auto equip armour on pickup", false,
                "Automatically equip picked-up helmets, chest armour, leg armour and capes in empty slots, with the game's equip time."
                + " Keeps worn or queued equipment; excludes weapons, utility items and backpacks."
                + " World pickups, not crafting or chest transfers."
                + " Taking your grave all at once puts back on everything worn at death: armour, weapons, shield, tool and belt.");
            TooltipCompare = Local(file, SecInventory, "Tooltip comparison", true,
                "An item's tooltip shows how it differs from what you wear or hold in its place:"
                + " armour, damage, block, durability, weight"
                + " - green where better, red where worse.");
            SkillProgress = Local(file, SecHud, "Skill progress", true,
                "While a skill rises, a short line in the upper left with its level and how far it is to the next.");
            EnemyHealthNumber = Local(file, SecHud, "Enemy health number", true,
                "The health bar over a creature shows its health as a number: now / most.");
            EnemyStars = Local(file, SecHud, "Enemy stars", true,
                "Creatures above two stars show all of them: up to five as stars, beyond that one star and the number.");
            // Percent, 50 to 200; 100 is the game's own size.
            EnemyBarSize = Local(file, SecHud, "Enemy bar size", 100,
                "Size of the health bar over a creature in percent, with its name, number and stars."
                + " 100: the game's. Not the boss bar at the top.",
                new AcceptableValueRange<int>(50, 200));
            // Metres, 10 to 100; 30 is the game's own distance.
            EnemyBarDistance = Local(file, SecHud, "Enemy bar distance", 30,
                "Up to how many metres the health bar over a creature is shown. 30: the game's."
                + " As in the game, a creature shows its bar once you have looked at it"
                + " (up to 50 m away), then for a minute. Bosses keep the game's 100 m.",
                new AcceptableValueRange<int>(10, 100));
            MinimapClock = Local(file, SecMap, "Clock on minimap", false, "The day and the time of day in the lower right corner of the minimap, in 24 hours.");
            CraftingSearch = Local(file, SecCrafting, "Crafting search", true,
                "A search field over the recipe list of every crafting station: typing narrows the list"
                + " to items whose name contains the text.");
            ShowHelmet = Local(file, SecDisplay, "Show helmet", true,
                "Off: your helmet is not drawn, for you and for everyone else, and your hair and beard show."
                + " Only the look: worn, the helmet still counts with everything it gives.");
            // Bound under SecDisplayServer, not SecDisplay. Old values from either earlier heading
            // are taken there by the move table.
            MistOpacity = Synced(file, SecDisplayServer, "Mist opacity", 100,
                "How dense the Mistlands mist is drawn, in percent. 100 is the game's own mist, 0 none"
                + " at all. Set by the server, the same for every player.",
                new AcceptableValueRange<int>(0, 100));
            SailOpacity = Synced(file, SecDisplayServer, "Sail opacity", 100,
                "How solid ship sails are drawn, in percent. 100 is the game's own sail, 0 none at all,"
                + " so you can see where you are going. Every ship; set by the server, the same for every player.",
                new AcceptableValueRange<int>(0, 100));
            // Local pair: whether a main-menu entry is shown, and which page it opens.
            MoreFrom = Local(file, SecGeneral, "More from ZendeRen", true,
                "Show an entry in the main menu that opens the author's mod page in your browser.");
            MoreFromLink = Local(file, SecGeneral, "More from link",
                "https://thunderstore.io/c/valheim/p/ZendeRen/?section=all",
                "The page that entry opens. Must start with https://.");

            // The order matters. AdoptRenamed needs every current entry bound, the retired slot
            // keys too, because it skips targets the file does not contain. AdoptOldSlotKeys must
            // see the carried-over slot keys. ForgetRetired comes last, because it removes the
            // hidden Retired entries the steps above read.
            var oldSlotKeys = RetiredSlotKeys(file);
            AdoptRenamed(file);
            AdoptOldSlotKeys(oldSlotKeys);
            ForgetRetired(file);
        }

        /// <summary>Settings an older version kept under their old section and key are
        /// carried over to the new names; the old entries are taken out of the file.</summary>
        private static void AdoptRenamed(ConfigFile file)
        {
            // Reads the same reflected dictionary as InFile and TakeOldPlace. A missing or empty
            // dictionary means there is nothing to carry over.
            var orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")
                ?.GetValue(file) as Dictionary<ConfigDefinition, string>;
            if (orphans == null || orphans.Count == 0) { return; }
            var adopted = 0;
            // Iterates over a copy because adopted entries are removed inside the loop.
            foreach (var kv in new List<KeyValuePair<ConfigDefinition, string>>(orphans))
            {
                var old = kv.Key;
                ConfigDefinition now;
                // Orphans without a section rename or a move are skipped. Settings merely deleted
                // from the mod stay for ForgetRetired or remain in the file.
                if (!Resolve(old, out now)) { continue; }
                // Carried over only when the target is bound. Targets with no bound entry, such as
                // the old position X and Y keys, stay orphaned for TakeOldPlace.
                if (!file.ContainsKey(now)) { continue; }
                // The saved text is parsed into the bound entry's own type, replacing the value it
                // had just been bound with.
                file[now].SetSerializedValue(kv.Value);
                // Removed so the old line is not written back on save.
                orphans.Remove(old);
                adopted++;
            }
            // Saved and logged only when at least one value moved.
            if (adopted == 0) { return; }
            file.Save();
            Log.Info($"Carried {adopted} setting(s) over to their renamed sections and keys.");
        }

        /// <summary>
        /// The settings an older version wrote are adopted from its config file before
        /// TortaTra claims that file for its own, as long as there is no TortaTra file yet.
        /// </summary>
        public static void AdoptOldFile(ConfigFile file)
        {
            // Does its work only when the current file does not exist yet and the older file does,
            // so an existing current file is never replaced.
            var path = file.ConfigFilePath;
            var dir = Path.GetDirectoryName(path);
            // A path with no directory part ends the method without copying.
            if (dir == null) { return; }
            var old = Path.Combine(dir, "zenderen.valheim.easywork.cfg");
            if (File.Exists(path) || !File.Exists(old)) { return; }
            try
            {
                // The copy keeps the older file in place. Reload makes the ConfigFile take its
                // values from the copied text.
                File.Copy(old, path);
                file.Reload();
                Log.Info($"Settings taken over from {old}.");
            }
            catch (Exception ex)
            {
                // A failed copy or reload is logged as a warning and not rethrown. The mod then
                // starts with defaults.
                Log.Warning($"Could not take the settings over from {old}: {ex.Message}");
            }
        }

        // Retired settings are bound hidden, so a value an older version saved under that
        // name can be carried over to its replacement.
        private static ConfigEntry<T> Retired<T>(ConfigFile file, string section, string key, T value)
        {
            // Binding claims the value an older file saved under this section and key, or the
            // given default when there is none. The adopt steps compare Value with that default,
            // so it has to match the old release's default. Browsable is false so the entry is not
            // listed; ForgetRetired removes it after use.
            return file.Bind(section, Safe(key), value, new ConfigDescription(
                "Replaced by a newer setting. Kept only to carry old configs over.", null,
                new ConfigurationManagerAttributes { Browsable = false, IsAdminOnly = true }));
        }
    }
}
