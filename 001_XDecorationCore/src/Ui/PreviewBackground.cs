namespace XDecoration.Core.Ui;

/// <summary>De achtergronden van het voorbeeld; de eerste is de standaard.</summary>
public enum PreviewBackground { Desktop, Dark, Light }

/// <summary>De tekst van een enumwaarde in de gekozen taal.</summary>
public static class LocEnumConverter
{
    private static readonly Dictionary<string, (string Nl, string En)> Names = new()
    {
        [nameof(PreviewBackground.Desktop)] = ("Bureaublad", "Desktop"),
        [nameof(PreviewBackground.Dark)] = ("Donker", "Dark"),
        [nameof(PreviewBackground.Light)] = ("Licht", "Light"),
    };

    /// <summary>De naam van een enumwaarde als tekst in de gekozen taal; onbekende namen blijven zoals ze zijn.</summary>
    public static string Display(this string name) =>
        Names.TryGetValue(name, out var t) ? Loc.T(t.Nl, t.En) : name;
}
