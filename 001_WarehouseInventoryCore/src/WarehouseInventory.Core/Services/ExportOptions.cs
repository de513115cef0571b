using WarehouseInventory.Core.Data;
using WarehouseInventory.Core.Models;

namespace WarehouseInventory.Core.Services;

public sealed class ExportOptions
{
    /// <summary>Empty means "every owner".</summary>
    public IReadOnlyCollection<int> OwnerIds { get; set; } = Array.Empty<int>();
    public SheetLayout Layout { get; set; }
    public bool IncludeReorderSheet { get; set; } = true;
    public bool IncludeHistorySheet { get; set; }
    public bool ColorCodeRows { get; set; } = true;
    public StatusPalette StatusColors { get; set; } = new();

    // Empty means no file has been chosen yet; it cannot be mistaken for a file.
    public string FilePath { get; set; } = "";

    /// <summary>
    /// A dated name for exports, so saving does not rely on someone renaming the file. Takes
    /// the local time explicitly, and says "All" rather than nothing for a whole-inventory
    /// export, because a name with two adjacent underscores reads as a typo.
    /// </summary>
    public static string SuggestFileName(IEnumerable<string> ownerCodes, DateTime localNow)
    {
        // Codes are joined with hyphens, so owners ABC and XYZ give "Inventory_ABC-XYZ_" followed
        // by the day as yyyy-MM-dd and ".xlsx"; no codes gives "Inventory_All_".
        var codes = ownerCodes.ToList();
        string who = codes.Count == 0 ? "All" : string.Join("-", codes);
        return $"Inventory_{who}_{localNow:yyyy-MM-dd}.xlsx";
    }
}
