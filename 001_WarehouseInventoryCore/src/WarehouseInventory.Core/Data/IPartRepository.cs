/*
 * Declares the catalogue operations the services and dialogs call: owner and part reads, identity
 * and near-match lookups, saves and quantity changes that carry a history note, merges of several
 * parts into one, transaction scoping, history reads and the distinct lists behind the pickers.
 */
using WarehouseInventory.Core.Models;

namespace WarehouseInventory.Core.Data;

/// <summary>The part catalogue as the services and dialogs use it. SqlitePartRepository is the one there is.</summary>
public interface IPartRepository
{
    IReadOnlyList<Owner> GetOwners(bool includeInactive = false);
    IReadOnlyList<Part> Search(PartFilter filter);
    Part? GetById(int id);
    Part? FindByIdentity(Part candidate);
    IReadOnlyList<Part> FindPossibleMatches(string manufacturer, string manufacturerPartNumber, int? excludePartId = null);
    Part Save(Part part, string historyNote = "");
    Part SetQuantity(int partId, int newQuantity, string note = "");
    (Part From, Part To) MoveQuantity(int fromPartId, int toPartId, int amount, string note = "");
    Part MergeParts(int survivorId, IReadOnlyCollection<int> loserIds);
    void RunInTransaction(Action work);
    /// <summary>
    /// History reads are capped by default, at 5000 rows across the given owners and 500 for one
    /// part.
    /// </summary>
    IReadOnlyList<CountHistoryEntry> GetHistory(IReadOnlyCollection<int> ownerIds, int limit = 5000);
    IReadOnlyList<CountHistoryEntry> GetHistoryForPart(int partId, int limit = 500);
    IReadOnlyList<string> GetAssignees();
    IReadOnlyList<string> GetSections();
    IReadOnlyList<string> GetAisles(string? section = null);
}
