/*
 * Starts the studio either as a window or, with --export-png or --export-all, as a headless
 * renderer that writes PNG previews of decoration packages and returns an exit code. Main first
 * sends the error log to its own file and turns unhandled UI-thread exceptions into a logged
 * warning box. It then picks the mode from the arguments. In window mode the first argument naming
 * an existing file or folder is passed to MainForm, or null if none does.
 */
using System.Globalization;

using XDecoration.Core.Package;
using XDecoration.Core.Ui;

namespace XDecorationStudio;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        CoreLog.FileName = "studio-fouten.log";

        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
        {
            CoreLog.Error("Onverwachte fout", e.Exception);
            MessageBox.Show(Loc.F("Er ging iets mis:\n\n{0}", "Something went wrong:\n\n{0}", e.Exception.Message),
                "X-Decoration Studio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        };

        ApplicationConfiguration.Initialize();

        // Headless export: --export-png <pakje> <png> [breedte hoogte factor]
        if (args.Length >= 3 && (args[0] == "--export-png" || args[0] == "--export-all"))
            return Export(args);

        Application.Run(new MainForm(args.FirstOrDefault(a => File.Exists(a) || Directory.Exists(a))));
        return 0;
    }

    private static int Export(string[] args)
    {
        // Size and scale fall back to 1600, 900 and 1.5 when missing or unparsable, so
        // "--export-png a.xdeco a.png 800 x" renders 800×900 at 1.5.
        var w = args.Length > 3 && int.TryParse(args[3], out var pw) ? pw : 1600;
        var h = args.Length > 4 && int.TryParse(args[4], out var ph) ? ph : 900;
        float f = args.Length > 5 && float.TryParse(args[5], NumberStyles.Float, CultureInfo.InvariantCulture, out var pf) ? pf : 1.5f;

        try
        {
            if (args[0] == "--export-png")
            {
                using var package = DecorationPackage.Load(args[1]);
                using var bmp = PreviewControl.RenderToBitmap(package, w, h, f);
                bmp.Save(args[2], System.Drawing.Imaging.ImageFormat.Png);
            }
            else
            {
                Directory.CreateDirectory(args[2]);
                // Only the top level of the source folder is scanned; the first package that fails
                // to load or render ends the batch with exit code 1, and PNGs already written stay
                // in place.
                foreach (var file in Directory.GetFiles(args[1], "*.xdeco"))
                {
                    using var package = DecorationPackage.Load(file);
                    using var bmp = PreviewControl.RenderToBitmap(package, w, h, f);
                    bmp.Save(Path.Combine(args[2], package.Id + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            return 0;
        }
        catch (Exception ex)
        {
            CoreLog.Error("Exporteren mislukt", ex);
            return 1;
        }
    }
}
