/*
 * Two owner-drawn input controls. BubbleNumber keeps NumericUpDown's value, range and stepping,
 * but hides the base children, overlays its own text box and minus/plus buttons, and paints a
 * rounded pill; typed text reaches Value only through CommitEdit. PercentSlider is a standalone
 * integer slider from 0 to Maximum, driven by mouse drag or the arrow, Home and End keys, that
 * repaints and raises ValueChanged only when the clamped value actually changes.
 */
using System.Drawing.Drawing2D;

namespace RenviRex;

internal sealed class BubbleNumber : NumericUpDown
{
    private readonly ModernButton minus;
    private readonly ModernButton plus;
    private readonly System.Windows.Forms.TextBox editor;
    public BubbleNumber()
    {
        AutoSize = false;
        BorderStyle = BorderStyle.None;
        BackColor = AppTheme.Input;
        ForeColor = AppTheme.Text;
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw, true);
        minus = new ModernButton { Text = "−", AccessibleName = "Decrease value", TabStop = false };
        plus = new ModernButton { Text = "+", AccessibleName = "Increase value", TabStop = false };
        editor = new System.Windows.Forms.TextBox { BorderStyle = BorderStyle.None, BackColor = BackColor, ForeColor = ForeColor };
        // Leaving the box or pressing Enter commits; arrow keys commit and then step, and
        // SuppressKeyPress stops the box from also handling the key.
        editor.Leave += (_, _) => CommitEdit();
        editor.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Up) { UpButton(); e.SuppressKeyPress = true; }
            if (e.KeyCode == Keys.Down) { DownButton(); e.SuppressKeyPress = true; }
            if (e.KeyCode == Keys.Enter) { CommitEdit(); e.SuppressKeyPress = true; }
        };
        minus.Click += (_, _) => DownButton();
        plus.Click += (_, _) => UpButton();
        Controls.Add(minus); Controls.Add(plus); Controls.Add(editor); Height = 34;
        UpdateEditText();
    }
    private void CommitEdit()
    {
        // Parses with the current culture; unparsable text is discarded and the box is reset to
        // the current Value, and out-of-range numbers are clamped, so typing 500 with Maximum 100
        // gives 100.
        if (decimal.TryParse(editor.Text, out decimal value))
        {
            Value = Math.Clamp(value, Minimum, Maximum);
        }

        UpdateEditText();
    }
    public override void UpButton()
    {
        // Committing first makes a step start from what the user typed, not from the stale Value.
        CommitEdit();
        base.UpButton();
    }

    public override void DownButton()
    {
        CommitEdit();
        base.DownButton();
    }

    protected override void UpdateEditText()
    {
        base.UpdateEditText();
        // editor is still null for any call made before the constructor assigns it.
        if (editor is not null)
        {
            // DecimalPlaces 2 gives the format "F2", so 3.5 shows as 3.50.
            editor.Text = Value.ToString("F" + DecimalPlaces);
        }
    }
    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // Skips layout passes that arrive before the constructor has created the child controls.
        if (minus is null || plus is null || editor is null)
        {
            return;
        }

        // Button size is Height - 6 clamped to 18..28; the default Height 34 gives 28, and Height
        // 20 gives 18.
        int button = Math.Min(28, Math.Max(18, Height - 6));
        foreach (System.Windows.Forms.Control control in Controls)
        {
            if (control == editor)
            {
                editor.BorderStyle = BorderStyle.None;
                editor.BackColor = BackColor;
                editor.ForeColor = ForeColor;
                editor.Font = Font;
                editor.TextAlign = TextAlign;
                // The editor starts 12px in, is centred vertically and leaves room for both
                // buttons and margins: Width 150 with 28px buttons gives 150 - 56 - 28 = 66px,
                // never below 12.
                editor.SetBounds(12, Math.Max(0, (Height - editor.PreferredHeight) / 2), Math.Max(12, Width - button * 2 - 28), editor.PreferredHeight);
            }
            else if (control != minus && control != plus)
            {
                // Any other child belongs to the base control, so hiding it leaves only the custom
                // editor and buttons visible.
                control.Visible = false;
            }
        }
        minus.SetBounds(Width - button * 2 - 10, (Height - button) / 2, button, button);
        plus.SetBounds(Width - button - 5, (Height - button) / 2, button, button);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(AppTheme.ParentBackground(this));
        if (Width < 2 || Height < 2)
        {
            return;
        }

        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using GraphicsPath shape = AppTheme.Rounded(new System.Drawing.RectangleF(.5f, .5f, Width - 1, Height - 1), Height / 2f);
        using var fill = new SolidBrush(BackColor);
        // ContainsFocus is true while the child editor has focus, so the border stays accented
        // while typing.
        using var pen = new Pen(Focused || ContainsFocus ? AppTheme.Accent : AppTheme.Border);
        e.Graphics.FillPath(fill, shape);
        e.Graphics.DrawPath(pen, shape);
    }
}

internal sealed class PercentSlider : System.Windows.Forms.Control
{
    private int value;
    public event EventHandler? ValueChanged;
    public int Value
    {
        get => value;
        set
        {
            // Clamps before comparing, so setting 150 with Maximum 100 stores 100, and repeated
            // out-of-range sets raise no extra ValueChanged.
            int result = Math.Clamp(value, 0, Maximum);
            if (this.value == result) return;
            this.value = result; Invalidate(); ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    public int Maximum { get; init; } = 100;
    public PercentSlider() { SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.Selectable | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true); Height = 24; TabStop = true; Cursor = Cursors.Hand; BackColor = AppTheme.Surface; AccessibleRole = System.Windows.Forms.AccessibleRole.Slider; }
    /// <summary>
    /// Maps x within 8px side margins to 0..Maximum, the inverse of the thumb position in OnPaint:
    /// Width 216 and x 108 give 100 * 100 / 200 = 50; points past either margin are clamped by
    /// Value.
    /// </summary>
    private void SetFromMouse(int x) => Value = (int)Math.Round((x - 8.0) * Maximum / Math.Max(1, Width - 16));
    /// <summary>
    /// Capture keeps OnMouseMove updating while the button is held, even after the pointer leaves
    /// the control.
    /// </summary>
    protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e) { base.OnMouseDown(e); if (e.Button != System.Windows.Forms.MouseButtons.Left) return; Focus(); Capture = true; SetFromMouse(e.X); }
    protected override void OnMouseMove(System.Windows.Forms.MouseEventArgs e) { base.OnMouseMove(e); if (Capture) SetFromMouse(e.X); }
    protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e) { Capture = false; base.OnMouseUp(e); }
    /// <summary>
    /// Declaring these as input keys keeps them from moving focus, so they reach OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(System.Windows.Forms.Keys keyData)
        => keyData is System.Windows.Forms.Keys.Left or System.Windows.Forms.Keys.Right or System.Windows.Forms.Keys.Home
            or System.Windows.Forms.Keys.End || base.IsInputKey(keyData);
    protected override void OnKeyDown(System.Windows.Forms.KeyEventArgs e)
    {
        if (e.KeyCode == System.Windows.Forms.Keys.Left) { Value--; e.Handled = true; }
        if (e.KeyCode == System.Windows.Forms.Keys.Right) { Value++; e.Handled = true; }
        if (e.KeyCode == System.Windows.Forms.Keys.Home) { Value = 0; e.Handled = true; }
        if (e.KeyCode == System.Windows.Forms.Keys.End) { Value = Maximum; e.Handled = true; }
        base.OnKeyDown(e);
    }
    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
        base.OnPaint(e); if (Width < 17) return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The thumb runs from 8 to Width - 8 in proportion to Value / Maximum; the width check
        // above keeps that span at least 1px.
        int y = Height / 2; float x = 8f + (Width - 16f) * Value / Maximum;
        using var track = new Pen(AppTheme.Border, 4) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
        using var active = new Pen(Enabled ? AppTheme.Accent : AppTheme.Muted, 4) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
        using var thumb = new SolidBrush(Enabled ? AppTheme.Text : AppTheme.Muted);
        e.Graphics.DrawLine(track, 8, y, Width - 8, y); e.Graphics.DrawLine(active, 8, y, x, y);
        e.Graphics.FillEllipse(thumb, x - 5, y - 5, 10, 10);
        if (Focused) System.Windows.Forms.ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -1, -1));
    }
}
