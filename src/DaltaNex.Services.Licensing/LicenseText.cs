/*
 * Turns licence reason codes, plan values, billing result codes and a LicenseStatus into the
 * strings the UI shows. Summary, Chip and ChipName choose their text by testing Checked first,
 * then Licensed, then the offline or free-count fields. Dates and CardNotice build extra clauses
 * that are chained onto a base line, with Join putting a space between them. Every time or date is
 * shown in local time and the current culture, through Day or ResetTime, so the same status can
 * read differently on PCs set up differently. Unknown reason and billing codes fall through to
 * general wording and never throw.
 */
namespace DaltaNex.Services.Licensing;

/// <summary>
/// The licensing copywriting: licence failure reasons, plan names, the daily reset time,
/// status lines, chip labels, card notices and billing results.
/// </summary>
public static class LicenseText
{
    /// <summary>
    /// CardNotice shows this only when the reason is "expired", the PC is unlicensed and a key is
    /// still stored; any other expired case falls through to Reason's wording.
    /// </summary>
    public const string ExpiredWithKey =
        "Your plan has ended, so this PC is back on the Free plan. If a card payment failed, click Manage " +
        "subscription — we'll email you a billing link to update your card, and unlimited downloads " +
        "come back as soon as the payment goes through. To buy a new plan instead, click Upgrade.";

    /// <summary>
    /// CardNotice uses this for device_moved or needs_reactivate, and only when the PC is
    /// unlicensed and holds no key, so there is no stored key to activate again.
    /// </summary>
    public const string LostLicenceFile =
        "This PC's licence details were lost or damaged, so it's on the Free plan for now. " +
        "Click Enter a licence key and enter your key again (it's in your purchase email) " +
        "to get your plan back.";

    /// <summary>
    /// The reminder texts in CardNotice use this constant, but Billing writes the same words out
    /// literally, so renaming the button means changing both places.
    /// </summary>
    public const string HideReminderLabel = "Hide reminder";

    /// <summary>
    /// Starts with a space because it is added straight after the full stop of the emailed billing
    /// messages.
    /// </summary>
    private const string OneEmailAnHour =
        " If you asked in the last hour, the email we already sent is the one to use — we don't send a second one within the hour.";

    /// <summary>
    /// Maps a server or local reason code to one sentence. A null or unknown code reaches the last
    /// arm, which echoes it back: Reason("boom") gives "Couldn't complete that (boom). Please try
    /// again.", and a null code shows "unknown" in its place.
    /// </summary>
    public static string Reason(string? r) => r switch
    {
        "not_found" => "That key doesn't exist — check it for typos.",
        "not_bound_here" => "This key is now active on another PC, so this PC is back on the Free plan. " +
                             "To use it here, deactivate it on that PC first (Settings ▸ Deactivate this PC), " +
                             "then enter the key here.",
        "free" => "This key was released from this PC. To use it here again, enter the key below.",
        "revoked" => "This key has been turned off. Contact support if you think this is a mistake.",
        "expired" => "This key's plan has ended — choose a plan to keep unlimited downloads, " +
                      "or contact support if you think this is a mistake.",
        "bound_other" => "This key is already active on another PC. Release it there first (Settings ▸ " +
                          "Deactivate this PC — a key can move once every 7 days), then activate it here.",
        "cooldown" => "This key was moved recently — it can move to another PC once every 7 days.",
        "network" or "offline" => "Couldn't reach the licence server. Check your internet connection and try again.",
        // Offline-grace reasons: offline_no_grace = no token at all; offline_too_long = last sync
        // beyond the accepted window; offline_clock = this PC's date/time can't be trusted.
        "offline_no_grace" => "Couldn't reach the licence server to confirm your plan, so this PC is on the " +
                                "Free plan for now. Connect to the internet — your plan comes back as soon as it's confirmed.",
        "offline_too_long" => "You've been offline for more than 72 hours — connect to the internet to keep your licence active.",
        "offline_clock" => "Your PC's date or time looks wrong, so your plan can't be confirmed offline. Set " +
                             "the clock right (Windows Settings ▸ Time & language) or connect to the internet.",
        "offline_unverified" => "Can't check your licence right now. Check your internet connection and try again " +
                                  "— your plan comes back as soon as it's confirmed.",
        "offline_expired" => "Your plan's paid period has ended. Connect to the internet to check for a renewal.",
        "too_many_activations" => "This key was activated too many times today. Try again tomorrow, or contact " +
                                    "support if that wasn't you.",
        "update_required" => "Please update TikTok ShortDrama Downloader to the latest version to use your key.",
        "device_moved" => "This key was activated on another PC. Activate it again here to continue.",
        "needs_reactivate" => "Please activate your key again on this PC.",
        "rate_limited" => "Too many attempts right now — wait a minute and try again.",
        "empty" => "Enter your licence key.",
        "no_key" => "There's no licence key on this PC yet.",
        "bad_product" => "That key is for a different product.",
        _ => "Couldn't complete that (" + (r ?? "unknown") + "). Please try again.",
    };

    /// <summary>The customer-facing name of a wire plan value. Unknown → null so callers fall back safely.</summary>
    public static string? PlanName(string? plan) => plan switch
    {
        "month" => "Monthly",
        "year" => "Yearly",
        "life" => "Lifetime",
        "life3" => "Lifetime (3 PCs)",
        _ => null,
    };

    /// <summary>The local clock time at which the next UTC day begins, in the user's current culture.</summary>
    public static string ResetTime()
    {
        // UtcNow.Date is the start of today in UTC, so adding one day gives the next UTC midnight.
        var tomorrowUtc = DateTime.UtcNow.Date.AddDays(1);
        // Marks the value as UTC before converting it, so ToLocalTime shifts it by the local
        // offset; in UTC+2 the next UTC midnight comes out as 02:00 local time.
        var local = DateTime.SpecifyKind(tomorrowUtc, DateTimeKind.Utc).ToLocalTime();
        // "t" is the culture's short time pattern, for example 2:00 AM in en-US or 02:00 in de-DE.
        return local.ToString("t", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// The order of the tests matters. An unchecked status always reads as checking. A licensed one
    /// names its plan and adds either the offline note or the suffix from Dates. Only an unlicensed
    /// status reads the free-count fields.
    /// </summary>
    public static string Summary(LicenseStatus s)
    {
        if (!s.Checked) return "Checking your plan…";
        if (s.Licensed)
            return s.Offline ? s.PlanName + " · offline (works up to 72 h without internet)" : s.PlanName + LicenseText.Dates(s);
        // The numbers are shown only when the count is known; FreeUsedToday 2 with FreeLimit 3
        // gives "Free · 2 of 3 dramas used today".
        return s.FreeCountUnknown
            ? $"Free · today's free count can't be checked while offline"
            : $"Free · {s.FreeUsedToday} of {s.FreeLimit} dramas used today";
    }

    /// <summary>
    /// Unlike Summary, this method never looks at Checked or Licensed and reads only the free-plan
    /// fields. The known-count form also gives the local reset time from ResetTime.
    /// </summary>
    public static string FreeLine(LicenseStatus s) => s.FreeCountUnknown
        ? $"{s.FreeLimit} new dramas a day · today's count can't be checked while offline. Upgrade for unlimited."
        : $"{s.FreeUsedToday} of {s.FreeLimit} new dramas used today · resets at {ResetTime()}. Upgrade for unlimited.";

    /// <summary>
    /// This is the short form for the plan chip. The free case shows FreeRemaining instead of used
    /// and limit, and the licensed case returns PlanName with the null-forgiving operator.
    /// </summary>
    public static string Chip(LicenseStatus s)
    {
        if (s.Checked)
        {
            if (!s.Licensed)
                return s.FreeCountUnknown ? "Free · offline" : $"Free · {s.FreeRemaining} left today";
            return s.PlanName!;
        }
        // Any unchecked status shows an ellipsis, which matches ChipName's "Plan: checking".
        return "…";
    }

    // ---- Accessible name for the plan chip: names its action, not just its value. ----
    public static string ChipName(LicenseStatus s) => s.Checked
        ? (s.Licensed ? "Plan: " + LicenseText.Chip(s) + " — open Plan & licence"
            : "Plan: " + LicenseText.Chip(s) + " — Upgrade")
        : "Plan: checking";

    /// <summary>
    /// Builds the date suffix that Summary adds. Without ExpiresAt the suffix is empty, and plans
    /// other than month and year show a single end date.
    /// </summary>
    public static string Dates(LicenseStatus s)
    {
        if (s.ExpiresAt is not { } paidThrough) return "";
        var renews = s.Plan is "month" or "year";
        if (!renews)
            return " · until " + Day(paidThrough);
        // When PaidUntil equals ExpiresAt, the paid period and the cutoff are the same, so one
        // date is shown.
        if (s.PaidUntil == paidThrough)
            return " · valid until " + Day(paidThrough);
        // With no PaidUntil, the paid date is taken as ExpiresAt minus
        // LicenseConfig.RenewalBuffer; a three-day buffer would put it three days before expiry.
        var paidUntil = s.PaidUntil ?? paidThrough - LicenseConfig.RenewalBuffer;
        // Up to and including the paid date the suffix reads "paid until". After that date it
        // warns that renewal is due and still shows the ExpiresAt cutoff.
        return System.DateTime.UtcNow <= paidUntil
            ? " · paid until " + Day(paidUntil)
            : " · renewal due · works until " + Day(paidThrough);
    }

    /// <summary>
    /// Builds the card in three layers: a sentence for the reason, then a cooldown clause, then a
    /// reminder about an earlier subscription. Join chains these, so the result is null only when
    /// all three are absent.
    /// </summary>
    public static string? CardNotice(LicenseStatus s, bool prevNotIncluded = false)
    {
        // The switch arms are tried in order, and their when guards decide which arm applies. If a
        // guard fails, the code falls to the last arm, which uses Reason's wording only for a
        // checked, unlicensed status.
        string? text = s.Reason switch
        {
            "offline_grace" => "You're offline — your plan keeps working for up to 72 hours without internet.",
            "active" or "no_key" or "free" or "checking" => null,  // nothing to say, or already named on the chip
            "offline" => "Couldn't reach the licence server — free downloads need an internet connection.",
            "expired" when !s.Licensed && s.HasKey => LicenseText.ExpiredWithKey,
            "device_moved" or "needs_reactivate" when !s.Licensed && !s.HasKey => LicenseText.LostLicenceFile,
            _ => !s.Licensed && s.Checked ? LicenseText.Reason(s.Reason) : null,
        };
        // This clause is added only while a key is present and CooldownUntil is still in the
        // future. Its moment is shown in local time, with month, day and clock time.
        if (s.HasKey && s.CooldownUntil is { } movableFrom && movableFrom > System.DateTime.UtcNow)
            text = Join(text,
                "This key can move to another PC from " +
                movableFrom.ToLocalTime().ToString("MMM d, h:mm tt", System.Globalization.CultureInfo.CurrentCulture) + ".");
        // PlanName gives null for a missing or unknown plan, and then no reminder is added. The
        // different-email text comes first, then the no-key text. The Cancel old subscription
        // prompt appears only when a key is present.
        if (PlanName(s.PrevSubPlan) is { } prevPlan)
            text = Join(text, prevNotIncluded
                ? $"Your earlier {prevPlan} subscription was bought with a different email address, so its billing link can't be emailed from here. " +
                  $"Cancel it from that purchase's receipt or billing email, or email support@helpdesk.example — then click {HideReminderLabel}."
                : !s.HasKey
                    ? $"Your earlier {prevPlan} subscription keeps billing until you cancel it. This PC has no licence key now, so its billing link " +
                      $"can't be emailed from here — cancel it from that purchase's receipt or billing email, or email support@helpdesk.example " +
                      $"and we'll cancel it for you. Then click {HideReminderLabel}."
                    : "Your earlier " + prevPlan + " subscription keeps billing until you cancel it — click Cancel old subscription " +
                      "and we'll email you its billing link.");
        return text;
    }

    /// <summary>
    /// Maps a billing result code to a message. For codes that have two forms, previous switches to
    /// wording about the earlier subscription; prev_not_included, no_email, network and
    /// rate_limited ignore it.
    /// </summary>
    public static string Billing(string? r, bool previous = false) => r switch
    {
        "emailed" => previous
            ? "We emailed the billing link for your earlier subscription to the address used for that purchase — open it " +
              "and choose Cancel plan. (If that subscription has already ended, there's no link for it and nothing more to do.)" +
              OneEmailAnHour
            : "We emailed a secure billing link to the address you used at checkout — open it to cancel, update your card " +
              "or see invoices." + OneEmailAnHour,
        "no_key" => previous
            ? "This PC has no licence key now, so the earlier subscription's billing link can't be emailed from here. If you're " +
              "still being billed for it, cancel it from that purchase's receipt or billing email, or email " +
              "support@helpdesk.example and we'll cancel it for you — then click Hide reminder."
            : "There's no licence key on this PC.",
        "prev_not_included" =>
            "Your earlier subscription was bought with a different email address, so its cancel link wasn't included in our " +
            "billing email. To cancel it, use the receipt or billing email from that purchase, or email support@helpdesk.example " +
            "and we'll cancel it for you. Once it's cancelled, click Hide reminder.",
        "no_customer" => previous
            ? "This PC's current licence wasn't bought with a card, so the earlier subscription's billing link can't be sent from " +
              "here. If you're still being billed for it, email support@helpdesk.example and we'll cancel it for you."
            : "This licence wasn't bought with a card, so there's no subscription to manage.",
        "no_license" or "missing_id" => previous
            ? "This PC's licence couldn't be confirmed, so the earlier subscription's billing link can't be sent from here. If " +
              "you're still being billed for it, email support@helpdesk.example and we'll cancel it for you."
            : "No active licence was found on this PC.",
        "no_email" => "There's no email address on this purchase — email support@helpdesk.example to manage it.",
        "network" => "Couldn't reach the billing server — check your connection and try again.",
        "rate_limited" => "Too many attempts right now — wait a minute and try again.",
        _ => "Couldn't open billing right now — please try again, or contact support.",
    };

    /// <summary>
    /// Converts UTC to local time before formatting, so a cutoff close to UTC midnight can show as
    /// the day before or the day after.
    /// </summary>
    static string Day(System.DateTime utc) => utc.ToLocalTime().ToString("MMM d, yyyy", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// A null first part is replaced by the new clause; otherwise the new clause is added after a
    /// space.
    /// </summary>
    static string Join(string? a, string b) => a is null ? b : a + " " + b;
}
