using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using DaltaNex.Presentation.Catalog;
using DaltaNex.Presentation.Discover;
using DaltaNex.Presentation.Downloads;
using DaltaNex.Presentation.Settings;
using DaltaNex.Presentation.Shell;

namespace DaltaNex.Presentation.Drama;

/// <summary>The drama dialog: the card's metadata, the episode chips, the download options and the Download button, over a
/// <see cref="IDramaDetails" /> fetch and the caller's <see cref="DownloadsViewModel" />. The quality and subtitle picks only
/// change this download; the save folder is the shared setting in <see cref="IDownloadOptions" />. UI thread.</summary>
public sealed class DramaSheetViewModel : ObservableObject
{
    // The codec shown with each quality.
    private static readonly IReadOnlyDictionary<string, string> Codecs = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["1080p"] = "HEVC",
        ["720p"] = "HEVC",
        ["540p"] = "H.264",
    };

    private readonly IDramaDetails _details;
    private readonly IDownloadOptions _options;
    private readonly DownloadsViewModel _downloads;
    private readonly ToastViewModel _toasts;
    private readonly Action<string>? _log;

    private CancellationTokenSource? _open;
    private DramaDetail? _detail;
    private DramaCard _card = new() { Id = "", Title = "" };
    private SheetState _state;
    private string? _problem;

    // The options this drama downloads with: seeded from the download options and refreshed from the detail's formats when
    // those land; a pick here sticks for this drama.
    private string _quality = DownloadOptions.Qualities[0];
    private string? _subtitles;
    private bool _qualityPicked;
    private bool _subtitlesPicked;

    public DramaSheetViewModel(IDramaDetails details, IDownloadOptions options, DownloadsViewModel downloads,
        ToastViewModel toasts, Action<string>? log = null)
    {
        ArgumentNullException.ThrowIfNull(details);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(downloads);
        ArgumentNullException.ThrowIfNull(toasts);

        _details = details;
        _options = options;
        _downloads = downloads;
        _toasts = toasts;
        _log = log;

        // The handler keeps this dialog alive as long as the options object and is never removed.
        options.Changed += (_, _) => OnPropertyChanged(nameof(FolderPath));
    }

    // ---- wiring the host owns ----
    /// <summary>Play the open drama in the player.</summary>
    public Action<DramaCard>? Play { get; set; }

    /// <summary>Open the open drama's TikTok watch page in the browser.</summary>
    public Action<DramaCard>? OpenOnTikTok { get; set; }

    /// <summary>Start the TikTok sign-in (offered when <see cref="NeedsSignIn" />).</summary>
    public Action? SignIn { get; set; }

    /// <summary>The hint under the Play button for a drama id, or null for nothing.</summary>
    public Func<string, string?>? FreePlanHint { get; set; }

    // ---- what's open ----
    public bool IsOpen => _state != SheetState.Closed;
    public SheetState State => _state;
    public string? Problem => _problem;

    /// <summary>True when Problem is the offer to log in to TikTok (the error card shows the button).</summary>
    public bool NeedsSignIn { get; private set; }

    public DramaCard Card => _card;

    // ---- the cover ----
    public string Title => _detail?.Title ?? _card.Title;
    public string? CoverUrl => _detail?.CoverUrl ?? _card.CoverUrl;

    /// <summary>
    /// The last fallback derives a hue from the id, so a card with none still gets a stable colour.
    /// </summary>
    public int Hue => _detail?.Hue ?? _card.Hue ?? CardModel.HueOf(_card.Id);

    // ---- metadata ----
    public string EpisodeCount => EpisodeTotal > 0 ? EpisodeTotal.ToString(CultureInfo.InvariantCulture) : "";
    /// <summary>
    /// A missing or zero view count shows as blank rather than "0".
    /// </summary>
    public string Views => (_detail?.Views ?? _card.Views) is > 0 and var views ? Counts.Views(views) : "";
    public string Language => _detail?.Language ?? _card.Language ?? "";

    /// <summary>"by " plus the creator (the detail's, else the card's), or "".</summary>
    public string Creator => (_detail?.Creator ?? _card.Creator) is { Length: > 0 } creator ? "by " + creator : "";

    public bool IsFreeNow => _detail?.IsLimitedFree ?? _card.IsLimitedFree;

    public string Synopsis => _detail?.Synopsis ?? _card.Description ?? "";

    // ---- the episode chips ----
    public ObservableCollection<EpisodeChip> Episodes { get; } = [];

    private int EpisodeTotal => _detail?.Episodes ?? _card.Episodes;

    // ---- the download options ----
    public IReadOnlyList<QualityRung> Rungs
    {
        get
        {
            List<QualityRung> rungs = [];
            rungs.AddRange(DownloadOptions.Qualities.Select(q => new QualityRung(
                    q,
                    Codecs[q],
                    HasQuality(q),
                    _state == SheetState.Ready && q == _quality)));
            return new ReadOnlyListView<QualityRung>(rungs);
        }
    }

    public string Quality => _quality;

    /// <summary>The subtitle choices: each subtitle language the drama's episodes bundle, then <em>Off</em>. Empty until the
    /// detail has loaded or when the drama carries no subtitles.</summary>
    public IReadOnlyList<SubtitleChoice> Subtitles
    {
        get
        {
            if (_detail is not { SubtitleLanguages: { Count: > 0 } languages })
            {
                return [];
            }

            List<SubtitleChoice> choices = [];
            choices.AddRange(languages.Select(l => new SubtitleChoice(l, l == _subtitles)));
            choices.Add(new SubtitleChoice(null, _subtitles is null));
            return new ReadOnlyListView<SubtitleChoice>(choices);
        }
    }

    public int SelectedCount => Episodes.Count(chip => chip.IsSelected);

    /// <summary>First selected episode (1 when none is selected).</summary>
    public int PlayFrom => Episodes.FirstOrDefault(chip => chip.IsSelected)?.Number ?? 1;

    public bool CanDownload => _state == SheetState.Ready && SelectedCount > 0;
    public string DownloadLabel => SelectedCount > 0 ? "Download " + Units.Count(SelectedCount, "episode") : "Select episodes";

    /// <summary>The folder the drama downloads into (save folder + the drama's safe name).</summary>
    public string FolderPath => Path.Combine(_options.Current.SaveFolder, SafeFolderName(Title));

    /// <summary>The hint under Play (null until ready or when there's nothing to say; refreshed by <see cref="RefreshHint" />).</summary>
    public string? Hint => _state == SheetState.Ready ? FreePlanHint?.Invoke(_card.Id) : null;

    // ---- loading ----
    /// <summary>Open the dialog for the card. With a card of known episodes the chips are there at once and the detail fetch
    /// fills in synopsis and qualities silently; otherwise the chips come with the detail (the Loading state).</summary>
    public async Task OpenAsync(DramaCard card)
    {
        ArgumentNullException.ThrowIfNull(card);

        // Cancel the previous open's fetch first; LoadAsync checks its own source against _open,
        // so a late reply for an earlier card is dropped instead of overwriting this one.
        _open?.Cancel();
        CancellationTokenSource open = new();
        _open = open;

        _card = card;
        _detail = null;
        _problem = null;
        NeedsSignIn = false;
        _quality = _options.Current.Quality;
        _subtitles = null;
        _qualityPicked = _subtitlesPicked = false;

        // A card that already knows its episode count shows its chips and is Ready at once;
        // LoadAsync then sees Ready with no detail and treats the fetch as a silent fill-in rather
        // than a load.
        Episodes.Clear();
        if (card.Episodes > 0)
        {
            SetEpisodes(card.Episodes);
            _state = SheetState.Ready;
        }
        else
        {
            _state = SheetState.Loading;
        }
        RaiseAll();

        await LoadAsync(open);
    }

    /// <summary>Fetch the drama's detail in the background ahead of opening.</summary>
    public void Prefetch(DramaCard card)
    {
        ArgumentNullException.ThrowIfNull(card);
        _details.Prefetch(card.Id);
    }

    /// <summary>Try the failed fetch again (the error card's Retry).</summary>
    public Task RetryAsync() => _state == SheetState.Error && _open is { } open ? LoadAsync(open) : Task.CompletedTask;

    public void Close()
    {
        if (_state == SheetState.Closed)
        {
            return;
        }
        _open?.Cancel();
        _open = null;
        _state = SheetState.Closed;
        OnPropertyChanged(nameof(IsOpen));
        OnPropertyChanged(nameof(State));
    }

    // ---- choices ----
    public void ChooseQuality(string quality)
    {
        // Quality can't be chosen before Ready, and only from what the drama offers once its
        // formats are known.
        if (!HasQuality(quality) || quality == _quality)
        {
            return;
        }
        _quality = quality;
        _qualityPicked = true;
        OnPropertyChanged(nameof(Quality));
        OnPropertyChanged(nameof(Rungs));
    }

    public void ChooseSubtitles(string? language)
    {
        // A language is accepted only if the loaded detail lists it; null, meaning Off, is always
        // allowed.
        if (language == _subtitles || (language is not null && _detail?.SubtitleLanguages.Contains(language) != true))
        {
            return;
        }
        _subtitles = language;
        _subtitlesPicked = true;
        OnPropertyChanged(nameof(Subtitles));
    }

    public void SelectAll() => SetAll(true);
    public void SelectNone() => SetAll(false);

    /// <summary>Copy the drama's title (the host writes it to the clipboard).</summary>
    public void CopyTitle(Func<string, bool> copy)
    {
        ArgumentNullException.ThrowIfNull(copy);
        if (copy(Title))
        {
            _toasts.Show("Title copied");
        }
        else
        {
            _toasts.ShowProblem("Couldn't copy the title. Try again.");
        }
    }

    /// <summary>Play the drama (the host wires this).</summary>
    public void RunPlay() => Play?.Invoke(_card);

    /// <summary>The hint is worth re-asking for (called by the host on the UI thread).</summary>
    public void RefreshHint()
    {
        if (_state == SheetState.Ready)
        {
            OnPropertyChanged(nameof(Hint));
        }
    }

    /// <summary>Open the drama's TikTok watch page (the host wires this).</summary>
    public void RunOpenOnTikTok() => OpenOnTikTok?.Invoke(_card);

    /// <summary>Pick the folder for downloads (the host's folder picker, on the UI thread; same setting as Customize).</summary>
    public void ChangeFolder(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return;
        }

        // Writes the shared setting; the Changed handler above then refreshes FolderPath.
        _options.Update(options => options with { SaveFolder = folder });
    }

    /// <summary>Download the selected episodes with the current quality and close the dialog.</summary>
    public async Task DownloadAsync()
    {
        if (!CanDownload)
        {
            return;
        }

        int[] selected = Episodes.Where(chip => chip.IsSelected).Select(chip => chip.Number).ToArray();
        // The stamped card carries the detail's title and episode count, which may differ from
        // what the card first held.
        DramaCard stamped = _card with { Title = Title, Episodes = EpisodeTotal };
        // Null means the drama has no subtitles at all; an empty string means it has some but the
        // user turned them off.
        string? subtitles = _detail?.SubtitleLanguages.Count > 0 ? _subtitles ?? "" : null;
        // When every episode is selected the list is passed as null rather than spelled out.
        DownloadRequest request = new(stamped, selected.Length == Episodes.Count ? null : selected, _quality, subtitles);

        // The dialog closes before the download starts, so no further picks can change this
        // request.
        Close();
        await _downloads.StartAsync(request);
    }

    // ---- internals ----
    private async Task LoadAsync(CancellationTokenSource open)
    {
        // fromCard means the chips came from the card, so this fetch must not flip the dialog to
        // Loading or replace the chips with an error card.
        bool fromCard = _state == SheetState.Ready && _detail is null;
        if (!fromCard && _state != SheetState.Loading)
        {
            _state = SheetState.Loading;
            _problem = null;
            OnPropertyChanged(nameof(State));
            OnPropertyChanged(nameof(Problem));
        }

        try
        {
            DramaDetail detail = await _details.DetailAsync(_card.Id, open.Token);
            // The token alone isn't enough: a retry reuses the same source, and Close nulls _open
            // without replacing it, so the identity check also catches a dialog that moved on.
            if (open.IsCancellationRequested || open != _open)
            {
                return;
            }

            _detail = detail;
            ApplyFormats();
            SetEpisodes(detail.Episodes);
            NeedsSignIn = false;
            _state = SheetState.Ready;
            // A detail without qualities gets its formats from a second, fire-and-forget fetch;
            // its failure is logged inside and never reaches the dialog.
            if (detail.Qualities.Count == 0)
            {
                _ = LoadFormatsAsync(open);
            }
        }
        catch (OperationCanceledException) when (open.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (open != _open)
            {
                return;
            }

            // CatalogException messages are already user-facing; anything else is logged with its type.
            if (ex is not CatalogException)
            {
                _log?.Invoke($"Drama dialog: the episodes failed to load ({ex.GetType().Name}): {ex.Message}");
            }

            // A failed detail with chips already showing keeps them (the synopsis and qualities just don't fill in).
            if (fromCard && ex is not CatalogException { NeedsSignIn: true })
            {
                _log?.Invoke($"Drama dialog: {_card.Id}'s episode list didn't come ({ex.Message}); the card's {Episodes.Count} chips stay.");
                return;
            }

            NeedsSignIn = ex is CatalogException { NeedsSignIn: true };
            _problem = NeedsSignIn ? "Log in to TikTok to see the episodes." : ex.Message;
            _state = SheetState.Error;
        }

        // Also reached after a successful load: one empty-name notification refreshes every bound
        // property.
        RaiseAll();
    }

    private void SetEpisodes(int count)
    {
        if (Episodes.Count == count)
        {
            return;
        }

        // Checked before any chip is removed or added; with no chips yet All is true, so a fresh
        // list starts fully selected. Growing 10 partly picked chips to 12 adds 11 and 12
        // unselected.
        bool allSelected = Episodes.All(chip => chip.IsSelected);   // new chips are selected only when every chip already is
        while (Episodes.Count > count)
        {
            Episodes.RemoveAt(Episodes.Count - 1);
        }
        for (int number = Episodes.Count + 1; number <= count; number++)
        {
            EpisodeChip chip = new(number, OnSelectionChanged);
            if (!allSelected)
            {
                // Set quietly so each new chip doesn't raise the selection properties; the single
                // OnSelectionChanged below covers them all.
                chip.SetQuietly(false);
            }
            Episodes.Add(chip);
        }
        OnSelectionChanged();
    }

    private async Task LoadFormatsAsync(CancellationTokenSource open)
    {
        DramaFormats formats;
        try
        {
            formats = await _details.FormatsAsync(_card.Id, open.Token);
        }
        catch (OperationCanceledException) when (open.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Without the formats every quality stays on offer.
            _log?.Invoke($"Drama dialog: the qualities and subtitles failed to load ({ex.GetType().Name}): {ex.Message}");
            return;
        }

        // The detail may have been cleared by a newer open, or the dialog reopened, while the
        // formats were in flight.
        if (open != _open || _detail is null)
        {
            return;
        }

        _log?.Invoke($"Drama dialog: {_card.Id} has {formats.Qualities.Count} quality step(s) and {formats.SubtitleLanguages.Count} subtitle language(s).");
        _detail = _detail with { Qualities = formats.Qualities, SubtitleLanguages = formats.SubtitleLanguages };
        ApplyFormats();
        OnPropertyChanged(nameof(Quality));
        OnPropertyChanged(nameof(Rungs));
        OnPropertyChanged(nameof(Subtitles));
    }

    private void ApplyFormats()
    {
        if (_detail is null)
        {
            return;
        }
        // A user's pick is kept unless the newly known formats don't offer it; otherwise the
        // default follows the download options.
        if (!_qualityPicked || !HasQuality(_quality))
        {
            _quality = _detail.Qualities.Count > 0 ? BestQuality(_detail.Qualities, _options.Current.Quality) : _options.Current.Quality;
        }
        if (!_subtitlesPicked || (_subtitles is not null && !_detail.SubtitleLanguages.Contains(_subtitles)))
        {
            // The drama's first language when subtitles are on in the download options and there are any; else off.
            _subtitles = _options.Current.Subtitles && _detail.SubtitleLanguages.Count > 0 ? _detail.SubtitleLanguages[0] : null;
        }
    }

    /// <summary>The wanted quality, else the next one down the quality order the drama has (else the first it has).</summary>
    public static string BestQuality(IReadOnlyList<string> available, string wanted)
    {
        // Walks down from the wanted quality; an unknown wanted value starts at the top. With the
        // order 1080p, 720p, 540p, wanting 720p and having only 540p gives 540p.
        for (int index = Math.Max(0, DownloadOptions.Qualities.ToList().IndexOf(wanted)); index < DownloadOptions.Qualities.Count; index++)
        {
            if (available.Contains(DownloadOptions.Qualities[index]))
            {
                return DownloadOptions.Qualities[index];
            }
        }
        // Reached only when nothing from the wanted quality downward is available, so the drama's
        // own first quality wins.
        return available.Count > 0 ? available[0] : DownloadOptions.Qualities[0];
    }

    private static string SafeFolderName(string title)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Every character invalid in a file name becomes an underscore, so "A/B?" becomes "A_B_".
        string safe = new(title.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        // Trailing dots and spaces are stripped as well; a title made only of them yields an empty
        // name, and the folder is the save folder itself.
        return safe.Trim().TrimEnd('.');
    }

    /// <summary>Whether the quality can be picked: only once ready, then what the drama ships, or any while its formats are
    /// unknown.</summary>
    private bool HasQuality(string quality) => _state == SheetState.Ready
        && (_detail is not { Qualities: { Count: > 0 } qualities } || qualities.Contains(quality));

    private void SetAll(bool selected)
    {
        foreach (EpisodeChip chip in Episodes)
        {
            chip.SetQuietly(selected);
        }
        OnSelectionChanged();
    }

    private void OnSelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(CanDownload));
        OnPropertyChanged(nameof(DownloadLabel));
    }

    private void RaiseAll() => OnPropertyChanged(string.Empty);
}
