namespace WarehouseInventory.Core.Data;

/// <summary>
/// Every property's default applies no restriction, so a new filter matches every part. All builds
/// a fresh instance on each read, so changing one never alters another.
/// </summary>
public sealed class PartFilter
{
    /// <summary>Free text to search the catalogue for, or null for no search.</summary>
    public string? SearchText { get; set; }

    /// <summary>Null for no filtering by location at that level, a name for that exact location.</summary>
    public string? Section { get; set; }
    public string? Aisle { get; set; }

    /// <summary>The owners to restrict to; empty for all of them.</summary>
    public IReadOnlyCollection<int> OwnerIds { get; set; } = [];

    /// <summary>True restricts instead to the parts that want restocking: a minimum is set and the
    /// count has fallen to it or below.</summary>
    public bool BelowMinimumOnly { get; set; }

    /// <summary>A filter that lets every part through.</summary>
    public static PartFilter All => new();
}
