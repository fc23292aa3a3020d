/*
 * Keeps a worn backpack working for the player's extra inventory pages. The bag's contents live in
 * the bag item's own custom data and are loaded into a separate Inventory while the bag is worn.
 * TickBackpack runs SyncBackpack at most every quarter second. SyncBackpack compares the slot's
 * worn item and its rank size with what is attached, then calls DetachBackpack followed by
 * AttachBackpack. While the bag is attached, every change to its page runs BackpackChanged, which
 * writes the contents back through SaveBackpack. The saved weight, flags and count let carried but
 * unopened bags add weight and restrictions, through the shared _backpackWeightDirty flag, without
 * decoding their contents. The same code also places the rail's backpack button and the fold
 * button.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using TortaTra.Backpacks;
using TortaTra.Config;
using TortaTra.Core;
using TortaTra.Items;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;
using Object = UnityEngine.Object;

namespace TortaTra.UI
{
    internal static partial class ExtraInventory
    {
        /// <summary>
        /// Width and Height also cap each rank's configured grid in SizeOf, so a setting of 12
        /// columns still gives 8.
        /// </summary>
        public const int Width = 8;
        public const int Height = 5;
        /// <summary>
        /// Page numbers passed to ChangePage; DetachBackpack falls back from BackpackPage to
        /// EquipmentPage, or to page 0 when equipment is off.
        /// </summary>
        public const int EquipmentPage = 5;
        public const int BackpackPage = 6;
        public const int AllPages = 6;
        public const int MostPages = 3;

        private static Inventory[] _visible = new Inventory[MostPages];
        private const string DataKey = "ew_extra_inventory";
        private const string LayoutKey = "ew_equipment_layout";
        private const string PanelName = "EW_ExtraInventory";
        /// <summary>
        /// Keys in the bag item's m_customData: the base64 contents, the total weight in round-trip
        /// float text, the OR'd restriction flags and the item count, all written by SaveBackpack.
        /// </summary>
        private const string BackpackKey = "TortaTra_backpack";
        private const string BackpackWeightKey = "TortaTra_backpack_weight";
        private const string BackpackFlagsKey = "TortaTra_backpack_flags";
        private const string BackpackCountKey = "TortaTra_backpack_count";
        /// <summary>
        /// Bit values OR'd into the flags record: FlagNoPortal when any carried item is not
        /// teleportable, FlagNever when any has a tool tier of 1000 or more.
        /// </summary>
        private const int FlagNoPortal = 1;
        private const int FlagNever = 2;
        private const float GapSlots = 0.3f;

        private static Inventory[] _pages;
        private static Player _owner;
        private static int _page;

        private static GameObject _panel;
        private static InventoryGrid _grid;
        private static TMP_Text _title;
        private static Button[] _tabs;
        private static RectTransform _rail;
        private static Button _chestButton;
        private static Image _chestIcon;
        private static TMP_Text _chestLabel;
        private static bool _chestTab;
        private static bool _chestWasOpen;
        private static CanvasGroup _chestFade;
        private static RectTransform _chest;
        private static bool _chestMoved;
        private static bool _sized;
        private static bool _reported;
        private static bool _unreadable;
        private static bool _toldUnreadable;
        private static bool _preservePageDrag;
        private static ItemDrop.ItemData _backpackItem;
        private static Inventory _backpack;
        private static bool _backpackUnreadable;
        private static bool _toldBackpackUnreadable;
        private static Player _lookFor;
        /// <summary>
        /// Unscaled time of the next SyncBackpack run; TickBackpack skips all calls before it.
        /// </summary>
        private static float _nextBackpackCheck;
        /// <summary>
        /// Rank size from SizeOf at attach time; SyncBackpack compares it with the current rank to
        /// notice a quality change on the same item.
        /// </summary>
        private static Vector2i _backpackSize;

        /// <summary>
        /// Stored in the player's custom data, so an old save's bag is marked as worn only once per
        /// character, even across sessions.
        /// </summary>
        private const string WornMarkKey = "TortaTra_backpack_worn_mark";
        /// <summary>
        /// The player MarkOldWornBackpack last handled, so the dictionary is looked up once per
        /// player rather than on every tick.
        /// </summary>
        private static Player _wornMarkFor;

        private static float _backpackWeight;

        private static Button _backpackButton;
        private static Image _backpackIcon;
        private static string _backpackTitle;

        internal static Func<Container, bool> DrawsOwnPage;

        private static string _pageTitle;
        private static int _pageTitleCount;
        private static OwnPosition _pagesPosition;
        private static RectTransform _pagesCanvas;
        private static Container _dressedFor;

        private const float ButtonSize = 44f;
        private const float ButtonGap = 6f;

        private const int CollapseSlotsMax = 1;
        private static RectTransform _collapseRail;
        private static Button _collapseButton;
        private static TMP_Text _collapseLabel;
        private static bool _collapsed;
        private static RectTransform _collapseHookedRail;

        private static Inventory _upgradePage;
        private static string _upgradeName;

        private const string ThrownKey = "ew_thrown";

        private const string HomeKey = "ew_home";
        private const int MainHome = -1;
        private const float StorageButtonWidth = 104f;
        private static Sprite _bolt;
        private static Button _storeButton;
        private static Button _restockButton;
        private static Button _packButton;
        private static Button _sortButton;
        private const float HeaderButtonHeight = 30f;
        private const float HeaderEdge = 14f;
        private const float TidyRailGap = 16f;
        private const float SwitchOffGrace = 5f;
        private static Player _switchOwner;
        private static float _switchAfter;

        private static bool _routingCreate;
        private static bool _routingAdd;

        private static bool _slotTextValid;
        private static Button _equipButton;
        private static Image _equipIcon;
        private static RawImage _equipFace;
        private static float _nextEquipFace;
        private const float FieldEdge = 0.5f;
        private const float FieldPadding = 3f;
        private static Transform _fieldsParent;
        private const string FigureFile = "equip-sillou.png";
        private const int FigureAfterColumn = 1;
        private const int FigureBeforeColumn = 6;
        private const int FigureFromRow = 0;
        private const int FigureToRow = 3;
        private const float SlotScale = 0.9f;
        private static Sprite _figure;
        private static bool _figureMissing;
        private static RectTransform _figureFrame;
        private static RectTransform _figureRect;
        private static Image _figureImage;
        private static Transform _figureParent;
        private static RawImage _characterView;
        private static RectTransform _characterMask;
        private static Image _figureFieldImage;
        private const float PictureScale = 0.7f;
        private const float PictureMargin = 0.2f;
        private static Image _figureFieldFor;
        private const string TurnHintSprite = "mouse_horizontal_icon";
        private const float TurnHintScale = 0.5f;
        private const float TurnHintMargin = 8f;
        private static RectTransform _turnHint;
        private static RectTransform _hud;
        private const int HudGridRows = 3;
        private static float _hudSlot;
        private static float _hudStep;
        private const float HudGap = 0.3f;
        private const float HudKeyMargin = 5f;
        private const float HudAmountBottomInset = 4f;
        private const float HudKeyScale = 0.72f;
        private static bool _hudBindingsValid;
        private const float CornerTextInset = 0.02f;
        private const float CornerTextWidth = 1f;
        private const float CornerTextHeight = 0.32f;
        private const float CornerTextGrow = 2.1f;
        private static int _hudVersion;
        private static bool _loggedHudParts;
        private static OwnPosition _hudPosition;
        private static RectTransform _hudCanvas;
        private static bool _restoreEquipment;
        private static bool _wasAvailable;
        private static UIGroupHandler _pageGroup;
        private static InventoryGrid _focusGrid;
        private static bool _internalPlayerMove;
        private static bool _deathTransfer;
        private static Inventory _queryInventory;
        private static int _playerReadDepth;

        private static RectTransform _railDressed;
        private static List<StoredItem>[] _kept;
        private const int StoredX = 4;
        private const int StoredY = 5;
        private static int? _itemFormat;
        private static bool _loadingPages;

        private static Player _picker;
        private static Player _autoPicker;

        private static SlotKeyBinding[] _slotKeys;

        private static bool _inEquip;

        private static bool _modifierFieldsResolved;
        private static FieldInfo[] _modifierSourceFields;
        private static AccessTools.FieldRef<ItemDrop.ItemData.SharedData, float>[] _modifierGetters;
        private static bool _unequippingAll;
        private static bool _keepingEffects;
        private static float _countedWeight;
        private static Inventory[] _countedPages;

        private const float WheelPause = 0.12f;
        private static float _nextWheelTurn;

        // Share of the stored contents' weight that a carried bag adds.
        private static float BackpackWeightShare {
            // For example, a setting of 150 clamps to 100 and gives 1.0, a setting of 25 gives
            // 0.25, and with no setting bound the share is 0.8.
            get { return TortaTra.Config.Cfg.BackpackContentWeight != null ? Mathf.Clamp(TortaTra.Config.Cfg.BackpackContentWeight.Value, 0, 100) / 100f : 0.8f; }
        }

        public static bool BackpackOn {
            // A missing setting counts as on, but the backpack is always off while PagesOn is
            // true.
            get { return (TortaTra.Config.Cfg.Backpack == null || TortaTra.Config.Cfg.Backpack.Value) && !PagesOn; }
        }

        internal static void InitBackpackSlot() {
            // A lambda, so the slot asks for the current setting each time instead of the value at
            // start-up.
            EquipmentSlots.BackpackSlotOpen = () => BackpackOn;
        }

        private static Inventory WornBackpack {
            // Null while the contents failed to read, so pickup and crafting never put items into,
            // or take them from, a bag whose data is kept untouched.
            get { return _backpack != null && !_backpackUnreadable && Available ? _backpack : null; }
        }

        private static Inventory PickupBackpack {
            // With the setting missing, pickup goes to the worn bag first.
            get { return TortaTra.Config.Cfg.BackpackPickupFirst == null || TortaTra.Config.Cfg.BackpackPickupFirst.Value ? WornBackpack : null; }
        }

        private static Inventory CraftingBackpack {
            // With the setting missing, crafting may use the worn bag's contents.
            get { return TortaTra.Config.Cfg.BackpackForCrafting == null || TortaTra.Config.Cfg.BackpackForCrafting.Value ? WornBackpack : null; }
        }

        private static int Level(ItemDrop.ItemData item) {
            // Quality is clamped to 1 to 5 so it can index the five per-rank settings; quality 7
            // reads rank 5.
            return Mathf.Clamp(item.m_quality, 1, 5);
        }

        private static Vector2i SizeOf(ItemDrop.ItemData item) {
            // Rank 1 to 5 becomes index 0 to 4. Without settings the grid is 8 by 5, and a rank
            // set to 12 columns and 0 rows comes out as 8 by 1.
            int level = Level(item) - 1;
            int columns = TortaTra.Config.Cfg.BackpackColumns != null ? TortaTra.Config.Cfg.BackpackColumns[level].Value : 8;
            int rows = TortaTra.Config.Cfg.BackpackRows != null ? TortaTra.Config.Cfg.BackpackRows[level].Value : 5;
            return new Vector2i(Mathf.Clamp(columns, 1, Width), Mathf.Clamp(rows, 1, Height));
        }

        private static ItemDrop.ItemData BackpackSlotItem() {
            Inventory gear = Equipment;
            if (gear == null) {
                return null;
            }
            // A negative x means the layout has no backpack slot, and the slot counts as empty.
            Vector2i spot = EquipmentSlots.Slot(EquipmentSlots.Kind.Backpack, 1);
            ItemDrop.ItemData item = spot.x >= 0 ? gear.GetItemAt(spot.x, spot.y) : null;
            // Anything in the slot that BackpackItem.Is rejects is treated as no bag.
            return BackpackItem.Is(item) ? item : null;
        }

        private static ItemDrop.ItemData BackpackInSlot() {
            ItemDrop.ItemData item = BackpackSlotItem();
            // Lying in the slot is not enough; the bag must also carry m_equipped, which
            // PutBackpackOn sets and TakeBackpackOff clears.
            return item != null && item.m_equipped ? item : null;
        }

        // A backpack already lying in its slot from an older save is marked as
        // worn, once per character.

        private static void MarkOldWornBackpack() {
            // Also returns when there is no owner, so nothing is marked before a player is known.
            if (_owner == null || _wornMarkFor == _owner) {
                return;
            }
            _wornMarkFor = _owner;
            if (_owner.m_customData.ContainsKey(WornMarkKey)) {
                return;
            }
            _owner.m_customData[WornMarkKey] = "1";
            ItemDrop.ItemData item = BackpackSlotItem();
            if (item != null && !item.m_equipped) {
                item.m_equipped = true;
                Log.Info("Backpack in its slot from an older save: marked as worn.");
            }
        }

        private static void SyncBackpack() {
            // If any condition fails the item is null, which detaches the current bag, so nothing
            // stays attached during a death transfer or with the feature off.
            ItemDrop.ItemData item = Ready && Plugin.Active && EquipmentOn && BackpackOn && !_deathTransfer ? BackpackInSlot() : null;
            // A rank change between checks takes the old page away before the new
            // one is read, so nothing carried in it vanishes with the reference.
            if (!ReferenceEquals(item, _backpackItem) || (item != null && _backpack != null && !SizeOf(item).Equals(_backpackSize))) {
                DetachBackpack();
                if (item != null) {
                    AttachBackpack(item);
                }
            }
            // Level 0 shows no bag, which also covers a bag whose contents could not be read.
            ShowOnBack(_backpackItem != null && !_backpackUnreadable ? Level(_backpackItem) : 0);
        }

        internal static int ShownBackpackLevel(Player player) {
            // Other players and every disabled or unreadable state report 0, so only the owner's
            // own slot is ever read.
            if (player == null || player != _owner || _pages == null || _unreadable || !EquipmentOn || !BackpackOn) {
                return 0;
            }
            ItemDrop.ItemData item = BackpackInSlot();
            return item != null ? Level(item) : 0;
        }

        private static void TickBackpack() {
            MarkOldWornBackpack();
            // Unscaled time keeps the checks running while the game is paused or time is slowed.
            if (Time.unscaledTime < _nextBackpackCheck) {
                return;
            }
            _nextBackpackCheck = Time.unscaledTime + 0.25f;
            // Every check marks the weight dirty, so CarriedBackpackWeight recounts at most four
            // times a second, plus after each save.
            _backpackWeightDirty = true;
            SyncBackpack();
        }

        private static void AttachBackpack(ItemDrop.ItemData item) {
            _backpackItem = item;
            _backpackUnreadable = false;
            _backpackSize = SizeOf(item);
            Vector2i size = _backpackSize;

            // A bag holding items beyond its rank's grid gets a page large
            // enough for all of them.
            string data;
            if (item.m_customData.TryGetValue(BackpackKey, out data) && !string.IsNullOrEmpty(data)) {
                try {
                    // Header is [serialiser version][item count]; the count
                    // tells whether everything stored was read back.
                    ZPackage header = new ZPackage(data);
                    // The serialiser version is read only to move past it.
                    header.ReadInt();
                    int stored = header.ReadUShort();

                    // A throwaway 8 by 5 page is loaded first only to learn each item's grid
                    // position before the real page is sized.
                    Inventory probe = new Inventory("", null, 8, 5);
                    // NoSplit is set only around the probe load, and the finally block clears it
                    // even when Load throws.
                    ItemTuning.NoSplit = true;
                    try {
                        probe.Load(new ZPackage(data));
                    } finally {
                        ItemTuning.NoSplit = false;
                    }
                    foreach (ItemDrop.ItemData loaded in Items.Invoke(probe)) {
                        // The size takes the larger of the rank size and each item's position plus
                        // one, so an item at column 9 widens an 8-column page to 10.
                        size = new Vector2i(Mathf.Max(size.x, loaded.m_gridPos.x + 1), Mathf.Max(size.y, loaded.m_gridPos.y + 1));
                    }

                    // The real page is loaded from a fresh package, since the probe's read moved
                    // through the first one.
                    _backpack = new Inventory("$bv_backpack", null, size.x, size.y);
                    _backpack.Load(new ZPackage(data));
                    // Fewer readable items than the header's count are treated as a read failure,
                    // so the bag is not later saved with items missing.
                    if (Items.Invoke(_backpack).Count < stored) {
                        throw new InvalidOperationException(stored + " stored, " + Items.Invoke(_backpack).Count + " readable");
                    }
                } catch (Exception e) {
                    // The unreadable flag keeps WornBackpack null, stops BackpackChanged from
                    // saving and stops DetachBackpack from unequipping, so the bag's stored data
                    // is never rewritten.
                    _backpackUnreadable = true;
                    // A page that was created before the failure is kept; otherwise an empty page
                    // of the worked-out size stands in.
                    if (_backpack == null) {
                        _backpack = new Inventory("$bv_backpack", null, size.x, size.y);
                    }
                    Log.Error("The backpack's contents could not be read, so it is left untouched: " + e.Message);
                    // The centre message is shown at most once while _toldBackpackUnreadable stays
                    // set; the log entry is written on every failed read.
                    if (!_toldBackpackUnreadable && _owner != null) {
                        _toldBackpackUnreadable = true;
                        _owner.Message(MessageHud.MessageType.Center, TortaTra.Core.Loc.T("backpack.unreadable"));
                    }
                }
            }
            // A bag with no stored data gets an empty page of its rank size.
            if (_backpack == null) {
                _backpack = new Inventory("$bv_backpack", null, size.x, size.y);
            }
            // From here on every change to the page is written back to the item; DetachBackpack
            // removes this handler.
            _backpack.m_onChanged += BackpackChanged;
            BackpackAlone[0] = _backpack;
            _backpackWeightDirty = true;
            // For an unreadable bag, or when pages are unavailable, the gear marked as worn stays
            // marked and is not put on.
            if (_backpackUnreadable || !Available) {
                return;
            }

            // Gear that was worn from the bag when it was last taken off is put
            // back on.
            foreach (ItemDrop.ItemData carried in new List<ItemDrop.ItemData>(Items.Invoke(_backpack))) {
                if (carried.m_equipped && !_owner.IsItemEquiped(carried)) {
                    // The marker left by DetachBackpack is cleared before EquipItem is called for
                    // the item.
                    carried.m_equipped = false;
                    _owner.EquipItem(carried, false);
                }
            }
        }

        // Read again after the item changes, so a new rank's shape takes effect.

        internal static void ReloadBackpack(ItemDrop.ItemData item) {
            // Calls for any item other than the attached bag are ignored.
            if (item == null || !ReferenceEquals(item, _backpackItem)) {
                return;
            }
            DetachBackpack();
            AttachBackpack(item);
        }

        private static void DetachBackpack() {
            // Gear worn from the bag is taken off only when the bag was read correctly and a
            // player and bag item are known.
            if (_backpack != null && !_backpackUnreadable && _owner != null && _backpackItem != null) {
                bool unequipped = false;
                foreach (ItemDrop.ItemData carried in Items.Invoke(_backpack)) {
                    if (_owner.IsItemEquiped(carried)) {
                        unequipped = true;
                        // Any queued equip action for the item is dropped before it is unequipped.
                        _owner.RemoveEquipAction(carried);
                        _owner.UnequipItem(carried, false);
                        // Left marked, so it goes back on with the bag.
                        carried.m_equipped = true;
                    }
                }
                // Setting the field alone raises no change event on the page, so the markers are
                // written into the item's data here.
                if (unequipped) {
                    SaveBackpack(_backpackItem, _backpack);
                }
            }
            if (_backpack != null) {
                _backpack.m_onChanged -= BackpackChanged;
            }
            // The page is read before the references are cleared, so a player who was viewing the
            // bag is moved off its page.
            bool onPage = _page == BackpackPage;
            _backpack = null;
            _backpackItem = null;
            BackpackAlone[0] = null;
            _backpackWeightDirty = true;
            if (onPage) {
                ChangePage(EquipmentOn ? EquipmentPage : 0);
            }
        }

        private static void BackpackChanged() {
            // Changes to an unreadable bag, or during a death transfer, are not saved, so the
            // stored contents stay as they were.
            if (_backpack == null || _backpackItem == null || _backpackUnreadable || _deathTransfer) {
                return;
            }
            SaveBackpack(_backpackItem, _backpack);
            PagesChanged();
        }

        // Written into the item's own save data, so the contents travel with
        // the backpack instead of sitting in the player's file.

        private static void SaveBackpack(ItemDrop.ItemData item, Inventory contents) {
            ZPackage package = new ZPackage();
            // contents.Save writes the version and count header that AttachBackpack reads back.
            contents.Save(package);
            float total = 0f;
            int flags = 0;
            foreach (ItemDrop.ItemData carried in Items.Invoke(contents)) {
                // Each stack adds its full raw weight; the share setting is applied only later, in
                // CarriedBackpackWeight.
                total += RawWeight(carried, carried.m_stack);
                if (!carried.m_shared.m_teleportable) {
                    flags |= FlagNoPortal;
                }
                if (carried.m_shared.m_toolTier >= 1000) {
                    flags |= FlagNever;
                }
                // A bag inside this bag adds its own stored weight and flags, so nested contents
                // are folded into the outer bag's record.
                if (BackpackItem.Is(carried)) {
                    total += StoredWeight(carried);
                    flags |= StoredFlags(carried);
                }
            }
            item.m_customData[BackpackKey] = package.GetBase64();
            // The "R" format with the invariant culture lets StoredWeight parse back the same
            // value on any locale.
            item.m_customData[BackpackWeightKey] = total.ToString("R", CultureInfo.InvariantCulture);
            item.m_customData[BackpackFlagsKey] = flags.ToString(CultureInfo.InvariantCulture);
            // The item count lets HoldsSomething answer without decoding the contents.
            item.m_customData[BackpackCountKey] = Items.Invoke(contents).Count.ToString(CultureInfo.InvariantCulture);
            _backpackWeightDirty = true;
        }

        private static void ShowOnBack(int level) {
            if (_owner == null) {
                return;
            }
            // A new owner resets the cached level, so the first call for that character always
            // writes.
            if (_lookFor != _owner) {
                _lookFor = _owner;
                _lookLevel = -1;
            }
            if (level == _lookLevel) {
                return;
            }
            ZNetView view = _owner.GetComponent<ZNetView>();
            // The level is written only by the owner of the network object. The cache is updated
            // only after a write, so a skipped write is tried again at the next sync.
            if (view == null || !view.IsValid() || !view.IsOwner()) {
                return;
            }
            // The level goes into the character's ZDO under BackpackLook.ZdoKey, where it travels
            // with the network object.
            view.GetZDO().Set(BackpackLook.ZdoKey, level);
            _lookLevel = level;
        }

        // Whether a bag's saved contents hold anything.

        internal static bool HoldsSomething(ItemDrop.ItemData item) {
            // Decides from the count text that SaveBackpack wrote: a missing, empty or "0" count
            // means the bag holds nothing.
            string count;
            return BackpackItem.Is(item)
                && item.m_customData.TryGetValue(BackpackCountKey, out count)
                && count.Length > 0 && count != "0";
        }

        private static float StoredWeight(ItemDrop.ItemData item) {
            string raw;
            // A bag that was never saved weighs nothing extra.
            if (!item.m_customData.TryGetValue(BackpackWeightKey, out raw) || string.IsNullOrEmpty(raw)) {
                return 0f;
            }
            // Parsed strings are cached; the cache starts over once it grows
            // past 256 entries.
            float parsed;
            if (ParsedWeights.TryGetValue(raw, out parsed)) {
                return parsed;
            }
            // On a parse failure TryParse leaves 0, and that 0 is cached like any other result.
            float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed);
            // For example, the 258th distinct string empties the cache before it is added.
            if (ParsedWeights.Count > 256) {
                ParsedWeights.Clear();
            }
            ParsedWeights[raw] = parsed;
            return parsed;
        }

        private static int StoredFlags(ItemDrop.ItemData item) {
            string raw;
            int flags;
            // A missing or unparsable flags record counts as no restrictions.
            if (!item.m_customData.TryGetValue(BackpackFlagsKey, out raw) || !int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out flags)) {
                return 0;
            }
            return flags;
        }

        // Stored weight of every carried bag, scaled by the content weight
        // setting; counted again only once marked dirty.

        private static float CarriedBackpackWeight() {
            if (!_backpackWeightDirty) {
                return _backpackWeight;
            }
            _backpackWeightDirty = false;
            float total = 0f;
            // The main inventory always counts; each extra page counts only when Counts says so.
            AddBackpackWeights(Items.Invoke(_owner.GetInventory()), ref total);
            for (int i = 0; i < _pages.Length; ++i) {
                if (Counts(i)) {
                    AddBackpackWeights(Items.Invoke(_pages[i]), ref total);
                }
            }
            // For example, bags storing 30 and 20 with a share of 0.8 add 40.
            _backpackWeight = total * BackpackWeightShare;

            // When the equipment page counts, the worn bag item's own raw weight, scaled by
            // WeightShare, is taken off the total.
            if (_backpackItem != null && Counts(EquipmentPage)) {
                _backpackWeight -= RawWeight(_backpackItem, _backpackItem.m_stack) * WeightShare;
            }
            return _backpackWeight;
        }

        private static void AddBackpackWeights(List<ItemDrop.ItemData> items, ref float total) {
            for (int i = 0; i < items.Count; ++i) {
                if (BackpackItem.Is(items[i])) {
                    total += StoredWeight(items[i]);
                }
            }
        }

        // Restrictions of every carried bag's contents, folded together.

        private static int CarriedBackpackFlags() {
            // Recounted on every call, with no dirty flag, and unlike the weight every page is
            // included whether or not it counts.
            int flags = 0;
            foreach (ItemDrop.ItemData item in Items.Invoke(_owner.GetInventory())) {
                if (BackpackItem.Is(item)) {
                    flags |= StoredFlags(item);
                }
            }
            foreach (Inventory page in _pages) {
                foreach (ItemDrop.ItemData item in Items.Invoke(page)) {
                    if (BackpackItem.Is(item)) {
                        flags |= StoredFlags(item);
                    }
                }
            }
            return flags;
        }

        private static bool Allowed(ItemDrop.ItemData item) {
            // Because && binds tighter than ||, any item that is not a backpack passes. A backpack
            // passes only if it is not the worn bag and BackpackInBackpack is set, and with that
            // setting missing it is refused.
            return !BackpackItem.Is(item) || item != _backpackItem && TortaTra.Config.Cfg.BackpackInBackpack != null && TortaTra.Config.Cfg.BackpackInBackpack.Value;
        }

        private static bool CanWearBackpack(ItemDrop.ItemData item) {
            // "backpack.cantwear" covers pages unavailable, equipment off or backpack off;
            // "backpack.inside" covers trying to wear a bag that sits in the worn bag's own page.
            string reason = !Available || !EquipmentOn || !BackpackOn ? "backpack.cantwear" : _backpack != null && Items.Invoke(_backpack).Contains(item) ? "backpack.inside" : null;
            if (reason == null) {
                return true;
            }
            _owner.Message(MessageHud.MessageType.Center, TortaTra.Core.Loc.T(reason));
            return false;
        }

        /// <summary>
        /// Taking a bag off needs pages available and equipment on, but not the backpack setting,
        /// so a bag can still be removed after the feature is turned off.
        /// </summary>
        private static bool CanTakeBackpackOff() {
            if (Available && EquipmentOn) {
                return true;
            }
            _owner.Message(MessageHud.MessageType.Center, TortaTra.Core.Loc.T("backpack.cantwear"));
            return false;
        }

        private static bool PutBackpackOn(ItemDrop.ItemData item) {
            // The previous occupant is read before SendToSlot, so it can be unmarked once the new
            // bag is in place.
            ItemDrop.ItemData worn = BackpackSlotItem();
            SendToSlot(item);
            // If SendToSlot did not land the item in the slot, nothing is marked and the call
            // fails.
            if (!ReferenceEquals(item, BackpackSlotItem())) {
                return false;
            }
            // The replaced bag loses its worn mark; the next SyncBackpack sees the new reference
            // and swaps the attached page.
            if (worn != null && !ReferenceEquals(worn, item)) {
                worn.m_equipped = false;
            }
            item.m_equipped = true;
            Notify(Equipment);
            PagesChanged();
            return true;
        }

        private static void TakeBackpackOff(ItemDrop.ItemData item) {
            // Null items, bags not marked as worn and non-backpacks are ignored.
            if (item == null || !item.m_equipped || !BackpackItem.Is(item)) {
                return;
            }
            // Clearing the mark is enough to detach the bag at the next sync, since BackpackInSlot
            // requires m_equipped.
            item.m_equipped = false;
            if (Equipment != null) {
                Notify(Equipment);
            }
            PagesChanged();
        }

        private static void MakeBackpackButton(UnityEngine.Transform template) {
            _backpackButton = MakeButton(template, 7, string.Empty, () => {
                // A click shows the backpack page and leaves the chest tab.
                ChangePage(BackpackPage);
                _chestTab = false;
            });
            _backpackIcon = ChestIcon(_backpackButton.transform);
            _backpackIcon.name = "EW_BackpackIcon";
        }

        // Hidden while no backpack is worn.

        private static int ArrangeBackpackButton(int row, bool hidden) {
            // Returns the number of rail rows used, 1 when the button is shown and 0 otherwise, so
            // the caller can place the next button.
            if (_backpackButton == null) {
                return 0;
            }
            bool have = WornBackpack != null;
            if (_backpackButton.gameObject.activeSelf != have) {
                _backpackButton.gameObject.SetActive(have);
            }
            if (!have) {
                return 0;
            }
            // Rows stack downwards from the top, one RailButtonSize each.
            _backpackButton.transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -row * RailButtonSize);
            // The button stays clickable while the pages are hidden, and otherwise only when
            // another page is shown.
            _backpackButton.interactable = hidden || _page != BackpackPage;
            Sprite icon = _backpackItem != null ? _backpackItem.GetIcon() : null;
            // The sprite and label are touched only when the icon changes; without an icon the
            // button shows a short text label instead.
            if (_backpackIcon != null && _backpackIcon.sprite != icon) {
                _backpackIcon.sprite = icon;
                _backpackIcon.enabled = icon != null;
                TMP_Text label = _backpackButton.GetComponentInChildren<TMP_Text>(true);
                if (label != null) {
                    label.text = icon == null ? TortaTra.Core.Loc.T("backpack.short") : string.Empty;
                }
            }
            return 1;
        }

        private static string BackpackTitle() {
            int level = _backpackItem != null ? Level(_backpackItem) : 0;
            // The title is rebuilt only when the bag's level or the language version changes, with
            // "{0}" replaced by the level.
            if (_backpackTitle == null || _backpackTitleLevel != level || _backpackTitleLanguage != TortaTra.Core.Loc.Version) {
                _backpackTitle = TortaTra.Core.Loc.T("backpack.title").Replace("{0}", level.ToString(System.Globalization.CultureInfo.InvariantCulture));
                _backpackTitleLevel = level;
                _backpackTitleLanguage = TortaTra.Core.Loc.Version;
            }
            return _backpackTitle;
        }

        // Turning the backpack off frees its slot, and the bag is put into the
        // main inventory rather than left stranded. Restoring the setting does
        // not put it back on.

        private static void EmptyBackpackSlot(Inventory main, ref int moved, ref int left) {
            bool on = BackpackOn;
            // Acts only on the change from on to off, tracked by _backpackWasOn, and only while
            // equipment is on, since the slot sits on the equipment page.
            if (_backpackWasOn && !on && EquipmentOn) {
                ItemDrop.ItemData worn = BackpackSlotItem();
                if (worn != null) {
                    // The worn mark is cleared whether or not the bag can be moved, so it is no
                    // longer worn either way.
                    worn.m_equipped = false;
                    Vector2i spot = FreeSlot(main, true);
                    // With no free slot in the main inventory, the bag stays in its slot and is
                    // counted in left.
                    if (spot.x < 0) {
                        ++left;
                    } else {
                        // The item is moved directly between the two item lists, then Changed is
                        // called for the equipment page.
                        Items.Invoke(Equipment).Remove(worn);
                        worn.m_gridPos = spot;
                        Items.Invoke(main).Add(worn);
                        Changed(Equipment, false, false);
                        ++moved;
                    }
                }
            }
            _backpackWasOn = on;
        }

        private static void RemoveRejectedBackpack(ItemDrop.ItemData item) {
            // The item is removed from the main inventory, each extra page and the bag page; each
            // inventory is notified only if it held the item.
            RemoveRejectedBackpack(_owner.GetInventory(), item);
            if (_pages != null) {
                foreach (Inventory page in _pages) {
                    if (page != null) {
                        RemoveRejectedBackpack(page, item);
                    }
                }
            }
            if (_backpack != null) {
                RemoveRejectedBackpack(_backpack, item);
            }
        }

        private static void RemoveRejectedBackpack(Inventory inventory, ItemDrop.ItemData item) {
            if (Items.Invoke(inventory).Remove(item)) {
                Notify(inventory);
            }
        }

        private static bool PhysicallyCarried(ItemDrop.ItemData item) {
            if (item == null || _owner == null) {
                return false;
            }
            // Only the main inventory and the extra pages count; an item inside the worn bag's
            // page is not physically carried.
            if (Items.Invoke(_owner.GetInventory()).Contains(item)) {
                return true;
            }
            if (_pages != null) {
                foreach (Inventory page in _pages) {
                    if (page != null && Items.Invoke(page).Contains(item)) {
                        return true;
                    }
                }
            }
            return false;
        }

        private static int CountCarriedBackpacks(BackpackReceipt receipt, out bool sameItem) {
            // sameItem ends up true if the receipt's own object is among the matches.
            sameItem = false;
            int count = CountBackpacks(_owner.GetInventory(), receipt, ref sameItem);
            if (_pages != null) {
                foreach (Inventory page in _pages) {
                    if (page != null) {
                        count += CountBackpacks(page, receipt, ref sameItem);
                    }
                }
            }
            // The worn bag's page is counted only when the worn bag itself sits in the main
            // inventory or an extra page.
            if (_backpack != null && PhysicallyCarried(_backpackItem)) {
                count += CountBackpacks(_backpack, receipt, ref sameItem);
            }
            return count;
        }

        private static int CountBackpacks(Inventory inventory, BackpackReceipt receipt, ref bool sameItem) {
            int count = 0;
            foreach (ItemDrop.ItemData item in Items.Invoke(inventory)) {
                // Empty stacks and non-backpacks are skipped.
                if (item.m_stack <= 0 || !BackpackItem.Is(item)) {
                    continue;
                }
                string key;
                // A bag with no stored contents gets a null key and matches only a receipt whose
                // Contents is null.
                item.m_customData.TryGetValue(BackpackKey, out key);
                // A backpack counts as the receipt's when quality, variant,
                // world level and contents match, not only by reference.
                if (item.m_quality == receipt.Item.m_quality && item.m_variant == receipt.Item.m_variant && item.m_worldLevel == receipt.Item.m_worldLevel && key == receipt.Contents) {
                    if (ReferenceEquals(item, receipt.Item)) {
                        sameItem = true;
                    }
                    ++count;
                }
            }
            return count;
        }

        private static int CollapseSlots {
            // One rail slot while the fold button setting is on, none otherwise.
            get { return TortaTra.Config.Cfg.FoldButton.Value ? 1 : 0; }
        }

        private static void ArrangeCollapseButton(InventoryGui gui) {
            // Without a rail, the fold button references are dropped rather than kept pointing at
            // an old rail.
            if (_rail == null) {
                ClearCollapseUiReferences();
                return;
            }
            EnsureCollapseButton(gui);
            HookRailButtons();
            bool show = TortaTra.Config.Cfg.FoldButton.Value;
            if (_collapseButton != null && _collapseButton.gameObject.activeSelf != show) {
                _collapseButton.gameObject.SetActive(show);
            }
            if (_collapseLabel != null) {
                // "+" while folded and "−" while open; the text is written only when it changes.
                string text = _collapsed ? "+" : "−";
                if (_collapseLabel.text != text) {
                    _collapseLabel.text = text;
                }
            }
        }

        // The fold button is a copy of the first tab, pinned to the rail's
        // top left corner.

        private static void EnsureCollapseButton(InventoryGui gui) {
            // The button is rebuilt whenever the rail is a different object, or when the button
            // reference has been lost.
            if (_collapseRail == _rail && _collapseButton != null) {
                return;
            }
            _collapseRail = _rail;
            // The old references are cleared before the template check, so a rail without tabs
            // leaves no stale button.
            _collapseButton = null;
            _collapseLabel = null;
            Button template = _tabs != null && _tabs.Length != 0 ? _tabs[0] : null;
            if (template == null) {
                return;
            }
            GameObject copy = Object.Instantiate(template.gameObject, _rail);
            copy.name = "EW_ExtraCollapse";
            copy.SetActive(true);
            RectTransform rect = (RectTransform)copy.transform;
            // Pivot and both anchors at (0, 1) pin the button to the rail's top left corner at
            // zero offset.
            Vector2 corner = new Vector2(0f, 1f);
            rect.pivot = corner;
            rect.anchorMin = corner;
            rect.anchorMax = corner;
            rect.sizeDelta = new Vector2(ButtonSize, ButtonSize);
            rect.anchoredPosition = Vector2.zero;
            _collapseButton = copy.GetComponent<Button>();
            if (_collapseButton != null) {
                _collapseButton.interactable = true;
                // Listeners added at runtime are cleared before the toggle is attached.
                _collapseButton.onClick.RemoveAllListeners();
                _collapseButton.onClick.AddListener(() => ToggleCollapsed(gui));
            }
            _collapseLabel = copy.GetComponentInChildren<TMP_Text>(true);
            CaltabexUiSkin.DressCopy(copy, template.gameObject);
            if (_collapseLabel != null) {
                _collapseLabel.text = _collapsed ? "+" : "−";
                // Auto-sizing with a 12 point floor lets the symbol fit the 44 unit square.
                _collapseLabel.enableAutoSizing = true;
                _collapseLabel.fontSizeMin = 12f;
            }
        }
    }
}
