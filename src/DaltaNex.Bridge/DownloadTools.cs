using DaltaNex.Services;

namespace DaltaNex.Bridge;

/// <summary>
/// yt-dlp and ffmpeg, fetched by <see cref="ToolBootstrapper"/> when <see cref="ToolLocator"/>
/// finds them missing. Callers arriving while a fetch runs share it.
/// </summary>
public sealed class DownloadTools
{
    private readonly Action<string>? _log;
    private readonly Lock _gate = new();
    private Task<bool>? _fetch;

    public DownloadTools(Action<string>? log = null) => _log = log;

    /// <summary>True when both tools are ready, fetching the missing ones first; false when that failed.</summary>
    public Task<bool> EnsureAsync()
    {
        if (ToolLocator.Ready) return Task.FromResult(true);
        lock (_gate)
        {
            if (_fetch is null || _fetch.IsCompleted) _fetch = FetchAsync();
            return _fetch;
        }
    }

    private async Task<bool> FetchAsync()
    {
        try
        {
            await ToolBootstrapper.EnsureAsync(new Progress<string>(line => _log?.Invoke("Tools: " + line)));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _log?.Invoke($"Tools: the fetch failed ({e.GetType().Name}): {e.Message}");
        }
        return ToolLocator.Ready;
    }
}
