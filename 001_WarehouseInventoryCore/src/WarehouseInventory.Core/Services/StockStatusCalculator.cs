using WarehouseInventory.Core.Models;

namespace WarehouseInventory.Core.Services;

/// <summary>
/// The part's current stock against its own limits, and how much to ORDER to climb back over
/// them: the missing units up to the maximum, or to the minimum when there is no sensible
/// maximum.
/// </summary>
public static class StockStatusCalculator
{
    public static StockStatus Evaluate(int quantity, int? minimum, int? maximum)
    {
        // Order decides overlaps. Zero stock reads OutOfStock even when the minimum is 0. The
        // minimum checks come before the maximum check, so with minimum 10 and maximum 5 a count
        // of 10 reads AtMinimum.
        return quantity <= 0
            ? StockStatus.OutOfStock
            : minimum is { } low && quantity < low
                ? StockStatus.Below
                : minimum is { } atLow && quantity == atLow
                    ? StockStatus.AtMinimum
                    : maximum is { } high && quantity > high
                        ? StockStatus.OverMaximum
                        : minimum is null ? StockStatus.Unknown : StockStatus.Ok;
    }

    public static StockStatus Evaluate(Part part)
    {
        return Evaluate(part.Quantity, part.Minimum, part.Maximum);
    }

    /// <summary>True when a minimum exists and the stock is at or under it.</summary>
    public static bool NeedsReorder(int quantity, int? minimum, int? maximum)
    {
        return minimum is { } low && quantity <= low;
    }

    public static bool NeedsReorder(Part part)
    {
        return NeedsReorder(part.Quantity, part.Minimum, part.Maximum);
    }

    /// <summary>How many to put on the order, or 0 when the part does not need one: enough
    /// to reach the maximum when one is set and not below the minimum, otherwise enough to
    /// reach the minimum. Negative stock (a bad entry) counts all the way up from it.</summary>
    public static int SuggestedOrderQuantity(int quantity, int? minimum, int? maximum)
    {
        if (!NeedsReorder(quantity, minimum, maximum))
        {
            return 0;
        }
        // The minimum is known to exist here because NeedsReorder required it. Stock 3, minimum 5,
        // maximum 20 orders 17. With maximum 4, below the minimum, the target is 5 and the order
        // is 2.
        int target = maximum is { } high && minimum is { } low && high >= low ? high : minimum!.Value;
        // Negative stock counts up from itself: -2 against a minimum of 5 with no maximum orders
        // 7.
        return Math.Max(0, target - quantity);
    }

    public static int SuggestedOrderQuantity(Part part)
    {
        return SuggestedOrderQuantity(part.Quantity, part.Minimum, part.Maximum);
    }

    /// <summary>The word shown for a status. Empty for statuses that have none.</summary>
    public static string Describe(StockStatus status)
    {
        return status switch
        {
            StockStatus.OutOfStock => "OUT OF STOCK",
            StockStatus.Below => "BELOW MIN",
            StockStatus.AtMinimum => "AT MIN",
            StockStatus.Ok => "OK",
            StockStatus.OverMaximum => "OVER MAX",
            _ => "",
        };
    }
}
