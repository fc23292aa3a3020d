// Stand-in for BepInEx (BepInEx, .Logging, .Bootstrap): the plug-in base class, its attributes,
// logging, the loader's plug-in list and paths. The config file is in Config.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private PluginInfo _info;
        private ManualLogSource _logger;
        private ConfigFile _config;

        public PluginInfo Info
        {
            // Info is found on first use and cached, and Logger and Config below are also made on
            // first use. BepInEx sets all three in the plug-in's constructor.
            get
            {
                if (_info != null) return _info;
                var meta = GetType().GetCustomAttribute<BepInPlugin>();
                // The loader's own entry for this plug-in, when the start made one first.
                if (meta != null && Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var known) && (known.Instance == null || known.Instance == this))
                {
                    known.Instance = this;
                    known.Metadata ??= meta;
                    known.Location ??= GetType().Assembly.Location;
                    return _info = known;
                }
                return _info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            }
        }

        protected ManualLogSource Logger => _logger ??= BepInEx.Logging.Logger.CreateLogSource(Info.Metadata?.Name ?? GetType().Name);

        public ConfigFile Config => _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, (Info.Metadata?.GUID ?? GetType().Name) + ".cfg"), false, Info.Metadata);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
        public override string ToString() => Metadata?.Name + " " + Metadata?.Version;
    }

    // Folders under one root, which the start or a test may point elsewhere.
    public static class Paths
    {
        /// <summary>
        /// Any code can set this, and it defaults to a BepInEx folder under the working directory.
        /// In BepInEx the setter is private and the loader sets the root.
        /// </summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public event Action<LogLevel, object> LogEvent;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            LogEvent?.Invoke(level, data);
            Logger.Write(level, SourceName, data);
        }

        /// <summary>
        /// Only these three shorthands exist here, while BepInEx's ManualLogSource also has
        /// LogFatal, LogMessage and LogDebug.
        /// </summary>
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    // Every source writes here: to the console with a level prefix, and to the listeners.
    public static class Logger
    {
        public static List<ManualLogSource> Sources { get; } = new List<ManualLogSource>();
        public static event Action<LogLevel, string, string> Listeners;
        public static bool ToConsole { get; set; } = true;

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        internal static void Write(LogLevel level, string source, object data)
        {
            string text = data?.ToString() ?? "null";
            Listeners?.Invoke(level, source, text);
            if (ToConsole) System.Console.WriteLine($"[{level,-7}:{source,10}] {text}");
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Starts empty, whereas in BepInEx the chainloader fills it as it loads plug-ins.
        /// </summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
