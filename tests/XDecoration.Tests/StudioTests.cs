using System.Diagnostics;
using System.Reflection;
using XDecoration.Core.Package;
using Xunit;

namespace XDecoration.Tests;

public class StudioTests : IDisposable
{
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "studio-" + Guid.NewGuid())).FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "X-Decoration-Studio.exe");

    private static int Studio(params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo("mono", string.Join(" ", new[] { Exe }.Concat(args).Select(a => $"\"{a}\"")))
        {
            UseShellExecute = false,
        })!;
        Assert.True(p.WaitForExit(60000));
        return p.ExitCode;
    }

    [Fact]
    public void ExportPng_WritesTheDecoration_ExportAllOnePngPerPackage_AndAMissingPackageExitsOne()
    {
        string one = LibraryTests.SavePackage(_dir, "een", "Een");
        using (var pkg = PackageTests.AllKinds()) pkg.Save(Path.Combine(_dir, "alles.xdeco"));
        string png = Path.Combine(_dir, "een.png");

        Assert.Equal(0, Studio("--export-png", one, png, "400", "300", "1"));
        using (var bmp = new Bitmap(png))
        {
            Assert.Equal(new Size(400, 300), bmp.Size);
            // The cord runs along the top edge, over the desktop background.
            Assert.Contains(Enumerable.Range(0, 20), y => bmp.GetPixel(200, y) != bmp.GetPixel(200, 150));
        }

        Assert.Equal(1, Studio("--export-png", Path.Combine(_dir, "ontbreekt.xdeco"), Path.Combine(_dir, "x.png")));
        Assert.False(File.Exists(Path.Combine(_dir, "x.png")));

        string outDir = Path.Combine(_dir, "uit");
        Assert.Equal(0, Studio("--export-all", _dir, outDir));
        Assert.Equal(["alles.png", "een.png"], Directory.GetFiles(outDir).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public void MainForm_ShowsTheLayersOfAPackage_AndSavesThemBack()
    {
        Environment.SetEnvironmentVariable("XDECORATION_UPDATE_FEED", $"http://127.0.0.1:{UpdateTests.FreePort()}/updates.json");
        string file = Path.Combine(_dir, "alles.xdeco");
        using (var pkg = PackageTests.AllKinds()) pkg.Save(file);

        var type = Type.GetType("XDecorationStudio.MainForm, X-Decoration-Studio", true)!;
        using var form = (Form)Activator.CreateInstance(type, file)!;
        form.Show();
        Application.DoEvents();
        var layers = (ListBox)type.GetField("_layers", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
        Assert.Equal(9, layers.Items.Count);
        Assert.IsType<TinselLayer>(layers.Items[0]);

        ((LightsLayer)layers.Items[3]).Size = 31;
        Assert.True((bool)type.GetMethod("Save", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, [false])!);
        using var saved = DecorationPackage.Load(file);
        Assert.Equal(layers.Items.Cast<Layer>().Select(l => l.GetType()), saved.Manifest.Layers.Select(l => l.GetType()));
        Assert.Equal(31, saved.Manifest.Layers.OfType<LightsLayer>().Single().Size);
        Assert.True(saved.Images.ContainsKey("ster.png"));
        form.Close();
    }
}
