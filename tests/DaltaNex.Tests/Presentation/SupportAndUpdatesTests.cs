/*
 * Table-driven checks of three functions. BugReport.Redact rewrites report text,
 * UpdateFeed.TryParse accepts or refuses an update address, and InstallerHooks.ShouldRun decides
 * from the arguments and a file-exists probe.
 */
using DaltaNex.Presentation.Support;
using DaltaNex.Presentation.Updates;

namespace DaltaNex.Tests;

/// <summary>What a shared bug report hides (BugReport.Redact), which update feeds are taken (UpdateFeed.TryParse),
/// and which launches run an installer hook (InstallerHooks.ShouldRun).</summary>
public sealed class SupportAndUpdatesTests
{
    /// <summary>
    /// In order, the rows check that: a key keeps its prefix and last four characters; a given
    /// profile folder, in any letter case and with either slash, becomes %USERPROFILE%; another
    /// C:\Users folder does too, but Public does not; a query starting with sig is hidden whole,
    /// while a later sig loses only its value; bearer, token and password values are hidden; a bare
    /// 32-digit hex run becomes &lt;hex&gt;, but one after sd1: does not.
    /// </summary>
    [Theory]
    [InlineData("key TSD-4KQ7M-PZ2RX-9WLT3-H6DNA-E7MQC ok", null, "key TSD-•••••-•••••-7MQC ok")]
    [InlineData(@"saved to D:\Data\Mei\a.mp4", @"D:\Data\mei\", @"saved to %USERPROFILE%\a.mp4")]
    [InlineData("saved to D:/Data/Mei/a.mp4", @"D:\Data\mei", "saved to %USERPROFILE%/a.mp4")]
    [InlineData(@"read C:\Users\Bob\AppData and C:\Users\Public\x", null, @"read %USERPROFILE%\AppData and C:\Users\Public\x")]
    [InlineData("GET https://cdn.example/v.mp4?sig=abc&x=1 failed", null, "GET https://cdn.example/v.mp4?<redacted> failed")]
    [InlineData("asked /v.mp4?n=1&sig=abc", null, "asked /v.mp4?n=1&sig=<redacted>")]
    [InlineData("sent Bearer eyJhbGci.x-y", null, "sent Bearer <redacted>")]
    [InlineData("""{"accessToken": "s3cr3t", "password=hunter2"}""", null, """{"accessToken": "<redacted>", "password=<redacted>"}""")]
    [InlineData("id 0123456789abcdef0123456789abcdef device sd1:0123456789abcdef0123456789abcdef", null,
        "id <hex> device sd1:0123456789abcdef0123456789abcdef")]
    public void Redact_hides_what_identifies_the_user_and_keeps_the_rest(string text, string? userProfile, string expected) =>
        Assert.Equal(expected, BugReport.Redact(text, userProfile));

    /// <summary>
    /// Accepted are the release feed and a loopback http address whose path ends in a separator.
    /// Refused are http to other hosts, other hosts, dot segments, a query, a path that differs
    /// only in case, and null.
    /// </summary>
    [Theory]
    [InlineData(UpdateFeed.Release, true)]
    [InlineData("http://127.0.0.1:8080/tiktok/win/", true)]   // this machine, over http
    [InlineData("http://downloads.vendor.example/tiktok/win/", false)] // the public host only over https
    [InlineData("https://downloads.example.org/tiktok/win/", false)]
    [InlineData("http://127.0.0.1:8080/tiktok/win", false)]    // no trailing separator
    [InlineData("http://127.0.0.1:8080/", false)]              // no path
    [InlineData("https://downloads.vendor.example/tiktok/../win/", false)]
    [InlineData("https://downloads.vendor.example/tiktok/win/?v=1", false)]
    [InlineData("https://downloads.vendor.example/TikTok/win/", false)]
    [InlineData(null, false)]
    public void TryParse_takes_only_the_release_host_or_this_machine(string? text, bool accepted)
    {
        Assert.Equal(accepted, UpdateFeed.TryParse(text, out var address));
        // On refusal the out address must be null; on acceptance it must be the exact text given.
        Assert.Equal(accepted ? text : null, address);
    }

    /// <summary>
    /// The probe says yes only for Update.exe in the parent of the app folder, and the hook runs
    /// only when that holds and the hook flag is passed.
    /// </summary>
    [Theory]
    [InlineData(new string[0], true, false)]                          // an installed copy started as usual
    [InlineData(new[] { "--veloapp-updated", "1.1.0" }, true, true)]
    [InlineData(new[] { "--veloapp-updated", "1.1.0" }, false, false)] // not beside the updater
    public void Only_a_hook_call_beside_the_updater_runs_a_hook(string[] args, bool updaterBeside, bool runs) =>
        Assert.Equal(runs, InstallerHooks.ShouldRun(args, "/opt/DaltaNex/current", path => updaterBeside && path == "/opt/DaltaNex/Update.exe"));
}
