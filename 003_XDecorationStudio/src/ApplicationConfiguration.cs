namespace XDecorationStudio;

/// <summary>
/// De SDK genereert deze klasse alleen voor .NET 6 en later; voor net48 staat hier hetzelfde
/// begin: visuele stijlen en GDI-tekstweergave.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
