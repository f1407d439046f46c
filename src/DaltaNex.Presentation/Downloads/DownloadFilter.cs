namespace DaltaNex.Presentation.Downloads;

/// <summary>Which items the downloads list shows.</summary>
public enum DownloadFilter
{
    /// <summary>
    /// Which items the downloads list shows. All applies no filter.
    /// </summary>
    All,
    Active,
    Done,
    Failed,
}
