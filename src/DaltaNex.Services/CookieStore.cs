using System.Security.Cryptography;
using System.Text;

namespace DaltaNex.Services;

/// <summary>
/// The one place the TikTok session lives. Stored DPAPI-encrypted (bound to the
/// current Windows user) and decrypted into memory on demand. Plaintext exists only
/// in the short-lived files handed to a single tool run. Every legacy plaintext
/// cookies.txt is migrated in and wiped.
/// </summary>
public static class CookieStore
{
    // Bond the ciphertext to this app as well as the user, so another program running
    // as the same account cannot just ask DPAPI to hand the cookies back.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TikTok ShortDrama Downloader cookies v1");
    private static readonly object Gate = new();

    // Memory cache of the decrypted text, validated by the ciphertext's timestamp and
    // length, so a save made by another process is still picked up.
    private static string? _text;
    private static DateTime _textStamp;
    private static long _textLength = -1;

    public static string DataDir => AppPaths.DataDir;
    public static string StorePath => Path.Combine(DataDir, "cookies.dat");
    public static string LegacyPath => Path.Combine(DataDir, "cookies.txt");

    /// <summary>Tool handoff files live under here, in their own ACL'd subtree with one
    /// subdirectory per process.</summary>
    public static string RunDir => Path.Combine(DataDir, "run");

    /// <summary>This process's own subdirectory — deleting it can never take a
    /// concurrent instance's files out from under it.</summary>
    public static string InstanceRunDir =>
        Path.Combine(RunDir, Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>The user-data directory of the live WebView2 profile.</summary>
    public static string WebViewDir => Path.Combine(DataDir, CurrentProfileName());

    /// <summary>Names the live profile, versioned so a rotated copy can replace it.</summary>
    private static readonly string ProfilePointer = Path.Combine(DataDir, "webview-profile.txt");
    private static string? _profileName;

    static CookieStore()
    {
        // The data directory must exist before any path under it is read or written.
        Directory.CreateDirectory(DataDir);
    }

    private static string CurrentProfileName()
    {
        // The name is read once per process. Only a rotation replaces it.
        if (_profileName != null) { return _profileName; }
        try
        {
            if (File.Exists(ProfilePointer))
            {
                var name = File.ReadAllText(ProfilePointer).Trim();
                // Only names starting with WebView2 and free of file-name characters such as
                // separators are accepted. Anything else falls back to the default, so the pointer
                // cannot steer the path outside the data directory.
                if (name.StartsWith("WebView2", StringComparison.Ordinal)
                    && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
                { return _profileName = name; }
            }
        }
        catch { }
        return _profileName = "WebView2";
    }

    /// <summary>Points the next start at a brand-new profile directory and returns the
    /// old one. The caller restarts; the old tree is cleaned up on the next start.</summary>
    public static string RotateWebViewProfile()
    {
        var oldDir = WebViewDir;
        // The new name has eight hex characters taken from a fresh GUID.
        var name = "WebView2-" + Guid.NewGuid().ToString("N")[..8];
        // If the pointer write fails, this process still switches, but the next start goes back to
        // the old name.
        try { File.WriteAllText(ProfilePointer, name); } catch { }
        _profileName = name;
        return oldDir;
    }

    /// <summary>Removes every profile tree except the live one (best-effort).</summary>
    public static void CleanupOldProfiles()
    {
        try
        {
            var live = CurrentProfileName();
            foreach (var dir in Directory.EnumerateDirectories(DataDir, "WebView2*"))
            {
                // The comparison ignores case because Windows treats directory names
                // case-insensitively. The live profile must never be deleted.
                if (string.Equals(Path.GetFileName(dir), live, StringComparison.OrdinalIgnoreCase)) { continue; }
                try { Directory.Delete(dir, recursive: true); } catch { }
            }
        }
        catch { }
    }

    // ---------------------------------------------------------------- expiry / attrs

    /// <summary>One cookie before it is serialised to the Netscape jar every
    /// consumer reads.</summary>
    public sealed record NetscapeCookie(string Domain, string Path, bool Secure, bool HttpOnly,
        long Expiry, string Name, string Value);

    /// <summary>The Netscape expiry field: 0 for a session cookie, otherwise the entry's
    /// own expiry in epoch seconds. An unspecified kind is taken as UTC.</summary>
    public static long ExpiryOf(bool isSession, DateTime expires)
    {
        if (isSession) { return 0; }
        // An Unspecified kind is relabelled as UTC without shifting it. A Local kind is converted
        // to UTC first.
        var unix = new DateTimeOffset(expires.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(expires, DateTimeKind.Utc)
            : expires.ToUniversalTime()).ToUnixTimeSeconds();
        // A DateTime before 1970 gives a negative value and is written as 0, the session marker.
        return unix > 0 ? unix : 0;
    }

    /// <summary>The same mapping from an expiry already given in epoch seconds.</summary>
    public static long ExpiryOf(bool isSession, double expiresUnixSeconds)
    {
        if (isSession || double.IsNaN(expiresUnixSeconds)) { return 0; }
        // Truncated, never rounded.
        var unix = (long)Math.Floor(Math.Min(expiresUnixSeconds, 4.611686018427388e18));
        // Zero already means a session cookie, so a pre-epoch or negative expiry collapses into
        // that value rather than being written as a negative number.
        return unix > 0 ? unix : 0;
    }

    /// <summary>Serialises the cookies to the Netscape jar and rewrites it in one
    /// commit.</summary>
    public static void Save(IEnumerable<NetscapeCookie> cookies)
    {
        var text = new StringBuilder();
        text.Append("# Netscape HTTP Cookie File\n# Written by TikTok ShortDrama Downloader\n");
        foreach (var c in cookies)
        {
            // Cookies without a name or domain are skipped, because readers drop lines with an
            // empty name.
            if (string.IsNullOrEmpty(c.Name) || string.IsNullOrEmpty(c.Domain)) { continue; }
            if (HasBreak(c.Domain) || HasBreak(c.Path) || HasBreak(c.Name) || HasBreak(c.Value))
            { continue; }
            text.Append(c.HttpOnly ? "#HttpOnly_" : "").Append(c.Domain).Append('\t')
                .Append(c.Domain.StartsWith('.') ? "TRUE" : "FALSE").Append('\t')
                .Append(string.IsNullOrEmpty(c.Path) ? "/" : c.Path).Append('\t')
                .Append(c.Secure ? "TRUE" : "FALSE").Append('\t')
                .Append(c.Expiry).Append('\t').Append(c.Name).Append('\t').Append(c.Value).Append('\n');
        }
        // The text is built outside the lock, and only encryption and the file swap run under the
        // gate.
        lock (Gate) { WriteLocked(text.ToString()); }
    }

    /// <summary>A Netscape record is TAB-separated, newline-terminated and carries no
    /// escaping: a value holding any of them cannot round-trip, so such a cookie is
    /// dropped whole rather than written in a form that would come back different.</summary>
    private static bool HasBreak(string? s) => s != null && s.AsSpan().IndexOfAny('\t', '\r', '\n') >= 0;

    public static bool IsLoggedIn()
    {
        foreach (var (name, value) in Pairs(ReadText()))
        {
            // Any non-empty sessionid on any domain counts as signed in.
            if (name == "sessionid" && value.Length > 0) { return true; }
        }
        return false;
    }

    /// <summary>
    /// All pairs from every domain are joined, in file order, with duplicates kept.
    /// </summary>
    public static string GetCookieHeader() =>
        string.Join("; ", Pairs(ReadText()).Select(p => p.Item1 + "=" + p.Item2));

    /// <summary>
    /// Pairs for one host, in file order, path and expiry disregarded.
    /// </summary>
    internal static List<(string, string)> CookiesFor(string host)
    {
        var found = new List<(string, string)>();
        var target = host.TrimEnd('.').ToLowerInvariant();
        foreach (var raw in ReadText().Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            // The HttpOnly prefix, which is 10 characters long, is stripped before the comment
            // check. Otherwise those cookies would be skipped as comment lines.
            if (line.StartsWith("#HttpOnly_", StringComparison.Ordinal)) { line = line[10..]; }
            if (line.StartsWith('#') || line.Length == 0) { continue; }
            var f = line.Split('\t');
            // Lines with fewer than seven fields, or with an empty name, are ignored.
            if (f.Length < 7 || f[5].Length == 0) { continue; }
            var domain = f[0].TrimStart('.').ToLowerInvariant();
            // A cookie counts as domain-wide if the field starts with a dot or the flag column
            // says TRUE.
            var domainCookie = f[0].StartsWith('.') || f[1].Equals("TRUE", StringComparison.OrdinalIgnoreCase);
            // Prefixing the dot means a domain cookie for a.com matches x.a.com but not xa.com.
            if (target == domain || (domainCookie && target.EndsWith("." + domain, StringComparison.Ordinal)))
            { found.Add((f[5], f[6])); }
        }
        return found;
    }

    private static IEnumerable<(string, string)> Pairs(string text)
    {
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.StartsWith("#HttpOnly_", StringComparison.Ordinal)) { line = line[10..]; }
            if (line.StartsWith('#') || line.Length == 0) { continue; }
            var f = line.Split('\t');
            if (f.Length < 7 || f[5].Length <= 0) { continue; }
            yield return (f[5], f[6]);
        }
    }

    public static void Clear()
    {
        lock (Gate)
        {
            // Setting the length to -1 guarantees the cache cannot match any existing file.
            _text = null;
            _textLength = -1;
            DeleteQuietly(StorePath);
            WipeAndDelete(LegacyPath);
        }
        lock (Leases)
        {
            // The lease files are deleted, but their paths stay in the set until Dispose or a
            // sweep removes them.
            foreach (var path in Leases.ToList()) { DeleteQuietly(path); }
        }
    }

    // ---------------------------------------------------------------- tool handoff

    /// <summary>
    /// The current jar as a disposable file for one external tool run, already in
    /// the Netscape text those tools accept.
    /// </summary>
    public static ToolCookies? ForTool()
    {
        var text = ReadText();
        // An empty jar, or one that cannot be read, gives null rather than an empty file.
        if (text.Length == 0) { return null; }
        try
        {
            var dir = EnsureRunDir();
            var path = Path.Combine(dir, "ck-" + Guid.NewGuid().ToString("N") + ".txt");
            // No byte-order mark is written, so the first bytes of the file are the Netscape
            // header line itself.
            var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(text);
            try
            {
                // CreateNew fails instead of overwriting when the name already exists. The GUID
                // name makes that failure unlikely.
                using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                // The byte copy is zeroed whether or not the write succeeds, but the string it
                // came from stays in the cache.
                stream.Write(bytes);
            }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }

            // Tracked until disposed, so Clear and the per-download sweep can remove it.
            lock (Leases) { Leases.Add(path); }
            return new ToolCookies(path);
        }
        catch { return null; }
    }

    private static readonly HashSet<string> Leases = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Removes run files. With <paramref name="ownOnly"/>, only this process's own
    /// leases and instance directory — the per-download cleanup, which must never
    /// sweep a concurrent instance's still-live files.
    /// Otherwise the startup cleanup: every run directory whose owning process is no
    /// longer running, and any loose file in the run root.</summary>
    public static void SweepRunFiles(bool ownOnly = false)
    {
        if (ownOnly)
        {
            lock (Leases)
            {
                foreach (var path in Leases.ToList())
                { if (DeleteQuietly(path)) { Leases.Remove(path); } }
            }
            try { if (Directory.Exists(InstanceRunDir)) { Directory.Delete(InstanceRunDir, recursive: true); } }
            catch { }
            return;
        }
        try
        {
            if (!Directory.Exists(RunDir)) { return; }
            foreach (var dir in Directory.EnumerateDirectories(RunDir))
            {
                // NumberStyles.None rejects signs and whitespace. Any directory whose name is not
                // a plain number is removed. So is one carrying this process's own id, because at
                // startup it can only be left over from an earlier process that had the same id.
                if (!int.TryParse(Path.GetFileName(dir), System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var pid)
                    || pid == Environment.ProcessId
                    || !MediaTools.IsThisAppRunning(pid))
                {
                    try { Directory.Delete(dir, recursive: true); } catch { }
                }
            }
            // Loose files directly in the run root
            foreach (var f in Directory.EnumerateFiles(RunDir)) { try { File.Delete(f); } catch { } }
        }
        catch { }
    }

    /// <summary>
    /// Creates the run directory, if missing, with a protected ACL: the current
    /// user and LocalSystem only, no inheritance from the parent.
    /// Then ensures this process's own subdirectory and returns it.
    /// </summary>
    private static string EnsureRunDir()
    {
        var root = RunDir;
        // The ACL is applied only when the root is first created. An existing root keeps whatever
        // permissions it already has.
        if (!Directory.Exists(root))
        {
            var security = new System.Security.AccessControl.DirectorySecurity();
            // Protection on with preserve set to false discards every inherited rule, leaving only
            // the two added below.
            security.SetAccessRuleProtection(true, false);   // break inheritance
            var user = System.Security.Principal.WindowsIdentity.GetCurrent().User;
            if (user != null)
            {
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    user, System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit
                    | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow));
            }
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit
                | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
            // If creating the directory with the ACL fails, the fallback creates it with ordinary
            // inherited permissions.
            try { new DirectoryInfo(root).Create(security); }
            catch { Directory.CreateDirectory(root); }   // best effort
        }

        var dir = InstanceRunDir;
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A disposable cookie file (path only — no cookie content) for one run.</summary>
    public sealed class ToolCookies : IDisposable
    {
        private int _disposed;
        public string Path { get; }
        internal ToolCookies(string path) => Path = path;
        public void Dispose()
        {
            // Exchange makes Dispose run once even when two threads call it at the same time.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) { return; }
            // A file that is already gone also counts as deleted, so the lease is released at
            // once.
            if (DeleteQuietly(Path)) { lock (Leases) { Leases.Remove(Path); } return; }

            // A tool may still hold the file for a moment after exiting; delete it once
            // it is free rather than leaving plaintext session material behind.
            var path = Path;
            _ = Task.Run(async () =>
            {
                // The retry allows 20 tries at 500 ms, about ten seconds in all. The lease is
                // dropped afterwards even if the file still could not be deleted.
                for (var i = 0; i < 20 && !DeleteQuietly(path); i++) { await Task.Delay(500); }
                lock (Leases) { Leases.Remove(path); }
            });
        }
    }

    // ---------------------------------------------------------------- storage

    private static string ReadText()
    {
        lock (Gate)
        {
            try
            {
                // Migration runs only when no encrypted store exists. Once one is present, a
                // legacy file is left alone here.
                if (!File.Exists(StorePath) && File.Exists(LegacyPath)) { MigrateLegacyLocked(); }
                var info = new FileInfo(StorePath);
                if (!info.Exists) { _text = null; return ""; }
                if (_text != null && info.LastWriteTimeUtc == _textStamp && info.Length == _textLength)
                { return _text; }
                // The cached plaintext is reused only while the ciphertext file keeps the same
                // last-write time and length. A save from another process changes at least one of
                // them and forces a fresh decrypt here.
                var plain = ProtectedData.Unprotect(File.ReadAllBytes(info.FullName), Entropy, DataProtectionScope.CurrentUser);
                string text;
                try { text = Encoding.UTF8.GetString(plain); } finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain); }
                _text = text;
                _textStamp = info.LastWriteTimeUtc;
                _textLength = info.Length;
                return text;
            }
            catch { _text = null; return ""; }   // unreadable / foreign profile → just not logged in
        }
    }

    private static void WriteLocked(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        byte[] cipher;
        try { cipher = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
        var temp = StorePath + ".tmp";
        File.WriteAllBytes(temp, cipher);
        // Writing to a temp file and then moving it means a reader never sees half-written
        // ciphertext.
        File.Move(temp, StorePath, overwrite: true);
        // The cache is stamped from the file just moved in, so the next read matches it and skips
        // decryption.
        var info = new FileInfo(StorePath);
        _text = text;
        _textStamp = info.LastWriteTimeUtc;
        _textLength = info.Length;
    }

    private static void MigrateLegacyLocked()
    {
        try
        {
            var text = File.ReadAllText(LegacyPath);
            // An empty legacy file creates no store but is still deleted.
            if (text.Length > 0) { WriteLocked(text); }
            WipeAndDelete(LegacyPath);
        }
        catch { }
    }

    private static void WipeAndDelete(string path)
    {
        try
        {
            if (!File.Exists(path)) { return; }
            var len = new FileInfo(path).Length;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
            { stream.Write(new byte[len]); }
            File.Delete(path);
        }
        catch { DeleteQuietly(path); }
    }

    private static bool DeleteQuietly(string path)
    {
        // This returns true when the file is absent too. False means only that the delete threw.
        try { if (File.Exists(path)) { File.Delete(path); } return true; }
        catch { return false; }
    }
}
