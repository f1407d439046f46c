using System.Text.Json.Serialization;

namespace DaltaNex.Services.Licensing;

/// <summary>
/// A server-signed token that lets the plan keep working offline for a limited time.
/// Stored HMAC-sealed and DPAPI-protected by <see cref="LicenseStore"/>.
/// </summary>
public sealed class GraceToken
{
    /// <summary>
    /// The short JSON names are the wire format; renaming them breaks reading tokens that are
    /// already stored.
    /// </summary>
    [JsonPropertyName("v")] public int Ver { get; set; }
    [JsonPropertyName("ts")] public long Ts { get; set; }
    [JsonPropertyName("sig")] public string Sig { get; set; } = "";
    [JsonPropertyName("kid")] public string Kid { get; set; } = "";
    [JsonPropertyName("nonce")] public string Nonce { get; set; } = "";
    [JsonPropertyName("fn")] public string Fn { get; set; } = "";
    [JsonPropertyName("req")] public string ReqSha { get; set; } = "";
    [JsonPropertyName("body")] public string BodyB64 { get; set; } = "";
}

/// <summary>What reading the stored grace token yields.</summary>
public sealed record GraceState(GraceToken? Token, long ClockHigh, bool Damaged);
