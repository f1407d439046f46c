using System.Globalization;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace DaltaNex.Presentation.Diagnostics;

// The one route for low-frequency diagnostics.
//
// Two files: crash.log holds crash reports apart from the ordinary events in app.log.
// Both roll once they would exceed MaxBytes, keeping OldFilesKept older copies, so
// neither grows without bound.
//
// Never throws: a broken log folder must not be the reason the app stops.
public sealed class AppLog
{
    public const long DefaultMaxBytes = 1024 * 1024;

    private const int OldFilesKept = 2;

    private readonly Lock _gate = new();

    public AppLog(string folder, long maxBytes = DefaultMaxBytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        // Anything under 1024 bytes is rejected, so a cap can't be so small that nearly every
        // entry rolls the file.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxBytes, 1024);

        Folder = folder;
        MaxBytes = maxBytes;
    }

    public string Folder { get; }
    public long MaxBytes { get; }

    public string AppLogPath => Path.Combine(Folder, "app.log");
    public string CrashLogPath => Path.Combine(Folder, "crash.log");

    public void Info(string message) => Write(AppLogPath, "INFO ", message);
    public void Warn(string message) => Write(AppLogPath, "WARN ", message);
    public void Error(string message) => Write(AppLogPath, "ERROR", message);

    public void Crash(string source, Exception exception, string appVersion)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // The full report goes to crash.log; app.log gets one summary line rather than the
        // whole Exception.ToString() blob, which would bury the event timeline in it.
        var entry = new StringBuilder()
            .Append("Unhandled exception (").Append(source).AppendLine(")")
            .Append("App ").Append(appVersion)
            .Append(", ").Append(RuntimeInformation.OSDescription)
            .Append(", ").Append(RuntimeInformation.ProcessArchitecture)
            .Append(", .NET ").AppendLine(Environment.Version.ToString())
            .Append(exception)
            .ToString();

        // The full report is written before the summary line, so "Details in crash.log" follows an
        // entry that was attempted first.
        Write(CrashLogPath, "CRASH", entry);
        Write(AppLogPath, "ERROR",
            $"Unhandled exception ({source}): {exception.GetType().FullName}: {exception.Message}. Details in crash.log.");
    }

    private void Write(string path, string level, string message)
    {
        // Invariant culture keeps the timestamp layout the same whatever the user's locale.
        var line = string.Create(CultureInfo.InvariantCulture,
            $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {level} {message}{Environment.NewLine}");

        // The cap is compared with file length in bytes, so UTF-8 bytes are counted, not chars.
        // "é" is one char but two bytes.
        var written = Utf8NoBom.GetByteCount(line);

        try
        {
            // The lock covers check, roll and append together, so two threads in this instance
            // can't interleave lines or roll twice.
            lock (_gate)
            {
                Directory.CreateDirectory(Folder);

                var info = new FileInfo(path);
                // Roll before the entry would exceed the cap rather than after it does.
                if (info.Exists && info.Length > 0 && info.Length + written > MaxBytes)
                    Roll(path);

                File.AppendAllText(path, line, Utf8NoBom);
            }
        }
        // Swallowed, never propagated: a failing log must not become the app's failure.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or NotSupportedException or SecurityException)
        {
        }
    }

    // app.log -> app.log.1 -> app.log.2, the oldest falling off. Checked from newest to
    // oldest so nothing overwrites a file the shift still needs.
    private static void Roll(string path)
    {
        // With two kept, app.log.1 moves to app.log.2 and replaces the oldest, then app.log moves
        // to app.log.1.
        for (var i = OldFilesKept; i >= 1; i--)
        {
            var from = i == 1 ? path : $"{path}.{i - 1}";
            if (File.Exists(from))
                File.Move(from, $"{path}.{i}", overwrite: true);
        }
    }

    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);
}
