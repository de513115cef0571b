using WarehouseInventory.Core.Models;

namespace WarehouseInventory.Core.Services;

/// <summary>
/// The four status colours, as hex, for the settings page to show and change. The grid
/// asks For with a status and this is what answers, so an edit here is what the next
/// repaint shows.
/// </summary>
public sealed class StatusPalette
{
    /// <summary>
    /// Written upper-case with a leading #, the form Normalize produces. A stored "ffeb9c"
    /// therefore still compares equal to its default in IsDefault.
    /// </summary>
    public const string DefaultOutOfStock = "#FF9BA3";
    public const string DefaultBelowMinimum = "#FFC7CE";
    public const string DefaultAtMinimum = "#FFEB9C";
    public const string DefaultOverMaximum = "#DDEBF7";

    public string OutOfStock { get; set; } = DefaultOutOfStock;
    public string BelowMinimum { get; set; } = DefaultBelowMinimum;
    public string AtMinimum { get; set; } = DefaultAtMinimum;
    public string OverMaximum { get; set; } = DefaultOverMaximum;

    /// <summary>Which banding colour a status takes, or empty for no banding. An unreadable
    /// stored colour falls back to its default.</summary>
    public string For(StockStatus status)
    {
        return status switch
        {
            StockStatus.OutOfStock => Normalize(OutOfStock, DefaultOutOfStock),
            StockStatus.Below => Normalize(BelowMinimum, DefaultBelowMinimum),
            StockStatus.AtMinimum => Normalize(AtMinimum, DefaultAtMinimum),
            StockStatus.OverMaximum => Normalize(OverMaximum, DefaultOverMaximum),
            _ => "",
        };
    }

    /// <summary>
    /// Writes the defaults back into the stored properties, so IsDefault is true afterwards.
    /// </summary>
    public void ResetToDefaults()
    {
        OutOfStock = DefaultOutOfStock;
        BelowMinimum = DefaultBelowMinimum;
        AtMinimum = DefaultAtMinimum;
        OverMaximum = DefaultOverMaximum;
    }

    /// <summary>True when every colour in use is the shipped one.</summary>
    public bool IsDefault
    {
        get
        {
            // Compares through For, so an unreadable stored colour, which For replaces with its
            // default, still counts as default.
            return
                For(StockStatus.OutOfStock) == DefaultOutOfStock &&
                For(StockStatus.Below) == DefaultBelowMinimum &&
                For(StockStatus.AtMinimum) == DefaultAtMinimum &&
                For(StockStatus.OverMaximum) == DefaultOverMaximum;
        }
    }

    /// <summary>The RGB of a hex string, or null when it is not one. Accepts the leading #
    /// or not, in either case.</summary>
    public static (int Red, int Green, int Blue)? Parse(string hex)
    {
        string clean = (hex ?? "").Trim().TrimStart('#');
        // Exactly six hex digits: no three-digit short form and no alpha channel.
        if (clean.Length != 6)
        {
            return null;
        }
        try
        {
            return (
                Convert.ToInt32(clean.Substring(0, 2), 16),
                Convert.ToInt32(clean.Substring(2, 2), 16),
                Convert.ToInt32(clean.Substring(4, 2), 16));
        }
        catch (Exception exception) when (exception is FormatException or ArgumentException or OverflowException)
        {
            // Base-16 conversion rejects non-hex characters; that is reported as unreadable rather
            // than thrown.
            return null;
        }
    }

    public static string ToHex(int red, int green, int blue)
    {
        // X2 pads each value to two upper-case digits: 10, 200, 5 gives "#0AC805".
        return $"#{red:X2}{green:X2}{blue:X2}";
    }

    static string Normalize(string value, string fallback)
    {
        // " ffeb9c" becomes "#FFEB9C"; "#12" fails Parse and takes the fallback.
        return Parse(value) is null ? fallback : "#" + value.Trim().TrimStart('#').ToUpperInvariant();
    }
}
