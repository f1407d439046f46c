/*
 * Tracks whether this install is licensed and publishes the result as one `LicenseStatus`, using
 * signed RPC calls to a license server and a protected local store. `Start` loads the stored key,
 * then refreshes at once, on a timer, and when a trusted clock time first becomes known. A refresh
 * asks the server for usage; if a stored key comes back unlicensed, it validates or re-activates
 * the key before deciding. Activation and deactivation run one at a time behind a semaphore, and
 * each success bumps an epoch so that refreshes begun earlier discard their results. When the
 * server is unreachable, a signed cached verdict, checked against a trusted clock, decides offline
 * access for both the status and the per-download gate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DaltaNex.Services.Licensing;

public sealed class LicenseService
{
    /// <summary>
    /// One shared instance; the epoch, the action gate and the in-flight refresh are per instance,
    /// so their coordination only holds among calls made on the same object.
    /// </summary>
    public static LicenseService Instance { get; } = new();

    /// <summary>
    /// Replaced whole by `Publish` and never changed in place; updates build a new value, often
    /// with `with` on the current one.
    /// </summary>
    public LicenseStatus Status { get; private set; } = new();
    /// <summary>
    /// Raised right after each `Status` assignment in `Publish`, on the UI thread when the
    /// assignment had to be posted there.
    /// </summary>
    public event Action? StatusChanged;

    /// <summary>
    /// DaltaNex's release version, from the assembly's InformationalVersion with build
    /// metadata stripped. It is sent with usage and download checks.
    /// </summary>
    public static string AppVersion
    {
        get
        {
            // Build metadata after '+' is cut, so an informational version like "1.4.2+abc123"
            // yields "1.4.2".
            var v = typeof(LicenseService).Assembly
                .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), true)
                .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
                .FirstOrDefault()?.InformationalVersion?.Split('+')[0];
            // Falls back to the assembly version, then to "0" when neither attribute gives a
            // value.
            return v ?? typeof(LicenseService).Assembly.GetName().Version?.ToString() ?? "0";
        }
    }

    /// <summary>
    /// Set by `Start`; until then `Publish` assigns `Status` on the calling thread, and posted
    /// callbacks do nothing.
    /// </summary>
    private IUiThread? _ui;
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Bumped by a successful activate or deactivate; each refresh captures it first and returns
    /// without publishing if it has changed by the time an await completes.
    /// </summary>
    private int _epoch;
    /// <summary>
    /// Allows one `ActivateAsync` or `DeactivateAsync` at a time; refreshes do not take it.
    /// </summary>
    private readonly SemaphoreSlim _actionGate = new(1, 1);
    /// <summary>
    /// The running refresh, handed to every `RefreshAsync` caller until it completes.
    /// </summary>
    private Task? _refreshing;

    public void Start(IUiThread ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        _ui = ui;
        var st = LicenseStore.Load();
        // Shows the stored key's masked form, cooldown and previous plan before any server call,
        // so the UI has a state while the first refresh is pending.
        Publish(Status with
        {
            HasKey = !string.IsNullOrEmpty(LicenseStore.Unprotect(st.KeyProtected)),
            KeyMasked = Mask(LicenseStore.Unprotect(st.KeyProtected)),
            CooldownUntil = ParseIso(st.CooldownUntil),
            PrevSubPlan = st.PrevSubPlan,
        });
        // An unverified offline state is checked again once a trusted server time is known.
        TrustedClock.FirstKnown += () => _ui?.Post(() =>
        {
            // Only a status that went offline because the clock could not be trusted is retried;
            // other offline reasons wait for the timer.
            if (Status.Offline && Status.Reason == "offline_unverified") _ = RefreshAsync();
        });
        _ = RefreshAsync();
        // The timer fires on a pool thread and posts the refresh to the UI thread; the first tick
        // comes one `RefreshEvery` after `Start`, since `Start` has just refreshed.
        _timer = new System.Threading.Timer(_ => _ui?.Post(() => _ = RefreshAsync()),
            null, LicenseConfig.RefreshEvery, LicenseConfig.RefreshEvery);
    }

    /// <summary>
    /// Read from the store on each access, so it reflects activations and failures saved since the
    /// last status.
    /// </summary>
    public string? CurrentKey => LicenseStore.Unprotect(LicenseStore.Load().KeyProtected);

    /// <summary>
    /// The key of the Monthly/Yearly subscription that the last plan switch replaced.
    /// </summary>
    public string? PreviousSubscriptionKey
        => LicenseStore.Unprotect(LicenseStore.Load().PrevSubKeyProtected);

    /// <summary>
    /// Drops the stored previous-subscription key and plan.
    /// </summary>
    public void ForgetPreviousSubscription()
    {
        var st = LicenseStore.Load();
        // With nothing stored there is no save and no `StatusChanged`.
        if (st.PrevSubKeyProtected == null && st.PrevSubPlan == null) return;
        st.PrevSubKeyProtected = null;
        st.PrevSubPlan = null;
        LicenseStore.Save(st);
        Publish(Status with { PrevSubPlan = null });
    }

    /// <summary>
    /// A caller arriving while a refresh is still running gets that same task instead of starting a
    /// second server round.
    /// </summary>
    public Task RefreshAsync() => _refreshing is { IsCompleted: false } t ? t : _refreshing = RefreshCoreAsync();

    private async Task RefreshCoreAsync()
    {
        // Compared after each await below; a changed value means an activate or deactivate
        // finished in between and owns the published state.
        var epoch = _epoch;
        var st = LicenseStore.Load();
        var key = LicenseStore.Unprotect(st.KeyProtected);
        var secret = LicenseStore.Unprotect(st.SecretProtected);

        try
        {
            // With no stored key the server receives empty key and secret, and the reply carries
            // only the free-usage counts.
            var (licensed, used, limit, plan, expires, paidUntil, reason, token) = await UsageAsync(key, secret);
            // Action completed while we were in flight (activate / deactivate): don't let the
            // old state stay; the action path publishes the truth on its own.
            if (epoch != _epoch) { return; }

            // Not licensed with a stored key: ask the server what became of it.
            if (!licensed && !string.IsNullOrEmpty(key))
            {
                var act = await CallAsync("validate_key", new Dictionary<string, object?>
                {
                    ["p_key"] = key, ["p_secret"] = secret ?? "", ["p_secure"] = true,
                });
                if (epoch != _epoch) { return; }
                // Reason falls back to "active" when the reply is ok without a reason, else to
                // "unknown".
                var reason2 = Str(act.Body, "reason") ?? (Bool(act.Body, "ok") ? "active" : "unknown");
                if (Bool(act.Body, "ok"))
                {
                    // The server may issue a new device secret; it is saved before usage is asked
                    // again so the retry and the grace token use it.
                    if (Str(act.Body, "device_secret") is { } fresh)
                    {
                        st.SecretProtected = LicenseStore.Protect(fresh);
                        LicenseStore.Save(st);
                        secret = fresh;
                    }
                    (licensed, used, limit, plan, expires, paidUntil, reason, token) = await UsageAsync(key, secret);
                }
                else if (reason2 == "needs_reactivate")
                {
                    // The server wants a fresh activation on this device: activate the stored key again.
                    var act2 = await CallAsync("activate_key", new Dictionary<string, object?>
                    {
                        ["p_key"] = key, ["p_device_label"] = DeviceIdentity.DeviceLabel,
                        ["p_secret"] = secret ?? "", ["p_secure"] = true,
                    });
                    if (epoch != _epoch) { return; }
                    if (Bool(act2.Body, "ok") && Str(act2.Body, "device_secret") is { } fresh2)
                    {
                        st.SecretProtected = LicenseStore.Protect(fresh2);
                        LicenseStore.Save(st);
                        secret = fresh2;
                        (licensed, used, limit, plan, expires, paidUntil, reason, token) = await UsageAsync(key, secret);
                    }
                    else
                    {
                        // A failed re-activation records its own reason, defaulting to
                        // "needs_reactivate", which may clear the key or secret.
                        ApplyKeyFailure(st, Str(act2.Body, "reason") ?? "needs_reactivate");
                    }
                }
                else
                {
                    // Any other validation reason, including "unknown", goes through the same
                    // failure handling.
                    ApplyKeyFailure(st, reason2);
                }
                // The branches above awaited again, so the epoch is checked once more before the
                // store is re-read.
                if (epoch != _epoch) { return; }

                // Re-read what the failure handling may have changed.
                st = LicenseStore.Load();
                // The failure handling may have cleared the key and secret, so `HasKey`, the mask
                // and the grace check below use the updated values.
                key = LicenseStore.Unprotect(st.KeyProtected);
                secret = LicenseStore.Unprotect(st.SecretProtected);
            }

            if (licensed)
            {
                // A licensed reply's signed proof is kept as the grace token for offline checks,
                // stamped with the token's own timestamp and tied to the current secret.
                LicenseStore.WriteGrace(st, token, token!.Ts, secret);
                st.LastKeyReason = null;   // the server accepts the key again
                LicenseStore.Save(st);
            }
            else if (st.GraceProtected != null)
            {
                // An unlicensed online verdict drops any cached grace, so a later offline fallback
                // cannot grant access from an older licensed reply.
                st.GraceProtected = null;
                LicenseStore.Save(st);
            }

            // Reason order: "active" when licensed; else the server's reason unless `ServerReason`
            // drops it; else the recorded key failure; else "not_bound_here" for a stored key;
            // else "free". Example: key revoked and cleared, no server reason → "revoked".
            Publish(new LicenseStatus
            {
                Licensed = licensed,
                Reason = licensed ? "active" : ServerReason(st, key, reason) ?? KeyReason(st, key) ?? "free",
                Plan = plan, ExpiresAt = expires,
                PaidUntil = licensed ? PaidUntilOf(plan, expires, paidUntil) : null,
                HasKey = !string.IsNullOrEmpty(key), KeyMasked = Mask(key),
                FreeUsed = used, FreeLimit = limit, FreeCheckedAt = DateTime.UtcNow,
                CooldownUntil = ParseIso(st.CooldownUntil), PrevSubPlan = st.PrevSubPlan,
                Offline = false, Checked = true, CheckedAt = DateTime.UtcNow,
            });
        }
        catch (Exception e) when (e is LicenseNetworkException or LicenseServerException)
        {
            // Network and server errors both land here; other exceptions fall through to the bare
            // catch below and leave `Status` unchanged.
            if (epoch != _epoch) { return; }

            // Server unreachable: fall back to the signed cached verdict.
            var grace = EvaluateGrace(st, secret);
            // Reason order offline: "offline_grace" when grace holds; "offline" without a key; the
            // last recorded key failure; else the grace failure reason. Free counts are carried
            // over because the server gave none.
            Publish(new LicenseStatus
            {
                Licensed = grace.Ok,
                Reason = grace.Ok ? "offline_grace"
                    : string.IsNullOrEmpty(key) ? "offline"
                    : !string.IsNullOrEmpty(st.LastKeyReason) ? st.LastKeyReason! : grace.Reason,
                Plan = grace.Plan, ExpiresAt = grace.Expires,
                PaidUntil = grace.Ok ? PaidUntilOf(grace.Plan, grace.Expires, grace.PaidUntil) : null,
                HasKey = !string.IsNullOrEmpty(key), KeyMasked = Mask(key),
                FreeUsed = Status.FreeUsed, FreeLimit = Status.FreeLimit, FreeCheckedAt = Status.FreeCheckedAt,
                CooldownUntil = ParseIso(st.CooldownUntil), PrevSubPlan = st.PrevSubPlan,
                Offline = true, Checked = true, CheckedAt = DateTime.UtcNow,
            });
        }
        catch { /* anything else: keep the last good state */ }
    }

    /// <summary>
    /// Decides one download from the online status, then the grace token, then a `check_download`
    /// call; only a licensed online status returns without a call.
    /// </summary>
    public async Task<GateResult> CheckDownloadAsync(string dramaId, CancellationToken ct = default)
    {
        // A snapshot; `Status` may be replaced during the awaits below, and later reads use the
        // newer value on purpose.
        var s = Status;
        // Trust the cached online verdict.
        if (s.Licensed && !s.Offline) return new GateResult(true, true, "licensed", s.FreeUsed, s.FreeLimit);
        var st = LicenseStore.Load();
        var secret = LicenseStore.Unprotect(st.SecretProtected);
        GraceCheck? grace = null;
        if (s.Offline)
        {
            // Evaluated once and reused if the server can't be reached.
            grace = EvaluateGrace(st, secret);
            if (grace.Ok)
            {
                // Grace allows the download while the status still says unlicensed, so a
                // background refresh is started to correct the status.
                if (!s.Licensed) _ = RefreshAsync();
                return new GateResult(true, true, "offline_grace", s.FreeUsed, s.FreeLimit);
            }
            // Status says licensed but grace no longer holds, for example after too long offline;
            // a refresh is started and the server is asked below.
            if (s.Licensed) _ = RefreshAsync();
        }
        try
        {
            var r = await CallAsync("check_download", new Dictionary<string, object?>
            {
                ["p_series"] = "tt:" + dramaId, ["p_secret"] = secret ?? "", ["p_secure"] = true,
                ["p_app_version"] = AppVersion,
            }, ct);
            var allowed = Bool(r.Body, "allowed");
            var licensed = Bool(r.Body, "licensed");
            // A reply without counts keeps the last known counts.
            var used = Int(r.Body, "free_used") ?? Status.FreeUsed;
            var limit = Int(r.Body, "free_limit") ?? Status.FreeLimit;
            // Example: not licensed, no reason, allowed → "free"; not licensed, no reason, not
            // allowed → "limit".
            var reason = licensed ? "licensed" : Str(r.Body, "reason") ?? (allowed ? "free" : "limit");
            // Free counts are published only when the server actually reported `free_used`.
            if (!licensed && Int(r.Body, "free_used") is { })
                Publish(Status with { FreeUsed = used, FreeLimit = limit, FreeCheckedAt = DateTime.UtcNow });
            // The server sees a license the status does not, so the status is refreshed in the
            // background.
            if (licensed && !Status.Licensed) _ = RefreshAsync();
            return new GateResult(allowed, licensed, reason, used, limit);
        }
        catch (LicenseServerException se) { return new GateResult(false, false, se.Reason, Status.FreeUsed, Status.FreeLimit); }
        catch (LicenseNetworkException)
        {
            // Reuses the grace result from the offline branch when there was one.
            grace ??= EvaluateGrace(st, secret);
            // Grace only allows the download before the first refresh has finished; once a check
            // has been made, an online unlicensed status is not overridden by a cached token.
            if (grace.Ok && !s.Checked) { _ = RefreshAsync(); return new GateResult(true, true, "offline_grace", Status.FreeUsed, Status.FreeLimit); }
            // Only the three grace reasons that name a clock or time limit are passed on; the rest
            // are reported as "offline".
            return new GateResult(false, false,
                grace.Reason is "offline_unverified" or "offline_too_long" or "offline_expired" ? grace.Reason : "offline",
                Status.FreeUsed, Status.FreeLimit);
        }
    }

    public async Task<LicenseActionResult> ActivateAsync(string rawKey)
    {
        // Input with no letters, digits or dashes is "empty"; input that has text but no key
        // pattern is "not_found"; neither makes a server call or takes the gate.
        if (NormalizeKey(rawKey).Length == 0) return new LicenseActionResult(false, "empty", null);
        var key = ExtractKey(rawKey);
        if (key == null) return new LicenseActionResult(false, "not_found", null);
        // Held across the store read, the server call and the save, so two activations cannot
        // interleave their state changes.
        await _actionGate.WaitAsync();
        try
        {
            var st = LicenseStore.Load();
            var saved = LicenseStore.Unprotect(st.KeyProtected);
            // Plan-to-plan switch: replacing an active Monthly/Yearly key with another one keeps
            // the old key as "previous subscription". Set BEFORE the key is overwritten.
            // Re-entering the previous key consumes that record.
            var before = Status;
            // Example: a licensed "month" key X replaced by key Y stores X as the previous
            // subscription; entering X again while it is stored clears that record.
            var replacingSubscription = !string.IsNullOrEmpty(saved) && saved != key
                && before.Licensed
                && before.Plan is "month" or "year";
            if (replacingSubscription)
            {
                st.PrevSubKeyProtected = LicenseStore.Protect(saved!);
                st.PrevSubPlan = before.Plan;
            }
            else if (LicenseStore.Unprotect(st.PrevSubKeyProtected) == key)
            {
                st.PrevSubKeyProtected = null;   // re-entered the previous key → consumed
                st.PrevSubPlan = null;
            }
            // `st` is a local copy: the new key, the previous-subscription change and all else are
            // written only by the save after an ok reply, so any early return leaves the store as
            // it was.
            st.KeyProtected = LicenseStore.Protect(key);

            RpcReply reply;
            string? returned;
            try
            {
                reply = await CallAsync("activate_key", new Dictionary<string, object?>
                {
                    ["p_key"] = key, ["p_device_label"] = DeviceIdentity.DeviceLabel,
                    // The stored secret is only sent when the same key is entered again.
                    ["p_secret"] = saved == key ? LicenseStore.Unprotect(st.SecretProtected) ?? "" : "",
                    ["p_secure"] = true,
                });
            }
            catch (LicenseServerException se) { return new LicenseActionResult(false, se.Reason, null); }
            catch (LicenseNetworkException) { return new LicenseActionResult(false, "network", null); }

            // A refused activation returns the server's reason, or "unknown", without touching the
            // store or the epoch.
            if (!Bool(reply.Body, "ok")) return new LicenseActionResult(false, Str(reply.Body, "reason") ?? "unknown", null);
            // Invalidate in-flight background refreshes started from the old state.
            Interlocked.Increment(ref _epoch);
            // A new device secret replaces the stored one; without one in the reply, the old
            // secret stays.
            if ((returned = Str(reply.Body, "device_secret")) != null) st.SecretProtected = LicenseStore.Protect(returned);
            // Clears the old grace token, failure reason, cooldown and released flag, since they
            // belong to the state before this activation.
            st.GraceProtected = null;
            st.LastKeyReason = null;
            st.CooldownUntil = null;
            st.Released = false;
            LicenseStore.Save(st);
        }
        finally { _actionGate.Release(); }
        // Runs after the gate is released; refreshes never take the gate.
        await RefreshAsync();
        return new LicenseActionResult(true, "active", null);
    }

    /// <summary>
    /// Activates the stored key again.
    /// </summary>
    public Task<LicenseActionResult> ReactivateAsync()
        => CurrentKey is { Length: > 0 } key ? ActivateAsync(key) : Task.FromResult(new LicenseActionResult(false, "no_key", null));

    /// <summary>
    /// Gives the key's activation on this device back to the server.
    /// </summary>
    public async Task<LicenseActionResult> DeactivateAsync()
    {
        // Serialized with `ActivateAsync` through the same gate.
        await _actionGate.WaitAsync();
        LicenseActionResult result;
        try
        {
            var st = LicenseStore.Load();
            var key = LicenseStore.Unprotect(st.KeyProtected);
            // Without a stored key nothing is sent and the store is not saved.
            if (string.IsNullOrEmpty(key)) return new LicenseActionResult(false, "no_key", null);
            RpcReply reply;
            try
            {
                reply = await CallAsync("deactivate_key", new Dictionary<string, object?>
                {
                    ["p_key"] = key, ["p_secret"] = LicenseStore.Unprotect(st.SecretProtected) ?? "", ["p_secure"] = true,
                });
            }
            catch (LicenseServerException se) { return new LicenseActionResult(false, se.Reason, null); }
            catch (LicenseNetworkException) { return new LicenseActionResult(false, "network", null); }

            var ok = Bool(reply.Body, "ok");
            var reason = ok ? "deactivated" : Str(reply.Body, "reason") ?? "unknown";
            // Read on every reply, but stored only for a "cooldown" refusal.
            var cooldown = Str(reply.Body, "next_move_allowed_at");
            // Key state is cleared on success or when the server no longer knows this
            // activation; a cooldown only records when the next move is allowed.
            if (ok || reason is "not_found" or "not_bound_here" or "revoked")
            {
                // Stops refreshes begun with the old key from publishing it again.
                Interlocked.Increment(ref _epoch);
                st.KeyProtected = null;
                st.SecretProtected = null;
                st.GraceProtected = null;
                st.CooldownUntil = null;
                // Only a successful release sets `Released`; `ServerReason` then hides
                // reactivation reasons while no key is stored.
                if (ok) st.Released = true;
            }
            else if (reason == "cooldown" && cooldown != null)
            {
                // A cooldown refusal keeps the key and records when the next move is allowed.
                st.CooldownUntil = cooldown;
            }
            LicenseStore.Save(st);
            // The returned cooldown is null unless the server sent a parseable time.
            result = new LicenseActionResult(ok, reason, ParseIso(cooldown));
        }
        finally { _actionGate.Release(); }
        await RefreshAsync();
        return result;
    }

    /// <summary>
    /// Missing counts default to 0 used of a limit of 2; the reply's signed proof is returned as
    /// the grace token candidate.
    /// </summary>
    private async Task<(bool licensed, int used, int limit, string? plan, DateTime? expires, DateTime? paidUntil, string? reason, GraceToken? token)> UsageAsync(string? key, string? secret)
    {
        var r = await CallAsync("usage_status", new Dictionary<string, object?>
        {
            ["p_key"] = key ?? "", ["p_secret"] = secret ?? "", ["p_secure"] = true,
            ["p_app_version"] = AppVersion, ["p_device_label"] = DeviceIdentity.DeviceLabel,
        });
        return (Bool(r.Body, "licensed"), Int(r.Body, "free_used") ?? 0, Int(r.Body, "free_limit") ?? 2,
                Str(r.Body, "plan"), ParseIso(Str(r.Body, "expires_at")), ParseIso(Str(r.Body, "paid_until")),
                Str(r.Body, "reason"), r.Proof);
    }

    private static Task<RpcReply> CallAsync(string fn, Dictionary<string, object?> args,
        CancellationToken ct = default)
    {
        // Adds the product and device id to the caller's dictionary before signing, so every RPC
        // carries them.
        args["p_product"] = "tiktok";
        args["p_device"] = DeviceIdentity.DeviceId;
        return SignedRpc.CallAsync(fn, args, ct);
    }

    /// <summary>
    /// Three levels: key-level failures forget key, secret and grace; "device_moved" keeps the key
    /// but drops secret and grace; "expired" drops only the grace.
    /// </summary>
    private static void ApplyKeyFailure(LicenseState st, string reason)
    {
        switch (reason)
        {
            case "revoked":
            case "bound_other":
            case "not_found":
            case "not_bound_here":
            case "free":
                // The key is no longer usable here: forget it with its secret and cached verdict.
                st.KeyProtected = null;
                st.SecretProtected = null;
                st.GraceProtected = null;
                break;
            case "device_moved":
                st.SecretProtected = null;
                st.GraceProtected = null;
                break;
            case "expired":
                st.GraceProtected = null;
                break;
        }
        // Any reason is recorded, including ones the switch does not act on, such as "unknown".
        st.LastKeyReason = reason;
        LicenseStore.Save(st);
    }

    /// <summary>
    /// The last recorded key failure; otherwise a stored key reads as not bound here.
    /// No key and no reason = a fresh install.
    /// </summary>
    private static string? KeyReason(LicenseState st, string? key)
    {
        if (!string.IsNullOrEmpty(st.LastKeyReason)) return st.LastKeyReason;
        return string.IsNullOrEmpty(key) ? null : "not_bound_here";
    }

    /// <summary>
    /// Once this device has released its key and holds none, "needs_reactivate" and
    /// "device_moved" no longer apply and are dropped; other reasons stay visible.
    /// </summary>
    internal static string? ServerReason(LicenseState st, string? key, string? reason)
        => st.Released && string.IsNullOrEmpty(key) && reason is "needs_reactivate"
            or "device_moved" ? null : reason;

    /// <summary>
    /// Without an expiry the server's paid-until is used as given. Example: "month" plan expiring
    /// at E with no paid-until shows E minus `RenewalBuffer`; any value after E is capped at E.
    /// </summary>
    internal static DateTime? PaidUntilOf(string? plan, DateTime? expires, DateTime? paidUntil)
    {
        if (expires is not { } e) return paidUntil;
        var shown = paidUntil ?? (plan is "month" or "year" ? e - LicenseConfig.RenewalBuffer : e);
        return shown > e ? e : shown;
    }

    internal static GraceCheck EvaluateGrace(LicenseState st, string? secret, long? trustedNow = null)
    {
        // The token is read with the current secret; without a readable token there is no offline
        // grant.
        var token = LicenseStore.ReadGrace(st, secret).Token;
        // The token must come from a `usage_status` reply and its signature must verify for this
        // device id.
        if (token == null
            || token.Fn != "usage_status"
            || !SignedRpc.VerifyProof(token, DeviceIdentity.DeviceId, "tiktok"))
            return new GraceCheck(false, "offline_no_grace");
        try
        {
            // A body that is not base64 JSON throws and ends in the catch as "offline_no_grace".
            using var doc = JsonDocument.Parse(Convert.FromBase64String(token.BodyB64));
            var o = doc.RootElement;
            if (!Bool(o, "licensed")) return new GraceCheck(false, "offline_no_grace");
            // Earlier tokens lack secret_hash and stay secret-agnostic.
            if (Str(o, "secret_hash") is { } signedHash && !SecretHashMatches(secret, signedHash))
                return new GraceCheck(false, "offline_no_grace");
            // Device clock rolled back before the verdict → unverifiable.
            if ((trustedNow ?? TrustedClock.Now) is not { } clk
                || clk < token.Ts - (long)LicenseConfig.ClockSkew.TotalSeconds)
                return new GraceCheck(false, "offline_unverified");
            // With token time T: a clock earlier than T minus `ClockSkew` is "offline_unverified",
            // and one later than T plus `OfflineGrace` is "offline_too_long".
            if (clk - token.Ts > (long)LicenseConfig.OfflineGrace.TotalSeconds)
                return new GraceCheck(false, "offline_too_long");
            // Using the later of clock and T keeps a clock that lags slightly behind T from
            // passing an expiry that T has already reached.
            var trustedToday = DateTimeOffset.FromUnixTimeSeconds(Math.Max(clk, token.Ts)).UtcDateTime;
            if (ParseIso(Str(o, "expires_at")) is { } exp && trustedToday > exp)
                return new GraceCheck(false, "offline_expired");
            return new GraceCheck(true, "offline_grace", Str(o, "plan"), ParseIso(Str(o, "expires_at")), ParseIso(Str(o, "paid_until")));
        }
        catch { return new GraceCheck(false, "offline_no_grace"); }
    }

    /// <summary>The form the server puts in signed verdicts: the first 16 lowercase hex chars of SHA-256(secret).</summary>
    internal static bool SecretHashMatches(string? secret, string reported)
    {
        // Hashes the UTF-8 secret with SHA-256 and keeps the first 16 hex digits, lowercased.
        var mine = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret!)))[..16].ToLowerInvariant();
        // Length is checked first; the compare runs in fixed time and ignores the case of the
        // reported value.
        return reported.Length == 16
            && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(mine), Encoding.ASCII.GetBytes(reported.ToLowerInvariant()));
    }

    /// <summary>
    /// Status is assigned directly when no UI thread is set or this is the UI thread; otherwise the
    /// assignment and event are posted there, so a later read on the calling thread may still see
    /// the old value.
    /// </summary>
    private void Publish(LicenseStatus s)
    {
        if (_ui is null || _ui.HasThreadAccess)
        {
            Status = s;
            StatusChanged?.Invoke();
            return;
        }
        _ui.Post(() =>
        {
            Status = s;
            StatusChanged?.Invoke();
        });
    }

    /// <summary>
    /// Trims, uppercases and keeps only ASCII letters, digits and '-'; null gives "". Example: "
    /// tsd ab-1 " → "TSDAB-1".
    /// </summary>
    public static string NormalizeKey(string? raw) =>
        new string((raw ?? "").Trim().ToUpperInvariant().Where(c => char.IsAsciiLetterOrDigit(c) || c == '-').ToArray());

    /// <summary>
    /// Pulls a key out of free-form input: the first TSD plus five five-character groups,
    /// separators tolerant, text glued to either side cut off.
    /// </summary>
    public static string? ExtractKey(string? raw)
    {
        // Input is uppercased first, so lowercase keys match. Example: "key: tsd
        // abcde.fghij-klmno_pqrst/uvwxy" → "TSD-ABCDE-FGHIJ-KLMNO-PQRST-UVWXY".
        var m = KeyPattern.Match((raw ?? "").ToUpperInvariant());
        return m.Success ? "TSD-" + string.Join("-", Enumerable.Range(1, 5).Select(i => m.Groups[i].Value)) : null;
    }

    /// `[^A-Z0-9]{0,3}` glues TSD and the groups loosely,
    /// `(?![A-Z0-9])` keeps the fifth group from being cut short.
    private static readonly Regex KeyPattern = new(
        Regex.Escape("TSD")
        + @"[^A-Z0-9]{0,3}([A-Z0-9]{5})[^A-Z0-9]{0,3}([A-Z0-9]{5})[^A-Z0-9]{0,3}([A-Z0-9]{5})[^A-Z0-9]{0,3}([A-Z0-9]{5})[^A-Z0-9]{0,3}([A-Z0-9]{5})(?![A-Z0-9])",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Keeps the last four characters; a null, empty or shorter key gives "". Example: "...-UVWXY"
    /// → "••••-VWXY".
    /// </summary>
    private static string Mask(string? key) => !string.IsNullOrEmpty(key) && key.Length >= 4 ? "••••-" + key[^4..] : "";

    /// <summary>
    /// A time without a zone is read as UTC and the result is in UTC; null or unparseable text
    /// gives null.
    /// </summary>
    private static DateTime? ParseIso(string? s) =>
        DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : null;

    // --- minimal JSON navigation on System.Text.Json ---
    private static string? Str(JsonElement o, string p) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Only a JSON `true` counts; a missing property, `false` or the string "true" all give false.
    /// </summary>
    private static bool Bool(JsonElement o, string p) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Gives null for a missing property, a non-number, a fraction, or a value outside the int
    /// range.
    /// </summary>
    private static int? Int(JsonElement o, string p) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;
}
