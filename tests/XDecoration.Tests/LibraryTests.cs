using XDecoration.Core;
using XDecoration.Core.Package;
using XDecoration.Core.Ui;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XDecoration.Tests;

public class LibraryTests
{
    /// <summary>
    /// Writes a package with one cord layer to folder as id plus the package extension, creating
    /// the folder if needed, and returns the path.
    /// </summary>
    internal static string SavePackage(string folder, string id, string name)
    {
        Directory.CreateDirectory(folder);
        using var pkg = new DecorationPackage();
        pkg.Manifest.Id = id;
        pkg.Manifest.Name = new LocalizedText { Nl = name, En = name };
        pkg.Manifest.Layers.Add(new CordLayer());
        string path = Path.Combine(folder, id + DecorationPackage.Extension);
        pkg.Save(path);
        return path;
    }

    [Fact]
    public void Library_SortsBuiltInFirst_UserReplacesBuiltIn_SkipsBroken_AndWatches()
    {
        // The names are chosen so that name order and built-in-first order disagree. "Zz
        // ingebouwd" sorts last by name but is built in, so it must come first.
        // "rode-slinger-lampjes" reuses the built-in garland's id, so the user copy replaces it
        // and sorts as "Mijn rode".
        var written = new List<string>
        {
            SavePackage(PackageLibrary.BuiltInFolder, "zz-ingebouwd", "Zz ingebouwd"),
            SavePackage(PackageLibrary.UserFolder, "zebra", "Zebra"),
            SavePackage(PackageLibrary.UserFolder, "appel", "Appel"),
            SavePackage(PackageLibrary.UserFolder, "rode-slinger-lampjes", "Mijn rode"),
            Path.Combine(PackageLibrary.UserFolder, "kapot.xdeco"),
        };
        // The last entry is not a zip, so Reload must skip it without throwing. It stays in
        // written so the finally deletes it.
        File.WriteAllText(written[^1], "geen zip");
        try
        {
            using var library = new PackageLibrary();
            library.Reload();
            Assert.Equal(["Zz ingebouwd", "Appel", "Mijn rode", "Zebra"], library.Sorted.Select(p => p.DisplayName));
            Assert.False(library.Get("rode-slinger-lampjes")!.IsBuiltIn);

            // Changed can arrive some time after the file is written, so the test waits on an
            // event with a 10-second limit.
            using var changed = new ManualResetEventSlim();
            library.Changed += changed.Set;
            library.Watch();
            // Added to written so the finally removes this package too.
            written.Add(SavePackage(PackageLibrary.UserFolder, "nieuw", "Nieuw"));
            Assert.True(changed.Wait(TimeSpan.FromSeconds(10)));
            Assert.NotNull(library.Get("nieuw"));
        }
        finally { written.ForEach(File.Delete); }
    }

    [Fact]
    public void BuiltInGarland_LoadsAndRenders()
    {
        using var library = new PackageLibrary();
        library.Reload();
        var garland = library.Get("rode-slinger-lampjes");
        Assert.NotNull(garland);
        Assert.True(garland.IsBuiltIn);
        Loc.SetChoice(LanguageChoice.English);
        Assert.Equal("Red garland with lights", garland.DisplayName);
        Loc.SetChoice(LanguageChoice.Dutch);
        Assert.Equal("Rode slinger met lampjes", garland.DisplayName);
        using var bmp = PreviewControl.RenderToBitmap(garland, 800, 450, 1f);
        using var empty = PreviewControl.RenderToBitmap(new DecorationPackage(), 800, 450, 1f);
        // Only the top 40 rows are compared, where a top-edge garland draws.
        Assert.True(Differing(bmp, empty, 0, 40) > 100);
    }

    /// <summary>Pixels that differ in rows y0..y1, columns x0..x1 (default all).</summary>
    private static int Differing(Bitmap a, Bitmap b, int y0, int y1, int x0 = 0, int x1 = int.MaxValue)
    {
        // Counts only every second row and column, so the thresholds apply to about a quarter of
        // the pixels. The default x1 means up to a's width.
        int n = 0;
        for (int y = y0; y < y1; y += 2)
            for (int x = x0; x < Math.Min(x1, a.Width); x += 2)
                if (a.GetPixel(x, y) != b.GetPixel(x, y)) n++;
        return n;
    }

    [Fact]
    public void RenderToBitmap_DrawsTopAndSidesButNotBottom_AndFollowsBrightnessAndTransparency()
    {
        using var pkg = PackageTests.AllKinds();
        using var empty = PreviewControl.RenderToBitmap(new DecorationPackage(), 600, 400, 1f);
        using var normal = PreviewControl.RenderToBitmap(pkg, 600, 400, 1f);
        Assert.True(Differing(normal, empty, 0, 20) > 100);
        // The sides hang down to the bottom corners, but nothing runs along the bottom edge.
        Assert.Equal(0, Differing(normal, empty, 330, 400, 100, 500));

        // Brightness 20 must visibly change the top 100 rows.
        using var dim = PreviewControl.RenderToBitmap(pkg, 600, 400, 1f, PreviewBackground.Desktop, 20);
        Assert.True(Differing(normal, dim, 0, 100) > 10);
        // Set after the normal render, so only faint uses transparency 80.
        pkg.Manifest.Transparency = 80;
        using var faint = PreviewControl.RenderToBitmap(pkg, 600, 400, 1f);
        Assert.True(Differing(normal, faint, 0, 100) > 100);
    }
}
