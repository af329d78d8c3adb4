/*
 * Immutable positional record that pairs a directory node with its label, size, share, drawing
 * bounds and color index.
 */
using FileAgent.Core;
using System.Drawing;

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
