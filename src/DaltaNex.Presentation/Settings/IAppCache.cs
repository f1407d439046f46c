namespace DaltaNex.Presentation.Settings;

/// <summary>What has built up while the app runs, and the way to drop it.</summary>
public interface IAppCache
{
    /// <summary>
    /// How many bytes sit in the cache folder right now.
    ///
    /// This is the whole folder this App created, so it counts everything the box handed
    /// back and the prepared clips together, which is the honest number to show. It is
    /// not showing episode files: those were saved into the library folder the user
    /// chose and moved after that, and they are counted there.
    /// </summary>
    long Size { get; }

    /// <summary>
    /// Empties the folder. Only the names go back into it, because removing the folder
    /// itself would leave it out from under every sender that still holds a reference
    /// to it.
    /// </summary>
    void Clear();
}
