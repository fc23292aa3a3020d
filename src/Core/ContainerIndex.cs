using System;
using System.Collections.Generic;
using UnityEngine;

namespace TortaTra.Core
{
    internal static class ContainerIndex
    {
        public static bool InUse(Container container) => false;
    }
}
