using XDecoration.Core.Package;

namespace XDecoration.Core.Render;

/// <summary>
/// Een gecompileerde weergave van een pakket voor één formaat: de paden langs de randen,
/// per zichtbare laag een renderer en de sprites van de geanimeerde onderdelen.
/// </summary>
public sealed class Scene : IDisposable
{
    public DecorationPackage Package { get; }
    public int Width { get; }
    public int Height { get; }
    /// <summary>Schaal t.o.v. de basisafmeting van het pakket.</summary>
    public float Scale { get; }
    public float Brightness { get; }             // globale helderheid (0,05..1)
    /// <summary>Diepte van de randzone in pixels.</summary>
    public int Depth { get; }

    public bool Animated => Items.Count > 0;

    public List<EdgePath> Paths { get; } = new();
    public List<AnimItem> Items { get; } = new();
    /// <summary>Sprite-sets, gedeeld door renderers en geanimeerde onderdelen.</summary>
    public List<SpriteSet> Sprites { get; } = new();

    internal readonly List<LayerRenderer> Renderers = new();

    /// <param name="brightness">Globale helderheid (0,05..1).</param>
    public Scene(DecorationPackage package, int width, int height, float scale, float brightness = 0.85f)
    {
        Package = package; Width = width; Height = height;
        // Scale is kept within 0.25..6, so a package can be at most six times its base size.
        Scale = Math.Clamp(scale, 0.25f, 6f);
        Brightness = Math.Clamp(brightness, 0.05f, 1f);

        var m = package.Manifest;
        var p = m.Path ?? new PathSpec();
        // Geschaald bij Scale, zoals het hele decor.
        float inset = Math.Clamp(p.Inset, 0, 60) * Scale;
        float sag = Math.Clamp(p.Sag, 0, 120) * Scale;
        // Span is clamped before scaling, so it is at least 40 base pixels and never zero.
        var span = Math.Clamp(p.Span, 40f, 2000f) * Scale;

        var layers = m.Layers.Where(l => l.Visible).ToList();
        // With no visible layers, 10 is used as the reach, so the depth still covers a small edge
        // band.
        float maxReach = layers.Count == 0 ? 10f : layers.Max(l => Math.Clamp(l.Reach, 0f, 250f));
        // For example, inset 10, sag 20, reach 50 and scale 1 give Depth = ceil(10+20+50+4) = 84.
        Depth = (int)Math.Ceiling(inset + sag + maxReach * Scale + 4 * Scale);
        // The depth is limited to a third of the width and half of the height, but is never below
        // 8, even for tiny windows.
        Depth = Math.Clamp(Depth, 8, Math.Max(8, Math.Min(width / 3, height / 2)));

        // When no edges are selected, all edges are used rather than drawing nothing; the bottom
        // edge never gets a path.
        var edges = p.Edges == Edges.Geen ? Edges.Alle : p.Edges;
        // Each normal points inward, away from its edge, so layers hang into the window.
        if ((edges & Edges.Boven) != 0)  Paths.Add(EdgePath.Build(Edge.Top,   new Vec(inset, inset), new Vec(width - inset, inset), new Vec(0, 1), span, sag));
        if ((edges & Edges.Links) != 0)  Paths.Add(EdgePath.Build(Edge.Left,  new Vec(inset, inset), new Vec(inset, height - inset), new Vec(1, 0), span, sag));
        if ((edges & Edges.Rechts) != 0) Paths.Add(EdgePath.Build(Edge.Right, new Vec(width - inset, inset), new Vec(width - inset, height - inset), new Vec(-1, 0), span, sag));

        int li = 0;
        foreach (var l in layers)
        {
            // A layer that fails to build is logged and left out, so the other layers still
            // render; renderer indices can then differ from layer indices.
            try { Renderers.Add(l.CreateRenderer(this)); }
            catch (Exception ex) { CoreLog.Error($"Laag {l.TypeName} ({li}) van {m.Id} mislukt", ex); }
            li++;
        }
    }

    /// <summary>
    /// A layer gets only the paths whose edge flag is also set in its own Edges.
    /// </summary>
    internal IEnumerable<EdgePath> PathsFor(Layer l) => Paths.Where(p => (l.Edges & p.Flag) != 0);

    internal int Seed(Layer l)
    {
        // The seed depends on the package seed, the layer index and the window size, so the random
        // layout stays the same between frames and changes when the size changes.
        return (Package.Manifest.Path?.Seed ?? 1) * 7919
             + Package.Manifest.Layers.IndexOf(l) * 104729
             + Width * 31 + Height * 17;
    }

    /// <summary>
    /// The returned index is what AnimItem.Sprite refers to, so sprites must never be removed or
    /// reordered while items exist.
    /// </summary>
    internal int AddSprites(SpriteSet s) { Sprites.Add(s); return Sprites.Count - 1; }

    /// <summary>
    /// Tekent het statische deel van de scène
    /// </summary>
    public void DrawStatic(Graphics g, RectangleF clip)
    {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        // The clip is widened by 40 scaled pixels so that shapes anchored just outside it still
        // reach their visible parts.
        var ext = RectangleF.Inflate(clip, 40 * Scale, 40 * Scale);
        foreach (var r in Renderers)
        {
            // A layer that throws while drawing is logged and skipped, so one bad layer does not
            // blank the frame.
            try { r.DrawStatic(g, ext); }
            catch (Exception ex) { CoreLog.Error("Tekenen van laag mislukt", ex); }
        }
    }

    // ------------------------------------------------------------------ animatie

    /// <summary>Zet een helderheid (0..1) om naar een spritetrap (0..15).</summary>
    public static int LevelOf(float b) => Math.Clamp((int)MathF.Round(b * (SpriteSet.Levels - 1)), 0, SpriteSet.Levels - 1);

    /// <summary>
    /// Rekent de trap van alle actieve onderdelen uit op tijdstip <paramref name="t"/>.
    /// <paramref name="speed"/> vermenigvuldigt de frequentie.
    /// </summary>
    public void ComputeLevels(double t, float speed, int[] levels)
    {
        // If the array is shorter than Items, the extra items are not computed.
        for (int i = 0; i < Items.Count && i < levels.Length; i++)
            levels[i] = LevelOf(Brightness01(Items[i], t, speed));
    }

    /// <summary>De pure kern: (0..1) helderheid van een actief onderdeel.</summary>
    public static float Brightness01(in AnimItem a, double t, float k)
    {
        // The speed multiplies the frequency, so speed 2 doubles every blink rate, and Phase
        // offsets items from one another.
        double phase = 2 * Math.PI * a.Freq * k * t + a.Phase;
        switch (a.Mode)
        {
            // Twinkle ranges from 0.35 to 1 and never goes fully dark.
            case AnimMode.Twinkle:  return (float)(0.35 + 0.65 * (0.5 + 0.5 * Math.Sin(phase)));
            case AnimMode.Gentle:   return (float)Math.Clamp(0.8 + 0.14 * Math.Sin(phase) + 0.06 * Math.Sin(2.7 * phase + 1.3), 0, 1);
            // The factor 2 squares the sine off, so a light is fully on or off for most of its
            // cycle and drops to 0.12 while off.
            case AnimMode.Blink:    return (float)(0.12 + 0.88 * Math.Clamp(0.5 + 2.0 * Math.Sin(phase), 0, 1));
            case AnimMode.Chase:    return (float)(0.15 + 0.85 * Math.Clamp(0.5 + 2.5 * Math.Sin(phase), 0, 1));
            // Sparkle is zero for half the cycle, and the tenth power makes a short flash; at
            // s=0.9 the brightness is about 0.35.
            case AnimMode.Sparkle:  { double s = Math.Sin(phase); return s > 0 ? (float)Math.Pow(s, 10) : 0; }
            // Unknown modes are shown at full brightness.
            default: return 1;
        }
    }

    /// <summary>Begrenzingsrechthoek van onderdeel <paramref name="i"/> (sprite gecentreerd op Center).</summary>
    public RectangleF ItemBounds(int i)
    {
        var a = Items[i];
        var half = Sprites[a.Sprite].Half;
        return new RectangleF(a.Center.X - half, a.Center.Y - half, half * 2, half * 2);
    }

    /// <summary>Tekent één onderdeel, verschoven met (<paramref name="ox"/>, <paramref name="oy"/>).</summary>
    public void DrawItem(Graphics g, int i, int level, int ox, int oy)
    {
        var a = Items[i]; var set = Sprites[a.Sprite];
        // Sparkle at level 0 is skipped entirely, which saves a blit.
        if (level <= 0 && a.Mode == AnimMode.Sparkle) return; // sparkle is op trap 0 onzichtbaar
        // The centre is rounded to whole pixels to match the unscaled integer blit; ox and oy
        // shift the item into a buffer's local coordinates.
        g.DrawImageUnscaled(set.Get(level), (int)MathF.Round(a.Center.X) - set.Half - ox, (int)MathF.Round(a.Center.Y) - set.Half - oy);
    }

    /// <summary>
    /// Tekent één compleet frame: het statische deel plus alle actieve onderdelen op tijdstip <paramref name="t"/>.
    /// </summary>
    public void RenderFrame(Graphics g, double t, float speed)
    {
        // Each frame redraws the whole static part instead of using a cache.
        DrawStatic(g, new RectangleF(0, 0, Width, Height));
        // A fresh levels array is allocated on every call.
        var levels = new int[Items.Count];
        ComputeLevels(t, speed, levels);
        // High-speed compositing is set only after the static part, so it applies to the sprites
        // alone.
        g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
        for (int i = 0; i < Items.Count; i++)
            DrawItem(g, i, levels[i], 0, 0);
    }

    /// <summary>
    /// Only the sprite bitmaps are released, and renderers keep references to them, so the scene
    /// must not draw after Dispose.
    /// </summary>
    public void Dispose() { foreach (var s in Sprites) s.Dispose(); Sprites.Clear(); }
}
