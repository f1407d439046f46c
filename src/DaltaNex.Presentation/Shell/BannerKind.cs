namespace DaltaNex.Presentation.Shell;

/// <summary>What the banner says, and how loudly.</summary>
public enum BannerKind
{
    /// <summary>The banner stays hidden.</summary>
    None,

    /// <summary>A run is going.</summary>
    Working,

    /// <summary>Something the user must act on.</summary>
    Warning,

    /// <summary>Everything finished well.</summary>
    Success,

    /// <summary>Only information to show.</summary>
    Info,

    /// <summary>Something went wrong.</summary>
    Error
}
