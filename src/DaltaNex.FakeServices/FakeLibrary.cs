using DaltaNex.Presentation.Library;

namespace DaltaNex.FakeServices;

/// <summary>Where the sample rows pretend to live.</summary>
public static class SampleLibraryData
{
	public static string SaveFolder { get; } = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "DaltaNex");
}

/// <summary>
/// Fake library over a mutable list. Search, filter and sort are presentation's, so the fakes only keep the
/// list honest. Seed paths sit under <see cref="SampleLibraryData.SaveFolder"/> and need not exist.
/// </summary>
public sealed class FakeLibrary : ILibrary
{
	/// <summary>
	/// One mebibyte, so the seed sizes read as MiB: 1331 gives 1,395,654,656 bytes.
	/// </summary>
	private const long MiB = 1_048_576;
	private readonly List<LibraryItem> _items;
	public event EventHandler? Changed;

	/// <summary>Folders handed to <see cref="DeleteAsync"/>.</summary>
	public List<string> Deleted { get; } = [];

	/// <summary>Folders handed to <see cref="Merge"/>, in order.</summary>
	public List<string> Merged { get; } = [];

	/// <param name="saveFolder">Where the seed's folders live. Defaults to <see cref="SampleLibraryData.SaveFolder"/>.</param>
	public FakeLibrary(string? saveFolder = null)
	{
		// Assigned before the seed rows are built, because Item combines each title with this
		// folder.
		Folder    = saveFolder ?? SampleLibraryData.SaveFolder;
		_items    =
		[
			// Title and hue come from SampleDramas.
			Item("hlh", episodes: 62, mb: 1331, missing: []),
			Item("fdb", episodes: 55, mb: 880, missing: []),
			Item("cda", episodes: 48, mb: 330, missing: [12, 25, 37, 44]),
			Item("nnk", episodes: 42, mb: 285, missing: []),
			Item("mdm", episodes: 68, mb: 656, missing: [10, 20, 30, 39, 49, 59, 68]),
		];
		// List index is the scan order; ChangedAt agrees so explicit stamps sort the same as List order.
		for (var i = 0; i < _items.Count; i++)
			_items[i] = _items[i] with { ChangedAt = _items.Count - i };
	}

	/// <remarks>True without ever loading, so the sample demos the loaded UI, not the loading UI.</remarks>
	public bool IsLoaded => true;

	public string Folder { get; }

	public IReadOnlyList<LibraryItem> Items => _items;

	/// <summary>
	/// Demo hook: a path starting with <c>\\</c> counts as a network folder.
	/// </summary>
	public bool IsOnNetwork(string folder) => folder.StartsWith(@"\\", StringComparison.Ordinal);

	public Task RefreshAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

	public void Merge(IReadOnlyList<string> folders) => Merged.AddRange(folders);

	/// <summary>Every episode the drama has, all bound to the sample video, gaps where its entry says so.</summary>
	public Task<EpisodeFiles> EpisodeFilesAsync(LibraryItem item, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(item);
		var video = FakePlayerEpisodes.SampleVideo;
		// Without a sample video there is nothing to bind, so every item reports no episode files.
		if (video is null)
			return Task.FromResult(EpisodeFiles.None);
		// Episode numbers run 1 to Episodes inclusive; an entry with 48 episodes and four missing
		// yields 44 keys.
		var episodes = Enumerable.Range(1, item.Episodes).Where(number => !item.Missing.Contains(number))
			.ToDictionary(number => number, _ => video);

		return Task.FromResult(new EpisodeFiles(episodes, false));
	}

	public Task<int> DeleteAsync(IReadOnlyList<string> folders, CancellationToken cancellationToken = default)
	{
		// Folders match exactly and by case, so a path that differs only in case or separators
		// removes nothing.
		var removed = _items.RemoveAll(item => folders.Contains(item.Folder, StringComparer.Ordinal));
		// Every requested folder is recorded, even those that matched no row.
		Deleted.AddRange(folders);

		if (removed > 0)
			Changed?.Invoke(this, EventArgs.Empty);
		return Task.FromResult(removed);
	}

	/// <summary>A finished drama arrives at the top.</summary>
	public void Put(LibraryItem item)
	{
		ArgumentNullException.ThrowIfNull(item);
		// The stamp is one above the count before insert, which is above every seed stamp as long
		// as rows were only added; after deletions it can tie or fall below an older stamp.
		_items.Insert(0, item with { ChangedAt = _items.Count + 1 });
		Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>One row, read back from what the engine writes.</summary>
	private LibraryItem Item(string id, int episodes, long mb, int[] missing)
	{
		// The id must exist in SampleDramas; First throws otherwise.
		var drama = SampleDramas.All.First(d => d.Id == id);

		return new LibraryItem
		{
			DramaId = id, Title = drama.Title, Hue = drama.Hue,
			Episodes = episodes, EpisodesHave = episodes - missing.Length, Missing = missing,
			Bytes = mb * MiB,

			// One folder per drama, named after its title.
			Folder = Path.Combine(Folder, drama.Title)
		};
	}
}
