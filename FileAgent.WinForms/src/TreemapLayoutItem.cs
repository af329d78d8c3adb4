/*
 * Immutable record of one placed treemap tile; value equality compares all eight fields, including
 * Bounds.
 */
using System.Drawing;
using FileAgent.Core;

namespace FileAgent.WinForms;

internal sealed record TreemapLayoutItem(
    DirectoryNode Node,
    string Label,
    string Path,
    long AllocatedSize,
    bool IsApproximate,
    double Share,
    RectangleF Bounds,
    int ColorIndex);
