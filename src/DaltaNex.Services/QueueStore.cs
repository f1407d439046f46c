/*
 * Save keeps jobs by status and splits them by Kind into two JSON files: episodes go to queue.json
 * and profile videos to video-queue.json. Load and LoadVideos read each file back, drop entries
 * with bad ids or out-of-range numbers, and normalize the remaining fields. Read errors give an
 * empty list. Load also rebuilds a shared map of the codec each episode was saved with, and
 * SavedCodec reads that map, so its answers reflect only the most recent Load. ToJob on each saved
 * type turns an entry back into a DownloadJob.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using DaltaNex.Models;

namespace DaltaNex.Services;

/// The download queue is persisted so it survives a window close: queued,
/// running, paused and failed downloads are rehydrated on the next launch.
/// A list with nothing left to keep deletes its file.
public static class QueueStore
{
    /// <summary>
    /// These are expression-bodied properties, so each access rebuilds the path from
    /// CookieStore.DataDir.
    /// </summary>
    private static string PathFile => Path.Combine(CookieStore.DataDir, "queue.json");
    private static string VideoPathFile => Path.Combine(CookieStore.DataDir, "video-queue.json");

    public static void Save(IEnumerable<DownloadJob> jobs)
    {
        try
        {
            // ToList materializes the filter once, so jobs is enumerated a single time even though
            // keep is filtered twice below. A kept job whose Kind is neither Episode nor Video
            // lands in neither list.
            var keep = jobs.Where(j => j.Status is DownloadStatus.Queued or DownloadStatus.Downloading
                or DownloadStatus.Merging or DownloadStatus.Error or DownloadStatus.Paused).ToList();
            // Episodes and profile videos persist to separate lists.
            var saved = keep.Where(j => j.Kind == JobKind.Episode).Select(j => new SavedJob
            {
                DramaId = j.DramaId, DramaName = j.DramaName, Number = j.Number, EpisodeId = j.EpisodeId,
                Desc = j.Desc, Quality = j.Quality, Codec = j.Codec, SubLangs = j.SubLangs, CoverUrl = j.CoverUrl,
                DramaNumVideos = j.DramaNumVideos, DramaNumWatched = j.DramaNumWatched, DramaLanguage = j.DramaLanguage, DramaCreateTime = j.DramaCreateTime,
            }).ToList();
            // Video fields travel through DownloadJob's episode-named members: Id is EpisodeId,
            // Group is DramaId, Title is DramaName, Caption is Desc and Count is DramaNumVideos.
            // SavedVideo.ToJob maps them back the same way.
            var videos = keep.Where(j => j.Kind == JobKind.Video).Select(j => new SavedVideo
            {
                Id = j.EpisodeId, Group = j.DramaId, Title = j.DramaName, Caption = j.Desc,
                Author = j.Author, FromProfile = j.FromProfile, Number = j.Number, Count = j.DramaNumVideos,
                Quality = j.Quality, Codec = j.Codec, CoverUrl = j.CoverUrl,
            }).ToList();
            // Each file is written or deleted on its own, so an empty episode list removes
            // queue.json while video-queue.json is still rewritten. An exception on the first file
            // skips the second.
            if (saved.Count == 0) Delete(PathFile);
            else File.WriteAllText(PathFile, JsonSerializer.Serialize(saved));
            if (videos.Count == 0) Delete(VideoPathFile);
            else File.WriteAllText(VideoPathFile, JsonSerializer.Serialize(videos));
        }
        catch { /* non-fatal */ }
    }

    /// A persisted episode queue entry, with the drama metadata (cover URL,
    /// episode count, view count, language, createTime) needed to rebuild the job.
    public sealed class SavedJob
    {
        public string DramaId { get; set; } = "";
        public string DramaName { get; set; } = "";
        public int Number { get; set; }
        public string EpisodeId { get; set; } = "";
        public string Desc { get; set; } = "";
        /// <summary>
        /// These defaults apply only when a property is absent from the JSON. Normalize later
        /// replaces values it does not recognize.
        /// </summary>
        public string Quality { get; set; } = "1080p";
        public string Codec { get; set; } = "auto";
        public string SubLangs { get; set; } = "";
        public string? CoverUrl { get; set; }
        public int DramaNumVideos { get; set; }
        public long DramaNumWatched { get; set; }
        public string DramaLanguage { get; set; } = "";
        public long DramaCreateTime { get; set; }

        /// <summary>
        /// Kind and Author are not set here, so they keep DownloadJob's own defaults.
        /// </summary>
        public DownloadJob ToJob() => new()
        {
            DramaId = DramaId, DramaName = DramaName, Number = Number, EpisodeId = EpisodeId,
            Desc = Desc, Quality = Quality, Codec = Codec, SubLangs = SubLangs, CoverUrl = CoverUrl,
            DramaNumVideos = DramaNumVideos, DramaNumWatched = DramaNumWatched,
            DramaLanguage = DramaLanguage, DramaCreateTime = DramaCreateTime,
        };
    }

    /// One profile video in the queue, for resume across restarts. Omits episode-only
    /// metadata (views/language/createTime).
    public sealed class SavedVideo
    {
        public string Id { get; set; } = "";
        public string Group { get; set; } = "";
        public string Title { get; set; } = "";
        public string Caption { get; set; } = "";
        public string Author { get; set; } = "";
        public bool FromProfile { get; set; }
        /// 1-based position in its group.
        public int Number { get; set; } = 1;
        /// <summary>
        /// Normalize raises any Count below 1 to 1.
        /// </summary>
        public int Count { get; set; } = 1;
        public string Quality { get; set; } = "1080p";
        public string Codec { get; set; } = "auto";
        public string? CoverUrl { get; set; }

        public DownloadJob ToJob() => new()
        {
            Kind = JobKind.Video, FromProfile = FromProfile,
            DramaId = Group, DramaName = Title, Number = Number, EpisodeId = Id,
            Desc = Caption, Author = Author,
            Quality = Quality, Codec = Codec, CoverUrl = CoverUrl, DramaNumVideos = Count,
        };
    }

    /// Codec each episode loaded by the last Load was saved with.
    internal static string? SavedCodec(string episodeId)
    {
        // Returns null for an id absent from the last Load, including after a Load that found no
        // file or failed.
        lock (LoadedCodecs) return LoadedCodecs.TryGetValue(episodeId, out var c) ? c : null;
    }

    /// <summary>
    /// Filled only by Load and read only by SavedCodec, each under a lock on the dictionary itself.
    /// </summary>
    private static readonly Dictionary<string, string> LoadedCodecs = new();
    /// <summary>
    /// A missing quality keeps the SavedJob default "1080p", but an unrecognized one such as "4k"
    /// becomes "best".
    /// </summary>
    private static readonly string[] Qualities = { "best", "1080p", "720p", "540p" };
    private static readonly string[] Codecs = { "auto", "hevc", "h264" };

    public static List<SavedJob> Load()
    {
        var valid = new List<SavedJob>();
        try
        {
            // A JSON null deserializes to an empty list. Null entries are removed before
            // IsWellFormed, and Normalize runs only on entries that pass.
            if (File.Exists(PathFile))
                valid = (JsonSerializer.Deserialize<List<SavedJob>>(File.ReadAllText(PathFile)) ?? new())
                    .Where(s => s != null && IsWellFormed(s)).Select(Normalize).ToList();
        }
        catch { valid = new(); }
        // Remember the codec each loaded episode was saved with.
        lock (LoadedCodecs)
        {
            LoadedCodecs.Clear();
            // If an episode id appears twice, the last entry's codec wins, while both entries stay
            // in the returned list.
            foreach (var s in valid) LoadedCodecs[s.EpisodeId] = s.Codec;
        }
        return valid;
    }

    public static List<SavedVideo> LoadVideos()
    {
        try
        {
            if (!File.Exists(VideoPathFile)) return new();
            // Applies the same rules as IsWellFormed, but to Id and Group. Videos never touch
            // LoadedCodecs.
            return (JsonSerializer.Deserialize<List<SavedVideo>>(File.ReadAllText(VideoPathFile)) ?? new())
                .Where(s => s != null && DownloadJob.IsValidId(s.Id) && DownloadJob.IsValidId(s.Group) && s.Number > 0 && s.Number < 100000)
                .Select(Normalize).ToList();
        }
        catch { return new(); }
    }

    public static void Clear()
    {
        // LoadedCodecs is left as it was.
        Delete(PathFile);
        Delete(VideoPathFile);
    }

    private static void Delete(string path)
    {
        // A missing file and a failed delete are treated alike.
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    /// <summary>
    /// Number must lie between 1 and 99999, so an entry numbered 0 or 100000 is dropped.
    /// </summary>
    private static bool IsWellFormed(SavedJob s) =>
        DownloadJob.IsValidId(s.DramaId) && DownloadJob.IsValidId(s.EpisodeId)
        && s.Number > 0 && s.Number < 100000;

    /// Drop fields that would steer the download. Nulls become empty strings
    /// (not null) so later string concatenation cannot throw; codec/quality
    /// fall back to defaults; the subtitle selector must be a plain token list;
    /// cover URLs must be absolute https URLs.
    private static SavedJob Normalize(SavedJob s)
    {
        // Modifies the entry in place and returns the same instance.
        s.DramaName ??= ""; s.Desc ??= ""; s.DramaLanguage ??= "";
        if (!Qualities.Contains(s.Quality)) s.Quality = "best";
        if (!Codecs.Contains(s.Codec)) s.Codec = "auto";
        // "en,zh-Hans" passes unchanged, while "en fr" contains a space and becomes "", as does
        // any list longer than 200 characters.
        if (s.SubLangs == null || s.SubLangs.Length > 200
            || !s.SubLangs.All(c => char.IsAsciiLetterOrDigit(c) || c is ',' or '*' or '-' or '_' or '.' or '+'))
            s.SubLangs = "";
        if (s.CoverUrl != null
            && !(Uri.TryCreate(s.CoverUrl, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps))
            s.CoverUrl = null;
        return s;
    }

    private static SavedVideo Normalize(SavedVideo s)
    {
        // There is no subtitle check here, and Number was already range-checked in LoadVideos.
        s.Title ??= ""; s.Caption ??= ""; s.Author ??= "";
        if (!Qualities.Contains(s.Quality)) s.Quality = "best";
        if (!Codecs.Contains(s.Codec)) s.Codec = "auto";
        if (s.Count < 1) s.Count = 1;
        if (s.CoverUrl != null
            && !(Uri.TryCreate(s.CoverUrl, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps))
            s.CoverUrl = null;
        return s;
    }
}
