/*
 * Adapts the shared licence service and the static purchase service to the shell's ILicence calls.
 * The public constructor binds to the singleton LicenseService and starts it on the UI thread; the
 * internal one takes any service and forwards its StatusChanged as Changed. Status snapshots
 * become LicenceFacts with UTC times and a masked key. Activate, reactivate, move-off and checkout
 * each pass through AfterActionAsync, which logs the outcome, refreshes status only on success,
 * and returns a LicenceResult. Plan and billing calls go straight to PurchaseService.
 */
using System.Runtime.InteropServices;
using DaltaNex.Presentation.Licensing;
using DaltaNex.Services;
using DaltaNex.Services.Licensing;

namespace DaltaNex.Bridge;

/// <summary>
/// The desktop's licence face: the shared <see cref="LicenseService"/> behind the shell's
/// <see cref="ILicence"/> calls, plus plan purchase and subscription management on the
/// shared <see cref="PurchaseService"/>.
/// </summary>
public sealed class EngineLicence : ILicence
{
    private readonly LicenseService _service;
    private readonly Action<string>? _log;

    public EngineLicence(IUiThread ui, Action<string>? log = null)
        : this(LicenseService.Instance, log)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // Start runs after the chained constructor has already subscribed to StatusChanged, so any
        // status change raised while starting still reaches Changed.
        _service.Start(ui);
    }

    internal EngineLicence(LicenseService service, Action<string>? log)
    {
        _service = service;
        _log = log;
        // Changed carries only the sender; listeners re-read Facts to learn the new state.
        service.StatusChanged += () => Changed?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? Changed;

    public LicenceFacts Facts => FactsOf(_service.Status);

    public string PcName => DeviceIdentity.DeviceLabel;

    public string CurrentKey => _service.CurrentKey;

    public string SupportInfo
    {
        get
        {
            var status = _service.Status;
            // A null plan reads "free", the offline marker appears only when Offline is set, and
            // CheckedAt is formatted as it stands and labelled UTC.
            return $"DaltaNex {LicenseService.AppVersion} · {RuntimeInformation.OSDescription} · "
                + $"PC {DeviceIdentity.DeviceLabel} · "
                + $"plan {status.Plan ?? "free"} ({status.Reason})"
                + $"{(status.Offline ? " · offline" : "")} · "
                + $"checked {status.CheckedAt:yyyy-MM-dd HH:mm} UTC";
        }
    }

    /// <summary>
    /// The download gate for one download. Kept as a shim over
    /// <see cref="LicenseService.CheckDownloadAsync"/> so callers don't reach into the service.
    /// </summary>
    public static async Task<GateResult> CheckDownloadAsync(string dramaId) =>
        await LicenseService.Instance.CheckDownloadAsync(dramaId);

    public Task RefreshAsync() => _service.RefreshAsync();

    public async Task<LicenceResult> ActivateAsync(string key)
    {
        var result = await _service.ActivateAsync(key);
        return await AfterActionAsync(result, "activate");
    }

    public async Task<LicenceResult> ReactivateAsync()
    {
        var result = await _service.ReactivateAsync();
        return await AfterActionAsync(result, "activate again");
    }

    public async Task<LicenceResult> MoveOffAsync()
    {
        var result = await _service.DeactivateAsync();
        return await AfterActionAsync(result, "move off");
    }

    public async Task<IReadOnlyList<PlanOffer>> GetPlansAsync(
        CancellationToken cancellationToken = default)
    {
        var plans = await PurchaseService.GetPlansAsync(cancellationToken);
        // Only the exact DefaultPlans instance counts as the fallback; a server list with the same
        // content is not logged.
        if (ReferenceEquals(plans, PurchaseService.DefaultPlans))
            _log?.Invoke("Account: the pay server didn't answer; showing the built-in prices.");
        return [.. plans.Select(OfferOf)];
    }

    public async Task<CheckoutStart> StartCheckoutAsync(string planId,
        CancellationToken cancellationToken = default)
    {
        var (sessionId, url, outcome) =
            await PurchaseService.StartCheckoutAsync(planId, cancellationToken);
        // The URL is passed on only when the outcome is "opened"; any other outcome returns a null
        // URL with the outcome string for the caller to report.
        return new CheckoutStart(sessionId, outcome == "opened" ? url : null, outcome);
    }

    public async Task<LicenceResult> WaitForCheckoutAsync(string sessionId,
        CancellationToken cancellationToken = default)
    {
        var result = await PurchaseService.WaitAndActivateAsync(
            sessionId, null, cancellationToken);
        return await AfterActionAsync(result, "checkout");
    }

    public bool OpenInBrowser(string url) => PurchaseService.OpenInBrowser(url);

    public Task<string> ManageSubscriptionAsync(bool previous = false,
        CancellationToken cancellationToken = default) => previous
        ? PurchaseService.OpenBillingForPreviousAsync(cancellationToken)
        : PurchaseService.OpenBillingAsync(cancellationToken);

    public void HidePreviousReminder() => PurchaseService.HidePreviousReminder();

    /// <summary>
    /// The key shows as a fixed prefix plus the last four characters of the service's masked key,
    /// so a masked key ending "7Q2K" reads "TSD-•••••-•••••-7Q2K"; one shorter than four characters
    /// shows as empty. Every time field goes through Utc.
    /// </summary>
    internal static LicenceFacts FactsOf(LicenseStatus s) => new()
    {
        Checked = s.Checked,
        Licensed = s.Licensed,
        Reason = s.Reason,
        Plan = s.Plan,
        ExpiresAt = Utc(s.ExpiresAt),
        PaidUntil = Utc(s.PaidUntil),
        HasKey = s.HasKey,
        // The full key never leaves the core; the one place it is displayed out loud
        // (Account & plan) re-reads it through CurrentKey instead.
        KeyMasked = s.KeyMasked.Length >= 4
            ? $"TSD-•••••-•••••-{s.KeyMasked[^4..]}"
            : "",
        FreeUsed = s.FreeUsed,
        FreeLimit = s.FreeLimit,
        FreeKnown = s.FreeKnown,
        Offline = s.Offline,
        CooldownUntil = Utc(s.CooldownUntil),
        PreviousPlan = s.PrevSubPlan
    };

    /// <summary>
    /// "/mo" and "/yr" become readable periods and any other interval, null included, reads "once";
    /// a null or empty badge becomes null.
    /// </summary>
    internal static PlanOffer OfferOf(PlanInfo plan) => new(
        Id: plan.Id,
        Title: plan.Title,
        Price: plan.Price,
        Period: plan.Interval switch
        {
            "/mo" => "per month",
            "/yr" => "per year",
            _ => "once"
        },
        Blurb: plan.Blurb,
        Badge: string.IsNullOrEmpty(plan.Badge) ? null : plan.Badge
    );

    /// <summary>
    /// Refreshing only after success leaves the cached status untouched when an action is refused;
    /// the cooldown in the returned result is converted to UTC like the facts.
    /// </summary>
    private async Task<LicenceResult> AfterActionAsync(LicenseActionResult result, string what)
    {
        _log?.Invoke(result.Ok
            ? $"Licence: {what} done ({result.Reason})."
            : $"Licence: {what} refused ({result.Reason}).");
        if (result.Ok)
            await _service.RefreshAsync();
        return new LicenceResult(result.Ok, result.Reason, Utc(result.CooldownUntil));
    }

    /// <summary>
    /// Unspecified times are taken as already UTC, so 10:00 Unspecified stays 10:00 UTC; a Local
    /// 12:00 on a UTC+2 machine becomes 10:00 UTC; null stays null.
    /// </summary>
    private static DateTimeOffset? Utc(DateTime? time) => time is { } value
        ? new DateTimeOffset(value.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(value, DateTimeKind.Utc)
            : value.ToUniversalTime())
        : null;
}
