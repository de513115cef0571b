using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace WarehouseInventory.App;

/// <summary>
/// The application icon, read from the embedded "Tally.ico" resource and
/// shared by every form.
/// </summary>
public static class AppIcon
{
    /// <summary>
    /// Lazy so the resource is read when the first form asks for it, not
    /// at program start.
    /// </summary>
    private static readonly Lazy<Icon?> Loaded = new(Load);

    /// <summary>
    /// Null if the resource is missing or cannot be read.
    /// </summary>
    public static Icon? Value => Loaded.Value;

    /// <summary>
    /// Put it on a form - a no-op when the icon could not be loaded.
    /// </summary>
    public static void Apply(Form form)
    {
        // Every form comes through here as it is built, so this is also where the text size
        // chosen in the settings reaches it: net48 has no Application.SetDefaultFont.
        form.Font = UiTheme.BaseFont;
        // Every form gets the same Icon instance, which is loaded once.
        if (Loaded.Value is { } icon) form.Icon = icon;
    }

    private static Icon? Load()
    {
        try
        {
            using var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Tally.ico");
            // A missing resource gives a null stream, and the icon is then left null.
            return stream is null ? null : new Icon(stream);
        }
        catch (Exception e) when (e is IOException or ArgumentException)
        {
            // Icon throws ArgumentException when the data is not a valid icon. That is treated the
            // same as a missing resource.
            return null;
        }
    }
}
