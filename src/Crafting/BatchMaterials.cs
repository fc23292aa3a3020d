/*
 * Counts, reserves and temporarily holds crafting materials for one batch step. Maximum and
 * FirstIngredient work out what the player can afford across the inventory, items already held,
 * and optionally shared containers. Begin pulls any shortfall from containers into `Held` and sets
 * Active. While Active, Count includes held items and Spend draws them down. End must follow every
 * Begin, even a failed one, to clear Active and give back or drop whatever is left in `Held`.
 */
using System;
using System.Collections.Generic;
using TortaTra.Core;
using Log = TortaTra.Core.Log;

namespace TortaTra.Crafting;

internal static class BatchMaterials
{
    /// <summary>
    /// Items pulled out of containers for the current step. `Hold` is the callback
    /// ItemSources.TakeShared uses to add them here.
    /// </summary>
    private static readonly List<ItemDrop.ItemData> Held = new();
    private static readonly List<BatchMath.Cost> Costs = new(8);
    private static readonly Dictionary<BatchMath.StockKey, int> Stock = new(16);
    /// <summary>
    /// Reused reservation dictionaries; Begin rents one and always returns it cleared.
    /// </summary>
    private static readonly Stack<Dictionary<BatchMath.StockKey, int>> ReservationPool = new(2);
    private static readonly Action<ItemDrop.ItemData> Hold = Held.Add;

    private static Dictionary<BatchMath.StockKey, int> RentReservations() =>
        ReservationPool.Count > 0 ? ReservationPool.Pop() : new(16);

    private static void ReturnReservations(Dictionary<BatchMath.StockKey, int> reserved)
    {
        reserved.Clear();
        ReservationPool.Push(reserved);
    }

    /// <summary>
    /// True between a successful Begin and End; Begin refuses to nest.
    /// </summary>
    public static bool Active { get; private set; }

    /// <summary>
    /// Free crafting comes from either the no-cost cheat or the world's no-craft-cost global key.
    /// </summary>
    public static bool NoCost(Player player) =>
        player.NoCostCheat()
        || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost));

    /// <summary>
    /// Sums matching held stacks; see Matches for the rules.
    /// </summary>
    public static int CountHeld(string name, int quality, bool worldLevel)
    {
        var found = 0;
        foreach (var item in Held)
        {
            if (Matches(item, name, quality, worldLevel))
            {
                found += item.m_stack;
            }
        }

        return found;
    }

    /// <summary>
    /// Takes up to `amount` from matching held stacks in list order and returns how many were
    /// taken. Emptied stacks stay in the list with a zero stack, which End skips. Example: stacks 3
    /// and 5 with amount 6 leave 0 and 2 and return 6.
    /// </summary>
    public static int Spend(string name, int amount, int quality, bool worldLevel)
    {
        var removed = 0;
        foreach (var item in Held)
        {
            if (Matches(item, name, quality, worldLevel))
            {
                var take = Math.Min(item.m_stack, amount - removed);
                item.m_stack -= take;
                removed += take;
                if (removed == amount)
                {
                    break;
                }
            }
        }

        return removed;
    }

    /// <summary>
    /// A negative quality matches any quality. With worldLevel set, the item must be at least the
    /// game's current world level.
    /// </summary>
    private static bool Matches(ItemDrop.ItemData item, string name, int quality, bool worldLevel) =>
        item.m_shared.m_name == name
        && (quality < 0 || quality == item.m_quality)
        && (!worldLevel || item.m_worldLevel >= Game.m_worldLevel);

    public static int Count(Player player, string name, int quality)
    {
        // The inventory count is taken with CraftingScope suppressed, and the finally always ends
        // the suppression, even if counting throws.
        CraftingScope.SuppressBegin();
        int held;
        try
        {
            held = player.GetInventory().CountItems(name, quality);
        }
        finally
        {
            CraftingScope.SuppressEnd();
        }

        // During a paid step, only inventory plus held items count, because Begin has already
        // pulled what it needs from containers.
        if (Active && !NoCost(player))
        {
            return held + CountHeld(name, quality, true);
        }

        if (!TortaTra.Config.Cfg.CraftFromContainers.Value)
        {
            return held;
        }

        var position = player.transform.position;
        return held + ItemSources.CountShared(position, position, name, quality, true);
    }

    /// <summary>
    /// A requirement counts only if it names an item and costs more than 0 for one craft. It must
    /// also be an upgrader resource exactly when the current station is an upgrader.
    /// </summary>
    public static bool Relevant(Player player, Piece.Requirement req)
    {
        var station = player.GetCurrentCraftingStation();
        return req.m_resItem != null
               && req.GetAmount(1) > 0
               && req.m_upgraderResource == (station != null && station.m_upgrader);
    }

    /// <summary>
    /// Free crafting of a normal recipe is capped only by BatchMath.Limit. Otherwise a cost per
    /// relevant requirement and stock per name and quality go to BatchMath.Maximum. A name listed
    /// twice is counted only once.
    /// </summary>
    public static int Maximum(Player player, Recipe recipe)
    {
        if (NoCost(player) && !recipe.m_requireOnlyOneIngredient)
        {
            return BatchMath.Limit;
        }

        Costs.Clear();
        Stock.Clear();
        foreach (var requirement in recipe.m_resources)
        {
            if (!Relevant(player, requirement))
            {
                continue;
            }

            var name = requirement.m_resItem.m_itemData.m_shared.m_name;
            var maxQuality = requirement.m_resItem.m_itemData.m_shared.m_maxQuality;
            Costs.Add(new BatchMath.Cost
            {
                Name = name,
                Amount = requirement.GetAmount(1),
                MaxQuality = maxQuality,
            });
            for (var quality = 1; quality <= maxQuality; quality++)
            {
                var key = BatchMath.Key(name, quality);
                if (!Stock.ContainsKey(key))
                {
                    Stock[key] = Count(player, name, quality);
                }
            }
        }

        return BatchMath.Maximum(Costs, Stock, recipe.m_requireOnlyOneIngredient);
    }

    /// <summary>
    /// Picks the first relevant requirement and its lowest quality that covers the amount times the
    /// multiplier. Example: 2 per craft with multiplier 3 needs 6. It returns a copy of the item at
    /// that quality, or null with need and extra left at 0.
    /// </summary>
    public static ItemDrop.ItemData FirstIngredient(
        Player player,
        Recipe recipe,
        int multiplier,
        out int need,
        out int extra)
    {
        need = extra = 0;
        foreach (var requirement in recipe.m_resources)
        {
            if (!Relevant(player, requirement))
            {
                continue;
            }

            var name = requirement.m_resItem.m_itemData.m_shared.m_name;
            for (var quality = 1; quality <= requirement.m_resItem.m_itemData.m_shared.m_maxQuality; quality++)
            {
                var amount = requirement.GetAmount(1) * multiplier;
                if (Count(player, name, quality) < amount)
                {
                    continue;
                }

                need = amount;
                extra = requirement.m_extraAmountOnlyOneIngredient;
                var item = requirement.m_resItem.m_itemData.Clone();
                item.m_quality = quality;
                return item;
            }
        }

        return null;
    }

    /// <summary>
    /// Prepares one craft. It checks qualities from lowest upward and takes from containers only
    /// what the inventory and `Held` lack. Nothing pulled into `Held` is returned here, even when
    /// it returns false.
    /// </summary>
    public static bool Begin(Player player, Recipe recipe)
    {
        if (Active)
        {
            throw new InvalidOperationException("Nested batch payment");
        }

        ItemSources.InvalidateCounts();

        if (NoCost(player))
        {
            Active = true;
            return true;
        }

        var reserved = RentReservations();
        try
        {
            foreach (var requirement in recipe.m_resources)
            {
                if (!Relevant(player, requirement))
                {
                    continue;
                }

                var name = requirement.m_resItem.m_itemData.m_shared.m_name;
                var amount = requirement.GetAmount(1);
                var accepted = false;
                for (var quality = 1; quality <= requirement.m_resItem.m_itemData.m_shared.m_maxQuality; quality++)
                {
                    var key = BatchMath.Key(name, quality);
                    // `earlier` is what a previous requirement for the same name and quality
                    // already reserved in this recipe, so two entries never claim the same stack.
                    reserved.TryGetValue(key, out var earlier);
                    if (Count(player, name, quality) + CountHeld(name, quality, true) - earlier < amount)
                    {
                        continue;
                    }

                    CraftingScope.SuppressBegin();
                    int stored;
                    try
                    {
                        stored = player.GetInventory().CountItems(name, quality);
                    }
                    finally
                    {
                        CraftingScope.SuppressEnd();
                    }

                    // Example: earlier 0, amount 5, 2 in the inventory and none held gives missing
                    // 3, taken from containers. If fewer than 3 arrive, Begin fails.
                    var missing = Math.Max(0, earlier + amount - stored - CountHeld(name, quality, true));
                    if (missing > 0
                        && ItemSources.TakeShared(player.transform.position, name, missing, quality, true, Hold)
                        != missing)
                    {
                        return false;
                    }

                    reserved[key] = earlier + amount;
                    accepted = true;
                    break;
                }

                // Vanilla allows one selected ingredient and consumes its extra amount.
                if (recipe.m_requireOnlyOneIngredient && accepted)
                {
                    Active = true;
                    return true;
                }

                // For a normal recipe, one requirement that no quality can cover fails the whole
                // craft.
                if (!recipe.m_requireOnlyOneIngredient && !accepted)
                {
                    return false;
                }
            }

            // Reached with every requirement covered for a normal recipe, or with no ingredient
            // found for a one-of recipe.
            Active = !recipe.m_requireOnlyOneIngredient;
            return Active;
        }
        finally
        {
            ReturnReservations(reserved);
        }
    }

    /// <summary>
    /// Example: a held stack of 130 with a maximum stack size of 50 goes back as 50, 50 and 30. Any
    /// chunk the inventory will not take is dropped just above the player.
    /// </summary>
    public static void End(Player player)
    {
        Active = false;
        try
        {
            foreach (var item in Held)
            {
                var remaining = item.m_stack;
                while (remaining > 0)
                {
                    var chunk = item.Clone();
                    chunk.m_stack = Math.Min(remaining, item.m_shared.m_maxStackSize);
                    remaining -= chunk.m_stack;
                    if (!player.GetInventory().AddItem(chunk))
                    {
                        ItemDrop.DropItem(
                            chunk,
                            chunk.m_stack,
                            player.transform.position + UnityEngine.Vector3.up,
                            UnityEngine.Quaternion.identity);
                    }
                }
            }
        }
        finally
        {
            // `Held` is cleared and counts refreshed even if adding or dropping throws.
            Held.Clear();
            ItemSources.InvalidateCounts();
        }
    }
}
