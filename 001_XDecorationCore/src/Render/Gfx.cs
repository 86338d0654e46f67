namespace XDecoration.Core.Render;

internal static class Gfx
{
    /// <summary>Lineaire menging van <paramref name="a"/> naar <paramref name="b"/> (t 0..1), inclusief alfa.</summary>
    public static Color Mix(Color a, Color b, float t)
    {
        t = Math.Clamp(t, 0, 1);
        // The casts truncate, so mixing 0 towards 255 at t=0.5 gives 127, not 128.
        return Color.FromArgb((int)(a.A + (b.A - a.A) * t), (int)(a.R + (b.R - a.R) * t),
                              (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
    }

    /// <summary>Vermenigvuldigt de kleurkanalen met f (f &gt; 1 verlicht).</summary>
    public static Color Shade(Color c, float f) => Color.FromArgb(c.A,
        Math.Clamp((int)(c.R * f), 0, 255), Math.Clamp((int)(c.G * f), 0, 255), Math.Clamp((int)(c.B * f), 0, 255));

    /// <summary>Vermenigvuldigt de alfa met <paramref name="a"/>.</summary>
    public static Color Alpha(Color c, float a) => Color.FromArgb(Math.Clamp((int)(c.A * a), 0, 255), c.R, c.G, c.B);

    /// <summary>
    /// Lightening keeps the colour's own alpha and mixes only towards white.
    /// </summary>
    public static Color Lighten(Color c, float t) => Mix(c, Color.FromArgb(c.A, 255, 255, 255), t);

    /// <summary>Hoek in graden (kloksgewijs) van een normaal — voor rotatie van assets langs de rand.</summary>
    public static float AngleFor(Vec n) => MathF.Atan2(-n.X, n.Y) * 180f / MathF.PI;
    /// <summary>
    /// These are the same angles as the overload above for each edge's inward normal.
    /// </summary>
    public static float AngleFor(Edge e) => e switch { Edge.Left => -90, Edge.Right => 90, _ => 0 };
    public static Vec NormalOf(Edge e) => e switch { Edge.Left => new Vec(1, 0), Edge.Right => new Vec(-1, 0), _ => new Vec(0, 1) };

    /// <summary>Willekeurig getal in [min,max).</summary>
    public static float R(Random r, float min, float max) => min + (float)r.NextDouble() * (max - min);

    /// <summary>
    /// Cache van pennen met ronde uiteinden, op ARGB en breedte.
    /// </summary>
    public sealed class PenCache : IDisposable
    {
        private readonly Dictionary<(int argb, int widthTwentieths), Pen> _pens = new();

        public Pen Get(Color c, float width)
        {
            // The width is keyed in twentieths of a pixel, so widths that differ by less than 0.05
            // share one pen, and the pen keeps the width it was first created with.
            var key = (c.ToArgb(), (int)(width * 20f));
            if (!_pens.TryGetValue(key, out var p))
            {
                // Pens are created once per key and belong to the cache; callers must not dispose
                // them.
                _pens[key] = p = new Pen(c, width)
                {
                    StartCap = System.Drawing.Drawing2D.LineCap.Round,
                    EndCap = System.Drawing.Drawing2D.LineCap.Round,
                    LineJoin = System.Drawing.Drawing2D.LineJoin.Round
                };
            }
            return p;
        }

        public void Dispose()
        {
            // After Dispose the cache is empty and can fill up again.
            foreach (var p in _pens.Values) p.Dispose();
            _pens.Clear();
        }
    }
}
