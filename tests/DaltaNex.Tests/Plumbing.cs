using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using DaltaNex.Models;
using DaltaNex.Services;

namespace DaltaNex.Tests;

/// <summary>
/// Tests that change process-wide things (the TikTok base, the saved session, the saved queue) run
/// alone, after the rest.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class EngineHostCollection
{
    public const string Name = "Engine host";

    /// <summary>The program's data folder (settings, cookies, licence, queue) is a temp folder for the whole run.</summary>
    [ModuleInitializer]
    internal static void KeepDataAside() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("daltanex-data-").FullName);
}

/// <summary>Web sites on free loopback ports.</summary>
internal static class Loopback
{
    public static int FreePort()
    {
        using TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>Serves at <paramref name="site"/> what <paramref name="answer"/> gives for each request (null: not found), until closed.</summary>
    public static HttpListener Serve(Func<HttpListenerContext, byte[]?> answer, out string site)
    {
        site = $"http://127.0.0.1:{FreePort()}/";
        var http = new HttpListener { Prefixes = { site } };
        http.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await http.GetContextAsync(); }
                catch (Exception) { return; }
                if (answer(context) is { } body) await context.Response.OutputStream.WriteAsync(body);
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
        return http;
    }
}

/// <summary>TikTok's page with the drama API answered from the test's own text; it notes what was asked.</summary>
internal sealed class TestPage(Func<IReadOnlyDictionary<string, string>, bool, string> answer) : ITikTokPage
{
    public List<(IReadOnlyDictionary<string, string> Query, bool Anonymous)> Asked { get; } = [];
    public Task<string> DramaApiAsync(string path, IReadOnlyDictionary<string, string> query, CancellationToken ct = default, bool anonymous = false)
    {
        Asked.Add((query, anonymous));
        return Task.FromResult(answer(query, anonymous));
    }
    public Task<string> FetchAsync(string url, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<(string CanonicalUrl, string? RedirectedFrom)> NavResolveVideoAsync(string url, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<string?> VideoToDramaIdAsync(string videoId, string fullUrl, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<ProfileScan> ScanProfileAsync(string handle, IProgress<string>? log = null, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<TikTokProfile?> CaptureProfileAsync(CancellationToken ct = default) => throw new NotSupportedException();
    public Task ReloadAsync() => Task.CompletedTask;
    public Task SignOutAndShutdownAsync() => Task.CompletedTask;
    public void EndSignOut() { }
}
