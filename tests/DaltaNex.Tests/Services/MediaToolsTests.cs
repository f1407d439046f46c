/*
 * Runs the library's merge and H.264 conversion on real files, so ffmpeg must be found on the
 * PATH. EpisodeAsync makes one-second HEVC episodes in a temp folder under the names the library
 * expects. Each test then probes its results with MediaTools.ProbeAsync.
 */
using System.Diagnostics;
using DaltaNex.Models;
using DaltaNex.Services;

namespace DaltaNex.Tests;

/// <summary>The library's ffmpeg jobs, on tiny episodes ffmpeg makes here.</summary>
public sealed class MediaToolsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("daltanex-media-").FullName;

    /// <summary>
    /// Any error while deleting the folder is swallowed, so cleanup cannot fail the test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    /// <summary>A one-second episode with a test picture and a tone, in HEVC as TikTok's.</summary>
    private async Task<string> EpisodeAsync(int number, string size = "180x320")
    {
        var path = Path.Combine(_dir, EpisodeNames.Video(number));
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        foreach (var a in new[] { "-y", "-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", $"testsrc=s={size}:d=1:r=15",
                     "-f", "lavfi", "-i", "sine=d=1", "-c:v", "libx265", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", path })
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var err = await p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        // If ffmpeg exits with a nonzero code, its error output becomes the assertion message.
        Assert.True(p.ExitCode == 0, err);
        return path;
    }

    private LibrarySeries Series => new() { DramaId = "7312345678901234567", Name = "Tiny Drama", FolderPath = _dir };

    [Fact]
    public async Task MergeJoinsEpisodesIntoOneFileAndRecordsThem()
    {
        await EpisodeAsync(1);
        await EpisodeAsync(2);
        await EpisodeAsync(3, "360x640");   // the odd one out is re-encoded to the others' size

        var outcome = await LibraryService.MergeDramaAsync(Series, null, CancellationToken.None);

        Assert.Equal(Path.Combine(_dir, "Tiny Drama" + LibraryService.MergedSuffix), outcome.Path);
        var merged = await MediaTools.ProbeAsync(outcome.Path, CancellationToken.None);
        // The merged film keeps the 180x320 HEVC shape of the first two episodes, not the 360x640
        // of the third.
        Assert.Equal(("hevc", 180, 320), merged!.Shape);
        // Three one-second episodes should give about three seconds of film.
        Assert.InRange(merged.Duration, 2.9, 3.4);
        Assert.Equal([1, 2, 3], MergedRecord.Read(_dir)!.Value.Episodes);
    }

    [Fact]
    public async Task ConvertMakesH264Copies()
    {
        await EpisodeAsync(1);
        await EpisodeAsync(2);

        await LibraryService.ConvertToH264Async(Series, "balanced", "auto", null, CancellationToken.None);

        // The copies go to an H264 subfolder and keep the original file names.
        var copies = Directory.GetFiles(Path.Combine(_dir, "H264"), "*.mp4").Order().ToList();
        Assert.Equal([EpisodeNames.Video(1), EpisodeNames.Video(2)], copies.Select(Path.GetFileName));
        foreach (var copy in copies)
            Assert.Equal("h264", (await MediaTools.ProbeAsync(copy, CancellationToken.None))!.VideoCodec);
    }
}
