namespace DaltaNex.Presentation.Catalog;

/// <summary>
/// How a drama link was found, and so what a failure to read it is worth saying about.
///
/// A share link is the only kind that can rot under the user: tiktokvm's short hosts
/// stop resolving, or the building code that names the head drama moves. A DramaId or
/// a creator profile is read straight off what the box gave the app, so when that read
/// fails the app has a bug rather than a dead link, and telling the user so is noise.
/// </summary>
public enum LinkSource
{
    /// <summary>A links the user pasted: a full share link or a bare vid. Can rot.</summary>
    ShareLink,

    /// <summary>The Creator column on a shelf card. Always readable when the panel is local.</summary>
    CreatorProfile,

    /// <summary>A shelf or card id. Looking one up is a lookup, not a fetch.</summary>
    DramaId,
}
