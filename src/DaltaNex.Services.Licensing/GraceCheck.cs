using System;

namespace DaltaNex.Services.Licensing;

/// <summary>
/// Verdict of the shared 72h offline sieve, passed independent of token age from either entry
/// path. When <c>Ok</c>, Plan/Expires/PaidUntil are this token's
/// claims; a slid expiry keeps its ACT token's Plan. HasKey/HasFullChain outrank MissingToken.
/// </summary>
public sealed record GraceCheck(
    bool Ok,
    string Reason,
    string? Plan = null,
    DateTime? Expires = null,
    DateTime? PaidUntil = null);
