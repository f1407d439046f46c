namespace DaltaNex.Presentation.Catalog;

/// <summary>The catalog could not be reached, or the server refused it.</summary>
public sealed class CatalogException(string message, Exception? innerException = null) : Exception(message, innerException)
{
    /// <summary>True when sign-in would make the same request succeed.</summary>
    public bool NeedsSignIn { get; init; }
}
