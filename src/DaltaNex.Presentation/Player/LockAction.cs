namespace DaltaNex.Presentation.Player;

/// <summary>The way past a locked episode.</summary>
public enum LockAction
{
    /// <summary>
    /// The way past a locked episode, offered as a button.
    /// </summary>
    WatchFree,
    SignIn,
    TryAgain,
    SeePlans,
    EnterKey,
}
