using System.Globalization;
using System.Text;

namespace DaltaNex.Bridge;

/// <summary>The words a title is searched by: lower case, accents dropped, split at anything that isn't a letter or digit.</summary>
public static class TitleWords
{
    /// <summary>The distinct words of <paramref name="text"/>, in order.</summary>
    public static IReadOnlyList<string> Of(string text)
    {
        var plain = new StringBuilder();
        foreach (var c in (text ?? "").Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            plain.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
        }
        return plain.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.Ordinal).ToList();
    }
}
