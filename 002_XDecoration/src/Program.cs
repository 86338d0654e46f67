using System.Diagnostics;
using XDecoration.Core;
using XDecoration.Core.Package;

namespace XDecoration;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        Loc.Init(SettingsStore.Load().Language);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        FileAssociation.Register();

        // De bestandskoppeling opent .xdeco-bestanden met X-Decoration: die worden geïnstalleerd.
        foreach (var file in args.Where(a => a.EndsWith(DecorationPackage.Extension, StringComparison.OrdinalIgnoreCase)))
            InstallFromFile(file, null);

        // Draait X-Decoration al, dan ziet die de nieuwe versieringen in zijn bibliotheek.
        if (AlreadyRunning()) return;
        Application.Run(new TrayContext());
    }

    /// <summary>
    /// Een benoemde mutex geldt onder Mono niet over processen heen; daarom staat het proces-id van
    /// de draaiende X-Decoration in een bestandje.
    /// </summary>
    private static bool AlreadyRunning()
    {
        string file = Path.Combine(CoreLog.Folder, "X-Decoration.pid");
        using var self = Process.GetCurrentProcess();
        try
        {
            if (File.Exists(file) && int.TryParse(File.ReadAllText(file), out int pid) && pid != self.Id)
            {
                using var other = Process.GetProcessById(pid);
                // Een proces dat pas na het bestandje begon, heeft het niet geschreven: het id is hergebruikt.
                if (!other.HasExited && other.StartTime <= File.GetLastWriteTime(file)) return true;
            }
        }
        catch (Exception) { /* dat proces bestaat niet meer */ }
        Directory.CreateDirectory(CoreLog.Folder);
        File.WriteAllText(file, self.Id.ToString());
        return false;
    }

    /// <summary>Installeert een versiering in de eigen map; een bestand dat niet laadt, geeft een melding.</summary>
    internal static void InstallFromFile(string path, IWin32Window? owner)
    {
        try
        {
            using var package = DecorationPackage.Load(path);
            Directory.CreateDirectory(PackageLibrary.UserFolder);
            package.Save(Path.Combine(PackageLibrary.UserFolder, package.Id + DecorationPackage.Extension));
            MessageBox.Show(owner, Loc.F("\"{0}\" is geïnstalleerd.\n\nKies hem in het menu van X-Decoration in het systeemvak of in Instellingen.",
                "\"{0}\" is installed.\n\nChoose it in the X-Decoration menu in the notification area or in Settings.", package.DisplayName),
                "X-Decoration", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            CoreLog.Error("Installeren mislukt: " + path, ex);
            MessageBox.Show(owner, Loc.F("{0} kon niet worden geïnstalleerd.\n\n{1}", "{0} could not be installed.\n\n{1}", Path.GetFileName(path), ex.Message),
                "X-Decoration", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
