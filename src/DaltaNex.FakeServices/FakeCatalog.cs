using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using DaltaNex.Presentation.Catalog;
using DaltaNex.Presentation.Drama;

namespace DaltaNex.FakeServices;

/// <summary>
/// The demo catalogue as <see cref="ICatalogService"/>: filter chips, paged drama lists across
/// four shelves, search, and link-paste resolution. Paging is a plain offset cursor, so the UI's
/// de-dup-by-id infinite scroll gets exactly what it asks for.
/// </summary>
public sealed partial class FakeCatalog(TimeSpan? latency = null, TimeProvider? clock = null) : ICatalogService, IDramaDetails
{
    /// <summary>How many dramas one page holds.</summary>
    public const int PageSize = 12;

    /// <summary>The catalogue's filter rows, each a group of multi-select chips.</summary>
    public static IReadOnlyList<FilterGroup> Filters { get; } =
    [
        Row("Settings", "All settings", "Fantasy", "Cultivation", "Celebrity", "Workplace", "Werewolf",
            "Martial arts", "Survival", "Vampire", "High society", "Urban life", "Royal court", "Rural life",
            "Aristocracy", "System quests", "Rags to riches", "Post-apocalyptic", "Infinite worlds"),
        Row("Characters", "All characters", "Tangled romance", "Revenge", "Betrayal", "Married life", "Adventure",
            "Mystery", "Sudden wealth", "Action", "Crime", "Sports", "Mansion intrigue", "Spy", "Courtroom",
            "Medical", "Business war", "Slice of life", "Political intrigue", "Body swap", "Possessive love",
            "Family & ethics", "Regretful chase", "Substitute lover", "Birth swap", "Anti-hustle",
            "Everyday romance", "Family dispute", "Skill competition"),
        Row("Stories", "All stories", "Second chance", "Body double", "Lucky baby", "Group favorite", "Elite",
            "Power couple", "Boss lady", "Secret identity", "Transmigration", "Mind reading", "Glorious return",
            "Hidden master", "Master descends", "Female growth", "Sarcastic & shrewd", "Always lucky",
            "Legacy awakened", "Infinite worlds", "Aloof"),
        new("release", "Released", "All releases",
            [new("date:1", "In 7 Days"), new("date:2", "In 30 Days")]),
    ];

    private static FilterGroup Row(string name, string all, params string[] choices) =>
        new(name, name, all, [.. choices.Select(choice => new FilterChoice($"{name}:{choice}", choice))]);

    public async Task<IReadOnlyList<FilterGroup>> GetFiltersAsync(CancellationToken cancellationToken = default)
    {
        await Task.Delay(_latency, _clock, cancellationToken);
        return Filters;
    }

    /// <summary>The subtitle languages every drama offers.</summary>
    public static IReadOnlyList<string> SubtitleLanguages { get; } =
    [
        "English", "Spanish",
    ];

    /// <summary>Dramas whose line-up is shorter than the default three qualities.</summary>
    private static readonly Dictionary<string, string[]> FewerQualities = new(StringComparer.Ordinal)
    {
        ["tce"] = ["720p", "540p"],
        ["alm"] = ["720p", "540p"],
        ["vet"] = ["720p", "540p"],
        ["mph"] = ["540p"],
    };

    /// <summary>What this catalogue offers for a drama: its qualities and the subtitle languages.</summary>
    public async Task<DramaFormats> FormatsAsync(string id, CancellationToken cancellationToken = default)
    {
        await Task.Delay(_latency, _clock, cancellationToken);
        return new(QualitiesOf(id), SubtitleLanguages);
    }

    /// <summary>A drama's detail, with the qualities its line-up offers and the subtitle languages.</summary>
    public async Task<DramaDetail> DetailAsync(string id, CancellationToken cancellationToken = default)
    {
        await Task.Delay(_latency, _clock, cancellationToken);
        // Ids are compared ordinally, so a differently cased id is not found and throws.
        var drama = SampleDramas.All.FirstOrDefault(d => d.Id == id)
            ?? throw new CatalogException("This drama isn't on TikTok any more.");
        return new()
        {
            Id = drama.Id,
            Title = drama.Title,
            Hue = drama.Hue,
            Episodes = drama.Episodes,
            Views = drama.Views,
            Language = drama.Language,
            Creator = drama.Creator,
            Synopsis = drama.Synopsis,
            IsLimitedFree = drama.FreeNow,
            Qualities = QualitiesOf(id),
            SubtitleLanguages = SubtitleLanguages,
        };
    }

    /// <remarks>
    /// A profile link opens that creator's sample dramas, any other TikTok link falls back to <c>sdw</c>,
    /// and a bare series id opens <c>csm</c>. Other web pages count as not on TikTok, anything else as
    /// failed; a line whose dramas were all found already counts as a duplicate.
    /// </remarks>
    public async Task<LinkResults> FindLinksAsync(string text, CancellationToken cancellationToken = default)
    {
        // Link matching waits twice the usual latency.
        await Task.Delay(_latency * 2, _clock, cancellationToken);
        List<FoundDrama> found = [];
        var seen = new HashSet<string>(StringComparer.Ordinal);
        (int failed, int notTikTok, int duplicates) = (0, 0, 0);
        string? otherHost = null;
        // A null text is read as empty, and blank or whitespace-only lines are dropped, so empty
        // input returns no cards and all counts zero.
        foreach (var line in (text ?? "").Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            // Profile links are tried before the plain tiktok.com test, since every profile link
            // would also pass that test and lose its creator's dramas.
            var (ids, source) = Profile().Match(line) is { Success: true } profile
                ? (ProfileDramas(profile.Groups[1].Value), LinkSource.CreatorProfile)
                : line.Contains("tiktok.com", StringComparison.OrdinalIgnoreCase) ? (["sdw"], LinkSource.ShareLink)
                : BareId().IsMatch(line) ? (["csm"], LinkSource.DramaId)
                : ([], LinkSource.ShareLink);
            // An unknown profile handle also lands here with no ids, and counts as a page not on
            // TikTok or a link that failed, like any unmatched line.
            if (ids.Length == 0)
            {
                if (WebHost().Match(line) is { Success: true } host)
                {
                    ++notTikTok;
                    // Only the first web host is kept as the detail; later ones still add to the
                    // not-on-TikTok count.
                    otherHost ??= host.Groups[1].Value;
                }
                else
                    ++failed;
                continue;
            }
            var anyKept = false;
            foreach (var id in ids)
            {
                // Ids already found on an earlier line are skipped, so a pasted link repeated
                // twice gives one card and one duplicate line.
                if (!seen.Add(id))
                    continue;
                // First, not FirstOrDefault: every id reaching here comes from the sample list or
                // is sdw or csm, which must be in it or this throws.
                found.Add(new(ToCard(SampleDramas.All.First(d => d.Id == id)), source));
                anyKept = true;
            }
            if (!anyKept)
                ++duplicates;
        }
        return new(found, failed, notTikTok, otherHost, duplicates);
    }

    /// <remarks>
    /// Finds every sample drama whose title holds the query, ignoring case; an empty query finds them all.
    /// <see cref="SignInQuery"/> stands for a search that needs signing in.
    /// </remarks>
    public async Task<IReadOnlyList<DramaCard>> SearchAsync(
        string query, CancellationToken cancellationToken = default)
    {
        await Task.Delay(_latency, _clock, cancellationToken);
        // Trimming means a query of spaces finds every drama, and the sign-in query matches with
        // surrounding spaces or in any case.
        var q = (query ?? "").Trim();
        if (q.Equals(SignInQuery, StringComparison.OrdinalIgnoreCase))
            throw new CatalogException("TikTok answered nothing.") { NeedsSignIn = true };
        return [.. SampleDramas.All.Where(d => d.Title.Contains(q, StringComparison.OrdinalIgnoreCase)).Select(ToCard)];
    }

    /// <summary>
    /// This demo's cards all carry their own hues, so there's never a cover to look up.
    /// </summary>
    public Task<string?> CoverAsync(string url, CancellationToken cancellationToken = default)
    {
        return Task.FromResult<string?>(null);
    }

    /// <remarks>
    /// Ranked shelves carry <see cref="RankedAt"/> as their update time; the catalogue shelf applies the chosen chips.
    /// </remarks>
    public async Task<CatalogPage> GetPageAsync(CatalogRequest request, string? cursor, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        await Task.Delay(_latency, _clock, cancellationToken);

        // The default arm covers the all shelf and the catalogue shelf, both in sample order.
        IEnumerable<SampleDrama> ordered = request.Shelf switch
        {
            Shelf.Latest => SampleDramas.All.OrderByDescending(d => d.FirstEpisodeAt),
            Shelf.Trending => SampleDramas.All.OrderBy(d => d.Rank),
            Shelf.NewReleases => SampleDramas.All
                .Where(d => Today - d.FirstEpisodeAt <= TimeSpan.FromDays(7))
                .OrderBy(d => d.Rank),
            _ => SampleDramas.All,
        };

        // Each chip narrows the previous query, so chips combine with AND; choosing both release
        // chips leaves only the 7-day set.
        if (request.Shelf == Shelf.All)
            // Any chosen chip has to hold for a drama to make it — they're not options, they're criteria.
            foreach (var option in request.OptionIds)
                ordered = option switch
                {
                    "date:1" => ordered.Where(d => Today - d.FirstEpisodeAt <= TimeSpan.FromDays(7)),
                    "date:2" => ordered.Where(d => Today - d.FirstEpisodeAt <= TimeSpan.FromDays(30)),
                    _ => ordered.Where(d => Hash(option + "|" + d.Id) % 3 != 0),
                };

        SampleDrama[] all = [.. ordered];
        // A missing, non-numeric or signed cursor starts from the first page; NumberStyles.None
        // rejects "-12", so a negative offset never reaches Skip.
        var offset = int.TryParse(cursor, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
        SampleDrama[] batch = [.. all.Skip(offset).Take(PageSize)];
        // The next cursor is the offset after what was actually returned, so with 30 dramas the
        // cursors run null, "12", "24", and the third page holds six.
        var next = offset + batch.Length;

        // The cursor is only handed out while dramas remain, so a page ending exactly at the last
        // drama reports no more rather than an empty page after it.
        var more = next < all.Length;
        return new([.. batch.Select(ToCard)], more ? next.ToString(CultureInfo.InvariantCulture) : null, more)
        {
            UpdatedAt = request.Shelf is Shelf.Trending or Shelf.NewReleases ? RankedAt : null,
        };
    }

    /// <summary>
    /// FNV-1a over the UTF-16 chars, wrapping on purpose; it gives each chip and drama pair a
    /// fixed, run-independent yes or no, so a genre chip keeps about two thirds of the dramas.
    /// </summary>
    private static uint Hash(string text)
    {
        var h = 2166136261u;
        foreach (var c in text)
            unchecked { h = (h ^ c) * 16777619u; }
        return h;
    }

    /// <summary>A TikTok creator profile link; the group is the creator's handle.</summary>
    [GeneratedRegex(@"tiktok\.com/@([\w.]+)/?$", RegexOptions.IgnoreCase)]
    private static partial Regex Profile();

    /// <summary>A bare series id ("7502587726493939739") — already a card to open.</summary>
    [GeneratedRegex(@"^\d{6,25}$")]
    private static partial Regex BareId();

    /// <summary>A web page's host.</summary>
    [GeneratedRegex(@"^https?://([^/\s]+)", RegexOptions.IgnoreCase)]
    private static partial Regex WebHost();

    /// <summary>
    /// The qualities a drama's line-up offers, best first.
    /// </summary>
    private static string[] QualitiesOf(string id) =>
        FewerQualities.TryGetValue(id, out var q) ? q : ["1080p", "720p", "540p"];

    /// <summary>
    /// Every sample drama whose creator is that <c>@handle</c>.
    /// </summary>
    private static string[] ProfileDramas(string handle) =>
        SampleDramas.All
            .Where(d => d.Creator.Equals("@" + handle, StringComparison.OrdinalIgnoreCase))
            .Select(d => d.Id)
            .ToArray();

    /// <summary>The demo's fixed "now".</summary>
    public static DateTimeOffset Today { get; } = new(2026, 11, 7, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Ranked shelves report the demo's fixed now as their update time, so it never moves between
    /// calls.
    /// </summary>
    public static DateTimeOffset RankedAt { get; } = Today;

    /// <summary>The search that stands for a log-in wall.</summary>
    public const string SignInQuery = "sign in please";

    private static readonly Dictionary<string, string> Genres = new(StringComparer.Ordinal)
    {
        ["bcb"] = "High society", ["rba"] = "Werewolf", ["dqd"] = "Boss lady", ["mib"] = "Secret identity",
        ["nnk"] = "Workplace", ["tce"] = "Body double", ["sdw"] = "Second chance", ["fdb"] = "Celebrity",
        ["lnp"] = "Werewolf", ["alm"] = "Werewolf", ["mdm"] = "Lucky baby", ["sck"] = "Rural life",
        ["cpf"] = "Royal court", ["vet"] = "Glorious return", ["roh"] = "Rags to riches", ["sid"] = "Aristocracy",
        ["ehe"] = "Secret identity", ["csm"] = "High society", ["dqt"] = "Urban life", ["cda"] = "Werewolf",
        ["mph"] = "Rural life",
    };

    /// <summary>
    /// A null latency means 250 ms; TimeSpan.Zero can be passed for no wait at all.
    /// </summary>
    private readonly TimeSpan _latency = latency ?? TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Delays run on this provider, so a fake time provider can advance them in tests.
    /// </summary>
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    public static DramaCard ToCard(SampleDrama d) => new()
    {
        Id = d.Id,
        Title = d.Title,
        Episodes = d.Episodes,
        Views = d.Views,
        Language = d.Language,
        Creator = d.Creator,
        IsLimitedFree = d.FreeNow,
        FirstEpisodeAt = d.FirstEpisodeAt,
        Description = d.Synopsis,

        Hue = d.Hue,
        IsNew = Today - d.FirstEpisodeAt <= TimeSpan.FromDays(7),
        IsHot = d.Views >= 25_000_000,
        Genre = Genres.GetValueOrDefault(d.Id),
    };
}
