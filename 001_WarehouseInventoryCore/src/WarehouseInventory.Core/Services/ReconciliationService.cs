/*
 * Compare walks each imported row: it resolves the owner, looks for the stored part first by ID
 * and then by identity, and records the row as a new part, an update, an unresolved row or an
 * unchanged count. Parts of the owners named in the file that no row reached are then added as
 * missing. Nothing is written until Apply, which the caller runs after the user has set Selected
 * on the changes in the ChangeSet. Apply saves the ticked new and updated parts inside one
 * repository transaction, and the first failure ends the whole batch.
 */
using WarehouseInventory.Core.Data;
using WarehouseInventory.Core.Models;

namespace WarehouseInventory.Core.Services;

public sealed record FieldChange(string Field, string OldValue, string NewValue)
{
    /// <summary>
    /// A blank side shows as "(blank)", so FieldChange("Serial", "", "A1") reads "Serial (blank)
    /// -&gt; A1"; Summary joins these strings for updates.
    /// </summary>
    public override string ToString()
        => $"{Field} {(OldValue.Length == 0 ? "(blank)" : OldValue)} -> {(NewValue.Length == 0 ? "(blank)" : NewValue)}";
}

public sealed class PartChange
{
    public ChangeKind Kind { get; init; }
    public string OwnerCode { get; init; } = "";
    public string PartNumber { get; init; } = "";
    public string Location { get; init; } = "";
    public Part? Existing { get; init; }
    public ImportedRow? Row { get; init; }
    public IReadOnlyList<FieldChange> Fields { get; init; } = Array.Empty<FieldChange>();
    public string Note { get; init; } = "";

    /// <summary>Whether the user has ticked this change to be applied.</summary>
    public bool Selected { get; set; }

    /// <summary>
    /// Unresolved and MissingFromFile changes are never written, even when Selected is set.
    /// </summary>
    public bool CanApply => Kind is ChangeKind.NewPart or ChangeKind.Updated;

    /// <summary>
    /// With no fields, the note carries the meaning, as for unresolved or missing parts. A new part
    /// lists only non-blank values, such as "Manufacturer Acme,  Part # X1", because its diff is
    /// against an empty Part.
    /// </summary>
    public string Summary => Fields.Count == 0
        ? Note
        : Kind == ChangeKind.NewPart
            ? string.Join(",  ", Fields.Where(f => f.NewValue.Length > 0).Select(f => $"{f.Field} {f.NewValue}"))
            : string.Join(";  ", Fields);

    /// <summary>
    /// Missing parts have no row, so they show an empty source.
    /// </summary>
    public string Source => Row?.Where ?? "";
}

public sealed class ChangeSet
{
    public List<PartChange> Changes { get; } = [];
    public List<string> Warnings { get; } = [];
    /// <summary>
    /// Rows that matched a part with no difference are only counted here and never appear in
    /// Changes.
    /// </summary>
    public int UnchangedCount { get; set; }

    public int NewCount => Changes.Count(c => c.Kind == ChangeKind.NewPart);
    public int UpdatedCount => Changes.Count(c => c.Kind == ChangeKind.Updated);
    public int MissingCount => Changes.Count(c => c.Kind == ChangeKind.MissingFromFile);
    public bool HasApplicableChanges => Changes.Any(c => c.CanApply);
}

/// <summary>
/// Turns what a workbook says into what SQLite should look like, without changing SQLite until
/// the user has ticked boxes. A row is matched by the part's ID first, provided it belongs to
/// the same owner and part number, and otherwise by the part's identity.
/// </summary>
public sealed class ReconciliationService
{
    private readonly IPartRepository _repository;

    public ReconciliationService(IPartRepository repository)
    {
        _repository = repository;
    }

    /// <summary>What applying the workbook would change, row by row. Nothing is written here.</summary>
    public ChangeSet Compare(ImportResult import)
    {
        var changeSet = new ChangeSet();
        // Inactive owners are included and codes match case-insensitively, so a cell "abc" finds
        // owner "ABC"; Apply builds the same lookup.
        var owners = _repository.GetOwners(includeInactive: true)
            .ToDictionary(o => o.Code, o => o, StringComparer.OrdinalIgnoreCase);
        // ownerIdsInFile limits the missing-part search to owners the file mentions. seenPartIds
        // holds every matched part, unchanged ones included, so duplicates can be caught and
        // matched parts are not reported as missing.
        var ownerIdsInFile = new HashSet<int>();
        var seenPartIds = new HashSet<int>();

        foreach (var row in import.Rows)
        {
            if (!owners.TryGetValue(row.OwnerCode, out var owner))
            {
                changeSet.Changes.Add(Unresolved(row, row.OwnerCode,
                    $"There is no owner {row.OwnerCode} - add it under File ▸ Settings ▸ Owners, or correct the cell."));
                continue;
            }
            ownerIdsInFile.Add(owner.Id);

            var gone = "";
            // A non-empty gone means the ID pointed to a deleted part or to another owner's part.
            // In that case the identity match is skipped and the row becomes an unticked new part.
            // An ID whose part number differs leaves gone empty, so matching by identity still
            // runs.
            var existing = row.TrustedId is int id ? MatchById(row, owner, id, changeSet, out gone) : null;
            if (existing is null && gone.Length == 0) existing = MatchByIdentity(row, owner.Id);

            if (existing is null)
            {
                // The row is diffed against a blank Part, so every column it has with a non-blank
                // value is listed as a field.
                changeSet.Changes.Add(new PartChange
                {
                    Kind = ChangeKind.NewPart,
                    OwnerCode = owner.Code,
                    PartNumber = row.PartNumber,
                    Location = Location(row.Section, row.Aisle),
                    Row = row,
                    Fields = Diff(new Part(), row),
                    Note = gone,
                    Selected = gone.Length == 0,
                });
            }
            else if (!seenPartIds.Add(existing.Id))
            {
                // The first row that matched this part keeps the update or unchanged count, and
                // each later row for it ends up here.
                changeSet.Changes.Add(Unresolved(row, owner.Code,
                    $"Another row of this file is also {existing.ManufacturerPartNumber} at {existing.Location} - only one of them can update it."));
            }
            else if (Diff(existing, row) is { Count: > 0 } fields)
            {
                changeSet.Changes.Add(new PartChange
                {
                    Kind = ChangeKind.Updated,
                    OwnerCode = owner.Code,
                    PartNumber = existing.ManufacturerPartNumber,
                    Location = existing.Location,
                    Existing = existing,
                    Row = row,
                    Fields = fields,
                    Selected = true,
                });
            }
            else
            {
                changeSet.UnchangedCount++;
            }
        }

        // This has to run after the loop, so that seenPartIds holds every part matched by any row.
        AddMissing(changeSet, ownerIdsInFile, seenPartIds);
        // Warnings from MatchById come first, and warnings from reading the workbook follow them.
        changeSet.Warnings.AddRange(import.Warnings);
        return changeSet;
    }

    private static PartChange Unresolved(ImportedRow row, string ownerCode, string note)
    {
        return new PartChange
        {
            Kind = ChangeKind.Unresolved,
            OwnerCode = ownerCode,
            PartNumber = row.PartNumber,
            Location = Location(row.Section, row.Aisle),
            Row = row,
            Note = note,
        };
    }

    /// <summary>
    /// There are three outcomes. A missing or foreign ID returns null with an explanation in gone.
    /// A part-number mismatch returns null with a warning and an empty gone. Otherwise the stored
    /// part is returned.
    /// </summary>
    private Part? MatchById(ImportedRow row, Owner owner, int id, ChangeSet changeSet, out string gone)
    {
        gone = "";
        var candidate = _repository.GetById(id);
        if (candidate is null)
        {
            gone = $"Had ID {id}, which no longer exists - deleted or merged since this sheet was exported. " +
                   "Tick only if it really should come back.";
            return null;
        }
        if (candidate.OwnerId != owner.Id)
        {
            gone = $"Had ID {id}, which is {candidate.OwnerCode}'s {candidate.ManufacturerPartNumber}, not {owner.Code}'s - " +
                   "the Owner cell may have been changed. Tick only if it really should be added.";
            return null;
        }
        // Both part numbers pass through the same normalization, so only a real difference counts;
        // the caller then falls back to MatchByIdentity.
        if (PartIdentity.Normalize(candidate.ManufacturerPartNumber) != PartIdentity.Normalize(row.PartNumber))
        {
            changeSet.Warnings.Add($"{row.Where}: ID {id} belongs to {candidate.ManufacturerPartNumber}, not {row.PartNumber} - " +
                                   "matched by part number and location instead.");
            return null;
        }
        return candidate;
    }

    private Part? MatchByIdentity(ImportedRow row, int ownerId)
    {
        // The probe Part carries only the owner and the row's identifying fields; the repository
        // decides which of them must agree.
        return _repository.FindByIdentity(new Part
        {
            OwnerId = ownerId,
            Manufacturer = row.Manufacturer,
            ManufacturerPartNumber = row.PartNumber,
            Section = row.Section,
            Aisle = row.Aisle,
            AssignedTo = row.AssignedTo,
            SerialNumber = row.SerialNumber,
            AssetTag = row.AssetTag,
        });
    }

    /// <summary>
    /// This builds the Part that Apply saves for a new row, taking every value from the row except
    /// Quantity.
    /// </summary>
    private static Part ToPart(ImportedRow row, Owner owner)
    {
        // Without a Count column a new part counts as one on hand, unless its owner is
        // explicitly not a tool inventory, in which case it counts as none.
        int quantity = row.Has("quantity") ? row.Quantity
            : owner.IsToolInventory ? 1
            : 0;

        return new Part
        {
            OwnerId = owner.Id,
            Manufacturer = row.Manufacturer,
            ManufacturerPartNumber = row.PartNumber,
            Vendor = row.Vendor,
            AssignedTo = row.AssignedTo,
            SerialNumber = row.SerialNumber,
            AssetTag = row.AssetTag,
            Description = row.Description,
            Section = row.Section,
            Aisle = row.Aisle,
            Quantity = quantity,
            Minimum = row.Minimum,
            Maximum = row.Maximum,
            UnitOfMeasure = row.UnitOfMeasure,
            Notes = row.Notes,
        };
    }

    /// <summary>
    /// Only columns the file actually has are compared, so a column left out of the sheet never
    /// shows as a change. Values are compared after flattening, but they are reported only trimmed.
    /// </summary>
    private static List<FieldChange> Diff(Part existing, ImportedRow row)
    {
        // A multi-line value must not show as changed only because the file uses CRLF line
        // endings where the stored value uses LF.
        static string Flatten(string value) => value.Replace("\r\n", "\n").Trim();

        var fields = new List<FieldChange>();
        void Compare(string column, string field, string oldValue, string newValue)
        {
            if (!row.Has(column)) return;
            if (!string.Equals(Flatten(oldValue), Flatten(newValue), StringComparison.Ordinal))
                fields.Add(new FieldChange(field, oldValue.Trim(), newValue.Trim()));
        }

        Compare("manufacturer", "Manufacturer", existing.Manufacturer, row.Manufacturer);
        Compare("partnumber", "Part #", existing.ManufacturerPartNumber, row.PartNumber);
        Compare("description", "Description", existing.Description, row.Description);
        Compare("vendor", "Vendor", existing.Vendor, row.Vendor);
        Compare("assignedto", "Assigned to", existing.AssignedTo, row.AssignedTo);
        Compare("serial", "Serial", existing.SerialNumber, row.SerialNumber);
        // The Serial / Tag cell holds the asset tag only where a part has no serial, so a tag
        // is compared, and taken, only when the cell holds one.
        if (row.AssetTag.Length > 0) Compare("serial", "Asset tag", existing.AssetTag, row.AssetTag);
        Compare("section", "Section", existing.Section, row.Section);
        Compare("aisle", "Aisle", existing.Aisle, row.Aisle);
        // Quantities are compared as their integer text, so 5 against 5 is equal and 5 against 0
        // is a change.
        Compare("quantity", "Quantity", existing.Quantity.ToString(), row.Quantity.ToString());
        // Show turns null into "", so a stored blank Min against a cell holding 0 compares "" with
        // "0" and counts as a change.
        Compare("minimum", "Min", Show(existing.Minimum), Show(row.Minimum));
        Compare("maximum", "Max", Show(existing.Maximum), Show(row.Maximum));
        Compare("uom", "Units", existing.UnitOfMeasure, row.UnitOfMeasure);
        Compare("notes", "Notes", existing.Notes, row.Notes);
        return fields;
    }

    /// <summary>
    /// If no row resolved to an owner, it returns at once, so a file naming only unknown owners
    /// reports no missing parts. Missing parts are left unticked, and CanApply keeps Apply from
    /// touching them anyway.
    /// </summary>
    private void AddMissing(ChangeSet changeSet, HashSet<int> ownerIdsInFile, HashSet<int> seenPartIds)
    {
        if (ownerIdsInFile.Count == 0) return;

        var inSqlite = _repository.Search(new PartFilter { OwnerIds = ownerIdsInFile.ToList() });
        foreach (var part in inSqlite.Where(p => !seenPartIds.Contains(p.Id)))
        {
            changeSet.Changes.Add(new PartChange
            {
                Kind = ChangeKind.MissingFromFile,
                OwnerCode = part.OwnerCode,
                PartNumber = part.ManufacturerPartNumber,
                Location = part.Location,
                Existing = part,
                Note = $"In the tool ({part.Quantity} on hand) but not in this file. Nothing is deleted.",
            });
        }
    }

    /// <summary>
    /// This returns how many ticked changes were saved. Changes that are unticked, not applicable
    /// or have no row are never attempted.
    /// </summary>
    public int Apply(IEnumerable<PartChange> changes, string sourceName)
    {
        string note = "Imported from " + sourceName;
        var applied = 0;

        // New-part changes carry only the owner code, and ToPart needs the full Owner, so the
        // owners are looked up again here.
        var owners = _repository.GetOwners(includeInactive: true)
            .ToDictionary(o => o.Code, o => o, StringComparer.OrdinalIgnoreCase);
        // The filter is materialized before the transaction opens, so it is evaluated exactly
        // once.
        var ticked = changes.Where(c => c.Selected && c.CanApply && c.Row is not null).ToList();

        _repository.RunInTransaction(() =>
        {
            foreach (var change in ticked)
            {
                var row = change.Row!;
                try
                {
                    if (change.Kind == ChangeKind.NewPart)
                    {
                        // An owner deleted since Compare makes the row be skipped silently, and it
                        // is not counted.
                        if (!owners.TryGetValue(row.OwnerCode, out var owner)) continue;
                        _repository.Save(ToPart(row, owner), note);
                    }
                    else
                    {
                        // An update change normally carries the part loaded during Compare; one
                        // without it is skipped and not counted.
                        var part = change.Existing;
                        if (part is null) continue;
                        Overwrite(part, row);
                        _repository.Save(part, note);
                    }
                }
                catch (Exception ex)
                {
                    // Everything ticked rolls back, and the person is told exactly which row
                    // failed so it can be fixed in Excel and imported again.
                    throw new InvalidOperationException(
                        $"Row {row.Where} ({row.PartNumber}) could not be written: {ex.Message}\r\n\r\n" +
                        "Nothing from this import has been applied.", ex);
                }
                // Only rows that reached Save without an exception are counted, because each
                // continue above skips this increment.
                applied++;
            }
        });

        // When a row fails, the exception leaves this method, so no count is returned.
        return applied;
    }

    /// <summary>
    /// This mirrors the column checks in Diff, so Apply writes exactly the fields the preview
    /// showed. A present column with a blank cell clears the stored value, an absent column leaves
    /// it as it is, and an empty asset tag never overwrites a stored one.
    /// </summary>
    private static void Overwrite(Part part, ImportedRow row)
    {
        if (row.Has("manufacturer")) part.Manufacturer = row.Manufacturer;
        if (row.Has("partnumber")) part.ManufacturerPartNumber = row.PartNumber;
        if (row.Has("vendor")) part.Vendor = row.Vendor;
        if (row.Has("assignedto")) part.AssignedTo = row.AssignedTo;
        if (row.Has("serial")) part.SerialNumber = row.SerialNumber;
        if (row.Has("serial") && row.AssetTag.Length > 0) part.AssetTag = row.AssetTag;
        if (row.Has("description")) part.Description = row.Description;
        if (row.Has("section")) part.Section = row.Section;
        if (row.Has("aisle")) part.Aisle = row.Aisle;
        if (row.Has("quantity")) part.Quantity = row.Quantity;
        if (row.Has("minimum")) part.Minimum = row.Minimum;
        if (row.Has("maximum")) part.Maximum = row.Maximum;
        if (row.Has("uom")) part.UnitOfMeasure = row.UnitOfMeasure;
        if (row.Has("notes")) part.Notes = row.Notes;
    }

    /// <summary>
    /// For example ("A", "3") gives "A / 3", and ("A", " ") gives just "A".
    /// </summary>
    private static string Location(string section, string aisle) =>
        string.IsNullOrWhiteSpace(aisle) ? section : $"{section} / {aisle}";

    /// <summary>
    /// Null becomes an empty string, so an unset limit compares equal to a blank cell.
    /// </summary>
    private static string Show(int? value) => value?.ToString() ?? "";
}
