/*
 * The links of the sidebar and the footer, the dark tooltip they use and the renderer that
 * gives Picker's menu the theme. Every link opens its Url through Program.OpenUrl on a click.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TortaRen.UI
{
    /// <summary>A tooltip drawn in the theme's colours instead of the system's.</summary>
    internal class DarkTip : ToolTip
    {
        static readonly Font font = Theme.Body(9.5f);

        public DarkTip()
        {
            OwnerDraw = true;
            BackColor = Theme.CardHi;
            ForeColor = Theme.Text;
            // The tip is sized to its text plus a margin all round.
            Popup += (s, e) =>
            {
                Size t = TextRenderer.MeasureText(GetToolTip(e.AssociatedControl), font);
                e.ToolTipSize = new Size(t.Width + Theme.S(20), t.Height + Theme.S(12));
            };
            Draw += (s, e) =>
            {
                var g = e.Graphics;
                using (var b = new SolidBrush(Theme.CardHi)) g.FillRectangle(b, e.Bounds);
                using (var pen = new Pen(Theme.Line)) g.DrawRectangle(pen, e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1);
                using (var b = new SolidBrush(Theme.Text)) g.DrawString(e.ToolTipText, font, b, e.Bounds, Theme.Center);
            };
        }
    }

    /// <summary>A square icon button leading to a web page.</summary>
    internal class IconLink : FlatControl
    {
        public Glyph Icon;
        public string Url;

        public IconLink() { Cursor = Cursors.Hand; Size = new Size(Theme.S(46), Theme.S(46)); }

        protected override void OnClick(EventArgs e) { base.OnClick(e); Program.OpenUrl(Url); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.HQ(g);
            var r = new RectangleF(1, 1, Width - 3, Height - 3);
            using (var path = Theme.Round(r, Theme.S(10)))
            {
                using (var b = new SolidBrush(Hover ? Theme.CardHi : Theme.Card)) g.FillPath(b, path);
                using (var pen = new Pen(Hover ? Theme.Fire2 : Theme.Line, 1.2f)) g.DrawPath(pen, path);
            }
            float ic = Math.Min(Width, Height) * 0.5f;
            Glyphs.Draw(g, Icon, new RectangleF((Width - ic) / 2f, (Height - ic) / 2f, ic, ic), Hover ? Theme.Text : Theme.Dim);
        }
    }

    /// <summary>The site's name in the fire gradient, leading to the site.</summary>
    internal class LogoText : FlatControl
    {
        public string Url;
        public Font TextFont = Theme.Head(15);

        public LogoText() { Text = "TortaRen.org"; }

        /// <summary>Makes the control as wide as its text.</summary>
        public void Fit() { Width = TextWidth(this, Text, TextFont); }

        protected override void OnClick(EventArgs e) { base.OnClick(e); Program.OpenUrl(Url); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.HQ(g);
            var r = new RectangleF(0, 0, Width, Height);
            using (var b = Theme.FireBrush(r, 0)) g.DrawString(Text, TextFont, b, r, Theme.Left);
            // A faint lightening under the pointer, as on the lit pills.
            if (Hover)
                using (var w = new SolidBrush(Color.FromArgb(60, Color.White))) g.DrawString(Text, TextFont, w, r, Theme.Left);
        }

        /// <summary>The width a line of text needs, with a little slack so it is never trimmed.</summary>
        internal static int TextWidth(Control c, string text, Font font)
        {
            using (Graphics g = c.CreateGraphics())
                return (int)Math.Ceiling(g.MeasureString(text ?? string.Empty, font).Width) + Theme.S(4);
        }
    }

    /// <summary>A line of text leading to a web page; white under the pointer.</summary>
    internal class LinkText : FlatControl
    {
        public string Url;
        public Font TextFont = Theme.Body(9);
        public Color TextColor = Theme.Fire1;

        public LinkText() { Cursor = Cursors.Hand; }

        /// <summary>Makes the control as wide as its text.</summary>
        public void Fit() { Width = LogoText.TextWidth(this, Text, TextFont); }

        protected override void OnClick(EventArgs e) { base.OnClick(e); Program.OpenUrl(Url); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.HQ(g);
            using (var b = new SolidBrush(Hover ? Color.White : TextColor))
                g.DrawString(Text, TextFont, b, new RectangleF(0, 0, Width, Height), Theme.Left);
        }
    }

    /// <summary>Paints a drop-down menu in the theme: dark body, Line border, lit item under the pointer.</summary>
    internal class DarkRenderer : ToolStripRenderer
    {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using (var b = new SolidBrush(Theme.CardHi)) e.Graphics.FillRectangle(b, e.AffectedBounds);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            var r = e.AffectedBounds;
            using (var pen = new Pen(Theme.Line)) e.Graphics.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            if (!e.Item.Selected) return;
            var r = new Rectangle(Theme.S(3), 1, e.Item.Width - Theme.S(6), e.Item.Height - 2);
            using (var b = new SolidBrush(Color.FromArgb(64, Theme.Fire2))) e.Graphics.FillRectangle(b, r);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = e.Item.Selected ? Color.White : Theme.Text;
            base.OnRenderItemText(e);
        }
    }
}
