/*
 * Immutable filter record; IsAll and DateType default to false and 0.
 */
namespace DaltaNex.Services;

public sealed record CatalogFilter(string Id, string Name, bool IsAll = false, int DateType = 0);
