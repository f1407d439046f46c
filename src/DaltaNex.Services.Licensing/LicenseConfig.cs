using System;
using System.Collections.Generic;

namespace DaltaNex.Services.Licensing;

/// <summary>
/// Hard-wired production endpoints + product identity. Same reasoning as the webtoon app:
/// it's a single-user tool, the buyer is billed against my own processors, so the app can
/// only ever talk to my server. No base-URL setting in the UI — a `license.json` override
/// cannot redirect activation, refresh, payouts, or the update manifest.
/// </summary>
public static class LicenseConfig
{
    /// <summary>
    /// Product identifier for this app. Keep it distinct so licence and server data stay separate
    /// from other products on the same server.
    /// </summary>
    public const string Product = "tiktok";
    public const string ProductName = "TikTok ShortDrama Downloader";
    /// <summary>
    /// Prefix for licence keys issued to this product.
    /// </summary>
    public const string KeyPrefix = "TSD";
    public const string WebsiteUrl = "https://app.vendor.example";
    public const string SupportEmail = "support@vendor.example";
    public const string SupportTelegram = "https://t.me/example_support";

    /// <summary>
    /// Endpoints are constants with no setting or file override, so activation, refresh, payments
    /// and updates can only go to these hosts.
    /// </summary>
    private const string ProdApi = "https://api.vendor.example";
    private const string ProdPay = "https://pay.vendor.example";
    public static string ApiBase => ProdApi;
    public static string PayBase => ProdPay;

    /// <summary>
    /// Canonical signing public keys, keyed by kid. The baked value is unchanged, but verification
    /// now resolves the key by the token's `v` version prefix (absent `v` → "v1"), exactly like the
    /// webtoon app, tiktok stays self-consistent: adding `v2` later means issuing "v2" tokens and
    /// baking the new key under "v2", no new mechanism.
    /// </summary>
    public static IReadOnlyDictionary<string, string> SignKeys => ProdSignKeys;

    /// <summary>Plain http:// is never allowed.</summary>
    public static bool AllowLocalHttp => false;

    /// <summary>Host allowlist for the browser pay-link check.</summary>
    public static bool IsAllowedBrowserHost(string host) =>
        host.Equals("checkout.stripe.com", StringComparison.OrdinalIgnoreCase)
        || host.Equals("billing.stripe.com", StringComparison.OrdinalIgnoreCase)
        || host.Equals("vendor.example", StringComparison.OrdinalIgnoreCase)
        || host.EndsWith(".vendor.example", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Looked up by the token's version tag. A token without one resolves under "v1". A new key
    /// version needs its own entry here, and existing entries must stay so older tokens still
    /// verify.
    /// </summary>
    private static readonly Dictionary<string, string> ProdSignKeys = new()
    {
        ["v1"] = "SvScd6KZomB5ZamtwOARj+Q/Bf3nmgQu7NAWS/nzlns=",
    };
    /// <summary>
    /// Short timeout so a slow or unreachable server falls back to the offline path quickly instead
    /// of blocking the UI.
    /// </summary>
    public static readonly TimeSpan HttpTimeout = TimeSpan.FromSeconds(8);
    /// <summary>Refresh cadence dropped 15 min → 5 min. Every /status call slid the server's
    /// 72h offline anchor forward, so a human's ~8-refreshes-per-session kept reseeding the grace
    /// bank indefinitely, an effectively permanent license off one activation. That loop is broken
    /// separately (perpetuity now latches on activation); the shorter period halves the activation
    /// rate of honest use and makes a revocation land within 5 minutes instead of 15. The 72h offline
    /// grace (<see cref="OfflineGrace"/>) still covers flaky networks.</summary>
    public static readonly TimeSpan RefreshEvery = TimeSpan.FromMinutes(5);
    /// <summary>
    /// How long a previously verified licence keeps working without a fresh server answer.
    /// </summary>
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromHours(72);
    /// <summary>
    /// Tolerance for differences between the local clock and the server clock when comparing token
    /// times.
    /// </summary>
    public static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(10);
    /// <summary>
    /// v2 renewal buffer in front of the offline sieve for keys now carrying paidUntil, web's
    /// serve-through-renewal rule. A credit-pack buyer pays once and the buffer bridges any
    /// backdated webhook / grant-before-payment of the first renewal without dropping a working
    /// nav. Unpaid drama still falls through the sieve after ~3 days; packs keep awarding on the
    /// same JWT no matter how long the tag overstays.
    /// </summary>
    public static readonly TimeSpan RenewalBuffer = TimeSpan.FromHours(72);
    /// <summary>
    /// Usage counts are cached briefly because they change with every download.
    /// </summary>
    public static readonly TimeSpan UsageTtl = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Plan listings change rarely, so they are cached longer than usage counts.
    /// </summary>
    public static readonly TimeSpan PlansTtl = TimeSpan.FromMinutes(10);
}
