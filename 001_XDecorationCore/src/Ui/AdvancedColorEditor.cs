using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms.Design;

namespace XDecoration.Core.Ui;

/// <summary>
/// Geavanceerde kleurkiezer als <see cref="UITypeEditor"/>: een uitklapvak naast de eigenschap
/// met een kleurstaal als waardeweergave.
/// </summary>
public sealed class AdvancedColorEditor : UITypeEditor
{
    public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext? context)
        => UITypeEditorEditStyle.DropDown;

    public override bool GetPaintValueSupported(ITypeDescriptorContext? context) => true;

    public override void PaintValue(PaintValueEventArgs e)
    {
        // An empty colour paints nothing, leaving the swatch blank rather than black.
        if (e.Value is not Color color || color.IsEmpty) return;
        // Checkerboard first so semi-transparent colours show their alpha.
        ColorPicker.DrawChecker(e.Graphics, e.Bounds, 4);
        using var brush = new SolidBrush(color);
        e.Graphics.FillRectangle(brush, e.Bounds);
    }

    public override object? EditValue(ITypeDescriptorContext? context, IServiceProvider? provider, object? value)
    {
        // A null provider throws here.
        object? service = provider!.GetService(typeof(IWindowsFormsEditorService));
        // Without the editor service no dropdown can be shown, so the value is returned unchanged.
        if (service is not IWindowsFormsEditorService svc) return value;

        Color current = value is Color c ? c : Color.Empty;

        // An empty value opens the picker on white, while the original empty value is kept for
        // cancelling.
        using var picker = new ColorPicker(current.IsEmpty ? Color.White : current, current);

        // Zelf op de gemeten voorkeursmaat zetten, zodat de DropDown-host precies om de kiezer past.
        picker.PerformLayout();
        Size pref = picker.GetPreferredSize(Size.Empty);
        picker.AutoSize = false;
        // Two extra pixels leave room for the dropdown host's border.
        picker.Size = new Size(pref.Width + 2, pref.Height + 2);

        // Live terugschrijven: elke gekozen kleur gaat meteen naar de basiskaart.
        picker.ColorChanged += col => LiveEdit.Apply(context, col);
        picker.Closing += () => svc.CloseDropDown();
        svc.DropDownControl(picker);
        return picker.Cancelled ? current : picker.Value;
    }
}
