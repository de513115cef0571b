namespace WarehouseInventory.Core.Models;

/// <summary>
/// One recorded change to one part's count. The part's OwnerCode, part number and place travel
/// in the row too, so the list still reads after (or without) the part it concerned.
/// </summary>
public sealed class CountHistoryEntry
{
    public int Id { get; set; }

    /// <summary>The part this change concerned.</summary>
    public int PartId { get; set; }

    /// <summary>
    /// The count before the change; with NewQuantity it gives Delta.
    /// </summary>
    public int PreviousQuantity { get; set; }
    public int NewQuantity { get; set; }

    /// <summary>What kind of change this was.</summary>
    public HistoryKind Kind { get; set; }

    /// <summary>
    /// Signed: positive when the count rose, negative when it fell, e.g. 12 to 9 gives -3.
    /// </summary>
    public int Delta => NewQuantity - PreviousQuantity;
    public bool IsCountChange => Kind == HistoryKind.Count;

    /// <summary>UTC; displayed in local time.</summary>
    public DateTime ChangedUtc { get; set; }
    /// <summary>
    /// Empty rather than null when there is no note.
    /// </summary>
    public string Note { get; set; } = "";
    public string OwnerCode { get; set; } = "";
    public string ManufacturerPartNumber { get; set; } = "";

    // Where the part was at the time of the change, carried with the entry so a change row
    // still reads after the part has moved on, or is gone.
    public string Section { get; set; } = "";
    public string Aisle { get; set; } = "";
}
