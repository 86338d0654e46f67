using System.Text.Json;
using System.Text.Json.Serialization;

namespace XDecoration.Core.Package;

/// <summary>
/// JSON-opties voor pakketbestanden, met enums als tekst en kleuren als hex.
/// </summary>
public static class PackageJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        AllowOutOfOrderMetadataProperties = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter(), new HexColorConverter() }
    };
}
