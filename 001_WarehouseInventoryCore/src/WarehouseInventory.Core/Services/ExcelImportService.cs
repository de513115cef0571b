using ClosedXML.Excel;

using WarehouseInventory.Core.Data;
using WarehouseInventory.Core.Models;
 
namespace WarehouseInventory.Core.Services;

public sealed class ImportResult
{
    /// <summary>Every readable row, including one that merely matches what the tool already
    /// holds, which the diff would have to notice rather than assuming a change.</summary>
    public List<ImportedRow> Rows { get; } = [];

    /// <summary>Sheets or cells that had to be skipped, reported before anything changes.</summary>
    public List<string> Warnings { get; } = [];

    /// <summary>Tab names actually imported, for the summary.</summary>
    public List<string> SheetsRead { get; } = [];
}

/// <summary>
/// Reads an Excel file the way a person scans it: one tab per owner, headings in the first few
/// rows, generated report tabs skipped.
///
/// Reading is kept apart from writing: nothing here changes stored parts, so every row can be
/// compared and reviewed before anything is applied.
/// </summary>
public sealed class ExcelImportService
{
    private readonly IPartRepository _repository;

    // Tabs that are reports generated from part records rather than records of their own.
    // Reading them again would import the same parts twice.
    private static readonly HashSet<string> IgnoredSheets = new(StringComparer.OrdinalIgnoreCase)
    {
        "Reorder", "History",
    };

    private static readonly Dictionary<string, string[]> HeaderAliases = new()
    {
        ["id"] = ["id", "iddonotedit", "partid"],
        ["owner"] = ["owner", "ownercode"],
        ["partnumber"] = ["manufacturerpart", "manufacturerpartnumber", "part", "partnumber",
                          "mfgpart", "mfrpart", "model"],
        ["manufacturer"] = ["manufacturer", "maker", "brand", "mfg", "mfr"],
        ["vendor"] = ["vendor", "supplier", "boughtfrom", "source"],
        ["assignedto"] = ["assignedto", "assigned", "holder", "heldby", "whohasit", "issuedto"],
        ["serial"] = ["serial", "serialtag", "assettag", "tag", "serialnumber"],
        ["description"] = ["description", "desc"],
        ["section"] = ["section"],
        ["aisle"] = ["aisle"],
        ["quantity"] = ["count", "qty", "quantity", "onhand", "countonhand"],
        ["minimum"] = ["min", "minimum"],
        ["maximum"] = ["max", "maximum"],
        ["uom"] = ["uom", "unit", "units", "unitofmeasure", "countedin", "measuredin"],
        ["notes"] = ["notes", "note", "comment", "comments"],
    };

    public ExcelImportService(IPartRepository repository)
    {
        _repository = repository;
    }

    public ImportResult Read(string filePath)
    {
        if (!File.Exists(filePath))
            throw new FileNotFoundException("Workbook not found.", filePath);

        var result = new ImportResult();
        var ownerByCode = _repository.GetOwners(includeInactive: true)
            .ToDictionary(o => o.Code, o => o.Code, StringComparer.OrdinalIgnoreCase);

        using var workbook = new XLWorkbook(filePath);
        foreach (var sheet in workbook.Worksheets)
        {
            if (IgnoredSheets.Contains(sheet.Name))
            {
                result.Warnings.Add($"Skipped the '{sheet.Name}' sheet - it is a generated report, not part records.");
                continue;
            }

            int headerRow = FindHeaderRow(sheet, out var columns, out bool idTrusted);
            if (headerRow == 0)
            {
                result.Warnings.Add($"Skipped '{sheet.Name}' - no 'Manufacturer Part #' column found.");
                continue;
            }

            string sheetOwner = ownerByCode.TryGetValue(sheet.Name, out var code) ? code : "";
            ReadSheet(sheet, headerRow, columns, idTrusted, sheetOwner, result);
            result.SheetsRead.Add(sheet.Name);
        }

        if (result.SheetsRead.Count == 0 && result.Rows.Count == 0)
        {
            result.Warnings.Add("No part sheets were found in this workbook.");
        }

        return result;
    }

    private void ReadSheet(IXLWorksheet sheet, int headerRow, IReadOnlyDictionary<string, int> columns,
        bool idTrusted, string sheetOwner, ImportResult result)
    {
        int lastRow = sheet.LastRowUsed()?.RowNumber() ?? headerRow;
        var columnsInFile = new HashSet<string>(columns.Keys);

        for (int r = headerRow + 1; r <= lastRow; r++)
        {
            string partNumber = Text(sheet, r, columns, "partnumber");
            if (partNumber.Length == 0) continue;

            string ownerCode = Text(sheet, r, columns, "owner") is { Length: > 0 } rowOwner
                ? rowOwner
                : sheetOwner;
            if (ownerCode.Length == 0)
            {
                result.Warnings.Add($"{sheet.Name}!{r}: no owner on the row and the tab name is not an owner code - skipped.");
                continue;
            }

            if (!TryInt(sheet, r, columns, "quantity", out int? quantity)
                || quantity is < 0
                || (quantity is null && columns.ContainsKey("quantity")))
            {
                result.Warnings.Add($"{sheet.Name}!{r} ({partNumber}): Quantity is not a whole number of 0 or more - skipped.");
                continue;
            }

            if (!TryInt(sheet, r, columns, "minimum", out int? minimum)
                || !TryInt(sheet, r, columns, "maximum", out int? maximum))
            {
                result.Warnings.Add($"{sheet.Name}!{r} ({partNumber}): Min or Max is not a whole number - skipped.");
                continue;
            }

            TryInt(sheet, r, columns, "id", out int? id);
            string unit = Text(sheet, r, columns, "uom");
            string serial = Text(sheet, r, columns, "serial");

            result.Rows.Add(new ImportedRow
            {
                PartId = id is > 0 ? id : null,
                IdTrusted = idTrusted,
                OwnerCode = ownerCode,
                Manufacturer = Text(sheet, r, columns, "manufacturer"),
                PartNumber = partNumber,
                Vendor = Text(sheet, r, columns, "vendor"),
                AssignedTo = Text(sheet, r, columns, "assignedto"),
                SerialNumber = IsAssetTag(serial) ? "" : serial,
                AssetTag = IsAssetTag(serial) ? serial : "",
                Description = Text(sheet, r, columns, "description"),
                Section = Text(sheet, r, columns, "section"),
                Aisle = Text(sheet, r, columns, "aisle"),
                Quantity = quantity ?? 0,
                Minimum = minimum,
                Maximum = maximum,
                UnitOfMeasure = UnitOfMeasure.Normalize(unit),
                Notes = Text(sheet, r, columns, "notes"),
                Columns = columnsInFile,
                SheetName = sheet.Name,
                RowNumber = r,
            });
        }
    }

    #region header detection

    private static int FindHeaderRow(IXLWorksheet sheet, out Dictionary<string, int> columns, out bool idTrusted)
    {
        columns = new();
        idTrusted = false;
        int lastRow = Math.Min(sheet.LastRowUsed()?.RowNumber() ?? 1, 10);
        int lastColumn = sheet.LastColumnUsed()?.ColumnNumber() ?? 0;

        for (int r = 1; r <= lastRow; r++)
        {
            var found = new Dictionary<string, int>();
            bool idIsOurs = false;
            for (int c = 1; c <= lastColumn; c++)
            {
                string header = sheet.Cell(r, c).GetString();
                string? key = MatchHeader(header);
                if (key is not null && !found.ContainsKey(key))
                {
                    found[key] = c;
                    if (key == "id") idIsOurs = IsOurIdHeader(header);
                }
            }
            if (found.ContainsKey("partnumber"))
            {
                columns = found;
                idTrusted = idIsOurs;
                return r;
            }
        }
        return 0;
    }

    // Our export's ID column carries this exact heading. A heading someone typed can still
    // match "ID" by alias, but its cells mean whatever they mean - product numbers, purchase
    // orders - and must never be read as ours.
    private static bool IsOurIdHeader(string header) =>
        string.Equals(StripWhitespace(header), StripWhitespace(ExcelExportService.IdHeader),
                      StringComparison.OrdinalIgnoreCase);

    // "ID (do not edit)" and "ID(do not edit)" are the same column.
    private static string StripWhitespace(string text) =>
        new(text.Where(c => !char.IsWhiteSpace(c)).ToArray());

    private static string? MatchHeader(string header)
    {
        string key = Normalise(header);
        if (key.Length == 0) return null;

        foreach (var (canonical, aliases) in HeaderAliases)
            if (aliases.Contains(key)) return canonical;
        return null;
    }

    /// <summary>
    /// Keeps only letters and digits, lower-cased, and drops a trailing "number" word, so
    /// "Manufacturer Part #" and "Manufacturer Part Number" both read as "manufacturerpart".
    /// </summary>
    private static string Normalise(string header)
    {
        string s = new string(header.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        const string number = "number";
        return s.EndsWith(number, StringComparison.Ordinal) && s.Length > number.Length
            ? s[..^number.Length]
            : s;
    }

    // Tool asset tags are "T-" (either case) followed by digits; such a value in the serial
    // column is kept as the asset tag rather than as a serial number.
    private static bool IsAssetTag(string value) =>
        value.Length > 2 && (value[0] == 'T' || value[0] == 't') && value[1] == '-'
        && value.Skip(2).All(char.IsDigit);

    #endregion

    private static string Text(IXLWorksheet sheet, int row, IReadOnlyDictionary<string, int> columns, string key)
    {
        return columns.TryGetValue(key, out int c) ? sheet.Cell(row, c).GetString().Trim() : "";
    }

    /// <summary>
    /// A missing column or a blank cell succeeds with null; a number that is not whole, or text
    /// that is not a whole number, fails.
    /// </summary>
    private static bool TryInt(IXLWorksheet sheet, int row, IReadOnlyDictionary<string, int> columns,
        string key, out int? value)
    {
        value = null;
        if (!columns.TryGetValue(key, out int c)) return true;

        var cell = sheet.Cell(row, c);
        if (cell.IsEmpty()) return true;

        if (cell.DataType == XLDataType.Number)
        {
            double n = cell.GetDouble();
            if (Math.Abs(n - Math.Round(n)) > double.Epsilon) return false;
            value = (int)Math.Round(n);
            return true;
        }

        string text = cell.GetString().Trim();
        if (text.Length == 0) return true;
        if (!int.TryParse(text, out int parsed)) return false;
        value = parsed;
        return true;
    }
}
