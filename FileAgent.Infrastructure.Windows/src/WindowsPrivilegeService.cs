using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using FileAgent.Core;

namespace FileAgent.Infrastructure.Windows;

/// <summary>
/// Tells whether FileAgent runs with administrator rights and restarts it elevated on request
/// (UsageTerms section 7). The new copy gets --admin-restart and the current target as --scan.
/// </summary>
public sealed class WindowsPrivilegeService : IPrivilegeService
{
    private const int ErrorCancelled = 1223;

    public bool IsAdministrator
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>
    /// Returns false when the user refuses the elevation prompt.
    /// </summary>
    public bool RestartAsAdministrator(string scanPath)
    {
        // A trailing backslash is doubled so that it does not escape the closing quote.
        var arguments = string.IsNullOrWhiteSpace(scanPath)
            ? "--admin-restart"
            : $"--admin-restart --scan \"{(scanPath.EndsWith("\\", StringComparison.Ordinal) ? scanPath + "\\" : scanPath)}\"";
        var startInfo = new ProcessStartInfo(Assembly.GetEntryAssembly()!.Location, arguments)
        {
            UseShellExecute = true,
            Verb = "runas"
        };
        try
        {
            Process.Start(startInfo);
            return true;
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == ErrorCancelled)
        {
            return false;
        }
    }
}
