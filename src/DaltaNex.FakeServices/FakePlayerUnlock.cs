using DaltaNex.Presentation.Licensing;
using DaltaNex.Presentation.Player;

namespace DaltaNex.FakeServices;

/// <summary>
/// The in-window player's unlock against the <see cref="FakeLicence"/> sample facts. A licensed
/// key passes ("licensed"). Free use is refused while the count is unknown ("offline"). A drama
/// already taken passes ("already"). Otherwise a new drama passes while the day's count is under
/// <see cref="LicenceFacts.FreeLimit"/> ("free"), and is refused at the limit ("limit").
/// </summary>
public static class FakePlayerUnlock
{
    public static Task<PlayerUnlock> UnlockAsync(FakeLicence licence, ISet<string> taken, string dramaId)
    {
        ArgumentNullException.ThrowIfNull(licence);
        ArgumentNullException.ThrowIfNull(taken);
        LicenceFacts now = licence.Facts;
        if (now.Licensed) return Task.FromResult(new PlayerUnlock(true, "licensed"));
        // An unknown count refuses even a drama already taken, because this check comes before the
        // "already" check.
        if (now.FreeCountUnknown) return Task.FromResult(new PlayerUnlock(false, "offline"));
        if (taken.Contains(dramaId)) return Task.FromResult(new PlayerUnlock(true, "already"));
        // The comparison uses FreeUsedToday, not FreeUsed. Reaching or passing the limit refuses.
        if (now.FreeUsedToday >= now.FreeLimit) return Task.FromResult(new PlayerUnlock(false, "limit"));
        taken.Add(dramaId);
        // Set replaces the key as well, so the current key is passed back to keep it. This raises
        // the licence's Changed event.
        licence.Set(now with { FreeUsed = now.FreeUsedToday + 1, FreeKnown = true }, licence.CurrentKey);
        return Task.FromResult(new PlayerUnlock(true, "free"));
    }
}
