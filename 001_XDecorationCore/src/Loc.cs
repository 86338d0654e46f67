using System.ComponentModel;
using System.Globalization;

namespace XDecoration.Core;

/// <summary>Taalkeuze; de volgorde is die van de keuzelijsten in de instellingen.</summary>
public enum LanguageChoice { Automatic, Dutch, English }

/// <summary>Teksten in het Nederlands en het Engels, met wisselen zonder herstart.</summary>
public static class Loc
{
    /// <summary>
    /// Before Init runs, texts follow the Windows display language, the same as Automatic.
    /// </summary>
    private static bool _dutch = IsDutch(LanguageChoice.Automatic);

    /// <summary>De taal is gewisseld.</summary>
    public static event Action? Changed;

    /// <summary>Cultuur voor datums in de gekozen taal.</summary>
    public static CultureInfo Culture => CultureInfo.GetCultureInfo(_dutch ? "nl-NL" : "en-GB");

    /// <summary>
    /// Automatic gives Dutch only for a Dutch UI culture. Every other language, including ones with
    /// no texts here, falls back to English.
    /// </summary>
    private static bool IsDutch(LanguageChoice choice) => choice switch
    {
        LanguageChoice.Dutch => true,
        LanguageChoice.English => false,
        _ => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "nl",
    };

    /// <summary>Zet de taal bij het starten, zonder <see cref="Changed"/>.</summary>
    public static void Init(LanguageChoice choice) => _dutch = IsDutch(choice);

    /// <summary>Wisselt de taal en meldt het.</summary>
    public static void SetChoice(LanguageChoice choice)
    {
        // The language is set before Changed fires, so handlers already read the new texts.
        // Changed fires even when the language stays the same.
        Init(choice);
        Changed?.Invoke();
    }

    /// <summary>
    /// Both texts come from the caller, so T needs no table. Only Lookup uses English.
    /// </summary>
    public static string T(string nl, string en) => _dutch ? nl : en;

    /// <summary>
    /// Formatting uses the chosen culture, so 0.5 becomes "0,5" in Dutch and "0.5" in English. A
    /// literal brace in either text must be doubled.
    /// </summary>
    public static string F(string nl, string en, params object?[] args) => string.Format(Culture, T(nl, en), args);

    /// <summary>Voert <paramref name="action"/> uit bij elke taalwissel, zolang <paramref name="control"/> bestaat.</summary>
    public static void OnChanged(Control control, Action action) => Follow(control, action);

    /// <summary>Zet de tekst nu en na elke taalwissel.</summary>
    public static void Bind(Control control, string nl, string en, params object?[] args)
    {
        // The text is set now, because Follow only reacts to later switches.
        control.Text = Text(nl, en, args);
        // The args are captured here and reused on every switch. A value that changes later is not
        // picked up.
        Follow(control, () => control.Text = Text(nl, en, args));
    }

    /// <inheritdoc cref="Bind(Control, string, string, object[])"/>
    public static void Bind(ToolStripItem item, string nl, string en, params object?[] args)
    {
        item.Text = Text(nl, en, args);
        Follow(item, () => item.Text = Text(nl, en, args));
    }

    /// <summary>
    /// Without args the text is not formatted, so braces in it need no escaping.
    /// </summary>
    private static string Text(string nl, string en, object?[] args) => args.Length == 0 ? T(nl, en) : F(nl, en, args);

    /// <summary>
    /// The static event keeps the action, and through it the owner, alive until the owner is
    /// disposed. An owner that is never disposed stays subscribed.
    /// </summary>
    private static void Follow(Component owner, Action action)
    {
        Changed += action;
        // This removes the same delegate instance, so other bindings on the same owner stay
        // subscribed.
        owner.Disposed += (_, _) => Changed -= action;
    }

    /// <summary>
    /// De Nederlandse teksten van de eigenschappenlijst (categorie, naam, omschrijving) in de
    /// gekozen taal; andere teksten komen ongewijzigd terug.
    /// </summary>
    public static string? Lookup(string? text) =>
        _dutch || text is null || !English.TryGetValue(text, out var en) ? text : en;

    /// <summary>
    /// Keys must match the Dutch attribute texts exactly. A text that is missing stays Dutch in
    /// English mode. The indexer initializer lets a duplicate key overwrite the earlier entry
    /// without an error. Enum names such as Boven and Links are not translated, so the English
    /// descriptions quote them in Dutch.
    /// </summary>
    private static readonly Dictionary<string, string> English = new()
    {
        // Layer.cs
        ["Algemeen"] = "General",
        ["Zichtbaar"] = "Visible",
        ["Randen"] = "Edges",
        ["Op welke randen deze laag getekend wordt. Combinaties typ je zo: Boven, Links."] = "Which edges this layer is drawn on. Type combinations like this: Boven, Links.",
        ["Kleuren"] = "Colours",
        ["Kleur 1"] = "Colour 1", ["Kleur 2"] = "Colour 2", ["Kleur 3"] = "Colour 3",
        ["Kleur 4"] = "Colour 4", ["Kleur 5"] = "Colour 5", ["Kleur 6"] = "Colour 6",
        ["Koord"] = "Cord",
        ["Kleur"] = "Colour",
        ["Glanskleur"] = "Highlight colour",
        ["Dikte"] = "Thickness",
        ["px"] = "px",
        ["Slinger"] = "Garland",
        ["Kernkleur"] = "Core colour",
        ["Kleur van de kern waar de haartjes aan vastzitten."] = "Colour of the core the strands are attached to.",
        ["Soort"] = "Style",
        ["Pluizig = korte, kriskras sliertjes. Haartjes = lange, losse glanzende haartjes die naar buiten staan."] = "Pluizig = short criss-cross strands. Haartjes = long, loose shiny strands standing outward.",
        ["Straal kern"] = "Core radius",
        ["Halve dikte van de kern (px)."] = "Half the thickness of the core (px).",
        ["Haartjes"] = "Strands",
        ["Lengte min"] = "Length min",
        ["Lengte max"] = "Length max",
        ["Dichtheid"] = "Density",
        ["Aantal haartjes per pixel slinger (0,5–8)."] = "Number of strands per pixel of garland (0.5–8).",
        ["Folieglans"] = "Foil shine",
        ["Elk haartje krijgt een lichte en een donkere kant."] = "Each strand gets a light and a dark side.",
        ["Tak"] = "Branch",
        ["Takkleur"] = "Branch colour",
        ["Takdikte"] = "Branch thickness",
        ["Naalden"] = "Needles",
        ["Naaldlengte"] = "Needle length",
        ["Aantal naalden per pixel tak (0,5–8)."] = "Number of needles per pixel of branch (0.5–8).",
        ["Naalddikte"] = "Needle thickness",
        ["Lichte puntjes"] = "Light tips",
        ["Nieuwe, lichtgroene puntjes aan de naalden."] = "New, light green tips on the needles.",
        ["Hangers"] = "Ornaments",
        ["Vorm"] = "Shape",
        ["Plaatsing"] = "Placement",
        ["Op de ophangpunten, in het laagste punt van elke boog, of met een vaste afstand."] = "On the hanging points, in the lowest point of each swag, or at a fixed distance.",
        ["Afstand"] = "Spacing",
        ["Alleen bij Vaste afstand (px)."] = "Only with fixed distance (px).",
        ["Grootte"] = "Size",
        ["Draadlengte"] = "String length",
        ["Lengte van het ophangdraadje (px). 0 = direct aan de slinger."] = "Length of the hanging string (px). 0 = directly on the garland.",
        ["Draadkleur"] = "String colour",
        ["Glans"] = "Shine",
        ["Afbeelding"] = "Image",
        ["Alleen bij vorm Afbeelding: een PNG uit dit pakketje."] = "Only with shape Afbeelding: a PNG from this package.",
        // EffectLayers.cs
        ["Lampjes"] = "Lights",
        ["Afstand tussen twee lampjes (px)."] = "The distance between two lights (px).",
        ["Fitting"] = "Socket",
        ["Een fitting tussen de slinger en het lampje."] = "A socket between the garland and the light.",
        ["Kleur fitting"] = "Socket colour",
        ["Verschuiving"] = "Offset",
        ["Afstand van de slinger naar binnen (px)."] = "Distance from the garland inward (px).",
        ["Spreiding"] = "Jitter",
        ["Willekeurige verschuiving van elk lampje (px)."] = "Random shift of each light (px).",
        ["Animatie"] = "Animation",
        ["Snelheid"] = "Speed",
        ["1 = normaal, 2 = twee keer zo snel."] = "1 = normal, 2 = twice as fast.",
        ["Kleurvolgorde"] = "Colour order",
        ["Gloed"] = "Glow",
        ["Gloed rond het lampje (0 = geen, max. 3)."] = "Glow around the light (0 = none, max. 3).",
        ["Glinstering"] = "Sparkle",
        ["Verspreiding"] = "Spread",
        ["Hoe ver de glinsteringen van de slinger af liggen (px)."] = "How far the sparkles lie from the garland (px).",
        ["Aantal glinsteringen per 100 px rand."] = "Number of sparkles per 100 px of edge.",
        ["IJspegels"] = "Icicles",
        ["Afstand tussen de pegels (px)."] = "Distance between the icicles (px).",
        ["Breedte"] = "Width",
        ["Zijkanten"] = "Sides",
        ["Wat er langs de zijranden hangt."] = "What hangs along the side edges.",
        ["Kristalgrootte"] = "Crystal size",
        ["Kristalafstand"] = "Crystal spacing",
        ["IJskleur"] = "Ice colour",
        ["IJsband"] = "Frost band",
        ["Een band van rijp langs de rand."] = "A band of frost along the edge.",
        ["Sneeuw"] = "Snow",
        ["Golving"] = "Waviness",
        ["Hoogte van de golven (px)."] = "Height of the waves (px).",
        ["Golfbreedte"] = "Wave width",
        ["Schaduw"] = "Shade",
        ["Sneeuwkleur"] = "Snow colour",
        ["Afbeeldingsstrook"] = "Image strip",
        ["Een PNG uit dit pakketje, herhaald langs de rand."] = "A PNG from this package, repeated along the edge.",
        ["Hoogte"] = "Height",
        // PackageManifest.cs
        ["Nederlands"] = "Dutch",
        ["Engels"] = "English",
        ["Inspringen"] = "Inset",
        ["Afstand van de schermrand tot de ophangpunten (px)."] = "Distance from the screen edge to the hanging points (px).",
        ["Doorhangen"] = "Sag",
        ["Hoe diep elke boog doorhangt (px)."] = "How deep each swag sags (px).",
        ["Boogbreedte"] = "Span",
        ["Afstand tussen twee ophangpunten (px)."] = "Distance between two hanging points (px).",
        ["Toeval"] = "Seed",
        ["Een ander getal geeft een andere willekeurige verdeling."] = "Another number gives another random layout.",
        ["Op welke randen de versiering hangt. Combinaties typ je zo: Boven, Links."] = "Which edges the decoration hangs on. Type combinations like this: Boven, Links.",
        // PackagePropertyGrid.cs
        ["1. Versiering"] = "1. Decoration",
        ["Naam"] = "Name",
        ["Naam in het menu van X-Decoration (Nederlands en Engels)."] = "Name in the X-Decoration menu (Dutch and English).",
        ["Beschrijving"] = "Description",
        ["Auteur"] = "Author",
        ["Versie"] = "Version",
        ["Versie van deze versiering, bijv. 1.0."] = "Version of this decoration, e.g. 1.0.",
        ["Unieke naam van het bestand (kleine letters, cijfers en streepjes). Zelfde id = de versiering vervangt een eerdere met die id."] = "Unique file name (lower case letters, digits and dashes). Same id = the decoration replaces an earlier one with that id.",
        ["Doorzichtigheid"] = "Transparency",
        ["Doorzichtigheid van deze versiering in procenten (0 = niet doorzichtig, max. 90). Wordt gecombineerd met de doorzichtigheid in de instellingen van X-Decoration."] = "Transparency of this decoration in percent (0 = not transparent, max. 90). Combined with the transparency in the X-Decoration settings.",
        ["2. Ophangen"] = "2. Hanging",
        ["Ophangen"] = "Hanging",
        ["Hoe de versiering langs de rand hangt."] = "How the decoration hangs along the edge.",
    };
}
