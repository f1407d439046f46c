using System.Globalization;
using System.Linq;

using DaltaNex.Presentation.Library;
using DaltaNex.Presentation.Shell;

namespace DaltaNex.Presentation.Settings;

/// <summary>
/// The Settings page — the choices a download is made with, and how the look is set
/// </summary>
/// <remarks>
/// Every choice reads from and writes to the one shared <see cref="DownloadOptions"/>
/// copy via <see cref="IDownloadOptions"/> — nothing else holds its own copy of the download
/// settings, so no save-and-apply step is left to go missing.
/// </remarks>
public sealed class SettingsViewModel : ObservableObject
{
	private readonly IDownloadOptions _options;
	private readonly ShellViewModel _shell;
	private readonly AppSettingsStore _appSettings;
	private readonly LibraryViewModel _library;
	private readonly IAppCache _cache;
	private readonly ToastViewModel _toasts;
	private readonly string _version;
	private bool _clearingCache;
	/// <summary>
	/// -1 means the cache size hasn't been read yet; the Cache line then shows no size.
	/// </summary>
	private long _cacheBytes = -1;

	/// <param name="options">The download settings — the one shared copy, read and written as the page is used</param>
	/// <param name="shell">The window's look — the one way a theme choice changes it</param>
	/// <param name="appSettings">The app's own settings</param>
	/// <param name="library">Watched for the library size line, and the target of the Open-folder action</param>
	/// <param name="cache">The folder whose size the Cache row shows, and whose clearing <see cref="ClearCacheAsync"/> does</param>
	/// <param name="toasts">The "Cache cleared" acknowledgement</param>
	/// <param name="version">The app's version</param>
	public SettingsViewModel(IDownloadOptions options, ShellViewModel shell, AppSettingsStore appSettings,
		LibraryViewModel library, IAppCache cache, ToastViewModel toasts, string version)
	{
		ArgumentNullException.ThrowIfNull(options);
		ArgumentNullException.ThrowIfNull(shell);
		ArgumentNullException.ThrowIfNull(appSettings);
		ArgumentNullException.ThrowIfNull(library);
		ArgumentNullException.ThrowIfNull(cache);
		ArgumentNullException.ThrowIfNull(toasts);

		_options = options;
		_shell = shell;
		_appSettings = appSettings;
		_library = library;
		_cache = cache;
		_toasts = toasts;
		// Version isn't null-checked; only the services are required.
		_version = version;

		// Any change to the download settings can move every row on the page
		_options.Changed += (_, _) => OnPropertyChanged(string.Empty);

		// Keep the theme choice in step when the theme is changed elsewhere
		_shell.PropertyChanged += (_, e) =>
		{
			// Only the theme is forwarded; other shell changes don't touch this page.
			if (e.PropertyName == nameof(ShellViewModel.Theme))
				OnPropertyChanged(nameof(ThemeIndex));
		};

		// The library's size changes after this page is built (loaded in the background) and
		// after a download's / merge's /  removal's reconcile, so watch it rather than reading it here
		_library.PropertyChanged += OnLibraryChanged;
	}

	/// <summary>
	/// Resets the app — the surface's job, run by <see cref="ResetAsync"/>
	/// </summary>
	public Func<Task>? ResetApp { get; set; }

	/// <summary>
	/// Opens the report-an-issue page — the surface's job, wired when this page is built
	/// </summary>
	public Func<Task>? ReportBug { get; set; }

	/// <summary>
	/// Opens the window the dependency notices are read in — the surface's job
	/// </summary>
	public Action? OpenLicences { get; set; }

	/// <summary>The current download defaults — the one settings copy, refreshed after every mutation</summary>
	private DownloadOptions Current => _options.Current;

	/// <summary>Where the downloads are put — blank means DaltaNex's own default folder (the settings file's "saveFolder")</summary>
	public string SaveFolder => Current.SaveFolder;

	/// <summary>
	/// <see cref="SaveFolder"/>, shortened with <see cref="PathText.Shorten"/> — what the page
	/// shows; the full path stays in <see cref="SaveFolder"/>
	/// </summary>
	public string SaveFolderText => PathText.Shorten(SaveFolder);

	/// <summary>Which of <see cref="DownloadOptions.Qualities"/> is chosen — the first when the chosen one isn't listed</summary>
	public int QualityIndex => Math.Max(0,
		DownloadOptions.Qualities.ToList().IndexOf(Current.Quality));

	/// <summary>How many dramas download at once — the Dramas row's value text, without its unit (what the row reads right of its label)</summary>
	public string DramasText => Current.DramasAtOnce.ToString(CultureInfo.InvariantCulture);

	/// <summary>The singular "drama" once only one downloads at once — "1 drama" but "2 dramas"</summary>
	public string DramasUnit => Current.DramasAtOnce is 1 ? "drama" : "dramas";

	/// <summary>How many dramas download at once, with its unit</summary>
	public string DramasName => Units.Count(Current.DramasAtOnce, "drama") + " at once";

	/// <summary>How many episodes of each drama download at once — the Episodes row's value text, without its unit (what the row reads right of its label)</summary>
	public string EpisodesText => Current.EpisodesAtOnce.ToString(CultureInfo.InvariantCulture);

	/// <summary>The singular "episode" once only one of each downloads at once — "1 episode" but "4 episodes"</summary>
	public string EpisodesUnit => Current.EpisodesAtOnce is 1 ? "episode" : "episodes";

	/// <summary>How many episodes of each drama download at once, with its unit</summary>
	public string EpisodesName => Units.Count(Current.EpisodesAtOnce, "episode") + " per drama at once";

	/// <summary>
	/// The most episodes <see cref="DownloadOptions.EpisodeStepsFor"/> allows while this many dramas
	/// download at once
	/// </summary>
	public int MostEpisodes => DownloadOptions.EpisodeStepsFor(Current.DramasAtOnce)[^1];

	/// <summary>Whether that is short of the most an episode choice by itself allows (<see cref="EpisodesTip"/>, <see cref="AtOnceDescription"/>)</summary>
	public bool AtOnceCapped => MostEpisodes < DownloadOptions.EpisodeSteps[^1];

	/// <summary>
	/// The Episodes choice's hover text — and, only when the dramas choice is what shortens this
	/// one, how far it goes with that many dramas
	/// </summary>
	public string EpisodesTip => !AtOnceCapped
		? "Episodes per drama at once"
		: "Episodes per drama at once · up to "
			+ MostEpisodes.ToString(CultureInfo.InvariantCulture) + " with "
			+ Units.Count(Current.DramasAtOnce, "drama");

	/// <summary>
	/// What the At once group's own hover text says — what the two choices do together, and why
	/// the episodes one may be short whenever the dramas one asks for more
	/// </summary>
	public string AtOnceDescription
	{
		// With 3 dramas, EpisodeStepsFor gives 1, 2 and 4, so MostEpisodes is 4 and the text says
		// 3 dramas take up to 4 episodes each.
		get
		{
			var description = "How many dramas, and episodes per drama, download together";
			if (AtOnceCapped)
				description += $". {DownloadOptions.TotalAtOnce.ToString(CultureInfo.InvariantCulture)} downloads at once at most, so {Units.Count(Current.DramasAtOnce, "drama")} take up to {Units.Count(MostEpisodes, "episode")} each";

			return description;
		}
	}

	/// <summary>Whether each drama's .srt is downloaded with its episodes (the settings file's "subtitles")</summary>
	public bool Subtitles => Current.Subtitles;

	/// <summary>Whether each drama is put back together as part of downloading it (the settings file's "merge")</summary>
	public bool Merge => Current.Merge;

	/// <summary>
	/// Whether an episode's own files are taken off disk once it's merged (the settings file's
	/// "deleteAfterMerge")
	/// </summary>
	public bool DeleteAfterMerge => Current.DeleteAfterMerge;

	/// <summary>Whether <see cref="DeleteAfterMerge"/> can be chosen — only with <see cref="Merge"/> on</summary>
	public bool CanDeleteAfterMerge => Current.Merge;

	/// <summary>Whether a merge keeps the video on disk as it is rather than re-encoding it (the settings file's "h264Copy")</summary>
	public bool H264Copy => Current.H264Copy;

	/// <summary>Whether a merge, or a finished episode being downloaded again, happens when neither already has (the settings file's "overwrite")</summary>
	public bool Overwrite => Current.Overwrite;

	/// <summary>The library's size — refreshes the size line when the library's count, size or loading changes</summary>
	private void OnLibraryChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		// Other library changes are ignored, so the size line isn't recomputed on unrelated
		// updates.
		if (e.PropertyName is nameof(LibraryViewModel.AllCount) or nameof(LibraryViewModel.TotalBytes) or nameof(LibraryViewModel.IsLoaded))
			OnPropertyChanged(nameof(LibraryLine));
	}

	/// <summary>The library's size line — "TotalBytes" in "AllCount", or empty before the library has been read once</summary>
	public string LibraryLine => !_library.IsLoaded
		? ""
		: Units.Size(_library.TotalBytes) + " in " + Units.Count(_library.AllCount, "drama");

	/// <summary>The cache's line — what it holds, followed by its size once a read of the folder's size has settled</summary>
	public string CacheLine =>
		"Covers, played episodes & logs"
		+ (_cacheBytes >= 0 ? " — " + Units.Size(_cacheBytes) : "");

	/// <summary>Whether <see cref="ClearCacheAsync"/> would remove anything — nothing taken up is nothing to clear</summary>
	public bool CanClearCache => _cacheBytes > 0 && !_clearingCache;

	/// <summary>The cache's size, read off the disk thread — unreadable is nothing to report rather than an error to catch</summary>
	public async Task RefreshCacheAsync()
	{
		long bytes;
		try
		{
			// Run off the UI thread because sizing the folder walks the disk.
			bytes = await Task.Run(() => _cache.Size);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// A failed read keeps the last known size rather than blanking the line.
			return;
		}

		// An unchanged size raises no events, so the bound rows don't redraw.
		if (bytes == _cacheBytes)
			return;

		_cacheBytes = bytes;
		OnPropertyChanged(nameof(CacheLine));
		OnPropertyChanged(nameof(CanClearCache));
	}

	/// <summary>How the window looks — index into its chips: Light, Dark, System</summary>
	public int ThemeIndex
	{
		get => _shell.Theme switch
		{
			ThemeMode.Light => 0,
			ThemeMode.Dark => 1,
			_ => 2,
		};
	}

	/// <summary>Chooses the folder a download saves to — nothing happens for a blank one</summary>
	public void ChangeFolder(string folder)
	{
		// Whitespace is refused because an empty SaveFolder means the default folder, not a
		// choice.
		if (string.IsNullOrWhiteSpace(folder))
			return;

		_options.Update(o => o with { SaveFolder = folder });
	}

	/// <summary>Chooses a quality — nothing happens for an index of no quality</summary>
	public void ChooseQuality(int index)
	{
		// An out-of-range index leaves the stored quality as it was.
		if (index < 0 || index >= DownloadOptions.Qualities.Count)
			return;

		_options.Update(o => o with { Quality = DownloadOptions.Qualities[index] });
	}

	/// <summary>Advances Dramas to the next step, wrapping from the most to the least</summary>
	public void CycleDramas()
	{
		// Episodes aren't reduced here; going from 2 to 3 dramas with 8 episodes relies on
		// Normalized to bring episodes down.
		_options.Update(o => o with { DramasAtOnce = Next(DownloadOptions.DramaSteps, o.DramasAtOnce) });
	}

	/// <summary>
	/// Advances Episodes to the next step, wrapping from the most to the least — of the ones the
	/// current Dramas setting leaves room for
	/// </summary>
	public void CycleEpisodes()
	{
		// Steps come from the current Dramas value, so with 4 dramas the cycle is 1, 2, 4 and then
		// back to 1.
		_options.Update(o =>
			o with { EpisodesAtOnce = Next(DownloadOptions.EpisodeStepsFor(o.DramasAtOnce), o.EpisodesAtOnce) });
	}

	/// <summary>Chooses whether each drama's .srt is downloaded with its episodes</summary>
	public void SetSubtitles(bool on) => _options.Update(o => o with { Subtitles = on });

	/// Chooses whether each drama is merged — turning merging off also turns off deleting after a merge

	public void SetMerge(bool on) => _options.Update(o => o with
	{
		Merge = on,
		DeleteAfterMerge = on && o.DeleteAfterMerge,
	});

	/// <summary>Chooses whether each episode's own files are taken off disk once it's merged</summary>
	public void SetDeleteAfterMerge(bool on) => _options.Update(o => o with
	{
		DeleteAfterMerge = on,
	});

	/// Chooses whether each episode's video is copied or reencoded during merge

	public void SetH264Copy(bool on) => _options.Update(o => o with { H264Copy = on });

	/// Chooses whether finished episodes and merges are done again rather than kept

	public void SetOverwrite(bool on) => _options.Update(o => o with { Overwrite = on });

	/// <summary>Opens the library's save folder</summary>
	public void OpenLibraryFolder() => _library.OpenSaveFolder();

	/// <summary>
	/// Clears everything the software has cached (<see cref="IAppCache.Clear"/>) off the UI
	/// thread. <see cref="CanClearCache"/> holds the Cache row's button off while the clear is
	/// under way
	/// </summary>
	public async Task ClearCacheAsync()
	{
		if (!CanClearCache)
			return;

		// Set before the first await, so a second click while the clear is under way finds
		// CanClearCache false.
		_clearingCache = true;
		OnPropertyChanged(nameof(CanClearCache));

		try
		{
			await Task.Run(_cache.Clear);
		}
		finally
		{
			// Reset in finally, so a failed clear doesn't leave the button held off for good; the
			// exception still propagates and skips the toast.
			_clearingCache = false;
		}

		_toasts.Show("Cache cleared");

		// Re-reading the size after the clear settles CanClearCache; the extra notify covers the
		// case where the size read fails or is unchanged.
		await RefreshCacheAsync();
		OnPropertyChanged(nameof(CanClearCache));
	}

	/// <summary>Resets the app through <see cref="ResetApp"/>, then refreshes every row</summary>
	public async Task ResetAsync()
	{
		// Copied to a local, so replacing the delegate during the await doesn't change which one
		// runs.
		var reset = ResetApp;
		if (reset is not null)
			await reset();

		// An empty name tells bindings that every property changed, since a reset can change every
		// row.
		OnPropertyChanged(string.Empty);
	}

	/// <summary>
	/// Chooses how the window looks by the chip's index — Light, Dark, or System for any other
	/// </summary>
	public void ChooseTheme(int index)
	{
		var mode = index switch
		{
			0 => ThemeMode.Light,
			1 => ThemeMode.Dark,
			_ => ThemeMode.System,
		};
		// Skipped when unchanged, so choosing the current chip doesn't trigger the shell's change
		// handling.
		if (mode != _shell.Theme)
			_shell.Theme = mode;
	}

	/// <summary>The step after <paramref name="current"/>, wrapping from the last to the first — the first when it isn't one</summary>
	private static int Next(IReadOnlyList<int> steps, int current)
	{
		// A value not among the steps gives -1 here, so the next step is the first one.
		var index = steps.ToList().IndexOf(current);
		return steps[(index + 1) % steps.Count];
	}
}
