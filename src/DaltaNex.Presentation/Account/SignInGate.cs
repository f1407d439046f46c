using DaltaNex.Presentation.Shell;

namespace DaltaNex.Presentation.Account;

/// <summary>
/// The decision every TikTok-dependent surface asks before it starts.
///
/// An action that needs TikTok does not open the sign-in window of its own accord: it asks
/// this, and when there is no account it gets the usual TikTok sign-in prompt with a way in.
/// That keeps one prompt for the whole app instead of a window per caller, and it means a
/// surface that has no account working yet can still be built and tried without one.
///
/// Deliberately not <see cref="ObservableObject"/>: its state lives on
/// <see cref="ITikTokAccount"/>, which is where a caller that holds the surface already
/// watches it. Copying it onto a second object would only invite the two to drift apart.
/// </summary>
public sealed class SignInGate
{
    public const string NeededText = "TikTok sign-in needed";
    private readonly ITikTokAccount? _account;
    private readonly ToastViewModel? _toasts;
    /// <summary>
    /// Used only by Open. With no account, IsSignedIn is true, Allows never shows a toast, and
    /// LogIn does nothing.
    /// </summary>
    private SignInGate()
    {
    }

    /// <summary>
    /// A gate with no account behind it, which lets every action through.
    /// </summary>
    public static SignInGate Open { get; } = new();

    public SignInGate(ITikTokAccount account, ToastViewModel toasts)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(toasts);
        _account = account;
        _toasts = toasts;
        // Forwarding keeps the state on the account. The gate holds none of its own to drift.
        account.Changed += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        account.SignedIn += (_, _) =>
        {
            // SignIns is counted before the event, so a handler already reads the new count.
            SignIns++;
            SignedIn?.Invoke(this, EventArgs.Empty);
        };
    }

    /// <summary>TikTok's state changed. A surface that gates on it re-reads on this.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// The account arrived at this moment rather than being there at the start.
    ///
    /// The fetch that gates on the gate is not watching the gate, so a search that
    /// waited out a sign-in would otherwise go on failing the way it already had.
    /// This is what tells it there is something new to answer with.
    /// </summary>
    public event EventHandler? SignedIn;

    /// <summary>How many times the account has appeared. Tests read this.</summary>
    public int SignIns { get; private set; }

    /// <summary>True when the action can run now.</summary>
    public bool IsSignedIn => _account?.IsSignedIn ?? true;

    /// <summary>
    /// True when the action may start. Otherwise the reason is on the toast with a button
    /// that opens the window, and the caller just stops.
    /// </summary>
    public bool Allows()
    {
        // A signed-in account passes silently. Only a refusal shows the toast.
        if (IsSignedIn) return true;
        // The toast's button calls LogIn, so every surface opens the same single sign-in window.
        _toasts?.ShowProblem(NeededText, "Log in", LogIn);
        return false;
    }

    /// <summary>Opens the official TikTok sign-in window. Never causes problems when there is no account yet.</summary>
    public void LogIn() => _account?.SignInAsync();
}
