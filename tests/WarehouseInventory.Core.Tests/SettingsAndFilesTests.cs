/*
 * Exercises settings persistence, legacy-folder adoption, database backups and the update feed
 * against real files. The constructor points TALLY_HOME and TALLY_LEGACY_HOME at fresh temporary
 * folders. Dispose clears both variables and deletes the folders, so each test starts with empty
 * home and legacy folders. The update test swaps the network for an in-process handler that serves
 * a manifest and installer bytes.
 */
using System.Net;
using WarehouseInventory.Core.Services;

namespace WarehouseInventory.Core.Tests;

/// <summary>Everything that reads TALLY_HOME, kept in one class so no two run at once.</summary>
public sealed class SettingsAndFilesTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("tally-home-").FullName;
    private readonly string _legacy = Directory.CreateTempSubdirectory("tally-legacy-").FullName;

    public SettingsAndFilesTests()
    {
        Environment.SetEnvironmentVariable("TALLY_HOME", _home);
        Environment.SetEnvironmentVariable("TALLY_LEGACY_HOME", _legacy);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TALLY_HOME", null);
        Environment.SetEnvironmentVariable("TALLY_LEGACY_HOME", null);
        Directory.Delete(_home, true);
        Directory.Delete(_legacy, true);
    }

    [Fact]
    public void Settings_are_written_through_update_and_read_back()
    {
        // With no settings file in the fresh home folder, Load is expected to yield defaults,
        // where ConfirmOnExit is true.
        var live = SettingsService.Load();
        Assert.True(live.ConfirmOnExit);
        // Update must both change the object it is given and persist it, since a second Load sees
        // the change.
        SettingsService.Update(live, s => { s.Scale = UiScale.Large; s.StatusColors.AtMinimum = "#123456"; });
        Assert.Equal(UiScale.Large, live.Scale);

        var again = SettingsService.Load();
        // Choosing the Large scale is expected to bring a font size of 12 with it.
        Assert.Equal((UiScale.Large, 12f), (again.Scale, again.FontSize));
        Assert.Equal("#123456", again.StatusColors.For(StockStatus.AtMinimum));
        again.StatusColors.ResetToDefaults();
        Assert.True(again.StatusColors.IsDefault);
    }

    [Fact] // older files spell colour with a u; an unreadable file is the defaults
    public void Legacy_colour_keys_are_taken_over_and_a_broken_file_reads_as_defaults()
    {
        // The JSON uses the older "Colour" keys; Load must carry their false values into the
        // Color-spelled properties.
        File.WriteAllText(SettingsService.SettingsPath, """{ "ColourRowsByStatus": false, "LastExportColourCoding": false }""");
        var old = SettingsService.Load();
        Assert.False(old.ColorRowsByStatus);
        Assert.False(old.LastExportColorCoding);

        File.WriteAllText(SettingsService.SettingsPath, "{ not json");
        // Unparseable JSON must give the default, where ColorRowsByStatus is true.
        Assert.True(SettingsService.Load().ColorRowsByStatus);
    }

    [Fact]
    public void Legacy_data_is_adopted_once_and_never_over_a_home_database()
    {
        File.WriteAllText(Path.Combine(_legacy, "inventory.db"), "db");
        File.WriteAllText(Path.Combine(_legacy, "settings.json"),
            "{ \"DatabasePath\": " + System.Text.Json.JsonSerializer.Serialize(Path.Combine(_legacy, "inventory.db")) + " }");

        // Adoption copies both legacy files into home and returns their names. The database path
        // that pointed into the legacy folder must then be cleared, so the home copy is used. A
        // second call finds a home database and adopts nothing.
        Assert.Equal(["inventory.db", "settings.json"], SettingsService.AdoptLegacyDataIfPresent());
        Assert.Equal("db", File.ReadAllText(Path.Combine(_home, "inventory.db")));
        Assert.Null(SettingsService.Load().DatabasePath);
        Assert.Empty(SettingsService.AdoptLegacyDataIfPresent());
    }

    [Fact] // a settings file still naming the legacy database is brought home on request
    public void A_database_named_in_the_legacy_folder_is_brought_home_keeping_the_one_there()
    {
        var legacyDb = Path.Combine(_legacy, "inventory.db");
        File.WriteAllText(legacyDb, "old");
        // Home already holds its own database, so bringing the legacy one home must not simply
        // overwrite it.
        File.WriteAllText(Path.Combine(_home, "inventory.db"), "home");
        var settings = new AppSettings { DatabasePath = legacyDb };
        SettingsService.Save(settings);
        Assert.True(SettingsService.PointsIntoLegacyFolder(settings));

        var home = SettingsService.BringHomeFromLegacy(settings);
        Assert.Equal("old", File.ReadAllText(home));
        // The replaced home database is kept as exactly one file ending in -superseded.db.
        Assert.Single(Directory.GetFiles(_home, "*-superseded.db"));
        Assert.Null(SettingsService.Load().DatabasePath);
    }

    [Fact]
    public void Backups_are_taken_pruned_and_restored_keeping_what_they_replace()
    {
        using var db = new TempDatabase();
        var backups = new BackupService(db.Repository);
        var part = db.Add("MEUS", "SR-T20", 5);
        // The first backup is taken while the part's quantity is 5, which the restore later
        // checks.
        var first = backups.Create("manual", keep: 2);
        Assert.True(BackupService.IsSound(first.Path));

        var folder = backups.BackupFolder;
        // These copies carry timestamps older than the real backup, so they are the first
        // candidates for pruning.
        File.Copy(first.Path, Path.Combine(folder, "inventory-20200101-000000-scheduled.db"));
        File.Copy(first.Path, Path.Combine(folder, "inventory-20200101-000001-scheduled.db"));
        File.Copy(first.Path, Path.Combine(folder, "inventory-20200101-000000-before-upgrade-v1-to-v2.db"));
        backups.Create("scheduled", keep: 2);
        var names = backups.List().Select(b => b.Reason).ToList();
        // Five files exist before this check. A count of three shows that the keep limit removed
        // backups, while the before-upgrade copy survived.
        Assert.Equal(3, names.Count);
        Assert.Contains("before-upgrade-v1-to-v2", names);

        db.Repository.SetQuantity(part.Id, 99);
        var path = db.Repository.DatabasePath;
        // The repository is disposed before restoring so the database file is no longer held open.
        db.Repository.Dispose();
        backups.Restore(first.Path, path);
        using var restored = new Data.SqlitePartRepository(path);
        Assert.Equal(5, restored.GetById(part.Id)!.Quantity);
        // Restoring must first back up the database it overwrites, under the reason "replaced".
        Assert.Contains(backups.List(), b => b.Reason == "replaced");
    }

    /// <summary>
    /// Stands in for the network: any path ending in .json gets the manifest text, and every other
    /// path gets the installer bytes.
    /// </summary>
    private sealed class Feed(string manifest, byte[] installer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = request.RequestUri!.AbsolutePath.EndsWith(".json") ? new StringContent(manifest) : new ByteArrayContent(installer),
            });
    }

    [Fact]
    public async Task An_update_is_offered_downloaded_and_refused_when_its_hash_is_wrong()
    {
        byte[] installer = [1, 2, 3, 4];
        var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(installer)).ToLowerInvariant();
        // The manifest carries the hash in upper case while the computed hash is lower case, so a
        // successful download shows the comparison ignores case.
        var json = "{\"version\":\"2.1.0\",\"url\":\"https://localhost/Tally-Setup.exe\",\"sha256\":\"" + sha.ToUpperInvariant() + "\",\"size\":4}";
        var service = new UpdateService("https://localhost/latest.json", new HttpClient(new Feed(json, installer)));
        Assert.True((await service.CheckAsync(new Version(2, 0, 9))).IsNewer);
        var check = await service.CheckAsync(new Version(2, 1, 0));
        // A feed version equal to the running one is not offered as newer.
        Assert.False(check.IsNewer);

        var manifest = check.Manifest;
        var path = await service.DownloadAsync(manifest, _home);
        Assert.Equal(installer, File.ReadAllBytes(path));

        manifest.Sha256 = new string('0', 64);
        // The manifest hash no longer matches the bytes, so the download must throw. It must also
        // leave no file behind in its target folder.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.DownloadAsync(manifest, Path.Combine(_home, "bad")));
        Assert.Empty(Directory.GetFiles(Path.Combine(_home, "bad")));

        // A feed URL that is not https is rejected at construction.
        Assert.Throws<ArgumentException>(() => new UpdateService("http://localhost/latest.json"));
        // Manifests are rejected when the version is not a version number or the download URL is
        // not https.
        Assert.Throws<FormatException>(() => UpdateService.ParseManifest("{\"version\":\"x\",\"url\":\"https://a/b.exe\",\"sha256\":\"" + sha + "\"}"));
        Assert.Throws<FormatException>(() => UpdateService.ParseManifest("{\"version\":\"1.0\",\"url\":\"http://a/b.exe\",\"sha256\":\"" + sha + "\"}"));
    }
}
