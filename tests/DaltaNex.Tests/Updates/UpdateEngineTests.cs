/*
 * Tests run AppUpdater through the real VelopackUpdateEngine against a feed in a temporary folder.
 * Publish writes a package zip and releases.win.json into its feed subfolder, and the
 * constructor's loopback server serves files from there. Start builds an updater installed at
 * 1.0.0 that records each State change and manual-check answer. Downloads land in the packages
 * subfolder, which the tests then inspect. Dispose closes the server and deletes the whole folder.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using DaltaNex.App;
using DaltaNex.Presentation.Updates;
using Microsoft.Extensions.Time.Testing;

namespace DaltaNex.Tests;

/// <summary>
/// AppUpdater over the real Velopack engine, against a feed folder this test writes and serves on
/// loopback (the engine then stands the install in at version 1.0.0).
/// </summary>
public sealed class UpdateEngineTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("daltanex-updates-").FullName;
    private readonly HttpListener _http;
    private readonly string _feed;

    /// <summary>The feed folder's files, served on loopback.</summary>
    public UpdateEngineTests()
    {
        _http = Loopback.Serve(context =>
        {
            // Only the last URL segment is used, so every request path maps onto the flat feed
            // folder. A file that doesn't exist yields null.
            var path = Path.Combine(_dir, "feed", Path.GetFileName(context.Request.Url!.AbsolutePath));
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }, out var site);
        // The segments after site are dropped by the handler above, which serves by file name
        // alone.
        _feed = site + "tiktok/win/";
    }

    [Fact]
    public async Task A_newer_release_is_found_downloaded_with_its_hash_checked_and_ready()
    {
        Publish("1.1.0", "- Faster lists");
        var (updater, states, _) = Start();
        var percents = new List<int>();
        updater.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(AppUpdater.DownloadPercent)) percents.Add(updater.DownloadPercent); };

        await updater.CheckNowAsync();

        Assert.Equal([UpdateState.Checking, UpdateState.Downloading, UpdateState.Ready], states);
        Assert.Equal(("1.1.0", "- Faster lists"), (updater.ReadyVersion, updater.ReadyNotes));
        // Only the final reported percentage is checked, since the engine may report any number of
        // intermediate values.
        Assert.Equal(100, percents[^1]);
        Assert.True(File.Exists(Path.Combine(_dir, "packages", "DaltaNex-1.1.0-full.nupkg")));
    }

    [Fact]
    public async Task No_newer_release_is_up_to_date()
    {
        Publish("1.0.0", "");
        var (updater, states, answers) = Start();

        await updater.CheckNowAsync();

        Assert.Equal([UpdateState.Checking, UpdateState.UpToDate], states);
        Assert.Equal(["up to date"], answers);
    }

    [Theory]
    [InlineData(false)] // the feed is unreachable
    [InlineData(true)]  // the package differs from the hash the feed gives
    public async Task A_check_or_download_that_fails_ends_failed(bool tampered)
    {
        Publish("1.1.0", "");
        if (tampered)
        {
            var package = Path.Combine(_dir, "feed", "DaltaNex-1.1.0-full.nupkg");
            var bytes = File.ReadAllBytes(package);
            // Flipping the low bit of the last byte keeps the size the feed lists but breaks both
            // hashes Publish recorded.
            bytes[^1] ^= 1;
            File.WriteAllBytes(package, bytes);
        }
        else
        {
            // The listener is stopped before the updater starts, so its first request to the feed
            // fails.
            _http.Stop();
        }
        var (updater, states, answers) = Start();

        await updater.CheckNowAsync();

        Assert.Equal(UpdateState.Failed, states[^1]);
        Assert.Equal(["failed"], answers);
        // A failed check or download must leave no package in the packages folder.
        Assert.False(File.Exists(Path.Combine(_dir, "packages", "DaltaNex-1.1.0-full.nupkg")));
    }

    [Fact]
    public async Task A_check_restored_an_hour_old_is_repeated_only_once_its_day_is_over()
    {
        Publish("1.0.0", "");
        var clock = new FakeTimeProvider();
        // Restoring a check an hour old with a fake clock arms the automatic check without running
        // one right away.
        var (_, states, _) = Start(clock, lastCheck: clock.GetUtcNow().AddHours(-1));

        // Sixty-one minutes after the last check, still nothing may happen. The real delay gives
        // any wrongly scheduled check time to show up.
        clock.Advance(TimeSpan.FromMinutes(1));
        await Task.Delay(200);
        Assert.Empty(states);

        // This brings the time since the last check to 24 hours and 1 minute, past a day. The loop
        // then polls every 20 ms, for up to 10 s of real time, until the check finishes.
        clock.Advance(TimeSpan.FromHours(23));
        for (var waited = 0; !states.Contains(UpdateState.UpToDate) && waited < 10_000; waited += 20) await Task.Delay(20);
        Assert.Equal([UpdateState.Checking, UpdateState.UpToDate], states);
    }

    public void Dispose()
    {
        _http.Close();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>The updater as the start makes it; with a clock, it checks on its own after <paramref name="lastCheck"/>.</summary>
    private (AppUpdater Updater, List<UpdateState> States, List<string> Answers) Start(TimeProvider? clock = null, DateTimeOffset? lastCheck = null)
    {
        var engine = VelopackUpdateEngine.Create(_feed, "1.0.0", Path.Combine(_dir, "packages"), _ => { })!;
        var updater = new AppUpdater(engine, clock ?? TimeProvider.System, "1.0.0", () => false, () => { });
        var states = new List<UpdateState>();
        var answers = new List<string>();
        // The handlers are attached before Restore and Start, so the first Checking transition is
        // recorded.
        updater.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(AppUpdater.State)) states.Add(updater.State); };
        updater.ManualCheckUpToDate += (_, _) => answers.Add("up to date");
        updater.ManualCheckFailed += (_, _) => answers.Add("failed");
        // Automatic checks are turned on only when a clock is given. Other tests check solely
        // through CheckNowAsync.
        updater.Restore(checksAutomatically: clock is not null, lastCheck);
        updater.Start();
        return (updater, states, answers);
    }

    // A release as Velopack's feed lists it: the package (a zip with its nuspec) and releases.win.json.
    private void Publish(string version, string notes)
    {
        var feed = Directory.CreateDirectory(Path.Combine(_dir, "feed")).FullName;
        var file = $"DaltaNex-{version}-full.nupkg";
        // The using blocks close the nuspec writer and the zip before the file is read back. That
        // way the hashes cover the finished archive.
        using (var zip = ZipFile.Open(Path.Combine(feed, file), ZipArchiveMode.Create))
        using (var nuspec = new StreamWriter(zip.CreateEntry("DaltaNex.nuspec").Open()))
            nuspec.Write($"<package><metadata><id>DaltaNex</id><version>{version}</version></metadata></package>");
        var bytes = File.ReadAllBytes(Path.Combine(feed, file));
        var asset = new
        {
            PackageId = "DaltaNex", Version = version, Type = "Full", FileName = file,
            SHA1 = Convert.ToHexString(SHA1.HashData(bytes)), SHA256 = Convert.ToHexString(SHA256.HashData(bytes)),
            Size = bytes.Length, NotesMarkdown = notes,
        };
        // Each call overwrites the releases file, so the feed lists just the one asset.
        File.WriteAllText(Path.Combine(feed, "releases.win.json"), JsonSerializer.Serialize(new { Assets = new[] { asset } }));
    }
}
