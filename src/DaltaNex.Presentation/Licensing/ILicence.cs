namespace DaltaNex.Presentation.Licensing;

/// <summary>
/// Every licence question the app asks. Nothing here reads a file: paying status lives in a
/// SQLite database only the Rust app opens, and only the Rust app may ever write to it.
///
/// "Changed" means what the user can see may have changed, which is why it is safe to act on
/// even though its cause never shows up. Everything else the screens need is Rust's to give.
/// </summary>
public interface ILicence
{
    /// <summary>
    /// Screens re-read Facts and the other members on this, rather than expecting a reason to be
    /// passed with the event.
    /// </summary>
    event EventHandler? Changed;

    /// <summary>
    /// What the licence layer last returned from Rust, whether the screen may act on it or
    /// not, and when it was last reached.
    /// </summary>
    LicenceFacts Facts { get; }

    /// <summary>What this PC calls itself, for the end of the Account row.</summary>
    string PcName { get; }

    /// <summary>The key DaltaNex remembers on this PC, or null. Already masked, never the whole key.</summary>
    string? CurrentKey { get; }

    /// <summary>
    /// The support address and the support code, ready to paste into a mail draft or the
    /// clipboard. Rust owns the address, so the address is never written out here.
    /// </summary>
    string SupportInfo { get; }

    /// <summary>Asks Rust for the licence again.</summary>
    Task RefreshAsync();

    /// <summary>Activates this PC with a key.</summary>
    Task<LicenceResult> ActivateAsync(string key);

    /// <summary>Activates this PC again with the key it already has.</summary>
    Task<LicenceResult> ReactivateAsync();

    /// <summary>Moves the key off this PC.</summary>
    Task<LicenceResult> MoveOffAsync();

    /// <summary>The plans on offer.</summary>
    Task<IReadOnlyList<PlanOffer>> GetPlansAsync(CancellationToken cancellationToken = default);

    /// <summary>Starts buying a plan.</summary>
    Task<CheckoutStart> StartCheckoutAsync(string planId, CancellationToken cancellationToken = default);

    /// <summary>Waits for a started purchase to finish.</summary>
    Task<LicenceResult> WaitForCheckoutAsync(string sessionId, CancellationToken cancellationToken = default);

    /// <summary>Opens a page in the browser. False when it could not be opened.</summary>
    bool OpenInBrowser(string url);

    /// <summary>The page where the current, or the previous, subscription is managed.</summary>
    Task<string> ManageSubscriptionAsync(bool previous = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// The reminder setting is not stored on this PC. It goes to Rust, which owns everything the
    /// licence layer persists.
    /// </summary>
    void HidePreviousReminder();
}
