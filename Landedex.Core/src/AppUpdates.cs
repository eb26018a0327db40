using System.Security.Cryptography;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>
/// The newest Windows build as the release feed describes it: its version, where its installer
/// is, and the installer's exact size and SHA-256, which the download is checked against.
/// MinimumVersion, when given, is the oldest version still allowed to sign in.
/// </summary>
public sealed record WindowsRelease(string Version, string Url, long Size, string Sha256, string? MinimumVersion);

/// <summary>
/// The update check of the sign-in screen. The release feed is one JSON object at the address in
/// the <c>LANDEDEX_UPDATE_URL</c> environment variable:
/// <code>
/// {"version":"1.4.0","url":"https://downloads.example/BeltaTor-1.4.0.exe","size":52428800,
///  "sha256":"9f86d081884c7d659a2feaa0c55ad015a3bf4f1b2b0b822cd15d6c15b0f00a08","minimumVersion":"1.2.0"}
/// </code>
/// <c>version</c> (text such as "1.4.0", a leading "v" allowed), <c>url</c> (the installer's absolute
/// http(s) address), <c>size</c> (bytes, above zero) and <c>sha256</c> (64 hex digits) are required;
/// <c>minimumVersion</c> is optional, and a running version below it must update before signing in.
/// </summary>
public static class AppUpdates
{
    /// <summary>The environment variable naming the release feed.</summary>
    private const string FeedVariable = "LANDEDEX_UPDATE_URL";

    /// <summary>
    /// The release the feed offers. No feed named — the variable unset, blank or not an http(s)
    /// address — gives no release. A feed that cannot be fetched throws
    /// <see cref="HttpRequestException"/> (or <see cref="TaskCanceledException"/> on a timeout),
    /// and one that is not the JSON above, or lacks a required field, throws
    /// <see cref="JsonException"/>.
    /// </summary>
    public static async Task<WindowsRelease?> LatestAsync(HttpClient http)
    {
        if (!Uri.TryCreate(Environment.GetEnvironmentVariable(FeedVariable)?.Trim(), UriKind.Absolute, out var feed)
            || feed.Scheme is not ("http" or "https"))
            return null;
        using var response = await http.GetAsync(feed);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return Release(document.RootElement);
    }

    /// <summary>The feed's object as a release; anything missing or unreadable is reported as bad JSON.</summary>
    internal static WindowsRelease Release(JsonElement e)
    {
        static string? Text(JsonElement e, string name) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()?.Trim() : null;

        var version = Text(e, "version");
        if (version is null || Parse(version) is null)
            throw new JsonException("The release feed gives no readable version.");
        if (!Uri.TryCreate(Text(e, "url"), UriKind.Absolute, out var url) || url.Scheme is not ("http" or "https"))
            throw new JsonException("The release feed gives no installer address.");
        if (!e.TryGetProperty("size", out var s) || s.ValueKind != JsonValueKind.Number || !s.TryGetInt64(out var size)
            || size <= 0)
            throw new JsonException("The release feed gives no installer size.");
        var sha256 = Text(e, "sha256");
        if (sha256 is null || sha256.Length != 64 || !sha256.All(char.IsAsciiHexDigit))
            throw new JsonException("The release feed gives no installer SHA-256.");
        // A minimum that cannot be read is kept as sent; IsRequired never counts it.
        return new WindowsRelease(version, url.AbsoluteUri, size, sha256, Text(e, "minimumVersion"));
    }

    /// <summary>Whether the release is a later version than the one running; an unreadable version never is.</summary>
    public static bool IsNewer(WindowsRelease release, Version current) =>
        Parse(release.Version) is { } offered && offered > Full(current);

    /// <summary>
    /// Whether the running version is below the oldest the release still allows, so it must update
    /// before signing in. A release naming no minimum never requires it.
    /// </summary>
    public static bool IsRequired(WindowsRelease release, Version current) =>
        release.MinimumVersion is { } text && Parse(text) is { } minimum && Full(current) < minimum;

    /// <summary>
    /// Version text as it is shown: trimmed, without a leading "v", and as major.minor.build, the
    /// revision kept only when it is not 0 — "v1.4" and "1.4.0.0" both read "1.4.0". Text that is
    /// no version comes back trimmed.
    /// </summary>
    public static string Normalize(string version)
    {
        if (Parse(version) is not { } v) return version.Trim();
        return v.Revision == 0 ? v.ToString(3) : v.ToString(4);
    }

    /// <summary>
    /// Downloads the release's installer to a new temporary folder and returns its path. The file
    /// must have exactly the size and SHA-256 the feed gave; otherwise it is deleted and an
    /// <see cref="InvalidDataException"/> says so in words meant for the user. The client's
    /// timeout covers the whole download, not only its first answer.
    /// </summary>
    public static async Task<string> DownloadAsync(HttpClient http, WindowsRelease release)
    {
        using var deadline = new CancellationTokenSource(http.Timeout);
        var folder = Directory.CreateTempSubdirectory("BeltaTor-");
        // The installer keeps its own name when it has an .exe one, so the Windows prompt shows it.
        var name = Path.GetFileName(new Uri(release.Url).LocalPath);
        var path = Path.Combine(folder.FullName,
            name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name : "BeltaTor-setup.exe");
        try
        {
            using var response = await http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            response.EnsureSuccessStatusCode();
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long written = 0;
            await using (var source = await response.Content.ReadAsStreamAsync(deadline.Token))
            await using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, deadline.Token)) > 0)
                {
                    written += read;
                    // A download running past the promised size is stopped here rather than
                    // filling the disk.
                    if (written > release.Size)
                        throw new InvalidDataException("The update download is larger than expected. Try again later.");
                    hash.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), deadline.Token);
                }
            }
            if (written != release.Size)
                throw new InvalidDataException("The update download is incomplete. Try again.");
            if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The update download is damaged: its checksum does not match. Try again.");
            return path;
        }
        catch (Exception failed)
        {
            try { folder.Delete(recursive: true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // A cancelled read can surface as a plain OperationCanceledException; it is reported
            // as the timeout it is.
            if (failed is OperationCanceledException and not TaskCanceledException)
                throw new TaskCanceledException("The update download took too long.", failed);
            throw;
        }
    }

    /// <summary>Version text read as a version: a leading "v" allowed, absent parts 0; null when it is none.</summary>
    private static Version? Parse(string? text)
    {
        var t = text?.Trim() ?? "";
        if (t.StartsWith('v') || t.StartsWith('V')) t = t[1..];
        return Version.TryParse(t, out var v) ? Full(v) : null;
    }

    /// <summary>
    /// All four parts set: Version counts an absent part as -1, so "1.4.0" would otherwise sort
    /// below the assembly's "1.4.0.0".
    /// </summary>
    private static Version Full(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
