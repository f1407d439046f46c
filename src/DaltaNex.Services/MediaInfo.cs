namespace DaltaNex.Services;

/// <summary>What ffprobe tells of a file; <see cref="Duration"/> is in seconds.</summary>
public sealed record MediaInfo(int Width, int Height, string VideoCodec, double Duration, bool HasAudio)
{
    /// <summary>Codec and frame size: files of one shape join without re-encoding.</summary>
    public (string Codec, int Width, int Height) Shape => (VideoCodec, Width, Height);
}
