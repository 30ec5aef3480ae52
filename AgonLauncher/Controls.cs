/*
 * Draws the launcher's themed widgets and a token prompt. NotesView paints a small Markdown subset
 * line by line and scrolls it with the wheel. Each paint records the total content height, and the
 * wheel handler clamps the scroll offset against it, so the scroll range is only known after a
 * paint. GoldProgress fills a vertical gold gradient in proportion to a 0–1 value. GoldButton
 * paints its own face for the normal, hover and disabled states. TokenDialog is a fixed modal form
 * whose trimmed text box content is read back as Token.
 */
using System.Drawing.Drawing2D;
namespace AgonLauncher;

// Scrollable patch-notes view rendering a small subset of Markdown.
internal sealed class NotesView : Control
{
    /// <summary>
    /// _scroll is the pixel offset subtracted from every drawn y. _contentHeight is the unscrolled
    /// bottom of the last paint, so it stays 0 until the first paint.
    /// </summary>
    private int _scroll, _contentHeight;
    private string _md = "";
    private readonly Font _h1 = new(Theme.Serif, 16f, FontStyle.Bold);
    private readonly Font _h2 = new(Theme.Serif, 12f, FontStyle.Bold);
    private readonly Font _body = new("Segoe UI", 10f);
    private readonly Font _caption = new("Segoe UI", 8f, FontStyle.Bold);
    private readonly Font _bullet = new("Segoe UI", 7f);

    public NotesView() { DoubleBuffered = true; BackColor = Color.FromArgb(28, 21, 13); SetStyle(ControlStyles.Selectable, true); }

    /// <summary>
    /// Assigning notes jumps back to the top, and null is stored as an empty string.
    /// </summary>
    public string Markdown { get => _md; set { _md = value ?? ""; _scroll = 0; Invalidate(); } }

    /// <summary>
    /// A standard wheel notch has a Delta of 120, so each notch moves 60 px. The maximum is content
    /// height minus control height plus 24 px of bottom margin. For example, content 800 and height
    /// 500 give offsets from 0 to 324.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e)
    { _scroll = Math.Clamp(_scroll - e.Delta / 2, 0, Math.Max(0, _contentHeight - Height + 24)); Invalidate(); }
    /// <summary>
    /// Taking focus on hover, together with the Selectable style set in the constructor, lets wheel
    /// messages reach this control without a click.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e) { Focus(); base.OnMouseEnter(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        var pad = 18; var y = 14 - _scroll;
        var inner = Width - pad * 2;
        TextRenderer.DrawText(g, "PATCH NOTES", _caption, new Point(pad, y), Theme.GoldDark);
        y += 22;
        // Carriage returns are dropped so CRLF and LF text split the same way. A line starting "##
        // " does not match "# ", because its second character is '#'.
        foreach (var raw in _md.Replace("\r", "").Split('\n'))
        {
            var line = raw.TrimEnd();
            // These defaults apply to plain paragraphs. Headings and bullets override them, and
            // gap is the extra space below the line.
            Font f = _body; Color c = Theme.Text; int indent = 0; int gap = 2;
            string text = line;
            if (line.StartsWith("# ")) { f = _h1; c = Theme.Gold; text = line[2..]; gap = 8; }
            else if (line.StartsWith("## ")) { f = _h2; c = Theme.Gold; text = line[3..]; gap = 4; y += 6; }
            else if (line.StartsWith("### ")) { f = _h2; c = Theme.Text; text = line[4..]; gap = 2; }
            else if (line.StartsWith("- ") || line.StartsWith("* ")) { indent = 16; text = line[2..]; TextRenderer.DrawText(g, "◆", _bullet, new Point(pad + 2, y + 4), Theme.GoldDark); }
            else if (line.Length == 0) { y += 8; continue; }
            // strip simple inline markup
            text = text.Replace("**", "").Replace("`", "");
            var flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix;
            // The text is measured against the available width with unbounded height to get its
            // wrapped height. The draw rectangle is then exactly that tall. NoPrefix keeps '&'
            // literal instead of turning it into a mnemonic underscore.
            var size = TextRenderer.MeasureText(g, text, f, new Size(inner - indent, int.MaxValue), flags);
            TextRenderer.DrawText(g, text, f, new Rectangle(pad + indent, y, inner - indent, size.Height), c, flags);
            y += size.Height + gap;
        }
        // Adding _scroll back converts the final y into an offset-independent total height.
        _contentHeight = y + _scroll;
    }
}

// Custom-painted gold progress bar (ProgressBar can't be themed without owner-draw hacks).
internal sealed class GoldProgress : Control
{
    private float _v;
    public GoldProgress() { DoubleBuffered = true; }
    /// <summary>
    /// Out-of-range values are clamped, so 1.5 draws a full bar and -1 draws an empty one.
    /// </summary>
    public float Value { get => _v; set { _v = Math.Clamp(value, 0, 1); Invalidate(); } }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        using (var b = new SolidBrush(Color.FromArgb(16, 12, 7))) g.FillRectangle(b, ClientRectangle);
        // The fill stays inside the 1 px border. For example, Width 202 at 0.5 gives 100 px of
        // gold.
        var w = (int)((Width - 2) * _v);
        if (w > 0) using (var b = new LinearGradientBrush(new Rectangle(1, 1, Math.Max(1, w), Height - 2), Theme.Gold, Theme.GoldDark, 90f))
                g.FillRectangle(b, 1, 1, w, Height - 2);
        using var p = new Pen(Theme.Border);
        g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
    }
}

internal sealed class GoldButton : Button
{
    private bool _hover;
    public GoldButton()
    {
        FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0;
        Font = new Font(Theme.Serif, 15f, FontStyle.Bold);
        Cursor = Cursors.Hand;
        // UserPaint makes OnPaint below draw the entire face, replacing the flat button rendering.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
    }
    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        // Hover only lightens the top colour of the gradient. A disabled button uses muted colours
        // whatever the hover state.
        var top = Enabled ? (_hover ? Color.FromArgb(240, 204, 112) : Theme.Gold) : Color.FromArgb(90, 76, 50);
        var bot = Enabled ? Theme.GoldDark : Color.FromArgb(58, 48, 32);
        using (var b = new LinearGradientBrush(rect, top, bot, 90f)) g.FillRectangle(b, rect);
        using (var p = new Pen(Color.FromArgb(64, 44, 12), 2)) g.DrawRectangle(p, 1, 1, Width - 3, Height - 3);
        TextRenderer.DrawText(g, Text, Font, rect, Enabled ? Color.FromArgb(42, 26, 6) : Color.FromArgb(176, 160, 128),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}

internal sealed class TokenDialog : Form
{
    private readonly TextBox _box;
    public string Token => _box.Text.Trim();
    public TokenDialog(string prompt)
    {
        Text = "Agon - invite token"; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(420, 140); BackColor = Theme.Bg; ForeColor = Theme.Text;
        var lbl = new Label { Text = prompt, Bounds = new Rectangle(20, 16, 380, 22), AutoSize = false };
        _box = new TextBox { Bounds = new Rectangle(20, 44, 380, 30), BackColor = Theme.Panel, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 10.5f) };
        var ok = new Button { Text = "Save", DialogResult = DialogResult.OK, Bounds = new Rectangle(220, 92, 85, 30), FlatStyle = FlatStyle.Flat, ForeColor = Theme.Gold };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(315, 92, 85, 30), FlatStyle = FlatStyle.Flat, ForeColor = Theme.Dim };
        Controls.AddRange(new Control[] { lbl, _box, ok, cancel });
        // Enter triggers Save and Esc triggers Cancel. The DialogResult set on each button closes
        // the dialog with that result.
        AcceptButton = ok; CancelButton = cancel;
    }
}
