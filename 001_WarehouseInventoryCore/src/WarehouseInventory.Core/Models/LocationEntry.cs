namespace WarehouseInventory.Core.Models;

/// <summary>
/// One section and aisle pair that has been used as a location, with when it was last used.
/// </summary>
public sealed class LocationEntry
{
    public string Section { get; set; } = "";
    public string Aisle { get; set; } = "";
    /// <summary>
    /// UTC, so values compare the same across time-zone and daylight changes.
    /// </summary>
    public DateTime LastUsedUtc { get; set; }
}
