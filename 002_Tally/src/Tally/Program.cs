using System.Diagnostics;
using WarehouseInventory.Core.Data;
using WarehouseInventory.Core.Services;

namespace WarehouseInventory.App;

/// <summary>A part as it arrives from a phone: what to record and where.</summary>
public sealed class PartEntry
{
    /// <summary>
    /// Init-only, so an entry cannot change once built. The text fields start empty rather than
    /// null, so a field the phone leaves out reads as "".
    /// </summary>
    public int OwnerId { get; init; }
    public string Manufacturer { get; init; } = "";
    public string PartNumber { get; init; } = "";
    public int Quantity { get; init; }
    public string Description { get; init; } = "";
    public string Section { get; init; } = "";
    public string Aisle { get; init; } = "";
    public string AssignedTo { get; init; } = "";
    public string SerialNumber { get; init; } = "";
}

internal static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment for its dialogs, clipboard and drag and
    /// drop.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        // Anything that slips through to the Windows Forms handler is caught here and
        // turned into a plain explanation instead of a crash.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        // This catches exceptions on the UI thread. The AppDomain handler below covers every other
        // thread.
        Application.ThreadException += (_, e) => ReportUnexpected(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // ExceptionObject is typed as object, so anything thrown that is not an Exception is
            // not reported.
            if (e.ExceptionObject is Exception ex) ReportUnexpected(ex);
        };

        // The flag is matched without regard to case and may appear anywhere among the arguments.
        var demo = args.Any(a => a.Equals("--demo", StringComparison.OrdinalIgnoreCase));

        // Move anything the old behaviour stored inside the program folder into Documents
        // before looking for a database - otherwise the upgrade would appear to have lost
        // everything, when in fact it had only moved the goalposts.
        var brought = SettingsService.AdoptLegacyDataIfPresent();

        var settings = SettingsService.Load();

        // The theme is applied before any form is built, because each form picks up
        // UiTheme.BaseFont as it is constructed in AppIcon.Apply.
        UiTheme.Apply(settings);

        if (brought.Count > 0)
        {
            MessageBox.Show(
                "Your existing inventory has been brought across to:\r\n\r\n" +
                SettingsService.AppDataFolder +
                "\r\n\r\nIt lives under Documents now, so updates and reinstalls cannot touch it. " +
                "The old copy has been left exactly where it was.",
                "Tally", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // Demo runs get a file of their own, so seeding never writes sample parts into the real
        // inventory.
        var databasePath = demo
            ? Path.Combine(SettingsService.AppDataFolder, "demo.db")
            : SettingsService.ResolveDatabasePath(settings);

        // Demo runs never ask about the old location, because their file is not the real one.
        if (!demo && SettingsService.PointsIntoLegacyFolder(settings))
            databasePath = OfferToBringDataHome(settings, databasePath);

        SqlitePartRepository? repository = Open(databasePath);
        // Open has already explained the failure, so there is nothing left to do but exit.
        if (repository is null) return;

        var backups = new BackupService(repository);
        var opened = repository;
        // VerifyOrRecover may swap in a reopened repository through ref. A false result means the
        // app cannot continue.
        if (!VerifyOrRecover(ref repository, backups, databasePath)) return;
        // The old BackupService still wraps the disposed repository, so a new one is built around
        // the reopened file.
        if (repository != opened) backups = new BackupService(repository);  // the restored file, reopened

        // This runs only after the check, so after a restore the copy is of the restored file. If
        // the copy fails, startup still continues.
        TryBackup(backups, "startup", settings.KeepBackups);

        if (demo) DemoDataSeeder.Seed(repository);

        var form = new MainForm(repository, settings, backups) { SkipUpdateCheck = demo };
        if (demo) form.Text += $"   —   DEMO DATA  ({databasePath})";
        Application.Run(form);

        // Both values are read after Run returns, once the form has closed.
        var restorePath = form.PendingRestorePath;
        var restart = form.PendingRestart;

        // Open connections hold the file, and a restore rewrites it on disk.
        repository.Dispose();

        // If the restore fails, the app neither installs nor relaunches, so the failure message is
        // the last thing the user sees.
        if (restorePath is not null && !TryRestore(backups, restorePath, databasePath))
            return;

        // Start the installer before anything else exits, so this process is out of the
        // way when its files are replaced.
        if (form.PendingUpdateInstaller is { } installer)
        {
            RunInstaller(installer);
            return;
        }

        // The demo flag is passed on, so a restart stays on the demo file.
        if (restart) Relaunch(demo);
    }

    /// <summary>
    /// Runs the downloaded installer with /RELAUNCH=1, which makes it start this app once
    /// it has finished. A failure here must say what DID happen rather than silently
    /// leaving no process behind, because to the user that would look like a crash.
    /// </summary>
    private static void RunInstaller(string installerPath)
    {
        try
        {
            Process.Start(new ProcessStartInfo(installerPath)
            {
                Arguments = "/SILENT /NORESTART /RELAUNCH=1",
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "The update could not be started.\r\n\r\n" +
                $"{ex.Message}\r\n\r\n" +
                $"The installer is at:\r\n{installerPath}\r\n\r\n" +
                "Run it by hand, or start Tally again to keep using this version.",
                "Tally", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// The copy on upgrade leaves the original in place, so an existing install now has two
    /// copies and the one being USED is the one under Documents. Saying so - rather than
    /// moving quietly - means nobody edits the old file somewhere the app no longer reads,
    /// and leaves the decision with them because it is their inventory.
    /// </summary>
    private static string OfferToBringDataHome(AppSettings settings, string current)
    {
        var old = Path.GetDirectoryName(current);
        var choice = MessageBox.Show(
            "Your inventory is still being kept in the old location:\r\n\r\n" + old +
            "\r\n\r\nThat folder is the one an update or an uninstall can reach, which is " +
            "exactly what moving to Documents was meant to avoid.\r\n\r\n" +
            "Bring it to:\r\n\r\n" + SettingsService.AppDataFolder +
            "\r\n\r\nNothing is deleted - the old file is copied, not moved, and left exactly " +
            "where it is.",
            "Tally", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

        // Any answer other than Yes keeps the current path, including closing the box.
        if (choice != DialogResult.Yes) return current;

        try
        {
            var home = SettingsService.BringHomeFromLegacy(settings);
            MessageBox.Show(
                "Your inventory is now kept at:\r\n\r\n" + home +
                "\r\n\r\nThe old copy has been left where it was, in case you want it.",
                "Tally", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The new path is used for the rest of startup in place of the old one.
            return home;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Could not move the database:\r\n\r\n" + ex.Message + "\r\n\r\nNothing has " +
                "been changed - the app will carry on using the old location.",
                "Tally", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Returning the same path means nothing about the session changes when the copy fails.
            return current;
        }
    }

    /// <summary>
    /// Turns an unexpected exception into something the person at the keyboard can act on.
    /// </summary>
    private static void ReportUnexpected(Exception exception)
    {
        // These are SQLite's result codes: 5 and 6 mean busy or locked, and 13 means the disk is
        // full. SqliteException is not an IOException, so any other SQLite code falls through to
        // the generic text.
        var what = exception switch
        {
            Microsoft.Data.Sqlite.SqliteException { SqliteErrorCode: 5 or 6 } =>
                "The database is busy - another copy of the app may have it open. " +
                "Wait a moment and try again.",
            Microsoft.Data.Sqlite.SqliteException { SqliteErrorCode: 13 } =>
                "The disk is full, so nothing more can be written until space is freed.",
            IOException =>
                "A file could not be read or written.",
            _ => "Something went wrong."
        };

        MessageBox.Show(
            what + "\r\n\r\n" + exception.Message +
            "\r\n\r\nEverything entered so far is already saved. If this keeps happening, " +
            "close the app and start it again.",
            "Tally", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Opens the database, or explains what is wrong with it. A database file that cannot
    /// be opened but is also not an error is how a whole shelf of parts quietly vanishes
    /// after an upgrade - so the failure is reported, not swallowed.
    /// </summary>
    private static SqlitePartRepository? Open(string databasePath)
    {
        try
        {
            return new SqlitePartRepository(databasePath);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Could not open the inventory database at:\n" + databasePath + "\n\n" + ex.Message,
                "Tally",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return null;
        }
    }

    /// <summary>
    /// Checks the database before showing the inventory. A database could be damaged, and
    /// carrying on regardless is how parts quietly vanish.
    /// </summary>
    private static bool VerifyOrRecover(
        ref SqlitePartRepository repository, BackupService backups, string databasePath)
    {
        string integrity;
        // A check that throws is treated as a failed check, and its message becomes the report
        // shown to the user.
        try { integrity = repository.CheckIntegrity(); }
        catch (Exception ex) { integrity = ex.Message; }

        // Only the exact text "ok" counts as healthy. Anything else is shown as the problem.
        if (integrity == "ok") return true;

        // The file is about to be replaced with a healthy copy, and everything normally
        // pruned is that last good copy, so nothing may be deleted in this window.
        backups.SuspendPruning = true;

        var newest = backups.NewestSound();
        if (newest is null)
        {
            MessageBox.Show(
                "The inventory database looks damaged and no backup in the folder passes its " +
                "own check.\n\n" + integrity + "\n\nThe file is at:\n" + databasePath +
                "\n\nNothing will be pruned from the backups folder while this is so.",
                "Database problem", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // The app carries on with the damaged file. Pruning stays suspended for the rest of
            // this session.
            return true;
        }

        var choice = MessageBox.Show(
            "The inventory database looks damaged:\n\n" + integrity + "\n\n" +
            "Restore the most recent backup that checks out?\n\n" + newest.Describe() +
            "\n\nThe damaged file is kept in the backups folder either way.",
            "Database problem",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

        // If the user declines, the app also continues on the damaged file, and pruning stays
        // suspended.
        if (choice != DialogResult.Yes) return true;

        // Open connections hold the file, so it must be released before the restore overwrites it.
        repository.Dispose();
        // By this point the repository passed in is already disposed, so a false result must end
        // the app.
        if (!TryRestore(backups, newest.Path, databasePath)) return false;

        var reopened = Open(databasePath);
        if (reopened is null) return false;

        repository = reopened;
        // Pruning resumes only once the restored file has actually reopened.
        backups.SuspendPruning = false;
        return true;
    }

    /// <summary>
    /// Shows the error itself and returns false, so callers only decide whether to stop.
    /// </summary>
    private static bool TryRestore(BackupService backups, string backupPath, string databasePath)
    {
        try
        {
            backups.Restore(backupPath, databasePath);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not restore the backup:\n\n" + ex.Message, "Restore failed",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    private static void TryBackup(BackupService backups, string reason, int keep)
    {
        // Only file, access and SQLite errors are ignored, so a failed backup never blocks
        // startup. Any other exception still reaches the handlers set up in Main.
        try { backups.Create(reason, keep); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                        Microsoft.Data.Sqlite.SqliteException) { }
    }

    /// <summary>
    /// Starts a fresh copy of the app, then lets this one exit on the normal path.
    /// </summary>
    private static void Relaunch(bool demo)
    {
        var path = Application.ExecutablePath;  // the program itself, also where a runtime such as Mono hosts it
        // Nothing can be started without a path, so the app simply exits.
        if (path is null) return;
        try
        {
            Process.Start(new ProcessStartInfo(path)
            {
                Arguments = demo ? "--demo" : "",
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            // Say something rather than leaving the user with no process at all, which
            // would look like a crash rather than a restart that did not take.
            MessageBox.Show(
                "Could not restart automatically - please start the app again.\n\n" + ex.Message,
                "Restart", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
