/*
 * Shows an about dialog with a logo sized to the screen DPI beside product details taken from an
 * identity factory. The constructor loads the logo once and builds the content. A language change
 * calls the factory again and rebuilds only the content, moving the same logo PictureBox into the
 * new layout. Clicking the logo starts a LogoMotion and shows a blank bitmap in the PictureBox
 * while it plays. EndMotion restores the real image and disposes the motion. The dialog owns the
 * logo images and disposes them with itself.
 */
using System.Diagnostics;
using System.Windows.Forms;
using XDecoration.Core.Package;

namespace XDecoration.Core.Ui;

/// <summary>
/// Info-dialoogje met het logo (pixel-perfect op de schermschaal) en de
/// pakket-metagegevens. De factory wordt bij elke taalwissel opnieuw
/// aangesproken, zodat het dialoogje meteen mee verandert.
/// </summary>
public sealed class AboutDialog : Form
{
    /// <summary>
    /// These sizes must stay in ascending order: UpdateLogo takes the first one that is large
    /// enough and falls back to the last as the largest.
    /// </summary>
    private static readonly int[] LogoSizes = [96, 120, 144, 168, 192, 240];

    /// <summary>
    /// One PictureBox is used across every content rebuild, so it keeps its image and its Click
    /// handler.
    /// </summary>
    private readonly PictureBox _logo = new()
    {
        SizeMode = PictureBoxSizeMode.AutoSize,
        Margin = new Padding(0, 0, 20, 0),
    };
    private readonly Func<AppIdentity> _factory;
    private AppIdentity _app;
    private Control? _content;
    /// <summary>
    /// _base and _overlay are the logo parts, resized to the shown logo and handed to LogoMotion.
    /// </summary>
    private Image? _base;
    private Image? _overlay;
    private LogoMotion? _motion;
    /// <summary>
    /// Holds the real logo while a blank placeholder is shown; non-null means EndMotion still has
    /// to swap it back.
    /// </summary>
    private Image? _hiddenLogo;

    public AboutDialog(Func<AppIdentity> factory)
    {
        _factory = factory;
        _app = factory();

        Icon = _app.Icon();
        Font = SystemFonts.MessageBoxFont;
        AutoScaleMode = AutoScaleMode.Font;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(16);

        // The logo is loaded only here; a language change rebuilds the text but keeps this image.
        UpdateLogo(Dpi.Of(this));
        BuildContent();

        // taalwissel → dialoogje opnieuw opbouwen
        Loc.OnChanged(this, () =>
        {
            _app = _factory();
            BuildContent();
        });
        _logo.Click += (_, _) => StartMotion();
        // Closing stops a running motion so the real logo is back in place before Dispose runs.
        FormClosing += (_, _) => EndMotion();
    }

    private void BuildContent()
    {
        Text = Loc.F("Over {0}", "About {0}", _app.ProductName);

        // _content is null only on the first build.
        if (_content is not null)
        {
            Controls.Remove(_content);
            ((TableLayoutPanel)_content).Controls.Remove(_logo);
            _content.Dispose();
        }

        var f = Font;
        var title = new Font(f.FontFamily, f.Size * 1.6f, FontStyle.Bold);
        var text = new TableLayoutPanel
        {
            ColumnCount = 2,
            RowCount = 2,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
        };
        text.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        text.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        text.Controls.Add(_logo, 0, 0);

        var col = new TableLayoutPanel
        {
            ColumnCount = 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = Padding.Empty,
        };
        col.Controls.Add(new Label
        {
            Text = _app.ProductName,
            Font = title,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 2),
        });
        // The slogan is optional; a blank one leaves out its row and its spacing.
        if (!string.IsNullOrWhiteSpace(_app.Slogan))
        {
            col.Controls.Add(new Label
            {
                Text = _app.Slogan,
                ForeColor = Color.FromArgb(90, 90, 90),
                AutoSize = true,
                Margin = new Padding(1, 0, 0, 6),
            });
        }
        col.Controls.Add(new Label
        {
            Text = _app.Description,
            AutoSize = true,
            Margin = new Padding(1, 0, 0, 18),
        });

        var details = new TableLayoutPanel
        {
            ColumnCount = 2,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = Padding.Empty,
        };
        details.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        details.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        var bold = new Font(f, FontStyle.Bold);
        // Both fonts go with the content, which a language switch replaces.
        text.Disposed += (_, _) => { title.Dispose(); bold.Dispose(); };
        // AddRow adds a label and then a value, so each call fills exactly one row of the
        // two-column details table.
        AddRow(details, bold, Loc.T("Versie:", "Version:"), Plain(_app.DisplayVersion));
        AddRow(details, bold, Loc.T("Ontwikkeld door:", "Developed by:"),
            Stack(Plain("Northwind Studio"), Link(AppIdentity.StripScheme(_app.DeveloperUrl), _app.DeveloperUrl)));
        AddRow(details, bold, Loc.T("Met hulp van:", "With help from:"),
            Stack(Plain(Loc.T("Claude van Anthropic", "Claude by Anthropic")),
                Link(AppIdentity.StripScheme(_app.ClaudeUrl), _app.ClaudeUrl)));
        AddRow(details, bold, Loc.T("Buildmoment:", "Build time:"), Plain(_app.BuildMoment));
        col.Controls.Add(details);
        text.Controls.Add(col, 1, 0);

        var ok = new Button
        {
            Text = "OK",
            DialogResult = DialogResult.OK,
            AutoSize = true,
            MinimumSize = new Size(88, 0),
            Anchor = AnchorStyles.Right,
            Margin = new Padding(0, 16, 0, 0),
        };
        ok.Click += (_, _) => Close();
        text.Controls.Add(ok, 0, 1);
        text.SetColumnSpan(ok, 2);

        Controls.Add(text);
        _content = text;
        // Enter and Escape both resolve to the same OK button.
        AcceptButton = ok;
        CancelButton = ok;
    }

    /// <summary>Speelt de logozet af; het stilstaande logo verdwijnt uit beeld zolang het loopt.</summary>
    private void StartMotion()
    {
        // Only one motion runs at a time, and it needs a shape and a shown logo.
        if (_motion is not null || _app.Shape is not { } shape || _logo.Image is null)
            return;
        try
        {
            // The logo sits inside nested panels, so its bounds go through screen coordinates to
            // get form coordinates.
            Rectangle logoBounds = RectangleToClient(_logo.RectangleToScreen(_logo.ClientRectangle));
            // The scale is dpi/96, for example 144 dpi gives 1.5. The shown logo stands in when
            // there is no separate base part.
            _motion = new LogoMotion(this, _base ?? _logo.Image, _overlay, logoBounds,
                shape, Dpi.Of(this) / 96f, EndMotion);
            _motion.Begin();
            // The swap happens only after Begin succeeds. If Begin throws, the catch calls
            // EndMotion, which then only disposes the motion and leaves the logo untouched.
            _hiddenLogo = _logo.Image;
            // A blank bitmap of the same size keeps the auto-sized layout from shifting.
            _logo.Image = new Bitmap(_hiddenLogo.Width, _hiddenLogo.Height);
            // Update repaints at once, so the still logo disappears before the motion's first
            // frame.
            _logo.Update();
        }
        catch (Exception ex)
        {
            CoreLog.Error("Animatie mislukt", ex);
            EndMotion();
        }
    }

    private void EndMotion()
    {
        if (_hiddenLogo is not null)
        {
            var blank = _logo.Image;
            _logo.Image = _hiddenLogo;
            _hiddenLogo = null;
            blank?.Dispose();                    // de blanco placeholder
            _logo.Update();
        }
        // The field is cleared before Close, so a nested EndMotion, such as through the callback
        // given to LogoMotion, finds no motion left to close.
        var m = _motion;
        _motion = null;
        m?.Close();
        m?.Dispose();
    }

    /// <summary>Kiest het kleinste formaat ≥ de device-px voor deze DPI-stap; anders het
    /// grootste beschikbare formaat.</summary>
    private void UpdateLogo(int dpi)
    {
        // This comes down to the DPI itself, for example 120 dpi wants 120 px.
        int wanted = (int)Math.Round(96 * dpi / 96.0);
        // At 132 dpi the first size of at least 132 is 144. Above 240 dpi no size fits, so 240 is
        // used.
        int size = LogoSizes.FirstOrDefault(s => s >= wanted, LogoSizes[^1]);

        using var stream = _app.Logo(size);
        // Without a logo stream, the current image and parts stay as they are.
        if (stream is null) return;

        // GDI+ needs an image's stream open for as long as the image lives, so the logo is a copy.
        using Image raw = Image.FromStream(stream);
        Image image = new Bitmap(raw);
        // At 132 dpi the 144 px image is scaled to 132. At 300 dpi it stays 240, because the size
        // is capped at the source size.
        if (size != wanted)
        {
            // tussenformaat: omlaag schalen naar de gewenste maat
            var scaled = new Bitmap(image, new Size(Math.Min(wanted, size), Math.Min(wanted, size)));
            image.Dispose();
            image = scaled;
        }
        // The old image is disposed only after the PictureBox has let go of it.
        var old = _logo.Image;
        _logo.Image = image;
        old?.Dispose();

        _base?.Dispose();
        _base = null;
        _overlay?.Dispose();
        _overlay = null;
        // The parts are resized to the final image size so they line up exactly with the still
        // logo.
        _base = LoadPart(_app.LogoBase, size, image.Size);
        _overlay = LoadPart(_app.LogoOverlay, size, image.Size);
    }

    /// <summary>Eén logo-deel in het juiste formaat, gelijk aan het stilstaande logo; <c>null</c>
    /// als het pakket het deel niet levert.</summary>
    private static Image? LoadPart(Func<int, Stream>? source, int size, Size target)
    {
        using Stream? stream = source?.Invoke(size);
        // A package without this part, or a source that returns no stream, yields null.
        if (stream is null) return null;
        using Image raw = Image.FromStream(stream);
        return new Bitmap(raw, target);                    // Bitmap(Image, Size) resamplet al
    }

    private static void AddRow(TableLayoutPanel t, Font bold, string label, Control value)
    {
        t.Controls.Add(new Label
        {
            Text = label,
            Font = bold,
            AutoSize = true,
            Margin = new Padding(0, 2, 14, 6),
        });
        // The value gets the same top and bottom margins as its label, so both cells line up in
        // the row.
        value.Margin = new Padding(0, 2, 0, 6);
        t.Controls.Add(value);
    }

    private static Label Plain(string s) => new() { Text = s, AutoSize = true, Margin = Padding.Empty };

    private static LinkLabel Link(string text, string url)
    {
        var l = new LinkLabel { Text = text, AutoSize = true, Margin = Padding.Empty };
        l.LinkClicked += (_, _) =>
        {
            // UseShellExecute lets the URL open in the system's default handler instead of being
            // started as a program.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { CoreLog.Error("Link openen mislukt", ex); }
        };
        return l;
    }

    private static Control Stack(params Control[] items)
    {
        var p = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Margin = Padding.Empty,
        };
        foreach (var i in items) p.Controls.Add(i);
        return p;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // During a motion _logo.Image is the placeholder and _hiddenLogo is the real logo, so
            // both are disposed.
            _hiddenLogo?.Dispose();
            _logo.Image?.Dispose();
            _base?.Dispose();
            _overlay?.Dispose();
        }
        base.Dispose(disposing);
    }
}
