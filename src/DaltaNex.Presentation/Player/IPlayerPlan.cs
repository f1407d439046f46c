namespace DaltaNex.Presentation.Player;

/// <summary>Thrown when nothing here can play the episode.</summary>
public sealed class PlaybackException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>
/// What the viewer may do about the episode the player offers.
/// </summary>
/// <param name="Allowed">The episode may play.</param>
/// <param name="Reason">Shown to the viewer when <see cref="Allowed"/> is false.</param>
public sealed record PlayerUnlock(bool Allowed, string Reason);

/// <summary>
/// The one shape the player takes from whoever decides whether an episode may open and how an unlock completes.
/// </summary>
public interface IPlayerPlan
{
    /// <summary>The plan's licensed state; <c>null</c> while it is not known yet.</summary>
    bool? Licensed { get; }

    /// <summary>The number of free episodes.</summary>
    int FreeLimit { get; }

    /// <summary>Fires when <see cref="Licensed"/> or <see cref="FreeLimit"/> may have changed.</summary>
    event EventHandler? Changed;

    /// <summary>Asks whether this drama's episode may open now, completing any unlock step first.</summary>
    Task<PlayerUnlock> UnlockAsync(string dramaId, CancellationToken cancellationToken = default);
}
