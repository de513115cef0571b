using WarehouseInventory.Core.Models;

namespace WarehouseInventory.Core.Data;

/// <summary>
/// How a part is recognised however it was typed: part numbers, makers and holders match
/// ignoring case, spaces and dashes, so FR-E840-0016 and "fre840 0016" are one part.
/// </summary>
public static class PartIdentity
{
    public static string Normalize(string? value) =>
        new((value ?? "").Where(c => !char.IsWhiteSpace(c) && c != '-').Select(char.ToUpperInvariant).ToArray());

    /// <summary>What tells one tool from another: its serial number when it has one, otherwise its asset tag.</summary>
    public static string ToolKey(string? serialNumber, string? assetTag)
    {
        var serial = Normalize(serialNumber);
        return serial.Length > 0 ? serial : (assetTag ?? "").Trim();
    }

    /// <summary>Fills the Norm… columns the lookups match on.</summary>
    public static void ApplyTo(Part part)
    {
        part.NormManufacturer = Normalize(part.Manufacturer);
        part.NormPartNumber = Normalize(part.ManufacturerPartNumber);
        part.NormAssignedTo = Normalize(part.AssignedTo);
        part.NormToolKey = ToolKey(part.SerialNumber, part.AssetTag);
    }
}
