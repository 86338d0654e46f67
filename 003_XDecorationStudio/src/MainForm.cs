/*
 * Main editor window of the decoration studio. It holds one DecorationPackage at a time in _pkg
 * and shows it three ways: the manifest in the left property grid, the layers in a list with a
 * grid for the selected layer, and a live preview in between. Edits from either grid or from
 * LiveEdit go through MarkDirty, which marks the title unsaved and restarts a short timer. When
 * that timer ticks, the preview is rebuilt and, while a trial runs, the real-screen overlay is
 * re-applied. SetPackage is the only place _pkg is assigned; it refreshes the grids, list, preview
 * and trial, then disposes the previous package. View choices, language, last folder and window
 * layout are written back to StudioSettings when they change.
 */
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;
using XDecoration.Core;
using XDecoration.Core.Overlay;
using XDecoration.Core.Package;
using XDecoration.Core.Ui;
using XDecoration.Core.Update;

namespace XDecorationStudio;

internal sealed class MainForm : Form
{
	/// <summary>
	/// Loaded once here. Menu handlers save it at once after each view or language change, and
	/// RememberWindow saves the layout when the form closes.
	/// </summary>
	private readonly StudioSettings _settings = StudioSettings.Load();
	/// <summary>
	/// Reloaded each time the File menu opens. Install checks its built-in entries for an id clash,
	/// so it reflects the last reload.
	/// </summary>
	private readonly PackageLibrary _templates = new();
	/// <summary>
	/// First assigned on the constructor's last line, by TryOpen or NewBlank through SetPackage;
	/// later replaced only by SetPackage.
	/// </summary>
	private DecorationPackage _pkg;
	private bool _dirty;
	/// <summary>
	/// Dutch name the current Id was last derived from. OnInfoChanged compares the Id with the slug
	/// of this text to tell an automatic Id from one the user typed.
	/// </summary>
	private string _autoIdFor = "";

	/// <summary>
	/// The single non-modal update window, or null. ShowUpdates reuses it while it is open, and its
	/// FormClosed handler clears it.
	/// </summary>
	private UpdateWindow? _updateForm;

	private readonly UpdateStartup _updateStartup;

	private readonly SplitContainer _outer, _inner;
	private readonly PropertyGrid _infoGrid = new() { Dock = DockStyle.Fill, ToolbarVisible = false, HelpVisible = true, PropertySort = PropertySort.Categorized };
	private readonly PropertyGrid _layerGrid = new() { Dock = DockStyle.Fill, ToolbarVisible = false, HelpVisible = true, PropertySort = PropertySort.Categorized };
	private readonly ListBox _layers = new() { Dock = DockStyle.Fill, IntegralHeight = false };
	private readonly PreviewControl _preview = new() { Dock = DockStyle.Fill };
	/// <summary>
	/// Debounce for preview rebuilds: MarkDirty stops and restarts it, so a burst of edits leads to
	/// one rebuild 180 ms after the last edit.
	/// </summary>
	private readonly System.Windows.Forms.Timer _rebuildTimer = new() { Interval = 180 };
	private readonly ToolStripMenuItem _tryItem = new("") { ShortcutKeys = Keys.F5 };
	private readonly ToolStripMenuItem _animateItem = new("") { CheckOnClick = true };
	private readonly ToolStripMenuItem _templatesMenu = new(""), _removeImageMenu = new(""), _bgMenu = new(""), _zoomMenu = new(""), _layerAddMenu = new("");
	private readonly ContextMenuStrip _addButtonMenu = new();
	/// <summary>
	/// Throttles full rebuilds during live drags in OnLiveEdit to at most one per 120 ms, with
	/// plain repaints in between.
	/// </summary>
	private readonly System.Diagnostics.Stopwatch _liveClock = System.Diagnostics.Stopwatch.StartNew();
	/// <summary>
	/// Non-null exactly while a trial runs. Both the rebuild tick and SetPackage test it to push
	/// the current package to the overlay again.
	/// </summary>
	private OverlayManager? _trial;
	private ToolStripMenuItem _languageMenu;

	public MainForm(string? file)
	{
		Text = "X-Decoration Studio";
		Icon = AppInfo.AppIconFull();
		// Language is set before BuildMenu and the panels run, because they bind their texts
		// through Loc.
		Loc.Init(_settings.Language);
		Font = SystemFonts.MessageBoxFont;
		AutoScaleMode = AutoScaleMode.Font;
		MinimumSize = new Size(1000, 600);

		_templates.Reload();
		// Image names are read from whatever package is current when the converter asks, sorted,
		// so added or removed images appear without registering again.
		ImageNameConverter.Provider = () => _pkg.Images.Keys.OrderBy(k => k);
		MainMenuStrip = BuildMenu();

		// Both side columns keep their width when the window is resized; only the preview between
		// them grows or shrinks.
		_outer = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, SplitterWidth = 6 };
		_inner = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel2, SplitterWidth = 6 };
		_outer.Panel1.Controls.Add(BuildInfoPanel());
		_outer.Panel2.Controls.Add(_inner);
		_inner.Panel1.Controls.Add(_preview);
		var previewTip = new Label { Dock = DockStyle.Bottom, AutoSize = false, Height = 26, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0), ForeColor = SystemColors.GrayText };
		Loc.Bind(previewTip, "Voorbeeld van een beeldscherm. De onderrand blijft altijd vrij. F5 = proberen op je echte schermen.", "Preview of a screen. The bottom edge always stays free. F5 = try it on your real screens.");
		_inner.Panel1.Controls.Add(previewTip);
		_inner.Panel2.Controls.Add(BuildLayerPanel());
		// The fill container goes in before the menu strip, so the strip is docked first at the
		// top and the split area takes the remaining space.
		Controls.Add(_outer);
		Controls.Add(MainMenuStrip);

		PlaceOnLastScreen();
		// Column widths wait for Load, so the containers have a real size for the clamps in
		// ApplyColumnWidths.
		Load += (_, _) => ApplyColumnWidths();

		_preview.Background = _settings.Background;
		_preview.Zoom = _settings.ZoomPercent / 100f;
		_preview.Animate = _settings.Animate;
		_animateItem.Checked = _settings.Animate;

		_rebuildTimer.Tick += (_, _) =>
		{
			// Stopped first so each restart from MarkDirty gives exactly one tick.
			_rebuildTimer.Stop();
			_preview.Rebuild();
			if (_trial != null) StartTrial();
		};

		// Runs OnInfoChanged first so a derived Id is in place before the title and preview are
		// updated.
		_infoGrid.PropertyValueChanged += (_, e) => { OnInfoChanged(e); MarkDirty(); _preview.Invalidate(); };
		// The list is rebuilt with its selection kept, so each item's displayed text is read again
		// after a property change.
		_layerGrid.PropertyValueChanged += (_, _) => { RefreshLayerList(true); MarkDirty(); };
		_layers.SelectedIndexChanged += (_, _) => _layerGrid.SelectedObject = EditorAwareObject.Wrap(_layers.SelectedItem);

		// Both events are static; Dispose unhooks them again.
		LiveEdit.Changed += OnLiveEdit;
		Loc.Changed += OnLanguageChanged;

		// The options factory is called each time the options are needed, so the current beta and
		// alpha settings are used. The second argument reads the check-for-updates setting, and
		// the third supplies this form as owner.
		_updateStartup = new UpdateStartup(
			UpdateOptionsNow, () => _settings.CheckUpdates, () => this);
		Shown += (_, _) => _updateStartup.Start();

		// A file that fails to open has already been reported by TryOpen; the editor then starts
		// blank, so _pkg is always set once construction ends.
		if (file == null || !TryOpen(file)) NewBlank();
	}

	/// <summary>
	/// Builds fresh options on each call, so changed beta and alpha settings take effect without
	/// restarting.
	/// </summary>
	private UpdateOptions UpdateOptionsNow() => new()
	{
		ProductName = "X-Decoration Studio",
		DisplayVersion = AppInfo.DisplayVersion,
		Icon = AppInfo.AppIconFull(),
		Beta = _settings.UpdateBeta,
		Alpha = _settings.UpdateAlpha,
		OpenSettings = ShowSettingsUpdates,
	};

	private void OnLanguageChanged()
	{
		// Loc.Changed is static and can fire after the form is disposed.
		if (IsDisposed) return;
		// Rebuilds the menus filled in code, wraps a new PackageInfo for the info grid, and
		// reloads the layer list and its grid so every generated text follows the new language.
		FillLayerAddMenus();
		FillBackgroundMenu();
		FillLanguageMenu();
		UpdateViewChecks();
		_infoGrid.SelectedObject = EditorAwareObject.Wrap(new PackageInfo(_pkg.Manifest));
		RefreshLayerList(true);
		_layerGrid.SelectedObject = EditorAwareObject.Wrap(_layers.SelectedItem);
		UpdateTitle();
	}

	/// <summary>
	/// Creates a menu item whose text is bound to a Dutch and an English text through Loc.Bind. The
	/// click handler may be left out for submenu headers.
	/// </summary>
	private static ToolStripMenuItem Item(string nl, string en, EventHandler? click = null, Keys keys = Keys.None)
	{
		var item = new ToolStripMenuItem("", null!, click!);
		if (keys != Keys.None) item.ShortcutKeys = keys;
		Loc.Bind(item, nl, en);
		return item;
	}

	private MenuStrip BuildMenu()
	{
		var main = new MenuStrip();

		var file = Item("&Bestand", "&File");
		// A blank package replaces the current one only after ConfirmDiscard allows it.
		file.DropDownItems.Add(Item("Nieuw", "New", (_, _) => { if (ConfirmDiscard()) NewBlank(); }, Keys.Control | Keys.N));
		Loc.Bind(_templatesMenu, "Nieuw van sjabloon", "New from template");
		file.DropDownItems.Add(_templatesMenu);
		file.DropDownItems.Add(Item("Openen...", "Open...", (_, _) => OpenDialog(), Keys.Control | Keys.O));
		file.DropDownItems.Add(new ToolStripSeparator());
		file.DropDownItems.Add(Item("Opslaan", "Save", (_, _) => Save(false), Keys.Control | Keys.S));
		file.DropDownItems.Add(Item("Opslaan als...", "Save as...", (_, _) => Save(true), Keys.Control | Keys.Shift | Keys.S));
		file.DropDownItems.Add(Item("Installeren in X-Decoration", "Install in X-Decoration", (_, _) => Install(), Keys.Control | Keys.I));
		file.DropDownItems.Add(Item("Voorbeeldafbeelding opslaan...", "Save preview image...", (_, _) => ExportPng()));
		file.DropDownItems.Add(new ToolStripSeparator());
		var settingsItem = Item("Instellingen...", "Settings...", (_, _) => ShowSettings(), Keys.Control | Keys.Oemcomma);
		settingsItem.ShortcutKeyDisplayString = "Ctrl+,";
		file.DropDownItems.Add(settingsItem);
		file.DropDownItems.Add(new ToolStripSeparator());
		file.DropDownItems.Add(Item("Afsluiten", "Exit", (_, _) => Close()));
		// The template list is built each time the File menu opens, so packages added since
		// start-up are listed.
		file.DropDownOpening += (_, _) => FillTemplates();
		main.Items.Add(file);

		var layer = Item("&Laag", "&Layer");
		Loc.Bind(_layerAddMenu, "Laag toevoegen", "Add layer");
		layer.DropDownItems.Add(_layerAddMenu);
		layer.DropDownItems.Add(Item("Laag dupliceren", "Duplicate layer", (_, _) => DuplicateLayer(), Keys.Control | Keys.D));
		layer.DropDownItems.Add(Item("Laag verwijderen", "Delete layer", (_, _) => RemoveLayer()));
		layer.DropDownItems.Add(new ToolStripSeparator());
		layer.DropDownItems.Add(Item("Omhoog in de lijst (eerder tekenen)", "Up in the list (drawn earlier)", (_, _) => MoveLayer(-1), Keys.Control | Keys.Up));
		layer.DropDownItems.Add(Item("Omlaag in de lijst (later tekenen)", "Down in the list (drawn later)", (_, _) => MoveLayer(1), Keys.Control | Keys.Down));
		main.Items.Add(layer);
		FillLayerAddMenus();

		var images = Item("&Afbeeldingen", "&Images");
		images.DropDownItems.Add(Item("Afbeelding toevoegen...", "Add image...", (_, _) => AddImage()));
		Loc.Bind(_removeImageMenu, "Afbeelding verwijderen", "Remove image");
		images.DropDownItems.Add(_removeImageMenu);
		images.DropDownOpening += (_, _) => FillRemoveImages();
		main.Items.Add(images);

		var view = Item("B&eeld", "&View");
		Loc.Bind(_bgMenu, "Achtergrond", "Background");
		Loc.Bind(_zoomMenu, "Zoom", "Zoom");
		Loc.Bind(_animateItem, "Animatie", "Animation");
		Loc.Bind(_tryItem, "Proberen op scherm", "Try on screen");
		FillBackgroundMenu();
		// Each zoom handler captures its own pct. UpdateViewChecks later finds the checked item by
		// comparing its "N%" text.
		foreach (var pct in new[] { 50, 75, 100, 150, 200 })
		{
			_zoomMenu.DropDownItems.Add(new ToolStripMenuItem($"{pct}%", null, (_, _) =>
			{
				_preview.Zoom = pct / 100f;
				_settings.ZoomPercent = pct;
				_settings.Save();
				UpdateViewChecks();
			}));
		}
		// Animation is applied to the preview and saved together whenever the check mark changes.
		_animateItem.CheckedChanged += (_, _) =>
		{
			_preview.Animate = _animateItem.Checked;
			_settings.Animate = _animateItem.Checked;
			_settings.Save();
		};
		_tryItem.Click += (_, _) => ToggleTrial();
		view.DropDownItems.AddRange(new ToolStripItem[] { _bgMenu, _zoomMenu, _animateItem, new ToolStripSeparator(), _tryItem });
		view.DropDownOpening += (_, _) => UpdateViewChecks();
		main.Items.Add(view);

		var help = Item("&Help", "&Help");
		_languageMenu = Item("&Taal", "&Language");
		help.DropDownItems.Add(_languageMenu);
		FillLanguageMenu();
		help.DropDownItems.Add(new ToolStripSeparator());
		help.DropDownItems.Add(Item("X-Decoration website", "X-Decoration website", (_, _) => AppLinks.OpenWebsite()));
		help.DropDownItems.Add(Item("X-Decoration documentatie", "X-Decoration documentation", (_, _) => AppLinks.OpenDocumentation()));
		help.DropDownItems.Add(new ToolStripSeparator());
		help.DropDownItems.Add(Item("Controleren op updates...", "Check for updates...", (_, _) => ShowUpdates()));
		var about = new ToolStripMenuItem("", null!, (_, _) => { using var dl = new AboutDialog(() => AppInfo.Identity); dl.ShowDialog(this); });
		Loc.Bind(about, "Over {0}...", "About {0}...", "X-Decoration Studio");
		help.DropDownItems.Add(about);
		main.Items.Add(help);
		return main;
	}

	/// <summary>
	/// Fills the Add layer submenu and the Add button's drop-down with the same entries from
	/// Layer.Types. The factory runs at click time, so each click adds a new layer instance. Both
	/// lists are cleared first because a language change calls this again.
	/// </summary>
	private void FillLayerAddMenus()
	{
		_layerAddMenu.DropDownItems.Clear();
		_addButtonMenu.Items.Clear();
		foreach (var (name, make) in Layer.Types)
		{
			_layerAddMenu.DropDownItems.Add(new ToolStripMenuItem(name, null, (_, _) => AddLayer(make())));
			_addButtonMenu.Items.Add(name, null, (_, _) => AddLayer(make()));
		}
	}

	private void FillLanguageMenu()
	{
		_languageMenu.DropDownItems.Clear();
		// Check marks are set only when the menu is built, which happens at construction and on
		// each language change.
		AddLanguageItem(Loc.T("Automatisch (taal van Windows)", "Automatic (Windows language)"), LanguageChoice.Automatic);
		AddLanguageItem("Nederlands", LanguageChoice.Dutch);
		AddLanguageItem("English", LanguageChoice.English);
	}

	private void FillBackgroundMenu()
	{
		_bgMenu.DropDownItems.Clear();
		foreach (var bg in Enum.GetValues<PreviewBackground>())
		{
			_bgMenu.DropDownItems.Add(new ToolStripMenuItem(bg.ToString().Display(), null, (_, _) =>
			{
				_preview.Background = bg;
				_settings.Background = bg;
				_settings.Save();
				UpdateViewChecks();
			}) { Tag = bg });
		}
	}

	private void ShowUpdates()
	{
		// A window that is still open is brought forward instead of opening a second one.
		if (_updateForm is { IsDisposed: false }) { _updateForm.Activate(); return; }
		_updateForm = new UpdateWindow(UpdateOptionsNow());
		_updateForm.FormClosed += (_, _) => _updateForm = null;
		_updateForm.Show(this);
	}

	private void UpdateViewChecks()
	{
		foreach (ToolStripMenuItem mi in _bgMenu.DropDownItems)
			mi.Checked = mi.Tag is PreviewBackground bg && bg == _preview.Background;
		foreach (ToolStripMenuItem mi in _zoomMenu.DropDownItems)
			mi.Checked = mi.Text == $"{Math.Round(_preview.Zoom * 100)}%";
	}

	// ---- Lagenlijst en eigenschappen ---------------------------------------

	private Control BuildInfoPanel()
	{
		// One auto-height header row, then the manifest grid fills the rest.
		var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(6) };
		t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		t.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		t.Controls.Add(Header("Versiering", "Decoration", "studio-versiering"));
		t.Controls.Add(_infoGrid);
		return t;
	}

	private Control BuildLayerPanel()
	{
		// Five rows: header, button bar, layer list at 28% of the free height, properties header,
		// and the layer grid at 72%.
		var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(6) };
		t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		t.RowStyles.Add(new RowStyle(SizeType.Percent, 28));
		t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		t.RowStyles.Add(new RowStyle(SizeType.Percent, 72));
		t.Controls.Add(Header("Lagen (bovenste wordt eerst getekend)", "Layers (the top one is drawn first)", "studio-lagen"));

		var buttons = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill, WrapContents = true, Margin = new Padding(0, 0, 0, 4) };
		var addBtn = new Button { AutoSize = true };
		Loc.Bind(addBtn, "Toevoegen ▾", "Add ▾");
		// Opens the add menu just below the button's lower edge.
		addBtn.Click += (_, _) => _addButtonMenu.Show(addBtn, new System.Drawing.Point(0, addBtn.Height));
		var up = new Button { Text = "▲", AutoSize = true, MinimumSize = new Size(30, 0) };
		up.Click += (_, _) => MoveLayer(-1);
		var down = new Button { Text = "▼", AutoSize = true, MinimumSize = new Size(30, 0) };
		down.Click += (_, _) => MoveLayer(1);
		var dup = new Button { AutoSize = true };
		Loc.Bind(dup, "Dupliceren", "Duplicate");
		dup.Click += (_, _) => DuplicateLayer();
		var del = new Button { AutoSize = true };
		Loc.Bind(del, "Verwijderen", "Delete");
		del.Click += (_, _) => RemoveLayer();
		buttons.Controls.AddRange(new Control[] { addBtn, up, down, dup, del });
		t.Controls.Add(buttons);

		t.Controls.Add(_layers);
		t.Controls.Add(Header("Eigenschappen van de laag", "Layer properties", "studio-eigenschappen"));
		t.Controls.Add(_layerGrid);
		return t;
	}

	// ---- Kolommen en vensterpositie ----------------------------------------

	private void PlaceOnLastScreen()
	{
		// Uses the screen saved at last close if it is still attached; otherwise the primary
		// screen, then the first screen found.
		var screen = Screen.AllScreens.FirstOrDefault(s => s.DeviceName == _settings.LastScreen)
			?? Screen.PrimaryScreen ?? Screen.AllScreens[0];
		var area = screen.WorkingArea;
		StartPosition = FormStartPosition.Manual;
		// Restore bounds are 80% of the working area, centred. For a 1920×1040 area that is x+192,
		// y+104, 1536×832. The window then opens maximized on that screen.
		Bounds = new Rectangle(
			area.X + area.Width / 10, area.Y + area.Height / 10,
			area.Width * 8 / 10, area.Height * 8 / 10);
		WindowState = FormWindowState.Maximized;
	}

	private void ApplyColumnWidths()
	{
		// Saved widths are in 96-dpi pixels, so at 144 dpi the scale is 1.5 and the default left
		// width of 340 becomes 510 pixels.
		float scale = Dpi.Of(this) / 96f;
		// Breedten staan in pixels bij 96 dpi, zodat ze per scherm
		// hetzelfde uitpakken.
		int leftPx = (int)((_settings.LeftColumnWidth > 0 ? _settings.LeftColumnWidth : 340) * scale);
		int rightPx = (int)((_settings.RightColumnWidth > 0 ? _settings.RightColumnWidth : 420) * scale);
		try
		{
			// Left column is at least 200 pixels and leaves 500 for the rest. Math.Max keeps the
			// upper bound from dropping below 200 in a narrow window, because Math.Clamp throws
			// when min exceeds max.
			_outer.SplitterDistance = Math.Clamp(leftPx, 200, Math.Max(200, _outer.Width - 500));
			// The inner distance is the preview width. For an inner width of 1400, a right column
			// of 630 and a splitter of 6, it is 764. The preview keeps at least 200 pixels and the
			// right column at least 220.
			_inner.SplitterDistance = Math.Clamp(
				_inner.Width - rightPx - _inner.SplitterWidth, 200, Math.Max(200, _inner.Width - 220));
		}
		catch (InvalidOperationException) { /* venster te klein */ }
	}

	private void RememberWindow()
	{
		// Inverse of ApplyColumnWidths: dividing by the scale stores widths in 96-dpi pixels. The
		// right width comes from Panel2, because the inner splitter distance is the preview width.
		float scale = Dpi.Of(this) / 96f;
		_settings.LastScreen = Screen.FromControl(this).DeviceName;
		_settings.LeftColumnWidth = (int)(_outer.SplitterDistance / scale);
		_settings.RightColumnWidth = (int)(_inner.Panel2.Width / scale);
		_settings.Save();
	}

	/// <summary>Sectieheader met een help-knop ernaast, in de stijl van X-Decoration Settings.</summary>
	private static Control Header(string nl, string en, string anchor)
	{
		// Bold label built on the message-box font. HelpSign receives the anchor text next to it.
		var lbl = new Label { AutoSize = true, Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold), Margin = new Padding(0, 6, 4, 4), Anchor = AnchorStyles.Left };
		Loc.Bind(lbl, nl, en);
		var panel = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = Padding.Empty, Anchor = AnchorStyles.Left };
		panel.Controls.Add(lbl);
		var help = new HelpSign(anchor) { Margin = new Padding(2, 4, 3, 3) };
		panel.Controls.Add(help);
		return panel;
	}

	// ---- Bestand en pakket -------------------------------------------------

	private void SetPackage(DecorationPackage pkg, bool dirty)
	{
		var old = _pkg;
		// _pkg is set before the grids, list and preview are refreshed, because they and the
		// image-name provider read it.
		_pkg = pkg;
		// Any Id that equals the slug of this name is treated as automatic by OnInfoChanged.
		_autoIdFor = pkg.Manifest.Name.Nl;
		_infoGrid.SelectedObject = EditorAwareObject.Wrap(new PackageInfo(pkg.Manifest));
		RefreshLayerList(false);
		// The first layer is selected so the layer grid shows something at once.
		if (_layers.Items.Count > 0) _layers.SelectedIndex = 0;
		_preview.Package = pkg;
		_dirty = dirty;
		UpdateTitle();
		// A running trial is pointed at the new package before the old one is disposed.
		if (_trial != null) StartTrial();
		// The old package is disposed last, after nothing here refers to it. The reference check
		// stops a package set twice from being disposed while still in use.
		if (old != null && !ReferenceEquals(old, pkg)) old.Dispose();
	}

	private void NewBlank()
	{
		var pkg = new DecorationPackage();
		pkg.Manifest.Name = new LocalizedText { Nl = "Nieuwe versiering", En = "New decoration" };
		pkg.Manifest.Id = "nieuwe-versiering";
		pkg.Manifest.Author = _settings.Author;
		// Starts with one tinsel layer, and is not dirty, so closing at once asks nothing.
		pkg.Manifest.Layers.Add(new TinselLayer());
		SetPackage(pkg, false);
	}

	private void FillTemplates()
	{
		_templatesMenu.DropDownItems.Clear();
		_templates.Reload();
		foreach (var tpl in _templates.Sorted)
		{
			// Packages that are not built in get an " (own)" marker in the current language.
			_templatesMenu.DropDownItems.Add(new ToolStripMenuItem(tpl.DisplayName + (tpl.IsBuiltIn ? "" : Loc.T(" (eigen)", " (own)")),
				null, (_, _) => NewFromTemplate(tpl)));
		}
		if (_templatesMenu.DropDownItems.Count == 0)
			_templatesMenu.DropDownItems.Add(new ToolStripMenuItem(Loc.T("(geen sjablonen gevonden)", "(no templates found)")) { Enabled = false });
	}

	private void NewFromTemplate(DecorationPackage template)
	{
		if (!ConfirmDiscard()) return;
		// Works on a clone so the library copy stays untouched. A cleared SourcePath makes the
		// next Save ask for a file.
		var pkg = template.Clone();
		pkg.IsBuiltIn = false;
		pkg.SourcePath = "";
		// Name becomes "My " plus the lowercased template name in each language. The Id is derived
		// from the Dutch name and the version is reset to 1.0.
		pkg.Manifest.Name = new LocalizedText { Nl = "Mijn " + template.Manifest.Name.Nl.ToLowerInvariant(), En = "My " + template.Manifest.Name.En.ToLowerInvariant() };
		pkg.Manifest.Id = DecorationPackage.Slug(pkg.Manifest.Name.Nl);
		pkg.Manifest.Author = _settings.Author;
		pkg.Manifest.Version = "1.0";
		// Marked dirty so the new package is offered for saving before it is discarded.
		SetPackage(pkg, true);
	}

	private void OpenDialog()
	{
		if (!ConfirmDiscard()) return;
		using var dlg = new OpenFileDialog
		{
			Title = Loc.T("Versiering openen", "Open decoration"),
			Filter = Loc.T("X-Decoration-versieringen (*.xdeco)|*.xdeco", "X-Decoration decorations (*.xdeco)|*.xdeco"),
			InitialDirectory = Directory.Exists(_settings.LastFolder) ? _settings.LastFolder : PackageLibrary.UserFolder,
		};
		if (dlg.ShowDialog(this) == DialogResult.OK) TryOpen(dlg.FileName);
	}

	private bool TryOpen(string path)
	{
		try
		{
			var pkg = DecorationPackage.Load(path);
			// Files from the built-in folder lose their path, so Save opens a dialog instead of
			// writing back into that folder.
			if (path.StartsWith(PackageLibrary.BuiltInFolder, StringComparison.OrdinalIgnoreCase)) pkg.SourcePath = "";
			SetPackage(pkg, false);
			_settings.LastFolder = Path.GetDirectoryName(path) ?? "";
			_settings.Save();
			return true;
		}
		catch (Exception ex)
		{
			CoreLog.Error("Openen mislukt: " + path, ex);
			MessageBox.Show(this, Loc.F("Dit bestand kon niet worden geopend.\n\n{0}", "This file could not be opened.\n\n{0}", ex.Message), "X-Decoration Studio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return false;
		}
	}

	private bool Save(bool saveAs)
	{
		string path = _pkg.SourcePath;
		// A dialog is shown for Save As, for a package without a path, or when the source is a
		// folder rather than a .xdeco file.
		if (saveAs || string.IsNullOrEmpty(path) || Directory.Exists(path))
		{
			using var dlg = new SaveFileDialog
			{
				Title = Loc.T("Versiering opslaan", "Save decoration"),
				Filter = Loc.T("X-Decoration-versieringen (*.xdeco)|*.xdeco", "X-Decoration decorations (*.xdeco)|*.xdeco"),
				FileName = _pkg.Id + ".xdeco",
				InitialDirectory = Directory.Exists(_settings.LastFolder) ? _settings.LastFolder : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
			};
			if (dlg.ShowDialog(this) != DialogResult.OK) return false;
			path = dlg.FileName;
		}
		try
		{
			_pkg.Save(path);
			_settings.LastFolder = Path.GetDirectoryName(path) ?? "";
			_settings.Save();
			// Dirty is cleared only after a successful write; a failed save keeps the changes
			// marked.
			_dirty = false;
			UpdateTitle();
			return true;
		}
		catch (Exception ex)
		{
			CoreLog.Error("Opslaan mislukt: " + path, ex);
			MessageBox.Show(this, Loc.F("Opslaan is mislukt.\n\n{0}", "Saving failed.\n\n{0}", ex.Message), "X-Decoration Studio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return false;
		}
	}

	private void Install()
	{
		try
		{
			Directory.CreateDirectory(PackageLibrary.UserFolder);
			string target = Path.Combine(PackageLibrary.UserFolder, _pkg.Id + ".xdeco");
			// A built-in package with the same Id would be replaced in X-Decoration, so the user
			// must confirm first.
			if (_templates.All.FirstOrDefault(p => p.IsBuiltIn && p.Id == _pkg.Id) != null)
			{
				if (MessageBox.Show(this, Loc.F("Er is al een ingebouwde versiering met id \"{0}\". Jouw versie vervangt die in X-Decoration.\n\nDoorgaan? (Kies Nee en geef de versiering bij Id een andere naam.)", "There is already a built-in decoration with id \"{0}\". Your version will replace it in X-Decoration.\n\nContinue? (Choose No and give the decoration another Id.)", _pkg.Id),
					"X-Decoration Studio", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
			}
			// A clone is written to the user library and disposed at once. The edited package and
			// its dirty flag are not changed.
			using (var copy = _pkg.Clone()) copy.Save(target);
			MessageBox.Show(this, Loc.F("\"{0}\" staat nu in X-Decoration.\n\nKies hem in het menu van X-Decoration in het systeemvak of in Instellingen.", "\"{0}\" is now in X-Decoration.\n\nChoose it in the X-Decoration menu in the notification area or in Settings.", _pkg.DisplayName), "X-Decoration Studio", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}
		catch (Exception ex)
		{
			CoreLog.Error("Installeren mislukt", ex);
			MessageBox.Show(this, Loc.F("Installeren is mislukt.\n\n{0}", "Installing failed.\n\n{0}", ex.Message), "X-Decoration Studio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}
	}

	private void ExportPng()
	{
		using var dlg = new SaveFileDialog
		{
			Title = Loc.T("Voorbeeldafbeelding opslaan", "Save preview image"),
			Filter = Loc.T("PNG-afbeelding (*.png)|*.png", "PNG image (*.png)|*.png"),
			FileName = _pkg.Id + ".png",
		};
		if (dlg.ShowDialog(this) != DialogResult.OK) return;
		try
		{
			// Renders a 1600×900 image at 1.5 times the current preview zoom, with the current
			// background.
			using var bmp = PreviewControl.RenderToBitmap(_pkg, 1600, 900, 1.5f * _preview.Zoom, _preview.Background, 85f);
			bmp.Save(dlg.FileName, System.Drawing.Imaging.ImageFormat.Png);
		}
		catch (Exception ex)
		{
			CoreLog.Error("Voorbeeldafbeelding opslaan mislukt", ex);
			MessageBox.Show(this, ex.Message, "X-Decoration Studio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}
	}

	private bool ConfirmDiscard()
	{
		if (!_dirty) return true;
		var r = MessageBox.Show(this, Loc.F("Wijzigingen in \"{0}\" opslaan?", "Save changes to \"{0}\"?", _pkg.DisplayName), "X-Decoration Studio", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
		// No discards; Yes continues only if Save succeeds; Cancel, or a cancelled or failed save,
		// keeps the package.
		return r == DialogResult.No || (r == DialogResult.Yes && Save(false));
	}

	private void MarkDirty()
	{
		_dirty = true;
		UpdateTitle();
		// Stop and Start restart the full 180 ms interval.
		_rebuildTimer.Stop();
		_rebuildTimer.Start();
	}

	private void UpdateTitle()
	{
		// Shows the file name when the package came from a file. Otherwise, including a folder
		// source, it shows the display name. A trailing asterisk marks unsaved changes.
		string name = string.IsNullOrEmpty(_pkg.SourcePath) || Directory.Exists(_pkg.SourcePath) ? _pkg.DisplayName : Path.GetFileName(_pkg.SourcePath);
		Text = "X-Decoration Studio – " + name + (_dirty ? " *" : "");
	}

	/// <summary>Sleepen van de schuiver: de eigenschappenlijst volgt mee.</summary>
	private void OnLiveEdit()
	{
		if (IsDisposed) return;
		MarkDirty();
		RefreshSelectedGridRow(_layerGrid);
		// Rebuilds at most once per 120 ms while dragging; in between it only repaints with the
		// current build.
		if (_liveClock.ElapsedMilliseconds > 120)
		{
			_liveClock.Restart();
			_preview.Rebuild();
		}
		else
		{
			_preview.Invalidate();
		}
	}

	private static void RefreshSelectedGridRow(PropertyGrid grid)
	{
		try
		{
			var row = grid.SelectedGridItem;
			// The row's Refresh method is looked up by name at run time. If it does not exist the
			// null-conditional chain skips it, and any exception is ignored.
			row?.GetType().GetMethod("Refresh", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null)?.Invoke(row, null);
		}
		catch { }
		// After the row, the visible edit box and all child controls are brought up to date, so
		// the grid shows the dragged value at once.
		UpdateEditText(grid);
		InvalidateAll(grid);
	}

	private static void UpdateEditText(PropertyGrid grid)
	{
		try
		{
			var row = grid.SelectedGridItem;
			// Only Color values have their text pushed into the edit box; other types return
			// unchanged.
			if (row is null || row.PropertyDescriptor is null || row.Value is not Color) return;
			string? text = row.PropertyDescriptor.Converter.ConvertToString(row.Value);
			if (text is null) return;
			var box = FindEditBox(grid);
			// Writes only when the text differs, so the box is not reset needlessly.
			if (box != null && box.Text != text) box.Text = text;
		}
		catch { }
	}

	private static TextBox? FindEditBox(Control c)
	{
		// Depth-first search that returns the first visible TextBox, or null when there is none.
		foreach (Control child in c.Controls)
		{
			if (child is TextBox { Visible: true } box) return box;
			if (FindEditBox(child) is { } found) return found;
		}
		return null;
	}

	private static void InvalidateAll(Control c)
	{
		c.Invalidate();
		foreach (Control child in c.Controls) InvalidateAll(child);
	}

	// ---- Pakketeigenschappen -----------------------------------------------

	private void OnInfoChanged(PropertyValueChangedEventArgs e)
	{
		var m = _pkg.Manifest;
		// Matches the Name row itself and its sub-rows, because the localized name is edited per
		// language under Name.
		if (e.ChangedItem?.PropertyDescriptor?.Name == "Name" || e.ChangedItem?.Parent?.PropertyDescriptor?.Name == "Name")
		{
			// An Id still equal to the slug of the previous name, or an empty Id, follows the new
			// name. An Id the user typed differently is kept.
			if (m.Id == DecorationPackage.Slug(_autoIdFor) || string.IsNullOrEmpty(m.Id))
				m.Id = DecorationPackage.Slug(m.Name.Nl);
			_autoIdFor = m.Name.Nl;
			// Refreshed so the derived Id shows in the grid at once.
			_infoGrid.Refresh();
		}
	}

	// ---- Lagen -------------------------------------------------------------

	private void RefreshLayerList(bool keepSelection)
	{
		int i = _layers.SelectedIndex;
		_layers.BeginUpdate();
		_layers.Items.Clear();
		foreach (var l in _pkg.Manifest.Layers) _layers.Items.Add(l);
		_layers.EndUpdate();
		// Selection is restored only if the old index still exists in the new list.
		if (keepSelection && i >= 0 && i < _layers.Items.Count) _layers.SelectedIndex = i;
		// With nothing selected the layer grid is cleared, so it never edits a layer that has been
		// removed.
		if (_layers.SelectedIndex < 0) _layerGrid.SelectedObject = null;
	}

	private void AddLayer(Layer l)
	{
		_pkg.Manifest.Layers.Add(l);
		RefreshLayerList(false);
		// The new layer is added at the end of the list, so it is drawn last, and becomes the
		// selection.
		_layers.SelectedIndex = _layers.Items.Count - 1;
		MarkDirty();
	}

	private void DuplicateLayer()
	{
		if (_layers.SelectedItem is not Layer l) return;
		int i = _layers.SelectedIndex;
		// The clone goes directly after the original and takes the selection.
		_pkg.Manifest.Layers.Insert(i + 1, l.Clone());
		RefreshLayerList(false);
		_layers.SelectedIndex = i + 1;
		MarkDirty();
	}

	private void RemoveLayer()
	{
		if (_layers.SelectedItem is not Layer l) return;
		if (MessageBox.Show(this, Loc.F("Laag \"{0}\" verwijderen?", "Delete layer \"{0}\"?", l.TypeName), "X-Decoration Studio", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
		int i = _layers.SelectedIndex;
		_pkg.Manifest.Layers.RemoveAt(i);
		RefreshLayerList(false);
		// Keeps the same position where possible: removing index 2 of 3 leaves 2 items and selects
		// index Math.Min(2, 1) = 1. An empty list leaves no selection.
		if (_layers.Items.Count > 0) _layers.SelectedIndex = Math.Min(i, _layers.Items.Count - 1);
		MarkDirty();
	}

	private void MoveLayer(int delta)
	{
		int i = _layers.SelectedIndex, j = i + delta;
		var list = _pkg.Manifest.Layers;
		// Returns without a change when no layer is selected (i is -1) or the move would leave the
		// list, such as up from index 0.
		if (i < 0 || j < 0 || j >= list.Count) return;
		(list[i], list[j]) = (list[j], list[i]);
		RefreshLayerList(false);
		_layers.SelectedIndex = j;
		MarkDirty();
	}

	// ---- Afbeeldingen ------------------------------------------------------

	private void AddImage()
	{
		using var dlg = new OpenFileDialog
		{
			Title = Loc.T("Afbeelding toevoegen", "Add image"),
			Filter = Loc.T("PNG-afbeeldingen (*.png)|*.png", "PNG images (*.png)|*.png"),
			Multiselect = true,
		};
		if (dlg.ShowDialog(this) != DialogResult.OK) return;
		foreach (var file in dlg.FileNames)
		{
			try
			{
				// The stored name is the slug of the file name plus .png. A failing file is
				// reported on its own and the loop goes on with the rest.
				string name = DecorationPackage.Slug(Path.GetFileNameWithoutExtension(file)) + ".png";
				using var fs = File.OpenRead(file);
				_pkg.AddImage(name, fs);
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, Path.GetFileName(file) + ": " + ex.Message, "X-Decoration Studio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}
		MessageBox.Show(this, Loc.T("Kies de afbeelding bij een laag \"Afbeeldingsstrook\" of bij \"Hangers\" met vorm Afbeelding.", "Choose the image in a layer \"Image strip\" or in \"Ornaments\" with shape Image."),
			"X-Decoration Studio", MessageBoxButtons.OK, MessageBoxIcon.Information);
		// Grid refresh so image drop-downs in the selected layer list the new names.
		_layerGrid.Refresh();
		MarkDirty();
	}

	private void FillRemoveImages()
	{
		_removeImageMenu.DropDownItems.Clear();
		foreach (var name in _pkg.Images.Keys.OrderBy(k => k))
		{
			_removeImageMenu.DropDownItems.Add(new ToolStripMenuItem(name, null, (_, _) =>
			{
				// The bitmap is disposed as it leaves the package. Layers that name this image are
				// not changed here.
				if (_pkg.Images.Remove(name, out var bmp)) bmp.Dispose();
				MarkDirty();
			}));
		}
		_removeImageMenu.Enabled = _removeImageMenu.DropDownItems.Count > 0;
	}

	// ---- Proberen ----------------------------------------------------------

	private void ToggleTrial()
	{
		if (_trial == null) StartTrial(); else StopTrial();
	}

	private void StartTrial()
	{
		// The current package is captured in a local, so the overlay keeps the package it was
		// given until StartTrial is called again.
		var pkg = _pkg;
		var opts = new OverlayOptions
		{
			Enabled = true,
			PackageFor = _ => pkg,
			HideOnFullScreen = false,
		};
		// The first start creates the overlay and builds its windows; later calls re-apply options
		// to the existing manager.
		if (_trial == null)
		{
			_trial = new OverlayManager(opts);
			_trial.Rebuild();
		}
		else _trial.Apply(opts);
		_tryItem.Checked = true;
	}

	private void StopTrial()
	{
		_trial?.Dispose();
		// Clearing _trial stops the rebuild tick and SetPackage from restarting the trial.
		_trial = null;
		_tryItem.Checked = false;
	}

	// ---- Instellingen, updates en taal -------------------------------------

	private void ShowSettings(bool updatesTab = false)
	{
		// _settings is passed to the dialog. On OK it is saved, and the preview background is read
		// from it again.
		using var dlg = new StudioSettingsForm(_settings, updatesTab);
		if (dlg.ShowDialog(this) == DialogResult.OK)
		{
			_settings.Save();
			_preview.Background = _settings.Background;
		}
	}

	private void ShowSettingsUpdates() => ShowSettings(updatesTab: true);

	protected override void OnFormClosing(FormClosingEventArgs e)
	{
		// Closing stops if the user cancels the save question or a save fails. Otherwise the
		// layout is stored and the trial overlay is removed before the base handler runs.
		if (!ConfirmDiscard()) { e.Cancel = true; return; }
		RememberWindow();
		StopTrial();
		base.OnFormClosing(e);
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			// Unhooks the static events so they no longer call into this disposed form.
			LiveEdit.Changed -= OnLiveEdit;
			Loc.Changed -= OnLanguageChanged;
			_updateStartup.Dispose();
			_rebuildTimer.Dispose();
			_templates.Dispose();
			_pkg?.Dispose();
		}
		base.Dispose(disposing);
	}

	private void AddLanguageItem(string text, LanguageChoice c)
	{
		_languageMenu.DropDownItems.Add(new ToolStripMenuItem(text, null, (_, _) =>
		{
			// Saves the choice before Loc.SetChoice switches the language.
			_settings.Language = c;
			_settings.Save();
			Loc.SetChoice(c);
		}) { Checked = _settings.Language == c });
	}
}
