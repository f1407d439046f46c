using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace DaltaNex.Bridge;

/// <summary>
/// Covers kept on disk: each URL is fetched once into <see cref="Folder"/>, under a name made from
/// the URL, and its path handed back from then on. Callers asking while a fetch runs share it.
/// </summary>
public sealed class CoverCache
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly ConcurrentDictionary<string, Lazy<Task<string>>> _fetching = new(StringComparer.Ordinal);

    public CoverCache(string folder)
    {
        ArgumentNullException.ThrowIfNull(folder);
        Folder = folder;
    }

    /// <summary>The folder the covers are kept in.</summary>
    public string Folder { get; }

    /// <summary>The local file holding the picture at <paramref name="url"/>, fetched if it isn't there yet.</summary>
    public Task<string> GetAsync(string url, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(url);
        var path = Path.Combine(Folder, NameOf(url));
        if (File.Exists(path)) return Task.FromResult(path);
        // The fetch is shared, so one caller cancelling only drops its own wait.
        return _fetching.GetOrAdd(path, key => new(() => FetchAsync(url, key))).Value.WaitAsync(cancellationToken);
    }

    private async Task<string> FetchAsync(string url, string path)
    {
        try
        {
            var bytes = await Http.GetByteArrayAsync(url);
            Directory.CreateDirectory(Folder);
            // Written aside and moved in, so a half-written file is never taken for a cover.
            var part = path + ".part";
            await File.WriteAllBytesAsync(part, bytes);
            File.Move(part, path, overwrite: true);
            return path;
        }
        finally
        {
            _fetching.TryRemove(path, out _);
        }
    }

    // A hash of the URL, with the picture's own extension when it has a short one.
    private static string NameOf(string url)
    {
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(url)))[..32];
        var ext = Path.GetExtension(url.Split('?', '#')[0]);
        return hash + (ext.Length is > 1 and <= 5 ? ext.ToLowerInvariant() : ".jpg");
    }
}
