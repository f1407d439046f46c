/*
 * Builds the screen content shown when playback is blocked, as LockView records. Views with fixed
 * text are created once and exposed as static properties. Views that mention the daily free-drama
 * limit are built on each call, formatting the limit through Count.
 */
using System.Globalization;

namespace DaltaNex.Presentation.Player;

/// <summary>The copy shown when watching is blocked.</summary>
public sealed record LockView(
    string Title,
    string Note,
    LockButton? Go,
    string GoNote,
    LockButton? Alt,
    LockButton? Link);

public static class PlayerLocks
{
    /// <summary>
    /// These two button instances are reused by PreviewEnds and FreeDramasUsed rather than created
    /// per view.
    /// </summary>
    private static readonly LockButton SeePlansButton = new("See plans", LockAction.SeePlans);
    private static readonly LockButton EnterKeyButton = new("Enter key", LockAction.EnterKey);

    public static LockView SignIn { get; } = new(
        "Log in to TikTok to watch",
        "",
        new LockButton("Log in to TikTok", LockAction.SignIn),
        "Sign in once to enable search and downloads.",
        null,
        null);

    public static LockView FreeCountOffline { get; } = new(
        "Can't check free downloads offline",
        "",
        null,
        "",
        new LockButton("Try again", LockAction.TryAgain),
        null);

    /// <summary>
    /// Reuses the EnterKey action under an "Account" label, offered as the alternate rather than
    /// the primary button.
    /// </summary>
    public static LockView PlanProblem { get; } = new(
        "Couldn't confirm your plan",
        "",
        null,
        "",
        new LockButton("Account", LockAction.EnterKey),
        null);

    /// <summary>
    /// With freeLimit 3, the note ends "otherwise uses 1 of today's 3".
    /// </summary>
    public static LockView PreviewEnds(int freeLimit) => new(
        "Free preview ends here",
        "",
        new LockButton("Watch with a free drama", LockAction.WatchFree),
        "Free if you've watched or downloaded this drama before; otherwise uses 1 of today's " + Count(freeLimit),
        SeePlansButton,
        EnterKeyButton);

    /// <summary>
    /// With freeLimit 5, the title reads "Today's 5 free dramas are used".
    /// </summary>
    public static LockView FreeDramasUsed(int freeLimit) => new(
        "Today's " + Count(freeLimit) + " free dramas are used",
        "Dramas you already started stay free",
        null,
        "",
        SeePlansButton,
        EnterKeyButton);

    /// <summary>
    /// Invariant culture keeps the digits the same whatever the user's locale.
    /// </summary>
    private static string Count(int value) => value.ToString(CultureInfo.InvariantCulture);
}
