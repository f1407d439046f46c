using DaltaNex.Presentation.Settings;

namespace DaltaNex.Presentation.Shell;

/// <summary>A rectangle in screen pixels, the unit every placement width and work area here is kept in.</summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;

    public int Bottom => Y + Height;

    /// <summary>What this rectangle and another have in common, empty when they touch or miss.</summary>
    public PixelRect Intersect(PixelRect other)
    {
        var left = Math.Max(X, other.X);
        var top = Math.Max(Y, other.Y);
        var right = Math.Min(Right, other.Right);
        var bottom = Math.Min(Bottom, other.Bottom);
        // An overlap that is only an edge or a corner counts as empty, giving default, which is
        // zero width and height.
        return right <= left || bottom <= top ? default : new PixelRect(left, top, right - left, bottom - top);
    }
}

/// <summary>Where the saved size is put back, and what number a placement is checked against.</summary>
public static class PlacementRules
{
    /// <summary>The size the window opens at by default, before scaling.</summary>
    public const int DefaultWidth = 1440;
    public const int DefaultHeight = 900;

    /// <summary>The smallest saved size that is put back.</summary>
    public const int MinWidth = 600;
    public const int MinHeight = 400;

    /// <summary>How much of the title bar has to show inside one monitor for the window to still be reachable.</summary>
    public const int ReachableTitleWidth = 160;

    /// <summary>The height the title bar is checked at.</summary>
    public const int TitleBarHeight = 32;

    /// <summary>The saved size to put back, or <see langword="null"/> to open at the default.</summary>
    /// <remarks>
    /// Kept when it is at least the minimum size and at least <see cref="ReachableTitleWidth"/> pixels
    /// of its title bar, and 16 of its height, lie inside one work area.
    /// </remarks>
    public static WindowPlacement? Restore(WindowPlacement? saved, IReadOnlyList<PixelRect> workAreas)
    {
        ArgumentNullException.ThrowIfNull(workAreas);
        // A saved size below 600 by 400 is dropped even if it is on screen.
        if (saved is null || saved.Width < MinWidth || saved.Height < MinHeight)
        {
            return null;
        }
        // Only the title bar's strip is tested, so a window mostly off screen is kept if its bar
        // can still be grabbed.
        var titleBar = new PixelRect(saved.Left, saved.Top, saved.Width, TitleBarHeight);
        foreach (var workArea in workAreas)
        {
            var shown = titleBar.Intersect(workArea);
            // Needs at least 160 pixels of bar width and 16 of its 32-pixel height inside a single
            // work area. Pieces spread across two monitors do not add up.
            if (shown.Width >= ReachableTitleWidth && shown.Height >= 16)
            {
                return saved;
            }
        }
        return null;
    }

    /// <summary>
    /// The default size at the given scale, capped at 92% of the work area, raised to the given
    /// minimum, and centred on the work area.
    /// </summary>
    public static PixelRect Default(PixelRect workArea, double scale, int minimumWidth = 0, int minimumHeight = 0)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(scale, 0, nameof(scale));
        // Scale is applied first, then the 92% cap, then the minimum. For example, scale 1.5 on a
        // 1920-wide area gives min(2160, 1766), which is 1766. A minimum larger than the area can
        // give a negative offset when centring.
        var width = Math.Max(Math.Min((int)Math.Round(DefaultWidth * scale), (int)(workArea.Width * 0.92)), minimumWidth);
        var height = Math.Max(Math.Min((int)Math.Round(DefaultHeight * scale), (int)(workArea.Height * 0.92)), minimumHeight);
        return new PixelRect(
            workArea.X + (workArea.Width - width) / 2,
            workArea.Y + (workArea.Height - height) / 2,
            width,
            height);
    }

    /// <summary>The smallest size a window may be resized to, scaled, and capped at the work area where it has a size.</summary>
    public static (int Width, int Height) Minimum(int width, int height, double scale, PixelRect workArea)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(scale, 0, nameof(scale));
        // This truncates where Default rounds: 600 at 1.25 gives 750 either way, but 333 at 1.5
        // gives 499.
        var minWidth = (int)(width * scale);
        var minHeight = (int)(height * scale);
        // A zero or negative work area dimension means there is no size to cap by, so the scaled
        // minimum is used as it is.
        return (workArea.Width > 0 ? Math.Min(minWidth, workArea.Width) : minWidth,
            workArea.Height > 0 ? Math.Min(minHeight, workArea.Height) : minHeight);
    }
}
