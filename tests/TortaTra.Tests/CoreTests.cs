/*
 * Drives the whole plug-in inside the shared game fixture and checks what the player and the log
 * would see. It covers adopting an older config file, restarting passes after a server sync, the
 * panel key taking its key from the game, language choice with folder overrides, forgetting
 * containers on a new scene or logout, verbose multiplayer logging, and the compatibility layer
 * with and without the other mods loaded. Each test advances the game through Engine frames and
 * undoes its changes in a finally block. Private static flags are reset by reflection so the next
 * test starts from the plug-in's defaults, and most tests end by asserting that Engine.Errors is
 * empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using StandIn;
using TortaTra.Config;
using TortaTra.Compat;
using TortaTra.Core;
using TortaTra.Crafting;
using TortaTra.Host;
using TortaTra.Portals;
using TMPro;
using TortaTra.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace TortaTra.Tests
{
    /// <summary>
    /// Sharing the "Game" collection with the other fixture users makes xUnit run these tests one
    /// at a time, since they all change the same static game and plug-in state.
    /// </summary>
    [Collection("Game")]
    public class CoreTests
    {
        /// <summary>
        /// The fixture parameter is unused here; asking for it is what makes xUnit build the shared
        /// game before the first test in the collection.
        /// </summary>
        public CoreTests(GameFixture game) { }

        // Every line the plug-in logs while the action runs.
        private static List<string> Logged(Action action)
        {
            var lines = new List<string>();
            // Every BepInEx message is captured whatever its level or source, so lines from other
            // plug-ins land here too; callers filter by text.
            Action<BepInEx.Logging.LogLevel, string, string> listen = (level, source, text) => lines.Add(text);
            // The listener is removed in finally so that a failing assertion inside the action
            // doesn't leave it attached for later tests.
            BepInEx.Logging.Logger.Listeners += listen;
            try { action(); }
            finally { BepInEx.Logging.Logger.Listeners -= listen; }
            return lines;
        }

        /// <summary>
        /// Counts the containers the index holds within 5 units of the point. This tells whether
        /// the index still knows a chest, not whether the chest object still exists.
        /// </summary>
        private static int ChestsNear(Vector3 at)
        {
            var found = new List<Container>();
            ContainerIndex.CollectNearby(at, 5f, found, true);
            return found.Count;
        }

        [Fact]
        public void ConfigAdoptsTheOldFileAndCarriesRenamedMovedAndRetiredValues()
        {
            // A fresh temporary folder keeps the adopted file away from the plug-in's real config.
            // The old file is written beside the new path under its old name.
            string dir = Path.Combine(Path.GetTempPath(), "tortatra-cfg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, Plugin.Guid + ".cfg");
            // The old file holds values in sections that are renamed, renumbered or retired. Two
            // sections carry a slot key so the test can see which one is taken.
            File.WriteAllText(Path.Combine(dir, "zenderen.valheim.easywork.cfg"),
                "[2 - Sources]\nUse ground items = true\nContainer range = 60\n[4 - Refill]\nMaterial reserve = 12\n" +
                "[9 - Inventory]\nExtra inventory = true\n[12 - Interface (local)]\nQuick slot key = RightControl\n" +
                "[6 - Interface (local)]\nFood slot key = RightControl\n" +
                "[13 - Positions (local)]\nHud slots X = 120\nHud slots Y = 40\n");
            try
            {
                // The second argument is saveOnInit, so nothing is written before adoption; Bind
                // then sees only what AdoptOldFile put in the file.
                var file = new ConfigFile(path, false, Plugin.Instance.Info.Metadata);
                // Adoption runs before Bind, as at start-up, so the entries Bind creates read the
                // carried values.
                Cfg.AdoptOldFile(file);
                Cfg.Bind(file);
                Assert.True(Cfg.UseGroundItems.Value);                 // moved
                Assert.True(Cfg.ExtraInventory.Value);                 // renamed section, then moved
                Assert.Equal(60f, Cfg.CraftRange.Value);               // retired ranges
                Assert.Equal(12, Cfg.KeepInContainer.Value);           // retired reserves
                // The old RightControl key becomes the modifier of the first quick slot's
                // shortcut, with Alpha1 as its main key.
                Assert.Equal(new KeyboardShortcut(KeyCode.Alpha1, KeyCode.RightControl), Cfg.QuickSlotKeys[0].Value);
                Assert.Equal(new KeyboardShortcut(KeyCode.Alpha1, KeyCode.RightControl), Cfg.FoodSlotKeys[0].Value); // oldest section
                // The old HUD position is handed out once: the first call yields (120, 40) and the
                // second returns false.
                Assert.True(Cfg.TakeOldHudSlotsPlace(out Vector2 place));
                Assert.Equal(new Vector2(120, 40), place);
                Assert.False(Cfg.TakeOldHudSlotsPlace(out _));
                // The saved file is in the new layout: the new sections are present and the
                // retired sections and keys are gone.
                string text = File.ReadAllText(path);
                Assert.Contains("[1 - General]", text);
                Assert.Contains("[11 - Keys (local)]", text);
                Assert.DoesNotContain("[4 - Refill]", text);
                Assert.DoesNotContain("Hud slots X", text);
                Assert.DoesNotContain("Food slot key", text);
                // Adopted once: a second start keeps the file it has.
                Cfg.AdoptOldFile(new ConfigFile(path, false));
                Assert.Equal(text, File.ReadAllText(path));
            }
            finally
            {
                // Cfg's static entries would otherwise stay bound to the temporary file, which is
                // deleted on the next line, so they are rebound to the plug-in's own config.
                Cfg.Bind(Plugin.Instance.Config);
                Directory.Delete(dir, true);
            }
            // This is checked after cleanup so the test fails if the restore did not take.
            Assert.Same(Plugin.Instance.Config, Cfg.ModEnabled.ConfigFile);
        }

        [Fact]
        public void ServerConfigurationRestartsThePassesOnlyForThisPlugin()
        {
            // Waits up to 300 frames for a pass to complete, so the baseline count is taken right
            // after a pass rather than in the middle of one.
            long passes = Perf.Passes;
            for (int i = 0; i < 300 && Perf.Passes == passes; i++) Engine.Frame();
            passes = Perf.Passes;
            var lines = Logged(() =>
            {
                // A sync raised for another plug-in's GUID must not start a pass; the assertion
                // runs one frame later.
                SynchronizationManager.RaiseConfigurationSynchronized(false, "other.mod");
                Engine.Frame();
                Assert.Equal(passes, Perf.Passes);
                SynchronizationManager.RaiseConfigurationSynchronized(false, Plugin.Guid);
                Engine.Frame();
            });
            // The sync for this plug-in's GUID adds exactly one pass and logs exactly one line.
            Assert.Equal(passes + 1, Perf.Passes);
            Assert.Equal(1, lines.Count(l => l == "Server configuration updated."));
            Assert.Empty(Engine.Errors);
        }

        // A game part that reads the key in its own Update, after the plug-in's.
        private sealed class GameRead : MonoBehaviour
        {
            public readonly List<bool> Seen = new List<bool>();
            /// <summary>
            /// Each frame that F11 reads as down through Keys, this records what the game's own
            /// ZInput reported. False means the plug-in had claimed the key first.
            /// </summary>
            private void Update() { if (Keys.IsDown(KeyCode.F11)) Seen.Add(ZInput.GetKeyDown(KeyCode.F11)); }
        }

        [Fact]
        public void OwnKeyClaimsItsKeyFromTheGameUnlessChatHasFocus()
        {
            var reader = new GameObject("GameRead").AddComponent<GameRead>();
            try
            {
                Engine.Frame();
                Assert.False(TortaTraPanel.IsVisible);
                Keys.Tap(KeyCode.F11);
                Engine.Frame();
                Assert.True(TortaTraPanel.IsVisible);
                Engine.Frame();
                Keys.Tap(KeyCode.F11);
                Engine.Frame();
                Assert.False(TortaTraPanel.IsVisible);
                Engine.Frame();
                // With chat focused, the tap neither toggles the panel nor is claimed, so the
                // game's read sees it as pressed and records the third value, true.
                Chat.instance.m_focused = true;
                Keys.Tap(KeyCode.F11);
                Engine.Frame();
                Assert.False(TortaTraPanel.IsVisible);
                Assert.Equal(new[] { false, false, true }, reader.Seen);   // blocked while the mod took it
            }
            finally
            {
                // Focus is cleared in finally so that later tests don't run with chat focused.
                Chat.instance.m_focused = false;
                Object.Destroy(reader.gameObject);
                Engine.Frame();
            }
            Assert.Empty(Engine.Errors);
        }

        // Loc reads its files once; the test makes it read them again, as a fresh start would.
        private static void ReloadLanguages()
        {
            // The private fields are found by name, so renaming _loaded or All in Loc breaks this
            // helper at run time rather than at compile time.
            AccessTools.Field(typeof(Loc), "_loaded").SetValue(null, false);
            ((System.Collections.IList)AccessTools.Field(typeof(Loc), "All").GetValue(null)).Clear();
            Loc.Refresh();
        }

        [Fact]
        public void LanguageFollowsTheGameUnlessChosenAndFolderFilesReplaceBuiltIns()
        {
            // The locales folder sits beside the plug-in assembly. Both files define a key that no
            // built-in language has, so each lookup shows which file answered it.
            string folder = Path.Combine(Path.GetDirectoryName(typeof(Loc).Assembly.Location), "locales");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "de_DE.json"), "{ \"_name\": \"Deutsch\", \"_language\": \"German\", \"test.word\": \"Wort\" }");
            File.WriteAllText(Path.Combine(folder, "en_EN.json"), "{ \"_name\": \"English\", \"_language\": \"English\", \"test.word\": \"Word\" }");
            string game = Localization.instance.GetSelectedLanguage();
            string chosen = Cfg.Language.Value;
            try
            {
                ReloadLanguages();
                Assert.Equal("Word", Loc.T("test.word"));      // the folder's English replaced the built-in one
                // With Auto selected, the game's "German" matches the de_DE file, whose _language
                // value is German.
                Cfg.Language.Value = Loc.Auto;
                Localization.instance.SetLanguage("German");
                Loc.Refresh();
                Assert.Equal("Wort", Loc.T("test.word"));
                Cfg.Language.Value = "en_EN";
                Loc.Refresh();
                Assert.Equal("Word", Loc.T("test.word"));
                Localization.instance.SetLanguage("French");
                // With an unknown code chosen and the game set to French, which has no file here,
                // the lookup falls back to English.
                Cfg.Language.Value = "xx_XX";
                Loc.Refresh();
                Assert.Equal("Word", Loc.T("test.word"));
            }
            finally
            {
                File.Delete(Path.Combine(folder, "de_DE.json"));
                File.Delete(Path.Combine(folder, "en_EN.json"));
                Localization.instance.SetLanguage(game);
                Cfg.Language.Value = chosen;
                ReloadLanguages();
            }
            // With the files deleted and the languages reloaded, the key is known nowhere, so T
            // returns the key itself.
            Assert.Equal("test.word", Loc.T("test.word"));
        }

        [Fact]
        public void NewSceneAndLogoutForgetTheWorldsContainers()
        {
            Vector3 at = new Vector3(40f, 0f, 40f);
            GameObject chest = Spawn("piece_chest_wood", at);
            GameObject scene = null;
            ZNetScene current = ZNetScene.instance;
            try
            {
                Assert.Equal(1, ChestsNear(at));
                // Adding a ZNetScene runs its Awake as a scene load would. The old instance is put
                // back at once, so only the index's reaction to the new scene is tested.
                scene = new GameObject("_NextScene");
                scene.AddComponent<ZNetScene>();
                ZNetScene.instance = current;
                Assert.Equal(0, ChestsNear(at));

                // The chest is spawned again so that the logout half starts with a registered
                // container.
                Object.Destroy(chest);
                chest = Spawn("piece_chest_wood", at);
                Assert.Equal(1, ChestsNear(at));
                Game.instance.Logout();
                Assert.Equal(0, ChestsNear(at));
            }
            finally
            {
                // Logout sets the game's shutting-down flag; it is cleared so later tests keep a
                // running game.
                Game.instance.m_shuttingDown = false;
                ZNetScene.instance = current;
                Object.Destroy(scene);
                Object.Destroy(chest);
                Engine.Frame();
            }
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void VerboseLogWritesMultiplayerLinesAndSummaries()
        {
            // With verbose logging off, 200 half-second frames must produce no multiplayer lines
            // at all.
            Assert.DoesNotContain(Logged(() => Engine.Frames(200, 0.5f)), l => l.StartsWith("[TortaTra:MP]"));
            Cfg.VerboseLog.Value = true;
            try
            {
                var lines = Logged(() =>
                {
                    // The frames advance game time so a periodic summary can be written; Logout
                    // then produces the world-change summary and the cache clearing.
                    Engine.Frames(70, 0.5f);
                    Game.instance.Logout();
                }).Where(l => l.StartsWith("[TortaTra:MP] session=")).ToList();
                Assert.Contains(lines, l => l.Contains(" SESSION start version=5.1.11"));
                Assert.Contains(lines, l => l.Contains(" SUMMARY reason=periodic seconds=3") && l.Contains(" refillPasses="));
                Assert.Contains(lines, l => l.Contains(" SUMMARY reason=world-change"));
                Assert.Contains(lines, l => l.Contains(" WORLD state=changed caches=cleared"));
            }
            finally
            {
                Cfg.VerboseLog.Value = false;
                Game.instance.m_shuttingDown = false;
            }
            Assert.Empty(Engine.Errors);
        }

        // ---- Compatibility: the other mods' stand-ins (stubs/Mods) are put into BepInEx/plugins here, and
        // only here, and the start loads them.

        private static string ModsFile => Path.Combine(Paths.PluginPath, "Mods.dll");

        /// <summary>
        /// Copies the built mods assembly into the plugin folder and runs the loader over it. The
        /// returned list is what the cleanup unregisters and destroys.
        /// </summary>
        private static List<BaseUnityPlugin> Install()
        {
            // The copy overwrites any file already there, so an earlier copy does not make the
            // test fail.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Mods.dll"), ModsFile, true);
            return Start.LoadPlugins();
        }

        /// <summary>
        /// Sets a compat class's private static flag back to false so that its next check looks for
        /// the other mod again. The field name defaults to _tried.
        /// </summary>
        private static void Again(Type compat, string flag = "_tried") => AccessTools.Field(compat, flag).SetValue(null, false);

        /// <summary>
        /// Reads the panel's private root object and includes inactive children, so texts on hidden
        /// tabs are found too.
        /// </summary>
        private static IEnumerable<TMP_Text> PanelTexts() =>
            ((GameObject)AccessTools.Field(typeof(TortaTraPanel), "_panel").GetValue(null)).GetComponentsInChildren<TMP_Text>(true);

        /// <summary>
        /// Finds a tab by its label and walks up to its Button. It returns null when no such tab
        /// exists, which the checks for absent mods rely on.
        /// </summary>
        private static Button TabButton(string title) =>
            PanelTexts().Where(t => t.text == title).Select(t => t.GetComponentInParent<Button>(true)).FirstOrDefault(b => b != null);

        /// <summary>
        /// Whether the health text shows over a level-1 creature.
        /// </summary>
        private static bool HealthShown() => BarShows(1, hud => hud.m_healthText.gameObject.activeSelf);

        // TortaTra's own row of stars, beyond the game's two, over a creature of the fourth level.
        private static bool StarsShown() => BarShows(4, hud => hud.m_level2.parent.Find("TortaTra_Stars")?.gameObject.activeSelf == true);

        private static bool BarShows(int level, Func<EnemyHud.HudData, bool> part)
        {
            // Spawns a creature, sets its level and gives the HUD two frames to create a bar
            // before reading it from EnemyHud's dictionary. The creature is then destroyed through
            // ZNetScene, and one more frame passes so its bar is gone before the next call.
            GameObject neck = Spawn("Neck", new Vector3(3f, 0f, 0f));
            neck.GetComponent<Character>().m_level = level;
            Engine.Frames(2);
            bool shown = part(EnemyHud.instance.m_huds[neck.GetComponent<Character>()]);
            ZNetScene.instance.Destroy(neck);
            Engine.Frame();
            return shown;
        }

        // World Control is asked at the plug-in's start; Armory, Epic Loot and Captain's Skill Tree
        // when the game wakes ObjectDB with the world.
        private static void Rehook()
        {
            // Both of WorldControlApi's flags are cleared so that Hook asks again; the other three
            // compat classes reset _tried and check again when ObjectDB wakes.
            Again(typeof(WorldControlApi), "_checked");
            Again(typeof(WorldControlApi), "_hasPortals");
            WorldControlApi.Hook();
            foreach (Type compat in new[] { typeof(ArmoryCompat), typeof(EpicLootCompat), typeof(CaptainSkillTreeCompat) }) Again(compat);
            // Calling Awake directly repeats the moment ObjectDB wakes with the world.
            ObjectDB.instance.Awake();
        }

        [Fact]
        public void CompatStandsDownWithoutTheOtherModsAndWorksWithThem()
        {
            // Absent: each part looks again, as at the start, and stands down without a word.
            Assert.Empty(Logged(Rehook));
            // The other mods' types are not loaded yet, which shows that the absent half really
            // runs without them.
            Assert.Null(AccessTools.TypeByName("EpicLoot.API"));
            Assert.Null(AccessTools.TypeByName("CaptainSkillTree.SkillTree.SkillTreeManager"));
            Assert.False(PortalNetwork.StoodDown);
            Assert.Null(ContainerIndex.BuiltInView);
            Assert.Null(Salvage.IsEnchanted);
            // Each tab title is paired with a setting label that should appear once that tab is
            // opened.
            var tabs = new[] { ("cat.letsbuild", "Snap to grid"), ("cat.caltabexcompanion", "Companion follows"),
                               ("cat.caltabextame", "Creature health display") };
            foreach (var (title, _) in tabs) Assert.Null(TabButton(Loc.T(title)));
            Assert.True(HealthShown());
            Assert.True(StarsShown());

            // These are declared outside try so that finally can undo whatever was created before
            // a failure.
            List<BaseUnityPlugin> installed = null;
            Player me = Player.m_localPlayer;
            GameObject forge = null, bench = null;
            Container chest = null;
            ItemDrop.ItemData helmet = null;
            try
            {
                // World Control 2.8.0 runs its own portal network, so TortaTra's stands down.
                installed = Install();
                // The copied assembly must yield exactly seven plug-ins; a partial load fails
                // here.
                Assert.Equal(7, installed.Count);
                Rehook();
                Assert.True(PortalNetwork.StoodDown);

                // Captain's Skill Tree sees the helmet worn on the equipment page.
                helmet = Give("HelmetLeather");
                Assert.True(me.EquipItem(helmet));
                Engine.Frame();
                Assert.DoesNotContain(helmet, me.GetInventory().GetAllItems());
                // The other mod's method is reached by its name through reflection, so the test
                // does not compile against that mod.
                Assert.True((bool)AccessTools.Method("CaptainSkillTree.SkillTree.SkillTreeManager:IsItemEquipped").Invoke(null, new object[] { me, helmet.m_shared.m_name }));
                // ... and upgrading it there finds it for the crafting bonus.
                InventoryGui.instance.m_craftUpgradeItem = helmet;
                const string crafting = "CaptainSkillTree.SkillTree.ProducerCrafting+Producer_InventoryGui_DoCrafting_Patch:";
                AccessTools.Method(crafting + "Prefix").Invoke(null, new object[] { InventoryGui.instance, me });
                var found = new object[] { me, false };
                Assert.Same(helmet, AccessTools.Method(crafting + "FindLastCraftedItem").Invoke(null, found));
                Assert.True((bool)found[1]);
                InventoryGui.instance.m_craftUpgradeItem = null;

                // Armory's forge keeps its storage on a child: quick stack fills it.
                forge = Spawn("Armory_TW", new Vector3(2f, 0f, 0f));
                // SetCreator gives the forge the player's ID, as a piece the player built would
                // have.
                forge.GetComponent<Piece>().SetCreator(me.GetPlayerID());
                Container storage = forge.GetComponentInChildren<Container>();
                // One wood already in the forge's child container plus the 10 carried makes the
                // expected 11 after the quick stack.
                storage.GetInventory().AddItem(Item("Wood"));
                ItemDrop.ItemData wood = Item("Wood", 10);
                Assert.True(me.GetInventory().AddItem(wood, 10, 0, 1, false));
                Keys.Tap(KeyCode.K);
                Engine.Frame();
                Assert.Equal(11, storage.GetInventory().CountItems(wood.m_shared.m_name));

                // Epic Loot's enchanting table lists what a nearby chest holds, and its magic check reaches salvage.
                chest = Spawn("piece_chest_wood", new Vector3(-2f, 0f, 0f)).GetComponent<Container>();
                ItemDrop.ItemData stone = Item("Stone");
                chest.GetInventory().AddItem(stone);
                // Called with no arguments, this returns the list the enchanting table offers,
                // which must include the item in the nearby chest.
                var sacrifice = (List<ItemDrop.ItemData>)AccessTools.Method("EpicLoot.CraftingV2.EnchantingUIController:GetSacrificeItems").Invoke(null, null);
                Assert.Contains(chest.GetInventory().GetAllItems()[0], sacrifice);
                // Marking the stone's custom data makes Salvage.IsEnchanted, which the compat
                // layer set, report it as magic.
                stone.m_customData["EpicLoot.MagicItem"] = "1";
                Assert.True(Salvage.IsEnchanted(stone));

                // Let's Build, the companion and CaltabexTame get their tabs in the F11 window, and
                // Creature Level & Loot Control, not there when first asked, is found now.
                TortaTraPanel.Destroy();
                Assert.Contains(Logged(TortaTraPanel.Build), l => l.Contains("Creature Level & Loot Control found"));
                foreach (var (title, setting) in tabs)
                {
                    TabButton(Loc.T(title)).onClick.Invoke();
                    Assert.Contains(PanelTexts(), t => t.text == setting);
                }
                // CaltabexTame's own creature display covers the health bar.
                Assert.False(HealthShown());

                // With that display off, Creature Level & Loot Control's own level indicators show the
                // stars: the bars draw none and the F11 window's star setting can't be changed, until
                // its indicators are set off in its config.
                installed.Single(p => p.Info.Metadata.GUID == "zenderen.valheim.betrtame").Config["7 - Display", "Creature health display"].BoxedValue = false;
                Assert.False(StarsShown());
                Button EnemyStars()
                {
                    TabButton(Loc.T("cat.hud")).onClick.Invoke();
                    Engine.Frame();
                    // The star setting's button is the Button under its label's parent. The HUD
                    // tab is opened first so that the label exists.
                    return PanelTexts().First(t => t.text == Loc.T("EnemyStars")).transform.parent.GetComponentInChildren<Button>(true);
                }
                Assert.False(EnemyStars().interactable);
                ConfigEntryBase indicators = installed.Single(p => p.Info.Metadata.GUID == "org.bepinex.plugins.creaturelevelcontrol").Config["1 - General", "Visual indicators for level"];
                // SetSerializedValue takes the text form, as the other mod's config file would
                // hold it.
                indicators.SetSerializedValue("Off");
                Assert.True(StarsShown());
                Assert.True(EnemyStars().interactable);

                // MultiCraft crafts in batches itself: the crafting window has no batch controls and crafts once.
                me.m_knownRecipes.Add("$item_arrowflint");
                bench = Spawn("piece_workbench", new Vector3(0f, 0f, 2f));
                bench.GetComponent<Piece>().SetCreator(me.GetPlayerID());
                Give("Wood", 16);
                Give("Flint", 4);
                bench.GetComponent<CraftingStation>().Interact(me, false, false);
                Engine.Frame();
                InventoryGui.instance.m_availableRecipes.Single(r => r.Recipe.name == "Recipe_ArrowFlint").InterfaceElement.GetComponent<Button>().onClick.Invoke();
                Engine.Frame();
                // No "Max" label in the crafting background means the batch controls were left
                // out.
                Assert.DoesNotContain(InventoryGui.instance.m_crafting.Find("Bkg").GetComponentsInChildren<TMP_Text>(), t => t.text == "Max");
                InventoryGui.instance.m_craftButton.onClick.Invoke();
                // 400 frames of 0.02 s give 8 s of game time for the craft to finish.
                Engine.Frames(400, 0.02f);
                Assert.Equal(20, Carried("ArrowFlint"));
            }
            finally
            {
                // Each loaded plug-in is removed from the chainloader and destroyed, and the
                // assembly file is deleted, so later starts don't load the other mods.
                foreach (BaseUnityPlugin plugin in installed ?? new List<BaseUnityPlugin>())
                {
                    Chainloader.PluginInfos.Remove(plugin.Info.Metadata.GUID);
                    Object.Destroy(plugin);
                }
                File.Delete(ModsFile);
                InventoryGui.instance.Hide();
                me.SetCraftingStation(null);
                me.m_knownRecipes.Remove("$item_arrowflint");
                if (bench != null) ZNetScene.instance.Destroy(bench);
                Empty(me.GetInventory());
                // The helmet is unequipped and removed from whichever page holds it; Holding gives
                // null when no page does.
                if (helmet != null) { me.UnequipItem(helmet, false); ExtraInventory.Holding(me, helmet)?.RemoveItem(helmet); }
                if (forge != null) ZNetScene.instance.Destroy(forge);
                if (chest != null) ZNetScene.instance.Destroy(chest.gameObject);
                // Every flag, hook and cached entry the compat layer set is returned to its unset
                // state, so the next detection starts fresh.
                Again(typeof(WorldControlApi), "_checked");
                Again(typeof(WorldControlApi), "_hasPortals");
                ContainerIndex.BuiltInView = null;
                Salvage.IsEnchanted = null;
                foreach (string field in new[] { "_display", "_starCount" }) AccessTools.Field(typeof(TortaTra.Compat.CaltabexTame), field).SetValue(null, null);
                Again(typeof(TortaTra.Compat.CaltabexTame), "_looked");
                AccessTools.Field(typeof(CllcCompat), "_entry").SetValue(null, null);
                Again(typeof(CllcCompat), "_shows");
                Again(typeof(CllcCompat), "_looked");
                // Clearing the star settings and rebuilding the panel drops the tabs and locks the
                // other mods added.
                EnemyBars.StarSettings.Clear();
                TortaTraPanel.Destroy();
                TortaTraPanel.Build();
                Engine.Frame();
            }
            // Once cleanup is done, the plug-in's own portal network, health text and stars are
            // back.
            Assert.False(PortalNetwork.StoodDown);
            Assert.True(HealthShown());
            Assert.True(StarsShown());
            Assert.Empty(Engine.Errors);
        }
    }
}
