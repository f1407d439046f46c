namespace DaltaNex.Presentation.Updates;

/// <summary>
/// What's on offer, as the backend found it: the version to install, the notes the player
/// reads (the release body, markdown), and <see cref="Handle"/>, opaque to the presenter and
/// the UI above it.
///
/// <para>
/// The concrete update engine keeps its own download marker in the handle; a test fake
/// none at all.
/// </para>
/// </summary>
public sealed record UpdateOffer(string Version, string NotesMarkdown, object? Handle = null);
