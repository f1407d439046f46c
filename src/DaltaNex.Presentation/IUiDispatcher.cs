namespace DaltaNex.Presentation;

/// <summary>
/// A window that only exists on the screen's thread.
///
/// WebView2 drives its completed callbacks on that thread, which is the obvious place to take
/// the answer. It is an assumption, though: WinRT and COM interop can just as easily resume a
/// completed call on a thread-pool thread when the call is started off-thread, and an answer
/// taken on the wrong thread does not just refresh the list late, it throws through the
/// callback and takes the process out. So every answer is taken through this instead of being
/// assumed, and the window's own thread goes first because it is the one that cannot be
/// mistaken for the other.
/// </summary>
public interface IUiDispatcher
{
    /// <summary>
    /// Screen state is touched only inside the posted action, never in the completion callback
    /// itself.
    /// </summary>
    void Post(Action action);
}
