using System.Text.RegularExpressions;

namespace DaltaNex.Presentation.Discover;

/// <summary>Tells pasted links and ids apart from search words.</summary>
public static partial class LinkText
{
    /// <summary>True when every word of the text is a link, a creator handle or a long numeric id.</summary>
    public static bool LooksLikeLink(string text) =>
        text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries) is { Length: > 0 } words && words.All(Link().IsMatch);

    [GeneratedRegex(@"^(https?://\S+|\S+\.\S+/\S*|@[\w.]+|\d{10,})$", RegexOptions.IgnoreCase)]
    private static partial Regex Link();
}
