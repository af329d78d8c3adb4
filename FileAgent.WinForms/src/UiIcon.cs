/*
 * Lists the icons the interface can show. None comes first, so it is the value zero and the
 * default of any unset UiIcon.
 */
namespace FileAgent.WinForms;

internal enum UiIcon
{
    None,
    Grid,
    Folder,
    FolderTree,
    Pie,
    File,
    Drive,
    Removable,
    Activity,
    Search,
    Shield,
    Export,
    Refresh,
    Copy,
    OpenExternal,
    Trash,
    Pause,
    Play,
    Close,
    ChevronRight,
    ChevronDown,
    Keyboard,
    Info,
    Warning,
    Check,
    Document,
    Sidebar,
    ShieldCheck,
    ArrowUp,
    Monitor,
    Filter,
    Network,
    RemovableDrive
}
