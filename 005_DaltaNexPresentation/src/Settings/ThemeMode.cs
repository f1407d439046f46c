namespace DaltaNex.Presentation.Settings;

/// <summary>
/// Which colours the app paints. System follows Windows' own light/dark setting.
/// </summary>
public enum ThemeMode
{
    /// <summary>Always the dark palette, whatever Windows wants.</summary>
    Dark,

    /// <summary>Always the light palette, whatever Windows wants.</summary>
    Light,

    /// <summary>Follow Windows: the dark palette while Windows is dark, the light one while it's light.</summary>
    System
}
