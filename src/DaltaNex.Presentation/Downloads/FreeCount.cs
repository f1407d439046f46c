namespace DaltaNex.Presentation.Downloads;

/// <summary>
/// How many of today's free dramas a download is using. Null means it isn't one of
/// those, so nothing is said.
/// </summary>
public sealed record FreeCount(int Used, int Limit);
