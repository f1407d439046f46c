namespace DaltaNex.Presentation.Player;

/// <summary>Where the player is.</summary>
public enum PlayerPhase
{
    /// <summary>Nothing is open.</summary>
    Closed,

    /// <summary>
    /// Creating the prepared movie, or still reading what the box said about the episode.
    /// While this is out the button opens nothing and the shelf does not move.
    /// </summary>
    Preparing,

    /// <summary>The episode is on screen and the player's buttons mean what they say.</summary>
    Ready,

    /// <summary>The prepared movie could not be made. Nothing is on screen except a way out.</summary>
    Failed,

    /// <summary>
    /// The Microsoft HEVC extension is needed, nothing was played, and there is somewhere to
    /// go. Separate from <see cref="Failed"/> so the way out reads as a step to take rather
    /// than as an error.
    /// </summary>
    NeedsCodec,
}
