using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using XDecoration.Core;
using XDecoration.Core.Package;
using XDecoration.Core.Ui;
using XDecorationStudio;
using Xunit;

namespace XDecoration.Tests;

public class StudioTests : IDisposable
{
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "studio-" + Guid.NewGuid())).FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "X-Decoration-Studio.exe");

    /// <summary>
    /// Runs the studio under mono with every argument quoted, so paths with spaces stay whole. A
    /// hang fails after 60 seconds instead of blocking the run.
    /// </summary>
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

        // The arguments are package, output, width, height and scale.
        Assert.Equal(0, Studio("--export-png", one, png, "400", "300", "1"));
        using (var bmp = new Bitmap(png))
        {
            Assert.Equal(new Size(400, 300), bmp.Size);
            // The cord runs along the top edge, over the desktop background.
            Assert.Contains(Enumerable.Range(0, 20), y => bmp.GetPixel(200, y) != bmp.GetPixel(200, 150));
        }

        // A missing package exits with 1 and writes no PNG.
        Assert.Equal(1, Studio("--export-png", Path.Combine(_dir, "ontbreekt.xdeco"), Path.Combine(_dir, "x.png")));
        Assert.False(File.Exists(Path.Combine(_dir, "x.png")));

        string outDir = Path.Combine(_dir, "uit");
        // _dir also holds een.png from above. Only .xdeco files are exported, one PNG each.
        Assert.Equal(0, Studio("--export-all", _dir, outDir));
        Assert.Equal(["alles.png", "een.png"], Directory.GetFiles(outDir).Select(Path.GetFileName).OrderBy(n => n));
    }

    /// <summary>The studio's main window as Program starts it, in English.</summary>
    private static Form MainForm(string? file)
    {
        // Points the update check at a free local port where nothing listens, so the test never
        // reaches the network.
        Environment.SetEnvironmentVariable("XDECORATION_UPDATE_FEED", $"http://127.0.0.1:{UpdateTests.FreePort()}/updates.json");
        // Stored before the form is built, so the menu texts matched by Menu are English.
        new StudioSettings { Language = LanguageChoice.English }.Save();
        // The constructor takes the file to open, or null for a new package.
        var form = (Form)Activator.CreateInstance(typeof(StudioSettings).Assembly.GetType("XDecorationStudio.MainForm", true), file)!;
        form.Show();
        // Lets the show handlers run before the test inspects the form.
        Application.DoEvents();
        return form;
    }

    /// <summary>
    /// Follows the menu path by visible text, ignoring &amp; mnemonics. Single throws on no match
    /// or on duplicate texts.
    /// </summary>
    private static ToolStripMenuItem Menu(Form form, params string[] path) => path.Aggregate((ToolStripMenuItem?)null, (item, text) =>
        (item?.DropDownItems ?? form.MainMenuStrip!.Items).OfType<ToolStripMenuItem>().Single(i => i.Text.Replace("&", "") == text))!;

    /// <summary>
    /// Depth first, each control before its children.
    /// </summary>
    internal static IEnumerable<Control> Descendants(Control c) => c.Controls.Cast<Control>().SelectMany(x => Descendants(x).Prepend(x));

    /// <summary>Closes <paramref name="form"/>, discarding its changes.</summary>
    private static void Discard(Form form) => TrayTests.ClosingMessageBoxes(form.Close, DialogResult.No);

    [Fact]
    public void Layers_AddEachKindFromTheMenu_Duplicate_Move_AndDeleteOnlyWhenConfirmed()
    {
        using var form = MainForm(null);
        var layers = TrayTests.Private<ListBox>(form, "_layers");
        foreach (var item in TrayTests.Private<ToolStripMenuItem>(form, "_layerAddMenu").DropDownItems.Cast<ToolStripItem>()) item.PerformClick();
        // A new package starts with one tinsel layer, followed by one layer per kind in
        // Layer.Types order.
        Assert.Equal(new[] { typeof(TinselLayer) }.Concat(Layer.Types.Select(t => t.Create().GetType())), layers.Items.Cast<Layer>().Select(l => l.GetType()));
        // The last added layer is selected.
        Assert.Equal(layers.Items.Count - 1, layers.SelectedIndex);

        layers.SelectedIndex = 1;
        Menu(form, "Layer", "Duplicate layer").PerformClick();
        // The copy is inserted right after the original, is selected, and is a separate object.
        Assert.Equal((2, layers.Items[1].GetType()), (layers.SelectedIndex, layers.Items[2].GetType()));
        Assert.NotSame(layers.Items[1], layers.Items[2]);

        var moved = layers.Items[2];
        // Two moves take the layer from index 2 to 0. A third Up at the top leaves it there, and
        // Down moves it to 1.
        Menu(form, "Layer", "Up in the list (drawn earlier)").PerformClick();
        Menu(form, "Layer", "Up in the list (drawn earlier)").PerformClick();
        Assert.Same(moved, layers.Items[0]);
        Menu(form, "Layer", "Up in the list (drawn earlier)").PerformClick();
        Menu(form, "Layer", "Down in the list (drawn later)").PerformClick();
        Assert.Same(moved, layers.Items[1]);

        int count = layers.Items.Count;
        // Delete asks once. No keeps the layer.
        Assert.Equal(1, TrayTests.ClosingMessageBoxes(Menu(form, "Layer", "Delete layer").PerformClick, DialogResult.No));
        Assert.Same(moved, layers.Items[1]);
        Assert.Equal(1, TrayTests.ClosingMessageBoxes(Menu(form, "Layer", "Delete layer").PerformClick, DialogResult.Yes));
        Assert.Equal(count - 1, layers.Items.Count);
        Assert.DoesNotContain(moved, layers.Items.Cast<object>());
        Discard(form);
    }

    [Fact]
    public void Images_AnAddedPngIsOfferedToAnOrnamentsLayer_DrawnThere_AndRemoved()
    {
        string png = Path.Combine(_dir, "Blauwe Bal.png");
        using (var blue = new Bitmap(24, 24))
        {
            using (var g = Graphics.FromImage(blue)) g.Clear(Color.Blue);
            blue.Save(png);
        }
        using var form = MainForm(null);
        Menu(form, "Layer", "Add layer", "Ornaments (baubles, bows, stars)").PerformClick();
        // Two forms get answered: the DialogForm gets the PNG path, and a message box offering the
        // image to the ornaments layer is confirmed.
        Assert.Equal(2, TrayTests.Answering(Menu(form, "Images", "Add image...").PerformClick, f =>
        {
            if (f.GetType().Name == "MessageBoxForm") f.DialogResult = DialogResult.OK;
            else if (f.GetType().Name == "DialogForm")
            {
                // The exact type test skips controls derived from ComboBox.
                Descendants(f).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown && c.GetType() == typeof(ComboBox)).Text = png;
                ((Button)f.AcceptButton!).PerformClick();
            }
            else return false;
            return true;
        }));

        var grid = TrayTests.Private<PropertyGrid>(form, "_layerGrid");
        var rows = TypeDescriptor.GetProperties(grid.SelectedObject!);
        rows["Shape"]!.SetValue(grid.SelectedObject, ObjectShape.Afbeelding);
        // "Blauwe Bal.png" is stored under its slug, "blauwe-bal.png".
        Assert.Contains("blauwe-bal.png", rows["Image"]!.Converter.GetStandardValues()!.Cast<string>());
        rows["Image"]!.SetValue(grid.SelectedObject, "blauwe-bal.png");
        var pkg = TrayTests.Private<DecorationPackage>(form, "_pkg");
        using (var bmp = PreviewControl.RenderToBitmap(pkg, 400, 300, 1f))
            Assert.Contains(Enumerable.Range(0, 400 * 60).Select(i => bmp.GetPixel(i % 400, i / 400)), c => c.B > 240 && c.R + c.G < 20);

        var images = Menu(form, "Images");
        images.ShowDropDown();
        Menu(form, "Images", "Remove image", "blauwe-bal.png").PerformClick();
        images.HideDropDown();
        Assert.Empty(pkg.Images);
        Discard(form);
    }

    [Fact]
    public void View_BackgroundZoomAndAnimationAreStored_AndTryOnScreenShowsTheOverlayUntilClickedAgain()
    {
        using var form = MainForm(null);
        Menu(form, "View", "Background", "Dark").PerformClick();
        Menu(form, "View", "Zoom", "150%").PerformClick();
        Menu(form, "View", "Animation").PerformClick();
        var stored = StudioSettings.Load();
        // View choices are stored at once, without closing the form. One click turns Animation
        // off.
        Assert.Equal((PreviewBackground.Dark, 150, false), (stored.Background, stored.ZoomPercent, stored.Animate));

        Menu(form, "View", "Try on screen").PerformClick();
        // The first click shows three windows per screen, and the second removes them.
        Assert.Equal(Screen.AllScreens.Length * 3, OverlayTests.EdgeWindows().Count);
        Menu(form, "View", "Try on screen").PerformClick();
        Assert.Empty(OverlayTests.EdgeWindows());
        form.Close();
    }

    [Fact]
    public void SettingsDialog_OkStoresTheAuthor_CancelStoresNothing()
    {
        using var form = MainForm(null);
        // The first pass confirms "Kerstman" and the second cancels "Rendier", so only the first
        // may be stored.
        foreach (var (author, ok) in new[] { ("Kerstman", true), ("Rendier", false) })
            Assert.Equal(1, TrayTests.Answering(Menu(form, "File", "Settings...").PerformClick, f =>
            {
                if (f.GetType().Name != "StudioSettingsForm") return false;
                Descendants(f).OfType<TextBox>().First().Text = author;
                ((Button)(ok ? f.AcceptButton! : f.CancelButton!)).PerformClick();
                return true;
            }));
        Assert.Equal("Kerstman", StudioSettings.Load().Author);
        form.Close();
    }

    [Fact]
    public void BuiltInDecoration_OpensFromItsXdecoFile_AndSaveAsksForANewPlace()
    {
        string builtIn = Path.Combine(PackageLibrary.BuiltInFolder, "rode-slinger-lampjes.xdeco");
        Assert.True(File.Exists(builtIn));
        using var form = MainForm(builtIn);
        Assert.Equal("rode-slinger-lampjes", TrayTests.Private<DecorationPackage>(form, "_pkg").Id);
        bool saved = true;
        // saved starts true, so false proves that Save ran. For a built-in package Save(false)
        // asks for a new place in a DialogForm, and cancelling it makes Save return false.
        Assert.Equal(1, TrayTests.Answering(() => saved = (bool)form.GetType().GetMethod("Save", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, [false])!,
            f => f.GetType().Name == "DialogForm" && (f.DialogResult = DialogResult.Cancel) == DialogResult.Cancel));
        Assert.False(saved);
        form.Close();
    }

    [Fact]
    public void MainForm_ShowsTheLayersOfAPackage_AndSavesThemBack()
    {
        string file = Path.Combine(_dir, "alles.xdeco");
        using (var pkg = PackageTests.AllKinds()) pkg.Save(file);

        using var form = MainForm(file);
        var type = form.GetType();
        var layers = TrayTests.Private<ListBox>(form, "_layers");
        Assert.Equal(9, layers.Items.Count);
        Assert.IsType<TinselLayer>(layers.Items[0]);

        ((LightsLayer)layers.Items[3]).Size = 31;
        // A package opened from a user file is saved back to that file without a dialog.
        Assert.True((bool)type.GetMethod("Save", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, [false])!);
        using var saved = DecorationPackage.Load(file);
        Assert.Equal(layers.Items.Cast<Layer>().Select(l => l.GetType()), saved.Manifest.Layers.Select(l => l.GetType()));
        Assert.Equal(31, saved.Manifest.Layers.OfType<LightsLayer>().Single().Size);
        // Images go along with the save although no edit touched them.
        Assert.True(saved.Images.ContainsKey("ster.png"));
        form.Close();
    }
}
