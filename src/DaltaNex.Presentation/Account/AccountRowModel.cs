namespace DaltaNex.Presentation.Account;

/// <summary>
/// The pinned Account row at the bottom of the rail.
///
/// Two identities live here, one per box. The row's title is who you are in DaltaNex:
/// your plan, or <c>Free plan</c>. TikTok only ever shows as a detail line, by name,
/// and only while signed in. A TikTok name is not ours to use as a heading.
///
/// The free plan reads as a meter rather than as words. A number shows up whether or
/// not the rest of it fits, and it is not asking anyone to click through to find out.
/// </summary>
public sealed record AccountRowModel
{
    /// <summary>
    /// The default free allowance. Each row can carry its own value in FreeLimit, so this only
    /// seeds the default.
    /// </summary>
    public const int FreeDramasADay = 2;

    /// <summary>
    /// False outranks every other field. Title, Detail and the marks all check it first, so a
    /// signed-out row never shows a plan, meter or problem line.
    /// </summary>
    public bool SignedIn { get; init; }

    /// <summary>Two letters, filled in when the TikTok name is known.</summary>
    public string Initials { get; init; } = "";

    /// <summary>The TikTok avatar, when one is cached.</summary>
    public string? AvatarUrl { get; init; }

    /// <summary>
    /// The paid plan, when there is one.
    ///
    /// This is presence, not information. The tick is on when this is set, Rust agrees the
    /// licence still pays, and there is no problem.
    /// </summary>
    public string? PaidPlan { get; init; }

    /// <summary>Free dramas finished today.</summary>
    public int UsedToday { get; init; }

    /// <summary>False until Rust has handed over the persisted plan.</summary>
    public bool PlanKnown { get; init; } = true;

    /// <summary>Who this belongs to, where known.</summary>
    public string Name { get; init; } = "";

    /// <summary>The <c>@handle</c> text.</summary>
    public string Handle { get; init; } = "";

    /// <summary>
    /// How many free dramas a day. Passed in rather than borrowed from the app model so
    /// this file reads on its own.
    /// </summary>
    public int FreeLimit { get; init; } = FreeDramasADay;

    /// <summary>Why the licence stopped working, if it has.</summary>
    public string? Status { get; init; }

    /// <summary>
    /// Only whether a plan exists counts here. The plan text is used as the title, but no text is
    /// ever checked.
    /// </summary>
    public bool IsPaid => PaidPlan is not null;

    /// <summary>The row's heading.</summary>
    public string Title
    {
        get
        {
            // The order matters. Signed out comes first, then unknown plan, then plan. Swapping
            // the last two would put "Free plan" on a row whose plan was never read.
            if (!SignedIn) return "Not signed in";
            // Name can be empty if the row was not built through SignedInAs. In that case the
            // title is blank.
            if (!PlanKnown) return Name;
            return PaidPlan ?? "Free plan";
        }
    }

    /// <summary>
    /// The paid mark. True only when there is no problem to report, because the mark and the
    /// problem line are two answers to the same question and must never show together.
    /// </summary>
    public bool ShowsTick => SignedIn && PlanKnown && IsPaid && Status is null;

    /// <summary>The attention mark that replaces the tick when there is a problem.</summary>
    public bool ShowsAttentionMark => !SignedIn || Status is not null;

    /// <summary>True when the row shows the meter instead of a tick.</summary>
    public bool ShowsMeter => SignedIn && PlanKnown && !IsPaid && Status is null;

    /// <summary>How many pips are drawn solid.</summary>
    public int MeterUsed => Math.Clamp(UsedToday, 0, FreeLimit);

    /// <summary>
    /// The detail line under the title. Empty when there is nothing to say.
    ///
    /// Three cases, and the ordering is the whole point of the row: a problem with the plan
    /// outranks everything, because "Free plan" with a TikTok name sitting under it is
    /// exactly how the old row said the wrong thing; otherwise the identity gets this line,
    /// by name; and signed out it nudges, because a cold start needs one.
    ///
    /// A plan that is being checked right now has nowhere else to go, so it gets this line
    /// for the duration.
    /// </summary>
    public string Detail
    {
        get
        {
            // A Status left over from a previous session is ignored while signed out, so the nudge
            // always wins.
            if (!SignedIn) return "Log in to TikTok";
            // The problem line wins over the meter and "Unlimited". ShowsTick and ShowsMeter are
            // both false whenever Status is set, so the detail never contradicts the marks.
            if (Status is { } status) return status;
            // An empty Handle gives an empty Detail. AccessibleName and ToolTip then drop the
            // detail part.
            if (!PlanKnown) return Handle;
            // The count is clamped, so 5 used with a limit of 2 reads "2 of 2 today", and -1 reads
            // "0 of 2". Math.Clamp throws when FreeLimit is negative, so it must be zero or more.
            return IsPaid ? "Unlimited" : $"{MeterUsed} of {FreeLimit} today";
        }
    }

    /// <summary>True when the detail is drawn in the accent rather than muted.</summary>
    public bool DetailIsAccent =>
        !SignedIn || Status is not null || (ShowsMeter && UsedToday >= FreeLimit);

    /// <summary>What a screen reader says for the row, on its own.</summary>
    public string AccessibleName =>
        Detail.Length == 0 ? "Account: " + Title : "Account: " + Title + ", " + Detail;

    /// <summary>The tooltip, which still names the detail when there is one.</summary>
    public string ToolTip =>
        Detail.Length == 0 ? "Opens your account" : Detail + ". Opens your account";

    /// <summary>Signed in with a free plan. Same model the app uses.</summary>
    public static AccountRowModel Free(string initials, int usedToday, int freeLimit = FreeDramasADay)
        => new() { SignedIn = true, Initials = initials, UsedToday = usedToday, FreeLimit = freeLimit };

    /// <summary>Signed in with a paid plan.</summary>
    public static AccountRowModel Paid(string initials, string plan) =>
        new() { SignedIn = true, Initials = initials, PaidPlan = plan };

    /// <summary>
    /// The TikTok identity as an account row, for a screen that has no licence and so no
    /// plan to show. The plan is left unknown rather than guessed, so the row says who
    /// you are and offers the sign-in nudge without ticking or metering anything.
    /// </summary>
    public static AccountRowModel SignedInAs(TikTokUser user)
    {
        // The user must be present. A signed-in row with no known user is built from an empty
        // TikTokUser by the caller instead.
        ArgumentNullException.ThrowIfNull(user);
        return new AccountRowModel
        {
            SignedIn = true,
            PlanKnown = false,
            Initials = user.Initials,
            AvatarUrl = user.AvatarUrl,
            Name = user.DisplayName,
            Handle = user.HandleText,
        };
    }

    /// <summary>The signed-out row.</summary>
    public static AccountRowModel SignedOut { get; } = new();
}
