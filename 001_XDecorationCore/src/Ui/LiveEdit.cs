using System.ComponentModel;

namespace XDecoration.Core.Ui;

/// <summary>
/// Live-bewerken in de eigenschappenpaneltjes: een kiezer schrijft de nieuwe waarde meteen terug
/// op de basiskaart, zodat de preview en het canvas bij elke afzonderlijke kleur mee veranderen in
/// plaats van pas bij de sluiting. <see cref="Changed"/> laat de property-grid de rijwaarden
/// verversen.
/// </summary>
public static class LiveEdit
{
    /// <summary>Er is op de basiskaart geschreven; de grid kan zijn rijen van daaruit verversen.</summary>
    public static event Action? Changed;

    /// <summary>Meld handmatig dat er buiten <see cref="Apply"/> om op de basiskaart is geschreven.</summary>
    public static void Notify() => Changed?.Invoke();

    /// <summary>Schrijf <paramref name="value"/> terug op de basiskaart en meld het aan de grid.</summary>
    public static void Apply(ITypeDescriptorContext? context, object? value)
    {
        // Without a property or target instance there is nothing to write back to.
        if (context?.PropertyDescriptor is null || context.Instance is null)
            return;
        try
        {
            context.PropertyDescriptor.SetValue(context.Instance, value);
            // Changed fires only after a successful write.
            Notify();
        }
        catch { /* verdwenen basiskaart: niets om terug te schrijven */ }
    }
}
