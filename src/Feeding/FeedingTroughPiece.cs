/*
 * Registers the feeding trough as a Hammer piece once vanilla prefabs exist. Register hooks Create
 * to that event. Create clones the wooden chest, swaps in the trough model and food part, shapes
 * its container, adds FeedingTrough, ties the piece to its config switch and adds it to the piece
 * manager. Without the base chest nothing is registered. A missing model file only leaves the
 * chest's look, and a missing food file leaves the trough with no filling.
 */
using TortaTra.Config;
using TortaTra.Core;
using TortaTra.Drawers;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace TortaTra.Feeding;

/// The trough, a registered Hammer piece: a copy of the wooden chest with the trough's model and a
/// food pile from the FBX files next to the plugin, a 3x1 inventory, and FeedingTrough on it.
internal static class FeedingTroughPiece
{
    public const string PrefabName = "BV_FeedingTrough";
    private const string BaseName = "piece_chest_wood";
    private const string ModelFile = "Feeding Trough.fbx";
    private const string FoodFile = "Feeding Trough Food.fbx";
    private const float Size = 2f;

    public static void Register()
    {
        PrefabManager.OnVanillaPrefabsAvailable += Create;
    }

    private static void Create()
    {
        // Unhooking first means Create runs only once, so a later raise of the event cannot clone
        // and register a second trough.
        PrefabManager.OnVanillaPrefabsAvailable -= Create;
        if (PrefabManager.Instance.GetPrefab(BaseName) == null)
        {
            Log.Warning($"No {BaseName} to build the feeding trough from; troughs are unavailable.");
            return;
        }

        PieceConfig config = new PieceConfig
        {
            Name = "$bv_trough",
            Description = "$bv_trough_desc",
            PieceTable = PieceTables.Hammer,
            Category = "Misc",
            CraftingStation = CraftingStations.Workbench,
            Requirements = new[]
            {
                new RequirementConfig { Item = "FineWood", Amount = 5, Recover = true },
                new RequirementConfig { Item = "BronzeNails", Amount = 10, Recover = true },
            },
            Icon = DrawerPiece.LoadIcon(ModelFile),
        };

        CustomPiece piece = new CustomPiece(PrefabName, BaseName, config);
        GameObject trough = piece.PiecePrefab;
        if (trough == null)
        {
            Log.Warning($"Could not clone {BaseName} for the feeding trough.");
            return;
        }

        DrawerPiece.Unrestrict(trough);

        // The food part is placed using the fit returned for the body model, so it is only added
        // when that model was built.
        if (!DrawerModel.BuildPlain(trough, ModelFile, Size, "BV_Trough", out FbxReader.Fit fit))
        {
            Log.Warning($"No {ModelFile} next to the plugin; the trough keeps the chest's look.");
        }
        else if (DrawerModel.AddPart(trough, FoodFile, fit, Size, FeedingTrough.FoodName) == null)
        {
            Log.Warning($"No {FoodFile} next to the plugin; the trough shows no filling.");
        }

        Container container = trough.GetComponent<Container>();
        if (container != null)
        {
            // The name the hover text reads
            container.m_name = "$bv_trough";
            container.m_width = 3;
            container.m_height = 1; // a 3x1 grid
            container.m_checkGuardStone = true; // the chest's own guard stone protection
        }

        Piece component = trough.GetComponent<Piece>();
        if (component != null)
        {
            // Not a target for enemies to pick.
            component.m_primaryTarget = false;
            component.m_randomTarget = false;
        }

        // FeedingTrough is added after the model and food part so the part it looks up is already
        // on the prefab.
        trough.AddComponent<FeedingTrough>();
        BuildSwitches.Register(trough, Cfg.BuildFeedingTrough);
        PieceManager.Instance.AddPiece(piece);
        Log.Info($"Feeding trough {PrefabName} registered from {ModelFile}.");
    }
}
