namespace DaltaNex.Presentation.Drama;

/// <summary>The display name of a subtitle's language tag (a language code, occasionally with a region: <c>en</c>,
/// <c>zh-Hant</c>), from a table of known codes, falling back to the tag itself.</summary>
public static class LanguageNames
{
    /// <summary>English names per language code. Dialect and script variants fall back to the language (so <c>es-MX</c>
    /// reads as Spanish, <c>zh-Hant</c> as Chinese).</summary>
    private static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["en"] = "English",
        ["eng"] = "English",
        ["es"] = "Spanish",
        ["spa"] = "Spanish",
        ["pt"] = "Portuguese",
        ["por"] = "Portuguese",
        ["id"] = "Indonesian",
        ["ind"] = "Indonesian",
        ["fil"] = "Filipino",
        ["tl"] = "Filipino",
        ["tgl"] = "Filipino",
        ["th"] = "Thai",
        ["tha"] = "Thai",
        ["vi"] = "Vietnamese",
        ["vie"] = "Vietnamese",
        ["ms"] = "Malay",
        ["msa"] = "Malay",
        ["may"] = "Malay",
        ["ko"] = "Korean",
        ["kor"] = "Korean",
        ["ja"] = "Japanese",
        ["jpn"] = "Japanese",
        ["zh"] = "Chinese",
        ["zho"] = "Chinese",
        ["chi"] = "Chinese",
        ["ar"] = "Arabic",
        ["ara"] = "Arabic",
        ["fr"] = "French",
        ["fra"] = "French",
        ["fre"] = "French",
        ["de"] = "German",
        ["deu"] = "German",
        ["ger"] = "German",
        ["it"] = "Italian",
        ["ita"] = "Italian",
        ["ru"] = "Russian",
        ["rus"] = "Russian",
        ["tr"] = "Turkish",
        ["tur"] = "Turkish",
        ["hi"] = "Hindi",
        ["hin"] = "Hindi",
    };

    /// <summary>The display name for a language tag, or the tag itself when it isn't one we know.</summary>
    public static string Of(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        // Only the part before the first hyphen or underscore is looked up, so "es-MX" and "pt_BR"
        // map by their base code and the region is dropped.
        string primary = code.Split(['-', '_'])[0].Trim();
        // An unknown code returns the whole tag unchanged, region included, not just its first
        // part.
        return Names.TryGetValue(primary, out string? name) ? name : code;
    }
}
