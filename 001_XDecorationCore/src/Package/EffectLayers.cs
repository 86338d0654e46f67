using System.ComponentModel;
using System.Drawing;
using XDecoration.Core.Render;
using XDecoration.Core.Ui;

namespace XDecoration.Core.Package;

/// <summary>
/// The member names stay Dutch in both languages. English descriptions in Loc refer to them by
/// these names.
/// </summary>
public enum BulbShape { Klassiek, Mini, Rond, C9 }

public enum LightAnimation { Twinkelen, Rustig, Knipperen, Looplicht, Vast }

public enum ColorOrder { Willekeurig, OpVolgorde }

public enum SideStyle { Pegels, Niets, Kristallen }

public sealed class LightsLayer : MultiColorLayer
{
    /// <summary>
    /// The name is read again on each call, so it follows a language switch.
    /// </summary>
    public override string TypeName => Loc.T("Lampjes", "Lights");

    public LightsLayer()
    {
        // These replace the base colours. With the default ColorOrder.OpVolgorde they are used in
        // this order.
        Colors = [
            Color.FromArgb(235, 40, 40),
            Color.FromArgb(40, 200, 70),
            Color.FromArgb(50, 110, 240),
            Color.FromArgb(255, 190, 40)];
    }

    /// <summary>
    /// Category, DisplayName and Description are Dutch keys. Loc.Lookup translates them only if
    /// they appear in Loc.English.
    /// </summary>
    [Category("Lampjes"), DisplayName("Grootte"), Description("px")] public float Size { get; set; } = 12f;
    [Category("Lampjes"), DisplayName("Vorm")] public BulbShape Shape { get; set; }

    [Category("Lampjes"), DisplayName("Fitting"), Description("Een fitting tussen de slinger en het lampje.")]
    public bool Socket { get; set; } = true;

    [Category("Lampjes"), DisplayName("Kleur fitting"), Editor(typeof(AdvancedColorEditor), typeof(System.Drawing.Design.UITypeEditor))]
    public Color SocketColor { get; set; } = Color.FromArgb(30, 52, 30);

    [Category("Lampjes"), DisplayName("Afstand"), Description("Afstand tussen twee lampjes (px).")]
    public float Spacing { get; set; } = 44f;

    /// <summary>
    /// Reach counts only a positive Offset, so moving the lights outward does not shrink it.
    /// </summary>
    [Category("Lampjes"), DisplayName("Verschuiving"), Description("Afstand van de slinger naar binnen (px).")]
    public float Offset { get; set; } = 2f;

    [Category("Lampjes"), DisplayName("Spreiding"), Description("Willekeurige verschuiving van elk lampje (px).")]
    public float Jitter { get; set; }

    /// <summary>
    /// With no initializer the default is Twinkelen, the first member.
    /// </summary>
    [Category("Lampjes"), DisplayName("Animatie")] public LightAnimation Animation { get; set; }
    [Category("Lampjes"), DisplayName("Snelheid"), Description("1 = normaal, 2 = twee keer zo snel.")] public float Speed { get; set; } = 1f;
    [Category("Kleuren"), DisplayName("Kleurvolgorde")] public ColorOrder ColorOrder { get; set; } = ColorOrder.OpVolgorde;
    /// <summary>
    /// Reach limits Glow to 3, but the property is not limited. With the defaults, Reach = 2 + 0 +
    /// 12·0.88 + max(6, 12·(0.55 + 0.55)) = 2 + 10.56 + 13.2 = 25.76 px.
    /// </summary>
    [Category("Lampjes"), DisplayName("Gloed"), Description("Gloed rond het lampje (0 = geen, max. 3).")] public float Glow { get; set; } = 1f;

    /// <summary>
    /// Verschuiving en spreiding, dan de fitting (0,38 van de grootte) en het lampje, of de gloed
    /// als die verder reikt.
    /// </summary>
    internal override float Reach => Math.Max(0, Offset) + Jitter + Size * (Socket ? 0.88f : 0.5f)
        + Math.Max(Size * 0.5f, Glow <= 0 ? 0 : Size * (0.55f + 0.55f * Math.Min(Glow, 3f)));
    internal override LayerRenderer CreateRenderer(Scene s) => new LightsRenderer(this, s);
}

public sealed class SparkleLayer : Layer
{
    public override string TypeName => Loc.T("Glinstering", "Sparkle");

    [Category("Glinstering"), DisplayName("Grootte"), Description("px")] public float Size { get; set; } = 10f;
    [Category("Glinstering"), DisplayName("Verspreiding"), Description("Hoe ver de glinsteringen van de slinger af liggen (px).")] public float Spread { get; set; } = 8f;
    /// <summary>
    /// Reach uses the absolute Offset, so −4 counts the same as 4. The defaults give 4 + 8 +
    /// 12·0.8… correctly 4 + 8 + 8 + 2 = 22 px.
    /// </summary>
    [Category("Glinstering"), DisplayName("Verschuiving"), Description("Afstand van de slinger naar binnen (px).")] public float Offset { get; set; } = 4f;
    [Category("Glinstering"), DisplayName("Dichtheid"), Description("Aantal glinsteringen per 100 px rand.")] public float Density { get; set; } = 4f;
    [Category("Glinstering"), DisplayName("Snelheid"), Description("1 = normaal, 2 = twee keer zo snel.")] public float Speed { get; set; } = 1f;

    [Category("Glinstering"), DisplayName("Kleur"), Editor(typeof(AdvancedColorEditor), typeof(System.Drawing.Design.UITypeEditor))]
    public Color Color { get; set; } = Color.FromArgb(255, 250, 225);

    /// <summary>De sprite is 1,6 keer de grootte breed, rond het verschoven en verspreide punt.</summary>
    internal override float Reach => Math.Abs(Offset) + Spread + Size * 0.8f + 2f;
    internal override LayerRenderer CreateRenderer(Scene s) => new SparkleRenderer(this, s);
}

public sealed class IciclesLayer : Layer
{
    public override string TypeName => Loc.T("IJspegels", "Icicles");

    [Category("IJspegels"), DisplayName("Afstand"), Description("Afstand tussen de pegels (px).")] public float Spacing { get; set; } = 16f;
    [Category("IJspegels"), DisplayName("Lengte min"), Description("px")] public float LengthMin { get; set; } = 8f;
    /// <summary>
    /// Reach takes the larger of min and max, so swapped values still cover the longest icicle. The
    /// defaults give max(34·1.05, 4.5) = 35.7 px. With Kristallen at size 16 it stays 35.7, because
    /// 16·1.45 = 23.2.
    /// </summary>
    [Category("IJspegels"), DisplayName("Lengte max"), Description("px")] public float LengthMax { get; set; } = 34f;
    [Category("IJspegels"), DisplayName("Breedte"), Description("px")] public float Width { get; set; } = 7f;
    /// <summary>
    /// With no initializer the default is Pegels.
    /// </summary>
    [Category("IJspegels"), DisplayName("Zijkanten"), Description("Wat er langs de zijranden hangt.")] public SideStyle SideStyle { get; set; }
    [Category("IJspegels"), DisplayName("Kristalgrootte"), Description("px")] public float CrystalSize { get; set; } = 16f;
    [Category("IJspegels"), DisplayName("Kristalafstand"), Description("px")] public float CrystalSpacing { get; set; } = 110f;

    [Category("IJspegels"), DisplayName("IJskleur"), Editor(typeof(AdvancedColorEditor), typeof(System.Drawing.Design.UITypeEditor))]
    public Color Ice { get; set; } = Color.FromArgb(200, 230, 255);

    [Category("IJspegels"), DisplayName("IJsband"), Description("Een band van rijp langs de rand.")] public bool FrostBand { get; set; } = true;

    /// <summary>De langste pegel (met uitschieter 1,05 keer), of een kristal (tot 1,45 keer zijn grootte), of de ijsband.</summary>
    internal override float Reach => Math.Max(Math.Max(LengthMax, LengthMin) * 1.05f,
        SideStyle == SideStyle.Kristallen ? CrystalSize * 1.45f : 4.5f);
    internal override LayerRenderer CreateRenderer(Scene s) => new IciclesRenderer(this, s);
}

public sealed class SnowLayer : Layer
{
    public override string TypeName => Loc.T("Sneeuw", "Snow");

    [Category("Sneeuw"), DisplayName("Dikte"), Description("px")] public float Thickness { get; set; } = 10f;
    /// <summary>
    /// The wave height adds to the thickness: the defaults give 10 + 5 = 15 px.
    /// </summary>
    [Category("Sneeuw"), DisplayName("Golving"), Description("Hoogte van de golven (px).")] public float Waviness { get; set; } = 5f;
    [Category("Sneeuw"), DisplayName("Golfbreedte"), Description("px")] public float BumpWidth { get; set; } = 120f;

    [Category("Sneeuw"), DisplayName("Schaduw"), Editor(typeof(AdvancedColorEditor), typeof(System.Drawing.Design.UITypeEditor))]
    public Color Shade { get; set; } = Color.FromArgb(180, 200, 228);

    [Category("Sneeuw"), DisplayName("Sneeuwkleur"), Editor(typeof(AdvancedColorEditor), typeof(System.Drawing.Design.UITypeEditor))]
    public Color Snow { get; set; } = Color.FromArgb(250, 252, 255);

    /// <summary>De golven tellen op bij de dikte.</summary>
    internal override float Reach => Thickness + Waviness;
    internal override LayerRenderer CreateRenderer(Scene s) => new SnowRenderer(this, s);
}

public sealed class ImageStripLayer : Layer
{
    public override string TypeName => Loc.T("Afbeeldingsstrook", "Image strip");

    [Category("Afbeeldingsstrook"), DisplayName("Afbeelding"), Description("Een PNG uit dit pakketje, herhaald langs de rand."), TypeConverter(typeof(ImageNameConverter))]
    public string Image { get; set; } = "";

    [Category("Afbeeldingsstrook"), DisplayName("Hoogte"), Description("px")] public float Height { get; set; } = 24f;
    /// <summary>
    /// Reach with the defaults is |0| + 24/2 = 12 px.
    /// </summary>
    [Category("Afbeeldingsstrook"), DisplayName("Verschuiving"), Description("Afstand van de slinger naar binnen (px).")] public float Offset { get; set; }

    /// <summary>Elke tegel ligt met zijn midden op de verschoven slinger.</summary>
    internal override float Reach => Math.Abs(Offset) + Height / 2f;
    internal override LayerRenderer CreateRenderer(Scene s) => new ImageStripRenderer(this, s);
}
