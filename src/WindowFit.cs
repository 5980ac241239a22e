namespace MeetingCopilot.Core;

/// <summary>
/// Keeps a captured window from coming back onto a monitor that no longer exists. Its position is
/// in virtual-desktop coordinates, so removing a monitor (undocking the laptop) can strand it
/// off-screen. Plain geometry.
/// </summary>
public static class WindowFit
{
    /// <summary>An axis-aligned rectangle in virtual-desktop coordinates.</summary>
    public readonly record struct Box(int X, int Y, int Width, int Height)
    {
        public int Right => X + Width;
        public int Bottom => Y + Height;
    }

    /// <summary>
    /// The product is taken as a long to avoid int overflow for large areas.
    /// </summary>
    static long Overlap(Box a, Box b)
    {
        var width = Math.Min(a.Right, b.Right) - Math.Max(a.X, b.X);
        var height = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Y, b.Y);
        return width <= 0 || height <= 0 ? 0 : (long)width * height;
    }

    // Squared distance between two rectangles, 0 when they touch or cross.
    static long Distance(Box a, Box b)
    {
        // Kept as long so the squares cannot overflow.
        long dx = Math.Max(0, Math.Max(a.X - b.Right, b.X - a.Right));
        long dy = Math.Max(0, Math.Max(a.Y - b.Bottom, b.Y - a.Bottom));
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// The position to use for <paramref name="window"/>: clamped into the work area that overlaps
    /// <paramref name="reference"/> the most, or failing that lies nearest to it. A window bigger
    /// than that area goes to its top-left corner; with no areas the position is unchanged.
    /// </summary>
    public static (int X, int Y) Fit(Box window, Box reference, IReadOnlyList<Box> areas)
    {
        if (areas.Count == 0) return (window.X, window.Y);

        // Most overlap wins, and ties (including no overlap) go to the nearest area. The sort is
        // stable, so remaining ties keep list order.
        var area = areas.OrderByDescending(a => Overlap(reference, a))
            .ThenBy(a => Distance(reference, a))
            .First();
        // Only the position changes. An oversized window is treated as area-sized, so it lands at
        // the area's top-left.
        var w = Math.Min(window.Width, area.Width);
        var h = Math.Min(window.Height, area.Height);
        // Max is applied last, so the left and top edges win. For example, area X 0 and width 1920
        // with window X 2500 and width 800 give 1120.
        return (Math.Max(area.X, Math.Min(window.X, area.Right - w)),
                Math.Max(area.Y, Math.Min(window.Y, area.Bottom - h)));
    }
}
