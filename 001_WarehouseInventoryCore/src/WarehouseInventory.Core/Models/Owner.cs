namespace WarehouseInventory.Core.Models;

/// <summary>
/// One folder of the part catalogue. DisplayOrder keeps them in the order they were set up
/// (and survives renames).
/// </summary>
public sealed class Owner
{
    public int Id { get; set; }

    public string Code { get; set; } = "";
    public string Name { get; set; } = "";

    public int DisplayOrder { get; set; }
    /// <summary>
    /// New owners start active.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>What kind of folder this is; a tool folder holds tool inventory.</summary>
    public OwnerKind Kind { get; set; }

    public bool IsToolInventory => Kind == OwnerKind.Tools;

    /// <summary>
    /// Anything that shows an Owner through ToString shows its code, not its name.
    /// </summary>
    public override string ToString() => Code;
}
