using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace DaltaNex.Services.Licensing;

/// <summary>The verified RPC body plus the proof that can be persisted and
/// checked again later.</summary>
public sealed record RpcReply(JsonElement Body, GraceToken Proof);

/// <summary>
/// A network, transport or verification failure of a licensing call. The
/// reason code is carried in <see cref="Reason"/>.
/// </summary>
public sealed class LicenseNetworkException : Exception
{
    public LicenseNetworkException(string reason) : base(reason) { Reason = reason; }
    public string Reason { get; }
}

/// <summary>A signed 4xx answer from the backend, with its reason code.</summary>
public sealed class LicenseServerException : Exception
{
    public LicenseServerException(string reason) : base(reason) { Reason = reason; }
    public string Reason { get; }
}

/// <summary>
/// Signed RPC calls. Each response carries an Ed25519 signature over a
/// canonical message, and it is checked against the embedded keys before
/// the body is used.
/// </summary>
public static class SignedRpc
{
    /// <summary>Canonical message version that the response must declare in
    /// <c>X-SD-Sig-Ver</c>.</summary>
    public const string SigVersion = "2";

    private const string Magic = "SDSIG2";
    private static readonly HttpClient Http;

    /// <summary>
    /// Sends a function call and verifies the signed response BEFORE the body
    /// is treated as JSON. Throws on network / verification / server failure.
    /// </summary>
    /// <returns>Live call result plus replayable proof.</returns>
    public static async Task<RpcReply> CallAsync(
        string fn, Dictionary<string, object?> args, CancellationToken ct = default)
    {
        // The function name goes into the URL and the signed message, and
        // device and product go into the signed message. Only safe shapes
        // are accepted.
        if (!IsRpcName(fn)) throw new ArgumentException("bad rpc name", nameof(fn));
        // A missing or non-string device or product is signed as an empty string.
        var device = args.TryGetValue("p_device", out var d) ? d as string ?? "" : "";
        var product = args.TryGetValue("p_product", out var p) ? p as string ?? "" : "";
        // These values are joined with LF into the signed message, so a line break could shift
        // fields; 200 chars is the length cap.
        if (!IsLineSafe(device) || !IsLineSafe(product))
            throw new LicenseNetworkException("bad_request");

        // IsRpcName has already limited fn to letters, digits and underscore, so it cannot add
        // path segments or a query.
        var url = new Uri(LicenseConfig.ApiBase + "/rest/v1/rpc/" + fn);
        if (!IsAllowedEndpoint(url)) throw new LicenseNetworkException("insecure_endpoint");

        // A fresh 16-byte nonce per call goes into the signed message, so a recorded reply to
        // another request fails verification.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

        // Raw bytes end to end: UTF-8 text decode + re-encode would not be
        // the exact bytes the signer hashed.
        var reqBytes = JsonSerializer.SerializeToUtf8Bytes(args);
        // The request hash is over the exact bytes sent, and the backend signs that same hash.
        var reqSha = Sha256Hex(reqBytes);
        var content = new ByteArrayContent(reqBytes);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
        req.Headers.TryAddWithoutValidation("X-SD-Nonce", nonce);

        byte[] raw;
        HttpResponseMessage resp;
        try
        {
            // The whole body is buffered so it can be hashed and kept as proof.
            resp = await Http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct);
            raw = await resp.Content.ReadAsByteArrayAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            // Transport errors, timeouts included, all map to one reason; only caller cancellation
            // passes through.
            throw new LicenseNetworkException("network");
        }

        using (resp)
        {
            var code = (int)resp.StatusCode;
            // The shared client does not follow redirects, so any 3xx is seen here.
            if (code is >= 300 and < 400)
                // A redirect is not an authenticated API result; never follow
                // it just to read its body.
                throw new LicenseNetworkException("unexpected_redirect");
            // 5xx replies are rejected before signature checks, so they never move the clock.
            if (code >= 500) throw new LicenseNetworkException("server_unavailable");

            var ts = Header(resp, "X-SD-Ts");
            var sigHdr = Header(resp, "X-SD-Sig");
            // A missing key id defaults to "v1"; Verify tries all embedded keys anyway.
            var kid = Header(resp, "X-SD-Kid") ?? "v1";
            // The timestamp must be canonical (digits only, no leading zeros,
            // at most 12 chars) and the signature must verify before the
            // timestamp is used.
            if (Header(resp, "X-SD-Sig-Ver") != SigVersion
                || ts is null || sigHdr is null
                || !TryParseTs(ts, out var tsVal)
                || !Verify(kid, Message(ts, nonce, device, product, fn,
                    reqSha, Sha256Hex(raw)), sigHdr))
                throw new LicenseNetworkException("bad_signature");

            // A signed refusal still carries a valid timestamp.
            TrustedClock.Observe(tsVal);

            // The body is parsed only after the signature matched its hash.
            JsonElement payload;
            try
            {
                using var probe = JsonDocument.Parse(raw);
                // Clone detaches the element from the document, which is disposed at the end of
                // the using.
                payload = probe.RootElement.Clone();
            }
            catch
            {
                throw new LicenseNetworkException("bad_reply");
            }

            // A signed 4xx is a real refusal and becomes LicenseServerException, unlike transport
            // failures.
            if (code >= 400)
            {
                // The "message" field is optional; without it the reason is
                // "error". Any message starting with "rate_limited" becomes
                // "rate_limited".
                var reason = payload.ValueKind == JsonValueKind.Object
                    && payload.TryGetProperty("message", out var msg)
                    && msg.ValueKind == JsonValueKind.String
                        ? msg.GetString() ?? "error"
                        : "error";
                // For example "rate_limited: retry in 30s" is reported as just "rate_limited".
                throw new LicenseServerException(
                    reason.StartsWith("rate_limited", StringComparison.Ordinal)
                        ? "rate_limited"
                        : reason);
            }

            // The proof keeps every field that Message needs except device and product, which
            // VerifyProof takes from the caller.
            var proof = new GraceToken
            {
                Ver = 2, Ts = tsVal, Sig = sigHdr, Kid = kid,
                Nonce = nonce, Fn = fn, ReqSha = reqSha,
                BodyB64 = Convert.ToBase64String(raw),
            };
            return new RpcReply(payload, proof);
        }
    }

    /// <summary>
    /// Proof re-check helper for callers persisting the replayable response
    /// proof with their payload.
    /// </summary>
    public static bool VerifyProof(GraceToken g, string device, string product)
    {
        try
        {
            // The same shape rules as a live call are applied, so a stored proof cannot put line
            // breaks into the message.
            if (g.Ver != 2 || !IsRpcName(g.Fn) || !IsHex64(g.ReqSha)
                || !IsLineSafe(g.Nonce) || !IsLineSafe(device) || !IsLineSafe(product))
                return false;
            var body = Convert.FromBase64String(g.BodyB64);
            // Ts is turned back into text with the invariant culture; canonical form makes this
            // match the signed string, e.g. 1700000000 is "1700000000".
            return Verify(g.Kid, Message(g.Ts.ToString(CultureInfo.InvariantCulture),
                g.Nonce, device, product, g.Fn, g.ReqSha, Sha256Hex(body)), g.Sig);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Canonical message: the magic and the seven fields joined by
    /// LF, UTF-8, no trailing newline.</summary>
    internal static byte[] Message(
        string ts, string nonce, string device, string product, string fn,
        string reqSha, string bodySha)
    {
        // Fields are joined in a fixed order and must match the signer exactly; any change in
        // order or separator breaks every signature.
        return Encoding.UTF8.GetBytes(string.Join("\n",
            Magic, ts, nonce, device, product, fn, reqSha, bodySha));
    }

    public static string Sha256Hex(byte[] data)
        => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>
    /// Tries the key named by <paramref name="kid"/> first and then every
    /// other embedded key. The signature must be exactly 64 bytes. Never
    /// throws.
    /// </summary>
    private static bool Verify(string kid, byte[] msg, string sigB64Url)
    {
        byte[] sig;
        // Malformed base64url just fails verification.
        try { sig = FromB64Url(sigB64Url); } catch { return false; }
        // Ed25519 signatures are always 64 bytes.
        if (sig.Length != 64) return false;

        var keys = LicenseConfig.SignKeys;
        // The named key is tried first, but a signature from any embedded key is accepted.
        IEnumerable<string> order = keys.ContainsKey(kid)
            ? new[] { kid }.Concat(keys.Keys.Where(k => k != kid))
            : keys.Keys;
        foreach (var k in order)
        {
            try
            {
                var raw = Convert.FromBase64String(keys[k]);
                // Ed25519 public keys are 32 bytes; entries of another size are skipped.
                if (raw.Length != 32) continue;
                var verifier = new Ed25519Signer();
                verifier.Init(false, new Ed25519PublicKeyParameters(raw, 0));
                verifier.BlockUpdate(msg, 0, msg.Length);
                if (verifier.VerifySignature(sig)) return true;
            }
            catch
            {
                // key/verify failure -> try next key; never throw out of verify
            }
        }
        return false;
    }

    /// <summary>
    /// Canonical timestamp: 1 to 12 ASCII digits, no leading zero unless the
    /// value is a single digit. Never throws.
    /// </summary>
    private static bool TryParseTs(string ts, out long value)
    {
        value = 0;
        var n = ts.Length;
        // Twelve digits is at most 999999999999, well inside long, and refusing leading zeros
        // keeps one text form per value.
        if (n > 12 || n == 0
            || !ts.All(char.IsAsciiDigit)
            || (n > 1 && ts[0] == '0'))
            return false;
        // NumberStyles.None refuses signs, spaces and separators, so only the digits checked above
        // are parsed.
        return long.TryParse(ts, NumberStyles.None,
            CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// RPC name: 1 to 64 chars, each an ASCII letter, digit or underscore.
    /// </summary>
    private static bool IsRpcName(string fn)
        => !string.IsNullOrEmpty(fn) && fn.Length <= 64
           && fn.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');

    private static bool IsHex64(string s)
        => s != null && s.Length == 64 && s.All(char.IsAsciiHexDigitLower);

    /// <summary>
    /// A null string fails here, which callers treat as a rejected value.
    /// </summary>
    private static bool IsLineSafe(string s)
        => s != null && s.Length <= 200 && s.IndexOfAny(new[] { '\r', '\n' }) < 0;

    /// <summary>
    /// Only https endpoints are allowed.
    /// </summary>
    private static bool IsAllowedEndpoint(Uri u) => u.Scheme == Uri.UriSchemeHttps;

    private static string? Header(HttpResponseMessage r, string name)
    {
        return r.Headers.TryGetValues(name, out var v) ? v.FirstOrDefault() : null;
    }

    private static byte[] FromB64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Base64url drops padding; length mod 4 of 2 needs "==" and 3 needs "=", while 1 is left
        // and throws.
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }

    static SignedRpc()
    {
        // The licensing client also refuses redirects, which is what lets 3xx replies be rejected
        // above.
        Http = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.All,
            // Recycle pooled connections so DNS changes are picked up.
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        })
        {
            Timeout = LicenseConfig.HttpTimeout,
        };
    }
}

/// <summary>
/// UTC time learned from signed responses and advanced with a monotonic
/// timer, so that edits to the system clock have no effect on it.
/// </summary>
public static class TrustedClock
{
    private static readonly object Gate = new();
    private static long _unix;
    private static long _tick;
    private static bool _known;

    /// <summary>Raised once, outside the lock, the first time a verified UTC
    /// second is learned. Handler exceptions are swallowed.</summary>
    public static event Action? FirstKnown;

    /// <summary>Monotonic-anchored UTC now in Unix seconds, or null before
    /// the first signed timestamp.</summary>
    public static long? Now
    {
        get
        {
            // Reading under the lock keeps _unix and _tick as one pair.
            lock (Gate)
                return _known ? At(System.Diagnostics.Stopwatch.GetTimestamp()) : null;
        }
    }

    /// <summary>
    /// Integer division drops partial seconds; for example, 2.5 seconds of ticks add 2.
    /// </summary>
    private static long At(long tick)
        => _unix + (tick - _tick) / System.Diagnostics.Stopwatch.Frequency;

    /// <summary>
    /// Records a verified timestamp. The clock only moves forward.
    /// </summary>
    internal static void Observe(long unix)
    {
        // Zero or negative values are ignored, so the clock never starts from the Unix epoch.
        if (unix <= 0) return;
        bool learnedNow;
        lock (Gate)
        {
            var tick = System.Diagnostics.Stopwatch.GetTimestamp();
            // A timestamp no later than the current estimate is ignored, so an older signed reply
            // cannot move the clock back.
            if (_known && At(tick) >= unix) return;
            learnedNow = !_known;
            _unix = unix;
            _tick = tick;
            _known = true;
        }
        if (learnedNow)
        {
            // The event is raised after the lock is released, so a handler that reads Now does not
            // deadlock.
            try { FirstKnown?.Invoke(); } catch { }
        }
    }

    /// <summary>
    /// Observes the Date header of an https response from a recognized TikTok
    /// URL and adds the Age header when it lies between zero and 365 days.
    /// Never throws.
    /// </summary>
    internal static void ObserveTikTok(Uri? request, HttpResponseMessage resp)
    {
        try
        {
            // Only https responses from a recognized TikTok URL are used, since their Date comes
            // over TLS.
            if (request?.Scheme != Uri.UriSchemeHttps || TikTokUrls.Check(request) is null) return;
            if (resp.Headers.Date is not { } date) return;
            // A cached response's Date is older by Age; values outside 0 to 365 days are ignored
            // instead of trusted.
            var age = resp.Headers.Age is { } a && a > TimeSpan.Zero && a < TimeSpan.FromDays(365)
                ? (long)a.TotalSeconds
                : 0L;
            Observe(date.ToUnixTimeSeconds() + age);
        }
        catch { }
    }
}
