using System.Text.Json;
using System.Diagnostics;
using DaltaNex.Models;

namespace DaltaNex.Services;

/// <summary>
/// Walks the drama catalog: shelf pages, their genre and release-period filters, and related
/// picks, read from TikTok's drama endpoints.
///
/// A valid cursor can still answer statusCode 10101 with no dramaList. Such refusals switch the
/// service to anonymous requests for <see cref="AnonymousFor"/>.
/// </summary>
public sealed class CatalogService
{
    private readonly ITikTokPage _page;
    private readonly TimeProvider _clock;
    private Task<IReadOnlyList<CatalogFilterGroup>>? _filters;
    private int _firstRefusals;
    private DateTimeOffset _anonymousUntil = DateTimeOffset.MinValue;

    public static TimeSpan AnonymousFor { get; } = TimeSpan.FromSeconds(60);

    public CatalogService(ITikTokPage page, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(page);
        _page = page;
        _clock = clock ?? TimeProvider.System;
    }

    public const int PageSize = 20;

    public async Task<CatalogPage> GetPageAsync(CatalogQuery q, string? cursor,
        CancellationToken ct = default, int pageSize = PageSize)
    {
        // The page size is kept between 1 and 50.
        var query = new Dictionary<string, string>
        {
            ["count"] = Math.Clamp(pageSize, 1, 50).ToString(),
            ["cursor"] = string.IsNullOrEmpty(cursor) ? "0" : cursor,
            ["oneColumnMode"] = "true",
            ["storeRegion"] = string.IsNullOrEmpty(q.StoreRegion) ? "auto" : q.StoreRegion,
            ["themeType"] = ((int)q.Shelf).ToString(),
        };

        // Tag and date filters only apply to the All shelf.
        if (q.Shelf == CatalogShelf.All)
        {
            // A list holding only "0" entries means no tag was chosen and sends no tagIDList; if
            // any entry differs, the whole list is sent, zeros included.
            if (q.TagIds.Any(t => t != "0"))
                query["tagIDList"] = string.Join(",", q.TagIds);
            // A DateType of 0 or less sends no categoryDateType.
            if (q.DateType > 0)
                query["categoryDateType"] = q.DateType.ToString();
        }
        // Off the All shelf neither key is ever added, so such pages always count as unfiltered.
        bool filtered = query.ContainsKey("tagIDList") || query.ContainsKey("categoryDateType");
        // Past the first page, and on any unfiltered page, an answer without dramas is an error;
        // a filtered first page may come back empty.
        bool mustHaveDramas = query["cursor"] != "0" || !filtered;
        // The anonymous window opened below lasts until _anonymousUntil; while it is open every
        // page goes out anonymously and no refusal handling runs.
        bool anonymous = _clock.GetUtcNow() < _anonymousUntil;
        var body = await _page.DramaApiAsync("/api/drama/theme/drama_list/", query, ct, anonymous);
        if (!anonymous && mustHaveDramas && IsRefusal(body))
        {
            // On the first page a single refusal is passed on as it is; the second in a row, or
            // any refusal past the first page, switches to anonymous requests for AnonymousFor
            // and retries right away.
            if (query["cursor"] != "0" || ++_firstRefusals >= 2)
            {
                // Cleared when the window opens, so after it expires a first page again needs two
                // refusals in a row.
                _firstRefusals = 0;
                // With the 60 second default, a refusal at 12:00:00 keeps requests anonymous until
                // 12:01:00.
                _anonymousUntil = _clock.GetUtcNow() + AnonymousFor;
                // The retried body goes to ParsePage with mustHaveDramas still true, so a second
                // refusal surfaces as a CatalogException rather than an empty page.
                body = await _page.DramaApiAsync("/api/drama/theme/drama_list/", query, ct, anonymous: true);
            }
        }
        else if (!anonymous && !mustHaveDramas && IsRefusal(body))
        {
            // A refused filtered first page is asked again anonymously, without opening the
            // anonymous window.
            body = await _page.DramaApiAsync("/api/drama/theme/drama_list/", query, ct, anonymous: true);
        }
        else if (!anonymous && query["cursor"] == "0") _firstRefusals = 0;

        // When a single first-page refusal is passed on, mustHaveDramas makes ParsePage throw on
        // the 10101 status.
        return ParsePage(body, mustHaveDramas);
    }

    /// <summary>The drama endpoints' own refusal: status 10101.</summary>
    static bool IsRefusal(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return false;
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object &&
                   (ReadInt(doc.RootElement, "statusCode") ?? ReadInt(doc.RootElement, "status_code")) == 10101;
        }
        catch (JsonException) { return false; }
    }

    [Conditional("DEBUG")]
    static void TraceAnswer(IReadOnlyDictionary<string, string> query, string body, bool anonymous = false)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            var top = root.ValueKind == JsonValueKind.Object
                ? root.EnumerateObject().Where(p => p.Name != "dramaList" &&
                                                    p.Value.ValueKind != JsonValueKind.Object &&
                                                    p.Value.ValueKind != JsonValueKind.Array)
                      .Select(p => p.Name + "=" + p.Value.GetRawText()).ToArray()
                : [];
            int count = root.TryGetProperty("dramaList", out var l) && l.ValueKind == JsonValueKind.Array
                ? l.GetArrayLength() : -1;
        }
        catch (JsonException) { }
    }

    public Task<IReadOnlyList<CatalogFilterGroup>> GetFiltersAsync(CancellationToken ct = default)
    {
        // Failures and empty results aren't cached: the next call retries instead of
        // replaying a stored exception forever.
        var task = _filters ??= LoadFiltersAsync(ct);
        // A task still running is returned as is; only a finished failed, cancelled or empty task
        // is replaced.
        if (task.IsFaulted || task.IsCanceled ||
            (task.IsCompletedSuccessfully && task.Result.Count == 0))
        {
            task = _filters = LoadFiltersAsync(ct);
        }
        return task;
    }

    async Task<IReadOnlyList<CatalogFilterGroup>> LoadFiltersAsync(CancellationToken ct)
    {
        var body = await _page.DramaApiAsync(
            "/api/drama/filter/category_list/", new Dictionary<string, string>(), ct);
        return ParseFilters(body);
    }

    public async Task<IReadOnlyList<CartDrama>> GetRelatedAsync(CartDrama d, CancellationToken ct = default)
    {
        var authorUid = d.AuthorUid;
        if (authorUid.Length == 0)
        {
            var detail = await _page.DramaApiAsync("/api/drama/detail/",
                new Dictionary<string, string> { ["dramaID"] = d.DramaId }, ct);
            // A detail reply without dramaInfo or authorUID yields no related dramas instead of an
            // error; a reply with any status besides 0 or 10101 throws.
            authorUid = ReadAuthorUid(detail) ?? "";
            if (authorUid.Length == 0) return [];
            // Kept for the next visit.
            d.AuthorUid = authorUid;
        }
        var body = await _page.DramaApiAsync("/api/drama/recommend/drama_list/",
            new Dictionary<string, string> { ["dramaID"] = d.DramaId, ["authorUID"] = authorUid }, ct);
        // The endpoint can list the source drama itself, so it is filtered out by id.
        return ParsePage(body).Dramas.Where(x => x.DramaId != d.DramaId).ToList();
    }

    /// <summary>
    /// Drama entries look like the drama section items: numVideos, firstEpisodeItemInfo.createTime,
    /// author.user.uniqueId, authorUID, zoomCover, themes (with tagKey and tagID).
    /// </summary>
    public static CatalogPage ParsePage(string body, bool mustHaveDramas = false)
    {
        if (string.IsNullOrWhiteSpace(body))
            throw new CatalogException("TikTok didn't answer. Check your connection, then try again.");
        JsonDocument doc;
        try { doc = JsonDocument.Parse(body); }
        catch (JsonException) { throw new CatalogException("TikTok sent an unexpected reply. Try again in a moment."); }

        using (doc)
        {
            var root = doc.RootElement;
            // Either spelling of the status key is accepted; when both are absent or unreadable
            // the status counts as 0.
            int status = ReadInt(root, "statusCode") ?? ReadInt(root, "status_code") ?? 0;
            // Only a read that needs dramas fails on 10101; otherwise it parses as an empty page.
            if (status is 10101 && mustHaveDramas)
                throw new CatalogException("TikTok didn't send dramas just now. Try again in a moment.");
            // Any status other than 0 or 10101 fails, whatever mustHaveDramas says.
            if (status is not (0 or 10101))
                throw new CatalogException($"TikTok refused the request (code {status}). Try again in a moment.");

            var dramas = new List<CartDrama>();
            var seen = new HashSet<string>();
            if (root.TryGetProperty("dramaList", out var list) && list.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in list.EnumerateArray())
                {
                    var d = ParseDrama(el);
                    // Entries without an id or a trimmed name are dropped; for repeated ids the
                    // first one wins.
                    if (d is not null && seen.Add(d.DramaId)) dramas.Add(d);
                }
            }
            // A numeric cursor keeps its raw JSON text, so 1234 becomes "1234"; a missing cursor
            // becomes "", and null becomes "null".
            string cursorText = root.TryGetProperty("cursor", out var c)
                ? c.ValueKind == JsonValueKind.String ? c.GetString() ?? "" : c.GetRawText()
                : "";
            bool hasMore = root.TryGetProperty("hasMore", out var h) && h.ValueKind == JsonValueKind.True;
            // Empty with hasMore means there's nothing left, so paging stops instead of pinging
            // with the same cursor forever.
            hasMore = hasMore && cursorText.Length > 0 && dramas.Count > 0;
            // A rankingUpdateTsp of 0 counts as absent.
            long ranked = ReadLong(root, "rankingUpdateTsp");
            // The timestamp is read as Unix seconds, so 1700000000 maps to a moment in November
            // 2023.
            var rankingAt = ranked > 0 ? DateTimeOffset.FromUnixTimeSeconds(ranked) : (DateTimeOffset?)null;

            return new CatalogPage(dramas, cursorText, hasMore, rankingAt);
        }
    }

    public static CartDrama? ParseDrama(JsonElement d)
    {
        if (d.ValueKind != JsonValueKind.Object) return null;
        string? id = ReadString(d, "dramaID");
        // The name is trimmed first, so a name of only whitespace counts as missing.
        string? name = ReadString(d, "dramaName")?.Trim();
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(name)) return null;

        long created = 0;
        if (d.TryGetProperty("firstEpisodeItemInfo", out var fe) && fe.ValueKind == JsonValueKind.Object)
            created = ReadLong(fe, "createTime");

        string handle = "";
        if (d.TryGetProperty("author", out var author) && author.ValueKind == JsonValueKind.Object
            && author.TryGetProperty("user", out var user) && user.ValueKind == JsonValueKind.Object)
            handle = ReadString(user, "uniqueId") ?? "";

        var tagIds = new List<string>();
        string firstTag = "";       // the first theme's tag key
        if (d.TryGetProperty("themes", out var themes) && themes.ValueKind == JsonValueKind.Array)
        {
            // Only the first object entry supplies FirstThemeKey, even when its tagKey is missing;
            // non-object entries are skipped without claiming that slot.
            bool first = true;
            foreach (var t in themes.EnumerateArray())
            {
                if (t.ValueKind != JsonValueKind.Object) continue;
                if (first) firstTag = ReadString(t, "tagKey") ?? "";
                first = false;
                string? tagId = ReadString(t, "tagID");
                if (tagId is { Length: > 0 }) tagIds.Add(tagId);
            }
        }

        return new CartDrama
        {
            DramaId = id,
            Name = name,
            NumVideos = (int)ReadLong(d, "numVideos"),
            NumWatched = ReadLong(d, "numWatched"),
            Description = ReadString(d, "description") ?? "",
            IsLimitedFree = d.TryGetProperty("isLimitedFree", out var lf) && lf.ValueKind == JsonValueKind.True,
            LabelNew = d.TryGetProperty("labelNew", out var ln) && ln.ValueKind == JsonValueKind.True,
            LabelHot = d.TryGetProperty("labelHot", out var lh) && lh.ValueKind == JsonValueKind.True,
            ThemeTagIds = tagIds,
            FirstThemeKey = firstTag,
            CreateTime = created,
            CoverUrl = SearchService.PickCover(d),
            ThumbUrl = PickThumb(d),
            AuthorUid = ReadString(d, "authorUID") ?? "",
            AuthorHandle = handle,
            FirstEpisodeId = ReadString(d, "firstEpisodeItemID") ?? ""
        };
    }

    /// <summary>The grid thumbnail: the first decodable zoomCover size, 480 first.</summary>
    public static string? PickThumb(JsonElement d)
    {
        if (!d.TryGetProperty("zoomCover", out var cover) || cover.ValueKind != JsonValueKind.Object)
            return null;
        // Sizes are tried in this preference order, not by size; 240 is the last resort.
        foreach (var key in new[] { "480", "720", "960", "240" })
        {
            if (cover.TryGetProperty(key, out var url) && url.ValueKind == JsonValueKind.String &&
                url.GetString() is { Length: > 0 } s && IsWpfDecodable(s))
                return s;
        }
        return null;
    }

    /// <summary>Only JPEG and PNG URLs are picked, judged by the extension before the query string.</summary>
    internal static bool IsWpfDecodable(string url)
    {
        // Only the query string is cut off; a URL with a #fragment after the extension fails the
        // check.
        var ext = url.Split('?')[0];
        return ext.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)
            || ext.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
            || ext.EndsWith(".png", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The filter reply holds a root dramaCategoryLists or categoryLists of groups, each with
    /// dramaCategories entries.
    /// </summary>
    public static IReadOnlyList<CatalogFilterGroup> ParseFilters(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) throw new CatalogException("Couldn't load the filters.");
        JsonDocument doc;
        try { doc = JsonDocument.Parse(body); }
        catch (JsonException) { throw new CatalogException("Couldn't load the filters."); }

        using (doc)
        {
            var root = doc.RootElement;
            // A non-zero status, including 10101, fails here, unlike ParsePage where 10101 is
            // tolerated.
            if (root.ValueKind != JsonValueKind.Object
                || (ReadInt(root, "statusCode") ?? ReadInt(root, "status_code") ?? 0) != 0
                || !((root.TryGetProperty("dramaCategoryLists", out var lists) ||
                      root.TryGetProperty("categoryLists", out lists)) && lists.ValueKind == JsonValueKind.Array))
                throw new CatalogException("Couldn't load the filters.");

            var groups = new List<CatalogFilterGroup>();
            foreach (var group in lists.EnumerateArray())
            {
                if (!group.TryGetProperty("dramaCategories", out var cats) || cats.ValueKind != JsonValueKind.Array)
                    continue;
                var filters = new List<CatalogFilter>();
                bool isRelease = false;
                int releaseCount = 0;
                foreach (var c in cats.EnumerateArray())
                {
                    string name = ReadString(c, "name") ?? "";
                    int type = ReadInt(c, "categoryFilterType") ?? 0;
                    if (name.Length == 0) continue;
                    // Type 1 is the "All" entry and type 3 a numbered release period; both use ID 0.
                    if (type == 1) filters.Add(new CatalogFilter("0", name, true));
                    else if (type == 3) { isRelease = true; filters.Add(new CatalogFilter("0", name, false, ++releaseCount)); }
                    else
                    {
                        string? id = ReadString(c, "categoryID");
                        // Entries of other types without a categoryID are dropped.
                        if (id is { Length: > 0 }) filters.Add(new CatalogFilter(id, name));
                    }
                }
                // A group with fewer than two entries has nothing to narrow.
                if (filters.Count >= 2)
                    groups.Add(new(TitleFor(groups.Count, filters[0], isRelease), isRelease, filters));
            }
            // A reply with no usable group throws, so GetFiltersAsync never caches an empty list
            // from this path.
            if (groups.Count == 0) throw new CatalogException("Couldn't load the filters.");
            return groups;
        }
    }

    // Release groups are titled "Released"; others take their first filter's name without a
    // leading "All ", capitalised, or a numbered fallback when nothing is left.
    static string TitleFor(int index, CatalogFilter lead, bool isRelease)
    {
        if (isRelease) return "Released";
        // "All genres" becomes "genres", then "Genres"; a lead named exactly "All " becomes empty
        // and falls back to "Filter n".
        string title = lead.Name.StartsWith("All ", StringComparison.OrdinalIgnoreCase)
            ? lead.Name[4..] : lead.Name;
        // index is the count of groups already kept, so the fallback numbers only accepted groups,
        // starting at 1.
        return title is [] ? $"Filter {index + 1}" : char.ToUpperInvariant(title[0]) + title[1..];
    }

    /// <summary>Pulls the author id out of a drama detail reply for the related endpoint.</summary>
    static string? ReadAuthorUid(string? detailBody)
    {
        if (string.IsNullOrWhiteSpace(detailBody))
            throw new CatalogException("TikTok didn't answer. Check your connection, then try again.");
        JsonDocument doc;
        try { doc = JsonDocument.Parse(detailBody); }
        catch (JsonException) { throw new CatalogException("TikTok sent an unexpected reply. Try again in a moment."); }

        using (doc)
        {
            var root = doc.RootElement;
            int status = ReadInt(root, "statusCode") ?? ReadInt(root, "status_code") ?? 0;
            switch (status)
            {
                case 0: case 10101:
                    return root.TryGetProperty("dramaInfo", out var info) && info.ValueKind == JsonValueKind.Object
                        ? ReadString(info, "authorUID") : null;
                default: throw new CatalogException($"TikTok refused the request (code {status}). Try again in a moment.");
            }
        }
    }

    internal static string? ReadString(JsonElement o, string prop)
    {
        if (!o.TryGetProperty(prop, out var v)) return null;
        // Numbers come back as their raw JSON text, so an id sent as 7 reads as "7"; null,
        // booleans and objects read as null.
        return v.ValueKind switch { JsonValueKind.String => v.GetString(), JsonValueKind.Number => v.GetRawText(), _ => null };
    }
    internal static long ReadLong(JsonElement o, string prop)
    {
        if (!o.TryGetProperty(prop, out var v)) return 0;
        return v.ValueKind switch
        {
            JsonValueKind.String => long.TryParse(v.GetString(), out var s) ? s : 0,
            JsonValueKind.Number => v.TryGetInt64(out var n) ? n : 0,
            _ => 0
        };
    }
    static int? ReadInt(JsonElement o, string prop)
    {
        if (!o.TryGetProperty(prop, out var v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.String => int.TryParse(v.GetString(), out var s) ? s : null,
            JsonValueKind.Number => v.TryGetInt32(out var n) ? n : null,
            _ => null
        };
    }

    public sealed class CatalogException(string message) : Exception(message);
}
