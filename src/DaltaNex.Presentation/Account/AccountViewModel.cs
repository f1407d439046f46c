using System.ComponentModel;
using DaltaNex.Presentation.Licensing;
using DaltaNex.Presentation.Shell;

namespace DaltaNex.Presentation.Account;

/// <summary>
/// The account panel: TikTok sign-in status and actions.
///
/// Login, switch and log-out all come from the official TikTok sign-in window: one sign-in
/// button, automatic detection when the account changes, and a logout that removes only from
/// the data DaltaNex logged into instead of deleting the whole WebView2 data folder. This
/// panel just shows the status and buttons.
///
/// When the app plan screens are present they take over the identity block: the signed-out
/// nudge, the name, the attention mark and the subscription plate all read from that one
/// model, so the two never disagree. Signed in with a free plan stays TikTok-only here: the
/// row's bottom box is already who you are in DaltaNex.
/// </summary>
public sealed class AccountViewModel : ObservableObject
{
    public const string SignedOutTitle = "Not signed in";
    public const string SignedOutText = "Sign in once to enable search and downloads.";
    public const string LogInLabel = "Log in to TikTok";
    public const string SwitchLabel = "Switch account";
    public const string LogOutLabel = "Log out";
    public const string SwitchNotClearedText =
        "Couldn't fully clear the previous session. Restart DaltaNex, then switch account.";
    public const string LogOutNotClearedText =
        "Logged out, but the old session may stay until DaltaNex restarts.";

    private readonly ITikTokAccount _tiktok;
    private readonly ToastViewModel _toasts;
    private readonly Action<string>? _log;
    private bool _isOpen;
    private bool _busy;

    /// <summary>
    /// Plan and log are optional. Without Plan the row falls back to SignedInAs and Subtitle is
    /// empty.
    /// </summary>
    public AccountViewModel(ITikTokAccount tiktok, ToastViewModel toasts, PlanViewModel? plan = null,
        Action<string>? log = null)
    {
        ArgumentNullException.ThrowIfNull(tiktok);
        ArgumentNullException.ThrowIfNull(toasts);
        _tiktok = tiktok;
        _toasts = toasts;
        Plan = plan;
        _log = log;
        // Every TikTok change raises the full set of identity properties, including Row. That
        // keeps the rail row and the panel in step.
        tiktok.Changed += (_, _) => Changed();
        if (plan is not null)
        {
            // A plan change only affects Row and Subtitle. The TikTok fields do not depend on it,
            // so they are not raised here.
            plan.PropertyChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(Row));
                OnPropertyChanged(nameof(Subtitle));
            };
        }
    }

    /// <summary>
    /// The licence card's model, when the app has one. Null means the plumbing screens are
    /// not in this build and the panel keeps its TikTok-only behaviour.
    /// </summary>
    public PlanViewModel? Plan { get; }

    /// <summary>Whether the panel is open. Escape still means Stop first.</summary>
    public bool IsOpen
    {
        get => _isOpen;
        private set => SetProperty(ref _isOpen, value);
    }

    public string Title => "Account";

    /// <summary>
    /// How much the plan pays and until when, under the title in small muted text. Empty while
    /// the licence is not known: the overlay retires itself when there is nothing to say, and
    /// a paid plan whose date never arrived reads as still checking rather than as nothing.
    /// </summary>
    public string Subtitle => Plan?.Subtitle ?? "";

    /// <summary>
    /// The identity block, the one the row at the bottom of the rail also reads. Signed in
    /// with the plan screens: the whole picture from Rust. Signed in with just the TikTok
    /// identity: a row with the plan unknown, so the sign-in nudge and the plate still work
    /// on screens that have no licence. Signed out: the nudge.
    /// </summary>
    public AccountRowModel Row
    {
        get
        {
            if (!_tiktok.IsSignedIn) return AccountRowModel.SignedOut;
            // A session can be signed in before its user is read. An empty user shows as "TikTok
            // account" with no initials.
            var user = _tiktok.User ?? new TikTokUser("", "");
            // RowFor may return null. The TikTok-only row is then used, with the plan left unknown
            // rather than shown as Free.
            return Plan?.RowFor(user) ?? AccountRowModel.SignedInAs(user);
        }
    }

    public bool IsSignedIn => _tiktok.IsSignedIn;
    public string Name => _tiktok.User?.DisplayName ?? "TikTok account";
    public string Handle => _tiktok.User?.HandleText ?? "";
    public string Initials => _tiktok.User?.Initials ?? "";
    public string? AvatarUrl => _tiktok.User?.AvatarUrl;

    public bool IsBusy
    {
        get => _busy;
        private set => SetProperty(ref _busy, value);
    }

    /// <summary>What a screen reader says for the TikTok card, on its own.</summary>
    public string TikTokAccessibleName
    {
        get
        {
            // Signed out, the reader gets the same title and explanation the card shows.
            if (!IsSignedIn) return "TikTok: " + SignedOutTitle + ". " + SignedOutText;
            return Handle.Length == 0 ? "TikTok: " + Name : "TikTok: " + Name + ", " + Handle;
        }
    }

    /// <summary>Opens the panel from one row of the rail, which is what tells the plan card why.</summary>
    public void Open(AccountOpening opening = AccountOpening.Row)
    {
        IsOpen = true;
        Plan?.Opened(opening);
    }

    public void Close()
    {
        // This guard means Plan.Closed is only sent for a panel that was open, even if Close is
        // called twice.
        if (!IsOpen) return;
        IsOpen = false;
        Plan?.Closed();
    }

    public Task LogInAsync() => RunAsync(() => _tiktok.SignInAsync());

    /// <summary>Ends the current session here, then opens the window for another account.</summary>
    public Task SwitchAccountAsync() => RunAsync(async () =>
    {
        // Signing in only happens after the old session has been cleared. Otherwise the window
        // could come back with the old account and look like a switch.
        if (!await _tiktok.SignOutAsync())
        {
            _log?.Invoke("Account: switching stopped, the previous session couldn't be cleared.");
            _toasts.ShowProblem(SwitchNotClearedText);
            return;
        }

        await _tiktok.SignInAsync();
    });

    /// <summary>Logs out without opening anything.</summary>
    public Task LogOutAsync() => RunAsync(async () =>
    {
        if (!await _tiktok.SignOutAsync()) _toasts.ShowProblem(LogOutNotClearedText);
    });

    private async Task RunAsync(Func<Task> work)
    {
        // A second press while work is running is dropped, not queued, and its task completes at
        // once.
        if (IsBusy) return;
        IsBusy = true;
        try { await work(); }
        finally
        {
            // These run in finally, so a failed sign-in or sign-out still unlocks the buttons and
            // re-reads the account.
            IsBusy = false;
            Changed();
        }
    }

    private void Changed()
    {
        OnPropertyChanged(nameof(Row));
        OnPropertyChanged(nameof(IsSignedIn));
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Handle));
        OnPropertyChanged(nameof(Initials));
        OnPropertyChanged(nameof(AvatarUrl));
        OnPropertyChanged(nameof(TikTokAccessibleName));
    }
}
