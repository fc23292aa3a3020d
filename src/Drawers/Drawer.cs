/*
 * Turns a built piece into a single-item store whose designated prefab name and count live as two
 * keys on the piece's networked ZDO, so every client reads the same contents. Deposit, Withdraw
 * and Release are the only methods that write those keys, and each claims ownership of the network
 * view through Claim first. The player paths Interact and UseItem, the stack-moving helpers GiveTo
 * and DepositAll, and outside callers all go through those three. Awake registers the drawer in
 * DrawerIndex and hooks destruction so the stored count spills as item stacks. Tick and Refresh
 * redraw the DrawerFace only when the shown name or count changes.
 */
using System;
using System.Collections.Generic;
using TortaTra.Config;
using TortaTra.Core;
using UnityEngine;

namespace TortaTra.Drawers
{
    /// <summary>
    /// The designation is set by the first successful Deposit and is cleared only by Release on an
    /// empty drawer.
    /// </summary>
    public class Drawer : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// ZDO key for the designated prefab name; an empty string means no designation, which
        /// ReadItemName turns into null.
        /// </summary>
        private const string KeyItem = "ew_drawer_item";
        /// <summary>
        /// ZDO key for the stored count, read with a default of 0, so a fresh drawer counts as
        /// empty.
        /// </summary>
        private const string KeyCount = "ew_drawer_count";

        private ZNetView _nview;
        private Piece _piece;
        private DrawerFace _face;
        /// <summary>
        /// _shownItem and _shownCount remember what the face last drew; _shownCount starts at -1,
        /// so the first unforced Refresh draws even for an unassigned drawer whose count is 0.
        /// </summary>
        private string _shownItem;
        private int _shownCount = -1;
        /// <summary>
        /// Earliest Time.time for the next unforced refresh; Tick moves it forward by half a
        /// second.
        /// </summary>
        private float _nextVisual;

        /// <summary>
        /// A missing config entry gives 10000; otherwise the value is clamped, so a configured 3000
        /// becomes 5000 and 250000 becomes 100000. It is read live, so a lowered setting can leave
        /// a drawer holding more than Capacity, and FreeSpace then stays at 0.
        /// </summary>
        public static int Capacity => Cfg.DrawerCapacity == null
            ? 10000 : Mathf.Clamp(Cfg.DrawerCapacity.Value, 5000, 100000);

        /// <summary>
        /// Returns null both for a missing ZDO and for the empty-string sentinel, so callers only
        /// test for null.
        /// </summary>
        private static string ReadItemName(ZDO zdo)
        {
            if (zdo == null) return null;
            string v = zdo.GetString(KeyItem, string.Empty);
            return string.IsNullOrEmpty(v) ? null : v;
        }

        /// <summary>The designated item, if any. Public so other systems can see it.</summary>
        public string ItemName => ReadItemName(Zdo());

        /// <summary>
        /// Read from the ZDO on every access, 0 when the view is invalid; nothing is cached on the
        /// component.
        /// </summary>
        public int Count
        {
            get { ZDO z = Zdo(); return z == null ? 0 : z.GetInt(KeyCount, 0); }
        }

        public int FreeSpace => Mathf.Max(0, Capacity - Count);

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            // Registration lets DrawerIndex tick and search this drawer; OnDestroy removes it
            // again.
            DrawerIndex.Add(this);

            // Destroying a drawer must never lose what it holds. The contents live on the piece's own
            // ZDO, so when the ZNetView dies with the piece the stored count dies with it, silently.
            WearNTear wnt = GetComponent<WearNTear>();
            if (wnt != null) wnt.m_onDestroyed += DropContents;
        }

        private void OnDestroy() { DrawerIndex.Remove(this); }

        /// <summary>
        /// Spills the stored items as world drops, in stacks of the item's max stack size. Only the
        /// ZDO owner acts, so only one client spills the contents. Example: 250 items with a max
        /// stack of 100 drop as 100, 100 and 50 near the drawer.
        /// </summary>
        private void DropContents()
        {
            ZDO zdo = Zdo();
            if (zdo == null || !_nview.IsOwner()) return;

            string name = ReadItemName(zdo);
            int count = zdo.GetInt(KeyCount, 0);
            // Nothing is spilled when the drawer is unassigned or empty; the designation itself is
            // left untouched.
            if (name == null || count <= 0) return;

            ItemDrop drop = DropFor(name);
            // When the prefab no longer resolves, the count stays on the ZDO and only a warning is
            // logged.
            if (drop == null)
            {
                Log.Warning("Drawer held " + count + " " + name + " but the item is unknown, so " +
                            "nothing could be dropped.");
                return;
            }

            // Clear first, so we only spill the contents and never a second time.
            zdo.Set(KeyCount, 0);

            // Max(1, …) keeps a zero stack size from stalling the loop, since remaining would
            // never shrink.
            int stackSize = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            int remaining = count;
            while (remaining > 0)
            {
                int n = Mathf.Min(stackSize, remaining);
                remaining -= n;

                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_stack = n;
                item.m_dropPrefab = drop.gameObject;
                item.m_worldLevel = (byte)Game.m_worldLevel;

                // Each stack gets its own spot, 0.6 m up and jittered within a 0.4 m sphere, plus
                // a random yaw, so drops do not land exactly on one another.
                Vector3 pos = transform.position + Vector3.up * 0.6f +
                              UnityEngine.Random.insideUnitSphere * 0.4f;
                ItemDrop.DropItem(item, n, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
            }
            Log.Info("Drawer destroyed: dropped " + count + " " + name + ".");
        }

        /// <summary>
        /// Null whenever the view is missing or no longer valid; every reader treats null as an
        /// empty, unassigned drawer.
        /// </summary>
        private ZDO Zdo() => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;

        /// <summary>Take up to <paramref name="amount"/> of an item. Returns how much was taken.</summary>
        public int Deposit(string prefabName, int amount)
        {
            // Empty names, non-positive amounts and items DrawerItems refuses are turned away
            // before ownership is claimed.
            if (string.IsNullOrEmpty(prefabName) || amount <= 0) return 0;
            if (!DrawerItems.CanStore(prefabName)) return 0;
            if (!Claim()) return 0;

            ZDO zdo = Zdo();
            if (zdo == null) return 0;

            string held = ReadItemName(zdo);
            // A designated drawer accepts only its own prefab; an unassigned one accepts whatever
            // name comes first.
            if (held != null && held != prefabName) return 0;

            int stored = zdo.GetInt(KeyCount, 0);
            // Takes only what fits: with Capacity 10000 and 9950 stored, a request for 200 takes
            // 50, and a drawer at or over Capacity takes 0.
            int take = Mathf.Min(amount, Mathf.Max(0, Capacity - stored));
            if (take <= 0) return 0;

            // The designation is written only with the first deposit, which makes Deposit the one
            // way a drawer becomes assigned.
            if (held == null) zdo.Set(KeyItem, prefabName);
            zdo.Set(KeyCount, stored + take);
            return take;
        }

        /// <summary>Give out up to <paramref name="amount"/>. Withdrawing everything does NOT clear the
        /// designation; use <see cref="Release"/> for that, so a player can refill the same drawer.</summary>
        public int Withdraw(int amount)
        {
            if (amount <= 0) return 0;
            ZDO zdo = Zdo();
            // The designation is checked before claiming, so a withdrawal from an unassigned
            // drawer never takes ownership.
            if (zdo == null || ReadItemName(zdo) == null) return 0;
            if (!Claim()) return 0;

            // Re-read after Claim so the write goes to the ZDO as it stands once ownership is
            // settled.
            zdo = Zdo();
            if (zdo == null) return 0;

            int stored = zdo.GetInt(KeyCount, 0);
            // Gives at most what is stored: asking for 100 with 30 stored gives 30 and leaves 0,
            // with the designation kept.
            int give = Mathf.Min(amount, stored);
            if (give <= 0) return 0;

            zdo.Set(KeyCount, stored - give);
            return give;
        }

        /// <summary>Forget the designation. Only allowed when empty, which keeps it predictable.</summary>
        public bool Release()
        {
            ZDO zdo = Zdo();
            // Refuses while anything is stored, so a count can never remain under no item name.
            if (zdo == null || zdo.GetInt(KeyCount, 0) > 0) return false;
            if (!Claim()) return false;
            zdo = Zdo();
            if (zdo == null) return false;
            // Writes the empty-string sentinel that ReadItemName reports as unassigned.
            zdo.Set(KeyItem, string.Empty);
            return true;
        }

        /// <summary>
        /// Returns true only when this client owns the view afterwards. A non-owner requests
        /// ownership and then reports IsOwner, so callers stop instead of writing to a ZDO they do
        /// not own.
        /// </summary>
        internal bool Claim()
        {
            if (_nview == null || !_nview.IsValid()) return false;
            if (_nview.IsOwner()) return true;
            _nview.ClaimOwnership();
            return _nview.IsOwner();
        }

        // --- Player interaction -------------------------------------------------

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the interact key, or a user that is not a Player, does nothing.
            if (hold || !(user is Player player)) return false;

            // Not usable behind someone else's ward.
            if (!PrivateArea.CheckAccess(transform.position)) return true;

            string name = ItemName;
            if (name == null)
            {
                // Storing something new is done with Use; Interact never assigns, so there is no
                // way to bind half a stack to a drawer by accident.
                player.Message(MessageHud.MessageType.Center, Loc.T("drawer.unassigned"));
                return false;
            }

            // Modifier state picks the action. Take-one on an empty drawer releases it, and
            // store-all pulls matching stacks from everything the player carries. Otherwise a
            // plain use hands out one full stack, while take-one hands out a single item.
            bool takeOne = Held(TakeOneKey);
            KeyCode storeAllKey = StoreAllKey;
            // The game's alternate interact also counts as store-all while that key is left Shift.
            bool storeAll = Held(storeAllKey) || (alt && storeAllKey == KeyCode.LeftShift);

            ItemDrop drop = DropFor(name);
            if (drop == null) return false;

            // This is checked before store-all, so holding both modifiers on an empty drawer
            // releases it rather than storing.
            if (takeOne && Count <= 0)
            {
                bool released = Release();
                player.Message(MessageHud.MessageType.Center, Loc.T("drawer.released"));
                // A forced refresh redraws the face at once, whatever the local player's distance.
                Refresh(true);
                return released;
            }

            if (storeAll)
            {
                int moved = DepositAll(player, name);
                player.Message(MessageHud.MessageType.Center,
                    moved > 0 ? Loc.T("drawer.stored") + " " + moved : Loc.T("drawer.nothing"));
                Refresh(true);
                return moved > 0;
            }

            // An empty but still designated drawer only names its item, using the localized item
            // name.
            if (Count <= 0)
            {
                string label = Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
                player.Message(MessageHud.MessageType.Center, Loc.T("drawer.empty").Replace("{0}", label));
                return false;
            }

            // A plain use asks for one max-size stack, e.g. 50 for an item that stacks to 50;
            // GiveTo then caps the request at the count.
            int stack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            int given = GiveTo(player, drop, takeOne ? 1 : stack);
            if (given <= 0)
            {
                player.Message(MessageHud.MessageType.Center, "$inventory_full");
                return false;
            }

            player.Message(MessageHud.MessageType.TopLeft,
                Localization.instance.Localize(drop.m_itemData.m_shared.m_name) + " x" + given);
            Refresh(true);
            return true;
        }

        /// <summary>
        /// Resolves a prefab name to its ItemDrop through ObjectDB; null when the database is not
        /// loaded or the name is unknown.
        /// </summary>
        private static ItemDrop DropFor(string prefabName)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        }

        /// <summary>
        /// Moves up to wanted items to the player, one stack at a time. Each chunk is first checked
        /// with CanAddItem on a probe copy, then withdrawn from the ZDO, then handed to
        /// UI.ExtraInventory.Receive. Because the space check comes first, items do not leave the
        /// drawer with nowhere to go, and any part left in the probe is deposited back. Returns the
        /// number actually delivered.
        /// </summary>
        private int GiveTo(Player player, ItemDrop drop, int wanted)
        {
            Inventory inventory = player.GetInventory();
            // Prefab name used to put refused items back through Deposit.
            string prefab = Prefab.NameOf(drop.gameObject);
            int stackSize = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);

            int moved = 0;
            // Capped at the current count, so the loop never asks for more than is stored.
            wanted = Mathf.Min(wanted, Count);
            while (moved < wanted)
            {
                int n = Mathf.Min(stackSize, wanted - moved);
                ItemDrop.ItemData probe = drop.m_itemData.Clone();
                probe.m_stack = n;
                probe.m_dropPrefab = drop.gameObject;
                probe.m_worldLevel = (byte)Game.m_worldLevel;
                if (!inventory.CanAddItem(probe, -1)) break;

                int taken = Withdraw(n);
                // Withdraw can return 0, for example when ownership cannot be claimed, and that
                // ends the loop.
                if (taken <= 0) break;

                // The probe now carries what was actually withdrawn, which can be less than n.
                probe.m_stack = taken;
                if (!UI.ExtraInventory.Receive(player, probe))
                {
                    // Return whatever was refused and stop.
                    int leftover = Mathf.Clamp(probe.m_stack, 0, taken);
                    // The clamp keeps the returned amount within what this chunk withdrew.
                    if (leftover > 0) Deposit(prefab, leftover);
                    // Only the accepted part counts: taking 50 with 20 refused moves 30 and puts
                    // 20 back.
                    moved += taken - leftover;
                    break;
                }
                moved += taken;
            }
            return moved;
        }

        /// <summary>
        /// Assigns an unassigned drawer when an item is used on it: the stack's prefab becomes the
        /// designation through Deposit. Only the amount the drawer took is removed from the
        /// inventory. An already designated drawer ignores this, which leaves store-all as the way
        /// to add more.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (!(user is Player player) || item == null || item.m_shared == null) return false;
            if (!PrivateArea.CheckAccess(transform.position)) return false;
            if (ItemName != null) return false;   // already designated

            string name = Prefab.NameOf(item);
            if (string.IsNullOrEmpty(name)) return false;
            // Checked here on the stack's shared data; Deposit checks again by prefab name.
            if (!DrawerItems.CanStore(item))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("drawer.rejected"));
                return false;
            }

            int stored = Deposit(name, item.m_stack);
            if (stored <= 0)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("drawer.full"));
                return false;
            }

            // Removal comes after the deposit and uses the stored amount, so a partial fit leaves
            // the rest in the player's stack.
            player.GetInventory().RemoveItem(item, stored);
            player.Message(MessageHud.MessageType.Center,
                Loc.T("drawer.assigned") + " " + Localization.instance.Localize(item.m_shared.m_name));
            Refresh(true);
            return true;
        }

        /// <summary>Move the player's matching stacks into the drawer, including the extra carried
        /// inventories and the backpack.</summary>
        private int DepositAll(Player player, string prefabName)
        {
            // The main inventory goes first, then each carried extra inventory, then the backpack;
            // a null inventory adds 0.
            int total = DepositFrom(player.GetInventory(), prefabName);
            foreach (Inventory carried in UI.ExtraInventory.Carried())
                total += DepositFrom(carried, prefabName);
            total += DepositFrom(UI.ExtraInventory.Backpack, prefabName);
            return total;
        }

        /// <summary>
        /// Deposits each unequipped stack of the prefab and stops at the first stack the drawer
        /// refuses, such as when it is full.
        /// </summary>
        private int DepositFrom(Inventory inventory, string prefabName)
        {
            if (inventory == null) return 0;
            // Walked backwards, because removing a whole stack shrinks the list.
            var items = inventory.GetAllItems();
            int moved = 0;
            for (int i = items.Count - 1; i >= 0; i--)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null || item.m_shared == null) continue;
                if (Prefab.NameOf(item) != prefabName) continue;
                // Equipped items stay with the player.
                if (item.m_equipped) continue;

                int stored = Deposit(prefabName, item.m_stack);
                // Stops at the first refusal instead of trying the remaining stacks.
                if (stored <= 0) break;
                // Only the accepted amount is removed, so a stack that only partly fits keeps its
                // remainder.
                inventory.RemoveItem(item, stored);
                moved += stored;
            }
            return moved;
        }

        // --- Hoverable ----------------------------------------------------------

        private const string Break = "\n";

        /// <summary>Keys live in config, so the on-screen prompt names what is actually bound rather
        /// than hard-coding a default that may have been changed.</summary>
        internal static KeyCode TakeOneKey => DrawerKey(Cfg.DrawerTakeOneKey, KeyCode.LeftControl);
        /// <summary>
        /// Left Shift by default, the same key Interact also matches with the alternate interact.
        /// </summary>
        internal static KeyCode StoreAllKey => DrawerKey(Cfg.DrawerStoreAllKey, KeyCode.LeftShift);

        /// <summary>
        /// Uses the fallback when the entry is missing or its key is not listed in Cfg.DrawerKeys,
        /// so prompts and input checks only ever use a listed key.
        /// </summary>
        private static KeyCode DrawerKey(BepInEx.Configuration.ConfigEntry<KeyCode> entry, KeyCode fallback)
        {
            return entry == null || Array.IndexOf(Cfg.DrawerKeys, entry.Value) < 0 ? fallback : entry.Value;
        }

        /// <summary>Held, counting either side of a modifier key.</summary>
        private static bool Held(KeyCode key)
        {
            // Only the left-side codes also match their right-side twins; any other bound key must
            // be pressed exactly.
            switch (key)
            {
                case KeyCode.LeftAlt:     return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
                case KeyCode.LeftShift:   return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                case KeyCode.LeftControl: return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
                default:                  return Input.GetKey(key);
            }
        }

        /// <summary>
        /// Builds a "[key + Use]" prompt; the key label is looked up as "drawerkey." plus the
        /// KeyCode name, and $KEY_Use is resolved by the later Localize call.
        /// </summary>
        private static string WithUse(KeyCode key)
        {
            return "[<color=yellow><b>" + Loc.T("drawerkey." + key) + "</b></color> + <color=yellow><b>" +
                   "$KEY_Use" + "</b></color>] ";
        }

        /// <summary>
        /// Uses the piece's own name when a Piece is present, otherwise a localized fallback.
        /// </summary>
        public string GetHoverName() => _piece == null ? Loc.T("drawer.name") : _piece.m_name;

        /// <summary>
        /// Fetches the ZDO once and reads it directly. An unassigned drawer only prompts to store
        /// something. A designated one shows the item and "count / Capacity", then take and
        /// take-one when stocked or release when empty, and always store-all.
        /// </summary>
        public string GetHoverText()
        {
            ZDO zdo = Zdo();
            string name = ReadItemName(zdo);
            int count = zdo != null ? zdo.GetInt(KeyCount, 0) : 0;

            if (name == null)
                return Localization.instance.Localize(Loc.T("drawer.unassigned") + Break + Loc.T("drawer.store"));

            ItemDrop drop = DropFor(name);
            // Falls back to the raw prefab name when the item is unknown.
            string label = drop != null ? drop.m_itemData.m_shared.m_name : name;

            string text = label + Break + count + " / " + Capacity;
            text += count > 0
                ? Break + "[<color=yellow><b>" + "$KEY_Use" + "</b></color>] " + Loc.T("drawer.take") +
                  Break + WithUse(TakeOneKey) + Loc.T("drawer.takeone")
                : Break + WithUse(TakeOneKey) + Loc.T("drawer.release");
            text += Break + WithUse(StoreAllKey) + Loc.T("drawer.storeall");
            return Localization.instance.Localize(text);
        }

        public float GetHoverOffset() => 0f;

        // --- Visual -------------------------------------------------------------

        /// <summary>Periodic refresh of the face, at most twice a second.</summary>
        internal void Tick()
        {
            // However often Tick is called, an unforced Refresh runs at most once per 0.5 s.
            if (Time.time < _nextVisual) return;
            _nextVisual = Time.time + 0.5f;
            Refresh(false);
        }

        private void Refresh(bool force)
        {
            // Faces are only drawn on clients that have a local player.
            Player local = Player.m_localPlayer;
            if (local == null) return;

            // 900 is 30 squared, so unforced refreshes skip drawers more than 30 m from the local
            // player.
            if (!force && (local.transform.position - transform.position).sqrMagnitude > 900f) return;

            ZDO zdo = Zdo();
            string name = ReadItemName(zdo);
            int count = zdo != null ? zdo.GetInt(KeyCount, 0) : 0;

            // Only redraw when what is shown has changed.
            if (!force && name == _shownItem && count == _shownCount) return;
            // The cache is updated before drawing, so a face that fails to attach is not retried
            // on later ticks until the contents change.
            _shownItem = name;
            _shownCount = count;

            // The face is created on the first draw; Attach returns null for a headless run or a
            // piece without a DrawerFaceSpec, and then nothing is drawn.
            if (_face == null) _face = DrawerFace.Attach(gameObject);
            if (_face != null) _face.Show(name, count);
        }
    }
}
