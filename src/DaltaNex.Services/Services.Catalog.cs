/*
 * Declares catalog shelves and the page contract for TikTok access: raw fetches, drama API calls
 * that can be anonymous, video URL resolution and drama id lookup, profile scans with progress
 * logging, profile capture, reload and sign-out.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using DaltaNex.Models;

namespace DaltaNex.Services;

public enum CatalogShelf
{
    /// <summary>
    /// Values are explicit and out of declaration order, so numeric casts rely on them.
    /// </summary>
    All = 10,
    Trending = 7,
    NewReleases = 8,
    Latest = 9,
}

public interface ITikTokPage
{
    public const string AutoStoreRegion = "auto";

    Task<string> FetchAsync(string url, CancellationToken ct = default);

    Task<string> DramaApiAsync(string path, IReadOnlyDictionary<string, string> query, CancellationToken ct = default, bool anonymous = false);

    Task<(string CanonicalUrl, string? RedirectedFrom)> NavResolveVideoAsync(string url, CancellationToken ct = default);

    Task<string?> VideoToDramaIdAsync(string videoId, string fullUrl, CancellationToken ct = default);

    Task<ProfileScan> ScanProfileAsync(string handle, IProgress<string>? log = null, CancellationToken ct = default);

    Task<TikTokProfile?> CaptureProfileAsync(CancellationToken ct = default);

    Task ReloadAsync();

    Task SignOutAndShutdownAsync();

    void EndSignOut();
}
