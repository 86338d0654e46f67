/*
 * Holds the studio's user preferences and stores them as indented JSON, with enums written as
 * names, in studio.json inside the log folder. Load and Save log any failure and carry on, so a
 * missing, unreadable or malformed file yields defaults and a failed write does not stop the
 * program.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

using XDecoration.Core;
using XDecoration.Core.Package;
using XDecoration.Core.Ui;

namespace XDecorationStudio;

/// <summary>Instellingen van de studio.</summary>
public sealed class StudioSettings
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public string Author { get; set; } = Environment.UserName;
    public PreviewBackground Background { get; set; } = PreviewBackground.Desktop;
    public int ZoomPercent { get; set; } = 100;
    public bool Animate { get; set; } = true;
    public string LastFolder { get; set; } = "";

    public bool CheckUpdates { get; set; } = true;
    public bool UpdateBeta { get; set; } = AppLinks.DefaultUpdateBeta;
    public bool UpdateAlpha { get; set; } = AppLinks.DefaultUpdateAlpha;

    public string LastScreen { get; set; } = "";
    public LanguageChoice Language { get; set; } = LanguageChoice.Automatic;

    public int LeftColumnWidth { get; set; }
    public int RightColumnWidth { get; set; }

    private static string FilePath => Path.Combine(CoreLog.Folder, "studio.json");

    public static StudioSettings Load()
    {
        try
        {
            // Properties absent from the file keep their initializer defaults, and a literal null
            // document falls back to a fresh instance.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<StudioSettings>(File.ReadAllText(FilePath), Options) ?? new();
        }
        catch (Exception ex)
        {
            CoreLog.Error("Studio-instellingen lezen mislukt", ex);
        }
        return new();
    }

    public void Save()
    {
        try
        {
            // Creating the folder first lets the save succeed when the log folder does not exist
            // yet.
            Directory.CreateDirectory(CoreLog.Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Options));
        }
        catch (Exception ex)
        {
            CoreLog.Error("Studio-instellingen opslaan mislukt", ex);
        }
    }
}
