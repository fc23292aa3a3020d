// The start: makes the stand-in game, loads TortaTra.dll and the plug-ins in BepInEx/plugins the
// way BepInEx does, opens the main menu, raises Jotunn's events where the game would, spawns the
// local player and runs frames. The tests start the plug-in through the same code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using StandIn;
using UnityEngine;

namespace TortaTra.Host
{
    public static class Start
    {
        public static BaseUnityPlugin Plugin { get; private set; }

        private static GameObject _manager;

        // Loads the plug-in and those in root/plugins with their files under root (BepInEx/config,
        // BepInEx/cache), opens the main menu, leaves it for the world and spawns the local player.
        public static BaseUnityPlugin Launch(string root)
        {
            Paths.BepInExRootPath = root;
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            Engine.Reset();
            Keys.Reset();
            ZInput.Initialize();

            // BepInEx loads the plug-ins before the game's scenes: Awake now, Start on the first
            // frame, which is the main menu's.
            _manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(_manager);
            Plugin = LoadPlugins().First(p => p.Info.Metadata.GUID == TortaTra.Plugin.Guid);
            GameObject menu = Content.MakeMainMenu();
            Engine.Frame();
            // The player starts the game: the menu's scene goes and the main scene comes.
            UnityEngine.Object.DestroyImmediate(menu);

            // The main scene: the network and the game's content, then Jotunn's events in the
            // game's order, then the GUI.
            Content.MakeWorld();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            ItemManager.RaiseItemsRegistered();
            Content.MakeGui();
            GUIManager.RaiseCustomGUIAvailable();
            SynchronizationManager.RaiseConfigurationSynchronized(true, Plugin.Info.Metadata.GUID);
            Content.SpawnPlayer(Vector3.zero);
            Engine.Frames(3);
            return Plugin;
        }

        // Wakes TortaTra.dll and the plug-ins in BepInEx/plugins that are not loaded yet, as BepInEx
        // does: each after those it depends on, otherwise in file order, each entered in the
        // loader's list. Returns the plug-ins woken.
        public static List<BaseUnityPlugin> LoadPlugins()
        {
            IEnumerable<string> files = Directory.GetFiles(Paths.PluginPath, "*.dll").OrderBy(f => f, StringComparer.Ordinal)
                .Prepend(Path.Combine(AppContext.BaseDirectory, "TortaTra.dll"));
            List<Type> types = files.SelectMany(f => Assembly.LoadFrom(f).GetTypes())
                .Where(t => t.GetCustomAttribute<BepInPlugin>() is BepInPlugin p && !Chainloader.PluginInfos.ContainsKey(p.GUID)).ToList();
            var woken = new List<BaseUnityPlugin>();
            void Wake(Type type)
            {
                if (!types.Remove(type)) return;
                foreach (BepInDependency needs in type.GetCustomAttributes<BepInDependency>())
                    types.Where(t => t.GetCustomAttribute<BepInPlugin>().GUID == needs.DependencyGUID).ToList().ForEach(Wake);
                var plugin = (BaseUnityPlugin)_manager.AddComponent(type);
                Chainloader.PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
                woken.Add(plugin);
            }
            while (types.Count > 0) Wake(types[0]);
            return woken;
        }

        // Destroys the plug-in as the game does on quit (OnDestroy unpatches it).
        public static void Stop()
        {
            if (Plugin != null) UnityEngine.Object.DestroyImmediate(Plugin.gameObject);
            Plugin = null;
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            int frames = args.Length > 0 ? int.Parse(args[0]) : 120;
            Start.Launch(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"));
            Engine.Frames(frames);
            Start.Stop();
            int left = HarmonyLib.Harmony.GetAllPatchedMethods().Count(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Contains(TortaTra.Plugin.Guid));
            foreach (Exception error in Engine.Errors) System.Console.WriteLine("Exception in a frame: " + error);
            System.Console.WriteLine($"{frames} frames run, {Engine.Errors.Count} exception(s), {left} patch(es) left after unloading.");
            return Engine.Errors.Count == 0 && left == 0 ? 0 : 1;
        }
    }
}
