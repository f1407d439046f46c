using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace DaltaNex.Services;

/// <summary>
/// The one place that knows how an episode file is named on disk — and how it used to be named.
///
/// <para>A downloaded episode is <c>S1EP{N:000}.mp4</c>: season, episode, three digits, e.g.
/// <c>S1EP027.mp4</c>. Older installs wrote <c>EP 27 - ….mp4</c>, with the episode number first.
/// </para>
///
/// <para>Three decisions live here together, because they're the same question asked three ways:
/// which number does a file carry, what name should it get, and which leftovers are a run's working
/// files. Matching files to episodes, renumbering them, repairing them and sweeping up after a
/// kill all have to agree on these — a second copy of the patterns is how they drift apart.
/// </para>
/// </summary>
public static partial class EpisodeNames
{
    /// <summary>The new name's stem — <c>S1EP027</c> — for an episode number. Formatted the way
    /// the filename is formatted, so the two cannot drift apart by being written twice.</summary>
    public static string Stem(int number) =>
        $"S1EP{number.ToString("000", CultureInfo.InvariantCulture)}";

    /// <summary>The complete new name of a finished episode.</summary>
    public static string Video(int number) => Stem(number) + ".mp4";

    /// <summary>
    /// The output template handed to yt-dlp for a fresh download. <c>%(ext)s</c> is left for yt-dlp
    /// to substitute with its own extension.
    /// </summary>
    public static string OutputTemplate(string folder, int number) =>
        Path.Combine(folder, Stem(number) + ".%(ext)s");

    // The names here end in a generated regex because a name is matched once per file, per scan,
    // and — worse — a miss here is not a cosmetic problem: it files a real episode under "missing".

    /// <summary><c>S1EP027.mp4</c> and <c>S2EP3.webm</c> alike.</summary>
    [GeneratedRegex(@"^S\d{1,2}EP(\d{1,4})(?=\.)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex NewStyle();

    /// <summary><c>EP 27 - ….mp4</c> and friends — the names older installs wrote.</summary>
    [GeneratedRegex(@"^EP\s+(\d+)\s*-", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex OldStyle();

    /// <summary>An old name whole, with its extension captured so a rename keeps it.</summary>
    [GeneratedRegex(@"^EP\s+(\d+)\s*-\s*(\d+)(\..+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex OldStyleWhole();

    /// <summary>The number an already-renamed episode file carries, in either spelling, or 0.</summary>
    public static bool TryNumber(string fileName, out int number)
    {
        // The new spelling is tried first; a name that fits neither leaves the match failed, so
        // the result is false with number 0.
        var m = NewStyle().Match(fileName);
        if (!m.Success) m = OldStyle().Match(fileName);

        // Reset before parsing so a failed match still yields 0; NumberStyles.None rejects signs
        // and spaces, and a value past int range fails the parse.
        number = 0;
        // Zero is refused as a number, so S1EP000.mp4 reads as carrying no episode.
        return m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out number)
            && number > 0;
    }

    /// <summary>
    /// An intermediate file of a run — <c>S1EP132.f137.mp4</c>, <c>S1EP132.temp.mp4</c> — in either
    /// the current or the legacy spelling. A finished name fails this test.
    /// </summary>
    public static bool IsWorkingFile(string fileName) => Working().IsMatch(fileName);

    /// <summary>
    /// The stem is anchored whole, so S1EP132.mp4 fails while S1EP132.f137.mp4 and S1EP132.temp.mp4
    /// pass; only the listed media extensions count as working files.
    /// </summary>
    [GeneratedRegex(
        @"^(?:S\d{1,2}EP\d{1,4}|EP\s+\d+\s*-\s*\d+)\.(?:f[^.\s]+|temp)\.(?:mp4|m4a|m4v|webm|mkv|mov|mp3|aac|opus|ogg)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Working();

    /// <summary>
    /// Did a run die with its files on disk? The part, the <c>.ytdl</c> state sidecar, and yt-dlp's
    /// intermediate file per format (<c>S1EP132.f137.mp4</c> — which carries the episode's <i>new</i>
    /// name, so matching files to episodes cannot itself tell it from a finished episode and must be
    /// told to step aside). All of these are resume state or working paths.
    ///
    /// <para>Deliberately written as its own extensions, not "does this path contain the episode's
    /// stem": an episode's final name is exactly <c>S1EP132.mp4</c>, which shares its stem with every
    /// intermediate.</para>
    /// </summary>
    public static bool IsLeftover(string fileName) =>
        fileName.EndsWith(".part", StringComparison.OrdinalIgnoreCase)
        || fileName.EndsWith(".ytdl", StringComparison.OrdinalIgnoreCase)
        || IsWorkingFile(fileName);

    /// <summary>
    /// Every file in <paramref name="folder"/> that <i>is</i> episode <paramref name="number"/>,
    /// in either the current or the old spelling.
    /// </summary>
    public static IEnumerable<string> FilesOf(string folder, int number)
    {
        // A missing folder yields an empty sequence instead of letting EnumerateFiles throw.
        if (!Directory.Exists(folder)) return Array.Empty<string>();

        // The two globs only narrow the search; TryNumber re-checks each hit. The old pattern pads
        // to two digits, so episode 7 finds EP 07 - … but not EP 7 - …, and episode 123 finds EP
        // 123 - ….
        return Directory.EnumerateFiles(folder, $"{Stem(number)}.*")
            .Concat(Directory.EnumerateFiles(folder, $"EP {number.ToString("00", CultureInfo.InvariantCulture)} - *"))
            .Where(path => TryNumber(Path.GetFileName(path), out var n) && n == number);
    }

    /// <summary>
    /// Rewrite files that still hold the old names (<c>EP 26 - ….mp4</c>) into the current ones
    /// (<c>S1EP026.mp4</c>). Leftovers of a run are not touched. Returns how many files were renamed.
    ///
    /// <para>Idempotent by construction — every name this writer produces fails the old patterns,
    /// and a target that already exists is skipped outright — so it can run on every startup with
    /// no memory of whether it has before.</para>
    /// </summary>
    public static int AdoptOldNames(string folder)
    {
        // Counts only moves that succeeded, not files seen.
        var renamed = 0;
        List<string> files;

        try
        {
            if (!Directory.Exists(folder)) return 0;
            // Materialised so the renames below do not run while the directory is still being
            // enumerated.
            files = Directory.EnumerateFiles(folder, "EP *").ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable folder counts as nothing renamed rather than failing the startup.
            return 0;
        }

        foreach (var path in files)
        {
            var name = Path.GetFileName(path);
            var whole = OldStyleWhole().Match(name);
            // Leftovers are skipped so a run's working file is never renamed into a finished
            // episode's name.
            if (!whole.Success || IsLeftover(name)) continue;
            if (!int.TryParse(whole.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
                || number <= 0) continue;

            // The number used is the first group, and the captured extension is kept, so EP 26 -
            // 3.mp4 becomes S1EP026.mp4.
            var target = Path.Combine(folder, Stem(number) + whole.Groups[3].Value);

            try
            {
                // An existing target is never overwritten; the old file stays where it is.
                if (File.Exists(target)) continue;
                File.Move(path, target);
                renamed++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An AV scanner holding the file, or the file vanishing under us — the next
                // startup adopts it, which is exactly why this is safe to be idempotent.
            }
        }

        return renamed;
    }

    /// <summary>Episode order, numerically when both names say one, case-insensitively otherwise.</summary>
    public static List<string> InEpisodeOrder(IEnumerable<string> files) =>
        files.OrderBy(path => TryNumber(Path.GetFileName(path), out var n) ? n : int.MaxValue)
             .ThenBy(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)
             .ToList();
}
