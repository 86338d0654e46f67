/*
 * Shows an object's properties in a property grid with translated category, name and description
 * texts, and gives Color properties a free-entry converter plus the advanced color editor.
 * EditorAwareObject forwards each ICustomTypeDescriptor call to the wrapped object, except
 * property lookups, which come back wrapped in WrappedDescriptor. PercentSliderEditor is a
 * drop-down slider for whole percentages from 0 to 90. It applies each slider move at once through
 * LiveEdit.Apply and returns the final value when the drop-down closes. PackageInfo exposes a
 * PackageManifest's fields to the grid, with attributes that set categories and labels and pick
 * the slider editor.
 */
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms.Design;
using XDecoration.Core;
using XDecoration.Core.Package;
using XDecoration.Core.Ui;

namespace XDecorationStudio;

/// <summary>
/// Een type descriptor die elke eigenschap van het ingepakte object vertaald toont en voor
/// kleureigenschappen een eigen editor en converter kiest.
/// </summary>
internal sealed class EditorAwareObject : ICustomTypeDescriptor
{
    /// <summary>
    /// The object whose properties are shown; GetPropertyOwner returns it, so the grid reads and
    /// writes values on this object rather than on the wrapper.
    /// </summary>
    private readonly object _inner;
    public EditorAwareObject(object inner) => _inner = inner;

    /// <summary>
    /// Null passes through as null, so a caller can clear a grid with Wrap(null) without a null
    /// check.
    /// </summary>
    public static object? Wrap(object? o) => o == null ? null : new EditorAwareObject(o);

    /// <summary>
    /// The true argument tells TypeDescriptor to skip custom type description for _inner, so each
    /// call answers from the inner object's own metadata.
    /// </summary>
    AttributeCollection  ICustomTypeDescriptor.GetAttributes()        => TypeDescriptor.GetAttributes(_inner, true);
    string?              ICustomTypeDescriptor.GetClassName()          => TypeDescriptor.GetClassName(_inner, true);
    string?              ICustomTypeDescriptor.GetComponentName()      => TypeDescriptor.GetComponentName(_inner, true);
    TypeConverter        ICustomTypeDescriptor.GetConverter()          => TypeDescriptor.GetConverter(_inner, true);
    EventDescriptor?     ICustomTypeDescriptor.GetDefaultEvent()       => TypeDescriptor.GetDefaultEvent(_inner, true);
    PropertyDescriptor?  ICustomTypeDescriptor.GetDefaultProperty()    => TypeDescriptor.GetDefaultProperty(_inner, true);
    object?              ICustomTypeDescriptor.GetEditor(Type et)      => TypeDescriptor.GetEditor(_inner, et, true);
    EventDescriptorCollection ICustomTypeDescriptor.GetEvents()        => TypeDescriptor.GetEvents(_inner, true);
    EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[]? attributes) => TypeDescriptor.GetEvents(_inner, attributes, true);
    object? ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor? pd) => _inner;

    /// <summary>
    /// Routes through the overload with a null filter, so both entry points share the wrapping.
    /// </summary>
    PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties() => ((ICustomTypeDescriptor)this).GetProperties(null);
    PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[]? attributes)
    {
        // A null filter returns every property; otherwise the grid's attribute filter, for example
        // Browsable, is applied.
        PropertyDescriptorCollection src = attributes == null
            ? TypeDescriptor.GetProperties(_inner, true)
            : TypeDescriptor.GetProperties(_inner, attributes, true);
        var list = new List<PropertyDescriptor>();
        // Every property is wrapped, not only colors; non-color ones keep their converter and
        // editor but still get translated texts.
        foreach (PropertyDescriptor p in src) list.Add(new WrappedDescriptor(p));
        return new PropertyDescriptorCollection(list.ToArray(), true);
    }

    private sealed class WrappedDescriptor : PropertyDescriptor
    {
        private readonly PropertyDescriptor _p;
        /// <summary>
        /// One editor and one converter instance are shared by all wrapped descriptors.
        /// </summary>
        private static readonly AdvancedColorEditor Editor = new();
        private static readonly TypeConverter NoListConverter = new NoListColorConverter();

        // Alleen eigenschappen van het type Color krijgen de eigen editor en converter.
        private bool IsColor => _p.PropertyType == typeof(Color);

        /// <summary>
        /// base(p) copies the original descriptor's name and attributes.
        /// </summary>
        public WrappedDescriptor(PropertyDescriptor p) : base(p) => _p = p;

        // Categorie, naam en omschrijving worden vertaald getoond.
        public override string Category    => Loc.Lookup(_p.Category)!;
        public override string DisplayName => Loc.Lookup(_p.DisplayName)!;
        public override string Description => Loc.Lookup(_p.Description)!;

        // Voor kleuren een converter zonder keuzelijst met standaardkleuren.
        public override TypeConverter   Converter       => IsColor ? NoListConverter : _p.Converter;
        public override Type            ComponentType   => _p.ComponentType;
        public override bool            IsReadOnly      => _p.IsReadOnly;
        public override Type            PropertyType    => _p.PropertyType;
        /// <summary>
        /// Value access and reset are forwarded unchanged, so the component passed in is the inner
        /// object returned by GetPropertyOwner.
        /// </summary>
        public override bool CanResetValue(object component) => _p.CanResetValue(component);
        public override object? GetValue(object? component) => _p.GetValue(component);
        public override void ResetValue(object component) => _p.ResetValue(component);
        public override void SetValue(object? component, object? value) => _p.SetValue(component, value);
        public override bool ShouldSerializeValue(object component) => _p.ShouldSerializeValue(component);

        // Kleuren krijgen de uitgebreide kleureneditor in plaats van de standaardeditor.
        public override object? GetEditor(Type editorBaseType) =>
            IsColor && editorBaseType == typeof(UITypeEditor) ? Editor : _p.GetEditor(editorBaseType);
    }
}

/// <summary>
/// Een <see cref="ColorConverter"/> zonder lijst met standaardwaarden: een kleur is vrij in te
/// voeren (getal of naam). De kleureneditor <see cref="AdvancedColorEditor"/> blijft beschikbaar
/// via GetEditor van <see cref="EditorAwareObject"/>.
/// </summary>
internal sealed class NoListColorConverter : ColorConverter
{
    /// <summary>
    /// Returning false removes the drop-down list of named colors, leaving typed entry and the
    /// editor.
    /// </summary>
    public override bool GetStandardValuesSupported(ITypeDescriptorContext? context) => false;

    /// <summary>
    /// Callers that ask anyway receive an empty collection.
    /// </summary>
    public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext? context)
        => new(Array.Empty<object>());
}

/// <summary>
/// Een uitklapeditor met een <see cref="TrackBar"/> en de waarde in procenten (bijv. "30%"):
/// pijl OP/NEER ±1, PAGE UP/PAGE DOWN ±10.
///
/// <para>Het bereik is 0 t/m 90. Elke wijziging gaat via <see cref="LiveEdit.Apply"/> meteen
/// door naar het bewerkte object.</para>
/// </summary>
internal sealed class PercentSliderEditor : UITypeEditor
{
    /// <summary>
    /// DropDown style makes the grid show an arrow button that opens the panel built in EditValue.
    /// </summary>
    public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext? context)
        => UITypeEditorEditStyle.DropDown;

    // Schaalfactor van het scherm, minimaal 1.
    static float UiScale(ITypeDescriptorContext? context)
    {
        // Only a Control instance gives a real DPI; otherwise 96 is used, so the scale is 1.
        var w = context?.Instance as Control;
        // For example, at 144 DPI the scale is 1.5 and the panel becomes 375 by 60 pixels.
        var scale = ((w is null ? 96 : Dpi.Of(w)) / 96f);
        return scale < 1f ? 1f : scale;
    }

    public override object? EditValue(ITypeDescriptorContext? context, IServiceProvider? provider, object? value)
    {
        // Without the grid's editor service no drop-down can open, so the value comes back
        // unchanged.
        if (provider!.GetService(typeof(IWindowsFormsEditorService)) is not IWindowsFormsEditorService edSvc)
            return value;

        // A non-int value starts the slider at 0; the clamp below turns, for example, 120 into 90.
        int start = value is int i ? i : 0;
        var scale = UiScale(context);
        // Disposing the panel after the drop-down closes also disposes the slider and label added
        // to it.
        using var panel = new Panel { Size = new Size((int)(250 * scale), (int)(40 * scale)),
                                      BackColor = SystemColors.Window };
        var bar = new TrackBar
        {
            Minimum = 0, Maximum = 90, TickFrequency = 10, SmallChange = 1, LargeChange = 10,
            Value = Math.Clamp(start, 0, 90),
            AutoSize = false, Location = new Point((int)(4 * scale), (int)(4 * scale)),
            Size = new Size((int)(196 * scale), (int)(32 * scale)), BackColor = SystemColors.Window
        };
        var lbl = new Label { Text = bar.Value + "%", AutoSize = false,
                              TextAlign = ContentAlignment.MiddleLeft,
                              Location = new Point((int)(204 * scale), (int)(4 * scale)),
                              Size = new Size((int)(42 * scale), (int)(32 * scale)) };
        // Each move updates the label and pushes the value into the edited object at once, before
        // the drop-down closes.
        bar.ValueChanged += (_, _) =>
        {
            lbl.Text = bar.Value + "%";
            LiveEdit.Apply(context!, bar.Value);
        };
        panel.Controls.Add(bar);
        panel.Controls.Add(lbl);
        // DropDownControl blocks until the drop-down closes, so the returned value is the slider
        // position at that moment.
        edSvc.DropDownControl(panel);
        return bar.Value;
    }
}

/// <summary>
/// De versieringsgegevens op het Eigenschappenpaneel. Naam en Omschrijving zijn
/// <see cref="LocalizedText"/> (Nederlands en Engels).
/// </summary>
internal sealed class PackageInfo
{
    /// <summary>
    /// Every setter writes straight into this manifest; the class keeps no values of its own.
    /// </summary>
    private readonly PackageManifest _m;
    public PackageInfo(PackageManifest m) => _m = m;

    /// <summary>
    /// These category, name and description strings are the keys passed to Loc.Lookup; the number
    /// prefix makes the grid's alphabetical sort put this category first.
    /// </summary>
    [Category("1. Versiering"), DisplayName("Naam"),
     Description("Naam in het menu van X-Decoration (Nederlands en Engels).")]
    public LocalizedText Name        { get => _m.Name;                set => _m.Name = value; }

    [Category("1. Versiering"), DisplayName("Beschrijving")]
    public LocalizedText Description { get => _m.Description;         set => _m.Description = value; }

    [Category("1. Versiering"), DisplayName("Auteur")]
    public string  Author  { get => _m.Author;  set => _m.Author = value; }

    [Category("1. Versiering"), DisplayName("Versie"), Description("Versie van deze versiering, bijv. 1.0.")]
    public string  Version { get => _m.Version; set => _m.Version = value; }

    /// <summary>
    /// The entered value goes through DecorationPackage.Slug before it is stored, so the value read
    /// back can differ from the value typed.
    /// </summary>
    [Category("1. Versiering"), DisplayName("Id"),
     Description("Unieke naam van het bestand (kleine letters, cijfers en streepjes). Zelfde id = de versiering vervangt een eerdere met die id.")]
    public string  Id      { get => _m.Id;      set => _m.Id = DecorationPackage.Slug(value); }

    /// <summary>
    /// Being an int and not a Color, this property gets the slider through the forwarded GetEditor;
    /// the setter clamps typed values too, for example 95 to 90 and -5 to 0.
    /// </summary>
    [Editor(typeof(PercentSliderEditor), typeof(UITypeEditor)),
     Category("1. Versiering"), DisplayName("Doorzichtigheid"),
     Description("Doorzichtigheid van deze versiering in procenten (0 = niet doorzichtig, max. 90). Wordt gecombineerd met de doorzichtigheid in de instellingen van X-Decoration.")]
    public int     Transparency { get => _m.Transparency; set => _m.Transparency = Math.Clamp(value, 0, 90); }

    /// <summary>
    /// Uses the PathSpec type's own converter and editor, because only Color properties are
    /// replaced.
    /// </summary>
    [Category("2. Ophangen"), DisplayName("Ophangen"),
     Description("Hoe de versiering langs de rand hangt.")]
    public PathSpec Path        { get => _m.Path; set => _m.Path = value; }
}
