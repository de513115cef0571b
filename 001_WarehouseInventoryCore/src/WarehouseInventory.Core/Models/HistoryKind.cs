namespace WarehouseInventory.Core.Models;

/// <summary>What a history row records. Stored as its number; only a Count can be undone.</summary>
public enum HistoryKind
{
    Count = 0,
    Handover,
    Move,
    Merge,
}
