namespace DaltaNex.Presentation.Discover;

/// <summary>The message shown in place of an empty or failed card grid, with its one action.</summary>
public sealed record GridMessage(string Title, string Detail, string? ActionLabel = null)
{
    /// <summary>A failed feed: the catalog's words for the reader, and Log in when signing in is what helps.</summary>
    public static GridMessage Failed(string title, CardFeed feed) =>
        new(title, feed.ProblemForReader ?? feed.Problem ?? "", feed.NeedsSignIn ? "Log in" : "Retry");
}
