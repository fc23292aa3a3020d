/*
 * Builds and registers the bee box as a hammer piece once the vanilla prefabs are available. The
 * wooden chest is cloned for its container, its look is replaced with the bee box model, and its
 * container is cut to one public slot. A BeeBox component and a build switch are then added before
 * the piece is handed to the PieceManager.
 */
using TortaTra.Config;
using TortaTra.Drawers;
using TortaTra.Core;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace TortaTra.Bees
{
    /// <summary>
    /// The bee box: a hammer piece cloned from the wooden chest, with its own model and a
    /// single-slot container.
    /// </summary>
    internal static class BeeBoxPiece
    {
        public const string PrefabName = "BV_BeeBox";

        // The wooden chest is cloned for its container; the look is replaced by the box's model.
        private const string BaseName = "piece_chest_wood";
        private const string ModelFile = "Bee Box.fbx";

        private const float Size = 1f;

        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            // Unsubscribes first, so the piece is built only once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;

            if (PrefabManager.Instance.GetPrefab(BaseName) == null)
            {
                Log.Warning("No piece_chest_wood to build the bee box from; bee boxes are unavailable.");
                return;
            }

            PieceConfig config = new PieceConfig
            {
                Name = "$bv_beebox",
                Description = "$bv_beebox_desc",
                PieceTable = PieceTables.Hammer,
                Category = "Misc",
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Wood", Amount = 10, Recover = true },
                    new RequirementConfig { Item = "Iron", Amount = 2, Recover = true },
                },
                Icon = DrawerPiece.LoadIcon(ModelFile),
            };

            CustomPiece piece = new CustomPiece(PrefabName, BaseName, config);
            GameObject prefab = piece.PiecePrefab;
            if (prefab == null)
            {
                Log.Warning("Could not clone piece_chest_wood for the bee box.");
                return;
            }
            DrawerPiece.Unrestrict(prefab);

            // When the model cannot be built, the piece is still registered with the chest's look.
            if (!DrawerModel.BuildPlain(prefab, ModelFile, Size, PrefabName))
            {
                Log.Warning("No " + ModelFile + " next to the plugin; the bee box keeps the chest's look.");
            }

            Container container = prefab.GetComponent<Container>();
            // Without a Container the piece is still added, but it keeps none of the one-slot
            // settings below.
            if (container != null)
            {
                container.m_name = "$bv_beebox";
                // A width and height of 1 give the container a single slot.
                container.m_width = 1;
                container.m_height = 1;
                container.m_privacy = Container.PrivacySetting.Public;
                container.m_checkGuardStone = true;
            }

            // BeeBox.Size is static and shared by every bee box; it is set from the same Size
            // passed to BuildPlain, so the two agree.
            BeeBox.Size = Size;
            prefab.AddComponent<BeeBox>();
            BuildSwitches.Register(prefab, Cfg.BuildBeeBoxes);
            PieceManager.Instance.AddPiece(piece);

            Log.Info("Bee box " + PrefabName + " registered from " + ModelFile + ".");
        }
    }
}
