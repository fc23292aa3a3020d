using System.Collections.Generic;
using UnityEngine;

namespace TortaTra.Storage
{
    internal static class ChestCategories
    {
        internal sealed class Group { }
    }
}
