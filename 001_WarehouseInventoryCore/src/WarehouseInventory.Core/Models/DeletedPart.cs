namespace WarehouseInventory.Core.Models;

/// <summary>
/// A deleted part, kept whole, so it can be restored and so the recently-deleted list shows
/// its maker and part number rather than a bare id.
/// </summary>
public sealed class DeletedPart
{
    public int Id { get; set; }
    public int OwnerId { get; set; }
    /// <summary>
    /// Kept next to OwnerId so the list can show the owner without looking it up.
    /// </summary>
    public string OwnerCode { get; set; } = "";
    public string ManufacturerPartNumber { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public int Quantity { get; set; }
    public string Section { get; set; } = "";
    /// <summary>
    /// A whitespace-only aisle counts as none in Location: section "B2" with aisle " " reads just
    /// "B2".
    /// </summary>
    public string Aisle { get; set; } = "";

    /// <summary>How a location reads: "Section / Aisle", or just the section on its own.</summary>
    public string Location => string.IsNullOrWhiteSpace(Aisle) ? Section : $"{Section} / {Aisle}";

    /// <summary>UTC; displayed in local time.</summary>
    public DateTime DeletedUtc { get; set; }

    /// <summary>The last note on the part before it went, kept on the deleted row.</summary>
    public string LastNote { get; set; } = "";
}
