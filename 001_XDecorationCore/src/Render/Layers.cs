/*
 * Draws two edge decorations along the scene's edge paths: icicles (with an optional frost band,
 * or crystals on the side edges) and a wavy snow band with loose grains. Each constructor does all
 * random placement once, with a generator seeded from Scene.Seed, and stores the geometry in
 * lists. DrawStatic only reads those lists, so repeated draws of one scene look the same. The clip
 * rectangle only skips icicles, crystals and grains whose anchor lies outside it; snow shapes and
 * the frost band are always drawn.
 */
using XDecoration.Core.Package;

namespace XDecoration.Core.Render;

/// <summary>IJspegels langs de randen, met optionele ijsband en kristallen op de zijkanten.</summary>
internal sealed class IciclesRenderer : LayerRenderer
{
    private readonly IciclesLayer L;
    /// <summary>
    /// Per icicle: base point, inward normal, base width, length, and a lean that shifts the tip
    /// sideways by lean times the length.
    /// </summary>
    private readonly List<(Vec at, Vec n, float baseW, float len, float lean)> _icicles = new();
    private readonly List<(Vec at, float size, float rot)> _crystals = new();

    public IciclesRenderer(IciclesLayer l, Scene s) : base(s)
    {
        L = l;
        var rng = new Random(s.Seed(l));
        float spacing = Math.Clamp(l.Spacing, 3f, 400f) * K;
        float lMin = Math.Clamp(l.LengthMin, 2f, 200f) * K;
        // A LengthMax below LengthMin is raised to it, so lMax >= lMin and lMax > 0, which matters
        // for the division in the width formula.
        float lMax = Math.Clamp(Math.Max(l.LengthMax, l.LengthMin), 2f, 200f) * K;
        float w = Math.Clamp(l.Width, 1f, 60f) * K;

        foreach (var path in s.PathsFor(l))
        {
            // Left and Right paths hang: their icicles are cut to 45% length, or they get
            // crystals, or they are skipped, depending on SideStyle.
            bool hangs = path.Edge != Edge.Top;
            if (hangs && l.SideStyle == SideStyle.Niets) continue;
            float taper = hangs ? 0.45f : 1f;

            if (hangs && l.SideStyle == SideStyle.Kristallen)
            {
                float size = Math.Clamp(l.CrystalSize, 4f, 120f) * K;
                float spacingC = Math.Clamp(l.CrystalSpacing, 10f, 1000f) * K;
                // Side paths start at the top corner, so the first crystal sits at least Depth
                // pixels down, and the last stops 0.3 spacing before the end.
                float startC = Math.Max(spacingC * 0.5f, s.Depth);
                // Each step is 75–125% of the spacing, and each crystal centre is pushed inward by
                // 55–90% of its size.
                for (float d = startC; d < path.Length - spacingC * 0.3f; d += spacingC * Gfx.R(rng, 0.75f, 1.25f))
                    _crystals.Add((path.At(d) + path.Normal * (size * Gfx.R(rng, 0.55f, 0.9f)), size * Gfx.R(rng, 0.7f, 1.1f), Gfx.R(rng, 0, 60)));
                continue;
            }

            for (float d = spacing * 0.3f; d < path.Length; d += spacing * Gfx.R(rng, 0.6f, 1.4f))
            {
                float t = (float)rng.NextDouble();
                // Squaring t biases lengths toward the minimum: with lMin 10, lMax 30 and t 0.5
                // the length is 10 + 20·0.25 = 15 on the top edge.
                float len = (lMin + (lMax - lMin) * t * t) * taper;
                if (rng.Next(9) == 0) len = lMax * taper * Gfx.R(rng, 0.85f, 1.05f); // soms een uitschieter
                // Base width grows with length, from a factor of 0.6 at zero length to 1.0 at
                // lMax.
                _icicles.Add((path.At(d), path.NormalAt(d), w * Gfx.R(rng, 0.6f, 1.25f) * (0.6f + 0.4f * len / lMax), len, Gfx.R(rng, -0.12f, 0.12f)));
            }
        }
    }

    public override void DrawStatic(Graphics g, RectangleF clip)
    {
        var ice = L.Ice;
        if (L.FrostBand)
        {
            using var frost = new Pen(Color.FromArgb(215, Gfx.Lighten(ice, 0.55f)), 6f * K) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
            using var frostEdge = new Pen(Color.FromArgb(150, Gfx.Shade(ice, 0.8f)), 1.2f * K);
            foreach (var p in S.PathsFor(L))
            {
                if (p.Samples.Count < 2) continue;
                g.DrawLines(frost, p.Samples.Select(v => (v - p.Normal * (1.5f * K)).P).ToArray());
                g.DrawLines(frostEdge, p.Samples.Select(v => (v + p.Normal * (1.5f * K)).P).ToArray());
            }
        }

        var edgePen = new Pen(Color.FromArgb(140, Gfx.Shade(ice, 0.7f)), Math.Max(0.6f, 0.7f * K));
        var gleamPen = new Pen(Color.FromArgb(220, 255, 255, 255), Math.Max(0.6f, 0.9f * K)) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
        foreach (var (at, n, w0, len, lean) in _icicles)
        {
            // Scene.DrawStatic inflates the clip by 40·Scale, so icicles near the border are still
            // drawn.
            if (!clip.Contains(at.P)) continue;
            // t is the normal turned a quarter; for the top edge, normal (0,1) gives t (-1,0).
            var t = new Vec(-n.Y, n.X);                             // dwars op de normaal
            var tip = at + n * len + t * (len * lean);
            var a = at - t * (w0 / 2); var b = at + t * (w0 / 2);   // hoeken van de basis
            using var gp = new System.Drawing.Drawing2D.GraphicsPath();
            // twee Béziers: van de basis naar de punt en weer terug
            gp.AddBezier(a.P, (a + n * (len * 0.35f)).P, (tip - t * (w0 * 0.12f) - n * (len * 0.25f)).P, tip.P);
            gp.AddBezier(tip.P, (tip + t * (w0 * 0.12f) - n * (len * 0.25f)).P, (b + n * (len * 0.35f)).P, b.P);
            gp.CloseFigure();
            // A gradient brush needs two distinct points, so a zero-width base gets its end point
            // nudged by one pixel.
            using (var fill = new System.Drawing.Drawing2D.LinearGradientBrush(a.P, b.P.Equals(a.P) ? new PointF(a.X + 1, a.Y) : b.P, Color.FromArgb(150, ice), Color.FromArgb(190, Gfx.Shade(ice, 0.85f))))
            {
                // Across the width: ice colour, a white highlight at 30%, ice again, then a darker
                // shade at the b side.
                fill.InterpolationColors = new System.Drawing.Drawing2D.ColorBlend
                {
                    Colors = new[] { Color.FromArgb(150, ice), Color.FromArgb(235, 255, 255, 255), Color.FromArgb(170, ice), Color.FromArgb(200, Gfx.Shade(ice, 0.8f)) },
                    Positions = new[] { 0f, 0.3f, 0.6f, 1f }
                };
                g.FillPath(fill, gp);
            }
            g.DrawPath(edgePen, gp);
            // The gleam runs from 8% to 55% of the length, near the a side.
            g.DrawLine(gleamPen, (at - t * (w0 * 0.18f) + n * (len * 0.08f)).P, (at - t * (w0 * 0.06f) + n * (len * 0.55f)).P); // dunne glans
        }
        edgePen.Dispose(); gleamPen.Dispose();

        using var cp = new Pen(Color.FromArgb(230, Gfx.Lighten(ice, 0.5f)), Math.Max(0.8f, 1.4f * K)) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
        // The wider, darker glow pen is drawn first and the lighter core on top of it.
        using var glow = new Pen(Color.FromArgb(110, Gfx.Shade(ice, 0.6f)), Math.Max(1.2f, 2.6f * K)) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
        foreach (var (at, size, rot) in _crystals)
        {
            if (!clip.Contains(at.P)) continue;
            DrawFlake(g, glow, at, size, rot);
            DrawFlake(g, cp, at, size, rot);
        }
    }

    private static void DrawFlake(Graphics g, Pen pen, Vec c, float size, float rot)
    {
        float r = size / 2;
        for (int a = 0; a < 6; a++)
        {
            // Six arms 60 apart; rot shifts them all together.
            var dir = new Vec(0, -1).Rotate(rot + a * 60);
            var tip = c + dir * r;
            g.DrawLine(pen, c.P, tip.P);
            // Two branch pairs at ±40 per arm: at 45% of the radius (0.32 r long) and at 70% (0.22
            // r long).
            foreach (var f in new[] { 0.45f, 0.7f })
            {
                var at = c + dir * (r * f);
                float len = r * (f < 0.5f ? 0.32f : 0.22f);
                g.DrawLine(pen, at.P, (at + dir.Rotate(40) * len).P);
                g.DrawLine(pen, at.P, (at + dir.Rotate(-40) * len).P);
            }
        }
    }
}

/// <summary>Een golvende sneeuwrand langs de randen, met schaduwrand en losse korrels.</summary>
internal sealed class SnowRenderer : LayerRenderer
{
    private readonly SnowLayer L;
    private readonly List<(PointF[] outer, PointF[] inner)> _shapes = new();
    private readonly List<(Vec at, float size)> _grains = new();

    public SnowRenderer(SnowLayer l, Scene s) : base(s)
    {
        L = l;
        var rng = new Random(s.Seed(l));
        float thick = Math.Clamp(l.Thickness, 2f, 200f) * K;
        float wav = Math.Clamp(l.Waviness, 0f, 100f) * K;
        float bump = Math.Clamp(l.BumpWidth, 10f, 1000f) * K;

        foreach (var p in s.PathsFor(l))
        {
            if (p.Samples.Count < 2) continue;
            float phase = Gfx.R(rng, 0, 6.28f), phase2 = Gfx.R(rng, 0, 6.28f);
            var outer = new List<PointF>(); var inner = new List<PointF>();
            // Hooguit ongeveer 1500 punten per pad
            int step = Math.Max(1, p.Samples.Count / 1500);
            for (int i = 0; i < p.Samples.Count; i += step)
            {
                float arc = p.Arc[i];
                var n = p.Normal;
                // Two sines give an amplitude between 0.1 and 1.0 times the waviness, repeating
                // roughly every bump width.
                float bumpAmp = wav * (0.55f + 0.3f * MathF.Sin(arc / bump * 6.283f + phase) + 0.15f * MathF.Sin(arc / bump * 15.1f + phase2));
                // On side paths the band thins to nothing over the last 3·thick of the path; with
                // thick 10 and 15 pixels left, fade is 0.5 and the square root gives 0.71.
                float fade = p.Edge == Edge.Top ? 1f : Math.Clamp((p.Length - arc) / (thick * 3), 0f, 1f);
                float th = (thick + bumpAmp) * MathF.Sqrt(fade);
                var c = p.Samples[i];
                outer.Add((c - n * (60 * K)).P);             // flink voorbij het venster
                inner.Add((c + n * th).P);
            }
            // Reversing the outer line makes inner-then-outer trace the outline in one direction
            // instead of crossing itself.
            outer.Reverse();
            _shapes.Add((outer.ToArray(), inner.ToArray()));

            // About one grain per 6·K of path, placed inward by up to 90% of the thickness.
            int grains = (int)(p.Length / (6 * K));
            for (int a = 0; a < grains; a++)
            {
                float d = (float)rng.NextDouble() * p.Length;
                _grains.Add((p.At(d) + p.Normal * Gfx.R(rng, 0, thick * 0.9f), Gfx.R(rng, 0.5f, 1.3f) * K));
            }
        }
    }

    public override void DrawStatic(Graphics g, RectangleF clip)
    {
        // Same clamp as in the constructor, so the inset matches the stored shapes.
        var thick = Math.Clamp(L.Thickness, 2f, 200f) * K;
        foreach (var (outer, inner) in _shapes)
        {
            var all = inner.Concat(outer).ToArray();
            using (var b = new SolidBrush(L.Shade)) g.FillPolygon(b, all);
            using var edge = new Pen(Color.FromArgb(120, Gfx.Shade(L.Shade, 0.8f)), Math.Max(1, 1.2f * K)) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
            g.DrawLines(edge, inner);

            // De sneeuw zelf, iets terug van de schaduwrand
            var sn = inner.Select((pt, i) => Toward(pt, outer[^(Math.Min(i, outer.Length - 1) + 1)], thick * 0.16f)).ToArray();
            using (var b = new SolidBrush(L.Snow)) g.FillPolygon(b, sn.Concat(outer).ToArray());
            using var rim = new Pen(Color.FromArgb(200, 255, 255, 255), Math.Max(1, 1.6f * K)) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
            g.DrawLines(rim, sn);
        }
        using (var b = new SolidBrush(Color.FromArgb(150, L.Shade)))
            foreach (var (at, r) in _grains)
                if (clip.Contains(at.P)) g.FillEllipse(b, at.X - r, at.Y - r, r * 2, r * 2);
    }

    /// <summary>
    /// Moves a toward b by at most d, never past b; coincident points return a unchanged.
    /// </summary>
    private static PointF Toward(PointF a, PointF b, float d)
    {
        float dx = b.X - a.X, dy = b.Y - a.Y, len = MathF.Sqrt(dx * dx + dy * dy);
        if (len < .001f) return a;
        float k = Math.Min(d, len) / len;
        return new PointF(a.X + dx * k, a.Y + dy * k);
    }
}
