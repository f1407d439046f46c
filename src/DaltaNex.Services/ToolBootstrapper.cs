using System.Security.Cryptography;
using System.IO.Compression;

namespace DaltaNex.Services;

/// <summary>Downloads ffmpeg and yt-dlp on first run (from their official GitHub releases), so the
/// app works out of the box.</summary>
public static class ToolBootstrapper
{
    /// <summary>Where each tool's release, asset and checksum file live.</summary>
    private const string YtDlpReleases = "https://github.com/yt-dlp/yt-dlp/releases";
    private const string YtDlpAsset = "yt-dlp.exe";
    private const string YtDlpSums = "SHA2-256SUMS";

    /// <summary>The folder build of yt-dlp, checked against the same checksum file as the single exe.</summary>
    private const string YtDlpFolderAsset = "yt-dlp_win.zip";

    private const string FfmpegReleases = "https://github.com/FFmpeg-Builds/FFmpeg-Builds/releases";
    private const string FfmpegAsset = "ffmpeg-master-latest-win64-gpl.zip";
    private const string FfmpegSums = "checksums.sha256";

    /// <summary>Gets any missing tool. `log` reports one-line status; throws if a download fails.</summary>
    public static async Task EnsureAsync(IProgress<string> log = null, CancellationToken ct = default)
    {
        // Off Windows nothing is downloaded: the system's packages provide the tools, so only
        // what is still missing is named.
        if (!OperatingSystem.IsWindows())
        {
            var missing = new[] { ToolLocator.HasYtDlp ? null : "yt-dlp", ToolLocator.HasFfmpeg ? null : "ffmpeg" }.OfType<string>();
            log?.Report(ToolLocator.Ready ? "Tools ready."
                : $"Tools missing — install {string.Join(" and ", missing)} with your package manager (e.g. apt install {string.Join(" ", missing)}).");
            return;
        }
        // The tools folder must exist before anything is downloaded into it.
        Directory.CreateDirectory(ToolLocator.ToolsDir);
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        // GitHub rejects API and download requests that carry no User-Agent.
        http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "TikTokShortDramaDownloader");

        // Each tool is fetched only when none is found. An existing copy, even an outdated one, is
        // kept.
        if (!ToolLocator.HasYtDlp)
        {
            log?.Report("Downloading yt-dlp…");
            var dst = Path.Combine(ToolLocator.ToolsDir, YtDlpAsset);
            await DownloadFromReleaseAsync(http, YtDlpReleases, YtDlpAsset, YtDlpSums, dst, log, "yt-dlp", ct);
        }
        if (!ToolLocator.HasFfmpeg)
        {
            log?.Report("Downloading ffmpeg (about 200 MB)…");
            // The archive is a temporary file. It is deleted whether or not extraction succeeds.
            var zip = Path.Combine(ToolLocator.ToolsDir, "ffmpeg.zip");
            await DownloadFromReleaseAsync(http, FfmpegReleases, FfmpegAsset, FfmpegSums, zip, log, "ffmpeg", ct);
            log?.Report("Extracting ffmpeg…");
            try { ExtractBinaries(zip, ToolLocator.ToolsDir, "ffmpeg.exe", "ffprobe.exe"); }
            finally { try { File.Delete(zip); } catch { } }
        }
        // Reports "still missing" rather than throwing when a download succeeded but the locator
        // still finds nothing, for example when an extracted exe is missing.
        log?.Report(ToolLocator.Ready ? "Tools ready." : "Tools still missing — check your connection.");
    }

    /// <summary>Gets yt-dlp's quick-starting folder build when there's no current one, at most once
    /// every 20 hours. The new folder is unpacked beside the old one and swapped in only once it's complete.</summary>
    public static async Task EnsureFolderYtDlpAsync(IProgress<string> log = null, CancellationToken ct = default)
    {
        // A current folder build already exists, so there is nothing to do.
        if (ToolLocator.HasCurrentFolderBuild) return;
        var fetched = Path.Combine(ToolLocator.ToolsDir, "yt-dlp-folder.fetched");
        // A throttle marker. Within 20 hours of the last successful swap, nothing is downloaded,
        // even if the folder later went missing.
        if (File.Exists(fetched) && File.GetLastWriteTimeUtc(fetched) > DateTime.UtcNow.AddHours(-20)) return;

        Directory.CreateDirectory(ToolLocator.ToolsDir);
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "TikTokShortDramaDownloader");

        var zip = Path.Combine(ToolLocator.ToolsDir, YtDlpFolderAsset);
        // Extract into ".new" and move the live folder to ".old". This way the live path only ever
        // holds a complete build. A failure leaves the old build in place.
        var fresh = ToolLocator.YtDlpFolderDir + ".new";
        var old = ToolLocator.YtDlpFolderDir + ".old";
        log?.Report("Downloading yt-dlp's quick-starting build…");
        await DownloadFromReleaseAsync(http, YtDlpReleases, YtDlpFolderAsset, YtDlpSums, zip, log, "yt-dlp", ct);
        try
        {
            // A ".new" left over from an interrupted run would make extraction fail on existing
            // files.
            TryDeleteFolder(fresh);
            ZipFile.ExtractToDirectory(zip, fresh);
            // Checks the layout before the swap, so a malformed archive never replaces a working
            // build.
            if (!File.Exists(Path.Combine(fresh, YtDlpAsset)) || !Directory.Exists(Path.Combine(fresh, "_internal")))
                throw new InvalidOperationException("the yt-dlp folder build wasn't laid out as expected (yt-dlp.exe and _internal).");
            TryDeleteFolder(old);
            // Two moves instead of a delete-then-move. Between them the folder is briefly absent,
            // but it is never half-written.
            if (Directory.Exists(ToolLocator.YtDlpFolderDir)) Directory.Move(ToolLocator.YtDlpFolderDir, old);
            Directory.Move(fresh, ToolLocator.YtDlpFolderDir);
            TryDeleteFolder(old);
            // The marker is written only after a successful swap. A failed attempt therefore
            // retries on the next call instead of waiting 20 hours.
            File.WriteAllText(fetched, DateTime.UtcNow.ToString("O"));
            log?.Report("yt-dlp's quick-starting build is ready.");
        }
        finally
        {
            TryDelete(zip);
            TryDeleteFolder(fresh);
        }
    }

    private static void TryDeleteFolder(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
    }

    /// <summary>Looks up the asset and its checksum in the latest release and downloads it. A checksum
    /// mismatch gets one more look-up and try, in case the release changed in between.</summary>
    private static async Task DownloadFromReleaseAsync(HttpClient http, string releases, string asset, string sumsFile,
        string dst, IProgress<string> log, string name, CancellationToken ct)
    {
        // At most two attempts. Only a checksum mismatch on the first attempt retries. Any other
        // error, or a second mismatch, propagates.
        for (var attempt = 1; ; attempt++)
        {
            // Looked up afresh on each attempt, so a retry uses the tag and checksum current at
            // that moment.
            var (url, sha) = await PublishedAssetAsync(http, releases, asset, sumsFile, name, ct);
            try
            {
                await DownloadAsync(http, url, dst, sha, log, name, ct);
                return;
            }
            catch (ChecksumMismatchException) when (attempt == 1)
            {
                log?.Report($"Re-checking {name}…");
            }
        }
    }

    /// <summary>An install that's already been published — version *and* checksum, read from the same
    /// place. One of them from each would be the same mistake: trusting two different parties.</summary>
    internal static async Task<(string url, string sha256)> PublishedAssetAsync(
        HttpClient http, string releases, string asset, string sumsFile, string name, CancellationToken ct)
    {
        var tag = await LatestTagAsync(http, releases, ct)
                  ?? throw new InvalidOperationException($"couldn't find the current {name} release.");
        // The tag is escaped because it becomes a path segment. For example, tag "2024.01.02"
        // gives ".../download/2024.01.02/".
        var baseUrl = $"{releases}/download/{Uri.EscapeDataString(tag)}/";
        var sums = await GetSmallTextAsync(http, baseUrl + sumsFile, ct);
        var sha = ParseChecksum(sums, asset)
                  ?? throw new InvalidOperationException($"the {name} release publishes no checksum for {asset}.");
        return (baseUrl + asset, sha);
    }

    internal static (string releases, string asset, string sumsFile) YtDlpSource => (YtDlpReleases, YtDlpAsset, YtDlpSums);
    internal static (string releases, string asset, string sumsFile) FfmpegSource => (FfmpegReleases, FfmpegAsset, FfmpegSums);

    /// <summary>Asks GitHub which release the `latest` URL currently resolves to. The response's final
    /// URL carries the tag, while a manifest has to be downloaded if we want to read it.</summary>
    private static async Task<string> LatestTagAsync(HttpClient http, string releases, CancellationToken ct)
    {
        // Only the redirect target is wanted, so the body is never read. Following redirects is
        // left to HttpClient's default handling.
        using var resp = await http.GetAsync($"{releases}/latest", HttpCompletionOption.ResponseHeadersRead, ct);
        var m = System.Text.RegularExpressions.Regex.Match(
            resp.RequestMessage?.RequestUri?.AbsolutePath ?? "", @"/releases/tag/([^/?#]+)$");
        return m.Success ? Uri.UnescapeDataString(m.Groups[1].Value) : null;
    }

    private static async Task<string> GetSmallTextAsync(HttpClient http, string url, CancellationToken ct)
    {
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        // Rejects only a declared oversize length. A response without Content-Length is still read
        // in full.
        if (resp.Content.Headers.ContentLength is > 1_000_000) throw new InvalidOperationException("checksum file too large.");
        return await resp.Content.ReadAsStringAsync(ct);
    }

    /// <summary>Pulls one file's SHA-256 out of a coreutils checksum file (hash, two spaces, name —
    /// and for binary files yt-dlp publishes a `*` before the name). Null when the file isn't listed.</summary>
    internal static string ParseChecksum(string sums, string fileName)
    {
        // Split on '\n', then Trim, so that CRLF files also parse.
        foreach (var raw in sums.Split('\n'))
        {
            // For example, "abc…(64 hex)  *yt-dlp.exe" matches with group 2 = "yt-dlp.exe". The
            // '*' binary marker is optional.
            var m = System.Text.RegularExpressions.Regex.Match(raw.Trim(), @"^([0-9A-Fa-f]{64})\s+\*?(.+)$");
            // Exact, case-sensitive name match. The first matching line wins.
            if (m.Success && string.Equals(m.Groups[2].Value.Trim(), fileName, StringComparison.Ordinal))
                return m.Groups[1].Value.ToLowerInvariant();
        }
        return null;
    }

    internal static async Task DownloadAsync(HttpClient http, string url, string dst, string expectedSha256,
        IProgress<string> log, string name, CancellationToken ct)
    {
        // The hash of exactly the bytes that land on disk — hashed from the bytes as they're written,
        // not read back from the file. `expectedSha256` comes from the release's own checksum file.
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        // -1 means the length is unknown. Progress then falls back to megabytes.
        var total = resp.Content.Headers.ContentLength ?? -1;
        // Writes go to ".part", so dst is only ever replaced by a fully verified file.
        var tmp = dst + ".part";
        string actual;
        try
        {
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var src = await resp.Content.ReadAsStreamAsync(ct))
            await using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buf = new byte[81920]; long done = 0; var last = DateTime.MinValue;
                int read;
                while ((read = await src.ReadAsync(buf, ct)) > 0)
                {
                    await fs.WriteAsync(buf.AsMemory(0, read), ct);
                    sha.AppendData(buf, 0, read);
                    done += read;
                    // Progress is reported at most about every 250 ms so the log isn't flooded.
                    if ((DateTime.UtcNow - last).TotalMilliseconds > 250)
                    {
                        last = DateTime.UtcNow;
                        // For example, 52,428,800 of 209,715,200 bytes gives 25%. A long product
                        // is used so that large sizes don't overflow.
                        log?.Report(total > 0 ? $"Downloading {name}… {done * 100 / total}%"
                                              : $"Downloading {name}… {done / 1024 / 1024} MB");
                    }
                }
            }
            actual = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
        }
        catch
        {
            // Cancellation or I/O errors leave no partial file behind.
            TryDelete(tmp);
            throw;
        }
        if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            TryDelete(tmp);
            // The distinct type lets DownloadFromReleaseAsync retry only on a mismatch.
            throw new ChecksumMismatchException(
                $"the {name} download didn't match its published checksum, so it wasn't installed.");
        }
        // File.Move won't overwrite, so the old copy is removed first. If the move then fails,
        // neither copy is left.
        if (File.Exists(dst)) File.Delete(dst);
        File.Move(tmp, dst);
    }

    /// <summary>Whether a file on disk still matches — the check a tool install passed, run again later.</summary>
    internal static bool FileMatches(string path, string expectedSha256)
    {
        using var fs = File.OpenRead(path);
        // ToHexString gives uppercase, so the comparison ignores case.
        var actual = Convert.ToHexString(SHA256.HashData(fs));
        return string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase);
    }

    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }

    /// <summary>Pulls the named .exe files out of the ffmpeg zip (they sit inside a folder).</summary>
    private static void ExtractBinaries(string zipPath, string destDir, params string[] wanted)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            // Matches on the entry's file name alone, wherever it sits in the archive. Later
            // duplicates overwrite earlier ones.
            if (wanted.Any(w => string.Equals(entry.Name, w, StringComparison.OrdinalIgnoreCase)))
                entry.ExtractToFile(Path.Combine(destDir, entry.Name), true);
        }
    }

    /// <summary>A download that didn't match its published checksum.</summary>
    internal sealed class ChecksumMismatchException : InvalidOperationException
    {
        public ChecksumMismatchException(string message) : base(message) { }
    }
}
