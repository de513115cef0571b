using Dapper;
using Microsoft.Data.Sqlite;
using WarehouseInventory.Core.Models;
using WarehouseInventory.Core.Services;

namespace WarehouseInventory.Core.Data;

public sealed class SqlitePartRepository : IPartRepository, IDatabaseMaintenance, IDisposable
{
    private readonly SqliteConnection _connection;
    private SqliteTransaction? _transaction;

    public SqlitePartRepository(string databasePath)
    {

        // Create the folder the database lives in if it is missing. A missing folder does not
        // fail cleanly - it fails with SQLITE_CANTOPEN, which names neither the file nor the
        // cause.
        var folder = Path.GetDirectoryName(Path.GetFullPath(databasePath));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        // With pooling off, Dispose closes the file itself instead of keeping the connection in a
        // pool. The database and its -wal and -shm files are released when the repository is.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        };

        _connection = new SqliteConnection(builder.ToString());
        // The connection is open from here on; any failure below has to close it.
        _connection.Open();

        try
        {
            // SQLite leaves foreign key enforcement off by default and sets it per connection, so
            // it has to be switched on at every open.
            _connection.Execute("PRAGMA foreign_keys = ON;");

            // journal_mode is read back rather than assumed: a network or VM filesystem can refuse
            // WAL and SQLite falls back to DELETE silently.
            JournalMode = _connection.ExecuteScalar<string>("PRAGMA journal_mode = WAL;") ?? "unknown";

            // FULL makes a power cut or a host crash during a save cost at most the transaction
            // that was in flight, never the whole database.
            _connection.Execute("PRAGMA synchronous = FULL;");

            // A write is a multi-statement transaction that can legitimately take a while, so a
            // second writer waits for it rather than failing at once.
            _connection.Execute("PRAGMA busy_timeout = 5000;");

            var migratingFrom = SchemaMigrator.GetUserVersion(_connection);
            // A user_version of 0 means a new or empty file that Migrate is about to build. Only
            // an existing schema is copied first.
            if (migratingFrom > 0 && SchemaMigrator.NeedsMigrating(_connection))
            {
                TryBackupBeforeUpgrade(databasePath, migratingFrom, SchemaMigrator.LatestVersion);
                UpgradedFrom = migratingFrom;
            }

            // Migrate also runs for a new file, building the schema from nothing.
            SchemaMigrator.Migrate(_connection);
        }
        catch
        {
            // A database that cannot be opened must not be left open against the next attempt.
            _connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The version the database file was upgraded from this run, or null when it was already
    /// current. Surfaced so a startup that changed the file can say so in the log.
    /// </summary>
    public int? UpgradedFrom { get; }

    // No database is upgraded without first being copied. Non-fatal - if the copy fails the
    // migration proceeds rather than refusing to open.
    private static void TryBackupBeforeUpgrade(string databasePath, int from, int to)
    {
        try
        {
            var folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(databasePath)) ?? ".", "backups");
            Directory.CreateDirectory(folder);
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // The name carries local time to the second and both versions, ending in
            // "-before-upgrade-v3-to-v5.db" for an upgrade from 3 to 5. A second upgrade within
            // the same second overwrites the first copy.
            var stem = $"inventory-{stamp}-before-upgrade-v{from}-to-v{to}";
            // The -wal file holds committed saves not yet checkpointed into the main file, so
            // copying the .db alone could miss recent work. A companion file that does not exist
            // is skipped.
            foreach (var suffix in new[] { "", "-wal", "-shm" })
            {
                var source = databasePath + suffix;
                if (File.Exists(source)) File.Copy(source, Path.Combine(folder, stem + ".db" + suffix), overwrite: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public string DatabasePath => _connection.DataSource;

    public string JournalMode { get; }

    /// <summary>
    /// quick_check returns a single "ok" for a sound file. ExecuteScalar reads only the first row,
    /// so only the first problem found is reported.
    /// </summary>
    public string CheckIntegrity() =>
        _connection.ExecuteScalar<string>("PRAGMA quick_check;", transaction: _transaction) ?? "unknown";

    public void BackupTo(string destinationPath)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(destinationPath));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        // The backup always goes into a new database file, never into whatever was already at the
        // path.
        if (File.Exists(destinationPath)) File.Delete(destinationPath);

        var builder = new SqliteConnectionStringBuilder { DataSource = destinationPath, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false };
        using var destination = new SqliteConnection(builder.ToString());
        destination.Open();
        _connection.BackupDatabase(destination);  // the online backup API, not a file copy - consistent under load
    }

    public void Checkpoint()
    {
        // TRUNCATE also shrinks the -wal file to zero bytes once its pages are in the database.
        try { _connection.Execute("PRAGMA wal_checkpoint(TRUNCATE);", transaction: _transaction); }
        catch (SqliteException) { /* another connection may be mid-transaction; the next checkpoint will get it */ }
    }

    public void RunInTransaction(Action work)
    {
        // Every repository call made by work joins this one transaction. If work throws, Commit is
        // skipped and Dispose rolls everything back.
        using var scope = BeginWork();
        work();
        scope.Commit();
    }

    private WorkScope BeginWork()
    {
        // A call made while a transaction is open joins it, and its scope neither commits nor
        // rolls back.
        if (_transaction is not null) return new WorkScope(this, owns: false);
        _transaction = _connection.BeginTransaction();
        return new WorkScope(this, owns: true);
    }

    public IReadOnlyList<Owner> GetOwners(bool includeInactive = false)
    {
        const string sql = "SELECT * FROM Owners ORDER BY DisplayOrder, Code;";
        const string activeSql = "SELECT * FROM Owners WHERE IsActive = 1 ORDER BY DisplayOrder, Code;";
        return _connection.Query<Owner>(includeInactive ? sql : activeSql, transaction: _transaction).ToList();
    }

    public Owner AddOwner(string code, string name, OwnerKind kind = OwnerKind.Stock)
    {
        using var scope = BeginWork();
        // The read and the insert share one transaction. On an empty table COALESCE makes the
        // first DisplayOrder 1.
        var nextOrder = _connection.ExecuteScalar<int>(
            "SELECT COALESCE(MAX(DisplayOrder), 0) + 1 FROM Owners;", transaction: _transaction);

        var id = _connection.ExecuteScalar<long>(
            @"INSERT INTO Owners (Code, Name, DisplayOrder, IsActive, Kind)
              VALUES (@Code, @Name, @DisplayOrder, 1, @Kind);
              SELECT last_insert_rowid();",
            new { Code = code.Trim(), Name = name.Trim(), DisplayOrder = nextOrder, Kind = (int)kind },
            _transaction);

        scope.Commit();
        // Returned with the same trimmed values that were stored.
        return new Owner { Id = (int)id, Code = code.Trim(), Name = name.Trim(), DisplayOrder = nextOrder, IsActive = true, Kind = kind };
    }

    public void UpdateOwner(Owner owner)
    {
        _connection.Execute(
            @"UPDATE Owners
             SET Code = @Code, Name = @Name, DisplayOrder = @DisplayOrder,
                 IsActive = @IsActive, Kind = @Kind
           WHERE Id = @Id;",
            owner,
            _transaction);
    }

    public IReadOnlyList<Part> Search(PartFilter filter)
    {
        var where = new List<string>();
        var parameters = new DynamicParameters();

        if (filter.OwnerIds.Count > 0)
        {
            where.Add("p.OwnerId IN @OwnerIds");
            parameters.Add("OwnerIds", filter.OwnerIds);
        }

        if (!string.IsNullOrWhiteSpace(filter.SearchText))
        {
            // Escaped wildcards: a search box that treats "%" as a wildcard returns the whole
            // bin instead of nothing.
            where.Add("(p.ManufacturerPartNumber LIKE @Search ESCAPE '\\' OR p.Description LIKE @Search ESCAPE '\\' OR p.Notes LIKE @Search ESCAPE '\\')");
            // For example, "50%" becomes "50\%" and is searched as "%50\%%", so it matches text
            // that literally contains "50%".
            parameters.Add("Search", $"%{EscapeLike(filter.SearchText.Trim())}%");
        }

        if (!string.IsNullOrWhiteSpace(filter.Section))
        {
            where.Add("p.Section = @Section COLLATE NOCASE");
            parameters.Add("Section", filter.Section.Trim());
        }

        if (!string.IsNullOrWhiteSpace(filter.Aisle))
        {
            where.Add("p.Aisle = @Aisle COLLATE NOCASE");
            parameters.Add("Aisle", filter.Aisle.Trim());
        }

        var whereClause = where.Count > 0 ? "WHERE " + string.Join(" AND ", where) : "";

        var sql = $@"SELECT {PartColumns}
                       FROM Parts p
                       JOIN Owners o ON o.Id = p.OwnerId
                     {whereClause}
                      ORDER BY o.DisplayOrder, p.Section, p.Aisle, p.ManufacturerPartNumber,
                               p.NormAssignedTo, p.NormToolKey, p.Id;";

        // Ending the ORDER BY on p.Id keeps rows with otherwise equal keys in the same order every
        // time.
        var rows = _connection.Query<Part>(sql, parameters, _transaction).ToList();

        // The reorder filter is computed in StockLevels rather than SQL so the list, the
        // history report and the export all ask the same question of the same data.
        if (filter.BelowMinimumOnly)
        {
            // The reorder set is computed over every row of the selected owners, not just the rows
            // left by the text, section and aisle filters. A bin is therefore listed when its
            // part's combined level across all locations is low.
            var due = PartIdsNeedingReorder(filter.OwnerIds);
            rows = rows.Where(r => due.Contains(r.Id)).ToList();
        }

        return rows;
    }

    // \ first - escaping it after % and _ would double-escape the ones just added.
    private static string EscapeLike(string text) =>
        text.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

    // Grouped in C#, not SQL: the combined level lives in StockLevels, and two places
    // computing it would drift.
    private HashSet<int> PartIdsNeedingReorder(IReadOnlyCollection<int> ownerIds)
    {
        const string sql =
            $@"SELECT {PartColumns} FROM Parts p JOIN Owners o ON o.Id = p.OwnerId
                    WHERE p.OwnerId IN @ownerIds;";
        const string allSql =
            $@"SELECT {PartColumns} FROM Parts p JOIN Owners o ON o.Id = p.OwnerId;";

        // An empty owner list means every owner, the same rule Search applies.
        var parts = ownerIds.Count == 0
            ? _connection.Query<Part>(allSql, transaction: _transaction).ToList()
            : _connection.Query<Part>(sql, new { ownerIds }, _transaction).ToList();

        return StockLevels.Group(parts)
            .Where(g => g.NeedsReorder)
            .SelectMany(g => g.Locations)
            .Select(p => p.Id)
            .ToHashSet();
    }

    public Part? GetById(int id) => _connection.QuerySingleOrDefault<Part>(
        $@"SELECT {PartColumns} FROM Parts p JOIN Owners o ON o.Id = p.OwnerId WHERE p.Id = @id;",
        new { id }, transaction: _transaction);

    public IReadOnlyList<Part> FindByPartNumber(int ownerId, string manufacturerPartNumber) =>
        _connection.Query<Part>(
            $@"SELECT {PartColumns}
                 FROM Parts p
                 JOIN Owners o ON o.Id = p.OwnerId
                WHERE p.OwnerId = @ownerId
                  AND p.ManufacturerPartNumber = @partNumber COLLATE NOCASE
                ORDER BY p.Section, p.Aisle;",
            new { ownerId, partNumber = manufacturerPartNumber.Trim() }, _transaction).ToList();

    /// <summary>
    /// Several rows can share these four values but differ in holder or tool key, so the first
    /// match is returned.
    /// </summary>
    public Part? FindExact(int ownerId, string manufacturerPartNumber, string section, string aisle) =>
        _connection.QueryFirstOrDefault<Part>(
            $@"SELECT {PartColumns}
                 FROM Parts p
                 JOIN Owners o ON o.Id = p.OwnerId
                WHERE p.OwnerId = @ownerId
                  AND p.ManufacturerPartNumber = @partNumber COLLATE NOCASE
                  AND p.Section = @section COLLATE NOCASE
                  AND p.Aisle = @aisle COLLATE NOCASE;",
            new
            {
                ownerId,
                partNumber = manufacturerPartNumber.Trim(),
                section = section.Trim(),
                aisle = aisle.Trim()
            },
            _transaction);

    public Part Save(Part part, string historyNote = "")
    {
        if (string.IsNullOrWhiteSpace(part.ManufacturerPartNumber))
            throw new ArgumentException("Manufacturer part number is required.", nameof(part));
        if (part.Quantity < 0)
            throw new ArgumentException("Quantity cannot be negative.", nameof(part));

        // One number is one part. "LM317T " and "LM317T" key the same row.
        // The same rule for every free-text field: stray spaces would otherwise make two
        // values to pick between in the drop-down.
        part.ManufacturerPartNumber = part.ManufacturerPartNumber.Trim();
        part.Manufacturer = part.Manufacturer.Trim();
        part.Vendor = part.Vendor.Trim();
        part.Section = part.Section.Trim();
        part.Aisle = part.Aisle.Trim();
        part.AssignedTo = part.AssignedTo.Trim();
        part.SerialNumber = part.SerialNumber.Trim();

        // One way of writing a unit. "Ea" and "ea" render differently on screen, in the
        // export and in the drop-down - so the place to stop it is here, where every row
        // has to pass through.
        part.UnitOfMeasure = UnitOfMeasure.Normalize(part.UnitOfMeasure);

        var now = DateTime.UtcNow;
        using var scope = BeginWork();

        // A tool with neither a serial number nor an asset tag gets a T-nnnn tag here, so
        // that it can still be told apart from the others.
        if (part.AssetTag.Length == 0 && part.SerialNumber.Length == 0 && IsToolOwner(part.OwnerId))
            part.AssetTag = NextAssetTag();

        // The normalised keys are derived after trimming and after any tag is assigned, so they
        // match the values actually stored.
        PartIdentity.ApplyTo(part);

        if (part.Id == 0)
        {
            part.CreatedUtc = now;
            part.UpdatedUtc = now;

            part.Id = (int)_connection.ExecuteScalar<long>(
                @"INSERT INTO Parts
                      (OwnerId, ManufacturerPartNumber, Description, Section, Aisle,
                       Quantity, Minimum, Maximum, UnitOfMeasure, Notes,
                       Manufacturer, Vendor, AssignedTo, SerialNumber, AssetTag,
                       NormManufacturer, NormPartNumber, NormAssignedTo, NormToolKey,
                       CreatedUtc, UpdatedUtc)
                  VALUES
                      (@OwnerId, @ManufacturerPartNumber, @Description, @Section, @Aisle,
                       @Quantity, @Minimum, @Maximum, @UnitOfMeasure, @Notes,
                       @Manufacturer, @Vendor, @AssignedTo, @SerialNumber, @AssetTag,
                       @NormManufacturer, @NormPartNumber, @NormAssignedTo, @NormToolKey,
                       @CreatedUtc, @UpdatedUtc);
                  SELECT last_insert_rowid();",
                part,
                _transaction);

            WriteHistory(
    part.Id,
    previous: 0,
    updated: part.Quantity,
    now: now,
    note: string.IsNullOrWhiteSpace(historyNote) ? "Initial count" : historyNote,
    kind: HistoryKind.Count);
        }
        else
        {
            // The previous quantity and holder are read inside the transaction, before the update
            // overwrites them.
            var before = _connection.QuerySingleOrDefault<PartBefore>(
                "SELECT Quantity, AssignedTo FROM Parts WHERE Id = @Id;", new { part.Id }, _transaction)
                ?? throw new InvalidOperationException(
                    $"Part {part.Id} no longer exists - it may have been deleted or merged in another window.");

            var previousQuantity = before.Quantity;

            part.UpdatedUtc = now;

            _connection.Execute(
                @"UPDATE Parts
                     SET OwnerId = @OwnerId,
                         ManufacturerPartNumber = @ManufacturerPartNumber,
                         Description = @Description,
                         Section = @Section,
                         Aisle = @Aisle,
                         Quantity = @Quantity,
                         Minimum = @Minimum,
                         Maximum = @Maximum,
                         UnitOfMeasure = @UnitOfMeasure,
                         Notes = @Notes,
                         Manufacturer = @Manufacturer,
                         Vendor = @Vendor,
                         AssignedTo = @AssignedTo,
                         SerialNumber = @SerialNumber,
                         AssetTag = @AssetTag,
                         NormManufacturer = @NormManufacturer,
                         NormPartNumber = @NormPartNumber,
                         NormAssignedTo = @NormAssignedTo,
                         NormToolKey = @NormToolKey,
                         UpdatedUtc = @UpdatedUtc
                   WHERE Id = @Id;",
                part,
                _transaction);

            if (previousQuantity != part.Quantity)
            {
                WriteHistory(part.Id, previousQuantity, part.Quantity, now, historyNote, HistoryKind.Count);
            }

            // The stored holder is trimmed and compared ignoring case, so an edit that only
            // changes case or spacing records no handover.
            if (!string.Equals(before.AssignedTo.Trim(), part.AssignedTo, StringComparison.OrdinalIgnoreCase))
            {
                // Previous and new quantity are equal, so this entry records who holds the part
                // without changing the count.
                WriteHistory(part.Id, part.Quantity, part.Quantity, now,
                    DescribeHandover(before.AssignedTo, part.AssignedTo, historyNote), HistoryKind.Handover);
            }
        }

        // One part, one minimum and maximum - in every location, not just this one. Without
        // this a screw kept in four boxes could be flagged low in two of them and comfortable
        // in the others.
        RememberLevelsAcrossLocations(part, now);

        // Remembered inside the same transaction - a save that rolled back must not leave
        // the location behind it.
        RememberLocation(part.Section, part.Aisle, now);

        scope.Commit();
        // Read back after the commit so the caller also gets the owner code and kind from the
        // join.
        return GetById(part.Id)!;
    }

    public Part SetQuantity(int partId, int newQuantity, string note = "")
    {
        if (newQuantity < 0)
            throw new ArgumentException("Quantity cannot be negative.", nameof(newQuantity));

        var now = DateTime.UtcNow;
        using var scope = BeginWork();

        var previous = _connection.QuerySingleOrDefault<int?>(
            "SELECT Quantity FROM Parts WHERE Id = @partId;", new { partId }, _transaction);

        if (previous is null)
            throw new InvalidOperationException($"Part {partId} not found.");

        // An unchanged quantity writes nothing: no history entry and no new UpdatedUtc.
        if (previous.Value != newQuantity)
        {
            _connection.Execute(
                "UPDATE Parts SET Quantity = @newQuantity, UpdatedUtc = @now WHERE Id = @partId;",
                new { partId, newQuantity, now },
                _transaction);

            WriteHistory(partId, previous.Value, newQuantity, now, note, HistoryKind.Count);
        }

        scope.Commit();
        return GetById(partId)!;
    }

    public Part AdjustQuantity(int partId, int delta, string note = "")
    {
        using var scope = BeginWork();

        var current = _connection.QuerySingleOrDefault<int?>(
            "SELECT Quantity FROM Parts WHERE Id = @partId;", new { partId }, _transaction);

        if (current is null)
            throw new InvalidOperationException($"Part {partId} not found.");

        // The nested SetQuantity joins this transaction, so no other writer can change the count
        // between the read and the write. The result is clamped at zero: 3 on hand with a delta of
        // -5 stores 0.
        var result = SetQuantity(partId, Math.Max(0, current.Value + delta), note);
        scope.Commit();
        return result;
    }

    public (Part From, Part To) MoveQuantity(int fromPartId, int toPartId, int amount, string note = "")
    {
        if (amount <= 0) throw new ArgumentException("Move at least one.", nameof(amount));
        if (fromPartId == toPartId) throw new ArgumentException("A bin cannot move stock to itself.", nameof(toPartId));

        var now = DateTime.UtcNow;
        using var scope = BeginWork();

        var from = GetById(fromPartId) ?? throw new InvalidOperationException("The bin the stock is coming from no longer exists.");
        var to = GetById(toPartId) ?? throw new InvalidOperationException("The bin the stock is going to no longer exists.");
        // Location, holder and tool key may differ between the two bins. Owner, maker and part
        // number must match.
        if (from.OwnerId != to.OwnerId || from.NormManufacturer != to.NormManufacturer || from.NormPartNumber != to.NormPartNumber)
            throw new InvalidOperationException($"{from.DisplayName} and {to.DisplayName} are not the same part, so stock cannot move between them.");
        if (from.Quantity < amount)
            throw new InvalidOperationException($"Only {from.Quantity} on hand at {Where(from)} - cannot move {amount}.");

        var reason = note.Trim().Length == 0 ? "" : " (" + note.Trim() + ")";
        // Both updates and both history entries share one transaction, so stock never leaves one
        // bin without reaching the other. For example, moving 3 between bins of 10 and 2 records
        // 10→7 and 2→5.
        _connection.Execute("UPDATE Parts SET Quantity = Quantity - @amount, UpdatedUtc = @now WHERE Id = @id;",
            new { id = from.Id, amount, now }, _transaction);
        WriteHistory(from.Id, from.Quantity, from.Quantity - amount, now,
            $"Moved {amount} to {Where(to)}{reason}", HistoryKind.Move);
        _connection.Execute("UPDATE Parts SET Quantity = Quantity + @amount, UpdatedUtc = @now WHERE Id = @id;",
            new { id = to.Id, amount, now }, _transaction);
        WriteHistory(to.Id, to.Quantity, to.Quantity + amount, now,
            $"Moved {amount} from {Where(from)}{reason}", HistoryKind.Move);

        scope.Commit();
        return (GetById(from.Id)!, GetById(to.Id)!);
    }

    private static string Where(Part p) => p.Location.Length == 0 ? "no location" : p.Location;

    // Gone from Parts, not flagged. The copy in DeletedParts is what lets a mistake be
    // looked up and put right afterwards.
    public void Delete(int partId)
    {
        using var scope = BeginWork();

        // The copy is taken before the delete because it is selected from the Parts row itself.
        // LastNote is the newest history note by Id, or '' when there is none. An unknown id
        // copies nothing and deletes nothing.
        _connection.Execute(
            @"INSERT INTO DeletedParts
                  (Id, OwnerId, ManufacturerPartNumber, Manufacturer, Section, Aisle, Quantity, DeletedUtc, LastNote)
              SELECT Id, OwnerId, ManufacturerPartNumber, Manufacturer, Section, Aisle, Quantity, @now,
                     COALESCE((SELECT h.Note FROM CountHistory h WHERE h.PartId = Parts.Id ORDER BY h.Id DESC LIMIT 1), '')
                FROM Parts
               WHERE Id = @partId;",
            new { partId, now = DateTime.UtcNow },
            _transaction);

        _connection.Execute("DELETE FROM Parts WHERE Id = @partId;", new { partId }, _transaction);

        scope.Commit();
    }

    /// <summary>
    /// The LEFT JOIN keeps rows whose owner no longer exists; their OwnerCode comes back empty.
    /// </summary>
    public IReadOnlyList<DeletedPart> GetDeletedParts(int limit = 500) =>
        _connection.Query<DeletedPart>(
            @"SELECT d.Id, d.OwnerId, d.ManufacturerPartNumber, d.Manufacturer, d.Section, d.Aisle,
                 d.Quantity, d.DeletedUtc, d.LastNote, COALESCE(o.Code, '') AS OwnerCode
            FROM DeletedParts d
            LEFT JOIN Owners o ON o.Id = d.OwnerId
           ORDER BY d.DeletedUtc DESC, d.Id DESC
           LIMIT @limit;",
            new { limit }, _transaction).ToList();

    // Finds another row with the same identity as the candidate - owner, maker, part number,
    // location, holder and tool key - so a save that would duplicate one can be warned about.
    public Part? FindByIdentity(Part candidate)
    {
        var key = new
        {
            candidate.OwnerId,
            NormManufacturer = PartIdentity.Normalize(candidate.Manufacturer),
            NormPartNumber = PartIdentity.Normalize(candidate.ManufacturerPartNumber),
            Section = candidate.Section.Trim(),
            Aisle = candidate.Aisle.Trim(),
            NormAssignedTo = PartIdentity.Normalize(candidate.AssignedTo),
            NormToolKey = PartIdentity.ToolKey(candidate.SerialNumber, candidate.AssetTag),
            candidate.Id
        };

        // With an Id of 0, a new candidate can match any row. A saved candidate is kept from
        // matching itself.
        return _connection.QueryFirstOrDefault<Part>(
            $@"SELECT {PartColumns}
                 FROM Parts p
                 JOIN Owners o ON o.Id = p.OwnerId
                WHERE p.OwnerId = @OwnerId
                  AND p.NormManufacturer = @NormManufacturer
                  AND p.NormPartNumber = @NormPartNumber
                  AND p.Section = @Section COLLATE NOCASE
                  AND p.Aisle = @Aisle COLLATE NOCASE
                  AND p.NormAssignedTo = @NormAssignedTo
                  AND p.NormToolKey = @NormToolKey
                  AND (@Id = 0 OR p.Id <> @Id);",
            key, _transaction);
    }

    // The same part number held under a manufacturer name that may be written
    // differently or left blank, across every owner.
    public IReadOnlyList<Part> FindPossibleMatches(string manufacturer, string manufacturerPartNumber, int? excludePartId = null)
    {
        var partKey = PartIdentity.Normalize(manufacturerPartNumber);
        // Without this, a blank part number would match every row whose number is blank.
        if (partKey.Length == 0) return Array.Empty<Part>();

        var makerKey = PartIdentity.Normalize(manufacturer);

        // A blank manufacturer on either side matches any maker. A search for "TI" finds rows
        // marked "TI" as well as rows with no maker, and a blank search maker matches all of them.
        return _connection.Query<Part>(
            $@"SELECT {PartColumns}
                 FROM Parts p
                 JOIN Owners o ON o.Id = p.OwnerId
                WHERE p.NormPartNumber = @normPart
                  AND (@normManufacturer = '' OR p.NormManufacturer = '' OR p.NormManufacturer = @normManufacturer)
                  AND (@excludePartId IS NULL OR p.Id <> @excludePartId)
                ORDER BY o.DisplayOrder, p.Section, p.Aisle, p.NormAssignedTo, p.NormToolKey, p.Id;",
            new { normPart = partKey, normManufacturer = makerKey, excludePartId },
            _transaction).ToList();
    }

    // never a blind reverse subtraction
    public Part? UndoLastCountChange(int partId)
    {
        using var scope = BeginWork();

        var last = _connection.QueryFirstOrDefault<CountHistoryEntry>(
            @"SELECT Id, PartId, PreviousQuantity, NewQuantity, ChangedUtc, Note, Kind
                FROM CountHistory
               WHERE PartId = @partId
               ORDER BY Id DESC
               LIMIT 1;",
            new { partId }, _transaction);

        // only undo real count changes, not assignment history entries
        if (last is not { IsCountChange: true }) return null;

        var currentQty = _connection.QuerySingleOrDefault<int?>(
            "SELECT Quantity FROM Parts WHERE Id = @partId;", new { partId }, _transaction);

        // Undo only while the quantity still equals what the last entry set. If the last entry was
        // 4→7 and the bin now holds 6, something changed it since, and nothing is undone. A
        // missing part reads as null and also returns null.
        if (currentQty != last.NewQuantity) return null;

        var note = $"Undo of \"{(last.Note.Length == 0 ? "count change" : last.Note)}\" " +
                   $"({last.PreviousQuantity} → {last.NewQuantity})";

        // The restore goes through SetQuantity, so the undo is recorded as a history entry of its
        // own.
        var result = SetQuantity(partId, last.PreviousQuantity, note);
        scope.Commit();
        return result;
    }

    // The history follows the stock to the survivor: deleted, the combined count would lose
    // its trail; kept under the loser's id, the report would show a part that no longer exists.
    public Part MergeParts(int survivorId, IReadOnlyCollection<int> loserIds)
    {
        // The survivor's own id and repeated ids are dropped. If none remain, nothing is merged.
        var losers = loserIds.Where(id => id != survivorId).Distinct().ToList();
        if (losers.Count == 0) return GetById(survivorId) ?? throw new InvalidOperationException($"Part {survivorId} not found.");

        var now = DateTime.UtcNow;
        using var scope = BeginWork();

        var survivor = _connection.QuerySingleOrDefault<Part>(
            $@"SELECT {PartColumns} FROM Parts p JOIN Owners o ON o.Id = p.OwnerId WHERE p.Id = @survivorId;",
            new { survivorId }, _transaction)
            ?? throw new InvalidOperationException($"Part {survivorId} not found.");

        var loserRows = _connection.Query<Part>(
            $@"SELECT {PartColumns} FROM Parts p JOIN Owners o ON o.Id = p.OwnerId WHERE p.Id IN @losers;",
            new { losers }, _transaction).ToList();

        // This check runs before anything is written, so a refused merge changes nothing.
        var foreign = loserRows.FirstOrDefault(row => row.OwnerId != survivor.OwnerId);
        if (foreign is not null)
            throw new InvalidOperationException(
                $"{foreign.ManufacturerPartNumber} at {Where(foreign)} belongs to {foreign.OwnerCode}, not {survivor.OwnerCode} - rows of two owners cannot be merged.");

        // A tool is held, not counted - merging duplicate rows of one tool leaves one tool.
        // Stock rows are summed.
        var isTool = IsToolOwner(survivor.OwnerId);
        var combined = isTool
            ? 1
            : survivor.Quantity + loserRows.Sum(m => m.Quantity);

        // Each entry takes the count on from the one before, ending at the combined count.
        var running = survivor.Quantity;
        foreach (var loser in loserRows)
        {
            var next = isTool ? combined : running + loser.Quantity;
            WriteHistory(survivorId, running, next, now,
                $"Merged {loser.ManufacturerPartNumber} at {Where(loser)} ({loser.Quantity} on hand)",
                HistoryKind.Merge);
            running = next;
        }

        // Histories are moved to the survivor before the loser rows are deleted, so when the
        // delete runs with foreign keys on, no history row still names a part that is gone.
        _connection.Execute("UPDATE CountHistory SET PartId = @survivorId WHERE PartId IN @losers;",
            new { survivorId, losers }, _transaction);
        _connection.Execute("DELETE FROM Parts WHERE Id IN @losers;", new { losers }, _transaction);

        TakeWhatTheSurvivorLacks(survivor, loserRows);

        survivor.Quantity = combined;
        survivor.UpdatedUtc = now;
        // recompute the normalised keys, since the manufacturer or serial may have been filled in
        PartIdentity.ApplyTo(survivor);

        _connection.Execute(
            @"UPDATE Parts
                 SET Quantity = @Quantity,
                     Description = @Description,
                     Vendor = @Vendor,
                     Manufacturer = @Manufacturer,
                     SerialNumber = @SerialNumber,
                     UnitOfMeasure = @UnitOfMeasure,
                     Minimum = @Minimum,
                     Maximum = @Maximum,
                     Notes = @Notes,
                     NormManufacturer = @NormManufacturer,
                     NormToolKey = @NormToolKey,
                     UpdatedUtc = @UpdatedUtc
               WHERE Id = @Id;",
            survivor, _transaction);

        scope.Commit();
        return GetById(survivorId)!;
    }

    // The survivor fills its empty fields from the rows merged into it, so deleting them
    // loses nothing they said.
    private static void TakeWhatTheSurvivorLacks(Part survivor, IReadOnlyList<Part> losers)
    {
        survivor.Description = FirstFilled(survivor.Description, losers.Select(l => l.Description));
        survivor.Vendor = FirstFilled(survivor.Vendor, losers.Select(l => l.Vendor));
        survivor.Manufacturer = FirstFilled(survivor.Manufacturer, losers.Select(l => l.Manufacturer));
        survivor.SerialNumber = FirstFilled(survivor.SerialNumber, losers.Select(l => l.SerialNumber));
        survivor.UnitOfMeasure = FirstFilled(survivor.UnitOfMeasure, losers.Select(l => l.UnitOfMeasure));

        // A value taken from a loser is trimmed. The survivor's own value is kept exactly as it
        // is.
        string FirstFilled(string own, IEnumerable<string> theirs) =>
            own.Trim().Length > 0 ? own : theirs.FirstOrDefault(t => t.Trim().Length > 0)?.Trim() ?? own;

        // A missing minimum or maximum is taken from the first merged row that has one.
        survivor.Minimum ??= losers.Select(l => l.Minimum).FirstOrDefault(m => m is not null);
        survivor.Maximum ??= losers.Select(l => l.Maximum).FirstOrDefault(m => m is not null);

        // Each row's note is kept, and two rows being the same part is no reason for one
        // of them to be quietly discarded.
        var notes = new List<string>();
        if (survivor.Notes.Trim().Length > 0) notes.Add(survivor.Notes.Trim());
        foreach (var note in losers.Select(l => l.Notes.Trim()))
            if (note.Length > 0 && !notes.Contains(note, StringComparer.Ordinal)) notes.Add(note);
        // Distinct notes are joined one per line; an exact repeat is kept only once.
        if (notes.Count > 1) survivor.Notes = string.Join(Environment.NewLine, notes);
        else if (notes.Count == 1 && survivor.Notes.Trim().Length == 0) survivor.Notes = notes[0];
    }

    // stocktake-era duplicates, same number in different places - keeps the parts
    // consistent no matter which row the user happens to be on
    private void RememberLevelsAcrossLocations(Part part, DateTime now)
    {
        var others = _connection.Query<Part>(
            $@"SELECT {PartColumns}
                 FROM Parts p
                 JOIN Owners o ON o.Id = p.OwnerId
                WHERE p.OwnerId = @OwnerId
                  AND p.NormManufacturer = @NormManufacturer
                  AND p.NormPartNumber = @NormPartNumber;",
            part, _transaction).ToList();

        // The result includes this row, since it was written just before. Fewer than two rows
        // means the part sits in one location and there is nothing to align.
        if (others.Count < 2) return;

        // one part has one minimum and maximum - this row's numbers win; if it carries
        // none, adopt the first other location's
        int? minimum = part.Minimum ?? others.Select(s => s.Minimum).FirstOrDefault(m => m.HasValue);
        int? maximum = part.Maximum ?? others.Select(s => s.Maximum).FirstOrDefault(m => m.HasValue);

        // IS NOT compares nulls as values, so a row whose levels already match is left alone and
        // keeps its UpdatedUtc. For example, if this row has no minimum and another location has
        // 10, every location ends up with 10.
        _connection.Execute(
            @"UPDATE Parts
                 SET Minimum = @minimum, Maximum = @maximum, UpdatedUtc = @now
               WHERE OwnerId = @OwnerId
                 AND NormManufacturer = @NormManufacturer
                 AND NormPartNumber = @NormPartNumber
                 AND (Minimum IS NOT @minimum OR Maximum IS NOT @maximum);",
            new { minimum, maximum, now, part.OwnerId, part.NormManufacturer, part.NormPartNumber },
            _transaction);

        part.Minimum = minimum;
        part.Maximum = maximum;
    }

    private static string DescribeHandover(string from, string to, string note)
    {
        var fromPart = from.Trim().Length == 0 ? "(nobody)" : from.Trim();
        // A blank holder appears as "(nobody)" on either side of the arrow.
        var toPart = to.Trim().Length == 0 ? "(nobody)" : to.Trim();
        var handover = "Assigned: " + fromPart + " → " + toPart;
        return note.Trim().Length == 0 ? handover : handover + " (" + note.Trim() + ")";
    }

    // Whether the owner holds tools rather than counted stock; an unknown owner is not.
    private bool IsToolOwner(int ownerId) =>
        _connection.ExecuteScalar<int>(
            "SELECT COALESCE((SELECT Kind FROM Owners WHERE Id = @ownerId), 0);",
            new { ownerId }, _transaction) == (int)OwnerKind.Tools;

    // The next tag is computed from the tags already in the database rather than taken
    // from a counter that could drift from the data: one above the highest T- number.
    private string NextAssetTag()
    {
        // User-typed tags count too, so a typed T-0500 raises the next one rather than
        // colliding with it - they are the same space.
        var existing = _connection.Query<string>(
            "SELECT AssetTag FROM Parts WHERE AssetTag <> '';", transaction: _transaction);

        var highest = 0;
        // A tag that does not parse after "T-", such as "T-12A", is ignored.
        foreach (var tag in existing)
            if (tag.StartsWith("T-", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(tag.AsSpan(2), out var n)
                && n > highest)
                highest = n;

        // For example, a highest tag of T-0042 gives T-0043, and with no T- tags at all the first
        // is T-0001. The padding is only a minimum width, so T-9999 is followed by T-10000.
        return $"T-{highest + 1:0000}";
    }

    public IReadOnlyList<CountHistoryEntry> GetHistory(IReadOnlyCollection<int> ownerIds, int limit = 5000)
    {
        var where = ownerIds.Count > 0 ? "WHERE p.OwnerId IN @ownerIds" : "";
        // Because of the inner join to Parts, history of a deleted part does not appear here.
        return _connection.Query<CountHistoryEntry>(
            $@"SELECT {HistoryColumns}
                 FROM CountHistory h
                 JOIN Parts p  ON p.Id = h.PartId
                 JOIN Owners o ON o.Id = p.OwnerId
                {where}
                ORDER BY h.ChangedUtc DESC
                LIMIT @limit;",
            new { ownerIds, limit }, _transaction).ToList();
    }

    public IReadOnlyList<CountHistoryEntry> GetHistoryForPart(int partId, int limit = 500) =>
        _connection.Query<CountHistoryEntry>(
            $@"SELECT {HistoryColumns}
                 FROM CountHistory h
                 JOIN Parts p  ON p.Id = h.PartId
                 JOIN Owners o ON o.Id = p.OwnerId
                WHERE h.PartId = @partId
                ORDER BY h.Id DESC
                LIMIT @limit;",
            new { partId, limit }, _transaction).ToList();

    /// <summary>
    /// Generated notes are left out so only typed ones are offered. Each distinct note appears
    /// once, the most recently used first.
    /// </summary>
    public IReadOnlyList<string> GetRecentNotes(int limit = 15) =>
        _connection.Query<string>(
            @"SELECT Note FROM CountHistory
           WHERE Kind = 0
             AND Note <> ''
             AND Note <> 'Initial count'
             AND Note NOT LIKE 'Undo of%'
             AND Note NOT LIKE 'Imported from %'
             AND Note NOT LIKE 'Moved %'
           GROUP BY Note
           ORDER BY MAX(Id) DESC
           LIMIT @limit;",
            new { limit }, _transaction).ToList();

    public IReadOnlyList<string> GetAssignees() =>
        _connection.Query<string>(
            "SELECT DISTINCT AssignedTo FROM Parts WHERE AssignedTo <> '' ORDER BY 1;",
            transaction: _transaction).ToList();

    public IReadOnlyList<string> GetSections() =>
        _connection.Query<string>(
            @"SELECT Section FROM Locations WHERE Section <> ''
          UNION SELECT Section FROM Parts WHERE Section <> ''
          ORDER BY 1;",
            transaction: _transaction).ToList();

    public IReadOnlyList<string> GetAisles(string? section = null)
    {
        var filter = string.IsNullOrWhiteSpace(section) ? null : section.Trim();
        return _connection.Query<string>(
            @"SELECT Aisle FROM Locations
               WHERE Aisle <> '' AND (@filter IS NULL OR Section = @filter COLLATE NOCASE)
              UNION
              SELECT Aisle FROM Parts
               WHERE Aisle <> '' AND (@filter IS NULL OR Section = @filter COLLATE NOCASE)
              ORDER BY 1;",
            new { filter }, _transaction).ToList();
    }

    public void RememberLocation(string section, string aisle) =>
        RememberLocation(section, aisle, DateTime.UtcNow);

    private void RememberLocation(string section, string aisle, DateTime now)
    {
        section = section.Trim();
        aisle = aisle.Trim();
        // A location whose section and aisle are both blank is not remembered.
        if (section.Length == 0 && aisle.Length == 0) return;

        // The upsert depends on a unique constraint on (Section, Aisle). A pair that already
        // exists only has its LastUsedUtc moved forward.
        _connection.Execute(
            @"INSERT INTO Locations (Section, Aisle, LastUsedUtc)
              VALUES (@section, @aisle, @now)
              ON CONFLICT (Section, Aisle) DO UPDATE SET LastUsedUtc = excluded.LastUsedUtc;",
            new { section, aisle, now }, _transaction);
    }

    private void WriteHistory(
        int partId,
        int previous,
        int updated,
        DateTime now,
        string note,
        HistoryKind kind = HistoryKind.Count)
    {
        _connection.Execute(
            @"INSERT INTO CountHistory (PartId, PreviousQuantity, NewQuantity, ChangedUtc, Note, Kind)
              VALUES (@partId, @previous, @updated, @now, @note, @kind);",
            new { partId, previous, updated, now, note = note ?? "", kind = (int)kind },
            _transaction);
    }

    // The columns every Part query selects. Written once, so the lists cannot quietly
    // disagree about which columns a Part is built from.
    private const string PartColumns =
        "p.Id, p.OwnerId, p.ManufacturerPartNumber, p.Description, p.Section, p.Aisle, p.Quantity, p.Minimum, p.Maximum, " +
        "p.UnitOfMeasure, p.Notes, p.Manufacturer, p.Vendor, p.AssignedTo, p.SerialNumber, p.AssetTag, p.NormManufacturer, p.NormPartNumber, p.NormAssignedTo, p.NormToolKey, " +
        "p.CreatedUtc, p.UpdatedUtc, o.Code AS OwnerCode, o.Kind AS OwnerKind";

    private const string HistoryColumns =
        "h.Id, h.PartId, h.PreviousQuantity, h.NewQuantity, h.ChangedUtc, h.Note, h.Kind, " +
        "o.Code AS OwnerCode, p.ManufacturerPartNumber, p.Section, p.Aisle";

    public void Dispose()
    {
        _transaction?.Dispose();
        _transaction = null;
        // Any open transaction is rolled back first, so the checkpoint does not run inside it.
        Checkpoint();
        _connection.Dispose();
    }

    // One transaction for a unit of work; a nested call joins the outer one, which alone
    // commits or rolls back.
    private sealed class WorkScope : IDisposable
    {
        private readonly SqlitePartRepository _repository;
        private readonly bool _owns;

        public WorkScope(SqlitePartRepository repository, bool owns)
        {
            _repository = repository;
            _owns = owns;
        }

        public void Commit()
        {
            // A joined scope never commits. Only the outermost scope's commit lands, so a failure
            // anywhere inside rolls back the whole unit.
            if (!_owns) return;
            // Detached only once committed: a commit that throws leaves it for Dispose to roll back.
            var transaction = _repository._transaction!;
            transaction.Commit();
            _repository._transaction = null;
            transaction.Dispose();
        }

        public void Dispose()
        {
            // After a successful Commit there is no transaction left and this does nothing.
            // Without a Commit it disposes the open transaction, which rolls it back.
            if (!_owns) return;
            var transaction = _repository._transaction;
            _repository._transaction = null;
            transaction?.Dispose();
        }
    }

    // The stored quantity and holder of a part before an update.
    private sealed class PartBefore
    {
        public int Quantity { get; set; }
        public string AssignedTo { get; set; } = "";
    }
}
