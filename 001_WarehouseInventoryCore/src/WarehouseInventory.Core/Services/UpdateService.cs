using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace WarehouseInventory.Core.Services;

/// <summary>
/// What the update feed says is current.
///
/// The manifest is a small JSON file published next to the installer: one version, one
/// installer, its size and its SHA-256. A feed that returns something that is not a valid
/// manifest is rejected rather than offering a corrupt download.
/// </summary>
public sealed class UpdateService
{
    readonly HttpClient _http;
    readonly string _feedUrl;

    /// <summary>The feed must be an absolute https address; anything else, the empty string
    /// included, is refused.</summary>
    public UpdateService(string feedUrl, HttpClient? http = null)
    {
        // Checked before anything is stored, so an instance never holds a feed that is not https.
        if (!IsHttps(feedUrl))
        {
            throw new ArgumentException("The update feed must be an https URL.", nameof(feedUrl));
        }
        _feedUrl = feedUrl;
        // Only a client made here gets the 20-second timeout; a supplied client keeps its own
        // settings.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    }

    public string FeedUrl => _feedUrl;

    /// <summary>Asks the feed for the latest version and says whether it is newer than what is
    /// installed. Asks for an uncached copy, so a recent read never hides a new release.</summary>
    public async Task<UpdateCheck> CheckAsync(Version installed, CancellationToken cancellation = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, _feedUrl);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using HttpResponseMessage response = await _http.SendAsync(request, cancellation).ConfigureAwait(false);
        // A failing status throws here, before the body is read as a manifest.
        response.EnsureSuccessStatusCode();
        UpdateManifest manifest = ParseManifest(await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false));
        return new UpdateCheck(Normalize(installed), Version.Parse(manifest.Version), manifest);
    }

    /// <summary>Reads and validates a manifest, naming the problem rather than returning nulls.
    /// Public so the feed's SHAPE can be tested without a network.</summary>
    public static UpdateManifest ParseManifest(string json)
    {
        // A leading byte-order mark is stripped before parsing. A JSON null deserializes to null
        // and is reported as an empty feed; malformed JSON throws JsonException.
        UpdateManifest? manifest = JsonSerializer.Deserialize<UpdateManifest>(json.TrimStart('\uFEFF'))
            ?? throw new FormatException("The update feed is empty.");
        // Version needs at least major and minor, so a bare "5" is rejected.
        if (!Version.TryParse(manifest.Version, out _))
        {
            throw new FormatException($"The update feed names a version that cannot be read: '{manifest.Version}'.");
        }
        if (!IsHttps(manifest.Url))
        {
            throw new FormatException("The update feed points at an installer that is not on https.");
        }
        // Lower-cased once here so it matches the form Sha256Of returns.
        manifest.Sha256 = manifest.Sha256.Trim().ToLowerInvariant();
        // Sixty-four hex characters are the 32 bytes of a SHA-256 digest. A missing "sha256" key
        // leaves it empty and fails here.
        if (manifest.Sha256.Length != 64 || !manifest.Sha256.All(Uri.IsHexDigit))
        {
            throw new FormatException("The update feed has no usable SHA-256 for the installer.");
        }
        return manifest;
    }

    /// <summary>Downloads the installer into the given folder and REFUSES it if its hash is not
    /// the one the feed published.</summary>
    public async Task<string> DownloadAsync(
        UpdateManifest manifest,
        string folder,
        IProgress<double>? progress = null,
        CancellationToken cancellation = default)
    {
        // Checked again because the manifest is a settable object and can reach here without
        // passing ParseManifest.
        if (!IsHttps(manifest.Url))
        {
            throw new InvalidOperationException("The installer is not on https.");
        }
        Directory.CreateDirectory(folder);
        // Only the last segment of the URL's path names the file; the query string is not part of
        // LocalPath.
        string fileName = Path.GetFileName(new Uri(manifest.Url).LocalPath);
        if (fileName.Length == 0 || !fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            fileName = $"Tally-Setup-{manifest.Version}.exe";
        }
        string destination = Path.Combine(folder, fileName);
        // A half-written file is kept under a different name until the hash is checked, so a
        // file under the installer's name is always one that passed its check.
        string partial = destination + ".partial";
        try
        {
            // ResponseHeadersRead streams the body to disk instead of buffering it whole. The
            // response and file are disposed at the end of this block, so the file is closed
            // before it is hashed and moved.
            using (HttpResponseMessage response = await _http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // Falls back to the manifest's size when the server sends no Content-Length. When
                // neither is above zero, only the final 1 is reported.
                long total = response.Content.Headers.ContentLength ?? manifest.Size;
                using Stream source = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
                using FileStream file = File.Create(partial);
                // 81,920 bytes, the default buffer size of Stream.CopyTo, stays under the
                // large-object-heap threshold.
                byte[] buffer = new byte[81_920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellation).ConfigureAwait(false)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellation).ConfigureAwait(false);
                    done += read;
                    if (total > 0)
                    {
                        // Capped at 1 because more can arrive than the declared length. For
                        // example, 40,960 of 81,920 bytes reports 0.5.
                        progress?.Report(Math.Min(1, done / (double)total));
                    }
                }
            }

            // The published hash is the only authority: not the file's size, not its date.
            if (!string.Equals(Sha256Of(partial), manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "The downloaded installer does not match the published hash, so it has been discarded. " +
                    "Try again later; if it keeps happening, download the installer by hand from the website.");
            }
            // Once moved, the partial name no longer exists, so the finally block deletes only
            // failed or cancelled downloads. Overwrite replaces an earlier installer of the same
            // name.
            File.Move(partial, destination, overwrite: true);
            progress?.Report(1);
            return destination;
        }
        finally
        {
            // Nothing truncated or unverified is left behind.
            if (File.Exists(partial))
            {
                File.Delete(partial);
            }
        }
    }

    /// <summary>The SHA-256 of a file, lower-case hex, without reading it whole into memory.</summary>
    public static string Sha256Of(string path)
    {
        using FileStream stream = File.OpenRead(path);
        // ToHexString yields upper case, so it is lowered to match the manifest's hash.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    static bool IsHttps(string url) => Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeHttps;

    /// <summary>Fills the undefined parts of a version with 0, so all four parts take part in
    /// the comparison.</summary>
    static Version Normalize(Version version) => new(version.Major, Math.Max(0, version.Minor), Math.Max(0, version.Build), Math.Max(0, version.Revision));
}

/// <summary>The answer to asking: what is installed, what the feed offers, and whether the
/// offer is newer. Carries the manifest so the caller downloads what was checked rather than
/// asking the feed twice.</summary>
public sealed record UpdateCheck(Version Installed, Version Available, UpdateManifest Manifest)
{
    public bool IsNewer => Available > Installed;
}

/// <summary>What the update manifest says, read through the lower-case names the file uses.</summary>
public sealed class UpdateManifest
{
    /// <summary>
    /// System.Text.Json matches property names case-sensitively by default, so these names must
    /// match the file's keys exactly.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";

    /// <summary>
    /// Used only as the progress total when the server sends no Content-Length; the hash alone
    /// decides whether the file is kept.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("size")]
    public long Size { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("notes")]
    public string Notes { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("published")]
    public string Published { get; set; } = "";
}
