using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using DaltaNex.Models;

namespace DaltaNex.Services;

public static class LibraryService
{
    public const string MergedSuffix = " (merged).mp4";
    private const long MinHealthyBytes = 256 * 1024;
    private const string PartialSuffix = ".partial";

    public static List<LibrarySeries> Scan(string root)
    {
        var result = new List<LibrarySeries>();
        if (!Directory.Exists(root)) return result;

        foreach (var dir in Directory.EnumerateDirectories(root))
        {
            if (VideoNames.IsVideosFolder(dir)) continue;   // not a series of its own
            var videos = SafeVideos(dir);
            var episodes = EpisodeNames.InEpisodeOrder(
                videos.Where(f => !f.EndsWith(MergedSuffix, StringComparison.OrdinalIgnoreCase)));
            // The episode list excludes the merge, but this test counts all videos. A folder
            // holding only a merged file still shows up, with DownloadedCount of 0.
            if (videos.Count == 0) continue;

            long bytes = 0;
            // A file that cannot be read adds nothing to TotalBytes instead of stopping the scan.
            foreach (var f in videos)
                try { bytes += new FileInfo(f).Length; } catch { }

            var meta = ReadMeta(dir);
            var cover = Path.Combine(dir, "_cover.jpg");
            var merged = videos.FirstOrDefault(f => f.EndsWith(MergedSuffix, StringComparison.OrdinalIgnoreCase));

            result.Add(new LibrarySeries
            {
                DramaId = DownloadJob.IsValidId(meta?.DramaId) ? meta!.DramaId : "",
                Name = string.IsNullOrEmpty(meta?.Name) ? Path.GetFileName(dir) : meta!.Name!,
                FolderPath = dir,
                DownloadedCount = episodes.Count,                       // real files only, never the merge
                TotalEpisodes = meta is { NumVideos: > 0 } ? meta.NumVideos : episodes.Count,
                TotalBytes = bytes,
                NumWatched = meta?.NumWatched ?? 0,
                CreateTime = meta?.CreateTime ?? 0,
                CoverPath = File.Exists(cover) ? cover : null,
                PlayPath = merged ?? episodes.FirstOrDefault(),         // play the merged film
                HasMerged = merged != null,
            });
        }
        return result;
    }

    /// Ids of every drama with FINAL video files in the library.
    /// A folder with nothing final in it isn't "owned", so it's skipped unread.
    public static HashSet<string> ScanDramaIds(string root)
    {
        var ids = new HashSet<string>();
        if (!Directory.Exists(root)) return ids;
        foreach (var dir in Directory.EnumerateDirectories(root))
        {
            if (VideoNames.IsVideosFolder(dir)) continue;
            // A folder that cannot be listed is skipped, not reported as an error.
            try { if (!Directory.EnumerateFiles(dir).Any(IsFinalVideo)) continue; }
            catch { continue; }                                 // locked / gone — skip it
            var id = ReadMeta(dir)?.DramaId;
            if (id != null && DownloadJob.IsValidId(id)) ids.Add(id);
        }
        return ids;
    }

    private static SeriesMeta? ReadMeta(string dir)
    {
        try
        {
            var p = Path.Combine(dir, "_daltanex.json");
            if (!File.Exists(p)) return null;
            return JsonSerializer.Deserialize<SeriesMeta>(File.ReadAllText(p));
        }
        catch   // bad JSON, or locked by the downloader writing it right now
        {
            return null;
        }
    }

    /// One drive hiccupping mid-scan must not abort the whole scan. No recursion:
    /// only ONE level down and only real movies — never a stray .txt/.exe by ext.
    private static List<string> SafeVideos(string dir)
    {
        try
        {
            return Directory.EnumerateFiles(dir)
                .Where(f => VideoExts.Contains(Path.GetExtension(f).ToLowerInvariant()) && !IsIntermediate(f))
                .ToList();
        }
        catch { return new List<string>(); }
    }

    /// The pipeline writes these next to the real episodes while a drama downloads
    /// and melts them away when it finishes — everything the app creates.
    private static bool IsIntermediate(string path) =>
        EpisodeNames.IsWorkingFile(Path.GetFileName(path));

    /// A finished video DaltaNex pulled down: a video, and not an intermediate.
    internal static bool IsFinalVideo(string path) =>
        VideoExts.Contains(Path.GetExtension(path).ToLowerInvariant()) && !IsIntermediate(path);

    public static void Play(LibrarySeries s)
    {
        var p = s.PlayPath;
        if (p != null && File.Exists(p))
            Process.Start(new ProcessStartInfo(p) { UseShellExecute = true });
    }

    /// Every numbered episode file in a drama folder (never the merge), sorted by
    /// episode number, with its size and whether it is healthy.
    public static List<LibraryEpisodeFile> ListEpisodeFiles(string dir)
    {
        var list = new List<LibraryEpisodeFile>();
        foreach (var f in SafeVideos(dir))
        {
            if (f.EndsWith(MergedSuffix, StringComparison.OrdinalIgnoreCase)) continue;
            // Files without an episode number are left out of the list.
            if (!EpisodeNames.TryNumber(Path.GetFileName(f), out int n)) continue;
            long bytes;
            try { bytes = new FileInfo(f).Length; }
            catch { bytes = 0; }
            // An episode is unhealthy if it is under 256 KiB or has a leftover file next to it,
            // whatever the size of its video.
            bool partial = HasLeftoverPart(dir, n);
            list.Add(new LibraryEpisodeFile
            {
                Number = n,
                Path = f,
                Bytes = bytes,
                Healthy = bytes >= MinHealthyBytes && !partial,
            });
        }
        return list.OrderBy(r => r.Number).ToList();
    }

    /// The one healthy final file for an episode — the path a viewer should play.
    /// An episode with a leftover file next to it has never been made good.
    public static string? HealthyEpisodeFile(string dir, int number)
    {
        try
        {
            string? pick = null;
            foreach (var f in EpisodeNames.FilesOf(dir, number))
            {
                // A leftover anywhere among the episode's files means no file is returned, even if
                // a healthy one was already found.
                if (EpisodeNames.IsLeftover(Path.GetFileName(f))) return null;
                if (pick == null && IsFinalVideo(f) && new FileInfo(f).Length >= MinHealthyBytes)
                    pick = f;
            }
            return pick;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private static bool HasLeftoverPart(string dir, int epNumber)
    {
        try
        {
            return EpisodeNames.FilesOf(dir, epNumber).Any(p => EpisodeNames.IsLeftover(Path.GetFileName(p)));
        }
        catch { return false; }
    }

    /// What a repair has to fetch again, and why.
    public sealed class RepairPlan
    {
        public int MissingCount { get; set; }
        public int CorruptCount { get; set; }
        public List<Episode> ToDownload { get; } = [];
        public bool NothingToDo => ToDownload.Count == 0;
    }

    /// Which episodes are missing entirely, which are unhealthy (<256 KiB or with a
    /// leftover part next to them), and exactly those episodes to re-fetch.
    /// Only the affected episodes' files are cleaned, never the whole drama folder.
    public static RepairPlan PlanAndCleanRepair(string dir, IReadOnlyList<Episode> episodes)
    {
        var plan = new RepairPlan();
        foreach (var ep in episodes)
        {
            string? file;
            try
            {
                // The folder is listed again for each episode, so files cleaned for earlier
                // episodes are not seen.
                file = SafeVideos(dir).FirstOrDefault(f =>
                    !f.EndsWith(MergedSuffix, StringComparison.OrdinalIgnoreCase) &&
                    EpisodeNames.TryNumber(Path.GetFileName(f), out int n) && n == ep.Number);
            }
            catch { file = null; }

            bool partial = HasLeftoverPart(dir, ep.Number);

            if (file == null)
            {
                // An episode with no final file is still cleaned of any leftovers, so the
                // re-download starts fresh.
                if (partial) CleanEpisodeArtifacts(dir, ep.Number);
                plan.MissingCount++;
                plan.ToDownload.Add(ep);
                continue;
            }

            long bytes;
            try { bytes = new FileInfo(file).Length; }
            catch { bytes = 0; }
            // Size and leftover are the same tests ListEpisodeFiles uses for Healthy.
            bool corrupt = bytes < MinHealthyBytes || partial;
            if (corrupt)
            {
                CleanEpisodeArtifacts(dir, ep.Number);
                plan.CorruptCount++;
                plan.ToDownload.Add(ep);
            }
        }
        return plan;
    }

    private static void CleanEpisodeArtifacts(string dir, int epNumber)
    {
        try
        {
            // FilesOf is copied to a list before deleting, so no enumeration is running while
            // files are removed.
            foreach (var f in EpisodeNames.FilesOf(dir, epNumber).ToList())
            {
                try { File.Delete(f); } catch { }
            }
        }
        catch { }
    }

    /// Sends one owned drama folder to the Recycle Bin.
    public static bool Delete(LibrarySeries s) => RecycleBin.Delete(s.FolderPath);

    /// H.264 copies of the episodes are written under <series>\H264\: the originals
    /// are never touched and a finished episode is never redone.
    public const string H264Sub = "H264";

    /// Episodes already converted — what the UI shows next to the button.
    public static int H264Count(string seriesFolder)
    {
        try
        {
            var sub = Path.Combine(seriesFolder, H264Sub);
            if (!Directory.Exists(sub)) return 0;
            // Merged files in H264\ are not counted as converted episodes.
            return SafeVideos(sub).Count(f => !f.EndsWith(MergedSuffix, StringComparison.OrdinalIgnoreCase));
        }
        catch { return 0; }
    }

    public static async Task<string> ConvertToH264Async(
        LibrarySeries s, string speed, string mode,
        IProgress<string>? log, CancellationToken ct, IProgress<double>? pct = null)
    {
        // The ffmpeg path is resolved before the H264 folder is created, so a missing ffmpeg
        // leaves no folder behind.
        var ffmpeg = ToolLocator.FfmpegPath ?? throw new InvalidOperationException("ffmpeg.exe not found — add it in the Queue tab.");
        var episodes = EpisodeNames.InEpisodeOrder(
            SafeVideos(s.FolderPath).Where(f => !f.EndsWith(MergedSuffix, StringComparison.OrdinalIgnoreCase)));
        if (episodes.Count == 0) throw new InvalidOperationException("No episodes to convert.");
        log?.Report("Looking for a working H.264 encoder…");
        var enc = await MediaTools.DetectEncoderAsync("h264", mode, ct)
                  ?? throw new InvalidOperationException(mode switch
                  {
                      "gpu" => "No working GPU H.264 encoder (NVENC / QSV / AMF) found on this machine.",
                      "cpu" => "No working CPU H.264 encoder (x264) found.",
                      _ => "No working H.264 encoder found.",
                  });

        var sub = Path.Combine(s.FolderPath, H264Sub);
        Directory.CreateDirectory(sub);
        var cur = enc;
        int converted = 0, copied = 0, skipped = 0, failed = 0;
        var usedEncoders = new HashSet<string> { cur.Encoder };

        for (int i = 0; i < episodes.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            pct?.Report((double)i / episodes.Count * 100);
            var src = episodes[i];
            var dst = Path.Combine(sub, Path.GetFileName(src));
            // A non-empty file in H264\ counts as finished. Encodes go through a .partial file, so
            // a half-written output never reaches this name.
            if (File.Exists(dst) && new FileInfo(dst).Length > 0) { skipped++; continue; }   // resume

            var info = await MediaTools.ProbeAsync(src, ct);
            // A source that is already H.264 is copied as-is instead of re-encoded. If the probe
            // fails, info is null and the file is encoded.
            if (info is not null && info.VideoCodec == "h264")
            {
                log?.Report($"{i + 1}/{episodes.Count} — already H.264, copying…");
                // The copy overwrites, because reaching this point means the destination is
                // missing or empty.
                try { File.Copy(src, dst, true); copied++; } catch { failed++; }
                continue;
            }

            log?.Report($"Converting {i + 1}/{episodes.Count} with {cur.Encoder}…");
            bool ok = await EncodeH264Async(ffmpeg, src, dst, cur.Kind, cur.Encoder, speed, info, ct);
            // Falling back to the CPU happens only in "auto" mode and only for GPU encoder kinds.
            // An explicit "gpu" or "cpu" choice fails the episode instead.
            if (!ok && cur.Kind is "nvenc" or "qsv" or "amf" && (mode ?? "auto").ToLowerInvariant() == "auto")
            {
                var cpu = await MediaTools.DetectEncoderAsync("h264", "cpu", ct);
                if (cpu is not null)
                {
                    // A GPU that passed detection can still refuse a real file:
                    // fall back to the CPU encoder for the rest of the series.
                    cur = cpu.Value;
                    usedEncoders.Add(cur.Encoder);
                    log?.Report($"GPU encoder failed — retrying on {cur.Encoder}…");
                    ok = await EncodeH264Async(ffmpeg, src, dst, cur.Kind, cur.Encoder, speed, info, ct);
                }
            }
            if (ok) converted++; else failed++;
        }

        var parts = new List<string>();
        if (converted > 0) parts.Add($"converted {converted}");
        if (copied > 0) parts.Add($"copied {copied} already-H.264");
        if (skipped > 0) parts.Add($"{skipped} already done");
        if (failed > 0) parts.Add($"{failed} failed");
        if (parts.Count == 0) parts.Add("nothing to do");
        return $"H.264 ({string.Join(" · ", usedEncoders)}): {string.Join(", ", parts)} → {H264Sub}\\";
    }

    private static async Task<bool> EncodeH264Async(string ffmpeg, string src, string dst,
        string kind, string enc, string speed, MediaInfo? srcInfo, CancellationToken ct)
    {
        // ffmpeg writes to dst plus ".partial". EpisodeNames may treat that name as a leftover,
        // and the final name appears only through the move.
        var tmp = dst + PartialSuffix;
        var psi = MediaTools.Psi(ffmpeg);
        var args = new List<string>
        {
            "-y", "-hide_banner", "-loglevel", "error", "-nostats",
            "-i", src,
            // First video + first audio only: other tracks can't always go into MP4.
            // A video-only source has no audio to map.
            "-map", "0:v:0", "-map", "0:a:0?",
            "-c:v", enc,
        };
        args.AddRange(MediaTools.VideoArgs(kind, speed));
        args.AddRange(new[] { "-profile:v", "high", "-pix_fmt", "yuv420p",
                              "-c:a", "aac", "-b:a", "128k", "-movflags", "+faststart",
                              "-f", "mp4", tmp });
        foreach (var a in args) psi.ArgumentList.Add(a);
        try
        {
            var (code, _, _) = await MediaTools.RunAsync(psi, ct);
            // A zero exit code is not enough; an empty output is treated as a failure too.
            if (code != 0 || !File.Exists(tmp) || new FileInfo(tmp).Length == 0) { SafeDelete(tmp); return false; }
            // An encoder can exit cleanly yet write a broken or truncated file —
            // keep it only if what came out matches.
            var check = await MediaTools.ProbeAsync(tmp, ct);
            if (check is null || check.VideoCodec != "h264") { SafeDelete(tmp); return false; }
            // The encode is rejected if it comes out under 90% of the source's length. A 60 s
            // source must give at least 54 s. When the source length is unknown or zero, only the
            // codec check applies.
            if (srcInfo is not null && srcInfo.Duration > 0 && check.Duration < srcInfo.Duration * 0.9)
            { SafeDelete(tmp); return false; }
            File.Move(tmp, dst, true);
            return true;
        }
        catch (OperationCanceledException) { SafeDelete(tmp); throw; }
        catch { SafeDelete(tmp); return false; }
    }

    private static void SafeDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// Merge every episode into ONE watchable mp4, in episode order. The merge is
    /// LOSSLESS whenever every episode already shares a codec and frame size:
    /// the video is copied straight across. Only odd episodes get re-encoded,
    /// to the frame size most of the series already uses.
    public sealed record MergeOutcome(string Path, IReadOnlyList<string> Joined, string Message);

    public static async Task<string> MergeAsync(
        LibrarySeries s, IProgress<string>? log, CancellationToken ct, string? subdir = null,
        IProgress<double>? pct = null)
        => (await MergeDramaAsync(s, log, ct, subdir, pct)).Path;

    /// Like <see cref="MergeAsync"/>, but says PLAINLY which episodes went in, so the
    /// caller can take them out afterwards — and deletes nothing itself.
    public static async Task<MergeOutcome> MergeDramaAsync(
        LibrarySeries s, IProgress<string>? log, CancellationToken ct, string? subdir = null,
        IProgress<double>? pct = null)
    {
        var ffmpeg = ToolLocator.FfmpegPath ?? throw new InvalidOperationException("ffmpeg.exe not found — add it in the Downloads panel.");

        // With `subdir`, only that subfolder's episodes are merged, not the whole
        // series folder.
        var folder = subdir is null ? s.FolderPath : Path.Combine(s.FolderPath, subdir);
        if (!Directory.Exists(folder)) throw new InvalidOperationException("Nothing to merge yet.");

        // Episodes only — never a previous merge (it would get merged into itself).
        // In EPISODE order: a lexical sort puts episode 10 before 2.
        var files = EpisodeNames.InEpisodeOrder(
            SafeVideos(folder).Where(m => !m.EndsWith(MergedSuffix, StringComparison.OrdinalIgnoreCase)));
        // At least two episodes are needed, counted before probing. Files that cannot be probed
        // are dropped, and the count is checked again below.
        if (files.Count < 2) throw new InvalidOperationException("Need at least 2 episodes to merge.");

        log?.Report($"Checking {files.Count} episodes…");
        var items = new List<(string file, MediaInfo info)>();
        foreach (var f in files)
        {
            ct.ThrowIfCancellationRequested();
            var info = await MediaTools.ProbeAsync(f, ct);
            if (info != null) items.Add((f, info));
        }
        if (items.Count < 2) throw new InvalidOperationException("Couldn't read the episode files.");

        // The TARGET frame size is the most common one in the series, so the
        // minority of odd episodes get re-scaled to match rather than the other way.
        var target = items.GroupBy(x => x.info.Shape).OrderByDescending(g => g.Count())
                          .ThenByDescending(g => g.First().info.Width * g.First().info.Height).First().First().info;
        // Odd dimensions are rounded down because yuv420p needs even sizes. For example, 721x1281
        // becomes 720x1280.
        int tw = target.Width & ~1, th = target.Height & ~1;         // rounded down to even
        int odd = items.Count(x => x.info.Shape != target.Shape);
        bool anyAudio = items.Any(x => x.info.HasAudio);

        (string Encoder, string Kind)? enc = null;
        if (odd > 0)
        {
            log?.Report($"{odd} episode(s) differ — preparing to normalise…");
            enc = await MediaTools.DetectEncoderAsync(target.VideoCodec, "auto", ct)
                 ?? throw new InvalidOperationException($"{odd} episode(s) are a different size/codec and no {target.VideoCodec.ToUpperInvariant()} encoder is available to normalise them.");
        }

        // A drama already merged under its legacy name keeps merging into that
        // existing file, not into a second sibling.
        var legacyOut = Path.Combine(folder, SafeNames.Legacy(s.Name) + MergedSuffix);
        // The legacy name is used only when it differs from the current name and a file with it
        // already exists. Otherwise the output uses the current name, cut to 120 characters.
        var outPath = SafeNames.Legacy(s.Name) != SafeNames.Component(s.Name, 120)
                      && File.Exists(legacyOut)
                      ? legacyOut
                      : Path.Combine(folder, SafeNames.Component(s.Name, 120) + MergedSuffix);

        // What would go in, as episode numbers — and what's already here.
        var joining = items.Select(x => EpisodeNames.TryNumber(Path.GetFileName(x.file), out int n) ? n : 0)
            .Where(n => n > 0).ToArray();
        // This check runs before any work starts, so a merge that must be kept costs no encoding.
        var keep = File.Exists(outPath)
            ? await WhyKeepMergedAsync(outPath, joining, items.Sum(x => x.info.Duration), ct)
            : null;
        if (keep != null) throw new InvalidOperationException(keep);
        // The join writes to a side file and moves it over outPath only after the checks pass. An
        // earlier merge therefore survives a failed attempt.
        var partial = outPath + PartialSuffix;

        var tmpDir = MediaTools.NewWorkFolder("merge");
        try
        {
            var tsFiles = new List<string>();
            double totalDur = 0;
            for (int i = 0; i < items.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var (file, info) = items[i];
                // Zero-padded names keep the parts in the same order as items inside the temp
                // folder.
                var ts = Path.Combine(tmpDir, $"{i:D4}.ts");
                bool same = info.Shape == target.Shape;
                log?.Report($"Preparing {i + 1}/{items.Count}{(same ? "…" : " (re-encoding)…")}");

                var args = new List<string> { "-y", "-hide_banner", "-loglevel", "error", "-i", file };
                if (same)
                {
                    // An episode matching the target is stream-copied, so its video is not
                    // re-encoded.
                    args.AddRange(new[] { "-c:v", "copy" });
                    // A stream copied into MPEG-TS needs the codec's Annex B
                    // bitstream filter, when it has one.
                    var fix = MediaTools.AnnexB(info.VideoCodec);
                    if (fix.Length > 0) args.AddRange(new[] { "-bsf:v", fix });
                }
                else
                {
                    // Scaling keeps the aspect ratio inside tw x th and pads the rest centred.
                    // setsar=1 keeps square pixels so the parts join cleanly.
                    args.AddRange(new[] {
                        "-vf", $"scale={tw}:{th}:force_original_aspect_ratio=decrease," +
                               $"pad={tw}:{th}:(ow-iw)/2:(oh-ih)/2,setsar=1",
                        "-c:v", enc!.Value.Encoder });
                    args.AddRange(MediaTools.VideoArgs(enc.Value.Kind, "balanced"));
                    args.AddRange(new[] { "-pix_fmt", "yuv420p" });
                }
                // If any episode has audio, every part gets identical AAC settings, including
                // silent ones, so concat can copy streams. If none has audio, audio is dropped.
                args.AddRange(anyAudio
                    ? new[] { "-c:a", "aac", "-b:a", "160k", "-ar", "44100", "-ac", "2" }
                    : new[] { "-an" });
                args.AddRange(new[] { "-f", "mpegts", ts });

                var psi = MediaTools.Psi(ffmpeg);
                foreach (var a in args) psi.ArgumentList.Add(a);
                var (code, _, err) = await MediaTools.RunAsync(psi, ct);
                if (code != 0 || !File.Exists(ts) || new FileInfo(ts).Length == 0)
                    throw new InvalidOperationException($"Couldn't prepare {Path.GetFileName(file)}: {Tail(err)}");
                tsFiles.Add(ts);
                totalDur += info.Duration;
                // Preparing the parts fills 0–85% of the progress, and joining is reported at 90%.
                pct?.Report((double)(i + 1) / items.Count * 85.0);   // 85 % is the prepare pass
            }

            log?.Report("Joining…");
            pct?.Report(90);                                          // joining the parts together
            var list = Path.Combine(tmpDir, "list.txt");
            var sb = new StringBuilder();
            foreach (var t in tsFiles)
                sb.AppendLine($"file '{t.Replace("\\", "/").Replace("'", "'\\''")}'");
            await File.WriteAllTextAsync(list, sb.ToString(), ct);

            var joinPsi = MediaTools.Psi(ffmpeg);
            // "-safe 0" lets the list give absolute paths from the temp folder.
            var joinArgs = new List<string> { "-y", "-hide_banner", "-loglevel", "error", "-f", "concat", "-safe", "0", "-i", list, "-c", "copy" };
            // aac_adtstoasc converts ADTS audio from the TS parts into the form MP4 expects.
            if (anyAudio) joinArgs.AddRange(new[] { "-bsf:a", "aac_adtstoasc" });
            joinArgs.AddRange(new[] { "-movflags", "+faststart", "-f", "mp4", partial });
            foreach (var a in joinArgs) joinPsi.ArgumentList.Add(a);
            var (joinCode, _, joinErr) = await MediaTools.RunAsync(joinPsi, ct);
            if (joinCode != 0 || !File.Exists(partial) || new FileInfo(partial).Length == 0)
            {
                SafeDelete(partial);
                throw new InvalidOperationException("Merge failed: " + Tail(joinErr));
            }
            // A source that fell apart mid-episode can produce a file that "passes"
            // while missing a stretch — check it really is the whole drama.
            if (totalDur > 0)
            {
                var check = await MediaTools.ProbeAsync(partial, ct);
                // The joined file must reach 98% of the summed episode lengths. For 30 episodes
                // totalling 3000 s, anything under 2940 s is thrown away. If the probe fails or
                // reports no duration, the file is accepted.
                if (check is not null && check.Duration > 0 && check.Duration < totalDur * 0.98)
                {
                    SafeDelete(partial);
                    throw new InvalidOperationException(
                        $"Merge came out short ({check.Duration/60:0} of {totalDur/60:0} min) — a bad episode boundary.");
                }
            }
            File.Move(partial, outPath, true);
            // A record is written only for whole-folder merges. A subfolder merge leaves the
            // series record alone.
            if (subdir == null) MergedRecord.Write(outPath, joining);
            var msg = odd > 0
                ? $"Merged {items.Count} episodes ({odd} re-encoded to {tw}x{th})."
                : $"Merged {items.Count} episodes (lossless).";
            log?.Report(msg);
            return new MergeOutcome(outPath, [.. items.Select(x => x.file)], msg);
        }
        catch
        {
            // A failed or cancelled merge must not leave its working file behind.
            SafeDelete(partial);
            throw;
        }
        finally
        {
            // The temp folder is deleted whether the merge succeeds, fails or is cancelled. A
            // failed delete is ignored.
            try { Directory.Delete(tmpDir, true); } catch { }
        }
    }

    /// Why an existing merged file must NOT be redone, or null when the merge may
    /// safely redo it.
    private static async Task<string?> WhyKeepMergedAsync(
        string outPath, IReadOnlyCollection<int> joining, double seconds, CancellationToken ct)
    {
        var name = Path.GetFileName(outPath);

        // Named by this build: what it holds is a fact, so trust it for THIS file.
        var recorded = MergedRecord.Read(Path.GetDirectoryName(outPath)!);
        // The record only counts when it was written for this exact output path. A record made for
        // another file falls through to the duration check.
        if (recorded is (var recordedFor, var recordedEpisodes)
            && string.Equals(recordedFor, outPath, StringComparison.OrdinalIgnoreCase))
        {
            // Redoing the merge is allowed only if every episode the old merge recorded is among
            // the episodes joining now. Otherwise the old file holds something that would be lost.
            int lost = recordedEpisodes.Count(n => !joining.Contains(n));
            return lost == 0 ? null
                : $"\"{name}\" was kept: it holds {lost} episode(s) that aren't in this folder now.";
        }

        // A merge without a record: one clearly longer than these episodes together
        // holds more than this folder does, so it is kept.
        if (seconds <= 0) return null;
        var existing = await MediaTools.ProbeAsync(outPath, ct);
        // With no record, the existing merge is kept only when it is more than 2% plus 2 s longer
        // than these episodes. For 1000 s of episodes, that means over 1022 s. The slack allows
        // for container overhead in a re-merge of the same set.
        return existing is not null && existing.Duration > 0 && existing.Duration > seconds * 1.02 + 2
            ? $"\"{name}\" was kept: it's longer than these episodes together."
            : null;
    }

    /// Can this folder's episodes go to the Recycle Bin? Only on a local fixed
    /// drive — network shares, removable and optical media don't count.
    public static bool HasRecycleBin(string folder)
    {
        try
        {
            // UNC paths are rejected before any drive lookup.
            if (folder.StartsWith(@"\\", StringComparison.Ordinal)) return false;   // UNC: no promise
            var root = Path.GetPathRoot(Path.GetFullPath(folder));
            // Only fixed drives qualify; a root of "" or null gives false.
            return root is { Length: > 0 }
                   && new DriveInfo(root).DriveType == DriveType.Fixed;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException
                                         or NotSupportedException or UnauthorizedAccessException)
        { return false; }
    }

    /// Episodes go only after EVERYTHING is satisfied: a merged file that exists and is
    /// not empty, the drama's own episode count, that every final file here went into
    /// the merge and is healthy, that those are all of the drama — and a volume that
    /// has a Recycle Bin.
    /// <paramref name="merged"/> is the very outcome that was just written, not a path
    /// that has to be rediscovered with a guessed title.
    public static string RecycleMergedEpisodes(
        string folder, MergeOutcome merged,
        Func<string, bool>? recycle = null, Func<string, bool>? hasRecycleBin = null)
    {
        ArgumentNullException.ThrowIfNull(merged);
        // Callers may hand in their own; by default the real Recycle Bin is used.
        recycle ??= RecycleBin.Delete;
        hasRecycleBin ??= HasRecycleBin;
        try
        {
            // The checks run from cheapest to most expensive. The Recycle Bin check comes last,
            // just before anything is removed.
            if (!File.Exists(merged.Path) || new FileInfo(merged.Path).Length == 0)
                return "the episodes were kept: the merged file isn't there";

            int total = ReadMeta(folder)?.NumVideos ?? 0;
            if (total <= 0) return "the episodes were kept: the drama's episode count isn't known";
            var joined = new HashSet<string>(merged.Joined, StringComparer.OrdinalIgnoreCase);

            // Every episode file here must be healthy and must have gone into the merge.
            var files = ListEpisodeFiles(folder);
            // Paths are compared without regard to case, matching Windows file names. Each file
            // must be the exact path passed to the join.
            if (files.Any(file => !file.Healthy || !joined.Contains(file.Path)))
                return "the episodes were kept: an episode wasn't complete or wasn't joined";

            // Every episode number from 1 to the drama's count must be here.
            var numbers = new HashSet<int>(files.Select(file => file.Number));
            // The episode count comes from the saved details. A folder holding episodes 1–20 of a
            // 24-episode drama keeps everything.
            if (Enumerable.Range(1, total).Any(n => !numbers.Contains(n)))
                return "the episodes were kept: the drama isn't whole on this PC";

            // The merge's own record must list every episode number found here.
            var recorded = MergedRecord.EpisodesIn(folder);
            // The numbers must also be in the merge's own record, not just in MergeOutcome. This
            // stops a merge that wrote no record from clearing episodes.
            if (!numbers.All(recorded.Contains))
                return "the episodes were kept: what the merged file holds couldn't be noted";

            if (!hasRecycleBin(folder)) return "the episodes were kept: this drive has no Recycle Bin";
            int left = 0;
            // All files of each episode number are recycled, not only the video. A failed recycle
            // is counted, and the loop goes on with the remaining files.
            foreach (int number in numbers.Order())
                foreach (var f in EpisodeNames.FilesOf(folder, number).ToList())
                    if (!recycle(f)) left++;
            return left == 0 ? "the episodes went to the Recycle Bin"
                : $"the episodes went to the Recycle Bin, but {left} file(s) couldn't and stay";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return "the episodes were kept: " + ex.Message; }
    }

    private static string Tail(string err) =>
        err.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) is { Length: > 0 } last
            ? last[..Math.Min(last.Length, 180)] : "ffmpeg reported no details";

    private static readonly string[] VideoExts = { ".mp4", ".mkv", ".webm", ".mov" };
}
