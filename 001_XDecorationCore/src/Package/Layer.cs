/*
 * Defines the layer kinds stored in a package manifest and edited in a property grid. Layer is
 * serialised polymorphically: the "type" field picks the subclass, and serialising a subclass
 * without a JsonDerivedType entry fails. Clone deep-copies through the same JSON round trip. Each
 * subclass supplies a display name, a reach in pixels and a renderer for a Scene. Grid attributes
 * shape the editor, and JsonIgnore keeps derived properties out of the file.
 */
using System.ComponentModel;
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Serialization;
using XDecoration.Core.Render;
using XDecoration.Core.Ui;

namespace XDecoration.Core.Package;

/// <summary>
/// Laagsoort. De JSON-naam per soort is onderdeel van het formaat; hernoemen zou
/// pakketjes breken, dus alleen toevoegen.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "type",
    UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FailSerialization)]
[JsonDerivedType(typeof(CordLayer), "koord")]
[JsonDerivedType(typeof(TinselLayer), "folieslinger")]
[JsonDerivedType(typeof(PineLayer), "dennentak")]
[JsonDerivedType(typeof(ObjectsLayer), "hangers")]
[JsonDerivedType(typeof(LightsLayer), "lampjes")]
[JsonDerivedType(typeof(SparkleLayer), "glinstering")]
[JsonDerivedType(typeof(IciclesLayer), "ijspegels")]
[JsonDerivedType(typeof(SnowLayer), "sneeuw")]
[JsonDerivedType(typeof(ImageStripLayer), "afbeeldingsstrook")]
public abstract class Layer
{
    /// <summary>
    /// DefaultValue(true) only tells the grid which value counts as unchanged. The initialiser is
    /// what actually sets it.
    /// </summary>
    [Category("Algemeen"), DisplayName("Zichtbaar"), DefaultValue(true)]
    public bool Visible { get; set; } = true;

    [Category("Algemeen"), DisplayName("Randen"),
     Description("Op welke randen deze laag getekend wordt. Combinaties typ je zo: Boven, Links.")]
    public Edges Edges { get; set; } = Edges.Alle;

    /// <summary>
    /// This is kept out of JSON, because the file's type name comes from the discriminator
    /// attributes instead.
    /// </summary>
    [Browsable(false), JsonIgnore]
    public abstract string TypeName { get; }

    /// <summary>Hoe ver (px) de tekening van deze laag van zijn ophangpunt weg kan lopen.</summary>
    internal abstract float Reach { get; }

    /// <summary>
    /// Each call builds a new renderer from this layer and the given scene.
    /// </summary>
    internal abstract LayerRenderer CreateRenderer(Scene scene);

    /// <summary>
    /// This is the list text, with a suffix added when the layer is hidden.
    /// </summary>
    public override string ToString() => TypeName + (Visible ? "" : Loc.T(" (verborgen)", " (hidden)"));

    /// <summary>Diepe kopie van deze laag.</summary>
    public Layer Clone() =>
        JsonSerializer.Deserialize<Layer>(JsonSerializer.Serialize<Layer>(this, PackageJson.Options), PackageJson.Options)!;

    /// <summary>
    /// Pairs a display name with a factory for each of the nine kinds. Being expression-bodied, it
    /// builds a new array on every read.
    /// </summary>
    public static (string Name, Func<Layer> Create)[] Types =>
    [
        (Loc.T("Folieslinger", "Tinsel garland"), () => new TinselLayer()),
        (Loc.T("Dennentak", "Pine branch"), () => new PineLayer()),
        (Loc.T("Koord / draad", "Cord / wire"), () => new CordLayer()),
        (Loc.T("Lampjes", "Lights"), () => new LightsLayer()),
        (Loc.T("Hangers (kerstballen, strikken, sterren)", "Ornaments (baubles, bows, stars)"), () => new ObjectsLayer()),
        (Loc.T("Glinstering", "Sparkle"), () => new SparkleLayer()),
        (Loc.T("IJspegels", "Icicles"), () => new IciclesLayer()),
        (Loc.T("Sneeuw", "Snow"), () => new SnowLayer()),
        (Loc.T("Afbeeldingsstrook (eigen PNG)", "Image strip (own PNG)"), () => new ImageStripLayer()),
    ];
}

/// <summary>Lagen met tot 6 kleuren.</summary>
public abstract class MultiColorLayer : Layer
{
    /// <summary>Niet-lege kleuren; gaten in de lijst tellen niet.</summary>
    [Browsable(false)]
    public List<Color> Colors { get; set; } = [];

    /// <summary>
    /// Slots past the end of the list read as Color.Empty, so Kleur 4 of a three-colour layer is
    /// empty.
    /// </summary>
    private Color Slot(int i) => i < Colors.Count ? Colors[i] : Color.Empty;

    private void SetSlot(int i, Color c)
    {
        // Six slots are rebuilt, one is overwritten, and the result is compacted. With colours A,
        // B, C, setting Kleur 5 to D stores A, B, C, D, so D then shows as Kleur 4.
        var all = Enumerable.Range(0, 6).Select(Slot).ToList();
        all[i] = c;
        // Setting a slot to Color.Empty removes that colour and shifts later ones down. Any
        // colours past the sixth are lost.
        Colors = [.. all.Where(x => !x.IsEmpty)];
    }

    /// <summary>Kleuren 1–6 als losse eigenschappen in de eigenschappenlijst.</summary>
    [Category("Kleuren"), DisplayName("Kleur 1"), JsonIgnore, Editor(typeof(AdvancedColorEditor), typeof(System.Drawing.Design.UITypeEditor))]
    public Color Color1 { get => Slot(0); set => SetSlot(0, value); }
    [Category("Kleuren"), DisplayName("Kleur 2"), JsonIgnore, Editor(typeof(AdvancedColorEditor), typeof(System.Drawing.Design.UITypeEditor))]
    public Color Color2 { get => Slot(1); set => SetSlot(1, value); }
    [Category("Kleuren"), DisplayName("Kleur 3"), JsonIgnore, Editor(typeof(AdvancedColorEditor), typeof(System.Drawing.Design.UITypeEditor))]
    public Color Color3 { get => Slot(2); set => SetSlot(2, value); }
    [Category("Kleuren"), DisplayName("Kleur 4"), JsonIgnore, Editor(typeof(AdvancedColorEditor), typeof(System.Drawing.Design.UITypeEditor))]
    public Color Color4 { get => Slot(3); set => SetSlot(3, value); }
    [Category("Kleuren"), DisplayName("Kleur 5"), JsonIgnore, Editor(typeof(AdvancedColorEditor), typeof(System.Drawing.Design.UITypeEditor))]
    public Color Color5 { get => Slot(4); set => SetSlot(4, value); }
    [Category("Kleuren"), DisplayName("Kleur 6"), JsonIgnore, Editor(typeof(AdvancedColorEditor), typeof(System.Drawing.Design.UITypeEditor))]
    public Color Color6 { get => Slot(5); set => SetSlot(5, value); }

    /// <summary>Geen eigen kleuren: de meegegeven standaardkleuren. Maximaal 12.</summary>
    internal Color[] SafeColors(params Color[] fallback) =>
        Colors.Count > 0 ? [.. Colors.Take(12)] : fallback;
}

public sealed class CordLayer : Layer
{
    public override string TypeName => Loc.T("Koord / draad", "Cord / wire");
    /// <summary>
    /// A cord reaches only as far as its own stroke width.
    /// </summary>
    internal override float Reach => Width;

    [Category("Koord"), DisplayName("Kleur"), Editor(typeof(AdvancedColorEditor), typeof(System.Drawing.Design.UITypeEditor))]
    public Color Color { get; set; } = Color.FromArgb(22, 58, 26);

    /// <summary>
    /// The default glans is semi-transparent, with alpha 160 out of 255.
    /// </summary>
    [Category("Koord"), DisplayName("Glanskleur"), Editor(typeof(AdvancedColorEditor), typeof(System.Drawing.Design.UITypeEditor))]
    public Color Highlight { get; set; } = Color.FromArgb(160, 75, 120, 70);

    [Category("Koord"), DisplayName("Dikte"), Description("px")]
    public float Width { get; set; } = 2.6f;

    internal override LayerRenderer CreateRenderer(Scene s) => new CordRenderer(this, s);
}

public sealed class TinselLayer : MultiColorLayer
{
    public override string TypeName => Loc.T("Folieslinger", "Tinsel garland");

    public TinselLayer()
    {
        // These are the defaults for a new layer. When deserialising, a Colors value in the JSON
        // replaces the whole list.
        Colors = [
            Color.FromArgb(150, 0, 12),
            Color.FromArgb(200, 14, 24),
            Color.FromArgb(228, 30, 36),
            Color.FromArgb(250, 72, 72)];
    }

    [Category("Slinger"), DisplayName("Kernkleur"), Editor(typeof(AdvancedColorEditor), typeof(System.Drawing.Design.UITypeEditor))]
    [Description("Kleur van de kern waar de haartjes aan vastzitten.")]
    public Color CoreColor { get; set; } = Color.FromArgb(105, 0, 8);

    /// <summary>
    /// With no initialiser, a new garland uses the enum's zero value.
    /// </summary>
    [Category("Slinger"), DisplayName("Soort")]
    [Description("Pluizig = korte, kriskras sliertjes. Haartjes = lange, losse glanzende haartjes die naar buiten staan.")]
    public TinselStyle Style { get; set; }

    [Category("Slinger"), DisplayName("Straal kern"), Description("Halve dikte van de kern (px).")]
    public float Radius { get; set; } = 6f;

    [Category("Haartjes"), DisplayName("Lengte min"), Description("px")] public float StrandMin { get; set; } = 6f;
    /// <summary>
    /// StrandMax, not StrandMin, is what feeds Reach below.
    /// </summary>
    [Category("Haartjes"), DisplayName("Lengte max"), Description("px")] public float StrandMax { get; set; } = 13f;
    [Category("Haartjes"), DisplayName("Dichtheid"), Description("Aantal haartjes per pixel slinger (0,5–8).")] public float Density { get; set; } = 2.5f;
    [Category("Haartjes"), DisplayName("Dikte"), Description("px")] public float StrandWidth { get; set; } = 1.2f;
    [Category("Haartjes"), DisplayName("Folieglans"), Description("Elk haartje krijgt een lichte en een donkere kant.")]
    public bool Foil { get; set; } = true;

    /// <summary>
    /// Reach is the core radius plus the longest strand: 6 + 13 = 19 px by default.
    /// </summary>
    internal override float Reach => Radius + StrandMax;
    internal override LayerRenderer CreateRenderer(Scene s) => new TinselRenderer(this, s);
}

public sealed class PineLayer : MultiColorLayer
{
    public override string TypeName => Loc.T("Dennentak", "Pine branch");

    public PineLayer()
    {
        // These are the default needle greens. A Colors list read from JSON replaces them.
        Colors = [
            Color.FromArgb(18, 70, 34),
            Color.FromArgb(28, 92, 44),
            Color.FromArgb(40, 112, 52),
            Color.FromArgb(70, 140, 72)];
    }

    [Category("Tak"), DisplayName("Takkleur"), Editor(typeof(AdvancedColorEditor), typeof(System.Drawing.Design.UITypeEditor))]
    public Color BranchColor { get; set; } = Color.FromArgb(78, 52, 30);

    [Category("Tak"), DisplayName("Takdikte"), Description("px")]
    public float BranchWidth { get; set; } = 4f;

    [Category("Naalden"), DisplayName("Naaldlengte"), Description("px")]
    public float NeedleLength { get; set; } = 13f;

    [Category("Naalden"), DisplayName("Dichtheid"), Description("Aantal naalden per pixel tak (0,5–8).")]
    public float Density { get; set; } = 3.2f;

    [Category("Naalden"), DisplayName("Naalddikte"), Description("px")]
    public float NeedleWidth { get; set; } = 1.4f;

    [Category("Naalden"), DisplayName("Lichte puntjes"), Description("Nieuwe, lichtgroene puntjes aan de naalden.")]
    public bool Tips { get; set; } = true;

    /// <summary>
    /// Reach is the needle length plus the branch width: 13 + 4 = 17 px by default.
    /// </summary>
    internal override float Reach => NeedleLength + BranchWidth;
    internal override LayerRenderer CreateRenderer(Scene s) => new PineRenderer(this, s);
}

public sealed class ObjectsLayer : MultiColorLayer
{
    public override string TypeName => Loc.T("Hangers", "Ornaments");

    public ObjectsLayer()
    {
        // These are three default ornament colours. A Colors list read from JSON replaces them.
        Colors = [
            Color.FromArgb(200, 20, 30),
            Color.FromArgb(220, 175, 50),
            Color.FromArgb(200, 205, 215)];
    }

    /// <summary>
    /// With no initialiser, a new layer takes the enum's zero value as its shape.
    /// </summary>
    [Category("Hangers")]
    [DisplayName("Vorm")]
    public ObjectShape Shape { get; set; }

    [Category("Hangers"), DisplayName("Plaatsing")]
    [Description("Op de ophangpunten, in het laagste punt van elke boog, of met een vaste afstand.")]
    public Placement Placement { get; set; } = Placement.Boogmidden;

    [Category("Hangers"), DisplayName("Afstand"), Description("Alleen bij Vaste afstand (px).")]
    public float Spacing { get; set; } = 140f;

    [Category("Hangers"), DisplayName("Grootte"), Description("px")] public float Size { get; set; } = 22f;

    [Category("Hangers"), DisplayName("Draadlengte"), Description("Lengte van het ophangdraadje (px). 0 = direct aan de slinger.")]
    public float HangLength { get; set; } = 6f;

    [Category("Hangers"), DisplayName("Draadkleur"), Editor(typeof(AdvancedColorEditor), typeof(System.Drawing.Design.UITypeEditor))]
    public Color StringColor { get; set; } = Color.FromArgb(200, 170, 60);

    [Category("Hangers"), DisplayName("Glans")]
    public bool Shine { get; set; } = true;

    [Category("Hangers"), DisplayName("Afbeelding"), Description("Alleen bij vorm Afbeelding: een PNG uit dit pakketje."), TypeConverter(typeof(ImageNameConverter))]
    public string Image { get; set; } = "";

    /// <summary>
    /// Reach is the thread length plus the ornament size: 6 + 22 = 28 px by default.
    /// </summary>
    internal override float Reach => HangLength + Size;
    internal override LayerRenderer CreateRenderer(Scene s) => new ObjectsRenderer(this, s);
}
