namespace WarehouseInventory.Core.Services;

/// <summary>
/// How a part's quantity is MEASURED, which is not always "how many there are": wire is
/// counted in feet, tape in rolls, screws in boxes. Units are saved in one spelling each so
/// the same unit typed in different ways reads the same everywhere.
/// </summary>
public static class UnitOfMeasure
{
    /// <summary>What a part with no unit reads as: a plain count.</summary>
    public const string Individual = "just count them";

    /// <summary>The words the dialog offers. Free text is allowed as well.</summary>
    public static readonly IReadOnlyList<string> Common = ["feet", "inches", "metres", "boxes", "rolls", "packs", "pairs", "sets", "gallons", "pounds"];

    /// <summary>The word saved, for what is typed: known units have ONE spelling, the words
    /// for a plain count ("each", "pcs" and the like) are saved as no unit at all, and every
    /// other unit is kept as typed.</summary>
    public static string Normalize(string? value)
    {
        string clean = (value ?? "").Trim();
        // Null, empty and blank input all save as no unit.
        return clean.Length == 0 ? "" : Canonical(clean);
    }

    static string Canonical(string unit)
    {
        // Matched case-insensitively. An unknown word comes back as typed, case included, so
        // "Spools" stays "Spools".
        return unit.ToUpperInvariant() switch
        {
            "EA" or "PC" or "EACH" or "UNIT" or "EAC" or "PCS" or "PIECE" or "UNITS" or "PIECES" => "",
            "FT" or "FEET" or "FOOT" => "feet",
            "IN" or "INCH" or "INCHES" => "inches",
            "MTR" or "METER" or "METRE" or "METERS" or "METRES" or "M" => "metres",
            "BX" or "BOX" or "BOXES" => "boxes",
            "RL" or "ROLL" or "ROLLS" => "rolls",
            "PK" or "PACK" or "PKG" or "PACKS" => "packs",
            "PR" or "PAIR" or "PAIRS" => "pairs",
            "ST" or "SETS" or "SET" => "sets",
            "GAL" or "GALLON" or "GALLONS" => "gallons",
            "LB" or "LBS" or "POUND" or "POUNDS" => "pounds",
            _ => unit,
        };
    }

    /// <summary>How a count of this unit reads: "1035 feet", or "500" for items, which need
    /// no unit because not saying one IS saying count.</summary>
    public static string Describe(int quantity, string unit)
    {
        // Normalizes again so a stored alias still reads its one spelling: (1035, "ft") gives
        // "1035 feet" and (500, "pcs") gives "500".
        string clean = Normalize(unit);
        return clean.Length == 0 ? $"{quantity}" : $"{quantity} {clean}";
    }
}
