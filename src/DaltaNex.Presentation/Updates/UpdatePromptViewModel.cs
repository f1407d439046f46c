namespace DaltaNex.Presentation.Updates;

/// <summary>
/// The window shown the moment an update is found, or when an offer is asked for.
/// </summary>
public sealed class UpdatePromptViewModel : ObservableObject
{
    private readonly AppUpdater _updater;
    private string? _openedFor;
    private bool _open;
    private bool _requested;

    public UpdatePromptViewModel(AppUpdater updater)
    {
        ArgumentNullException.ThrowIfNull(updater);
        _updater = updater;

        // A failed check or a new offer ends any update this window started.
        _updater.PropertyChanged += (_, _) =>
        {
            // Cleared before the property change is forwarded, so the bindings never see a stale
            // "updating" flag.
            if (_updater.State is UpdateState.Failed or UpdateState.Found)
            {
                _requested = false;
            }
            // An empty property name tells the view every property may have changed.
            OnPropertyChanged(string.Empty);
        };

        // Opens once per found offer and whenever an offer is asked for; an update started here
        // restarts as soon as it is ready.
        _updater.UpdateFound += (_, _) => OpenOnce();
        _updater.OfferRequested += (_, _) => Open();
        // Only a click from this window restarts on ready; a background download waits for the
        // user.
        _updater.UpdateReady += (_, _) => { if (_requested) { _updater.RestartNow(); } };
    }

    /// <summary>Whether the window is open right now.</summary>
    public bool IsOpen
    {
        get => _open;
        private set => SetProperty(ref _open, value);
    }

    /// <summary>Whether the click came from this window, which is what decides whether the result restarts.</summary>
    public bool IsUpdating => _requested;

    /// <summary>Whether there is an offer to show the button for.</summary>
    public bool ShowsButton => _updater.OfferedVersion != null &&
        _updater.State is UpdateState.Found or UpdateState.Downloading or
            UpdateState.Ready or UpdateState.ReadyWaitingForDownloads;

    /// <summary>"Update to" and the offered version.</summary>
    public string ButtonText => UpdateText.UpdateTo(ToVersion);

    /// <summary>The version running now.</summary>
    public string FromVersion => _updater.VersionText;

    public string ToVersion => _updater.OfferedVersion ?? string.Empty;

    /// <summary>The release's notes as shown text, with a plain line when there are none.</summary>
    public string NotesText
    {
        get
        {
            string notes = ReleaseNotesText.Plain(_updater.OfferedNotes);
            return notes.Length > 0 ? notes : UpdateText.NoNotes;
        }
    }

    /// <summary>The state under the notes: the download's own line while it runs, a result line once it finished or failed, nothing otherwise.</summary>
    public string StatusText => _updater.State switch
    {
        UpdateState.Downloading when _requested => UpdateText.DownloadingLine(_updater.DownloadPercent),
        UpdateState.ReadyWaitingForDownloads => UpdateText.WaitingForDownloadsLine,
        UpdateState.Restarting => UpdateText.RestartingLine,
        UpdateState.Failed => UpdateText.DownloadFailedLine,
        _ => string.Empty,
    };

    /// <summary>Whether the bar and its percentage show — only under a click this window started.</summary>
    public bool ShowsProgress => _requested && _updater.State == UpdateState.Downloading;

    /// <summary>The download's progress as a fraction from 0 to 1.</summary>
    public double Progress => _updater.DownloadPercent / 100.0;

    /// <summary>The highlighted button's label, which changes with the state it starts from.</summary>
    public string PrimaryText => _updater.State switch
    {
        UpdateState.Failed => UpdateText.TryAgainLabel,
        UpdateState.ReadyWaitingForDownloads => UpdateText.RestartNowLabel,
        _ => UpdateText.UpdateNowLabel,
    };

    /// <summary>Whether clicking the highlighted button means anything — it is disabled while the click in hand is still downloading.</summary>
    public bool CanPrimary => _updater.State switch
    {
        UpdateState.Downloading => !_requested,
        UpdateState.Ready or UpdateState.ReadyWaitingForDownloads => true,
        UpdateState.Failed => _updater.CanCheckNow,
        _ => false,
    };

    /// <summary>Shows the window, or does nothing when there is no offer to show.</summary>
    public void Open()
    {
        if (_updater.OfferedVersion is null)
        {
            return;
        }

        IsOpen = true;
    }

    /// <summary>"Later" — closes the window; unless a restart already waits on downloads, a pending update no longer restarts the app behind it.</summary>
    public void Later()
    {
        // A restart already deferred on downloads was chosen by the user, so "Later" does not
        // cancel it.
        if (_updater.State != UpdateState.ReadyWaitingForDownloads)
        {
            _requested = false;
        }

        IsOpen = false;
        OnPropertyChanged(string.Empty);
    }

    /// <summary>"Update now" / "Restart now" / "Try again", whichever the state it meets calls for.</summary>
    public void Primary()
    {
        switch (_updater.State)
        {
            case UpdateState.Downloading:
                // Nothing to start: the download already running underneath is this click, and
                // it now restarts when it lands.
                _requested = true;
                break;
            case UpdateState.Ready or UpdateState.ReadyWaitingForDownloads:
                _requested = true;
                _updater.RestartNow();
                break;
            case UpdateState.Failed:
                if (_updater.CanCheckNow)
                {
                    _requested = true;
                    // Not awaited; a failure shows as the Failed state, which clears the request
                    // again.
                    _updater.CheckNowAsync();
                }
                break;
        }
        OnPropertyChanged(string.Empty);
    }

    /// <summary>Opens once per offer, so a prompt the user closed is not answered by every later tick.</summary>
    private void OpenOnce()
    {
        string? version = _updater.OfferedVersion;
        // Same version as last time means the user already saw it; a new version opens again.
        if (version is null || version == _openedFor)
        {
            return;
        }

        _openedFor = version;
        IsOpen = true;
    }
}
