// Stand-in for BepInEx (BepInEx, .Configuration, .Logging, .Bootstrap): the plug-in base class,
// its attributes, the config file, logging, the loader's plug-in list and paths.
using System;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour { }
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute { public BepInPlugin(string GUID, string Name, string Version) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile { }
    public abstract class ConfigEntryBase { }
    public class ConfigEntry<T> : ConfigEntryBase { }
    public class ConfigDefinition { }
    public class ConfigDescription { }
    public abstract class AcceptableValueBase { }
    public struct KeyboardShortcut { }
    public class SettingChangedEventArgs : EventArgs { }
}

namespace BepInEx.Logging
{
    public class ManualLogSource { }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader { }
}
