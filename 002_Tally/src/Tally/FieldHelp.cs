namespace WarehouseInventory.App;

/// <summary>
/// Plain-English notes shown when someone clicks the little "?" next to a field.
/// </summary>
/// <remarks>
/// These are ordinary constants shared by the entry row and the grid's headings rather than being
/// repeated in each dialog, so the two never drift apart - the same field should be explained in
/// the same words whether it is being added or changed. A plain static class with const strings,
/// not a resource file: there is no localisation to support, and that is the simpler trade-off.
/// </remarks>
public static class FieldHelp
{
    // ---- which tool inventory (and, in reception, which section of it) ----
    public const string Owner = "Which party the stock belongs to. Each one can be exported to its own sheet.";

    // Reception-only: which tool inventory the row lands in. A different concept from
    // the Section of the warehouse it is parked in, so the two get their own wording.
    public const string ToolSet = "Which tool inventory this belongs to.";

    // ---- product identity (the natural key) ----
    public const string Manufacturer =
        "Who makes it — DeWalt, Mitsubishi Electric.\r\n\r\n" +
        "Part of what identifies the part: the same number from two makers is two different parts.";

    /// <summary>
    /// Being const, these strings are copied into any assembly that uses them, so after editing
    /// them the callers must be rebuilt. This note states a matching rule, so the rule and the
    /// wording must change together. With case, spaces and dashes dropped, both examples come to
    /// the same letters and digits.
    /// </summary>
    public const string PartNumber =
        "The maker's own part number.\r\n\r\n" +
        "This is the only identifier we have — there are no SKUs or barcodes — so it is matched " +
        "ignoring case, spaces and dashes. FR-E840-0016 and \"fre840 0016\" are the same part.";

    /// <summary>
    /// The "\r\n\r\n" puts a blank line between the short answer and the detail. Every two-part
    /// note here is built this way.
    /// </summary>
    public const string Model =
        "The tool's model number — DCF887.\r\n\r\n" +
        "Matched ignoring case, spaces and dashes.";

    public const string Description =
        "What it is, in plain words. Searched along with the part number.";

    // ---- bin-and-position (deliberately NOT part of the identity) ----
    public const string Vendor =
        "Who you buy it from.\r\n\r\n" +
        "Deliberately not part of the part's identity: the same part from two vendors is still " +
        "one part with one count.";

    public const string Section = "Where in the warehouse. Stays filled in between entries, since you walk one area at a time.";
    public const string Aisle = "The aisle, shelf or bin within that section. Also stays filled in between entries.";

    // ---- stock ----
    public const string Quantity =
        "How many are on hand right now.\r\n\r\n" +
        "Leave blank for zero — an empty bin. After this, quantities change through a box that " +
        "shows you the before and after.";

    /// <summary>
    /// For example, a part in two bins holding 3 and 4 with a minimum of 8 has a total of 7, so it
    /// counts as below minimum.
    /// </summary>
    public const string Minimum =
        "Order more when the total on hand reaches this.\r\n\r\n" +
        "It belongs to the part, not the bin: if the same part is kept in two places, setting it " +
        "here sets it for both, and the total across them is what counts.\r\n\r\n" +
        "Leave blank for anything you do not track a level on — it will still say OUT OF STOCK " +
        "when it hits zero, it just will not appear on the reorder sheet.";

    /// <summary>
    /// For example, a maximum of 20 with 6 on hand suggests ordering 14.
    /// </summary>
    public const string Maximum =
        "How many you want on the shelf when restocked.\r\n\r\n" +
        "Drives the suggested order quantity: max minus what is on hand.";

    public const string Units =
        "How it is counted, if not simply by the piece — feet, rolls, boxes.\r\n\r\n" +
        "Leave blank for almost everything. The column hides itself when nothing is measured.";

    // ---- tool tracking ----
    public const string AssignedTo =
        "Who is holding this tool right now.\r\n\r\n" +
        "Leave blank if it is back in the crib. Every handover is recorded in the tool's history.";

    /// <summary>
    /// SerialOrTag below covers the column that shows either the serial or the issued tag.
    /// </summary>
    public const string Serial =
        "The maker's serial number, if it has a readable one.\r\n\r\n" +
        "Most parts do not — leave it blank. A tool without one is given an asset tag (T-0001) so " +
        "two identical tools can still be told apart.";

    public const string SerialOrTag =
        "The maker's serial number, or the asset tag this app issued when there is no serial.";

    // ---- read-only columns ----
    public const string Total =
        "Everything on hand for this part, added up across every place it is kept.\r\n\r\n" +
        "Blank when it is all in one place. The minimum, the status and the suggested order all " +
        "work off this total, not off a single bin.";

    /// <summary>
    /// This lists the five status labels by name. The wording has to match the labels the column
    /// actually shows.
    /// </summary>
    public const string Status = "OUT OF STOCK, BELOW MIN, AT MIN, OVER MAX or OK — worked out from the quantity against the minimum and maximum.";
    public const string Notes = "Anything worth remembering about this row. Searched along with the part number.";
    public const string Updated = "When this row last changed. Right-click and choose View history for the full story.";
}
