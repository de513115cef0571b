namespace WarehouseInventory.Core.Data;

/// <summary>The database file as a file: where it is, copying it, and checking it is whole.</summary>
public interface IDatabaseMaintenance
{
    string DatabasePath { get; }
    string JournalMode { get; }
    string CheckIntegrity();
    void Checkpoint();
    void BackupTo(string destinationPath);
}
