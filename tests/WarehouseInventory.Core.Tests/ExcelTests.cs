/*
 * Exercises the round trip between the database and Excel workbooks. ExcelExportService writes a
 * workbook, ClosedXML opens or edits it, ExcelImportService reads it back, and
 * ReconciliationService compares the rows and applies them. xUnit builds a new instance for each
 * test, so every test gets its own TempDatabase, seeded with the demo data in the constructor and
 * disposed afterwards.
 */
using ClosedXML.Excel;
using WarehouseInventory.Core.Data;
using WarehouseInventory.Core.Services;

namespace WarehouseInventory.Core.Tests;

public sealed class ExcelTests : IDisposable
{
    private readonly TempDatabase _db = new();
    private SqlitePartRepository Repo => _db.Repository;

    public ExcelTests() => DemoDataSeeder.Seed(Repo);

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// The file is named after the layout, so two exports in one test do not overwrite each other.
    /// Passing no owner ids exports every owner, as the first test shows.
    /// </summary>
    private string Export(SheetLayout layout, bool history = false, params int[] owners) =>
        new ExcelExportService(Repo).Export(new ExportOptions
        {
            FilePath = _db.PathOf($"export-{layout}.xlsx"), Layout = layout, OwnerIds = owners, IncludeHistorySheet = history,
        });

    [Fact]
    public void Export_writes_a_sheet_per_owner_or_one_sheet_with_the_reorder_and_history_sheets()
    {
        using (var perOwner = new XLWorkbook(Export(SheetLayout.OneSheetPerOwner, history: true)))
        {
            Assert.Equal(["MEUS", "Repair", "MTA", "TOOLS", "Reorder", "History"], perOwner.Worksheets.Select(s => s.Name));
            // Row 2 holds the column headers; on the tools sheet the second column is Model.
            Assert.Equal("Model", perOwner.Worksheet("TOOLS").Cell(2, 2).GetString());
            Assert.Contains(perOwner.Worksheet("Reorder").Column(3).CellsUsed(), c => c.GetString() == "FR-E840-0016");
        }

        using var single = new XLWorkbook(Export(SheetLayout.SingleSheet, false, _db.Owner("MTA").Id));
        Assert.Equal(["All Parts", "Reorder"], single.Worksheets.Select(s => s.Name));
        Assert.Equal("Owner", single.Worksheet("All Parts").Cell(2, 1).GetString());
        // Counting only rows past 2 keeps the header rows out, leaving the six MTA data rows.
        Assert.Equal(6, single.Worksheet("All Parts").Column(1).CellsUsed().Count(c => c.GetString() == "MTA" && c.Address.RowNumber > 2));

        // An empty owner list gives "All", owner codes are joined with "-", and the date is
        // written year-month-day.
        Assert.Equal("Inventory_All_2026-01-31.xlsx", ExportOptions.SuggestFileName([], new DateTime(2026, 1, 31)));
        Assert.Equal("Inventory_MEUS-MTA_2026-01-31.xlsx", ExportOptions.SuggestFileName(["MEUS", "MTA"], new DateTime(2026, 1, 31)));
    }

    [Fact]
    public void An_edited_export_reads_back_as_new_changed_and_missing_rows_and_applies()
    {
        var file = Export(SheetLayout.OneSheetPerOwner);
        using (var workbook = new XLWorkbook(file))
        {
            var sheet = workbook.Worksheet("MEUS");
            // Headers are looked up by name from row 2, so the edits hit the right columns
            // whatever their order.
            var headers = sheet.Row(2).CellsUsed().ToDictionary(c => c.GetString(), c => c.Address.ColumnNumber);
            var row = sheet.Column(headers["Manufacturer Part #"]).CellsUsed().Single(c => c.GetString() == "SR-T20").Address.RowNumber;
            sheet.Cell(row, headers["Quantity"]).Value = 40;
            var gone = sheet.Column(headers["Manufacturer Part #"]).CellsUsed().Single(c => c.GetString() == "HG-KR23").Address.RowNumber;
            sheet.Row(gone).Delete();
            // The new row goes in just above the last used row, among the data rows.
            var last = sheet.LastRowUsed()!.RowNumber() - 1;
            sheet.Row(last).InsertRowsBelow(1);
            sheet.Cell(last + 1, headers["Manufacturer Part #"]).Value = "NEW-1";
            sheet.Cell(last + 1, headers["Quantity"]).Value = 3;
            sheet.Cell(last + 1, headers["Section"]).Value = "C";
            var tools = workbook.Worksheet("TOOLS");
            tools.Search("T-0001").Single().Value = "T-0050";
            workbook.Save();
        }

        var read = new ExcelImportService(Repo).Read(file);
        Assert.Contains(read.Warnings, w => w.Contains("'Reorder'"));
        var changes = new ReconciliationService(Repo).Compare(read);

        // Worked count: NEW-1 is new, SR-T20's quantity and the tool's asset tag are the two
        // updates, and HG-KR23 is missing. The demo holds 28 parts, so 28 - 2 - 1 = 25 are
        // unchanged.
        Assert.Equal((1, 2, 1), (changes.NewCount, changes.UpdatedCount, changes.MissingCount));
        Assert.Equal(25, changes.UnchangedCount);
        var updated = changes.Changes.Where(c => c.Kind == ChangeKind.Updated).ToList();
        Assert.Equal(["Quantity 48 -> 40", "Asset tag T-0001 -> T-0050"], updated.Select(c => c.Summary));
        Assert.All(updated, c => Assert.True(c.Selected));
        // A part missing from the file cannot be applied. The 3 applied are therefore the new part
        // and the two updates, and HG-KR23 survives.
        Assert.False(changes.Changes.Single(c => c.Kind == ChangeKind.MissingFromFile).CanApply);

        Assert.Equal(3, new ReconciliationService(Repo).Apply(changes.Changes, "export.xlsx"));
        var parts = Repo.Search(PartFilter.All);
        var changed = parts.Single(p => p.ManufacturerPartNumber == "SR-T20");
        Assert.Equal(40, changed.Quantity);
        // The file name passed to Apply ends up in the history note of each updated part.
        Assert.Equal("Imported from export.xlsx", Repo.GetHistoryForPart(changed.Id)[0].Note);
        Assert.Equal(3, parts.Single(p => p.ManufacturerPartNumber == "NEW-1").Quantity);
        Assert.Contains(parts, p => p.ManufacturerPartNumber == "HG-KR23");
        Assert.Contains(parts, p => p.AssetTag == "T-0050");
    }

    [Fact] // rows that cannot be matched safely are left for the person to decide
    public void Unknown_owners_gone_ids_and_two_rows_for_one_part_are_not_applied_blindly()
    {
        var sr = Repo.Search(PartFilter.All).Single(p => p.ManufacturerPartNumber == "SR-T20");
        var file = _db.PathOf("hand.xlsx");
        using (var workbook = new XLWorkbook())
        {
            var sheet = workbook.AddWorksheet("Sheet1");
            // Each row after the header targets one case: an unknown owner, two rows for one part,
            // an id that no longer exists, and a quantity that is not a number.
            string[][] rows =
            [
                ["Owner", "Manufacturer Part #", "Section", "Aisle", "Quantity", ExcelExportService.IdHeader],
                ["NOPE", "X-1", "A", "01", "1", ""],
                ["MEUS", "SR-T20", "A", "03", "47", sr.Id.ToString()],
                ["MEUS", "SR-T20", "A", "03", "46", ""],
                ["MEUS", "OLD-9", "A", "09", "1", "9999"],
                ["MEUS", "BAD", "A", "09", "lots", ""],
            ];
            // ClosedXML numbers rows and columns from 1. Every value here, the quantities
            // included, is written as text.
            for (var r = 0; r < rows.Length; r++)
                for (var c = 0; c < rows[r].Length; c++)
                    sheet.Cell(r + 1, c + 1).Value = rows[r][c];
            workbook.SaveAs(file);
        }

        var read = new ExcelImportService(Repo).Read(file);
        // The unreadable quantity is reported by sheet and row, Sheet1!6, together with its part
        // number.
        Assert.Contains(read.Warnings, w => w.Contains("Sheet1!6 (BAD)"));
        var changes = new ReconciliationService(Repo).Compare(read);

        Assert.Equal(2, changes.Changes.Count(c => c.Kind == ChangeKind.Unresolved));
        var comeBack = changes.Changes.Single(c => c.PartNumber == "OLD-9");
        // A row whose id no longer exists comes back as a new part, left unselected so the person
        // decides.
        Assert.Equal((ChangeKind.NewPart, false), (comeBack.Kind, comeBack.Selected));
        Assert.Contains("no longer exists", comeBack.Note);
        Assert.Contains(changes.Warnings, w => w.Contains("BAD"));
    }
}
