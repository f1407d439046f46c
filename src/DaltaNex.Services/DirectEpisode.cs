using Microsoft.Win32.SafeHandles;

namespace DaltaNex.Services;

/// <summary>
/// Fetches an episode straight from the renditions its video page lists: the signed-in path,
/// without yt-dlp. Media requests carry the page's own TikTok cookies, with the page as referrer.
/// </summary>
public static class DirectEpisode
{
    /// <summary>
    /// Starts fetching the player's rendition into <paramref name="partPath"/>, moved to
    /// <paramref name="donePath"/> when whole. With <paramref name="early"/>, it answers as soon as
    /// the MP4 index and a lead past it are on disk. Null when nothing came this way (yt-dlp then
    /// takes over).
    /// </summary>
    public static async Task<PlayerFetch?> StartAsync(EpisodeFormats.Offer offer, int number, string partPath, string donePath,
        IProgress<double> progress, bool early, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(offer);
        if (EpisodeFormats.ForPlayer(offer.Renditions) is not { } pick) return null;
        long total = 0;
        // Opened before the fetch begins, so the growing file is watched from its first byte.
        SafeFileHandle? file = early ? File.OpenHandle(partPath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete) : null;
        var whole = Task.Run(async () =>
        {
            if (!await SaveAsync(offer, pick.Urls, pick.Bytes, partPath,
                    (got, all) => { Volatile.Write(ref total, all); progress?.Report(all > 0 ? (double)got / all : 0); }, ct))
                throw new InvalidOperationException("None of this episode's streams could be fetched.");
            File.Move(partPath, donePath, true);
            progress?.Report(1);
            return donePath;
        }, ct);
        try
        {
            while (file != null && !whole.IsCompleted)
            {
                await Task.WhenAny(whole, Task.Delay(60, ct));
                ct.ThrowIfCancellationRequested();
                long length = RandomAccess.GetLength(file), all = Volatile.Read(ref total);
                long end = Mp4Index.End(file, length);
                if (end == -2) break;
                if (all > 0 && end > 0 && length >= Math.Min(all, end + DownloadEngine.EarlyLead))
                {
                    var fetch = new PlayerFetch(donePath, whole, file, all);
                    file = null;
                    return fetch;
                }
            }
            await whole;
            return new PlayerFetch(donePath, whole, null, 0);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // The part is dropped so yt-dlp starts from a clean folder.
            File.Delete(partPath);
            return null;
        }
        finally { file?.Dispose(); }
    }

    /// <summary>
    /// Fetches <paramref name="pick"/> to <paramref name="finalPath"/>, reporting bytes received
    /// and expected. False when none of its addresses answered.
    /// </summary>
    public static async Task<bool> DownloadAsync(EpisodeFormats.Offer offer, EpisodeFormats.Rendition pick, string finalPath,
        Action<long, long> progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(offer);
        ArgumentNullException.ThrowIfNull(pick);
        var part = finalPath + ".part";
        if (!await SaveAsync(offer, pick.Urls, pick.Bytes, part, progress, ct)) return false;
        File.Move(part, finalPath, true);
        return true;
    }

    /// <summary>
    /// Saves the page's subtitle tracks whose language matches <paramref name="subLangsPattern"/>
    /// as <c>{stemPath}.{language}.{ext}</c>; a track that does not come is left out.
    /// </summary>
    public static async Task<IReadOnlyList<(string Lang, string Path)>> SubtitlesAsync(EpisodeFormats.Offer offer,
        string subLangsPattern, string stemPath, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(offer);
        var saved = new List<(string Lang, string Path)>();
        foreach (var track in EpisodeFormats.SubtitlesFor(offer.SubtitleTracks, subLangsPattern))
        {
            var path = $"{stemPath}.{track.Language}.{track.Ext}";
            if (await SaveAsync(offer, [track.Url], 0, path, null, ct)) saved.Add((track.Language, path));
        }
        return saved;
    }

    // The first address that answers is written to path, unbuffered so a reader sees each chunk
    // at once. The size is the reply's length, else the page's.
    private static async Task<bool> SaveAsync(EpisodeFormats.Offer offer, IReadOnlyList<string> urls, long bytes, string path,
        Action<long, long>? progress, CancellationToken ct)
    {
        foreach (var url in urls)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (offer.PageUrl.Length > 0) request.Headers.Referrer = new Uri(offer.PageUrl);
            if (offer.PageCookies.Count > 0)
                request.Headers.TryAddWithoutValidation("Cookie", string.Join("; ", offer.PageCookies.Select(c => c.Key + "=" + c.Value)));
            HttpResponseMessage reply;
            try { reply = await Resolver.Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct); }
            catch (HttpRequestException) { continue; }
            using (reply)
            {
                if (!reply.IsSuccessStatusCode) continue;
                var total = reply.Content.Headers.ContentLength ?? bytes;
                await using var source = await reply.Content.ReadAsStreamAsync(ct);
                await using var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete, 0);
                progress?.Invoke(0, total);
                var buffer = new byte[1 << 16];
                long got = 0;
                for (int n; (n = await source.ReadAsync(buffer, ct)) > 0;)
                {
                    await target.WriteAsync(buffer.AsMemory(0, n), ct);
                    progress?.Invoke(got += n, total);
                }
                return true;
            }
        }
        return false;
    }
}
