using System.Diagnostics;

namespace XDecoration.Core.Update;

/// <summary>Controleert de updatefeed en laat de uitkomst zien.</summary>
public sealed class UpdateWindow : Form
{
    private readonly UpdateOptions _options;
    private readonly Label _status = new() { AutoSize = true, MaximumSize = new Size(380, 0), Margin = new Padding(3, 3, 3, 12) };
    private readonly Button _download = new() { AutoSize = true, Visible = false };
    /// <summary>
    /// This is cancelled in Dispose, so a check still running ends when the window closes.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new();
    /// <summary>
    /// The URL stays empty until a newer version is found, and the button is hidden until then.
    /// </summary>
    private string _url = "";

    public UpdateWindow(UpdateOptions options, IWin32Window? owner = null)
    {
        _options = options;
        Text = Loc.F("Updates – {0}", "Updates – {0}", options.ProductName);
        if (options.Icon is not null) Icon = options.Icon;
        Font = SystemFonts.MessageBoxFont;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        // With an owner the window gets no taskbar entry and opens centred over the owner.
        ShowInTaskbar = owner is null;
        StartPosition = owner is null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        var col = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        col.Controls.Add(new Label { Text = options.ProductName + " " + options.DisplayVersion, AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(3, 3, 3, 8) });
        _status.Text = Loc.T("Controleren op een nieuwe versie...", "Checking for a new version...");
        col.Controls.Add(_status);
        _download.Text = Loc.T("Naar de downloadpagina", "Go to the download page");
        _download.Click += (_, _) =>
        {
            // On .NET a URL opens in the browser only with UseShellExecute. A failure is only
            // logged.
            try { Process.Start(new ProcessStartInfo(_url) { UseShellExecute = true }); }
            catch (Exception ex) { CoreLog.Error("Downloadpagina openen mislukt", ex); }
        };
        col.Controls.Add(_download);
        if (options.OpenSettings is { } openSettings)
        {
            var settings = new LinkLabel { Text = Loc.T("Instellingen voor updates", "Update settings"), AutoSize = true, Margin = new Padding(3, 8, 3, 3) };
            settings.LinkClicked += (_, _) => openSettings();
            col.Controls.Add(settings);
        }
        var close = new Button { Text = Loc.T("Sluiten", "Close"), AutoSize = true, MinimumSize = new Size(88, 0), Anchor = AnchorStyles.Right, Margin = new Padding(3, 12, 3, 3) };
        close.Click += (_, _) => Close();
        col.Controls.Add(close);
        Controls.Add(col);
        CancelButton = close;
        // The check starts after the window is shown, so the "checking" text is visible first.
        // CheckAsync catches its own exceptions, so this async handler does not throw.
        Shown += async (_, _) => await CheckAsync();
    }

    private async Task CheckAsync()
    {
        try
        {
            var newer = await UpdateCheck.NewerAsync(_options, _cancel.Token);
            // The window can be closed during the await, and after that its controls must not be
            // touched.
            if (IsDisposed) return;
            if (newer is null)
                _status.Text = Loc.F("Je hebt de nieuwste versie ({0}).", "You have the newest version ({0}).", _options.DisplayVersion);
            else
            {
                _status.Text = Loc.F("Er is een nieuwe versie: {0}. Je hebt nu {1}.", "A new version is available: {0}. You have {1}.", newer.Version, _options.DisplayVersion);
                _url = newer.Url;
                _download.Visible = true;
            }
        }
        catch (Exception ex)
        {
            // A cancel caused by Dispose ends here too. It is not logged because the window is
            // gone.
            if (IsDisposed) return;
            CoreLog.Error("Updatecontrole mislukt", ex);
            _status.Text = Loc.T("De gegevens over nieuwe versies konden niet worden gelezen. Probeer het later nog eens.",
                "The information about new versions could not be read. Please try again later.");
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Cancel comes before Dispose, so a pending check sees the token as cancelled.
        if (disposing) { _cancel.Cancel(); _cancel.Dispose(); }
        base.Dispose(disposing);
    }
}

/// <summary>Controleert bij het starten één keer op de achtergrond, als de instelling dat vraagt.</summary>
public sealed class UpdateStartup : IDisposable
{
    private readonly Func<UpdateOptions> _options;
    private readonly Func<bool> _enabled;
    private readonly Func<IWin32Window?> _owner;
    private readonly CancellationTokenSource _cancel = new();

    public UpdateStartup(Func<UpdateOptions> options, Func<bool> enabled, Func<IWin32Window?> owner)
    {
        _options = options; _enabled = enabled; _owner = owner;
    }

    /// <summary>Opent alleen een <see cref="UpdateWindow"/> (op de UI-thread) als er een nieuwere versie is.</summary>
    public async void Start()
    {
        // The setting is read once per Start. When it is off, the feed is never contacted.
        if (!_enabled()) return;
        var options = _options();
        try
        {
            // De vervolgstap loopt via de SynchronizationContext weer op de UI-thread.
            if (await UpdateCheck.NewerAsync(options, _cancel.Token) is null || _cancel.IsCancellationRequested) return;
            // The owner is fetched after the wait because it can change in the meantime. With a
            // null owner the window opens centred on the screen and shows in the taskbar.
            var owner = _owner();
            // The window shows itself without blocking and runs its own check again when shown, so
            // the feed is read twice.
            new UpdateWindow(options, owner).Show(owner);
        }
        catch (Exception ex)
        {
            // A cancel caused by Dispose is not an error and is not logged.
            if (!_cancel.IsCancellationRequested) CoreLog.Error("Updatecontrole bij het starten mislukt", ex);
        }
    }

    /// <summary>
    /// This only cancels a running check. A window that is already open stays open.
    /// </summary>
    public void Dispose() => _cancel.Cancel();
}
