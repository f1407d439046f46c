using System.ComponentModel;
using DaltaNex.Presentation.Shell;

namespace DaltaNex.Presentation.Updates;

/// <summary>
/// Everything on the Updates section — the state, the two ways back to a check, the restart and
/// the setting that remembers the choice.
///
/// Presentation only: it reads <see cref="AppUpdater"/>'s state and forwards the user's clicks.
/// What a check or a download means is the application's; what the state means is
/// <see cref="AppUpdater"/>'s, and is not recomputed here.
/// </summary>
public sealed class UpdatesViewModel : ObservableObject
{
    private readonly AppUpdater _updater;
    private readonly ToastViewModel _toasts;
    private readonly TimeProvider _clock;
    private readonly Action<bool, DateTimeOffset?> _save;
    private readonly Action<string>? _openLink;

    /// <summary>
    /// Whether the user asked this page to update, so that what the check finds is followed up.
    /// </summary>
    private bool _updateAsked;

    /// <summary>
    /// Whether the toast this page raised to send the user to the website is standing — the shell
    /// holds one toast at a time, so check results are not shown over it.
    /// </summary>
    private bool _websiteOffered;

    public UpdatesViewModel(AppUpdater updater, ToastViewModel toasts,
        TimeProvider? clock = null, Action<bool, DateTimeOffset?>? save = null, Func<bool>? quietReady = null,
        Action<string>? openLink = null)
    {
        ArgumentNullException.ThrowIfNull(updater);
        ArgumentNullException.ThrowIfNull(toasts);

        _updater = updater;
        _toasts = toasts;
        _clock = clock ?? TimeProvider.System;
        _save = save ?? ((_, _) => { });
        _openLink = openLink;

        _updater.PropertyChanged += OnUpdaterChanged;

        // A finished download raises the restart toast from this end, unless quietReady holds it back.
        _updater.UpdateReady += (_, _) =>
        {
            if (!(quietReady?.Invoke() ?? false))
            {
                _toasts.Show(UpdateText.ReadyToast, UpdateText.RestartNowLabel, RestartNow);
            }
        };

        // A check this page's button started hands what it found to the update prompt.
        _updater.UpdateFound += (_, _) =>
        {
            // Checks started elsewhere, such as background ones, are not turned into a prompt by
            // this page.
            if (!_updateAsked)
            {
                return;
            }

            // Cleared before RequestOffer, so FollowUpdateAsked sees no pending request and does
            // not also raise the website toast.
            _updateAsked = false;
            _updater.RequestOffer();
        };

        _updater.ManualCheckUpToDate += (_, _) =>
        {
            // Not shown over a standing offer of the website.
            if (!_websiteOffered)
            {
                _toasts.Show(UpdateText.UpToDateToast);
            }
        };

        _updater.ManualCheckFailed += (_, _) =>
        {
            if (!_websiteOffered)
            {
                _toasts.ShowProblem(UpdateText.CheckFailedToast);
            }
        };
    }

    public string StatusText => UpdateText.Status(_updater, _clock.GetUtcNow(), _clock.LocalTimeZone);

    /// <summary>True once there is a release waiting on the next restart.</summary>
    public bool ShowsRestart => _updater.State is UpdateState.Ready
        or UpdateState.ReadyWaitingForDownloads or UpdateState.Restarting;

    /// <summary>The check button shows whenever the restart button does not.</summary>
    public bool ShowsCheck => !ShowsRestart;

    /// <summary>False while a check or a download is already running, and while the platform can do neither.</summary>
    public bool CanCheck => _updater.CanCheckNow;

    /// <summary>Only while an update waits on a restart; false once restarting.</summary>
    public bool CanRestart => _updater.State is UpdateState.Ready or UpdateState.ReadyWaitingForDownloads;

    public string NotesHeader => UpdateText.WhatsNewIn(_updater.ReadyVersion ?? string.Empty);

    /// <summary>The ready release's notes as plain text, empty when it had none.</summary>
    public string NotesText => ReleaseNotesText.Plain(_updater.ReadyNotes);

    /// <summary>Only once there are notes to head.</summary>
    public bool ShowsNotes => ShowsRestart && NotesText.Length > 0;

    /// <summary>Hidden where the app cannot update itself.</summary>
    public bool ShowsAutoCheck => _updater.State is not (UpdateState.Off or UpdateState.NotInstalled);

    /// <summary>Persisted through the application's save, and only the user changes it.</summary>
    public bool ChecksAutomatically
    {
        get => _updater.ChecksAutomatically;
        set => _updater.SetChecksAutomatically(value);
    }

    /// <summary>The button's other face. Fire-and-forget — <see cref="AppUpdater.CheckNowAsync"/> reports a failure through the state it moves to.</summary>
    public void CheckNow() => _updater.CheckNowAsync();

    /// <summary>
    /// One button's whole job, by the state it meets: restart a ready update, hand a running
    /// download to the prompt, or start a check.
    /// </summary>
    /// <returns>Whether there was anything to do.</returns>
    public bool Update()
    {
        switch (_updater.State)
        {
            case UpdateState.Off or UpdateState.NotInstalled or UpdateState.Failed:
                return false;
            case UpdateState.Ready or UpdateState.ReadyWaitingForDownloads:
                RestartNow();
                return true;
            case UpdateState.Downloading:
                // The search already found what should be installed — waiting on another check
                // to say so would be asking twice.
                _updater.RequestOffer();
                return true;
            case UpdateState.Checking:
                // The click becomes the prompt's as soon as the answer lands.
                _updateAsked = true;
                return true;
            case UpdateState.Restarting:
                return true;
            default:
                // Idle or up to date: a check is started only when the updater allows one now, and
                // the click is marked so its result is followed up.
                if (!_updater.CanCheckNow)
                {
                    return false;
                }
                _updateAsked = true;
                CheckNow();
                return true;
        }
    }

    /// <summary>
    /// Exits and relaunches. When the restart is deferred until the app's own downloads are done,
    /// a toast says so and offers the restart again, so a finished update keeps a standing control.
    /// </summary>
    public void RestartNow()
    {
        // Read before restarting, because the toast depends on the move from Ready to waiting on
        // downloads.
        UpdateState before = _updater.State;

        _updater.RestartNow();

        if (before == UpdateState.Ready && _updater.State == UpdateState.ReadyWaitingForDownloads)
        {
            _toasts.Show(UpdateText.RestartWhenFreeToast, UpdateText.RestartNowLabel, RestartNow);
        }
    }

    private void OnUpdaterChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Everything this section can show about an update is recomputed wholesale — the state
        // drives the text, the two controls, the notes and their header — so refreshing all of
        // them on every report of any of them leaves nothing on the page that can fall out of step.
        foreach (string property in Bound)
        {
            OnPropertyChanged(property);
        }

        switch (e.PropertyName)
        {
            // Saved whenever the last check or the setting changes.
            case nameof(AppUpdater.LastCheck) or nameof(AppUpdater.ChecksAutomatically):
                // Both values are saved together, whichever of them changed.
                _save(_updater.ChecksAutomatically, _updater.LastCheck);
                break;
            case nameof(AppUpdater.State):
                FollowUpdateAsked();
                break;
        }
    }

    /// <summary>
    /// A check the user asked for that failed, or found an update without the prompt taking it:
    /// the user is offered the website instead.
    /// </summary>
    private void FollowUpdateAsked()
    {
        switch (_updater.State)
        {
            case UpdateState.Checking:
                // The answer being asked about is the new one — never one left over from before.
                _websiteOffered = false;
                return;
            case UpdateState.Failed or UpdateState.Found:
                break;
            default:
                return;
        }

        // Reached on Failed, or on Found when the prompt did not take the offer; otherwise the
        // user asked nothing and nothing follows up.
        if (!_updateAsked)
        {
            return;
        }

        _updateAsked = false;

        // Without a way to open links there is nothing to offer.
        Action<string>? open = _openLink;
        if (open is null)
        {
            return;
        }

        _toasts.ShowProblem(UpdateText.UpdateFromWebsiteToast, UpdateText.WebsiteLabel,
            () => open(UpdateText.DownloadPage));
        // Set after showing, so later up-to-date or failed toasts do not replace this one until
        // the next check starts.
        _websiteOffered = true;
    }

    private static readonly string[] Bound =
    [
        nameof(StatusText),
        nameof(ShowsRestart),
        nameof(ShowsCheck),
        nameof(CanCheck),
        nameof(CanRestart),
        nameof(ShowsNotes),
        nameof(NotesHeader),
        nameof(NotesText),
        nameof(ShowsAutoCheck),
        nameof(ChecksAutomatically),
    ];
}
