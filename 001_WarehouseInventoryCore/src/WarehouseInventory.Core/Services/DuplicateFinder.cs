using WarehouseInventory.Core.Data;
using WarehouseInventory.Core.Models;

namespace WarehouseInventory.Core.Services;

/// <summary>Finds parts that look like they have been entered twice, which is how duplicates get in.</summary>
/// <remarks>
/// Tools are never made one row: the serial number tells same and different apart, so two
/// tools only count as duplicates when that is uncertain. Materials go by the supplier's number,
/// and part is matched before case: "C-999" and "c-999" can be one material.
/// </remarks>
public sealed class DuplicateFinder
{
    private readonly IPartRepository _repository;

    /// <summary>Creates a finder over <paramref name="repository"/>.</summary>
    public DuplicateFinder(IPartRepository repository) => _repository = repository;

    /// <summary>
    /// Every set of likely duplicates, sorted by owner then part number (a stable order).
    /// <paramref name="scope"/> limits the search; no scope searches everything.
    /// </summary>
    public IReadOnlyList<DuplicateGroup> Find(PartFilter? scope = null)
    {
        // Tool owners are matched by Id, so every owner not flagged as tool inventory is treated
        // as materials.
        var toolOwners = _repository.GetOwners(true)
            .Where(o => o.IsToolInventory)
            .Select(o => o.Id)
            .ToHashSet();

        var groups = new List<DuplicateGroup>();
        foreach (var inOwner in _repository.Search(scope ?? PartFilter.All).GroupBy(p => p.OwnerId))
        {
            var isTools = toolOwners.Contains(inOwner.Key);
            foreach (var same in inOwner.GroupBy(p => GroupKey(p, isTools)))
            {
                // Sorting by place and then Id fixes row order inside a group, so repeated runs
                // list them alike.
                var rows = same
                    .OrderBy(p => p.Section)
                    .ThenBy(p => p.Aisle)
                    .ThenBy(p => p.Id)
                    .ToList();
                // A lone row is never a duplicate, whatever its spelling or serial.
                if (rows.Count < 2)
                {
                    continue;
                }
                if (isTools)
                {
                    // Same serial, listed twice: one tool counted twice is the single most likely
                    // reason a tool list runs long. Otherwise they are two tools.
                    if (rows.Where(r => r.SerialNumber.Length > 0)
                            .Select(r => PartIdentity.Normalize(r.SerialNumber)).Distinct().Count()
                        != rows.Count)
                    {
                        // A blank serial also lands here, because it is left out of the distinct
                        // count: serials X1, blank and X2 give 2 against 3 rows.
                        groups.Add(new DuplicateGroup(DuplicateReason.PossiblySameTool, rows));
                    }
                    continue;
                }
                // Only a spelling difference, on its own, is a duplicate: several stock rows under
                // one supplier number are the part in several places.
                if (ReasonFor(rows) == DuplicateReason.SpeltDifferently)
                {
                    groups.Add(new DuplicateGroup(DuplicateReason.SpeltDifferently, rows));
                }
            }
        }

        return groups
            .OrderBy(g => g.OwnerCode, StringComparer.OrdinalIgnoreCase)
            .ThenBy(g => g.PartNumber, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>The duplicate sets <paramref name="part"/> belongs to, if any.</summary>
    public IReadOnlyList<DuplicateGroup> FindFor(Part part) =>
        Find().Where(g => g.Parts.Any(p => p.Id == part.Id)).ToList();

    private static string GroupKey(Part part, bool isTools)
    {
        // The separator keeps fields apart, so a manufacturer ending in a part number's start
        // cannot merge with another.
        var key = PartIdentity.Normalize(part.Manufacturer) + "|" +
                  PartIdentity.Normalize(part.ManufacturerPartNumber);
        // Materials pool across people (100 un-issued bolts); tools are held by one person each,
        // so the same tool with two holders means two tools, not a duplicate.
        return isTools ? key + "|" + PartIdentity.Normalize(part.AssignedTo) : key;
    }

    /// <summary>
    /// Case counts here although grouping ignored what Normalize removes, so "C-999" beside "c-999"
    /// is a spelling difference. Surrounding spaces alone are not, since each value is trimmed
    /// first.
    /// </summary>
    private static DuplicateReason ReasonFor(IReadOnlyList<Part> rows) =>
        rows.Select(p => p.ManufacturerPartNumber.Trim()).Distinct(StringComparer.Ordinal).Count() > 1
            ? DuplicateReason.SpeltDifferently
            : DuplicateReason.SamePartInSeveralPlaces;
}
