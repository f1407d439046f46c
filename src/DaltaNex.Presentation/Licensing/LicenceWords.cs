/*
 * Turns licence state and licence-server reason codes into the sentences the user reads. Fixed
 * wording is kept as constants, and the methods switch on a reason string or on fields of
 * LicenceFacts (Checked, Licensed, Plan, FreeLimit, Reason, HasKey). Some methods return plain
 * strings and others return an AccountInlineMessage, which pairs the text with a flag.
 * AfterCheckout and CheckoutProblem fall back on KeyProblem, and AfterCheckout strips a
 * "paid_not_activated:" prefix before passing the rest of the code to KeyProblem. Day and Reset
 * convert UTC instants into a given zone, or into the PC's local zone when none is given. Every
 * member is static and keeps no state, so calls can come in any order.
 */
using System;
using System.Globalization;

namespace DaltaNex.Presentation.Licensing;

/// <summary>
/// Every licensing sentence a free or half-paid user reads, in one place, so wording never
/// drifts between screens.
/// </summary>
public static class LicenceWords
{
    /// <summary>
    /// PreviousReminder inserts this constant, but the Billing replies spell the address out as
    /// literal text, so changing it means editing those sentences as well.
    /// </summary>
    public const string SupportEmail = "support@vendor.example";

    public const string TermsUrl = "https://app.vendor.example/terms/";
    public const string PrivacyUrl = "https://app.vendor.example/privacy/";
    public const string RefundPolicyUrl = "https://app.vendor.example/refund-policy/";

    /// <summary>
    /// This is display text for the key box only. Nothing in this class checks a key against this
    /// layout.
    /// </summary>
    public const string KeyPlaceholder = "TSD-XXXXX-XXXXX-XXXXX-XXXXX-XXXXX";
    /// <summary>
    /// The 7-day figure is also written as a literal in MoveDetail, LifetimeHint and KeyProblem's
    /// "cooldown" text, so all four must be changed together.
    /// </summary>
    public const string KeyHint = "The key locks to this PC. You can move it to another PC once every 7 days.";
    public const string KeyUnlocks = "A key unlocks unlimited downloads on this PC.";

    public const string UsedUp =
        "You've used today's free downloads. Dramas you took on earlier days stay free to download again.";
    public const string FreeOffline = "Free · today's free count can't be checked while offline";
    /// <summary>
    /// This matches Reset, which counts down to the next UTC midnight rather than local midnight.
    /// </summary>
    public const string ResetTip = "Free downloads reset every day at midnight UTC";
    public const string Activated = "Activated. Unlimited downloads on this PC.";
    public const string MovedOff = "Key moved off this PC. Activate it on your other PC to use it there.";
    public const string CheckingPlan = "Checking your plan…";
    /// <summary>
    /// Shown under the offers card while prices come down.
    /// </summary>
    public const string LoadingPrices = "Loading prices…";

    /// <summary>
    /// Shown under the offers card when prices cannot be loaded.
    /// </summary>
    public const string PricesFailed = "Couldn't load prices. Check your connection.";
    public const string AlreadyBought = "Already bought?";
    public const string PasteKey = "Paste your key above.";
    public const string CheckoutNote = "Checkout runs in your browser — the app never sees your card.";
    public const string SmallPrint = "One key per PC · All sales are final";
    public const string WaitingTitle = "Waiting for your payment";
    public const string WaitingText =
        "Finish checkout in your browser. DaltaNex activates automatically when your payment goes through.";
    /// <summary>
    /// AfterCheckout reuses this for the "emailed" and "expired_check_email" reasons, Refunded for
    /// "refunded", and StoppedWaiting for "stopped" and "still_waiting". StoppedWaiting is the only
    /// one of these passed with a false flag.
    /// </summary>
    public const string KeyEmailed = "Your key was emailed. Paste it in the box above.";
    public const string Refunded = "This payment was refunded.";
    public const string StoppedWaiting = "Stopped waiting. If you paid, your key is in your email.";
    public const string MoveQuestion = "Move your key off this PC?";
    public const string MoveDetail =
        "This PC goes back to the free plan right away. You'll paste the key on the other PC: copy it first if you don't have it. You can move a key once every 7 days.";
    public const string MovePauses = "Downloads in progress will pause";
    public const string MovedOffPaused =
        "Downloads in progress are paused; resumed, they download on the free plan.";
    public const string MoveOffline = "Connect to the internet to release this PC.";
    public const string LifetimeHint = "One PC at a time · move once every 7 days";
    public const string SupportCopied = "Support info copied · Share this only with support";
    public const string PlanEnded = "Your plan has ended";

    /// <summary>
    /// Matching is exact and case-sensitive. An unrecognised plan code gives null so each caller
    /// picks its own fallback. For example, Subtitle falls back to "Licensed".
    /// </summary>
    public static string? PlanName(string plan) => plan switch
    {
        "month" => "Monthly",
        "year" => "Yearly",
        "life" => "Lifetime",
        "life3" => "Lifetime (3 PCs)",
        _ => null,
    };

    /// <summary>The short status line shown under the account name ("Monthly · unlimited…").</summary>
    public static string Subtitle(LicenceFacts facts)
    {
        // A null facts throws here, before any field is read.
        ArgumentNullException.ThrowIfNull(facts);
        // Until the first check finishes, this line wins over Licensed, so the user sees
        // CheckingPlan and not a plan the check may still overturn.
        if (!facts.Checked) return CheckingPlan;
        // Plan "year" gives "Yearly · unlimited downloads on this PC". A plan code PlanName
        // doesn't know gives "Licensed · unlimited downloads on this PC".
        if (facts.Licensed) return $"{PlanName(facts.Plan) ?? "Licensed"} · unlimited downloads on this PC";
        // Every checked, unlicensed state ends here, whatever the Reason. FreeLimit is inserted as
        // it stands, so 3 reads "Free plan · 3 new dramas a day".
        return $"Free plan · {facts.FreeLimit} new dramas a day";
    }

    /// <summary>
    /// A date as the user reads it ("May 17, 2026"), in the given or the PC's own time zone.
    /// </summary>
    public static string Day(DateTimeOffset utc, TimeZoneInfo? zone = null)
    {
        // ConvertTime keeps the same instant and changes only the offset, so the calendar day is
        // the zone's own. For example, 23:30 UTC falls on the next day in a UTC+2 zone.
        var t = TimeZoneInfo.ConvertTime(utc, zone ?? TimeZoneInfo.Local);
        // The pattern fixes the order as month, day, year. The current culture supplies only the
        // abbreviated month name.
        return t.ToString("MMM d, yyyy", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// When today's free downloads reset, in the user's own clock. "Resets at 03:00" when the next
    /// UTC midnight falls on today's local date; otherwise "Resets tomorrow at 03:00".
    /// </summary>
    public static string Reset(DateTimeOffset nowUtc, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        // Taking UtcDateTime.Date drops the time of day, and adding one day gives the next UTC
        // midnight strictly after now. At exactly 00:00 UTC, this is the midnight 24 hours later.
        var nextMidnightUtc = new DateTimeOffset(nowUtc.UtcDateTime.Date.AddDays(1), TimeSpan.Zero);
        // In a UTC+3 zone, that UTC midnight reads as 03:00 local.
        var nextMidnight = TimeZoneInfo.ConvertTime(nextMidnightUtc, zone);
        // Now is converted into the same zone so that both calendar dates are compared on one
        // clock.
        var now = TimeZoneInfo.ConvertTime(nowUtc, zone);
        // "t" is the culture's short time pattern, so the same instant can read "03:00" or "3:00
        // AM".
        var time = nextMidnight.ToString("t", CultureInfo.CurrentCulture);
        // Date here is the zone's clock date. At 22:15 UTC in UTC+3, it is 01:15 local and the
        // reset falls at 03:00 the same local day, giving "Resets at 03:00". At 20:00 UTC, it is
        // 23:00 local and 03:00 falls the next local day, giving "Resets tomorrow at 03:00".
        return nextMidnight.Date == now.Date ? $"Resets at {time}" : $"Resets tomorrow at {time}";
    }

    /// <summary>
    /// What a licence-server reason means, for paste-a-key attempts.
    /// </summary>
    public static string KeyProblem(string? reason) => reason switch
    {
        "not_found" => "That key doesn't exist — check it for typos.",
        "bound_other" =>
            "This key is already active on another PC. Release it there first, then activate it here.",
        "cooldown" =>
            "This key was moved recently — it can move to another PC once every 7 days.",
        "rate_limited" => "Too many attempts right now — wait a minute and try again.",
        "network" or "offline" =>
            "Couldn't reach the licence server. Check your internet connection and try again.",
        "update_required" => "Please update DaltaNex to the latest version to use your key.",
        "expired" =>
            "This key's plan has ended — choose a plan to keep unlimited downloads, or contact support if you think this is a mistake.",
        "too_many_activations" =>
            "This key was activated too many times today. Try again tomorrow, or contact support if that wasn't you.",
        "revoked" => "This key has been turned off. Contact support if you think this is a mistake.",
        "bad_product" => "That key is for a different product.",
        "empty" => "Enter your licence key.",
        "no_key" => "There's no licence key on this PC yet.",
        _ => $"Couldn't complete that ({reason ?? "unknown"}). Please try again.",
    };

    /// <summary>
    /// Why this PC was dropped to the free plan, or null when it's licensed.
    /// </summary>
    public static string? StatusProblem(LicenceFacts facts)
    {
        // A null facts throws here, before any field is read.
        ArgumentNullException.ThrowIfNull(facts);
        // Null is returned both while the first check runs and once the PC is licensed, so callers
        // show no problem line in either case.
        if (!facts.Checked || facts.Licensed) return null;
        // For "device_moved" and "needs_reactivate", HasKey chooses between two causes. A saved
        // key means the key went to another PC, and no key means the saved key couldn't be read.
        // Any reason not listed returns null, so an unlicensed PC with an unknown reason shows no
        // explanation. The 72 hours in "offline_too_long" is only text here and is not computed.
        return facts.Reason switch
        {
            "device_moved" or "needs_reactivate" => facts.HasKey
                ? "This PC needs to be activated again. Your key was activated on another PC."
                : "Windows couldn't read your saved key. Enter it again.",
            "not_bound_here" =>
                "This key is now active on another PC, so this PC is back on the Free plan. To use it here, move it off that PC first, then enter it here.",
            "revoked" => "This key has been turned off. Contact support if you think this is a mistake.",
            "offline_clock" =>
                "Your PC's clock is wrong. Set the right date and time in Windows, then try again.",
            "offline_no_grace" =>
                "Couldn't reach the licence server to confirm your plan, so this PC is on the Free plan for now. Connect to the internet — your plan comes back as soon as it's confirmed.",
            "offline_too_long" =>
                "You've been offline for more than 72 hours — connect to the internet to keep your licence active.",
            "offline_unverified" =>
                "Can't check your licence right now. Check your internet connection and try again — your plan comes back as soon as it's confirmed.",
            "offline_expired" =>
                "Your plan's paid period has ended. Connect to the internet to check for a renewal.",
            "update_required" => "Please update DaltaNex to the latest version to use your key.",
            _ => null,
        };
    }

    /// <summary>
    /// The reminder beside an earlier subscription that keeps billing until it is cancelled.
    /// Without a key on this PC, it points to the purchase's own emails or to support instead.
    /// </summary>
    public static string PreviousReminder(string plan, bool hasKey) => hasKey
        ? $"Your earlier {plan} subscription keeps billing until you cancel it. Cancel old subscription emails you its billing link."
        : $"Your earlier {plan} subscription keeps billing until you cancel it. This PC has no key now, so its billing link can't be emailed from here: cancel it from that purchase's receipt or billing email, or email {SupportEmail}. Then hide this reminder.";

    /// <summary>
    /// Every reply to a billing-link request, into copy a user can act on. <paramref name="previous"/>
    /// switches the positive sentence to the one for an earlier subscription.
    /// </summary>
    public static AccountInlineMessage Billing(string reply, bool previous = false) => reply switch
    {
        "emailed" when previous => new AccountInlineMessage(
            "We emailed the billing link for your earlier subscription to the address used for that purchase. Open it and choose Cancel plan.", false),
        "emailed" => new AccountInlineMessage(
            "We emailed a secure link to the address you used at checkout. Open it to update your card, see invoices or cancel.", false),
        "no_customer" => new AccountInlineMessage(
            "This key wasn't bought by card. Billing question? Email support.", true),
        "rate_limited" => new AccountInlineMessage(
            "Try again in a few minutes. A billing link was sent a moment ago.", true),
        "prev_not_included" => new AccountInlineMessage(
            "Your earlier subscription was bought with a different email address, so its link wasn't included. Cancel it from that purchase's receipt or billing email, or email support@vendor.example.", true),
        "no_key" => new AccountInlineMessage("There's no licence key on this PC.", true),
        "no_license" or "missing_id" =>
            new AccountInlineMessage("No active licence was found on this PC.", true),
        "no_email" => new AccountInlineMessage(
            "There's no email address on this purchase — email support@vendor.example to manage it.", true),
        "network" => new AccountInlineMessage(
            "Couldn't reach the billing server — check your connection and try again.", true),
        _ => new AccountInlineMessage(
            "Couldn't open billing right now — please try again, or contact support.", true),
    };

    /// <summary>
    /// The first line of the panel after checkout ends without this PC being activated.
    /// </summary>
    public static AccountInlineMessage AfterCheckout(string reason) => reason switch
    {
        "emailed" or "expired_check_email" => new AccountInlineMessage(KeyEmailed, true),
        "refunded" => new AccountInlineMessage(Refunded, true),
        "stopped" or "still_waiting" => new AccountInlineMessage(StoppedWaiting, false),
        _ when reason.StartsWith("paid_not_activated:", StringComparison.Ordinal) =>
            new AccountInlineMessage(
                "Payment received, but this PC wasn't activated. " + KeyProblem(reason["paid_not_activated:".Length..])
                + " Your key is in your email.", true),
        _ => new AccountInlineMessage(KeyProblem(reason), true),
    };

    /// <summary>The message for a checkout that did not open, by the name the app returns.</summary>
    public static AccountInlineMessage CheckoutProblem(string reason) => reason switch
    {
        "network" => new AccountInlineMessage("Couldn't open checkout. Check your connection and try again.", true),
        "rate_limited" => new AccountInlineMessage(KeyProblem("rate_limited"), true),
        "unavailable" => new AccountInlineMessage(
            "Checkout isn't available right now. Please try again later, or email support.", true),
        _ => new AccountInlineMessage("Couldn't open checkout. Please try again.", true),
    };
}
