/*
 * Title caches: the level and language start at -1, and the on flag starts true.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using TortaTra.Core;

namespace TortaTra.UI
{
    internal static partial class ExtraInventory
    {
        private static int _backpackTitleLevel = -1;
        private static int _backpackTitleLanguage = -1;

        private static bool _backpackWasOn = true;
    }
}
