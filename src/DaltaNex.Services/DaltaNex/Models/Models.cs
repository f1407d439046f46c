/*
 * Declares job kinds and download states, plus a profile scan result holding an optional creator
 * with its dramas and videos.
 */
using System.Text.Json.Serialization;

namespace DaltaNex.Models;

public enum JobKind { Episode, Merge, Convert, Video }

public enum DownloadStatus { Queued, Downloading, Merging, Done, Error, Canceled, Paused }

public sealed record ProfileScan(
    TikTokCreator? Creator,
    IReadOnlyList<CartDrama> Dramas,
    IReadOnlyList<TikTokVideo> Videos)
{
    /// <summary>
    /// One shared result with a null creator and two empty lists.
    /// </summary>
    public static ProfileScan Empty { get; } = new(null, [], []);
}
