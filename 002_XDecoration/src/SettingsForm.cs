/*
 * Builds a fixed-size settings dialog with five tab pages, loads an AppSettings into its controls,
 * and turns the controls back into a new AppSettings through Collect. Each edit goes through
 * Changed, which enables Apply and restarts a 250 ms timer. When that timer fires, the collected
 * settings go to the owner's Preview, so a burst of slider moves yields a single preview. Apply
 * hands the result to the owner's Commit and keeps the dialog open, while OK only stores Result
 * and closes. The _loading flag suppresses change handling while controls are being filled, both
 * in the constructor and in RefreshPackages.
 */
using XDecoration.Core;
using XDecoration.Core.Overlay;
using XDecoration.Core.Package;
using XDecoration.Core.Ui;
using XDecoration.Core.Update;

namespace XDecoration;

/// <summary>Het instellingenvenster: alle voorkeuren in vaste groepen, met voorbeeld en eigen knoppen.</summary>
internal sealed class SettingsForm : Form {
    /// <summary>
    /// Combo box entry that pairs a package id with its shown text; ToString returns only the text,
    /// which is what the combo box displays. A null Id marks the per-screen Default entry, and the
    /// id "geen" marks the entry for no decoration.
    /// </summary>
    private sealed record Item(string? Id, string Text) {
        public override string ToString() => Text;
    }

    private readonly TrayContext _owner;
    /// <summary>
    /// Clone of the settings the form was opened with. Collect starts from a fresh clone of it each
    /// time, so fields this form does not show keep their values, and saved styles for screens that
    /// are not listed are carried over from it.
    /// </summary>
    private readonly AppSettings _original;

    /// <summary>De zojuist toegepaste instellingen (na OK).</summary>
    public AppSettings Result { get; private set; }

    /// <summary>
    /// Debounce timer: Changed restarts it on every edit, and its Tick stops it and sends one
    /// preview, so the owner gets one preview per pause of 250 ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer _previewTimer = new() { Interval = 250 };
    private readonly ComboBox _defaultStyle = NewCombo();
    /// <summary>
    /// One entry per listed screen, in the order of ScreenNames.Ordered; the screen's DeviceName is
    /// the key used in AppSettings.ScreenStyles.
    /// </summary>
    private readonly List<(Screen Screen, ComboBox Combo)> _screenCombos = [];
    private readonly PreviewControl _preview = new() { Width = 440, Height = 248, Margin = new Padding(16, 3, 3, 3) };
    private readonly TrackBar _thickness;
    private readonly TrackBar _speed;
    private readonly TrackBar _brightness;
    private readonly TrackBar _transparency;
    private readonly TrackBar _hoverTransparency;
    private readonly TrackBar _hoverRadius;
    /// <summary>
    /// These three fields are assigned by BuildStylePage and BuildFadePage, which the constructor
    /// calls before it reads them to widen _fadeGroup and grow _styleScroll.
    /// </summary>
    private TableLayoutPanel _hoverBody = null!;
    private GroupBox _fadeGroup = null!;
    private Panel _styleScroll = null!;
    private readonly Label _thicknessValue = ValueLabel();
    private readonly Label _speedValue = ValueLabel();
    private readonly Label _brightnessValue = ValueLabel();
    private readonly Label _transparencyValue = ValueLabel();
    private readonly Label _hoverTransparencyValue = ValueLabel();
    private readonly Label _hoverRadiusValue = ValueLabel();
    private readonly CheckBox _hoverFade = new() { Text = Loc.T("Doorzichtiger als de muis boven de versiering staat", "More transparent when the mouse is over the decoration"), AutoSize = true, BackColor = SystemColors.Window };
    private readonly ComboBox _hoverMode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 210, Anchor = AnchorStyles.Left };
    private readonly CheckBox _hideFullScreen = new() { Text = Loc.T("Verbergen op een scherm waar een programma volledig scherm gebruikt (bijv. video)", "Hide on a screen where a program runs full screen (e.g. video)"), AutoSize = true, Margin = new Padding(3, 8, 3, 3) };
    private readonly CheckBox _autoStart = new() { Text = Loc.T("Automatisch starten met Windows", "Start automatically with Windows"), AutoSize = true, Margin = new Padding(3, 6, 3, 3) };
    private readonly Button _ok = new() { Text = "OK", AutoSize = true, MinimumSize = new Size(88, 0) };
    private readonly Button _cancel = new() { Text = Loc.T("Annuleren", "Cancel"), AutoSize = true, MinimumSize = new Size(88, 0) };
    private readonly Button _apply = new() { Text = Loc.T("Toepassen", "Apply"), AutoSize = true, MinimumSize = new Size(88, 0), Enabled = false };
    /// <summary>
    /// True until the constructor has loaded all values, and again during RefreshPackages. While it
    /// is set, Changed and the auto-start and language handlers do nothing, so filling the controls
    /// neither enables Apply nor starts a preview.
    /// </summary>
    private bool _loading = true;
    private readonly ComboBox _language = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, Anchor = AnchorStyles.Left };
    private readonly CheckBox _checkUpdates = new() { AutoSize = true, Text = Loc.T("Bij het opstarten controleren op een nieuwe versie", "Check for a new version at startup") };
    private readonly CheckBox _updBeta = new() { AutoSize = true, Text = Loc.T("Ook bètaversies zoeken", "Also look for beta versions") };
    private readonly CheckBox _updAlpha = new() { AutoSize = true, Text = Loc.T("Ook alphaversies zoeken", "Also look for alpha versions") };
    private readonly TabControl _tabs = new() { Margin = new Padding(0) };
    private readonly HelpSign _help = new("versiering");
    /// <summary>
    /// Help targets in the same order as the tab pages. The selected tab index picks one, clamped
    /// so that an index of -1 maps to the first entry.
    /// </summary>
    private static readonly string[] HelpAnchors = ["versiering", "weergave", "doorzichtigheid", "algemeen", "updates"];
    /// <summary>
    /// Caption, slider and value label of the circle radius row, which are enabled only when the
    /// hover mode is the circle.
    /// </summary>
    private Control[] _radiusControls = [];

    /// <summary>
    /// Settings as currently shown, built fresh by Collect on every read.
    /// </summary>
    public AppSettings Working => Collect();

    public bool AutoStartChecked => _autoStart.Checked;
    public int SelectedTab => _tabs.SelectedIndex;

    /// <summary>
    /// Indexes outside the tab range are ignored, so a stale or negative index leaves the current
    /// tab selected.
    /// </summary>
    public void SelectTab(int i) {
        if (i >= 0 && i < _tabs.TabPages.Count) {
            _tabs.SelectedIndex = i;
        }
    }

    /// <summary>
    /// working and autoStart let a caller reopen the dialog with edits that are not yet committed:
    /// working fills the controls in place of current, autoStart overrides the checkbox after
    /// LoadValues has read AutoStart.IsEnabled, and tab picks the opening page. current still seeds
    /// _original and Result, so Collect keeps the hidden fields from current.
    /// </summary>
    public SettingsForm(TrayContext owner, AppSettings current, AppSettings? working = null, bool? autoStart = null, int tab = 0) {
        _owner = owner;
        _original = current.Clone();
        Result = current.Clone();
        Text = Loc.T("Instellingen – ", "Settings – ") + "X-Decoration";
        Icon = AppInfo.AppIconFull();
        Font = SystemFonts.MessageBoxFont!;
        AutoScaleMode = AutoScaleMode.Font;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(10);
        // Range and step per slider. LoadValues clamps stored values into these ranges, so a
        // stored thickness of 30 shows as 50 and is saved as 50 by the next Collect.
        _thickness = NewTrack(50, 200, 10);
        _speed = NewTrack(25, 300, 25);
        _brightness = NewTrack(10, 100, 5);
        _transparency = NewTrack(0, 90, 5);
        _hoverTransparency = NewTrack(10, 95, 5);
        _hoverRadius = NewTrack(30, 300, 10);
        // The item order must match the index mapping in LoadValues and Collect: 0 is the edge, 1
        // the whole decoration and 2 the circle.
        _hoverMode.Items.AddRange([Loc.T("De hele rand", "The whole edge"), Loc.T("De hele versiering", "The whole decoration"), Loc.T("Een cirkel rond de muis", "A circle around the mouse")]);

        // De passende grootte is pas bekend als de pagina's er zijn; de grootste pagina
        // bepaalt de maat van alle tabbladen.
        (string Text, Control Page)[] pages = [(Loc.T("Versiering", "Decoration"), BuildStylePage()), (Loc.T("Weergave", "Appearance"), BuildAppearancePage()), (Loc.T("Doorzichtigheid", "Transparency"), BuildFadePage()), (Loc.T("Algemeen", "General"), BuildGeneralPage()), (Loc.T("Updates", "Updates"), BuildUpdatesPage())];
        // Each page's preferred size is measured after the page is placed; content ends up holding
        // the largest width and the largest height over all five pages.
        Size content = Size.Empty;
        foreach ((string Text, Control Page) entry in pages) {
            TabPage tp = new(entry.Text) { Padding = new Padding(10), UseVisualStyleBackColor = false, BackColor = SystemColors.Window };
            entry.Page.Location = new Point(10, 10);
            tp.Controls.Add(entry.Page);
            _tabs.TabPages.Add(tp);
            Size p = entry.Page.GetPreferredSize(Size.Empty);
            content = new Size(Math.Max(content.Width, p.Width), Math.Max(content.Height, p.Height));
        }
        // De grootste pagina bepaalt de breedte van het groepvak. Is een andere pagina hoger
        // dan de eerste, dan rekt de lijst met schermen mee (tot de volledige hoogte van de lijst).
        _fadeGroup.Width = Math.Max(_fadeGroup.Width, content.Width - 16);
        // How much taller the tallest page is than the decoration page. The screen list grows by
        // that amount, but no further than its full inner height plus 4. Example: with an inner
        // height of 300 and a list shown at 184, an extra of 60 gives 244, while an extra of 200
        // gives 304.
        int extra = content.Height - pages[0].Page.GetPreferredSize(Size.Empty).Height;
        if (extra > 0) {
            _styleScroll.Height = Math.Min(_styleInnerHeight + 4, _styleScroll.Height + extra);
        }
        // Measured again because growing _styleScroll can make the decoration page the tallest
        // one.
        content = new Size(content.Width, Math.Max(content.Height, pages[0].Page.GetPreferredSize(Size.Empty).Height));
        _tabs.Size = new Size(content.Width + 40, content.Height + 60);
        // Het teken rechts bovenin zit niet bij de tabbladen: dat zou naast de titel van
        // een geselecteerd tabblad komen te liggen.
        _help.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Initial position only; PlaceHelp moves the sign once the tab control has a handle.
        _help.Location = new Point(_tabs.Width - _help.Width - 8, 2);
        // Keeps the help sign's target in step with the selected tab.
        _tabs.SelectedIndexChanged += (_, _) => _help.Target = HelpAnchors[Math.Clamp(_tabs.SelectedIndex, 0, HelpAnchors.Length - 1)];

        TableLayoutPanel root = new() { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill };
        root.Controls.Add(_tabs);
        root.Controls.Add(BuildButtons());
        Controls.Add(root);
        // The sign belongs to the form, not to a tab page, and is brought to the front so it draws
        // over the tab control.
        Controls.Add(_help);
        _help.BringToFront();
        // PlaceHelp needs the tab control's handle to read the header rectangles, so it runs on
        // Shown and again on every resize.
        Shown += (_, _) => PlaceHelp(_tabs);
        Resize += (_, _) => PlaceHelp(_tabs);
        AcceptButton = _ok;
        CancelButton = _cancel;

        // The combos must be filled before LoadValues, which selects entries by id.
        FillPackageCombos();
        LoadValues(working ?? current);
        if (autoStart is bool a) {
            _autoStart.Checked = a;
        }
        _language.Items.AddRange([Loc.T("Automatisch (taal van Windows)", "Automatic (Windows language)"), "Nederlands", "English"]);
        // The language comes from current even when working is given, whereas the update
        // checkboxes below use working. The item order must match the numeric values of
        // LanguageChoice, because the index is cast in both directions.
        _language.SelectedIndex = (int)current.Language;
        _checkUpdates.Checked = (working ?? current).CheckUpdates;
        _updBeta.Checked = (working ?? current).UpdateBeta;
        _updAlpha.Checked = (working ?? current).UpdateAlpha;
        SelectTab(tab);
        // From here on, edits count as changes. The language handler is attached only after this
        // point, so setting SelectedIndex above does not switch the language.
        _loading = false;
        _language.SelectedIndexChanged += (_, _) => {
            if (!_loading && _language.SelectedIndex >= 0) {
                // The language switches at once through the owner, apart from Apply; this handler
                // does not call Changed.
                _owner.SetLanguage((LanguageChoice)_language.SelectedIndex);
            }
        };
        _previewTimer.Tick += (_, _) => {
            _previewTimer.Stop();
            // Preview gets a freshly collected copy; Result changes only on Apply and OK.
            _owner.Preview(Collect());
        };
        _apply.Click += (_, _) => {
            Result = Collect();
            // AutoStart.Set is called only on Apply and OK; Cancel does not call it.
            AutoStart.Set(_autoStart.Checked);
            _owner.Commit(Result);
            _apply.Enabled = false;
        };
        // OK stores Result and closes with DialogResult.OK without calling Commit, unlike Apply.
        _ok.Click += (_, _) => {
            Result = Collect();
            AutoStart.Set(_autoStart.Checked);
            DialogResult = DialogResult.OK;
            Close();
        };
        _cancel.Click += (_, _) => {
            DialogResult = DialogResult.Cancel;
            Close();
        };
        // Disposing the timer on close stops a pending Tick from sending a preview afterwards.
        FormClosed += (_, _) => _previewTimer.Dispose();
    }

    // --- De pagina's ---

    private int _styleInnerHeight;

    /// <summary>
    /// The left column holds the default style combo and, inside a scroll panel, a label and combo
    /// for each screen; the right column holds the preview and the package buttons. Changing the
    /// default style rewrites the per-screen Default labels and the preview before it marks a
    /// change.
    /// </summary>
    private Control BuildStylePage() {
        TableLayoutPanel style = new() { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = SystemColors.Window, Anchor = AnchorStyles.Top | AnchorStyles.Left, Padding = new Padding(4) };

        style.Controls.Add(NewLabel(Loc.T("Standaardversiering:", "Default decoration:")));
        _defaultStyle.Anchor = AnchorStyles.Left;
        _defaultStyle.SelectedIndexChanged += (_, _) => { RefreshStandardLabels(); UpdatePreview(); Changed(); };
        style.Controls.Add(_defaultStyle);

        Screen[] ordered = ScreenNames.Ordered();
        Label screenTitle = NewLabel(Loc.T("Per beeldscherm:", "Per screen:"));
        screenTitle.Font = new Font(Font, FontStyle.Bold);
        screenTitle.Margin = new Padding(3, 14, 3, 3);
        style.Controls.Add(screenTitle);

        // De schermen in een eigen bladervenster, zodat veel schermen (bijv. vijf)
        // niet het hele instellingenvenster uitbreiden.
        TableLayoutPanel screens = new() { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = SystemColors.Window, Margin = Padding.Empty };
        for (int i = 0; i < ordered.Length; i++) {
            Label label = NewLabel(ScreenNames.Describe(ordered[i], i));
            // A larger top margin separates each screen after the first.
            label.Margin = new Padding(3, i == 0 ? 3 : 8, 3, 1);
            screens.Controls.Add(label);
            ComboBox combo = NewCombo();
            combo.Anchor = AnchorStyles.Left;
            // Per-screen combos only mark a change; the preview always shows the default style.
            combo.SelectedIndexChanged += (_, _) => Changed();
            screens.Controls.Add(combo);
            _screenCombos.Add((ordered[i], combo));
        }
        Size innerSize = screens.GetPreferredSize(Size.Empty);
        // Full height of the screen list, which the constructor uses as the cap when it grows the
        // scroll panel.
        _styleInnerHeight = innerSize.Height;
        // Het bladervenster toont hoogstens drie schermen; bij meer schermen komt er een
        // schuifbalk bij.
        Panel scroll = new() { AutoScroll = true, BackColor = SystemColors.Window, Margin = new Padding(0), Size = new Size(innerSize.Width + (ordered.Length > 3 ? SystemInformation.VerticalScrollBarWidth : 0) + 4, innerSize.Height * Math.Min(Math.Max(1, ordered.Length), 3) / Math.Max(1, ordered.Length) + 4) };
        scroll.Controls.Add(screens);
        _styleScroll = scroll;
        style.Controls.Add(scroll);

        // Knoppen voor versieringen, onder het voorbeeld.
        FlowLayoutPanel styleButtons = new() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(16, 8, 0, 0), WrapContents = true, MaximumSize = new Size(440, 0), BackColor = SystemColors.Window };
        Button add = new() { Text = Loc.T("Versiering toevoegen...", "Add a decoration..."), AutoSize = true };
        // The package buttons call static TrayContext members; adding a package receives this
        // form.
        add.Click += (_, _) => TrayContext.AddPackage(this);
        Button folder = new() { Text = Loc.T("Map met eigen versieringen", "Folder with own decorations"), AutoSize = true };
        folder.Click += (_, _) => TrayContext.OpenPackageFolder();
        Button studio = new() { Text = Loc.T("Ontwerpen...", "Design..."), AutoSize = true };
        studio.Click += (_, _) => TrayContext.OpenStudio();
        styleButtons.Controls.AddRange([add, folder, studio]);

        TableLayoutPanel page = new() { ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = SystemColors.Window };
        page.Controls.Add(style);
        TableLayoutPanel right = new() { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = SystemColors.Window };
        Label demoTitle = NewLabel(Loc.T("Voorbeeld (standaardversiering):", "Preview (default decoration):"));
        demoTitle.Margin = new Padding(16, 6, 3, 3);
        right.Controls.Add(demoTitle);
        right.Controls.Add(_preview);
        right.Controls.Add(styleButtons);
        page.Controls.Add(right);
        page.SetRowSpan(style, 1);
        return page;
    }

    private Control BuildAppearancePage() {
        // Three cells per row: caption, slider and value label. The full-screen checkbox spans all
        // three.
        TableLayoutPanel page = NewGrid(3);
        AddTrackRow(page, Loc.T("Dikte:", "Thickness:"), _thickness, _thicknessValue, "%");
        AddTrackRow(page, Loc.T("Knippersnelheid:", "Blink speed:"), _speed, _speedValue, "%");
        AddTrackRow(page, Loc.T("Helderheid lampjes:", "Light brightness:"), _brightness, _brightnessValue, "%");
        page.Controls.Add(_hideFullScreen);
        page.SetColumnSpan(_hideFullScreen, 3);
        _hideFullScreen.CheckedChanged += (_, _) => Changed();
        return page;
    }

    /// <summary>
    /// A general transparency row with a note, followed by a group box that holds the hover
    /// settings. Toggling the hover checkbox or changing the mode re-evaluates which hover controls
    /// are enabled.
    /// </summary>
    private Control BuildFadePage() {
        TableLayoutPanel page = NewGrid(3);
        AddTrackRow(page, Loc.T("Doorzichtigheid:", "Transparency:"), _transparency, _transparencyValue, "%");
        Label note = new() { Text = Loc.T("Geldt voor alle versieringen. Een versiering kan daarnaast\neen eigen doorzichtigheid hebben; die worden gecombineerd.", "Applies to all decorations. A decoration can also have its own\ntransparency; the two are combined."), AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(3, 0, 3, 10) };
        // An empty label fills the caption column so the note starts under the slider.
        page.Controls.Add(new Label { AutoSize = true, Margin = Padding.Empty });
        page.Controls.Add(note);
        page.SetColumnSpan(note, 2);

        // De hele blok doorzichtigheid bij de muis valt onder het vinkje; eronder staat de
        // manier waarop het muisgebied wordt bepaald. Alles in één groepvak, zodat duidelijk
        // is wat bij wat hoort.
        _hoverBody = NewGrid(3);
        _hoverBody.Dock = DockStyle.Top;
        AddTrackRow(_hoverBody, Loc.T("Doorzichtigheid:", "Transparency:"), _hoverTransparency, _hoverTransparencyValue, "%");
        _hoverBody.Controls.Add(NewLabel(Loc.T("Vervagen:", "Fade:")));
        _hoverBody.Controls.Add(_hoverMode);
        // An empty third cell completes the mode row so the radius row starts on a new row.
        _hoverBody.Controls.Add(new Label { AutoSize = true, Margin = Padding.Empty });
        _hoverMode.SelectedIndexChanged += (_, _) => { UpdateHoverControls(); Changed(); };
        _radiusControls = AddTrackRow(_hoverBody, Loc.T("Straal cirkel:", "Circle radius:"), _hoverRadius, _hoverRadiusValue, " px");

        // The group box is sized by hand from the body's preferred size; the constructor may widen
        // it later to match the widest page.
        Size bodySize = _hoverBody.GetPreferredSize(Size.Empty);
        GroupBox mouse = new() { Text = "", AutoSize = false, Padding = new Padding(8, 8, 8, 6), Margin = new Padding(3, 4, 3, 3), BackColor = SystemColors.Window };
        mouse.Size = new Size(bodySize.Width + 40, bodySize.Height + 40);
        _fadeGroup = mouse;
        mouse.Controls.Add(_hoverBody);
        // The checkbox sits on the group box's top border and is brought to the front, standing in
        // the place of the title, which is left empty.
        _hoverFade.Location = new Point(10, 0);
        mouse.Controls.Add(_hoverFade);
        _hoverFade.BringToFront();
        _hoverFade.CheckedChanged += (_, _) => { UpdateHoverControls(); Changed(); };
        page.Controls.Add(mouse);
        page.SetColumnSpan(mouse, 3);
        return page;
    }

    private Control BuildGeneralPage() {
        TableLayoutPanel page = NewGrid(1);
        page.Controls.Add(NewLabel(Loc.T("Taal:", "Language:")));
        page.Controls.Add(_language);
        page.Controls.Add(new Label { Text = Loc.T("De taal wisselt meteen, zonder herstart.", "The language changes immediately, without a restart."), AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(3, 2, 3, 10) });
        page.Controls.Add(_autoStart);
        // Auto-start only enables Apply. It does not go through Changed, so it starts no preview,
        // and Collect does not read it.
        _autoStart.CheckedChanged += (_, _) => { if (!_loading) _apply.Enabled = true; };
        return page;
    }

    private Control BuildUpdatesPage() {
        TableLayoutPanel page = NewGrid(1);
        page.Controls.Add(_checkUpdates);
        page.Controls.Add(_updBeta);
        page.Controls.Add(_updAlpha);
        Label note = new() { Text = Loc.T("Alpha- en bètaversies zijn testversies en kunnen onstabiel zijn.", "Alpha and beta versions are test versions and can be unstable."), AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(3, 6, 3, 10) };
        page.Controls.Add(note);
        Button check = new() { Text = Loc.T("Nu controleren...", "Check now..."), AutoSize = true, MinimumSize = new Size(120, 0), Margin = new Padding(3, 6, 3, 3) };
        // Check now uses the beta and alpha boxes as currently ticked, not the saved settings.
        check.Click += (_, _) => {
            AppSettings s = Collect();
            new UpdateWindow(new UpdateOptions {
                ProductName = "X-Decoration",
                DisplayVersion = AppInfo.DisplayVersion,
                Icon = AppInfo.AppIconFull(),
                Beta = s.UpdateBeta,
                Alpha = s.UpdateAlpha
            }, null).Show(this);
        };
        page.Controls.Add(check);
        foreach (CheckBox box in new[] { _checkUpdates, _updBeta, _updAlpha }) {
            box.CheckedChanged += (_, _) => Changed();
        }
        return page;
    }

    /// <summary>Zet het teken met uitleg rechts bovenin, naast de titels van de tabbladen.</summary>
    private void PlaceHelp(TabControl tabs) {
        // GetTabRect needs a created handle and at least one tab; earlier calls do nothing.
        if (tabs.TabCount == 0 || !tabs.IsHandleCreated) {
            return;
        }
        Rectangle titles = tabs.GetTabRect(0);
        // Converts the tab control's origin to form coordinates, because the sign is a child of
        // the form. The sign is then placed 8 px inside the tabs' right edge and centred
        // vertically on the first tab header.
        Point tabsOrigin = PointToClient(tabs.PointToScreen(Point.Empty));
        _help.Location = new Point(tabsOrigin.X + tabs.Width - _help.Width - 8, tabsOrigin.Y + titles.Top + (titles.Height - _help.Height) / 2);
    }

    private Control BuildButtons() {
        // Right-to-left flow: the added order Apply, Cancel, OK shows as OK, Cancel, Apply from
        // left to right.
        FlowLayoutPanel buttons = new() { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill, Margin = new Padding(0, 8, 0, 0) };
        buttons.Controls.Add(_apply);
        buttons.Controls.Add(_cancel);
        buttons.Controls.Add(_ok);
        return buttons;
    }

    /// <summary>
    /// Adds the caption, slider and value label as the next three cells, and returns them so that a
    /// row can be enabled as a group. The handler updates the value label and, for thickness,
    /// brightness and transparency, sets the preview directly without waiting for the timer. For
    /// example, a thickness of 150 sets Zoom to 1.5.
    /// </summary>
    private Control[] AddTrackRow(TableLayoutPanel t, string label, TrackBar bar, Label value, string unit = "%") {
        Label caption = NewLabel(label);
        t.Controls.Add(caption);
        t.Controls.Add(bar);
        t.Controls.Add(value);
        bar.ValueChanged += (_, _) => {
            value.Text = bar.Value + unit;
            if (bar == _thickness) {
                _preview.Zoom = bar.Value / 100f;
            }
            if (bar == _brightness) {
                _preview.BrightnessPercent = bar.Value;
            }
            if (bar == _transparency) {
                _preview.TransparencyPercent = bar.Value;
            }
            Changed();
        };
        return [caption, bar, value];
    }

    private void UpdateHoverControls() {
        _hoverBody.Enabled = _hoverFade.Checked;
        // Index 2 is the circle mode. The radius row stays disabled in the other modes, and the
        // whole body is disabled while the checkbox is off.
        bool circle = _hoverMode.SelectedIndex == 2;
        foreach (Control c in _radiusControls) {
            c.Enabled = circle;
        }
    }

    /// <summary>Opnieuw vullen (na toevoegen of verwijderen van een versiering).</summary>
    public void RefreshPackages() {
        // The flag is saved and restored, so a refresh during construction does not end loading
        // early. Selections are captured by id before the combos are cleared.
        bool wasLoading = _loading;
        _loading = true;
        string? standard = (_defaultStyle.SelectedItem as Item)?.Id;
        List<string?> perScreen = [.. _screenCombos.Select(c => (c.Combo.SelectedItem as Item)?.Id)];
        FillPackageCombos();
        // If no default id could be read, this falls back to "rode-slinger-lampjes"; Select then
        // picks index 0 if that id is not listed either.
        Select(_defaultStyle, standard ?? "rode-slinger-lampjes");
        for (int i = 0; i < _screenCombos.Count; i++) {
            Select(_screenCombos[i].Combo, perScreen[i]);
        }
        RefreshStandardLabels();
        UpdatePreview();
        _loading = wasLoading;
    }

    /// <summary>
    /// The default combo gets one item per package. Each screen combo gets a null-id Default item
    /// first, then the packages, and the "geen" item last.
    /// </summary>
    private void FillPackageCombos() {
        List<DecorationPackage> packages = [.. _owner.Library.Sorted];
        _defaultStyle.Items.Clear();
        foreach (DecorationPackage p in packages) {
            _defaultStyle.Items.Add(new Item(p.Id, p.DisplayName));
        }

        foreach ((Screen _, ComboBox combo) in _screenCombos) {
            combo.Items.Clear();
            combo.Items.Add(new Item(null, Loc.T("Standaard", "Default")));
            foreach (DecorationPackage p in packages) {
                combo.Items.Add(new Item(p.Id, p.DisplayName));
            }
            combo.Items.Add(new Item("geen", Loc.T("Geen versiering", "No decoration")));
        }
    }

    /// <summary>
    /// Selects the first item whose Id equals id, where null matches the Default item. Otherwise it
    /// picks index 0, so an unknown or removed id falls back to the first entry. An empty combo is
    /// left without a selection.
    /// </summary>
    private static void Select(ComboBox combo, string? id) {
        for (int i = 0; i < combo.Items.Count; i++) {
            if (((Item)combo.Items[i]!).Id == id) {
                combo.SelectedIndex = i;
                return;
            }
        }
        if (combo.Items.Count > 0) {
            combo.SelectedIndex = 0;
        }
    }

    private void LoadValues(AppSettings s) {
        Select(_defaultStyle, s.DefaultStyle);
        foreach ((Screen screen, ComboBox combo) in _screenCombos) {
            // A screen with no stored style gets null and therefore shows Default.
            Select(combo, s.ScreenStyles.TryGetValue(screen.DeviceName, out string? id) ? id : null);
        }
        // Values are clamped because TrackBar.Value throws when set outside Minimum to Maximum.
        _thickness.Value = Math.Clamp(s.Thickness, _thickness.Minimum, _thickness.Maximum);
        _speed.Value = Math.Clamp(s.BlinkSpeed, _speed.Minimum, _speed.Maximum);
        _brightness.Value = Math.Clamp(s.Brightness, _brightness.Minimum, _brightness.Maximum);
        // The labels and the preview are set here too, because ValueChanged does not fire when the
        // new value equals the slider's current value.
        _thicknessValue.Text = _thickness.Value + "%";
        _speedValue.Text = _speed.Value + "%";
        _brightnessValue.Text = _brightness.Value + "%";
        _preview.Zoom = _thickness.Value / 100f;
        _preview.BrightnessPercent = _brightness.Value;
        _transparency.Value = Math.Clamp(s.Transparency, _transparency.Minimum, _transparency.Maximum);
        _hoverTransparency.Value = Math.Clamp(s.HoverTransparency, _hoverTransparency.Minimum, _hoverTransparency.Maximum);
        _hoverRadius.Value = Math.Clamp(s.HoverRadius, _hoverRadius.Minimum, _hoverRadius.Maximum);
        _transparencyValue.Text = _transparency.Value + "%";
        _hoverTransparencyValue.Text = _hoverTransparency.Value + "%";
        _hoverRadiusValue.Text = _hoverRadius.Value + " px";
        _preview.TransparencyPercent = _transparency.Value;
        _hoverFade.Checked = s.HoverFade;
        // Any mode other than the first two maps to the circle item.
        _hoverMode.SelectedIndex = s.HoverMode switch { HoverMode.EdgeOnly => 0, HoverMode.WholeDecoration => 1, _ => 2 };
        UpdateHoverControls();
        _hideFullScreen.Checked = s.HideOnFullScreen;
        // The checkbox reflects AutoStart.IsEnabled, not a field of s.
        _autoStart.Checked = AutoStart.IsEnabled;
        RefreshStandardLabels();
        UpdatePreview();
    }

    /// <summary>Het voorbeeld laat altijd de standaardversiering zien.</summary>
    private void UpdatePreview() {
        // With no selection, the preview has no package.
        string? id = (_defaultStyle.SelectedItem as Item)?.Id;
        _preview.Package = id is null ? null : _owner.Library.Get(id);
    }

    /// <summary>
    /// Rewrites the first item of each screen combo as Default followed by the chosen default's
    /// name in brackets. Each combo's selected index is stored before that item is replaced and set
    /// again afterwards.
    /// </summary>
    private void RefreshStandardLabels() {
        if (_defaultStyle.SelectedItem is not Item standard) {
            return;
        }
        foreach ((Screen _, ComboBox combo) in _screenCombos) {
            if (combo.Items.Count == 0) {
                continue;
            }
            int i = combo.SelectedIndex;
            combo.Items[0] = new Item(null, Loc.F("Standaard ({0})", "Default ({0})", standard.Text));
            combo.SelectedIndex = i;
        }
    }

    /// <summary>
    /// Starts from a clone of _original, so the hidden fields keep their values, and Enabled is
    /// forced to true. ScreenStyles is rebuilt: entries for unlisted screens survive, then each
    /// listed screen adds its chosen id. The Default item adds nothing, which is how a screen
    /// returns to the default. "geen" is stored like any package id, and Normalize runs last.
    /// </summary>
    private AppSettings Collect() {
        AppSettings s = _original.Clone();
        s.Enabled = true;
        // Every item in this combo has an id, so this check only fails with no selection; the
        // default style from _original is kept in that case.
        if (_defaultStyle.SelectedItem is Item std && std.Id is not null) {
            s.DefaultStyle = std.Id;
        }
        s.ScreenStyles.Clear();
        foreach (KeyValuePair<string, string> kv in _original.ScreenStyles) {
            if (_screenCombos.All(c => c.Screen.DeviceName != kv.Key)) {
                s.ScreenStyles[kv.Key] = kv.Value; // schermen die nu niet zichtbaar zijn, blijven bewaard
            }
        }
        foreach ((Screen screen, ComboBox combo) in _screenCombos) {
            if (combo.SelectedItem is Item item && item.Id is not null) {
                s.ScreenStyles[screen.DeviceName] = item.Id;
            }
        }
        s.Thickness = _thickness.Value;
        s.BlinkSpeed = _speed.Value;
        s.Brightness = _brightness.Value;
        s.HideOnFullScreen = _hideFullScreen.Checked;
        s.Transparency = _transparency.Value;
        s.HoverFade = _hoverFade.Checked;
        s.HoverTransparency = _hoverTransparency.Value;
        s.HoverMode = _hoverMode.SelectedIndex switch { 0 => HoverMode.EdgeOnly, 1 => HoverMode.WholeDecoration, _ => HoverMode.Circle };
        s.HoverRadius = _hoverRadius.Value;
        s.CheckUpdates = _checkUpdates.Checked;
        s.UpdateBeta = _updBeta.Checked;
        s.UpdateAlpha = _updAlpha.Checked;
        // Index -1 (no selection) becomes 0, the first LanguageChoice.
        s.Language = (LanguageChoice)Math.Max(0, _language.SelectedIndex);
        s.Normalize();
        return s;
    }

    /// <summary>
    /// Every edit ends up here. It enables Apply and restarts the timer, so the preview is sent 250
    /// ms after the last edit.
    /// </summary>
    private void Changed() {
        if (_loading) {
            return;
        }
        _apply.Enabled = true;
        _previewTimer.Stop();
        _previewTimer.Start();
    }

    // --- Hulp bij het bouwen ---

    private static ComboBox NewCombo() => new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300, Anchor = AnchorStyles.Left | AnchorStyles.Right };

    /// <summary>
    /// LargeChange is twice the step and a tick is drawn every step; for example, the speed slider
    /// from 25 to 300 gets a tick every 25.
    /// </summary>
    private static TrackBar NewTrack(int min, int max, int step) => new() {
        Minimum = min,
        Maximum = max,
        SmallChange = step,
        LargeChange = step * 2,
        TickFrequency = step,
        Width = 280,
        AutoSize = false,
        Height = 32,
        BackColor = SystemColors.Window,
        Anchor = AnchorStyles.Left | AnchorStyles.Right
    };

    private static Label NewLabel(string text) => new() {
        Text = text,
        AutoSize = true,
        Anchor = AnchorStyles.Left,
        Margin = new Padding(3, 6, 12, 3)
    };

    private static Label ValueLabel() => new() {
        AutoSize = true,
        Anchor = AnchorStyles.Left,
        MinimumSize = new Size(44, 0),
        Margin = new Padding(3, 6, 3, 3)
    };

    /// <summary>
    /// Every column autosizes to its widest cell.
    /// </summary>
    private static TableLayoutPanel NewGrid(int columns) {
        TableLayoutPanel page = new() {
            ColumnCount = columns,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
            BackColor = SystemColors.Window,
            Padding = new Padding(4)
        };
        for (int i = 0; i < columns; i++) {
            page.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        }
        return page;
    }
}
