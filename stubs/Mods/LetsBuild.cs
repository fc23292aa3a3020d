// Stand-in for Let's Build (another mod): its plug-in with one setting of its own.
using BepInEx;

namespace LetsBuild
{
    [BepInPlugin("zenderen.valheim.letsbuild", "LetsBuild", "1.0.0")]
    public class LetsBuildPlugin : BaseUnityPlugin
    {
        private void Awake() => Config.Bind("1 - General", "Snap to grid", true, "Pieces snap to a grid.");
    }
}
