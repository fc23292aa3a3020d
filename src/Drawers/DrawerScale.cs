namespace TortaTra.Drawers;

/// <summary>
/// The scale a drawer is built at.
/// </summary>
internal static class DrawerScale
{
    /// <summary>Two thirds of the original width.</summary>
    public const float Width = 2f / 3f;
}
