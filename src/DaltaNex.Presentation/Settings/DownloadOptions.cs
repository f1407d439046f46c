namespace DaltaNex.Presentation.Settings;

/// <summary>
/// The choices a download is run with
/// </summary>
/// <remarks>
/// A record — what the settings page shows and what a download is asked with are always the
/// same copy, so nothing the page does on its own can change a download's settings. The ways
/// the choices go together (deleting after a merge only with merging on) are <see cref="Normalized"/>'s
/// business, so the page's pickers and whatever a settings file says all land in the same place
/// </remarks>
public sealed record DownloadOptions
{
	/// <summary>The most episodes downloading at once, however they're split between dramas</summary>
	public const int TotalAtOnce = 16;

	/// <summary>Where the downloads are put, resolved when one is asked — blank means DaltaNex's own default folder</summary>
	public string SaveFolder { get; init; } = "";

	/// <summary>The video quality — one of <see cref="Qualities"/>'s, the first of them if it isn't one</summary>
	public string Quality { get; init; } = "1080p";

	/// <summary>
	/// How many dramas download at once — one of <see cref="DramaSteps"/>'s; the most
	/// <see cref="EpisodesAtOnce"/> is restricted to, <see cref="Normalized"/> keeping their
	/// product within <see cref="TotalAtOnce"/>
	/// </summary>
	public int DramasAtOnce { get; init; } = 2;

	/// <summary>How many episodes of each drama download at once — one of <see cref="EpisodeSteps"/>'s</summary>
	public int EpisodesAtOnce { get; init; } = 4;

	/// <summary>An .srt is downloaded with each episode video</summary>
	public bool Subtitles { get; init; } = true;

	/// Whether each drama is put back together into one file, as part of the download itself

	public bool Merge { get; init; }

	/// <summary>Whether each episode's own files are taken off disk once it's merged — only ever true with <see cref="Merge"/></summary>
	public bool DeleteAfterMerge { get; init; }

	/// <summary>Whether a merge keeps the video on disk as it is rather than re-encoding it</summary>
	public bool H264Copy { get; init; }

	/// <summary>Whether a merge and a finished episode are done again when that has already happened, rather than resumed from what is there</summary>
	public bool Overwrite { get; init; }

	/// Which qualities there are to choose between, highest first

	public static IReadOnlyList<string> Qualities { get; } = ["1080p", "720p", "540p"];

	/// The steps <see cref="DramasAtOnce"/> moves through

	public static IReadOnlyList<int> DramaSteps { get; } = [1, 2, 3, 4];

	/// The steps <see cref="EpisodesAtOnce"/> moves through

	public static IReadOnlyList<int> EpisodeSteps { get; } = [1, 2, 4, 6, 8];

	/// <summary>The steps <see cref="EpisodesAtOnce"/> moves through while this many dramas download — up to the most <see cref="TotalAtOnce"/> leaves room for</summary>
	public static IReadOnlyList<int> EpisodeStepsFor(int dramas) =>
		[.. EpisodeSteps.Where(step => step == EpisodeSteps[0] || Math.Max(1, dramas) * step <= TotalAtOnce)];

	/// <summary>These choices brought to a combination that stays within <see cref="TotalAtOnce"/></summary>
	/// <remarks><see cref="DramasAtOnce"/> into <see cref="DramaSteps"/>, then <see cref="EpisodesAtOnce"/> down till <see cref="TotalAtOnce"/> holds with it</remarks>
	public DownloadOptions Normalized()
	{
		// Out-of-range counts are clamped to the ends: 0 becomes 1, 9 becomes 4.
		var dramas = Math.Clamp(DramasAtOnce, DramaSteps[0], DramaSteps[^1]);

		// Rounds down to a listed step: 5 becomes 4, and 0 or less becomes 1.
		var episodes = EpisodeSteps.Last(step => step <= Math.Max(EpisodeSteps[0], EpisodesAtOnce));
		// Terminates, since the smallest episode step times the largest drama step (1 × 4) is
		// within 16; e.g. 4 dramas with 8 episodes drops to 4 episodes.
		while (dramas * episodes > TotalAtOnce)
			episodes = EpisodeSteps.Last(step => step < episodes);

		// Normalization also fixes the quality and the merge-delete pairing, so one call covers
		// every rule between choices.
		return this with
		{
			Quality = Qualities.Contains(Quality) ? Quality : Qualities[0],
			DramasAtOnce = dramas,
			EpisodesAtOnce = episodes,
			DeleteAfterMerge = Merge && DeleteAfterMerge,
		};
	}
}
