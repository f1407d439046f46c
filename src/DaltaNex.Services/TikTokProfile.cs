namespace DaltaNex.Services;

/// <summary>The signed-in TikTok user, as captured from the page and kept in <c>profile.json</c>.</summary>
public sealed record TikTokProfile(string Id, string Handle, string Name, string AvatarUrl);
