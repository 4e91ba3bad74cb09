/*
 * Paints every control by hand on a transparent, double-buffered surface. FlatControl tracks
 * pointer hover and left-button press and repaints on each change. Each subclass's OnPaint reads
 * those flags together with its own public fields to choose fills, borders and text colours.
 * Public fields are read only at paint time, so changing one from outside shows only after the
 * next repaint, while the Path and SelectedIndex properties repaint and raise their change events
 * themselves. An icon meant to carry the fire gradient is first drawn white into a small bitmap
 * and then recoloured by NavItem.TintFire.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TortaRen.UI
{
    /// <summary>Base: manual painting, hover state, no native borders.</summary>
    internal class FlatControl : Control
    {
        /// <summary>
        /// Set while the pointer is over the control; subclasses read it in OnPaint to pick hover
        /// colours.
        /// </summary>
        protected bool Hover;
        /// <summary>
        /// True only between a left-button press and the next button release or mouse leave, so a
        /// press dragged off the control is not left drawn as pressed.
        /// </summary>
        protected bool Down;

        public FlatControl()
        {
            // UserPaint with AllPaintingInWmPaint and OptimizedDoubleBuffer sends all drawing
            // through OnPaint into a back buffer. SupportsTransparentBackColor lets the
            // transparent BackColor below be accepted, so the parent shows around the rounded
            // shapes.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            ForeColor = Theme.Text;
        }
        protected override void OnMouseEnter(EventArgs e) { Hover = true;  Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { Hover = false; Down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { Down = true; Invalidate(); } base.OnMouseDown(e); }
        /// <summary>
        /// Any button release clears Down, not only the left one.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) { Down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        /// <summary>
        /// Text is drawn only in OnPaint, so a text change must trigger a repaint.
        /// </summary>
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
    }

    /// <summary>
    /// Draws its Text with a StringFormat built from its own alignment and wrap fields at each
    /// paint.
    /// </summary>
    internal class TextLabel : FlatControl
    {
        /// <summary>
        /// Align is horizontal and VAlign vertical; both go straight into the StringFormat.
        /// </summary>
        public StringAlignment Align = StringAlignment.Near;
        public StringAlignment VAlign = StringAlignment.Center;
        public bool WrapText;
        public Font TextFont = Theme.Body(10);
        public Color TextColor = Theme.Text;
        public bool FireText;

        /// <summary>
        /// Not selectable and out of the tab order, so keyboard focus passes over it.
        /// </summary>
        public TextLabel() { SetStyle(ControlStyles.Selectable, false); TabStop = false; }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.HQ(g);
            // With WrapText the text breaks at words and is trimmed at a word boundary. Without
            // it, NoWrap keeps one line and the ellipsis may cut mid-word.
            var sf = new StringFormat { Alignment = Align, LineAlignment = VAlign,
                Trimming = WrapText ? StringTrimming.EllipsisWord : StringTrimming.EllipsisCharacter };
            if (!WrapText) sf.FormatFlags = StringFormatFlags.NoWrap;
            var rect = new RectangleF(0, 0, Width, Height);
            // FireText takes precedence over TextColor and ignores Enabled, so a disabled fire
            // label still shows the gradient.
            if (FireText)
                using (var b = Theme.FireBrush(rect, 0)) g.DrawString(Text, TextFont, b, rect, sf);
            else
                using (var b = new SolidBrush(Enabled ? TextColor : Theme.Faint)) g.DrawString(Text, TextFont, b, rect, sf);
            sf.Dispose();
        }
    }

    /// <summary>
    /// Rounded button whose look is chosen in this order: disabled first, then lit (Primary style
    /// or Selected), then Danger, then Subtle, and otherwise the bordered ghost look.
    /// </summary>
    internal class PillButton : FlatControl
    {
        public Font TextFont = Theme.Head(13);
        /// <summary>
        /// Glyph.None means no icon and no width reserved for one.
        /// </summary>
        public Glyph Icon;
        public bool Selected;
        public PillStyle Style = PillStyle.Ghost;
        /// <summary>
        /// Optional short text in a small rounded tag after the label; null or empty hides it and
        /// reserves no width.
        /// </summary>
        public string Badge;
        /// <summary>Draws the default (ghost) pill's text in this colour instead of the theme text, unless lit.</summary>
        public Color? TextColorOverride;

        public PillButton() { Cursor = Cursors.Hand; Size = new Size(Theme.S(120), Theme.S(38)); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.HQ(g);
            // Inset by one pixel at left and top and two at right and bottom, so the antialiased
            // outline stays inside the client area.
            var r = new RectangleF(1, 1, Width - 3, Height - 3);
            // Capped at half the inner height so the end arcs never overlap. For a 38-pixel-tall
            // button r.Height is 35, so the radius is at most 17.5.
            float rad = Math.Min(r.Height / 2f, Theme.S(10));
            // Selected lights any style, Danger and Subtle included, because lit is tested before
            // them.
            bool lit = Style == PillStyle.Primary || Selected;
            Color fg = Theme.Text;

            using (var path = Theme.Round(r, rad))
            {
                // Disabled wins over every style and over Selected: a flat card fill with a Line
                // border and faint text.
                if (!Enabled)
                {
                    using (var b = new SolidBrush(Theme.Card)) g.FillPath(b, path);
                    using (var pen = new Pen(Theme.Line)) g.DrawPath(pen, path);
                    fg = Theme.Faint;
                }
                else if (lit)
                {
                    using (var b = Theme.FireBrush(r, 20))
                    {
                        g.FillPath(b, path);
                        // hover highlight = a subtle lightening over the gradient, not a different colour
                        if (Hover)
                            using (var w = new SolidBrush(Color.FromArgb(Down ? 10 : 34, Color.White)))
                                g.FillPath(w, path);
                    }
                    // Dark text on the gradient instead of the light theme text.
                    fg = Color.FromArgb(32, 12, 6);
                }
                else if (Style == PillStyle.Danger)
                {
                    // Danger is a translucent tint of Theme.Err, alpha 36 at rest and 70 under the
                    // pointer, with a stronger 150-alpha outline.
                    using (var b = new SolidBrush(Hover ? Color.FromArgb(70, Theme.Err) : Color.FromArgb(36, Theme.Err)))
                        g.FillPath(b, path);
                    using (var pen = new Pen(Color.FromArgb(150, Theme.Err))) g.DrawPath(pen, path);
                }
                else if (Style == PillStyle.Subtle)
                {
                    // Subtle has no border and no fill until hovered; at rest only its text
                    // differs, Dim instead of Text.
                    if (Hover) using (var b = new SolidBrush(Theme.CardHi)) g.FillPath(b, path);
                    fg = Hover ? Theme.Text : Theme.Dim;
                }
                else
                {
                    using (var b = new SolidBrush(Hover ? Theme.CardHi : Theme.Card)) g.FillPath(b, path);
                    using (var pen = new Pen(Hover ? Theme.Fire2 : Theme.Line, 1.2f)) g.DrawPath(pen, path);
                }
            }
            // Applies only to enabled, unlit pills and also replaces the Danger and Subtle text
            // colours; under the pointer that text is always white.
            if (TextColorOverride.HasValue && Enabled && !lit) fg = Hover ? Color.White : TextColorOverride.Value;

            // Icon size is 46% of the height, capped at Theme.S(20); a 38-pixel height gives 17.48
            // before the cap.
            float icon = Icon != Glyph.None ? Math.Min(Height * 0.46f, Theme.S(20)) : 0;
            SizeF ts = string.IsNullOrEmpty(Text) ? SizeF.Empty : g.MeasureString(Text, TextFont);
            // The gap exists only when both icon and text are present, so an icon-only pill
            // centres the icon exactly.
            float gap = icon > 0 && ts.Width > 0 ? Theme.S(8) : 0;
            Font badgeFont = Theme.Body(6.5f, true);
            SizeF bs = string.IsNullOrEmpty(Badge) ? SizeF.Empty : g.MeasureString(Badge, badgeFont);
            // Reserves the measured badge plus Theme.S(12): Theme.S(6) of spacing before the tag
            // and Theme.S(6) of padding inside it, matching the rectangle built below.
            float bw = bs.Width > 0 ? bs.Width + Theme.S(12) : 0;
            float total = icon + gap + ts.Width + bw;
            // Icon, gap, text and badge form one run centred horizontally. x is its left edge and
            // goes negative when the content is wider than the button.
            float x = (Width - total) / 2f;

            if (icon > 0) Glyphs.Draw(g, Icon, new RectangleF(x, (Height - icon) / 2f, icon, icon), fg);
            // The text box is the measured width plus two pixels of slack, so rounding does not
            // make the string trim or wrap.
            if (ts.Width > 0)
                using (var b = new SolidBrush(fg))
                    g.DrawString(Text, TextFont, b, new RectangleF(x + icon + gap, 0, ts.Width + 2, Height), Theme.Left);

            if (bw > 0)
            {
                var br = new RectangleF(x + icon + gap + ts.Width + Theme.S(6), (Height - bs.Height) / 2f, bs.Width + Theme.S(6), bs.Height);
                using (var path = Theme.Round(br, br.Height / 2f))
                using (var b = new SolidBrush(lit ? Color.FromArgb(70, 0, 0, 0) : Theme.Line)) g.FillPath(b, path);
                using (var b = new SolidBrush(lit ? fg : Theme.Dim)) g.DrawString(Badge, badgeFont, b, br, Theme.Center);
            }
        }
    }

    /// <summary>Sidebar navigation entry: icon + label, accent bar when selected.</summary>
    internal class NavItem : FlatControl
    {
        public Glyph Icon;
        public bool Selected;
        public string Badge;

        public NavItem() { Cursor = Cursors.Hand; Height = Theme.S(48); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.HQ(g);
            // The highlight leaves Theme.S(10) free on each side and two pixels at top and bottom.
            var r = new RectangleF(Theme.S(10), 2, Width - Theme.S(20), Height - 4);
            // Selected uses CardHi; hover alone uses a fixed darker tint.
            if (Selected || Hover)
                using (var path = Theme.Round(r, Theme.S(10)))
                using (var b = new SolidBrush(Selected ? Theme.CardHi : Color.FromArgb(32, 26, 32))) g.FillPath(b, path);
            // A Theme.S(4)-wide accent bar at the highlight's left edge, inset Theme.S(10) from
            // its top and bottom. The brush uses the same rectangle, so the gradient spans exactly
            // the bar.
            if (Selected)
                using (var b = Theme.FireBrush(new RectangleF(r.X, r.Y + Theme.S(10), Theme.S(4), r.Height - Theme.S(20)), 90, 255))
                    g.FillRectangle(b, r.X, r.Y + Theme.S(10), Theme.S(4), r.Height - Theme.S(20));

            float ic = Theme.S(22);
            // Icon sits Theme.S(16) inside the highlight, vertically centred.
            var ir = new RectangleF(r.X + Theme.S(16), (Height - ic) / 2, ic, ic);
            if (Selected)
            {
                // recolour the white strokes through the fire gradient
                using (var bmp = new Bitmap((int)ic + 2, (int)ic + 2))
                {
                    // Drawn white into a bitmap with a one-pixel margin on every side so
                    // antialiased edges are kept. TintFire then keeps each pixel's alpha and
                    // replaces its colour.
                    using (var bg = Graphics.FromImage(bmp))
                    {
                        Theme.HQ(bg);
                        Glyphs.Draw(bg, Icon, new RectangleF(1, 1, ic, ic), Color.White);
                    }
                    TintFire(bmp);
                    // Shifted back by the one-pixel margin so the glyph lands exactly on ir.
                    g.DrawImage(bmp, ir.X - 1, ir.Y - 1);
                }
            }
            else
                Glyphs.Draw(g, Icon, ir, Hover ? Theme.Text : Theme.Dim);

            // Selected or hovered entries use Text; all others use Dim.
            using (var b = new SolidBrush(Selected ? Theme.Text : (Hover ? Theme.Text : Theme.Dim)))
                g.DrawString(Text, Theme.Head(15), b,
                    new RectangleF(ir.Right + Theme.S(14), 0, Width, Height), Theme.Left);

            if (!string.IsNullOrEmpty(Badge))
            {
                var f = Theme.Body(6.5f, true);
                var ms = g.MeasureString(Badge, f);
                // The tag ends Theme.S(10) before the highlight's right edge: it starts
                // Theme.S(14) plus the text width to the left of that edge and is Theme.S(4) wider
                // than the text.
                var br = new RectangleF(r.Right - ms.Width - Theme.S(14), (Height - ms.Height) / 2, ms.Width + Theme.S(4), ms.Height);
                using (var path = Theme.Round(br, br.Height / 2))
                using (var b = new SolidBrush(Theme.Line)) g.FillPath(b, path);
                using (var b = new SolidBrush(Theme.Dim)) g.DrawString(Badge, f, b, br, Theme.Center);
            }
        }

        /// <summary>Recolour a rendered white-stroke icon along the fire palette.</summary>
        public static void TintFire(Bitmap bmp)
        {
            // The colour depends only on the row: Fire1 to Fire2 over the top half, Fire2 to Fire3
            // over the bottom half.
            for (int y = 0; y < bmp.Height; y++)
            {
                // t runs from 0 on the first row to 1 on the last; Math.Max keeps a one-row bitmap
                // from dividing by zero. In a 24-row bitmap, row 12 gives t = 12/23 ≈ 0.52, so it
                // mixes Fire2 toward Fire3 by about 0.04.
                float t = (float)y / Math.Max(1, bmp.Height - 1);
                Color c = t < 0.5f ? Mix(Theme.Fire1, Theme.Fire2, t * 2) : Mix(Theme.Fire2, Theme.Fire3, (t - 0.5f) * 2);
                for (int x = 0; x < bmp.Width; x++)
                {
                    var px = bmp.GetPixel(x, y);
                    // Fully transparent pixels are skipped. Every other pixel keeps its alpha, so
                    // soft edges fade the same way, and its own RGB is discarded.
                    if (px.A > 0) bmp.SetPixel(x, y, Color.FromArgb(px.A, c));
                }
            }
        }

        public static Color Mix(Color a, Color b, float t)
        {
            // Clamping t keeps each channel between its two endpoints. The result is always opaque
            // and the cast truncates: R from 200 to 255 at t = 0.5 gives 227.
            t = Math.Max(0, Math.Min(1, t));
            return Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
        }
    }

    /// <summary>A titled card with an optional step number or glyph.</summary>
    internal class Card : Panel
    {
        /// <summary>
        /// A null or empty Title suppresses the whole header, leaving only the card body, and
        /// shrinks HeaderHeight to Theme.S(14).
        /// </summary>
        public string Title;
        /// <summary>
        /// A positive Step draws a numbered gradient disc and takes precedence over Icon; zero or
        /// below falls through to the icon.
        /// </summary>
        public int Step;
        public Glyph Icon;

        public Card()
        {
            // Card derives from Panel rather than FlatControl, so it repeats the same style flags
            // to paint itself over a transparent background.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }

        /// <summary>
        /// OnPaint does not read this; it reports the header's vertical extent, Theme.S(52) with a
        /// title and Theme.S(14) without.
        /// </summary>
        public int HeaderHeight { get { return string.IsNullOrEmpty(Title) ? Theme.S(14) : Theme.S(52); } }
        /// <summary>
        /// Left inset of the header content and right margin of the title rectangle.
        /// </summary>
        public int Pad { get { return Theme.S(18); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.HQ(g);
            // The half-pixel offset puts the one-pixel border on pixel centres so it draws
            // crisply.
            var r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (var path = Theme.Round(r, Theme.S(14)))
            {
                using (var b = new SolidBrush(Theme.Card)) g.FillPath(b, path);
                using (var pen = new Pen(Color.FromArgb(46, 37, 44))) g.DrawPath(pen, path);
            }
            // Without a title, neither Step nor Icon is drawn.
            if (string.IsNullOrEmpty(Title)) return;

            float x = Pad;
            if (Step > 0)
            {
                float d = Theme.S(26);
                var er = new RectangleF(x, Theme.S(16), d, d);
                using (var b = Theme.FireBrush(er, 45))
                    g.FillEllipse(b, er);
                using (var b = new SolidBrush(Color.FromArgb(32, 12, 6)))
                    g.DrawString(Step.ToString(), Theme.Head(13), b, new RectangleF(er.X, er.Y + 1, er.Width, er.Height), Theme.Center);
                // x moves past the disc or icon so the title starts Theme.S(12) after it.
                x += d + Theme.S(12);
            }
            else if (Icon != Glyph.None)
            {
                float sz = Theme.S(22);
                Glyphs.Draw(g, Icon, new RectangleF(x, Theme.S(18), sz, sz), Theme.Fire2);
                x += sz + Theme.S(12);
            }
            using (var b = new SolidBrush(Theme.Text))
                g.DrawString(Title, Theme.Head(16), b, new RectangleF(x, Theme.S(14), Width - x - Pad, Theme.S(32)), Theme.Left);
        }
    }

    /// <summary>Drag-and-drop target / click-to-browse file picker.</summary>
    internal class DropZone : FlatControl
    {
        public string Prompt = "DROP A FILE HERE";
        public string Hint = "or click to browse";
        /// <summary>
        /// Filter string used by both the open and the save dialog.
        /// </summary>
        public string Filter = "All files (*.*)|*.*";
        public Glyph Icon = Glyph.Disc;
        /// <summary>
        /// Browse checks FolderMode before SaveMode, so setting both gives a folder picker. It also
        /// makes drops accept only existing directories.
        /// </summary>
        public bool FolderMode;
        /// <summary>
        /// Chooses a save dialog and refuses every drop.
        /// </summary>
        public bool SaveMode;
        /// <summary>
        /// Read only by the save dialog.
        /// </summary>
        public string DefaultExt;
        /// <summary>Second line shown under the chosen path (file size etc).</summary>
        public string Detail;

        /// <summary>
        /// Every write in this class goes through Path, so each one repaints and raises
        /// PathChanged.
        /// </summary>
        private string path;
        /// <summary>
        /// True only while an acceptable drag is over the control; it switches the paint to the
        /// highlighted colours.
        /// </summary>
        private bool dragOver;

        public DropZone() { Cursor = Cursors.Hand; AllowDrop = true; Height = Theme.S(110); }

        public event EventHandler PathChanged;

        public string Path
        {
            get { return path; }
            // Fires PathChanged even when the value is unchanged. Null or empty returns the
            // control to its empty prompt.
            set { path = value; Invalidate(); if (PathChanged != null) PathChanged(this, EventArgs.Empty); }
        }

        /// <summary>
        /// Any click anywhere on the control opens a picker, after the Click handlers have run.
        /// </summary>
        protected override void OnClick(EventArgs e) { base.OnClick(e); Browse(); }

        public void Browse()
        {
            if (FolderMode)
            {
                // Only a non-null result replaces Path.
                var f = FolderPicker.Pick(FindForm(), path);
                if (f != null) Path = f;
                return;
            }
            if (SaveMode)
            {
                // OverwritePrompt makes the dialog ask before an existing file is chosen.
                using (var d = new SaveFileDialog { Filter = Filter, DefaultExt = DefaultExt, OverwritePrompt = true })
                {
                    try
                    {
                        // Only a non-empty current path seeds the dialog with its folder and file
                        // name.
                        if (!string.IsNullOrEmpty(path))
                        {
                            d.InitialDirectory = System.IO.Path.GetDirectoryName(path);
                            d.FileName = System.IO.Path.GetFileName(path);
                        }
                    }
                    catch { /* bad path in box — fall back to a bare save dialog */ }
                    if (d.ShowDialog(FindForm()) == DialogResult.OK) Path = d.FileName;
                }
                return;
            }
            // The open dialog accepts only one existing file.
            using (var d = new OpenFileDialog { Filter = Filter, CheckFileExists = true, Multiselect = false })
                if (d.ShowDialog(FindForm()) == DialogResult.OK) Path = d.FileName;
        }

        protected override void OnDragEnter(DragEventArgs e)
        {
            string p = DroppedPath(e);
            // Copy only when the drag carries a path of the right kind and the control is not in
            // SaveMode; any other drag is refused and gets no highlight.
            e.Effect = p != null && !SaveMode ? DragDropEffects.Copy : DragDropEffects.None;
            dragOver = e.Effect != DragDropEffects.None;
            Invalidate();
        }

        protected override void OnDragLeave(EventArgs e) { dragOver = false; Invalidate(); }

        protected override void OnDragDrop(DragEventArgs e)
        {
            dragOver = false;
            // The path is checked again at drop time; a refused drop leaves Path unchanged.
            string p = DroppedPath(e);
            if (p != null) Path = p;
            Invalidate();
        }

        private string DroppedPath(DragEventArgs e)
        {
            // Only the first of several dropped items is considered, and a drag without file-drop
            // data yields null here.
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null || files.Length == 0) return null;
            string f = files[0];
            // Each mode tests only its own kind, so a file dropped in folder mode, or a folder
            // dropped in file mode, is rejected.
            if (FolderMode) return System.IO.Directory.Exists(f) ? f : null;
            return System.IO.File.Exists(f) ? f : null;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.HQ(g);
            var r = new RectangleF(1, 1, Width - 3, Height - 3);
            bool has = !string.IsNullOrEmpty(path);

            // Inside this block path names the rounded shape, not the chosen-path field.
            using (var path = Theme.Round(r, Theme.S(12)))
            {
                // Fill priority: drag-over, then hover, then the resting colour.
                using (var b = new SolidBrush(dragOver ? Color.FromArgb(48, 34, 30) : (Hover ? Theme.CardHi : Color.FromArgb(27, 21, 27))))
                    g.FillPath(b, path);
                using (var pen = new Pen(dragOver || Hover ? Theme.Fire2 : Theme.Line, 1.6f))
                {
                    // A dashed outline marks the empty state; once a path is set the border is
                    // solid.
                    if (!has) pen.DashPattern = new float[] { 4, 3 };
                    g.DrawPath(pen, path);
                }
            }

            if (!has)
            {
                var col = dragOver || Hover ? Theme.Fire2 : Theme.Dim;
                var pf = Theme.Head(15);
                // Below Theme.S(104) tall the empty state switches to one line; the default height
                // of Theme.S(110) gets the stacked layout.
                if (Height < Theme.S(104))
                {
                    // compact "ribbon" mode: glyph + prompt on one line, hint underneath.
                    float ic = Theme.S(24);
                    var pm = g.MeasureString(Prompt, pf);
                    // Centres the icon, a Theme.S(10) gap and the measured prompt as one group,
                    // with their midline at 40% of the height.
                    float x0 = (Width - ic - Theme.S(10) - pm.Width) / 2f;
                    float cy = Height * 0.4f;
                    Glyphs.Draw(g, Icon, new RectangleF(x0, cy - ic / 2, ic, ic), col);
                    using (var b = new SolidBrush(Theme.Text))
                        g.DrawString(Prompt, pf, b, new RectangleF(x0 + ic + Theme.S(10), cy - Theme.S(14), pm.Width + 4, Theme.S(28)), Theme.Left);
                    using (var b = new SolidBrush(Theme.Faint))
                        g.DrawString(Hint, Theme.Body(9), b, new RectangleF(0, cy + Theme.S(13), Width, Theme.S(22)), Theme.Center);
                }
                else
                {
                    // Stacked layout: the icon starts 18% down and is at most 32% of the height,
                    // the prompt starts at mid-height and the hint sits Theme.S(24) below it.
                    float ic = Math.Min(Theme.S(34), Height * 0.32f);
                    Glyphs.Draw(g, Icon, new RectangleF((Width - ic) / 2, Height * 0.18f, ic, ic), col);
                    using (var b = new SolidBrush(Theme.Text))
                        g.DrawString(Prompt, pf, b, new RectangleF(0, Height * 0.5f, Width, Theme.S(26)), Theme.Center);
                    using (var b = new SolidBrush(Theme.Faint))
                        g.DrawString(Hint, Theme.Body(9), b, new RectangleF(0, Height * 0.5f + Theme.S(24), Width, Theme.S(22)), Theme.Center);
                }
            }
            else
            {
                float ic = Theme.S(38);
                var ir = new RectangleF(Theme.S(18), (Height - ic) / 2, ic, ic);
                // Same white-then-tint bitmap as NavItem uses, so the chosen item's icon carries
                // the fire gradient.
                using (var bmp = new Bitmap((int)ic + 2, (int)ic + 2))
                {
                    using (var bg = Graphics.FromImage(bmp))
                    {
                        Theme.HQ(bg);
                        Glyphs.Draw(bg, Icon, new RectangleF(1, 1, ic, ic), Color.White);
                    }
                    NavItem.TintFire(bmp);
                    g.DrawImage(bmp, ir.X - 1, ir.Y - 1);
                }
                float x = ir.Right + Theme.S(16);
                // TrimEnd strips trailing backslashes so C:\Temp\ shows Temp. For a drive root
                // such as C:\ the name comes out empty and the full path is shown instead.
                string name = System.IO.Path.GetFileName(path.TrimEnd('\\'));
                if (string.IsNullOrEmpty(name)) name = path;
                using (var b = new SolidBrush(Theme.Text))
                    g.DrawString(name, Theme.Body(11, true), b,
                        new RectangleF(x, Height / 2f - Theme.S(26), Width - x - Theme.S(90), Theme.S(26)), Theme.Left);
                // Without a Detail, the full path is the second line.
                using (var b = new SolidBrush(Theme.Dim))
                    g.DrawString(Detail ?? path, Theme.Body(9), b,
                        new RectangleF(x, Height / 2f, Width - x - Theme.S(90), Theme.S(22)), Theme.Left);
                using (var b = new SolidBrush(Hover ? Theme.Fire1 : Theme.Dim))
                    g.DrawString("CHANGE", Theme.Head(12), b,
                        new RectangleF(Width - Theme.S(86), 0, Theme.S(70), Height),
                        new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center });
            }
        }
    }

    /// <summary>A custom popup-less combo box with the theme look.</summary>
    internal class Picker : FlatControl
    {
        /// <summary>
        /// Items are shown through ToString. Editing this list directly neither repaints nor
        /// adjusts the index, and SelectedItem then returns null for an index past the end;
        /// SetItems handles both.
        /// </summary>
        public readonly System.Collections.Generic.List<object> Items = new System.Collections.Generic.List<object>();
        /// <summary>
        /// -1 means nothing is selected.
        /// </summary>
        private int index = -1;
        /// <summary>
        /// Shown whenever no item is selected.
        /// </summary>
        public string Empty = "—";

        public Picker() { Cursor = Cursors.Hand; Height = Theme.S(40); }

        public event EventHandler SelectedIndexChanged;

        public int SelectedIndex
        {
            get { return index; }
            set
            {
                // Values past the end are clamped to the last item; with an empty list that gives
                // -1.
                if (value >= Items.Count) value = Items.Count - 1;
                // Reassigning the current index does nothing and raises no event.
                if (index == value) return;
                index = value; Invalidate();
                if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
            }
        }
        public object SelectedItem { get { return index >= 0 && index < Items.Count ? Items[index] : null; } }

        public void SetItems(System.Collections.Generic.IEnumerable<object> items, int select = 0)
        {
            Items.Clear(); Items.AddRange(items);
            // index is first set to -2, which this assignment can never produce, so the setter
            // always sees a change and SelectedIndexChanged fires even when the same position is
            // chosen again after a reload. select is clamped: select 7 with 3 items picks index 2.
            index = -2; SelectedIndex = Items.Count == 0 ? -1 : Math.Max(0, Math.Min(select, Items.Count - 1));
            Invalidate();
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            // An empty list opens no menu.
            if (Items.Count == 0) return;
            // A fresh menu is built on every click, with the current item in bold, and released once
            // it closes.
            var menu = new ContextMenuStrip { Renderer = new DarkRenderer(), ShowImageMargin = false, Font = Theme.Body(10) };
            for (int i = 0; i < Items.Count; i++)
            {
                // Copied per iteration so each handler selects its own position rather than the
                // loop's final value.
                int target = i;
                var mi = new ToolStripMenuItem(Items[i].ToString()) { ForeColor = Theme.Text, Padding = new Padding(0, Theme.S(4), 0, Theme.S(4)) };
                if (i == index) mi.Font = Theme.Body(10, true);
                mi.Click += (s, a) => SelectedIndex = target;
                menu.Items.Add(mi);
            }
            // At least as wide as the control and shown two pixels below its bottom edge.
            menu.MinimumSize = new Size(Width, 0);
            menu.Closed += (s, a) => BeginInvoke(new Action(menu.Dispose));
            menu.Show(this, new Point(0, Height + 2));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.HQ(g);
            var r = new RectangleF(1, 1, Width - 3, Height - 3);
            using (var path = Theme.Round(r, Theme.S(10)))
            {
                // Hover colours apply only when enabled.
                using (var b = new SolidBrush(Hover && Enabled ? Color.FromArgb(52, 42, 50) : Theme.CardHi)) g.FillPath(b, path);
                using (var pen = new Pen(Hover && Enabled ? Theme.Fire2 : Theme.Line)) g.DrawPath(pen, path);
            }
            string t = SelectedItem != null ? SelectedItem.ToString() : Empty;
            using (var b = new SolidBrush(Enabled ? Theme.Text : Theme.Faint))
                g.DrawString(t, Theme.Body(10, true), b, new RectangleF(Theme.S(14), 0, Width - Theme.S(44), Height), Theme.Left);
            // chevron
            float cx = Width - Theme.S(22), cy = Height / 2f;
            // A downward chevron centred Theme.S(22) from the right edge, reaching Theme.S(5) to
            // each side.
            using (var pen = new Pen(Enabled ? Theme.Dim : Theme.Faint, Theme.S(2)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawLines(pen, new[] { new PointF(cx - Theme.S(5), cy - Theme.S(2)), new PointF(cx, cy + Theme.S(3)), new PointF(cx + Theme.S(5), cy - Theme.S(2)) });
        }
    }
}
