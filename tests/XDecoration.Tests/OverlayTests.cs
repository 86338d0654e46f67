using XDecoration.Core.Overlay;
using Xunit;

namespace XDecoration.Tests;

public class OverlayTests
{
    /// <summary>
    /// Matched by type name. Only visible windows count, so hidden ones left by other tests are
    /// ignored.
    /// </summary>
    internal static List<Form> EdgeWindows() =>
        Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.GetType().Name == "EdgeWindow").ToList();

    [Fact]
    public void Manager_ShowsWindowsOnTheEdges_HidesThemWhenOff_AndSkipsScreensWithoutPackage()
    {
        using var pkg = PackageTests.AllKinds();
        pkg.Manifest.Transparency = 50;
        var screen = Screen.PrimaryScreen!.Bounds;
        using var manager = new OverlayManager(new OverlayOptions
        {
            PackageFor = _ => pkg,
            Fade = new FadeOptions(20, false, 0, HoverMode.EdgeOnly, 0),
        });
        manager.Rebuild();
        var shown = EdgeWindows();
        // Three windows per screen, top, left and right. There is no bottom window.
        Assert.Equal(Screen.AllScreens.Length * 3, shown.Count);
        Assert.Contains(shown, f => f.Top == screen.Top && f.Width == screen.Width && f.Height < screen.Height / 2);
        Assert.Contains(shown, f => f.Left == screen.Left && f.Height == screen.Height && f.Width < screen.Width / 3);
        Assert.Contains(shown, f => f.Right == screen.Right && f.Height == screen.Height && f.Width < screen.Width / 3);
        // Global 20 and package 50 multiply: (1-0.2)*(1-0.5) = 0.4.
        Assert.All(shown, f => Assert.Equal(0.4, f.Opacity, 2));

        manager.Apply(new OverlayOptions { Enabled = false, PackageFor = _ => pkg });
        Assert.Empty(EdgeWindows());
        // A screen whose PackageFor returns null gets no windows.
        manager.Apply(new OverlayOptions { PackageFor = _ => null });
        Assert.Empty(EdgeWindows());
    }

    [Fact]
    public void Opacity_CombinesGlobalAndPackageTransparency_AndHoverAddsItsOwn()
    {
        var fade = new FadeOptions(50, true, 50, HoverMode.Circle, 100);
        // (1-0.5)*(1-0) = 0.5; with package 50, 0.5*0.5 = 0.25.
        Assert.Equal(0.5f, fade.Opacity(0, false), 3);
        Assert.Equal(0.25f, fade.Opacity(50, false), 3);
        // Hovering applies its own 50: 0.25*0.5 = 0.125.
        Assert.Equal(0.125f, fade.Opacity(50, true), 3);
        // With HoverFade off, hovering changes nothing.
        Assert.Equal(0.25f, (fade with { HoverFade = false }).Opacity(50, true), 3);
    }

    [Fact]
    public void WholeDecoration_HoveringOneEdgeFadesTheEdgesOfEveryScreen()
    {
        using var pkg = PackageTests.AllKinds();
        pkg.Manifest.Transparency = 0;
        using var manager = new OverlayManager(new OverlayOptions
        {
            PackageFor = _ => pkg,
            Fade = new FadeOptions(0, true, 50, HoverMode.WholeDecoration, 0),
        });
        manager.Rebuild();
        var screen = Screen.PrimaryScreen!.Bounds;
        // Hovering the right edge of the primary screen must, with WholeDecoration, fade every
        // screen's windows to 0.5.
        Cursor.Position = new Point(screen.Right - 2, screen.Top + screen.Height / 2);
        // Pumps messages so the overlay's timers notice the cursor.
        TrayTests.Wait(300);
        Assert.Equal(Screen.AllScreens.Length * 3, EdgeWindows().Count);
        Assert.All(EdgeWindows(), f => Assert.Equal(0.5, f.Opacity, 2));
        // The screen centre is off every edge, so the opacity returns to 1.
        Cursor.Position = new Point(screen.Left + screen.Width / 2, screen.Top + screen.Height / 2);
        TrayTests.Wait(300);
        Assert.All(EdgeWindows(), f => Assert.Equal(1.0, f.Opacity, 2));
    }
}
