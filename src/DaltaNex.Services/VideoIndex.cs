using System.IO;
using System.Text.Json;

namespace DaltaNex.Services;

/// <summary>
/// A videos folder's own record, <c>_videos.json</c>: the number each of a creator's videos has and
/// the file name each video claimed, so a profile downloaded again keeps its numbers and names.
/// </summary>
public static class VideoIndex
{
    private const string FileName = "_videos.json";
    private static readonly Lock Gate = new();

    private sealed class Saved
    {
        public Dictionary<string, int> Numbers { get; set; } = new();
        public Dictionary<string, string> Files { get; set; } = new();
    }

    /// <summary>
    /// The number of every post: those numbered before keep theirs, new ones follow the highest
    /// number, oldest first.
    /// </summary>
    public static Dictionary<string, int> Number(string folder, IEnumerable<(string Id, long Create)> posts)
    {
        ArgumentNullException.ThrowIfNull(posts);
        lock (Gate)
        {
            var index = Load(folder);
            int next = index.Numbers.Count == 0 ? 1 : index.Numbers.Values.Max() + 1;
            var list = posts.ToList();
            foreach (var (id, _) in list.Where(p => !index.Numbers.ContainsKey(p.Id))
                         .OrderBy(p => p.Create).ThenBy(p => p.Id, StringComparer.Ordinal))
                index.Numbers.TryAdd(id, next++);
            Store(folder, index);
            var result = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var (id, _) in list) result[id] = index.Numbers[id];
            return result;
        }
    }

    /// <summary>
    /// The file name video <paramref name="id"/> owns in <paramref name="dir"/>: the one it claimed
    /// before, else <c>{prefix}{title}.mp4</c>, tagged with the id's end when another video holds that.
    /// </summary>
    public static string Claim(string dir, string id, int number, string title)
    {
        ArgumentNullException.ThrowIfNull(id);
        lock (Gate)
        {
            var index = Load(dir);
            if (index.Files.TryGetValue(id, out var claimed)) return claimed;
            var name = VideoNames.Prefix(number) + title + ".mp4";
            if (index.Files.Values.Contains(name, StringComparer.OrdinalIgnoreCase))
                name = VideoNames.Prefix(number) + title + " [" + (id.Length > 6 ? id[^6..] : id) + "].mp4";
            index.Files[id] = name;
            Store(dir, index);
            return name;
        }
    }

    private static Saved Load(string dir)
    {
        try
        {
            var path = Path.Combine(dir, FileName);
            if (File.Exists(path)) return JsonSerializer.Deserialize<Saved>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        return new();
    }

    private static void Store(string dir, Saved index)
    {
        try
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, FileName), JsonSerializer.Serialize(index));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
