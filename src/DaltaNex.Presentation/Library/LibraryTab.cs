namespace DaltaNex.Presentation.Library;

/// <summary>
/// The filter at the top of the library page.
///
/// <see cref="All"/> is the whole library. <see cref="Missing"/> is only the drama whose
/// totals say there are episodes the folder doesn't have, so the user can see and top up
/// what needs it without digging the rest out of the way.
/// </summary>
public enum LibraryTab
{
    /// <summary>
    /// Missing only lists dramas whose totals exceed the episodes present in the folder.
    /// </summary>
    All,
    Missing,
}
