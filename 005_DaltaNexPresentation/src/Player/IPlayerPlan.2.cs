namespace DaltaNex.Presentation.Player;

/// <summary>What the player needs to know about the plan before it plays an episode.</summary>
public interface IPlayerPlan
{
    /// <summary>True when paid, false when free, null while not known.</summary>
    bool? Licensed { get; }

    /// <summary>How many free dramas a day.</summary>
    int FreeLimit { get; }

    /// <summary>
    /// Raised when Licensed or FreeLimit may have changed. A null Licensed value means the plan is
    /// not known yet.
    /// </summary>
    event EventHandler? Changed;

    /// <summary>Asks whether this drama may be played.</summary>
    Task<PlayerUnlock> UnlockAsync(string dramaId, CancellationToken cancellationToken = default);
}
