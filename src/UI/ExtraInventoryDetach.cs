/*
 * Keeps one reusable four-element Vector3 buffer, the size that RectTransform corner queries fill.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using TortaTra.Core;

namespace TortaTra.UI
{
    internal static partial class ExtraInventory
    {
        private static readonly Vector3[] Corners = new Vector3[4];
    }
}
