/*
 * Runs the app from a notification-area icon: it loads the settings and the package library,
 * builds one overlay manager for the screen edges and keeps all three in step. Settings are
 * handled as snapshots: each action clones _settings, edits the clone and passes it to Commit,
 * which stores it, saves it and reapplies the overlays, while Preview only reapplies. The menu
 * reads _settings and the library afresh on every rebuild. The settings, About and update windows
 * are single instances kept in fields that their FormClosed handlers reset, and ExitThreadCore
 * unhooks and disposes everything.
 */
using System.ComponentModel;
using System.Diagnostics;
using XDecoration.Core;
using XDecoration.Core.Overlay;
using XDecoration.Core.Package;
using XDecoration.Core.Ui;
using XDecoration.Core.Update;

namespace XDecoration;

/// <summary>
/// The whole application: a tray icon and the decoration along the screen edges. The tray menu
/// is rebuilt every time it opens, so language, screens and the package library are always in step.
/// </summary>
sealed class TrayContext : ApplicationContext
{
    readonly NotifyIcon _tray;
    readonly ContextMenuStrip _menu = new();
    readonly PackageLibrary _library = new();
    readonly OverlayManager _overlays;
    AppSettings _settings;
    /// <summary>
    /// Holds the open settings dialog; ShowSettings reuses it while it is not disposed, and its
    /// FormClosed handler sets it back to null.
    /// </summary>
    SettingsForm? _settingsForm;
    AboutDialog? _aboutForm;
    UpdateWindow? _updateForm;

    readonly UpdateStartup _updateStartup;
    /// <summary>
    /// True only inside ReopenSettings, so the closing dialog's FormClosed handler neither commits
    /// nor undoes the preview.
    /// </summary>
    bool _reopening;

    public TrayContext()
    {
        // Settings are loaded first because BuildMenu, OptionsFor and Resolve all read _settings.
        _settings = SettingsStore.Load();
        AutoStart.RefreshPath();
        // The library is loaded before the first menu build so the package items can be listed.
        _library.Reload();

        // Screens and the package library may have changed since the menu was last built.
        _menu.Opening += (_, _) => BuildMenu();

        BuildMenu();

        _tray = new NotifyIcon
        {
            Icon = AppInfo.AppIcon(SystemInformation.SmallIconSize.Width),
            Text = TrayText(),
            ContextMenuStrip = _menu,
            Visible = true,
        };
        _tray.MouseDoubleClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) ShowSettings();
        };

        _overlays = new OverlayManager(OptionsFor(_settings));
        _overlays.Rebuild();

        // On a package change the overlays resolve their packages again through OptionsFor, so a
        // removed package falls back in Resolve, and an open settings dialog refreshes its list.
        // The handler is attached before Watch starts.
        _library.Changed += () =>
        {
            _overlays.Apply(OptionsFor(_settings));
            _settingsForm?.RefreshPackages();
        };
        _library.Watch();

        Loc.Changed += OnLanguageChanged;

        // Passed as delegates, so the update check reads the beta and alpha choices and the
        // CheckUpdates flag as they are when it runs, not as they were at startup.
        _updateStartup = new UpdateStartup(UpdateOptionsNow, () => _settings.CheckUpdates, () => null);
        _updateStartup.Start();
    }

    static string TrayText()
    {
        return $"X-Decoration {AppInfo.DisplayVersion}";
    }

    /// <summary>
    /// What the updater needs to know: this app, its version, which pre-release channels it follows
    /// and where the Settings → Updates tab is.
    /// </summary>
    UpdateOptions UpdateOptionsNow() => new()
    {
        ProductName = "X-Decoration",
        DisplayVersion = AppInfo.DisplayVersion,
        Icon = AppInfo.AppIconFull(),
        Beta = _settings.UpdateBeta,
        Alpha = _settings.UpdateAlpha,
        OpenSettings = () => ShowSettings(4),
    };

    /// <summary>
    /// Runs synchronously from Loc.SetChoice: the tray tooltip and the menu are rebuilt so that
    /// every label uses the new language.
    /// </summary>
    void OnLanguageChanged()
    {
        _tray.Text = TrayText();
        BuildMenu();

        FileAssociation.Register();

        // Reopen the settings dialog in the new language, at the same place, with its unsaved
        // choices intact.
        if (_settingsForm is { IsDisposed: false } form)
            form.BeginInvoke(ReopenSettings);
    }

    /// <summary>
    /// _settings is replaced before Loc.SetChoice because OnLanguageChanged rebuilds the menu at
    /// once, and the language check marks read _settings.Language.
    /// </summary>
    internal void SetLanguage(LanguageChoice choice)
    {
        var next = _settings.Clone();
        next.Language = choice;
        _settings = next;
        SettingsStore.Save(next);
        Loc.SetChoice(choice); // → OnLanguageChanged
    }

    /// <summary>Closes the dialog and opens a new one at the same place with its unsaved choices.</summary>
    void ReopenSettings()
    {
        // The working copy, tab, auto-start box and position are read before Close, while the old
        // form still holds them.
        var f = _settingsForm!;
        var working = f.Working;
        int tab = f.SelectedTab;
        bool autoStart = f.AutoStartChecked;
        var location = f.Location;
        _reopening = true;
        f.Close();
        // Mono disposes a closed form only later; ShowSettings must find it disposed now.
        f.Dispose();
        // _settingsForm still points to the disposed form here; ShowSettings sees IsDisposed and
        // builds a new dialog, which replaces the field.
        _reopening = false;
        ShowSettings(tab, working, autoStart, location);
    }

    /// <summary>The package library.</summary>
    internal PackageLibrary Library => _library;

    /// <summary>The package behind an id, falling back to a package that still exists when the chosen one was removed.</summary>
    internal DecorationPackage? Resolve(string id)
    {
        // An id of "geen" means the user chose no decoration and yields null. Any other id that is
        // not found falls back to the fixed built-in id and then to the first package. For
        // example, a screen set to a deleted package gets "rode-slinger-lampjes" if that package
        // exists. The result is null only when the library is empty.
        if (id == "geen") return null;
        return _library.Get(id)
            ?? _library.Get("rode-slinger-lampjes")
            ?? _library.All.FirstOrDefault();
    }

    /// <summary>The overlay options for the given settings.</summary>
    internal OverlayOptions OptionsFor(AppSettings s) => new()
    {
        Enabled = s.Enabled,
        PackageFor = screen => Resolve(s.StyleFor(screen.DeviceName)),
        Thickness = s.Thickness,
        Brightness = s.Brightness,
        Speed = s.BlinkSpeed / 100f,
        HideOnFullScreen = s.HideOnFullScreen,
        Fade = new FadeOptions(s.Transparency, s.HoverFade, s.HoverTransparency, s.HoverMode, s.HoverRadius),
    };

    // ------------------------------------------------------------------ menu

    void BuildMenu()
    {
        _menu.SuspendLayout();
        // The items are copied before Clear because Clear only detaches them. Disposing them
        // afterwards releases them and fires the Disposed handler that frees the bold font.
        var old = _menu.Items.Cast<ToolStripItem>().ToArray();
        _menu.Items.Clear();
        foreach (var item in old) item.Dispose();

        // The list is sorted once and shared by the all-screens menu and every per-screen submenu.
        var packages = _library.Sorted.ToList();

        var all = new ToolStripMenuItem(Loc.T("Versiering (alle beeldschermen)", "Decoration (all screens)"));
        AddPackageItems(all, packages, p => _settings.DefaultStyle == p.Id, p => SetDefaultStyle(p.Id));
        _menu.Items.Add(all);

        var byScreen = new ToolStripMenuItem(Loc.T("Per beeldscherm", "Per screen"));
        var screens = ScreenNames.Ordered();
        // The label is built through Resolve, so it names the fallback package when the default
        // was removed. It shows "?" when the default is "geen" or the library is empty.
        string defaultName = Resolve(_settings.DefaultStyle)?.DisplayName ?? "?";
        for (int i = 0; i < screens.Length; i++)
        {
            var screen = screens[i];
            var sub = new ToolStripMenuItem(ScreenNames.Describe(screen, i));
            // custom is true whenever the screen has its own entry, including "geen", so "Default"
            // is checked only for screens without one.
            bool custom = _settings.ScreenStyles.TryGetValue(screen.DeviceName, out var current);
            // Passing null removes the screen's entry, so that screen follows DefaultStyle again.
            sub.DropDownItems.Add(new ToolStripMenuItem(Loc.F("Standaard ({0})", "Default ({0})", defaultName),
                null, (_, _) => SetScreenStyle(screen.DeviceName, null)) { Checked = !custom });
            sub.DropDownItems.Add(new ToolStripSeparator());
            AddPackageItems(sub, packages, p => custom && current == p.Id,
                p => SetScreenStyle(screen.DeviceName, p.Id));
            sub.DropDownItems.Add(new ToolStripSeparator());
            sub.DropDownItems.Add(new ToolStripMenuItem(Loc.T("Geen versiering", "No decoration"),
                null, (_, _) => SetScreenStyle(screen.DeviceName, "geen")) { Checked = custom && current == "geen" });
            byScreen.DropDownItems.Add(sub);
        }
        _menu.Items.Add(byScreen);

        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(new ToolStripMenuItem(Loc.T("Versiering inschakelen", "Show decoration"), null,
            (_, _) => ToggleEnabled())
            { Checked = _settings.Enabled });

        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(new ToolStripMenuItem(Loc.T("Versiering ontwerpen...", "Design a decoration..."), null,
            (_, _) => OpenStudio()));
        _menu.Items.Add(new ToolStripMenuItem(Loc.T("Versiering toevoegen...", "Add a decoration..."), null,
            (_, _) => AddPackage(null)));
        var settingsItem = new ToolStripMenuItem(Loc.T("Instellingen...", "Settings..."), null, (_, _) => ShowSettings());
        // The assignment returns the new bold font, so bold refers to the font that the item now
        // uses.
        var bold = settingsItem.Font = new Font(settingsItem.Font, FontStyle.Bold);
        // Disposing an item leaves a font set on it alone, so this one goes with the item.
        settingsItem.Disposed += (_, _) => bold.Dispose();
        _menu.Items.Add(settingsItem);
        _menu.Items.Add(BuildLanguageMenu());
        _menu.Items.Add(BuildHelpMenu());
        _menu.Items.Add(new ToolStripSeparator());
        // ExitThread leads to ExitThreadCore below, which tears everything down.
        _menu.Items.Add(new ToolStripMenuItem(Loc.T("Afsluiten", "Exit"), null, (_, _) => ExitThread()));
        _menu.ResumeLayout();
    }

    ToolStripMenuItem BuildLanguageMenu()
    {
        var menu = new ToolStripMenuItem(Loc.T("Taal", "Language"));
        // Marks the entry whose choice equals the saved _settings.Language.
        void add(string text, LanguageChoice c) => menu.DropDownItems.Add(new ToolStripMenuItem(text, null,
            (_, _) => SetLanguage(c)) { Checked = _settings.Language == c });
        add(Loc.T("Automatisch (taal van Windows)", "Automatic (Windows language)"), LanguageChoice.Automatic);
        add("Nederlands", LanguageChoice.Dutch);
        add("English", LanguageChoice.English);
        return menu;
    }

    ToolStripMenuItem BuildHelpMenu()
    {
        var menu = new ToolStripMenuItem("Help");
        menu.DropDownItems.Add(new ToolStripMenuItem(Loc.T("X-Decoration website", "X-Decoration website"), null,
            (_, _) => AppLinks.OpenWebsite()));
        menu.DropDownItems.Add(new ToolStripMenuItem(Loc.T("X-Decoration documentatie", "X-Decoration documentation"), null,
            (_, _) => AppLinks.OpenDocumentation(null)));
        menu.DropDownItems.Add(new ToolStripSeparator());
        menu.DropDownItems.Add(new ToolStripMenuItem(Loc.T("Controleren op updates...", "Check for updates..."), null,
            (_, _) => ShowUpdates()));
        menu.DropDownItems.Add(new ToolStripMenuItem(Loc.F("Over {0}...", "About {0}...", "X-Decoration"), null,
            (_, _) => ShowAbout()));
        return menu;
    }

    void ShowUpdates()
    {
        // Only one update window at a time; a second request brings the open one to the front.
        if (_updateForm is { IsDisposed: false })
        {
            _updateForm.Activate();
            return;
        }
        _updateForm = new UpdateWindow(UpdateOptionsNow(), null);
        _updateForm.FormClosed += (_, _) => _updateForm = null;
        _updateForm.Show();
        _updateForm.Activate();
    }

    static void AddPackageItems(ToolStripMenuItem parent, List<DecorationPackage> packages, Func<DecorationPackage, bool> isChecked, Action<DecorationPackage> click)
    {
        // One separator is placed before the first package that is not built in; with the
        // built-ins sorted first, this splits them from the user packages. For example, A, B and
        // then user package C give A, B, a separator and C. No separator is added when the parent
        // is still empty.
        bool separated = false;
        foreach (var p in packages)
        {
            if (!p.IsBuiltIn && !separated)
            {
                if (parent.DropDownItems.Count > 0) parent.DropDownItems.Add(new ToolStripSeparator());
                separated = true;
            }
            parent.DropDownItems.Add(new ToolStripMenuItem(p.DisplayName, null, (_, _) => click(p))
            { Checked = isChecked(p) });
        }
    }

    // ------------------------------------------------------------------ actions

    /// <summary>Every concrete change goes through here: save, then apply. <see cref="SettingsForm"/>'s preview calls <see cref="Preview"/> instead; the tray commits.</summary>
    internal void Commit(AppSettings s)
    {
        // The order is store, save, apply, so the menu and later clones start from what is on
        // disk.
        _settings = s;
        SettingsStore.Save(s);
        _overlays.Apply(OptionsFor(s));
    }

    /// <summary>
    /// Nothing is saved here; the FormClosed handler in ShowSettings reapplies _settings when the
    /// dialog is not confirmed.
    /// </summary>
    internal void Preview(AppSettings s) => _overlays.Apply(OptionsFor(s));

    void SetDefaultStyle(string id)
    {
        var n = _settings.Clone();
        n.DefaultStyle = id;
        // Choosing a style also switches the decoration on, so the choice is visible at once.
        n.Enabled = true;
        Commit(n);
    }

    void SetScreenStyle(string device, string? id)
    {
        var n = _settings.Clone();
        if (id is null) n.ScreenStyles.Remove(device);
        else n.ScreenStyles[device] = id;
        n.Enabled = true;
        Commit(n);
    }

    void ToggleEnabled()
    {
        var n = _settings.Clone();
        n.Enabled = !n.Enabled;
        Commit(n);
    }

    internal static void OpenStudio()
    {
        // Checked up front so that a missing Studio gives a readable message; a failed start is
        // only logged.
        if (!File.Exists(FileAssociation.StudioPath))
        {
            MessageBox.Show(Loc.T("X-Decoration Studio is niet gevonden. Zet X-Decoration-Studio.exe in dezelfde map als X-Decoration.exe.",
                                       "X-Decoration Studio was not found. Put X-Decoration-Studio.exe in the same folder as X-Decoration.exe."),
                            "X-Decoration", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // UseShellExecute lets the shell start the program, as it does for a folder at
        // OpenPackageFolder.
        try { Process.Start(new ProcessStartInfo(FileAssociation.StudioPath) { UseShellExecute = true }); }
        catch (Exception e) { CoreLog.Error("Studio starten mislukt", e); }
    }

    internal static void AddPackage(IWin32Window? owner)
    {
        using var dlg = new OpenFileDialog
        {
            Title = Loc.T("Versiering toevoegen", "Add a decoration"),
            Filter = Loc.T("X-Decoration-versieringen (*.xdeco)|*.xdeco", "X-Decoration decorations (*.xdeco)|*.xdeco"),
            Multiselect = true,
        };
        // Cancelling installs nothing; otherwise each chosen file is installed on its own through
        // Program.InstallFromFile.
        if (dlg.ShowDialog(owner) != DialogResult.OK) return;
        foreach (var path in dlg.FileNames)
            Program.InstallFromFile(path, owner);
    }

    internal static void OpenPackageFolder()
    {
        // The user folder is created first so the shell always has a folder to open; this has no
        // effect when the folder already exists.
        Directory.CreateDirectory(PackageLibrary.UserFolder);
        try { Process.Start(new ProcessStartInfo(PackageLibrary.UserFolder) { UseShellExecute = true }); }
        catch (Exception e) { CoreLog.Error("Map openen mislukt", e); }
    }

    void ShowSettings(int tab = 0, AppSettings? working = null, bool? autoStart = null, Point? location = null)
    {
        if (_settingsForm is { IsDisposed: false })
        {
            _settingsForm.SelectTab(tab);
            _settingsForm.Activate();
            return;
        }
        // working, autoStart and location are set only by ReopenSettings; a normal open passes
        // null and starts from _settings.
        var form = new SettingsForm(this, _settings, working, autoStart, tab);
        if (location is { } at) { form.StartPosition = FormStartPosition.Manual; form.Location = at; }

        form.FormClosed += (_, _) =>
        {
            if (_reopening) return; // this one is being replaced; keep the decoration, it is reopened
            // OK commits the dialog's result; any other close reapplies the saved settings and so
            // removes whatever the preview showed.
            if (form.DialogResult == DialogResult.OK) Commit(form.Result);
            else _overlays.Apply(OptionsFor(_settings)); // undo the preview
            _settingsForm = null;
        };
        // The field is set before Show so that a request arriving while the form opens finds this
        // instance.
        _settingsForm = form;
        form.Show();
        form.Activate();
    }

    void ShowAbout()
    {
        if (_aboutForm is { IsDisposed: false })
        {
            _aboutForm.Activate();
            return;
        }
        _aboutForm = new AboutDialog(() => AppInfo.Identity);
        _aboutForm.FormClosed += (_, _) => _aboutForm = null;
        _aboutForm.Show();
        _aboutForm.Activate();
    }

    protected override void ExitThreadCore()
    {
        // The handler is unhooked first so that a late language change cannot touch the menu or
        // tray after they are disposed.
        Loc.Changed -= OnLanguageChanged;
        _updateStartup.Dispose();
        // The forms are closed before _overlays is disposed, because the settings dialog's
        // FormClosed handler can still call _overlays.Apply.
        _settingsForm?.Close();
        _aboutForm?.Close();
        _updateForm?.Close();
        // The icon is hidden before Dispose so that it leaves the notification area straight away.
        _tray.Visible = false;
        _tray.Dispose();
        _overlays.Dispose();
        _library.Dispose();
        _menu.Dispose();
        base.ExitThreadCore();
    }
}
