using System;

namespace DaltaNex.Presentation.Licensing;

/// <summary>
/// How an activation attempt ended.
/// </summary>
public sealed record LicenceResult(bool Ok, string Reason, DateTimeOffset? CooldownUntil = null);

/// <summary>One purchasable plan as the Account screen shows it.</summary>
public sealed record PlanOffer(string Id, string Title, string Price, string Period, string Blurb, string? Badge = null);

/// <summary>The outcome of asking the server to open a checkout.</summary>
public sealed record CheckoutStart(string? SessionId, string? Url, string Reason)
{
    /// <summary>True only when a checkout session id came back.</summary>
    public bool Opened => !string.IsNullOrEmpty(SessionId);
}
