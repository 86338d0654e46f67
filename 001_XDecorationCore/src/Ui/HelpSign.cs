using System.Drawing.Drawing2D;

namespace XDecoration.Core.Ui;

/// <summary>Het kleine teken met een vraagteken naast een kop of de tabbladen; een klik opent de documentatie bij <see cref="Target"/>.</summary>
public sealed class HelpSign : Control
{
    /// <summary>Het anker in de documentatie.</summary>
    public string Target { get; set; }

    public HelpSign(string target)
    {
        Target = target;
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
        Size = new Size(16, 16);
        Cursor = Cursors.Hand;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var fill = new SolidBrush(Color.FromArgb(0, 102, 204))) g.FillEllipse(fill, r);
        using var font = new Font(Font.FontFamily, Height * 0.55f, FontStyle.Bold, GraphicsUnit.Pixel);
        TextRenderer.DrawText(g, "?", font, r, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        AppLinks.OpenDocumentation(Target);
    }
}
