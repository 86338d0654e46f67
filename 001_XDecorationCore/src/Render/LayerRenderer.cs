namespace XDecoration.Core.Render;

/// <summary>Basis voor het tekenen van één laag binnen een scène.</summary>
internal abstract class LayerRenderer
{
    /// <summary>
    /// This is the scene that owns the renderer, and it supplies the paths, seed and depth.
    /// </summary>
    protected readonly Scene S;
    /// <summary>Schaal van de scène.</summary>
    protected readonly float K;

    protected LayerRenderer(Scene s)
    {
        S = s;
        // The scale is copied once at construction, so every length a layer computes is fixed for
        // this scene size.
        K = s.Scale;
    }

    public abstract void DrawStatic(Graphics g, RectangleF clip);
}
