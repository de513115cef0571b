namespace WarehouseInventory.Core.Services;

/// <summary>Where a part's total stands against its minimum and maximum.</summary>
public enum StockStatus
{
    Unknown,
    Ok,
    OutOfStock,
    Below,
    AtMinimum,
    OverMaximum,
}

/// <summary>How large the text on screen is.</summary>
public enum UiScale
{
    Normal,
    Large,
    ExtraLarge,
}

/// <summary>How an export lays out its parts: a sheet for each owner, or every owner on one sheet.</summary>
public enum SheetLayout
{
    OneSheetPerOwner,
    SingleSheet,
}

/// <summary>Why a set of rows looks like one part entered twice.</summary>
public enum DuplicateReason
{
    SpeltDifferently,
    SamePartInSeveralPlaces,
    PossiblySameTool,
}

/// <summary>What an imported row would do to the stored parts.</summary>
public enum ChangeKind
{
    NewPart,
    Updated,
    MissingFromFile,
    Unresolved,
}
