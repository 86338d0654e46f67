using System.Diagnostics;
using System.Reflection;

namespace XDecoration.Core;

/// <summary>De gegevens die de build in het programma zet, en de webpagina's van X-Decoration.</summary>
public static class AppLinks
{
    private const string Website = "https://x-decoration.example";
    private const string Documentation = Website + "/documentatie";

    /// <summary>Metagegevens van het draaiende programma (AssemblyMetadata uit de buildbestanden), of null.</summary>
    public static string? Meta(string key) =>
        (Assembly.GetEntryAssembly() ?? typeof(AppLinks).Assembly)
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value is { Length: > 0 } value ? value : null;

    private static string Stage => Meta("VersionStage") ?? "";

    /// <summary>Een bèta- of alphaversie zoekt standaard ook naar bètaversies.</summary>
    public static bool DefaultUpdateBeta => DefaultUpdateAlpha || Stage.IndexOf("beta", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>Een alphaversie zoekt standaard ook naar alphaversies.</summary>
    public static bool DefaultUpdateAlpha => Stage.IndexOf("alpha", StringComparison.OrdinalIgnoreCase) >= 0;

    public static void OpenWebsite() => Open(Website);

    /// <summary>Opent de documentatie, bij <paramref name="anchor"/> als die er is.</summary>
    public static void OpenDocumentation(string? anchor = null) =>
        Open(string.IsNullOrEmpty(anchor) ? Documentation : Documentation + "#" + anchor);

    private static void Open(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { CoreLog.Error("Link openen mislukt: " + url, ex); }
    }
}
