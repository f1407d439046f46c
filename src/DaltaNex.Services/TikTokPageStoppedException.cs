namespace DaltaNex.Services;

/// <summary>
/// TikTok ended a listing somewhere that wasn't its own end.
///
/// <para>Not <see cref="InvalidOperationException"/> on purpose: a caller that decides placement and
/// cleanup from the episodes it was handed must be able to tell <i>"a page never came"</i> apart from
/// <i>"this is every episode there is"</i>.</para>
/// </summary>
public sealed class TikTokPageStoppedException : Exception
{
    /// <summary>
    /// Carries only a message; callers tell it apart by type.
    /// </summary>
    public TikTokPageStoppedException(string message) : base(message) { }
}
