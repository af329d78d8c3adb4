/*
 * Pairs a palette entry's label, group and icon with its action.
 */
namespace FileAgent.WinForms;

internal sealed record PaletteCommand(string Label, string Group, UiIcon Icon, Action Execute);
