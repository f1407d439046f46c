using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace DaltaNex.Presentation.Support;

/// <summary>One titled part of a generated bug report, with its key and value lines.</summary>
public sealed record BugReportSection(string Heading, IReadOnlyList<KeyValuePair<string, string?>> Lines);

/// <summary>The summary that goes in the message, and the full text of the report file.</summary>
public sealed record BugReportText(string Summary, string Full);

/// <summary>What to tell the user after saving the report, copying it and opening the chat.</summary>
public sealed record BugReportOutcome(string Text, bool IsProblem, bool OffersChat = false);

/// <summary>Rewrites a diagnostics section as shareable text, and decides what the file carries.</summary>
/// <remarks>
/// Licence keys keep only their last four characters. The user's profile folder, link queries,
/// bearer tokens, named secrets and long hex strings are replaced before anything is shared.
/// </remarks>
public static partial class BugReport
{
    /// <summary>The longest the message may be. The file carries the rest.</summary>
    public const int SummaryLimit = 3800;

    /// <summary>How many problem lines the file carries, the newest.</summary>
    public const int ProblemsInFile = 40;

    /// <summary>How many problem lines the message carries, before it drops back to three, then none.</summary>
    public const int ProblemsInSummary = 6;

    /// <summary>The report's first line.</summary>
    public const string Title = "DaltaNex bug report";

    /// <summary>The summary for the message and the full text for the file, both redacted.</summary>
    public static BugReportText Build(
        DateTimeOffset at,
        IReadOnlyList<BugReportSection> sections,
        IReadOnlyList<string> log,
        string? crash,
        string? userProfile)
    {
        ArgumentNullException.ThrowIfNull(sections);
        ArgumentNullException.ThrowIfNull(log);
        var stamp = at.ToString("yyyy-MM-dd HH:mm 'UTC'zzz", CultureInfo.InvariantCulture);
        var header = $"{Title}{Environment.NewLine}Made: {stamp}{Environment.NewLine}";
        // Renders every section first and redacts the joined text, so a secret that runs across a
        // key and its value is still matched.
        var rendered = Redact(string.Concat(sections.Select(Section)), userProfile);
        var redacted = log.Select(line => Redact(line, userProfile)).ToList();
        // Problems are picked from lines that are already redacted, so the file and the message
        // never show a raw problem line.
        var problems = redacted.Where(IsProblem).ToList();

        var file = new StringBuilder(header);
        file.Append(rendered);
        file.Append(Block($"Recent warnings and errors ({Math.Min(problems.Count, ProblemsInFile)})", problems.TakeLast(ProblemsInFile)));
        if (!string.IsNullOrWhiteSpace(crash))
        {
            // Splitting on '\n' and trimming '\r' from each line handles both LF and CRLF crash
            // text.
            file.Append(Block("Last crash", crash.Trim().Split('\n').Select(line => Redact(line.TrimEnd('\r'), userProfile))));
        }
        file.Append(Block($"App log (the last {redacted.Count} lines)", redacted));

        // How many signal lines the message carries, from the most to none, one block at a time,
        // until the whole thing fits. The state stays; the rest is in the file.
        var filesNote = $"{Environment.NewLine}The full report, with the app log, is in the attached file.{Environment.NewLine}";
        // Starting value only: the loop below always reassigns it, since the list of counts it
        // walks is never empty.
        var summary = header + rendered;
        // Tries six problem lines, then three, then none, and stops at the first summary within
        // SummaryLimit. If even none fails, the summary still holds the zero-line version.
        foreach (var keep in new[] { ProblemsInSummary, 3, 0 })
        {
            // With no problems at all every pass gives an empty block, so all three passes build
            // the same summary.
            var signal = keep > 0 && problems.Count > 0
                ? Block($"Recent warnings and errors (the last {Math.Min(keep, problems.Count)})", problems.TakeLast(keep).Select(line => Clip(line, 220)))
                : "";
            summary = header + rendered + signal + filesNote;
            if (summary.Length <= SummaryLimit)
            {
                break;
            }
        }
        if (summary.Length > SummaryLimit)
        {
            // Cuts the overlong text so that the cut part, the ellipsis, a newline and the note
            // come to about SummaryLimit. The 2 allows for the ellipsis and one of the newline's
            // characters; with a two-character newline the result can run one over.
            summary = summary[..(SummaryLimit - filesNote.Length - 2)] + "…" + Environment.NewLine + filesNote;
        }
        // Redacts again because the header, the headings and the note were never redacted, and
        // because clipping or the cut above can leave a fragment of a secret that only a match on
        // the whole text catches.
        return new BugReportText(Redact(summary, userProfile), Redact(file.ToString(), userProfile));
    }

    /// <summary>What to say about what happened with the saved file and the text.</summary>
    public static BugReportOutcome Outcome(bool saved, bool copied, bool chatOpened)
    {
        if (!saved)
        {
            // Without a saved file, the chat is offered again only when the copy worked and the
            // chat failed to open.
            return copied
                ? chatOpened
                    ? new("Couldn't save the bug report. Paste the copied summary into Telegram", true, false)
                    : new("Bug report copied, but Telegram didn't open", true, true)
                : new("Couldn't make the bug report. Try again.", true, false);
        }
        return copied
            ? chatOpened
                ? new("Bug report saved and copied. Drag the file into Telegram, or paste", false)
                : new("Bug report saved and copied, but Telegram didn't open", true, true)
            : chatOpened
                ? new("Bug report saved. Drag the file into Telegram", false)
                : new("Bug report saved, but Telegram didn't open", true, true);
    }

    /// <summary>
    /// Hides licence keys but their last four characters, the user's profile folder, link queries,
    /// bearer tokens, named secrets and long hex strings.
    /// </summary>
    public static string Redact(string text, string? userProfile)
    {
        ArgumentNullException.ThrowIfNull(text);
        var result = LicenceKey().Replace(text, match =>
        {
            var value = match.Value;
            // Keeps the last four characters. The regex ends the key on a five-character group, so
            // the key is always long enough to slice.
            return "TSD-•••••-•••••-" + value[^4..];
        });
        // Profiles of three characters or fewer are skipped, since one that short, like a drive
        // root, would match across most paths.
        if (!string.IsNullOrWhiteSpace(userProfile) && userProfile.Length > 3)
        {
            // Trailing separators are trimmed so the path still matches where it comes without
            // one. The second Replace catches the same path written with forward slashes.
            var profile = userProfile.TrimEnd('\\', '/');
            result = result
                .Replace(profile, @"%USERPROFILE%", StringComparison.OrdinalIgnoreCase)
                .Replace(profile.Replace('\\', '/'), "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        }
        // Catches other users' folders and paths whose case or separators differ, but leaves
        // Public and Default in place.
        result = UserFolder().Replace(result, "%USERPROFILE%");
        // The whole query goes before LinkSecret runs, so LinkSecret only catches '?' or '&'
        // parameters in text that is not a full http(s) link.
        result = LinkQuery().Replace(result, match => match.Groups["url"].Value + "?<redacted>");
        result = Bearer().Replace(result, "Bearer <redacted>");
        result = NamedSecret().Replace(result, match => match.Groups["name"].Value + match.Groups["sep"].Value + "<redacted>");
        result = LinkSecret().Replace(result, match => match.Groups["name"].Value + "<redacted>");
        return LongHex().Replace(result, "<hex>");
    }

    /// <summary>
    /// The spaces on both sides keep words like WARNING or ERRORS from counting as problems.
    /// </summary>
    private static bool IsProblem(string line) => line.Contains(" WARN ", StringComparison.Ordinal)
        || line.Contains(" ERROR ", StringComparison.Ordinal);

    private static string Section(BugReportSection section)
    {
        var text = new StringBuilder(Environment.NewLine).Append(section.Heading).Append(Environment.NewLine);
        foreach (var (key, value) in section.Lines)
        {
            text.Append("  ").Append(key).Append(": ").Append(value).Append(Environment.NewLine);
        }

        return text.ToString();
    }

    private static string Block(string heading, IEnumerable<string> lines)
    {
        var text = new StringBuilder(Environment.NewLine).Append(heading).Append(Environment.NewLine);
        foreach (var line in lines)
        {
            text.Append("  ").Append(line).Append(Environment.NewLine);
        }

        return text.ToString();
    }

    /// <summary>
    /// Gives at most max characters in all: with max 220, a 300-character line becomes 219
    /// characters and "…".
    /// </summary>
    private static string Clip(string line, int max) => line.Length > max ? line[..(max - 1)] + "…" : line;

    [GeneratedRegex(@"\bTSD(?:-[A-Z0-9]{5}){5}\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LicenceKey();

    [GeneratedRegex(@"\b[A-Za-z]:[\\/]Users[\\/](?!Public\b|Default\b)[^\\/\r\n""'<>|:*?]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UserFolder();

    // A name that is, or ends in, a secret word, and what it was set to, up to the value's end.
    [GeneratedRegex(@"(?<name>\b[A-Za-z_]*(?:token|secret|password|passwd|api[_-]?key)[A-Za-z_]*\b|\b(?:authorization|cookie)\b)(?<sep>""?\s*[:=]\s*""?)[^\s""',;&]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex NamedSecret();

    [GeneratedRegex(@"(?<url>\bhttps?://[^\s?#""'<>]+)\?[^\s""'<>]*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LinkQuery();

    [GeneratedRegex(@"(?<name>[?&](?:sig|signature|token|key|k|session_id|policy|auth_key|expires|x-signature|x-expires|x-amz-[a-z-]+)=)[^&\s""']+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LinkSecret();

    [GeneratedRegex(@"\bBearer\s+[A-Za-z0-9._\-~+/=]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Bearer();

    /// <summary>
    /// A 32-or-more hex run right after "d1:" is kept. Word boundaries stop it matching inside
    /// longer words.
    /// </summary>
    [GeneratedRegex(@"(?<!d1:)\b[0-9a-fA-F]{32,}\b", RegexOptions.CultureInvariant)]
    private static partial Regex LongHex();
}
