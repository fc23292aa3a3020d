// Stand-in for World Control (another mod): a plug-in under its GUID and version, which is all that TortaTra reads of it.
using BepInEx;

namespace WorldControl
{
    [BepInPlugin("zenderen.valheim.windcontrol", "World Control", "2.8.0")]
    public class WorldControlPlugin : BaseUnityPlugin { }
}
