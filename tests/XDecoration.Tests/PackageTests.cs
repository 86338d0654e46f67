using System.Drawing.Imaging;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using XDecoration.Core.Package;
using XDecoration.Core.Render;
using Xunit;

namespace XDecoration.Tests;

public class PackageTests : IDisposable
{
    /// <summary>
    /// xUnit makes one instance per test, so each test gets its own temp folder, which Dispose
    /// deletes recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "xdeco-" + Guid.NewGuid())).FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Returns a gold w×h PNG in a stream rewound to the start. The caller owns the stream.
    /// </summary>
    internal static Stream Png(int w, int h)
    {
        var ms = new MemoryStream();
        using (var bmp = new Bitmap(w, h))
        {
            using (var g = Graphics.FromImage(bmp)) g.Clear(Color.Gold);
            bmp.Save(ms, ImageFormat.Png);
        }
        ms.Position = 0;
        return ms;
    }

    /// <summary>One layer of each of the nine kinds, with some values changed from their defaults.</summary>
    internal static DecorationPackage AllKinds()
    {
        var pkg = new DecorationPackage();
        pkg.Manifest.Name = new LocalizedText { Nl = "Alles", En = "Everything" };
        pkg.Manifest.Id = "alles";
        pkg.Manifest.Transparency = 30;
        pkg.AddImage("ster.png", Png(20, 10));
        // One factory per layer kind, in the Layer.Types order.
        foreach (var (_, create) in Layer.Types) pkg.Manifest.Layers.Add(create());
        var m = pkg.Manifest.Layers;
        m.OfType<LightsLayer>().Single().Shape = BulbShape.C9;
        // Alpha 128 checks that a colour's alpha survives the JSON round trip.
        m.OfType<LightsLayer>().Single().Color2 = Color.FromArgb(128, 1, 2, 3);
        m.OfType<IciclesLayer>().Single().SideStyle = SideStyle.Kristallen;
        m.OfType<SnowLayer>().Single().Edges = Edges.Boven | Edges.Links;
        // Must match the key given to AddImage above.
        m.OfType<ImageStripLayer>().Single().Image = "ster.png";
        m.OfType<ObjectsLayer>().Single().Placement = Placement.VasteAfstand;
        return pkg;
    }

    private static string Json(PackageManifest m) => JsonSerializer.Serialize(m, PackageJson.Options);

    [Fact]
    public void AllNineKindsSurviveSaveAndLoad_AsFileAndAsFolder()
    {
        using var pkg = AllKinds();
        string file = Path.Combine(_dir, "alles.xdeco");
        pkg.Save(file);

        using var loaded = DecorationPackage.Load(file);
        // Comparing the serialized manifests covers every property of every layer without listing
        // them.
        Assert.Equal(Json(pkg.Manifest), Json(loaded.Manifest));
        Assert.Equal(9, loaded.Manifest.Layers.Count);
        Assert.Equal(Color.FromArgb(128, 1, 2, 3), loaded.Manifest.Layers.OfType<LightsLayer>().Single().Color2);
        Assert.Equal(new Size(20, 10), loaded.Images["ster.png"].Size);

        using (var zip = ZipFile.OpenRead(file))
        using (var reader = new StreamReader(zip.GetEntry("manifest.json")!.Open()))
        {
            string text = reader.ReadToEnd();
            // These type tags are what files on disk contain. Renaming one breaks loading of
            // existing files.
            foreach (var type in new[] { "koord", "folieslinger", "dennentak", "hangers", "lampjes", "glinstering", "ijspegels", "sneeuw", "afbeeldingsstrook" })
                Assert.Contains($"\"type\": \"{type}\"", text);
        }

        string folder = Path.Combine(_dir, "map");
        // An unpacked folder must load the same as the zip.
        ZipFile.ExtractToDirectory(file, folder);
        using var fromFolder = DecorationPackage.Load(folder);
        Assert.Equal(Json(pkg.Manifest), Json(fromFolder.Manifest));
        Assert.True(fromFolder.Images.ContainsKey("ster.png"));
    }

    /// <summary>
    /// Builds a package file by hand so a test can supply manifests and image counts that Save
    /// would never write.
    /// </summary>
    private string Zip(string manifest, int images = 0, int side = 4)
    {
        string file = Path.Combine(_dir, Guid.NewGuid() + ".xdeco");
        using var zip = ZipFile.Open(file, ZipArchiveMode.Create);
        using (var w = new StreamWriter(zip.CreateEntry("manifest.json").Open(), Encoding.UTF8)) w.Write(manifest);
        for (int i = 0; i < images; i++)
            using (var s = zip.CreateEntry($"images/b{i}.png").Open()) Png(side, side).CopyTo(s);
        return file;
    }

    [Fact]
    public void LoadRules_FormatColourLayerAndImageLimits()
    {
        // A newer format is refused, and the message names the version.
        var newer = Assert.Throws<InvalidDataException>(() => DecorationPackage.Load(Zip("{\"format\": 2}")));
        Assert.Contains("2", newer.Message);
        // A five-digit hex colour fails to parse instead of being accepted.
        Assert.Throws<JsonException>(() => DecorationPackage.Load(Zip("{\"layers\": [{\"type\": \"koord\", \"color\": \"#12345\"}]}")));

        // 30 layers, 40 images, a Dutch name only, and no id.
        string many = "{\"name\": {\"nl\": \"Veel Lagen\"}, \"layers\": [" + string.Join(",", Enumerable.Repeat("{\"type\": \"koord\"}", 30)) + "]}";
        using (var p = DecorationPackage.Load(Zip(many, images: 40)))
        {
            // Excess layers and images are cut to 24 and 32, not refused. The missing id is the
            // slug of the Dutch name.
            Assert.Equal(24, p.Manifest.Layers.Count);
            Assert.Equal(32, p.Images.Count);
            Assert.Equal("veel-lagen", p.Id);
        }
        // One 2049-pixel image makes the whole load fail.
        Assert.Throws<InvalidDataException>(() => DecorationPackage.Load(Zip("{}", images: 1, side: 2049)));
    }

    [Fact]
    public void Slug_MakesSafeFileNames()
    {
        // Lowercase, runs of other characters become one hyphen, and leading and trailing hyphens
        // are dropped.
        Assert.Equal("kerst-ster", DecorationPackage.Slug("Kerst & Ster!"));
        // Accents are stripped: "één" becomes "een".
        Assert.Equal("ijs-een", DecorationPackage.Slug("IJs  één"));
        // When nothing is left, the fallback is "versiering". Long input is cut to 60 characters.
        Assert.Equal("versiering", DecorationPackage.Slug("!!!"));
        Assert.Equal(60, DecorationPackage.Slug(new string('a', 80)).Length);
    }

    [Fact]
    public void Scene_DrawsEveryKind_AndLightsAndSparkleAnimate()
    {
        using var all = AllKinds();
        foreach (var layer in all.Manifest.Layers)
        {
            using var pkg = new DecorationPackage();
            // The bitmap belongs to all. It is cleared from pkg before pkg is disposed, at the end
            // of the loop.
            pkg.Images["ster.png"] = all.Images["ster.png"];
            pkg.Manifest.Layers.Add(layer);
            using var scene = new Scene(pkg, 400, 300, 1f);
            using var bmp = new Bitmap(400, 300);
            using (var g = Graphics.FromImage(bmp)) scene.RenderFrame(g, 0.3, 1f);
            int painted = 0;
            for (int x = 0; x < 400; x += 2)
                for (int y = 0; y < scene.Depth; y += 2)
                    if (bmp.GetPixel(x, y).A > 0) painted++;
            Assert.True(painted > 20, $"{layer.GetType().Name} painted {painted} pixels");
            // Only lights and sparkle layers make a scene animated.
            Assert.Equal(layer is LightsLayer or SparkleLayer, scene.Animated);
            pkg.Images.Clear();
        }
    }
}
