namespace DaltaNex.Presentation.Account;

/// <summary>
/// Who TikTok says we are. A name and a handle, which is all the app ever uses of it,
/// and an avatar when TikTok lends one. Never an email.
///
/// The name is whatever TikTok calls the account, which is rarely what someone would
/// call themselves. The handle is the identity and is always there, so it is used when
/// the name is not.
/// </summary>
/// <param name="Name">TikTok's name for the account. Not ours to use as a heading.</param>
/// <param name="Handle">The @handle. Always present, so it is the identity.</param>
/// <param name="AvatarUrl">TikTok's own avatar picture, when it was lent. Display-only.</param>
public sealed record TikTokUser(string Name, string Handle, string? AvatarUrl = null)
{
    /// <summary>The name when there is one, and the handle otherwise.</summary>
    public string DisplayName => Name.Length > 0 ? Name : Handle.Length > 0 ? "@" + Handle : "TikTok account";

    /// <summary>The handle as shown, with the sigil.</summary>
    public string HandleText => Handle.Length > 0 ? "@" + Handle : "";

    /// <summary>
    /// Up to two uppercase letters for the avatar circle.
    ///
    /// From the name when TikTok has one, otherwise from the handle's first letter. An
    /// avatar picture, when there is one, replaces this in the view; the letters are
    /// the fallback, not the common case.
    /// </summary>
    public string Initials
    {
        get
        {
            // Split trims and drops empty pieces, so "  ana   maria lopez " gives three words and
            // "AM". Only the first two words count.
            string[] words = Name.Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            // With no name, the handle is used: "zed" gives "Z". With both empty, the result is
            // "", and Handle[..1] is only reached when the handle is non-empty.
            string letters = words.Length switch
            {
                0 => Handle.Length > 0 ? Handle[..1] : "",
                1 => words[0][..1],
                _ => words[0][..1] + words[1][..1],
            };

            return letters.ToUpperInvariant();
        }
    }
}
