namespace DaltaNex.Presentation.Drama;

/// One entry in the player's quality picker, with the rung it corresponds to carried along.
///
/// A value rather than a picker of raw server strings so the page layer doesn't have to
/// reach into a shared library for another one-liner of formatting.
public sealed record QualityRung(string Id, string Codec, bool IsAvailable, bool IsSelected);

/// One subtitle language in the subtitle menu. A value rather than a picker of raw
/// server codes for the same reason as <see cref="QualityRung"/>, and because the
/// label is the part a person reads.
public sealed record SubtitleChoice(string? Language, bool IsSelected)
{
    /// A missing language means subtitles are off.
    public string Label => Language is null ? "Off" : LanguageNames.Of(Language);
}
