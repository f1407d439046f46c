using System.Diagnostics;
using System.Text.RegularExpressions;

namespace DaltaNex.Services;

public static partial class ToolLocator
{
    /// <summary>ffprobe, found the way ffmpeg is (the ffmpeg download brings both).</summary>
    internal static string? FfprobePath => Find("ffprobe.exe");

    /// <summary>The tool's version as its own `--version` prints it (yt-dlp's "2024.10.22" is 2024.10.22),
    /// asked again only when the file changes. Null when it can't be run or read.</summary>
    private static Version? VersionOf(string exePath)
    {
        DateTime stamp;
        try { stamp = File.GetLastWriteTimeUtc(exePath); } catch { return null; }
        lock (Versions)
            if (Versions.TryGetValue(exePath, out var known) && known.seen == stamp) return known.version;
        var psi = MediaTools.Psi(exePath);
        psi.ArgumentList.Add("--version");
        try
        {
            using var p = new Process { StartInfo = psi };
            ChildProcessJob.Start(p);
            var output = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(15_000)) { p.Kill(entireProcessTree: true); return null; }
            var m = Regex.Match(output.Result, @"\d+(\.\d+){1,3}");
            if (!m.Success || !Version.TryParse(m.Value, out var version)) return null;
            lock (Versions) Versions[exePath] = (stamp, version);
            return version;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { return null; }
        finally { MediaTools.EndRunTemp(psi); }
    }

    /// <summary>Off Windows: the first file of this name in a PATH directory, or null.</summary>
    private static string? OnPath(string name)
        => (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir, name))
            .FirstOrDefault(path => Ok(path, 0));
}
