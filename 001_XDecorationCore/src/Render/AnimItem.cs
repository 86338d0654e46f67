namespace XDecoration.Core.Render;

/// <summary>Hoe de helderheid van een geanimeerd onderdeel verloopt (zie <see cref="Scene.Brightness01"/>).</summary>
public enum AnimMode { Twinkle, Gentle, Blink, Chase, Sparkle, Steady }

/// <summary>Een geanimeerd onderdeel: een sprite op een vaste plek met een eigen fase en frequentie.</summary>
public struct AnimItem
{
    public Vec Center;
    /// <summary>Index in <see cref="Scene.Sprites"/>.</summary>
    public int Sprite;
    public float Phase;
    public float Freq;
    public AnimMode Mode;
}
