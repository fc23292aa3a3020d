using HarmonyLib;
using UnityEngine;

namespace TortaTra.Feeding;

/// Gives the piece its job: it keeps only animal food in, and a hungry animal with nothing else to eat
/// goes to it.
internal sealed class FeedingTrough : MonoBehaviour
{
    public const string FoodName = "BV_TroughFood";
    private const string EatRpc = "BV_TroughEat";
    private ZNetView _view;
    private Container _container;
    private Inventory _inventory;
    private GameObject _food;
    private Collider _hull;

    /// All spawned troughs, so a creature looks for them only when at least one is near.
    private static readonly System.Collections.Generic.List<FeedingTrough> All = new();

    /// The troughs' inventories, to tell them apart from all other containers.
    private static readonly System.Collections.Generic.HashSet<Inventory> Inventories = new();

    /// <summary>
    /// Names of every item some creature prefab eats, rebuilt at most once every ReadEatenEvery
    /// seconds of unscaled time.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> Eaten = new();
    /// <summary>
    /// Starts at negative infinity so the first Edible call always reads the prefabs.
    /// </summary>
    private static float _eatenRead = float.NegativeInfinity;
    /// <summary>
    /// Starts at -1 so the first read always logs, even when no food is found.
    /// </summary>
    private static int _eatenCount = -1;

    /// The chosen trough and food of each creature, for MonsterAI.UpdateConsumeItem; cleared once
    /// the food is eaten or is not there any more.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<MonsterAI, Hunt> Hunts = new();

    /// <summary>
    /// Per-creature search state; the Timer counts up to the creature's consume search interval
    /// before a new trough is chosen.
    /// </summary>
    private sealed class Hunt
    {
        public float Timer;
        public FeedingTrough Trough;
        public string Item;
        /// <summary>
        /// Edge is the hull point the animal faces, and Spot is the point BesideDistance outside it
        /// where it stands.
        /// </summary>
        public Vector3 Edge;
        public Vector3 Spot;
    }

    private const float ReadEatenEvery = 2f;
    private const float BesideDistance = 0.5f; // outside the hull — the trough's collider would push the animal off

    /// <summary>
    /// BaseAI's MoveTo, LookAt and HavePath are reached through delegates built once here; a change
    /// to their signatures in the game makes these lookups fail when the class is first used.
    /// </summary>
    private static readonly MoveToCall MoveTo = AccessTools.MethodDelegate<MoveToCall>(
        AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }));
    private static readonly LookAtCall LookAt = AccessTools.MethodDelegate<LookAtCall>(
        AccessTools.Method(typeof(BaseAI), "LookAt", new[] { typeof(Vector3) }));
    private static readonly HavePathCall HavePath = AccessTools.MethodDelegate<HavePathCall>(
        AccessTools.Method(typeof(BaseAI), "HavePath", new[] { typeof(Vector3) }));
    private static readonly AccessTools.FieldRef<BaseAI, ZSyncAnimation> Animator =
        AccessTools.FieldRefAccess<BaseAI, ZSyncAnimation>("m_animator");

    private delegate bool HavePathCall(BaseAI ai, Vector3 target);
    private delegate void LookAtCall(BaseAI ai, Vector3 point);
    private delegate bool MoveToCall(BaseAI ai, float dt, Vector3 point, float dist, bool run);

    private void Awake()
    {
        _view = GetComponent<ZNetView>();
        _container = GetComponent<Container>();
        Transform food = transform.Find(FoodName);
        _food = food != null ? food.gameObject : null;
        _hull = GetComponentInChildren<Collider>();
    }

    private void Start()
    {
        // Without a valid network view or container the trough cannot hold or serve food, so it is
        // never listed in All and animals ignore it.
        if (_view == null || !_view.IsValid() || _container == null)
        {
            ShowFood(false);
            return;
        }

        // Registered on every client, but only the owner acts on the call, so one item is removed
        // per meal however many clients send it.
        _view.Register<string>(EatRpc, RpcEat);
        _inventory = _container.GetInventory();
        if (_inventory != null)
        {
            // Recorded so the inventory patches can tell this container apart from every other
            // container.
            Inventories.Add(_inventory);
            _inventory.m_onChanged += UpdateFood;
        }

        // Added only after a successful setup, so OnDestroy removing it unconditionally is
        // harmless.
        All.Add(this);
        UpdateFood();
    }

    private void OnDestroy()
    {
        All.Remove(this);
        if (_inventory != null)
        {
            Inventories.Remove(_inventory);
            _inventory.m_onChanged -= UpdateFood;
        }
    }

    private void UpdateFood()
    {
        ShowFood(_inventory != null && _inventory.NrOfItems() > 0);
    }

    private void ShowFood(bool show)
    {
        if (_food != null && _food.activeSelf != show)
        {
            _food.SetActive(show);
        }
    }

    /// Owner side: takes one unit of the named food out.
    private void RpcEat(long sender, string name)
    {
        // Only the owner changes the inventory; other peers get the change through the synced
        // container.
        if (_view == null || !_view.IsOwner() || _inventory == null)
        {
            return;
        }

        foreach (ItemDrop.ItemData item in _inventory.GetAllItems())
        {
            if (item.m_shared.m_name != name)
            {
                continue;
            }

            // Takes one unit from the first stack whose name matches, then stops.
            _inventory.RemoveItem(item, 1);
            return;
        }
    }

    private ItemDrop.ItemData FoodFor(MonsterAI ai)
    {
        if (_inventory == null)
        {
            return null;
        }

        foreach (ItemDrop.ItemData item in _inventory.GetAllItems())
        {
            if (Eats(ai, item))
            {
                return item;
            }
        }

        return null;
    }

    // --- The trough's inventory keeps only animal food. ------------------------

    /// More than one trough can be near; the readers check whose inventory was hit.
    public static bool IsTrough(Inventory inventory) => Inventories.Count > 0 && inventory != null && Inventories.Contains(inventory);

    /// What the trough takes: every item a creature among the scene's prefabs eats, so the mods that
    /// add an animal add its foods too.
    public static bool Edible(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null)
        {
            return false;
        }

        // Rebuilding on every call would walk all prefabs for each item checked; two seconds also
        // picks up creatures that other mods register later.
        if (Time.unscaledTime - _eatenRead > ReadEatenEvery)
        {
            // Nothing to read before the scene is loaded.
            if (ZNetScene.instance == null)
            {
                // Returns false without stamping the read time, so the prefabs are read as soon as
                // the scene exists.
                return false;
            }

            _eatenRead = Time.unscaledTime;
            Eaten.Clear();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                MonsterAI ai = prefab != null ? prefab.GetComponent<MonsterAI>() : null;
                if (ai == null || ai.m_consumeItems == null)
                {
                    continue;
                }

                foreach (ItemDrop food in ai.m_consumeItems)
                {
                    if (food != null)
                    {
                        Eaten.Add(food.m_itemData.m_shared.m_name);
                    }
                }
            }
            // Logs only when the count changes, not on every rebuild.
            if (Eaten.Count != _eatenCount)
            {
                _eatenCount = Eaten.Count;
                Core.Log.Info($"Feeding trough takes {Eaten.Count} kinds of animal food.");
            }
        }

        return Eaten.Contains(item.m_shared.m_name);
    }

    /// What a creature eats: its consume items, matched by name.
    private static bool Eats(MonsterAI ai, ItemDrop.ItemData item) => Food(ai, item) != null;

    /// <summary>
    /// Matches by shared name rather than by reference, because item data in an inventory is not
    /// the prefab's own.
    /// </summary>
    private static ItemDrop Food(MonsterAI ai, ItemDrop.ItemData item)
    {
        foreach (ItemDrop food in ai.m_consumeItems)
        {
            if (food != null && food.m_itemData.m_shared.m_name == item.m_shared.m_name)
            {
                return food;
            }
        }

        return null;
    }

    private static void Say(string key)
    {
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Core.Loc.T(key));
    }

    // --- Eating: an animal with nothing it can eat goes to a trough. ------------

    private static bool TroughNear(Vector3 from, float range)
    {
        // Squared distances avoid a square root for every trough on every AI tick.
        float sqr = range * range;
        for (int i = 0; i < All.Count; i++)
        {
            FeedingTrough trough = All[i];
            if (trough != null && (trough.transform.position - from).sqrMagnitude <= sqr)
            {
                return true;
            }
        }

        return false;
    }

    private static FeedingTrough Nearest(MonsterAI ai, Hunt hunt)
    {
        // Cleared first so a search that finds nothing leaves no stale item behind.
        hunt.Item = null;
        FeedingTrough best = null;
        float bestDistance = float.MaxValue;
        Vector3 from = ai.transform.position;
        foreach (FeedingTrough trough in All)
        {
            if (trough == null)
            {
                continue;
            }

            float distance = Vector3.Distance(from, trough.transform.position);
            // A trough is skipped unless it is strictly closer than the best one found, so the
            // cost of a path check is paid only for better candidates.
            if (distance > ai.m_consumeSearchRange || distance >= bestDistance)
            {
                continue; // out of search range, or no closer
            }

            ItemDrop.ItemData food = trough.FoodFor(ai);
            if (food == null)
            {
                continue;
            }

            // Stand just outside the hull, facing its nearest edge.
            trough.Beside(from, out Vector3 edge, out Vector3 spot);
            // A trough across a wall is not reachable on foot, so it is not wandered towards.
            if (!HavePath(ai, spot))
            {
                continue;
            }

            best = trough;
            bestDistance = distance;
            hunt.Item = food.m_shared.m_name;
            hunt.Edge = edge;
            hunt.Spot = spot;
        }

        return best;
    }

    /// The spot beside the hull on the animal's side and the hull edge it faces.
    private void Beside(Vector3 from, out Vector3 edge, out Vector3 spot)
    {
        // A disabled or missing collider falls back to the trough's origin.
        edge = _hull != null && _hull.enabled ? _hull.ClosestPoint(from) : transform.position;
        Vector3 outward = from - edge;
        outward.y = 0f;
        // Below 0.0001, roughly 1 cm apart, the direction cannot be normalized.
        if (outward.sqrMagnitude < 0.0001f)
        {
            // Already at the edge: the edge is the spot.
            spot = edge;
            return;
        }

        // Example: an animal 3 m east of the edge gets the spot 0.5 m east of that edge.
        spot = edge + outward.normalized * BesideDistance;
    }

    /// The named item in the trough, if it is still there.
    private ItemDrop.ItemData Has(string name)
    {
        if (_inventory == null || name == null)
        {
            return null;
        }

        foreach (ItemDrop.ItemData item in _inventory.GetAllItems())
        {
            if (item.m_shared.m_name == name)
            {
                return item;
            }
        }

        return null;
    }

    /// Asks the owner to take one of the item out.
    private void Eat(ItemDrop.ItemData item)
    {
        if (_view != null && _view.IsValid())
        {
            _view.InvokeRPC(EatRpc, item.m_shared.m_name);
        }
    }

    /// The trough's inventory takes only animal food.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), new[] { typeof(ItemDrop.ItemData), typeof(int) })]
    private static class CanAddPatch
    {
        private static void Postfix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Runs only when the game would have said yes, so it never makes a full trough look as
            // though it had room.
            if (__result && IsTrough(__instance) && !Edible(item))
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) })]
    private static class AddPatch
    {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Both AddItem overloads are blocked, so pickups and code paths that add items
            // directly cannot put non-food in.
            if (!IsTrough(__instance) || Edible(item))
            {
                return true;
            }

            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
    private static class AddAtPatch
    {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!IsTrough(__instance) || Edible(item))
            {
                return true;
            }

            __result = false;
            return false;
        }
    }

    /// Shift+click into it.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
    private static class MovePatch
    {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item)
        {
            if (!IsTrough(__instance) || Edible(item))
            {
                return true;
            }

            // This overload returns void, so there is no result to set; the message tells the
            // player why nothing moved.
            Say("trough.notfood");
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis),
        new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
    private static class MoveAtPatch
    {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!IsTrough(__instance) || Edible(item))
            {
                return true;
            }

            __result = false;
            return false;
        }
    }

    /// Dragging onto a slot, including a swap that would move an item out of the trough into it.
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    private static class GridDropPatch
    {
        private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item,
            int amount, Vector2i pos, ref bool __result)
        {
            Inventory inventory = __instance.GetInventory();
            // A drop is examined when either side is a trough, because a swap moves the target
            // item in the opposite direction.
            bool into = IsTrough(inventory);
            bool from = IsTrough(fromInventory);
            if (!into && !from)
            {
                return true;
            }

            if (into && !Edible(item))
            {
                Say("trough.notfood");
                __result = false;
                return false;
            }

            ItemDrop.ItemData target = inventory.GetItemAt(pos.x, pos.y);
            // This mirrors when a drop swaps rather than stacks: a different item, a different
            // quality of a quality item, or an unstackable one, with the whole stack being moved.
            bool swap = target != null
                && target != item
                && (target.m_shared.m_name != item.m_shared.m_name
                    || (item.m_shared.m_maxQuality > 1 && target.m_quality != item.m_quality)
                    || target.m_shared.m_maxStackSize == 1)
                && item.m_stack == amount;
            if (from && swap && !Edible(target))
            {
                Say("trough.notfood");
                __result = false;
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateConsumeItem))]
    private static class EatPatch
    {
        private static void Postfix(MonsterAI __instance, Humanoid humanoid, float dt, ref bool __result)
        {
            // Runs after the game's own search, so the animal's usual food always comes before a
            // trough.
            if (__result || All.Count == 0)
            {
                return; // somewhere to eat already, or no trough in the world
            }

            MonsterAI ai = __instance;
            if (ai.m_consumeItems == null || ai.m_consumeItems.Count == 0)
            {
                return;
            }

            // This cheap range test runs before the weak table is used, so animals far from every
            // trough keep no Hunt.
            if (!TroughNear(ai.transform.position, ai.m_consumeSearchRange))
            {
                return;
            }

            Hunt hunt = Hunts.GetOrCreateValue(ai);
            hunt.Timer += dt;
            // The nearest trough is looked for only once per consume search interval; in between,
            // the cached choice is followed.
            if (hunt.Timer > ai.m_consumeSearchInterval)
            {
                hunt.Timer = 0f;
                Tameable tame = ai.GetComponent<Tameable>();
                // A tameable animal that is not hungry drops its target; an animal that cannot be
                // tamed always searches.
                hunt.Trough = tame != null && !tame.IsHungry() ? null : Nearest(ai, hunt);
            }

            FeedingTrough trough = hunt.Trough;
            if (trough == null)
            {
                return; // not hungry, or nothing it eats to be found
            }

            // Checked every tick because another animal or a player may take the item while this
            // one walks.
            ItemDrop.ItemData food = trough.Has(hunt.Item);
            if (food == null)
            {
                hunt.Trough = null; // another animal finished it; the next one looks again
                return;
            }

            // Set before arrival so the game's AI keeps the animal on its way and does not start
            // other behaviour.
            __result = true; // busy going to the trough
            if (!MoveTo(ai, dt, hunt.Spot, ai.m_consumeRange, false))
            {
                return;
            }

            LookAt(ai, hunt.Edge);
            // The 20-degree tolerance makes the animal turn to the trough before it eats.
            if (!ai.IsLookingAt(hunt.Edge, 20f))
            {
                return;
            }

            trough.Eat(food);
            // The consume item prefab, as the creature's own eating passes it on.
            ItemDrop eaten = Food(ai, food);
            // Invoking the consumed-item callback is how the game itself feeds a tameable animal.
            ai.m_onConsumedItem?.Invoke(eaten);
            humanoid.m_consumeItemEffects.Create(ai.transform.position, Quaternion.identity, null, 1f, -1);
            Animator(ai)?.SetTrigger("consume");
            // Forces a fresh search next interval, so an animal eats one item per meal.
            hunt.Trough = null; // one food item, one meal
        }
    }
}
