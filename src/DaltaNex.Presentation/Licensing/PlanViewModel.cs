using DaltaNex.Presentation.Account;
using DaltaNex.Presentation.Shell;

namespace DaltaNex.Presentation.Licensing;

/// <summary>
/// The view over <see cref="ILicence"/> for TikTok — the device licence, but presented inside
/// the one account surface rather than a window of its own.
///
/// It owns nothing: licence management has one owner. The status, the reason and its wording
/// are <see cref="ILicence.Facts"/>; the key, the checkout, the sign-out are the product's.
/// This type only decides what to show next to them.
/// </summary>
public sealed class PlanViewModel : ObservableObject
{
    /// <summary>
    /// Copying the key to the system clipboard did not happen. Presentation has no voice of its
    /// own (CopyText returns failure rather than throwing), so the refusal is a fixed line —
    /// never the exception underneath, whose type and message are internal strings.
    /// </summary>
    private const string ClipboardBusy = "Couldn't copy. Another program is using the clipboard. Try again.";

    private static readonly TimeSpan RenewalBuffer = TimeSpan.FromHours(72);

    private readonly ILicence _licence;
    private readonly ToastViewModel _toasts;
    private readonly Action<string>? _log;
    private readonly TimeProvider _time;

    private string _keyInput = "";
    private string? _keyError;
    private bool _activating;
    private string? _success;
    private bool _askingMove;
    private bool _moving;
    private string? _moveError;
    private bool _keyShown;
    private bool _supportCopied;

    private AccountInlineMessage? _billingReply;
    private bool _billingNotByCard;
    private bool _billingBusy;
    private bool _previousHidden;

    private PlansStep _plansStep;
    private IReadOnlyList<PlanOffer> _plans = Array.Empty<PlanOffer>();
    private Task? _loadingPlans;
    private PlanOffer? _buying;
    private bool _starting;
    private CancellationTokenSource? _waiting;
    private bool _waitingInTile;
    private string? _checkoutUrl;
    private AccountInlineMessage? _afterCheckout;

    private int _focusRequest;
    private AccountFocus _focusTarget;
    private int _plansRequest;

    /// <summary>Whether the licence was active the last time it changed — to notice it ending.</summary>
    private bool _licensed;

    public PlanViewModel(
        ILicence licence,
        ToastViewModel toasts,
        Action<string>? log = null,
        TimeProvider? time = null)
    {
        ArgumentNullException.ThrowIfNull(licence);
        ArgumentNullException.ThrowIfNull(toasts);
        _licence = licence;
        _toasts = toasts;
        _log = log;
        _time = time ?? TimeProvider.System;
        _licensed = licence.Facts.Licensed;
        licence.Changed += (_, _) =>
        {
            NoteEnded();
            Changed();
        };
    }

    /// <summary>Navigates to Account, shown. Set by the shell.</summary>
    public Action? ShowAccount { get; set; }

    /// <summary>Tells the customer once when a plan that was active has just expired.</summary>
    private void NoteEnded()
    {
        var facts = _licence.Facts;
        var wasLicensed = _licensed;
        // _licensed is refreshed before the checks, so the toast fires only on the change from
        // licensed to not licensed. A later Changed event in the same expired state stays quiet.
        _licensed = facts.Licensed;
        // Only an expiry is announced here. Moves, offline reasons and update requirements reach
        // the customer through ProblemNotice instead.
        if (!wasLicensed || facts.Licensed || facts.Reason != "expired")
        {
            return;
        }

        _log?.Invoke("Account: the plan ended.");
        _toasts.ShowProblem("Your plan has ended", "Account", ShowAccount);
    }

    /// <summary>Puts a line on the system clipboard: whether it did. Set by the shell.</summary>
    public Func<string, bool>? CopyText { get; set; }

    /// <summary>Starts the guided update. Set by the shell.</summary>
    public Action? UpdateApp { get; set; }

    /// <summary>Opens an https link. Set by the shell.</summary>
    public Action<string>? OpenPage { get; set; }

    /// <summary>Whether any downloads are running right now. Set by the shell.</summary>
    public Func<bool>? DownloadsRunning { get; set; }

    /// <summary>Pauses every download in progress and returns their ids. Set by the shell.</summary>
    public Func<IReadOnlyList<string>>? PauseDownloads { get; set; }

    /// <summary>Resumes downloads that were paused. Set by the shell.</summary>
    public Action<IReadOnlyList<string>>? ResumeDownloads { get; set; }

    /// <summary>The licence as it stands. Never written from here.</summary>
    public LicenceFacts Facts => _licence.Facts;

    /// <summary>The line under the title.</summary>
    public string Subtitle => LicenceWords.Subtitle(Facts);

    /// <summary>
    /// The sections that belong on this surface now, in the order the customer meets them.
    /// The surface walks this one list, so the whole of the account is decided in one place.
    /// </summary>
    public IReadOnlyList<AccountSectionSlot> Sections
    {
        get
        {
            var parts = new List<(AccountPart, string?)> { (AccountPart.TikTok, "TikTok") };
            var f = Facts;
            if (!f.Checked)
            {
                // Unverified, and the wall says so rather than letting a guess through.
                parts.Add((AccountPart.Checking, null));
            }
            else if (f.Licensed)
            {
                parts.Add((AccountPart.Plan, "Your plan"));
            }
            else
            {
                if (Tile == PlanTile.Ended)
                {
                    parts.Add((AccountPart.Plan, "Your plan"));
                }

                if (ShowsSubscription)
                {
                    parts.Add((AccountPart.Subscription, "Your subscription"));
                }

                parts.Add((AccountPart.Today, "Today"));
                parts.Add((AccountPart.Activate, "Activate a key"));
                parts.Add((AccountPart.Buy, Tile == PlanTile.Ended ? "Or choose a plan" : "Buy a key"));
            }
            parts.Add((AccountPart.ThisPc, null));

            // Only the last titled part gets the closing flag. Untitled parts such as Checking and
            // ThisPc never count as last.
            var lastTitled = parts.FindLastIndex(part => part.Item2 is not null);
            // When a notice is showing, it already heads the page, so no section takes the
            // heading. Otherwise the first titled section takes it and the rest do not.
            var showHeading = ShowsNotices;
            var slots = new List<AccountSectionSlot>(parts.Count);
            for (var i = 0; i < parts.Count; i++)
            {
                var shows = !showHeading && parts[i].Item2 is not null;
                if (shows)
                {
                    showHeading = true;
                }

                slots.Add(new AccountSectionSlot(parts[i].Item1, parts[i].Item2, shows, i == lastTitled));
            }

            return slots;
        }
    }

    /// <summary>Whether a body part is its own page now, asked by the page that draws it.</summary>
    public bool Shows(AccountPart part) => part == AccountPart.Notices
        ? ShowsNotices
        : Sections.Any(slot => slot.Part == part);

    /// <summary>The page's slot for a body part it shows — for the shell's forward buttons.</summary>
    public AccountSectionSlot? Slot(AccountPart part) => Sections.FirstOrDefault(slot => slot.Part == part);

    /// <summary>Bumped once each time the screen is asked to move its focus inward.</summary>
    public int FocusRequest => _focusRequest;

    /// <summary>Which field to receive the focus when <see cref="FocusRequest"/> rises.</summary>
    public AccountFocus FocusTarget => _focusTarget;

    /// <summary>Bumped once each time a surface asks for the plans to be shown.</summary>
    public int ShowPlansRequest => _plansRequest;

    /// <summary>The door the surface came in by chose this surface's place on its own.</summary>
    public void Opened(AccountOpening opening)
    {
        // A failed load is retried on every visit, and a load already running is not started twice
        // because LoadPlansAsync joins it. Plans that loaded once are kept for the life of this
        // object.
        if (_plansStep is PlansStep.NotLoaded or PlansStep.Failed)
        {
            _ = LoadPlansAsync();
        }

        switch (opening)
        {
            case AccountOpening.Key:
                // A licence that won't activate anywhere wants the key, not a plan to buy.
                Focus(ProblemFix is null ? AccountFocus.Key : AccountFocus.Done);
                break;
            case AccountOpening.Plans:
            case AccountOpening.OutOfFree:
                // One step to the buy, whichever door was used.
                _plansRequest++;
                Focus(AccountFocus.Done);
                break;
            default:
                Focus(AccountFocus.Done);
                break;
        }

        Changed();
    }

    /// <summary>
    /// Lets the screen be left empty between visits: what was said to the customer last time is
    /// not what the next visit should start from. The key box and the activation are the
    /// product's, and stay.
    /// </summary>
    public void Closed()
    {
        _success = null;
        _keyError = null;
        _keyShown = false;
        _supportCopied = false;
        _askingMove = false;
        _moveError = null;
        _billingReply = null;
        // Only an error note from the purchase is put away; anything else it said stays.
        if (_afterCheckout is { IsError: true })
        {
            _afterCheckout = null;
        }

        Changed();
    }

    // — the notice, and the purchase, written in one place —

    /// <summary>Whether there is a success or a problem to show at the top of the page.</summary>
    public bool ShowsNotices => SuccessNotice is not null || ProblemNotice is not null;

    /// <summary>An action that just ended well and has not been put away yet.</summary>
    public string? SuccessNotice => _success;

    /// <summary>The more important of the device problem and the previous-subscription reminder.</summary>
    public string? ProblemNotice
        => LicenceWords.StatusProblem(Facts) ?? PreviousReminder;

    /// <summary>The action that answers <see cref="ProblemNotice"/>, or null to show none.</summary>
    public AccountCommand? ProblemFix
    {
        get
        {
            var f = Facts;
            if (LicenceWords.StatusProblem(f) is not null)
            {
                return f.Reason switch
                {
                    // A key that moved or stopped being valid cannot be fixed by reading
                    // again — the one action that can is activating *this* device, and it
                    // is only offered when there is a key to deliver.
                    "device_moved" or "needs_reactivate" when f.HasKey =>
                        new AccountCommand("Activate this PC again", AccountAction.Reactivate, true),
                    "offline_no_grace" or "offline_too_long" or "offline_clock" or "offline_unverified" or "offline_expired" =>
                        new AccountCommand("Try again", AccountAction.TryAgain, true),
                    "update_required" =>
                        new AccountCommand("Update", AccountAction.UpdateApp, true),
                    _ => null,
                };
            }

            // The reminder while the paid plan is the one working, offered only when there is
            // a key to act with.
            return PreviousReminder is not null && f.HasKey
                ? new AccountCommand("Cancel old subscription", AccountAction.ManagePrevious, !_billingBusy)
                : null;
        }
    }

    /// <summary>The second action the notice offers, at the quiet weight.</summary>
    public AccountCommand? ProblemLink =>
        LicenceWords.StatusProblem(Facts) is null && PreviousReminder is not null
            ? new AccountCommand("Hide reminder", AccountAction.HidePrevious, true)
            : null;

    /// <summary>
    /// The note that the plan the device held is still running somewhere — so the customer is
    /// not billed twice by accident. Dismissible: a deliberate choice stops nagging.
    /// </summary>
    private string? PreviousReminder =>
        _previousHidden || LicenceWords.PlanName(Facts.PreviousPlan) is not { } name
            ? null
            : LicenceWords.PreviousReminder(name, Facts.HasKey);

    /// <summary>The state the PC is actually in — no overlapping booleans, so no impossible case.</summary>
    public PlanTile Tile
    {
        get
        {
            var f = Facts;

            // Until the licence has been checked, the tile never speaks a seed as if it were an answer.
            if (!f.Checked)
            {
                return PlanTile.None;
            }

            if (f.Licensed)
            {
                if (f.Offline)
                {
                    return PlanTile.Offline;
                }
                // Lifetime plans are checked before the expiry rules, so they never read as
                // renewing or ending, even when dates are present.
                if (f.Plan is "life" or "life3")
                {
                    return PlanTile.Lifetime;
                }
                // When the paid-until date equals the hard expiry there is no grace left after it,
                // which the tile reads as a plan that won't renew. This test has to come before
                // the Renewing/PastDue split, because PaidEnd would otherwise treat that date as
                // the start of a grace period.
                if (f.Plan is "month" or "year" && f.ExpiresAt is { } hardEnd && f.PaidUntil == hardEnd)
                {
                    return PlanTile.Ending;
                }

                if (f.Plan is "month" or "year" && f.ExpiresAt is not null)
                {
                    // Past the paid-until date is the grace period, which carries the card-update wording.
                    return _time.GetUtcNow() > PaidEnd(f) ? PlanTile.PastDue : PlanTile.Renewing;
                }

                // Licensed with no known plan, or with a subscription that has no expiry, falls
                // here. The tile still offers billing.
                return PlanTile.Unknown;
            }

            // Ended needs both the "expired" reason and a key on file; an expired licence with no
            // key reads as None, like a fresh install.
            return f.Reason == "expired" && f.HasKey ? PlanTile.Ended : PlanTile.None;
        }
    }

    /// <summary>The plan's own name, exactly as the picker offers it.</summary>
    public string TilePlanName => LicenceWords.PlanName(Facts.Plan) ?? (Tile == PlanTile.Ended ? "Subscription" : "Licensed");

    /// <summary>The one word in the status pill.</summary>
    public string StatusPill => Tile switch
    {
        PlanTile.Offline => "Offline",
        PlanTile.PastDue => "Past due",
        PlanTile.Ended => "Ended",
        _ => "Active",
    };

    /// <summary>Only the states that ask something of the customer read as a warning.</summary>
    public bool StatusPillAttention => Tile is PlanTile.PastDue or PlanTile.Offline or PlanTile.Ended;

    /// <summary>
    /// The line the customer reads first — the whole story, so they do not scan the grid cells
    /// to learn it.
    /// </summary>
    public AccountHeadline Headline => Tile switch
    {
        PlanTile.Renewing => new AccountHeadline(
            "Renews ", Day(PaidEnd(Facts)),
            PriceOf(Facts.Plan) is { } price ? $" · {price}" : ""),
        PlanTile.Ending => new AccountHeadline("Ends ", Day(Facts.ExpiresAt!.Value), " · won't renew"),
        PlanTile.PastDue => new AccountHeadline("", "Payment failed", " — update card by " + Day(Facts.ExpiresAt!.Value)),
        PlanTile.Lifetime => new AccountHeadline("Paid once · ", "no renewals", ""),
        PlanTile.Ended => new AccountHeadline(
            LicenceWords.PlanName(Facts.Plan) is { } name ? $"Your {name} plan " : "Your plan ",
            "ended",
            Facts.ExpiresAt is { } endedAt ? " on " + Day(endedAt) : ""),
        _ => new AccountHeadline("", "Unlimited", " downloads on this PC"),
    };

    /// <summary>The single sentence under the pills — subscription terms / ending date / quota lost</summary>
    public string DetailLine => Tile switch
    {
        PlanTile.Renewing or PlanTile.Unknown => "Update your card, see invoices or cancel anytime.",
        PlanTile.Ending => "Unlimited downloads until then. Resume anytime before it ends.",
        PlanTile.PastDue => "We couldn't charge your card. Unlimited downloads keep working until then.",
        PlanTile.Lifetime => "Unlimited downloads for the life of the product.",
        PlanTile.Offline => "You're offline — your plan keeps working for up to 72 hours without internet.",
        PlanTile.Ended => EndedPlanKnown
            ? "This key's plan has ended — choose a plan to keep unlimited downloads, or contact support if you think this is a mistake."
            : "If your card failed, update it in Manage subscription instead of buying again.",
        _ => "",
    };

    /// <summary>The one button that moves the screen forward — billing portal, never the buy door.</summary>
    public AccountCommand? MainButton => Tile switch
    {
        PlanTile.Renewing or PlanTile.Offline or PlanTile.Unknown =>
            new AccountCommand("Manage subscription", AccountAction.ManageSubscription, !_billingBusy),
        PlanTile.Ending =>
            new AccountCommand("Resume subscription", AccountAction.ManageSubscription, !_billingBusy),
        PlanTile.PastDue =>
            new AccountCommand("Update card", AccountAction.ManageSubscription, !_billingBusy),
        PlanTile.Lifetime => new AccountCommand(MoveLabel, AccountAction.AskMove, CanMove),
        PlanTile.Ended => EndedPlanKnown
            ? new AccountCommand("Resubscribe", AccountAction.Resubscribe, CanResubscribe)
            : new AccountCommand("Manage subscription", AccountAction.ManageSubscription, !_billingBusy),
        _ => null,
    };

    private bool EndedPlanKnown => Facts.Plan is "month" or "year";

    /// <summary>The one line right under the main button.</summary>
    public AccountInlineMessage? MainButtonHint =>
        Tile == PlanTile.Lifetime
            ? MoveNote ?? new AccountInlineMessage("One PC at a time · move once every 7 days", false)
            : null;

    /// <summary>The tile's own links — the actions that stopped being buttons so the page has one button per section.</summary>
    public IReadOnlyList<AccountCommand> TileLinks
    {
        get
        {
            var links = new List<AccountCommand>();
            switch (Tile)
            {
                case PlanTile.Renewing or PlanTile.PastDue or PlanTile.Unknown:
                    links.Add(new AccountCommand("Cancel by email", AccountAction.CancelByEmail));
                    break;
                case PlanTile.Offline:
                    links.Add(new AccountCommand("Cancel by email", AccountAction.CancelByEmail));
                    // Offline, the move link shows but stays disabled, because releasing a PC
                    // needs the server. MoveNote explains why.
                    links.Add(new AccountCommand(MoveLabel, AccountAction.AskMove, false));
                    break;
                case PlanTile.Ended:
                    if (EndedPlanKnown)
                    {
                        links.Add(new AccountCommand("Manage subscription", AccountAction.ManageSubscription, !_billingBusy));
                    }

                    break;
            }

            if (_billingNotByCard)
            {
                links.Add(new AccountCommand("Email support", AccountAction.EmailSupport));
            }

            return links;
        }
    }

    /// <summary>What the billing link said last time it was asked for.</summary>
    public AccountInlineMessage? BillingResult => _billingReply;

    // — one page, not a list of rooms —

    /// <summary>Whether the wait for a payment started from the tile is showing.</summary>
    public bool ShowsTileWaiting => _waiting is not null && _waitingInTile;

    /// <summary>
    /// Whether resubscribing is both offered and makes sense: the plan the customer had is a
    /// monthly or yearly one, and it is one this purchase route sells. Otherwise the tile offers
    /// nothing rather than guessing a wrong plan.
    /// </summary>
    public bool CanResubscribe => Facts.Plan is "month" or "year"
        && _plans.Any(plan => plan.Id == Facts.Plan)
        && !_starting && _waiting is null;

    /// <summary>"Move to another PC…" — opens the confirm card.</summary>
    public string MoveLabel => "Move to another PC…";

    /// <summary>Whether the move may be asked for — online, not inside the cooldown, and not already under way.</summary>
    public bool CanMove => !Facts.Offline && !InCooldown && !_moving && !_askingMove;

    /// <summary>Whether the server's cooldown for moving the key is still running.</summary>
    private bool InCooldown =>
        Facts.CooldownUntil is { } until && until > _time.GetUtcNow();

    private AccountInlineMessage? MoveNote
    {
        get
        {
            if (_moveError is { } error)
            {
                return new AccountInlineMessage(error, true);
            }

            // This offline note takes priority over the cooldown date.
            if (Facts.Offline && Facts.Licensed)
            {
                return new AccountInlineMessage("Connect to the internet to release this PC.", true);
            }

            return InCooldown
                ? new AccountInlineMessage("You can move it again on " + Day(Facts.CooldownUntil!.Value) + ".", false)
                : null;
        }
    }

    /// <summary>The key-row: masked until the customer asks to see it.</summary>
    public bool ShowsKeyRow => Facts.Licensed && Facts.KeyMasked.Length > 0;

    public string KeyRowText
        => _keyShown && _licence.CurrentKey is { Length: > 0 } key ? key : Facts.KeyMasked;

    public bool ShowsKeyRowMoveLink =>
        Tile is PlanTile.Renewing or PlanTile.Ending or PlanTile.PastDue or PlanTile.Unknown;

    public AccountInlineMessage? KeyRowNote => Tile == PlanTile.Lifetime ? null : MoveNote;

    public string RevealLabel => _keyShown ? "Hide" : "Show key";

    // — the move confirm card —

    public bool ShowsMoveConfirm => _askingMove;

    /// <summary>Whether moving the key off will pause downloads in progress.</summary>
    public bool MovePausesDownloads => DownloadsRunning?.Invoke() ?? false;

    /// <summary>The one button on the move card — it shows what it is doing while the move runs.</summary>
    public string MoveKeyLabel => _moving ? "Moving…" : "Move key";

    public bool MoveCardEnabled => !_moving;

    /// <summary>Whether the key has a subscription that this PC needs to be activated again for.</summary>
    public bool ShowsSubscription =>
        Facts is { Checked: true, Licensed: false, HasKey: true } f
        && f.Reason is "device_moved" or "needs_reactivate";

    public AccountCommand ManageButton => new("Manage subscription", AccountAction.ManageSubscription, !_billingBusy);

    /// <summary>The subscription's small links — and mail to support when card billing is not available.</summary>
    public IReadOnlyList<AccountCommand> SubscriptionLinks => _billingNotByCard
        ? [
            new AccountCommand("Cancel by email", AccountAction.CancelByEmail),
            new AccountCommand("Email support", AccountAction.EmailSupport),
        ]
        : [new AccountCommand("Cancel by email", AccountAction.CancelByEmail)];

    // — today's free downloads: the server's own count —

    /// <summary>Whether the meter has something true to show.</summary>
    public bool ShowsUsage => !Facts.FreeCountUnknown;

    /// <summary>When the free day resets, in local time. Null when the count can't be checked yet.</summary>
    public string? ResetText => ShowsUsage ? LicenceWords.Reset(_time.GetUtcNow(), null) : null;

    /// <summary>The bar's fill — the user's real number, like everything else here.</summary>
    public int UsageUsed => Math.Clamp(Facts.FreeUsedToday, 0, Math.Max(0, Facts.FreeLimit));

    /// <summary>How many pieces the bar is split into.</summary>
    public int UsageSegments => Math.Max(1, Facts.FreeLimit);

    /// <summary>"N of M" — how many of today's free downloads are used.</summary>
    public string UsageCount => $"{UsageUsed} of {Facts.FreeLimit}";
    public string UsageTail => " new dramas today";

    /// <summary>Said whole, for screen readers — the segments don't mean this word by word.</summary>
    public string MeterName => $"Free dramas today, {UsageUsed} of {Facts.FreeLimit} used";
    public string? UsageLeft => ShowsUsage && Facts.FreeLeft > 0 ? $"{Facts.FreeLeft} left" : null;

    /// <summary>When today's downloads are spent. Nothing counted means nothing said.</summary>
    public AccountInlineMessage? UsedUp =>
        ShowsUsage && Facts.FreeLeft == 0
            ? new AccountInlineMessage("You've used today's free downloads. Dramas you took on earlier days stay free to download again.", true)
            : null;

    /// <summary>Why the count isn't there.</summary>
    public AccountInlineMessage? TodayProblem =>
        Facts.FreeCountUnknown ? new AccountInlineMessage("Free · today's free count can't be checked while offline", true) : null;

    public AccountCommand? TodayRetry =>
        Facts.FreeCountUnknown ? new AccountCommand("Try again", AccountAction.TryAgain, true) : null;

    /// <summary>What the customer typed — typing clears the error that was about it.</summary>
    public string KeyInput
    {
        get => _keyInput;
        set
        {
            var next = value ?? "";
            // Only a real change clears the error, so a rebind with the same text keeps the
            // message visible.
            if (next == _keyInput)
            {
                return;
            }

            _keyInput = next;
            _keyError = null;
            Changed();
        }
    }

    /// <summary>The box is locked while a key is being checked.</summary>
    public bool KeyBoxEnabled => !_activating;

    public string ActivateLabel => _activating ? "Activating…" : "Activate";

    /// <summary>A key can be activated when one is typed and none is being checked.</summary>
    public bool CanActivate => !_activating && _keyInput.Trim().Length > 0;
    /// <summary>
    /// The button stays enabled while activating, so its "Activating…" label reads as live.
    /// ActivateAsync still refuses a second run through CanActivate.
    /// </summary>
    public bool ActivateEnabled => _activating || CanActivate;

    /// <summary>
    /// What to say under the box: how a key behaves, or what to do about the one just read.
    /// One place, one line.
    /// </summary>
    public AccountInlineMessage? KeyMessage
    {
        get
        {
            if (_keyError is { } error)
            {
                return new AccountInlineMessage(error, true);
            }

            return new AccountInlineMessage("The key locks to this PC. You can move it to another PC once every 7 days.", false);
        }
    }

    public async Task ActivateAsync()
    {
        if (!CanActivate)
        {
            return;
        }

        _activating = true;
        _keyError = null;
        Changed();

        LicenceResult result;
        try
        {
            // The key is trimmed here, just as CanActivate checks it. Spaces around a pasted key
            // neither block activation nor reach the licence.
            result = await _licence.ActivateAsync(_keyInput.Trim());
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.Invoke("Account: activating failed (" + ex.GetType().Name + "): " + ex.Message);
            // Any exception from activation reads as "network", so the customer sees the product's
            // network wording and never the exception text.
            result = new LicenceResult(false, "network", null);
        }

        _activating = false;

        if (result.Ok)
        {
            _log?.Invoke("Account: a key was activated on this PC.");
            // The box empties only on success. A rejected key stays so it can be corrected.
            _keyInput = "";
            _success = "Activated. Unlimited downloads on this PC.";
            Focus(AccountFocus.Done);
        }
        else
        {
            _log?.Invoke($"Account: the key wasn't activated ({result.Reason}).");
            _keyError = LicenceWords.KeyProblem(result.Reason);
        }

        Changed();
    }

    /// <summary>Where loading the plans stands.</summary>
    public PlansStep PlansStep => _plansStep;

    /// <summary>The buy's own waiting. The tile's waiting is <see cref="ShowsTileWaiting"/>.</summary>
    public bool ShowsBuyWaiting => _waiting is not null && !_waitingInTile;

    /// <summary>The cards show once the plans are loaded and no payment is being waited for.</summary>
    public bool ShowsPlanCards => _plansStep == PlansStep.Loaded && !ShowsBuyWaiting;

    /// <summary>Checking for plans: the wall is there instead of guessing.</summary>
    public bool ShowsPlansLoading => _plansStep is PlansStep.NotLoaded or PlansStep.Loading && !ShowsBuyWaiting;

    /// <summary>Nothing could be offered — a wall, not a picker with an empty list, and never a cached guess.</summary>
    public AccountInlineMessage? PlansFailed => _plansStep != PlansStep.Failed || ShowsBuyWaiting
        ? null
        : new AccountInlineMessage("Couldn't load prices. Check your connection.", true);

    /// <summary>Each plan as a row of the choice — its own name on top, the price beside it, the one honest note under that.</summary>
    public IReadOnlyList<AccountPlanOption> PlanOptions => _plans
        .Select(plan => new AccountPlanOption(
            plan.Id,
            plan.Title,
            plan.Price,
            plan.Period,
            plan.Blurb,
            plan.Badge,
            plan.Badge is not null,
            _starting && _buying?.Id == plan.Id ? "Opening…" : "Buy",
            !_starting && _waiting is null,
            $"Buy {plan.Title}, {plan.Price} {plan.Period}"))
        .ToList();

    /// <summary>The wait, named.</summary>
    public AccountWaitingCard? Waiting => _waiting is null
        ? null
        : new AccountWaitingCard(
            "Waiting for your payment",
            _buying?.Title ?? "",
            _buying?.Price ?? "",
            _buying?.Period ?? "",
            "Finish checkout in your browser. DaltaNex activates automatically when your payment goes through.",
            _checkoutUrl is not null);

    /// <summary>What the buy said last time it was on screen — gone once the purchase activates.</summary>
    public AccountInlineMessage? BuyNotice => _afterCheckout;

    /// <summary>Whether the page offers to open the checkout again — the waiting was stopped and there is somewhere to go.</summary>
    public bool ShowsReopenCheckout => _afterCheckout?.Text == "Stopped waiting. If you paid, your key is in your email." && _checkoutUrl is not null;

    public string ReopenCheckoutLabel => "Open checkout again";

    /// <summary>
    /// Reads the plans from the catalogue. A failure is the page's own notice, not a modal.
    /// While a load is running, it waits for that one instead of starting another.
    /// </summary>
    public async Task LoadPlansAsync()
    {
        var running = _loadingPlans;
        if (running is { IsCompleted: false })
        {
            await running;
            return;
        }

        _loadingPlans = LoadPlansCoreAsync();
        await _loadingPlans;
    }

    private async Task LoadPlansCoreAsync()
    {
        _plansStep = PlansStep.Loading;
        Changed();

        try
        {
            var plans = await _licence.GetPlansAsync(default);
            _plans = plans;
            // An empty catalogue is treated as a failure, so the page never shows a picker with
            // nothing in it.
            _plansStep = plans.Count > 0 ? PlansStep.Loaded : PlansStep.Failed;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.Invoke("Account: the prices didn't load (" + ex.GetType().Name + "): " + ex.Message);
            _plansStep = PlansStep.Failed;
        }

        Changed();
    }

    /// <summary>
    /// Starts the purchase for a plan: the customer's browser opens on it, and this page waits —
    /// and names the wait — until the payment is reported and the device is activated.
    /// </summary>
    public Task BuyAsync(string planId) => BuyAsync(planId, false);

    /// <summary>
    /// The same purchase, raised from the tile: the wait then shows in the tile that asked for it.
    /// </summary>
    private async Task BuyAsync(string planId, bool inTile)
    {
        // An unknown plan id, or a checkout already starting or waiting, makes this a no-op. That
        // keeps one purchase at a time.
        if (_plans.FirstOrDefault(p => p.Id == planId) is not { } plan || _starting || _waiting is not null)
        {
            return;
        }

        _buying = plan;
        _starting = true;
        // This is set before the await, so the "Opening…" state and the wait that follows both
        // show in the same place, tile or buy section.
        _waitingInTile = inTile;
        _afterCheckout = null;
        Changed();

        CheckoutStart start;
        try
        {
            start = await _licence.StartCheckoutAsync(plan.Id);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.Invoke("Account: the checkout didn't open (" + ex.GetType().Name + "): " + ex.Message);
            start = new CheckoutStart(null, null, "network");
        }

        // _starting is cleared before the result is checked, so the Buy buttons come back on both
        // the failure path and the wait path.
        _starting = false;

        if (!start.Opened)
        {
            _log?.Invoke($"Account: the checkout didn't open ({start.Reason}).");
            _afterCheckout = LicenceWords.CheckoutProblem(start.Reason);
            Changed();
            return;
        }

        // The URL is kept after the wait ends so the checkout can be reopened. It is only replaced
        // by the next checkout that opens.
        _checkoutUrl = start.Url;
        _log?.Invoke($"Account: checkout opened for {plan.Title}; waiting for the payment.");

        await WaitAsync(start.SessionId);
    }

    private async Task WaitAsync(string sessionId)
    {
        var waiting = new CancellationTokenSource();
        _waiting = waiting;
        Changed();

        LicenceResult result;
        try
        {
            result = await _licence.WaitForCheckoutAsync(sessionId, waiting.Token);
        }
        catch (OperationCanceledException) when (waiting.IsCancellationRequested)
        {
            result = new LicenceResult(false, "stopped", null);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.Invoke("Account: waiting for the payment failed (" + ex.GetType().Name + "): " + ex.Message);
            result = new LicenceResult(false, "network", null);
        }

        // The await can outlast this wait: StopWaiting followed by a fresh purchase installs a
        // newer source, so only the wait that still owns _waiting may clear it, dispose it and
        // report. A stale wait returns silently and leaves its source undisposed.
        if (!ReferenceEquals(_waiting, waiting))
        {
            return; // a newer wait owns _waiting; do not clear its state
        }

        _waiting = null;
        waiting.Dispose();

        if (result.Ok)
        {
            _log?.Invoke("Account: the payment went through; this PC is activated.");
            _success = "Activated. Unlimited downloads on this PC.";
            _afterCheckout = null;
            Focus(AccountFocus.Done);
        }
        else
        {
            _log?.Invoke($"Account: the checkout ended without an activation ({result.Reason}).");
            _afterCheckout = LicenceWords.AfterCheckout(result.Reason);
        }

        Changed();
    }

    /// <summary>
    /// Stops waiting without paying: nothing is cancelled, and a payment started after this is
    /// still delivered its key by email.
    /// </summary>
    public void StopWaiting() => _waiting?.Cancel();

    public void ReopenCheckout()
    {
        if (_checkoutUrl is { } url)
        {
            _licence.OpenInBrowser(url);
        }
    }

    /// <summary>Used once a key has been delivered, to save typing it.</summary>
    public void FocusKey()
    {
        Focus(AccountFocus.Key);
        Changed();
    }

    public void OpenLink(string url) => OpenPage?.Invoke(url);

    public void AskMove()
    {
        if (!CanMove)
        {
            return;
        }

        _askingMove = true;
        _moveError = null;
        Changed();
    }

    public void KeepItHere()
    {
        _askingMove = false;
        Changed();
    }

    public async Task MoveOffAsync()
    {
        if (_moving)
        {
            return;
        }

        _moving = true;
        Changed();

        // Downloads are paused before the key is released, so none keep running under a licence
        // this PC no longer holds. Without the shell hook, the list is empty.
        var paused = PauseDownloads?.Invoke() ?? Array.Empty<string>();
        if (paused.Count > 0)
        {
            _log?.Invoke($"Account: {paused.Count} download(s) paused for the move.");
        }

        LicenceResult result;
        try
        {
            result = await _licence.MoveOffAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.Invoke("Account: moving the key off failed (" + ex.GetType().Name + "): " + ex.Message);
            result = new LicenceResult(false, "network", null);
        }

        // Both flags clear on either outcome, so the confirm card closes whether the move worked
        // or not. A failure shows through _moveError.
        _moving = false;
        _askingMove = false;

        if (result.Ok)
        {
            _log?.Invoke("Account: the key was moved off this PC.");
            _success = paused.Count > 0
                ? "Key moved off this PC. Activate it on your other PC to use it there. Downloads in progress are paused; resumed, they download on the free plan."
                : "Key moved off this PC. Activate it on your other PC to use it there.";
            // A key that has left this PC is no longer shown in full.
            _keyShown = false;
        }
        else
        {
            _log?.Invoke($"Account: the key wasn't moved ({result.Reason}).");
            _moveError = LicenceWords.KeyProblem(result.Reason);
            // Downloads paused for a move that didn't happen come back rather than
            // sitting paused behind a notice that the move failed.
            if (paused.Count > 0)
            {
                ResumeDownloads?.Invoke(paused);
            }
        }

        Changed();
    }

    public void ToggleKey()
    {
        // Reveal only turns on when there is a key to show. A second toggle always hides it.
        _keyShown = !_keyShown && _licence.CurrentKey is { Length: > 0 };
        Changed();
    }

    public void CopyKey()
    {
        if (_licence.CurrentKey is not { Length: > 0 } key || CopyText is null)
        {
            return;
        }

        // CopyText reports failure instead of throwing, so a busy clipboard goes to the fixed
        // message and not to an exception.
        if (CopyText(key))
        {
            _toasts.Show("Key copied", null);
            return;
        }

        _toasts.ShowProblem(ClipboardBusy, null);
    }

    public void CopySupportInfo()
    {
        if (CopyText is null)
        {
            return;
        }

        if (!CopyText(_licence.SupportInfo))
        {
            _toasts.ShowProblem(ClipboardBusy, null);
            return;
        }

        _supportCopied = true;
        Changed();
    }

    // — the mailto links, written once so the design can't fork them —

    public string CancelMail => Mail(
        "Cancel my DaltaNex subscription",
        "Please cancel my DaltaNex subscription at the end of the current period.\r\n\r\n" + _licence.SupportInfo + "\r\n");

    public string SupportMail => Mail(
        "DaltaNex help",
        "\r\n\r\n" + _licence.SupportInfo + "\r\n");

    private static string Mail(string subject, string body)
        => $"mailto:support@helpdesk.example?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}";

    /// <summary>
    /// The right edge of the TikTok profile row: one rule for it, here, so the state won't be
    /// called something else again. Built from what the screen already knows; it never asks.
    /// </summary>
    public AccountRowModel RowFor(TikTokUser user)
    {
        ArgumentNullException.ThrowIfNull(user);
        var f = Facts;
        if (!f.Checked)
        {
            // Without this the screen would say "Free" — so it simply doesn't answer here.
            return AccountRowModel.SignedInAs(user);
        }

        var row = f.Licensed
            ? AccountRowModel.Paid(user.Initials, LicenceWords.PlanName(f.Plan) ?? "Licensed")
            : AccountRowModel.Free(user.Initials, f.FreeUsedToday, f.FreeLimit);
        // The Status override runs after the Checked guard, so "Payment failed" or "Key expired"
        // only appear once the licence has been checked.
        return row with
        {
            AvatarUrl = user.AvatarUrl,
            Status = Tile switch
            {
                PlanTile.PastDue => "Payment failed",
                PlanTile.Ended => "Key expired",
                _ when !f.Licensed && f.FreeCountUnknown => "Can't reach server",
                _ => null,
            },
        };
    }

    /// <summary>
    /// What a tapped action on the page does — returns only once the action has finished, so a
    /// second tap waits for this one to settle.
    /// </summary>
    public async Task RunAsync(AccountAction action)
    {
        switch (action)
        {
            case AccountAction.TryAgain:
                await RefreshAsync();
                break;
            case AccountAction.Reactivate:
                await ReactivateAsync();
                break;
            case AccountAction.UpdateApp:
                UpdateApp?.Invoke();
                break;
            case AccountAction.ManageSubscription:
                await BillingAsync(false);
                break;
            case AccountAction.ManagePrevious:
                await BillingAsync(true);
                break;
            case AccountAction.HidePrevious:
                _previousHidden = true;
                _licence.HidePreviousReminder();
                Changed();
                break;
            case AccountAction.CancelByEmail:
                OpenPage?.Invoke(CancelMail);
                break;
            case AccountAction.EmailSupport:
                OpenPage?.Invoke(SupportMail);
                break;
            case AccountAction.AskMove:
                AskMove();
                break;
            // Resubscribe with no plan on record falls through and does nothing.
            case AccountAction.Resubscribe when Facts.Plan is { } plan:
                await BuyAsync(plan, true);
                break;
        }
    }

    private async Task RefreshAsync()
    {
        try
        {
            await _licence.RefreshAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.Invoke("Account: the licence check failed (" + ex.GetType().Name + "): " + ex.Message);
        }

        Changed();
    }

    private async Task ReactivateAsync()
    {
        LicenceResult result;
        try
        {
            result = await _licence.ReactivateAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            result = new LicenceResult(false, "network", null);
            _log?.Invoke("Account: activating this PC again failed (" + ex.GetType().Name + "): " + ex.Message);
        }

        if (result.Ok)
        {
            _success = "Activated. Unlimited downloads on this PC.";
        }
        else
        {
            // The device is full or the move cooldown hasn't elapsed — the product's wording fits
            // and a retry button there would teach nothing the words don't already say.
            _toasts.ShowProblem(LicenceWords.KeyProblem(result.Reason));
        }

        Changed();
    }

    private async Task BillingAsync(bool previous)
    {
        // A second billing request while one is pending is dropped. The buttons also show as
        // disabled through !_billingBusy.
        if (_billingBusy)
        {
            return;
        }

        _billingBusy = true;
        _billingReply = null;
        // The last reply and the email-support fallback are cleared first, so a stale answer
        // doesn't stay next to a new request.
        _billingNotByCard = false;
        Changed();

        string outcome;
        try
        {
            outcome = await _licence.ManageSubscriptionAsync(previous);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.Invoke("Account: the billing link failed (" + ex.GetType().Name + "): " + ex.Message);
            outcome = "network";
        }

        _billingBusy = false;
        _billingReply = LicenceWords.Billing(outcome, previous);
        // Only the "no_customer" outcome adds the email-support links, because billing for that
        // key can't be handled through the card portal.
        _billingNotByCard = outcome == "no_customer";
        // The reminder is hidden only after a previous-plan request actually sent its email. Other
        // outcomes leave it in place so it can be tried again.
        if (previous && outcome == "emailed")
        {
            // The email went out; the reminder has nothing left to say about it.
            _previousHidden = true;
            _licence.HidePreviousReminder();
        }

        Changed();
    }

    /// <summary>
    /// The end of the paid period: the paid-until date, or else the expiry less the renewal grace.
    /// </summary>
    private static DateTimeOffset PaidEnd(LicenceFacts f)
        => f.PaidUntil ?? (f.ExpiresAt ?? DateTimeOffset.MaxValue) - RenewalBuffer;

    private static string Day(DateTimeOffset utc) => LicenceWords.Day(utc, null);

    private string? PriceOf(string? planId) => _plans.FirstOrDefault(plan => plan.Id == planId)?.Price;

    private void Focus(AccountFocus target)
    {
        _focusTarget = target;
        // The counter rises even for the same target, so the view can tell two requests apart.
        _focusRequest++;
    }

    /// <summary>
    /// An empty property name tells bindings that every property may have changed. All the derived
    /// state is computed, so one signal refreshes the whole page.
    /// </summary>
    private void Changed() => OnPropertyChanged(string.Empty);

    // — the notice at the bottom of the page: this PC's own facts —

    /// <summary>What this PC is called on the page.</summary>
    public string ThisPcLabel => "This PC";

    /// <summary>The hostname.</summary>
    public string PcName => _licence.PcName;

    public string CopySupportLabel => "Copy support info";

    public string? SupportCopied => _supportCopied ? "Support info copied · Share this only with support" : null;

}
