/*
 * Immutable snapshot of licence state whose defaults describe a not-yet-checked state; free-use
 * figures are derived from the raw counts rather than stored.
 */
namespace DaltaNex.Presentation.Licensing;

public sealed record LicenceFacts
{
    public bool Checked { get; init; }
    public bool Licensed { get; init; }
    public string Reason { get; init; } = "checking";
    public string Plan { get; init; } = "";
    public DateTimeOffset? ExpiresAt { get; init; }
    public DateTimeOffset? PaidUntil { get; init; }
    public bool HasKey { get; init; }
    public string KeyMasked { get; init; } = "";
    public int FreeUsed { get; init; }
    public int FreeLimit { get; init; } = 2;
    public bool FreeKnown { get; init; }
    public bool Offline { get; init; }
    public DateTimeOffset? CooldownUntil { get; init; }
    public string PreviousPlan { get; init; } = "";

    public int FreeUsedToday => FreeKnown ? FreeUsed : 0;
    /// <summary>
    /// Clamped at zero: with FreeLimit 2 and a known FreeUsed of 3 this gives 0, while an unknown
    /// FreeUsed gives the full 2.
    /// </summary>
    public int FreeLeft => Math.Max(0, FreeLimit - FreeUsedToday);
    public bool FreeCountUnknown => Offline && !FreeKnown;

    public static LicenceFacts Checking { get; } = new();
}
