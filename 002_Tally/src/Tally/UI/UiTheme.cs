using WarehouseInventory.Core.Services;

namespace WarehouseInventory.App;

/// <summary>
/// The fonts, sizes and colours every window shares. Sizes are given for the normal text size
/// and grow with the one chosen in the settings, so a larger text never spills out of its box.
/// </summary>
public static class UiTheme
{
    private const string Family = "Segoe UI";
    private const float NormalSize = 9.75f;

    public static Font BaseFont { get; private set; } = new(Family, NormalSize);
    public static Font BoldFont { get; private set; } = new(Family, NormalSize, FontStyle.Bold);
    public static Font EmphasisFont { get; private set; } = new(Family, NormalSize * 1.4f);
    public static Font EmphasisBoldFont { get; private set; } = new(Family, NormalSize * 1.4f, FontStyle.Bold);
    public static int GridRowHeight { get; private set; } = 24;

    public static Color PanelBack { get; } = Color.FromArgb(235, 240, 245);
    public static Color Accent { get; } = Color.FromArgb(31, 59, 87);

    /// <summary>The at-minimum status colour, for a notice that something is already there.</summary>
    public static Color AtMinBack { get; private set; } = ColorTranslator.FromHtml(StatusPalette.DefaultAtMinimum);

    public static void Apply(AppSettings settings)
    {
        BaseFont = new Font(Family, settings.FontSize);
        BoldFont = new Font(Family, settings.FontSize, FontStyle.Bold);
        EmphasisFont = new Font(Family, settings.FontSize * 1.4f);
        EmphasisBoldFont = new Font(Family, settings.FontSize * 1.4f, FontStyle.Bold);
        GridRowHeight = settings.GridRowHeight;
        AtMinBack = ColorTranslator.FromHtml(settings.StatusColors.For(StockStatus.AtMinimum));
    }

    /// <summary>A size in pixels laid out for the normal text size, grown with the chosen one.</summary>
    public static int Scaled(int pixels) => (int)Math.Round(pixels * BaseFont.Size / NormalSize);

    public static int InputHeight => Scaled(26);
}
