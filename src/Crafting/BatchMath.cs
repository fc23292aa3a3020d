using System;
using System.Collections.Generic;

namespace TortaTra.Crafting
{
    // How many crafts a stock allows, counted with the same first-match rule as payment:
    // a quality-1 stack is consumed before a quality-2 one. The common single-quality
    // case is computed in closed form; the walk only runs for mixed-quality stock
    // or "one of" lists.
    internal static class BatchMath
    {
        /// <summary>
        /// Upper bound on any batch, and the result when nothing limits it.
        /// </summary>
        public const int Limit = 999;

        /// <summary>
        /// Reused between calls to avoid allocating; not safe for overlapping calls.
        /// </summary>
        private static readonly Dictionary<StockKey, int> Simulated = new Dictionary<StockKey, int>(32);
        private static readonly Dictionary<string, int> Needed = new Dictionary<string, int>(8);

        public static StockKey Key(string name, int quality) => new StockKey { Name = name, Quality = quality };

        internal struct Cost
        {
            public string Name;
            public int Amount;
            public int MaxQuality;
        }

        private static bool SingleQuality(List<Cost> costs)
        {
            foreach (var c in costs)
                if (c.MaxQuality > 1)
                    return false;
            return true;
        }

        /// <summary>
        /// Returns how many full crafts the stock covers, from 0 to Limit. Stock is keyed by name
        /// and quality; only quality 1 is read in the closed form.
        /// </summary>
        public static int Maximum(List<Cost> costs, Dictionary<StockKey, int> stock, bool alternatives)
        {
            if (costs.Count == 0)
                return alternatives ? 0 : Limit;  // a recipe should have costs; defensive.

            // Closed form: with every cost single-quality the walk and the division agree.
            if (!alternatives && SingleQuality(costs))
            {
                Needed.Clear();
                foreach (var c in costs)
                    if (c.Amount > 0)
                    {
                        Needed.TryGetValue(c.Name, out int earlier);
                        // Costs with the same name are summed. Example: 2 wood plus 3 wood need 5
                        // per craft, so 12 held allow 2.
                        Needed[c.Name] = earlier + c.Amount;
                    }
                int limit = Limit;
                foreach (var n in Needed)
                {
                    stock.TryGetValue(Key(n.Key, 1), out int held);
                    int fits = held / n.Value;
                    if (fits < limit) limit = fits;
                    if (limit == 0) return 0;
                }
                return limit;
            }

            // Mixed qualities or "one of" lists: walk it once, picking exactly as the
            // payment does - first quality 1..maxQuality with a stack big enough (or
            // any named ingredient in "one of" mode) - against a copy of the stock.
            Simulated.Clear();
            // Works on a copy, so the caller's stock is never changed.
            foreach (var kv in stock)
                Simulated[kv.Key] = kv.Value;

            var s = Simulated;
            for (int craft = 0; craft < Limit; craft++)
            {
                bool built = false;
                foreach (var cost in costs)
                {
                    built = false;
                    for (int quality = 1; quality <= cost.MaxQuality; quality++)
                    {
                        var key = Key(cost.Name, quality);
                        s.TryGetValue(key, out int have);
                        if (have >= cost.Amount)
                        {
                            s[key] = have - cost.Amount;
                            built = true;
                            break;
                        }
                    }
                    if (alternatives && built)
                        break;                      // one named ingredient is enough
                    if (!alternatives && !built)
                        return craft;               // short on this ingredient: done
                }
                // In "one of" mode, built stays false only when no ingredient could be paid;
                // otherwise the last cost was paid.
                if (!built)
                    return craft;                   // "one of" list came up empty
            }
            return Limit;
        }

        internal struct StockKey : IEquatable<StockKey>
        {
            public string Name;
            public int Quality;
            public bool Equals(StockKey other) => Name == other.Name && Quality == other.Quality;
            public override bool Equals(object obj) => obj is StockKey key && Equals(key);
            /// <summary>
            /// Throws if Name is null, so keys need a name.
            /// </summary>
            public override int GetHashCode() => Name.GetHashCode() * 397 ^ Quality;
        }
    }
}
