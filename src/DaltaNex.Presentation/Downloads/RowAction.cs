namespace DaltaNex.Presentation.Downloads;

/// <summary>The button a queue row offers.</summary>
public enum RowAction
{
    /// <summary>
    /// The button a row offers. None means the row shows no button.
    /// </summary>
    None,
    Retry,
    LogIn,
    SeePlans,
}
