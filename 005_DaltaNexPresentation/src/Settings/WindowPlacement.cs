using System.Text.Json.Serialization;

namespace DaltaNex.Presentation.Settings;

/// <summary>
/// Where the window sat on screen.
/// </summary>
public sealed record WindowPlacement(int Left, int Top, int Right, int Bottom, bool Maximized)
{
    /// <summary>
    /// Derived from the edges, so it is left out of the saved JSON.
    /// </summary>
    [JsonIgnore] public int Width => Right - Left;
    [JsonIgnore] public int Height => Bottom - Top;
}
