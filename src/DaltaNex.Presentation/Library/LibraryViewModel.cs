/*
 * Keeps a lookup of library items by drama id and two card lists built from it: every item, most
 * recently changed first, and the items with missing episodes. The lookup is rebuilt on
 * construction and on every library Changed event. Picks are stored as folder paths rather than
 * ids, and Refresh drops any pick whose folder is gone. Update, merge and delete turn the picks
 * into requests for the downloads queue or the library, and report the outcome through toasts.
 * After any state change, RaiseSelection and RaiseHeader re-notify the dependent properties
 * together, so the selection bar and the header update as one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DaltaNex.Presentation.Discover;
using DaltaNex.Presentation.Downloads;
using DaltaNex.Presentation.Shell;

namespace DaltaNex.Presentation.Library;

/// <summary>The "Your library" page: every drama in the save folder, two tabs, and what they need.</summary>
public sealed class LibraryViewModel : ObservableObject
{
    private readonly ILibrary _library;
    private readonly DownloadsViewModel _downloads;
    private readonly ToastViewModel _toasts;
    private readonly Action<string>? _log;
    /// <summary>
    /// Holds folder paths, not drama ids, compared ordinally, so two paths that differ only in
    /// letter case count as different picks.
    /// </summary>
    private readonly HashSet<string> _picked = new(StringComparer.Ordinal);
    /// <summary>
    /// Replaced rather than cleared on each Refresh; when two items share an id, the first one kept
    /// wins.
    /// </summary>
    private Dictionary<string, LibraryItem> _byId = new(StringComparer.Ordinal);
    /// <summary>
    /// The id set from the last Refresh; Refresh compares it with the new set so MarksChanged fires
    /// only when membership changes.
    /// </summary>
    private HashSet<string> _downloaded = new(StringComparer.Ordinal);
    private LibraryTab _tab = LibraryTab.All;
    private bool _selecting;
    /// <summary>
    /// Number of dramas in the delete that is running; while it is nonzero, toggles, PickAll,
    /// picked actions and a second delete are all refused.
    /// </summary>
    private int _deleting;

    public LibraryViewModel(ILibrary library, DownloadsViewModel downloads, ToastViewModel toasts, Action<string>? log = null)
    {
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(downloads);
        ArgumentNullException.ThrowIfNull(toasts);
        _library = library;
        _downloads = downloads;
        _toasts = toasts;
        _log = log;
        // Every library change rebuilds the lookup, the feeds and the marks; the Refresh call
        // below fills them with what the library already holds.
        library.Changed += (_, _) => Refresh();
        Refresh();
    }

    /// <summary>Fired when a card's "there's a copy here" mark should change, so every visible card re-checks.</summary>
    public event EventHandler? MarksChanged;

    /// <summary>
    /// Raised last in RaiseSelection, after all selection and header properties have been notified.
    /// </summary>
    public event EventHandler? SelectionChanged;

    /// <summary>Set by the shell: show the downloads queue.</summary>
    public Action? ShowDownloads { get; set; }

    /// <summary>Set by the shell: leave the library for the browse grid ("No dramas yet" has somewhere to send people).</summary>
    public Action? ShowBrowse { get; set; }

    public Action<string, string?>? OpenFolder { get; set; }

    public Action<LibraryItem>? Play { get; set; }

    public CardFeed AllFeed { get; } = CardFeed.Held();

    public CardFeed MissingFeed { get; } = CardFeed.Held();

    /// <summary>
    /// Follows the tab; Choose raises this property's change so bindings switch to the other list.
    /// </summary>
    public CardFeed Feed => _tab == LibraryTab.Missing ? MissingFeed : AllFeed;

    public LibraryTab Tab => _tab;

    public bool IsLoaded => _library.IsLoaded;

    public string Folder => _library.Folder;

    public int AllCount => _byId.Count;

    /// <summary>
    /// Recounted by scanning every item on each read.
    /// </summary>
    public int MissingCount => _byId.Values.Count(item => item.MissingCount > 0);

    public long TotalBytes => SizeOf(_byId.Values);

    /// <summary>
    /// Only the All tab's message carries an action label, and RunMessageActionAsync relies on
    /// that.
    /// </summary>
    public GridMessage? Message => _tab == LibraryTab.Missing
        ? new GridMessage("Every drama is complete", "No missing or incomplete episodes.")
        : new GridMessage("Your library is empty", "Dramas you download show up here.", "Browse dramas");

    public bool ShowTools => !_selecting && _tab == LibraryTab.All && AllCount > 0;

    public bool ShowUpdateAll => !_selecting && _tab == LibraryTab.Missing;

    public bool CanUpdateAll => MissingCount > 0;

    public bool IsSelecting => _selecting;

    public int PickedCount => _picked.Count;

    /// <summary>
    /// With two picks of 1 GB each, this reads "selected · " plus the size text for 2 GB.
    /// </summary>
    public string PickedText => _picked.Count == 0 ? "selected" : "selected · " + Units.Size(SizeOf(PickedItems()));

    public bool CanActOnPicked => _picked.Count > 0 && _deleting == 0;

    public bool IsDeleting => _deleting > 0;

    public string DeletingText => "Deleting " + Units.Count(_deleting, "drama") + "…";

    public string DeleteQuestion => PickedOnNetwork
        ? "Delete " + Units.Count(_picked.Count, "drama") + " for good?"
        : "Delete " + Units.Count(_picked.Count, "drama") + " from this PC?";

    public string DeleteDetail => PickedOnNetwork
        ? "Their folders, " + Units.Size(SizeOf(PickedItems())) + ", are on a network drive, which has no Recycle Bin: they can't be brought back."
        : "Their folders, " + Units.Size(SizeOf(PickedItems())) + ", go to the Recycle Bin, so you can still bring them back.";

    public string DeleteButtonText => PickedOnNetwork ? "Delete for good" : "Delete";

    /// <summary>
    /// A single network folder among the picks is enough to switch the delete wording to permanent
    /// deletion.
    /// </summary>
    private bool PickedOnNetwork => PickedItems().Any(item => _library.IsOnNetwork(item.Folder));

    public bool IsDownloaded(string dramaId) => _downloaded.Contains(dramaId);

    /// <summary>
    /// Looks up the item first, because picks are keyed by folder, not by id.
    /// </summary>
    public bool IsPicked(string dramaId) => _byId.TryGetValue(dramaId, out var item) && _picked.Contains(item.Folder);

    public LibraryItem? ItemOf(string dramaId) => _byId.GetValueOrDefault(dramaId);

    public async Task ActivateAsync()
    {
        // A library that can't scan (the save folder gone, a share that's down) is already showing its own message; this only keeps
        // a thrown file error off the page.
        try { await _library.RefreshAsync(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _log?.Invoke("Library: the save folder couldn't be read: " + ex.Message); }
    }

    public void Choose(LibraryTab tab)
    {
        if (_tab == tab) return;
        _tab = tab;
        // Selection tools show only on the All tab, so moving to Missing ends selection mode and
        // clears the picks.
        if (tab == LibraryTab.Missing) StopSelecting();
        OnPropertyChanged(nameof(Tab));
        OnPropertyChanged(nameof(Feed));
        RaiseHeader();
    }

    public void StartSelecting()
    {
        // Selection can't start in an empty library, and each new start begins with no picks.
        if (_selecting || AllCount == 0) return;
        _selecting = true;
        _picked.Clear();
        RaiseSelection();
    }

    public void StopSelecting()
    {
        if (!_selecting) return;
        _selecting = false;
        _picked.Clear();
        RaiseSelection();
    }

    public void TogglePicked(string dramaId)
    {
        if (!_selecting || _deleting > 0 || !_byId.TryGetValue(dramaId, out var item)) return;
        // Remove returns false when the folder wasn't picked, so this one line toggles the pick
        // both ways.
        if (!_picked.Remove(item.Folder)) _picked.Add(item.Folder);
        RaiseSelection();
    }

    public void PickAll()
    {
        if (!_selecting || _deleting > 0) return;
        foreach (var item in _byId.Values) _picked.Add(item.Folder);
        RaiseSelection();
    }

    public Task UpdateAllAsync() => UpdateAsync(Ordered().Select(item => item.DramaId).ToList());

    public async Task UpdatePickedAsync()
    {
        // The ids are captured before StopSelecting clears the picks.
        var ids = PickedItems().Select(item => item.DramaId).ToArray();
        StopSelecting();
        await UpdateAsync(ids);
    }

    /// <summary>Queue only the episodes each one is missing, as one batch.</summary>
    public async Task UpdateAsync(IReadOnlyList<string> dramaIds)
    {
        // Unknown ids give null from GetValueOrDefault, and OfType drops them; only items with
        // missing episodes remain.
        var missing = dramaIds
            .Select(id => _byId.GetValueOrDefault(id))
            .OfType<LibraryItem>()
            .Where(item => item.MissingCount > 0)
            .ToArray();
        // Items without drama details can't be requested; when every candidate is like that, the
        // second toast text explains it.
        var todo = missing.Where(item => item.HasDrama).ToArray();
        if (todo.Length == 0)
        {
            _toasts.ShowInfo(missing.Length == 0 ? "No missing or incomplete episodes" : "Missing episodes can't be fetched for a folder without TikTok details");
            return;
        }

        var result = await _downloads.AddAsync(todo.Select(item => new DownloadRequest(item.Drama, item.Missing)).ToList());
        // When ExplainRefusals reports that it dealt with the result, stop here; its retry
        // callback reruns the update with the same original ids.
        if (_downloads.ExplainRefusals(result, todo.Length, () => _ = UpdateAsync(dramaIds))) return;
        var added = todo.Where(item => result.Added.Contains(item.DramaId)).ToArray();
        // Failures are only appended to the toast text; they don't prevent reporting what was
        // added.
        var note = result.Failed.Count == 0 ? "" : " · " + Units.Count(result.Failed.Count, "drama") + " couldn't be loaded";
        if (added.Length == 0)
        {
            // Nothing was added: say it's already downloading, with a View link, or show a problem
            // toast if only failures occurred. If neither happened, no toast appears.
            if (result.AlreadyQueued.Count > 0) _toasts.Show((todo.Length == 1 ? todo[0].Title + " is already downloading" : "These dramas are already downloading") + note, "View", ShowDownloads);
            else if (note.Length > 0) _toasts.ShowProblem("Couldn't load " + Units.Count(result.Failed.Count, "drama") + ". Try again in a moment.");
            return;
        }

        var episodes = added.Sum(item => item.MissingCount);
        // For added items missing 3 and 2 episodes, this gives "5 missing episodes".
        var episodeText = episodes == 1 ? "1 missing episode" : episodes.ToString(System.Globalization.CultureInfo.InvariantCulture) + " missing episodes";
        _toasts.Show((added.Length == 1 ? "Getting " + episodeText + " of " + added[0].Title : "Getting " + episodeText) + note, "View", ShowDownloads);
    }

    public void MergePicked()
    {
        var items = PickedItems().ToArray();
        if (items.Length == 0) return;
        StopSelecting();
        // The picked items were captured before StopSelecting, so the merge still gets their
        // folders.
        _library.Merge(items.Select(item => item.Folder).ToList());
        _toasts.Show(items.Length == 1
            ? $"Merging {items[0].EpisodesHave} episodes of {items[0].Title} into one file"
            : "Merging " + items.Length + " dramas, each into one file", "View", ShowDownloads);
    }

    public async Task DeletePickedAsync()
    {
        // Dramas the downloads queue reports as busy are left out without notice; if every pick is
        // busy, nothing happens.
        var items = PickedItems().Where(item => !_downloads.IsBusy(item.DramaId)).ToArray();
        if (items.Length == 0 || _deleting > 0) return;
        // Set and notified before the await, so the page shows "Deleting N dramas…" and disables
        // picked actions while the delete runs.
        _deleting = items.Length;
        RaiseSelection();
        var gone = 0;
        // On an IO or access error, gone stays 0, so no success toast follows the problem toast.
        // Other exceptions propagate, but finally still resets the counter.
        try { gone = await _library.DeleteAsync(items.Select(item => item.Folder).ToList()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log?.Invoke("Library: delete failed: " + ex.Message);
            _toasts.ShowProblem("Couldn't delete them. " + ex.Message);
        }
        finally
        {
            _deleting = 0;
        }
        // Selection ends whether the delete succeeded or failed.
        _selecting = false;
        _picked.Clear();
        RaiseSelection();
        // Counts only what DeleteAsync reports as gone; the wording says Recycle Bin even for
        // network folders.
        if (gone > 0) _toasts.Show(Units.Count(gone, "drama") + " moved to the Recycle Bin");
    }

    /// <summary>Open the save folder.</summary>
    public void OpenSaveFolder()
    {
        // An empty Folder means no save folder is known, so nothing is opened.
        if (Folder.Length > 0) OpenFolder?.Invoke(Folder, null);
    }

    public void OpenDramaFolder(string dramaId)
    {
        if (ItemOf(dramaId) is { } item) OpenFolder?.Invoke(item.Folder, "Opened " + item.Title + " in File Explorer");
    }

    public void PlayDrama(string dramaId)
    {
        if (ItemOf(dramaId) is { } item) Play?.Invoke(item);
    }

    public Task RunMessageActionAsync()
    {
        // Only the All tab's message has a label, so on the Missing tab this does nothing.
        if (Message?.ActionLabel is not null) ShowBrowse?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Lazy, so each use rescans every item against the current picks.
    /// </summary>
    private IEnumerable<LibraryItem> PickedItems() => _byId.Values.Where(item => _picked.Contains(item.Folder));

    /// <summary>
    /// Most recently changed first; ties are sorted by title using the current culture.
    /// </summary>
    private IEnumerable<LibraryItem> Ordered() => _byId.Values
        .OrderByDescending(item => item.ChangedAt)
        .ThenBy(item => item.Title, StringComparer.CurrentCulture);

    private static long SizeOf(IEnumerable<LibraryItem> items)
    {
        long total = 0;
        foreach (var item in items)
        {
            // A negative size counts as zero, and the sum clamps at long.MaxValue instead of
            // overflowing. For example, a total of MaxValue−5 plus 10 gives MaxValue.
            var bytes = Math.Max(0, item.Bytes);
            total = total > long.MaxValue - bytes ? long.MaxValue : total + bytes;
        }
        return total;
    }

    /// <summary>
    /// The meta line reads "Missing 3 of 10" for a drama lacking 3 of 10 episodes; a complete drama
    /// shows its episode count and its size.
    /// </summary>
    public static CardModel CardOf(LibraryItem item)
    {
        var card = new CardModel
        {
            Id = item.DramaId,
            Title = item.Title,
            CoverUrl = string.IsNullOrWhiteSpace(item.CoverUrl) ? null : item.CoverUrl,
            Episodes = item.Episodes,
            Meta = item.MissingCount > 0
                ? "Missing " + item.MissingCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + " of " + item.Episodes.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : item.EpisodesHave.ToString(System.Globalization.CultureInfo.InvariantCulture) + " eps · " + Units.Size(item.Bytes),
            ShowsMarks = false,
            Hue = item.Hue ?? CardModel.HueOf(item.DramaId),
            AccessibleName = item.MissingCount > 0
                ? item.Title + ", missing " + item.MissingCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + " of " + Units.Count(item.Episodes, "episode")
                : item.Title + ", " + Units.Count(item.EpisodesHave, "episode") + ", " + Units.Size(item.Bytes),
        };
        // A card for a folder without drama details is marked FolderOnly, and its Source is
        // whatever Drama the item holds.
        return card with { Source = item.Drama, Folder = item.Folder, FolderOnly = !item.HasDrama };
    }

    private void Refresh()
    {
        _byId = new Dictionary<string, LibraryItem>(StringComparer.Ordinal);
        // Items with an empty id are skipped; they can't be looked up or picked.
        foreach (var item in _library.Items) if (!string.IsNullOrEmpty(item.DramaId)) _byId.TryAdd(item.DramaId, item);
        // Drops picks whose folders are no longer in the library.
        _picked.IntersectWith(_byId.Values.Select(item => item.Folder));
        var all = Ordered().Select(CardOf).ToArray();
        AllFeed.Show(all);
        // Reuses the cards built for the All list, so both feeds share the same order. The lookup
        // by card.Id works because each card's Id is its item's key.
        MissingFeed.Show(all.Where(card => _byId[card.Id].MissingCount > 0).ToArray());
        var ids = new HashSet<string>(_byId.Keys, StringComparer.Ordinal);
        var changed = !ids.SetEquals(_downloaded);
        _downloaded = ids;
        // Only visible cards need this signal; the mark itself is read through IsDownloaded.
        if (changed) MarksChanged?.Invoke(this, EventArgs.Empty);
        OnPropertyChanged(nameof(IsLoaded));
        OnPropertyChanged(nameof(AllCount));
        OnPropertyChanged(nameof(MissingCount));
        OnPropertyChanged(nameof(TotalBytes));
        OnPropertyChanged(nameof(Folder));
        // RaiseSelection also raises the header properties, so counts and button states are
        // refreshed together.
        RaiseSelection();
    }

    private void RaiseSelection()
    {
        OnPropertyChanged(nameof(IsSelecting));
        OnPropertyChanged(nameof(PickedCount));
        OnPropertyChanged(nameof(PickedText));
        OnPropertyChanged(nameof(CanActOnPicked));
        OnPropertyChanged(nameof(IsDeleting));
        OnPropertyChanged(nameof(DeletingText));
        OnPropertyChanged(nameof(DeleteQuestion));
        OnPropertyChanged(nameof(DeleteDetail));
        OnPropertyChanged(nameof(DeleteButtonText));
        RaiseHeader();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseHeader()
    {
        OnPropertyChanged(nameof(ShowTools));
        OnPropertyChanged(nameof(ShowUpdateAll));
        OnPropertyChanged(nameof(CanUpdateAll));
        OnPropertyChanged(nameof(Message));
    }
}
