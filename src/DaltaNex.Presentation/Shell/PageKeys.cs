namespace DaltaNex.Presentation.Shell;

/// <summary>The shell's page keys, the menu they build, and their titles.</summary>
public static class PageKeys
{
    public const string Browse = "browse";
    public const string Ranking = "ranking";
    public const string Latest = "latest";
    public const string Links = "links";
    public const string Downloads = "downloads";
    public const string Library = "library";
    public const string Settings = "settings";

    /// <summary>The menu pages, in menu order.</summary>
    public static IReadOnlyList<string> Menu { get; } = [Browse, Ranking, Latest, Links, Downloads, Library, Settings];

    /// <summary>Every page key.</summary>
    public static IReadOnlyList<string> All { get; } = Menu;

    /// <summary>
    /// Menu and All are the same list, so this and IsKnown always give the same answer.
    /// </summary>
    public static bool IsMenuPage(string key) => key is not null && Menu.Contains(key, StringComparer.Ordinal);

    /// <summary>True when <paramref name="key"/> is one of the pages, menu or not.</summary>
    public static bool IsKnown(string key) => key is not null && All.Contains(key, StringComparer.Ordinal);

    /// <summary>The current key for a page key of an older name.</summary>
    public static string Renamed(string key) => key switch
    {
        "trending" => Ranking,
        "new" => Latest,
        _ => key,
    };

    /// <summary>The page's display title.</summary>
    public static string Title(string key) => key switch
    {
        Browse => "Browse",
        Ranking => "Ranking",
        Latest => "Latest",
        Links => "Links",
        Downloads => "Downloads",
        Library => "Library",
        Settings => "Settings",
        _ => key,
    };
}
