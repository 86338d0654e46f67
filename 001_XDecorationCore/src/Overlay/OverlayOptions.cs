using XDecoration.Core.Package;

namespace XDecoration.Core.Overlay;

/// <summary>Wat de versiering op de schermen laat zien. Zonder waarde: het gewone uiterlijk.</summary>
public sealed class OverlayOptions
{
    public bool Enabled { get; init; } = true;
    /// <summary>De versiering van een scherm, of null voor geen versiering op dat scherm.</summary>
    public Func<Screen, DecorationPackage?> PackageFor { get; init; } = _ => null;
    /// <summary>Dikte in procenten: schaalt de versiering.</summary>
    public int Thickness { get; init; } = 100;
    /// <summary>Helderheid van de lampjes in procenten.</summary>
    public int Brightness { get; init; } = 85;
    /// <summary>Knippersnelheid als factor (1 = normaal).</summary>
    public float Speed { get; init; } = 1f;
    public bool HideOnFullScreen { get; init; }
    public FadeOptions Fade { get; init; } = new(0, false, 0, HoverMode.EdgeOnly, 0);
}

/// <summary>Waar de muis de versiering doorzichtiger maakt; de volgorde is die van de keuzelijst.</summary>
public enum HoverMode { EdgeOnly, WholeDecoration, Circle }

/// <summary>Doorzichtigheid in procenten, en de extra doorzichtigheid als de muis erboven staat.</summary>
public sealed record FadeOptions(int Transparency, bool HoverFade, int HoverTransparency, HoverMode HoverMode, int HoverRadius)
{
    /// <summary>
    /// De dekking (0..1): de algemene doorzichtigheid en die van de versiering zelf vermenigvuldigen
    /// elkaar, en boven de muis komt de eigen doorzichtigheid daar nog bij.
    /// </summary>
    public float Opacity(int packageTransparency, bool hovered)
    {
        float opacity = (1 - Math.Clamp(Transparency, 0, 90) / 100f) * (1 - Math.Clamp(packageTransparency, 0, 90) / 100f);
        return hovered && HoverFade ? opacity * (1 - Math.Clamp(HoverTransparency, 0, 95) / 100f) : opacity;
    }
}
