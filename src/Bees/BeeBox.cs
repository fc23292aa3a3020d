/*
 * Keeps a group of joined container pieces working as one beehive. Each box lists itself in static
 * registries on Awake and Start. A repeating Tick finds the box's group, gives the leader (the
 * oldest member) an inventory as wide as the group, and on the owning client pulls the others'
 * items into it and adds honey to the leader's ZDO. Harmony patches route container use, hover
 * text, loading and every way of putting items into a box through this class, so boxes take only
 * queens, one per slot. Honey leaves as real items, either through an owner-side RPC or through
 * HarvestInto.
 */
using System;
using System.Collections.Generic;
using TortaTra.Config;
using TortaTra.Core;
using TortaTra.Timers;
using HarmonyLib;
using UnityEngine;

namespace TortaTra.Bees;

/// <summary>
/// Lives on a container piece that also carries a ZNetView; most logic needs the ZDO, so a box
/// without one does nothing.
/// </summary>
internal sealed class BeeBox : MonoBehaviour
{
    /// <summary>
    /// Seconds of warm time for one queen to make one honey; the production rate grows linearly
    /// with the group's factor.
    /// </summary>
    private const float SecondsPerHoney = 1200f;
    private const int HoneyPerColony = 4;
    private const float QueenChance = 0.01f;
    private const string QueenName = "$item_queenbee";
    private const string QueenPrefab = "QueenBee";
    private const string HoneyPrefab = "Honey";
    private const string SwarmPrefab = "bee_aoe";
    /// <summary>
    /// ZDO keys: placement time in ticks, whole honey held, the fraction of the next honey, and the
    /// tick of the last production step.
    /// </summary>
    private const string KeyPlaced = "bv_bee_placed";
    private const string KeyHoney = "bv_bee_honey";
    private const string KeyProduct = "bv_bee_product";
    private const string KeyLast = "bv_bee_last";

    private ZNetView _view;
    /// <summary>
    /// Until this Time.time, an extract RPC is treated as pending, so the box's honey is neither
    /// counted nor asked for twice.
    /// </summary>
    private float _extractAskedUntil;

    private const float ExtractAnswerWait = 1f;

    private void Awake()
    {
        _view = GetComponent<ZNetView>();
        _box = GetComponent<Container>();
        // A piece with no ZDO stays out of every registry and never ticks.
        if (_view == null || _view.GetZDO() == null) return;
        All.Add(this);
        if (_box != null) Boxes[_box] = this;
        // The box is taken out of ContainerIndex right after registration here.
        ContainerIndex.Remove(_box);
        // The placement stamp is written once, by the owner; Older sorts groups by it, and a box
        // still missing it sorts last.
        if (_view.IsOwner() && _view.GetZDO().GetLong(KeyPlaced, 0L) == 0L)
            _view.GetZDO().Set(KeyPlaced, ZNet.instance.GetTime().Ticks);
        _view.Register<Vector3>("BV_BeeExtract", RPC_Extract);
        // The random first delay of 5 to 15 seconds spreads the ticks of boxes loaded in the same
        // frame.
        InvokeRepeating(nameof(Tick), UnityEngine.Random.Range(5f, 15f), 10f);
    }

    private Container _box;
    /// <summary>
    /// Cached result of Group, reused and returned to callers as the same list instance.
    /// </summary>
    private readonly List<BeeBox> _group = new(4);
    private float _groupUntil;
    /// <summary>
    /// Width this box last gave its inventory; LoadPatch puts it back after Container.Load.
    /// </summary>
    private int _width = 1;
    private Inventory _registered;

    private void Start()
    {
        // In Start, after the inventory has loaded.
        _registered = _box != null ? _box.GetInventory() : null;
        if (_registered != null) BoxInventories.Add(_registered);
        var wear = GetComponent<WearNTear>();
        if (wear != null) wear.m_onDamaged += OnDamaged;
    }

    private void OnDamaged()
    {
        // A hit on any box in a group that holds at least one queen spawns the swarm prefab at
        // this box.
        if (Zdo == null || Queens(Group()) == 0 || ZNetScene.instance == null) return;
        var prefab = ZNetScene.instance.GetPrefab(SwarmPrefab);
        if (prefab != null) Instantiate(prefab, transform.position, Quaternion.identity);
    }

    private int _hoverLanguage = -1;
    private string _hover;
    private float _hoverUntil;

    private void OnDestroy()
    {
        All.Remove(this);
        // The map entry is removed only while it still points to this box.
        if (_box != null && Boxes.TryGetValue(_box, out var box) && box == this)
            Boxes.Remove(_box);
        if (_registered != null) BoxInventories.Remove(_registered);
    }

    private ZDO Zdo => _view != null && _view.IsValid() ? _view.GetZDO() : null;
    /// <summary>
    /// Without a valid ZDO the time is long.MaxValue, so such a box sorts after every placed box.
    /// </summary>
    private long Placed => Zdo?.GetLong(KeyPlaced, long.MaxValue) ?? long.MaxValue;

    private static readonly Dictionary<Container, BeeBox> Boxes = new();

    public static BeeBox Of(Container container)
        => container != null ? container.GetComponent<BeeBox>() : null;

    /// <summary>The inventories of every placed box - the hot path's test, cached.</summary>
    private static readonly HashSet<Inventory> BoxInventories = new();

    private static readonly AccessTools.FieldRef<Inventory, int> InventoryWidth =
        AccessTools.FieldRefAccess<Inventory, int>("m_width");

    /// <summary>
    /// The Count check lets the Inventory patches return early whenever no box is loaded.
    /// </summary>
    public static bool IsBoxInventory(Inventory inventory)
        => BoxInventories.Count > 0 && inventory != null && BoxInventories.Contains(inventory);

    public const int Most = 4;

    public static bool IsQueen(ItemDrop.ItemData item)
        => item?.m_shared != null && item.m_shared.m_name == QueenName;

    // ------------------------------------------------------------ the box

    /// <summary>Connected boxes - within 1.2 box lengths along their own axes - oldest first.</summary>
    public List<BeeBox> Group()
    {
        // The group is recomputed at most once a second per box; the patches and hover text call
        // this every frame.
        if (Time.time < _groupUntil && _group.Count > 0) return _group;
        _groupUntil = Time.time + 1f;

        // Run, InRun and Taken are static scratch collections shared by all boxes, so Group must
        // not be entered again while it runs.
        var run = Run;
        var seen = InRun;
        run.Clear();
        seen.Clear();
        run.Add(this);
        seen.Add(this);
        // Reach is squared to match sqrMagnitude; with Size 1 a neighbour more than 1.2 units away
        // is skipped before the finer Touch test.
        var reach = Size * 1.2f;
        reach *= reach;
        // Breadth-first flood over All: run grows while it is walked, so m reaches every box
        // joined to this one through any chain.
        for (var m = 0; m < run.Count; m++)
        {
            var at = run[m].transform.position;
            foreach (var other in All)
            {
                if (other == null || seen.Contains(other)) continue;
                if ((other.transform.position - at).sqrMagnitude > reach) continue;
                if (!Touch(run[m], other)) continue;
                run.Add(other);
                seen.Add(other);
            }
        }

        // Determinism: members sorted oldest-first, with a stable ZDOID fallback. Without
        // this tiebreaker, two pieces placed in the same network frame could flicker
        // between "this one owns the cluster" and "that one does" each frame.
        run.Sort(Older);

        // The connected run is cut into segments of at most Most boxes; each segment starts from
        // the oldest untaken box and grows through boxes touching a member, so every box takes the
        // same cut.
        var taken = Taken;
        taken.Clear();
        foreach (var box in run)
        {
            if (taken.Contains(box)) continue;
            var segment = new List<BeeBox> { box };
            taken.Add(box);
            // Breadth-first inside the segment: i walks the members already added, and the growth
            // stops at four.
            for (var i = 0; i < segment.Count && segment.Count < Most; i++)
            foreach (var other in run)
            {
                if (segment.Count >= Most) break;
                if (taken.Contains(other) || !Touch(segment[i], other)) continue;
                segment.Add(other);
                taken.Add(other);
            }

            // Only the segment holding this box is kept; its first entry, the oldest, is the
            // leader Tick uses.
            if (!segment.Contains(this)) continue;
            _group.Clear();
            _group.AddRange(segment);
            return _group;
        }

        // This single-box group is the result whenever no segment above holds this box.
        _group.Clear();
        _group.Add(this);
        return _group;
    }

    /// <summary>
    /// Orders by placement ticks, then by the ZDOID's UserID and ID; a box without a ZDO compares
    /// as ZDOID.None.
    /// </summary>
    private static int Older(BeeBox a, BeeBox b)
    {
        var order = a.Placed.CompareTo(b.Placed);
        if (order != 0) return order;
        var left = a.Zdo != null ? a.Zdo.m_uid : ZDOID.None;
        var right = b.Zdo != null ? b.Zdo.m_uid : ZDOID.None;

        order = left.UserID.CompareTo(right.UserID);
        return order != 0 ? order : left.ID.CompareTo(right.ID);
    }

    private static bool Touch(BeeBox a, BeeBox b)
    {
        if (a == null || b == null || a == b) return false;
        // The offset of b is expressed in a's rotated frame and in box lengths, so the test holds
        // for boxes of any yaw and for any Size.
        var offset = Quaternion.Inverse(a.transform.rotation) * (b.transform.position - a.transform.position) / Size;
        var x = Mathf.Abs(offset.x);
        var y = Mathf.Abs(offset.y);
        var z = Mathf.Abs(offset.z);
        // True when b sits one box length away, within 0.15, along exactly one local axis and is
        // off by at most 0.15 on the others. Example: local (1.05, 0.1, 0) passes; (1, 1, 0), a
        // diagonal, fails.
        return x is >= 0.85f and <= 1.15f && y <= 0.15f && z <= 0.15f
               || y is >= 0.85f and <= 1.15f && x <= 0.15f && z <= 0.15f
               || z is >= 0.85f and <= 1.15f && x <= 0.15f && y <= 0.15f;
    }

    /// <summary>
    /// True for four boxes forming a standing 2 by 2 face. Example: cells (0,0,0), (1,0,0),
    /// (0,1,0), (1,1,0) give two x, two y and one z values. A flat 2 by 2 on the ground has one y
    /// value and fails.
    /// </summary>
    private static bool Square(List<BeeBox> group)
    {
        if (group.Count != Most) return false;
        var anchor = group[0];
        var inverse = Quaternion.Inverse(anchor.transform.rotation);
        Cells.Clear();
        Xs.Clear();
        Ys.Clear();
        Zs.Clear();
        foreach (var box in group)
        {
            var offset = inverse * (box.transform.position - anchor.transform.position) / Size;
            // Rounding snaps each small misplacement to whole cells relative to the first box.
            var cell = new Vector3Int(Mathf.RoundToInt(offset.x), Mathf.RoundToInt(offset.y),
                Mathf.RoundToInt(offset.z));
            Cells.Add(cell);
            Xs.Add(cell.x);
            Ys.Add(cell.y);
            Zs.Add(cell.z);
        }

        return Cells.Count == Most && Ys.Count == 2 && (Xs.Count == 2 && Zs.Count == 1 || Zs.Count == 2 && Xs.Count == 1);
    }

    private static int Queens(List<BeeBox> group)
    {
        var queens = 0;
        foreach (var box in group)
        {
            var inventory = box._box != null ? box._box.GetInventory() : null;
            if (inventory == null) continue;
            foreach (var item in inventory.GetAllItems())
                if (IsQueen(item)) queens += item.m_stack;
        }

        // Capped at the group size, so extra queens stacked in one slot add no colonies. Example:
        // 3 boxes holding 5 queens count 3.
        return Mathf.Min(queens, group.Count);
    }

    /// <summary>Queens count, but four in a square pay a fifth more.</summary>
    private static int Factor(List<BeeBox> group)
    {
        var colonies = Queens(group);
        // Four queens in a square give 5 instead of 4; anything else gives the plain queen count.
        return colonies == Most && Square(group) ? 5 : colonies;
    }

    /// <summary>Honey the group holds that is not already being extracted.</summary>
    private static int HarvestableHoney(List<BeeBox> group)
    {
        var honey = 0;
        foreach (var box in group)
        {
            // Boxes with an extract RPC still pending are left out, so Interact does not count or
            // ask for their honey twice.
            if (Time.time < box._extractAskedUntil) continue;
            honey += box.Zdo?.GetInt(KeyHoney, 0) ?? 0;
        }

        return honey;
    }

    private static int Honey(List<BeeBox> group)
    {
        var honey = 0;
        foreach (var box in group) honey += box.Zdo?.GetInt(KeyHoney, 0) ?? 0;
        return honey;
    }

    /// <summary>
    /// Cold or freezing weather still counts as warm inside a heat effect area.
    /// </summary>
    private bool Warm()
        => !EnvMan.IsCold() && !EnvMan.IsFreezing() ||
           EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Heat, 0.5f) != null;

    private void Tick()
    {
        if (Zdo == null) return;
        var group = Group();
        var leader = group[0];
        // Every client sets the width, since it is local inventory state: the leader shows the
        // whole group, a non-leader shows one slot.
        Resize(leader == this ? group.Count : 1);
        if (!_view.IsOwner()) return;

        if (leader != this)
        {
            // A box that stopped leading lets its clock go with the hive.
            if (Zdo.GetLong(KeyLast, 0L) != 0L) Zdo.Set(KeyLast, 0L);
            return;
        }

        // The leader first takes the other boxes' items, so Factor reads the queens in their new
        // places.
        Gather(group);
        var now = ZNet.instance.GetTime().Ticks;
        var last = Last(Zdo, now);
        // The clock moves on before the factor and warmth checks, so time without queens or in the
        // cold makes nothing later.
        Zdo.Set(KeyLast, now);
        // ZNet ticks are 100 ns, so dividing by 1e7 gives seconds; a clock that went backwards
        // gives zero.
        var elapsed = Math.Max(0d, (now - last) / 1e7);
        var factor = Factor(group);
        if (factor <= 0 || !Warm()) return;
        var stored = Zdo.GetInt(KeyHoney, 0);
        // The cap is four honey per factor point across the group, less what the other boxes still
        // hold. Example: factor 5, others holding 3 gives the leader a cap of 17.
        var cap = HoneyPerColony * factor - (Honey(group) - stored);
        if (stored >= cap)
        {
            Zdo.Set(KeyProduct, 0f);
            return;
        }

        // Fractions carry over between ticks. Example: factor 2 over 600 seconds adds 600 * 2 /
        // 1200 = 1.0, so one honey is added and 0 is kept.
        var product = Zdo.GetFloat(KeyProduct, 0f) + (float)(elapsed * factor / SecondsPerHoney);
        var whole = (int)product;
        if (whole > 0)
        {
            Zdo.Set(KeyHoney, Mathf.Min(cap, stored + whole));
            product -= whole;
        }

        Zdo.Set(KeyProduct, product);
    }

    private static long Last(ZDO zdo, long now)
    {
        var last = zdo.GetLong(KeyLast, 0L);
        // Zero means no clock has been set yet, so the first step measures no elapsed time.
        return last == 0L ? now : last;
    }

    // --------------------------------------------------- the four-wide window

    /// <summary>Keep the group's leader showing its whole width, shrinking the loaded excess.</summary>
    private void Resize(int width)
    {
        _width = width;
        var inventory = _box != null ? _box.GetInventory() : null;
        if (inventory == null) return;
        // m_width is private and written through a field reference; the height is left as is.
        if (inventory.GetWidth() != width) InventoryWidth(inventory) = width;
        if (!_view.IsOwner()) return;
        var moved = false;
        // Only the owner moves items that fall outside the new width into free visible slots; if
        // no slot is free the rest stay where they are.
        foreach (var item in inventory.GetAllItems())
        {
            if (Shown(inventory, item)) continue;
            var free = FreeSlot(inventory);
            if (free.x < 0) break;
            item.m_gridPos = free;
            moved = true;
        }

        if (moved) ChangedInventory(inventory, false, false);
        SplitStacks(inventory);
    }

    private static bool Shown(Inventory inventory, ItemDrop.ItemData item)
        => item.m_gridPos.x < inventory.GetWidth() && item.m_gridPos.y < inventory.GetHeight();

    /// <summary>Empty the group's other boxes into the leader, dropping what does not fit.</summary>
    private void Release()
    {
        // Unlike Gather, overflow is dropped at the spout instead of left in the other boxes; it
        // runs when the panel opens.
        var inventory = _box != null ? _box.GetInventory() : null;
        if (inventory == null || !_view.IsOwner()) return;
        var group = Group();
        for (var m = 1; m < group.Count; m++)
        {
            var other = group[m];
            var source = other._box != null ? other._box.GetInventory() : null;
            // Boxes reported in use by ContainerIndex, or whose ownership cannot be claimed, keep
            // their items.
            if (source == null || source.NrOfItems() == 0 || ContainerIndex.InUse(other._box)) continue;
            if (!other._view.IsOwner()) other._view.ClaimOwnership();
            if (!other._view.IsOwner()) continue;
            // The item list is copied, because RemoveItem changes it during the loop.
            foreach (var item in new List<ItemDrop.ItemData>(source.GetAllItems()))
            {
                source.RemoveItem(item);
                // Each stack is handed over one piece at a time, one per free slot; a piece that
                // finds no slot is dropped.
                while (item.m_stack > 0)
                {
                    var one = item.Clone();
                    one.m_stack = 1;
                    var free = FreeSlot(inventory);
                    if (free.x < 0 || !Place(inventory, one, free)) Drop(one);
                    item.m_stack--;
                }
            }
        }

        // Items still outside the leader's visible grid are dropped too, so nothing stays hidden
        // in the box.
        foreach (var item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
            if (!Shown(inventory, item))
            {
                inventory.RemoveItem(item);
                Drop(item);
            }

        SplitStacks(inventory);
    }

    /// <summary>One item per slot; what does not fit is dropped.</summary>
    private void SplitStacks(Inventory inventory)
    {
        var split = false;
        // Pieces are peeled off one by one into free slots; the list is copied since Place adds to
        // it while the loop runs.
        foreach (var item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
            while (item.m_stack > 1)
            {
                var one = item.Clone();
                one.m_stack = 1;
                item.m_stack--;
                split = true;
                var free = FreeSlot(inventory);
                if (free.x < 0 || !Place(inventory, one, free)) Drop(one);
            }

        if (split) ChangedInventory(inventory, false, false);
    }

    private static Vector2i FreeSlot(Inventory inventory)
    {
        // Row by row, left to right; (-1, -1) means the inventory is full.
        for (var y = 0; y < inventory.GetHeight(); y++)
        for (var x = 0; x < inventory.GetWidth(); x++)
            if (inventory.GetItemAt(x, y) == null)
                return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    /// <summary>Pull the items of the group's other boxes into the leader, one per free slot.</summary>
    private void Gather(List<BeeBox> group)
    {
        var inventory = _box.GetInventory();
        // Nothing moves while the leader's own container is reported in use.
        if (inventory == null || ContainerIndex.InUse(_box)) return;
        for (var m = 1; m < group.Count; m++)
        {
            var other = group[m];
            var source = other._box != null ? other._box.GetInventory() : null;
            if (source == null || source.NrOfItems() == 0 || ContainerIndex.InUse(other._box)) continue;
            if (!other._view.IsOwner()) other._view.ClaimOwnership();
            if (!other._view.IsOwner()) continue;
            foreach (var item in new List<ItemDrop.ItemData>(source.GetAllItems()))
            {
                // Pieces move one at a time; the loop ends once RemoveItem has taken the item out
                // of the source.
                while (item.m_stack > 0 && source.GetAllItems().Contains(item))
                {
                    var free = FreeSlot(inventory);
                    // A full leader ends the whole gather, leaving the remaining items in the
                    // other boxes for a later tick.
                    if (free.x < 0) return;
                    var one = item.Clone();
                    one.m_stack = 1;
                    if (!Place(inventory, one, free)) return;
                    source.RemoveItem(item, 1);
                }
            }
        }
    }

    private void Drop(ItemDrop.ItemData item)
    {
        if (item?.m_dropPrefab == null) return;
        // The dropped item keeps its stack count through SetStack.
        var drop = Instantiate(item.m_dropPrefab, Spout(), Quaternion.identity).GetComponent<ItemDrop>();
        if (drop != null) drop.SetStack(item.m_stack);
    }

    /// <summary>Just above the highest box of the group.</summary>
    private Vector3 Spout()
    {
        var top = this;
        foreach (var box in Group())
            if (box != null && box.transform.position.y > top.transform.position.y)
                top = box;
        // Spawned items appear Size plus 0.3 above the highest member, clear of the boxes.
        return top.transform.position + Vector3.up * (Size + 0.3f);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Held use does nothing; without ward access the use is taken but does nothing.
        if (hold || user == null) return false;
        if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
        var group = Group();
        if (alt)
        {
            // Alternate use widens the leader and opens its container, whichever group member was
            // aimed at.
            group[0].Resize(group.Count);
            return Open(group[0]._box, user);
        }

        var honey = HarvestableHoney(group);
        if (honey > 0)
        {
            var spout = Spout();
            // Every box asked in this round gets the same one-second window, within which it is
            // neither counted nor asked again.
            var until = Time.time + ExtractAnswerWait;
            foreach (var box in group)
            {
                if (Time.time < box._extractAskedUntil) continue;
                if ((box.Zdo?.GetInt(KeyHoney, 0) ?? 0) <= 0) continue;
                box._extractAskedUntil = until;
                // The RPC goes to each box's owner, which zeroes that box's honey and spawns it at
                // the spout passed along.
                box._view.InvokeRPC("BV_BeeExtract", spout);
            }

            // The stat counts the honey seen here, before the owners answer.
            Game.instance?.IncrementPlayerStat(PlayerStatType.Beehives, honey);
            // Each harvest has a one in a hundred chance of also spawning a new queen.
            if (UnityEngine.Random.value < QueenChance) NewQueen(user);
            return true;
        }

        user.Message(MessageHud.MessageType.Center, Status(group));
        return true;
    }

    private static bool Open(Container container, Humanoid user)
    {
        // The flag lets InteractPatch pass this call through to the base Container.Interact;
        // finally clears it even if that call throws.
        _opening = true;
        try
        {
            return container.Interact(user, false, false);
        }
        finally
        {
            _opening = false;
        }
    }

    private void NewQueen(Humanoid user)
    {
        var queen = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(QueenPrefab) : null;
        if (queen == null) return;
        Instantiate(queen, Spout(), Quaternion.identity);
        user.Message(MessageHud.MessageType.Center, Loc.T("bee.newqueen"));
    }

    private static void Say(string key) => Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Loc.T(key));

    /// <summary>
    ///     Hands the honey of every owned box in range to <paramref name="store"/> as a real
    ///     item. A box whose honey is refused keeps it for a later trip.
    /// </summary>
    internal static bool HarvestInto(Vector3 center, float range, System.Func<Vector3, ItemDrop.ItemData, bool> store)
    {
        var honey = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(HoneyPrefab) : null;
        var pickable = honey != null ? honey.GetComponent<ItemDrop>() : null;
        if (pickable == null || Game.instance == null) return false;
        var reach = range * range;
        var any = false;
        // Walks All backwards and acts only on boxes owned by this client within range.
        for (var i = All.Count - 1; i >= 0; i--)
        {
            var box = All[i];
            if (box == null || box._view == null || !box._view.IsValid() || !box._view.IsOwner()) continue;
            if ((box.transform.position - center).sqrMagnitude > reach) continue;
            var zdo = box.Zdo;
            var times = zdo != null ? zdo.GetInt(KeyHoney, 0) : 0;
            if (times <= 0) continue;
            var item = pickable.m_itemData.Clone();
            item.m_dropPrefab = honey;
            // The stack is the box's honey count times the game's drop scaling for one honey.
            item.m_stack = times * Game.instance.ScaleDrops(pickable.m_itemData, 1);
            // A refused item leaves the box's honey as it was.
            if (!store(box.transform.position, item)) continue;
            zdo.Set(KeyHoney, 0);
            Game.instance.IncrementPlayerStat(PlayerStatType.Beehives, times);
            any = true;
        }

        return any;
    }

    private void RPC_Extract(long sender, Vector3 spout)
    {
        if (Zdo == null || !_view.IsOwner()) return;
        var times = Zdo.GetInt(KeyHoney, 0);
        if (times <= 0) return;
        // Honey is zeroed before spawning, so a second RPC for the same box finds nothing.
        Zdo.Set(KeyHoney, 0);

        // Each piece is one real honey item: it is levelled, weighed and picked up on
        // its own, exactly as if it had come out of a container.
        var honey = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(HoneyPrefab) : null;
        var pickable = honey != null ? honey.GetComponent<ItemDrop>() : null;
        if (pickable == null) return;
        for (var i = 0; i < times; i++)
        {
            var jitter = UnityEngine.Random.insideUnitCircle * 0.5f;
            // Pieces are spread within half a unit sideways and rise by 0.25 each. Example: three
            // pieces sit at heights 0, 0.25 and 0.5 above the spout.
            var pos = spout + new Vector3(jitter.x, 0.25f * i, jitter.y);
            var drop = Instantiate(honey, pos, Quaternion.identity).GetComponent<ItemDrop>();
            if (drop == null) continue;
            drop.SetStack(Game.instance.ScaleDrops(pickable.m_itemData, 1));
        }
    }

    private string Status(List<BeeBox> group)
    {
        // The missing queen is reported before the cold.
        if (Queens(group) == 0) return Loc.T("bee.noqueen");
        return !Warm() ? Loc.T("bee.cold") : Loc.T("bee.happy");
    }

    // ------------------------------------------------------------- registry

    private static readonly List<BeeBox> All = new();

    /// <summary>
    /// Length of one box in world units; Touch, Square, Group's reach and Spout all scale by it.
    /// </summary>
    public static float Size = 1f;

    private static readonly List<BeeBox> Run = new(16);
    private static readonly HashSet<BeeBox> InRun = new();
    private static readonly HashSet<BeeBox> Taken = new();
    private static readonly HashSet<Vector3Int> Cells = new();
    private static readonly HashSet<int> Xs = new();
    private static readonly HashSet<int> Ys = new();
    private static readonly HashSet<int> Zs = new();

    // -------------------------------------------------------------- opening

    private static bool _opening;

    /// <summary>
    /// Bound to Inventory's non-public Changed method, with the same two bool arguments at each
    /// call here.
    /// </summary>
    private static readonly Action<Inventory, bool, bool> ChangedInventory =
        AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(
            AccessTools.Method(typeof(Inventory), "Changed"));

    /// <summary>
    /// The private item list, which Place appends to directly so the AddItem patches are not
    /// entered again.
    /// </summary>
    private static readonly AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> ItemsOf =
        AccessTools.FieldRefAccess<Inventory, List<ItemDrop.ItemData>>("m_inventory");

    [HarmonyPatch(typeof(Container), "Interact")]
    private static class InteractPatch
    {
        private static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            // While Open runs, the base Interact goes ahead unchanged.
            if (_opening) return true;
            var box = Of(__instance);
            if (box == null) return true;
            // Every other use of a box is replaced by BeeBox.Interact, with its result.
            __result = box.Interact(character, hold, alt);
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Show")]
    private static class ShowPatch
    {
        // The box is loaded before the panel opens, so the leader can empty the others.
        private static void Postfix(Container container)
        {
            // Runs after the inventory panel is shown for a bee box.
            var box = BeeBox.Of(container);
            if (box != null) box.Release();
        }
    }

    [HarmonyPatch(typeof(Container), "Load")]
    private static class LoadPatch
    {
        // Load runs at the full width; the box's own width is put back afterwards.
        private static void Prefix(Container __instance, out BeeBox __state)
        {
            // Only registered boxes are widened, and __state carries the box to the Postfix.
            __state = null;
            if (Boxes.Count == 0 || !Boxes.TryGetValue(__instance, out var box)) return;
            var inventory = __instance.GetInventory();
            if (inventory == null) return;
            __state = box;
            // The inventory is set to the full width of four for Load, so saved slots up to the
            // fourth column fall inside the grid.
            InventoryWidth(inventory) = BeeBox.Most;
        }

        private static void Postfix(Container __instance, BeeBox __state)
        {
            if (__state == null) return;
            var inventory = __instance.GetInventory();
            // After loading, the box's own width from its last Resize is put back.
            if (inventory != null) InventoryWidth(inventory) = __state._width;
        }
    }

    // -------------------------------------------------------------- holding

    [HarmonyPatch(typeof(Container), "GetHoverText")]
    private static class HoverPatch
    {
        private static bool Prefix(Container __instance, ref string __result)
        {
            var box = BeeBox.Of(__instance);
            if (box == null) return true;

            // A box without ward access shows only its name and the no-access text.
            if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false))
            {
                __result = Localization.instance.Localize(__instance.m_name + "\n$piece_noaccess");
                return false;
            }

            __result = box.HoverText(__instance.m_name);
            return false;
        }
    }

    /// <summary>Cached per group and language: this runs every frame while aimed at a box.</summary>
    public string HoverText(string name)
    {
        // Rebuilt after half a second or when Loc.Version changes.
        if (_hover != null && Time.time < _hoverUntil && _hoverLanguage == Loc.Version) return _hover;
        _hoverUntil = Time.time + 0.5f;
        _hoverLanguage = Loc.Version;
        _hover = BuildHover(name);
        return _hover;
    }

    private string BuildHover(string name)
    {
        var group = Group();
        var colonies = Queens(group);
        var honey = Honey(group);
        var factor = Factor(group);

        // The honey count is the whole group's stored honey, pending extractions included.
        var text = name + (honey > 0 ? " ( $item_honey x " + honey + " )" : string.Empty);
        text += "\n" + Loc.T("bee.colonies") + " " + colonies + " / " + group.Count;
        if (factor > 0) text += "  ·  x" + factor + "  ·  " + (Warm() ? Loc.T("bee.warm") : Loc.T("bee.coldshort"));
        text += Timer(group, honey, factor);
        text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T(honey > 0 ? "bee.harvest" : "bee.check");
        // The alternate key label depends on whether a gamepad is driving the non-classic
        // controls.
        var gamepad = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive();
        text += "\n[<color=yellow><b>" + (gamepad ? "$KEY_AltKeys" : "$KEY_AltPlace") +
                " + $KEY_Use</b></color>] " + Loc.T("bee.open");
        return Localization.instance.Localize(text);
    }

    /// <summary>Time left to the next honey, or why production waits.</summary>
    private string Timer(List<BeeBox> group, int honey, int factor)
    {
        // Empty unless the plugin is active and both the general and beehive timer settings are
        // on.
        if (!Plugin.Active || !Cfg.TimersEnabled.Value || !Cfg.TimerBeehives.Value || ZNet.instance == null) return string.Empty;

        string left;
        var zdo = group[0].Zdo;
        if (factor <= 0)
            left = Loc.T("timer.pausedby") + Loc.T("timer.noqueen");
        else if (honey >= Most * factor)
            left = Loc.T("timer.honeyfull");
        else if (!Warm())
            left = Loc.T("timer.pausedby") + Loc.T("bee.coldshort");
        else
        {
            if (zdo == null) return string.Empty;
            var now = ZNet.instance.GetTime().Ticks;
            var elapsed = Math.Max(0d, (now - Last(zdo, now)) / 1e7);
            // Repeats Tick's sum without saving it. Example: stored fraction 0.25, factor 2,
            // nothing elapsed leaves 0.75 * 1200 / 2 = 450 seconds.
            var product = zdo.GetFloat(KeyProduct, 0f) + elapsed * factor / SecondsPerHoney;
            var wait = Math.Max(0d, (1d - (product - Math.Floor(product))) * SecondsPerHoney / factor);
            left = string.Format(Loc.T("timer.itemin"), Localization.instance.Localize("$item_honey")) +
                   TimerMath.Format(wait);
        }

        return "\n<color=#FFD479>" + left + "</color>";
    }

    /// <summary>Put a single item into an empty slot of the inventory.</summary>
    private static bool Place(Inventory inventory, ItemDrop.ItemData item, Vector2i pos)
    {
        // Refuses anything but a single piece in an empty, in-bounds slot.
        if (item == null || item.m_stack != 1 || pos.x < 0 || pos.y < 0 ||
            pos.x >= inventory.GetWidth() || pos.y >= inventory.GetHeight() ||
            inventory.GetItemAt(pos.x, pos.y) != null) return false;
        item.m_gridPos = pos;
        ItemsOf(inventory).Add(item);
        ChangedInventory(inventory, true, false);
        return true;
    }

    private static bool SwapOut(Inventory to, ItemDrop.ItemData item, int amount, Vector2i pos, ref bool __result)
    {
        // Handles dragging out of a box onto another inventory's slot: true lets the base drop
        // run, false blocks it with __result false.
        var existing = to?.GetItemAt(pos.x, pos.y);
        if (existing == null || existing == item || item == null) return true;
        var stackable = existing.m_shared.m_name == item.m_shared.m_name &&
                        (item.m_shared.m_maxQuality <= 1 || existing.m_quality == item.m_quality) &&
                        existing.m_shared.m_maxStackSize != 1;
        // Empty or same slots, matching stackable items, and partial drags go ahead; a whole-stack
        // drop onto a different item is refused.
        if (stackable || item.m_stack != amount) return true;
        Say("bee.queensonly");
        __result = false;
        return false;
    }

    private static bool Queen(ItemDrop.ItemData item)
    {
        if (IsQueen(item)) return true;
        // Null items are refused without a message.
        if (item != null) Say("bee.queensonly");
        return false;
    }

    [HarmonyPatch(typeof(Inventory), "AddItem", typeof(ItemDrop.ItemData))]
    private static class AddPatch
    {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!IsBoxInventory(__instance)) return true;
            __result = false;
            // Box inventories take only queens, and always skip the base AddItem.
            if (!Queen(item)) return false;
            var free = FreeSlot(__instance);
            if (free.x < 0) return false;
            // A single queen goes into the first free slot; from a larger stack one piece moves
            // and the stack shrinks by one, while __result stays false.
            if (item.m_stack <= 1)
            {
                __result = Place(__instance, item, free);
                return false;
            }

            var one = item.Clone();
            one.m_stack = 1;
            if (Place(__instance, one, free)) item.m_stack--;
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), "AddItem", typeof(ItemDrop.ItemData), typeof(Vector2i))]
    private static class AddAtPatch
    {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
        {
            if (!IsBoxInventory(__instance)) return true;
            // A queen is added at the given slot only if it is a single piece.
            __result = Queen(item) && item.m_stack == 1 && Place(__instance, item, pos);
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), "MoveItemToThis", typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int),
        typeof(int), typeof(int))]
    private static class DropPatch
    {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref int amount, int x, int y,
            ref bool __result)
        {
            if (!IsBoxInventory(__instance)) return true;
            // The slot must be empty and the item a queen; only a queen in the wrong place gets
            // the one-per-slot message.
            if (!Queen(item) || __instance.GetItemAt(x, y) != null)
            {
                if (IsQueen(item)) Say("bee.oneperslot");
                __result = false;
                return false;
            }

            // Forcing amount to 1 lets the base move run with one piece.
            amount = 1; // one per slot
            return true;
        }
    }

    [HarmonyPatch(typeof(Inventory), "MoveItemToThis", typeof(Inventory), typeof(ItemDrop.ItemData))]
    private static class MovePatch
    {
        private static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item)
        {
            if (!IsBoxInventory(__instance)) return true;
            // The base move never runs for a box: one queen goes to the first free slot and one is
            // taken from the source.
            if (!Queen(item) || fromInventory == null) return false;
            var free = FreeSlot(__instance);
            if (free.x < 0)
            {
                Say("bee.full");
                return false;
            }

            var one = item.Clone();
            one.m_stack = 1;
            if (Place(__instance, one, free)) fromInventory.RemoveItem(item, 1);
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), "CanAddItem", typeof(ItemDrop.ItemData), typeof(int))]
    private static class CanAddPatch
    {
        private static void Postfix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // The answer for a box is replaced: true only for a queen while a slot is free.
            if (IsBoxInventory(__instance)) __result = IsQueen(item) && FreeSlot(__instance).x >= 0;
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
    private static class GridDropPatch
    {
        private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item,
            int amount, Vector2i pos, ref bool __result)
        {
            var to = __instance.GetInventory();
            // Drags out of a box onto another inventory go through SwapOut.
            if (fromInventory != to && IsBoxInventory(fromInventory)) return SwapOut(to, item, amount, pos, ref __result);
            if (!IsBoxInventory(to)) return true;
            // Moves inside the same box are left to the base grid.
            if (fromInventory == to) return true;

            __result = false;
            if (!Queen(item) || fromInventory == null) return false;
            if (to.GetItemAt(pos.x, pos.y) != null)
            {
                Say("bee.oneperslot");
                return false;
            }

            var one = item.Clone();
            one.m_stack = 1;
            if (!Place(to, one, pos)) return false;
            // One piece leaves the source; the drop reports success only when the whole item has
            // left it.
            fromInventory.RemoveItem(item, 1);
            __result = !fromInventory.GetAllItems().Contains(item);
            return false;
        }
    }
}
