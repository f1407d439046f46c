using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using DaltaNex.Presentation.Account;
using DaltaNex.Services;

namespace DaltaNex.App;

/// <summary>
/// The TikTok account as it is on disk: the session in <see cref="CookieStore"/>'s jar and the
/// profile <see cref="ProfileStore"/> keeps. Signing in posts TikTok's own sign-in form, its
/// username asked of the person at the keyboard; signing out clears both.
/// </summary>
public sealed partial class CookieStoreAccount : ITikTokAccount
{
    private readonly ITikTokPage _page;
    private readonly Func<string?> _askUserName;
    private readonly Action<string>? _say;
    private TikTokProfile? _profile = ProfileStore.Load();

    /// <param name="page">The page the profile is captured from and the session ended on.</param>
    /// <param name="askUserName">The sign-in form's username box; null or blank gives up.</param>
    /// <param name="say">Where the sign-in page's own message is shown.</param>
    public CookieStoreAccount(ITikTokPage page, Func<string?> askUserName, Action<string>? say = null)
    {
        ArgumentNullException.ThrowIfNull(page);
        ArgumentNullException.ThrowIfNull(askUserName);
        _page = page;
        _askUserName = askUserName;
        _say = say;
    }

    public bool IsSignedIn => CookieStore.IsLoggedIn();

    public TikTokUser? User => IsSignedIn && _profile is { } p ? new TikTokUser(p.Name, p.Handle, p.AvatarUrl) : null;

    public event EventHandler? Changed;

    public event EventHandler? SignedIn;

    /// <summary>
    /// A session already in the jar that still signs someone in is kept; otherwise the sign-in
    /// form is posted and the session it sets is saved. Either way the profile is captured.
    /// </summary>
    public async Task<bool> SignInAsync()
    {
        var profile = IsSignedIn ? await _page.CaptureProfileAsync() : null;
        if (profile is null)
        {
            if (_askUserName()?.Trim() is not { Length: > 0 } name) return false;
            using var reply = await HttpTikTokPage.Http.PostAsync($"{TikTokUrls.Base}/login",
                new FormUrlEncodedContent([new("username", name)]));
            var cookies = reply.Headers.TryGetValues("Set-Cookie", out var set)
                ? set.Select(CookieOf).OfType<CookieStore.NetscapeCookie>().ToList() : [];
            if (!cookies.Any(c => c.Name == "sessionid"))
            {
                // The form came back: its message says why.
                var page = await reply.Content.ReadAsStringAsync();
                _say?.Invoke(FormMessage().Match(page) is { Success: true } m && m.Groups[1].Length > 0
                    ? WebUtility.HtmlDecode(m.Groups[1].Value) : $"TikTok's sign-in answered {(int)reply.StatusCode}.");
                return false;
            }
            CookieStore.Save(cookies);
            profile = await _page.CaptureProfileAsync();
            if (profile is null) return false;
        }
        _profile = profile;
        ProfileStore.Save(profile);
        Changed?.Invoke(this, EventArgs.Empty);
        SignedIn?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>Ends the page's session and forgets the profile; true once no session is left.</summary>
    public async Task<bool> SignOutAsync()
    {
        await _page.SignOutAndShutdownAsync();
        ProfileStore.Clear();
        _profile = null;
        _page.EndSignOut();
        Changed?.Invoke(this, EventArgs.Empty);
        return !IsSignedIn;
    }

    /// <summary>One Set-Cookie header as the jar keeps it; its domain defaults to the host it came from.</summary>
    private static CookieStore.NetscapeCookie? CookieOf(string header)
    {
        var parts = header.Split(';', StringSplitOptions.TrimEntries);
        var eq = parts[0].IndexOf('=');
        if (eq <= 0) return null;
        string? Attribute(string name) => parts.Skip(1).Where(p => p.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
            .Select(p => p[(name.Length + 1)..]).FirstOrDefault();
        bool Flag(string name) => parts.Skip(1).Any(p => p.Equals(name, StringComparison.OrdinalIgnoreCase));
        var expires = DateTime.TryParse(Attribute("Expires"), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at) ? at : (DateTime?)null;
        return new(Attribute("Domain") ?? new Uri(TikTokUrls.Base).Host, Attribute("Path") ?? "/", Flag("Secure"),
            Flag("HttpOnly"), CookieStore.ExpiryOf(expires is null, expires ?? default), parts[0][..eq], parts[0][(eq + 1)..]);
    }

    [GeneratedRegex(@"<p>(.*?)</p>", RegexOptions.Singleline)]
    private static partial Regex FormMessage();
}
