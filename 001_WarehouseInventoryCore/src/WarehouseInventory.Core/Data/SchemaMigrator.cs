using Dapper;
using Microsoft.Data.Sqlite;

namespace WarehouseInventory.Core.Data;

/// <summary>
/// Brings a database file up to the schema this build reads and writes, one version at a time,
/// counted in PRAGMA user_version. A new file is version 0.
/// </summary>
public static class SchemaMigrator
{
    /// <summary>
    /// Raising this without adding a matching step to Migrate would make NeedsMigrating report true
    /// on every open while Migrate, which only tests for version 1, did nothing.
    /// </summary>
    public const int LatestVersion = 1;

    public static int GetUserVersion(SqliteConnection connection) =>
        connection.ExecuteScalar<int>("PRAGMA user_version;");

    public static bool NeedsMigrating(SqliteConnection connection) =>
        GetUserVersion(connection) < LatestVersion;

    /// <summary>
    /// The connection must already be open, since BeginTransaction needs an open connection;
    /// closing and disposing it stays with the caller.
    /// </summary>
    public static void Migrate(SqliteConnection connection)
    {
        // A file at a higher version than this build knows is passed over here too, not refused.
        if (GetUserVersion(connection) >= 1) return;

        // The whole script, the user_version stamp included, runs in this one transaction, so a
        // failure part-way leaves a version-0 file with no half-made tables, and the next Migrate
        // starts over. Owner codes are unique ignoring case, so "meus" cannot be added beside
        // MEUS.
        using var transaction = connection.BeginTransaction();
        // Parts ids are never reused (AUTOINCREMENT): an exported ID that no longer exists must
        // not come to name another part. History rows outlive the part they were about.
        connection.Execute(
            @"CREATE TABLE Owners (
                  Id INTEGER PRIMARY KEY AUTOINCREMENT,
                  Code TEXT NOT NULL UNIQUE COLLATE NOCASE,
                  Name TEXT NOT NULL DEFAULT '',
                  DisplayOrder INTEGER NOT NULL DEFAULT 0,
                  IsActive INTEGER NOT NULL DEFAULT 1,
                  Kind INTEGER NOT NULL DEFAULT 0);

              CREATE TABLE Parts (
                  Id INTEGER PRIMARY KEY AUTOINCREMENT,
                  OwnerId INTEGER NOT NULL REFERENCES Owners (Id),
                  ManufacturerPartNumber TEXT NOT NULL,
                  Description TEXT NOT NULL DEFAULT '',
                  Section TEXT NOT NULL DEFAULT '',
                  Aisle TEXT NOT NULL DEFAULT '',
                  Quantity INTEGER NOT NULL DEFAULT 0,
                  Minimum INTEGER,
                  Maximum INTEGER,
                  UnitOfMeasure TEXT NOT NULL DEFAULT '',
                  Notes TEXT NOT NULL DEFAULT '',
                  Manufacturer TEXT NOT NULL DEFAULT '',
                  Vendor TEXT NOT NULL DEFAULT '',
                  AssignedTo TEXT NOT NULL DEFAULT '',
                  SerialNumber TEXT NOT NULL DEFAULT '',
                  AssetTag TEXT NOT NULL DEFAULT '',
                  NormManufacturer TEXT NOT NULL DEFAULT '',
                  NormPartNumber TEXT NOT NULL DEFAULT '',
                  NormAssignedTo TEXT NOT NULL DEFAULT '',
                  NormToolKey TEXT NOT NULL DEFAULT '',
                  CreatedUtc TEXT NOT NULL,
                  UpdatedUtc TEXT NOT NULL);
              CREATE INDEX IX_Parts_Identity ON Parts (OwnerId, NormManufacturer, NormPartNumber);

              CREATE TABLE CountHistory (
                  Id INTEGER PRIMARY KEY AUTOINCREMENT,
                  PartId INTEGER NOT NULL,
                  PreviousQuantity INTEGER NOT NULL,
                  NewQuantity INTEGER NOT NULL,
                  ChangedUtc TEXT NOT NULL,
                  Note TEXT NOT NULL DEFAULT '',
                  Kind INTEGER NOT NULL DEFAULT 0);
              CREATE INDEX IX_CountHistory_PartId ON CountHistory (PartId);

              CREATE TABLE Locations (
                  Section TEXT NOT NULL,
                  Aisle TEXT NOT NULL,
                  LastUsedUtc TEXT NOT NULL,
                  UNIQUE (Section, Aisle));

              CREATE TABLE DeletedParts (
                  Id INTEGER NOT NULL,
                  OwnerId INTEGER NOT NULL,
                  ManufacturerPartNumber TEXT NOT NULL,
                  Manufacturer TEXT NOT NULL DEFAULT '',
                  Section TEXT NOT NULL DEFAULT '',
                  Aisle TEXT NOT NULL DEFAULT '',
                  Quantity INTEGER NOT NULL DEFAULT 0,
                  DeletedUtc TEXT NOT NULL,
                  LastNote TEXT NOT NULL DEFAULT '');

              INSERT INTO Owners (Code, Name, DisplayOrder, Kind) VALUES
                  ('MEUS', 'MEUS', 1, 0),
                  ('Repair', 'Repair', 2, 0),
                  ('MTA', 'MTA', 3, 0),
                  ('TOOLS', 'Tools', 4, 1);

              PRAGMA user_version = 1;",
            transaction: transaction);
        // If this line is never reached, disposing the transaction rolls it back. The seeded TOOLS
        // owner carries Kind 1, which is OwnerKind.Tools; the other three are stock.
        transaction.Commit();
    }
}
