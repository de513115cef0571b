using WarehouseInventory.Core.Data;
using WarehouseInventory.Core.Models;

namespace WarehouseInventory.Core.Services;

/// <summary>
/// One PART, with everywhere it lives: the same part sitting in two places is one part with
/// two locations, and the counted stock is the total across them. Everything that talks
/// about stock (totals, status colours, reorder lists) works from a part, so location rows
/// never read as duplicates.
/// </summary>
public sealed class PartGroup
{
    /// <summary>
    /// The list is kept as given, not copied or sorted; Group passes it already ordered.
    /// </summary>
    public PartGroup(IReadOnlyList<Part> locations)
    {
        Locations = locations;
    }

    /// <summary>
    /// The rows of this part, one per place it is kept.
    /// </summary>
    public IReadOnlyList<Part> Locations { get; }

    /// <summary>
    /// Needs at least one location. Group never builds an empty one, since GroupBy yields no empty
    /// groups.
    /// </summary>
    Part First => Locations[0];

    // IDENTITY is the part's (owner, maker, part number), which is what StockLevels.KeyFor
    // merges on, so any row answers it. What varies by place is Locations, so that is what
    // a caller asks for.
    public int OwnerId => First.OwnerId;
    /// <summary>
    /// These come from the first row's own text. Rows merged because their spellings normalize
    /// alike show the first row's spelling.
    /// </summary>
    public string OwnerCode => First.OwnerCode;
    public string Manufacturer => First.Manufacturer;
    public string PartNumber => First.ManufacturerPartNumber;
    public string DisplayName => First.DisplayName;

    /// <summary>What is in stock across every place it is kept.</summary>
    public int TotalQuantity => Locations.Sum(p => p.Quantity);

    public bool IsSplit => Locations.Count > 1;

    /// <summary>
    /// The first location with a minimum set supplies it, in section, aisle, id order; when rows
    /// disagree, the earliest wins. Maximum works the same way.
    /// </summary>
    public int? Minimum => Locations.Select(p => p.Minimum).FirstOrDefault(m => m is not null);
    public int? Maximum => Locations.Select(p => p.Maximum).FirstOrDefault(m => m is not null);

    // Status reads total stock against the min/max rule of the part, so it is the same at
    // every place the part lives.
    public StockStatus Status => StockStatusCalculator.Evaluate(TotalQuantity, Minimum, Maximum);
    public bool NeedsReorder => StockStatusCalculator.NeedsReorder(TotalQuantity, Minimum, Maximum);
    public int SuggestedOrderQuantity => StockStatusCalculator.SuggestedOrderQuantity(TotalQuantity, Minimum, Maximum);

    /// <summary>Where this part lives, for the reorder list: one place reads as its location,
    /// several read as a comma-separated list.</summary>
    public string WhereItIs => string.Join(", ", Locations.Select(p => p.Location.Length == 0 ? "(no location)" : p.Location));

    /// <summary>How a location reads in the stock screens: the total on hand for a part that
    /// is only in one place, or its own count plus the total for a split one, so "12 here" is
    /// never read as "12 in total".</summary>
    public string Describe(Part here)
    {
        // A part with 12 here out of 30 across 3 places reads "12 here  ·  30 in total across 3
        // places".
        return IsSplit ? $"{here.Quantity} here  ·  {TotalQuantity} in total across {Locations.Count} places" : $"{TotalQuantity} on hand";
    }
}

/// <summary>
/// Merges the per-place rows into parts, and indexes that back onto rows, so totals,
/// min/max and the status all look at the part rather than at one of its rows.
/// </summary>
public static class StockLevels
{
    /// <summary>The part's identity within its owner (makers and part numbers match however
    /// they were typed), and nothing else: where it lives is its Locations.</summary>
    public static string KeyFor(Part part) => part.OwnerId + "|" + PartIdentity.Normalize(part.Manufacturer) + "|" + PartIdentity.Normalize(part.ManufacturerPartNumber);

    /// <summary>One entry per part, with its locations in a stable order (section, aisle, id).</summary>
    public static IReadOnlyList<PartGroup> Group(IEnumerable<Part> parts)
    {
        // GroupBy keeps the order in which each key first appears, so parts follow the input
        // order; only the locations within a part are sorted.
        return [.. parts.GroupBy(KeyFor).Select(g => new PartGroup(g.OrderBy(p => p.Section).ThenBy(p => p.Aisle).ThenBy(p => p.Id).ToList()))];
    }

    /// <summary>Every location of every part, each pointing at its part, for grid lookups.</summary>
    public static Dictionary<int, PartGroup> ByPartId(IEnumerable<Part> parts)
    {
        Dictionary<int, PartGroup> map = [];
        foreach (PartGroup group in Group(parts))
        {
            foreach (Part p in group.Locations)
            {
                // Every row of a split part maps to the same group, so any row's id finds the
                // whole part's total and status.
                map[p.Id] = group;
            }
        }
        return map;
    }
}
