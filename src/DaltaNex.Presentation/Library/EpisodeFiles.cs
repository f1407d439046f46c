namespace DaltaNex.Presentation.Library;

using System.Collections.Generic;

/// <summary>
/// The on-disk truth the play path resolves a DOWNLOADED series to — what the Android host scanned out of a
/// drama folder, handed to the pure resolvers below (they never touch a filesystem; the host gathers, this
/// decides). <paramref name="Files"/> maps an episode NUMBER to its local file path (e.g. <c>{number}.mp4</c> or
/// <c>{number}.merged.mp4</c> — the number alone keys the file, since one drama = one folder); <paramref name="Merged"/>
/// is whether the scan found a final merged <c>videoK.mp4</c>, the FALLBACK the host plays when nothing else resolved.
/// </summary>
/// <param name="Files">Episode number → absolute local file path. Missing/un-played episodes are simply absent.</param>
/// <param name="Merged">True when the host's final merged <c>videoK.mp4</c> exists on disk.</param>
public sealed record EpisodeFiles(
    IReadOnlyDictionary<int, string> Files,
    bool Merged = false)
{
    /// <summary>An empty scan — no files, no merged.</summary>
    public static EpisodeFiles None { get; } = new(new Dictionary<int, string>(), Merged: false);
}
