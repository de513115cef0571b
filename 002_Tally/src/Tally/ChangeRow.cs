using WarehouseInventory.Core.Services;

namespace WarehouseInventory.App;

/// <summary>One change of an import as the review grid shows it; ticking it selects the change.</summary>
public sealed class ChangeRow(PartChange change)
{
    public PartChange Change { get; } = change;

    public bool Apply
    {
        get => Change.Selected;
        // Ticking a change that cannot be applied leaves it unticked, so missing and unresolved
        // rows are never selected.
        set => Change.Selected = value && Change.CanApply;
    }

    /// <summary>
    /// Unresolved changes, and any other kind, read as "Needs a look".
    /// </summary>
    public string Kind => Change.Kind switch
    {
        ChangeKind.NewPart => "New part",
        ChangeKind.Updated => "Changed",
        ChangeKind.MissingFromFile => "Not in the file",
        _ => "Needs a look",
    };

    public string Owner => Change.OwnerCode;
    public string PartNumber => Change.PartNumber;
    public string Location => Change.Location;

    // A new row left unticked says why before what it holds.
    public string Summary => Change.Note.Length > 0 && Change.Fields.Count > 0 ? Change.Note + "  " + Change.Summary : Change.Summary;

    public string Source => Change.Source;
}
