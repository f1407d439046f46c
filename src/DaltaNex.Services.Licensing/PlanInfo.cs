/*
 * Describes a purchasable plan and builds two derived display values for it.
 */
namespace DaltaNex.Services.Licensing;

/// <summary>A plan offered for purchase.</summary>
public sealed record PlanInfo(string Id, string Title, string Price, string Interval, string Blurb, string? Badge)
{
    public bool HasBadge => !string.IsNullOrEmpty(Badge);

    /// <summary>
    /// TrimEnd removes the trailing space left when Interval is empty.
    /// </summary>
    public string ChooseLabel => $"Choose {Title} — {Price} {Interval}".TrimEnd();
}
