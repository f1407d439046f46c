namespace DaltaNex.Presentation.Library;

/// <summary>
/// The folder the library page reads as its source of truth.
///
/// The concrete implementation lives in the host (<c>DaltaNex.App</c>), because reading a real
/// folder is Windows work and this project has to build and test on Linux. Everything in
/// this namespace takes this interface instead, so the same grouping, counting, missing
/// count and selection run against <see cref="FakeLibrary"/> in the tests and against the
/// real folder in the app.
/// </summary>
public interface ILibrary
{
    /// <summary>Raised when <see cref="Items"/> changes, so a view model can ask again.</summary>
    event EventHandler? Changed;

    /// <summary>
    /// True once the library folder has actually been read.
    ///
    /// A folder that isn't there yet reads as empty but is not empty: a library that looks empty
    /// only because nothing has happened yet is not the same answer. This lets the page say
    /// the difference instead of showing the bare "no videos" message before either is true.
    /// </summary>
    bool IsLoaded { get; }

    /// <summary>The folder being shown, or null before the first read tells us where it is.</summary>
    string? Folder { get; }

    /// <summary>Every drama found, already grouped and ready to draw.</summary>
    IReadOnlyList<LibraryItem> Items { get; }

    /// <summary>
    /// True when <paramref name="folder"/> is on a drive or server Windows knows is slow.
    ///
    /// When it is, the library does not auto-read the file list. A period check on a slow
    /// source is the exact thing DaltaNex is not allowed to do, and the Rust side already
    /// walks slow sources on demand rather than on a timer.
    /// </summary>
    bool IsOnNetwork(string folder);

    /// <summary>
    /// Reads the folder again.
    ///
    /// There is no watcher behind this. A timer over the whole tree is how the smooth feel of
    /// the app is lost, and `output_dir(app)` can be redirected to anywhere at all, so "just
    /// watch it" is not an option. The user asks for a new read and gets one.
    /// </summary>
    Task RefreshAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends the chosen dramas' files to the Recycle Bin and reads the folder again.
    ///
    /// Recycling is what the absolute rule wants out of this: the file loses its place in the
    /// library, but it takes a step to leave the disk. Three things are checked and the whole
    /// call is refused when any of them fail, so a half-done delete is never the answer. The
    /// button that reaches here says its cost first, and the count stays a number the user
    /// meets, because what went away was theirs to choose about.
    /// </summary>
    Task<int> DeleteAsync(IReadOnlyList<string> folders, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gathers the chosen dramas' episode files into one file per drama, and reads the
    /// folder again.
    ///
    /// Merging is additive, so unlike <see cref="DeleteAsync"/> it destroys nothing and
    /// needs no preview. The part that matters is that it moves no bytes and decodes
    /// nothing: Rust writes the names ffmpeg reads itself and builds the commands the
    /// library page runs, so there is no clean-up to get right and nothing here to test.
    ///
    /// This is the click itself. The press asks first, because stacking an hour rewrites
    /// what was one file for each episode, and that must be the user's choice.
    /// </summary>
    void Merge(IReadOnlyList<string> folders);

    /// <summary>
    /// The episode files one drama has, asked fresh when the button is pressed.
    ///
    /// Not read from Rust: see <c>ILibraryPersistence.EpisodeFilesAsync</c>. Counting is not
    /// something the grid stream left in a shape the screen can use.
    /// </summary>
    Task<EpisodeFiles> EpisodeFilesAsync(LibraryItem item, CancellationToken cancellationToken = default);
}
