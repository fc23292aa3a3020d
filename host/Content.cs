// The stand-in game's content: the network, the scene's prefab registry and ObjectDB with blank
// placeholder prefabs under the names the plug-in clones or looks up, the main menu, the GUI, and the
// player.
using System.Collections.Generic;
using UnityEngine;
using Type = ItemDrop.ItemData.ItemType;

namespace TortaTra.Host
{
    public static partial class Content
    {
        // Each job's own content, in the files Content.<Job>.cs.
        static partial void MakeStorage();
        /// <summary>
        /// A partial method that no file implements is removed along with its call, so MakeWorld
        /// runs only the jobs that are implemented.
        /// </summary>
        static partial void MakeStations();
        static partial void MakeCrafting();
        static partial void MakePieces();
        static partial void MakeWorldJobs();
        static partial void MakeInfo();
        static partial void MakePortals();
        static partial void MakeHud();
        static partial void MakeExtraInventory();
        static partial void MakeCore();

        // Prefabs live below an inactive object, as assets do: none of them wakes or is found in
        // the world until it is instantiated.
        private static GameObject _prefabs;

        /// <summary>
        /// Keyed by prefab name. Prefab assigns rather than adds, so a second prefab under the same
        /// name replaces the entry while the earlier object stays under _prefabs. ZNetScene and
        /// ObjectDB are filled from these values.
        /// </summary>
        public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        /// <summary>
        /// The inactive holder must exist before any Prefab call, since Prefab parents each object
        /// to it. The static dictionary is cleared so a second world does not keep the previous
        /// world's entries.
        /// </summary>
        public static void MakeWorld()
        {
            _prefabs = new GameObject("_Prefabs");
            _prefabs.SetActive(false);
            Prefabs.Clear();

            var main = new GameObject("_GameMain");
            main.AddComponent<ZNet>();
            main.AddComponent<ZoneSystem>();
            main.AddComponent<EnvMan>();
            main.AddComponent<Game>().m_playerProfile = new PlayerProfile("Tester", 1L);

            // The ObjectDB exists before the job calls, because MakeCrafting adds its recipes
            // through ObjectDB.instance.
            var db = new GameObject("_ObjectDB").AddComponent<ObjectDB>();
            var table = Prefab("_HammerPieceTable").AddComponent<PieceTable>();
            Item("Hammer", Type.Tool, 1, 2f).m_buildPieces = table;
            // Every one of these is a Material that stacks to 50 and weighs 1.
            foreach (string name in new[] { "Wood", "FineWood", "RoundLog", "ElderBark", "Stone", "Coal", "Resin", "LeatherScraps",
                                            "DeerHide", "Flint", "Iron", "IronOre", "Copper", "CopperOre", "Tin", "TinOre", "Bronze",
                                            "BronzeNails", "Obsidian", "Tar", "BlackMarble", "Crystal", "Grausten", "FreezeGland",
                                            "QueenBee", "Honey", "Raspberry", "Blueberries", "Carrot", "Turnip", "Barley",
                                            "SurtlingCore", "GreydwarfEye", "Silver" })
                Item(name, Type.Material, 50, 1f);
            Item("RawMeat", Type.Material, 20, 1f);
            ItemDrop.ItemData.SharedData meat = Item("CookedMeat", Type.Consumable, 20, 1f);
            meat.m_food = 30f;
            meat.m_foodBurnTime = 1200f;
            Item("Torch", Type.Torch, 1, 1f);
            Item("BeltStrength", Type.Utility, 1, 1f);
            Item("ShieldWood", Type.Shield, 1, 4f);
            // Registered here as a plain sword; MakeInfo's Sword finds this entry and sets its
            // damage, weight and skill instead of making another.
            Item("SwordBronze", Type.OneHandedWeapon, 1, 1f);
            Item("HelmetLeather", Type.Helmet, 1, 1f);
            Item("ArmorLeatherChest", Type.Chest, 1, 5f);
            Item("ArmorLeatherLegs", Type.Legs, 1, 5f);
            Item("CapeDeerHide", Type.Shoulder, 1, 1f);
            Item("ArrowWood", Type.Ammo, 100, 0.1f);
            Station("piece_workbench", "$piece_workbench");
            Station("piece_artisanstation", "$piece_artisanstation");
            Station("piece_stonecutter", "$piece_stonecutter");
            Station("forge", "$piece_forge");
            Piece("piece_table", "$piece_table");
            Chest("piece_chest_wood", "$piece_chestwood", 5, 2);
            Chest("piece_chest", "$piece_chest", 6, 4);
            Chest("piece_chest_private", "$piece_chestprivate", 3, 2);
            Piece("portal_wood", "$piece_portal").AddComponent<TeleportWorld>();
            Prefab("sfx_gui_button");
            Prefab("sfx_gui_select");
            // The order matters. MakeStorage makes guard_stone only if it is absent, MakeWorldJobs
            // adds bodies only to items already registered, and MakePortals marks Boar persistent
            // only if MakePieces made it.
            MakeStorage();
            MakeStations();
            MakeCrafting();
            MakePieces();
            MakeWorldJobs();
            MakeInfo();
            MakePortals();
            MakeHud();
            MakeExtraInventory();
            MakeCore();
            // Items are listed only after every job has run, so each ItemDrop prefab from any job
            // appears exactly once.
            foreach (GameObject item in Prefabs.Values)
                if (item.GetComponent<ItemDrop>() != null) db.m_items.Add(item);

            // The scene's prefab list is filled before it wakes, as the game's is.
            var scene = new GameObject("_NetScene");
            scene.SetActive(false);
            scene.AddComponent<ZNetScene>().m_prefabs.AddRange(Prefabs.Values);
            // A component added to an inactive object does not wake until the object is activated,
            // so the whole prefab list, not only the items, is in place when the scene wakes.
            scene.SetActive(true);
        }

        // The game's main menu, a scene of its own before the world: the start menu with its corner
        // links, and the popups it asks through.
        public static GameObject MakeMainMenu()
        {
            var menu = new GameObject("_StartGUI", typeof(RectTransform), typeof(Canvas));
            Under(menu.transform, typeof(FejdStartup));
            Under(menu.transform, typeof(UnifiedPopup));
            return menu;
        }

        /// <summary>
        /// Must run after MakeWorld. Minimap's parent is read through Hud.instance, so Hud comes
        /// before Minimap in the list.
        /// </summary>
        public static void MakeGui()
        {
            var gui = new GameObject("_GUI", typeof(RectTransform), typeof(Canvas));
            new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>().gameObject
                .AddComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>();
            // The map lies under the HUD's root, beside the HUD's parts.
            foreach (System.Type type in new[] { typeof(Hud), typeof(InventoryGui), typeof(Minimap), typeof(MessageHud), typeof(Chat),
                                                 typeof(Menu), typeof(TextInput), typeof(KeyHints), typeof(EnemyHud), typeof(DamageText), typeof(UnifiedPopup) })
                Under(type == typeof(Minimap) ? Hud.instance.m_rootObject.transform : gui.transform, type);
        }

        private static void Under(Transform parent, System.Type type)
        {
            // The component is added only after the object is parented, so it wakes already under
            // its canvas. With worldPositionStays false, the local layout is kept as made.
            var go = new GameObject(type.Name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.AddComponent(type);
        }

        /// <summary>
        /// Must follow MakeWorld, since it uses Game.instance and the Hammer prefab.
        /// Game.SpawnPlayer instantiates the prefab set just before, and the hammer goes to
        /// Player.m_localPlayer, which that spawn is expected to set.
        /// </summary>
        public static Player SpawnPlayer(Vector3 position)
        {
            GameObject prefab = Prefab("Player");
            prefab.AddComponent<ZNetView>();
            // The body model: a mesh skinned to two bones, hips and spine.
            var body = new GameObject("body");
            body.transform.SetParent(prefab.transform, false);
            SkinnedMeshRenderer skin = body.AddComponent<SkinnedMeshRenderer>();
            // Four corners of a 0.6-wide, 1.8-tall quad, with no triangles.
            skin.sharedMesh = new Mesh { vertices = new[] { new Vector3(-0.3f, 0f, -0.2f), new Vector3(0.3f, 0f, -0.2f), new Vector3(0.3f, 1.8f, 0.2f), new Vector3(-0.3f, 1.8f, 0.2f) } };
            // One identity bind pose for each of the two bones assigned below.
            skin.sharedMesh.bindposes = new[] { Matrix4x4.identity, Matrix4x4.identity };
            skin.bones = new[] { new GameObject("Hips").transform, new GameObject("Spine").transform };
            foreach (Transform bone in skin.bones) bone.SetParent(prefab.transform, false);
            // Hips stays at the prefab's origin, and Spine sits 1.4 up.
            skin.bones[1].localPosition = Vector3.up * 1.4f;
            prefab.AddComponent<VisEquipment>().m_bodyModel = skin;
            prefab.AddComponent<Player>();
            Game.instance.m_playerPrefab = prefab;
            GameObject player = Game.instance.SpawnPlayer(position);
            // The prefab's item data is cloned so the hammer in the inventory does not share it
            // with the prefab.
            Player.m_localPlayer.GetInventory().AddItem(Prefabs["Hammer"].GetComponent<ItemDrop>().m_itemData.Clone());
            return player.GetComponent<Player>();
        }

        public static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_prefabs.transform, false);
            Prefabs[name] = go;
            return go;
        }

        /// <summary>
        /// The name token is lower-cased, so "AxeFlint" becomes "$item_axeflint". The returned
        /// shared data lets callers set durability, damage or food afterwards.
        /// </summary>
        public static ItemDrop.ItemData.SharedData Item(string name, Type type, int stack, float weight)
        {
            GameObject go = Prefab(name);
            go.AddComponent<ZNetView>();
            go.AddComponent<SphereCollider>();
            ItemDrop drop = go.AddComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_itemType = type;
            shared.m_maxStackSize = stack;
            shared.m_weight = weight;
            // A blank 4×4 texture as the only icon.
            shared.m_icons = new[] { Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), Vector2.zero) };
            // The drop prefab points back at the item's own prefab object.
            drop.m_itemData.m_dropPrefab = go;
            return shared;
        }

        public static GameObject Piece(string name, string token)
        {
            GameObject go = Prefab(name);
            go.AddComponent<ZNetView>();
            // A blank box as the piece's model, with a material of its own.
            GameObject model = GameObject.CreatePrimitive(PrimitiveType.Cube);
            model.transform.SetParent(go.transform, false);
            model.GetComponent<MeshRenderer>().sharedMaterial.name = name + "_mat";
            // Every piece carries a ZNetView, a Piece with the token, and a WearNTear. Callers add
            // the station, chest or portal component on top.
            go.AddComponent<Piece>().m_name = token;
            go.AddComponent<WearNTear>();
            return go;
        }

        public static void Station(string name, string token)
        {
            Piece(name, token).AddComponent<CraftingStation>().m_name = token;
        }

        public static void Chest(string name, string token, int width, int height)
        {
            Container container = Piece(name, token).AddComponent<Container>();
            container.m_name = token;
            // The width and height give the grid size, so piece_chest_wood holds 5 × 2 = 10 slots.
            container.m_width = width;
            container.m_height = height;
        }
    }
}
