using System.Runtime.CompilerServices;

namespace DaltaNex.Services.Licensing;

/// <summary>Feeds TikTok replies to the trusted clock as soon as this module loads.</summary>
internal static class LicensingModule
{
    /// <summary>
    /// Runs when the assembly loads, before any caller code, so no TikTok reply is missed by the
    /// clock.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        TikTokTime.ReplyReceived += TrustedClock.ObserveTikTok;
    }
}
