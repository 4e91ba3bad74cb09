/*
 * Base panel for one page: it paints Title in the fire gradient and Subtitle in a dim colour at
 * the top, and gives subclasses hooks to override. The default hooks do nothing, and OpenFile
 * declines every path by returning false.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TortaRen.UI
{
    // Base for a page inside the hosted card. Page starts at Top0 (title block above it).
    class Section : Panel
    {
        public string Title;
        public string Subtitle;

        public Section()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Bg;
        }

        public virtual void Activated() { }
        public virtual void DeviceChanged() { }
        public virtual bool OpenFile(string path) { return false; }

        protected int Top0 { get { return Theme.S(108); } }   // title block height

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.HQ(g);
            // A null Title or Subtitle paints as empty text. The gradient covers only the top 60
            // scaled pixels, where the title sits.
            using (var b = Theme.FireBrush(new RectangleF(0, 0, Width, Theme.S(60)), 0, 255))
                g.DrawString(Title ?? string.Empty, Theme.Head(30), b, new PointF(Theme.S(32), Theme.S(22)));
            using (SolidBrush dim = new SolidBrush(Theme.Dim))
                g.DrawString(Subtitle ?? string.Empty, Theme.Body(10.5f), dim, new PointF(Theme.S(35), Theme.S(70)));
        }
    }
}
