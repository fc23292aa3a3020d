using BepInEx.Bootstrap;
using TortaTra.Core;
using HarmonyLib;
using UnityEngine;

namespace TortaTra.Compat
{
    /// <summary>
    /// Armory's forge holds its storage on its root object, so it counts as a chest. The two
    /// are told apart by the object's own name.
    /// </summary>
    internal static class ArmoryCompat
    {
        private const string ArmoryGuid = "Therzie.Armory";
        private const string ForgePrefab = "Armory_TW";

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class RegisterPatch
        {
            private static void Postfix() => Register();
        }

        private static bool _tried;

        private static void Register()
        {
            if (_tried) {
                return;
            }
            _tried = true;
            if (!Chainloader.PluginInfos.ContainsKey(ArmoryGuid)) {
                return;
            }
            ContainerIndex.BuiltInView = ForgeView;
            Log.Info("Armory found: the storage of its forge counts as a chest.");
        }

        /// <summary>The forge's storage holder, or null for any other object.</summary>
        private static ZNetView ForgeView(Container container)
        {
            ZNetView view = container.m_rootObjectOverride;
            if (view == null || Utils.GetPrefabName(view.gameObject.name) != ForgePrefab) {
                return null;
            }
            return view;
        }
    }
}
