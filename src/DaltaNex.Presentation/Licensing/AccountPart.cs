namespace DaltaNex.Presentation.Licensing;

/// <summary>The parts of the account screen, top to bottom.</summary>
public enum AccountPart
{
    /// <summary>
    /// The order of these members is the screen's top-to-bottom order.
    /// </summary>
    Notices,
    TikTok,
    Checking,
    Plan,
    Subscription,
    Today,
    Activate,
    Buy,
    ThisPc,
}
