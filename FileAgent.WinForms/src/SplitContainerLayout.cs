namespace FileAgent.WinForms;

/// <summary>
/// Places a SplitContainer's splitter after each resize, since the container itself keeps the
/// old distance and clamps panels only by their minimum sizes.
/// </summary>
internal static class SplitContainerLayout
{
    /// <summary>
    /// Gives the first panel firstShare of the width, but at least minimumFirstWidth 96-DPI
    /// pixels, as long as the second panel keeps its own minimum. When the two minimums do not
    /// fit together the splitter stays where it is.
    /// </summary>
    public static void Position(SplitContainer split, int minimumFirstWidth, double firstShare)
    {
        var available = split.Orientation == Orientation.Vertical ? split.ClientSize.Width : split.ClientSize.Height;
        available -= split.SplitterWidth;
        var maximum = available - split.Panel2MinSize;
        if (available <= 0 || maximum < split.Panel1MinSize)
        {
            return;
        }

        var distance = Math.Max(Theme.Scale(minimumFirstWidth), (int)Math.Round(available * firstShare));
        distance = Math.Clamp(distance, split.Panel1MinSize, maximum);
        if (split.SplitterDistance != distance)
        {
            split.SplitterDistance = distance;
        }
    }
}
