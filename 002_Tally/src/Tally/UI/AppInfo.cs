using System.Reflection;

namespace WarehouseInventory.App;

/// <summary>
/// Product, vendor and version details for the About box and the
/// update check.
/// </summary>
public static class AppInfo
{
    public const string Name = "Tally";
    public const string Vendor = "Norradex Software";
    public const string LicenseNotice = "Do not redistribute without permission.";
    public const string Website = "https://selterel.com";

    /// <summary>
    /// Where Check for Updates looks.
    /// </summary>
    public const string UpdateFeedUrl = "https://selterel.com/updates/tally/latest.json";

    // This program's own assembly, captured once.
    private static readonly Assembly Self = Assembly.GetExecutingAssembly();

    /// <summary>
    /// Three-part display label (Major.Minor.Build). Falls back to
    /// "1.0.0" if the assembly name has no Version.
    /// </summary>
    public static string Version
    {
        get
        {
            var v = Self.GetName().Version;
            return v is null ? "1.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>
    /// Assembly copyright, or a fixed fallback when the attribute is
    /// missing.
    /// </summary>
    public static string Copyright =>
        Self.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright
        ?? "Copyright © Norradex Software. All rights reserved.";

    /// <summary>
    /// The whole assembly version; 1.0.0 if the assembly name carries
    /// none. For a display label use Version above instead.
    /// </summary>
    public static Version VersionNumber => Self.GetName().Version ?? new Version(1, 0, 0);
}
