namespace TortaTra.Info
{
    /// <summary>
    /// Credits each attack only once, even if the game calls the hook several times for
    /// the same one.
    ///
    /// Attack numbers only go up, so an attack more than <see cref="Capacity"/> below the
    /// highest one seen is refused, and one already in the ring is a repetition.
    /// </summary>
    internal sealed class AttackCredits
    {
        /// <summary>
        /// The ring size, and how far below the highest attack one may still be checked.
        /// </summary>
        private const int Capacity = 4096;

        // The attacks already credited, at attack % Capacity.
        private readonly long[] _credited = new long[Capacity];

        // The highest attack seen so far.
        private long _latest;

        /// <summary>True on the first ask of the attack, false on a repetition.</summary>
        internal bool Take(long attack)
        {
            // Zero and negatives are never credited, which also keeps an empty slot from matching.
            if (attack <= 0 || attack <= _latest - Capacity)
            {
                return false;
            }
            if (attack > _latest)
            {
                _latest = attack;
            }

            // Attacks 4096 apart share a slot; the window check above keeps only one of them
            // current.
            int slot = (int)(attack % Capacity);
            if (_credited[slot] == attack)
            {
                return false;
            }
            _credited[slot] = attack;
            return true;
        }
    }
}
