using System.IO;
using System.Text.Json;

namespace DaltaNex.Services;

/// <summary>
/// The record written beside a merged film, <c>_merged.json</c>: which file it is and which episode
/// numbers went into it, so the episodes can go once the film holds them.
/// </summary>
public static class MergedRecord
{
    private const string FileName = "_merged.json";

    private sealed record Saved(string File, int[] Episodes);

    /// <summary>Notes that <paramref name="mergedPath"/> holds <paramref name="episodes"/>.</summary>
    public static void Write(string mergedPath, IReadOnlyCollection<int> episodes)
    {
        ArgumentNullException.ThrowIfNull(mergedPath);
        ArgumentNullException.ThrowIfNull(episodes);
        var folder = Path.GetDirectoryName(mergedPath) ?? "";
        try
        {
            File.WriteAllText(Path.Combine(folder, FileName),
                JsonSerializer.Serialize(new Saved(Path.GetFileName(mergedPath), [.. episodes.Order()])));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The merged film of <paramref name="folder"/> and its episodes; null when there is no record or no film.</summary>
    public static (string Path, IReadOnlyList<int> Episodes)? Read(string folder)
    {
        ArgumentNullException.ThrowIfNull(folder);
        try
        {
            var record = Path.Combine(folder, FileName);
            if (!File.Exists(record)
                || JsonSerializer.Deserialize<Saved>(File.ReadAllText(record)) is not { File.Length: > 0 } saved)
                return null;
            var path = Path.Combine(folder, Path.GetFileName(saved.File));
            return File.Exists(path) ? (path, saved.Episodes ?? []) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>The episode numbers <paramref name="folder"/>'s merged film holds; empty without one.</summary>
    public static IReadOnlySet<int> EpisodesIn(string folder) => new HashSet<int>(Read(folder)?.Episodes ?? []);
}
