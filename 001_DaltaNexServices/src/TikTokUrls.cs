namespace DaltaNex.Services;

/// <summary>
/// Where TikTok's web site is: every page and API address is built on <see cref="Base"/>.
/// </summary>
public static class TikTokUrls
{
    /// <summary>
    /// The TikTok web base without a trailing slash: the environment setting TSD_TIKTOK_BASE,
    /// otherwise https://www.tiktok.com.
    /// </summary>
    public static string Base =>
        (Environment.GetEnvironmentVariable("TSD_TIKTOK_BASE") is { Length: > 0 } set ? set : "https://www.tiktok.com").TrimEnd('/');

    /// <summary>
    /// The host of <paramref name="url"/> when it is TikTok's (the base's host and port, or
    /// tiktok.com and its subdomains); null when it is not a TikTok URL.
    /// </summary>
    public static string? Check(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);
        var home = new Uri(Base);
        return (url.Host == home.Host && url.Port == home.Port)
            || url.Host == "tiktok.com" || url.Host.EndsWith(".tiktok.com", StringComparison.Ordinal) ? url.Host : null;
    }
}
