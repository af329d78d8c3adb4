using System.IO;

namespace FileAgent.WinForms;

internal sealed partial class OverviewView
{
    /// <summary>
    /// Reads one drive for the overview. Only ready fixed and removable drives count as storage of
    /// this PC; network, optical and RAM drives, and drives that are not ready, give null and are
    /// left out.
    /// </summary>
    private static DriveSnapshot? CreateDriveSnapshot(DriveInfo drive)
    {
        if (drive.DriveType is not (DriveType.Fixed or DriveType.Removable) || !drive.IsReady)
        {
            return null;
        }

        return new DriveSnapshot(
            drive.RootDirectory.FullName,
            drive.VolumeLabel,
            drive.DriveFormat,
            drive.DriveType == DriveType.Removable,
            drive.TotalSize,
            drive.AvailableFreeSpace);
    }
}
