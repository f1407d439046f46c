namespace DaltaNex.Presentation.Player;

/// <summary>Playback's settings — what the player remembers between visits and between episodes.</summary>
/// <param name="Volume">0-100.</param>
/// <param name="Muted">Off by default.</param>
/// <param name="Rate">Playback speed: 1 normal, slower below, faster above.</param>
/// <param name="Subtitles">The chosen subtitle track's language code; empty for none.</param>
public sealed record PlayerPrefs(int Volume = 100, bool Muted = false, double Rate = 1.0, string Subtitles = "");
