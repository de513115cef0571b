using WarehouseInventory.Core.Models;

namespace WarehouseInventory.Core.Services;

/// <summary>
/// A set of rows that appear to be the same part, and why we think so.
/// </summary>
public sealed class DuplicateGroup
{
    /// <summary>
    /// parts must hold at least one row, because OwnerCode, PartNumber, Manufacturer and Describe
    /// read Parts[0].
    /// </summary>
    public DuplicateGroup(DuplicateReason reason, IReadOnlyList<Part> parts)
    {
        Reason = reason;
        Parts = parts;
    }

    public DuplicateReason Reason { get; }

    public IReadOnlyList<Part> Parts { get; }

    /// <summary>
    /// These show the first row's values, even where the rows spell them differently.
    /// </summary>
    public string OwnerCode => Parts[0].OwnerCode;

    public string PartNumber => Parts[0].ManufacturerPartNumber;

    public string Manufacturer => Parts[0].Manufacturer;

    /// <summary>
    /// Sums every row in the group, so quantities of 3 and 5 give 8.
    /// </summary>
    public int TotalQuantity => Parts.Sum(p => p.Quantity);

    /// <summary>The row we think should be kept: one with a serial number beats one without.</summary>
    public Part SuggestedSurvivor => Parts
        .OrderByDescending(p => p.SerialNumber.Trim().Length > 0)
        .ThenByDescending(p => p.Quantity)
        .ThenBy(p => p.Id)
        .First();

    /// <summary>What to show somebody deciding whether to merge.</summary>
    public string Describe() => Reason switch
    {
        DuplicateReason.SpeltDifferently =>
            "Written as " + string.Join(" / ", Parts.Select(p => p.ManufacturerPartNumber).Distinct()),
        DuplicateReason.PossiblySameTool =>
            "Listed twice for " + Parts[0].AssignedTo,
        _ =>
            "In " + string.Join(", ", Parts.Select(p => p.Location.Length == 0 ? "(no location)" : p.Location)),
    };
}
