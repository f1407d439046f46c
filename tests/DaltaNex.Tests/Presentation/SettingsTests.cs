/*
 * Exercises AppSettingsStore.Load against a settings file in a temp folder, the page memory of a
 * ShellViewModel built on that store, and DownloadOptions.Normalized. The Load tests write raw
 * JSON or lock the file first, then check what Load fell back to and what became of the file on
 * disk. Dispose removes the folder after each test.
 */
using DaltaNex.Presentation.Settings;
using DaltaNex.Presentation.Shell;

namespace DaltaNex.Tests;

/// <summary>The settings file (AppSettingsStore), the download option rules, and the shell's remembered page.</summary>
public sealed class SettingsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("daltanex-settings-").FullName;
    private string SettingsFile => Path.Combine(_folder, "app.json");

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Theory]
    [InlineData("trending", "ranking")] // an older page name opens as its new one
    [InlineData("player", "browse")]    // a page that isn't on the menu opens Browse
    public void Load_brings_bad_values_to_ones_the_program_can_use(string lastPage, string expectedPage)
    {
        // Every field is out of range or of the wrong kind: an unknown version and theme, a window
        // with zero width, nulls where lists and text belong, and deleteAfterMerge set while
        // merging is off.
        File.WriteAllText(SettingsFile, $$"""
            {"version":7,"theme":9,"lastPage":"{{lastPage}}","window":{"left":50,"top":0,"right":50,"bottom":400},
             "filters":null,"mergeAfterDownload":false,"deleteAfterMerge":true,"playerSubtitles":null,"playerFreeDramas":null}
            """);

        var settings = AppSettingsStore.Load(SettingsFile).Current;

        Assert.Equal(1, settings.Version);
        Assert.Equal(ThemeMode.System, settings.Theme);
        Assert.Equal(expectedPage, settings.LastPage);
        Assert.Null(settings.Window);
        Assert.Empty(settings.Filters);
        // Merging is off in the file, so the saved true for deleteAfterMerge is not kept.
        Assert.False(settings.DeleteAfterMerge);
        Assert.Equal("", settings.PlayerSubtitles);
        Assert.Empty(settings.PlayerFreeDramas);
    }

    [Fact]
    public void Load_sets_a_file_it_cannot_read_aside_and_uses_the_defaults()
    {
        // The JSON breaks off in the middle of a value, so it cannot be parsed.
        File.WriteAllText(SettingsFile, """{"theme":"Dark","lastPage":""");

        var store = AppSettingsStore.Load(SettingsFile);

        Assert.Equal(ThemeMode.System, store.Current.Theme);
        Assert.Equal("browse", store.Current.LastPage);
        Assert.False(File.Exists(SettingsFile));
        // Load moves the file aside rather than deleting it, and the .bad copy holds the original
        // text unchanged.
        Assert.Equal("""{"theme":"Dark","lastPage":""", File.ReadAllText(SettingsFile + ".bad"));
    }

    [Fact]
    public void Load_leaves_a_file_it_cannot_open_in_place_and_uses_the_defaults()
    {
        File.WriteAllText(SettingsFile, """{"theme":"Dark"}""");
        AppSettings settings;
        // FileShare.None stops Load from opening the file at all, which is a different failure
        // from bad JSON.
        using (new FileStream(SettingsFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            settings = AppSettingsStore.Load(SettingsFile).Current;

        Assert.Equal(ThemeMode.System, settings.Theme);
        Assert.False(File.Exists(SettingsFile + ".bad"));
        // Once the lock is released, the same file loads as Dark, which shows that Load left it
        // untouched.
        Assert.Equal(ThemeMode.Dark, AppSettingsStore.Load(SettingsFile).Current.Theme);
    }

    [Fact]
    public void Navigate_changes_and_remembers_menu_pages_and_refuses_unknown_ones()
    {
        var shell = new ShellViewModel(AppSettingsStore.Load(SettingsFile));
        var changed = new List<string?>();
        shell.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        // Only a real move returns true; going to the page already shown or to a page not on the
        // menu returns false.
        Assert.True(shell.Navigate(PageKeys.Downloads));
        Assert.False(shell.Navigate(PageKeys.Downloads));
        Assert.False(shell.Navigate("player"));

        Assert.Equal(PageKeys.Downloads, shell.CurrentPage);
        // Across all three calls, exactly one PropertyChanged fires, and it is for CurrentPage.
        Assert.Equal([nameof(ShellViewModel.CurrentPage)], changed);
        // A new shell on a freshly loaded store opens Downloads, so Navigate wrote the page to the
        // file.
        Assert.Equal(PageKeys.Downloads, new ShellViewModel(AppSettingsStore.Load(SettingsFile)).CurrentPage);
    }

    [Theory]
    [InlineData(0, 0, 1, 1)] // below the steps: the smallest
    [InlineData(9, 1, 4, 1)] // above the drama steps: the largest
    [InlineData(1, 5, 1, 4)] // between episode steps: the one below
    [InlineData(3, 8, 3, 4)] // over 16 at once: episodes step down till it fits
    [InlineData(2, 8, 2, 8)] // exactly 16 at once is allowed
    public void Normalized_keeps_downloads_at_once_on_the_steps_and_within_the_total(
        int dramas, int episodes, int expectedDramas, int expectedEpisodes)
    {
        // The limit is dramas times episodes: 2 × 8 = 16 is kept, while 3 × 8 = 24 steps episodes
        // down to 4, giving 12.
        var options = new DownloadOptions { DramasAtOnce = dramas, EpisodesAtOnce = episodes }.Normalized();

        Assert.Equal((expectedDramas, expectedEpisodes), (options.DramasAtOnce, options.EpisodesAtOnce));
    }

    [Fact]
    public void Normalized_falls_back_to_the_best_quality_and_deletes_after_merge_only_when_merging()
    {
        var unknown = new DownloadOptions { Quality = "4K", DeleteAfterMerge = true }.Normalized();
        var merging = new DownloadOptions { Quality = "720p", Merge = true, DeleteAfterMerge = true }.Normalized();

        // An unknown quality falls back to 1080p, and DeleteAfterMerge survives only when Merge is
        // on.
        Assert.Equal(("1080p", false), (unknown.Quality, unknown.DeleteAfterMerge));
        Assert.Equal(("720p", true), (merging.Quality, merging.DeleteAfterMerge));
    }
}
