using System.ComponentModel;

namespace XDecoration.Core.Package;

/// <summary>Biedt de namen van de afbeeldingen in het geopende pakketje aan als keuzelijst.</summary>
public sealed class ImageNameConverter : StringConverter
{
    /// <summary>De afbeeldingsnamen van het pakketje dat nu bewerkt wordt.</summary>
    public static Func<IEnumerable<string>>? Provider { get; set; }

    public override bool GetStandardValuesSupported(ITypeDescriptorContext? context) => true;

    public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext? context) =>
        new(new[] { "" }.Concat(Provider?.Invoke() ?? []).ToArray());
}
