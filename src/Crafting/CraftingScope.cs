namespace TortaTra.Crafting
{
    // True only while a build or craft is being checked or paid, with no
    // suppression in effect.
    internal static class CraftingScope
    {
        /// <summary>
        /// Counters, so nested checks inside a payment stay active until the outermost one leaves.
        /// </summary>
        private static int _depth;
        private static int _suppress;

        public static bool Active => _depth > 0 && _suppress == 0;

        public static void Enter() => _depth++;

        public static void Leave()
        {
            // Clamped at zero, so an unmatched Leave cannot drive the scope negative and keep it
            // off later.
            if (_depth > 0) _depth--;
        }

        public static void SuppressBegin() => _suppress++;

        public static void SuppressEnd()
        {
            if (_suppress > 0) _suppress--;
        }

        /// <summary>
        /// Drops any nesting left after an exception skipped a Leave.
        /// </summary>
        public static void Reset()
        {
            _depth = 0;
            _suppress = 0;
        }

        // Only the local player's own inventory is ever extended.
        public static bool IsLocalPlayerInventory(Inventory inventory)
        {
            var player = Player.m_localPlayer;
            return player != null && inventory != null &&
                   ReferenceEquals(inventory, player.GetInventory());
        }
    }
}
