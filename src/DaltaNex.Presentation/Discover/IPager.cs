namespace DaltaNex.Presentation.Discover;

/// <summary>
/// A shelf the discover feed can walk.
///
/// The concrete implementation lives in the host (<c>DaltaNex.App</c>) and calls the shelf
/// parsers that already exist; nothing here knows what a page of shelf JSON looks like, it
/// only knows the page comes back.
/// </summary>
public interface IPager
{
    /// <summary>Asks for the first page, forgetting any previous one.</summary>
    Task<PageResult> FirstAsync(CancellationToken cancellationToken);

    /// <summary>Asks for the next page, continuing from where the last one stopped.</summary>
    Task<PageResult> NextAsync(CancellationToken cancellationToken);
}
