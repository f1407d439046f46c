namespace DaltaNex.Models;

/// <summary>One drama's (or one video row's) jobs in the queue, named after its first job.</summary>
public sealed class DownloadGroup
{
    public DownloadGroup(DownloadJob first)
    {
        ArgumentNullException.ThrowIfNull(first);
        DramaId = first.DramaId;
        Name = first.DramaName;
        CoverUrl = first.CoverUrl;
    }

    public string DramaId { get; }
    public string Name { get; }
    public string? CoverUrl { get; }
    public List<DownloadJob> Jobs { get; } = [];

    /// <summary>The folder the group's finished jobs went to; null until one has.</summary>
    public string? OutputPath => Jobs.LastOrDefault(j => j.OutputPath != null)?.OutputPath;

    public void Add(DownloadJob job) => Jobs.Add(job);
}
