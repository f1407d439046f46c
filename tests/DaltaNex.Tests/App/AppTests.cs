/*
 * Runs the program end to end through TextWindow by typing commands and checking the text it
 * writes and the files it leaves. A class fixture starts the TikTok.dll server process on two free
 * loopback ports. It points HOME, TSD_TIKTOK_BASE and TSD_UPDATE_FEED at that process and restores
 * them on dispose. Type runs one whole session and always ends with quit, so a later start reads
 * what the earlier one saved. Until re-types a command while background work finishes. The
 * certificate path is set when the assembly loads, before the fixture or any test runs.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using DaltaNex.App;
using DaltaNex.Presentation.Licensing;

namespace DaltaNex.Tests;

/// <summary>
/// The program as started, typed at as a person would: the start's own composition
/// (<see cref="TextWindow"/>) against the TikTok stand-in, which <see cref="StandIn"/> runs once.
/// </summary>
[Collection(EngineHostCollection.Name)]
public sealed class AppTests(AppTests.StandIn site) : IClassFixture<AppTests.StandIn>
{
    /// <summary>
    /// Bride is the drama id written into PlaceDrama's metadata and typed as a bare link; Sourdough
    /// is the id inside a video link.
    /// </summary>
    private const string Bride = "7423118450023410000", Sourdough = "7430000000000000101";

    /// <summary>The stand-in over https on free loopback ports, with HOME a temp folder of its own.</summary>
    public sealed class StandIn : IDisposable
    {
        /// <summary>The stand-in's folder; its certificate bundle is trusted from before anything else runs.</summary>
        private static readonly string State = Path.Combine(Path.GetTempPath(), $"daltanex-stub-{Environment.ProcessId}");

        /// <summary>
        /// A module initializer runs as the assembly loads, so SSL_CERT_FILE is in place before any
        /// HTTPS client starts; the path is ca-bundle.pem inside State, the same folder handed to
        /// the server process.
        /// </summary>
        [ModuleInitializer]
        internal static void TrustStandIn()
        {
            // OpenSSL reads the process's own environment, not .NET's copy of it.
            SetEnvironment("SSL_CERT_FILE", Path.Combine(State, "ca-bundle.pem"), 1);
            // .NET's copy is set too, so reads through Environment see the same path as native
            // code does.
            Environment.SetEnvironmentVariable("SSL_CERT_FILE", Path.Combine(State, "ca-bundle.pem"));
        }

        /// <summary>
        /// The third argument of setenv, passed as 1 above, makes it replace any value already
        /// present.
        /// </summary>
        [DllImport("libc", EntryPoint = "setenv")]
        private static extern int SetEnvironment(string name, string value, int overwrite);

        /// <summary>
        /// The server process, killed with its whole tree in Dispose.
        /// </summary>
        private readonly Process _stub;
        /// <summary>
        /// Holds each variable's value from before the fixture changed it; null means it was unset,
        /// and restoring null removes it again.
        /// </summary>
        private readonly Dictionary<string, string?> _was = [];

        /// <summary>
        /// The https address on the first port; tests build their links from it.
        /// </summary>
        public string Base { get; }
        public string Home { get; } = Directory.CreateTempSubdirectory("daltanex-home-").FullName;
        /// <summary>
        /// PlaceDrama copies h264_540p.mp4 from this folder.
        /// </summary>
        public string Media => Path.Combine(State, "media");

        public StandIn()
        {
            // Walks up from the output folder until it finds DaltaNex.sln, which is where the
            // stubs folder is looked up.
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "DaltaNex.sln"))) root = Path.GetDirectoryName(root)!;
            // The first port serves the https site and the second serves the update feed over
            // plain http.
            int port = Loopback.FreePort(), feed = Loopback.FreePort();
            // Takes the most recently written TikTok.dll under any build configuration; First
            // throws if none was built.
            var built = Directory.GetFiles(Path.Combine(root, "stubs", "TikTok", "bin"), "TikTok.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            _stub = Process.Start(new ProcessStartInfo("dotnet", [built, $"{port}", $"{feed}", State]) { RedirectStandardOutput = true })!;
            // Blocks until the process prints "ready" and skips any other line; a null line means
            // its output closed first, so startup fails here instead of inside a test.
            while (_stub.StandardOutput.ReadLine() is var line && line != "ready")
                if (line is null) throw new InvalidOperationException("The TikTok stand-in didn't start.");
            Base = $"https://127.0.0.1:{port}";
            Directory.CreateDirectory(Path.Combine(Home, "Videos"));
            // The variables are changed only once the process is ready, and each Set records the
            // earlier value for Dispose.
            Set("HOME", Home);
            Set("TSD_TIKTOK_BASE", Base);
            Set("TSD_UPDATE_FEED", $"http://127.0.0.1:{feed}/tiktok/win/");
        }

        public void Dispose()
        {
            // The process is stopped before the variables are put back; the Home and State folders
            // are left on disk.
            _stub.Kill(entireProcessTree: true);
            foreach (var (name, value) in _was) Environment.SetEnvironmentVariable(name, value);
        }

        private void Set(string name, string value)
        {
            // Only the first Set of a name keeps the original value, because a second Set would
            // overwrite it with the fixture's own value. The constructor sets each name once.
            _was[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }
    }

    /// <summary>Starts the program, types <paramref name="commands"/>, quits, and returns all it wrote.</summary>
    private static async Task<string> Type(params string[] commands)
    {
        StringWriter said = new();
        var window = await TextWindow.StartAsync(said);
        try
        {
            // Commands run in order, each awaited. A throw stops the rest, but the finally block
            // still quits.
            foreach (var command in commands) await window.RunCommandAsync(command);
        }
        finally
        {
            // Quitting always saves the queue, which is why a later Type, under the same HOME,
            // starts from what this session left.
            await window.RunCommandAsync("quit");
        }
        // The output is read after quit, so it ends with the goodbye lines that the account test
        // checks with EndsWith.
        return said.ToString();
    }

    /// <summary>Types <paramref name="command"/> until its answer holds <paramref name="expected"/>.</summary>
    private static async Task<string> Until(TextWindow window, string command, string expected)
    {
        // Re-types the command every 250 ms. Once 60 s have passed it returns the last answer
        // anyway, so the caller's Contains fails with that text shown rather than Until throwing.
        for (var stop = DateTime.UtcNow.AddSeconds(60); ; await Task.Delay(250))
            if (await window.RunCommandAsync(command) is var said && (said.Contains(expected) || DateTime.UtcNow > stop)) return said;
    }

    /// <summary>A drama folder put in a save folder by hand: three of The CEO's Secret Bride's twelve episodes.</summary>
    private string PlaceDrama()
    {
        // A new folder for each call, never removed by these tests.
        var folder = Directory.CreateTempSubdirectory("daltanex-library-").FullName;
        var drama = Directory.CreateDirectory(Path.Combine(folder, "The CEO's Secret Bride")).FullName;
        // The same 540p file becomes episodes S1EP001 to S1EP003.
        for (var n = 1; n <= 3; n++) File.Copy(Path.Combine(site.Media, "h264_540p.mp4"), Path.Combine(drama, $"S1EP00{n}.mp4"));
        // NumVideos 12 with three files on disk makes the library report 9 of 12 missing and lets
        // repair re-queue those 9.
        File.WriteAllText(Path.Combine(drama, "_daltanex.json"), $$"""{"DramaId":"{{Bride}}","Name":"The CEO's Secret Bride","NumVideos":12}""");
        return folder;
    }

    [Fact]
    public async Task Browse_pages_on_and_filters_narrow_it()
    {
        var said = await Type("browse", "more", "filters", "pick 1 5", "pick 3 2");
        // at marks the last screen showing both filters. The slice before it begins at the
        // Werewolf-only screen, so each filter's rows are counted on their own.
        var at = said.LastIndexOf("Browse · Genres: Werewolf · Released: Last 30 days", StringComparison.Ordinal);
        var (werewolf, recent) = (said[said.LastIndexOf("Browse · Genres: Werewolf", at, StringComparison.Ordinal)..at], said[at..]);
        // Rows numbered both 20 and 21 show that more extended the list past its first page.
        Assert.Contains(" 20. ", said);
        Assert.Contains(" 21. ", said);
        Assert.Contains("5 Werewolf", said);
        // Werewolf alone gives three rows; adding the released filter narrows them to two and
        // drops one named title.
        Assert.Equal(3, werewolf.Split('\n').Count(line => line.Contains(" eps · Werewolf")));
        Assert.DoesNotContain("Cold CEO", werewolf);
        Assert.Equal(2, recent.Split('\n').Count(line => line.Contains(" eps · Werewolf")));
        Assert.DoesNotContain("Fated to the Wolf King", recent);
    }

    [Fact]
    public async Task Search_asks_for_sign_in_then_finds_a_title()
    {
        // Signing out first makes the search ask for sign-in, and signing in then lets the second
        // search return results.
        var said = await Type("logout", "search moon", "login viewer.one", "search alpha");
        Assert.Contains("» TikTok sign-in needed [Log in]", said);
        Assert.Contains("Results for “alpha”\n  1. Moonlit Alpha", said);
    }

    [Fact]
    public async Task Latest_and_the_ranking_charts_show_their_shelves()
    {
        var said = await Type("latest", "ranking trending", "ranking new");
        Assert.Contains("Latest\n  1. ", said);
        Assert.Contains("Trending · updated ", said);
        Assert.Contains("  1. #1 The CEO's Secret Bride", said);
        Assert.Contains("New releases", said);
    }

    [Fact]
    public async Task Links_resolve_a_short_link_a_video_a_creator_and_a_drama_id()
    {
        // Five links in one command: a short link, a video URL with "_" as the user, a creator, a
        // bare drama id and a URL on another host, counted apart.
        var said = await Type($"links {site.Base}/t/ZT9mAbc1 {site.Base}/@_/video/{Sourdough} {site.Base}/@mia.bakes {Bride} https://example.com/a");
        Assert.Contains("Croissant lamination, slowly · @mia.bakes", said);
        Assert.Contains("Sourdough at 5am · @mia.bakes", said);
        Assert.Contains("@mia.bakes · Mia Bakes", said);
        Assert.Contains("The CEO's Secret Bride · 12 eps", said);
        Assert.Contains("1 link not on TikTok (example.com).", said);
    }

    [Fact]
    public async Task The_sheet_shows_episodes_qualities_and_subtitles_and_the_licence_refuses_the_download()
    {
        // open 1 shows the sheet with its defaults; each later command shows it changed, and
        // download is then refused with the licence's offline words.
        var said = await Type("login viewer.one", $"links {Bride}", "open 1", "episodes 1-3,5", "quality 720p", "subs off", "download");
        Assert.Contains("Episodes: all (12 of 12)", said);
        Assert.Contains("Quality: *1080p  720p  540p", said);
        Assert.Contains("Subtitles: *eng-US (English)  spa-ES (Spanish)  off", said);
        Assert.Contains("Episodes: 1-3,5 (4 of 12)", said);
        Assert.Contains("Quality: 1080p  *720p  540p", said);
        Assert.Contains("Subtitles: eng-US (English)  spa-ES (Spanish)  *off", said);
        Assert.Contains($"» {LicenceWords.FreeOffline} [Try again]", said);
    }

    [Fact]
    public async Task A_video_link_downloads_a_playable_mp4_that_downloads_lists_as_done()
    {
        var folder = Directory.CreateTempSubdirectory("daltanex-videos-").FullName;
        var window = await TextWindow.StartAsync(TextWriter.Null);
        try
        {
            await window.RunCommandAsync("login viewer.one");
            await window.RunCommandAsync($"set folder {folder}");
            await window.RunCommandAsync($"links {site.Base}/@_/video/{Sourdough}");
            // get 1 only starts the download; Until waits for it to be listed as done.
            Assert.Contains("» Downloading the TikTok video · free [View]", await window.RunCommandAsync("get 1"));
            Assert.Contains("1. Sourdough at 5am · Done · TikTok video", await Until(window, "downloads done", "Done · TikTok video"));
            Assert.Contains("Nothing here.", await window.RunCommandAsync("downloads failed"));
            // clear removes done rows, so the finished video no longer appears.
            Assert.DoesNotContain("Sourdough", await window.RunCommandAsync("clear"));
        }
        finally
        {
            await window.RunCommandAsync("quit");
        }
        // Exactly one mp4 anywhere under the folder; bytes 4 to 8 of an MP4 hold the type of its
        // first box, "ftyp".
        var video = Assert.Single(Directory.GetFiles(folder, "*.mp4", SearchOption.AllDirectories));
        Assert.Equal("ftyp"u8.ToArray(), File.ReadAllBytes(video)[4..8]);
    }

    [Fact]
    public async Task The_library_merges_and_trashes_a_folder_and_the_licence_holds_what_is_missing()
    {
        var folder = PlaceDrama();
        var drama = Path.Combine(folder, "The CEO's Secret Bride");
        var window = await TextWindow.StartAsync(TextWriter.Null);
        try
        {
            await window.RunCommandAsync("login viewer.one");
            await window.RunCommandAsync("stopall");
            await window.RunCommandAsync($"set folder {folder}");
            // Three of twelve episodes on disk shows as missing 9 of 12.
            Assert.Contains("1. The CEO's Secret Bride · Missing 9 of 12", await window.RunCommandAsync("library"));
            await window.RunCommandAsync("pickitems 1");
            Assert.Contains("» Merging 3 episodes of The CEO's Secret Bride into one file", await window.RunCommandAsync("merge"));
            // Waits up to 240 × 250 ms = 60 s for the merged file to appear in the drama's folder.
            for (var wait = 0; wait < 240 && !File.Exists(Path.Combine(drama, "The CEO's Secret Bride (merged).mp4")); wait++) await Task.Delay(250);
            Assert.True(File.Exists(Path.Combine(drama, "The CEO's Secret Bride (merged).mp4")));
            Assert.Contains(LicenceWords.FreeOffline, await window.RunCommandAsync("fetchmissing"));
            Assert.Contains("Re-queued 9 episode(s): 9 missing", await window.RunCommandAsync("repair 1"));
            // The 9 re-queued episodes then fail on the plan check, which cannot be made offline.
            Assert.Contains("Can't check your plan while offline", await Until(window, "downloads", "Can't check your plan while offline"));
            await window.RunCommandAsync("stopall");
            // The library is read again and its row picked anew before deleting.
            await window.RunCommandAsync("library");
            await window.RunCommandAsync("pickitems 1");
            Assert.Contains("» 1 drama moved to the Recycle Bin", await window.RunCommandAsync("delete"));
        }
        finally
        {
            await window.RunCommandAsync("quit");
        }
        // Once the session has quit, the drama's folder is gone from the save folder.
        Assert.False(Directory.Exists(drama));
    }

    [Fact]
    public async Task Playing_is_refused_with_the_players_lock_words()
    {
        var said = await Type($"links {Bride}", "play 1 2");
        Assert.Contains("Can't check free downloads offline [Try again]", said);
    }

    [Fact]
    public async Task Settings_persist_across_a_restart_and_reset_to_the_defaults()
    {
        var said = await Type("set quality 720p", "set dramas 3", "set episodes 8", "set merge on", "theme dark");
        Assert.Contains("Episodes per drama at once · up to 4 with 3 dramas: one of 1, 2, 4.", said);
        // This is a new session, so the values shown before reset are the ones saved by the first;
        // splitting at the last "Settings" heading separates them from the defaults shown after
        // reset.
        said = await Type("settings", "reset");
        var (before, after) = (said[..said.LastIndexOf("Settings", StringComparison.Ordinal)], said[said.LastIndexOf("Settings", StringComparison.Ordinal)..]);
        Assert.Matches(@"quality\s+720p.*\n.*3 dramas at once(.*\n)+.*merge\s+on(.*\n)+.*theme\s+Dark", before);
        Assert.Matches(@"quality\s+1080p.*\n.*2 dramas at once(.*\n)+.*merge\s+off(.*\n)+.*theme\s+System", after);
    }

    [Fact]
    public async Task The_account_signs_in_through_the_sign_in_page_and_out()
    {
        var said = await Type("logout", "login viewer.one", "logout");
        Assert.Contains("TikTok: Viewer One @viewer.one", said);
        Assert.EndsWith($"TikTok: Not signed in. Sign in once to enable search and downloads.\nNot signed in · Log in to TikTok\nThe queue is saved. Bye.\n", said);
    }

    [Fact]
    public async Task The_licence_answers_offline_with_its_own_words()
    {
        var said = await Type("licence", "activate hello", "activate TSD-AAAAA-BBBBB-CCCCC-DDDDD-EEEEE", "plans", "buy year");
        Assert.Contains("Licence: Free plan · 2 new dramas a day\n" + LicenceWords.FreeOffline, said);
        Assert.Contains(LicenceWords.KeyProblem("not_found"), said);
        Assert.Contains(LicenceWords.KeyProblem("network"), said);
        Assert.Contains("(buy year)", said);
        Assert.Contains("Couldn't open checkout. Check your connection and try again.", said);
    }

    [Fact]
    public async Task The_bug_report_is_saved_beside_the_logs_without_the_home_folder()
    {
        var said = await Type($"set folder {Path.Combine(site.Home, "Videos", "Mine")}", "report");
        Assert.Contains("Saved: ", said);
        // The report's path runs from just after "Saved: ", which is 7 characters, to the end of
        // that line.
        var path = said[(said.LastIndexOf("Saved: ", StringComparison.Ordinal) + 7)..].Split('\n')[0];
        var report = File.ReadAllText(path);
        Assert.Contains("DaltaNex bug report", report);
        // The home folder is written as %USERPROFILE% and its real path never appears in the
        // report.
        Assert.Contains("%USERPROFILE%", report);
        Assert.DoesNotContain(site.Home, report);
    }

    [Fact]
    public async Task Quit_saves_the_queue_and_the_next_start_restores_it_paused()
    {
        // repair queues the 9 missing episodes and Type's quit saves them, so the next start
        // restores them paused.
        await Type("stopall", $"set folder {PlaceDrama()}", "library", "repair 1");
        var said = await Type("downloads", "stopall");
        Assert.Contains(" from last time, paused [Resume all: resume]", said);
        Assert.Contains("1. The CEO's Secret Bride · Paused · 0 of 9 episodes", said);
    }
}
