using System.Globalization;

namespace DaltaNex.Presentation;

/// <summary>
/// How much space is left, written the way the app states every amount: a number and
/// a unit that are two separate things (<c>4.8</c> then <c>GB free</c>), with a whole sentence
/// for the magnifier — "Drive E: 4.8 GB free of 931.5 GB".
/// </summary>
public sealed record StorageSpace(string Value, string Unit, string Description)
{
    // Binary gigabytes, same as LibraryAmount.Of: a "4.8 GB free" next to a Windows Explorer
    // that says "4.5 GB" confuses anyone who checks.
    private const double Gigabyte = 1024.0 * 1024 * 1024;
    /// <summary>
    /// Decimal threshold, binary unit: Amount switches at 1000 GiB, so 1000 GiB shows as "1.0 TB"
    /// (1000/1024 rounds to 1.0), never as "1000.0 GB".
    /// </summary>
    private const double Terabyte = 1024.0 * 1024 * 1024 * 1024;

    /// <summary>The free space on a drive whose letter and totals are being told in words.</summary>
    public static StorageSpace Of(string root, ulong free, ulong total)
    {
        var (freeValue, freeUnit) = Amount(free);
        var (totalValue, totalUnit) = Amount(total);
        // A root that already ends in a colon reads "Drive E:"; any other root gets a colon
        // appended and no "Drive" prefix, so "E" becomes "E:".
        var drive = root.EndsWith(':') ? $"Drive {root}" : root + ":";
        // The Value field repeats the free amount alone, while the unit carries " free" so the two
        // halves read "4.8" then "GB free".
        return new(freeValue, $"{freeUnit} free", $"{drive} {freeValue} {freeUnit} free of {totalValue} {totalUnit}");
    }

    /// <summary>
    /// A byte count as one number and its own unit — the <see cref="Of"/> rule, exposed so
    /// other amounts get the same two values. Gigabytes below a thousand of them, terabytes
    /// from there on.
    /// </summary>
    internal static (string Value, string Unit) Amount(ulong bytes)
        => bytes >= 1000 * Gigabyte
            ? ((bytes / Terabyte).ToString("0.0", CultureInfo.InvariantCulture), "TB")
            : ((bytes / Gigabyte).ToString("0.0", CultureInfo.InvariantCulture), "GB");
}
