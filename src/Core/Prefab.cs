using System;
using System.Collections.Generic;
using UnityEngine;

namespace TortaTra.Core;

/// <summary>
/// Prefab names of objects, with the "(Clone)" suffix cut off. The result is
/// cached per instance ID.
/// </summary>
internal static class Prefab
{
    /// <summary>
    /// Instance IDs are unique only while the object lives; a reused ID after ClearCache is looked
    /// up afresh.
    /// </summary>
    private static readonly Dictionary<int, string> NameCache = new(512);

    internal static string NameOf(GameObject go)
    {
        if (go == null)
            return string.Empty;
        int id = go.GetInstanceID();
        if (NameCache.TryGetValue(id, out var cached))
            return cached;

        var name = go.name;
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        // A name that starts with "(Clone)" keeps its full name, since the cut needs at least one
        // character before it.
        if (i > 0)
            name = name.Substring(0, i);
        // Bounded: the cache starts over once it grows large.
        if (NameCache.Count > 4096)
            NameCache.Clear();
        NameCache[id] = name;
        return name;
    }

    /// <summary>
    /// The prefab name of the item's drop prefab.
    /// </summary>
    internal static string NameOf(ItemDrop.ItemData item)
    {
        if (item == null || item.m_dropPrefab == null)
            return string.Empty;
        return NameOf(item.m_dropPrefab);
    }

    /// <summary>Shorthand for <see cref="NameOf(GameObject)"/> of the component’s own game object.</summary>
    internal static string NameOf(Component component)
        => component != null ? NameOf(component.gameObject) : string.Empty;

    /// <summary>
    /// Drops the cached prefab names.
    /// </summary>
    internal static void ClearCache()
        => NameCache.Clear();
}
