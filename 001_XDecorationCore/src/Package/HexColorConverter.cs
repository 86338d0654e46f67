/*
 * Converts colours to and from hex strings in package JSON, writing the six-digit form whenever
 * alpha is 255.
 */
using System.Drawing;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace XDecoration.Core.Package;

/// <summary>Kleur als #RRGGBB of #AARRGGBB (AA standaard FF, opaak) in .xdeco-bestanden.</summary>
public sealed class HexColorConverter : JsonConverter<Color>
{
    public override Color Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Surrounding spaces and leading '#' are removed. A null string becomes empty and fails
        // the length check.
        string s = (reader.GetString() ?? "").Trim().TrimStart('#');
        if (s.Length == 6)
            s = "FF" + s;
        if (s.Length != 8 || !uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
            throw new JsonException(Loc.F("Ongeldige kleur: {0}", "Invalid colour: {0}", s));
        // For example, #1A2B3C becomes FF1A2B3C, giving alpha 255. The cast to int keeps the bits,
        // which FromArgb reads as AARRGGBB.
        return Color.FromArgb((int)v);
    }

    public override void Write(Utf8JsonWriter writer, Color value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.A == 255
            ? $"#{value.R:X2}{value.G:X2}{value.B:X2}"
            : $"#{value.A:X2}{value.R:X2}{value.G:X2}{value.B:X2}");
}
