namespace DaltaNex.Presentation.Catalog;

/// <summary>
/// The two marks a drama card can carry about the user's own library and queue.
///
/// Kept apart from the card factory and from both consumers, so the discover feed and the
/// search page can each get one without either of them referencing the library or the
/// download queue itself.
/// </summary>
public interface ICardMarks
{
    /// <summary>True when this drama is already in the library.</summary>
    bool IsDownloaded(string dramaId);

    /// <summary>True while this drama is waiting in the download queue.</summary>
    bool IsQueued(string dramaId);

    /// <summary>
    /// Raised when either mark may have changed for any drama. Listeners ask both questions again.
    /// </summary>
    event EventHandler? Changed;
}
