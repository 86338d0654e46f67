using System.Text.Json;
using System.Text.Json.Serialization;
using XDecoration.Core;
using XDecoration.Core.Overlay;

namespace XDecoration;

/// <summary>De instellingen van X-Decoration; de bereiken zijn die van de schuivers in <see cref="SettingsForm"/>.</summary>
internal sealed class AppSettings
{
    public bool Enabled { get; set; } = true;
    public string DefaultStyle { get; set; } = "rode-slinger-lampjes";
    /// <summary>Versiering per scherm (DeviceName → id, of "geen").</summary>
    public Dictionary<string, string> ScreenStyles { get; set; } = new();
    public int Thickness { get; set; } = 100;
    public int BlinkSpeed { get; set; } = 100;
    public int Brightness { get; set; } = 85;
    public int Transparency { get; set; }
    public bool HoverFade { get; set; } = true;
    public int HoverTransparency { get; set; } = 60;
    public HoverMode HoverMode { get; set; } = HoverMode.EdgeOnly;
    public int HoverRadius { get; set; } = 120;
    public bool HideOnFullScreen { get; set; } = true;
    public bool CheckUpdates { get; set; } = true;
    public bool UpdateBeta { get; set; } = AppLinks.DefaultUpdateBeta;
    public bool UpdateAlpha { get; set; } = AppLinks.DefaultUpdateAlpha;
    public LanguageChoice Language { get; set; }

    public AppSettings Clone()
    {
        var copy = (AppSettings)MemberwiseClone();
        copy.ScreenStyles = new(ScreenStyles);
        return copy;
    }

    /// <summary>De versiering van dit scherm, anders de standaardversiering.</summary>
    public string StyleFor(string device) => ScreenStyles.TryGetValue(device, out var id) ? id : DefaultStyle;

    /// <summary>Brengt elke waarde binnen het bereik van zijn schuiver.</summary>
    public void Normalize()
    {
        Thickness = Math.Clamp(Thickness, 50, 200);
        BlinkSpeed = Math.Clamp(BlinkSpeed, 25, 300);
        Brightness = Math.Clamp(Brightness, 10, 100);
        Transparency = Math.Clamp(Transparency, 0, 90);
        HoverTransparency = Math.Clamp(HoverTransparency, 10, 95);
        HoverRadius = Math.Clamp(HoverRadius, 30, 300);
        ScreenStyles ??= new();
        if (string.IsNullOrWhiteSpace(DefaultStyle)) DefaultStyle = "rode-slinger-lampjes";
    }
}

/// <summary>Bewaart de instellingen als JSON in <see cref="CoreLog.Folder"/>.</summary>
internal static class SettingsStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private static string FilePath => Path.Combine(CoreLog.Folder, "instellingen.json");

    /// <summary>De bewaarde instellingen, of de standaard als er geen zijn of ze niet te lezen zijn.</summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath) && JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Options) is { } s)
            {
                s.Normalize();
                return s;
            }
        }
        catch (Exception ex)
        {
            CoreLog.Error("Instellingen lezen mislukt", ex);
        }
        return new();
    }

    public static void Save(AppSettings settings)
    {
        try
        {
            Directory.CreateDirectory(CoreLog.Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, Options));
        }
        catch (Exception ex)
        {
            CoreLog.Error("Instellingen opslaan mislukt", ex);
        }
    }
}
