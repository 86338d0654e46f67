using XDecoration.Core;
using XDecoration.Core.Ui;

namespace XDecorationStudio;

/// Gedeelde applicatie-informatie (naam, versie, ontwikkelaar, logo's) voor de dialoogvensters.
internal static class AppInfo
{
    /// <summary>
    /// Every resource, icon and version value below is read from this assembly, so resource names
    /// must carry this assembly's root namespace.
    /// </summary>
    private static readonly System.Reflection.Assembly Asm = typeof(AppInfo).Assembly;

    /// Productnaam.
    public const string ProductName = "X-Decoration Studio";

    /// De korte slogan onder de titel.
    public static string Slogan => Loc.T("Ontwerp je eigen kerstversiering", "Design your own Christmas decorations");

    /// Korte omschrijving van het product.
    public static string ShortDescription => Loc.T(
        "Ontwerp en deel versieringen voor X-Decoration.",
        "Design and share decorations for X-Decoration.");

    private static string? Meta(string key) => AppLinks.Meta(key);

    // --- Afgeleid van de assembly ---------------------------------------

    /// De volledige versie, bijv. "0.4.35".
    public static string Version
    {
        get
        {
            // Without a version attribute this falls back to 0.1.0 instead of failing.
            var v = Asm.GetName().Version ?? new Version(0, 1, 0);
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// De stadiumtag uit de metadata, of leeg.
    public static string Stage => Meta("VersionStage") ?? "";

    /// Versie zoals getoond: met de stadiumtag erachter als die er is.
    public static string DisplayVersion => string.IsNullOrWhiteSpace(Stage) ? Version : Version + " " + Stage;

    /// Ontwikkelaar; met protocol (https://...).
    public static string DeveloperUrl => Meta("DeveloperUrl") ?? "https://www.developer.example";

    /// Het adres van Claude.
    public static string ClaudeUrl => Meta("ClaudeUrl") ?? "https://claude.ai";

    /// Wanneer dit programma gebouwd is ("6 juni 2026, 14:32").
    public static string BuildMoment
    {
        get
        {
            var stamp = Meta("BuildMoment");
            // The stamp is parsed with the invariant culture but shown in the UI culture. A
            // missing or unparsable stamp shows "unknown" rather than throwing.
            return stamp != null && DateTime.TryParse(stamp, System.Globalization.CultureInfo.InvariantCulture,
                                                     System.Globalization.DateTimeStyles.None, out var t)
                ? t.ToString("d MMMM yyyy, HH:mm", Loc.Culture)
                : Loc.T("onbekend", "unknown");
        }
    }

    /// Een ingebedde bron uit de EXE.
    public static Stream? Resource(string name)
        => Asm.GetManifestResourceStream("XDecorationStudio." + name);

    /// Het pictogram uit app.ico in de gevraagde grootte.
    /// `Icon(stream, w, h)` haalt de afbeelding die het best bij die grootte past.
    public static Icon AppIcon(int size)
    {
        // Each call opens a fresh stream, and the using disposes it once the icon has been built
        // from it.
        using var s = Resource("app.ico")!;
        return new Icon(s, size, size);
    }

    /// Het volledige pictogram uit app.ico, met al zijn afbeeldingen, zodat Windows per plek
    /// (taakbalk, venster, snelkoppeling) het passende formaat kiest.
    public static Icon AppIconFull()
    {
        using var s = Resource("app.ico")!;
        return new Icon(s);
    }

    /// Naam, versie en andere gegevens voor elk dialoogvenster.
    public static AppIdentity Identity => new()
    {
        ProductName    = ProductName,
        Slogan         = Slogan,
        Description    = ShortDescription,
        DisplayVersion = DisplayVersion,
        BuildMoment    = BuildMoment,
        DeveloperUrl   = DeveloperUrl,
        ClaudeUrl      = ClaudeUrl,
        Logo           = size => Resource($"logo_{size}.png")!,
        Icon           = AppIconFull,
        LogoBase       = size => Resource($"logo_bal_{size}.png")!,
        LogoOverlay    = size => Resource($"logo_potlood_{size}.png")!,
        Shape          = new LogoShape(0.4512f, 0.5859f, 0.3516f, 0.5635f)
    };
}
