// The content the station jobs need: a smelter and a charcoal kiln with their ADD ORE / ADD FUEL
// switches, a cooking station, a fermenter with its mead, a fire pit, a standing torch and a beehive,
// named as the game names them (the plug-in tells their kinds apart by these names).
using UnityEngine;
using Type = ItemDrop.ItemData.ItemType;

namespace TortaTra.Host
{
    public static partial class Content
    {
        /// <summary>
        /// Runs from MakeWorld after the shared materials and meats exist, because StationDrop
        /// looks every item up by name and the dictionary indexer throws KeyNotFoundException for
        /// one that is not registered yet. The two mead items are made first for the same reason.
        /// </summary>
        static partial void MakeStations()
        {
            Item("MeadBaseTasty", Type.Material, 50, 1f);
            Item("MeadTasty", Type.Consumable, 10, 1f);

            // The smelter burns Coal, holds up to 20 fuel and 10 ore, and each pair maps an ore to
            // its metal, so CopperOre gives Copper and TinOre gives Tin.
            Smelter smelter = SmelterPiece("smelter", "$piece_smelter", "Coal", 20, 10, ("CopperOre", "Copper"), ("TinOre", "Tin"));
            smelter.m_secPerProduct = 30f;
            // With a null fuel, the kiln gets only an add-ore switch and no fuel item, and its
            // fuel limit is 0. All three woods turn into Coal.
            SmelterPiece("charcoal_kiln", "$piece_charcoalkiln", null, 0, 25, ("FineWood", "Coal"), ("RoundLog", "Coal"), ("Wood", "Coal"));

            CookingStation cooking = Piece("piece_cookingstation", "$piece_cookingstation").AddComponent<CookingStation>();
            cooking.m_name = "$piece_cookingstation";
            // The two slots have no hover name, so StationPart gives them bare transforms with no
            // collider or Switch. They sit 0.3 either side of the centre, 0.5 up.
            cooking.m_slots = new[] { StationPart(cooking, "slot0", null, new Vector3(-0.3f, 0.5f, 0f)), StationPart(cooking, "slot1", null, new Vector3(0.3f, 0.5f, 0f)) };
            cooking.m_conversion = new[] { new CookingStation.ItemConversion { m_from = StationDrop("RawMeat"), m_to = StationDrop("CookedMeat"), m_cookTime = 10f } };
            cooking.m_overCookedItem = StationDrop("Coal");

            Fermenter fermenter = Piece("fermenter", "$piece_fermenter").AddComponent<Fermenter>();
            fermenter.m_name = "$piece_fermenter";
            fermenter.m_outputPoint = StationPart(fermenter, "output", null, new Vector3(0f, 0f, -1f));
            // One conversion entry, with six produced items set on it.
            fermenter.m_conversion = new[] { new Fermenter.ItemConversion { m_from = StationDrop("MeadBaseTasty"), m_to = StationDrop("MeadTasty"), m_producedItems = 6 } };

            // The fire pit takes Wood, starting at 1 of a maximum 10. The torch takes Resin,
            // starting at 2 of 4. FirePiece gives both 5000 seconds per fuel.
            FirePiece("fire_pit", "$piece_firepit", "Wood", 1f, 10f);
            FirePiece("piece_groundtorch_wood", "$piece_groundtorchwood", "Resin", 2f, 4f);

            Beehive hive = Piece("piece_beehive", "$piece_beehive").AddComponent<Beehive>();
            hive.m_name = "$piece_beehive";
            hive.m_honeyItem = StationDrop("Honey");
            hive.m_spawnPoint = StationPart(hive, "spawn", null, new Vector3(0f, 1f, -1f));
        }

        /// <summary>
        /// Unity's GetComponent returns null for a prefab without an ItemDrop, so a station can end
        /// up holding a null item rather than getting an error.
        /// </summary>
        private static ItemDrop StationDrop(string item) => Prefabs[item].GetComponent<ItemDrop>();

        // A child of the station at a local position; with a switch, it has a box to be looked at.
        private static Transform StationPart(Component station, string name, string hover, Vector3 at)
        {
            // SetParent with worldPositionStays false makes the next line's position relative to
            // the station, not to the world origin.
            var go = new GameObject(name);
            go.transform.SetParent(station.transform, false);
            go.transform.localPosition = at;
            if (hover == null) return go.transform;
            // Only switch parts get the 0.4-unit box, so only they can be looked at. Output, spawn
            // and slot points have no collider.
            go.AddComponent<BoxCollider>().size = Vector3.one * 0.4f;
            go.AddComponent<Switch>().m_name = hover;
            return go.transform;
        }

        /// <summary>
        /// Both switches take the station's token as their hover name. Ore sits at x 0.4 and fuel
        /// at x −0.4, both 0.7 toward negative z, and the output sits 1.2 out on the same side.
        /// </summary>
        private static Smelter SmelterPiece(string name, string token, string fuel, int maxFuel, int maxOre, params (string from, string to)[] conversions)
        {
            Smelter smelter = Piece(name, token).AddComponent<Smelter>();
            smelter.m_name = token;
            smelter.m_addOreSwitch = StationPart(smelter, "add_ore", token, new Vector3(0.4f, 0f, -0.7f)).GetComponent<Switch>();
            if (fuel != null)
            {
                smelter.m_addWoodSwitch = StationPart(smelter, "add_fuel", token, new Vector3(-0.4f, 0f, -0.7f)).GetComponent<Switch>();
                smelter.m_fuelItem = StationDrop(fuel);
            }
            smelter.m_outputPoint = StationPart(smelter, "output", null, new Vector3(0f, 0f, -1.2f));
            smelter.m_maxFuel = maxFuel;
            smelter.m_maxOre = maxOre;
            // ConvertAll keeps the order of the pairs as passed, so the kiln's FineWood entry
            // comes first.
            smelter.m_conversion = System.Array.ConvertAll(conversions, c => new Smelter.ItemConversion { m_from = StationDrop(c.from), m_to = StationDrop(c.to) });
            return smelter;
        }

        private static void FirePiece(string name, string token, string fuel, float start, float max)
        {
            Fireplace fire = Piece(name, token).AddComponent<Fireplace>();
            fire.m_name = token;
            fire.m_fuelItem = StationDrop(fuel);
            fire.m_startFuel = start;
            fire.m_maxFuel = max;
            fire.m_secPerFuel = 5000f;
        }
    }
}
