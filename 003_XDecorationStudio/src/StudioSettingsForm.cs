/*
 * Dialog that edits a shared StudioSettings object on a General tab and an Updates tab. Most
 * fields are copied back into that object only when OK is clicked, but a language choice is
 * written, saved and applied at once, so Cancel does not undo it. Because Loc swaps every bound
 * text, both combo boxes are refilled on each language change, guarded by _loading so the refill
 * is not taken for a user pick. A help sign floats over the tab header row and is moved whenever
 * the form is shown or resized.
 */
using XDecoration.Core;
using XDecoration.Core.Ui;

namespace XDecorationStudio;

/// <summary>Eén instellingenvenster met twee tabbladen.</summary>
internal sealed class StudioSettingsForm : Form
{
    private readonly StudioSettings _s;
    private readonly TextBox _author = new() { Width = 260, Anchor = AnchorStyles.Left | AnchorStyles.Right };
    private readonly ComboBox _background = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, Anchor = AnchorStyles.Left | AnchorStyles.Right };
    private readonly ComboBox _language = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, Anchor = AnchorStyles.Left | AnchorStyles.Right };
    private readonly CheckBox _check = new() { AutoSize = true };
    private readonly CheckBox _beta = new() { AutoSize = true };
    private readonly CheckBox _alpha = new() { AutoSize = true };
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly HelpSign _help = new("studio-instellingen");
    /// <summary>
    /// True while the constructor or a refill sets combo indices, so the language handler ignores
    /// those changes.
    /// </summary>
    private bool _loading = true;

    public StudioSettingsForm(StudioSettings s, bool updatesTab = false)
    {
        _s = s;
        Icon = AppInfo.AppIconFull();
        Font = SystemFonts.MessageBoxFont!;
        AutoScaleMode = AutoScaleMode.Font;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);
        Loc.Bind(this, "Instellingen – {0}", "Settings – {0}", "X-Decoration Studio");
        Loc.Bind(_check, "Bij het opstarten controleren op een nieuwe versie", "Check for a new version at startup");
        Loc.Bind(_beta, "Ook bètaversies zoeken", "Also look for beta versions");
        Loc.Bind(_alpha, "Ook alphaversies zoeken", "Also look for alpha versions");

        _author.Text = s.Author;
        _check.Checked = s.CheckUpdates;
        _beta.Checked = s.UpdateBeta;
        _alpha.Checked = s.UpdateAlpha;
        FillBackground();
        FillLanguage();
        Loc.OnChanged(this, () =>
        {
            // Clearing Items resets SelectedIndex to -1, so both indices are remembered and
            // restored after the texts are rebuilt.
            _loading = true;
            var b = _background.SelectedIndex;
            var l = _language.SelectedIndex;
            FillBackground();
            FillLanguage();
            _background.SelectedIndex = b;
            _language.SelectedIndex = l;
            _loading = false;
        });

        var general = Grid(2);
        general.Controls.Add(Label("Standaard auteur:", "Default author:"));
        general.Controls.Add(_author);
        general.Controls.Add(Label("Voorbeeldachtergrond:", "Preview background:"));
        general.Controls.Add(_background);
        general.Controls.Add(Label("Taal:", "Language:"));
        general.Controls.Add(_language);
        var taalHint = new Label { AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(3, 2, 3, 3) };
        Loc.Bind(taalHint, "De taal wisselt meteen, zonder herstart.", "The language changes immediately, without a restart.");
        // The grid fills two columns row by row, so this empty label takes the left cell and puts
        // the hint under the language box.
        general.Controls.Add(new Label { AutoSize = true });
        general.Controls.Add(taalHint);

        var updates = Grid(1);
        updates.Controls.Add(_check);
        updates.Controls.Add(_beta);
        updates.Controls.Add(_alpha);
        var testHint = new Label { AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(3, 6, 3, 10) };
        Loc.Bind(testHint, "Alpha- en bètaversies zijn testversies en kunnen onstabiel zijn.", "Alpha and beta versions are test versions and can be unstable.");
        updates.Controls.Add(testHint);
        var checkNow = new Button { AutoSize = true, MinimumSize = new(120, 0) };
        Loc.Bind(checkNow, "Nu controleren...", "Check now...");
        // Uses the current check box states rather than the saved settings, so ticking beta and
        // clicking here includes beta versions before OK is pressed.
        checkNow.Click += (_, _) => new XDecoration.Core.Update.UpdateWindow(
            new XDecoration.Core.Update.UpdateOptions
            {
                ProductName = "X-Decoration Studio",
                DisplayVersion = AppInfo.DisplayVersion,
                Icon = AppInfo.AppIconFull(),
                Beta = _beta.Checked,
                Alpha = _alpha.Checked
            }).Show(this);
        updates.Controls.Add(checkNow);

        AddTab(general, "Algemeen", "General");
        AddTab(updates, "Updates", "Updates");
        _tabs.Height = 190; _tabs.Width = 460;
        // Index 1 is the Updates page, the second one added.
        if (updatesTab) _tabs.SelectedIndex = 1;

        _help.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _help.Location = new(_tabs.Width - _help.Width - 8, 2);

        var ok = new Button { DialogResult = DialogResult.OK, AutoSize = true, MinimumSize = new(88, 0) };
        var cancel = new Button { DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new(88, 0) };
        Loc.Bind(ok, "OK", "OK");
        Loc.Bind(cancel, "Annuleren", "Cancel");
        ok.Click += (_, _) =>
        {
            s.Author = _author.Text.Trim();
            if (_background.SelectedIndex >= 0)
                s.Background = Enum.GetValues<PreviewBackground>()[_background.SelectedIndex];
            s.CheckUpdates = _check.Checked;
            s.UpdateBeta = _beta.Checked;
            s.UpdateAlpha = _alpha.Checked;
        };

        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 12, 0, 0)
        };
        // With right-to-left flow the first control added sits rightmost, so Cancel ends up to the
        // right of OK.
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);

        var outer = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill };
        outer.Controls.Add(_tabs);
        outer.Controls.Add(buttons);
        Controls.Add(outer);
        Controls.Add(_help);
        // Added after the layout and brought to the front so the sign draws over the tab strip
        // instead of behind it.
        _help.BringToFront();

        Shown += (_, _) => PlaceHelp(_tabs);
        Resize += (_, _) => PlaceHelp(_tabs);
        AcceptButton = ok;
        CancelButton = cancel;
        // A stored background that is not among the enum values gives IndexOf -1, which Math.Max
        // turns into the first entry.
        _background.SelectedIndex = Math.Max(0, Array.IndexOf(Enum.GetValues<PreviewBackground>(), s.Background));
        // The language handler is attached only after this, so the initial selection neither saves
        // nor switches the language.
        _language.SelectedIndex = (int)s.Language;
        _loading = false;
        // Wisselt de taal meteen, zonder dat er op OK gedrukt hoeft te worden.
        _language.SelectedIndexChanged += (_, _) =>
        {
            if (_loading || _language.SelectedIndex < 0) return;
            // The cast relies on item position i in FillLanguage matching LanguageChoice value i.
            _s.Language = (LanguageChoice)_language.SelectedIndex;
            _s.Save();
            Loc.SetChoice(_s.Language);
        };
    }

    private void FillBackground()
    {
        _background.Items.Clear();
        foreach (var b in Enum.GetValues<PreviewBackground>())
            _background.Items.Add(LocEnumConverter.Display(b.ToString()));
    }

    private void FillLanguage()
    {
        _language.Items.Clear();
        // Language names stay in their own language; only the automatic entry is translated.
        _language.Items.AddRange([Loc.T("Automatisch (taal van Windows)", "Automatic (Windows language)"), "Nederlands", "English"]);
    }

    private void AddTab(Control content, string nl, string en)
    {
        var page = new TabPage { UseVisualStyleBackColor = false, BackColor = SystemColors.Window, Padding = new Padding(8) };
        Loc.Bind(page, nl, en);
        content.Location = new Point(8, 8);
        page.Controls.Add(content);
        _tabs.TabPages.Add(page);
    }

    private static TableLayoutPanel Grid(int columns) => new()
    {
        ColumnCount = columns,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        BackColor = SystemColors.Window
    };

    private static Label Label(string nl, string en)
    {
        var l = new Label { AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 12, 3) };
        Loc.Bind(l, nl, en);
        return l;
    }

    private void PlaceHelp(TabControl tabs)
    {
        // GetTabRect needs a created handle, so calls before the form has one are skipped.
        if (tabs.TabCount == 0 || !tabs.IsHandleCreated) return;
        var r = tabs.GetTabRect(0);
        var origin = PointToClient(tabs.PointToScreen(Point.Empty));
        // The tab control's origin is mapped to form coordinates via the screen. The sign sits 8
        // pixels in from the right edge and is centred on the first tab header; a header at Top 2
        // with height 24 and a 16-pixel sign gives Y = origin.Y + 6.
        _help.Location = new(origin.X + tabs.Width - _help.Width - 8, origin.Y + r.Top + (r.Height - _help.Height) / 2);
    }
}
