/*
 * Draws decoration layers along the edge paths that the scene returns for each layer, each
 * renderer working through DrawStatic with a clip rectangle and sizes multiplied by K. The tinsel
 * and pine renderers generate their strokes once in the constructor from a Random seeded with
 * s.Seed(l) and keep them in lists, so every draw reuses the same strokes. DrawStatic then paints
 * the whole core or branch lines first and, on top, only the strokes whose start point lies in the
 * clip. The cord and image-strip renderers compute everything at draw time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using XDecoration.Core.Package;

namespace XDecoration.Core.Render;

/// <summary>
/// A plain cord along each path, with a thin highlight line offset toward the window body.
/// </summary>
sealed class CordRenderer : LayerRenderer
{
    readonly CordLayer L;
    public CordRenderer(CordLayer l, Scene s) : base(s) => L = l;

    public override void DrawStatic(Graphics g, RectangleF clip)
    {
        using var outline = new Pen(L.Color, Math.Max(1f, L.Width * K)) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
        using var hi = new Pen(L.Highlight, Math.Max(.6f, L.Width * K * .3f));
        foreach (var path in S.PathsFor(L))
        {
            // DrawLines needs at least two points, so shorter paths are skipped.
            if (path.Samples.Count < 2) continue;
            g.DrawLines(outline, path.Samples.Select(v => v.P).ToArray());
            // Subtracting the outward Normal shifts the highlight toward the window body; with
            // Width 10 and K 1 the cord is 10 px wide and the 3 px highlight sits 2.2 px inward.
            g.DrawLines(hi, path.Samples.Select(v => (v - path.Normal * (L.Width * K * .22f)).P).ToArray());
        }
    }
}

/// <summary>
/// Classic tinsel: pre-generated edge paths + mini strokes. Pre-generation keeps the per-frame
/// cost down to bounding-box-clipped strokes.
/// </summary>
sealed class TinselRenderer : LayerRenderer
{
    readonly TinselLayer L;
    readonly List<Stroke> _strokes = new();
    readonly List<(EdgePath p, float w)> _cores = new();

    public TinselRenderer(TinselLayer l, Scene s) : base(s)
    {
        L = l;
        var rnd = new Random(s.Seed(l));
        var colors = L.SafeColors(Color.FromArgb(200, 14, 24));
        // Clamping keeps user values in range; StrandMax is first raised to StrandMin so smax is
        // never below smin.
        float radius = Math.Clamp(L.Radius, 0f, 80f) * K;
        float smin = Math.Clamp(L.StrandMin, 1f, 120f) * K;
        float smax = Math.Clamp(Math.Max(L.StrandMax, L.StrandMin), 1f, 120f) * K;
        float density = Math.Clamp(L.Density, .3f, 8f);
        float sw = Math.Clamp(L.StrandWidth, .3f, 8f) * K;
        var isHaartjes = L.Style == TinselStyle.Haartjes;

        foreach (var path in s.PathsFor(L))
        {
            _cores.Add((path, radius * 2));
            // One strand per 1/density pixels of arc: density 2 places a strand every 0.5 px, and
            // the loop includes a == Length.
            float spacing = 1f / density;
            for (float a = 0; a <= path.Length; a += spacing)
            {
                var p = path.At(a);
                var t = path.TangentAt(a);
                var n = path.NormalAt(a);
                var col = colors[rnd.Next(colors.Length)];
                float shade = Gfx.R(rnd, .5f, 1.08f);
                col = Gfx.Shade(col, shade);
                var light = Gfx.Lighten(col, isHaartjes ? .55f : .35f);
                float len = Gfx.R(rnd, smin, smax);
                if (isHaartjes)
                {
                    // "Haartjes": a thin filament flung off the string, fanning out.
                    int side = rnd.Next(2) == 0 ? 1 : -1;                    // which side of the string
                    float fan = Gfx.R(rnd, -78f, 78f);
                    var dir = (n * side).Rotate(fan);                        // angled curve, not a straight spoke
                    // Replaces the length drawn above, but that draw still advances rnd. The
                    // square root of a uniform value skews long: with smin 10, smax 30 and a draw
                    // of 0.25, len is 20 instead of 15.
                    len = smin + (smax - smin) * MathF.Sqrt((float)rnd.NextDouble()); // bias toward long strands
                    var stringPt = p + n * Gfx.R(rnd, -radius * .5f, radius * .5f) + t * Gfx.R(rnd, -1.5f, 1.5f) * K;
                    var tip = stringPt + dir * len;
                    var perp = new Vec(-dir.Y, dir.X);
                    // The single control point sits at half length, pushed sideways by up to 18%
                    // of len; DrawStatic passes it twice to DrawBezier to get the curve.
                    var bend = stringPt + dir * (len * .5f) + perp * (len * Gfx.R(rnd, -0.18f, .18f));
                    _strokes.Add(new Stroke(stringPt, bend, tip, col, light, sw * Gfx.R(rnd, .75f, 1.15f), Curved: true));
                    continue;
                }
                // Plain tinsel jitters the center within ±0.9 radius on each axis and sends the
                // strand in a uniform random direction; A and B are equal because the stroke is
                // straight.
                var center = p + new Vec(Gfx.R(rnd, -1, 1), Gfx.R(rnd, -1, 1)) * (radius * .9f);
                double ang = rnd.NextDouble() * Math.PI * 2.0;
                var tipFull = center + new Vec((float)Math.Cos(ang), (float)Math.Sin(ang)) * len;
                _strokes.Add(new Stroke(center, center, tipFull, col, light, sw, Curved: false));
            }
        }
        // Group by color to limit pen switches.
        _strokes.Sort((x, y) => (x.Color.R + x.Color.G + x.Color.B).CompareTo(y.Color.R + y.Color.G + y.Color.B));
    }

    public override void DrawStatic(Graphics g, RectangleF clip)
    {
        foreach (var (p, w) in _cores)
        {
            // A radius of 0 gives core width 0, which is skipped.
            if (p.Samples.Count < 2 || w <= 0) continue;
            using var pen = new Pen(L.CoreColor, w) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            g.DrawLines(pen, p.Samples.Select(v => v.P).ToArray());
        }
        using var cache = new Gfx.PenCache();
        foreach (var s in _strokes)
        {
            // Only the start point is tested, so a strand starting outside the clip is not drawn
            // even if it reaches into it.
            if (!clip.Contains(s.A.P)) continue;
            var pen = cache.Get(s.Color, s.Width);
            if (s.Curved) g.DrawBezier(pen, s.A.P, s.B.P, s.B.P, s.C.P); else g.DrawLine(pen, s.A.P, s.C.P);
            if (L.Foil)
            {
                // The foil glint is 85% alpha at 45% of the stroke width (at least 0.5 px); curved
                // strands get it from 60% along A→B to the middle of B→C, straight ones over their
                // first half.
                var white = cache.Get(Gfx.Alpha(s.Light, .85f), Math.Max(.5f, s.Width * .45f));
                if (s.Curved) g.DrawLine(white, (s.A + (s.B - s.A) * .6f).P, (s.B + (s.C - s.B) * .5f).P);
                else g.DrawLine(white, s.A.P, (s.A + (s.C - s.A) * .5f).P);
            }
        }
    }
}

/// <summary>
/// Pine garland: a painted branch line along each path plus angled green needle strokes,
/// optionally with lighter fresh tips.
/// </summary>
sealed class PineRenderer : LayerRenderer
{
    readonly PineLayer L;
    readonly List<Stroke> _needles = new();

    public PineRenderer(PineLayer l, Scene s) : base(s)
    {
        L = l;
        var rnd = new Random(s.Seed(l));
        var greens = l.SafeColors(Color.FromArgb(28, 92, 44));
        float len = Math.Clamp(l.NeedleLength, 2f, 80f) * K;
        float density = Math.Clamp(l.Density, .3f, 8f);   // needles per pixel of path
        float w = Math.Clamp(l.NeedleWidth, .3f, 6f) * K;
        var tipCol = Color.FromArgb(150, 200, 110);
        foreach (var path in s.PathsFor(l))
        {
            float spacing = 1f / density;
            for (float a = 0; a <= path.Length; a += spacing)
            {
                var p = path.At(a);
                var t = path.TangentAt(a);
                // Roughly one needle in five points back along the tangent; slant picks the
                // rotation sign, and the 28–85 degree angle keeps needles off both the tangent and
                // the normal.
                int side = rnd.Next(5) == 0 ? -1 : 1;
                int slant = rnd.Next(2) == 0 ? 1 : -1;
                // Always angled: never a poker-straight spoke.
                var dir = (t * side).Rotate(slant * Gfx.R(rnd, 28f, 85f));
                var nLen = len * Gfx.R(rnd, .65f, 1.1f);
                // The needle base is jittered within 40% of the branch width so needles spread
                // across the painted branch.
                var b = p + new Vec(Gfx.R(rnd, -1, 1), Gfx.R(rnd, -1, 1)) * (L.BranchWidth * K * .4f);
                var tt = b + dir * nLen;
                var col = Gfx.Shade(greens[rnd.Next(greens.Length)], Gfx.R(rnd, .6f, 1.05f));
                // With Tips on, about 28% of needles get tipCol as Light; the rest keep Light
                // equal to Color.
                bool fresh = l.Tips && rnd.Next(100) < 28;
                // B marks 72% of the needle length, the start of the lighter tip segment drawn in
                // DrawStatic.
                _needles.Add(new Stroke(b, b + dir * (nLen * .72f), tt, col, fresh ? tipCol : col, w, Curved: false));
            }
        }
        // Group by color to limit pen switches.
        _needles.Sort((x, y) => (x.Color.R + x.Color.G + x.Color.B).CompareTo(y.Color.R + y.Color.G + y.Color.B));
    }

    public override void DrawStatic(Graphics g, RectangleF clip)
    {
        // Dark painted branch along each edge path.
        using var branch = new Pen(L.BranchColor, Math.Max(1f, L.BranchWidth * K)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        foreach (var path in S.PathsFor(L))
        {
            if (path.Samples.Count > 1) g.DrawLines(branch, path.Samples.Select(v => v.P).ToArray());
        }
        using var cache = new Gfx.PenCache();
        foreach (var s in _needles)
        {
            if (!clip.Contains(s.A.P)) continue;
            g.DrawLine(cache.Get(s.Color, s.Width), s.A.P, s.C.P);
            // The tip overdraw happens only for fresh needles, whose Light differs from Color.
            if (s.Light != s.Color) g.DrawLine(cache.Get(s.Light, s.Width), s.B.P, s.C.P);
        }
    }
}

/// <summary>A single image tiled along each path, rotated to follow the edge normal.</summary>
sealed class ImageStripRenderer : LayerRenderer
{
    readonly ImageStripLayer L;
    public ImageStripRenderer(ImageStripLayer l, Scene s) : base(s) => L = l;

    public override void DrawStatic(Graphics g, RectangleF clip)
    {
        // A null Image looks up the empty key; a missing image or zero height draws nothing and
        // also avoids dividing by zero below.
        if (!S.Package.Images.TryGetValue(L.Image ?? "", out var img) || img.Height == 0) return;
        float h = Math.Clamp(L.Height, 2f, 300f) * K;
        // The tile width keeps the image aspect ratio: a 100×50 image at h 20 gives span 40.
        float span = img.Width * h / img.Height;
        if (span < 2f) return;
        foreach (var path in S.PathsFor(L))
        {
            // Tiles are centered at a + span/2; the last tile's center can pass Length, where At
            // clamps to the path end.
            for (float a = 0; a < path.Length; a += span)
            {
                var p = path.At(a + span / 2) + path.NormalAt(a + span / 2) * (L.Offset * K);
                if (!clip.Contains(p.P)) continue;
                // Save and Restore keep each tile's translate and rotate from leaking into the
                // next tile.
                var state = g.Save();
                g.TranslateTransform(p.X, p.Y);
                g.RotateTransform(Gfx.AngleFor(path.NormalAt(a + span / 2)));
                // The rectangle is 1 px wider than span, so neighbouring tiles overlap by half a
                // pixel on each side.
                g.DrawImage(img, new RectangleF(-span / 2 - .5f, -h / 2, span + 1f, h));
                g.Restore(state);
            }
        }
    }
}
