namespace DaltaNex.Services;

/// <summary>
/// The production <see cref="IUiThread"/>: a captured <see cref="SynchronizationContext"/> — on
/// the UI thread that is the UI thread's own dispatcher context.
///
/// <para>Captured at construction, so it must be created on the UI thread.</para>
/// </summary>
public sealed class SynchronizationContextUiThread(SynchronizationContext context) : IUiThread
{
    /// <summary>
    /// Passing null fails here, at construction, rather than at the first post.
    /// </summary>
    private readonly SynchronizationContext _context =
        context ?? throw new ArgumentNullException(nameof(context));

    /// <summary>Captures the calling thread's synchronization context — call this on the UI
    /// thread.</summary>
    public static SynchronizationContextUiThread ForCurrentThread() =>
        new(SynchronizationContext.Current
            ?? throw new InvalidOperationException(
                "This thread has no SynchronizationContext: create the UI thread seam on the UI thread."));

    /// <summary>
    /// Compares with the constructing thread's id, so the instance is only correct when built on
    /// the thread the context posts to.
    /// </summary>
    public bool HasThreadAccess => Environment.CurrentManagedThreadId == _threadId;
    private readonly int _threadId = Environment.CurrentManagedThreadId;

    public void Post(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // The static lambda passes the action as state, so no closure is allocated per post.
        _context.Post(static a => ((Action)a!)(), action);
    }
}
