// Stand-in for Jotunn, the modding library: it registers pieces, items and skills on the stand-in
// game, syncs config, feeds localisation and builds UI as plain GameObjects.
using System;

namespace Jotunn
{
    public static class Main { public const string ModGuid = "com.jotunn.jotunn"; }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforcement, VersionStrictness versionStrictness) { }
    }
}

namespace Jotunn.Managers { }
namespace Jotunn.Configs
{
    public class RequirementConfig { }
    public class SkillConfig { }
}
namespace Jotunn.Entities { public class NsEntities { } }
namespace Jotunn.GUI { public class NsGui { } }
namespace Jotunn.Extensions { public static class NsExtensions { } }
namespace Jotunn.Managers
{
    public class ConfigurationSynchronizationEventArgs : EventArgs { }
}
