/*
 * Turns a lights layer and a sparkle layer into animated items for the scene. Each constructor
 * walks the scene's paths for its layer with a Random seeded from the layer. It registers shared
 * sprite sets through the scene and appends one AnimItem per bulb or glint to the scene's item
 * list. Bulb sockets are stored in a list and painted separately by DrawStatic, while bulbs and
 * glints are drawn by sprite callbacks that receive b and c. Placement, hue, phase and frequency
 * repeat for the same seed only while the order of rng calls stays the same.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using XDecoration.Core.Package;

namespace XDecoration.Core.Render;

internal sealed class LightsRenderer : LayerRenderer
{
    private readonly LightsLayer L;
    /// <summary>
    /// Bulb length along the normal and width across it, both already multiplied by K; the socket
    /// sizes are derived from them in the constructor.
    /// </summary>
    private readonly float _len, _wid, _socketLen, _socketWid;
    /// <summary>
    /// Socket base points with their edge, filled only when the layer has sockets and read by
    /// DrawStatic.
    /// </summary>
    private readonly List<(Vec c, Edge e)> _sockets = new();

    public LightsRenderer(LightsLayer l, Scene s) : base(s)
    {
        L = l;
        var rng = new Random(s.Seed(l));
        var palette = l.SafeColors(Color.FromArgb(255, 200, 125));

        // Size is clamped to 3..120 before scaling, so a Size of 200 gives 120 * K.
        _len = Math.Clamp(l.Size, 3f, 120f) * K;
        // The round width is taken from the unshrunk length and the length is cut to 0.85 only
        // afterwards, so a round bulb ends with width equal to length.
        _wid = l.Shape switch { BulbShape.Mini => _len * 0.46f, BulbShape.Rond => _len * 0.85f, _ => _len * 0.62f };
        if (l.Shape == BulbShape.Rond) _len *= 0.85f;
        _socketLen = l.Socket ? (l.Shape == BulbShape.C9 ? _len * 0.38f : _len * 0.32f) : 0;
        _socketWid = l.Shape == BulbShape.C9 ? _wid * 0.55f : _wid * 0.7f;

        float spacing = Math.Clamp(l.Spacing, 6f, 2000f) * K;
        float offset = l.Offset * K;
        float jitter = Math.Clamp(l.Jitter, 0f, 100f) * K;

        var mode = l.Animation switch
        {
            LightAnimation.Rustig => AnimMode.Gentle,
            LightAnimation.Knipperen => AnimMode.Blink,
            LightAnimation.Looplicht => AnimMode.Chase,
            LightAnimation.Vast => AnimMode.Steady,
            _ => AnimMode.Twinkle
        };
        float speed = Math.Clamp(l.Speed, 0.05f, 10f);

        var variantSprite = new Dictionary<(int hue, Edge e), int>();
        int k = 0;
        foreach (var path in s.PathsFor(l))
        {
            // Top edges start half a spacing in; other edges start at least 0.9 * Depth along the
            // path.
            float first = path.Edge == Edge.Top ? spacing * 0.5f : Math.Max(spacing * 0.5f, s.Depth * 0.9f);
            // The loop stops a quarter spacing before the end, e.g. spacing 40 on length 200 gives
            // arcs 20, 60, 100, 140, 180.
            for (float arc = first; arc < path.Length - spacing * 0.25f; arc += spacing)
            {
                // Top edges point straight along +Y; other edges use the path normal.
                var n = path.Edge == Edge.Top ? new Vec(0, 1) : path.Normal;
                // t is the socket base: the path point, pushed out by offset along the normal,
                // plus jitter in both axes.
                Vec t = path.At(arc) + n * offset + new Vec(Gfx.R(rng, -1, 1), Gfx.R(rng, -1, 1)) * jitter;
                // The bulb's inner end lands at socketLen - 0.5 * K, overlapping the socket
                // rectangle, which DrawStatic starts at -0.5 * K.
                Vec bulb = t + n * (_socketLen + _len / 2f - 0.5f * K);
                // Without sockets, round bulbs sit on t and other shapes are pushed 0.3 of their
                // length outward.
                if (!l.Socket) bulb = t + n * (l.Shape == BulbShape.Rond ? 0f : _len * 0.3f);
                // With Willekeurig the hue comes from rng. Otherwise it cycles with k, e.g. three
                // colours give 0, 1, 2, 0, …
                int hue = l.ColorOrder == ColorOrder.Willekeurig ? rng.Next(palette.Length) : k % palette.Length;
                // Sprite cache key; every round bulb maps to Edge.Top, so one sprite per hue
                // serves round bulbs on all edges.
                var vkey = (hue, l.Shape == BulbShape.Rond ? Edge.Top : path.Edge);
                if (!variantSprite.TryGetValue(vkey, out int id))
                {
                    var col = palette[hue];
                    var e = vkey.Item2;
                    // No glow when Glow <= 0. Glow 1 gives 1.1 * len, and values above 3 are
                    // capped at 2.2 * len.
                    float glowR = L.Glow <= 0 ? 0 : _len * (0.55f + 0.55f * Math.Clamp(L.Glow, 0f, 3f));
                    // The box covers the glow diameter or the bulb's larger side, plus 4, e.g. len
                    // 20 and Glow 1 give ceil(44 + 4) = 48.
                    int box = (int)Math.Ceiling(Math.Max(glowR * 2f, Math.Max(_len, _wid)) + 4f);
                    id = s.AddSprites(new SpriteSet(box, (g, b, c) => DrawBulb(g, b, c, col, e, glowR)));
                    variantSprite[vkey] = id;
                }
                // Chase steps the phase back a quarter turn per bulb, so every fourth bulb shares
                // a phase; other modes draw a random phase.
                float ph = mode == AnimMode.Chase ? -k * (float)(Math.PI / 2)
                         : Gfx.R(rng, 0, (float)(Math.PI * 2));
                // Chase has a fixed 0.45; other modes draw from mode-specific ranges. The result
                // is multiplied by the clamped speed.
                float fr = (mode switch { AnimMode.Gentle => Gfx.R(rng, 0.2f, 0.7f), AnimMode.Blink => Gfx.R(rng, 0.25f, 0.6f), AnimMode.Chase => 0.45f, _ => Gfx.R(rng, 0.12f, 0.5f) }) * speed;
                s.Items.Add(new AnimItem { Center = bulb, Sprite = id, Phase = ph, Freq = fr, Mode = mode });
                if (l.Socket) _sockets.Add((t, path.Edge));
                // k runs across all paths, so colour cycling and chase phases continue from one
                // path to the next.
                k++;
            }
        }
    }

    public override void DrawStatic(Graphics g, RectangleF clip)
    {
        if (!L.Socket) return;
        using var sb = new SolidBrush(L.SocketColor);
        using var rim = new Pen(Gfx.Shade(L.SocketColor, 0.5f), Math.Max(0.7f, 0.6f * K));
        using var ridge = new Pen(Gfx.Lighten(L.SocketColor, 0.25f), Math.Max(0.6f, 0.5f * K));
        foreach (var (t, e) in _sockets)
        {
            // Only the socket base point is tested, so a socket whose base lies just outside the
            // clip is skipped.
            if (!clip.Contains(t.P)) continue;
            var st = g.Save();
            g.TranslateTransform(t.X, t.Y);
            g.RotateTransform(Gfx.AngleFor(e));
            // The rectangle is centred across the normal and runs from -0.5 * K to socketLen along
            // it in the rotated frame.
            var rect = new RectangleF(-_socketWid / 2, -0.5f * K, _socketWid, _socketLen + 0.5f * K);
            g.FillRectangle(sb, rect);
            // C9 sockets get two ridge lines, at one and two thirds of the height.
            if (L.Shape == BulbShape.C9)
                for (int i = 1; i < 3; i++)
                    g.DrawLine(ridge, rect.Left, rect.Top + rect.Height * i / 3, rect.Right, rect.Top + rect.Height * i / 3);
            g.DrawRectangle(rim, rect.X, rect.Y, rect.Width, rect.Height);
            g.Restore(st);
        }
    }

    private void DrawBulb(Graphics g, float b, float c, Color col, Edge edge, float glowR)
    {
        // b comes from the sprite set and is scaled by the scene brightness; c is used as the
        // sprite's centre on both axes.
        float str = b * S.Brightness;
        // Glow is skipped when no glow radius was set or the strength is 0.04 or less.
        if (glowR > 0 && str > 0.04f)
        {
            // The glow radius grows from 0.55 to 1.0 times glowR as str goes from 0 to 1.
            float R = glowR * (0.55f + 0.45f * str);
            using (var gp = new GraphicsPath())
            {
                gp.AddEllipse(c - R, c - R, R * 2, R * 2);
                using var gb = new PathGradientBrush(gp)
                {
                    CenterColor = Color.FromArgb((int)(str * 165), col),
                    SurroundColors = new[] { Color.FromArgb(0, col) },
                    FocusScales = new PointF(0.12f, 0.12f)
                };
                g.FillPath(gb, gp);
            }
        }
        g.TranslateTransform(c, c);
        g.RotateTransform(Gfx.AngleFor(edge));

        // Each channel is cut to 32 % with integer division, e.g. (255, 200, 125) becomes (81, 64,
        // 40).
        var edges = Color.FromArgb(255, col.R * 32 / 100, col.G * 32 / 100, col.B * 32 / 100);
        // The core moves from the dark edge colour toward the full colour and reaches it at str
        // 0.78.
        var core = Gfx.Mix(edges, col, Math.Min(1f, 0.22f + str));
        var bright = Gfx.Lighten(core, str * 0.7f);
        float w = _wid, h = _len;
        using var path = new GraphicsPath();
        // C9 is a teardrop of three joined Béziers; the middle one rounds the tip near top + h.
        if (L.Shape == BulbShape.C9)
        {
            float top = -h / 2;
            path.AddBezier(-w * 0.28f, top, -w * 0.62f, top + h * 0.22f, -w * 0.58f, top + h * 0.55f, -w * 0.18f, top + h * 0.92f);
            path.AddBezier(-w * 0.18f, top + h * 0.92f, -w * 0.06f, top + h * 1.02f, w * 0.06f, top + h * 1.02f, w * 0.18f, top + h * 0.92f);
            path.AddBezier(w * 0.18f, top + h * 0.92f, w * 0.58f, top + h * 0.55f, w * 0.62f, top + h * 0.22f, w * 0.28f, top);
            path.CloseFigure();
        }
        else path.AddEllipse(-w / 2, -h / 2, w, h);

        using var fill = new PathGradientBrush(path)
        {
            CenterPoint = new PointF(0, -h * 0.05f),
            CenterColor = bright,
            SurroundColors = new[] { core }
        };
        g.FillPath(fill, path);
        if (L.Shape == BulbShape.C9)
        {
            using var glass = new Pen(Color.FromArgb((int)(50 + 90 * str), 255, 255, 255), Math.Max(0.6f, w * 0.06f));
            g.DrawBezier(glass, -w * 0.20f, -h * 0.35f, -w * 0.32f, -h * 0.1f, -w * 0.28f, h * 0.15f, -w * 0.10f, h * 0.38f);
            g.DrawBezier(glass, w * 0.08f, -h * 0.38f, w * 0.14f, -h * 0.1f, w * 0.12f, h * 0.15f, w * 0.04f, h * 0.40f);
        }
        // The highlight's alpha grows with strength, from 60 at str 0 to 190 at str 1.
        using var hl = new SolidBrush(Color.FromArgb((int)(60 + 130 * str), 255, 255, 255));
        g.FillEllipse(hl, -w * 0.30f, -h * 0.32f, w * 0.24f, h * 0.20f);
    }
}

internal sealed class SparkleRenderer : LayerRenderer
{
    public SparkleRenderer(SparkleLayer l, Scene s) : base(s)
    {
        var rng = new Random(s.Seed(l));
        float size = Math.Clamp(l.Size, 2f, 80f) * K;
        float spread = Math.Clamp(l.Spread, 0f, 200f) * K;
        float offset = l.Offset * K;
        float density = Math.Clamp(l.Density, 0f, 40f);
        float speed = Math.Clamp(l.Speed, 0.05f, 10f);
        var col = l.Color;
        float brightness = s.Brightness;

        // One sprite set is shared by every glint of the layer; its box is 1.6 * size + 4.
        int id = s.AddSprites(new SpriteSet((int)Math.Ceiling(size * 1.6f) + 4,
            (g, b, c) => DrawGlint(g, b, c, size, col, brightness)));

        foreach (var path in s.PathsFor(l))
        {
            // Density counts glints per 100 * K of path length, e.g. length 500 * K at density 2
            // gives 10.
            int n = (int)(path.Length / (100f * K) * density);
            for (int i = 0; i < n; i++)
            {
                float arc = (float)rng.NextDouble() * path.Length;
                var p = path.At(arc) + path.NormalAt(arc) * (offset + Gfx.R(rng, -spread, spread))
                      + path.TangentAt(arc) * Gfx.R(rng, -2, 2);
                // Glints left of x 1, above y 1 or right of Width - 1 are dropped after their rng
                // values are drawn.
                if (p.X < 1 || p.Y < 1 || p.X > s.Width - 1) continue;
                s.Items.Add(new AnimItem
                {
                    Center = p, Sprite = id,
                    Phase = Gfx.R(rng, 0, (float)(Math.PI * 2)),
                    Freq = Gfx.R(rng, 0.12f, 0.38f) * speed,
                    Mode = AnimMode.Sparkle
                });
            }
        }
    }

    public override void DrawStatic(Graphics g, RectangleF clip) { }

    static void DrawGlint(Graphics g, float b, float c, float size, Color color, float brightness)
    {
        // Brightness 0 still leaves 0.4 * b, and glints at a <= 0.02 draw nothing.
        float a = b * (0.4f + 0.6f * brightness);
        if (a <= 0.02f) return;
        float r = size * 0.5f * (0.55f + 0.45f * b);
        using (var gp = new GraphicsPath())
        {
            gp.AddEllipse(c - r * 0.8f, c - r * 0.8f, r * 1.6f, r * 1.6f);
            using var gb = new PathGradientBrush(gp)
            {
                CenterColor = Color.FromArgb((int)(a * 110), color),
                SurroundColors = new[] { Color.FromArgb(0, color) }
            };
            g.FillPath(gb, gp);
        }
        using var star = new SolidBrush(Color.FromArgb((int)(a * 255), color));
        float thin = Math.Max(0.6f, size * 0.07f);
        // Two thin diamonds form a four-point star. Shorter diagonal ones at 0.42 r and a white
        // centre dot follow.
        g.FillPolygon(star, new[] { new PointF(c - r, c), new PointF(c, c - thin), new PointF(c + r, c), new PointF(c, c + thin) });
        g.FillPolygon(star, new[] { new PointF(c, c - r), new PointF(c + thin, c), new PointF(c, c + r), new PointF(c - thin, c) });
        float d = r * 0.42f;
        using var small = new SolidBrush(Color.FromArgb((int)(a * 170), color));
        g.FillPolygon(small, new[] { new PointF(c - d, c - d), new PointF(c + thin * 0.5f, c - thin * 0.5f),
                                     new PointF(c + d, c + d), new PointF(c - thin * 0.5f, c + thin * 0.5f) });
        g.FillPolygon(small, new[] { new PointF(c + d, c - d), new PointF(c + thin * 0.5f, c + thin * 0.5f),
                                     new PointF(c - d, c + d), new PointF(c - thin * 0.5f, c - thin * 0.5f) });
        using var b2 = new SolidBrush(Color.FromArgb((int)(a * 255), 255, 255, 255));
        g.FillEllipse(b2, c - thin * 1.2f, c - thin * 1.2f, thin * 2.4f, thin * 2.4f);
    }
}
