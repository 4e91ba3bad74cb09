using System;
using System.Drawing;
using System.Windows.Forms;
using TortaRen.Engine.Audio;

namespace TortaRen.UI
{
    /// <summary>
    /// The strip under a tool's list that plays its songs: previous, play/pause, stop, next, the
    /// title and a position bar that seeks when clicked. It shows the shared player only while
    /// the player's tag belongs to its Owner; otherwise play asks the Owner to play its selection.
    /// </summary>
    internal class PlayerBar : FlatControl
    {
        /// <summary>The one player every tool shares.</summary>
        public static readonly AudioPlayer Player = new AudioPlayer();

        /// <summary>The tool, Item1 of the player's Tuple tag.</summary>
        public object Owner;
        /// <summary>Play pressed while nothing of this Owner plays.</summary>
        public Action PlaySelected;
        /// <summary>Previous (-1) and next (+1).</summary>
        public Action<int> Step;

        // 0 previous, 1 play/pause, 2 stop, 3 next, 4 the position bar; -1 none
        private int hot = -1;
        /// <summary>What the last paint showed; the timer repaints only when it changes.</summary>
        private string shown;
        private readonly Timer timer = new Timer { Interval = 250 };

        public PlayerBar()
        {
            // quick clicks on next stay clicks instead of becoming a double-click
            SetStyle(ControlStyles.StandardDoubleClick, false);
            Height = Theme.S(64);
            timer.Tick += (s, e) => { if (Visible && Key() != shown) Invalidate(); };
            timer.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }

        private bool Mine()
        {
            var t = Player.Tag as Tuple<object, object>;
            return t != null && Owner != null && t.Item1 == Owner;
        }

        private PlayState State { get { return Mine() ? Player.State : PlayState.Stopped; } }

        private string Key()
        {
            if (!Mine()) return string.Empty;
            return Player.State + "|" + Player.Title + "|" + Player.Error + "|" + Player.Position + "|" + Player.Length;
        }

        private RectangleF[] Parts()
        {
            float b = Theme.S(34), p = Theme.S(44), gap = Theme.S(6), cy = Height / 2f, x = Theme.S(14);
            var prev = new RectangleF(x, cy - b / 2, b, b); x += b + gap;
            var play = new RectangleF(x, cy - p / 2, p, p); x += p + gap;
            var stop = new RectangleF(x, cy - b / 2, b, b); x += b + gap;
            var next = new RectangleF(x, cy - b / 2, b, b); x += b + Theme.S(18);
            var bar = new RectangleF(x, cy + Theme.S(6), Math.Max(0, Width - x - Theme.S(18)), Theme.S(6));
            return new[] { prev, play, stop, next, bar };
        }

        private int HitAt(Point pt)
        {
            var parts = Parts();
            for (int i = 0; i < 4; i++) if (parts[i].Contains(pt)) return i;
            // the thin bar takes clicks a little above and below it
            var bar = parts[4];
            bar.Inflate(0, Theme.S(8));
            return State != PlayState.Stopped && bar.Contains(pt) ? 4 : -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = HitAt(e.Location);
            if (h != hot) { hot = h; Cursor = h >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e) { hot = -1; base.OnMouseLeave(e); }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button != MouseButtons.Left) return;
            var state = State;
            switch (HitAt(e.Location))
            {
                case 0: if (Step != null) Step(-1); break;
                case 1:
                    if (state == PlayState.Playing) Player.Pause();
                    else if (state == PlayState.Paused) Player.Resume();
                    else if (PlaySelected != null) PlaySelected();
                    break;
                case 2: if (state != PlayState.Stopped) Player.Stop(); break;
                case 3: if (Step != null) Step(1); break;
                case 4:
                    var bar = Parts()[4];
                    long len = Player.Length;
                    if (len > 0 && bar.Width > 0)
                        Player.Seek((long)(len * Math.Max(0f, Math.Min(1f, (e.X - bar.X) / bar.Width))));
                    break;
            }
            Invalidate();
        }

        private static RectangleF GlyphBox(RectangleF r)
        {
            float s = r.Width * 0.42f;
            return new RectangleF(r.X + (r.Width - s) / 2, r.Y + (r.Height - s) / 2, s, s);
        }

        private void Button(Graphics g, RectangleF r, Glyph glyph, int part, bool on)
        {
            if (on && hot == part)
                using (var b = new SolidBrush(Down ? Theme.Line : Theme.CardHi)) g.FillEllipse(b, r);
            Glyphs.Draw(g, glyph, GlyphBox(r), !on ? Theme.Faint : hot == part ? Theme.Text : Theme.Dim);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.HQ(g);
            shown = Key();
            var r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (var path = Theme.Round(r, Theme.S(14)))
            {
                using (var b = new SolidBrush(Theme.Card)) g.FillPath(b, path);
                using (var pen = new Pen(Color.FromArgb(46, 37, 44))) g.DrawPath(pen, path);
            }

            var state = State;
            var parts = Parts();
            Button(g, parts[0], Glyph.Prev, 0, true);
            // play/pause: the gradient disc, lighter under the pointer, dark glyph as on lit pills
            using (var b = Theme.FireBrush(parts[1], 45)) g.FillEllipse(b, parts[1]);
            if (hot == 1)
                using (var w = new SolidBrush(Color.FromArgb(Down ? 10 : 34, Color.White))) g.FillEllipse(w, parts[1]);
            Glyphs.Draw(g, state == PlayState.Playing ? Glyph.Pause : Glyph.Play, GlyphBox(parts[1]), Color.FromArgb(32, 12, 6));
            Button(g, parts[2], Glyph.Stop, 2, state != PlayState.Stopped);
            Button(g, parts[3], Glyph.Next, 3, true);

            var bar = parts[4];
            var line = new RectangleF(bar.X, Theme.S(8), bar.Width, bar.Y - Theme.S(10));
            string title, time = string.Empty;
            Color color;
            long pos = Player.Position, len = Player.Length;
            if (state != PlayState.Stopped)
            {
                title = Player.Title;
                color = state == PlayState.Paused ? Theme.Dim : Theme.Text;
                time = Pcm.Time(pos) + " / " + Pcm.Time(len);
            }
            else if (Mine() && Player.Error != null) { title = Player.Error; color = Theme.Err; }
            else { title = "Not playing"; color = Theme.Faint; }

            float tw = time.Length > 0 ? g.MeasureString(time, Theme.Body(9)).Width + Theme.S(4) : 0;
            using (var b = new SolidBrush(Theme.Dim))
                g.DrawString(time, Theme.Body(9), b, new RectangleF(line.Right - tw, line.Y, tw, line.Height), Theme.Left);
            using (var b = new SolidBrush(color))
                g.DrawString(title, Theme.Body(10, true), b, new RectangleF(line.X, line.Y, Math.Max(0, line.Width - tw - Theme.S(8)), line.Height), Theme.Left);

            if (bar.Width <= 0) return;
            using (var path = Theme.Round(bar, bar.Height / 2))
            using (var b = new SolidBrush(Theme.Line)) g.FillPath(b, path);
            if (state == PlayState.Stopped || len <= 0) return;
            float f = Math.Min(1f, (float)pos / len);
            if (f > 0)
            {
                var done = new RectangleF(bar.X, bar.Y, Math.Max(bar.Height, bar.Width * f), bar.Height);
                using (var path = Theme.Round(done, bar.Height / 2))
                using (var b = Theme.FireBrush(bar, 0)) g.FillPath(b, path);
            }
            if (hot == 4)
            {
                float k = Theme.S(12);
                using (var b = new SolidBrush(Theme.Text))
                    g.FillEllipse(b, bar.X + bar.Width * f - k / 2, bar.Y + bar.Height / 2 - k / 2, k, k);
            }
        }
    }
}
