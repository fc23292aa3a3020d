/*
 * Boots the mod as a BepInEx plugin. Awake binds the configuration and registers hotkeys, then
 * initialises the feature modules, applies each Harmony patch class separately and hooks the
 * compatibility classes. Start registers the custom pieces and items. Update drives the per-frame
 * ticks, and the portal and teleport ticks run before the headless check, so a dedicated server
 * still performs them. Per-world caches are cleared through OnWorldChanged, which runs after
 * ZNetScene.Awake and before Game.Logout. PatchFailures is filled by ApplyPatches and read back in
 * Awake to choose the closing log line.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using TortaTra.Compat;
using TortaTra.Config;
using TortaTra.Core;
using TortaTra.Backpacks;
using TortaTra.Bees;
using TortaTra.Cooking;
using TortaTra.Crafting;
using TortaTra.Drawers;
using TortaTra.Feeding;
using TortaTra.Items;
using TortaTra.Markers;
using TortaTra.Collect;
using TortaTra.Refill;
using TortaTra.Storage;
using TortaTra.UI;
using TortaTra.Info;
using TortaTra.Visuals;
using TortaTra.Portals;
using TortaTra.World;
using UnityEngine;

namespace TortaTra
{
    /// <summary>
    /// Jotunn's network check requires every peer to have the mod and compares versions up to the
    /// minor number.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    internal sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The Guid also serves as the Harmony id, so UnpatchSelf in OnDestroy removes only patches
        /// made under it, and it is what OnConfigSynchronized looks for among the updated plugin
        /// GUIDs.
        /// </summary>
        public const string Guid = "zenderen.valheim.tortatra";
        public const string Name = "TortaTra";
        public const string Version = "5.1.11";

        /// <summary>
        /// Set as the first step of Awake and stays null until then.
        /// </summary>
        public static Plugin Instance { get; private set; }

        /// <summary>
        /// True only while a scene is loaded, a local player exists and the mod is enabled.
        /// </summary>
        public static bool Active =>
            Cfg.ModEnabled != null &&
            Cfg.ModEnabled.Value &&
            ZNetScene.instance != null &&
            Player.m_localPlayer != null;

        /// <summary>
        /// Holds the short names of patch classes whose patching threw. It is cleared at the start
        /// of ApplyPatches, so a repeated call does not pile up entries.
        /// </summary>
        public static readonly List<string> PatchFailures = new List<string>();

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            // Logging is initialised first so every later step can report errors.
            Log.Init(Logger);
            Cfg.AdoptOldFile(Config);
            Cfg.Bind(Config);
            // Registration passes the bound key entries as arguments, so it has to come after
            // Cfg.Bind.
            RegisterKeys();
            // Any local setting change invalidates the cached item counts through
            // OnSettingChanged.
            Config.SettingChanged += OnSettingChanged;
            Filters.Init();
            PortalNetwork.Init();
            MutedMist.Init();
            MutedSails.Init();
            HiddenHelmet.Init();
            CraftingSearch.Init();
            MinimapLogo.Init();
            ExtraInventory.InitHudPosition();
            ExtraInventory.InitPagesPosition();
            CornerHud.Init();
            Compass.Init();
            CaltabexSkills.Init();
            // OnDestroy uses this instance to remove exactly the patches it applied.
            _harmony = new Harmony(Guid);
            ApplyPatches();
            HookCompat();
            // Jotunn calls TortaTraPanel.Build once its custom GUI is available. This handler and
            // the one on the next line are removed again in OnDestroy.
            GUIManager.OnCustomGUIAvailable += TortaTraPanel.Build;
            SynchronizationManager.OnConfigurationSynchronized += OnConfigSynchronized;
            if (PatchFailures.Count == 0)
            {
                Log.Info($"{Name} {Version} loaded, all patches applied.");
            }
            else
            {
                Log.Error($"{Name} {Version} loaded with {PatchFailures.Count} failed patch(es): " + string.Join(", ", PatchFailures));
                Log.Error("The affected feature is off. Please report this log line.");
            }
        }

        /// <summary>
        /// Patches the mod's own attributed patch classes one by one instead of PatchAll, so a
        /// failing class is logged by name and does not keep the rest from being applied.
        /// </summary>
        private void ApplyPatches()
        {
            PatchFailures.Clear();
            // GetTypes also returns nested private classes such as SceneAwake; any type without a
            // HarmonyPatch attribute is skipped.
            foreach (Type type in typeof(Plugin).Assembly.GetTypes())
            {
                if (type.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0) continue;
                try
                {
                    // CreateClassProcessor patches only the attributed methods of this one class,
                    // so an exception is confined to it.
                    _harmony.CreateClassProcessor(type).Patch();
                    Log.Debug($"Patched {type.FullName}.");
                }
                catch (Exception ex)
                {
                    // The short type name is recorded, for example SetHelmetPatch for the nested
                    // patch in HiddenHelmet.
                    PatchFailures.Add(type.Name);
                    Log.Error($"Patch {type.FullName} failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Calls the static parameterless Hook() of every class in the compatibility namespace;
        /// a failure is logged and only affects that class.
        /// </summary>
        private static void HookCompat()
        {
            foreach (Type type in typeof(Plugin).Assembly.GetTypes())
            {
                // This is an exact namespace match, so types in namespaces nested below
                // TortaTra.Compat are not hooked.
                if (type.Namespace != "TortaTra.Compat") continue;
                // Only a static, parameterless method named Hook qualifies, whether public or not;
                // classes without one are skipped.
                MethodInfo hook = type.GetMethod("Hook", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (hook == null) continue;
                try
                {
                    hook.Invoke(null, null);
                }
                catch (Exception ex)
                {
                    // Invoke wraps an exception thrown inside Hook in a TargetInvocationException,
                    // so the inner message is logged when there is one.
                    Log.Error($"Compat {type.Name} could not hook in: {(ex.InnerException ?? ex).Message}");
                }
            }
        }

        private void Start()
        {
            // ItemTuning.Init and the backpack slot setup come after these registrations in the
            // same call.
            DrawerPiece.Register();
            BeeBoxPiece.Register();
            FeedingTroughPiece.Register();
            BackpackItem.Register();
            TravelRune.Register();
            ItemTuning.Init();
            ExtraInventory.InitBackpackSlot();
        }

        private void OnDestroy()
        {
            GUIManager.OnCustomGUIAvailable -= TortaTraPanel.Build;
            SynchronizationManager.OnConfigurationSynchronized -= OnConfigSynchronized;
            Config.SettingChanged -= OnSettingChanged;
            TortaTraPanel.Destroy();
            ExtraInventory.DestroyHud();
            // The null-conditional covers the case where Awake never reached the Harmony creation.
            _harmony?.UnpatchSelf();
        }

        private static void OnConfigSynchronized(object sender, ConfigurationSynchronizationEventArgs args)
        {
            // A null GUID list is treated as applying to this mod. A list that lacks this Guid
            // means only another mod's settings changed, and nothing is reset.
            if (args.UpdatedPluginGUIDs != null && !args.UpdatedPluginGUIDs.Contains(Guid)) return;
            // After server values arrive, item counts are invalidated, the panel is refreshed and
            // Refiller and Collector start over.
            ItemSources.InvalidateCounts();
            Log.Info(args.InitialSynchronization ? "Server configuration received." : "Server configuration updated.");
            TortaTraPanel.RefreshValues();
            Refiller.Reset();
            Collector.Reset();
        }

        private static void OnSettingChanged(object sender, SettingChangedEventArgs args)
        {
            ItemSources.InvalidateCounts();
        }

        private void Update()
        {
            // These two ticks sit before the IsHeadless return, so they run on every instance,
            // including a dedicated server.
            PortalNetwork.Tick();
            TeleportSync.Tick();

            // The dedicated server runs this with no Player, no camera and no input manager.
            if (GUIManager.IsHeadless()) return;

            CaltabexUi.Tick();
            TortaTraPanel.Tick();
            TortaTraPanel.CloseOnEscapeWithoutMenu();
            CornerHud.Tick();
            Compass.Tick();
            MinimapClock.Tick();
            HudLook.Tick();
            HudFonts.Tick();

            ExtraInventory.Tick();
            QuickStack.Tick();
            MarkerKeys.Tick();
            FetchMaterials.Tick();
            DeathRespawn.Tick();
            StationChoice.Tick();
            ChestRulesWindow.Tick();
            DrawerIndex.TickAll();

            // The hotkey is checked after the other ticks, so a panel opened here gets its first
            // Tick on the next frame.
            if (HotkeyPressed())
            {
                TortaTraPanel.Toggle();
            }

            // The local player is passed as it is, which is null until a character has spawned.
            Refiller.Tick(Player.m_localPlayer);
            Collector.Tick(Player.m_localPlayer);
            LazyHarvest.Tick(Player.m_localPlayer);
        }

        private static bool HotkeyPressed()
        {
            // Typing in chat or in the chest rules window never toggles the panel, and an unbound
            // entry or a missing ZInput returns false.
            if (GUIManager.IsHeadless() || Cfg.ToggleKey == null || ZInput.instance == null) return false;
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (ChestRulesWindow.IsVisible) return false;
            return OwnKeys.IsDown(Cfg.ToggleKey);
        }

        /// <summary>
        /// Registers the mod's hotkeys, each with the condition under which it may fire.
        /// </summary>
        private static void RegisterKeys()
        {
            ExtraInventory.RegisterSlotKeys();
            // The lambdas read Active and the settings each time they are called, not at
            // registration, so they follow the current world and player.
            OwnKeys.Register(Cfg.QuickStackKey, () => Active && Cfg.QuickStackEnabled.Value && QuickStack.KeysAllowed());
            OwnKeys.Register(Cfg.RestockKey, () => Active && Cfg.RestockEnabled.Value && QuickStack.KeysAllowed());
            // FetchMaterials.Allowed is passed as a method group and carries its own conditions,
            // without the Active test the other keys use.
            OwnKeys.Register(Cfg.FetchMaterialsKey, FetchMaterials.Allowed);
            OwnKeys.Register(Cfg.MarkerKey, () => Active && MarkerKeys.Enabled && !MarkerPrompt.IsVisible && QuickStack.KeysAllowed());
            // The toggle key does not test Active, so it can fire without a loaded world as long
            // as chat is unfocused and the panel does not hold the key.
            OwnKeys.Register(Cfg.ToggleKey, () => (Chat.instance == null || !Chat.instance.HasFocus()) && !TortaTraPanel.KeyTaken);
        }

        /// <summary>
        /// Clears every per-world cache and index. It runs after ZNetScene.Awake when a world loads
        /// and before Game.Logout when one is left, so nothing carries over between worlds.
        /// </summary>
        public static void OnWorldChanged()
        {
            ContainerIndex.Clear();
            StationIndex.Clear();
            StationKinds.ClearCache();
            ItemNames.Invalidate();
            DrawerItems.Reset();
            ItemSources.InvalidateCounts();
            Prefab.ClearCache();
            Refiller.Reset();
            Collector.Reset();
            BatchCrafting.Reset();
            CraftingScope.Reset();
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class SceneAwake
        {
            private static void Postfix() { OnWorldChanged(); }
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDbAwake
        {
            /// <summary>
            /// ObjectDB.Awake reloads item definitions, so only the item-based caches are cleared
            /// here, not the container and station indexes.
            /// </summary>
            private static void Postfix()
            {
                ItemNames.Invalidate();
                DrawerItems.Reset();
                ItemSources.InvalidateCounts();
            }
        }

        [HarmonyPatch(typeof(Game), nameof(Game.Logout))]
        private static class GameLogout
        {
            private static void Prefix() { OnWorldChanged(); }
        }
    }
}
