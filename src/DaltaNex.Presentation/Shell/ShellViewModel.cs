using DaltaNex.Presentation.Settings;

namespace DaltaNex.Presentation.Shell;

/// <summary>
/// Shell-level state: which page is showing, the theme, the number of running downloads and
/// the global banner. Free of WinForms so the behaviour is unit-testable.
/// </summary>
public sealed class ShellViewModel : ObservableObject
{
    private readonly AppSettingsStore _settings;
    private string _currentPage;
    private int _activeDownloads;
    private StatusBanner _banner = StatusBanner.None;

    public ShellViewModel(AppSettingsStore settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings;
        // Starts on the last remembered page, which is always a menu page because only those are
        // saved.
        _currentPage = settings.Current.LastPage;
    }

    public string CurrentPage => _currentPage;

    public ThemeMode Theme
    {
        get => _settings.Current.Theme;
        set
        {
            // Unchanged or undefined values are ignored, so nothing is written and no change is
            // raised.
            if (value == Theme || !Enum.IsDefined(value)) return;
            _settings.Update(s => s with { Theme = value });
            OnPropertyChanged();
        }
    }

    /// <summary>Number of downloads in progress; never negative.</summary>
    public int ActiveDownloads
    {
        get => _activeDownloads;
        // Negative counts are clamped to zero, so an extra decrement cannot drive the count below
        // zero.
        set => SetProperty(ref _activeDownloads, Math.Max(0, value));
    }

    /// <summary>The single app-wide banner.</summary>
    public StatusBanner Banner
    {
        get => _banner;
        // Null is stored as StatusBanner.None, so bindings never see a null banner.
        set => SetProperty(ref _banner, value ?? StatusBanner.None);
    }

    /// <summary>The banner's action, when it has one.</summary>
    public Action? BannerAction { get; set; }

    /// <summary>True only when the page actually changed. Only menu pages are remembered.</summary>
    public bool Navigate(string page)
    {
        // Unknown keys and the page already showing are rejected, so no spurious change is raised.
        if (!PageKeys.IsKnown(page) || page == _currentPage) return false;

        _currentPage = page;
        OnPropertyChanged(nameof(CurrentPage));

        // Non-menu pages change the view but leave the saved page as it was.
        if (PageKeys.IsMenuPage(page))
        {
            _settings.Update(s => s with { LastPage = page });
        }

        return true;
    }

    public void RunBannerAction() => BannerAction?.Invoke();
}
