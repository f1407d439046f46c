using System.IO;
using DaltaNex.Presentation.Catalog;
using DaltaNex.Presentation.Downloads;

namespace DaltaNex.FakeServices;

/// <summary>
/// Fake download queue over a mutable list. Reproduces the store's intake:
/// an active row is skipped, otherwise the request is prepended and marked Queued. State bucket,
/// labels and search are presentation; the fakes only keep the list honest.
/// </summary>
public sealed class FakeDownloadQueue : IDownloadQueue
{
	/// <summary>Every request handed to <see cref="AddAsync"/>, dramas only. Sample demo hook.</summary>
	public List<DownloadRequest> Requests { get; } = [];

	/// <summary>
	/// Every video handed to <see cref="AddVideosAsync"/>.
	/// </summary>
	public List<VideoCard> VideoRequests { get; } = [];

	/// <summary>Every profile handed to <see cref="AddProfileAsync"/>.</summary>
// ReSharper disable once CollectionNeverQueried.Global
	public List<ProfileCard> ProfileRequests { get; } = [];

	/// <summary>
	/// One mebibyte, so the seed speeds read as MiB/s: 3.1 gives 3,250,585 bytes per second after
	/// truncation.
	/// </summary>
	private const long MiB = 1_048_576;
	private readonly List<DownloadItem> _items;
	private readonly string _saveFolder;

	/// <param name="saveFolder">Seed row folders land in. Defaults to <see cref="SampleLibraryData.SaveFolder"/>.</param>
	public FakeDownloadQueue(string? saveFolder = null)
	{
		_saveFolder  = saveFolder ?? SampleLibraryData.SaveFolder;
		_items       =
		[
			// Title and hue come from SampleDramas, so one entry stays recognisable across the app.
			Item(id: "mib", DownloadState.Downloading, episodes: 62, done: 8, progress: 0.13, speed: 3.1, minutesLeft: 7),
			Item(id: "alm", DownloadState.Downloading, episodes: 48, done: 34, progress: 0.71, speed: 2.7, minutesLeft: 2, quality: "720p"),
			Item(id: "sid", DownloadState.Waiting, episodes: 40),
			Item(id: "dqt", DownloadState.Merging, episodes: 62, done: 62, progress: 1),
			Item(id: "hlh", DownloadState.Done, episodes: 62, done: 62, progress: 1, bytes: 1_395_654_656),
			Item(id: "csm", DownloadState.Failed, episodes: 70, problem: DownloadProblem.Other),
		];
		// List index is the queue order; AddedAt agrees so explicit stamps sort the same as List order.
		for (var i = 0; i < _items.Count; i++)
			_items[i] = _items[i] with { AddedAt = _items.Count - i };
		// Continues the seed stamps, so the first add gets a tick one above the newest seed row
		// and sorts first.
		_clock = _items.Count;
	}

	public IReadOnlyList<DownloadItem> Items => _items;

	public event EventHandler? Changed;

	/// <summary>Last AddedAt tick handed out. A counter, not a time; the newest row gets the highest.</summary>
	private long _clock;

	/// <summary>
	/// Demo hook. Chooses <c>free</c>, <c>already</c>, or a plan
	/// refusal for one id. Unset, every add goes through.
	/// </summary>
// ReSharper disable once MemberCanBePrivate.Global
	public Func<string, (bool CanDownload, string Decision, int Downloads, int Limit)>? Plan { get; set; }

	public Task<QueueAddResult> AddAsync(IReadOnlyList<DownloadRequest> requests,
		CancellationToken cancellationToken = default)
	{
		Requests.AddRange(requests);
		var added   = new List<string>();
		var skipped = new List<string>();
		var already = new List<string>();
		var refused = new List<PlanRefusal>();
		FreeCount? free = null;

		foreach (var request in requests)
		{
			var id        = request.Drama.Id;
			var duplicate = _items.FindIndex(item => item.DramaId == id);
			// Only Finished or Failed rows may be replaced; any other state, including Paused and
			// Finishing, counts as still running.
			var running   = duplicate >= 0 && _items[duplicate].State is not (DownloadState.Done or DownloadState.Failed);

			if (running)
			{
				skipped.Add(id);
				continue;
			}

			var plan = Plan?.Invoke(id);

			// A refusal is checked before any row is touched, so a refused id leaves an old
			// Finished or Failed row in place.
			if (plan is { CanDownload: false } refusal)
			{
				refused.Add(new PlanRefusal(id, refusal.Decision, refusal.Limit));
				continue;
			}

			// With several free adds in one call, the last one's counts win; earlier ones are
			// overwritten.
			if (plan is { Decision: "free" } opened)
				free = new FreeCount(opened.Downloads, opened.Limit);
			else if (plan is { Decision: "already" })
				already.Add(id);

			// The old Finished or Failed row is removed before the new one is inserted, so an id
			// appears at most once in the list.
			if (duplicate >= 0)
				_items.RemoveAt(duplicate);

			// Prepending keeps list order newest first, matching the descending AddedAt stamps.
			_items.Insert(0, new DownloadItem
			{
				DramaId  = id,
				Title    = request.Drama.Title,
				CoverUrl = request.Drama.CoverUrl,
				Hue      = request.Drama.Hue,

				// Mirrors the real intake: the quality the preview fetched, or the default.
				// Episodes come from the chooser selection, or the whole drama.
				Quality  = request.Quality ?? "1080p",
				State    = DownloadState.Waiting,
				Episodes = request.Episodes?.Count ?? request.Drama.Episodes,
				Folder   = Path.Combine(_saveFolder, request.Drama.Title),

				// Stamped so the newest add sorts first.
				AddedAt = ++_clock
			});
			added.Add(id);
		}

		// No event when every request was skipped or refused, so listeners only hear about real
		// changes.
		if (added.Count > 0)
			Raise();
		return Task.FromResult(new QueueAddResult(added, skipped)
		{
			Refused = refused, Free = free, FreeAgain = already
		});
	}

	public Task<QueueAddResult> AddVideosAsync(IReadOnlyList<VideoCard> videos, CancellationToken cancellationToken = default)
	{
		VideoRequests.AddRange(videos);
		var added = new List<string>();
		var skipped = new List<string>();
		foreach (var video in videos)
		{
			// Videos share the DramaId column with dramas and profiles, so a video id that equals
			// a drama id collides with that row.
			var duplicate = _items.FindIndex(item => item.DramaId == video.Id);
			var running = duplicate >= 0 && _items[duplicate].State is not (DownloadState.Done or DownloadState.Failed);
			if (running)
			{
				skipped.Add(video.Id);
				continue;
			}

			if (duplicate >= 0)
				_items.RemoveAt(duplicate);

			_items.Insert(0, new DownloadItem
			{
				DramaId  = video.Id,
				Kind     = DownloadKind.Video,
				Title    = video.Title,
				CoverUrl = video.CoverUrl,
				Quality  = "1080p",
				State    = DownloadState.Waiting,
				Episodes = 1,
				Folder   = Path.Combine(_saveFolder, "TikTok video"),
				AddedAt  = ++_clock
			});
			added.Add(video.Id);
		}

		if (added.Count > 0)
			Raise();
		return Task.FromResult(new QueueAddResult(added, skipped));
	}

	public Task<QueueAddResult> AddProfileAsync(ProfileCard profile, CancellationToken cancellationToken = default)
	{
		ProfileRequests.Add(profile);
		var existing = _items.FindIndex(item => item.DramaId == profile.Id);
		// A running profile row is reported as skipped without consulting the plan, so no free
		// count is spent on it.
		if (existing >= 0
			&& _items[existing].State is not (DownloadState.Done or DownloadState.Failed))
			return Task.FromResult(new QueueAddResult([], [profile.Id]));

		FreeCount? free = null;
		var freeAgain = new List<string>();
		var plan = Plan?.Invoke(profile.Id);
		if (plan is { CanDownload: false } refusal)
			return Task.FromResult(new QueueAddResult([], [])
			{
				Refused = [new PlanRefusal(profile.Id, refusal.Decision, refusal.Limit)]
			});
		if (plan is { Decision: "free" } opened)
			free = new FreeCount(opened.Downloads, opened.Limit);
		else if (plan is { Decision: "already" })
			freeAgain.Add(profile.Id);

		if (existing >= 0)
			_items.RemoveAt(existing);

		_items.Insert(0, new DownloadItem
		{
			DramaId  = profile.Id,
			Kind     = DownloadKind.Profile,
			Title    = profile.Title,
			CoverUrl = profile.AvatarUrl,
			Quality  = "1080p",
			State    = DownloadState.Waiting,
			Episodes = profile.Videos.Count,
			Folder   = Path.Combine(_saveFolder, "TikTok video", profile.Handle),
			AddedAt  = ++_clock
		});
		Raise();
		return Task.FromResult(new QueueAddResult([profile.Id], []) { Free = free, FreeAgain = freeAgain });
	}

	/// <summary>
	/// Only Queued or Downloading can pause; other states come back unchanged, and Change then
	/// raises nothing.
	/// </summary>
	public void Pause(string dramaId) => Change(dramaId, item => item.State is DownloadState.Waiting or DownloadState.Downloading
		? item with { State = DownloadState.Paused }
		: item);

	/// <summary>
	/// A paused row with episodes already done resumes as Downloading; one with none goes back to
	/// Queued.
	/// </summary>
	public void Resume(string dramaId) => Change(dramaId, item => item.State is DownloadState.Paused
		? item with { State = item.EpisodesDone > 0 ? DownloadState.Downloading : DownloadState.Waiting }
		: item);

	/// <summary>Drops the row whatever its state. Confirmation, when wanted, is the caller's business.</summary>
	public void Cancel(string dramaId) => Drop(item => item.DramaId == dramaId);

	/// <summary>Drops the row whatever its state.</summary>
	public void Remove(string dramaId) => Drop(item => item.DramaId == dramaId);

	/// <summary>Failed → Queued in place, with the problem cleared.</summary>
	public void Retry(string dramaId) => Change(dramaId, item => item.State is not DownloadState.Failed
		? item
		: item with { State = DownloadState.Waiting, Problem = DownloadProblem.None, ProblemText = null, EpisodesFailed = 0 });

	/// <summary>Demo hook: marks the row failed with the given problem.</summary>
	public void Fail(string dramaId, DownloadProblem problem)
		=> Change(dramaId, item => item with { State = DownloadState.Failed, Problem = problem });

	/// <summary>Every Finished row gone, at once.</summary>
	public void ClearFinished() => Drop(item => item.State == DownloadState.Done);

	/// <summary>Drops every row that is neither finished nor failed.</summary>
	public void StopAll() => Drop(item => item.State is not (DownloadState.Done or DownloadState.Failed));

	/// <summary>One row the way the real engine keeps it, from a seed entry's title and hue.</summary>
	private DownloadItem Item(string id, DownloadState state, int episodes, int done = 0,
		double progress = 0, double speed = 0, int? minutesLeft = null, long bytes = 0,
		string quality = "1080p", DownloadProblem problem = DownloadProblem.None)
	{
		// The id must exist in SampleDramas; First throws otherwise.
		var drama = SampleDramas.All.First(d => d.Id == id);

		return new DownloadItem
		{
			DramaId = id, Title = drama.Title, Hue = drama.Hue, Quality = quality,

			State = state,
			Episodes = episodes, EpisodesDone = done, Progress = progress,

			// The speed is given in MiB/s and stored in bytes per second.
			BytesPerSecond = (long)(speed * MiB),
			MinutesLeft    = minutesLeft,
			Bytes          = bytes,

			// One folder per drama, named after its title.
			Folder = Path.Combine(_saveFolder, drama.Title),

			Problem = problem
		};
	}

	private void Change(string dramaId, Func<DownloadItem, DownloadItem> change)
	{
		var index = _items.FindIndex(item => item.DramaId == dramaId);

		if (index < 0)
			return;
		var changed = change(_items[index]);

		// Record equality compares values, so a change that returns an equal row raises no event.
		if (changed == _items[index])
			return;
		_items[index] = changed;
		Raise();
	}

	private void Drop(Predicate<DownloadItem> which)
	{
		// RemoveAll returns the count dropped; zero means nothing changed and no event is raised.
		if (_items.RemoveAll(which) > 0)
			Raise();
	}

	private void Raise() => Changed?.Invoke(this, EventArgs.Empty);
}
