namespace XDecoration.Core.Render;

/// <summary>
/// Een sprite in 16 helderheidstrappen. Elke trap wordt bij het eerste gebruik eenmaal
/// gerenderd en daarna uit de cache gehaald.
/// </summary>
public sealed class SpriteSet : IDisposable
{
    /// <summary>
    /// Every sprite has exactly this many brightness levels; level 0 is drawn at brightness 0 and
    /// level 15 at brightness 1.
    /// </summary>
    public const int Levels = 16;
    private readonly Bitmap?[] _cache = new Bitmap?[Levels];
    private readonly Action<Graphics, float, float> _draw;

    public int Size { get; }       // breedte én hoogte van elke sprite (vierkant, even)
    public int Half => Size / 2;

    /// <param name="size">Afmeting in pixels (oneven naar boven afgerond naar even, 4..400).</param>
    /// <param name="draw">Tekent de sprite: (graphics, helderheid 0..1, middelpunt).</param>
    public SpriteSet(int size, Action<Graphics, float, float> draw)
    {
        // Odd sizes round up to even so that Half is exact: a size of 7 becomes 8 with Half 4, and
        // 401 becomes 402, which is then clamped to 400.
        Size = Math.Clamp(size + (size % 2), 4, 400);
        _draw = draw;
    }

    public Bitmap Get(int level)
    {
        // Out-of-range levels are clamped instead of throwing, so -3 draws level 0 and 99 draws
        // level 15.
        level = Math.Clamp(level, 0, Levels - 1);
        if (_cache[level] is { } b) return b;

        // Premultiplied ARGB is used because the cached bitmap is drawn onto frames again and
        // again.
        var bmp = new Bitmap(Size, Size, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            // The draw callback gets brightness level/15 (level 5 gives 0.333) and the centre
            // Size/2, which is the same value on both axes.
            _draw(g, level / (float)(Levels - 1), Size / 2f);
        }
        // The bitmap stays cached until Dispose, and callers receive the cached instance, so they
        // must not dispose it themselves.
        _cache[level] = bmp;
        return bmp;
    }

    public void Dispose()
    {
        for (var i = 0; i < Levels; i++) { _cache[i]?.Dispose(); _cache[i] = null; }
    }
}
