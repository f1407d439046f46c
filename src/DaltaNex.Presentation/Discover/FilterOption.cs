/*
 * An immutable filter choice: its id, shown label and selection state.
 */
namespace DaltaNex.Presentation.Discover;

public sealed record FilterOption(string Id, string Label, bool IsSelected);
