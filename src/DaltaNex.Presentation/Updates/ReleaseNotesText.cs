using System.Text;
using System.Text.RegularExpressions;

namespace DaltaNex.Presentation.Updates;

/// <summary>
/// A release's Markdown notes as plain text: marks stripped, bullets kept, capped in length.
/// </summary>
public static partial class ReleaseNotesText
{
    /// <summary>The longest text shown; longer notes are cut and end in an ellipsis.</summary>
    public const int MaxLength = 2000;

    /// <summary>The notes as shown text, or an empty string when there are none.</summary>
    public static string Plain(string? markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return string.Empty;
        }

        // Lines are normalised to \n first, so Windows and old Mac line endings split the same
        // way.
        string text = markdown.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        List<string> lines = [];
        foreach (string raw in text.Split('\n'))
        {
            string? line = PlainLine(raw);
            if (line != null)
            {
                lines.Add(line);
            }
        }

        // Runs of three or more line breaks collapse to one blank line, then surrounding breaks
        // and spaces are trimmed before capping.
        return Cap(BlankRun().Replace(Clean(string.Join('\n', lines)), "\n\n").Trim('\n', ' '));
    }

    /// <summary>One line without its Markdown, or <see langword="null"/> for a horizontal rule.</summary>
    private static string? PlainLine(string raw)
    {
        string line = raw.TrimEnd();
        string body = line.TrimStart();
        // Rules are matched on the trimmed body so an indented "---" is still dropped instead of
        // shown as dashes.
        if (RuleLine().IsMatch(body))
        {
            return null;
        }

        // Indent is measured before the heading and quote marks are stripped, so it reflects the
        // source's own leading spaces.
        int indent = line.Length - body.Length;
        body = HeadingMark().Replace(body, string.Empty, 1);
        body = QuoteMark().Replace(body, string.Empty, 1);

        Match bullet = BulletMark().Match(body);
        string prefix = string.Empty;
        if (bullet.Success)
        {
            // Nested bullets keep up to four levels of indent.
            prefix = new string(' ', Math.Min(indent / 2, 4) * 2) + "• ";
            body = body[bullet.Length..];
        }

        // Images go before links, since the link pattern would otherwise match an image's bracket
        // part and leave a stray "!".
        body = Image().Replace(body, string.Empty);
        body = Link().Replace(body, "$1");
        body = HtmlTag().Replace(body, string.Empty);
        body = Strong().Replace(body, "$2");
        body = Code().Replace(body, "$1");
        return (prefix + body).TrimEnd();
    }

    /// <summary>Drops control characters, keeping line breaks and turning tabs into spaces.</summary>
    private static string Clean(string text)
    {
        StringBuilder builder = new(text.Length);
        foreach (char character in text)
        {
            if (character == '\n')
            {
                builder.Append(character);
            }
            else if (character == '\t')
            {
                builder.Append(' ');
            }
            else if (!char.IsControl(character))
            {
                builder.Append(character);
            }
        }

        return builder.ToString();
    }

    /// <summary>Cuts long notes at a line break near the limit when there is one, never inside a surrogate pair.</summary>
    private static string Cap(string text)
    {
        if (text.Length <= MaxLength)
        {
            return text;
        }

        int lastBreak = text.LastIndexOf('\n', MaxLength - 1);
        // A break at index 1800 or later is used as the cut; otherwise the text is cut at 1999
        // characters, so the result with its ellipsis is at most 2000.
        int cut = lastBreak >= 1800 ? lastBreak : MaxLength - 1;
        // Cutting after a high surrogate would leave half a character before the ellipsis, so the
        // cut steps back one.
        if (char.IsHighSurrogate(text[cut - 1]))
        {
            cut--;
        }

        return text[..cut].TrimEnd() + "…";
    }

    [GeneratedRegex(@"^(?:-{3,}|\*{3,}|_{3,})$")]
    private static partial Regex RuleLine();

    [GeneratedRegex(@"^#{1,6}\s+")]
    private static partial Regex HeadingMark();

    [GeneratedRegex(@"^>\s?")]
    private static partial Regex QuoteMark();

    [GeneratedRegex(@"^[-*+]\s+")]
    private static partial Regex BulletMark();

    [GeneratedRegex(@"!\[[^\]]*\]\([^)]*\)")]
    private static partial Regex Image();

    [GeneratedRegex(@"\[([^\]]*)\]\([^)]*\)")]
    private static partial Regex Link();

    [GeneratedRegex(@"</?[A-Za-z][^<>]{0,200}>")]
    private static partial Regex HtmlTag();

    [GeneratedRegex(@"(\*\*|__)(.+?)\1")]
    private static partial Regex Strong();

    [GeneratedRegex(@"`([^`]*)`")]
    private static partial Regex Code();

    [GeneratedRegex(@"\n{3,}")]
    private static partial Regex BlankRun();
}
