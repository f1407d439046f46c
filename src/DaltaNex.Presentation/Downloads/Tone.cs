namespace DaltaNex.Presentation.Downloads;

/// <summary>How a queue row's status is coloured.</summary>
public enum Tone
{
    /// <summary>
    /// How a row's status is coloured.
    /// </summary>
    Normal,
    Success,
    Danger,
}
