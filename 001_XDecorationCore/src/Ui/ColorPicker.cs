namespace XDecoration.Core.Ui;

/// <summary>
/// De uitklapkiezer van <see cref="AdvancedColorEditor"/>: schuivers voor alfa, rood, groen en
/// blauw boven een staal met schaakbord, en OK/Annuleren.
/// </summary>
public sealed class ColorPicker : UserControl
{
    /// <summary>
    /// The start colour and the original can differ. Cancel reports the original, not the start.
    /// </summary>
    private readonly Color _original;
    private readonly TrackBar[] _bars = new TrackBar[4];
    private readonly Label[] _values = new Label[4];
    private readonly Panel _swatch = new() { Size = new Size(220, 28), Margin = new Padding(3, 3, 3, 8) };

    /// <summary>Elke wijziging van de kleur, ook tijdens het slepen.</summary>
    public event Action<Color>? ColorChanged;
    /// <summary>De gebruiker is klaar of annuleert.</summary>
    public event Action? Closing;

    public Color Value { get; private set; }
    public bool Cancelled { get; private set; }

    /// <param name="start">De kleur waarmee de kiezer opent.</param>
    /// <param name="original">De kleur die terugkomt bij Annuleren.</param>
    public ColorPicker(Color start, Color original)
    {
        Value = start;
        _original = original;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = SystemColors.Window;

        var grid = new TableLayoutPanel { ColumnCount = 3, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(4) };
        _swatch.Paint += (_, e) =>
        {
            var r = _swatch.ClientRectangle;
            DrawChecker(e.Graphics, r, 6);
            using var b = new SolidBrush(Value);
            e.Graphics.FillRectangle(b, r);
        };
        grid.Controls.Add(_swatch);
        grid.SetColumnSpan(_swatch, 3);

        string[] names = [Loc.T("Alfa", "Alpha"), Loc.T("Rood", "Red"), Loc.T("Groen", "Green"), Loc.T("Blauw", "Blue")];
        // The order A, R, G, B matches names and _bars, and OnSlide reads the bars in this order
        // for FromArgb.
        int[] start4 = [start.A, start.R, start.G, start.B];
        for (int i = 0; i < 4; i++)
        {
            grid.Controls.Add(new Label { Text = names[i], AutoSize = true, Anchor = AnchorStyles.Left });
            var bar = _bars[i] = new TrackBar { Minimum = 0, Maximum = 255, TickFrequency = 32, LargeChange = 16, Value = start4[i], AutoSize = false, Size = new Size(180, 30), BackColor = SystemColors.Window };
            var value = _values[i] = new Label { Text = start4[i].ToString(), AutoSize = true, MinimumSize = new Size(30, 0), Anchor = AnchorStyles.Left };
            // The handler is attached after Value is set in the initializer, so construction
            // raises no ColorChanged.
            bar.ValueChanged += (_, _) => OnSlide();
            grid.Controls.Add(bar);
            grid.Controls.Add(value);
        }

        var ok = new Button { Text = "OK", AutoSize = true };
        // OK only closes. Every change has already gone out through ColorChanged, and Value holds
        // the result.
        ok.Click += (_, _) => Closing?.Invoke();
        var cancel = new Button { Text = Loc.T("Annuleren", "Cancel"), AutoSize = true };
        cancel.Click += (_, _) =>
        {
            // This is set before the events fire, so Closing handlers can read it.
            Cancelled = true;
            // De live teruggeschreven kleuren worden ongedaan gemaakt.
            ColorChanged?.Invoke(_original);
            Closing?.Invoke();
        };
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        buttons.Controls.Add(cancel);
        // With RightToLeft, Cancel (added first) ends up rightmost and OK sits to its left.
        buttons.Controls.Add(ok);
        grid.Controls.Add(buttons);
        grid.SetColumnSpan(buttons, 3);
        Controls.Add(grid);
    }

    private void OnSlide()
    {
        // This runs on every ValueChanged, so ColorChanged fires once per bar step, also while
        // dragging.
        Value = Color.FromArgb(_bars[0].Value, _bars[1].Value, _bars[2].Value, _bars[3].Value);
        for (int i = 0; i < 4; i++) _values[i].Text = _bars[i].Value.ToString();
        _swatch.Invalidate();
        ColorChanged?.Invoke(Value);
    }

    /// <summary>Een schaakbord van lichte vakjes, zichtbaar achter doorzichtige kleuren.</summary>
    public static void DrawChecker(Graphics g, Rectangle r, int cell)
    {
        g.FillRectangle(Brushes.White, r);
        using var grey = new SolidBrush(Color.FromArgb(204, 204, 204));
        // Odd rows start one cell in. Math.Min clips the last cells to r: width 220 with cell 6
        // leaves a final column 4 px wide.
        for (int y = 0; y * cell < r.Height; y++)
            for (int x = (y % 2); x * cell < r.Width; x += 2)
                g.FillRectangle(grey, r.X + x * cell, r.Y + y * cell,
                    Math.Min(cell, r.Width - x * cell), Math.Min(cell, r.Height - y * cell));
    }
}
