namespace DaltaNex.Presentation.Shell;

/// <summary>A transient notification bubble.</summary>
public sealed record Toast(
    string Text,
    string? ActionLabel = null,
    Action? Action = null,
    bool IsProblem = false,
    bool IsInfo = false);

/// <summary>Holds at most one toast on screen; a new one replaces the old.</summary>
public sealed class ToastViewModel : ObservableObject
{
    /// <summary>How long a toast stays up when it carries no action for the user to take.</summary>
    public static TimeSpan ShownFor { get; } = TimeSpan.FromSeconds(4.2);

    /// <summary>How long one that carries an action stays up at least.</summary>
    public static TimeSpan ShownWithActionFor { get; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Raises a short positive timeout to ten seconds when an action is present, e.g. 4.2 s becomes
    /// 10 s; zero or ten seconds and above pass through unchanged.
    /// </summary>
    public static TimeSpan HideAfter(TimeSpan hideAfter, bool hasAction) =>
        hasAction && hideAfter > TimeSpan.Zero && hideAfter < ShownWithActionFor
            ? ShownWithActionFor
            : hideAfter;

    public Toast? Current { get; private set; }

    public void Show(string text, string? actionLabel = null, Action? action = null)
        => Raise(new Toast(text, action is null ? null : actionLabel, action));

    public void ShowProblem(string text, string? actionLabel = null, Action? action = null)
        => Raise(new Toast(text, action is null ? null : actionLabel, action, IsProblem: true));

    /// <summary>
    /// Info toasts never carry an action or label.
    /// </summary>
    public void ShowInfo(string text) => Raise(new Toast(text, IsInfo: true));

    public void RunAction() => Current?.Action?.Invoke();

    private void Raise(Toast toast)
    {
        // Replaces any toast already showing; only the newest is kept.
        Current = toast;
        OnPropertyChanged(nameof(Current));
    }
}
