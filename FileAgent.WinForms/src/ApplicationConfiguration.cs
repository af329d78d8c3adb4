namespace FileAgent.WinForms;

/// <summary>
/// The start-up settings of a Windows Forms program, called once before the first window.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
