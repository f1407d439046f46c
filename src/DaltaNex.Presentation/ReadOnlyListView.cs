using System.Collections.ObjectModel;

namespace DaltaNex.Presentation;

/// <summary>A read-only view over a list the view model built, handed out as <see cref="IReadOnlyList{T}"/>.</summary>
public sealed class ReadOnlyListView<T>(IList<T> items) : ReadOnlyCollection<T>(items);
