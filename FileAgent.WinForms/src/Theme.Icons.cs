using System.Drawing.Drawing2D;

namespace FileAgent.WinForms;

/// <summary>
/// Line icons for every UiIcon, drawn on a 24-unit grid that is scaled into the given bounds.
/// </summary>
internal static partial class Theme
{
    /// <summary>
    /// Draws the icon centred in the largest square that fits the bounds. strokeScale thickens
    /// (above 1) or thins the lines; they never get thinner than one device pixel.
    /// </summary>
    public static void DrawIcon(Graphics graphics, UiIcon icon, RectangleF bounds, Color color, float strokeScale = 1f)
    {
        var size = Math.Min(bounds.Width, bounds.Height);
        if (icon == UiIcon.None || size <= 0)
        {
            return;
        }

        var unit = size / 24f;
        // The caller's Graphics is shared, so its transform and smoothing are restored afterwards.
        var state = graphics.Save();
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TranslateTransform(bounds.X + (bounds.Width - size) / 2, bounds.Y + (bounds.Height - size) / 2);
        graphics.ScaleTransform(unit, unit);
        using var pen = new Pen(color, Math.Max(1.8f * strokeScale, 1f / unit))
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };
        using var brush = new SolidBrush(color);
        DrawGlyph(graphics, icon, pen, brush);
        graphics.Restore(state);
    }

    private static void DrawGlyph(Graphics g, UiIcon icon, Pen pen, Brush brush)
    {
        switch (icon)
        {
            case UiIcon.Grid:
                Box(g, pen, 4, 4, 7, 7, 1.5f); Box(g, pen, 13, 4, 7, 7, 1.5f);
                Box(g, pen, 4, 13, 7, 7, 1.5f); Box(g, pen, 13, 13, 7, 7, 1.5f);
                break;
            case UiIcon.Folder:
                Shape(g, pen, (3, 5), (9.5f, 5), (11.5f, 7.5f), (21, 7.5f), (21, 19), (3, 19));
                break;
            case UiIcon.FolderTree:
                Box(g, pen, 3, 3, 8, 5, 1); Box(g, pen, 13, 10, 8, 5, 1); Box(g, pen, 13, 17, 8, 5, 1);
                Lines(g, pen, (7, 8), (7, 19.5f), (13, 19.5f));
                Lines(g, pen, (7, 12.5f), (13, 12.5f));
                break;
            case UiIcon.Pie:
                g.DrawEllipse(pen, 3, 3, 18, 18);
                Lines(g, pen, (12, 3), (12, 12), (19.8f, 16.5f));
                break;
            case UiIcon.File:
                Page(g, pen);
                break;
            case UiIcon.Document:
                Page(g, pen);
                Lines(g, pen, (9, 12), (16, 12));
                Lines(g, pen, (9, 15), (16, 15));
                Lines(g, pen, (9, 18), (13, 18));
                break;
            case UiIcon.Drive:
                Box(g, pen, 3, 7, 18, 10, 2);
                Lines(g, pen, (6.5f, 12), (11, 12));
                Dot(g, brush, 16.5f, 12, 1.2f);
                break;
            case UiIcon.Removable:
            case UiIcon.RemovableDrive:
                Box(g, pen, 7, 9, 10, 12, 2);
                Shape(g, pen, (9, 9), (9, 3.5f), (15, 3.5f), (15, 9));
                Lines(g, pen, (11, 6), (11, 6.5f));
                Lines(g, pen, (13, 6), (13, 6.5f));
                break;
            case UiIcon.Network:
                g.DrawEllipse(pen, 9.5f, 2.5f, 5, 5);
                g.DrawEllipse(pen, 2.5f, 16.5f, 5, 5);
                g.DrawEllipse(pen, 16.5f, 16.5f, 5, 5);
                Lines(g, pen, (12, 7.5f), (12, 14));
                Lines(g, pen, (5, 16.5f), (5, 14), (19, 14), (19, 16.5f));
                break;
            case UiIcon.Activity:
                Lines(g, pen, (3, 12), (7, 12), (10, 5), (14, 19), (17, 12), (21, 12));
                break;
            case UiIcon.Search:
                g.DrawEllipse(pen, 4, 4, 12, 12);
                Lines(g, pen, (14.5f, 14.5f), (20, 20));
                break;
            case UiIcon.Shield:
                Shield(g, pen);
                break;
            case UiIcon.ShieldCheck:
                Shield(g, pen);
                Lines(g, pen, (8.5f, 12), (11, 14.5f), (15.5f, 9.5f));
                break;
            case UiIcon.Export:
                Lines(g, pen, (4, 14), (4, 20), (20, 20), (20, 14));
                Lines(g, pen, (12, 15), (12, 3.5f));
                Lines(g, pen, (7.5f, 8), (12, 3.5f), (16.5f, 8));
                break;
            case UiIcon.Refresh:
                g.DrawArc(pen, 4.5f, 4.5f, 15, 15, 40, 280);
                Lines(g, pen, (17.4f, 3.2f), (17.75f, 7.2f), (13.9f, 6.2f));
                break;
            case UiIcon.Copy:
                Box(g, pen, 8, 8, 12, 12, 2);
                Lines(g, pen, (16, 8), (16, 4), (4, 4), (4, 16), (8, 16));
                break;
            case UiIcon.OpenExternal:
                Lines(g, pen, (11, 4.5f), (4.5f, 4.5f), (4.5f, 19.5f), (19.5f, 19.5f), (19.5f, 13));
                Lines(g, pen, (11.5f, 12.5f), (20, 4));
                Lines(g, pen, (14.5f, 4), (20, 4), (20, 9.5f));
                break;
            case UiIcon.Trash:
                Lines(g, pen, (4, 6.5f), (20, 6.5f));
                Lines(g, pen, (9, 6.5f), (9.5f, 3.5f), (14.5f, 3.5f), (15, 6.5f));
                Lines(g, pen, (6, 6.5f), (7, 20.5f), (17, 20.5f), (18, 6.5f));
                Lines(g, pen, (10, 10), (10, 17));
                Lines(g, pen, (14, 10), (14, 17));
                break;
            case UiIcon.Pause:
                using (var left = RoundedRectangle(new RectangleF(6, 4, 4, 16), 1))
                using (var right = RoundedRectangle(new RectangleF(14, 4, 4, 16), 1))
                {
                    g.FillPath(brush, left);
                    g.FillPath(brush, right);
                }
                break;
            case UiIcon.Play:
                g.FillPolygon(brush, new[] { new PointF(7, 4), new PointF(19, 12), new PointF(7, 20) });
                break;
            case UiIcon.Close:
                Lines(g, pen, (6, 6), (18, 18));
                Lines(g, pen, (18, 6), (6, 18));
                break;
            case UiIcon.ChevronRight:
                Lines(g, pen, (9, 5), (16, 12), (9, 19));
                break;
            case UiIcon.ChevronDown:
                Lines(g, pen, (5, 9), (12, 16), (19, 9));
                break;
            case UiIcon.Keyboard:
                Box(g, pen, 2.5f, 6, 19, 12, 2);
                foreach (var x in new[] { 6f, 9.5f, 13f, 16.5f })
                {
                    Dot(g, brush, x, 10, 0.9f);
                }
                Lines(g, pen, (8, 14), (16, 14));
                break;
            case UiIcon.Info:
                g.DrawEllipse(pen, 3, 3, 18, 18);
                Lines(g, pen, (12, 11), (12, 16.5f));
                Dot(g, brush, 12, 7.8f, 1.2f);
                break;
            case UiIcon.Warning:
                Shape(g, pen, (12, 3.5f), (21, 19.5f), (3, 19.5f));
                Lines(g, pen, (12, 9.5f), (12, 14));
                Dot(g, brush, 12, 16.8f, 1.1f);
                break;
            case UiIcon.Check:
                Lines(g, pen, (4.5f, 12.5f), (9.5f, 17.5f), (19.5f, 6.5f));
                break;
            case UiIcon.Sidebar:
                Box(g, pen, 3, 4, 18, 16, 2.5f);
                Lines(g, pen, (9, 4), (9, 20));
                break;
            case UiIcon.ArrowUp:
                Lines(g, pen, (12, 20), (12, 4));
                Lines(g, pen, (6, 10), (12, 4), (18, 10));
                break;
            case UiIcon.Monitor:
                Box(g, pen, 3, 4, 18, 12, 2);
                Lines(g, pen, (12, 16), (12, 20));
                Lines(g, pen, (8, 20), (16, 20));
                break;
            case UiIcon.Filter:
                Shape(g, pen, (3.5f, 5), (20.5f, 5), (14, 12.5f), (14, 19), (10, 17), (10, 12.5f));
                break;
        }
    }

    private static void Page(Graphics g, Pen pen)
    {
        Shape(g, pen, (6, 3), (14, 3), (19, 8), (19, 21), (6, 21));
        Lines(g, pen, (14, 3), (14, 8), (19, 8));
    }

    private static void Shield(Graphics g, Pen pen)
    {
        using var path = new GraphicsPath();
        path.AddLine(12, 3, 19.5f, 6);
        path.AddLine(19.5f, 6, 19.5f, 11.5f);
        path.AddBezier(19.5f, 11.5f, 19.5f, 16, 16, 19.5f, 12, 21);
        path.AddBezier(12, 21, 8, 19.5f, 4.5f, 16, 4.5f, 11.5f);
        path.AddLine(4.5f, 11.5f, 4.5f, 6);
        path.CloseFigure();
        g.DrawPath(pen, path);
    }

    private static void Box(Graphics g, Pen pen, float x, float y, float width, float height, float radius)
    {
        using var path = RoundedRectangle(new RectangleF(x, y, width, height), radius);
        g.DrawPath(pen, path);
    }

    private static void Dot(Graphics g, Brush brush, float x, float y, float radius) =>
        g.FillEllipse(brush, x - radius, y - radius, radius * 2, radius * 2);

    private static void Lines(Graphics g, Pen pen, params (float X, float Y)[] points) =>
        g.DrawLines(pen, points.Select(point => new PointF(point.X, point.Y)).ToArray());

    private static void Shape(Graphics g, Pen pen, params (float X, float Y)[] points) =>
        g.DrawPolygon(pen, points.Select(point => new PointF(point.X, point.Y)).ToArray());
}
