/*
 * Renders a fixed set of small icons from GDI+ lines, arcs, polygons and fills in a single colour.
 * Draw takes the largest square that fits inside the target rectangle and centres it there. It
 * places each point as a fraction of that square, so an icon grows and shrinks with the space it
 * is given. The helper Rect derives inset and shifted circles from the same square. FlamePath
 * builds its outline in a separate public method that returns a GraphicsPath, which Draw then
 * fills.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace TortaRen.UI
{
    /// <summary>Every piece of artwork in the tool, drawn with lines and curves.</summary>
    static class Glyphs
    {
        /// <summary>
        /// Draws one glyph into r in colour c. A positive weight sets the stroke width; otherwise
        /// the width is derived from the icon size. A glyph value that matches no case draws
        /// nothing, and the pen and brush are disposed once the switch ends.
        /// </summary>
        public static void Draw(Graphics g, Glyph glyph, RectangleF r, Color c, float weight = 0f)
        {
            // The icon is always square, so only the shorter side of r counts; with a zero side,
            // every P point lands on the centre.
            float size = Math.Min(r.Width, r.Height);
            // The default stroke is one twelfth of the size but never thinner than 1.4: a 24-pixel
            // icon gets a 2-pixel pen, and a 12-pixel icon would get 1, which is raised to 1.4.
            float w = weight > 0f ? weight : Math.Max(1.4f, size / 12f);
            float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
            // For r = (0, 0, 100, 40) the size is 40 and the centre is (50, 20), so box is (30, 0,
            // 40, 40), centred horizontally inside r.
            RectangleF box = new RectangleF(cx - size / 2f, cy - size / 2f, size, size);

            // Round caps and joins give line ends and corners a rounded finish, which shows most
            // at thick weights.
            using (Pen pen = new Pen(c, w)) {
              pen.StartCap = pen.EndCap = LineCap.Round;
              pen.LineJoin = LineJoin.Round;
              using (SolidBrush br = new SolidBrush(c)) {
                // P maps unit coordinates in 0..1 onto box, so P(0.5f, 0.5f) is the centre and
                // P(1, 1) the bottom-right corner; every shape below is laid out in that unit
                // square.
                Func<float, float, PointF> P = (x, y) => new PointF(box.X + x * size, box.Y + y * size);
                switch (glyph) {
                    case Glyph.Disc:
                        // Rect with a single inset gives concentric circles: at size 40 the outer
                        // ring is 32 wide and the inner one 9.6 wide.
                        g.DrawEllipse(pen, Rect(box, 0.10f));
                        g.DrawEllipse(pen, Rect(box, 0.38f));
                        // GDI+ measures arc angles clockwise from the positive x axis, so a 200°
                        // start with a 50° sweep draws a short arc in the upper left, between the
                        // two rings.
                        g.DrawArc(pen, Rect(box, 0.22f), 200f, 50f);
                        break;
                    case Glyph.Flame:
                        // FlamePath returns a new path, so the using disposes it once it has been
                        // filled.
                        using (GraphicsPath p = FlamePath(box)) g.FillPath(br, p);
                        break;
                    case Glyph.Usb:
                        // The body and the smaller plug are outlined and the two small contacts
                        // are filled, all placed from box with explicit fractions rather than
                        // through P.
                        g.DrawRectangle(pen, box.X + size * 0.30f, box.Y + size * 0.38f, size * 0.40f, size * 0.52f);
                        g.DrawRectangle(pen, box.X + size * 0.38f, box.Y + size * 0.10f, size * 0.24f, size * 0.28f);
                        g.FillRectangle(br, box.X + size * 0.43f, box.Y + size * 0.18f, size * 0.05f, size * 0.08f);
                        g.FillRectangle(br, box.X + size * 0.52f, box.Y + size * 0.18f, size * 0.05f, size * 0.08f);
                        break;
                    case Glyph.Folder:
                    case Glyph.FolderPlus:
                        // Folder and FolderPlus share this outline, with a tab rising on the left
                        // above the body; CloseFigure adds the last edge back to the start point.
                        using (GraphicsPath p = new GraphicsPath()) {
                            p.AddLines(new PointF[] {
                                P(0.10f, 0.25f), P(0.40f, 0.25f), P(0.48f, 0.34f), P(0.90f, 0.34f), P(0.90f, 0.8f), P(0.10f, 0.8f) });
                            p.CloseFigure();
                            g.DrawPath(pen, p);
                        }
                        // Only FolderPlus adds the plus sign, centred in the lower part of the
                        // folder body.
                        if (glyph == Glyph.FolderPlus) {
                            g.DrawLine(pen, P(0.5f, 0.46f), P(0.5f, 0.7f));
                            g.DrawLine(pen, P(0.38f, 0.58f), P(0.62f, 0.58f));
                        }
                        break;
                    case Glyph.Copy:
                        // The extra offsets move the circle: inset 0.12, dx −0.12 and dy 0.08 put
                        // it at the left edge of box, 0.2 of the size down and 0.76 of the size
                        // wide, and the arrow lines overlap its lower right.
                        g.DrawEllipse(pen, Rect(box, 0.12f, -0.12f, 0.08f));
                        g.DrawLine(pen, P(0.62f, 0.62f), P(0.9f, 0.62f));
                        g.DrawLine(pen, P(0.76f, 0.48f), P(0.76f, 0.9f));
                        g.DrawLine(pen, P(0.64f, 0.78f), P(0.76f, 0.9f));
                        g.DrawLine(pen, P(0.88f, 0.78f), P(0.76f, 0.9f));
                        break;
                    case Glyph.Mount:
                        // Theme.Round gets a rectangle 0.8 of the size wide and 0.32 tall starting
                        // at P(0.1, 0.5), plus 0.06 of the size; the path it returns is disposed
                        // right after drawing.
                        using (GraphicsPath p = Theme.Round(new RectangleF(P(0.1f, 0.5f), new SizeF(size * 0.8f, size * 0.32f)), size * 0.06f))
                            g.DrawPath(pen, p);
                        g.FillEllipse(br, new RectangleF(P(0.7f, 0.62f), new SizeF(size * 0.08f, size * 0.08f)));
                        // The three lines form a downward arrow whose tip at P(0.5, 0.4) stops
                        // above the rectangle, which starts at 0.5.
                        g.DrawLine(pen, P(0.5f, 0.1f), P(0.5f, 0.4f));
                        g.DrawLine(pen, P(0.38f, 0.28f), P(0.5f, 0.4f));
                        g.DrawLine(pen, P(0.62f, 0.28f), P(0.5f, 0.4f));
                        break;
                    case Glyph.Search:
                        // The lens spans 0.14 to 0.64 of the box, and the handle starts near its
                        // lower-right rim.
                        g.DrawEllipse(pen, new RectangleF(P(0.14f, 0.14f), new SizeF(size * 0.5f, size * 0.5f)));
                        g.DrawLine(pen, P(0.58f, 0.58f), P(0.86f, 0.86f));
                        break;
                    case Glyph.Hash:
                        g.DrawLine(pen, P(0.38f, 0.14f), P(0.30f, 0.86f));
                        g.DrawLine(pen, P(0.70f, 0.14f), P(0.62f, 0.86f));
                        g.DrawLine(pen, P(0.16f, 0.36f), P(0.86f, 0.36f));
                        g.DrawLine(pen, P(0.14f, 0.64f), P(0.84f, 0.64f));
                        break;
                    case Glyph.Music:
                        // Two stems joined by a slanted beam, with a filled note head at the foot
                        // of each stem.
                        g.DrawLine(pen, P(0.38f, 0.74f), P(0.38f, 0.18f));
                        g.DrawLine(pen, P(0.38f, 0.18f), P(0.82f, 0.1f));
                        g.DrawLine(pen, P(0.82f, 0.1f), P(0.82f, 0.64f));
                        g.FillEllipse(br, new RectangleF(P(0.14f, 0.64f), new SizeF(size * 0.26f, size * 0.2f)));
                        g.FillEllipse(br, new RectangleF(P(0.58f, 0.56f), new SizeF(size * 0.26f, size * 0.2f)));
                        break;
                    case Glyph.Rip:
                        // The dx of −0.1 shifts the circle so its centre lies 0.4 across, and the
                        // down arrow at 0.78 runs along its right edge.
                        g.DrawEllipse(pen, Rect(box, 0.12f, -0.1f));
                        g.DrawEllipse(pen, new RectangleF(P(0.34f, 0.34f), new SizeF(size * 0.12f, size * 0.12f)));
                        g.DrawLine(pen, P(0.78f, 0.5f), P(0.78f, 0.92f));
                        g.DrawLine(pen, P(0.66f, 0.8f), P(0.78f, 0.92f));
                        g.DrawLine(pen, P(0.9f, 0.8f), P(0.78f, 0.92f));
                        break;
                    case Glyph.Erase:
                        // The eraser body is a closed five-point outline, with one line drawn
                        // across it and a separate line beneath it.
                        using (GraphicsPath p = new GraphicsPath()) {
                            p.AddLines(new PointF[] {
                                P(0.12f, 0.62f), P(0.5f, 0.24f), P(0.84f, 0.58f), P(0.58f, 0.84f), P(0.34f, 0.84f) });
                            p.CloseFigure();
                            g.DrawPath(pen, p);
                        }
                        g.DrawLine(pen, P(0.32f, 0.42f), P(0.66f, 0.76f));
                        g.DrawLine(pen, P(0.58f, 0.9f), P(0.9f, 0.9f));
                        break;
                    case Glyph.Data:
                        // Two concentric circles plus a small plus sign at the upper right.
                        g.DrawEllipse(pen, Rect(box, 0.1f));
                        g.DrawEllipse(pen, Rect(box, 0.4f));
                        g.DrawLine(pen, P(0.62f, 0.2f), P(0.88f, 0.2f));
                        g.DrawLine(pen, P(0.75f, 0.07f), P(0.75f, 0.33f));
                        break;
                    case Glyph.Refresh:
                        // The arc starts at 30° and sweeps 290°, leaving a 70° gap on the right;
                        // its end at 320° lies near P(0.75, 0.29), beside the filled arrowhead
                        // triangle.
                        g.DrawArc(pen, Rect(box, 0.18f), 30f, 290f);
                        using (GraphicsPath p = new GraphicsPath()) {
                            p.AddPolygon(new PointF[] { P(0.86f, 0.2f), P(0.86f, 0.46f), P(0.6f, 0.46f) });
                            g.FillPath(br, p);
                        }
                        break;
                    case Glyph.Check:
                        // The check is one open polyline: down to the right to the low point, then
                        // up to the right.
                        g.DrawLines(pen, new PointF[] { P(0.18f, 0.52f), P(0.42f, 0.76f), P(0.84f, 0.26f) });
                        break;
                    case Glyph.Cross:
                        g.DrawLine(pen, P(0.24f, 0.24f), P(0.76f, 0.76f));
                        g.DrawLine(pen, P(0.76f, 0.24f), P(0.24f, 0.76f));
                        break;
                    case Glyph.Play:
                        // The transport glyphs are filled with the brush rather than stroked, so
                        // the pen weight does not change their size.
                        g.FillPolygon(br, new PointF[] { P(0.28f, 0.16f), P(0.84f, 0.5f), P(0.28f, 0.84f) });
                        break;
                    case Glyph.Pause:
                        g.FillRectangle(br, new RectangleF(P(0.24f, 0.18f), new SizeF(size * 0.17f, size * 0.64f)));
                        g.FillRectangle(br, new RectangleF(P(0.59f, 0.18f), new SizeF(size * 0.17f, size * 0.64f)));
                        break;
                    case Glyph.Stop:
                        g.FillRectangle(br, new RectangleF(P(0.22f, 0.22f), new SizeF(size * 0.56f, size * 0.56f)));
                        break;
                    case Glyph.Prev:
                        // Prev and Next mirror each other: a triangle whose tip points at a bar
                        // 0.12 of the size wide.
                        g.FillPolygon(br, new PointF[] { P(0.8f, 0.18f), P(0.32f, 0.5f), P(0.8f, 0.82f) });
                        g.FillRectangle(br, new RectangleF(P(0.18f, 0.18f), new SizeF(size * 0.12f, size * 0.64f)));
                        break;
                    case Glyph.Next:
                        g.FillPolygon(br, new PointF[] { P(0.2f, 0.18f), P(0.68f, 0.5f), P(0.2f, 0.82f) });
                        g.FillRectangle(br, new RectangleF(P(0.7f, 0.18f), new SizeF(size * 0.12f, size * 0.64f)));
                        break;
                    case Glyph.Up:
                        // The shaft is drawn separately from the chevron, so the two chevron arms
                        // meet in one round join at the tip.
                        g.DrawLine(pen, P(0.5f, 0.84f), P(0.5f, 0.18f));
                        g.DrawLines(pen, new PointF[] { P(0.22f, 0.44f), P(0.5f, 0.16f), P(0.78f, 0.44f) });
                        break;
                    case Glyph.Down:
                        g.DrawLine(pen, P(0.5f, 0.16f), P(0.5f, 0.82f));
                        g.DrawLines(pen, new PointF[] { P(0.22f, 0.56f), P(0.5f, 0.84f), P(0.78f, 0.56f) });
                        break;
                    case Glyph.File:
                        using (GraphicsPath p = new GraphicsPath()) {
                            // A page outline with its top-right corner cut off; the second
                            // polyline draws the folded flap inside that corner.
                            p.AddLines(new PointF[] { P(0.22f, 0.1f), P(0.58f, 0.1f), P(0.78f, 0.3f), P(0.78f, 0.9f), P(0.22f, 0.9f) });
                            p.CloseFigure();
                            g.DrawPath(pen, p);
                        }
                        g.DrawLines(pen, new PointF[] { P(0.58f, 0.1f), P(0.58f, 0.3f), P(0.78f, 0.3f) });
                        break;
                    case Glyph.Eject:
                        // A triangle above a separate bar, both filled.
                        g.FillPolygon(br, new PointF[] { P(0.5f, 0.16f), P(0.84f, 0.56f), P(0.16f, 0.56f) });
                        g.FillRectangle(br, new RectangleF(P(0.16f, 0.68f), new SizeF(size * 0.68f, size * 0.14f)));
                        break;
                    case Glyph.Lock:
                        g.DrawRectangle(pen, box.X + size * 0.22f, box.Y + size * 0.46f, size * 0.56f, size * 0.42f);
                        // The shackle is the top half of an ellipse: starting at 180° and sweeping
                        // 180° clockwise, it runs over the top from left to right. Its ends stop
                        // 0.37 down, above the body, which starts at 0.46.
                        g.DrawArc(pen, box.X + size * 0.32f, box.Y + size * 0.12f, size * 0.36f, size * 0.5f, 180f, 180f);
                        break;
                    case Glyph.Video:
                        // The camera body is the path from Theme.Round, with the lens outlined to
                        // its right as a four-point polygon.
                        using (GraphicsPath p = Theme.Round(new RectangleF(P(0.08f, 0.26f), new SizeF(size * 0.6f, size * 0.48f)), size * 0.08f))
                            g.DrawPath(pen, p);
                        g.DrawPolygon(pen, new PointF[] { P(0.68f, 0.44f), P(0.92f, 0.3f), P(0.92f, 0.7f), P(0.68f, 0.56f) });
                        break;
                    case Glyph.Broom:
                        // The handle ends exactly on the upper edge of the bristle outline, and
                        // the two short lines inside mark the bristles.
                        g.DrawLine(pen, P(0.82f, 0.1f), P(0.48f, 0.5f));
                        using (GraphicsPath p = new GraphicsPath()) {
                            p.AddLines(new PointF[] {
                                P(0.4f, 0.42f), P(0.58f, 0.6f), P(0.42f, 0.9f), P(0.1f, 0.78f) });
                            p.CloseFigure();
                            g.DrawPath(pen, p);
                        }
                        g.DrawLine(pen, P(0.3f, 0.66f), P(0.22f, 0.84f));
                        g.DrawLine(pen, P(0.42f, 0.7f), P(0.34f, 0.88f));
                        break;
                    case Glyph.Recover:
                        // A 300° arc starting at 200° leaves a 60° gap on the left, and the
                        // arrowhead corner at P(0.14, 0.4) sits at the arc's start. The inner
                        // polyline drops from above the centre and then bends down to the right.
                        g.DrawArc(pen, Rect(box, 0.12f), 200f, 300f);
                        g.DrawLines(pen, new PointF[] { P(0.1f, 0.2f), P(0.14f, 0.4f), P(0.34f, 0.36f) });
                        g.DrawLines(pen, new PointF[] { P(0.5f, 0.3f), P(0.5f, 0.52f), P(0.66f, 0.62f) });
                        break;
                    case Glyph.Move:
                        // Two opposite arrows: the upper one points right and the lower one points
                        // left.
                        g.DrawLine(pen, P(0.12f, 0.32f), P(0.84f, 0.32f));
                        g.DrawLines(pen, new PointF[] { P(0.68f, 0.16f), P(0.86f, 0.32f), P(0.68f, 0.48f) });
                        g.DrawLine(pen, P(0.88f, 0.68f), P(0.16f, 0.68f));
                        g.DrawLines(pen, new PointF[] { P(0.32f, 0.52f), P(0.14f, 0.68f), P(0.32f, 0.84f) });
                        break;
                    case Glyph.Info:
                        // A circle, a vertical stem, and a filled dot above the stem.
                        g.DrawEllipse(pen, Rect(box, 0.10f));
                        g.DrawLine(pen, P(0.5f, 0.46f), P(0.5f, 0.72f));
                        g.FillEllipse(br, new RectangleF(P(0.45f, 0.26f), new SizeF(size * 0.1f, size * 0.1f)));
                        break;
                }
              }
            }
        }

        /// <summary>
        /// Insets a square by a fraction of its width on every side and can shift it by dx and dy
        /// fractions. Only b.Width is read, so b must be square, as box in Draw is. For example, b
        /// = (10, 10, 40, 40) with inset 0.1 gives (14, 14, 32, 32).
        /// </summary>
        static RectangleF Rect(RectangleF b, float inset, float dx = 0f, float dy = 0f)
        {
            float s = b.Width;
            return new RectangleF(b.X + s * (inset + dx), b.Y + s * (inset + dy),
                s * (1f - inset * 2f), s * (1f - inset * 2f));
        }

        public static GraphicsPath FlamePath(RectangleF box)
        {
            // Recentres on the largest square inside box, so a non-square box still yields an
            // undistorted flame centred in it; inside Draw, box is already square and ox, oy are
            // its corner.
            float s = Math.Min(box.Width, box.Height);
            float ox = box.X + (box.Width - s) / 2f, oy = box.Y + (box.Height - s) / 2f;
            Func<float, float, PointF> P = (a, b) => new PointF(ox + a * s, oy + b * s);
            // The caller owns the returned path and must dispose it.
            GraphicsPath p = new GraphicsPath();
            // Five cubic Bézier segments, each starting where the last ended, run from the bottom
            // centre up the left side, into a small inner notch, up to the tip at the top and down
            // the right side back to the start.
            p.AddBezier(P(0.5f, 0.95f), P(0.12f, 0.95f), P(0.10f, 0.60f), P(0.36f, 0.38f));
            p.AddBezier(P(0.36f, 0.38f), P(0.38f, 0.50f), P(0.44f, 0.52f), P(0.47f, 0.50f));
            p.AddBezier(P(0.47f, 0.50f), P(0.42f, 0.30f), P(0.50f, 0.14f), P(0.60f, 0.05f));
            p.AddBezier(P(0.60f, 0.05f), P(0.62f, 0.30f), P(0.92f, 0.45f), P(0.86f, 0.70f));
            p.AddBezier(P(0.86f, 0.70f), P(0.82f, 0.88f), P(0.68f, 0.95f), P(0.50f, 0.95f));
            // The last segment ends on the start point, so closing the figure gives FillPath a
            // single closed region.
            p.CloseFigure();
            return p;
        }
    }
}
