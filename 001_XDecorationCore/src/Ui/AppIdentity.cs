namespace XDecoration.Core.Ui;

/// <summary>Naam, versie, adressen en logo's van een programma, voor het Over-dialoogje.</summary>
public sealed class AppIdentity
{
    public string ProductName { get; init; } = "";
    public string Slogan { get; init; } = "";
    public string Description { get; init; } = "";
    public string DisplayVersion { get; init; } = "";
    public string BuildMoment { get; init; } = "";
    public string DeveloperUrl { get; init; } = "";
    public string ClaudeUrl { get; init; } = "";
    /// <summary>Het logo als PNG in de gevraagde grootte (px).</summary>
    public Func<int, Stream?> Logo { get; init; } = _ => null;
    public Func<Icon> Icon { get; init; } = () => SystemIcons.Application;
    /// <summary>Het stilstaande deel van het logo voor de logozet; mag ontbreken.</summary>
    public Func<int, Stream>? LogoBase { get; init; }
    /// <summary>Het bewegende deel van het logo voor de logozet; mag ontbreken.</summary>
    public Func<int, Stream>? LogoOverlay { get; init; }
    /// <summary>Zonder vorm speelt er geen logozet.</summary>
    public LogoShape? Shape { get; init; }

    /// <summary>Het adres zonder https:// (of http://) en zonder slash aan het eind.</summary>
    public static string StripScheme(string url)
    {
        foreach (var scheme in new[] { "https://", "http://" })
            if (url.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
                return url.Substring(scheme.Length).TrimEnd('/');
        return url.TrimEnd('/');
    }
}

/// <summary>
/// Waar de delen van het logo zitten, als fracties van de logomaat: het midden van het
/// basisdeel (dat ronddraait), hoe hoog het opspringt, en de hoogte van het draaipunt van het
/// bovenste deel (dat heen en weer zwaait).
/// </summary>
public readonly record struct LogoShape(float CenterX, float CenterY, float Hop, float PivotY);
