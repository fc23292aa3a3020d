// Stand-in for MultiCraft (another mod): a plug-in under its GUID, which is all that TortaTra looks for.
using BepInEx;

namespace MultiCraft
{
    [BepInPlugin("maximods.valheim.multicraft", "MultiCraft", "1.0.0")]
    public class MultiCraftPlugin : BaseUnityPlugin { }
}
