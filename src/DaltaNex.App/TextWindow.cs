using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using DaltaNex.Bridge;
using DaltaNex.Presentation;
using DaltaNex.Presentation.Account;
using DaltaNex.Presentation.Diagnostics;
using DaltaNex.Presentation.Discover;
using DaltaNex.Presentation.Downloads;
using DaltaNex.Presentation.Drama;
using DaltaNex.Presentation.Library;
using DaltaNex.Presentation.Licensing;
using DaltaNex.Presentation.Player;
using DaltaNex.Presentation.Settings;
using DaltaNex.Presentation.Shell;
using DaltaNex.Presentation.Updates;
using DaltaNex.Services;
using AppPaths = DaltaNex.Presentation.AppPaths;
using AppSettings = DaltaNex.Presentation.Settings.AppSettings;

namespace DaltaNex.App;

/// <summary>
/// The program in a text window, standing in for the WinForms window that is not part of this
/// build: the real classes composed on one UI thread in the order the code asks, typed commands
/// (<see cref="RunCommandAsync"/>) in place of clicks, and what the view models show written out,
/// the toasts and the banner as they change.
/// </summary>
public sealed partial class TextWindow
{
    private readonly UiLoop _loop;
    private readonly TextWriter _out;
    private readonly TextReader _input;
    private readonly Lock _saying = new();
    private StringBuilder? _said;
    private readonly TaskCompletionSource _quit = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private readonly AppPaths _paths;
    private readonly AppLog _appLog;
    private readonly AppSettingsStore _settings;
    private readonly IUiThread _ui;
    private readonly ToastViewModel _toasts;
    private readonly ShellViewModel _shell;
    private readonly HttpTikTokPage _page;
    private readonly CookieStoreAccount _account;
    private readonly SignInGate _gate;
    private readonly EngineHost _host;
    private readonly EngineLicence _licence;
    private readonly BrowseViewModel _browse;
    private readonly LatestViewModel _latest;
    private readonly DownloadsViewModel _downloads;
    private readonly DramaSheetViewModel _sheet;
    private readonly LibraryViewModel _library;
    private readonly CardMarks _marks;
    private readonly SettingsViewModel _settingsPage;
    private readonly PlanViewModel _plan;
    private readonly AccountViewModel _accountPage;
    private readonly LicencePlayerPlan _playerPlan;
    private readonly AppUpdater _updater;
    private readonly UpdatesViewModel _updates;
    private readonly UpdatePromptViewModel _prompt;

    /// <summary>The version this copy runs, as the header writes it.</summary>
    public static string Version { get; } = typeof(TextWindow).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "0";

    /// <summary>True once <c>quit</c> has saved the queue and ended the engine.</summary>
    public bool HasQuit => _quit.Task.IsCompleted;

    /// <summary>Reads commands from the console until <c>quit</c>, or until the input ends.</summary>
    public static async Task Main()
    {
        VelopackUpdateEngine.RunStartupHooks();
        Console.WriteLine($"DaltaNex {Version}. Type help for the commands.");
        var window = await StartAsync(Console.Out, Console.In);
        while (!window.HasQuit)
        {
            var read = Task.Run(Console.In.ReadLine);
            if (await Task.WhenAny(read, window._quit.Task) != read) break;
            await window.RunCommandAsync(read.Result ?? "quit");
        }
    }

    /// <summary>
    /// Composes the program on a UI thread of its own. <paramref name="input"/> answers what the
    /// program asks back (the sign-in form's username).
    /// </summary>
    public static async Task<TextWindow> StartAsync(TextWriter output, TextReader? input = null)
    {
        ArgumentNullException.ThrowIfNull(output);
        UiLoop loop = new();
        TextWindow? window = null;
        await loop.RunAsync(() =>
        {
            window = new TextWindow(loop, output, input ?? TextReader.Null);
            return Task.CompletedTask;
        });
        return window!;
    }

    /// <summary>Runs one typed command on the UI thread and returns what it wrote.</summary>
    public async Task<string> RunCommandAsync(string line)
    {
        ArgumentNullException.ThrowIfNull(line);
        StringBuilder said = new();
        lock (_saying) _said = said;
        try
        {
            await _loop.RunAsync(() => RunAsync(line.Trim()));
        }
        finally
        {
            lock (_saying) _said = null;
        }
        if (HasQuit) _loop.Stop();
        return said.ToString();
    }

    private TextWindow(UiLoop loop, TextWriter output, TextReader input)
    {
        _loop = loop;
        _out = output;
        _input = input;

        // The data folder first: reading it moves the legacy folder, which only happens while the
        // new one does not exist yet.
        _paths = new AppPaths(Services.AppPaths.DataDir);
        _appLog = new AppLog(_paths.LogsFolder);
        Action<string> log = _appLog.Info;
        loop.Failed = e =>
        {
            _appLog.Crash("UI thread", e, Version);
            Say("Error: " + e.Message);
        };
        _settings = AppSettingsStore.Load(_paths.SettingsFile, _appLog);
        _ui = SynchronizationContextUiThread.ForCurrentThread();

        _toasts = new ToastViewModel();
        _shell = new ShellViewModel(_settings);
        _page = new HttpTikTokPage();
        _account = new CookieStoreAccount(_page, AskUserName, Say);
        _gate = new SignInGate(_account, _toasts);

        _host = EngineHost.Start(_ui, _settings, _page, log);
        // Before anything queues: until it runs, no download asks the licence.
        _licence = _host.StartLicence(_ui);

        SavedLists saved = new(_host.ListsFolder, log);
        _browse = new BrowseViewModel(_host.Catalog, _settings, log, gate: _gate, saved: saved);
        _latest = new LatestViewModel(_host.Catalog, log, saved: saved);
        _downloads = new DownloadsViewModel(_host.Queue, _toasts, log, _gate);
        _sheet = new DramaSheetViewModel(_host.Details, _host.Options, _downloads, _toasts, log);
        _library = new LibraryViewModel(_host.Library, _downloads, _toasts, log);
        _marks = new CardMarks(_library, _downloads);
        _settingsPage = new SettingsViewModel(_host.Options, _shell, _settings, _library, _host.Cache, _toasts, Version);
        _plan = new PlanViewModel(_licence, _toasts, log);
        _accountPage = new AccountViewModel(_account, _toasts, _plan, log);
        _playerPlan = new LicencePlayerPlan(_licence, EngineHost.UnlockForPlayerAsync);
        _updater = VelopackUpdateEngine.Create(Version, log) is { } engine
            ? new AppUpdater(engine, TimeProvider.System, Version, () => _shell.ActiveDownloads > 0, RequestQuit, log)
            : AppUpdater.Off(Version);
        _updater.Restore(_settings.Current.CheckUpdatesAutomatically, _settings.Current.LastUpdateCheck);
        _updates = new UpdatesViewModel(_updater, _toasts, TimeProvider.System,
            (on, last) => _settings.Update(s => s with { CheckUpdatesAutomatically = on, LastUpdateCheck = last }),
            openLink: url => _plan.OpenLink(url));
        _prompt = new UpdatePromptViewModel(_updater);

        // What the window would do for them.
        _browse.SignIn = _latest.SignIn = _sheet.SignIn = _downloads.SignIn = _gate.LogIn;
        _downloads.ShowPage = _library.ShowDownloads = () => _shell.Navigate(PageKeys.Downloads);
        _library.ShowBrowse = () => _shell.Navigate(PageKeys.Browse);
        _downloads.SeePlans = () => _accountPage.Open(AccountOpening.Plans);
        _downloads.OutOfFree = () => _accountPage.Open(AccountOpening.OutOfFree);
        _downloads.OpenFolder = OpenFolder;
        _library.OpenFolder = OpenFolder;
        _sheet.Play = card => _ = PlayAsync(card.Id, _sheet.PlayFrom, null);
        _library.Play = item => _ = PlayAsync(item.DramaId, 1, item);
        _plan.ShowAccount = () => _accountPage.Open();
        _plan.OpenPage = url =>
        {
            if (!url.StartsWith("https://", StringComparison.Ordinal) || !_licence.OpenInBrowser(url)) Say("Open: " + url);
        };
        _plan.UpdateApp = () => _updates.Update();
        _plan.DownloadsRunning = () => _downloads.GoingCount > 0;
        _plan.PauseDownloads = _downloads.PauseGoing;
        _plan.ResumeDownloads = _downloads.ResumeDramas;
        _settingsPage.ResetApp = () =>
        {
            // The app's own half first, so the options adapter re-reads both halves at their defaults.
            _settings.Update(_ => new AppSettings());
            _host.ResetSettings();
            return Task.CompletedTask;
        };
        _settingsPage.ReportBug = () =>
        {
            Report();
            return Task.CompletedTask;
        };
        _host.DramaHeld += (_, e) => _ui.Post(() => _toasts.ShowProblem(e.Title + " · " + HeldText(e.Reason, e.FreeLimit)));
        _downloads.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DownloadsViewModel.ActiveCount)) _shell.ActiveDownloads = _downloads.ActiveCount;
        };

        // What shows without being asked for: toasts, the banner and the update window.
        _toasts.PropertyChanged += (_, _) =>
        {
            if (_toasts.Current is { } toast) Say("» " + toast.Text + (toast.ActionLabel is { } label ? $" [{label}]" : ""));
        };
        _shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ShellViewModel.Banner))
                Say(_shell.Banner.Kind == BannerKind.None ? "▌ (banner closed)"
                    : "▌ " + _shell.Banner.Text + (_shell.Banner.ActionLabel is { } label ? $" [{label}: resume]" : ""));
        };
        _prompt.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(UpdatePromptViewModel.IsOpen) && _prompt.IsOpen)
                Say($"{UpdateText.PromptTitle}: {_prompt.FromVersion} → {_prompt.ToVersion}. {_prompt.NotesText} [{UpdateText.UpdateNowLabel}: update now]");
        };

        // The last run's queue comes back paused; the banner offers to resume it.
        var restored = _host.RestoreQueue();
        if (restored > 0)
        {
            _shell.BannerAction = () =>
            {
                _host.ResumeAll();
                _shell.BannerAction = null;
                _shell.Banner = StatusBanner.None;
            };
            _shell.Banner = new StatusBanner(BannerKind.Info,
                $"{Units.Count(restored, "download")} from last time, paused", "Resume all");
        }
        _ = _host.Tools.EnsureAsync();
        _ = _library.ActivateAsync();
        _updater.Start();
    }

    /// <summary>What the updater's restart asks of the window: the same as <c>quit</c>.</summary>
    private void RequestQuit() => _ui.Post(Quit);

    /// <summary>Saves the queue and ends the engine; an update that is ready goes to the installer.</summary>
    private void Quit()
    {
        if (HasQuit) return;
        _host.Shutdown();
        _updater.FinishOnQuit();
        _updater.Dispose();
        _quit.TrySetResult();
    }

    private void OpenFolder(string path, string? note) => Say((note is null ? "" : note + ": ") + path);

    /// <summary>The sign-in form's username: the one given with the command, else asked for.</summary>
    private string? AskUserName()
    {
        var name = _signInName;
        _signInName = null;
        if (name is not null) return name;
        Say("Log in to TikTok. Username:");
        return _input.ReadLine();
    }

    private void Say(string text)
    {
        lock (_saying)
        {
            _out.WriteLine(text);
            _out.Flush();
            _said?.AppendLine(text);
        }
    }

    /// <summary>The UI thread: one thread running what is posted to it, in order.</summary>
    private sealed class UiLoop : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _work = [];

        public UiLoop() => new Thread(Run) { IsBackground = true, Name = "UI" }.Start();

        /// <summary>What an exception that escaped a posted callback is shown and logged by.</summary>
        public Action<Exception>? Failed { get; set; }

        public override void Post(SendOrPostCallback d, object? state)
        {
            // What is posted once the window has closed is dropped.
            try { _work.Add((d, state)); }
            catch (InvalidOperationException) { }
        }

        public void Stop() => _work.CompleteAdding();

        /// <summary>Runs <paramref name="work"/> on this thread; the task ends when the work's does, at once when the loop has stopped.</summary>
        public Task RunAsync(Func<Task> work)
        {
            if (_work.IsAddingCompleted) return Task.CompletedTask;
            TaskCompletionSource done = new(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(async _ =>
            {
                try
                {
                    await work();
                    done.SetResult();
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            }, null);
            return done.Task;
        }

        private void Run()
        {
            SetSynchronizationContext(this);
            foreach (var (callback, state) in _work.GetConsumingEnumerable())
            {
                try { callback(state); }
                catch (Exception e) { Failed?.Invoke(e); }
            }
        }
    }
}
