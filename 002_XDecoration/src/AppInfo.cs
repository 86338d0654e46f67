using XDecoration.Core;
using XDecoration.Core.Ui;

namespace XDecoration;

/// Gedeelde applicatie-informatie (naam, versie, ontwikkelaar, logo's) voor de dialoogvensters.
internal static class AppInfo
{
    private static readonly System.Reflection.Assembly Asm = typeof(AppInfo).Assembly;

    public const string ProductName = "X-Decoration";

    public static string Slogan => Loc.T("Kerstversiering langs de randen van je scherm", "Christmas decorations along the edges of your screen");

    public static string ShortDescription => Loc.T(
        "Slingers, lampjes en ijspegels langs je beeldschermen.",
        "Garlands, lights and icicles along your screens.");

    /// De versie zoals getoond, met de stadiumtag uit de metadata erachter als die er is.
    public static string DisplayVersion
    {
        get
        {
            var v = Asm.GetName().Version ?? new Version(0, 1, 0);
            string stage = AppLinks.Meta("VersionStage") ?? "";
            return $"{v.Major}.{v.Minor}.{v.Build}" + (stage.Length > 0 ? " " + stage : "");
        }
    }

    /// Wanneer dit programma gebouwd is ("6 juni 2026, 14:32").
    private static string BuildMoment =>
        DateTime.TryParse(AppLinks.Meta("BuildMoment"), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var t)
            ? t.ToString("d MMMM yyyy, HH:mm", Loc.Culture)
            : Loc.T("onbekend", "unknown");

    /// Een ingebedde bron uit de EXE.
    private static Stream? Resource(string name) => Asm.GetManifestResourceStream("XDecoration." + name);

    /// Het pictogram uit app.ico in de gevraagde grootte.
    public static Icon AppIcon(int size)
    {
        using var s = Resource("app.ico")!;
        return new Icon(s, size, size);
    }

    /// Het volledige pictogram uit app.ico, met al zijn afbeeldingen.
    public static Icon AppIconFull()
    {
        using var s = Resource("app.ico")!;
        return new Icon(s);
    }

    /// Naam, versie en andere gegevens voor het Over-dialoogje.
    public static AppIdentity Identity => new()
    {
        ProductName    = ProductName,
        Slogan         = Slogan,
        Description    = ShortDescription,
        DisplayVersion = DisplayVersion,
        BuildMoment    = BuildMoment,
        DeveloperUrl   = AppLinks.Meta("DeveloperUrl") ?? "https://www.developer.example",
        ClaudeUrl      = AppLinks.Meta("ClaudeUrl") ?? "https://claude.ai",
        Logo           = size => Resource($"logo_{size}.png"),
        Icon           = AppIconFull,
    };
}
