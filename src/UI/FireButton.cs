/*
 * Draws a round, animated action button whose look follows its mode. Ready shows a glossy disc
 * with a caption, Working shows a progress ring with a percent or a spinning arc, and Success or
 * Failed show a coloured ring with a check or stop glyph. A 33 ms timer advances a phase value and
 * repaints; that phase drives both the glow pulse and the spinning arc. Setting Mode or Percent
 * repaints at once, while Caption and Sub are plain fields that appear at the next paint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TortaRen.UI
{
    class FireButton : FlatControl
    {
        FireMode mode;
        public string Caption = "BURN";
        public string Sub = string.Empty;

        float phase;
        float percent = -1;          // -1 = indeterminate tick
        readonly Timer anim = new Timer { Interval = 33 };

        public FireButton()
        {
            Cursor = Cursors.Hand;
            anim.Tick += delegate {
                // Ticks are skipped while the control is hidden, and while a disabled button sits
                // in Ready, since no glow is painted in that state.
                if (!Visible || (!Enabled && mode == FireMode.Ready)) return;
                // At 33 ms per tick this adds about 1.8 per second. Wrapping at 1000 keeps the
                // float precise, at the cost of a one-frame jump in the pulse.
                phase += 0.060f; if (phase > 1000) phase = 0;
                Invalidate();
            };
            anim.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) anim.Dispose();
            base.Dispose(disposing);
        }

        public FireMode Mode
        {
            get { return mode; }
            set { mode = value; Cursor = value == FireMode.Working ? Cursors.Default : Cursors.Hand; Invalidate(); }
        }

        public float Percent { get { return percent; } set { percent = value; Invalidate(); } }

        protected override void OnClick(EventArgs e)
        {
            // Clicks are swallowed while Working or disabled, so Click subscribers only see
            // presses in Ready, Success or Failed.
            if (mode == FireMode.Working || !Enabled) return;
            base.OnClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.HQ(g);

            // ring is the margin kept around the disc for the glow. The disc is centred, its
            // diameter is the smaller side minus two margins, and nothing is painted below 20 px.
            float ring = Theme.S(22);
            float size = Math.Min(Width, Height) - ring * 2;
            if (size < 20) return;
            RectangleF box = new RectangleF((Width - size) / 2, (Height - size) / 2, size, size);

            if (Enabled && mode != FireMode.Failed)
            {
                // The sine is mapped to 0..1. Working uses a 2.2 multiplier instead of 1.2, so it
                // pulses faster.
                float glow = (float)(Math.Sin(phase * (mode == FireMode.Working ? 2.2 : 1.2)) * 0.5 + 0.5);
                float strength = mode == FireMode.Working ? 0.75f : (Hover ? 1f : 0.55f);
                // Ten halos are drawn outermost first, each with alpha =
                // strength*(14+glow*10)*(1-i/11). On hover (strength 1) at peak glow, i=1 gives
                // 24*10/11≈21 and i=10 about 2, so opacity fades outward; the result is clamped to
                // 0..255.
                for (int i = 10; i >= 1; i--)
                {
                    float spread = i * ring / 10f;
                    int a = (int)(strength * (14 + glow * 10) * (1 - i / 11f));
                    RectangleF r = RectangleF.Inflate(box, spread, spread);
                    // The outer five halos use Fire3 and the inner five Fire2, while Success uses
                    // Ok for all ten.
                    Color c = mode == FireMode.Success ? Theme.Ok : (i > 5 ? Theme.Fire3 : Theme.Fire2);
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(Math.Max(0, Math.Min(255, a)), c))) g.FillEllipse(b, r);
                }
            }

            if (mode == FireMode.Ready)
            {
                if (Enabled)
                {
                    using (LinearGradientBrush b = Theme.FireBrush(box, 60, 255)) g.FillEllipse(b, box);
                    // glossy top highlight
                    RectangleF gloss = new RectangleF(box.X + size * 0.12f, box.Y + size * 0.06f, size * 0.76f, size * 0.50f);
                    using (GraphicsPath gp = new GraphicsPath())
                    {
                        gp.AddEllipse(gloss);
                        using (PathGradientBrush gb = new PathGradientBrush(gp))
                        {
                            gb.CenterColor = Color.FromArgb(Hover ? 90 : 60, Color.White);
                            gb.SurroundColors = new[] { Color.FromArgb(0, Color.White) };
                            g.FillEllipse(gb, gloss);
                        }
                    }
                    if (Down) using (SolidBrush d = new SolidBrush(Color.FromArgb(40, Color.Black))) g.FillEllipse(d, box);
                    using (Pen edge = new Pen(Color.FromArgb(110, Color.White), Theme.S(2)))
                        g.DrawEllipse(edge, RectangleF.Inflate(box, -Theme.S(6), -Theme.S(6)));
                }
                else
                {
                    using (SolidBrush b = new SolidBrush(Theme.CardHi)) g.FillEllipse(b, box);
                    using (Pen p = new Pen(Theme.Line, Theme.S(2))) g.DrawEllipse(p, box);
                }
                Font head = HeadPx(size * 0.27f);
                float sz = size * 0.27f;
                // Shrinks the caption in 2-pixel steps until it fits within 80% of the disc width,
                // or until the size reaches 14.
                while (sz > 14 && g.MeasureString(Caption, head).Width > size * 0.80f) { head = HeadPx(sz); sz -= 2; }
                Color textColor = Enabled ? Color.FromArgb(40, 12, 4) : Theme.Faint;
                // With a Sub line, the caption box is cut to 86% of the height, which lifts the
                // caption to leave room for Sub underneath.
                RectangleF tr = new RectangleF(box.X, box.Y + size * 0.04f, box.Width, box.Height * (string.IsNullOrEmpty(Sub) ? 1f : 0.86f));
                // The emboss copy is drawn 2 px lower first, so the main text painted next sits on
                // top of it.
                if (Enabled)
                {
                    // light emboss under the dark glyphs so the word isn't swallowed by the orange
                    using (SolidBrush emboss = new SolidBrush(Color.FromArgb(70, 255, 240, 200)))
                        g.DrawString(Caption, head, emboss, new RectangleF(tr.X, tr.Y + 2, tr.Width, tr.Height), Theme.Center);
                }
                using (SolidBrush w = new SolidBrush(textColor))
                    g.DrawString(Caption, head, w, tr, Theme.Center);
                if (!string.IsNullOrEmpty(Sub))
                    using (SolidBrush w = new SolidBrush(Enabled ? Color.FromArgb(150, 40, 12, 4) : Theme.Faint))
                        g.DrawString(Sub, Theme.Body(8.5f, true), w,
                            new RectangleF(box.X + size * 0.15f, box.Y + size * 0.62f, size * 0.7f, size * 0.16f), Theme.Center);
            }
            else
            {
                using (SolidBrush dark = new SolidBrush(Color.FromArgb(28, 22, 28))) g.FillEllipse(dark, box);
                // The track is 7% of the disc thick, at least 8 scaled pixels. It is inset by half
                // that plus 4, so the stroke stays inside the dark disc.
                float th = Math.Max(Theme.S(8), size * 0.07f);
                RectangleF track = RectangleF.Inflate(box, -th / 2 - Theme.S(4), -th / 2 - Theme.S(4));
                using (Pen p = new Pen(Theme.Line, th)) g.DrawEllipse(p, track);
                if (mode == FireMode.Working)
                {
                    using (LinearGradientBrush fb = Theme.FireBrush(box, 45, 255))
                    using (Pen p = new Pen(fb, th) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    {
                        // The determinate arc starts at the top (-90°) and sweeps percent*3.6
                        // degrees, capped at 360, so 50 draws a half ring and values up to 0.2
                        // draw no arc. The indeterminate arc is 80° long, and its start moves
                        // phase*140 degrees, about 8.4° per tick.
                        if (percent >= 0)
                        {
                            if (percent > 0.2f) g.DrawArc(p, track, -90, Math.Min(360, percent * 3.6f));
                        }
                        else g.DrawArc(p, track, (phase * 140) % 360, 80);
                    }
                    // The label is floored, so 99.7 shows as 99%.
                    string big = percent >= 0 ? ((int)Math.Floor(percent)) + "%" : "···";
                    using (LinearGradientBrush bb = Theme.FireBrush(box, 90, 255))
                        g.DrawString(big, HeadPx(size * 0.24f), bb, new RectangleF(box.X, box.Y - size * 0.06f, box.Width, box.Height), Theme.Center);
                    using (SolidBrush dim = new SolidBrush(Theme.Text))
                        g.DrawString(Sub, Theme.Body(9f, true), dim,
                            new RectangleF(box.X + size * 0.12f, box.Y + size * 0.60f, size * 0.76f, size * 0.16f), Theme.Center);
                }
                else
                {
                    Color ring2 = mode == FireMode.Success ? Theme.Ok : Theme.Err;
                    using (Pen p = new Pen(ring2, th)) g.DrawEllipse(p, track);
                    float icon = size * 0.30f;
                    Glyphs.Draw(g, mode == FireMode.Success ? Glyph.Check : Glyph.Stop,
                        new RectangleF(box.X + (size - icon) / 2, box.Y + size * 0.20f, icon, icon), ring2,
                        Math.Max(3f, size / 30f));
                    using (SolidBrush w = new SolidBrush(Theme.Text))
                        g.DrawString(Caption, HeadPx(size * 0.13f), w,
                            new RectangleF(box.X, box.Y + size * 0.52f, box.Width, size * 0.16f), Theme.Center);
                    using (SolidBrush dim = new SolidBrush(Theme.Dim))
                        g.DrawString(Sub, Theme.Body(8f, true), dim,
                            new RectangleF(box.X + size * 0.15f, box.Y + size * 0.68f, size * 0.7f, size * 0.14f), Theme.Center);
                }
            }
        }

        static System.Collections.Generic.Dictionary<int, Font> pxFonts = new System.Collections.Generic.Dictionary<int, Font>();
        static Font HeadPx(float px)
        {
            // Fonts are cached by whole pixel size, at least 8, in a static dictionary shared by
            // every instance; entries are never removed or disposed. Theme.Head is used only for
            // its font family.
            int key = Math.Max(8, (int)px);
            Font f;
            if (!pxFonts.TryGetValue(key, out f))
            {
                Font c = Theme.Head(12f);
                f = new Font(c.FontFamily, key, FontStyle.Regular, GraphicsUnit.Pixel);
                pxFonts[key] = f;
            }
            return f;
        }
    }
}
