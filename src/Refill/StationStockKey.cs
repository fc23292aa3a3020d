/*
 * An equatable key made of a prefab name and two integer coordinates, for use in dictionary
 * lookups, with its hash computed once in the constructor.
 */
using System;

namespace TortaTra.Refill
{
    internal readonly struct StationStockKey : IEquatable<StationStockKey>
    {
        private readonly string _prefab;
        private readonly int _x;
        private readonly int _z;
        private readonly int _hashCode;

        public StationStockKey(string prefab, int x, int z)
        {
            _prefab = prefab;
            _x = x;
            _z = z;
            // Multiplying by the odd prime 397 between the XORs spreads the fields, so swapping x
            // and z usually changes the hash. A null prefab contributes 0.
            _hashCode = (((prefab != null ? prefab.GetHashCode() : 0) * 397 ^ x) * 397) ^ z;
        }

        public bool Equals(StationStockKey other)
        {
            return _x == other._x && _z == other._z && _prefab == other._prefab;
        }

        public override bool Equals(object obj)
        {
            return obj is StationStockKey && Equals((StationStockKey)obj);
        }

        public override int GetHashCode()
        {
            return _hashCode;
        }
    }
}
