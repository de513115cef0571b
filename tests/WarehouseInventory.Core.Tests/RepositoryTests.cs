/*
 * Checks SqlitePartRepository and DuplicateFinder against a fresh TempDatabase for each test. The
 * _db.Add helper creates a part under an owner code, with optional place, minimum and tool fields.
 * A new database already holds the four demo owners but no parts. Where a test reads
 * GetHistoryForPart(...)[0] or Take(2), it relies on history coming back newest first.
 */
using WarehouseInventory.Core.Data;
using WarehouseInventory.Core.Models;
using WarehouseInventory.Core.Services;

namespace WarehouseInventory.Core.Tests;

public sealed class RepositoryTests : IDisposable
{
    private readonly TempDatabase _db = new();
    private SqlitePartRepository Repo => _db.Repository;

    public void Dispose() => _db.Dispose();

    [Fact]
    public void A_new_database_holds_the_demo_owners_and_the_demo_seeds_it_once()
    {
        var owners = Repo.GetOwners();
        Assert.Equal(["MEUS", "Repair", "MTA", "TOOLS"], owners.Select(o => o.Code));
        Assert.Equal([false, false, false, true], owners.Select(o => o.IsToolInventory));

        // Seed returns true when it adds the demo parts and false on the second call, so the
        // database ends with one set of 28.
        Assert.True(DemoDataSeeder.Seed(Repo));
        Assert.False(DemoDataSeeder.Seed(Repo));
        var parts = Repo.Search(PartFilter.All);
        Assert.Equal(28, parts.Count);
        var vfd = parts.Single(p => p.ManufacturerPartNumber == "FR-E840-0016");
        Assert.Equal(2, vfd.Quantity);
        // Newest first: the recount is listed ahead of the earlier entries.
        Assert.Equal(["Recount", "Received shipment", "Initial count"], Repo.GetHistoryForPart(vfd.Id).Select(h => h.Note));
        Assert.Contains(parts, p => p.AssetTag == "T-0001");
    }

    [Fact] // reopening a current file migrates nothing and keeps what it holds
    public void Reopening_keeps_the_data_and_leaves_the_schema_as_it_is()
    {
        _db.Add("MEUS", "SR-T20", 5);
        var path = Repo.DatabasePath;
        Repo.Dispose();
        using var reopened = new SqlitePartRepository(path);
        // UpgradedFrom is null when opening a file ran no schema upgrade.
        Assert.Null(reopened.UpgradedFrom);
        Assert.Single(reopened.Search(PartFilter.All));
        Assert.Equal(4, reopened.GetOwners().Count);
        Assert.Equal("ok", reopened.CheckIntegrity());
    }

    [Fact]
    public void Search_filters_by_text_owner_place_and_below_minimum()
    {
        _db.Add("MEUS", "SR-T20", 48, section: "A", aisle: "03", minimum: 10);
        _db.Add("MEUS", "HG-KR23", 0, section: "B", aisle: "01", minimum: 2);
        _db.Add("Repair", "FUSE_10%", 30, section: "R", aisle: "01", minimum: 25);
        _db.Add("Repair", "FUSE-CC", 5, section: "R", aisle: "02");

        Assert.Equal(["FUSE_10%"], Repo.Search(new PartFilter { SearchText = "_10%" }).Select(p => p.ManufacturerPartNumber));
        Assert.Equal(2, Repo.Search(new PartFilter { OwnerIds = [_db.Owner("Repair").Id] }).Count);
        // Section "r" finds the parts in "R", so the place filter ignores case.
        Assert.Equal(["FUSE-CC"], Repo.Search(new PartFilter { Section = "r", Aisle = "02" }).Select(p => p.ManufacturerPartNumber));
        // Worked through: HG-KR23 holds 0 against a minimum of 2. FUSE_10% (30 of 25) and SR-T20
        // (48 of 10) are not below, and FUSE-CC has no minimum.
        Assert.Equal(["HG-KR23"], Repo.Search(new PartFilter { BelowMinimumOnly = true }).Select(p => p.ManufacturerPartNumber));
        Assert.Equal(["A", "B", "R"], Repo.GetSections());
        // Only the aisles of section R are listed, in order.
        Assert.Equal(["01", "02"], Repo.GetAisles("R"));
    }

    [Fact] // the reorder filter reads the total of a part kept in several places
    public void Below_minimum_counts_every_place_a_part_is_kept()
    {
        // "SR-T20" and "sr t20" count as one part, so 3 + 9 = 12 is not below 10. The second row,
        // added without a minimum, also reads 10.
        _db.Add("MEUS", "SR-T20", 3, aisle: "01", minimum: 10);
        _db.Add("MEUS", "sr t20", 9, aisle: "02");
        Assert.Empty(Repo.Search(new PartFilter { BelowMinimumOnly = true }));
        Assert.All(Repo.Search(PartFilter.All), p => Assert.Equal(10, p.Minimum));
    }

    [Fact]
    public void Saving_a_part_trims_it_recognises_it_however_typed_and_tags_a_tool_without_serial()
    {
        var saved = _db.Add("MEUS", " FR-E840-0016 ", 3, manufacturer: "Mitsubishi Electric");
        Assert.Equal("FR-E840-0016", saved.ManufacturerPartNumber);
        // The part number is trimmed, and its normal form is uppercased with the hyphens dropped:
        // " FR-E840-0016 " becomes "FRE8400016". That is how "fre840 0016" and "FRE-840-0016"
        // below reach the same part.
        Assert.Equal("FRE8400016", saved.NormPartNumber);

        // The lookup matches even though the manufacturer and section are written in lower case.
        var same = Repo.FindByIdentity(new Part
        {
            OwnerId = saved.OwnerId, ManufacturerPartNumber = "fre840 0016", Manufacturer = "mitsubishi electric",
            Section = "a", Aisle = "01",
        });
        Assert.Equal(saved.Id, same?.Id);
        Assert.Single(Repo.FindPossibleMatches("", "FRE-840-0016"));

        var tool = _db.Add("TOOLS", "DCF887", 1, assignedTo: "Sam");
        var second = _db.Add("TOOLS", "DCF887", 1);
        var withSerial = _db.Add("TOOLS", "87V", 1, serial: "45820391");
        // Tools without a serial get asset tags in sequence. A tool with a serial gets none and
        // uses the serial as its ToolTag, and a stock part never gets one.
        Assert.Equal(["T-0001", "T-0002", ""], new[] { tool, second, withSerial }.Select(p => p.AssetTag));
        Assert.Equal("45820391", withSerial.ToolTag);
        Assert.Equal("", _db.Add("MEUS", "SR-T20").AssetTag);
        // Only the one holder actually assigned is listed.
        Assert.Equal(["Sam"], Repo.GetAssignees());
    }

    [Fact] // what the repository refuses
    public void Saving_refuses_a_blank_part_number_a_negative_count_and_a_part_that_is_gone()
    {
        var part = _db.Add("MEUS", "SR-T20", 4);
        part.ManufacturerPartNumber = " ";
        // A part number blank after trimming and a negative count throw ArgumentException. Saving
        // a part that was deleted throws InvalidOperationException.
        Assert.Throws<ArgumentException>(() => Repo.Save(part));
        part.ManufacturerPartNumber = "SR-T20";
        part.Quantity = -1;
        Assert.Throws<ArgumentException>(() => Repo.Save(part));
        part.Quantity = 4;
        Repo.Delete(part.Id);
        Assert.Throws<InvalidOperationException>(() => Repo.Save(part));
    }

    [Fact]
    public void A_count_change_is_kept_in_history_and_the_last_one_can_be_undone_once()
    {
        var part = _db.Add("MEUS", "SR-T20", 10);
        Repo.SetQuantity(part.Id, 7, "Used on line 3");
        Assert.Equal(7, Repo.GetById(part.Id)!.Quantity);
        Assert.Equal(["Used on line 3"], Repo.GetRecentNotes());

        var undone = Repo.UndoLastCountChange(part.Id);
        Assert.Equal(10, undone?.Quantity);
        // Undo restores 10 and writes its own history entry quoting the note it undid. That entry
        // is not added to the recent notes.
        Assert.StartsWith("Undo of \"Used on line 3\"", Repo.GetHistoryForPart(part.Id)[0].Note);
        Assert.Equal(["Used on line 3"], Repo.GetRecentNotes());

        Assert.Throws<ArgumentException>(() => Repo.SetQuantity(part.Id, -1));
        // An unknown id throws here, whereas UndoLastCountChange returns null for one.
        Assert.Throws<InvalidOperationException>(() => Repo.SetQuantity(999, 1));
    }

    [Fact] // a handover or a move is not a count, and is not undone as one
    public void Undo_refuses_when_the_last_entry_is_not_a_count_change()
    {
        var tool = _db.Add("TOOLS", "DCF887", 1);
        tool.AssignedTo = "Dana";
        Repo.Save(tool, "for the van");
        // The last entry is a handover, not a count, so undo returns null.
        Assert.Null(Repo.UndoLastCountChange(tool.Id));
        Assert.Null(Repo.UndoLastCountChange(12345));
    }

    [Fact]
    public void A_handover_is_recorded_in_the_tools_history_and_the_crib_clears_the_holder()
    {
        var tool = _db.Add("TOOLS", "DCF887", 1, assignedTo: "Sam");
        tool.AssignedTo = "Dana";
        Repo.Save(tool, "for the van");
        tool.AssignedTo = "";
        Repo.Save(tool);

        var history = Repo.GetHistoryForPart(tool.Id);
        // Handover notes read old holder → new holder, with the reason in brackets. A blank holder
        // shows as "(nobody)", and the newest note comes first.
        Assert.Equal(["Assigned: Dana → (nobody)", "Assigned: Sam → Dana (for the van)"], history.Take(2).Select(h => h.Note));
        Assert.All(history.Take(2), h => Assert.Equal(HistoryKind.Handover, h.Kind));
        Assert.Equal("", Repo.GetById(tool.Id)!.AssignedTo);
    }

    [Fact]
    public void Stock_moves_between_places_of_one_part_only()
    {
        var a = _db.Add("MEUS", "SR-T20", 10, aisle: "01");
        var b = _db.Add("MEUS", "SR-T20", 2, aisle: "02");
        var other = _db.Add("MEUS", "NF63", 2, aisle: "02");

        var (from, to) = Repo.MoveQuantity(a.Id, b.Id, 4, "tidy");
        // Moving 4 of 10 to a row holding 2 leaves 6 and 6. The source row's note names the
        // destination place.
        Assert.Equal((6, 6), (from.Quantity, to.Quantity));
        Assert.Equal("Moved 4 to A / 02 (tidy)", Repo.GetHistoryForPart(a.Id)[0].Note);
        Assert.Equal(HistoryKind.Move, Repo.GetHistoryForPart(b.Id)[0].Kind);

        Assert.Throws<InvalidOperationException>(() => Repo.MoveQuantity(a.Id, other.Id, 1));
        // A different part throws, as does asking for 7 when only 6 are left. Moving a row to
        // itself is an ArgumentException.
        Assert.Throws<InvalidOperationException>(() => Repo.MoveQuantity(a.Id, b.Id, 7));
        Assert.Throws<ArgumentException>(() => Repo.MoveQuantity(a.Id, a.Id, 1));
    }

    [Fact]
    public void A_deleted_part_is_listed_with_its_last_note_and_its_history_stays()
    {
        var part = _db.Add("Repair", "FUSE-CC", 5);
        Repo.SetQuantity(part.Id, 4, "Blown");
        Repo.Delete(part.Id);

        Assert.Null(Repo.GetById(part.Id));
        var deleted = Assert.Single(Repo.GetDeletedParts());
        // Added without a section or aisle, the part sits at "A / 01". The deleted listing keeps
        // its last count of 4 and its last note.
        Assert.Equal(("Repair", "FUSE-CC", 4, "Blown", "A / 01"), (deleted.OwnerCode, deleted.ManufacturerPartNumber, deleted.Quantity, deleted.LastNote, deleted.Location));
        // The id of a deleted part is not handed out again.
        Assert.NotEqual(part.Id, _db.Add("Repair", "NEW").Id);
    }

    [Fact]
    public void Duplicates_written_two_ways_are_found_and_merged_into_one()
    {
        var kept = _db.Add("MEUS", "FR-E840-0016", 3, minimum: 5);
        var loser = _db.Add("MEUS", "fre840 0016", 2, aisle: "02");
        Repo.SetQuantity(loser.Id, 4, "Recount");
        _db.Add("MEUS", "SR-T20", 1, aisle: "01");
        _db.Add("MEUS", "SR-T20", 1, aisle: "02");

        // Only the two spellings of FR-E840-0016 form a group. The same SR-T20 spelling in two
        // aisles is not flagged.
        var group = Assert.Single(new DuplicateFinder(Repo).Find());
        Assert.Equal(DuplicateReason.SpeltDifferently, group.Reason);

        var merged = Repo.MergeParts(kept.Id, [loser.Id]);
        // The kept 3 plus the loser's recounted 4 gives 7, and the loser's history moves over to
        // the kept part.
        Assert.Equal(7, merged.Quantity);
        Assert.Null(Repo.GetById(loser.Id));
        Assert.Contains(Repo.GetHistoryForPart(kept.Id), h => h.Note == "Recount");
        Assert.Empty(new DuplicateFinder(Repo).Find());
    }

    [Fact] // tools with no serial under one holder are flagged, and merging them leaves one tool
    public void Tools_listed_twice_are_flagged_and_rows_of_two_owners_are_never_merged()
    {
        var a = _db.Add("TOOLS", "DCF887", 1, assignedTo: "Sam");
        var b = _db.Add("TOOLS", "DCF887", 1, assignedTo: "sam");
        _db.Add("TOOLS", "DCF887", 1, assignedTo: "Dana");
        // "Sam" and "sam" count as one holder, so only those two tools are grouped and Dana's is
        // left out.
        var group = Assert.Single(new DuplicateFinder(Repo).Find());
        Assert.Equal(DuplicateReason.PossiblySameTool, group.Reason);
        // Merging the tools leaves one tool with quantity 1, not the sum of 2.
        Assert.Equal(1, Repo.MergeParts(a.Id, [b.Id]).Quantity);

        var stock = _db.Add("MEUS", "DCF887", 3);
        // The stock row and the tool row belong to different owners, so merging them throws.
        Assert.Throws<InvalidOperationException>(() => Repo.MergeParts(stock.Id, [a.Id]));
    }
}
