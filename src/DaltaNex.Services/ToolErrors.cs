using System.Text.RegularExpressions;

namespace DaltaNex.Services;

/// <summary>What a tool's own words mean, told where the words are — so the app stops turning "Unable
/// to download data: HTTP Error 429" into "the video isn't available to download" for every episode that
/// lost a coin flip.</summary>
public static partial class ToolErrors
{
    /// <summary>
    /// The order of checks matters: the first match decides the kind. A null input is treated as
    /// empty and gives Other.
    /// </summary>
    public static ToolErrorKind KindOf(string raw)
    {
        var text = raw ?? "";
        bool Has(string part) => text.Contains(part, StringComparison.OrdinalIgnoreCase);
        // The locator's own "X.exe not found" message, not one from the tool.
        if (Has(".exe not found")) return ToolErrorKind.ToolsMissing;

        // Before RateLimited: a sign-in wall can come with the same refusal text, but it's about
        // the account, not the request.
        if (Has("log in") || Has("login") || Has("sign in") || Has("registered users")) return ToolErrorKind.SignIn;
        // A 5xx is the server shedding load, not the video being gone.
        if (Has("HTTP Error 5")) return ToolErrorKind.Network;
        // Refusals are checked before NotAvailable, so a 429 reporting "unavailable" still counts
        // as rate-limited.
        if (IsRefusal(text)) return ToolErrorKind.RateLimited;

        // Checked before Disk and Network. The broad words here ("private", "removed") win over
        // any later category.
        if (Has("not available") || Has("unavailable") || Has("private") || Has("removed")
            || Has("deleted") || Has("does not exist") || Has("No video formats found") || Has("HTTP Error 404"))
            return ToolErrorKind.NotAvailable;

        if (Has("No space left") || Has("Errno 28") || Has("WinError 112") || Has("unable to write")
            || Has("Permission denied") || Has("Access is denied") || Has("WinError 5"))
            return ToolErrorKind.Disk;

        // "Unable to download" is last, so that more specific causes in the same line, such as 404
        // or 429, are classified first.
        if (Has("Unable to download") || Has("timed out") || Has("timeout") || Has("Connection")
            || Has("getaddrinfo") || Has("Name or service not known") || Has("name resolution")
            || Has("Network is unreachable") || Has("SSL") || Has("Remote end closed"))
            return ToolErrorKind.Network;

        return ToolErrorKind.Other;
    }

    /// <summary>
    /// True for throttling signals: HTTP 429, its reason phrase, or the 100004 status code in the
    /// message. Null is treated as empty.
    /// </summary>
    public static bool IsRefusal(string raw)
    {
        var text = raw ?? "";
        return text.Contains("status code 100004", StringComparison.OrdinalIgnoreCase)
            || text.Contains("HTTP Error 429", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Too Many Requests", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Strips the severity, the tool's logging prefix, links and its bug-report footer.</summary>
    public static string Clean(string raw)
    {
        var line = (raw ?? "").Trim();
        // Strips at most one severity. The loop checks "ERROR:" before "WARNING:" against the
        // already-shortened line.
        foreach (var severity in new[] { "ERROR:", "WARNING:" })
            if (line.StartsWith(severity, StringComparison.Ordinal)) line = line[severity.Length..].TrimStart();
        // For example, "[tiktok] 123: Unable to…" becomes "Unable to…". Without a colon after ']',
        // everything up to ']' is cut.
        if (line.StartsWith('['))
        {
            var close = line.IndexOf(']');
            if (close > 0)
            {
                var colon = line.IndexOf(':', close);
                line = (colon > 0 ? line[(colon + 1)..] : line[(close + 1)..]).TrimStart();
            }
        }
        var report = line.IndexOf("please report this issue", StringComparison.OrdinalIgnoreCase);
        // The footer and everything after it are dropped.
        if (report >= 0) line = line[..report];
        line = Link().Replace(line, ""); // a log line is for a reader, not a log
        line = Spaces().Replace(line, " ");
        // Removes punctuation left dangling once links and footers are gone.
        return line.Trim().TrimEnd(';', ',', ':', '…').Trim();
    }

    [GeneratedRegex(@"https?://\S*", RegexOptions.IgnoreCase)]
    private static partial Regex Link();

    [GeneratedRegex(@"\s{2,}")]
    private static partial Regex Spaces();
}
