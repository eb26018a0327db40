/*
 * Checks the update path the sign-in screen relies on: how feed version strings compare with the
 * running assembly version, how the feed named by an environment variable is read through a
 * FakeLedger-backed HttpClient, and how DownloadAsync accepts or rejects the bytes it receives.
 * Tests that set the variable depend on Dispose putting the saved value back. xUnit builds a fresh
 * instance for each test and disposes it afterwards, so every test starts from the value the
 * process had.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Landedex.Core.Tests;

/// <summary>
/// The sign-in screen's update check: which versions count as newer or required, how the feed
/// named by LANDEDEX_UPDATE_URL is read, and how a download is checked. The variable is set and
/// restored around each test, all in this one class so no other test runs beside them.
/// </summary>
public sealed class AppUpdatesTests : IDisposable
{
    const string Variable = "LANDEDEX_UPDATE_URL";
    const string Feed = FakeLedger.Root + "updates/windows.json";
    const string Installer = "MZ stand-in installer";

    /// <summary>
    /// Read once, when the instance is built and before any test body changes the variable, so
    /// Dispose can restore it exactly, including null for an unset variable.
    /// </summary>
    readonly string? saved = Environment.GetEnvironmentVariable(Variable);

    public void Dispose() => Environment.SetEnvironmentVariable(Variable, saved);

    /// <summary>
    /// Convert.ToHexString gives upper-case hex of the SHA-256 of the UTF-8 bytes; DownloadAsync
    /// accepts a release carrying this form when the body matches.
    /// </summary>
    static string Sha256(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// Size and Sha256 describe the Installer text exactly, so a download of it passes unless a
    /// test alters one of them with a with-expression.
    /// </summary>
    static WindowsRelease Release(string version = "1.4.0", string? minimum = null) =>
        new(version, FakeLedger.Root + "downloads/BeltaTor-1.4.0.exe", Installer.Length, Sha256(Installer), minimum);

    [Fact]
    public void AReleaseIsNewerOnlyWhenItsVersionIsAboveTheRunningOne()
    {
        Assert.True(AppUpdates.IsNewer(Release("1.4.0"), new Version(1, 3, 9, 0)));
        // The assembly's four-part 1.4.0.0 is the same version as the feed's "1.4.0".
        Assert.False(AppUpdates.IsNewer(Release("1.4.0"), new Version(1, 4, 0, 0)));
        Assert.False(AppUpdates.IsNewer(Release("1.4.0"), new Version(1, 4, 1)));
        // A leading v is accepted, and the two-part 1.5 still counts as above 1.4.9.9.
        Assert.True(AppUpdates.IsNewer(Release("v1.5"), new Version(1, 4, 9, 9)));
        // Text that is not a version is not newer, even against 0.0.
        Assert.False(AppUpdates.IsNewer(Release("next"), new Version(0, 0)));
    }

    [Fact]
    public void AnUpdateIsRequiredOnlyBelowTheReleasesMinimum()
    {
        Assert.True(AppUpdates.IsRequired(Release(minimum: "1.2.0"), new Version(1, 1, 9, 0)));
        Assert.False(AppUpdates.IsRequired(Release(minimum: "1.2.0"), new Version(1, 2, 0, 0)));
        // With no minimum the update is not required, even for a version as low as 0.1.
        Assert.False(AppUpdates.IsRequired(Release(minimum: null), new Version(0, 1)));
    }

    [Fact]
    public void NormalizeShowsThreePartsWithoutTheLeadingV()
    {
        // A leading v is dropped and the missing third part is filled with zero.
        Assert.Equal("1.4.0", AppUpdates.Normalize("v1.4"));
        Assert.Equal("1.4.0", AppUpdates.Normalize(" 1.4.0.0 "));
        // A non-zero fourth part is kept.
        Assert.Equal("1.4.0.7", AppUpdates.Normalize("1.4.0.7"));
        // Text that is not a version comes back trimmed.
        Assert.Equal("beta", AppUpdates.Normalize(" beta "));
    }

    [Fact]
    public async Task WithNoFeedNamedThereIsNoReleaseAndNothingIsFetched()
    {
        var ledger = new FakeLedger();
        // Setting null removes the variable for this process.
        Environment.SetEnvironmentVariable(Variable, null);

        Assert.Null(await AppUpdates.LatestAsync(new HttpClient(ledger)));
        // An empty Sent list shows LatestAsync did not touch the network at all.
        Assert.Empty(ledger.Sent);
    }

    [Fact]
    public async Task TheFeedNamedByTheVariableGivesTheRelease()
    {
        // The $$ raw string keeps single braces as JSON, and only the doubled braces interpolate
        // the hash.
        var ledger = new FakeLedger().On("GET", "updates/windows.json", $$"""
            {"version":"1.4.0","url":"https://downloads.example/BeltaTor-1.4.0.exe","size":52428800,
             "sha256":"{{Sha256(Installer)}}","minimumVersion":"1.2.0"}
            """);
        Environment.SetEnvironmentVariable(Variable, Feed);

        var release = await AppUpdates.LatestAsync(new HttpClient(ledger));

        Assert.Equal("GET", ledger.Sent.Single().Method);
        // Record equality compares all five fields; the feed's minimumVersion lands in the last
        // one.
        Assert.Equal(new WindowsRelease("1.4.0", "https://downloads.example/BeltaTor-1.4.0.exe", 52428800,
            Sha256(Installer), "1.2.0"), release);
    }

    [Fact]
    public async Task AFeedWithoutTheInstallersHashIsUnreadable()
    {
        var ledger = new FakeLedger().On("GET", "updates/windows.json",
            """{"version":"1.4.0","url":"https://downloads.example/BeltaTor-1.4.0.exe","size":10}""");
        Environment.SetEnvironmentVariable(Variable, Feed);

        // Without sha256, LatestAsync throws JsonException instead of returning a release it could
        // not verify.
        await Assert.ThrowsAsync<JsonException>(() => AppUpdates.LatestAsync(new HttpClient(ledger)));
    }

    [Fact]
    public async Task TheDownloadIsKeptOnlyWhenItsSizeAndHashMatch()
    {
        var ledger = new FakeLedger().On("GET", "downloads/BeltaTor-1.4.0.exe", Installer);
        var http = new HttpClient(ledger);

        var path = await AppUpdates.DownloadAsync(http, Release());
        try
        {
            // The saved file takes the last segment of the release URL as its name.
            Assert.Equal("BeltaTor-1.4.0.exe", Path.GetFileName(path));
            Assert.Equal(Installer, await File.ReadAllTextAsync(path));
        }
        finally
        {
            // Removes the folder DownloadAsync created, so the BeltaTor-* count taken below starts
            // from a clean state.
            Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
        }

        // A rejected download leaves no folder behind.
        int Folders() => Directory.GetDirectories(Path.GetTempPath(), "BeltaTor-*").Length;
        // Counted before the failing downloads; an equal count afterwards shows each rejected
        // download removed the folder it created.
        var before = Folders();
        // Right size, wrong hash: the exception message mentions the checksum.
        var damaged = await Assert.ThrowsAsync<InvalidDataException>(() =>
            AppUpdates.DownloadAsync(http, Release() with { Sha256 = Sha256("something else") }));
        Assert.Contains("checksum", damaged.Message);
        // A declared size one byte above the body is reported as incomplete.
        var shorter = await Assert.ThrowsAsync<InvalidDataException>(() =>
            AppUpdates.DownloadAsync(http, Release() with { Size = Installer.Length + 1 }));
        Assert.Contains("incomplete", shorter.Message);
        // A declared size one byte below the body is refused as well; its message is not checked.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            AppUpdates.DownloadAsync(http, Release() with { Size = Installer.Length - 1 }));
        Assert.Equal(before, Folders());
    }
}
