/*
 * Supplies the mini player's colour set and the controls that draw with it. MiniColors holds fixed
 * dark defaults, and its constructor replaces them with values derived from a palette when one is
 * given. MiniMenuRenderer passes those colours to the Windows Forms professional renderer for
 * menus. MiniButton and MiniSeekBar take their colours from a MiniPlayerForm parent and ask it to
 * paint the background under them; without such a parent they use MiniColors.Default and a flat
 * clear. The button turns mouse presses and Space/Enter into a click, while the seek bar reports
 * drag previews through PreviewChanged and committed positions through SeekRequested.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// Every colour is a readonly field set once during construction, so a different theme needs a new
/// instance rather than edits to an existing one.
/// </summary>
sealed class MiniColors
{
    internal readonly Color Background = Color.FromArgb(18, 27, 41), Foreground = Color.FromArgb(247, 249, 255), Muted = Color.FromArgb(192, 208, 229);
    internal readonly Color ShadeTop = Color.FromArgb(170, 14, 24, 38), ShadeBottom = Color.FromArgb(194, 12, 22, 36);
    internal readonly Color SheenTop = Color.FromArgb(25, 223, 239, 255), SheenBottom = Color.FromArgb(3, 211, 231, 255);
    internal readonly Color TopEdge = Color.FromArgb(57, 220, 239, 255), Edge = Color.FromArgb(25, 220, 239, 255);
    internal readonly Color Placeholder = Color.FromArgb(39, 53, 73), PlaceholderInk = Color.FromArgb(193, 211, 233), ButtonInk = Color.FromArgb(239, 245, 255), ButtonDisabled = Color.FromArgb(105, 123, 148);
    internal readonly Color PlayFill = Color.FromArgb(245, 249, 255), PlayPressed = Color.FromArgb(211, 227, 249), PlayDisabled = Color.FromArgb(58, 73, 93), PlayInk = Color.FromArgb(23, 35, 52), PlayDisabledInk = Color.FromArgb(132, 149, 171);
    /// <summary>
    /// Hover and Pressed are mostly transparent washes (alpha 22 and 36), laid over the painted
    /// background rather than filled solid.
    /// </summary>
    internal readonly Color Hover = Color.FromArgb(22, 235, 244, 255), Pressed = Color.FromArgb(36, 235, 244, 255);
    internal readonly Color Focus = Color.FromArgb(221, 237, 255);
    internal readonly Color ProgressTrack = Color.FromArgb(68, 204, 221, 245), ProgressInk = Color.FromArgb(226, 237, 253), ProgressThumb = Color.White, ProgressFocus = Color.FromArgb(182, 210, 244);
    internal readonly Color MenuBackground = Color.FromArgb(29, 43, 62), MenuForeground = Color.FromArgb(237, 245, 255), MenuDisabled = Color.FromArgb(131, 152, 180), MenuBorder = Color.FromArgb(50, 68, 91), MenuSelected = Color.FromArgb(54, 73, 97), MenuSeparator = Color.FromArgb(56, 75, 99);
    /// <summary>
    /// Built with a null palette, so it keeps the field initializers; both controls fall back to it
    /// when their parent is not a MiniPlayerForm.
    /// </summary>
    internal static readonly MiniColors Default = new MiniColors(null);
    internal MiniColors(SurfacePalette palette)
    {
        // A null palette returns before any assignment and leaves every initializer value in
        // place; otherwise every colour below is derived from the palette's surface colours and accent.
        if (palette == null) return; SurfaceColors surface = new SurfaceColors(palette);
        Background = surface.Background; Foreground = surface.Foreground; Muted = surface.Muted;
        // Both shades keep theme colours but add alpha, 205 for ShadeTop and 228 for ShadeBottom,
        // so ShadeBottom covers more of what lies beneath it.
        ShadeTop = Color.FromArgb(205, Background); ShadeBottom = Color.FromArgb(228, SurfaceColors.Blend(Background, Color.Black, .12f));
        SheenTop = Color.FromArgb(18, Foreground); SheenBottom = Color.FromArgb(3, Foreground);
        TopEdge = Color.FromArgb(57, surface.Accent); Edge = Color.FromArgb(25, surface.Accent);
        Placeholder = SurfaceColors.Blend(Background, Foreground, .1f); PlaceholderInk = Muted;
        ButtonInk = Foreground; ButtonDisabled = SurfaceColors.Blend(Background, Muted, .65f);
        // The play button is the one solid accent fill, and its glyph uses the palette's
        // AccentText rather than Foreground so it is drawn in a colour meant for that fill.
        PlayFill = surface.Accent; PlayPressed = SurfaceColors.Blend(surface.Accent, Background, .14f); PlayInk = surface.AccentText;
        PlayDisabled = SurfaceColors.Blend(Background, surface.Accent, .18f); PlayDisabledInk = ButtonDisabled;
        Hover = Color.FromArgb(22, surface.Accent); Pressed = Color.FromArgb(36, surface.Accent); Focus = surface.Accent;
        // The chained assignment gives the played part, the thumb and the focus outline one accent
        // colour; only the track stays a translucent muted line.
        ProgressTrack = Color.FromArgb(68, surface.Muted); ProgressInk = ProgressThumb = ProgressFocus = surface.Accent;
        // MenuBackground is assigned here before MenuSelected and MenuSeparator, which are derived
        // from it; reordering would derive them from the initializer value instead.
        MenuBackground = SurfaceColors.Blend(Background, Foreground, .055f); MenuForeground = Foreground; MenuDisabled = ButtonDisabled;
        MenuBorder = SurfaceColors.Blend(Background, surface.Accent, .24f); MenuSelected = SurfaceColors.Blend(MenuBackground, surface.Accent, .18f);
        MenuSeparator = SurfaceColors.Blend(MenuBackground, surface.Muted, .2f);
    }
}
/// <summary>
/// Colours menus from MiniColors: surface colours go through the nested colour table, and item text
/// is recoloured in OnRenderItemText.
/// </summary>
sealed class MiniMenuRenderer : ToolStripProfessionalRenderer
{
    private readonly MiniColors colors;
    /// <summary>
    /// RoundedEdges is turned off so drop-down borders are drawn square.
    /// </summary>
    public MiniMenuRenderer(MiniColors colors) : base(new MiniMenuColors(colors)) { this.colors = colors; RoundedEdges = false; }
    /// <summary>
    /// The text colour is chosen from each item's Enabled state before the base renderer draws it,
    /// so disabled items show MenuDisabled.
    /// </summary>
    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) { e.TextColor = e.Item.Enabled ? colors.MenuForeground : colors.MenuDisabled; base.OnRenderItemText(e); }
    private sealed class MiniMenuColors : ProfessionalColorTable
    {
        private readonly MiniColors colors;
        internal MiniMenuColors(MiniColors colors) { this.colors = colors; }
        public override Color ToolStripDropDownBackground { get { return colors.MenuBackground; } }
        public override Color MenuBorder { get { return colors.MenuBorder; } }
        public override Color MenuItemSelected { get { return colors.MenuSelected; } }
        /// <summary>
        /// The selected item's border matches its fill, so a highlighted item shows no separate
        /// outline.
        /// </summary>
        public override Color MenuItemBorder { get { return colors.MenuSelected; } }
        public override Color SeparatorDark { get { return colors.MenuSeparator; } }
        /// <summary>
        /// SeparatorLight equals the menu background, leaving only the dark line of each separator
        /// visible.
        /// </summary>
        public override Color SeparatorLight { get { return colors.MenuBackground; } }
    }
}
/// <summary>
/// A focusable, owner-drawn push button; Command picks the style and Glyph picks the shape, with
/// mouse clicks coming from StandardClick and keyboard clicks from OnKeyUp.
/// </summary>
sealed class MiniButton : Control
{
    public readonly string Command;
    /// <summary>
    /// Starts equal to Command but can be reassigned, so a button can show another shape, such as
    /// pause, while its Command, and with it the filled round play style, stays fixed.
    /// </summary>
    public string Glyph;
    /// <summary>
    /// Multiplies every drawn offset, radius and pen width; at 1.5 the play triangle spans 12 px
    /// instead of 8.
    /// </summary>
    public float ScaleFactor = 1f;
    private bool hovered, pressed;
    public MiniButton(string command, string name)
    {
        Command = command; Glyph = command; AccessibleName = name; AccessibleRole = AccessibleRole.PushButton;
        // Opaque together with the empty OnPaintBackground means nothing is erased before OnPaint,
        // which covers the whole surface itself; double buffering keeps that from flickering.
        SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.StandardClick | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = MiniColors.Default.Background; TabStop = true; Cursor = Cursors.Hand;
    }
    protected override void OnMouseEnter(EventArgs e) { hovered = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears pressed, so a press dragged off the button no longer draws as pressed.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { hovered = pressed = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// Only a left press takes focus and sets pressed, but every press repaints.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { Focus(); pressed = true; } Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    /// <summary>
    /// Raises Click only while enabled; the keyboard path in OnKeyUp goes through here as well.
    /// </summary>
    public void PerformClick() { if (Enabled) OnClick(EventArgs.Empty); }
    /// <summary>
    /// Space and Enter are claimed as input keys so they reach OnKeyDown instead of being handled
    /// as dialog keys, such as Enter triggering a form's accept button.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) { Keys key = keyData & Keys.KeyCode; return key == Keys.Space || key == Keys.Return || base.IsInputKey(keyData); }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Key down only arms the button, as a mouse press does; SuppressKeyPress stops the key
        // from also producing a KeyPress.
        if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) { pressed = true; Invalidate(); e.Handled = e.SuppressKeyPress = true; }
        base.OnKeyDown(e);
    }
    protected override void OnKeyUp(KeyEventArgs e)
    {
        // The click fires only while pressed is set, so a key pressed elsewhere and released over
        // this button does nothing.
        if (pressed && (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)) { pressed = false; Invalidate(); e.Handled = e.SuppressKeyPress = true; PerformClick(); }
        base.OnKeyUp(e);
    }
    /// <summary>
    /// Empty so the framework draws no background; OnPaint covers the whole client area itself.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) { }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics; MiniPlayerForm owner = Parent as MiniPlayerForm;
        MiniColors colors = owner == null ? MiniColors.Default : owner.Colors;
        // With a MiniPlayerForm parent, the form is asked to paint its background for this
        // control's Bounds so the button blends into the form's surface; otherwise it clears to
        // BackColor.
        if (owner != null) owner.PaintControlBackground(graphics, Bounds); else graphics.Clear(BackColor);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        float scale = ScaleFactor; bool primary = Command == "play";
        // Inset by 2*scale on every side; a 32 px button at scale 1 gets a 28 px square at (2,2).
        RectangleF highlight = new RectangleF(2 * scale, 2 * scale, Width - 4 * scale, Height - 4 * scale);
        Color ink = Enabled ? colors.ButtonInk : colors.ButtonDisabled;
        // The play command always draws a filled circle, whether pressed or not, and switches its
        // ink to PlayInk to contrast with it; other commands get a rounded highlight only while
        // enabled and hovered or pressed.
        if (primary) { using (SolidBrush brush = new SolidBrush(Enabled ? (pressed ? colors.PlayPressed : colors.PlayFill) : colors.PlayDisabled)) graphics.FillEllipse(brush, highlight); ink = Enabled ? colors.PlayInk : colors.PlayDisabledInk; }
        else if (Enabled && (hovered || pressed)) { using (GraphicsPath pill = MiniPlayerForm.RoundRect(highlight, 5 * scale)) using (SolidBrush brush = new SolidBrush(pressed ? colors.Pressed : colors.Hover)) graphics.FillPath(brush, pill); }
        // Glyphs are centred on the control's midpoint, and the pen and brush share one ink.
        float cx = Width / 2f, cy = Height / 2f; using (Pen pen = new Pen(ink, 1.45f * scale)) using (SolidBrush brush = new SolidBrush(ink))
        {
            pen.StartCap = pen.EndCap = LineCap.Round;
            // For previous and next, direction mirrors one drawing: next points the triangle right
            // with its bar at cx+5.5*scale, and previous flips both to the left.
            if (Glyph == "play") graphics.FillPolygon(brush, new[] { new PointF(cx - 3 * scale, cy - 5 * scale), new PointF(cx + 5 * scale, cy), new PointF(cx - 3 * scale, cy + 5 * scale) });
            else if (Glyph == "pause") { graphics.FillRectangle(brush, cx - 4 * scale, cy - 4.5f * scale, 2.5f * scale, 9 * scale); graphics.FillRectangle(brush, cx + 1.5f * scale, cy - 4.5f * scale, 2.5f * scale, 9 * scale); }
            else if (Glyph == "previous" || Glyph == "next") { float direction = Glyph == "previous" ? -1 : 1; graphics.FillPolygon(brush, new[] { new PointF(cx - direction * 3.5f * scale, cy - 4.5f * scale), new PointF(cx + direction * 3.5f * scale, cy), new PointF(cx - direction * 3.5f * scale, cy + 4.5f * scale) }); graphics.DrawLine(pen, cx + direction * 5.5f * scale, cy - 4.5f * scale, cx + direction * 5.5f * scale, cy + 4.5f * scale); }
            else if (Glyph == "restore") { graphics.DrawLines(pen, new[] { new PointF(cx - 5 * scale, cy), new PointF(cx - 5 * scale, cy + 4 * scale), new PointF(cx - scale, cy + 4 * scale) }); graphics.DrawLines(pen, new[] { new PointF(cx + scale, cy - 4 * scale), new PointF(cx + 5 * scale, cy - 4 * scale), new PointF(cx + 5 * scale, cy) }); graphics.DrawLine(pen, cx + 5 * scale, cy - 4 * scale, cx, cy + scale); }
            else if (Glyph == "close") { graphics.DrawLine(pen, cx - 3.5f * scale, cy - 3.5f * scale, cx + 3.5f * scale, cy + 3.5f * scale); graphics.DrawLine(pen, cx + 3.5f * scale, cy - 3.5f * scale, cx - 3.5f * scale, cy + 3.5f * scale); }
        }
        // The focus ring is inset by one scale unit; for play its corner radius is half the width,
        // which makes it round around the circle.
        if (Focused && ShowFocusCues) using (Pen pen = new Pen(colors.Focus, Math.Max(1, scale))) using (GraphicsPath path = MiniPlayerForm.RoundRect(new RectangleF(scale, scale, Width - 2 * scale, Height - 2 * scale), primary ? Width / 2f : 6 * scale)) graphics.DrawPath(pen, path);
    }
}
/// <summary>
/// A horizontal slider over 0..duration: a mouse drag only moves a preview until release, while
/// keys seek at once.
/// </summary>
sealed class MiniSeekBar : Control
{
    public event Action<long> SeekRequested;
    public event Action PreviewChanged;
    private long position, duration, preview;
    private bool dragging, hovered;
    public long Duration { get { return duration; } }
    /// <summary>
    /// While dragging, readers get the drag preview; otherwise they get the committed position.
    /// </summary>
    public long PreviewPosition { get { return dragging ? preview : position; } }
    public float ScaleFactor = 1f;
    public MiniSeekBar()
    {
        AccessibleName = "播放进度"; AccessibleRole = AccessibleRole.Slider;
        SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = MiniColors.Default.Background; TabStop = true; Cursor = Cursors.Hand;
    }
    public void SetPosition(long current, long total)
    {
        // Negative totals become 0 and the position is clamped into 0..total; (9000, 5000) stores
        // 5000, and (-1, -1) stores 0 and 0 and disables the bar.
        long safeTotal = Math.Max(0, total), safePosition = Math.Max(0, Math.Min(safeTotal, current));
        // Nothing is stored or repainted when values and enabled state already match. During a
        // drag a new position is stored, but painting keeps following the preview.
        if (duration == safeTotal && position == safePosition && Enabled == safeTotal > 0) return;
        duration = safeTotal; position = safePosition; Enabled = duration > 0;
        // Both values use integer division by 1000, so 65400 of 180000 reads 65 / 180.
        AccessibleDescription = (position / 1000).ToString() + " / " + (duration / 1000).ToString() + " 秒"; Invalidate();
    }
    /// <summary>
    /// Maps a client x onto 0..duration across the track from inset to Width-inset; x beyond either
    /// end clamps. With Width 106, scale 1 and duration 200000, x 53 gives (53-3)/100 = 0.5, so
    /// 100000.
    /// </summary>
    private long At(int x)
    {
        float inset = 3 * ScaleFactor;
        // Math.Max(1f, ...) keeps the divisor at least 1 on a bar narrower than both insets.
        double ratio = Math.Max(0, Math.Min(1, (double)(x - inset) / Math.Max(1f, Width - inset * 2)));
        return (long)Math.Round(ratio * duration);
    }
    protected override void OnMouseEnter(EventArgs e) { hovered = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hovered = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // A drag needs a left press on a bar with a duration; capture keeps moves and the release
        // coming here even after the pointer leaves the bar.
        if (e.Button != MouseButtons.Left || duration <= 0) return;
        Focus(); dragging = true; Capture = true; preview = At(e.X); Invalidate();
        if (PreviewChanged != null) PreviewChanged();
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e); if (!dragging) return;
        // Moves update only the preview; position stays untouched until release.
        preview = At(e.X); Invalidate(); if (PreviewChanged != null) PreviewChanged();
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // The seek is committed only on a left release: position takes the release point and
        // SeekRequested receives it.
        if (!dragging || e.Button != MouseButtons.Left) return;
        // dragging is cleared before Capture is released, so OnMouseCaptureChanged finds no drag
        // to cancel.
        position = At(e.X); dragging = false; Capture = false; Invalidate();
        if (SeekRequested != null) SeekRequested(position);
    }
    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        // If capture is lost mid-drag, the drag ends without a seek and painting falls back to the
        // committed position.
        if (dragging && !Capture) { dragging = false; Invalidate(); }
        base.OnMouseCaptureChanged(e);
    }
    protected override bool IsInputKey(Keys keyData)
    {
        Keys key = keyData & Keys.KeyCode;
        // Arrow, Home and End are claimed as input keys so they seek here instead of moving focus
        // to other controls.
        return key == Keys.Left || key == Keys.Right || key == Keys.Home || key == Keys.End || base.IsInputKey(keyData);
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e); if (duration <= 0) return;
        // Keys step from the committed position: Left and Right move 5000, Home and End jump to
        // the ends, and any other key returns unchanged; position 3000 with Left clamps to 0.
        long next = position;
        if (e.KeyCode == Keys.Left) next -= 5000;
        else if (e.KeyCode == Keys.Right) next += 5000;
        else if (e.KeyCode == Keys.Home) next = 0;
        else if (e.KeyCode == Keys.End) next = duration;
        else return;
        position = Math.Max(0, Math.Min(duration, next)); Invalidate(); e.Handled = e.SuppressKeyPress = true;
        // SeekRequested fires first, then PreviewChanged, so listeners reading PreviewPosition see
        // the new value.
        if (SeekRequested != null) SeekRequested(position); if (PreviewChanged != null) PreviewChanged();
    }
    protected override void OnPaintBackground(PaintEventArgs e) { }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics; MiniPlayerForm owner = Parent as MiniPlayerForm;
        MiniColors colors = owner == null ? MiniColors.Default : owner.Colors;
        if (owner != null) owner.PaintControlBackground(graphics, Bounds); else graphics.Clear(BackColor);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        float middle = Height / 2f, inset = 3 * ScaleFactor, travel = Math.Max(1f, Width - inset * 2);
        // The thumb follows PreviewPosition so it tracks a drag; with travel 100, a preview of
        // 50000 out of 200000 puts it at inset+25.
        float x = inset + (duration > 0 ? travel * PreviewPosition / duration : 0);
        // The full track is drawn first, then the played part over it with the same pen in
        // ProgressInk, only when enabled and past the start.
        using (Pen track = new Pen(colors.ProgressTrack, Math.Max(2f, 2 * ScaleFactor))) { track.StartCap = track.EndCap = LineCap.Round; graphics.DrawLine(track, inset, middle, Width - inset, middle); if (Enabled && x > inset) { track.Color = colors.ProgressInk; graphics.DrawLine(track, inset, middle, x, middle); } }
        // The thumb is a 6*scale circle centred on x, drawn only when enabled and hovered, focused
        // or dragging.
        if (Enabled && (hovered || Focused || dragging)) using (SolidBrush thumb = new SolidBrush(colors.ProgressThumb)) graphics.FillEllipse(thumb, x - 3 * ScaleFactor, middle - 3 * ScaleFactor, 6 * ScaleFactor, 6 * ScaleFactor);
        // Width-1 and Height-1 keep the right and bottom edges of the focus rectangle inside the
        // control.
        if (Focused && ShowFocusCues) using (Pen pen = new Pen(colors.ProgressFocus, ScaleFactor)) graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        base.OnPaint(e);
    }
}
