/*
 * Runs the window's typed commands. RunAsync splits a line into a command word and the rest, hands
 * the work to the page view models, and prints their state through Say. Any numbered list it
 * prints is stored in _list, so later commands such as open, get, pause, play and buy turn "<n>"
 * back into an item through Numbered and Take. The view models often finish their work later and
 * report it through PropertyChanged, so WaitForAsync waits, with a time limit, for a condition
 * before anything is printed. _feed remembers the last card list for more, _charts keeps one
 * ranking feed per shelf, and _signInName holds the login or switch username only while that call
 * runs.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using DaltaNex.Models;
using DaltaNex.Presentation;
using DaltaNex.Presentation.Account;
using DaltaNex.Presentation.Catalog;
using DaltaNex.Presentation.Discover;
using DaltaNex.Presentation.Downloads;
using DaltaNex.Presentation.Drama;
using DaltaNex.Presentation.Library;
using DaltaNex.Presentation.Licensing;
using DaltaNex.Presentation.Player;
using DaltaNex.Presentation.Settings;
using DaltaNex.Presentation.Shell;
using DaltaNex.Presentation.Support;
using DaltaNex.Presentation.Updates;
using DaltaNex.Services;

namespace DaltaNex.App;

public sealed partial class TextWindow
{
    /// <summary>
    /// Printed as it stands by help; when a command is added or renamed in RunAsync's switch, this
    /// text has to be changed to match.
    /// </summary>
    private const string Help = """
        Browse:    browse · filters · pick <row> <choice|all> · more · search <words> · latest
                   ranking trending|new · links <links or ids>
        A drama:   open <n> · episodes all|none|<1-5,8> · quality <q> · subs <language|off> · download
                   get <n> (a drama, a video or a creator from the last list)
        Downloads: downloads [all|active|done|failed] · pause <n> · resume [<n>] · remove <n> · retry <n>
                   pauseall · stopall · clear
        Library:   library [all|missing] · pickitems <n…> · delete · merge · fetchmissing · repair <n>
                   play <n> [episode]
        Settings:  settings · set folder|quality|dramas|episodes|subtitles|merge|deleteaftermerge|h264|overwrite|theme <value>
                   cache · clearcache · reset
        TikTok:    account · login [username] · logout · switch [username]
        Licence:   licence · activate <key> · plans · buy <plan> · manage · move
        Updates:   update · update check · update now · restart
        Other:     report · go <page> · theme light|dark|system · help · quit
        Numbers refer to the last list shown.
        """;

    /// <summary>What the last numbered list held, in its order.</summary>
    private readonly List<object> _list = [];

    /// <summary>The card list <c>more</c> goes on with.</summary>
    private CardFeed? _feed;

    /// <summary>
    /// One feed per chart, made the first time its ranking is shown and reused after that, so a
    /// second "ranking trending" keeps the pages already loaded and lets EnsureFreshAsync decide
    /// whether to load again.
    /// </summary>
    private readonly Dictionary<Shelf, CardFeed> _charts = [];

    /// <summary>The username given with <c>login</c> or <c>switch</c>, for the sign-in form.</summary>
    private string? _signInName;

    /// <summary>
    /// Runs one typed line. Any exception except OutOfMemoryException is logged and printed, so a
    /// failed command leaves the loop running.
    /// </summary>
    private async Task RunAsync(string line)
    {
        // The word runs up to the first space and is lower-cased. The rest is trimmed, and args
        // splits it with empty pieces dropped: "pick  2 all" gives word "pick", rest "2 all" and
        // args ["2", "all"]. A line that begins with a space gives an empty word and does nothing.
        var space = line.IndexOf(' ');
        var word = (space < 0 ? line : line[..space]).ToLowerInvariant();
        var rest = space < 0 ? "" : line[(space + 1)..].Trim();
        var args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (word)
            {
                case "":
                    break;
                case "help":
                    Say(Help);
                    break;
                // The search is cleared first so browse shows the filtered catalogue. The loading
                // task is handed over unawaited, and ShowFeedAsync navigates before it awaits.
                case "browse":
                    _browse.ClearSearch();
                    await ShowBrowseAsync(_browse.ActivateAsync());
                    break;
                case "filters":
                    await _browse.ActivateAsync();
                    // The filter rows arrive after activation, so this waits up to 20 seconds for
                    // at least one row before printing.
                    await WaitForAsync(_browse, () => _browse.Rows.Count > 0, 20);
                    ShowFilters();
                    break;
                case "pick":
                    if (args.Length != 2)
                    {
                        Say("pick <row> <choice|all>, by the numbers filters shows.");
                        break;
                    }
                    // "all" takes Options[0]. A numbered choice counts from Options[1], the same
                    // numbering Line prints for a FilterPill: "pick 2 3" picks Options[3] of the
                    // second row.
                    if (Numbered(args[0], _browse.Rows, "a filter row") is not { } row) break;
                    var choice = args[1].Equals("all", StringComparison.OrdinalIgnoreCase) ? row.Options[0]
                        : Numbered(args[1], row.Options.Skip(1).ToList(), $"a choice of {row.Name}");
                    if (choice is null) break;
                    _browse.Pick(row.Type, choice.Id);
                    await ShowBrowseAsync(_browse.Feed.EnsureLoadedAsync());
                    break;
                case "more":
                    await MoreAsync();
                    break;
                case "search":
                    // With empty words the feed is shown again. With words it is shown only while
                    // IsSearching reports a search under way.
                    _browse.SetQuery(rest, now: true);
                    // A search the sign-in gate refused has said so on its toast.
                    if (rest.Length == 0 || _browse.IsSearching) await ShowBrowseAsync(_browse.Feed.EnsureLoadedAsync());
                    break;
                case "latest":
                    await ShowFeedAsync(PageKeys.Latest, "Latest", _latest.Feed, _latest.ActivateAsync(), () => _latest.Message);
                    break;
                case "ranking":
                    await RankingAsync(rest);
                    break;
                case "links":
                    await LinksAsync(args);
                    break;
                case "open":
                    await OpenAsync(rest);
                    break;
                case "episodes":
                    ChooseEpisodes(rest);
                    break;
                case "quality":
                    _sheet.ChooseQuality(rest);
                    // ChooseQuality is asked first. If the sheet is open and Quality does not
                    // equal the typed word afterwards, the choice is reported as refused, with the
                    // available rung ids listed.
                    if (_sheet.IsOpen && _sheet.Quality != rest)
                        Say($"{rest} isn't offered: {string.Join(", ", _sheet.Rungs.Where(r => r.IsAvailable).Select(r => r.Id))}.");
                    ShowSheet();
                    break;
                case "subs":
                    ChooseSubtitles(rest);
                    break;
                case "download":
                    if (!_sheet.CanDownload) Say(_sheet.IsOpen ? _sheet.DownloadLabel : "Open a drama first: open <n>.");
                    else await _sheet.DownloadAsync();
                    break;
                case "get":
                    await GetAsync(rest);
                    break;
                case "downloads":
                    var filter = DownloadFilter.All;
                    // Enum.TryParse also accepts numbers, so the IsDefined check is what rejects a
                    // typed number that is not a member, such as "7".
                    if (rest.Length > 0 && (!Enum.TryParse(rest, true, out filter) || !Enum.IsDefined(filter)))
                    {
                        Say("Downloads shows all, active, done or failed.");
                        break;
                    }
                    // Navigates before choosing the filter, so the downloads page is the current
                    // one when the rows are printed.
                    _shell.Navigate(PageKeys.Downloads);
                    _downloads.Choose(filter);
                    ShowDownloads();
                    break;
                case "pause" or "resume" or "remove" or "retry":
                    await RowCommandAsync(word, rest);
                    break;
                // The queue-wide actions go through QueueAsync so the list is printed after the
                // queue has reported the change.
                case "pauseall":
                    await QueueAsync(_downloads.PauseAll);
                    break;
                case "stopall":
                    await QueueAsync(_downloads.StopAll);
                    break;
                case "clear":
                    await QueueAsync(_downloads.ClearFinished);
                    break;
                case "library":
                    var tab = LibraryTab.All;
                    // Same parsing rule as downloads: a name or number that is not a defined
                    // LibraryTab is refused.
                    if (rest.Length > 0 && (!Enum.TryParse(rest, true, out tab) || !Enum.IsDefined(tab)))
                    {
                        Say("Library shows all or missing.");
                        break;
                    }
                    _shell.Navigate(PageKeys.Library);
                    // The library is activated before the tab is chosen and printed, so the counts
                    // and cards are loaded first.
                    await _library.ActivateAsync();
                    _library.Choose(tab);
                    ShowLibrary();
                    break;
                case "pickitems":
                    PickItems(args);
                    break;
                case "delete":
                    if (_library.PickedCount == 0)
                    {
                        Say("Pick the dramas first: pickitems <n…>.");
                        break;
                    }
                    // The question and its detail are printed for information only; the deletion
                    // follows at once, with no answer asked for.
                    Say(_library.DeleteQuestion + " " + _library.DeleteDetail);
                    await _library.DeletePickedAsync();
                    break;
                case "merge":
                    if (_library.PickedCount == 0) Say("Pick the dramas first: pickitems <n…>.");
                    else _library.MergePicked();
                    break;
                case "fetchmissing":
                    // Works on the picked dramas when there are any, otherwise on the whole
                    // library.
                    await (_library.PickedCount > 0 ? _library.UpdatePickedAsync() : _library.UpdateAllAsync());
                    break;
                case "repair":
                    await RepairAsync(rest);
                    break;
                case "play":
                    if (Take<CardModel>(args.FirstOrDefault() ?? "", "a drama") is not { } played) break;
                    // The episode is 1 when none is given or it is not a number. A library item is
                    // looked up only for a card that has a folder, so a catalogue card plays
                    // without local files.
                    var episode = args.Length > 1 && int.TryParse(args[1], out var number) ? number : 1;
                    await PlayAsync(played.Id, episode, played.Folder is null ? null : _library.ItemOf(played.Id));
                    break;
                case "settings":
                    _shell.Navigate(PageKeys.Settings);
                    await ShowSettingsAsync();
                    break;
                case "set":
                    await SetAsync(args);
                    break;
                case "cache":
                    await _settingsPage.RefreshCacheAsync();
                    Say(_settingsPage.CacheLine);
                    break;
                case "clearcache":
                    await _settingsPage.RefreshCacheAsync();
                    if (_settingsPage.CanClearCache) await _settingsPage.ClearCacheAsync();
                    Say(_settingsPage.CacheLine);
                    break;
                case "reset":
                    await _settingsPage.ResetAsync();
                    await ShowSettingsAsync();
                    break;
                case "account":
                    ShowAccount();
                    break;
                case "login" or "switch":
                    // The username, or null when none was typed, is set only around the sign-in
                    // call and cleared afterwards, so it is used for this login or switch only.
                    _signInName = rest.Length > 0 ? rest : null;
                    await (word == "login" ? _accountPage.LogInAsync() : _accountPage.SwitchAccountAsync());
                    _signInName = null;
                    ShowAccount();
                    break;
                case "logout":
                    await _accountPage.LogOutAsync();
                    ShowAccount();
                    break;
                case "licence":
                    // The licence facts are checked in the background, so this waits up to 20
                    // seconds for them before printing.
                    await WaitForAsync(_plan, () => _plan.Facts.Checked, 20);
                    ShowLicence();
                    break;
                case "activate":
                    _plan.Closed();
                    _plan.KeyInput = rest;
                    if (!_plan.CanActivate) Say(LicenceWords.KeyProblem("empty"));
                    else await _plan.ActivateAsync();
                    // Prints the key error when there is one, otherwise the success notice,
                    // otherwise an empty line.
                    Say(_plan.KeyMessage is { IsError: true } problem ? problem.Text : _plan.SuccessNotice ?? "");
                    break;
                case "plans":
                    await _plan.LoadPlansAsync();
                    // A successful load numbers the plan options, so buy <n> can refer to them.
                    if (_plan.PlansFailed is { } failed) Say(failed.Text);
                    else Number(_plan.PlanOptions);
                    break;
                case "buy":
                    await BuyAsync(rest);
                    break;
                case "manage":
                    _plan.Closed();
                    await _plan.RunAsync(AccountAction.ManageSubscription);
                    Say(_plan.BillingResult?.Text ?? "");
                    break;
                case "move":
                    _plan.Closed();
                    _plan.AskMove();
                    await _plan.MoveOffAsync();
                    Say(_plan.SuccessNotice ?? _plan.KeyRowNote?.Text ?? "");
                    break;
                case "update":
                    await UpdateAsync(rest);
                    break;
                case "restart":
                    _updates.RestartNow();
                    Say("Updates: " + _updates.StatusText);
                    break;
                case "report":
                    Report();
                    break;
                case "go":
                    await GoAsync(rest);
                    break;
                case "theme":
                    // Same rule as the list tabs: IsDefined turns away numbers that parse but name
                    // no ThemeMode.
                    if (!Enum.TryParse<ThemeMode>(rest, true, out var theme) || !Enum.IsDefined(theme))
                    {
                        Say("Theme is light, dark or system.");
                        break;
                    }
                    _shell.Theme = theme;
                    Say("Theme: " + _shell.Theme);
                    break;
                case "quit":
                    Quit();
                    Say("The queue is saved. Bye.");
                    break;
                default:
                    Say($"There's no command \"{word}\". Type help for the commands.");
                    break;
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // The whole typed line and the exception type go to the log; only the message is
            // printed.
            _appLog.Warn($"The command \"{line}\" failed ({e.GetType().Name}): {e.Message}");
            Say("Error: " + e.Message);
        }
    }

    // -- Browse, search, shelves and links --

    private Task ShowBrowseAsync(Task loading)
    {
        // Only the rows that are set are listed, each as "Name: Value". Two set rows give a title
        // such as "<title> · Genre: X · Language: Y".
        var picked = string.Join(" · ", _browse.Rows.Where(row => row.IsSet).Select(row => $"{row.Name}: {row.Value}"));
        return ShowFeedAsync(PageKeys.Browse, _browse.Title + (picked.Length > 0 ? " · " + picked : ""), _browse.Feed,
            loading, () => _browse.Message, () => _browse.SearchNote);
    }

    /// <summary>
    /// Navigates first, then awaits the load, and only then makes this feed the one more goes on
    /// with. An empty feed prints its message instead of the "More" line, and the optional note
    /// comes last.
    /// </summary>
    private async Task ShowFeedAsync(string page, string title, CardFeed feed, Task loading, Func<GridMessage> message,
        Func<string?>? note = null)
    {
        _shell.Navigate(page);
        await loading;
        _feed = feed;
        Say(title + (feed.UpdatedAt is { } at ? " · updated " + Counts.Day(at) : ""));
        Number(feed.Cards);
        if (feed.Cards.Count == 0) Say(Message(message()));
        else FeedTail(feed);
        if (note?.Invoke() is { } text) Say(text);
    }

    private void FeedTail(CardFeed feed)
    {
        // A failed load of more is reported before, and instead of, the offer to load more.
        if (feed.MoreFailed) Say("More didn't come: " + feed.Problem);
        else if (feed.HasMore) Say("More: type more.");
    }

    private async Task MoreAsync()
    {
        if (_feed is not { } feed)
        {
            Say("There's no list to go on with: browse, search, latest or ranking first.");
            return;
        }
        // The list is rebuilt from the feed's first cards because _list may hold another list by
        // now, such as downloads. Only the new cards are printed, numbered on from there: with 30
        // cards and 30 more loaded, 31 to 60 are printed.
        var had = feed.Cards.Count;
        await feed.LoadMoreAsync();
        _list.Clear();
        _list.AddRange(feed.Cards.Take(had));
        Number(feed.Cards.Skip(had), append: true);
        // "The whole list" is said only when nothing was added and the feed reports it is at its
        // end.
        if (feed.Cards.Count == had && feed.AtEnd) Say("That's the whole list.");
        FeedTail(feed);
    }

    private void ShowFilters()
    {
        if (_browse.Rows.Count == 0)
        {
            Say(Message(_browse.Message));
            return;
        }
        Number(_browse.Rows);
        Say("Choose with pick <row> <choice|all>.");
    }

    private Task RankingAsync(string chart)
    {
        // Only "trending" and "new" name a chart, in any case; any other word is answered with the
        // usage.
        Shelf? shelf = chart.ToLowerInvariant() switch { "trending" => Shelf.Trending, "new" => Shelf.NewReleases, _ => null };
        if (shelf is not { } picked)
        {
            Say("Ranking shows trending or new.");
            return Task.CompletedTask;
        }
        // The feed pages the catalogue for this shelf with no further filters, and maps each card
        // with the ranking context and its index.
        if (!_charts.TryGetValue(picked, out var feed))
            _charts[picked] = feed = new CardFeed(new ShelfPager(_host.Catalog, new CatalogRequest(picked, [])),
                (card, index) => CardModel.From(card, CardContext.Ranking, index), _appLog.Info);
        // EnsureFreshAsync is passed as the loading task, so a cached chart is shown at once or
        // loaded again as that method decides.
        return ShowFeedAsync(PageKeys.Ranking, picked == Shelf.Trending ? "Trending" : "New releases", feed,
            feed.EnsureFreshAsync(), () => GridMessage.Failed("Couldn't load the chart", feed));
    }

    private async Task LinksAsync(string[] links)
    {
        if (links.Length == 0)
        {
            Say("Paste the links or drama ids after the word: links <links or ids>.");
            return;
        }
        _shell.Navigate(PageKeys.Links);
        // One line each, as the link box has them.
        var found = await _host.Catalog.FindLinksAsync(string.Join('\n', links));
        // Dramas come first, then videos, then creators, all in one numbered list, so get <n> can
        // take any of the three kinds.
        Number(found.Found.Select((drama, index) => (object)CardModel.From(drama.Card, CardContext.Links, index, drama.Source))
            .Concat(found.Videos).Concat(found.Profiles));
        // The counts are printed after the list and only when they are above zero.
        if (found.Failed > 0) Say($"{Units.Count(found.Failed, "link")} led nowhere.");
        if (found.NotTikTok > 0) Say($"{Units.Count(found.NotTikTok, "link")} not on TikTok ({found.NotTikTokHost}).");
        if (found.Duplicates > 0) Say($"{Units.Count(found.Duplicates, "duplicate")} left out.");
    }

    private async Task GetAsync(string n)
    {
        // A bad number gives null, which matches no case; Numbered has already said why. The "{ }"
        // case catches any other kind of item on the list.
        switch (Numbered(n, _list, "a drama, a video or a creator"))
        {
            case CardModel card:
                await _downloads.QuickAsync(card.Drama);
                break;
            case VideoCard video:
                await _downloads.DownloadVideosAsync([video]);
                break;
            case ProfileCard profile:
                await _downloads.DownloadProfileAsync(profile);
                break;
            case { }:
                Say($"{n} isn't a drama, a video or a creator.");
                break;
        }
    }

    // -- The drama sheet --

    private async Task OpenAsync(string n)
    {
        // Only a CardModel on the last list can be opened.
        if (Take<CardModel>(n, "a drama") is not { } card) return;
        // The qualities and subtitles come after the detail, on a fetch of their own.
        var formats = false;
        // Subscribed before OpenAsync, so a subtitles change raised while the sheet is opening
        // still counts.
        PropertyChangedEventHandler seen = (_, e) => formats |= e.PropertyName == nameof(DramaSheetViewModel.Subtitles);
        _sheet.PropertyChanged += seen;
        try
        {
            await _sheet.OpenAsync(card.Drama);
            // Waits up to 60 seconds until the subtitles have changed or the state has left Ready.
            // The handler is removed in the finally whatever happens.
            await WaitForAsync(_sheet, () => formats || _sheet.State != SheetState.Ready, 60);
        }
        finally
        {
            _sheet.PropertyChanged -= seen;
        }
        ShowSheet();
    }

    private void ShowSheet()
    {
        if (!_sheet.IsOpen)
        {
            Say("Open a drama first: open <n>.");
            return;
        }
        if (_sheet.State == SheetState.Error)
        {
            Say(_sheet.Title + ": " + _sheet.Problem);
            return;
        }
        // Parts drops empty pieces, so a missing count, view number or "free now" leaves no stray
        // separator.
        Say(Parts(_sheet.Title, _sheet.EpisodeCount.Length > 0 ? _sheet.EpisodeCount + " episodes" : "",
            _sheet.Views.Length > 0 ? _sheet.Views + " views" : "", _sheet.Language, _sheet.Creator, _sheet.IsFreeNow ? "free now" : ""));
        if (_sheet.Synopsis.Length > 0) Say(_sheet.Synopsis);
        var picked = _sheet.Episodes.Where(chip => chip.IsSelected).Select(chip => chip.Number).ToList();
        // "all" when every chip is selected; otherwise the selected numbers are collapsed by
        // Ranges, which relies on them coming in ascending order.
        Say($"Episodes: {(picked.Count == _sheet.Episodes.Count ? "all" : Ranges(picked))} ({picked.Count} of {_sheet.Episodes.Count})");
        Say("Quality: " + string.Join("  ", _sheet.Rungs.Select(rung =>
            (rung.IsSelected ? "*" : "") + rung.Id + (rung.IsAvailable ? "" : " (not offered)"))));
        if (_sheet.Subtitles.Count > 0)
            Say("Subtitles: " + string.Join("  ", _sheet.Subtitles.Select(s => (s.IsSelected ? "*" : "") + (s.Language ?? "off") + (s.Language is null ? "" : $" ({s.Label})"))));
        Say("Folder: " + _sheet.FolderPath);
        Say(_sheet.DownloadLabel + (_sheet.Hint is { } hint ? " · " + hint : ""));
    }

    private void ChooseEpisodes(string which)
    {
        // With no open sheet or no episodes, ShowSheet prints the reason.
        if (!_sheet.IsOpen || _sheet.Episodes.Count == 0)
        {
            ShowSheet();
            return;
        }
        if (which.Equals("all", StringComparison.OrdinalIgnoreCase)) _sheet.SelectAll();
        else if (which.Equals("none", StringComparison.OrdinalIgnoreCase)) _sheet.SelectNone();
        else if (NumbersOf(which) is { Count: > 0 } numbers && numbers.All(n => n >= 1 && n <= _sheet.Episodes.Count))
            foreach (var chip in _sheet.Episodes) chip.IsSelected = numbers.Contains(chip.Number);
        else
        {
            Say($"Episodes are all, none, or numbers from 1 to {_sheet.Episodes.Count} such as 1-5,8.");
            return;
        }
        ShowSheet();
    }

    private void ChooseSubtitles(string language)
    {
        var off = language.Equals("off", StringComparison.OrdinalIgnoreCase);
        // "off" picks the entry with no language. Any other word matches a language code or its
        // label, in any case.
        var choice = _sheet.Subtitles.FirstOrDefault(s => off ? s.Language is null
            : s.Language is { } code && (code.Equals(language, StringComparison.OrdinalIgnoreCase)
                || s.Label.Equals(language, StringComparison.OrdinalIgnoreCase)));
        if (choice is null) Say(_sheet.Subtitles.Count == 0 ? "This drama has no subtitles." : $"{language} isn't one of its subtitles.");
        else _sheet.ChooseSubtitles(choice.Language);
        ShowSheet();
    }

    // -- Downloads --

    private void ShowDownloads()
    {
        // The header counts stay the same whichever filter is shown; only the numbered rows follow
        // the filter.
        Say($"Downloads · {_downloads.Filter} · all {_downloads.AllCount} · active {_downloads.ActiveTabCount} · "
            + $"done {_downloads.DoneCount} · failed {_downloads.FailedCount} · {_downloads.Speed} MB/s");
        Number(_downloads.Rows);
        if (_downloads.IsEmpty) Say("Nothing here.");
    }

    private Task RowCommandAsync(string word, string n)
    {
        // A bare resume runs the shell's banner action when there is one; otherwise a row number
        // is required.
        if (word == "resume" && n.Length == 0 && _shell.BannerAction is { } resume) return QueueAsync(resume);
        if (Take<DownloadRow>(n, "a download") is not { } row) return Task.CompletedTask;
        switch (word)
        {
            // Each action needs the row to be in the right state: pause only while downloading,
            // resume only while paused, retry only while the row shows its action. Anything else
            // falls to the default message.
            case "pause" when row.State == DownloadState.Downloading:
            case "resume" when row.IsPaused:
                return QueueAsync(() => _downloads.TogglePause(row));
            case "remove":
                return QueueAsync(() => _downloads.Remove(row));
            case "retry" when row.ShowAction:
                return QueueAsync(() => _downloads.RunRowAction(row));
            default:
                Say($"{row.Title} is {row.Sub}: nothing to {word}.");
                return Task.CompletedTask;
        }
    }

    /// <summary>Asks the queue, then shows the downloads once it has answered (it reports at most every 200 ms).</summary>
    private async Task QueueAsync(Action ask)
    {
        // Subscribed before ask runs, so a change raised inside ask counts. After 2 seconds the
        // list is printed anyway.
        var answered = false;
        PropertyChangedEventHandler seen = (_, _) => answered = true;
        _downloads.PropertyChanged += seen;
        try
        {
            ask();
            await WaitForAsync(_downloads, () => answered, 2);
        }
        finally
        {
            _downloads.PropertyChanged -= seen;
        }
        ShowDownloads();
    }

    // -- Library --

    private void ShowLibrary()
    {
        // The header gives the tab, the folder, both counts and the total size before the cards.
        Say($"Library · {_library.Tab} · {_library.Folder} · all {_library.AllCount} · missing {_library.MissingCount} · {Units.Size(_library.TotalBytes)}");
        Number(_library.Feed.Cards);
        if (_library.Feed.Cards.Count == 0 && _library.Message is { } message) Say(Message(message));
    }

    private void PickItems(string[] numbers)
    {
        // One bad number, or a card without a folder, ends the command before anything is picked.
        List<CardModel> cards = [];
        foreach (var n in numbers)
        {
            if (Take<CardModel>(n, "a library drama", card => card.Folder is not null) is not { } card) return;
            cards.Add(card);
        }
        if (cards.Count == 0)
        {
            Say("Pick by the numbers of the library list: pickitems <n…>.");
            return;
        }
        // Stopping and starting the selection clears earlier picks, so the typed numbers replace
        // them. Each number toggles, so "pickitems 2 2" leaves the second drama unpicked.
        _library.StopSelecting();
        _library.StartSelecting();
        foreach (var card in cards) _library.TogglePicked(card.Id);
        Say($"{_library.PickedCount} {_library.PickedText}");
    }

    private async Task RepairAsync(string n)
    {
        if (Take<CardModel>(n, "a library drama", card => card.Folder is not null) is not { } card) return;
        // Folder is non-null here because Take only lets cards with a folder through. Repair
        // progress is printed line by line through Say.
        var outcome = await LibraryRepair.RunAsync(new LibrarySeries { DramaId = card.Id, Name = card.Title, FolderPath = card.Folder! },
            new Resolver(), _host.Engine, new Progress<string>(Say), CancellationToken.None);
        Say(outcome.Message);
    }

    /// <summary>Unlocks through the player's plan, then names the file the episode plays from.</summary>
    private async Task PlayAsync(string dramaId, int episode, LibraryItem? item)
    {
        var unlock = await _playerPlan.UnlockAsync(dramaId);
        if (!unlock.Allowed)
        {
            // A reason beginning "offline" gives the offline lock, "limit" gives the used-up
            // free-dramas lock, and any other reason gives the plan problem. Each button the lock
            // offers is printed as [label].
            var locked = unlock.Reason.StartsWith("offline", StringComparison.Ordinal) ? PlayerLocks.FreeCountOffline
                : unlock.Reason == "limit" ? PlayerLocks.FreeDramasUsed(_playerPlan.FreeLimit) : PlayerLocks.PlanProblem;
            Say(Parts(locked.Title, locked.Note, locked.GoNote)
                + string.Concat(new[] { locked.Go, locked.Alt, locked.Link }.OfType<LockButton>().Select(b => $" [{b.Label}]")));
            return;
        }
        // A file already in the library is used when there is one; otherwise the episode is
        // started through the engine and its path is printed. The progress is not shown.
        var files = item is null ? EpisodeFiles.None : await _host.Library.EpisodeFilesAsync(item);
        var path = files.Files.TryGetValue(episode, out var local) ? local
            : (await _host.Episodes.StartAsync(dramaId, episode, new Progress<double>(), CancellationToken.None)).Path;
        Say($"Episode {episode} plays from {path}");
    }

    // -- Settings --

    private async Task ShowSettingsAsync()
    {
        // Refreshed first so the cache line is current.
        await _settingsPage.RefreshCacheAsync();
        static string OnOff(bool on) => on ? "on" : "off";
        Say($"""
            Settings
              folder            {_settingsPage.SaveFolderText}
              quality           {DownloadOptions.Qualities[_settingsPage.QualityIndex]} (of {string.Join(", ", DownloadOptions.Qualities)})
              dramas            {_settingsPage.DramasName}
              episodes          {_settingsPage.EpisodesName}
              subtitles         {OnOff(_settingsPage.Subtitles)}
              merge             {OnOff(_settingsPage.Merge)}
              deleteaftermerge  {OnOff(_settingsPage.DeleteAfterMerge)}
              h264              {OnOff(_settingsPage.H264Copy)}
              overwrite         {OnOff(_settingsPage.Overwrite)}
              theme             {_shell.Theme}
              library           {_settingsPage.LibraryLine}
              cache             {_settingsPage.CacheLine}
            """);
    }

    private async Task SetAsync(string[] args)
    {
        // The value is everything after the setting name, so a folder path may contain spaces. on
        // is null unless the value is exactly "on" or "off" in any case.
        var value = string.Join(' ', args.Skip(1));
        bool? on = value.ToLowerInvariant() switch { "on" => true, "off" => false, _ => null };
        switch (args.FirstOrDefault()?.ToLowerInvariant())
        {
            case "folder" when value.Length > 0:
                _settingsPage.ChangeFolder(value);
                break;
            // The quality must equal one of the offered names exactly, case included. Anything
            // else falls to the next case, which prints the choices.
            case "quality" when DownloadOptions.Qualities.ToList().IndexOf(value) is var index and >= 0:
                _settingsPage.ChooseQuality(index);
                break;
            case "quality":
                Say($"Quality is one of {string.Join(", ", DownloadOptions.Qualities)}.");
                return;
            case "dramas":
                if (!Step(value, DownloadOptions.DramaSteps, () => _host.Options.Current.DramasAtOnce, _settingsPage.CycleDramas))
                {
                    Say($"Dramas at once is one of {string.Join(", ", DownloadOptions.DramaSteps)}.");
                    return;
                }
                break;
            case "episodes":
                // The episode steps depend on the current number of dramas at once, so they are
                // read here rather than fixed.
                var steps = DownloadOptions.EpisodeStepsFor(_host.Options.Current.DramasAtOnce);
                if (!Step(value, steps, () => _host.Options.Current.EpisodesAtOnce, _settingsPage.CycleEpisodes))
                {
                    Say($"{_settingsPage.EpisodesTip}: one of {string.Join(", ", steps)}.");
                    return;
                }
                break;
            case "subtitles" when on is { } subtitles:
                _settingsPage.SetSubtitles(subtitles);
                break;
            case "merge" when on is { } merge:
                _settingsPage.SetMerge(merge);
                break;
            case "deleteaftermerge" when on is { } delete:
                // The warning is printed, but the setter is still called, and the view model
                // decides what happens.
                if (delete && !_settingsPage.CanDeleteAfterMerge) Say("Deleting after a merge needs merge on.");
                _settingsPage.SetDeleteAfterMerge(delete);
                break;
            case "h264" when on is { } h264:
                _settingsPage.SetH264Copy(h264);
                break;
            case "overwrite" when on is { } overwrite:
                _settingsPage.SetOverwrite(overwrite);
                break;
            case "theme" when Enum.TryParse<ThemeMode>(value, true, out var theme) && Enum.IsDefined(theme):
                // Light is 0 and Dark is 1; any other defined value, such as System, is 2.
                _settingsPage.ChooseTheme(theme switch { ThemeMode.Light => 0, ThemeMode.Dark => 1, _ => 2 });
                break;
            // These names reach here only when the value was neither on nor off.
            case "subtitles" or "merge" or "deleteaftermerge" or "h264" or "overwrite":
                Say($"{args[0]} is on or off.");
                return;
            default:
                Say("set folder|quality|dramas|episodes|subtitles|merge|deleteaftermerge|h264|overwrite|theme <value>");
                return;
        }
        // After any accepted change the whole settings list is printed again.
        await ShowSettingsAsync();
    }

    /// <summary>Cycles a setting through its steps until it stands at <paramref name="value"/>; false when that is not a step.</summary>
    private static bool Step(string value, IReadOnlyList<int> steps, Func<int> current, Action cycle)
    {
        // NumberStyles.None refuses signs, spaces and separators, so "+4" or " 4" is not a step.
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var wanted) || !steps.Contains(wanted)) return false;
        // Cycles at most once per step, so the loop ends even if the setting never reaches the
        // value. With steps [1, 2, 3], the value at 1 and 3 wanted, it cycles twice.
        for (var i = 0; i < steps.Count && current() != wanted; i++) cycle();
        return true;
    }

    // -- Account, licence and updates --

    private void ShowAccount()
    {
        // Signed in, it prints the name and handle; signed out, it prints the fixed signed-out
        // title and text.
        Say(_accountPage.IsSignedIn
            ? $"TikTok: {_accountPage.Name} {_accountPage.Handle}"
            : $"TikTok: {AccountViewModel.SignedOutTitle}. {AccountViewModel.SignedOutText}");
        Say(Parts(_accountPage.Row.Title, _accountPage.Row.Detail));
    }

    private void ShowLicence()
    {
        Say("Licence: " + _plan.Subtitle);
        if (_plan.ProblemNotice is { } problem) Say(problem + (_plan.ProblemFix is { } fix ? $" [{fix.Label}]" : ""));
        // The plan and today's usage lines are printed only when the view model shows those parts.
        if (_plan.Shows(AccountPart.Plan))
            Say($"{_plan.TilePlanName} · {_plan.StatusPill} · {_plan.Headline.Lead}{_plan.Headline.Emphasis}{_plan.Headline.Tail}. {_plan.DetailLine}");
        if (_plan.Shows(AccountPart.Today))
            Say(_plan.TodayProblem?.Text ?? $"Today: {_plan.UsageCount}{_plan.UsageTail}" + (_plan.UsageLeft is { } left ? $" · {left}" : ""));
        Say($"{_plan.ThisPcLabel}: {_plan.PcName}");
    }

    private async Task BuyAsync(string which)
    {
        _plan.Closed();
        // Plans are loaded only when they are not loaded yet.
        if (_plan.PlansStep != PlansStep.Loaded) await _plan.LoadPlansAsync();
        // An id is matched in any case. A number is taken from the last list only when that item
        // is a plan option, so "buy 2" after another list finds nothing.
        var offer = _plan.PlanOptions.FirstOrDefault(o => o.Id.Equals(which, StringComparison.OrdinalIgnoreCase))
            ?? (int.TryParse(which, out var n) && n >= 1 && n <= _list.Count ? _list[n - 1] as AccountPlanOption : null);
        if (offer is null)
        {
            Say(_plan.PlansFailed?.Text ?? $"Buy one of: {string.Join(", ", _plan.PlanOptions.Select(o => o.Id))}.");
            return;
        }
        await _plan.BuyAsync(offer.Id);
        Say(_plan.BuyNotice?.Text ?? _plan.SuccessNotice ?? "");
    }

    private async Task UpdateAsync(string what)
    {
        switch (what.ToLowerInvariant())
        {
            // An empty word runs nothing new and just reports the current status after the wait.
            case "":
                break;
            case "check":
                _updates.CheckNow();
                break;
            case "now":
                // An open prompt with a primary button takes "now"; otherwise an update is
                // started.
                if (_prompt.IsOpen && _prompt.CanPrimary) _prompt.Primary();
                else _updates.Update();
                break;
            default:
                Say("update, update check or update now.");
                return;
        }
        // Waits up to ten minutes while a check or download is running. After that time the
        // current status is printed anyway.
        await WaitForAsync(_updater, () => _updater.State is not (UpdateState.Checking or UpdateState.Downloading), 600);
        Say("Updates: " + _updates.StatusText);
        if (_prompt.ShowsButton) Say($"{_prompt.ButtonText}: {_prompt.NotesText}");
    }

    /// <summary>The bug report: redacted, saved beside the logs.</summary>
    private void Report()
    {
        var now = DateTimeOffset.Now;
        // Each section is a heading with name and value pairs, built from the current state of the
        // view models.
        List<BugReportSection> sections =
        [
            new("App", [new("Version", Version), new("System", RuntimeInformation.OSDescription),
                new(".NET", Environment.Version.ToString()), new("Data folder", _paths.Root)]),
            new("TikTok", [new("Signed in", _account.IsSignedIn ? "yes" : "no")]),
            new("Licence", [new("Plan", _plan.Subtitle), new("Support", _licence.SupportInfo)]),
            new("Downloads", [new("Rows", _downloads.AllCount.ToString(CultureInfo.InvariantCulture)),
                new("Failed", _downloads.FailedCount.ToString(CultureInfo.InvariantCulture))]),
            new("Library", [new("Folder", _library.Folder), new("Size", _settingsPage.LibraryLine)]),
            new("Updates", [new("Status", _updates.StatusText)]),
        ];
        // Only the last 200 lines of the app log are included. The crash log is included in full
        // when it exists.
        var log = File.Exists(_appLog.AppLogPath) ? File.ReadLines(_appLog.AppLogPath).TakeLast(200).ToList() : [];
        var crash = File.Exists(_appLog.CrashLogPath) ? File.ReadAllText(_appLog.CrashLogPath) : null;
        // The user profile folder is passed to BugReport.Build with the sections, log lines and
        // crash text.
        var report = BugReport.Build(now, sections, log, crash, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        // The folder is created if it is missing. The local time in the name keeps reports made in
        // different seconds apart.
        var path = Path.Combine(Directory.CreateDirectory(_appLog.Folder).FullName, $"bug-report-{now:yyyyMMdd-HHmmss}.txt");
        File.WriteAllText(path, report.Full);
        Say(report.Summary);
        Say("Saved: " + path);
    }

    private async Task GoAsync(string name)
    {
        // Renamed maps the typed name to a page key, and IsKnown rejects anything not in the menu.
        var page = PageKeys.Renamed(name.ToLowerInvariant());
        if (!PageKeys.IsKnown(page))
        {
            Say($"There's no page \"{name}\". The pages: {string.Join(", ", PageKeys.Menu)}.");
            return;
        }
        _shell.Navigate(page);
        if (page == PageKeys.Links) Say("Links: paste them with links <links or ids>.");
        else await RunAsync(page == PageKeys.Ranking ? "ranking trending" : page);
    }

    // -- Lists and words --

    /// <summary>Writes the items numbered; they become the list the numbers of the next command refer to.</summary>
    private void Number(IEnumerable<object> items, bool append = false)
    {
        // Without append the last list is replaced; with append the numbers go on from where it
        // ended.
        if (!append) _list.Clear();
        // The items are copied first, so a source that changes while printing does not affect the
        // loop. Each number is right-aligned to three places.
        foreach (var item in items.ToList())
        {
            _list.Add(item);
            Say($"{_list.Count,3}. {Line(item)}");
        }
    }

    /// <summary>
    /// A card with a folder is matched before a plain card, so library cards print their folder
    /// details and catalogue cards print rank, episodes, views and flag.
    /// </summary>
    private string Line(object item) => item switch
    {
        CardModel { Folder: not null } card => Parts(card.Title, card.Meta, card.FolderOnly ? "no TikTok details" : ""),
        CardModel card => (card.Rank is { } rank ? $"#{rank} " : "") + Parts(card.Title,
            card.Episodes > 0 && !card.Meta.StartsWith($"{card.Episodes} eps", StringComparison.Ordinal) ? $"{card.Episodes} eps" : "",
            card.Meta, card.Views.Length > 0 ? card.Views + " views" : "",
            card.FlagWith(_marks) is var flag and not CardFlag.None ? flag.ToString() : ""),
        VideoCard video => Parts(video.Title, "@" + video.Author, video.Length, "TikTok video"),
        ProfileCard profile => Parts(profile.Title, profile.Name, Units.Count(profile.Videos.Count, "video"), "creator"),
        DownloadRow row => Parts(row.Title, row.Sub, row.ShowBar ? $"{row.Percent:0}%" : "", row.IsRunning ? row.Speed + " MB/s" : "")
            + (row.ShowAction ? $" [{row.ActionLabel}]" : ""),
        FilterPill pill => $"{pill.Name}: {pill.Value} — "
            + string.Join(" · ", pill.Options.Skip(1).Select((option, index) => $"{index + 1} {option.Label}")),
        AccountPlanOption offer => Parts(offer.Title, $"{offer.Price} {offer.Period}", offer.Detail, offer.Badge ?? "") + $" (buy {offer.Id})",
        _ => item.ToString() ?? "",
    };

    /// <summary>The <paramref name="n"/>th of <paramref name="items"/>, or null after saying why there is none.</summary>
    private T? Numbered<T>(string n, IReadOnlyList<T> items, string what) where T : class
    {
        // Numbers are 1-based. NumberStyles.None refuses "+2", " 2" and "-1".
        if (int.TryParse(n, NumberStyles.None, CultureInfo.InvariantCulture, out var i) && i >= 1 && i <= items.Count) return items[i - 1];
        // An empty list and a bad number get different messages; an empty argument is called
        // "Nothing".
        Say(items.Count == 0 ? $"There's no list to take {what} from yet."
            : $"{(n.Length == 0 ? "Nothing" : n)} isn't a number on the list (1 to {items.Count}): give {what}.");
        return null;
    }

    /// <summary>The <paramref name="n"/>th of the last list when it is <paramref name="what"/>, or null after saying why not.</summary>
    private T? Take<T>(string n, string what, Func<T, bool>? fits = null) where T : class
    {
        var item = Numbered(n, _list, what);
        // A number that is on the list but of another type, or that fails the fits test, is named
        // in the message. A bad number has already been reported by Numbered.
        if (item is T taken && (fits?.Invoke(taken) ?? true)) return taken;
        if (item is not null) Say($"{n} on the list isn't {what}.");
        return null;
    }

    /// <summary>
    /// The action label, when there is one, is shown as a bracketed button after the title and
    /// detail.
    /// </summary>
    private static string Message(GridMessage message)
        => Parts(message.Title, message.Detail) + (message.ActionLabel is { } label ? $" [{label}]" : "");

    private static string Parts(params string[] parts) => string.Join(" · ", parts.Where(part => part.Length > 0));

    private static string HeldText(string reason, int freeLimit)
        => reason.StartsWith("offline", StringComparison.Ordinal) ? LicenceWords.FreeOffline
            : reason == "limit" ? $"Today's {freeLimit} free dramas are used" : LicenceWords.KeyProblem(reason);

    /// <summary>"1-5,8" as its numbers; empty when it isn't such a list.</summary>
    private static HashSet<int> NumbersOf(string text)
    {
        // Each comma part is one number or a "from-to" range. "1-5,8" gives 1 to 5 and 8.
        HashSet<int> numbers = [];
        foreach (var part in text.Split(',', StringSplitOptions.TrimEntries))
        {
            var ends = part.Split('-');
            // Any part that is empty, has more than one dash, or holds a non-number makes the
            // whole result empty.
            if (ends.Length is < 1 or > 2 || !ends.All(e => int.TryParse(e, NumberStyles.None, CultureInfo.InvariantCulture, out _))) return [];
            var (from, to) = (int.Parse(ends[0], CultureInfo.InvariantCulture), int.Parse(ends[^1], CultureInfo.InvariantCulture));
            // A reversed range such as "5-3" adds nothing for that part but does not fail.
            for (var n = from; n <= to; n++) numbers.Add(n);
        }
        return numbers;
    }

    private static string Ranges(IReadOnlyList<int> numbers)
    {
        List<string> runs = [];
        // Walks ascending numbers, collapsing each run of consecutive values: [1, 2, 3, 5] gives
        // "1-3,5", and an empty list gives "none".
        for (var i = 0; i < numbers.Count; i++)
        {
            var from = numbers[i];
            while (i + 1 < numbers.Count && numbers[i + 1] == numbers[i] + 1) i++;
            runs.Add(from == numbers[i] ? $"{from}" : $"{from}-{numbers[i]}");
        }
        return runs.Count == 0 ? "none" : string.Join(",", runs);
    }

    /// <summary>Until <paramref name="ready"/> holds, asked again at each change the source raises; at most <paramref name="seconds"/>.</summary>
    private static async Task WaitForAsync(INotifyPropertyChanged source, Func<bool> ready, double seconds)
    {
        // Returns at once when the condition already holds, without subscribing.
        if (ready()) return;
        // Continuations run asynchronously, so the awaiting command goes on outside the
        // PropertyChanged handler that completed the wait.
        TaskCompletionSource done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        PropertyChangedEventHandler check = (_, _) =>
        {
            if (ready()) done.TrySetResult();
        };
        source.PropertyChanged += check;
        try
        {
            // A timeout is swallowed, so the caller goes on and prints whatever state there is.
            // The handler is removed in every case.
            await done.Task.WaitAsync(TimeSpan.FromSeconds(seconds));
        }
        catch (TimeoutException)
        {
        }
        finally
        {
            source.PropertyChanged -= check;
        }
    }
}
