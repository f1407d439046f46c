namespace DaltaNex.Services;

public static class TikTokTime
{
    /// <summary>
    /// Handlers run synchronously on the request path and see the live response. Whatever they read
    /// or dispose affects the caller.
    /// </summary>
    public static event Action<Uri, HttpResponseMessage> ReplyReceived;

    /// <summary>
    /// Reports one request/response pair to any observers.
    /// </summary>
    internal static void Observe(Uri request, HttpResponseMessage resp)
    {
        // With several handlers, the first one that throws stops the ones after it, and the
        // exception is dropped here.
        try { ReplyReceived?.Invoke(request, resp); }
        catch { /* an observer must never fail the request that was being observed */ }
    }
}
