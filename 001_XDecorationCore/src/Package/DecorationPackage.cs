/*
 * Reads and writes a decoration package, which is a JSON manifest plus PNG images kept either in a
 * folder or in a zip archive. Both load paths pass the manifest through ReadManifest, which
 * refuses newer formats, slugs the Id and caps the layer list. Each PNG goes through AddImage,
 * which checks its pixel size and redraws it into a new bitmap. The package owns every bitmap in
 * Images, and Save, Clone and Dispose all work from that one dictionary.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace XDecoration.Core.Package;

/// <summary>
/// Een versiering in een pakketje: manifest.json + eigen PNG's. Als map of als .zip (.xdeco).
/// </summary>
public sealed class DecorationPackage : IDisposable
{
    public const string Extension = ".xdeco";
    /// <summary>
    /// This byte limit is checked against the uncompressed entry length, and only when loading from
    /// a zip.
    /// </summary>
    private const long MaxImageBytes = 4 * 1024 * 1024;
    private const int MaxImages = 32;
    private const int MaxImageSide = 2048;

    public PackageManifest Manifest { get; set; } = new();

    /// <summary>Eigen PNG's, naam → beeld.</summary>
    public Dictionary<string, Bitmap> Images { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    public string SourcePath { get; set; } = "";

    /// <summary>Ingebouwd in het programma (niet te bewerken/overschrijven).</summary>
    public bool IsBuiltIn { get; set; }

    public string Id => Manifest.Id;
    /// <summary>
    /// When the name's string form is empty, the Id is shown instead.
    /// </summary>
    public string DisplayName => string.IsNullOrEmpty(Manifest.Name.ToString()) ? Manifest.Id : Manifest.Name.ToString();

    // ---- openen ----
    public static DecorationPackage Load(string path)
    {
        // A directory is read as an unpacked package. Any other path is opened as a zip archive.
        if (Directory.Exists(path))
            return LoadFolder(path);

        using var zip = ZipFile.OpenRead(path);
        var pkg = new DecorationPackage { SourcePath = path };

        var manifestEntry = zip.GetEntry("manifest.json")
            ?? throw new InvalidDataException(Loc.T("manifest.json ontbreekt.", "manifest.json is missing."));
        // 1 << 20 is 1 MiB. The check uses the declared uncompressed size, before the entry is
        // opened.
        if (manifestEntry.Length > 1 << 20)
            throw new InvalidDataException(Loc.T("manifest.json is te groot.", "manifest.json is too large."));
        using (var s = manifestEntry.Open())
            pkg.Manifest = ReadManifest(s);

        // The 32-entry cap is applied before the size check below, so oversized PNGs that get
        // skipped still use up places.
        foreach (var entry in zip.Entries
            .Where(e => e.FullName.StartsWith("images/", StringComparison.OrdinalIgnoreCase)
                        && e.FullName.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            .Take(MaxImages))
        {
            // An image over 4 MiB is skipped silently, while one over 2048 px on a side throws in
            // AddImage and aborts the whole load, releasing the images added before it.
            if (entry.Length > MaxImageBytes) continue;
            using var s = entry.Open();
            // Only the file name is kept, so images/a/x.png and images/b/X.png land on the same
            // case-insensitive key, and the later one replaces the earlier.
            try { pkg.AddImage(Path.GetFileName(entry.FullName), s); }
            catch { pkg.Dispose(); throw; }
        }
        return pkg;
    }

    private static DecorationPackage LoadFolder(string dir)
    {
        var pkg = new DecorationPackage { SourcePath = dir };
        using (var f = File.OpenRead(Path.Combine(dir, "manifest.json")))
            pkg.Manifest = ReadManifest(f);
        var imgDir = Path.Combine(dir, "images");
        if (Directory.Exists(imgDir))
            foreach (var file in Directory.GetFiles(imgDir, "*.png").Take(MaxImages))
            {
                using var f = File.OpenRead(file);
                try { pkg.AddImage(Path.GetFileName(file), f); }
                catch { pkg.Dispose(); throw; }
            }
        return pkg;
    }

    private static PackageManifest ReadManifest(Stream s)
    {
        var m = JsonSerializer.Deserialize<PackageManifest>(s, PackageJson.Options)
            ?? throw new InvalidDataException(Loc.T("Leeg manifest.", "Empty manifest."));
        // Any format above 1 is refused, and the message asks the user to update.
        if (m.Format > 1)
            throw new InvalidDataException(Loc.F("Deze versiering heeft formaat {0}; werk X-Decoration bij om hem te gebruiken.",
                "This decoration has format {0}; update X-Decoration to use it.", m.Format));
        if (string.IsNullOrWhiteSpace(m.Id))
            m.Id = Slug(m.Name.ToString());
        // The Id is slugged even when one is given, so "Mijn Slinger!" becomes "mijn-slinger".
        m.Id = Slug(m.Id);
        // Layers beyond the 24th are dropped without warning.
        if (m.Layers.Count > 24)
            m.Layers = m.Layers.Take(24).ToList();
        return m;
    }

    public void AddImage(string name, Stream png)
    {
        // The PNG is copied into memory and then drawn into a fresh Bitmap, so the stored image
        // depends on neither stream, both of which are disposed here.
        using var ms = new MemoryStream();
        png.CopyTo(ms);
        ms.Position = 0;
        using var loaded = Image.FromStream(ms);
        // A stream that is not an image has already thrown in Image.FromStream by this point.
        if (loaded.Width > MaxImageSide || loaded.Height > MaxImageSide)
            throw new InvalidDataException(Loc.F("Afbeelding {0} is te groot (max. {1} px).",
                "Image {0} is too large (max. {1} px).", name, MaxImageSide));

        // tekenen in 32 bpp voorvermenigvuldigde ARGB
        var bmp = new Bitmap(loaded.Width, loaded.Height, PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(bmp))
            g.DrawImage(loaded, 0, 0, loaded.Width, loaded.Height);

        // An earlier image under the same key is disposed before it is replaced, so reloading a
        // name does not leave its old bitmap undisposed.
        if (Images.Remove(name, out Bitmap? old)) old.Dispose();
        Images[name] = bmp;
    }

    // ---- opslaan ----
    /// <summary>Opslaan als .xdeco (zip).</summary>
    public void Save(string path)
    {
        // Only an empty Id is filled in here. Unlike ReadManifest, a given Id is not slugged on
        // save.
        if (string.IsNullOrWhiteSpace(Manifest.Id))
            Manifest.Id = Slug(Manifest.Name.ToString());
        Manifest.Format = 1;

        // The zip is written to a temporary file and only then moved over the target, so an
        // existing package stays intact if writing fails part way.
        string tmp = path + ".tmp";
        using (var fs = File.Create(tmp))
        using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
        {
            using (var s = zip.CreateEntry("manifest.json").Open())
                JsonSerializer.Serialize(s, Manifest, PackageJson.Options);
            // Entries go under images/<name>, which is where Load looks. Names need to keep their
            // .png ending to be read back.
            foreach (var (name, bmp) in Images)
                using (var s = zip.CreateEntry("images/" + name).Open())
                    bmp.Save(s, ImageFormat.Png);
        }
        File.Move(tmp, path, overwrite: true);
        SourcePath = path;
    }

    /// <summary>Diepe kopie, voor de bewerkingsdialoog (ANNULEREN mag het origineel niet raken).</summary>
    public DecorationPackage Clone()
    {
        // The manifest is deep-copied through a JSON round trip, so the copy holds only what
        // PackageJson.Options serialises.
        string json = JsonSerializer.Serialize(Manifest, PackageJson.Options);
        var copy = new DecorationPackage
        {
            Manifest = JsonSerializer.Deserialize<PackageManifest>(json, PackageJson.Options)!,
            SourcePath = SourcePath,
            IsBuiltIn = IsBuiltIn,
        };
        // Each bitmap is duplicated, so the copy and the original can be disposed independently.
        foreach (var (name, bmp) in Images)
            copy.Images[name] = new Bitmap(bmp);
        return copy;
    }

    /// <summary>Veilige bestandsnaam: kleine letters, cijfers, koppelteken.</summary>
    public static string Slug(string s)
    {
        // FormD splits an accented letter into its base letter plus a mark. The marks are then
        // dropped, so "Kerstbal Één" ends up as "kerstbal-een" after the replace below.
        string t = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (char ch in t)
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(ch));
        // Any run of other characters, including non-Latin letters, becomes a single hyphen, and
        // hyphens at either end are trimmed.
        string r = Regex.Replace(sb.ToString(), "[^a-z0-9]+", "-").Trim('-');
        if (r.Length > 60) r = r[..60].Trim('-');
        // Input with no letters or digits left gets the fixed fallback "versiering".
        return r.Length == 0 ? "versiering" : r;
    }

    public void Dispose()
    {
        // The dictionary is cleared as well, so a second Dispose finds nothing to release.
        foreach (var bmp in Images.Values) bmp.Dispose();
        Images.Clear();
    }
}
