using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using WarehouseInventory.Core.Data;
using WarehouseInventory.Core.Models;

namespace WarehouseInventory.Core.Services;

/// <summary>
/// Writes an export workbook.
/// One work sheet per owner, or a single sheet for all selected owners, plus optional
/// reorder and history sheets.
/// </summary>
public sealed class ExcelExportService
{
    public const string IdHeader = "ID (do not edit)";

    private readonly IPartRepository _repository;

    public ExcelExportService(IPartRepository repository)
    {
        _repository = repository;
    }

    /// <returns>The file that was written.</returns>
    public string Export(ExportOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.FilePath))
        {
            throw new ArgumentException("An output file path is required.", nameof(options));
        }

        List<Owner> owners = (options.OwnerIds.Count == 0
                ? _repository.GetOwners(includeInactive: false)
                : _repository.GetOwners(includeInactive: true)
                    .Where(o => options.OwnerIds.Contains(o.Id)))
            .OrderBy(o => o.DisplayOrder)
            .ToList();

        if (owners.Count == 0)
        {
            throw new InvalidOperationException("No owners selected for export.");
        }

        List<int> ownerIds = owners.Select(o => o.Id).ToList();
        IReadOnlyList<Part> parts = _repository.Search(new PartFilter { OwnerIds = ownerIds });

        using var workbook = new XLWorkbook();

        if (options.Layout == SheetLayout.OneSheetPerOwner)
        {
            foreach (Owner owner in owners)
            {
                List<Part> ownerParts = parts.Where(p => p.OwnerId == owner.Id).ToList();
                WritePartsSheet(workbook, SafeSheetName(owner.Code), ownerParts, includeOwnerColumn: false,
                    owner.Name, options.ColorCodeRows, !owner.IsToolInventory, owner.IsToolInventory,
                    options.StatusColors);
            }
        }
        else
        {
            bool anyParts = owners.Any(o => !o.IsToolInventory);
            bool anyTools = owners.Any(o => o.IsToolInventory);
            WritePartsSheet(workbook, anyParts ? "All Parts" : "All Tools", parts, includeOwnerColumn: true,
                string.Join(", ", owners.Select(o => o.Code)), options.ColorCodeRows,
                stock: anyParts, tools: anyTools, options.StatusColors);
        }

        if (options.IncludeReorderSheet && owners.Any(o => !o.IsToolInventory))
        {
            WriteReorderSheet(workbook, parts, options.ColorCodeRows, options.StatusColors);
        }

        if (options.IncludeHistorySheet)
        {
            WriteHistorySheet(workbook, _repository.GetHistory(ownerIds, limit: 5000));
        }

        string? directory = Path.GetDirectoryName(Path.GetFullPath(options.FilePath));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        workbook.SaveAs(options.FilePath);
        return options.FilePath;
    }

    private static List<(string Header, Action<IXLCell, Part> Set)> PartColumns(
        bool includeOwnerColumn,
        bool stock,
        bool tools,
        IReadOnlyList<Part> parts,
        IReadOnlyDictionary<int, PartGroup> groups)
    {
        bool anyToolTag = parts.Any(p => p.ToolTag.Length > 0);
        bool anyVendor = parts.Any(p => p.Vendor.Length > 0);
        bool anyUom = parts.Any(p => p.UnitOfMeasure.Length > 0);
        bool anyNotes = parts.Any(p => p.Notes.Length > 0);

        var columns = new List<(string, Action<IXLCell, Part>)>
        {
            ("Manufacturer", (c, p) => c.Value = p.Manufacturer),
            (tools && !stock ? "Model" : "Manufacturer Part #", (c, p) => c.Value = p.ManufacturerPartNumber),
            ("Description", (c, p) => c.Value = p.Description),
            ("Section", (c, p) => c.Value = p.Section),
            ("Aisle", (c, p) => c.Value = p.Aisle)
        };

        if (anyVendor)
        {
            columns.Insert(3, ("Vendor", (c, p) => c.Value = p.Vendor));
        }

        bool toolsOnly = tools && !stock;
        if (toolsOnly || parts.Any(p => p.AssignedTo.Length > 0))
        {
            columns.Add(("Assigned To", (c, p) => c.Value = p.AssignedTo));
        }

        if (toolsOnly || anyToolTag)
        {
            columns.Add(("Serial / Tag", (c, p) => c.Value = p.ToolTag));
        }

        if (stock)
        {
            columns.Add(("Quantity", (c, p) => c.Value = p.Quantity));
            if (groups.Values.Any(g => g.IsSplit))
            {
                columns.Add(("Total (all locations)", (c, p) =>
                {
                    PartGroup? group = Group(groups, p);
                    if (group is null || !group.IsSplit)
                    {
                        return;
                    }

                    c.Value = group.TotalQuantity;
                    c.Style.Font.FontColor = XLColor.Gray;
                }));
            }

            columns.Add(("Min", (c, p) => SetNullableInt(c, p.Minimum)));
            columns.Add(("Max", (c, p) => SetNullableInt(c, p.Maximum)));
            if (anyUom)
            {
                columns.Add(("Units", (c, p) => c.Value = p.UnitOfMeasure));
            }

            columns.Add(("Status", (c, p) => c.Value = StockStatusCalculator.Describe(StatusOf(groups, p))));
        }

        if (anyNotes)
        {
            columns.Add(("Notes", (c, p) => c.Value = p.Notes));
        }

        columns.AddRange(new (string, Action<IXLCell, Part>)[]
        {
            ("Last Updated", (c, p) =>
            {
                c.Value = p.UpdatedUtc.ToLocalTime();
                c.Style.DateFormat.Format = "yyyy-mm-dd hh:mm";
            }),
            (IdHeader, (c, p) =>
            {
                c.Value = p.Id;
                c.Style.Font.FontColor = XLColor.Gray;
            })
        });

        if (includeOwnerColumn)
        {
            columns.Insert(0, ("Owner", (c, p) => c.Value = p.OwnerCode));
        }

        return columns;
    }

    private static void WritePartsSheet(
        XLWorkbook workbook,
        string sheetName,
        IReadOnlyList<Part> parts,
        bool includeOwnerColumn,
        string subtitle,
        bool colorRows,
        bool stock,
        bool tools,
        StatusPalette palette)
    {
        IXLWorksheet sheet = workbook.Worksheets.Add(sheetName);

        Dictionary<int, PartGroup> groups = StockLevels.ByPartId(parts);

        List<(string Header, Action<IXLCell, Part> Set)> columns =
            PartColumns(includeOwnerColumn, stock, tools, parts, groups);

        WriteHeader(sheet, columns.Select(c => c.Header).ToList(), subtitle);

        const int headerRow = 2;
        int row = headerRow + 1;
        foreach (Part part in parts)
        {
            for (int i = 0; i < columns.Count; i++)
            {
                columns[i].Set(sheet.Cell(row, i + 1), part);
            }

            if (colorRows)
            {
                ApplyStatusFill(sheet.Range(row, 1, row, columns.Count), StatusOf(groups, part), palette);
            }

            row++;
        }

        FinishSheet(sheet, columns.Count, row, parts.Count);
    }

    private static PartGroup? Group(IReadOnlyDictionary<int, PartGroup> groups, Part part)
        => groups.TryGetValue(part.Id, out PartGroup? group) ? group : null;

    private static StockStatus StatusOf(IReadOnlyDictionary<int, PartGroup> groups, Part part)
        => Group(groups, part)?.Status ?? StockStatusCalculator.Evaluate(part);

    private static void WriteReorderSheet(
        XLWorkbook workbook,
        IReadOnlyList<Part> parts,
        bool colorRows,
        StatusPalette palette)
    {
        IXLWorksheet sheet = workbook.Worksheets.Add("Reorder");
        bool showVendor = parts.Any(p => p.Vendor.Length > 0);

        var headers = new List<string> { "Owner", "Manufacturer", "Manufacturer Part #", "Description" };
        if (showVendor)
        {
            headers.Add("Vendor");
        }

        headers.AddRange(new[] { "Kept in", "On hand", "Min", "Max", "Suggested Order Qty", "Status" });
        WriteHeader(sheet, headers, "Parts at or below their minimum");

        List<PartGroup> groups = StockLevels.Group(parts)
            .Where(g => g.NeedsReorder)
            .OrderBy(g => g.OwnerCode)
            .ThenBy(g => g.PartNumber)
            .ToList();

        const int headerRow = 2;
        int row = headerRow + 1;
        foreach (PartGroup group in groups)
        {
            Part rep = group.Locations[0];
            sheet.Cell(row, 1).Value = group.OwnerCode;
            sheet.Cell(row, 2).Value = group.Manufacturer;
            sheet.Cell(row, 3).Value = group.PartNumber;
            sheet.Cell(row, 4).Value = rep.Description;

            int c = 5;
            if (showVendor)
            {
                sheet.Cell(row, c++).Value = rep.Vendor;
            }

            sheet.Cell(row, c++).Value = group.WhereItIs;
            sheet.Cell(row, c++).Value = group.TotalQuantity;
            SetNullableInt(sheet.Cell(row, c++), group.Minimum);
            SetNullableInt(sheet.Cell(row, c++), group.Maximum);
            sheet.Cell(row, c).Value = group.SuggestedOrderQuantity;
            sheet.Cell(row, c++).Style.Font.Bold = true;
            sheet.Cell(row, c).Value = StockStatusCalculator.Describe(group.Status);

            if (colorRows)
            {
                ApplyStatusFill(sheet.Range(row, 1, row, headers.Count), group.Status, palette);
            }

            row++;
        }

        if (groups.Count == 0)
        {
            sheet.Cell(row, 1).Value = "Nothing to reorder.";
        }

        FinishSheet(sheet, headers.Count, row, groups.Count);
    }

    private static void WriteHistorySheet(XLWorkbook workbook, IReadOnlyList<CountHistoryEntry> history)
    {
        IXLWorksheet sheet = workbook.Worksheets.Add("History");
        var headers = new List<string>
        {
            "Changed", "Owner", "Manufacturer Part #", "Section", "Aisle", "From", "To", "Change", "Note"
        };
        WriteHeader(sheet, headers, "Count changes, newest first");

        const int headerRow = 2;
        int row = headerRow + 1;
        foreach (CountHistoryEntry entry in history)
        {
            sheet.Cell(row, 1).Value = entry.ChangedUtc.ToLocalTime();
            sheet.Cell(row, 1).Style.DateFormat.Format = "yyyy-mm-dd hh:mm";
            sheet.Cell(row, 2).Value = entry.OwnerCode;
            sheet.Cell(row, 3).Value = entry.ManufacturerPartNumber;
            sheet.Cell(row, 4).Value = entry.Section;
            sheet.Cell(row, 5).Value = entry.Aisle;
            sheet.Cell(row, 6).Value = entry.PreviousQuantity;
            sheet.Cell(row, 7).Value = entry.NewQuantity;
            sheet.Cell(row, 8).Value = entry.Delta;
            sheet.Cell(row, 9).Value = entry.Note;
            row++;
        }

        FinishSheet(sheet, headers.Count, row, history.Count);
    }

    private static readonly XLColor HeaderFill = XLColor.FromArgb(31, 59, 87);

    private static void WriteHeader(IXLWorksheet sheet, IReadOnlyList<string> headers, string subtitle)
    {
        sheet.Cell(1, 1).Value = subtitle;
        sheet.Cell(1, 1).Style.Font.Bold = true;
        sheet.Cell(1, 1).Style.Font.FontSize = 12;

        for (int i = 0; i < headers.Count; i++)
        {
            IXLCell cell = sheet.Cell(2, i + 1);
            cell.Value = headers[i];
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontColor = XLColor.White;
            cell.Style.Fill.BackgroundColor = HeaderFill;
        }
    }

    private static void FinishSheet(IXLWorksheet sheet, int columnCount, int nextRow, int dataRowCount)
    {
        if (dataRowCount > 0)
        {
            sheet.Range(2, 1, nextRow - 1, columnCount).SetAutoFilter();
        }

        sheet.SheetView.FreezeRows(2);
        sheet.Columns(1, columnCount).AdjustToContents(2, Math.Max(2, nextRow - 1), 6, 42);

        sheet.PageSetup.PageOrientation = XLPageOrientation.Landscape;
        sheet.PageSetup.FitToPages(1, 0);
        sheet.PageSetup.SetRowsToRepeatAtTop(1, 2);
        sheet.PageSetup.Margins.SetTop(0.5).SetBottom(0.5).SetLeft(0.4).SetRight(0.4);
        sheet.PageSetup.Footer.Right.AddText("Page &P of &N");

        IXLCell footer = sheet.Cell(nextRow + 1, 1);
        footer.Value = $"{dataRowCount} row(s) - exported {DateTime.Now:yyyy-MM-dd HH:mm}";
        footer.Style.Font.Italic = true;
        footer.Style.Font.FontColor = XLColor.Gray;
    }

    private static void ApplyStatusFill(IXLRange range, StockStatus status, StatusPalette palette)
    {
        (int r, int g, int b)? colour = StatusPalette.Parse(palette.For(status));
        if (!colour.HasValue)
        {
            return;
        }

        (int r, int g, int b) = colour.Value;
        range.Style.Fill.BackgroundColor = XLColor.FromArgb(r, g, b);
    }

    private static void SetNullableInt(IXLCell cell, int? value)
    {
        if (value.HasValue)
        {
            cell.Value = value.Value;
        }
        else
        {
            cell.Clear(XLClearOptions.Contents);
        }
    }

    private static string SafeSheetName(string name)
    {
        string cleaned = new string(name.Where(c => !"[]:*?/\\".Contains(c)).ToArray()).Trim();
        if (cleaned.Length == 0)
        {
            cleaned = "Sheet";
        }

        return cleaned.Length <= 31 ? cleaned : cleaned.Substring(0, 31);
    }
}
