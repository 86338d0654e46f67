/*
 * Exercises the tray program's settings, package installation and menus through real WinForms
 * windows. Settings are written and read through SettingsStore, so each test leaves its values in
 * the stored settings file. Modal dialogs are answered by a UI timer that ticks while the modal
 * loop pumps messages. Private fields are read by reflection to drive the controls behind the
 * menus and dialogs. WithTray saves English settings before building the TrayContext and exits its
 * thread afterwards.
 */
using System.Reflection;
using XDecoration.Core;
using XDecoration.Core.Overlay;
using XDecoration.Core.Package;
using XDecoration.Core.Ui;
using Xunit;

namespace XDecoration.Tests;

public class TrayTests
{
    [Fact]
    public void Settings_SaveAndLoad_StyleForAScreen_AndNormalize()
    {
        var s = new AppSettings { DefaultStyle = "sneeuw", Thickness = 150, HoverMode = HoverMode.Circle, Language = LanguageChoice.English };
        // A screen without its own entry falls back to DefaultStyle, as the DISPLAY1 check below
        // shows.
        s.ScreenStyles[@"\\.\DISPLAY2"] = "geen";
        SettingsStore.Save(s);
        var loaded = SettingsStore.Load();
        Assert.Equal((150, HoverMode.Circle, LanguageChoice.English), (loaded.Thickness, loaded.HoverMode, loaded.Language));
        Assert.Equal("geen", loaded.StyleFor(@"\\.\DISPLAY2"));
        Assert.Equal("sneeuw", loaded.StyleFor(@"\\.\DISPLAY1"));
        // Clearing the clone's ScreenStyles must leave the loaded instance's dictionary untouched,
        // so Clone cannot share it.
        loaded.Clone().ScreenStyles.Clear();
        Assert.Single(loaded.ScreenStyles);

        // Each field is out of range. The assertion below shows Normalize turning 5 into 50, 1000
        // into 300, 0 into 10, 99 into 90, 1 into 10 and 9999 into 300, and replacing the empty
        // style with the built-in default.
        var wild = new AppSettings { Thickness = 5, BlinkSpeed = 1000, Brightness = 0, Transparency = 99, HoverTransparency = 1, HoverRadius = 9999, DefaultStyle = "" };
        wild.Normalize();
        Assert.Equal((50, 300, 10, 90, 10, 300, "rode-slinger-lampjes"),
            (wild.Thickness, wild.BlinkSpeed, wild.Brightness, wild.Transparency, wild.HoverTransparency, wild.HoverRadius, wild.DefaultStyle));

        // An unparsable settings file must not throw; Load falls back to the default style.
        File.WriteAllText(Path.Combine(CoreLog.Folder, "instellingen.json"), "{ kapot");
        Assert.Equal("rode-slinger-lampjes", SettingsStore.Load().DefaultStyle);
    }

    /// <summary>Runs <paramref name="action"/> while a timer hands every form it opens to <paramref name="answer"/>, until that says it answered.</summary>
    internal static int Answering(Action action, Func<Form, bool> answer)
    {
        // Keeps a form from being answered or counted twice when it is still open on a later tick.
        var answered = new HashSet<Form>();
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // ToList copies the matching forms first, because answering a form can close it and
            // change OpenForms during the loop.
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Visible && !answered.Contains(f)).ToList())
                if (answer(f)) answered.Add(f);
        };
        timer.Start();
        // The timer can only tick while this call pumps messages, as a modal dialog does. The
        // returned count is the number of forms that were answered.
        action();
        return answered.Count;
    }

    /// <summary>Answers every message box that <paramref name="action"/> opens with <paramref name="result"/>.</summary>
    internal static int ClosingMessageBoxes(Action action, DialogResult result = DialogResult.OK) =>
        Answering(action, f => f.GetType().Name == "MessageBoxForm" && (f.DialogResult = result) == result);

    [Fact]
    public void InstallFromFile_PutsAValidPackageInTheUserFolder_AndABrokenOneNowhere()
    {
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "xdeco-" + Guid.NewGuid())).FullName;
        string target = Path.Combine(PackageLibrary.UserFolder, "geinstalleerd.xdeco");
        try
        {
            string good = LibraryTests.SavePackage(dir, "geinstalleerd", "Geïnstalleerd");
            // Renaming the file shows that the installed file is named after the package,
            // "geinstalleerd", and not after the file that was picked.
            File.Move(good, Path.Combine(dir, "andere-naam.xdeco"));
            Assert.Equal(1, ClosingMessageBoxes(() => Program.InstallFromFile(Path.Combine(dir, "andere-naam.xdeco"), null)));
            Assert.Equal("Geïnstalleerd", DecorationPackage.Load(target).DisplayName);

            var before = Directory.GetFiles(PackageLibrary.UserFolder);
            File.WriteAllText(Path.Combine(dir, "kapot.xdeco"), "geen zip");
            Assert.Equal(1, ClosingMessageBoxes(() => Program.InstallFromFile(Path.Combine(dir, "kapot.xdeco"), null)));
            // A package that is not a zip shows one message box and leaves the user folder exactly
            // as it was.
            Assert.Equal(before, Directory.GetFiles(PackageLibrary.UserFolder));
        }
        finally { Directory.Delete(dir, true); File.Delete(target); }
    }

    /// <summary>Runs <paramref name="test"/> with the tray program as Program starts it, in English.</summary>
    private static void WithTray(Action<TrayContext, ContextMenuStrip> test)
    {
        // The feed points at a port that was free and then closed, so any update check hits a
        // local port where nothing listens.
        Environment.SetEnvironmentVariable("XDECORATION_UPDATE_FEED", $"http://127.0.0.1:{UpdateTests.FreePort()}/updates.json");
        // English is stored before the tray is built, so menu texts match the English strings the
        // tests look up.
        SettingsStore.Save(new AppSettings { Language = LanguageChoice.English });
        Loc.SetChoice(LanguageChoice.English);
        var tray = new TrayContext();
        try { test(tray, Private<ContextMenuStrip>(tray, "_menu")); }
        finally { tray.ExitThread(); }
    }

    /// <summary>
    /// Reads a private instance field by name. A missing field ends in a NullReferenceException.
    /// </summary>
    internal static T Private<T>(object owner, string field) => (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    /// <summary>
    /// Single throws when no item or more than one item has this text.
    /// </summary>
    private static ToolStripMenuItem Item(ToolStripItemCollection items, string text) => items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);

    /// <summary>Lets the timers run for <paramref name="ms"/> milliseconds.</summary>
    internal static void Wait(int ms)
    {
        var until = DateTime.Now.AddMilliseconds(ms);
        // DoEvents lets WinForms timers and previews run on this thread between short sleeps.
        while (DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(20); }
    }

    [Fact]
    public void TrayMenu_OffersTheLibrary_AndChoosingAPackageStoresItAsDefault()
    {
        string blue = LibraryTests.SavePackage(PackageLibrary.UserFolder, "blauw", "Blauw");
        try
        {
            WithTray((_, menu) =>
            {
                var all = (ToolStripMenuItem)menu.Items[0];
                Assert.Equal("Decoration (all screens)", all.Text);
                var items = all.DropDownItems.OfType<ToolStripMenuItem>().ToList();
                // The built-in package comes first and is checked as the current default. The user
                // package follows under its display name.
                Assert.Equal(["Red garland with lights", "Blauw"], items.Select(i => i.Text));
                Assert.True(items[0].Checked);

                items[1].PerformClick();
                // The stored default is the package id "blauw", not its display name.
                Assert.Equal("blauw", SettingsStore.Load().DefaultStyle);
            });
        }
        finally { File.Delete(blue); }
    }

    [Fact]
    public void SettingsDialog_PreviewsOnTheOverlay_ApplyAndOkStore_CancelRestores_AndTheFolderButtonLogsItsFailure()
    {
        WithTray((tray, menu) =>
        {
            // Takes the smallest height among edge windows lying on the primary screen's top edge.
            int TopHeight() => OverlayTests.EdgeWindows().Where(f => f.Top == Screen.PrimaryScreen!.Bounds.Top).Min(f => f.Height);
            SettingsForm Open()
            {
                Item(menu.Items, "Settings...").PerformClick();
                return Application.OpenForms.OfType<SettingsForm>().Single();
            }
            // The 500 ms wait gives the overlay time to show the preview.
            void Slide(SettingsForm f, int thickness) { Private<TrackBar>(f, "_thickness").Value = thickness; Wait(500); }
            int normal = TopHeight();

            var form = Open();
            Slide(form, 200);
            int thick = TopHeight();
            Assert.True(thick > normal);
            // The slider only previews; the stored value is still the 100 that WithTray's fresh
            // AppSettings carries.
            Assert.Equal(100, SettingsStore.Load().Thickness);
            Private<Button>(form, "_apply").PerformClick();
            Assert.Equal(200, SettingsStore.Load().Thickness);
            Slide(form, 150);
            Private<Button>(form, "_ok").PerformClick();
            Assert.Equal(150, SettingsStore.Load().Thickness);
            int stored = TopHeight();

            form = Open();
            Slide(form, 50);
            Assert.True(TopHeight() < stored);
            // The log is deleted first, so the check below can only match what the folder button
            // writes.
            File.Delete(Path.Combine(CoreLog.Folder, CoreLog.FileName));
            StudioTests.Descendants(form).OfType<Button>().Single(b => b.Text == "Folder with own decorations").PerformClick();
            Assert.Contains("Map openen mislukt", File.ReadAllText(Path.Combine(CoreLog.Folder, CoreLog.FileName)));
            Private<Button>(form, "_cancel").PerformClick();
            // Cancel restores the overlay to the stored 150 and writes nothing.
            Assert.Equal(stored, TopHeight());
            Assert.Equal(150, SettingsStore.Load().Thickness);
        });
    }

    [Fact]
    public void About_OpensWithTheVersion()
    {
        WithTray((_, menu) =>
        {
            Item(Item(menu.Items, "Help").DropDownItems, "About X-Decoration...").PerformClick();
            var about = Application.OpenForms.OfType<AboutDialog>().Single();
            Assert.Contains(StudioTests.Descendants(about), c => c.Text == AppInfo.DisplayVersion);
        });
    }
}
