using DaltaNex.Presentation.Licensing;

namespace DaltaNex.Presentation.Player;

/// <summary>
/// The player plan behind an <see cref="ILicence"/>: licensed state and free window from the licence,
/// unlocking through the given delegate.
/// </summary>
public sealed class LicencePlayerPlan : IPlayerPlan
{
    private readonly ILicence _licence;
    private readonly Func<string, CancellationToken, Task<PlayerUnlock>> _unlock;

    public LicencePlayerPlan(
        ILicence licence,
        Func<string, CancellationToken, Task<PlayerUnlock>> unlock)
    {
        ArgumentNullException.ThrowIfNull(licence);
        ArgumentNullException.ThrowIfNull(unlock);
        _licence = licence;
        _unlock = unlock;

        // Every licence change is forwarded as this plan's Changed, with this plan as sender,
        // because Licensed and FreeLimit are both read live from the licence facts. The handler
        // keeps this plan reachable for as long as the licence lives.
        licence.Changed += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? Changed;

    /// <summary>
    /// Licensed stays null until the licence has been checked, so an unchecked false is never
    /// mistaken for a refusal.
    /// </summary>
    public bool? Licensed => _licence.Facts.Checked ? _licence.Facts.Licensed : null;

    /// <summary>
    /// A zero or negative free limit from the licence falls back to 2 free episodes; for example 0
    /// gives 2 and 5 gives 5.
    /// </summary>
    public int FreeLimit => _licence.Facts.FreeLimit <= 0 ? 2 : _licence.Facts.FreeLimit;

    /// <summary>
    /// The unlock decision belongs entirely to the delegate; this plan only passes the drama id and
    /// token through.
    /// </summary>
    public Task<PlayerUnlock> UnlockAsync(string dramaId, CancellationToken cancellationToken = default) =>
        _unlock(dramaId, cancellationToken);
}
