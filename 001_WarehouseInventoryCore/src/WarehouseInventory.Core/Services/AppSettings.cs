using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using WarehouseInventory.Core.Data;

namespace WarehouseInventory.Core.Services;

public sealed class AppSettings
{
    public string? DatabasePath { get; set; }
    /// <summary>
    /// An enum property with no initialiser starts at its zero value. Any value that is not Large
    /// or ExtraLarge gets the smallest font and row height.
    /// </summary>
    public UiScale Scale { get; set; }
    public string? LastExportFolder { get; set; }

    /// <summary>Person entering the count on this computer, used to pre-select the counter dialog.</summary>
    public int? LastOwnerId { get; set; }

    public SheetLayout LastExportLayout { get; set; }
    public bool LastExportIncludeHistory { get; set; }
    /// <summary>
    /// System.Text.Json fills in only the keys a file contains, so an older file without this key
    /// still gets true rather than false.
    /// </summary>
    public bool LastExportIncludeReorder { get; set; } = true;

    /// <summary>Base address of the update feed, for example http://server:32180. No trailing slash needed.</summary>
    public string? UpdateFeedUrl { get; set; }

    /// <summary>How often to copy the database somewhere safe, in minutes. 0 turns scheduled backups off.</summary>
    public int BackupEveryMinutes { get; set; } = 15;

    /// <summary>How many scheduled backups to keep. Backups taken before an upgrade or replaced file are never removed.</summary>
    public int KeepBackups { get; set; } = 20;

    public bool ConfirmOnExit { get; set; } = true;
    public bool CheckForUpdatesOnStartup { get; set; } = true;

    public bool RequireNoteOnCountChange { get; set; }

    public bool ColorRowsByStatus { get; set; } = true;

    public bool LastExportColorCoding { get; set; } = true;

    /// <summary>The colors a status takes on screen and in an export.</summary>
    public StatusPalette StatusColors { get; set; } = new();

    /// <summary>A count change of at least this many units is a large one; 0 turns this limit off.</summary>
    public int LargeChangeUnits { get; set; } = 25;

    /// <summary>A count change of at least this percentage of the previous count is a large one; 0 turns this limit off.</summary>
    public int LargeChangePercent { get; set; } = 50;

    /// <summary>
    /// This is derived from Scale and never written to the settings file.
    /// </summary>
    [JsonIgnore] public float FontSize => Scale switch
    {
        UiScale.ExtraLarge => 15f,
        UiScale.Large => 12f,
        _ => 9.75f
    };

    [JsonIgnore] public int GridRowHeight => Scale switch
    {
        UiScale.ExtraLarge => 44,
        UiScale.Large => 34,
        _ => 24
    };
}

public static class SettingsService
{
    // TALLY_HOME takes precedence over the folder the program is otherwise kept in,
    // for testing and for running against its own database.
    public static string AppDataFolder
    {
        get
        {
            // TALLY_HOME is checked before WAREHOUSEINVENTORY_HOME. A value that is empty or only
            // whitespace counts as unset.
            var overridden = Environment.GetEnvironmentVariable("TALLY_HOME")
                ?? Environment.GetEnvironmentVariable("WAREHOUSEINVENTORY_HOME");
            if (!string.IsNullOrWhiteSpace(overridden))
            {
                return overridden;
            }

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "Norradex Software",
                "Tally");
        }
    }

    // Where the program kept its application data when it was still the prototype. A
    // file is given up by moving it with AdoptLegacyDataIfPresent below; it never survives
    // by being pointed at from a setting.
    public static string LegacyAppDataFolder
    {
        get
        {
            var overridden = Environment.GetEnvironmentVariable("TALLY_LEGACY_HOME");
            if (!string.IsNullOrWhiteSpace(overridden))
            {
                return overridden;
            }

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "WarehouseInventory");
        }
    }

    /// <summary>
    /// Moves the database, its write-ahead files and the settings file out of the folder
    /// the prototype used into the documents folder this build keeps its data in.
    /// </summary>
    /// <remarks>
    /// Everything is staged first: a file being worked out is under its own name, only
    /// once every piece has been copied does a single file appear where the open file
    /// will look for it, and the settings file is taken up last. A run of the program
    /// that is interrupted part way leaves the workbooks where they were, rather than
    /// leaving a database and its log files in two places at once.
    /// </remarks>
    // Empty when the home folder already holds a database: what is there is never copied over.
    public static IReadOnlyList<string> AdoptLegacyDataIfPresent()
    {
        var adopted = new List<string>();
        var legacy = LegacyAppDataFolder;
        var home = AppDataFolder;

        if (!Directory.Exists(legacy) || HomeIsInsideLegacyFolder())
        {
            return adopted;
        }

        var legacyDatabase = Path.Combine(legacy, "inventory.db");
        var homeDatabase = Path.Combine(home, "inventory.db");
        // The presence of a home database ends adoption completely: settings and backups are not
        // copied either.
        if (File.Exists(homeDatabase))
        {
            return adopted;
        }

        try
        {
            Directory.CreateDirectory(home);

            if (File.Exists(legacyDatabase))
            {
                // StageDatabaseSet finishes every copy before the first Move here. The main file
                // comes first, then -wal and -shm, in the order of DatabaseSuffixes.
                foreach (var (staged, put) in StageDatabaseSet(legacyDatabase, homeDatabase))
                {
                    File.Move(staged, put, overwrite: true);
                    adopted.Add(Path.GetFileName(put));
                }
            }

            var legacySettings = Path.Combine(legacy, "settings.json");
            if (File.Exists(legacySettings) && !File.Exists(SettingsPath))
            {
                File.Copy(legacySettings, SettingsPath);
                adopted.Add("settings.json");
            }

            // This runs after settings.json may have been copied above, so the settings that were
            // just adopted are the ones cleared of a legacy database path.
            ClearLegacyDatabasePath();

            var legacyBackups = Path.Combine(legacy, "backups");
            if (Directory.Exists(legacyBackups))
            {
                var homeBackups = Path.Combine(home, "backups");
                Directory.CreateDirectory(homeBackups);
                foreach (var file in Directory.EnumerateFiles(legacyBackups, "*.db"))
                {
                    var destination = Path.Combine(homeBackups, Path.GetFileName(file));
                    // A backup already at home under the same name is kept. Only *.db files are
                    // copied, so a backup's -wal and -shm files stay behind.
                    if (!File.Exists(destination))
                    {
                        File.Copy(file, destination);
                    }
                }

                // This is reported whenever the legacy backups folder exists, even when every file
                // in it was already present at home.
                adopted.Add("backups");
            }
        }
        // The legacy folder does not have to be ours to copy from: another user on a shared
        // account may hold a read lock on the database, or not be able to read the folder
        // at all. What was already copied is enough for this user to open; whatever did not
        // copy is what was locked or unreadable, which is no worse than the settings being
        // kept where they were.
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        return adopted;
    }

    // Staged beside where it will be put, so that putting it in place is a single rename
    // done nearly last, when nothing uncopied remains and nothing put has yet been
    // changed.
    private static readonly string[] DatabaseSuffixes = ["", "-wal", "-shm"];

    private static List<(string Staged, string Put)> StageDatabaseSet(string source, string destination)
    {
        var staged = new List<(string Staged, string Put)>();

        try
        {
            foreach (var suffix in DatabaseSuffixes)
            {
                if (!File.Exists(source + suffix))
                {
                    continue;
                }

                var incoming = destination + ".incoming" + suffix;
                File.Copy(source + suffix, incoming, overwrite: true);
                staged.Add((incoming, destination + suffix));
            }

            return staged;
        }
        catch
        {
            // A run that stops here must leave nothing it did not put: the legacy folder
            // still holds the whole set, and a part set taken up later would be that
            // much worse than none at all.
            foreach (var suffix in DatabaseSuffixes)
            {
                TryDelete(destination + ".incoming" + suffix);
            }

            throw;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// True when the documents home is the legacy folder the prototype used, or lies
    /// inside it. Every Move and Delete would then name a path under the documents
    /// folder but land in the legacy one, so the copying above is skipped when this is so.
    /// </summary>
    public static bool HomeIsInsideLegacyFolder()
    {
        // The trailing separator is trimmed so that "...\Tally\" and "...\Tally" compare equal.
        // The separator added back in StartsWith stops a sibling such as "WarehouseInventory2"
        // from counting as inside "WarehouseInventory".
        var home = Path.GetFullPath(AppDataFolder).TrimEnd(Path.DirectorySeparatorChar);
        var legacy = Path.GetFullPath(LegacyAppDataFolder).TrimEnd(Path.DirectorySeparatorChar);
        return string.Equals(home, legacy, StringComparison.OrdinalIgnoreCase)
            || home.StartsWith(legacy + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True when the path names a file inside the legacy folder, whether that is where the settings were found from or written by hand.</summary>
    public static bool IsInLegacyFolder(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        var legacy = LegacyAppDataFolder;
        // A path that still names the legacy folder after that folder has gone is not reported
        // here.
        if (!Directory.Exists(legacy))
        {
            return false;
        }

        var full = Path.GetFullPath(path);
        var folder = Path.GetFullPath(legacy).TrimEnd(Path.DirectorySeparatorChar);
        // Only paths strictly below the folder match; the folder itself does not.
        return full.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the settings still name a database in the legacy folder: some file was
    /// pointed at that way on a version before this one, and is still there because this
    /// build does not move out from under whatever it finds.
    /// </summary>
    public static bool PointsIntoLegacyFolder(AppSettings settings) =>
        !HomeIsInsideLegacyFolder() && IsInLegacyFolder(ResolveDatabasePath(settings));

    // Settings imported before the copy was made must not keep pointing the database at
    // the old place once the copy is what is there. Only removed while the recorded path
    // still names the legacy folder: somewhere in there the path may have been changed
    // by hand, and removing a choice that was made afresh is worse than the copy.
    private static void ClearLegacyDatabasePath()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                return;
            }

            var saved = Load();
            if (!IsInLegacyFolder(saved.DatabasePath))
            {
                return;
            }

            saved.DatabasePath = null;
            Save(saved);
        }
        // Tolerated for the same reason the copy is: a file locked or read-only here
        // leaves the setting alone, which is where it was found.
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Puts the database the program is pointed at back in the home folder, where it
    /// was meant to live. The file brought back takes the name everything looks for;
    /// a home file already under that name, with its log files, is kept under a
    /// superseded name rather than being overwritten or deleted. The setting is cleared
    /// only when this succeeds.
    /// </summary>
    /// <returns>The home path the database was put in place under.</returns>
    public static string BringHomeFromLegacy(AppSettings settings)
    {
        var source = Path.GetFullPath(ResolveDatabasePath(settings));
        var home = Path.GetFullPath(DefaultDatabasePath);
        // The comparison ignores case, as the path checks in this class do, so a path that differs
        // only in case still counts as the home database.
        if (string.Equals(source, home, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(source + " is already the home database - there is nothing to bring across.");
        }

        if (!File.Exists(source))
        {
            throw new FileNotFoundException("The database to bring across is not there.", source);
        }

        Directory.CreateDirectory(AppDataFolder);

        // Every copy is staged before anything at home is moved aside. If staging throws, the home
        // files are still untouched under their own names.
        var staged = StageDatabaseSet(source, home);

        // The stamp is local time to the second, the same form BackupService uses.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        foreach (var suffix in DatabaseSuffixes)
        {
            var existing = home + suffix;
            if (File.Exists(existing))
            {
                // The superseded names keep the suffix after ".db":
                // inventory-<stamp>-superseded.db, then .db-wal and .db-shm. This keeps the set
                // recognisable as one database with its logs.
                File.Move(existing, Path.Combine(AppDataFolder, $"inventory-{stamp}-superseded.db{suffix}"));
            }
        }

        foreach (var (file, put) in staged)
        {
            File.Move(file, put, overwrite: true);
        }

        Update(settings, live => live.DatabasePath = null);

        settings.DatabasePath = null;
        return home;
    }

    public static string SettingsPath => Path.Combine(AppDataFolder, "settings.json");

    public static string DefaultDatabasePath => Path.Combine(AppDataFolder, "inventory.db");

    public static AppSettings Load()
    {
        // Load discards the result, so a caller that saves what Load returned can write defaults
        // over a file that was only briefly locked.
        TryLoad(out var settings);
        return settings;
    }

    /// <returns>False when the file exists but could not be read or written this time: the settings in hand are the defaults, and must not be written back over the one on disk.</returns>
    public static bool TryLoad(out AppSettings settings)
    {
        settings = new AppSettings();
        if (!File.Exists(SettingsPath))
        {
            return true;
        }

        try
        {
            var json = File.ReadAllText(SettingsPath);
            settings = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            ApplyLegacyKeys(json, settings);
            return true;
        }
        catch (JsonException)
        {
            // A file that does not parse as settings is treated as if it were missing.
            settings = new AppSettings();
            // An unparseable file returns true, so the next Save replaces it with defaults plus
            // whatever change is being made.
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // One of several copies of this program can be reading or writing this file at the
            // same moment as this one, and the moment can be covered by something this copy
            // cannot do anything about, an anti-virus scan for instance. The defaults this
            // returns are what the shipped build actually starts with when its own settings
            // file is missing or unreadable, so running on them here is no different from that.
            settings = new AppSettings();
            // False marks defaults that must not be saved. Update relies on this through
            // LoadForWriting.
            return false;
        }
    }

    public static void Save(AppSettings settings)
    {
        Directory.CreateDirectory(AppDataFolder);
        // The random name is in the same folder as the settings file, so the Move below is a
        // rename on one volume rather than a copy.
        var file = Path.Combine(AppDataFolder, Path.GetRandomFileName());
        try
        {
            // Written where the live file will live, so answering the call to put it in
            // place is a rename that either happens or does not rather than a copy that can
            // stop halfway. A half written settings file parses as nothing, and reads as
            // none of the choices actually in force.
            File.WriteAllText(file, JsonSerializer.Serialize(settings, JsonOptions));
            File.Move(file, SettingsPath, overwrite: true);
        }
        catch
        {
            TryDelete(file);
            throw;
        }
    }

    /// <summary>Reads the file afresh before writing a single setting, so that several copies of this program running at the same moment each add their own choice to the file rather than the last one written simply replacing the rest; the live object next, so a call that was asked to change something never reports a setting back to the screen that was not taken.</summary>
    public static void Update(AppSettings live, Action<AppSettings> change)
    {
        // This throws rather than returning defaults, so a locked file is never overwritten with
        // them.
        var current = LoadForWriting();
        change(current);
        // Written before the live object above is changed, so a call that fails to write
        // never leaves the screen reporting a choice that is not in the file.
        Save(current);
        change(live);
    }

    private static AppSettings LoadForWriting()
    {
        // Five attempts, a tenth of a second apart: enough to get through the brief moment
        // another copy of this program holds the file while it writes its own choice, without
        // holding the screen up while waiting on one that will not let go of it.
        const int Attempts = 5;
        // Five attempts means four sleeps of 100 ms, so at most about 0.4 s is spent waiting
        // before giving up.
        for (var attempt = 1; ; attempt++)
        {
            if (TryLoad(out var settings))
            {
                return settings;
            }

            if (attempt == Attempts)
            {
                throw new IOException(SettingsPath + " could not be read, so the setting was not saved. Nothing in the file has been changed.");
            }

            Thread.Sleep(100);
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static void ApplyLegacyKeys(string json, AppSettings settings)
    {
        // A settings file written by an older version spells these two properties with a
        // 'u'. Its value is taken over only when the current spelling is absent, so the
        // colour choices made there are not lost.
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // The current spelling wins even when both are present. A legacy value that is not a
            // JSON boolean is ignored.
            if (!root.TryGetProperty(nameof(AppSettings.ColorRowsByStatus), out _) &&
                root.TryGetProperty("ColourRowsByStatus", out var old) &&
                old.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                settings.ColorRowsByStatus = old.GetBoolean();
            }

            if (!root.TryGetProperty(nameof(AppSettings.LastExportColorCoding), out _) &&
                root.TryGetProperty("LastExportColourCoding", out old) &&
                old.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                settings.LastExportColorCoding = old.GetBoolean();
            }
        }
        catch (JsonException)
        {
            // Nothing can be taken over from a document that cannot be read.
        }
    }

    public static string ResolveDatabasePath(AppSettings settings) =>
        string.IsNullOrWhiteSpace(settings.DatabasePath) ? DefaultDatabasePath : settings.DatabasePath!;
}

/// <summary>One database file taken, as something a person can choose to restore.</summary>
/// <remarks>
/// The name carries when and why; write-ahead files kept beside it are not a backup of their own.
/// </remarks>
public sealed record BackupFile(string Path, DateTime TakenLocal, long Bytes, string Reason)
{
    /// <summary>False for a file found in the folder whose name is not this service's to invent.</summary>
    public bool Stamped { get; init; } = true;

    /// <summary>
    /// Sizes are rounded to whole kilobytes, so 1,536,000 bytes shows as "1,500 KB".
    /// </summary>
    public string Describe() => $"{TakenLocal:yyyy-MM-dd HH:mm:ss}  ·  {Reason}  ·  {Bytes / 1024.0:N0} KB";
}

/// <summary>Copies the database somewhere that can be put back, so that one mistake is recoverable by a person rather than by a professional.</summary>
public sealed class BackupService(IDatabaseMaintenance maintenance)
{
    private const string Prefix = "inventory-";
    private const string StampFormat = "yyyyMMdd-HHmmss";

    // Matches inventory-20250229-100000-whatever.db.
    private static readonly System.Text.RegularExpressions.Regex StampedName = new(
        @"^inventory-(?<stamp>\d{8}-\d{6})-(?<reason>.+)\.db$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly string[] Sidecars = ["-wal", "-shm"];

    /// <summary>Where backups are kept: a folder beside the database itself, so a database pointed at somewhere else keeps its copies with it rather than with whichever computer happened to open it.</summary>
    public string BackupFolder =>
        Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(maintenance.DatabasePath)) ?? SettingsService.AppDataFolder,
            "backups");

    /// <summary>True while many backups are about to be taken together. The backup <i>before</i> such an edit is the one worth keeping; while this is set, creating a backup does not prune the older ones.</summary>
    public bool SuspendPruning { get; set; }

    /// <returns>The copy just taken.</returns>
    public BackupFile Create(string reason, int keep = 20)
    {
        Directory.CreateDirectory(BackupFolder);

        // Anything other than letters, digits and '-' is dropped, so "after import" becomes
        // "afterimport". A reason with nothing left becomes "manual".
        var safeReason = new string(reason.Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray());
        if (safeReason.Length == 0)
        {
            safeReason = "manual";
        }

        var destination = Path.Combine(BackupFolder, $"{Prefix}{DateTime.Now.ToString(StampFormat)}-{safeReason}.db");

        maintenance.BackupTo(destination);
        if (!SuspendPruning)
        {
            // Pruning runs after the new copy is written, so that copy is one of the keep.
            Prune(keep);
        }

        return Describe(new FileInfo(destination));
    }

    /// <summary>Backups, newest first.</summary>
    public IReadOnlyList<BackupFile> List()
    {
        if (!Directory.Exists(BackupFolder))
        {
            return [];
        }

        // Files taken within the same second have the same TakenLocal; their last write time
        // decides the order between them.
        return Directory.EnumerateFiles(BackupFolder, $"{Prefix}*.db")
            .Select(path => new FileInfo(path))
            .Select(info => (info, file: Describe(info)))
            .OrderByDescending(f => f.file.TakenLocal)
            .ThenByDescending(f => f.info.LastWriteTime)
            .Select(f => f.file)
            .ToList();
    }

    private static BackupFile Describe(FileInfo file)
    {
        var match = StampedName.Match(file.Name);
        // A stamp that TryParseExact rejects, such as a day that does not exist, falls through to
        // the unstamped case below, so Prune will not delete that file.
        if (match.Success && DateTime.TryParseExact(match.Groups["stamp"].Value, StampFormat, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var taken))
        {
            return new BackupFile(file.FullName, taken, file.Length, match.Groups["reason"].Value);
        }

        // A file copied into the folder, or renamed: named as it is, taken when it was last written, and not given a reason it was never given.
        return new BackupFile(file.FullName, file.LastWriteTime, file.Length, Path.GetFileNameWithoutExtension(file.Name)[Prefix.Length..]) { Stamped = false };
    }

    /// <summary>The newest backup that passes a quick integrity check, or null when there is none.</summary>
    public BackupFile? NewestSound() => List().FirstOrDefault(file => IsSound(file.Path));

    public static bool IsSound(string path)
    {
        try
        {
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadWrite,
                Pooling = false
            }.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA quick_check;";
            // quick_check returns the single row "ok" only when it finds nothing wrong; any other
            // text, or a failure to open, counts as unsound.
            return command.ExecuteScalar() as string == "ok";
        }
        catch (SqliteException) { return false; }
        catch (IOException) { return false; }
    }

    /// <summary>
    /// Puts the database back as it was, while this process has no connection open to it (for
    /// example on first start, before anything reads it).
    /// </summary>
    /// <remarks>
    /// The database now in place is taken aside under a "replaced" name before being overwritten:
    /// putting a backup back should never lose what it replaced.
    /// </remarks>
    public void Restore(string backupPath, string databasePath)
    {
        if (!File.Exists(backupPath))
        {
            throw new FileNotFoundException("Backup not found.", backupPath);
        }

        // The "replaced" reason makes IsIrreplaceable true for this file, so Prune never removes
        // the copy taken aside here.
        var safety = Path.Combine(BackupFolder, $"{Prefix}{DateTime.Now.ToString(StampFormat)}-replaced.db");
        Directory.CreateDirectory(BackupFolder);
        if (File.Exists(databasePath))
        {
            File.Copy(databasePath, safety, overwrite: true);
        }

        foreach (var suffix in Sidecars)
        {
            if (File.Exists(databasePath + suffix))
            {
                File.Copy(databasePath + suffix, safety + suffix, overwrite: true);
            }
        }

        // The current database's -wal and -shm files are deleted before the backup is copied in.
        // SQLite reads a write-ahead file it finds beside a database when it opens it, so a log
        // left over from the replaced file would be applied to the restored one. The safety copies
        // above are taken first, so nothing is deleted before it has been kept.
        foreach (var suffix in Sidecars)
        {
            if (File.Exists(databasePath + suffix))
            {
                File.Delete(databasePath + suffix);
            }
        }

        File.Copy(backupPath, databasePath, overwrite: true);

        foreach (var suffix in Sidecars)
        {
            if (File.Exists(backupPath + suffix))
            {
                File.Copy(backupPath + suffix, databasePath + suffix, overwrite: true);
            }
        }
    }

    /// <summary>
    /// A substring match, so any reason containing either word is kept forever, including one typed
    /// by hand.
    /// </summary>
    private static bool IsIrreplaceable(BackupFile file) =>
        file.Reason.Contains("before-upgrade", StringComparison.OrdinalIgnoreCase) ||
        file.Reason.Contains("replaced", StringComparison.OrdinalIgnoreCase);

    private void Prune(int keep)
    {
        // Zero or less is the promise the settings make about scheduled backups: none, and nothing is deleted to honour a count that was never asked for.
        if (keep <= 0)
        {
            return;
        }

        // Scheduled and newest-first: only what this service names is its to delete, whatever else lands in the folder.
        foreach (var old in List().Where(f => f.Stamped && !IsIrreplaceable(f)).Skip(keep))
        {
            try
            {
                File.Delete(old.Path);
            }
            catch (IOException)
            {
            }
        }
    }
}

/// <summary>Whether a count a worker has just entered is believable without asking them first.</summary>
/// <remarks>
/// A change is large when it reaches a fixed number of units, or a percentage of the count it
/// replaces. A change of a single unit is never large.
/// </remarks>
public static class CountChangePolicy
{
    /// <returns>True when this change warrants a second look before it is recorded.</returns>
    public static bool IsLargeChange(int from, int to, int unitsThreshold, int percentThreshold)
    {
        var delta = Math.Abs(to - from);
        if (delta == 0)
        {
            return false;
        }

        // A single unit is never a large change, whichever limit would call it one: the +/- buttons already mean a single unit, and there is no reason to ask whether that is deliberate.
        if (delta == 1)
        {
            return false;
        }

        // Fixed beside relative, not instead of it: either limit reached is enough, and a limit of zero is switched off.
        if (unitsThreshold > 0 && delta >= unitsThreshold)
        {
            return true;
        }

        // The change is worked out as a double, so the division is not rounded down to a whole
        // percent. For example, from 40 to 20 is 20 * 100.0 / 40 = 50, which meets the default of
        // 50. With from at zero there is nothing to take a percentage of, so only the units limit
        // can apply.
        return from > 0 && percentThreshold > 0 && delta * 100.0 / from >= percentThreshold;
    }

    public static bool IsLargeChange(int from, int to, AppSettings settings) =>
        IsLargeChange(from, to, settings.LargeChangeUnits, settings.LargeChangePercent);

    /// <returns>"40 → 200", so the question and the detail shown beside it say the same thing.</returns>
    public static string Describe(int from, int to)
    {
        var delta = to - from;
        // The minus is the typographic sign rather than a hyphen. For example, Describe(40, 200)
        // gives "40 → 200   (+160)".
        var sign = delta > 0 ? "+" : delta < 0 ? "−" : "";
        return $"{from} → {to}   ({sign}{Math.Abs(delta)})";
    }

    /// <summary>The reason shown when a large change is asked about.</summary>
    /// <returns>Empty when the change is not a large one and there is nothing to explain.</returns>
    public static string ExplainLargeChange(int from, int to, int unitsThreshold, int percentThreshold)
    {
        if (!IsLargeChange(from, to, unitsThreshold, percentThreshold))
        {
            return "";
        }

        var delta = Math.Abs(to - from);
        var direction = to < from ? "drop" : "rise";

        // A percentage is only a percentage when there is something to be a percentage of: from zero any count at all is infinite, which is why the units threshold is the one that usually carries this.
        return from > 0
            ? $"That is a {delta * 100.0 / from:N0}% {direction} - {delta} item(s). Check it is not a typo."
            : $"That is a {delta} item {direction}. Check it is not a typo.";
    }
}
