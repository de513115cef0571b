/*
 * Holds one spreadsheet row read for import as settable fields, with Columns recording which
 * headers the row carried so Has can tell an absent column from an empty value.
 */
using System.Collections.Generic;

namespace WarehouseInventory.Core.Services;

public sealed class ImportedRow
{
    /// <summary>
    /// Text fields start as empty strings rather than null, so a column the row lacks still reads
    /// as an empty value.
    /// </summary>
    public string OwnerCode { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string PartNumber { get; set; } = "";
    public string Vendor { get; set; } = "";
    public string AssignedTo { get; set; } = "";
    public string SerialNumber { get; set; } = "";
    public string AssetTag { get; set; } = "";
    public string Description { get; set; } = "";
    public string Section { get; set; } = "";
    public string Aisle { get; set; } = "";
    public string UnitOfMeasure { get; set; } = "";
    public string Notes { get; set; } = "";
    public ISet<string> Columns { get; set; } = new HashSet<string>();
    public int? PartId { get; set; }

    public bool IdTrusted { get; set; }

    /// <summary>
    /// Yields PartId only while IdTrusted is set; otherwise null, even when PartId holds a number.
    /// </summary>
    public int? TrustedId => IdTrusted ? PartId : null;
    public int Quantity { get; set; }
    public int? Minimum { get; set; }
    public int? Maximum { get; set; }
    public bool Has(string column) => Columns.Contains(column);

    /// <summary>The sheet and row a message should point at, e.g. "Power Tool!8".</summary>
    public string Where => $"{SheetName}!{RowNumber}";

    public int RowNumber { get; set; }
    public string SheetName { get; set; } = "";
}
