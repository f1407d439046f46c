using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace DaltaNex.Presentation.Updates;

/// <summary>
/// Where releases are fetched from.
/// </summary>
public static partial class UpdateFeed
{
    /// <summary>The public host every release below it lives under.</summary>
    public const string Host = "downloads.vendor.example";

    /// <summary>
    /// The app's release channel on that host.
    /// </summary>
    public const string Release = "https://downloads.vendor.example/tiktok/win/";

    /// <summary>
    /// A release address: the public host over https, or this machine's own loopback on a port over
    /// http, followed by lowercase path segments, each ending in the directory separator, and
    /// carrying no query string or fragment.
    /// </summary>
    [GeneratedRegex(@"^(?:https://downloads\.vendor\.example|" +
                    @"http://(?:localhost|127\.0\.0\.1):[1-9][0-9]{1,4})/(?:[a-z0-9._-]+/)+$")]
    private static partial Regex Address();

    /// <summary>
    /// Accepts a feed address exactly — a trailing separator included — or <see langword="false"/>
    /// for anything that could escape the feed: relative references, dot segments, backslashes,
    /// percent-encoded segments, spaces, UNC prefixes, and the rest of what an arbitrary URI can carry.
    /// </summary>
    public static bool TryParse(string? text, [NotNullWhen(true)] out string? address)
    {
        address = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // The pattern already forbids most escapes; dot segments match its character class, so
        // they are refused separately.
        if (!Address().IsMatch(text) ||
            text.Contains("/./", StringComparison.Ordinal) ||
            text.Contains("/../", StringComparison.Ordinal))
        {
            return false;
        }

        address = text;
        return true;
    }

    /// <summary>
    /// Whether an address points at this machine — the loopback host over http.
    /// </summary>
    public static bool IsLocal(string address)
        => address.StartsWith("http://localhost:", StringComparison.Ordinal) ||
           address.StartsWith("http://127.0.0.1:", StringComparison.Ordinal);
}
