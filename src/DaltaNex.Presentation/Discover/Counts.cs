/*
 * Formats view counts and dates as short display text, always with the invariant culture so the
 * output doesn't change with the user's locale.
 */
using System;
using System.Globalization;

namespace DaltaNex.Presentation.Discover {
    // `1234567` reads as `1.2M`.
    public static class Counts {
        public static string Views(long count) {
            if (count < 1000) {
                return count.ToString(CultureInfo.InvariantCulture);
            }
            // For example, 999999 gives 999.999, which floors to 999.9 and shows as "999.9K",
            // never "1000K"; negative counts fall into the branch above and print as they are.
            var (scaled, suffix) = count switch {
                < 1_000_000L => (count / 1_000d, "K"),
                < 1_000_000_000L => (count / 1_000_000d, "M"),
                _ => (count / 1_000_000_000d, "B"),
            };
            // Truncate rather than round.
            var shown = Math.Floor(scaled * 10) / 10;
            // Whole values drop the decimal: 2000 shows as "2K" and 1500 as "1.5K".
            return shown.ToString(shown % 1 == 0 ? "0" : "0.0", CultureInfo.InvariantCulture) + suffix;
        }

        // Local date, with the year only when it isn't the current one.
        public static string Day(DateTimeOffset at, DateTimeOffset? now = null) {
            var local = at.ToLocalTime();
            var current = now ?? DateTimeOffset.Now;
            // The invariant culture keeps month abbreviations in English.
            return local.ToString(local.Year == current.Year ? "MMM d" : "MMM d, yyyy", CultureInfo.InvariantCulture);
        }
    }
}
