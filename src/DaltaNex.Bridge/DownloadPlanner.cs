using DaltaNex.Models;
using DaltaNex.Presentation.Catalog;
using DaltaNex.Services;

namespace DaltaNex.Bridge;

/// <summary>
/// What a drama's download is made of: its episode list as TikTok lists it, or, when that can't be
/// read, the card's seed — the drama's id and episode count, each episode still to be found.
/// </summary>
public sealed class DownloadPlanner
{
    private readonly EpisodeLists _lists;

    public DownloadPlanner(EpisodeLists lists)
    {
        ArgumentNullException.ThrowIfNull(lists);
        _lists = lists;
    }

    /// <summary>A drama to download and its episodes.</summary>
    public sealed record Plan(Drama Drama)
    {
        public string Id => Drama.DramaId;

        public IReadOnlyList<Episode> Episodes => Drama.Episodes;
    }

    /// <summary>
    /// The drama's episodes; when the list can't be read, as many as the card counts (or the drama's
    /// folder under <paramref name="folder"/> recorded), without ids.
    /// </summary>
    public async Task<Plan> DetailsOrSeedAsync(DramaCard card, string folder, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(card);
        try
        {
            return new Plan(await _lists.GetAsync(card.Id, cancellationToken));
        }
        catch (CatalogException)
        {
            var count = card.Episodes > 0 ? card.Episodes
                : LibraryService.Scan(folder).FirstOrDefault(series => series.DramaId == card.Id)?.TotalEpisodes ?? 0;
            return new Plan(new Drama
            {
                DramaId = card.Id,
                Name = card.Title,
                Episodes = [.. Enumerable.Range(1, count).Select(number => new Episode("", number, ""))],
                CoverUrl = card.CoverUrl,
                NumVideos = count,
                NumWatched = card.Views,
                CreateTime = card.FirstEpisodeAt?.ToUnixTimeSeconds() ?? 0,
                Description = card.Description ?? "",
            });
        }
    }
}
