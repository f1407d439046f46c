using System.ComponentModel;
using System.Runtime.CompilerServices;
using DaltaNex.Services;

namespace DaltaNex.Models;

/// <summary>
/// One unit of work in the engine's queue: a drama episode, a single TikTok video, or a library task
/// (merge or convert). Live fields raise <see cref="PropertyChanged"/>, on the UI thread once attached.
/// </summary>
public sealed class DownloadJob : INotifyPropertyChanged
{
    private IUiThread? _ui;
    private string _codec = "auto";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Cancels the running work; a field so the engine can swap it with Interlocked.</summary>
    public CancellationTokenSource? Cts;

    public JobKind Kind { get; init; }
    public bool FromProfile { get; init; }
    public string DramaId { get; init; } = "";
    public string DramaName { get; init; } = "";
    public int Number { get; init; }
    public string EpisodeId { get; init; } = "";
    public string Desc { get; init; } = "";
    public string Author { get; init; } = "";
    public string Quality { get; init; } = "best";
    public string Codec { get => _codec; init => _codec = value; }
    public string SubLangs { get; init; } = "";
    public string? CoverUrl { get; init; }
    public int DramaNumVideos { get; init; }
    public long DramaNumWatched { get; init; }
    public string DramaLanguage { get; init; } = "";
    public long DramaCreateTime { get; init; }

    public DownloadStatus Status { get; set => Set(ref field, value); }
    public string StatusText { get; set => Set(ref field, value); } = "Queued";
    /// <summary>Progress on a 0-100 scale.</summary>
    public double Progress { get; set => Set(ref field, value); }
    public string Speed { get; set => Set(ref field, value); } = "";
    public string Eta { get; set => Set(ref field, value); } = "";
    /// <summary>The tier the file really came in, such as "720p"; empty until known.</summary>
    public string ActualQuality { get; set { Set(ref field, value); Raise(nameof(QualityNote)); } } = "";
    public string? VideoFile { get; set => Set(ref field, value); }
    public string? OutputPath { get; set => Set(ref field, value); }
    public bool BlockedByLicence { get; set => Set(ref field, value); }

    /// <summary>What to tell about the quality got when it is not the one asked for; empty otherwise.</summary>
    public string QualityNote =>
        ActualQuality.Length == 0 || ActualQuality == Quality ? ""
        : Quality == "best" ? ActualQuality
        : $"{ActualQuality} ({Quality} not offered)";

    public bool IsDownload => Kind is JobKind.Episode or JobKind.Video;
    public bool CanRetry => Status is DownloadStatus.Error or DownloadStatus.Canceled;
    public bool CanCancel => Status is DownloadStatus.Queued or DownloadStatus.Downloading
        or DownloadStatus.Merging or DownloadStatus.Paused;

    /// <summary>From now on, changes are raised on <paramref name="ui"/>'s thread.</summary>
    public void AttachUi(IUiThread ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        _ui = ui;
    }

    /// <summary>Puts back the codec a restored job was saved with.</summary>
    public void RestoreCodec(string codec) => _codec = codec;

    /// <summary>A TikTok numeric id (drama, episode, video or user): 6 to 25 ASCII digits.</summary>
    public static bool IsValidId(string? id) => id is { Length: >= 6 and <= 25 } && id.All(char.IsAsciiDigit);

    /// <summary>The quality tier of a frame size, named by its short side: "1080p", "720p", "540p"…</summary>
    public static string TierFor(int width, int height)
    {
        int side = Math.Min(width, height);
        foreach (int tier in (int[])[2160, 1440, 1080, 720, 540, 480, 360, 240])
            if (side >= tier * 9 / 10) return $"{tier}p";
        return $"{side}p";
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Raise(name);
    }

    private void Raise(string name)
    {
        if (PropertyChanged is not { } handler) return;
        if (_ui is null || _ui.HasThreadAccess) handler(this, new PropertyChangedEventArgs(name));
        else _ui.Post(() => handler(this, new PropertyChangedEventArgs(name)));
    }
}
