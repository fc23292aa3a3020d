using System;
using System.Collections.Generic;
using TortaTra.Core;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace TortaTra.Drawers
{
    /// <summary>The drawer cabinets, built by cloning a vanilla chest.
    ///
    /// Each style is a new piece cloned from the first chest prefab available. The
    /// chest's container is removed, its placement restrictions are lifted, the
    /// drawer model and <see cref="Drawer"/> are added, and the piece is registered
    /// on the hammer. Drawer prefabs from earlier versions are kept under their old
    /// names, wearing one of the current models, so pieces already built with them
    /// still load.
    ///
    /// Building drawers is a switch in the config, which BuildSwitches handles.</summary>
    internal static class DrawerPiece
    {
        public const string PrefabName = "EW_Drawer";

        /// <summary>
        /// Tried in this order; the first one the game has becomes the template for every drawer
        /// and every kept prefab.
        /// </summary>
        private static readonly string[] Bases = {
            "piece_chest_wood", "piece_chest", "piece_chest_private",
        };

        // Stone and metal drawers are built at the stonecutter.
        private const string Stonecutter = "piece_stonecutter";

        /// <summary>
        /// One buildable drawer style. Front is never set in the table below, so every style
        /// carries the enum's default value.
        /// </summary>
        private sealed class Look
        {
            public string Model, Prefab, Station;
            public RequirementConfig[] Cost;
            public FbxReader.Front Front;
        }

        // Translation keys with this prefix belong to the drawer pieces.
        private const string PieceTextPrefix = "piece.";

        // Every buildable drawer style: its model, prefab name, crafting station and cost.
        private static readonly Look[] Looks = {
            new Look { Model = "Meadows Wood Drawer.fbx", Prefab = "DV_Drawer_Wood",
                Station = CraftingStations.Workbench,
                Cost = new[] { new RequirementConfig { Item = "Wood", Amount = 10, Recover = true } } },
            new Look { Model = "Black Forest Wood Drawer.fbx", Prefab = "DV_Drawer_BlackForestWood",
                Station = CraftingStations.Workbench,
                Cost = new[] { new RequirementConfig { Item = "FineWood", Amount = 10, Recover = true } } },
            new Look { Model = "Swamp Wood Drawer.fbx", Prefab = "DV_Drawer_SwampWood",
                Station = CraftingStations.Workbench,
                Cost = new[] { new RequirementConfig { Item = "ElderBark", Amount = 10, Recover = true } } },
            new Look { Model = "Darkwood Drawer.fbx", Prefab = "DV_Drawer_Darkwood",
                Station = CraftingStations.Workbench,
                Cost = new[] { new RequirementConfig { Item = "FineWood", Amount = 10, Recover = true },
                               new RequirementConfig { Item = "Coal", Amount = 2, Recover = true } } },
            new Look { Model = "Mossy Stone Drawer.fbx", Prefab = "DV_Drawer_Stone",
                Station = Stonecutter,
                Cost = new[] { new RequirementConfig { Item = "Stone", Amount = 10, Recover = true },
                               new RequirementConfig { Item = "Wood", Amount = 4, Recover = true } } },
            new Look { Model = "Mountain Stone Drawer.fbx", Prefab = "DV_Drawer_LightStone",
                Station = Stonecutter,
                Cost = new[] { new RequirementConfig { Item = "Stone", Amount = 10, Recover = true },
                               new RequirementConfig { Item = "Obsidian", Amount = 2, Recover = true } } },
            new Look { Model = "Plains Stone Drawer.fbx", Prefab = "DV_Drawer_DarkStone",
                Station = Stonecutter,
                Cost = new[] { new RequirementConfig { Item = "Stone", Amount = 10, Recover = true },
                               new RequirementConfig { Item = "Tar", Amount = 2, Recover = true } } },
            new Look { Model = "Mistlands Stone Drawer.fbx", Prefab = "DV_Drawer_AshenRock",
                Station = Stonecutter,
                Cost = new[] { new RequirementConfig { Item = "BlackMarble", Amount = 10, Recover = true } } },
            new Look { Model = "Deep North Stone Drawer.fbx", Prefab = "DV_Drawer_WhiteMarble",
                Station = Stonecutter,
                Cost = new[] { new RequirementConfig { Item = "Stone", Amount = 10, Recover = true },
                               new RequirementConfig { Item = "Crystal", Amount = 2, Recover = true } } },
            new Look { Model = "Ashlands Stone Drawer.fbx", Prefab = "DV_Drawer_AshlandsStone",
                Station = Stonecutter,
                Cost = new[] { new RequirementConfig { Item = "Grausten", Amount = 10, Recover = true } } },
            new Look { Model = "Black Marble Drawer.fbx", Prefab = "DV_Drawer_BlackMarble",
                Station = Stonecutter,
                Cost = new[] { new RequirementConfig { Item = "BlackMarble", Amount = 10, Recover = true } } },
            new Look { Model = "Iron Drawer.fbx", Prefab = "DV_Drawer_Molten",
                Station = Stonecutter,
                Cost = new[] { new RequirementConfig { Item = "Stone", Amount = 10, Recover = true },
                               new RequirementConfig { Item = "Iron", Amount = 4, Recover = true } } },
        };

        // Drawer prefabs from earlier versions, kept so that pieces already built with
        // them still load, each mapped to the model it now wears.
        private static readonly Dictionary<string, string> Built = new Dictionary<string, string> {
            { PrefabName, "Darkwood Drawer.fbx" },
            { "EW_Drawer_Concrete", "Mountain Stone Drawer.fbx" },
            { "EW_Drawer_Marble", "Black Marble Drawer.fbx" },
            { "EW_Drawer_Copper", "Iron Drawer.fbx" },
        };

        /// <summary>
        /// Translations are added at once, while the pieces wait for the vanilla prefabs, because
        /// the chest templates and cost items can only be looked up after that.
        /// </summary>
        public static void Register()
        {
            Translate();
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Translate()
        {
            var localization = LocalizationManager.Instance.GetLocalization();
            foreach (var language in Loc.Languages)
            {
                // Languages without a game language name have nothing to attach their texts to, so
                // they are skipped.
                if (string.IsNullOrEmpty(language.Game)) continue;
                var own = new Dictionary<string, string>();
                // The prefix is dropped, so "piece.ew_drawer_x" becomes the token "ew_drawer_x",
                // which piece names use as "$ew_drawer_x".
                foreach (var line in language.Texts)
                    if (line.Key.StartsWith(PieceTextPrefix, StringComparison.Ordinal))
                        own[line.Key.Substring(PieceTextPrefix.Length)] = line.Value;
                // A language with no piece texts adds nothing, rather than an empty table.
                if (own.Count > 0) localization.AddTranslation(ref language.Game, own);
            }
        }

        private static void Create()
        {
            // Unsubscribed first, so a second raise of the event cannot register every drawer
            // twice.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            var template = FirstAvailable();
            if (template == null)
            {
                Log.Warning("No chest prefab found to build the drawer from; drawers are unavailable.");
                return;
            }
            // Current styles are built before the kept prefabs, so FrontOf can read the Front each
            // style holds.
            foreach (var look in Looks) Build(template, look);
            // Each kept prefab takes the Front of the style sharing its model, so old and new
            // drawers with one model look the same.
            foreach (var kept in Built) KeepStanding(template, kept.Key, kept.Value, FrontOf(kept.Value));
        }

        // The front of the style that uses the given model; Read when no style uses it.
        private static FbxReader.Front FrontOf(string modelFile)
        {
            foreach (var look in Looks)
                if (string.Equals(look.Model, modelFile, StringComparison.OrdinalIgnoreCase)) return look.Front;
            return FbxReader.Front.Read;
        }

        /// <summary>
        /// The name token comes from the model file: "Iron Drawer.fbx" gives
        /// "ew_drawer_iron_drawer".
        /// </summary>
        private static string Token(Look look) =>
            "ew_drawer_" + System.IO.Path.GetFileNameWithoutExtension(look.Model).ToLowerInvariant()
                .Replace(" ", "_");

        // An earlier drawer prefab, recreated under its old name from the chest. It loses
        // the chest's container and placement restrictions and gets the model, the drawer
        // component and the model's name, then is added as a plain prefab.
        private static void KeepStanding(string template, string prefabName, string modelFile,
                                         FbxReader.Front front)
        {
            // Cloned under the old name, because saved pieces are matched to their prefab by that
            // name; if the clone fails, drawers saved under it cannot load.
            var root = PrefabManager.Instance.CreateClonedPrefab(prefabName, template);
            if (root == null)
            {
                Log.Warning("Could not keep " + prefabName + "; drawers built with it would be lost.");
                return;
            }
            Strip(root);
            Unrestrict(root);
            DrawerModel.Build(root, modelFile, front);
            root.AddComponent<Drawer>();
            var piece = root.GetComponent<Piece>();
            // The same token as Token() gives for the current style with this model, so an old
            // drawer shows the same translated name.
            if (piece != null) piece.m_name = "$ew_drawer_" + System.IO.Path.GetFileNameWithoutExtension(modelFile).ToLowerInvariant()
                .Replace(" ", "_");
            // Added as a plain prefab and not as a hammer piece, so old drawers still load but
            // cannot be built anew.
            PrefabManager.Instance.AddPrefab(root);
            Log.Info("Kept " + prefabName + " for drawers already built, now wearing " + modelFile + ".");
        }

        private static void Build(string baseName, Look look)
        {
            // Affordable and LoadIcon run here, so the warnings about missing items and icons
            // appear once for each style as it is built.
            var config = new PieceConfig {
                Name = "$" + Token(look),
                Description = "$ew_drawer_desc",
                PieceTable = PieceTables.Hammer,
                Category = "Furniture",
                CraftingStation = look.Station,
                Requirements = Affordable(look),
                Icon = LoadIcon(look.Model),
            };

            var custom = new CustomPiece(look.Prefab, baseName, config);
            if (custom.PiecePrefab == null)
            {
                Log.Warning("Could not clone " + baseName + " for " + look.Model + ".");
                return;
            }

            // The clone keeps its chest's container, which would let the drawer hold loose
            // items; the drawer component stores them instead.
            Strip(custom.PiecePrefab);
            Unrestrict(custom.PiecePrefab);
            DrawerModel.Build(custom.PiecePrefab, look.Model, look.Front);
            custom.PiecePrefab.AddComponent<Drawer>();
            // The switch is registered before the piece is added, so the config can govern whether
            // it is buildable.
            BuildSwitches.Register(custom.PiecePrefab, Config.Cfg.BuildDrawers);
            PieceManager.Instance.AddPiece(custom);
            Log.Info("Drawer " + look.Prefab + " registered from " + look.Model + ".");
        }

        // The style's cost, limited to items present in the game. If none are present,
        // the drawer costs fine wood instead of nothing.
        private static RequirementConfig[] Affordable(Look look)
        {
            var kept = new List<RequirementConfig>(look.Cost.Length);
            foreach (var wanted in look.Cost)
            {
                if (PrefabManager.Instance.GetPrefab(wanted.Item) != null) kept.Add(wanted);
                else Log.Warning("This game has no \"" + wanted.Item + "\"; " + look.Prefab
                    + " is built without it.");
            }
            // A list left empty would make the piece free; fine wood keeps a cost. With
            // "BlackMarble" missing, the Mistlands style costs 10 FineWood.
            if (kept.Count == 0) kept.Add(new RequirementConfig { Item = "FineWood", Amount = 10, Recover = true });
            return kept.ToArray();
        }

        // <model>_icon.png when one ships beside the model, the inherited icon otherwise.
        internal static Sprite LoadIcon(string modelFile)
        {
            var file = System.IO.Path.GetFileNameWithoutExtension(modelFile) + "_icon.png";
            // Returning null leaves the PieceConfig with no icon, so the piece keeps the icon of
            // the chest it was cloned from.
            if (!Packed.Has(file))
            {
                Log.Info("No " + file + " in the mod; keeping the inherited icon.");
                return null;
            }
            var sprite = Packed.Sprite(file);
            Log.Info(sprite != null ? "Drawer icon: " + file : "Could not read " + file + "; keeping the inherited icon.");
            return sprite;
        }

        private static string FirstAvailable()
        {
            foreach (var name in Bases)
                if (PrefabManager.Instance.GetPrefab(name) != null) return name;
            return null;
        }

        /// <summary>Lifts the piece's placement restrictions so a drawer can be placed
        /// anywhere, lets it clip through everything, and makes it give support.</summary>
        internal static void Unrestrict(GameObject prefab)
        {
            var piece = prefab.GetComponent<Piece>();
            if (piece == null) return;
            piece.m_groundPiece = false;
            piece.m_groundOnly = false;
            piece.m_cultivatedGroundOnly = false;
            piece.m_vegetationGroundOnly = false;
            piece.m_notOnWood = false;
            piece.m_notOnFloor = false;
            piece.m_notOnTiltingSurface = false;
            piece.m_inCeilingOnly = false;
            piece.m_onlyInTeleportArea = false;
            piece.m_waterPiece = false;
            piece.m_allowedInDungeons = true;
            // Clipping is allowed everywhere, so drawers can sit flush in walls and shelves and
            // can touch each other.
            piece.m_noClipping = false;
            piece.m_clipEverything = true;

            var wnt = prefab.GetComponent<WearNTear>();
            // With supports on, pieces resting on a drawer count it as structural support.
            if (wnt != null) wnt.m_supports = true;
        }

        private static void Strip(GameObject prefab)
        {
            // Including inactive children, so no container is left anywhere in the clone's
            // hierarchy.
            foreach (var container in prefab.GetComponentsInChildren<Container>(true))
                UnityEngine.Object.DestroyImmediate(container);
        }
    }
}
