namespace DaltaNex.Presentation.Player;

/// <summary>One downloaded subtitle file for the player.</summary>
public sealed record PlayerSubtitle(string Lang, string Path);
