using DaltaNex.Presentation.Account;

namespace DaltaNex.FakeServices;

/// <summary>
/// Browsable paper copy of <see cref="ITikTokAccount"/>. Toggle <see cref="IsSignedIn"/> to
/// render both account states. <see cref="MeiLin"/> is the design's sample user, so the first
/// paint of the window matches the design's hero.
/// </summary>
public sealed class FakeTikTokAccount : ITikTokAccount
{
    public FakeTikTokAccount(bool signedIn = true)
    {
        IsSignedIn = signedIn;
        SignInSucceeds = true;
        SignOutClears = true;
    }

    /// <summary>
    /// Whether the next <see cref="SignInAsync"/> signs in. It is true by default. False models a
    /// sign-in that never comes back.
    /// </summary>
    public bool SignInSucceeds { get; set; }

    public event EventHandler? Changed;

    public event EventHandler? SignedIn;

    public bool IsSignedIn { get; private set; }

    public TikTokUser? User => IsSignedIn ? MeiLin : null;

    /// <summary>Set false to sample a sign-out that reports it did not clear the account.</summary>
    public bool SignOutClears { get; set; }

    /// <summary>How many times sign-in was asked for.</summary>
    public int SignIns { get; private set; }

    /// <summary>How many times sign-out was asked for.</summary>
    public int SignOuts { get; private set; }

    public Task<bool> SignInAsync()
    {
        SignIns++;
        // Changed fires only on a real change. A repeat sign-in while signed in leaves the state
        // as it is.
        if (SignInSucceeds && !IsSignedIn)
        {
            IsSignedIn = true;
            Changed?.Invoke(this, EventArgs.Empty);
        }
        // SignedIn fires on every successful request, including repeats while already signed in.
        if (SignInSucceeds) SignedIn?.Invoke(this, EventArgs.Empty);
        // When SignInSucceeds is false, this returns the unchanged state: false if signed out.
        return Task.FromResult(IsSignedIn);
    }

    public Task<bool> SignOutAsync()
    {
        SignOuts++;
        // Signing out while signed out raises no Changed event.
        if (IsSignedIn)
        {
            IsSignedIn = false;
            Changed?.Invoke(this, EventArgs.Empty);
        }
        // The result depends only on SignOutClears. The account is signed out either way.
        return Task.FromResult(SignOutClears);
    }

    /// <summary>The design's signed-in user, from the hero card's mock data.</summary>
    public static TikTokUser MeiLin { get; } = new("Mei Lin", "meilin88", null);
}
