namespace DaltaNex.Presentation.Shell;

/// <summary>
/// The one app-wide status banner. `RevealAfter` keeps slow results from flickering;
/// `HideAfter` lets transient success messages retire on their own (zero = no auto-hide).
/// </summary>
public sealed record StatusBanner(
    BannerKind Kind,
    string Text,
    string? ActionLabel = null,
    TimeSpan RevealAfter = default,
    TimeSpan HideAfter = default)
{
    /// <summary>
    /// Shared instance with Kind None and empty text, used as the cleared state.
    /// </summary>
    public static StatusBanner None { get; } = new(BannerKind.None, string.Empty);
}
