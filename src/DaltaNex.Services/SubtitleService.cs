using DaltaNex.Models;

namespace DaltaNex.Services;

/// <summary>
/// Subtitle language discovery via yt-dlp. Discovery only lists subtitles TikTok
/// already provides (no automatic captions).
/// </summary>
public static class SubtitleService
{
    /// <summary>yt-dlp --list-subs: distinct language codes reported, in order.</summary>
    public static async Task<List<string>> GetLangsAsync(string episodeId,
        CancellationToken ct = default)
    {
        string? ytDlp = ToolLocator.YtDlpPath;
        // A missing tool or an invalid id yields an empty list, not an exception.
        if (ytDlp is null || !DownloadJob.IsValidId(episodeId)) return new List<string>();
        var psi = MediaTools.Psi(ytDlp);
        foreach (string a in new[] { "--ignore-config", "--no-plugin-dirs",
            $"{TikTokUrls.Base}/@_/video/{episodeId}", "--list-subs", "--skip-download",
            "--no-warnings", "--no-color" })
            psi.ArgumentList.Add(a);
        // The cookie file is disposed when the method returns, after yt-dlp has finished reading
        // it.
        using var kit = CookieStore.ForTool();
        if (kit is not null) { psi.ArgumentList.Add("--cookies"); psi.ArgumentList.Add(kit.Path); }
        var (_, text, _) = await MediaTools.RunAsync(psi, ct);
        return Parse(text);
    }

    /// <summary>The "Available subtitles for &lt;id&gt;:" (manual split) only — NOT the
    /// "Available automatic captions" block. Real output:
    ///     Language Name    Formats
    ///     ara      Arabic   vtt, ttml, srv3, srv2, srv1, json3</summary>
    private static List<string> Parse(string text)
    {
        var langs = new List<string>();
        bool inBlock = false;
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Contains("Available subtitles for", StringComparison.Ordinal))
            { inBlock = true; continue; }
            if (!inBlock) continue;
            // The block ends at the first blank line, any bracketed log line, or the
            // automatic-captions header, so automatic caption codes never enter the list.
            if (line.Length == 0 || line.StartsWith('[') || // [info]/[debug] noise & next block
                line.StartsWith("Available automatic", StringComparison.Ordinal)) break;

            string[] f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Skips the column header row; the first field of every other row is taken as the
            // language code.
            if (f.Length == 0 || f[0] == "Language") continue;
            string code = f[0];
            // A code repeated in the output is kept once, at its first position.
            if (!langs.Contains(code)) langs.Add(code);
        }
        return langs;
    }
}
