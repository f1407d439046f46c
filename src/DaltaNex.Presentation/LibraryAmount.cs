using System.Globalization;

namespace DaltaNex.Presentation;

/// <summary>
/// How much this app holds, written the way the app writes every amount: a number and
/// a unit that are two separate things (<c>537 MB</c> then <c>dramas</c>).
/// </summary>
public sealed record LibraryAmount(
    string Count,
    string CountUnit,
    string Size,
    string SizeUnit,
    string Description)
{
    /// <summary>
    /// Reads the counters a presenter already keeps: dramas downloaded here, and the bytes
    /// they take on this computer.
    /// </summary>
    public static LibraryAmount Of(int dramas, long bytes)
    {
        // Negative inputs are clamped to zero, so the count reads "0 dramas" and the size "0.0
        // GB".
        var count = Math.Max(0, dramas);
        var size = Math.Max(0L, bytes);

        // "#,0" groups thousands with invariant commas, e.g. 1234 becomes "1,234"; only exactly
        // one reads "drama".
        var countText = count.ToString("#,0", CultureInfo.InvariantCulture);
        var countUnit = count == 1 ? "drama" : "dramas";
        // The size borrows StorageSpace's GB/TB rule, so a library of 537 MB reads "0.5 GB" here,
        // not "537 MB".
        var (sizeText, sizeUnit) = StorageSpace.Amount((ulong)size);

        return new(countText, countUnit, sizeText, sizeUnit,
            $"Library: {countText} {countUnit}, {sizeText} {sizeUnit}");
    }
}
