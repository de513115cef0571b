namespace WarehouseInventory.Core.Models;

/// <summary>
/// One part in the inventory and where it is kept: its owner, how much is on hand, its minimum
/// and maximum, and the section and aisle it lives under.
/// </summary>
public sealed class Part
{
    public int Id { get; set; }

    public int OwnerId { get; set; }

    public string ManufacturerPartNumber { get; set; } = "";
    public string Vendor { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    /// <summary>What the part is, in the words printed on it, when there are any. Stored
    /// verbatim, so the catalogue reads as the manufacturer wrote it.</summary>
    public string Description { get; set; } = "";

    /// <summary>
    /// Can go negative after a bad entry; zero and below read as out of stock.
    /// </summary>
    public int Quantity { get; set; }
    /// <summary>
    /// Null means no minimum is set. Stock that is neither out nor over the maximum then reads
    /// Unknown rather than Ok, and never needs reordering.
    /// </summary>
    public int? Minimum { get; set; }
    /// <summary>
    /// Null means no maximum. A maximum below the minimum is ignored when suggesting an order,
    /// which then aims at the minimum.
    /// </summary>
    public int? Maximum { get; set; }
    /// <summary>The saved section the part is filed under.</summary>
    public string Section { get; set; } = "";
    /// <summary>The saved location within the section: a drawer number, a box, a shelf. Blank
    /// when the section is all there is.</summary>
    public string Aisle { get; set; } = "";
    /// <summary>How the locator reads: "Section / Aisle", or just the section on its own.</summary>
    public string Location => string.IsNullOrWhiteSpace(Aisle) ? Section : $"{Section} / {Aisle}";

    /// <summary>Who or what the part is assigned to; blank when it is not.</summary>
    public string AssignedTo { get; set; } = "";
    /// <summary>
    /// A serial number with any non-blank text takes precedence over the asset tag as the ToolTag.
    /// </summary>
    public string SerialNumber { get; set; } = "";
    public string AssetTag { get; set; } = "";
    public string NormManufacturer { get; set; } = "";
    public string NormPartNumber { get; set; } = "";
    public string NormAssignedTo { get; set; } = "";
    public string NormToolKey { get; set; } = "";
    public string UnitOfMeasure { get; set; } = "";
    public string Notes { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }

    /// <summary>The tool's tag: the serial number when there is one, otherwise the asset tag.</summary>
    public string ToolTag => string.IsNullOrWhiteSpace(SerialNumber) ? AssetTag : SerialNumber;

    /// <summary>The code of the owner this part files under.</summary>
    public string OwnerCode { get; set; } = "";

    /// <summary>How the part is named everywhere a person reads it: the manufacturer's name
    /// ahead of the part number whenever one is known, the number on its own when it is not.</summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Manufacturer) ? ManufacturerPartNumber : $"{Manufacturer} {ManufacturerPartNumber}";
}
