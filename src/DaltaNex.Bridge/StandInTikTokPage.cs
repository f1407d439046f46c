using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DaltaNex.Models;
using DaltaNex.Services;

namespace DaltaNex.Bridge;

/// <summary>
/// Answers for the ITikTokPage methods the bridge has no browser to
/// back: empty results, and nothing done.
/// </summary>
public sealed class StandInTikTokPage : ITikTokPage {
    /// <summary>
    /// Empty text rather than null, so callers that parse the page see nothing rather than a
    /// failure.
    /// </summary>
    public Task<string> FetchAsync(string url, CancellationToken ct = default)
        => Task.FromResult(string.Empty);

    /// <summary>
    /// Returns an empty string, not null, though the signature allows null.
    /// </summary>
    public Task<string?> DramaApiAsync(string path, IReadOnlyDictionary<string, string> query,
        CancellationToken ct = default, bool anonymous = false) => Task.FromResult<string?>(string.Empty);

    /// <summary>
    /// The URL comes back unchanged, with no redirect it came from.
    /// </summary>
    public Task<(string CanonicalUrl, string? RedirectedFrom)> NavResolveVideoAsync(string url,
        CancellationToken ct = default) => Task.FromResult<(string, string?)>((url, null));

    public Task<string?> VideoToDramaIdAsync(string videoId, string fullUrl,
        CancellationToken ct = default) => Task.FromResult<string?>(null);

    public Task<ProfileScan> ScanProfileAsync(string handle, IProgress<string>? log = null,
        CancellationToken ct = default) => Task.FromResult(ProfileScan.Empty);

    public Task<TikTokProfile?> CaptureProfileAsync(CancellationToken ct = default)
        => Task.FromResult<TikTokProfile?>(null);

    /// <summary>
    /// The sign-out and reload calls finish at once and change nothing.
    /// </summary>
    public Task ReloadAsync() => Task.CompletedTask;

    public Task SignOutAndShutdownAsync() => Task.CompletedTask;

    public void EndSignOut() { }
}
