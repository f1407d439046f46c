using DaltaNex.Models;

namespace DaltaNex.Services;

/// <summary>
/// The per-series repair: resolves the series online, plans and cleans the folder, and re-queues
/// every episode that is missing or incomplete. Extracted so every entry point runs one operation
/// and reports the same outcome.
/// </summary>
public static class LibraryRepair
{
    public sealed class Outcome
    {
        public bool Ok { get; init; }
        public int Requeued { get; init; }
        public int Missing { get; init; }
        public int Corrupt { get; init; }
        public string Message { get; init; } = "";
    }

    public static async Task<Outcome> RunAsync(
        LibrarySeries s, Resolver resolver, DownloadEngine engine,
        IProgress<string>? log, CancellationToken ct)
    {
        // Without a valid id nothing is resolved or queued, and Ok stays false.
        if (!DownloadJob.IsValidId(s.DramaId))
            return new Outcome { Message = "No drama id saved for this series — can't check for missing episodes." };

        log?.Report("Checking episodes online…");
        Drama drama;

        try
        {
            drama = await resolver.ResolveAsync(s.DramaId, log, ct);
        }
        catch (Exception ex)
        {
            // Any failure, cancellation included, becomes a failed outcome instead of a thrown
            // exception.
            return new Outcome { Message = "Couldn't reach TikTok: " + ex.Message };
        }

        // An empty roster stops here, before planning, so an empty result never drives the folder
        // cleanup.
        if (drama.Episodes.Count == 0)
            return new Outcome { Message = "No episodes returned — the series may be unavailable." };

        // Planning and cleaning touch the disk, so they run off the calling thread.
        var plan = await Task.Run(() => LibraryService.PlanAndCleanRepair(s.FolderPath, drama.Episodes), ct);

        if (plan.NothingToDo)
            return new Outcome { Ok = true, Message = "All episodes are present and healthy." };

        var queued = 0;

        foreach (var ep in plan.ToDownload)
        {
            // Skip an invalid id here so the message below stays the supportable one. Files stay
            // on disk regardless.
            if (!DownloadJob.IsValidId(ep.Id)) continue;

            // Skip what the queue already holds for this episode+quality: a repair can run while a
            // backfill or an earlier repair is in flight, and a second copy of the same episode in
            // the queue would be downloaded twice over.
            if (engine.IsQueued(ep.Id, "1080p")) continue;

            // A repair re-downloads at 1080p on purpose, and carries the series' identity with it
            // so the re-downloaded episodes are filed under the same series as before.
            engine.Enqueue(new DownloadJob
            {
                DramaId = s.DramaId, DramaName = s.Name, Number = ep.Number,
                EpisodeId = ep.Id, Desc = ep.Desc, Quality = "1080p",
                CoverUrl = drama.CoverUrl, DramaNumVideos = drama.NumVideos,
                DramaNumWatched = drama.NumWatched, DramaLanguage = drama.Language,
                DramaCreateTime = drama.CreateTime,
            });
            queued++;
        }

        // Zero queued with work planned means every valid episode was already queued; invalid ids
        // skipped above are counted in that figure too.
        var msg = queued == 0
            ? $"{plan.ToDownload.Count} episode(s) already in the queue."
            : $"Re-queued {queued} episode(s): {plan.MissingCount} missing, {plan.CorruptCount} incomplete — see the Queue tab.";

        return new Outcome
        {
            Ok = true, Requeued = queued,
            Missing = plan.MissingCount, Corrupt = plan.CorruptCount, Message = msg,
        };
    }
}
