namespace DaltaNex.Presentation.Settings;

/// <summary>
/// Output words shown in the app's settings and lists.
/// </summary>
public static class OutputWords
{
    /// <summary>The file a finished drama merges into.</summary>
    public const string MergedFile = "Drama name (merged).mp4";

    /// <summary>The Settings help text for the merge switch.</summary>
    public const string MergeDescription =
        "Joins a finished drama into one file, \"Drama name (merged).mp4\". The sound is re-encoded to AAC; the picture is copied unless an episode's size differs";

    /// <summary>The Settings help text for the automatic-delete switch.</summary>
    public const string DeleteDescription =
        "Once a whole drama is merged and the file checks out, its episodes go to the Recycle Bin. On a drive without one they stay. Needs merging on";

    /// <summary>A Library control's tooltip.</summary>
    public const string LibraryMergeTip = "Join each picked drama into one file, \"Drama name (merged).mp4\". Its episodes stay";
}
