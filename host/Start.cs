// The start: makes the stand-in game, loads TortaTra.dll the way BepInEx does, raises Jotunn's
// events where the game would, spawns the local player and runs frames. The tests start the
// plug-in through the same code.
using System;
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

        // Loads the plug-in with its files under root (BepInEx/config, BepInEx/cache), builds the
        // game around it and spawns the local player.
        public static BaseUnityPlugin Launch(string root)
        {
            Paths.BepInExRootPath = root;
            Directory.CreateDirectory(Paths.ConfigPath);
            Engine.Reset();
            Keys.Reset();
            ZInput.Initialize();

            // BepInEx loads the plug-ins before the game's main scene: Awake now, Start on the
            // first frame.
            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "TortaTra.dll"));
            Type type = assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            Plugin = (BaseUnityPlugin)manager.AddComponent(type);
            Chainloader.PluginInfos[Plugin.Info.Metadata.GUID] = Plugin.Info;
            Engine.Frame();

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
