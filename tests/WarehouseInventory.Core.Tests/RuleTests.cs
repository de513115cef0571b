/*
 * Checks the pure stock rules against fixed inputs: status and suggested order from minimum and
 * maximum, the large-count-change test, unit spelling, and status colour parsing.
 */
using WarehouseInventory.Core.Services;

namespace WarehouseInventory.Core.Tests;

public sealed class RuleTests
{
    /// <summary>
    /// Rows are quantity, minimum, maximum, expected status and expected order; 3 on hand with a
    /// maximum of 10 expects 7, exactly enough to reach the maximum.
    /// </summary>
    [Theory]
    [InlineData(0, 5, 10, StockStatus.OutOfStock, 10)]
    [InlineData(3, 5, 10, StockStatus.Below, 7)]
    [InlineData(5, 5, 10, StockStatus.AtMinimum, 5)]
    [InlineData(12, 5, 10, StockStatus.OverMaximum, 0)]
    [InlineData(7, 5, null, StockStatus.Ok, 0)]
    [InlineData(2, 5, 3, StockStatus.Below, 3)]
    [InlineData(7, null, null, StockStatus.Unknown, 0)]
    public void Status_and_order_quantity_follow_the_minimum_and_maximum(int quantity, int? minimum, int? maximum, StockStatus status, int order)
    {
        Assert.Equal(status, StockStatusCalculator.Evaluate(quantity, minimum, maximum));
        Assert.Equal(order, StockStatusCalculator.SuggestedOrderQuantity(quantity, minimum, maximum));
    }

    /// <summary>
    /// The limits passed are 25 units or 50 percent; 100 to 110 is 10 units and 10 percent, so it
    /// reaches neither.
    /// </summary>
    [Theory]
    [InlineData(40, 41, false)]   // one unit never is
    [InlineData(40, 65, true)]    // 25 units
    [InlineData(10, 15, true)]    // 50 %
    [InlineData(100, 110, false)]
    [InlineData(0, 24, false)]    // no percentage of nothing
    public void A_large_change_reaches_either_limit(int from, int to, bool large)
    {
        Assert.Equal(large, CountChangePolicy.IsLargeChange(from, to, 25, 50));
        // The explanation must be non-empty exactly when the change counts as large.
        Assert.Equal(large, CountChangePolicy.ExplainLargeChange(from, to, 25, 50).Length > 0);
    }

    [Fact]
    public void Units_have_one_spelling_and_a_plain_count_has_none()
    {
        // Abbreviations and case variants map to one plural spelling, EA to no unit, and an
        // unknown unit passes through unchanged.
        Assert.Equal(["", "feet", "rolls", "furlongs"], new[] { "EA", " ft ", "Roll", "furlongs" }.Select(UnitOfMeasure.Normalize));
        Assert.Equal(["500", "12 feet"], new[] { UnitOfMeasure.Describe(500, "pcs"), UnitOfMeasure.Describe(12, "FT") });
    }

    [Fact]
    public void An_unreadable_status_colour_falls_back_to_its_default()
    {
        // A bare hex value is expected back with a leading hash in upper case.
        var palette = new StatusPalette { BelowMinimum = "nonsense", OutOfStock = "ff0000" };
        Assert.Equal(StatusPalette.DefaultBelowMinimum, palette.For(StockStatus.Below));
        Assert.Equal("#FF0000", palette.For(StockStatus.OutOfStock));
        Assert.Equal("", palette.For(StockStatus.Ok));
    }
}
