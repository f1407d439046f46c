using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaltaNex.Services.Licensing;

/// <summary>
/// Reads/writes <see cref="LicenseState"/> as a small JSON file under the app data dir.
/// DPAPI per-user protects the secrets in it. Writes are atomic (temp + move) under a process lock.
/// </summary>
public static class LicenseStore
{
    /// <summary>
    /// Serialises Load and Save within this process only; other processes writing the same file are
    /// not locked out.
    /// </summary>
    private static readonly object Gate = new();

    // App-specific entropy so another product's DPAPI blob can't be replayed here.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TikTokShortDramaDownloader/licence/v1");

    // The grace token has its own entropy.
    private static readonly byte[] GraceEntropy = Encoding.UTF8.GetBytes("TikTokShortDramaDownloader/grace/v2");

    /// <summary>
    /// The file sits beside the cookie data, so both share one data folder.
    /// </summary>
    private static string PathFile => Path.Combine(CookieStore.DataDir, "license.json");

    /// <summary>Never returns null. A missing/corrupt file reads as a fresh state.</summary>
    public static LicenseState Load()
    {
        lock (Gate)
        {
            try
            {
                if (File.Exists(PathFile))
                {
                    var json = File.ReadAllText(PathFile);
                    // A file holding the JSON literal null deserialises to null, which also
                    // becomes a fresh state.
                    return JsonSerializer.Deserialize<LicenseState>(json) ?? new LicenseState();
                }
            }
            catch { /* fall through to empty */ }
            // Any read or parse failure returns an empty state, so callers see "no key" rather
            // than an exception.
            return new LicenseState();
        }
    }

    /// <summary>Persists atomically. Best-effort.</summary>
    public static void Save(LicenseState s)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(CookieStore.DataDir);
                // Writing to a temp file and then moving it over the real one means a crash
                // mid-write leaves the old file whole.
                var tmp = PathFile + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(s));
                File.Move(tmp, PathFile, overwrite: true);
            }
            catch { /* best-effort */ }
        }
    }

    // ---- DPAPI helpers ----

    public static string? Protect(string? plain)
    {
        // Null and empty both store as null, so an empty key is never written as a blob.
        if (string.IsNullOrEmpty(plain)) return null;
        try
        {
            // Bound to the current Windows user; another user account or machine can't unprotect
            // the result.
            var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain!), Entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(cipher);
        }
        catch { return null; }
    }

    public static string? Unprotect(string? blob)
    {
        if (string.IsNullOrEmpty(blob)) return null;
        try
        {
            var plain = ProtectedData.Unprotect(Convert.FromBase64String(blob!), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch { return null; }   // tampered/corrupt/foreign-profile → treat as no key (fail closed)
    }

    /// <summary>Decrypts the grace token (if any), verifies its HMAC seal with the device secret,
    /// and returns it with the stored clock high-water mark. Corruption or a failed seal reads as
    /// "no grace" with <see cref="GraceState.Damaged"/> set.</summary>
    public static GraceState ReadGrace(LicenseState st, string? secret)
    {
        // No stored token is not damage, so Damaged stays false.
        if (string.IsNullOrEmpty(st.GraceProtected)) return new GraceState(null, 0, false);
        // A stored grace without a secret can't have been written by WriteGrace.
        if (string.IsNullOrEmpty(secret)) return new GraceState(null, 0, Damaged: true);
        try
        {
            using var env = JsonDocument.Parse(
                ProtectedData.Unprotect(Convert.FromBase64String(st.GraceProtected!), GraceEntropy,
                    DataProtectionScope.CurrentUser));
            var root = env.RootElement;
            var sealedJson = root.GetProperty("s").GetString();
            var macB64 = root.GetProperty("m").GetString();
            if (sealedJson is null || macB64 is null)
                return new GraceState(null, 0, Damaged: true);
            // A constant-time compare of the HMAC over the exact stored inner JSON; the inner text
            // is only parsed after the seal checks out.
            if (!CryptographicOperations.FixedTimeEquals(GraceMac(secret!, sealedJson), Convert.FromBase64String(macB64)))
                return new GraceState(null, 0, Damaged: true);
            var inner = JsonSerializer.Deserialize<GraceInner>(sealedJson);
            // The clock high-water mark is sealed together with the token, so neither can be
            // edited alone.
            return inner?.Token is null ? new GraceState(null, 0, Damaged: true) : new GraceState(inner.Token, inner.ClockHigh, false);
        }
        catch { return new GraceState(null, 0, Damaged: true); }
    }

    /// <summary>
    /// The HMAC key is SHA-256 of a fixed label plus the device secret, so the same secret yields a
    /// different key here than in any other use.
    /// </summary>
    private static byte[] GraceMac(string secret, string sealedJson)
        => HMACSHA256.HashData(SHA256.HashData(Encoding.UTF8.GetBytes("tsd-grace-v2\n" + secret)),
            Encoding.UTF8.GetBytes(sealedJson));

    public static void WriteGrace(LicenseState st, GraceToken? token, long clockHigh, string? secret)
    {
        // A null token or missing secret clears the stored grace rather than writing an unsealed
        // one.
        if (token is null || string.IsNullOrEmpty(secret)) { st.GraceProtected = null; return; }
        try
        {
            var sealedJson = JsonSerializer.Serialize(new GraceInner { Token = token, ClockHigh = clockHigh });
            var envelope = JsonSerializer.SerializeToUtf8Bytes(
                new Dictionary<string, string> { ["s"] = sealedJson,
                    ["m"] = Convert.ToBase64String(GraceMac(secret!, sealedJson)) });
            var cipher = ProtectedData.Protect(envelope, GraceEntropy, DataProtectionScope.CurrentUser);
            st.GraceProtected = Convert.ToBase64String(cipher);
        }
        catch { st.GraceProtected = null; }
    }

    private sealed class GraceInner
    {
        [JsonPropertyName("g")] public GraceToken? Token { get; set; }
        [JsonPropertyName("hw")] public long ClockHigh { get; set; }
    }
}
