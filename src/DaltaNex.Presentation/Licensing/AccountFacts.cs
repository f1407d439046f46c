namespace DaltaNex.Presentation.Licensing;

/// <summary>Where the account screen should put the user's eye.</summary>
public enum AccountFocus
{
    /// <summary>Everything is fine: the plan is on the list and this PC is activated.</summary>
    Done,

    /// <summary>A saved key is already here. Find it and move it.</summary>
    Key,

    /// <summary>Something needs a decision ourselves.</summary>
    Fix,
}

/// <summary>What the account screen was opened from.</summary>
/// <remarks>
/// Decided by the caller rather than by the screen, because only the caller knows what
/// was on screen when the person asked. The same screen means something different for
/// each of them, and the heading has to follow the reason.
/// </remarks>
public enum AccountOpening
{
    /// <summary>From the plan strip, the app menu, or the Account page's Plans.</summary>
    Row,

    /// <summary>From a saved key that was found but not accepted.</summary>
    Key,

    /// <summary>From Buy on the Account page, or inside Activate.</summary>
    Plans,

    /// <summary>A free download ran out, so the heading says that is why we are here.</summary>
    OutOfFree,
}
