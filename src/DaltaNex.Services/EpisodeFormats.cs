using System.Text.Json;
using System.Text.RegularExpressions;
using DaltaNex.Models;

namespace DaltaNex.Services;

/// <summary>
/// The encodings TikTok offers for one show episode, read from the video
/// page itself. Qualities, codecs and sizes come from what that page
/// actually lists.
/// </summary>
public static partial class EpisodeFormats
{
	public const int Refused = 100004;
	private static readonly TimeSpan KeepFor = TimeSpan.FromMinutes(10);
	private static readonly object Gate = new();
	private static readonly Dictionary<string, (Task<PageRead> Work, DateTime MadeAt)> Known = new(StringComparer.Ordinal);

	/// <summary>
	/// The formats offered for one episode, or null when the page could not be read
	/// or lists none.
	/// </summary>
	public static async Task<Offer?> ReadAsync(string episodeId, CancellationToken ct = default)
		=> (await ReadPageAsync(episodeId, ct)).Offer;

	/// <summary>
	/// The formats page and HTTP status for one episode, shared by every
	/// caller that needs either. A read is reused for ten minutes by callers
	/// asking at the same time; one that failed or found no formats is
	/// started again on the next call.
	/// </summary>
	public static Task<PageRead> ReadPageAsync(string episodeId, CancellationToken ct = default)
	{
		// Invalid ids never reach the cache or the network and read as no offer with status 0.
		if (!DownloadJob.IsValidId(episodeId))
			return Task.FromResult(new PageRead(null, 0));
		Task<PageRead> work;
		lock (Gate)
		{
			var now = DateTime.UtcNow;
			// A cached read is replaced when it is older than ten minutes, or when it has finished
			// and either threw or found no offer; a read still running is always shared, even if
			// it may later fail.
			if (!Known.TryGetValue(episodeId, out var item) || now - item.MadeAt >= KeepFor
				|| (item.Work.IsCompleted && (!item.Work.IsCompletedSuccessfully || item.Work.Result.Offer is null)))
			{
				// Expired entries are swept only when some entry is replaced, so the dictionary
				// holds at most what was asked for within the last ten minutes plus entries never
				// asked for again.
				foreach (var stale in Known.Where(kv => now - kv.Value.MadeAt >= KeepFor).Select(kv => kv.Key).ToList())
					Known.Remove(stale);
				// The fetch is started inside the lock but not awaited there; only the task is
				// stored, so the lock is never held across network I/O.
				item = (FetchAsync(episodeId), now);
				Known[episodeId] = item;
			}
			work = item.Work;
		}
		// WaitAsync lets one caller stop waiting without cancelling the shared fetch, which other
		// callers may still be awaiting.
		return work.WaitAsync(ct);
	}

	private static async Task<PageRead> FetchAsync(string episodeId)
	{
		var page = TikTokUrls.Base + "/@_/video/" + episodeId;
		var setCookies = new List<string>();
		string? html;
		try
		{
			html = await Resolver.GetTikTokAsync(page, accept: "text/html,application/xhtml+xml,*/*;q=0.8", setCookies: setCookies);
		}
		catch (Exception ex) when (ex is not OutOfMemoryException) { return new PageRead(null, 0); }
		if (html is null)
			return new PageRead(null, 0);

		var read = ParsePage(html);
		// Page address and cookies are attached only when formats were found; a page without an
		// offer keeps its status alone.
		return read.Offer is null ? read
			: read with { Offer = read.Offer with { PageUrl = page, PageCookies = TikTokWide(setCookies) } };
	}

	/// <summary>
	/// Keeps only cookies whose Domain attribute is tiktok.com, with or without a leading dot;
	/// cookies with no Domain, or a name empty before the first '=', are dropped. A later header
	/// with the same name overwrites an earlier one.
	/// </summary>
	internal static Dictionary<string, string> TikTokWide(IEnumerable<string> setCookies)
	{
		var result = new Dictionary<string, string>(StringComparer.Ordinal);
		foreach (var header in setCookies)
		{
			var part = header.Split(';');
			var assign = part[0];
			var eq = assign.IndexOf('=', StringComparison.Ordinal);
			// Taking [7..] drops the "Domain=" prefix, which the check just before guarantees is
			// there.
			var domain = part.Skip(1).Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("Domain=", StringComparison.OrdinalIgnoreCase))?[7..] ?? "";
			if (eq > 0 && domain.TrimStart('.').Equals("tiktok.com", StringComparison.OrdinalIgnoreCase))
				result[assign[..eq].Trim()] = assign[(eq + 1)..].Trim();
		}
		return result;
	}

	/// <summary>
	/// The stream a player gets: the best file that carries its own sound,
	/// up to 1080p, HEVC preferred.
	/// </summary>
	public static Rendition? ForPlayer(IReadOnlyList<Rendition> renditions)
	{
		var withSound = new List<Rendition>();
		withSound.AddRange(renditions.Where(r => !r.VideoOnly));
		return ForDownload(withSound, "1080p", "hevc");
	}

	/// <summary>
	/// The stream to write in place for the reader's quality and codec: the
	/// rule of <see cref="ForDownload"/> first. When that pick has no sound,
	/// a file with sound is taken instead if it is at least as sharp;
	/// otherwise there is no direct stream.
	/// </summary>
	public static Rendition? ForDirectDownload(IReadOnlyList<Rendition> renditions, string quality, string codec)
	{
		var take = ForDownload(renditions, quality, codec);
		if (take is null || !take.VideoOnly)
			return take;
		var withSound = new List<Rendition>(); withSound.AddRange(renditions.Where(r => !r.VideoOnly));
		var better = ForDownload(withSound, quality, codec);
		// A sound-carrying file lower than the silent pick is refused, so the reader never gets a
		// sharper choice downgraded just to avoid joining streams.
		return better is null || better.Resolution < take.Resolution ? null : better; // null = let the joined path try
	}

	/// <summary>
	/// The file the reader's quality choice actually gets: the height cap is
	/// what matches the caption - 1080p reads 1080, etc. - and the codec
	/// the reader picked is honoured unless that leaves nothing.
	/// </summary>
	public static Rendition? ForDownload(IReadOnlyList<Rendition> renditions, string quality, string codec)
	{
		// Any quality outside the three listed, such as "best", sets no height cap.
		int cap = quality switch { "1080p" => 1080, "720p" => 720, "540p" => 540, _ => int.MaxValue };
		bool? hevc = codec switch { "hevc" => true, "h264" => false, _ => null };
		// Renditions without an https address cannot be fetched and are left out of every choice.
		var usable = renditions.Where(r => r.Urls.Count > 0).ToList();
		// Fallback order: cap and codec, then cap alone, then codec at any height, then anything
		// with an address. Only an empty usable list yields null.
		return
			PickBest(usable.Where(r => r.Resolution <= cap && (hevc is null || r.Hevc == hevc))) ??
			PickBest(usable.Where(r => r.Resolution <= cap)) ??
			PickBest(usable.Where(r => hevc is null || r.Hevc == hevc)) ?? PickBest(usable);
	}

	/// <summary>
	/// Highest resolution wins; among equal heights, the higher bitrate.
	/// </summary>
	internal static Rendition? PickBest(IEnumerable<Rendition> set)
		=> set.OrderByDescending(r => r.Resolution).ThenByDescending(r => r.Bitrate).FirstOrDefault();

	/// <summary>
	/// The tracks whose language matches one of the comma-separated
	/// patterns, in pattern order, one track per language. Patterns that
	/// are not valid expressions are skipped.
	/// </summary>
	public static List<SubtitleTrack> SubtitlesFor(IReadOnlyList<SubtitleTrack> tracks, string subLangs)
	{
		var kept = new List<SubtitleTrack>();
		foreach (var pattern in subLangs.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			Regex rx;
			// Each pattern is anchored whole, so "en" matches "en" but not "en-US"; the 100 ms
			// timeout bounds costly patterns from the reader.
			try { rx = new Regex("^(?:" + pattern + ")$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)); }
			catch (ArgumentException) { continue; }
			foreach (var track in tracks)
				if (rx.IsMatch(track.Language) && !kept.Any(p => p.Language == track.Language))
					kept.Add(track);
		}
		return kept;
	}

	[GeneratedRegex(@"<script[^>]+id=""__UNIVERSAL_DATA_FOR_REHYDRATION__""[^>]*>(.*?)</script>", RegexOptions.Singleline)]
	private static partial Regex RehydrationData();
	[GeneratedRegex(@"""dramaID""\s*:\s*""?(\d{10,})""?")]
	private static partial Regex ItemDramaId();
	[GeneratedRegex(@"_(h264|bytevc1|bytevc2|h265[a-z0-9_]*?)_(\d{3,4})p_(\d+)", RegexOptions.IgnoreCase)]
	private static partial Regex UrlKey();

	internal static Offer? Parse(string html)
		=> ParsePage(html).Offer;

	internal static PageRead ParsePage(string html)
	{
		var blob = RehydrationData().Match(html);
		if (!blob.Success)
			return new(null, 0);

		try
		{
			using var doc = JsonDocument.Parse(blob.Groups[1].Value);
			var root = doc.RootElement;
			if (!root.TryGetProperty("__DEFAULT_SCOPE__", out var scope)
				|| !scope.TryGetProperty("webapp.video-detail", out var detail))
				return new(null, 0);
			// A statusCode beyond int range is clamped rather than wrapped; a missing or
			// non-numeric one reads as 0.
			var status = (int)Math.Clamp(Number(detail, "statusCode"), int.MinValue, int.MaxValue);
			if (!detail.TryGetProperty("itemInfo", out var itemInfo)
				|| !itemInfo.TryGetProperty("itemStruct", out var itemStruct)
				|| !itemStruct.TryGetProperty("video", out var video))
				return new(null, status);

			var renditions = new List<Rendition>();
			// Keys sort highest first, so tiers come out from sharpest to lowest.
			var byHeight = new SortedDictionary<int, (bool Hevc, bool Avc)>(Comparer<int>.Create((a, b) => b.CompareTo(a)));
			if (video.TryGetProperty("bitrateInfo", out var rates) && rates.ValueKind == JsonValueKind.Array)
				foreach (var r in rates.EnumerateArray())
					if (Describe(r) is { } rendition)
					{
						// One tier per resolution, noting which codecs offer it.
						byHeight.TryGetValue(rendition.Resolution, out var c);
						// A rendition not marked HEVC counts as AVC for its tier.
						byHeight[rendition.Resolution] = (c.Hevc || rendition.Hevc, c.Avc || !rendition.Hevc);
						renditions.Add(rendition);
					}
			if (byHeight.Count == 0)
				return new(null, status);
			var tiers = byHeight.Select(kv => new DownloadEngine.QualityTier($"{kv.Key}p", kv.Key, kv.Value.Hevc, kv.Value.Avc)).ToList();

			var languages = new List<string>();
			var tracks = new List<SubtitleTrack>();
			if (video.TryGetProperty("subtitleInfos", out var subs) && subs.ValueKind == JsonValueKind.Array)
				foreach (var s in subs.EnumerateArray())
				{
					if (!s.TryGetProperty("Url", out var urlEl) || urlEl.ValueKind != JsonValueKind.String) continue;
					var url = urlEl.GetString();
					if (url is null || url.Length == 0) continue;

					var language = s.TryGetProperty("LanguageCodeName", out var code) && code.ValueKind == JsonValueKind.String
						? code.GetString() is { Length: > 0 } c ? c : "en" : "en";

					var format = s.TryGetProperty("Format", out var fmt) && fmt.ValueKind == JsonValueKind.String ? fmt.GetString() ?? "" : "";
					// A "web" prefix is stripped, so "webvtt" gives the extension "vtt"; an empty
					// format also defaults to "vtt".
					var ext = format.StartsWith("web", StringComparison.OrdinalIgnoreCase) ? format[3..] : format;

					if (!languages.Contains(language)) languages.Add(language);
					// Every language is listed, but a track is kept only for the first https
					// address per language; plain-http tracks count in the language list alone.
					if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !tracks.Any(t => t.Language == language))
						tracks.Add(new SubtitleTrack(language, url, ext.Length > 0 ? ext.ToLowerInvariant() : "vtt"));
				}
			// The drama id is looked up anywhere in the item's raw JSON, quoted or not, and needs
			// at least ten digits.
			var dramaMatch = ItemDramaId().Match(itemStruct.GetRawText());
			return new(new Offer(tiers, languages) { Renditions = renditions, SubtitleTracks = tracks, DramaId = dramaMatch.Success ? dramaMatch.Groups[1].Value : null }, status);
		}
		catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) { return new(null, 0); }
	}

	/// <summary>
	/// One quality from one rendition. <c>Resolution</c> counts pixel rows
	/// (1080 = 1080p, 540 = 540p); Hevc distinguishes the codec.
	/// </summary>
	public sealed record Rendition(int Resolution, bool Hevc, long Bitrate, long Bytes, IReadOnlyList<string> Urls)
	{
		public bool VideoOnly { get; init; }
	}
	private static long Number(JsonElement parent, string name)
		=> !parent.TryGetProperty(name, out var value) ? 0
			: value.ValueKind == JsonValueKind.String
				? long.TryParse(value.GetString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : 0
				: value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) ? number : 0;
	private static Rendition? Describe(JsonElement r)
	{
		if (!r.TryGetProperty("PlayAddr", out var play) || play.ValueKind != JsonValueKind.Object)
			return null;
		var codec = r.TryGetProperty("CodecType", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() ?? "" : "";
		var bitrate = Number(r, "Bitrate");
		int p;
		bool hevc;

		// The address key names the codec and the picture height. Width,
		// height and CodecType are the fallback when the key is missing.
		if (play.TryGetProperty("UrlKey", out var key) && key.ValueKind == JsonValueKind.String &&
			key.GetString() is { } keyText && UrlKey().Match(keyText) is { Success: true } k &&
			int.TryParse(k.Groups[2].Value, out p))
		{
			var keyCodec = k.Groups[1].Value.ToLowerInvariant();
			// bytevc2 (H.266) is skipped; every other codec but h264 counts as HEVC.
			if (keyCodec == "bytevc2")
				return null;
			hevc = keyCodec != "h264";
			// The key's trailing number fills in the bitrate only when the page gives none or a
			// non-positive one.
			if (bitrate <= 0 && long.TryParse(k.Groups[3].Value, out var bitsPerSecond))
				bitrate = bitsPerSecond;
		}
		else if (codec.Contains("266", StringComparison.Ordinal) || codec.Contains("bytevc2", StringComparison.OrdinalIgnoreCase))
			return null;
		else
		{
			// Neither height nor width alone names the tier; TierFor picks it from both.
			int width = (int)Math.Clamp(Number(play, "Width"), 0, 100000), height = (int)Math.Clamp(Number(play, "Height"), 0, 100000);
			if (width <= 0 || height <= 0)
				return null;
			if (!int.TryParse(DownloadJob.TierFor(width, height).TrimEnd('p'), out p))
				return null;
			hevc = !codec.Contains("264", StringComparison.Ordinal);
		}
		var bytes = Number(play, "DataSize");
		var urls = new List<string>();
		if (play.TryGetProperty("UrlList", out var urlList) && urlList.ValueKind == JsonValueKind.Array)
			foreach (var item in urlList.EnumerateArray())
				if (item.ValueKind == JsonValueKind.String && item.GetString() is { } u && u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
					urls.Add(u);
		// One address ending in the video-only path marks the whole rendition silent.
		return new Rendition(p, hevc, bitrate, bytes, urls) { VideoOnly = urls.Any(IsVideoOnlyAddress) };
	}
	private static bool IsVideoOnlyAddress(string url)
		=> Uri.TryCreate(url, UriKind.Absolute, out var address) && address.AbsolutePath.EndsWith("/media-video-hvc1/", StringComparison.OrdinalIgnoreCase);
	public sealed record SubtitleTrack(string Language, string Url, string Ext);
	public sealed record PageRead(Offer? Offer, int Status);
	public sealed record Offer(IReadOnlyList<DownloadEngine.QualityTier> Tiers, IReadOnlyList<string> SubtitleLanguages)
	{
		public IReadOnlyList<Rendition> Renditions { get; init; } = Array.Empty<Rendition>();
		public IReadOnlyList<SubtitleTrack> SubtitleTracks { get; init; } = Array.Empty<SubtitleTrack>();
		public string PageUrl { get; init; } = "";
		public IReadOnlyDictionary<string, string> PageCookies { get; init; } = new Dictionary<string, string>();
		public string? DramaId { get; init; }
	}
}
