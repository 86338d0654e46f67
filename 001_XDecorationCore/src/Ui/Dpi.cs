namespace XDecoration.Core.Ui;

/// <summary>
/// De DPI van een control, gelezen uit zijn eigen Graphics: Control.DeviceDpi bestaat niet in
/// Mono, en een methode die hem noemt faalt daar al bij de aanroep.
/// </summary>
public static class Dpi
{
    public static int Of(Control control)
    {
        using var g = control.CreateGraphics();
        return (int)Math.Round(g.DpiX);
    }
}
