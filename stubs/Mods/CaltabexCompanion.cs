// Stand-in for CaltabexCompanion (another mod): its plug-in with one setting of its own.
using BepInEx;

namespace CaltabexCompanion
{
    [BepInPlugin("zenderen.valheim.betrcompanion", "CaltabexCompanion", "1.0.0")]
    public class CaltabexCompanionPlugin : BaseUnityPlugin
    {
        private void Awake() => Config.Bind("1 - General", "Companion follows", true, "The companion follows the player.");
    }
}
