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
    /// The host of <paramref name="url"/> when it is TikTok's own (tiktok.com and its subdomains);
    /// null otherwise. The settable base is not TikTok's: the licence's clock trusts only these.
    /// </summary>
    public static string? Check(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);
        return url.Host == "tiktok.com" || url.Host.EndsWith(".tiktok.com", StringComparison.Ordinal) ? url.Host : null;
    }

    /// <summary>Whether <paramref name="url"/> is on TikTok: TikTok's own hosts, or the base's host and port.</summary>
    public static bool IsTikTok(Uri url) => Check(url) is not null || url.Authority == new Uri(Base).Authority;
}
