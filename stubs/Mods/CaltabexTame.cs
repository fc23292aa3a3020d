// Stand-in for CaltabexTame (another mod): its plug-in with the settings of its own creature display.
using BepInEx;

namespace CaltabexTame
{
    [BepInPlugin("zenderen.valheim.betrtame", "CaltabexTame", "1.0.0")]
    public class CaltabexTamePlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Config.Bind("7 - Display", "Creature health display", true, "Shows each creature's health in its own display.");
            Config.Bind("7 - Display", "Star count above two", false, "Shows the level as a number above two stars.");
        }
    }
}
