using DaltaNex.Presentation.Account;
using DaltaNex.Presentation.Licensing;
using DaltaNex.Presentation.Player;

namespace DaltaNex.FakeServices;

/// <summary>
/// Browsable paper copy of the licence service. It makes no network call and reads and writes
/// no file. The key it activates is held in memory only.
///
/// <para>The sample activates on <em>shape</em> alone: the key must have <see cref="SampleKey"/>'s
/// length and start with "TSD-".</para>
///
/// <para>It does not consume a free download. There is no device, and the player's own gate reads
/// <see cref="ILicence.Facts"/>, not this.</para>
/// </summary>
public sealed class FakeLicence : ILicence
{
    /// <summary>
    /// A shape-valid sample key. A finished sample checkout activates with it.
    /// </summary>
    public const string SampleKey = "TSD-4KQ7M-PZ2RX-9WLT3-H6DNA-E7MQC";

    private readonly TimeProvider _time;
    private string? _key;

    public FakeLicence(TimeProvider? time = null, LicenceFacts? facts = null)
    {
        _time = time ?? TimeProvider.System;
        // The default matches the tour's free state: one of two free downloads used, with the
        // count known.
        Facts = facts ?? new LicenceFacts { Checked = true, Reason = "free", FreeUsed = 1, FreeLimit = 2, FreeKnown = true };
    }

    public event EventHandler? Changed;

    public LicenceFacts Facts { get; private set; }

    /// <summary>
    /// A fixed machine name for the licence card's "This PC" footnote, so the sample never shows the
    /// name of the machine the showcase happens to run on.
    /// </summary>
    public string PcName => "DESKTOP-7Q2K";
    public string? CurrentKey => _key;

    public string SupportInfo => "DaltaNex sample · DESKTOP-7Q2K";

    /// <summary>A sample preset to one of the tour's named states. An unknown name gives the free state.</summary>
    public static FakeLicence ForTour(string? state, TimeProvider? time = null)
    {
        // Noon UTC keeps the calendar date the same in any zone within twelve hours of UTC.
        DateTimeOffset Day(int year, int month, int day) => new(year, month, day, 12, 0, 0, TimeSpan.Zero);
        LicenceFacts free = new() { Checked = true, Reason = "free", FreeUsed = 1, FreeLimit = 2, FreeKnown = true };
        // Paid states are built on the free facts, so the free counters stay at one of two. The
        // masked ending "XM4A" matches the last four characters of the key stored at line 81.
        LicenceFacts Paid(string plan, DateTimeOffset? paidUntil, DateTimeOffset? expires) =>
            free with
            {
                Licensed = true, Reason = "active", Plan = plan, PaidUntil = paidUntil, ExpiresAt = expires,
                HasKey = true, KeyMasked = "TSD-•••••-•••••-XM4A",
            };
        // Matching ignores case and surrounding spaces. A null, blank or unknown name falls
        // through to the free state.
        var (facts, hasKey) = (state ?? "").Trim().ToLowerInvariant() switch
        {
            "checking" => (LicenceFacts.Checking, false),
            "usedup" => (free with { FreeUsed = 2 }, false),
            "offline" => (free with { Reason = "offline", Offline = true, FreeKnown = false }, false),
            "monthly" => (Paid("month", Day(2026, 12, 6), Day(2026, 12, 9)), true),
            "yearly" => (Paid("year", Day(2027, 9, 6), Day(2027, 9, 9)), true),
            "lifetime" => (Paid("life", null, null), true),
            "canceling" => (Paid("month", Day(2026, 12, 6), Day(2026, 12, 6)), true),
            "pastdue" => (Paid("year", Day(2026, 11, 6), Day(2026, 11, 9)), true),
            "offlinepaid" => (Paid("year", Day(2027, 9, 6), Day(2027, 9, 9)) with { Reason = "offline_grace", Offline = true }, true),
            "ended" => (free with { Reason = "expired", Plan = "year", ExpiresAt = Day(2026, 11, 5), HasKey = true, FreeUsed = 0 }, false),
            "endednoplan" => (free with { Reason = "expired", HasKey = true, FreeUsed = 0 }, false),
            "moved" => (free with { Reason = "device_moved", HasKey = true }, false),
            "clock" => (free with { Reason = "offline_clock", HasKey = true, Offline = true }, false),
            "update" => (free with { Reason = "update_required", HasKey = true }, false),
            "previous" => (Paid("year", Day(2027, 9, 6), Day(2027, 9, 9)) with { PreviousPlan = "month" }, true),
            _ => (free, false),
        };
        FakeLicence fake = new(time, facts);
        // Only the paid states store a key. "ended", "moved", "clock" and "update" report HasKey
        // with no CurrentKey.
        if (hasKey) fake._key = "TSD-4KQ7M-PZ2RX-9WLT3-H6DNA-EXM4A";
        return fake;
    }

    /// <summary>
    /// What <see cref="ManageSubscriptionAsync"/> answers in the sample. The default is "emailed".
    /// </summary>
    public string BillingReply { get; set; } = "emailed";

    /// <summary>
    /// RefreshAsync only counts calls. The facts never change on a refresh.
    /// </summary>
    public int Refreshes { get; private set; }

    public bool PreviousHidden { get; private set; }

    /// <summary>Painted by the showcase's tour handler. The real app never calls it.</summary>
    public void Set(LicenceFacts facts, string? key = null) { Facts = facts; _key = key; Changed?.Invoke(this, EventArgs.Empty); }

    public Task RefreshAsync() { Refreshes++; return Task.CompletedTask; }

    public Task<LicenceResult> ActivateAsync(string key)
    {
        // A null key is treated as empty. Upper-casing lets a lower-case entry pass the "TSD-"
        // prefix test.
        string normalized = (key ?? "").Trim().ToUpperInvariant();
        if (normalized.Length == 0) return Task.FromResult(new LicenceResult(false, "empty"));
        // The length is compared after trimming, so surrounding spaces do not count against it.
        if (normalized.Length != SampleKey.Length || !normalized.StartsWith("TSD-", StringComparison.Ordinal))
            return Task.FromResult(new LicenceResult(false, "not_found"));

        // A sample activation is always a year plan.
        DateTimeOffset now = _time.GetUtcNow();
        // ExpiresAt runs 72 hours past PaidUntil. For example, activating at noon on 1 March gives
        // paid-until noon the next 1 March and expiry noon on 4 March. Set raises Changed and
        // stores the normalized key.
        Set(Facts with
        {
            Licensed = true,
            Reason = "active",
            Plan = "year",
            PaidUntil = now.AddYears(1),
            ExpiresAt = now.AddYears(1).AddHours(72),
            HasKey = true,
            KeyMasked = "TSD-•••••-•••••-" + normalized[^4..],
        }, normalized);
        return Task.FromResult(new LicenceResult(true, "active"));
    }

    /// <summary>Accepted in the sample whenever a key exists. Without one it answers "no_key".</summary>
    public Task<LicenceResult> ReactivateAsync() => Task.FromResult(
        Facts.HasKey
            ? new LicenceResult(true, "active")
            : new LicenceResult(false, "no_key"));

    /// <summary>
    /// Set to a reason to sample a refused move. The default is acceptance.
    /// </summary>
    public string? MoveRefusal { get; set; }

    /// <summary>
    /// Evaluated at the start of <see cref="MoveOffAsync"/>. Its answer is kept in <see cref="PausedAtMove"/>.
    /// </summary>
    public Func<bool>? SeenAtMove { get; set; }

    /// <summary>
    /// The <see cref="SeenAtMove"/> value at the moment the last move began, or false when none is set.
    /// </summary>
    public bool PausedAtMove { get; private set; }

    /// <summary>
    /// A refusal leaves the licence as it is. An acceptance drops the paid facts and the stored key,
    /// which leaves the free state.
    /// </summary>
    public Task<LicenceResult> MoveOffAsync()
    {
        // This runs before the refusal check, so PausedAtMove is recorded even when the move is
        // refused.
        PausedAtMove = SeenAtMove?.Invoke() ?? false;
        if (MoveRefusal is { } reason) return Task.FromResult(new LicenceResult(false, reason));
        // Set is called without a key, so the stored key is cleared as well.
        Set(Facts with
        {
            Licensed = false, Reason = "free",
            Plan = null, PaidUntil = null, ExpiresAt = null,
            HasKey = false, KeyMasked = "",
        });
        return Task.FromResult(new LicenceResult(true, "free"));
    }

    /// <summary>The plan list in memory. It gives the same answer on every call.</summary>
    public Task<IReadOnlyList<PlanOffer>> GetPlansAsync(CancellationToken cancellationToken = default) => Task.FromResult(SamplePlans);

    /// <summary>Set to a reason to sample a refused checkout. The default is success.</summary>
    public string? CheckoutRefusal { get; set; }

    /// <summary>
    /// A canned session for the chosen plan. It is "ok" with a placeholder session id, or the refusal
    /// reason when <see cref="CheckoutRefusal"/> is set. No network, nothing written, nothing opened.
    /// </summary>
    public Task<CheckoutStart> StartCheckoutAsync(string planId, CancellationToken cancellationToken = default)
        => Task.FromResult(CheckoutRefusal is { } reason
            ? new CheckoutStart(null, null, reason)
            : new CheckoutStart("sample-" + planId, "https://checkout.sample.example/", "ok"));

    /// <summary>
    /// What the next <see cref="WaitForCheckoutAsync"/> returns. A successful result also activates
    /// <see cref="SampleKey"/>. Nothing set keeps the call waiting until it is cancelled.
    /// </summary>
    public LicenceResult? CheckoutOutcome { get; set; }

    /// <summary>
    /// Yields once first. With an outcome set, a success paints the plan named by the session id
    /// (a month when the id is not a sample one) before the outcome is returned. With none set, it
    /// waits until cancelled.
    /// </summary>
    public async Task<LicenceResult> WaitForCheckoutAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        if (CheckoutOutcome is { } outcome)
        {
            // Yielding keeps the method from completing synchronously, even when the outcome is
            // already known.
            await Task.Yield();
            if (outcome.Ok)
            {
                // "sample-year" gives "year". Any other id gives a month.
                string plan = sessionId.StartsWith("sample-", StringComparison.Ordinal)
                    ? sessionId["sample-".Length..] : "month";
                DateTimeOffset now = _time.GetUtcNow();
                // A lifetime plan has no paid-until date, so ExpiresAt stays null too. Otherwise
                // expiry is 72 hours past the paid-until date, as in ActivateAsync.
                DateTimeOffset? paidUntil = plan == "life" ? null
                    : now.AddMonths(plan == "year" ? 12 : 1);
                // The stored key is always SampleKey, whatever plan was chosen.
                Set(Facts with { Licensed = true, Reason = "active", Plan = plan, PaidUntil = paidUntil,
                    ExpiresAt = paidUntil?.AddHours(72), HasKey = true, KeyMasked = "TSD-•••••-•••••-" + SampleKey[^4..] }, SampleKey);
            }
            return outcome;
        }
        // An infinite delay ends only through the token, so a caller must cancel to stop waiting.
        await Task.Delay(Timeout.Infinite, cancellationToken);
        return new LicenceResult(false, "stopped");
    }

    public bool OpenInBrowser(string url) => false;

    /// <summary>Returns <see cref="BillingReply"/>. No network, nothing written, nothing opened.</summary>
    public Task<string> ManageSubscriptionAsync(bool previous = false, CancellationToken cancellationToken = default) => Task.FromResult(BillingReply);

    /// <summary>Only records that the reminder was hidden.</summary>
    public void HidePreviousReminder()
    {
        // Nothing else changes. Facts and the Changed event are untouched.
        PreviousHidden = true;
    }

    /// <summary>The offers the design samples, in the page's own order, never what a machine's plan list says.</summary>
    public static IReadOnlyList<PlanOffer> SamplePlans { get; } =
    [
        new("month", "Monthly", "$9.99", "per month", "Unlimited downloads · billed monthly · cancel anytime"),
        new("year", "Yearly", "$29.99", "per year", "Unlimited downloads · billed yearly · save 75%", "Most popular"),
        new("life", "Lifetime", "$59.99", "once", "Unlimited for the life of the product · pay once"),
    ];
}
