using System;

namespace DaltaNex.Services.Licensing;

/// <summary>The app's single licence state.</summary>
/// <param name="Plan">Subscription tier only (Basic/Popular/Power/Pro/Unlimited): always null for packs.
/// Pack credits are folded into <see cref="FreeUsedToday"/>/<see cref="FreeRemaining"/>, the real
/// server balance <c>freeLimit + creditCount</c>, so one counter covers gate, ledger, telemetry and nav.
/// The pack name still rides in <see cref="PlanName"/> for display only (home incomplete nav).</param>
/// <param name="FreeUsed">Free drama downloaded on <paramref name="FreeCheckedAt"/>'s UTC day.</param>
/// <param name="FreeLimit">Daily free allowance: use <see cref="FreeRemaining"/> as "left".</param>
/// <param name="CooldownUntil">Server walk-in-refund cooldown. Licensing still reports the truth
/// and only this surfaces the notice; the drama-count gate alone permits a free fetch now.</param>
/// <param name="Offline">The last evaluation was grace / reset-recheck rather than a fresh answer.</param>
public sealed record LicenseStatus
{
    public bool Licensed { get; init; }
    /// <summary>
    /// Starts as "checking" so the UI shows a pending state, not free or licensed, until the first
    /// evaluation finishes.
    /// </summary>
    public string Reason { get; init; } = "checking";
    public string? Plan { get; init; }
    public DateTime? ExpiresAt { get; init; }
    /// <summary>v2: the paid-bill coverage instant (UTC Nominal Kind). Null on every v1 token.</summary>
    public DateTime? PaidUntil { get; init; }
    public bool HasKey { get; init; }
    public string KeyMasked { get; init; } = "";
    public int FreeUsed { get; init; }
    /// <summary>
    /// Fallback daily allowance until the server reports the real limit.
    /// </summary>
    public int FreeLimit { get; init; } = 2;
    public DateTime? FreeCheckedAt { get; init; }
    public DateTime? CooldownUntil { get; init; }
    public bool Offline { get; init; }
    public bool Checked { get; init; }
    public DateTime CheckedAt { get; init; }
    /// <summary>v2 predecessor marker, web's one-shot upgrade link, slid-expiry arm only.</summary>
    public string? PrevSubPlan { get; init; }

    /// <summary>
    /// True only when the count was read on today's UTC date. A null timestamp gives false. A
    /// reading taken at 23:50 UTC yesterday is treated as unknown after midnight.
    /// </summary>
    public bool FreeKnown => FreeCheckedAt?.Date == DateTime.UtcNow.Date;
    /// <summary>Offline with no reading on today's UTC day: the count isn't one the app may show as truth.</summary>
    public bool FreeCountUnknown => Offline && !FreeKnown;
    /// <summary>
    /// A count from an earlier day is treated as 0, so the daily allowance resets without a server
    /// call.
    /// </summary>
    public int FreeUsedToday => FreeKnown ? FreeUsed : 0;
    /// <summary>
    /// Clamped at zero so an over-limit count cannot show a negative number. For example, limit 2
    /// with 3 used gives 0, not -1.
    /// </summary>
    public int FreeRemaining => Math.Max(0, FreeLimit - FreeUsedToday);

    /// <summary>
    /// Falls back to "Licensed" or "Free" when the plan text helper has no display name, which
    /// covers packs whose Plan is null.
    /// </summary>
    public string PlanName => LicenseText.PlanName(Plan) ?? (Licensed ? "Licensed" : "Free");
}

/// <summary>
/// `Reason` names follow the canonical vocabulary (the same
/// eleven the webtoon app emits).
/// </summary>
public sealed record LicenseActionResult(bool Ok, string? Reason, DateTime? CooldownUntil = null);
