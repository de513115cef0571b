namespace WarehouseInventory.App;

/// <summary>
/// How a stock change is being made. The quantity box never sets a number directly, so the
/// person is always thinking in terms they recognise.
/// </summary>
public enum CountChangeMode
{
    /// <summary>
    /// SetTo is 0, so default(CountChangeMode) and any unset field of this type mean a fresh count.
    /// Reordering the members would change that.
    /// </summary>
    SetTo,        // "There are 14" - a fresh count, any previous figure was wrong
    TookOut,      // picked some up
    PutBack,      // returned some
}

/// <summary>
/// What someone intends to do when they pick a bin that already has this part on file.
/// </summary>
/// <remarks>
/// Kept deliberately to three, including the one people most want to fossilise - because the
/// fossil is the whole problem. The old behaviour was to add silently, so there was no way to
/// say "what is here is wrong, use these instead", only a way that looked safe and was not.
///
/// Add is still the commonest choice, and still the default: "a few more feet" is how work
/// actually happens. The difference is that deciding which one you meant is now a question,
/// rather than an assumption.
///
/// One bin only. Choosing a part for another bin is a fresh decision, asked of that bin
/// when it comes up - never silently carried across.
/// </remarks>
public enum DuplicateAction
{
    /// <summary>
    /// Cancel is 0, so default(DuplicateAction) means Cancel, not Add. Keep this order if the
    /// numeric values are ever stored.
    /// </summary>
    Cancel,
    Replace,
    Add,
}
