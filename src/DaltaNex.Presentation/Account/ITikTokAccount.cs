namespace DaltaNex.Presentation.Account;

/// <summary>
/// Whether TikTok has an account here, and that account.
///
/// One implementation per platform, named after what is actually on disk: a window's
/// WebView2 data folder where the window keeps one, the PC's Chromium session where it
/// does not. The whole identity read comes from the data DaltaNex logged into, not from
/// whatever TikTok's login page happens to be logged into at that moment.
/// </summary>
public interface ITikTokAccount
{
    /// <summary>True once TikTok has somewhere to be signed into.</summary>
    bool IsSignedIn { get; }

    /// <summary>The signed-in account, or null when there is none.</summary>
    TikTokUser? User { get; }

    /// <summary>TikTok's state changed. The native side reads, in synchronization order.</summary>
    event EventHandler? Changed;

    /// <summary>Signals the caller once TikTok has somewhere TikTok-backed work can run.</summary>
    event EventHandler? SignedIn;

    /// <summary>
    /// Opens the official TikTok sign-in window. If a valid session is already
    /// restored, the window may be hidden or closed automatically as a background session check.
    /// </summary>
    Task<bool> SignInAsync();

    /// <summary>
    /// Logs out and removes only the cookies and state owned by that data
    /// folder, not the whole WebView2 profile. True once there is nothing to
    /// clear. False, and almost always because something still reads from that
    /// folder, leaves the old session in place rather than pretending the
    /// logout worked.
    /// </summary>
    Task<bool> SignOutAsync();
}
