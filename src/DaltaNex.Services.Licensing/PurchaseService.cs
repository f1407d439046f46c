using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DaltaNex.Services.Licensing;

/// <summary>
/// Commerce for the license system. It fetches the plan catalogue, opens the
/// checkout page in the user's browser, polls <c>/key</c> until a key is
/// issued, activates that key, and requests billing-portal links for the
/// current and previous subscriptions.
/// </summary>
public static class PurchaseService
{
    /// <summary>
    /// Redirects are not followed, so a 3xx from the pay backend counts as a failure instead of
    /// silently landing on another host.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.All,
    })
    { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Plans shown when the catalogue cannot be fetched.</summary>
    public static readonly IReadOnlyList<PlanInfo> DefaultPlans = new[]
    {
        new PlanInfo("month", "Monthly", "$9.99", "/mo",
            "Unlimited downloads · billed monthly · cancel anytime", null),
        new PlanInfo("year", "Yearly", "$29.99", "/yr",
            "Unlimited downloads · billed yearly · save 75%", "Most popular"),
        new PlanInfo("life", "Lifetime", "$59.99", "one-time",
            "Unlimited for the life of the product · pay once", null),
    };

    /// <summary>
    /// Only a non-empty fetched list is stored here; the fallback list is never cached, so the next
    /// call after a failure retries the network.
    /// </summary>
    private static (DateTime At, IReadOnlyList<PlanInfo> Plans)? _plansCache;

    /// <summary>Plan catalogue for the purchase panel. The result of /plans is
    /// cached for <see cref="LicenseConfig.PlansTtl"/>. Any failure, or an
    /// empty list, falls back to <see cref="DefaultPlans"/>.</summary>
    public static async Task<IReadOnlyList<PlanInfo>> GetPlansAsync(CancellationToken ct = default)
    {
        // A cached list younger than the TTL is returned without a request.
        if (_plansCache is { } c && (DateTime.UtcNow - c.At) < LicenseConfig.PlansTtl)
            return c.Plans;
        try
        {
            // The product is fixed in the query, so every plan request asks for the same
            // catalogue.
            using var resp = await Http.GetAsync(Endpoint("/plans?product=tiktok"), ct);
            if (!resp.IsSuccessStatusCode) return DefaultPlans;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            var list = new List<PlanInfo>();
            if (doc.RootElement.TryGetProperty("plans", out var arr)
                && arr.ValueKind == JsonValueKind.Array)
                foreach (var item in arr.EnumerateArray())
                {
                    var id = S(item, "id");
                    // Unknown plan ids are dropped, which keeps the list to the same three ids
                    // that StartCheckoutAsync accepts.
                    if (id is not ("month" or "year" or "life")) continue;
                    var usd = S(item, "usd") ?? "";
                    // Any interval other than "mo" or "yr", including a missing one, is shown as a
                    // one-time price.
                    var period = S(item, "interval") switch
                    {
                        "mo" => "/mo", "yr" => "/yr", _ => "one-time"
                    };
                    // A missing price gives an empty string rather than a bare "$"; for example
                    // "9.99" becomes "$9.99".
                    list.Add(new PlanInfo(id, S(item, "title") ?? id,
                        usd.Length > 0 ? "$" + usd : "", period,
                        S(item, "blurb") ?? "", S(item, "badge")));
                }
            // A reply that parses but yields no known plan is treated like a failure and falls
            // back to the defaults.
            if (list.Count == 0) return DefaultPlans;
            _plansCache = (DateTime.UtcNow, list);
            return list;
        }
        catch
        {
            return DefaultPlans;
        }
    }

    /// <summary>Creates one checkout. The Result is "opened" (the browser was
    /// launched), "bad_plan", "rate_limited", "unavailable" (the pay backend
    /// is not live), "checkout_failed" or "network".</summary>
    public static async Task<(string? SessionId, string? Url, string Result)> StartCheckoutAsync(
        string plan, CancellationToken ct = default)
    {
        // The plan is checked locally before any request, so an unknown id never reaches the
        // backend.
        if (plan is not ("month" or "year" or "life"))
            return (null, null, "bad_plan");
        try
        {
            var body = JsonSerializer.Serialize(new { product = "tiktok", plan });
            using var resp = await Http.PostAsync(Endpoint("/create-checkout"),
                new StringContent(body, Encoding.UTF8, "application/json"), ct);
            // 429 and 503 are told apart from other failures so the caller can show a specific
            // message.
            if (resp.StatusCode == HttpStatusCode.TooManyRequests)
                return (null, null, "rate_limited");
            if (resp.StatusCode == HttpStatusCode.ServiceUnavailable)
                return (null, null, "unavailable");
            if (!resp.IsSuccessStatusCode) return (null, null, "checkout_failed");
            using var doc = JsonDocument.Parse(
                await resp.Content.ReadAsStringAsync(ct));
            var url = S(doc.RootElement, "url");
            var sid = S(doc.RootElement, "session_id");
            // The session id is returned only when the browser actually opened, since the caller
            // polls with it only after an "opened" result.
            if (url is null || sid is null || !OpenInBrowser(url))
                return (null, null, "checkout_failed");
            return (sid, url, "opened");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation requested by the caller propagates; any other exception, including a
            // timeout, becomes "network".
            throw;
        }
        catch
        {
            return (null, null, "network");
        }
    }

    /// <summary>Polls <c>/key</c> after checkout opens and activates the issued
    /// key locally once it is available. Gives up after 200 attempts, about
    /// 10 minutes, with "still_waiting".</summary>
    public static async Task<LicenseActionResult> WaitAndActivateAsync(
        string sessionId, IProgress<string>? progress, CancellationToken ct)
    {
        // 200 attempts with a 3 second pause give roughly 600 seconds, the ten minutes in the
        // summary, plus request time.
        for (var i = 0; i < 200; i++)
        {
            // Checked before every attempt so cancellation stops the loop even when the requests
            // themselves fail.
            ct.ThrowIfCancellationRequested();
            try
            {
                using var resp = await Http.GetAsync(
                    Endpoint("/key?session_id=" + Uri.EscapeDataString(sessionId)), ct);
                // Only a 200 reply is parsed; any other status just waits and polls again.
                if (resp.StatusCode == HttpStatusCode.OK)
                {
                    using var doc = JsonDocument.Parse(
                        await resp.Content.ReadAsStringAsync(ct));
                    if (doc.RootElement.TryGetProperty("ok", out var ok)
                        && ok.ValueKind == JsonValueKind.True)
                    {
                        var key = S(doc.RootElement, "key");
                        if (key is not null)
                        {
                            progress?.Report("Payment received — activating this PC…");
                            // A paid but failed activation is reported with the activation reason
                            // so the user can tell that payment went through.
                            var act = await LicenseService.Instance.ActivateAsync(key);
                            return act.Ok
                                ? new LicenseActionResult(true, "purchased")
                                : new LicenseActionResult(false,
                                    "paid_not_activated:" + act.Reason);
                        }
                    }
                    // These answers never lead to a key, so stop waiting.
                    var why = S(doc.RootElement, "reason");
                    // Any other reason, or none, means the key may still come, so polling goes on.
                    if (why is "refunded" or "expired_check_email")
                        return new LicenseActionResult(false, why);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Caller cancellation leaves the loop; every other error is treated as transient.
                throw;
            }
            catch
            {
                // transient — keep polling
            }
            // The delay also watches the token, so cancellation does not wait out the full 3
            // seconds.
            await Task.Delay(3000, ct);
        }
        return new LicenseActionResult(false, "still_waiting");
    }

    /// <summary>Requests the billing-portal link for the current license.</summary>
    public static Task<string> OpenBillingAsync(CancellationToken ct = default)
        => BillingAsync(prevKey: null, ct);

    /// <summary>
    /// Requests the billing-portal link for the previous subscription. The
    /// result is "emailed" only after the backend returns ok. Failures are
    /// described by a reason code.
    /// </summary>
    public static async Task<string> OpenBillingForPreviousAsync(CancellationToken ct = default)
    {
        var prev = LicenseService.Instance.PreviousSubscriptionKey;
        // An empty string is treated the same as no key.
        if (prev is null || prev.Length == 0)
        {
            // There is no previous key left, so forget the stale pair.
            LicenseService.Instance.ForgetPreviousSubscription();
            return "no_license";
        }
        var current = LicenseService.Instance.CurrentKey;
        // Without a current license there is nothing to send the request under; the previous pair
        // is kept.
        if (current is null || current.Length == 0) return "no_key";
        // The pair hash is taken before the request so the "not included" answer is tied to the
        // keys as they were when it was asked.
        var pair = PairHash();
        var result = await BillingAsync(prev, ct);
        // Remembering the pair lets PreviousLinkNotIncluded report the answer until either key
        // changes.
        if (result == "prev_not_included") _prevNotIncluded = pair;
        // Forget the stored pair only when the outcome is final. Transient
        // failures keep it so the request can be repeated later.
        if (PreviousReminderDone(result))
            LicenseService.Instance.ForgetPreviousSubscription();
        return result;
    }

    /// <summary>True when <paramref name="reason"/> means the previous-
    /// subscription link request is finished. Every other outcome is
    /// provisional and leaves the pair in place.</summary>
    public static bool PreviousReminderDone(string reason)
        => reason is "emailed" or "no_customer"
            or "no_license" or "missing_id"
            or "no_email";

    /// <summary>
    /// Hash of the key pair that last got "prev_not_included", or null; it is held only in memory.
    /// </summary>
    private static string? _prevNotIncluded;

    /// <summary>Hash of the current and previous keys, or null when the two
    /// are not both available.</summary>
    private static string? PairHash()
    {
        var current = LicenseService.Instance.CurrentKey;
        // Both keys must be present and non-empty; otherwise null, which never equals a stored
        // hash.
        if (current is not { Length: > 0 }) return null;
        var prev = LicenseService.Instance.PreviousSubscriptionKey;
        if (prev is not { Length: > 0 }) return null;
        // The newline separator keeps distinct pairs apart, so "ab"+"c" and "a"+"bc" hash
        // differently.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(current + "\n" + prev)));
    }

    /// <summary>
    /// True when the backend has already answered "not included" for the
    /// exact current and previous key pair. The answer is tied to the pair
    /// and does not outlive it.
    /// </summary>
    public static bool PreviousLinkNotIncluded
        => _prevNotIncluded is { } h && PairHash() == h;

    /// <summary>
    /// True when previous-subscription management is not available here:
    /// the backend already said it is not included, or there is no current
    /// license.
    /// </summary>
    public static bool PreviousLinkUnavailableHere
        => PreviousLinkNotIncluded || LicenseService.Instance.CurrentKey is not { Length: > 0 };

    /// <summary>
    /// Forgets the stored "not included" answer and the previous subscription.
    /// </summary>
    public static void HidePreviousReminder()
    {
        // Clearing the hash first means a later pair is not judged by the old answer.
        _prevNotIncluded = null;
        LicenseService.Instance.ForgetPreviousSubscription();
    }

    /// <summary>
    /// Shared billing-portal request. "emailed" means the backend accepted
    /// the request. Every failure is described by a reason code.
    /// </summary>
    private static async Task<string> BillingAsync(string? prevKey, CancellationToken ct)
    {
        var original = LicenseService.Instance.CurrentKey;
        // The current key is required for both the current and previous portal requests.
        if (original is not { Length: > 0 }) return "missing_id";
        try
        {
            var device = DeviceIdentity.DeviceId;

            // prev_key_text is sent only for the previous-subscription request, so the
            // current-license body carries no empty field.
            object body = prevKey is null
                ? new { product = "tiktok", device, key_text = original }
                : new { product = "tiktok", device, key_text = original, prev_key_text = prevKey };
            using var resp = await Http.PostAsync(Endpoint("/portal"),
                new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"), ct);
            // The body is parsed whatever the status, because a failure reply can still carry a
            // reason code.
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;

            // Only ok set to true counts as success; ok missing or false falls through to the
            // reason.
            if (root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True)
            {
                // prev_included == false: the previous key is not part of this license.
                if (prevKey is not null
                    && root.TryGetProperty("prev_included", out var inc)
                    && inc.ValueKind == JsonValueKind.False)
                    return "prev_not_included";
                var portalUrl = S(root, "url");
                // A returned link is opened if allowed, but the result is "emailed" whether or not
                // the browser opened.
                if (portalUrl is not null) OpenInBrowser(portalUrl);
                return "emailed";
            }
            // A reply without a reason string becomes "portal_error"; a non-JSON body throws and
            // becomes "network".
            return S(root, "reason") ?? "portal_error";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return "network";
        }
    }

    /// <summary>
    /// Opens an https link in the user's browser. Only absolute https URLs on
    /// the default port, without user info, on an allowed host are opened.
    /// </summary>
    public static bool OpenInBrowser(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        // Only plain https on port 443 without credentials passes, so a link cannot carry a login
        // or reach another port.
        if (u.Scheme != Uri.UriSchemeHttps
         || !u.IsDefaultPort
         || u.UserInfo.Length > 0) return false;
        string host;
        // IdnHost can throw for a malformed international name; such a link is refused.
        try { host = u.IdnHost; }
        catch { return false; }
        // The host is checked in its ASCII form, so look-alike Unicode names are compared as the
        // DNS name they resolve to.
        if (!LicenseConfig.IsAllowedBrowserHost(host)) return false;
        try
        {
            // The normalized AbsoluteUri is launched, not the raw input string.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u.AbsoluteUri)
            {
                UseShellExecute = true,
            });
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static Uri Endpoint(string pathAndQuery)
    {
        // PayBase is joined as text, so pathAndQuery must start with "/".
        var url = new Uri(LicenseConfig.PayBase + pathAndQuery);
        // Refuses to send anything when the configured base is not https.
        if (url.Scheme != Uri.UriSchemeHttps) throw new InvalidOperationException("insecure pay endpoint");
        return url;
    }

    private static string? S(JsonElement o, string p)
    {
        // Non-object elements give null instead of throwing, so callers can pass any JSON root.
        if (o.ValueKind != JsonValueKind.Object) return null;
        // Only string values count; numbers, booleans and null all read as missing.
        return o.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
    }
}
