using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using XDecoration.Core.Overlay;
using XDecoration.Core.Package;
using XDecoration.Core.Render;

namespace XDecoration.Core.Ui;

/// <summary>
/// Een versiering op een achtergrond die op een beeldscherm lijkt, zoals de lampjes op een
/// scherm staan: boven en opzij; de onderrand blijft vrij.
/// </summary>
public sealed class PreviewControl : Control
{
    private DecorationPackage? _package;
    private float _zoom = 1f;
    /// <summary>
    /// This is a percentage; the Scene receives it divided by 100, so 85 becomes 0.85.
    /// </summary>
    private int _brightness = 85;
    private int _transparency;
    private PreviewBackground _background;
    private Scene? _scene;
    /// <summary>
    /// The static part of the scene is drawn once into this control-sized bitmap and copied on
    /// every frame.
    /// </summary>
    private Bitmap? _static;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };

    public PreviewControl()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        // No scene, or a scene without animation, means no repaint. An interval of 50 ms gives at
        // most 20 frames per second.
        _timer.Tick += (_, _) => { if (_scene is { Animated: true }) Invalidate(); };
    }

    /// <summary>
    /// Package, Zoom and BrightnessPercent drop the cached scene. Transparency and Background only
    /// repaint, because Compose applies them on each paint.
    /// </summary>
    public DecorationPackage? Package { get => _package; set { _package = value; Rebuild(); } }

    /// <summary>Schaal van de versiering (1 = ware grootte).</summary>
    public float Zoom { get => _zoom; set { _zoom = value; Rebuild(); } }

    public int BrightnessPercent { get => _brightness; set { _brightness = value; Rebuild(); } }

    /// <summary>Algemene doorzichtigheid; wordt gecombineerd met die van de versiering zelf.</summary>
    public int TransparencyPercent { get => _transparency; set { _transparency = value; Invalidate(); } }

    public PreviewBackground Background { get => _background; set { _background = value; Invalidate(); } }

    /// <summary>De lampjes lopen zolang dit aan staat.</summary>
    public bool Animate { get => _timer.Enabled; set => _timer.Enabled = value; }

    /// <summary>Opnieuw opbouwen, na wijzigingen in de versiering.</summary>
    public void Rebuild()
    {
        // The scene and bitmap are disposed before the references are cleared, so their resources
        // are released.
        _scene?.Dispose();
        _scene = null;
        _static?.Dispose();
        _static = null;
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // The scene and the static bitmap depend on the size, so a resize needs both rebuilt.
        Rebuild();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Creating a Bitmap with a zero size throws, and a minimised control can have zero size.
        if (Width <= 0 || Height <= 0) return;
        // Building happens on the first paint after Rebuild, so several setters in a row lead to
        // one build.
        if (_scene is null && _package is not null)
        {
            _scene = new Scene(_package, Width, Height, _zoom, _brightness / 100f);
            _static = new Bitmap(Width, Height, PixelFormat.Format32bppPArgb);
            using var sg = Graphics.FromImage(_static);
            _scene.DrawStatic(sg, new RectangleF(0, 0, Width, Height));
        }
        // Stilstaand blijft het tijdstip vast, zodat de lampjes niet verspringen.
        double t = Animate ? _clock.Elapsed.TotalSeconds : 1.0;
        Compose(e.Graphics, Width, Height, _background, _scene, _static, t, _transparency);
    }

    /// <summary>Het voorbeeld als afbeelding, zonder venster (export en "Voorbeeldafbeelding opslaan").</summary>
    public static Bitmap RenderToBitmap(DecorationPackage package, int width, int height, float factor,
        PreviewBackground background = PreviewBackground.Desktop, float brightness = 85)
    {
        var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using var scene = new Scene(package, width, height, factor, brightness / 100f);
        using var g = Graphics.FromImage(bmp);
        // Without a cached part the static layer is drawn directly. t = 1.0 matches a preview that
        // is standing still, and transparency 0 leaves only the decoration's own value.
        Compose(g, width, height, background, scene, null, 1.0, 0);
        return bmp;
    }

    private static void Compose(Graphics g, int w, int h, PreviewBackground background, Scene? scene, Bitmap? staticPart, double t, int transparency)
    {
        PaintBackground(g, new Rectangle(0, 0, w, h), background);
        // Without a package only the background is drawn.
        if (scene is null) return;

        using var frame = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
        using (var fg = Graphics.FromImage(frame))
        {
            if (staticPart is null) scene.DrawStatic(fg, new RectangleF(0, 0, w, h));
            else fg.DrawImageUnscaled(staticPart, 0, 0);
            var levels = new int[scene.Items.Count];
            scene.ComputeLevels(t, 1f, levels);
            for (int i = 0; i < levels.Length; i++) scene.DrawItem(fg, i, levels[i], 0, 0);
        }
        // The whole frame is blended once, so overlapping items do not fade twice where they
        // overlap.
        float opacity = new FadeOptions(transparency, false, 0, HoverMode.EdgeOnly, 0).Opacity(scene.Package.Manifest.Transparency, false);
        using var attrs = new ImageAttributes();
        // Matrix33 scales alpha: 1 is opaque, 0 is invisible.
        attrs.SetColorMatrix(new ColorMatrix { Matrix33 = opacity });
        g.DrawImage(frame, new Rectangle(0, 0, w, h), 0, 0, w, h, GraphicsUnit.Pixel, attrs);
    }

    private static void PaintBackground(Graphics g, Rectangle r, PreviewBackground background)
    {
        switch (background)
        {
            case PreviewBackground.Dark:
                using (var b = new SolidBrush(Color.FromArgb(28, 30, 36))) g.FillRectangle(b, r);
                break;
            case PreviewBackground.Light:
                using (var b = new SolidBrush(Color.FromArgb(238, 238, 240))) g.FillRectangle(b, r);
                break;
            // This branch covers Desktop and any other value.
            default:
                // Een bureaublad: een blauw verloop met onderaan een taakbalk.
                using (var b = new LinearGradientBrush(r, Color.FromArgb(24, 62, 120), Color.FromArgb(70, 140, 190), LinearGradientMode.Vertical))
                    g.FillRectangle(b, r);
                // The taskbar is 1/22 of the height, at least 6 px: 440 px gives 20 px.
                int bar = Math.Max(6, r.Height / 22);
                using (var b = new SolidBrush(Color.FromArgb(32, 32, 36))) g.FillRectangle(b, r.X, r.Bottom - bar, r.Width, bar);
                break;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer goes first, so no Tick can call Invalidate on a disposed control.
            _timer.Dispose();
            _scene?.Dispose();
            _static?.Dispose();
        }
        base.Dispose(disposing);
    }
}
