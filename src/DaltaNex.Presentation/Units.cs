using System.Globalization;

namespace DaltaNex.Presentation;

/// <summary>
/// Byte, byte-rate and time amounts as human strings, all in binary megabytes.
/// </summary>
public static class Units
{
    /// <summary>
    /// Binary megabytes: 1,048,576 bytes each, so Size(1,048,576) is "1 MB".
    /// </summary>
    private const double Megabyte = 1024.0 * 1024.0;

    /// <summary>"537 MB" / "89.3 GB" — the unit steps at a thousand megabytes.</summary>
    public static string Size(long bytes)
    {
        // Negative byte counts are clamped to zero, so a bad counter shows "0 MB" rather than a
        // minus sign.
        var mb = Math.Max(0, bytes) / Megabyte;
        // The switch is at 1000 MB but the division is by 1024, so 1000 MB shows as "1.0 GB" and
        // 999.4 MB rounds to "999 MB".
        return mb >= 1000
            ? (mb / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " GB"
            : Math.Round(mb).ToString("0", CultureInfo.InvariantCulture) + " MB";
    }

    /// <summary>Megabytes per second, one decimal: "1.6".</summary>
    public static string Speed(long bytesPerSecond)
        => (Math.Max(0, bytesPerSecond) / Megabyte).ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>Runtime: "48m" under an hour, "1h 12m" from one up. Rounded to the nearest minute.</summary>
    public static string Duration(long seconds)
    {
        // Adding 30 before the integer division rounds to the nearest minute: 89 s gives 1, 90 s
        // gives 2, 29 s gives 0 and shows "0m".
        var minutes = (Math.Max(0, seconds) + 30) / 60;
        return minutes < 60
            ? minutes.ToString(CultureInfo.InvariantCulture) + "m"
            : $"{minutes / 60}h {minutes % 60:00}m";
    }

    /// <summary>"1 show" / "2 shows" — a plural made by adding "s".</summary>
    public static string Count(int count, string word)
        => count == 1 ? "1 " + word : count.ToString(CultureInfo.InvariantCulture) + " " + word + "s";
}
