namespace WarehouseInventory.Core.Models;

/// <summary>What an owner's folder holds. Stored as its number: an owner with no kind is stock.</summary>
public enum OwnerKind
{
    Stock = 0,
    Tools = 1,
}
