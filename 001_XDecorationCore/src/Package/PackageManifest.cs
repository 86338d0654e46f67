using System.ComponentModel;

namespace XDecoration.Core.Package;

/// <summary>De inhoud van manifest.json; het .xdeco-formaat is deze klasse als JSON (<see cref="PackageJson.Options"/>).</summary>
public sealed class PackageManifest
{
    public int Format { get; set; } = 1;
    public string Id { get; set; } = "";
    public LocalizedText Name { get; set; } = new();
    public LocalizedText Description { get; set; } = new();
    public string Author { get; set; } = "";
    public string Version { get; set; } = "1.0";
    /// <summary>Eigen doorzichtigheid in procenten (0–90).</summary>
    public int Transparency { get; set; }
    public PathSpec Path { get; set; } = new();
    public List<Layer> Layers { get; set; } = [];
}

/// <summary>Hoe de versiering langs de randen hangt.</summary>
[TypeConverter(typeof(LocExpandableConverter))]
public sealed class PathSpec
{
    [Category("Ophangen"), DisplayName("Randen"),
     Description("Op welke randen de versiering hangt. Combinaties typ je zo: Boven, Links.")]
    public Edges Edges { get; set; } = Edges.Alle;

    [Category("Ophangen"), DisplayName("Inspringen"), Description("Afstand van de schermrand tot de ophangpunten (px).")]
    public float Inset { get; set; } = 2f;

    [Category("Ophangen"), DisplayName("Doorhangen"), Description("Hoe diep elke boog doorhangt (px).")]
    public float Sag { get; set; } = 14f;

    [Category("Ophangen"), DisplayName("Boogbreedte"), Description("Afstand tussen twee ophangpunten (px).")]
    public float Span { get; set; } = 160f;

    [Category("Ophangen"), DisplayName("Toeval"), Description("Een ander getal geeft een andere willekeurige verdeling.")]
    public int Seed { get; set; } = 1;

    public override string ToString() => Edges.ToString();
}

/// <summary>Een tekst in het Nederlands en het Engels.</summary>
[TypeConverter(typeof(LocExpandableConverter))]
public sealed class LocalizedText
{
    [DisplayName("Nederlands")]
    public string Nl { get; set; } = "";

    [DisplayName("Engels")]
    public string En { get; set; } = "";

    /// <summary>De tekst in de gekozen taal, anders die in de andere taal.</summary>
    public override string ToString()
    {
        string own = Loc.T(Nl, En);
        return string.IsNullOrEmpty(own) ? Loc.T(En, Nl) : own;
    }
}

/// <summary>Klapt een waarde uit met de naam en beschrijving van elke rij in de gekozen taal.</summary>
public sealed class LocExpandableConverter : ExpandableObjectConverter
{
    public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext? context, object value, Attribute[]? attributes) =>
        new([.. base.GetProperties(context, value, attributes).Cast<PropertyDescriptor>().Select(p => TypeDescriptor.CreateProperty(
            p.ComponentType, p, new DisplayNameAttribute(Loc.Lookup(p.DisplayName)!), new DescriptionAttribute(Loc.Lookup(p.Description)!)))]);
}

[Flags]
public enum Edges { Geen = 0, Boven = 1, Links = 2, Rechts = 4, Alle = Boven | Links | Rechts }

public enum TinselStyle { Pluizig, Haartjes }

public enum ObjectShape { Kerstbal, Strik, Ster, Dennenappel, Afbeelding }

public enum Placement { Ophangpunten, Boogmidden, VasteAfstand }
