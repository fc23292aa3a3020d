/*
 * Drives the plug-in's HUD and settings window inside the one shared game and checks what the
 * player sees: the window's categories and controls, the CaltabexUi look with its corner HUD,
 * status list, action ring and inventory side column, the loading overlay, the main menu link, the
 * compass, the minimap clock and the equipment figure. Each test changes settings or player state,
 * advances frames through Engine so the plug-in can react, and asserts on objects found by name or
 * by localized label. Each one also puts settings and state back in its finally block so the next
 * test starts from the game's look. The private helpers below find the window, its buttons and its
 * shown rows by Loc.T text, and click controls the way pointer input does.
 */
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using StandIn;
using TMPro;
using TortaTra.Config;
using TortaTra.Core;
using TortaTra.Host;
using TortaTra.Markers;
using TortaTra.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TortaTra.Tests
{
    /// <summary>
    /// Running in the "Game" collection puts these tests on the single GameFixture, and with
    /// parallelization off for the assembly they run one after another in that game.
    /// </summary>
    [Collection("Game")]
    public class HudTests
    {
        /// <summary>
        /// The fixture is taken only so that xUnit starts the game before the first test; it is not
        /// kept.
        /// </summary>
        public HudTests(GameFixture game) { }

        // A click, and the frame after it, in which what the click replaced is gone.
        private static void Click(Component control)
        {
            ((UnityEngine.EventSystems.IPointerClickHandler)control.GetComponent<Selectable>()).OnPointerClick(null);
            Engine.Frame();
        }

        /// <summary>
        /// Because this toggles, calling it while the window is shown hides it; the frame lets the
        /// change land before rows are looked up.
        /// </summary>
        private static void Open()
        {
            TortaTraPanel.Toggle();
            Engine.Frame();
        }

        /// <summary>
        /// Only children that have a ScrollRect, active or not, count. Taking the last one picks
        /// the most recently added, which is how the look-switch test sees the rebuilt window under
        /// its new name.
        /// </summary>
        private static GameObject Panel => GUIManager.CustomGUIFront.transform.Cast<Transform>().Select(t => t.gameObject).Last(g => g.GetComponentInChildren<ScrollRect>(true) != null);

        /// <summary>
        /// Only active buttons are searched. First throws when no caption equals the localized
        /// text, so a missing category fails the test at that point.
        /// </summary>
        private static Button PanelButton(string key) => Panel.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<TMP_Text>()?.text == Loc.T(key));

        // The shown rows of the window's list, by their setting's label.
        private static GameObject[] Rows => Panel.GetComponentInChildren<ScrollRect>().content.Cast<Transform>()
            .Select(t => t.gameObject).Where(g => g.activeSelf && g.name == "Row").ToArray();

        /// <summary>
        /// Matching by prefix lets the label be followed by other text in the same element. First
        /// throws when the row is not shown in the current category or view.
        /// </summary>
        private static GameObject Row(string key) => Rows.First(r => r.GetComponentInChildren<TMP_Text>().text.StartsWith(Loc.T(key)));

        /// <summary>
        /// Setting the text between activating and deactivating the field acts like typing and then
        /// leaving the field. Callers read the setting right afterwards, with no frame in between.
        /// </summary>
        private static void Edit(GameObject row, string text)
        {
            TMP_InputField field = row.GetComponentInChildren<TMP_InputField>();
            field.ActivateInputField();
            field.text = text;
            field.DeactivateInputField();
        }

        /// <summary>
        /// Opens the window with F11 and walks all thirteen categories, each of which must show
        /// rows. It then changes one setting through each kind of control (toggle button, dropdown,
        /// input field, key capture) and checks that Escape closes only the window and that the
        /// whole session caused exactly one settings push.
        /// </summary>
        [Fact]
        public void SettingsWindowOpensWithItsKeyAndItsControlsChangeTheSettings()
        {
            // Baseline for the push count; at the end exactly one more push is expected across all
            // the changes below.
            int pushes = SynchronizationManager.Instance.Pushes;
            // The game menu is closed first, so the later check that Escape left it closed means
            // something.
            if (Menu.IsVisible()) Menu.instance.Hide();
            try
            {
                // Built when the game's GUI came up, and hidden.
                Assert.NotNull(Panel);
                Assert.False(TortaTraPanel.IsVisible);
                // F11 opens the window while ToggleKey holds its default value, which the finally
                // block restores after the rebinding below.
                Keys.Tap(KeyCode.F11);
                Engine.Frame();
                Assert.True(TortaTraPanel.IsVisible);
                // While the open window is shown, Jotunn's GUIManager holds at least one input
                // block, so game input stays away from the game.
                Assert.True(GUIManager.InputBlocks > 0);
                foreach (string category in new[] { "cat.general", "cat.inventory", "cat.backpack", "cat.crafting", "cat.sources", "cat.storage",
                                                     "cat.stations", "cat.portals", "cat.world", "cat.map", "cat.hud", "cat.display", "cat.keys" })
                {
                    Click(PanelButton(category));
                    Assert.NotEmpty(Rows);
                }

                Click(PanelButton("cat.general"));
                // A single click must turn ArmorSetBonus on, so the test relies on its default
                // being off.
                Click(Row("ArmorSetBonus").GetComponentInChildren<Button>());
                Assert.True(Cfg.ArmorSetBonus.Value);
                // Dropdown index 1 is the option that stores "en_EN" in the Language setting.
                Row("Language").GetComponentInChildren<TMP_Dropdown>().value = 1;
                Assert.Equal("en_EN", Cfg.Language.Value);

                Click(PanelButton("cat.inventory"));
                // The text "3" has to end up as the integer 3 in StackFactor.
                Edit(Row("StackFactor"), "3");
                Assert.Equal(3, Cfg.StackFactor.Value);
                Click(PanelButton("cat.sources"));
                // ReservedItems is absent from the simple view that sources opens in; view.all has
                // to show more rows, this one among them.
                Assert.DoesNotContain(Rows, r => r.GetComponentInChildren<TMP_Text>().text.StartsWith(Loc.T("ReservedItems")));
                int simple = Rows.Length;
                Click(PanelButton("view.all"));
                Assert.True(Rows.Length > simple);
                // The list setting keeps the text exactly as typed, including the comma and space.
                Edit(Row("ReservedItems"), "Wood, Coal");
                Assert.Equal("Wood, Coal", Cfg.ReservedItems.Value);

                Click(PanelButton("cat.keys"));
                // Clicking the row's button starts key capture, and Ctrl+F10 becomes the new
                // toggle key. Control is held across the frame so that the capture sees it as a
                // modifier.
                Click(Row("ToggleKey").GetComponentInChildren<Button>());
                Keys.Press(KeyCode.LeftControl);
                Keys.Tap(KeyCode.F10);
                Engine.Frame();
                Keys.Release(KeyCode.LeftControl);
                Assert.Equal(new KeyboardShortcut(KeyCode.F10, KeyCode.LeftControl).ToString(), Cfg.ToggleKey.Value.ToString());
                // Capturing the new chord must not also toggle the window shut.
                Assert.True(TortaTraPanel.IsVisible);

                // Escape closes the window and is kept from the game, so the game menu does not
                // open.
                Keys.Tap(KeyCode.Escape);
                Engine.Frame();
                Assert.False(TortaTraPanel.IsVisible);
                Assert.False(Menu.IsVisible());
                Assert.Equal(pushes + 1, SynchronizationManager.Instance.Pushes);
                Assert.Empty(Engine.Errors);
            }
            finally
            {
                // Every entry the test touched goes back to its default through BoxedValue, which
                // works across the entries' different types. SimpleView is included because
                // view.all changed it.
                TortaTraPanel.SetVisible(false);
                foreach (ConfigEntryBase entry in new ConfigEntryBase[] { Cfg.ArmorSetBonus, Cfg.StackFactor, Cfg.Language, Cfg.ReservedItems, Cfg.ToggleKey, Cfg.SimpleView })
                    entry.BoxedValue = entry.DefaultValue;
                Engine.Frame();
            }
        }

        /// <summary>
        /// Returns null when no object has that name or none of them is active in the hierarchy,
        /// which is what lets tests assert that a part is gone.
        /// </summary>
        private static GameObject Find(string name) => Engine.Objects.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        /// <summary>
        /// Only texts under active children are collected.
        /// </summary>
        private static string[] Texts(GameObject root) => root.GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToArray();

        /// <summary>
        /// Switches CaltabexUi on and then off again from inside its own window. It checks that the
        /// cursor texture, the inventory title's font and the window's name follow the look, and
        /// that the window stays open across the switch.
        /// </summary>
        [Fact]
        public void CaltabexUiLookSwitchesTheGamesAndOwnWindows()
        {
            // The inventory is shown so that its container title exists; the title's font at this
            // point is the game's font, kept for comparison.
            InventoryGui.instance.Show(null);
            TMP_Text title = InventoryGui.instance.m_containerName;
            TMP_FontAsset gameFont = title.font;
            try
            {
                Cfg.CaltabexUi.Value = true;
                Engine.Frame();
                Assert.NotNull(Cursor.texture);
                Assert.NotSame(gameFont, title.font);
                Open();
                Click(PanelButton("cat.general"));
                Assert.Equal("CaltabexUI Window", Panel.name);
                // In this look, the CaltabexUi toggle's caption is the btn.betrui text. Clicking
                // it turns the look off from inside the window that it restyles.
                Assert.Equal(Loc.T("btn.betrui"), Row("CaltabexUi").GetComponentInChildren<Button>().GetComponentInChildren<TMP_Text>().text);

                Click(Row("CaltabexUi").GetComponentInChildren<Button>());
                Assert.False(Cfg.CaltabexUi.Value);
                Engine.Frame();
                Assert.Null(Cursor.texture);
                Assert.Same(gameFont, title.font);
                // After switching back, the window has been rebuilt as Woodpanel, and the Panel
                // lookup finds the newer one, still visible.
                Assert.Equal("Woodpanel", Panel.name);
                Assert.True(TortaTraPanel.IsVisible);
                Assert.Empty(Engine.Errors);
            }
            finally
            {
                TortaTraPanel.SetVisible(false);
                InventoryGui.instance.Hide();
                // The look is set off again even if the test already did so, so that a failed
                // assert does not leave it on for later tests.
                Cfg.CaltabexUi.Value = false;
                Engine.Frame();
            }
        }

        /// <summary>
        /// Puts the player into a known state: 17 hit points, one food, a timed status effect and a
        /// queued helmet equip. It then checks that the corner HUD, the status list and the action
        /// ring show that state in the CaltabexUi look, and that the hover font and the hotkey bar
        /// are restyled.
        /// </summary>
        [Fact]
        public void CornerHudStatusListAndActionRingShowThePlayersStateInTheHudLook()
        {
            // The effect is built in code with a name, a 4×4 sprite icon and a 300 s time to live,
            // so the status list has an entry whose name it can show.
            StatusEffect rested = ScriptableObject.CreateInstance<StatusEffect>();
            rested.name = "Rested";
            rested.m_icon = Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), Vector2.zero);
            rested.m_ttl = 300f;
            // The meat is never put into the inventory; EatFood is handed the item data directly.
            ItemDrop.ItemData meat = Item("CookedMeat");
            ItemDrop.ItemData helmet = Give("HelmetLeather");
            TMP_FontAsset gameFont = Hud.instance.m_hoverName.font;
            try
            {
                Cfg.CaltabexUi.Value = true;
                Me.m_hitPoints = 17f;
                Me.EatFood(meat);
                Me.GetSEMan().AddStatusEffect(rested);
                // The queued equip is what the ring shows. After 25 frames its filled image must
                // lie between 0.3 and 0.7, meaning the equip is under way but not finished.
                Me.QueueEquipAction(helmet);
                Engine.Frames(25);

                GameObject corner = Find("EW_CornerHud");
                Assert.NotNull(corner);
                Assert.Contains("17", Texts(corner));
                Assert.Contains(corner.GetComponentsInChildren<Image>(), i => i.sprite == meat.GetIcon());
                GameObject list = Find("BV_StatusEffectList");
                Assert.NotNull(list);
                Assert.Contains("Rested", Texts(list));
                // The ring's progress is taken to be its first image of the Filled type.
                Image ring = Find("CaltabexUI ActionRing").GetComponentsInChildren<Image>().First(i => i.type == Image.Type.Filled);
                Assert.InRange(ring.fillAmount, 0.3f, 0.7f);
                Assert.NotSame(gameFont, Hud.instance.m_hoverName.font);
                Transform slot = Hud.instance.GetComponentInChildren<HotkeyBar>().transform.GetChild(0);
                // The first hotkey slot's background must carry the look's slot shade.
                Assert.Equal(HudLook.SlotShade, slot.Find("bkg").GetComponent<Image>().color);
                Assert.Empty(Engine.Errors);
            }
            finally
            {
                // The queued equip is removed before the helmet is unequipped and taken away, and
                // health goes back to its maximum.
                Me.m_foods.Clear();
                Me.GetSEMan().RemoveStatusEffect(rested.NameHash(), true);
                Me.RemoveEquipAction(helmet);
                Me.UnequipItem(helmet, false);
                Me.GetInventory().RemoveItem(helmet);
                Me.m_hitPoints = Me.GetMaxHealth();
                Cfg.CaltabexUi.Value = false;
                Engine.Frame();
            }
        }

        /// <summary>
        /// With CaltabexUi on, the open inventory gains a side column that holds a bin, plus a
        /// square repair flap. A wood stack picked up from the grid and dropped on the bin's target
        /// must be gone from the inventory.
        /// </summary>
        [Fact]
        public void InventoryGetsItsSideColumnWithTheBinAndRepairWindowAndTheBinDestroysWhatIsDroppedOnIt()
        {
            ItemDrop.ItemData wood = Give("Wood", 20);
            try
            {
                Cfg.CaltabexUi.Value = true;
                Engine.Frame();
                InventoryGui gui = InventoryGui.instance;
                gui.Show(null);
                Engine.Frames(3);
                Assert.NotNull(Find("CaltabexUI Side"));
                // The bin stands in the side column, level with the player grid's bottom row.
                Vector3 Middle(Transform part) => part.TransformPoint(((RectTransform)part).rect.center);
                Vector3 bin = Middle(gui.m_player.Find("EW_Trash"));
                // Compared to one decimal place: the bin must be centred horizontally in the side
                // column.
                Assert.Equal(Middle(Find("CaltabexUI Side").transform).x, bin.x, 1);
                // Cell x 7, y 3 of an 8-wide grid has index 3×8+7 = 31. The bin must sit at that
                // cell's height, in the bottom row the existing comment names.
                Assert.Equal(Middle(gui.m_playerGrid.GetElement(7, 3, 8).transform).y, bin.y, 1);
                Assert.Contains(Loc.T("inv.armour"), Texts(gui.m_player.gameObject));
                var flap = (RectTransform)gui.m_crafting.Find("RepairSimple");
                // A positive width equal to the height means the repair flap is square.
                Assert.True(flap.sizeDelta.x > 0f);
                Assert.Equal(flap.sizeDelta.x, flap.sizeDelta.y);

                InventoryGrid grid = gui.m_playerGrid;
                // Left-clicking the wood's cell picks up the stack, and the bin target's button
                // then takes it.
                grid.OnLeftClick(grid.GetElement(wood.m_gridPos.x, wood.m_gridPos.y, Me.GetInventory().GetWidth()));
                Click(Find("EW_TrashTarget").GetComponent<Button>());
                Assert.False(Me.GetInventory().ContainsItem(wood));
                Assert.Empty(Engine.Errors);
            }
            finally
            {
                InventoryGui.instance.Hide();
                // The wood is removed again in case the bin left it in the inventory.
                Me.GetInventory().RemoveItem(wood);
                Cfg.CaltabexUi.Value = false;
                Engine.Frame();
            }
        }

        /// <summary>
        /// A teleporting flag is enough to bring up the overlay, which shows the build text while
        /// the game's own loading tip is disabled. The overlay must disappear a few frames after
        /// the flag is cleared.
        /// </summary>
        [Fact]
        public void LoadingScreenOverlayShowsWhileTheScreenIsBlack()
        {
            try
            {
                Me.m_teleporting = true;
                Engine.Frames(3);
                GameObject overlay = Find("EW_LoadingScreen");
                Assert.NotNull(overlay);
                Assert.Contains(BuildInfo.Display, Texts(overlay));
                Assert.False(Hud.instance.m_loadingTip.enabled);
                Me.m_teleporting = false;
                Engine.Frames(3);
                Assert.Null(Find("EW_LoadingScreen"));
                Assert.Empty(Engine.Errors);
            }
            finally { Me.m_teleporting = false; }
        }

        /// <summary>
        /// Builds a main menu and checks its link button. The button asks with a yes/no popup,
        /// opens nothing on no, and opens only the configured address on yes. For an address that
        /// does not start with https it shows no popup and opens nothing.
        /// </summary>
        [Fact]
        public void MainMenuLinkOpensOnlyAnHttpsAddressAfterYes()
        {
            // The main menu as the start opens it before the world, with popups of its own.
            UnifiedPopup game = UnifiedPopup.instance;
            // The built menu comes with its own popup instance; the game's instance is saved above
            // and put back in the finally block.
            GameObject menu = Content.MakeMainMenu();
            // Application.m_openedUrls records each opened address; clearing it makes the counts
            // below start from zero.
            Application.m_openedUrls.Clear();
            try
            {
                Engine.Frame();
                Button link = Find("EW_MoreFrom").GetComponent<Button>();
                Assert.Contains(Loc.T("menu.more"), Texts(link.gameObject));
                // The test answers the popup by calling the callback of the yes/no popup on top of
                // the popup stack.
                Click(link);
                ((YesNoPopup)UnifiedPopup.instance.m_popupStack.Peek()).noCallback();
                Assert.Empty(Application.m_openedUrls);
                Click(link);
                ((YesNoPopup)UnifiedPopup.instance.m_popupStack.Peek()).yesCallback();
                // Answering yes opens exactly the configured address, once, and closes the popup.
                Assert.Equal(new[] { Cfg.MoreFromLink.Value }, Application.m_openedUrls);
                Assert.False(UnifiedPopup.IsVisible());

                // With a plain http address, a click shows no popup and the list still holds only
                // the earlier entry.
                Cfg.MoreFromLink.Value = "http://example.org";
                Click(link);
                Assert.False(UnifiedPopup.IsVisible());
                Assert.Single(Application.m_openedUrls);
                Assert.Empty(Engine.Errors);
            }
            finally
            {
                // DestroyImmediate removes the menu at once, before the popup instance is put
                // back.
                Object.DestroyImmediate(menu);
                UnifiedPopup.instance = game;
                Cfg.MoreFromLink.Value = (string)Cfg.MoreFromLink.DefaultValue;
                Engine.Frame();
            }
        }

        /// <summary>
        /// With the compass and CaltabexUi on, opening the large map with M must draw it over both.
        /// They must share the map's parent with a lower sibling index, because later siblings are
        /// drawn on top in Unity's UI.
        /// </summary>
        [Fact]
        public void OpeningTheLargeMapDrawsItOverTheCompassAndTheCornerHud()
        {
            // Set records the old values in undo; they are put back only after the map has
            // returned to small mode.
            var undo = new System.Collections.Generic.List<System.Action>();
            Set(undo, Cfg.Compass, true);
            Set(undo, Cfg.CaltabexUi, true);
            try
            {
                Engine.Frame();
                // The parts are looked up after one frame, once the settings have built them.
                Transform map = Minimap.instance.transform, compass = Find("BV_Compass").transform, corner = Find("EW_CornerHud").transform;
                Press(KeyCode.M);
                Assert.True(Minimap.IsOpen());
                Assert.True(compass.parent == map.parent && compass.GetSiblingIndex() < map.GetSiblingIndex());
                Assert.True(corner.parent == map.parent && corner.GetSiblingIndex() < map.GetSiblingIndex());
                Press(KeyCode.M);
                Assert.False(Minimap.IsOpen());
                Assert.Empty(Engine.Errors);
            }
            finally
            {
                // Small mode is restored even when the test failed between the two presses of M.
                Minimap.instance.SetMapMode(Minimap.MapMode.Small);
                foreach (System.Action step in undo) step();
                Engine.Frame();
            }
        }

        /// <summary>
        /// The tests read an anchored x of 0 as straight ahead on the compass.
        /// </summary>
        private static float X(TMP_Text text) => text.rectTransform.anchoredPosition.x;

        /// <summary>
        /// Places a marker 100 m north, a boss pin 300 m south and, by dying, a grave. It then
        /// turns the camera to check the heading letters and each label with its rounded distance.
        /// Finally it checks that the grave's pin leaves the map after the own stone is emptied,
        /// while the boss pin stays.
        /// </summary>
        [Fact]
        public void CompassShowsHeadingMarkersBossesAndTheGraveUntilVisited()
        {
            Cfg.Compass.Value = Cfg.CompassMarkers.Value = true;
            // Add must report a new entry named Copper, so no marker of that name may be left over
            // from earlier.
            Assert.Equal(MarkerStore.AddResult.Added, MarkerStore.Add("Copper", new Vector3(0f, 0f, 100f)));
            Minimap.PinData boss = Minimap.instance.AddPin(new Vector3(0f, 0f, -300f), Minimap.PinType.Boss, "Eikthyr", false, false);
            Transform camera = Utils.GetMainCamera().transform;
            try
            {
                // The player dies 10 m east of the world's centre and rises there.
                Me.transform.position = new Vector3(10f, 0f, 0f);
                // 400 frames, each stepped at 0.05, give the game time to spawn the new player.
                Die();
                Engine.Frames(400, 0.05f);
                // Exactly one death pin must exist; its tombstone is the one standing at the pin's
                // position.
                Minimap.PinData grave = Minimap.instance.m_pins.Single(p => p.m_type == Minimap.PinType.Death);
                TombStone stone = Object.FindObjectsOfType<TombStone>(false).Single(t => t.transform.position == grave.m_pos);
                GameObject compass = Find("BV_Compass");
                TMP_Text[] texts = compass.GetComponentsInChildren<TMP_Text>();
                TMP_Text north = texts.First(t => t.text == Loc.T("compass.n")), east = texts.First(t => t.text == Loc.T("compass.e"));
                // Facing north, N sits at 0 and the marker 100 m ahead is labelled "COPPER  100
                // m".
                Assert.Equal(0f, X(north), 1);
                Assert.Contains("COPPER  100 m", Texts(compass));
                // Turning 90° about the vertical axis faces east: E moves to 0 and N slides more
                // than 100 to the left. Only now does the grave's label appear.
                camera.rotation = Quaternion.Euler(0f, 90f, 0f);
                Engine.Frame();
                Assert.Equal(0f, X(east), 1);
                Assert.True(X(north) < -100f);
                Assert.Contains("GRAVE  10 m", Texts(compass));
                // Facing south at 180°, the boss pin 300 m away comes into view.
                camera.rotation = Quaternion.Euler(0f, 180f, 0f);
                Engine.Frame();
                Assert.Contains("EIKTHYR  300 m", Texts(compass));

                // The pin leaves the map once the player has stood at it and the own grave is gone.
                Engine.Frames(200);
                // After 200 more frames without a visit to the stone, the pin is still on the map.
                Assert.Contains(grave, Minimap.instance.m_pins);
                // Taking from the own stone has to succeed; 30 frames later the death pin is gone
                // while the boss pin remains.
                Assert.True(stone.Interact(Me, false, false));
                Engine.Frames(30);
                Assert.DoesNotContain(grave, Minimap.instance.m_pins);
                Assert.Contains(boss, Minimap.instance.m_pins);
                Assert.Empty(Engine.Errors);
            }
            finally
            {
                camera.rotation = Quaternion.identity;
                // The marker is found by name, because Add returned only a result code and not the
                // entry.
                MarkerStore.Remove(MarkerStore.All.First(m => m.Name == "Copper"));
                Unpin();
                Minimap.instance.RemovePin(boss);
                Cfg.Compass.Value = Cfg.CompassMarkers.Value = false;
                Engine.Frame();
            }
        }

        /// <summary>
        /// Sets the clock to a known time and checks the minimap clock's text, then checks that the
        /// logo appears and leaves with its setting.
        /// </summary>
        [Fact]
        public void MinimapShowsTheDayAndTimeAndTheLogo()
        {
            // The time is moved to the start of the 1200 s period two periods ahead, plus 631 s.
            // 631/1200 × 24 h ≈ 12.62 h, which the assertion expects to read as 12:37.
            ZNet.instance.m_netTime = (System.Math.Floor(ZNet.instance.m_netTime / 1200.0) + 2.0) * 1200.0 + 631.0;
            // The day number is read after the time is moved, so the text has to match the new
            // day.
            int day = EnvMan.instance.GetDay();
            try
            {
                Cfg.MinimapClock.Value = true;
                Engine.Frame();
                Assert.Equal("Day " + day + "  12:37", Find("BV_MinimapClock").GetComponent<TMP_Text>().text);
                Assert.NotNull(Find("BV_MinimapLogo"));
                Cfg.MinimapLogo.Value = false;
                // The logo must vanish as soon as its setting turns off, with no frame in between.
                Assert.Null(Find("BV_MinimapLogo"));
                Assert.Empty(Engine.Errors);
            }
            finally
            {
                Cfg.MinimapClock.Value = false;
                Cfg.MinimapLogo.Value = true;
                Engine.Frame();
            }
        }

        /// <summary>
        /// Equips a helmet and checks that the character copy carries the same helmet and that the
        /// corner HUD's only RawImage shows the face texture. Unequipping must clear the copy. Then
        /// the inventory's face button opens the character view, textured and wearing the helmet
        /// again.
        /// </summary>
        [Fact]
        public void TheFaceAndTheEquipmentFigureAreDressedFromThePlayersEquipment()
        {
            ItemDrop.ItemData helmet = Give("HelmetLeather");
            VisEquipment worn = Me.GetComponent<VisEquipment>();
            try
            {
                Cfg.CaltabexUi.Value = true;
                Me.EquipItem(helmet);
                Engine.Frames(60);
                // A nonzero helmet hash proves that the equip reached the visible equipment before
                // the copy is compared with it.
                Assert.NotEqual(0, worn.m_helmetItem);
                Assert.Equal(worn.m_helmetItem, CharacterView.Copy.m_helmetItem);
                RawImage face = Find("EW_CornerHud").GetComponentsInChildren<RawImage>().Single();
                Assert.NotNull(face.texture);
                Assert.Same(CharacterView.Face, face.texture);

                Me.UnequipItem(helmet, false);
                Engine.Frames(60);
                Assert.Equal(0, CharacterView.Copy.m_helmetItem);
                Me.EquipItem(helmet);
                // ExtraInventory is turned on for the face button; the click goes to the parent of
                // EW_EquipFace, which holds the Selectable.
                Cfg.ExtraInventory.Value = true;
                InventoryGui.instance.Show(null);
                Engine.Frame();
                Click(Find("EW_EquipFace").transform.parent);
                Engine.Frames(3);
                Assert.NotNull(Find("BV_CharacterView").GetComponent<RawImage>().texture);
                Assert.Equal(worn.m_helmetItem, CharacterView.Copy.m_helmetItem);
                Assert.Empty(Engine.Errors);
            }
            finally
            {
                InventoryGui.instance.Hide();
                Me.UnequipItem(helmet, false);
                Cfg.CaltabexUi.Value = Cfg.ExtraInventory.Value = false;
                Engine.Frame();
                // The helmet is still in the inventory, so removing it here must succeed.
                Assert.True(Me.GetInventory().RemoveItem(helmet));
            }
        }

        /// <summary>
        /// With AutoEquipArmor on, a helmet picked up from the ground is worn. After dying and
        /// taking everything from the own grave, the sword is back in the right hand and the helmet
        /// and the legs are worn. The legs were only carried, never equipped, before death.
        /// </summary>
        [Fact]
        public void PickedUpArmourIsWornAndTakingAllFromOwnGravePutsWornGearBackOn()
        {
            Cfg.AutoEquipArmor.Value = true;
            ItemDrop.ItemData sword = Item("SwordBronze"), legs = Item("ArmorLeatherLegs");
            TombStone grave = null;
            try
            {
                // The helmet is dropped half a metre from the player's position; 100 frames allow
                // it to be picked up and put on.
                ItemDrop.DropItem(Item("HelmetLeather"), 1, new Vector3(0.5f, 0f, 0f), Quaternion.identity);
                Engine.Frames(100);
                Assert.Equal("$item_helmetleather", Me.m_helmetItem?.m_shared.m_name);

                Assert.True(Me.GetInventory().AddItem(sword));
                Assert.True(Me.GetInventory().AddItem(legs));
                Me.EquipItem(sword);
                Player dead = Die();
                // The grave is found as the tombstone holding the sword, before the new player is
                // spawned.
                grave = Object.FindObjectsOfType<TombStone>(false).Single(t => t.m_container.GetInventory().ContainsItem(sword));
                Engine.Frames(400, 0.05f);
                // A new player object replaces the dead one, and Me now refers to it.
                Assert.NotSame(dead, Me);
                Assert.True(grave.Interact(Me, false, false));
                Engine.Frames(200);
                Assert.Same(sword, Me.m_rightItem);
                Assert.Equal("$item_helmetleather", Me.m_helmetItem?.m_shared.m_name);
                Assert.Same(legs, Me.m_legItem);
                Assert.Empty(Engine.Errors);
            }
            finally
            {
                Cfg.AutoEquipArmor.Value = false;
                // The grave object is destroyed here in case it is still there after the test.
                if (grave != null) Object.Destroy(grave.gameObject);
                Unpin();
                Empty(Me.GetInventory(), unequip: true);
                Engine.Frame();
            }
        }

        /// <summary>
        /// Checks that a search lists matching rows from every category and hides the rest. Then,
        /// as a non-admin, shared rows are locked while local rows still change, and nothing is
        /// pushed.
        /// </summary>
        [Fact]
        public void SearchFiltersAllCategoriesAndSharedRowsAreLockedForANonAdmin()
        {
            int pushes = SynchronizationManager.Instance.Pushes;
            try
            {
                Open();
                // The search field is the only input field that is a direct child of the window;
                // row fields sit deeper.
                TMP_InputField search = Panel.GetComponentsInChildren<TMP_InputField>().First(f => f.transform.parent == Panel.transform);
                search.text = Loc.T("DrawersFirst");
                Engine.Frame();
                Assert.Contains(Rows, r => r.GetComponentInChildren<TMP_Text>().text.StartsWith(Loc.T("DrawersFirst")));
                Assert.DoesNotContain(Rows, r => r.GetComponentInChildren<TMP_Text>().text.StartsWith(Loc.T("ArmorSetBonus")));
                // The search is cleared and general is selected before hiding, so that the next
                // opening shows general's rows unfiltered.
                search.text = "";
                Click(PanelButton("cat.general"));
                TortaTraPanel.SetVisible(false);

                // As a non-admin, the shared row's button is not interactable and a direct click
                // leaves the setting off. The LoadingScreen toggle still works and turns it off
                // from its default of on, which the finally block restores.
                SynchronizationManager.Instance.PlayerIsAdmin = false;
                Open();
                Button shared = Row("ArmorSetBonus").GetComponentInChildren<Button>();
                Assert.False(shared.interactable);
                Click(shared);
                Assert.False(Cfg.ArmorSetBonus.Value);
                Click(Row("LoadingScreen").GetComponentInChildren<Button>());
                Assert.False(Cfg.LoadingScreen.Value);
                TortaTraPanel.SetVisible(false);
                // A non-admin changing only a local setting causes no push.
                Assert.Equal(pushes, SynchronizationManager.Instance.Pushes);
                Assert.Empty(Engine.Errors);
            }
            finally
            {
                SynchronizationManager.Instance.PlayerIsAdmin = true;
                TortaTraPanel.SetVisible(false);
                Cfg.LoadingScreen.Value = true;
                Engine.Frame();
            }
        }

        /// <summary>
        /// Moves the compass with its X slider and checks that the setting records 0 and the moved
        /// flag, that the compass really moves left, and that the field shows 0 when the window is
        /// reopened.
        /// </summary>
        [Fact]
        public void AMovedHudPartKeepsItsPositionInItsSetting()
        {
            Cfg.Compass.Value = true;
            try
            {
                Engine.Frame();
                Transform compass = Find("BV_Compass").transform;
                // The compass's x before it is moved is the reference the new position must lie
                // left of.
                float auto = compass.position.x;
                Open();
                Click(PanelButton("cat.map"));
                Click(PanelButton("view.all"));
                // The slider sits in the full view; setting it to 0 must write CompassX and also
                // set CompassMoved.
                Row("CompassX").GetComponentInChildren<Slider>().value = 0f;
                Assert.Equal(0f, Cfg.CompassX.Value);
                Assert.True(Cfg.CompassMoved.Value);
                TortaTraPanel.SetVisible(false);
                Engine.Frame();
                Assert.True(compass.position.x < auto);
                Open();
                Assert.Equal("0", Row("CompassX").GetComponentInChildren<TMP_InputField>().text);
                Assert.Equal(0f, Cfg.CompassX.Value);
                Assert.Empty(Engine.Errors);
            }
            finally
            {
                TortaTraPanel.SetVisible(false);
                // All four entries go back to their defaults, SimpleView included because view.all
                // changed it.
                foreach (ConfigEntryBase entry in new ConfigEntryBase[] { Cfg.Compass, Cfg.CompassMoved, Cfg.CompassX, Cfg.SimpleView })
                    entry.BoxedValue = entry.DefaultValue;
                Engine.Frame();
            }
        }

        /// <summary>
        /// Counts select-sound objects while switching inventory groups. The first switch plays one
        /// sound, switching to the same group again plays none, and switching to the other group
        /// plays one more.
        /// </summary>
        [Fact]
        public void SwitchingToTheOpenInventoryGroupAgainMakesNoSound()
        {
            InventoryGui gui = InventoryGui.instance;
            gui.Show(null);
            // Each played select sound leaves a clone object with this name, so the count grows by
            // one per sound.
            GameObject[] Sounds() => Engine.Objects.OfType<GameObject>().Where(g => g.name == "sfx_gui_select(Clone)").ToArray();
            int before = Sounds().Length;
            try
            {
                gui.SetActiveGroup(0, true);
                Assert.Equal(before + 1, Sounds().Length);
                gui.SetActiveGroup(0, true);
                Assert.Equal(before + 1, Sounds().Length);
                gui.SetActiveGroup(1, true);
                Assert.Equal(before + 2, Sounds().Length);
            }
            finally
            {
                gui.Hide();
                // The sound clones are destroyed so that they do not add to later counts.
                foreach (GameObject sound in Sounds()) Object.Destroy(sound);
                Engine.Frame();
            }
        }
    }
}
