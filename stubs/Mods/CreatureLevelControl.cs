// Stand-in for Creature Level & Loot Control (another mod): a plug-in under its GUID with the one
// setting TortaTra reads of it, whether it shows creature levels with its own indicators.
using BepInEx;

namespace CreatureLevelControl
{
    [BepInPlugin("org.bepinex.plugins.creaturelevelcontrol", "Creature Level & Loot Control", "1.0.0")]
    public class CreatureLevelControlPlugin : BaseUnityPlugin
    {
        // As numbers, as TortaTra reads them: 0 off, 1 on, 2 on but for bosses.
        public enum Indicators { Off, On, BossesOff }

        private void Awake() => Config.Bind("1 - General", "Visual indicators for level", Indicators.On, "Shows a creature's level with this mod's own indicators.");
    }
}
