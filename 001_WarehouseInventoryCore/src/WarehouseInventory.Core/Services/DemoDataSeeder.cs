/*
 * Fills an empty part repository with sample stock, then with tools, then changes a few
 * quantities. Stock samples are attached to owners by code, matched without regard to case, and a
 * sample whose owner code has no match is skipped. Tool rows are added only when a TOOLS owner
 * exists. The quantity changes run last because they look up the saved rows to get their ids.
 */
using WarehouseInventory.Core.Data;
using WarehouseInventory.Core.Models;

namespace WarehouseInventory.Core.Services;

/// <summary>
/// Fills a fresh database with a small sample warehouse. It also leaves a few
/// recounts behind, so the history has something to show.
/// </summary>
public static class DemoDataSeeder
{
    /// <summary>
    /// Seeds only an empty database, and says whether it did. That way a warehouse
    /// that already has parts is never touched.
    /// </summary>
    public static bool Seed(IPartRepository repository)
    {
        // Any existing row stops the seeding before anything is written, so a second call after a
        // successful seed returns false.
        if (repository.Search(PartFilter.All).Count > 0)
        {
            return false;
        }

        // ToDictionary throws if two owners have codes that differ only in case, because the
        // comparer treats them as the same key.
        var owners = repository.GetOwners(false).ToDictionary(o => o.Code, o => o.Id, StringComparer.OrdinalIgnoreCase);

        foreach (var sample in Samples)
        {
            // If an owner code is missing, all of its rows are skipped. For example, with no
            // Repair owner none of its eight samples are saved.
            if (!owners.TryGetValue(sample.OwnerCode, out var owner))
            {
                continue;
            }
            // Stock rows get no AssignedTo or SerialNumber. Minimum and Maximum may be null, as
            // for THERM-PAD-TO220.
            repository.Save(new Part
            {
                OwnerId = owner,
                Manufacturer = sample.Manufacturer,
                ManufacturerPartNumber = sample.PartNumber,
                Vendor = sample.Vendor,
                UnitOfMeasure = sample.Unit,
                Description = sample.Description,
                Section = sample.Section,
                Aisle = sample.Aisle,
                Quantity = sample.Quantity,
                Minimum = sample.Minimum,
                Maximum = sample.Maximum,
                Notes = sample.Notes,
            }, "");
        }

        // The case-insensitive map also matches an owner stored as "tools".
        if (owners.TryGetValue("TOOLS", out var tools))
        {
            // Tool rows always get a quantity of 1 and never get Minimum, Maximum, Vendor or
            // UnitOfMeasure.
            foreach (var s in ToolSamples)
            {
                // Each line is one tool, so two drivers of the same model are two lines.
                repository.Save(new Part
                {
                    OwnerId = tools,
                    Manufacturer = s.Manufacturer,
                    ManufacturerPartNumber = s.Model,
                    Description = s.Description,
                    AssignedTo = s.AssignedTo,
                    SerialNumber = s.SerialNumber,
                    Section = s.Section,
                    Aisle = s.Aisle,
                    Quantity = 1,
                    Notes = s.Notes,
                }, "");
            }
        }

        AddSampleRecounts(repository);
        return true;
    }

    /// <summary>
    /// Runs only after the samples are saved, because it needs the rows as stored, with their ids.
    /// </summary>
    private static void AddSampleRecounts(IPartRepository repository)
    {
        // Reads the rows back, because Save does not give the new ids to this code.
        var parts = repository.Search(PartFilter.All);
        // Each pair holds a part number and the quantity that part ends at.
        var recounts = new[]
        {
            ("FR-E840-0016", 2), // below the reorder point
            ("FUSE-CC-10A", 18),
            ("TR-2200-A", 1),
        };

        foreach (var (partNumber, recountTo) in recounts)
        {
            // The match is exact and case-sensitive, and the first match wins. Each of these part
            // numbers appears once in Samples.
            var part = parts.FirstOrDefault(p => p.ManufacturerPartNumber == partNumber);
            // The row can be missing when its owner was skipped, for example FUSE-CC-10A when
            // there is no Repair owner.
            if (part is null)
            {
                continue;
            }
            // Raising the quantity and then lowering it records two changes but leaves the final
            // quantity at the target. For example, FR-E840-0016 goes 2, 7, 2 and TR-2200-A goes 1,
            // 6, 1. If the two calls were swapped, the part would end at the target plus five.
            repository.SetQuantity(part.Id, recountTo + 5, "Received shipment");
            repository.SetQuantity(part.Id, recountTo, "Recount");
        }
    }

    /// <summary>
    /// The trailing optional fields default to empty strings, so the shorter entries below leave
    /// notes, manufacturer, vendor and unit blank.
    /// </summary>
    private sealed record Sample(
        string OwnerCode,
        string PartNumber,
        string Description,
        string Section,
        string Aisle,
        int Quantity,
        int? Minimum,
        int? Maximum,
        string Notes = "",
        string Manufacturer = "",
        string Vendor = "",
        string Unit = "");

    /// <summary>
    /// The quantities are spread around the levels: CONN-DB9-M at 75 is over its maximum of 50,
    /// BRK-SHOE-L at 20 equals its minimum, and SEAT-CLIP-B is at zero.
    /// </summary>
    private static readonly Sample[] Samples =
    [
        new("MEUS", "FX3U-32MR/ES", "PLC base unit, 32 I/O, relay", "A", "01", 12, 4, 20, "", "Mitsubishi Electric", "Grainger", ""),
        new("MEUS", "FR-E840-0016", "VFD, 0.75 kW, 480 V", "A", "01", 2, 5, 15, "Long lead time", "Mitsubishi Electric", "Grainger", ""),
        new("MEUS", "GT2505-VTBD", "HMI, 5.7 in touch", "A", "02", 6, 6, 12, "At the reorder point"),
        new("MEUS", "SR-T20", "Contactor, 20 A", "A", "03", 48, 10, 30),
        new("MEUS", "NF63-CV-3P", "Breaker, 3-pole, 63 A", "A", "03", 15, 8, 24),
        new("MEUS", "HG-KR23", "Servo motor, 200 W", "B", "01", 0, 2, 6, "Back-ordered"),
        new("MEUS", "MR-J4-20A", "Servo amplifier, 200 W", "B", "01", 3, 2, 6),

        new("Repair", "CAP-450V-470UF", "Electrolytic capacitor, 470 uF", "R", "01", 96, 40, 200, "", "Nichicon", "Digi-Key"),
        new("Repair", "FUSE-CC-10A", "Class CC fuse, 10 A", "R", "01", 18, 25, 100, "Below min"),
        new("Repair", "RELAY-G2R-2", "Power relay, DPDT", "R", "02", 31, 15, 60),
        new("Repair", "THERM-PAD-TO220", "Thermal pad, TO-220", "R", "02", 240, null, null, "No levels set"),
        new("Repair", "CONN-DB9-M", "D-sub connector, 9-pin male", "R", "03", 75, 20, 50, "Overstocked"),
        new("Repair", "PCB-STANDOFF-6", "Nylon standoff, 6 mm", "R", "03", 410, 100, 400),
        new("Repair", "WIRE-THHN-12", "THHN wire, 12 AWG, black", "R", "04", 500, 200, 1000, "", "Southwire", "Graybar", "ft"),
        new("Repair", "TAPE-SUPER33", "Vinyl electrical tape", "R", "04", 24, 12, 48, "", "3M", "Graybar", "rolls"),

        new("MTA", "8123-441-02", "Door operator limit switch", "M", "01", 9, 6, 18, "", "Vapor Stone", "McMaster-Carr"),
        new("MTA", "TR-2200-A", "Traction relay assembly", "M", "01", 1, 3, 9, "Low - order this week"),
        new("MTA", "HVAC-FLT-24", "HVAC filter, 24 in", "M", "02", 44, 20, 60),
        new("MTA", "BRK-SHOE-L", "Brake shoe, left", "M", "02", 20, 20, 40, "Exactly at min"),
        new("MTA", "LAMP-LED-74", "Signal lamp, LED, 74 V", "M", "03", 130, 50, 150),
        new("MTA", "SEAT-CLIP-B", "Seat clip, type B", "M", "04", 0, 10, 40, "Empty bin"),
    ];

    /// <summary>
    /// There is no quantity field, because each tool is saved as a single unit.
    /// </summary>
    private sealed record ToolSample(
        string Manufacturer,
        string Model,
        string Description,
        string AssignedTo,
        string Section,
        string Aisle,
        string SerialNumber = "",
        string Notes = "");

    /// <summary>
    /// The three DCF887 rows are identical apart from AssignedTo, Section and Aisle. They stay
    /// separate rows.
    /// </summary>
    private static readonly ToolSample[] ToolSamples =
    [
        new("DeWalt", "DCF887", "Impact driver, 20V, 1/4 in hex", "Sam", "Tool crib", "T1"),
        new("DeWalt", "DCF887", "Impact driver, 20V, 1/4 in hex", "Dana", "Van 3", ""),
        new("DeWalt", "DCF887", "Impact driver, 20V, 1/4 in hex", "", "Tool crib", "T1"),
        new("Milwaukee", "2767-20", "1/2 in impact wrench", "Sam", "Van 1", "", "M18FHIWF12-1234", "High torque - signed out"),
        new("Fluke", "87V", "Digital multimeter", "", "Tool crib", "T2", "45820391"),
        new("Klein", "KG5295", "Tool belt", "Dana", "Van 3", ""),
        new("Greenlee", "855GX", "Conduit bender", "", "Tool crib", "T3", "", "Shared - check before taking"),
    ];
}
