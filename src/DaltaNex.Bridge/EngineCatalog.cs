/*
 * Adapts a TikTok catalogue service and link resolver to the app's ICatalogService, covering
 * filter lists, shelf pages, title search and pasted-link resolution, and maps the results to
 * presentation cards. The filter, page and search calls first check that a page session exists,
 * then send service calls through Run, which turns service, timeout and stopped-page exceptions
 * into one CatalogException. Search scans a CatalogIndex that is built lazily and reads more of
 * the catalogue between rounds. A "generation:position" cursor carries search progress from one
 * page to the next. Link resolution walks the pasted lines, drops repeated dramas, videos and
 * profiles, then fills drama cards from episode lists, four at a time.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using DaltaNex.Models;
using DaltaNex.Presentation.Catalog;
using DaltaNex.Services;
using CatalogPage = DaltaNex.Presentation.Catalog.CatalogPage;

namespace DaltaNex.Bridge;

/// <summary>
/// TikTok's catalogue through <see cref="CatalogService"/>.
/// </summary>
public sealed partial class EngineCatalog : ICatalogService
{
    /// <summary>What a listing says when no TikTok session is connected.</summary>
    public const string NoPageText =
        "Browsing TikTok's catalogue isn't connected in this build yet. Links and drama IDs work.";

    /// <summary>
    /// Marks release-date choice ids so they stay distinct from tag ids in the same chosen set.
    /// GetFiltersAsync builds ids in this form and TikTokFilter matches them back.
    /// </summary>
    private const string DatePrefix = "date:";
    private readonly CatalogService _catalog;
    private readonly LinkResolver _links;
    /// <summary>
    /// When false, RequirePage stops browsing and search before any service call.
    /// </summary>
    private readonly bool _hasPage;
    private readonly CoverCache _covers;
    private readonly Action<string>? _log;
    private readonly EpisodeLists _lists;

    /// <summary>How long one search page keeps reading before it answers.</summary>
    public static TimeSpan SearchPart { get; } = TimeSpan.FromSeconds(12);

    /// <summary>
    /// Stays null until Index is first read.
    /// </summary>
    private CatalogIndex? _index;

    /// <summary>
    /// <paramref name="hasPage"/> decides whether browsing is attempted; without a page the
    /// listing says so instead of trying TikTok's API with no cookies.
    /// </summary>
    public EngineCatalog(
        ITikTokPage page,
        bool hasPage,
        CoverCache covers,
        EpisodeLists lists,
        Action<string>? log = null)
    {
        _hasPage = hasPage;
        _covers = covers;
        _lists = lists;
        _log = log;
        // The catalogue service and the link resolver both work through the same page.
        _catalog = new CatalogService(page);
        _links = new LinkResolver(page);
    }

    public async Task<IReadOnlyList<FilterGroup>> GetFiltersAsync(CancellationToken cancellationToken = default)
    {
        RequirePage();
        var rows = await Run(() => _catalog.GetFiltersAsync(cancellationToken));
        return rows.Select(group =>
        {
            // Release groups get the fixed id "release", and every other group uses its title as
            // its id.
            var id = group.IsRelease ? "release" : group.Title;
            // Uses the name of the group's "all" option, if it has one. Otherwise a title of
            // "Genre" gives "Any genre".
            var anyLabel = group.Options.FirstOrDefault(option => option.IsAll)?.Name
                           ?? "Any " + group.Title.ToLowerInvariant();
            // The "all" option becomes the group's any-label rather than a choice. Release options
            // carry "date:" plus their date type as their id, so TikTokFilter can tell them apart
            // from tags.
            var choices = group.Options.Where(option => !option.IsAll)
                .Select(option => new FilterChoice(group.IsRelease ? DatePrefix + option.DateType : option.Id, option.Name)).ToList();
            return new FilterGroup(id, group.Title, anyLabel, choices);
        }).ToList();
    }

    public async Task<CatalogPage> GetPageAsync(
        CatalogRequest request,
        string? cursor,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        RequirePage();
        IReadOnlyList<string> tags = Array.Empty<string>();
        var dateType = 0;
        // Filters apply only on the All shelf. The filter rows are fetched again so the chosen ids
        // can be turned into TikTok tag ids and a date type.
        if (request.Shelf == Shelf.All && request.OptionIds.Count > 0)
        {
            (tags, dateType) = TikTokFilter(
                await Run(() => _catalog.GetFiltersAsync(cancellationToken)),
                request.OptionIds);
        }

        // Any shelf value not listed falls back to All.
        var shelf = request.Shelf switch
        {
            Shelf.Latest => CatalogShelf.Latest,
            Shelf.Trending => CatalogShelf.Trending,
            Shelf.NewReleases => CatalogShelf.NewReleases,
            Shelf.All => CatalogShelf.All,
            _ => CatalogShelf.All,
        };
        var query = new CatalogQuery(shelf, "auto", tags, dateType);
        // A null cursor is sent as an empty string, which requests the first page.
        var page = await Run(() => _catalog.GetPageAsync(query, cursor ?? "", cancellationToken, CatalogService.PageSize));
        // The service may report more pages while giving an empty cursor. That case counts as the
        // end, so callers never get a cursor they cannot follow.
        var more = page.HasMore && page.NextCursor.Length > 0;
        _log?.Invoke($"Catalogue: {request.Shelf} from cursor '{cursor ?? "0"}'" +
                     $"{(tags.Count > 0 || dateType > 0 ? " (filtered)" : "")}: " +
                     $"{page.Dramas.Count} dramas, more {(more ? "yes" : "no")}, next cursor '{page.NextCursor}'.");
        return new CatalogPage(page.Dramas.Select(CardOf).ToList(),
            more ? page.NextCursor : null, more)
        {
            UpdatedAt = page.UpdatedAt,
        };
    }

    /// <summary>The chosen chips as TikTok's tag ids and date type. Pure static so the matching is testable without a session.</summary>
    public static (IReadOnlyList<string> TagIds, int DateType) TikTokFilter(
        IReadOnlyList<CatalogFilterGroup> rows,
        IReadOnlyCollection<string> chosen)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(chosen);
        // Ordinal matching: an id must equal a FilterChoice id exactly.
        var picked = new HashSet<string>(chosen, StringComparer.Ordinal);
        var tagIds = new List<string>();
        var dateType = 0;
        // Each non-release row adds one tag id in row order, using the first chosen option in that
        // row, or "0" when none is chosen. A release row sets dateType when one of its options was
        // chosen, and dateType stays 0 otherwise. For example, a Genre row with option "12" and a
        // Release row with date type 3, given the chosen set {"12","date:3"}, produce (["12"], 3).
        // With nothing chosen the result is (["0"], 0).
        foreach (var row in rows)
        {
            if (row.IsRelease)
            {
                var date = row.Options.FirstOrDefault(option =>
                    !option.IsAll && picked.Contains(DatePrefix + option.DateType));
                if (date is not null) dateType = date.DateType;
            }
            else
            {
                tagIds.Add(row.Options.FirstOrDefault(option =>
                    !option.IsAll && picked.Contains(option.Id))?.Id ?? "0");
            }
        }
        return (tagIds, dateType);
    }

    /// <summary>The cache behind search, built the first time a search runs.</summary>
    public CatalogIndex Index => _index ??= new CatalogIndex(_catalog, _log);

    /// <summary>
    /// Collects every search page until one reports no more. Each page returns at its first matches
    /// or after SearchPart, so this can wait through many rounds of index reading.
    /// </summary>
    public async Task<IReadOnlyList<DramaCard>> SearchAsync(
        string query,
        CancellationToken cancellationToken = default)
    {
        var all = new List<DramaCard>();
        string? cursor = null;
        do
        {
            var page = await SearchPageAsync(query, cursor, cancellationToken);
            all.AddRange(page.Dramas);
            cursor = page.HasMore ? page.NextCursor : null;
        } while (cursor is not null);
        return all;
    }

    public async Task<CatalogPage> SearchPageAsync(
        string query,
        string? cursor,
        CancellationToken cancellationToken = default)
    {
        RequirePage();
        var words = TitleWords.Of(query);
        // A query that yields no title words returns an empty final page without touching the
        // index.
        if (words.Count == 0)
            return new CatalogPage(Array.Empty<DramaCard>(), null, false);

        // A null or malformed cursor becomes (-1, 0), and that pair is passed to Find as the
        // starting point.
        var (generation, next) = SearchCursor(cursor);
        var found = new List<DramaCard>();
        var clock = Stopwatch.StartNew();
        // Each round scans what the index has read so far. The loop stops when the scan is
        // complete, when any matches are found, or when SearchPart has elapsed. Otherwise it reads
        // more of the catalogue and scans again.
        while (true)
        {
            // Find scans what the index has read so far, from position next in that generation;
            // Generation and End tell the next round where to resume.
            var look = Index.Find(words, generation, next);
            found.AddRange(look.Matches.Select(CardOf));
            generation = look.Generation;
            next = look.End;
            if (look.Complete)
                return new CatalogPage(found, null, false);
            // Returning at the first match keeps pages short. The cursor records where the scan
            // stopped, so generation 2 at position 340 becomes "2:340".
            if (found.Count > 0 || clock.Elapsed >= SearchPart)
            {
                return new CatalogPage(found,
                    generation.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" +
                    next.ToString(System.Globalization.CultureInfo.InvariantCulture), true);
            }
            // Index reading goes through Run so that its failures surface as CatalogException.
            await Run(() => Index.ReadMoreAsync(cancellationToken));
        }
    }

    private static (int Generation, int Next) SearchCursor(string? cursor)
    {
        // NumberStyles.None rejects signs and spaces, so "2:340" gives (2, 340), while "-1:0",
        // "a:b" and "1:2:3" all give (-1, 0).
        var parts = (cursor ?? "").Split(':');
        return parts.Length == 2
               && int.TryParse(parts[0], System.Globalization.NumberStyles.None,
                   System.Globalization.CultureInfo.InvariantCulture, out var generation)
               && int.TryParse(parts[1], System.Globalization.NumberStyles.None,
                   System.Globalization.CultureInfo.InvariantCulture, out var next)
            ? (generation, next)
            : (-1, 0);
    }

    public async Task<LinkResults> FindLinksAsync(string text, CancellationToken cancellationToken = default)
    {
        var found = new List<FoundDrama>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var videos = new List<VideoCard>();
        var seenVideos = new HashSet<string>(StringComparer.Ordinal);
        var profiles = new List<ProfileCard>();
        var seenProfiles = new HashSet<string>(StringComparer.Ordinal);
        var failed = 0;
        var notTikTok = 0;
        var duplicates = 0;
        string? otherHost = null;
        // Lines are trimmed, so a Windows "\r\n" paste works the same, and blank lines are
        // skipped.
        foreach (var line in (text ?? "").Split('\n',
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            LinkResolver.ExpandResult result;
            try
            {
                result = await _links.ExpandAsync(line, null, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                _log?.Invoke("Links: a line failed to resolve (" + ex.GetType().Name + "): " + ex.Message);
                failed++;
                continue;
            }

            // A profile URL is checked before a bare numeric id, and anything else counts as a
            // share link.
            var source = Profile().IsMatch(line) ? LinkSource.CreatorProfile
                : BareId().IsMatch(line) ? LinkSource.DramaId
                : LinkSource.ShareLink;
            var fresh = false;
            foreach (var drama in result.Dramas)
            {
                // Dramas are deduplicated across all lines, and the first line to yield a drama
                // decides its source.
                if (!seen.Add(drama.DramaId)) continue;
                found.Add(new FoundDrama(CardOf(drama), source));
                fresh = true;
            }
            foreach (var video in result.Videos)
            {
                if (!seenVideos.Add(video.Id)) continue;
                videos.Add(VideoCardOf(video));
                fresh = true;
            }
            foreach (var scan in result.Profiles)
            {
                var creator = scan.Creator;
                // A profile scan without a creator is skipped, and repeated creators are kept only
                // once.
                if (creator is not null && seenProfiles.Add(creator.Id))
                {
                    profiles.Add(new ProfileCard(creator.Id, creator.Handle, creator.Name, creator.AvatarUrl,
                        scan.Videos.Select(VideoCardOf).ToList()));
                    fresh = true;
                }
            }
            if (result.NotTikTok > 0)
            {
                notTikTok += result.NotTikTok;
                // Only the first foreign host seen is reported.
                otherHost ??= result.NotTikTokHost;
            }
            // A line only fails when something should have worked and didn't.
            var had = result.Dramas.Count > 0 || result.Videos.Count > 0 || result.Profiles.Count > 0;
            // A line that produced something, or that held non-TikTok links, adds only the
            // failures the resolver reported. A line that produced nothing counts as at least one
            // failure, even when the resolver reported zero.
            if (fresh || had || result.NotTikTok > 0) failed += result.Failed;
            else failed += Math.Max(1, result.Failed);
            // A line whose results had all been seen on earlier lines counts as a duplicate.
            if (!fresh && had) duplicates++;
        }
        // Limits the episode-list fills to four at once. Task.WhenAll keeps the results in the
        // same order as found.
        using var gate = new SemaphoreSlim(4);
        var detailed = await Task.WhenAll(found.Select(async drama =>
        {
            await gate.WaitAsync(cancellationToken);
            try
            {
                return drama with { Card = await FillAsync(drama.Card, cancellationToken) };
            }
            finally
            {
                gate.Release();
            }
        }));
        return new LinkResults(detailed, failed, notTikTok, otherHost, duplicates)
        {
            Videos = videos,
            Profiles = profiles,
        };
    }

    /// <summary>
    /// Shared by directly resolved videos and by the videos in each profile scan.
    /// </summary>
    private static VideoCard VideoCardOf(TikTokVideo video) => new(
        video.Id, video.Author, video.AuthorName, video.Description, video.CoverUrl, video.DurationSeconds)
    {
        Plays = video.Plays,
        CreateTime = video.CreateTime,
    };

    /// <summary>
    /// Overlays a card with episode-list details. The episode count is always taken from the list,
    /// other fields are taken from it only when they are non-empty or positive, the card's own
    /// cover wins, and limited-free is set if either source says so.
    /// </summary>
    private async Task<DramaCard> FillAsync(DramaCard card, CancellationToken cancellationToken)
    {
        try
        {
            var drama = await _lists.GetAsync(card.Id, cancellationToken);
            return card with
            {
                Title = drama.Name.Length > 0 ? drama.Name : card.Title,
                Episodes = drama.Episodes.Count,
                Views = drama.NumWatched > 0 ? drama.NumWatched : card.Views,
                Language = drama.Language.Length > 0 ? DaltaNex.Presentation.Drama.LanguageNames.Of(drama.Language) : card.Language,
                IsLimitedFree = drama.IsLimitedFree || card.IsLimitedFree,
                Description = drama.Description.Length > 0 ? drama.Description : card.Description,
                CoverUrl = card.CoverUrl ?? drama.CoverUrl,
            };
        }
        catch (CatalogException ex)
        {
            // A drama whose list fails to load keeps its unfilled card instead of failing the
            // whole call. Only CatalogException is caught here.
            _log?.Invoke($"Links: {card.Id}'s episode list couldn't load: {ex.Message}");
            return card;
        }
    }

    /// <summary>
    /// Covers come from the shared cache and need no page session.
    /// </summary>
    public Task<string> CoverAsync(string url, CancellationToken cancellationToken = default)
        => _covers.GetAsync(url, cancellationToken);

    /// <summary>Catalogue row to presentation card.</summary>
    public static DramaCard CardOf(CartDrama drama) => new()
    {
        Id = drama.DramaId,
        Title = drama.Name,
        Episodes = drama.NumVideos,
        CoverUrl = drama.GridCoverUrl.Length > 0 ? drama.GridCoverUrl : null,
        Views = drama.NumWatched,
        Language = drama.Language.Length > 0 ? DaltaNex.Presentation.Drama.LanguageNames.Of(drama.Language) : null,
        Creator = drama.AuthorHandle.Length > 0
            ? (drama.AuthorHandle.StartsWith('@') ? drama.AuthorHandle : "@" + drama.AuthorHandle)
            : null,
        IsLimitedFree = drama.IsLimitedFree,
        FirstEpisodeAt = drama.CreateTime > 0 ? DateTimeOffset.FromUnixTimeSeconds(drama.CreateTime) : null,
        Description = drama.Description.Length > 0 ? drama.Description : null,
        IsNew = drama.LabelNew,
        IsHot = drama.LabelHot,
        Genre = TikTokTagNames.NameOf(drama.FirstThemeKey),
    };

    private void RequirePage()
    {
        // Throws with the same text a listing shows when no session is connected.
        if (!_hasPage) throw new CatalogException(NoPageText);
    }

    /// <summary>
    /// Gives callers a single exception type, CatalogException, for service errors, timeouts and a
    /// stopped page, keeping the inner exception. Other exceptions pass through unchanged.
    /// </summary>
    private async Task<T> Run<T>(Func<Task<T>> call)
    {
        try
        {
            return await call();
        }
        catch (CatalogService.CatalogException ex)
        {
            throw new CatalogException(ex.Message, ex);
        }
        catch (TimeoutException ex)
        {
            throw new CatalogException("TikTok didn't answer in time. Try again in a moment.", ex);
        }
        catch (TikTokPageStoppedException ex)
        {
            throw new CatalogException(ex.Message, ex);
        }
    }

    [GeneratedRegex(@"tiktok\.com/@[\w.]+/?(\?.*)?$", RegexOptions.IgnoreCase)]
    private static partial Regex Profile();

    /// <summary>
    /// The whole line must be 6 to 25 digits.
    /// </summary>
    [GeneratedRegex(@"^\d{6,25}$")]
    private static partial Regex BareId();
}
