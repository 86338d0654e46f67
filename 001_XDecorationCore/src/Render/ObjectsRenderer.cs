/*
 * Places hanging decorations along the scene's paths in the constructor and paints them all in
 * DrawStatic. Depending on Placement, anchors are the path's anchors, its swag midpoints or evenly
 * spaced points. Each item keeps a palette colour cycled in order, a hang direction and a tilt
 * drawn from the seeded Random. DrawStatic draws a string of HangLength from each anchor and then
 * the chosen shape beyond the string's end. Bows are drawn at the anchor itself with no string.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using XDecoration.Core.Package;

namespace XDecoration.Core.Render;

internal sealed class ObjectsRenderer : LayerRenderer
{
    private readonly ObjectsLayer L;
    /// <summary>
    /// Anchor, hang direction, colour and tilt in degrees for each placed decoration, filled once
    /// by the constructor.
    /// </summary>
    private readonly List<(Vec c, Vec dir, Color color, float tilt)> _items = new();

    public ObjectsRenderer(ObjectsLayer l, Scene s) : base(s)
    {
        L = l;
        var rng = new Random(s.Seed(l));
        var cols = l.SafeColors(Color.FromArgb(200, 20, 30));
        var step = Math.Clamp(l.Spacing, 10f, 2000f) * K;
        // Occupied 3×3 cells; integer division truncates toward zero, so (10, 10) and (11, 9)
        // share cell (3, 3), and cell 0 spans -3 to 3.
        var occ = new HashSet<(int, int)>();
        int ci = 0;
        foreach (var p in s.PathsFor(l))
        {
            IEnumerable<Vec> anchors = l.Placement == Placement.Ophangpunten ? p.Anchors
                : l.Placement == Placement.Boogmidden ? p.SwagMids
                : Spaced(p, step);
            // Top edges hang straight along +Y. Side edges blend 0.75 of the normal with a +Y part
            // and normalise the sum.
            var dir = p.Edge == Edge.Top ? new Vec(0, 1) : (p.Normal * 0.75f + new Vec(0, 0.66f)).Normalized;
            foreach (var c in anchors)
            {
                // On side edges, hang-point placement skips anchors above half the scene depth,
                // before they claim a cell.
                if (p.Edge != Edge.Top && c.Y < s.Depth * 0.5f && l.Placement == Placement.Ophangpunten) continue;
                // An anchor whose cell is already taken is skipped, so no two decorations share a
                // cell.
                if (!occ.Add(((int)c.X / 3, (int)c.Y / 3))) continue;
                // The colour index advances only for kept items, so skipped anchors do not break
                // the colour cycle; a tilt is drawn for every shape.
                _items.Add((c, dir, cols[ci++ % cols.Length], Gfx.R(rng, -8f, 8f)));
            }
        }
    }

    /// <summary>
    /// Lazily yields points from half a spacing in, e.g. length 100 and spacing 30 give arcs 15, 45
    /// and 75.
    /// </summary>
    static IEnumerable<Vec> Spaced(EdgePath p, float spacing)
    {
        float arc = spacing / 2;
        while (arc < p.Length)
        {
            yield return p.At(arc);
            arc += spacing;
        }
    }

    public override void DrawStatic(Graphics g, RectangleF clip)
    {
        // Size and hang length are read from the layer and clamped on each draw, not stored at
        // construction.
        var size = Math.Clamp(L.Size, 2f, 200f) * K;
        var hang = Math.Clamp(L.HangLength, 0f, 200f) * K;
        using var pen = new Pen(L.StringColor, Math.Max(0.8f, 1.1f * K));
        foreach (var (c, dir, color, tilt) in _items)
        {
            // The whole reach, from the anchor along the string to past the shape, is tested
            // against the clip, so a shape whose anchor lies outside still draws its visible part.
            Vec end = c + dir * (hang + size);
            var reach = RectangleF.FromLTRB(Math.Min(c.X, end.X), Math.Min(c.Y, end.Y), Math.Max(c.X, end.X), Math.Max(c.Y, end.Y));
            // The reach is inflated by size on each side, so shapes wider than the string line are
            // not culled early.
            if (!clip.IntersectsWith(RectangleF.Inflate(reach, size, size))) continue;
            if (L.Shape == ObjectShape.Strik) { DrawBow(g, c, size, color, tilt); continue; }
            Vec ts = c + dir * hang;
            if (hang > 0) g.DrawLine(pen, c.P, ts.P);
            // The shape's centre lies half a size past the string end; shapes not listed below
            // draw only the string.
            Vec bot = ts + dir * (size / 2);
            switch (L.Shape)
            {
                case ObjectShape.Kerstbal: DrawBauble(g, ts, bot, size, color, dir); break;
                case ObjectShape.Ster: DrawStar(g, bot, size, color, tilt); break;
                case ObjectShape.Dennenappel: DrawCone(g, bot, size, dir); break;
                case ObjectShape.Afbeelding: DrawImage(g, bot, size, dir); break;
            }
        }
    }

    private void DrawBauble(Graphics g, Vec top, Vec c, float size, Color color, Vec dir)
    {
        float r = size / 2;
        var st = g.Save();
        // Only the cap is drawn in the frame rotated to the hang direction; the body below is an
        // unrotated circle around c.
        g.TranslateTransform(top.X, top.Y);
        g.RotateTransform(Gfx.AngleFor(dir));
        float w = r * 0.55f, h = r * 0.32f;
        using (var kap = new LinearGradientBrush(new RectangleF(-w / 2, -1, w, h + 2), Color.FromArgb(255, 240, 215, 120), Color.FromArgb(255, 150, 110, 30), LinearGradientMode.Horizontal))
            g.FillRectangle(kap, -w / 2, 0, w, h);
        g.Restore(st);

        var rect = new RectangleF(c.X - r, c.Y - r, size, size);
        using var path = new GraphicsPath();
        path.AddEllipse(rect);
        using var body = new PathGradientBrush(path) { CenterPoint = new PointF(c.X - r * 0.35f, c.Y - r * 0.35f), CenterColor = Gfx.Lighten(color, 0.35f), SurroundColors = new[] { Gfx.Shade(color, 0.45f) }, FocusScales = new PointF(0.2f, 0.2f) };
        g.FillPath(body, path);
        using var rim = new Pen(Gfx.Alpha(Gfx.Shade(color, 0.35f), 0.8f), Math.Max(0.8f, r * 0.06f));
        g.DrawEllipse(rim, rect);
        // With Shine, two white spots are added: a large one upper left and a small one lower
        // right.
        if (L.Shine)
        {
            using var lo = new SolidBrush(Color.FromArgb(170, 255, 255, 255));
            g.FillEllipse(lo, c.X - r * 0.55f, c.Y - r * 0.6f, r * 0.42f, r * 0.3f);
            using var hi = new SolidBrush(Color.FromArgb(120, 255, 255, 255));
            g.FillEllipse(hi, c.X + r * 0.25f, c.Y + r * 0.3f, r * 0.15f, r * 0.15f);
        }
    }

    private static void DrawBow(Graphics g, Vec c, float size, Color color, float tilt)
    {
        var st = g.Save();
        g.TranslateTransform(c.X, c.Y);
        g.RotateTransform(tilt);
        float r = size / 2;
        var dark = Gfx.Shade(color, 0.55f);
        using var loop = new SolidBrush(color);
        using var tail = new SolidBrush(dark);
        using var outline = new Pen(Gfx.Shade(color, 0.4f), Math.Max(0.7f, r * 0.06f));
        var left = new[] { new PointF(-r * 0.1f, 0), new PointF(-r * 0.55f, r * 1.05f), new PointF(-r * 0.30f, r * 0.95f), new PointF(-r * 0.15f, r * 1.10f), new PointF(r * 0.05f, 0) };
        // The right tail mirrors the left across the vertical axis of the tilted frame.
        var right = left.Select(p => new PointF(-p.X, p.Y)).ToArray();
        g.FillPolygon(tail, left);
        g.FillPolygon(tail, right);
        foreach (var sign in new[] { -1, 1 })
        {
            using var lobe = new GraphicsPath();
            lobe.AddBezier(0, 0, sign * r * 0.6f, -r * 0.9f, sign * r * 1.2f, -r * 0.5f, sign * r * 1.05f, 0);
            lobe.AddBezier(sign * r * 1.05f, 0, sign * r * 1.2f, r * 0.5f, sign * r * 0.6f, r * 0.6f, 0, 0);
            g.FillPath(loop, lobe);
            g.DrawPath(outline, lobe);
            using var inner = new SolidBrush(Gfx.Alpha(dark, 0.7f));
            // The darker inner ellipse is placed inside each lobe, on the side matching sign.
            g.FillEllipse(inner, sign > 0 ? r * 0.35f : -r * 0.75f, -r * 0.2f, r * 0.4f, r * 0.35f);
        }
        g.FillEllipse(loop, -r * 0.25f, -r * 0.25f, r * 0.5f, r * 0.5f);
        g.DrawEllipse(outline, -r * 0.25f, -r * 0.25f, r * 0.5f, r * 0.5f);
        g.Restore(st);
    }

    private static void DrawStar(Graphics g, Vec c, float size, Color color, float tilt)
    {
        float R = size / 2, rr = R * 0.45f;
        var pts = new PointF[10];
        for (int i = 0; i < 10; i++)
        {
            // Ten points start at -90° plus tilt and step 36°. Even points use R and odd points
            // use 0.45 R.
            double a = (-90 + tilt + i * 36) * Math.PI / 180;
            float rad = i % 2 == 0 ? R : rr;
            pts[i] = new PointF(c.X + (float)Math.Cos(a) * rad, c.Y + (float)Math.Sin(a) * rad);
        }
        using var path = new GraphicsPath();
        path.AddPolygon(pts);
        using var fill = new PathGradientBrush(path) { CenterPoint = c.P, CenterColor = Gfx.Lighten(color, 0.55f), SurroundColors = new[] { Gfx.Shade(color, 0.8f) } };
        g.FillPath(fill, path);
        using var pen = new Pen(Gfx.Shade(color, 0.5f), Math.Max(0.7f, R * 0.06f)) { LineJoin = LineJoin.Round };
        g.DrawPath(pen, path);
    }

    private static void DrawCone(Graphics g, Vec c, float size, Vec dir)
    {
        var st = g.Save();
        g.TranslateTransform(c.X, c.Y);
        g.RotateTransform(Gfx.AngleFor(dir));

        float w = size * 0.62f, h = size;
        var box = new RectangleF(-w / 2, -h / 2, w, h);

        using (var body = new LinearGradientBrush(box, Color.FromArgb(150, 98, 52), Color.FromArgb(70, 40, 18),
                   LinearGradientMode.Horizontal))
            g.FillEllipse(body, box);

        using var spine = new Pen(Color.FromArgb(200, 55, 30, 12), Math.Max(0.7f, size * 0.035f));
        for (int ring = 0; ring < 6; ring++)
        {
            // Six rings are spaced over the height. halfW follows the ellipse outline and keeps a
            // floor of 0.05 under the root near the ends.
            float y = -h / 2 + h * (ring + 0.7f) / 6.5f;
            float halfW = w * MathF.Sqrt(Math.Max(0.05f, 1 - MathF.Pow(y / (h / 2), 2)));
            int petals = 3;
            for (int k = 0; k < petals; k++)
            {
                // Odd rings shift their three petals by halfW / 6, and petals beyond halfW / 2 are
                // skipped.
                float x = -halfW / 2 + halfW * (k + 0.5f) / petals + (ring % 2 == 0 ? 0 : halfW / (petals * 2));
                if (Math.Abs(x) > halfW / 2) continue;
                g.DrawArc(spine, x - w * 0.14f, y - h * 0.06f, w * 0.28f, h * 0.12f, 20, 140);
            }
        }
        g.Restore(st);
    }

    private void DrawImage(Graphics g, Vec c, float size, Vec dir)
    {
        // A null image name looks up the empty key. A missing image or one with zero height draws
        // nothing.
        if (!S.Package.Images.TryGetValue(L.Image ?? "", out var img) || img.Height == 0) return;
        // Width keeps the image's aspect ratio, e.g. a 200 × 100 image at size 40 is drawn 80
        // wide.
        float h = size, w = img.Width * h / img.Height;
        g.DrawImage(img, new RectangleF(c.X - w / 2, c.Y - h / 2, w, h));
    }
}
