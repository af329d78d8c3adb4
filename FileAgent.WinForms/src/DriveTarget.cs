namespace FileAgent.WinForms;

/// <summary>
/// A drive the overview lists, as the command palette offers it: display name and root path.
/// </summary>
internal sealed record DriveTarget(string Name, string RootPath);
