using System.Collections.Generic;
using System.Text;
using TortaTra.Backpacks;
using TortaTra.Config;
using TortaTra.Core;
using TortaTra.Drawers;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace TortaTra.Portals {
    /// <summary>
    /// The travel rune: an item that opens the portal picker when used. It is made at the artisan
    /// table, its cost is read from the settings, and its recipe is known once the player has found
    /// the unlock item.
    ///
    /// It is cloned from a torch, and what the torch brings along is taken off again: it wears
    /// out, is repaired, deals damage and burns.
    /// </summary>
    internal static class TravelRune {
        /// <summary>
        /// The prefab name the item is registered under; the cost and the equip patches find the
        /// item through the prefab made from it.
        /// </summary>
        public const string PrefabName = "BV_TravelRune";

        // The model the item's icon is made from.
        public const string ModelFile = "PortalRune.fbx";

        private const string BaseName = "Torch";

        // A localisation token rather than words.
        private const string NameToken = "$bv_travelrune";

        public const float Weight = 1f;
        public const int MaxStack = 10;

        // The equip time is copied from this armour piece.
        private const string ArmourName = "ArmorLeatherChest";

        // The item whose discovery makes the recipe known.
        private const string UnlockName = "FreezeGland";

        // The colour of the rune's light and glow.
        private static readonly Color LightColour = new Color(1f, 0.3f, 0.75f);

        private static GameObject _prefab;

        private static Recipe _recipe;

        // The shared name of the unlock item, looked up once.
        private static string _unlockShared;

        // False when the cost names no known item; the recipe is then disabled rather than free.
        private static bool _costKnown = true;

        // The torch's particle system that the crystal's glow is copied from.
        private const string FlareName = "flare";

        private const float LightRange = 3f;
        private const float LightIntensity = 2f;

        // Set while the game works through its action queue.
        private static bool _finishingAction;

        public static void Register() {
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        /// <summary>One of ours - the prefab, or the item made from it.</summary>
        public static bool Is(ItemDrop.ItemData item) {
            // Items with a drop prefab are matched by that prefab; others fall back to the name
            // token.
            return item?.m_shared != null && (item.m_dropPrefab != null
                ? item.m_dropPrefab == _prefab : item.m_shared.m_name == NameToken);
        }

        private static void Create() {
            // Unsubscribes at once, so the prefab is built only once even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;

            if (PrefabManager.Instance.GetPrefab(BaseName) == null) {
                Log.Warning("No Torch to build the travel rune from; travel runes are unavailable.");
                return;
            }

            ItemConfig item = new ItemConfig {
                Name = NameToken,
                Description = "$bv_travelrune_desc",
                CraftingStation = CraftingStations.ArtisanTable,
                MinStationLevel = 1,
                Weight = Weight,
                Icon = DrawerPiece.LoadIcon(ModelFile),
                Requirements = new[] {
                    // Replaced by the configured cost once the items are registered.
                    new RequirementConfig { Item = UnlockName, Amount = 1 }
                }
            };

            Jotunn.Entities.CustomItem custom = new CustomItem(PrefabName, BaseName, item);
            _prefab = custom.ItemPrefab;

            if (_prefab == null) {
                Log.Warning("Could not clone Torch for the travel rune.");
                return;
            }

            // A torch wears out and is repaired; the rune does neither.
            ItemDrop.ItemData.SharedData shared = _prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_maxStackSize = MaxStack;
            shared.m_weight = Weight;
            shared.m_useDurability = false;
            shared.m_canBeReparied = false;
            shared.m_destroyBroken = false;

            // It may be carried through portals.
            shared.m_teleportable = true;

            // The rune has no quality levels.
            shared.m_maxQuality = 1;

            // Worth nothing to a trader.
            shared.m_value = 0;

            // None of the torch's effect, damage, blocking or other combat values.
            shared.m_equipStatusEffect = null;
            // default zeroes every damage type at once.
            shared.m_damages = default;
            shared.m_damagesPerLevel = default;
            shared.m_blockPower = 0f;
            shared.m_blockPowerPerLevel = 0f;
            shared.m_deflectionForce = 0f;
            shared.m_deflectionForcePerLevel = 0f;
            shared.m_timedBlockBonus = 0f;
            shared.m_attackForce = 0f;
            shared.m_backstabBonus = 0f;
            shared.m_movementModifier = 0f;
            GameObject armour = PrefabManager.Instance.GetPrefab(ArmourName);
            ItemDrop armourPiece = armour != null ? armour.GetComponent<ItemDrop>() : null;
            // Falls back to 1 when the armour piece is missing or its equip time is not positive,
            // so reading the rune always takes a moment.
            shared.m_equipDuration = armourPiece != null
                ? armourPiece.m_itemData.m_shared.m_equipDuration : 1f;
            if (shared.m_equipDuration <= 0f) {
                shared.m_equipDuration = 1f;
            }

            Dress(_prefab);

            ItemManager.Instance.AddItem(custom);
            // May be null if no recipe was made; ApplyEnabled and ApplyCost then do nothing.
            _recipe = custom.Recipe?.Recipe;
            ApplyEnabled();

            Cfg.PortalPicker.SettingChanged += (sender, args) => ApplyEnabled();
            Cfg.TravelRune.SettingChanged += (sender, args) => ApplyEnabled();

            // The cost is written once the game's items are registered, and again whenever the
            // setting changes.
            Cfg.TravelRuneCost.SettingChanged += (sender, args) => ApplyCost();
            ItemManager.OnItemsRegistered += ApplyCost;

            Log.Info("Travel rune " + PrefabName + " registered.");
        }

        /// <summary>
        /// Hides the torch's model, colliders, particles and lights and puts the rune's model,
        /// collider and light in their place. Without the rune's model only the torch's light is
        /// recoloured.
        /// </summary>
        private static void Dress(GameObject prefab) {
            Mesh mesh = TravelRuneModel.GroundMesh;

            // Without the rune's mesh the torch's looks are kept, with only its light recoloured.
            if (mesh == null) {
                foreach (Light source in prefab.GetComponentsInChildren<Light>(true)) {
                    source.color = LightColour;
                }

                return;
            }

            StringBuilder went = new StringBuilder();
            ParticleSystem flare = null;

            // The torch's own model is hidden.
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true)) {
                if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer) {
                    renderer.enabled = false;
                }
            }

            // The rune's own collider takes the place of the torch's.
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true)) {
                collider.enabled = false;
            }

            foreach (ParticleSystem particles in prefab.GetComponentsInChildren<ParticleSystem>(true)) {
                // The root's own system is skipped, since deactivating the root would switch off
                // the whole item.
                if (particles.gameObject == prefab) {
                    continue;
                }

                // Only the first particle system named flare is kept as the glow source, before it
                // is switched off.
                if (flare == null && particles.name == FlareName) {
                    flare = particles;
                }

                went.Append(' ').Append(particles.name);
                particles.gameObject.SetActive(false);
            }

            foreach (Light source in prefab.GetComponentsInChildren<Light>(true)) {
                went.Append(' ').Append(source.name).Append("(light)");
                source.enabled = false;
            }

            Log.Info("Travel rune: the torch's" + (went.Length > 0 ? went.ToString() : " nothing")
                     + " switched off.");

            GameObject model = new GameObject("BV_TravelRuneModel");
            model.transform.SetParent(prefab.transform, false);
            // On the prefab's layer the pickup raycast can hit the new collider.
            model.layer = prefab.layer;       // What the pickup raycast can see.
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.AddComponent<MeshRenderer>().sharedMaterials = TravelRuneModel.Materials;

            // A collider the size of the model.
            BoxCollider box = model.AddComponent<BoxCollider>();
            // Taken from the mesh's own bounds, so the box matches the model in local space.
            box.center = mesh.bounds.center;
            box.size = mesh.bounds.size;

            GameObject glow = new GameObject("BV_TravelRuneLight");
            glow.transform.SetParent(model.transform, false);
            glow.transform.localPosition = TravelRuneModel.Crystal;

            Light lamp = glow.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = LightColour;
            lamp.range = LightRange;
            lamp.intensity = LightIntensity;
            lamp.shadows = LightShadows.None;

            Shine(flare, glow.transform);
        }

        /// <summary>
        /// The crystal glows with a copy of the torch's flare, given the rune's colour. Without a
        /// flare the rune shines by its light alone.
        /// </summary>
        private static void Shine(ParticleSystem flare, Transform crystal) {
            if (flare == null) {
                Log.Info("Travel rune: the torch has no '" + FlareName + "'; the rune shines by its light alone.");
                return;
            }

            // Copied from the flare, which was deactivated above, so the copy starts inactive and
            // is switched on at the end once recoloured.
            GameObject shine = Object.Instantiate(flare.gameObject, crystal, false);
            shine.name = "BV_TravelRuneShine";

            // Centred on the crystal, at the flare's size whatever the crystal's scale.
            shine.transform.localPosition = Vector3.zero;
            shine.transform.localRotation = Quaternion.identity;
            Vector3 flareScale = flare.transform.lossyScale;
            Vector3 crystalScale = crystal.lossyScale;
            // Divides out the crystal's world scale so the copy keeps the flare's world size. With
            // a flare scale of 1 and a crystal scale of 0.5, the local scale is 2.
            shine.transform.localScale = new Vector3(flareScale.x / crystalScale.x,
                                                     flareScale.y / crystalScale.y,
                                                     flareScale.z / crystalScale.z);

            // The flare's own children are switched off.
            foreach (Transform child in shine.transform) {
                child.gameObject.SetActive(false);
            }

            ParticleSystem system = shine.GetComponent<ParticleSystem>();
            ParticleSystem.MainModule main = system.main;
            // The original start colour is read before it is overwritten, for its alpha and for
            // the log.
            Color strength = main.startColor.color;

            // The rune's colour, with the flare's starting alpha.
            main.startColor = new Color(LightColour.r, LightColour.g, LightColour.b, strength.a);

            // The colour over the particles' life keeps only its fade; its hue is made white.
            ParticleSystem.ColorOverLifetimeModule fade = system.colorOverLifetime;

            // Only a single gradient is rewritten; other colour modes are left as they are.
            if (fade.enabled && fade.color.mode == ParticleSystemGradientMode.Gradient) {
                if (fade.color.gradient != null) {
                    Gradient kept = fade.color.gradient;
                    Gradient white = new Gradient();
                    // The hue is made white while the old alpha keys are kept, so the tint comes
                    // only from the start colour.
                    white.SetKeys(new[] {
                        new GradientColorKey(Color.white, 0f),
                        new GradientColorKey(Color.white, 1f)
                    }, kept.alphaKeys);
                    fade.color = white;
                }
            }

            // The material's tint is given the rune's colour too, on a copy of the material,
            // keeping its alpha.
            ParticleSystemRenderer appearance = shine.GetComponent<ParticleSystemRenderer>();
            string tint = "";

            if (appearance != null && appearance.sharedMaterial != null) {
                // A copy is made so the torch's shared material, used by every torch, is not
                // recoloured.
                Material material = new Material(appearance.sharedMaterial) {
                    name = "BV_TravelRuneShine"
                };
                foreach (string property in new[] { "_TintColor", "_Color" }) {
                    if (material.HasProperty(property)) {
                        Color kept = material.GetColor(property);
                        material.SetColor(property, new Color(LightColour.r, LightColour.g, LightColour.b, kept.a));
                        tint += " " + property + " was " + kept;
                    }
                }

                appearance.sharedMaterial = material;
            }

            shine.SetActive(true);
            Log.Info("Travel rune: the torch's flare shines in the crystal - start colour was "
                     + strength + ", colour over time " + (fade.enabled ? "kept fading only" : "off")
                     + ", material " + (appearance != null && appearance.sharedMaterial != null
                         && appearance.sharedMaterial.shader != null
                         ? appearance.sharedMaterial.shader.name : "-")
                     + (tint.Length > 0 ? ";" + tint : ", no tint") + ".");
        }

        private static void ApplyEnabled() {
            if (_recipe != null) {
                // A cost naming no known item disables the recipe rather than leaving it free.
                _recipe.m_enabled = On && _costKnown;
            }
        }

        /// <summary>Whether the rune can be made and used.</summary>
        public static bool On {
            get {
                return PortalNetwork.PickerEnabled
                    && (Cfg.TravelRune == null || Cfg.TravelRune.Value);
            }
        }

        // The recipe's cost is read from the settings; items the game does not know are skipped.
        private static void ApplyCost() {
            // Runs again on every cost change; before the item database exists there is nothing to
            // look items up in.
            if (_recipe == null || ObjectDB.instance == null) {
                return;
            }

            Dictionary<string, int> parts =
                BackpackItem.Parse(Cfg.TravelRuneCost.Value, null);
            List<Piece.Requirement> reqs = new List<Piece.Requirement>(parts.Count);

            foreach (KeyValuePair<string, int> part in parts) {
                ItemDrop item = ObjectDB.instance.GetItemPrefab(part.Key)?.GetComponent<ItemDrop>();

                if (item != null) {
                    reqs.Add(new Piece.Requirement { m_resItem = item, m_amount = part.Value,
                                                     m_recover = true });
                }
            }

            _recipe.m_resources = reqs.ToArray();
            // An empty or wholly unknown cost turns the recipe off through ApplyEnabled.
            _costKnown = reqs.Count > 0;

            if (!_costKnown) {
                Log.Warning("Travel rune: its cost holds nothing the game knows (F11 → Portals); "
                            + "it cannot be made.");
            }

            ApplyEnabled();
        }

        /// <summary>What is wrong with the rune's cost line, where it is shown - or null.</summary>
        public static string CostProblems() {
            // Null means nothing to report, which is also the answer before the database or the
            // setting exists.
            if (ObjectDB.instance == null || Cfg.TravelRuneCost == null) {
                return null;
            }

            List<string> bad = new List<string>();
            Dictionary<string, int> parts = BackpackItem.Parse(Cfg.TravelRuneCost.Value, bad);

            if (bad.Count > 0) {
                return Loc.T("why.badcost").Replace("{0}", string.Join(", ", bad.ToArray()));
            }

            // A line with nothing wrong in it but no items is still reported, since the rune could
            // not be made.
            return parts.Count == 0 ? Loc.T("why.norunecost") : null;
        }

        /// <summary>
        /// Reading the rune: it is queued as an equip action, so the player stands still for it.
        /// Where that cannot be done, or it is queued already, the journey starts at once.
        /// </summary>
        internal static void Read(Player player, ItemDrop.ItemData rune) {
            if (player == null || rune == null) {
                return;
            }

            // Without the game's queue method, or when already queued, the journey starts now.
            if (QueueEquipAction == null || player.IsEquipActionQueued(rune)) {
                PortalNetwork.StartJourney();
                return;
            }

            QueueEquipAction(player, rune);

            // If the game did not queue it, the journey starts now.
            if (!player.IsEquipActionQueued(rune)) {
                PortalNetwork.StartJourney();
            }
        }

        /// <summary>
        /// Reflection gives access to the private members; a null result turns the features that
        /// use them off.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, HashSet<string>> KnownMaterial =
            AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownMaterial");
        private static readonly System.Func<Player, string, int, bool> KnowsStation =
            AccessTools.MethodDelegate<System.Func<Player, string, int, bool>>(
                AccessTools.Method(typeof(Player), "KnowStationLevel"));

        private static readonly System.Action<Player, ItemDrop.ItemData> QueueEquipAction =
            AccessTools.MethodDelegate<System.Action<Player, ItemDrop.ItemData>>(
                AccessTools.Method(typeof(Player), "QueueEquipAction"));

        private static readonly AccessTools.FieldRef<Player, List<Player.MinorActionData>> ActionQueue =
            AccessTools.FieldRefAccess<Player, List<Player.MinorActionData>>("m_actionQueue");


        /// <summary>
        /// A short tooltip for the rune: its description, its crafter and its weight, instead of
        /// the torch's.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class TooltipPatch {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ItemDrop.ItemData item, int stackOverride, bool appending,
                                        ref string __result) {
                // When appending, the game's tooltip is left as it is.
                if (appending || !Is(item)) {
                    return;
                }

                StringBuilder text = new StringBuilder(item.m_shared.m_description).Append('\n');

                if (!string.IsNullOrEmpty(item.m_crafterName)) {
                    text.Append("\n$item_crafter: <color=orange>").Append(item.m_crafterName)
                        .Append("</color>");
                }

                text.Append("\n$item_weight: <color=orange>")
                    .Append(item.GetNonStackedWeight().ToString("0.0"))
                    .Append(" (").Append(item.GetWeight(stackOverride).ToString("0.0"))
                    .Append(" $item_total)</color>");
                __result = text.ToString();
            }
        }

        /// <summary>
        /// The rune's recipe is known once the player knows the station level and has found the
        /// unlock item.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Recipe), typeof(bool), typeof(int), typeof(int))]
        private static class KnownPatch {
            private static bool Prefix(Player __instance, Recipe recipe, bool discover,
                                       ref bool __result) {
                // Only the discovery check for the rune's recipe is replaced; every other call
                // runs as usual.
                if (!discover || recipe == null || _recipe == null || recipe != _recipe) {
                    return true;
                }

                // The unlock item's shared name is cached once it has been found; while it is null
                // it is looked up again on each call.
                if (_unlockShared == null) {
                    GameObject prefab = PrefabManager.Instance != null
                        ? PrefabManager.Instance.GetPrefab(UnlockName) : null;
                    _unlockShared = prefab != null
                        ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name : null;
                }

                CraftingStation station = recipe.m_craftingStation;
                // With no station, or no way to ask, the station level is taken as known.
                bool levelKnown = station == null || KnowsStation == null
                    || KnowsStation(__instance, station.m_name, recipe.m_minStationLevel);
                HashSet<string> known = KnownMaterial(__instance);
                __result = levelKnown && _unlockShared != null && known != null
                    && known.Contains(_unlockShared);
                // The game's own check is skipped, so the unlock depends only on the level and the
                // unlock item.
                return false;
            }
        }

        /// <summary>
        /// Using the rune opens the portal picker instead of equipping it. Used again while its
        /// action is queued, the journey is forgotten and the game carries on as usual.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.ToggleEquipped))]
        private static class StartPatch {
            private static bool Prefix(Player __instance, ItemDrop.ItemData item,
                                       ref bool __result) {
                if (!Is(item) || __instance != Player.m_localPlayer) {
                    return true;
                }

                // Used again while queued, the game goes on to handle the queued action as usual,
                // so the waiting journey is dropped.
                if (__instance.IsEquipActionQueued(item)) {
                    PortalNetwork.ForgetJourney();
                    return true;
                }

                // The use counts as handled even when nothing opens, so the game does not treat it
                // as a failed equip.
                __result = true;

                if (!On) {
                    __instance.Message(MessageHud.MessageType.Center, Loc.T("travelrune.off"));
                    return false;
                }

                // Not while the picker is already open.
                if (!PortalNetwork.PickerOpen && PortalNetwork.RuneTravelAllowed(__instance, true)) {
                    PortalNetwork.OpenPickerForRune(__instance, item);
                }
                return false;
            }
        }


        /// <summary>The rune's queued equip action shows its own progress text.</summary>
        [HarmonyPatch(typeof(Player), "QueueEquipAction")]
        private static class ProgressTextPatch {
            private static void Postfix(Player __instance, ItemDrop.ItemData item) {
                if (!Is(item)) {
                    return;
                }

                List<Player.MinorActionData> queue = ActionQueue(__instance);

                if (queue == null) {
                    return;
                }

                foreach (Player.MinorActionData action in queue) {
                    if (action.m_item == item && action.m_type == Player.MinorActionData.ActionType.Equip) {
                        // Only the rune's equip entry gets the rune's text; other queued actions
                        // keep their own.
                        action.m_progressText = Loc.T("travelrune.using");
                    }
                }
            }
        }

        /// <summary>Marks the time the game works through its action queue.</summary>
        [HarmonyPatch(typeof(Player), "UpdateActionQueue")]
        private static class ActionQueuePatch {
            private static void Prefix() {
                // The finalizer clears it even if the queue update throws, so a later equip
                // outside the queue never starts a journey.
                _finishingAction = true;
            }

            private static void Finalizer() {
                _finishingAction = false;
            }
        }

        /// <summary>
        /// The rune is never equipped. When its queued action finishes for the local player and
        /// a journey waits for it, the journey starts.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static class EquipPatch {
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result) {
                if (!Is(item)) {
                    return true;
                }

                // The rune never counts as equipped, even when its action finishes.
                __result = false;

                // Only a queued action finishing for the local player with a journey waiting for
                // this item starts it.
                if (_finishingAction && __instance is Player player && __instance == Player.m_localPlayer
                    && PortalNetwork.JourneyWaitsFor(item)) {
                    PortalNetwork.StartJourney();
                }
                return false;
            }
        }
    }
}
