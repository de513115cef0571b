/*
 * Gives each test its own SQLite inventory database in a new temporary folder, plus shortcuts to
 * look up an owner by code and save a part. Owner codes used by tests, such as MEUS, must already
 * exist in a freshly created database.
 */
using WarehouseInventory.Core.Data;
using WarehouseInventory.Core.Models;

namespace WarehouseInventory.Core.Tests;

/// <summary>A fresh database file in a folder of its own, removed afterwards.</summary>
public sealed class TempDatabase : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("tally-tests-").FullName;
    public SqlitePartRepository Repository { get; }

    public TempDatabase() => Repository = new SqlitePartRepository(Path.Combine(Folder, "inventory.db"));

    public string PathOf(string name) => Path.Combine(Folder, name);

    /// <summary>
    /// Single throws unless exactly one owner has the code.
    /// </summary>
    public Owner Owner(string code) => Repository.GetOwners(true).Single(o => o.Code == code);

    /// <summary>
    /// Returns the part as saved by the repository, which tests use for its Id.
    /// </summary>
    public Part Add(string owner, string partNumber, int quantity = 0, string section = "A", string aisle = "01",
        string manufacturer = "", int? minimum = null, int? maximum = null, string assignedTo = "", string serial = "") =>
        Repository.Save(new Part
        {
            OwnerId = Owner(owner).Id, ManufacturerPartNumber = partNumber, Quantity = quantity, Section = section,
            Aisle = aisle, Manufacturer = manufacturer, Minimum = minimum, Maximum = maximum,
            AssignedTo = assignedTo, SerialNumber = serial,
        });

    public void Dispose()
    {
        Repository.Dispose();
        // Pooled connections can keep the file open after Dispose, so they are cleared before the
        // folder is deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // A folder that still cannot be deleted is left behind rather than failing the test.
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
