/*
 * Shows a modal themed dialog with a title, a wrapped message and a row of buttons, and returns
 * the index of the button that was clicked. The constructor measures the message and each button
 * caption to size the form. Show and Danger differ only in the danger flag: each builds the form,
 * runs it modally, then reads result after it closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TortaRen.UI
{
    // Themed message/choice — never the system MessageBox.
    class Ask : Form
    {
        /// <summary>
        /// Stays -1 if the dialog closes without a button click, for example from the title bar, so
        /// callers receive -1 in that case.
        /// </summary>
        int result = -1;

        Ask(string title, string message, string[] buttons, bool danger)
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Bg;
            Text = "discwriter.example"; Icon = Program.AppIcon;

            int w = Theme.S(460);
            TextLabel t = new TextLabel { Text = title, TextFont = Theme.Head(20), FireText = !danger, TextColor = Theme.Err };
            TextLabel m = new TextLabel { Text = message, TextFont = Theme.Body(10), TextColor = Theme.Dim,
                WrapText = true, VAlign = StringAlignment.Near };
            // The height is measured at the same wrapped width the label gets, plus 8 scaled
            // pixels of slack, so the button row placed under m starts below the last line of
            // text.
            int mh; using (Graphics g = CreateGraphics()) mh = (int)g.MeasureString(message, m.TextFont, w - Theme.S(48)).Height + Theme.S(8);
            t.SetBounds(Theme.S(24), Theme.S(18), w - Theme.S(48), Theme.S(34));
            m.SetBounds(Theme.S(24), t.Bottom + Theme.S(4), w - Theme.S(48), mh);
            Controls.Add(t); Controls.Add(m);

            int x = w - Theme.S(24);
            // Buttons are placed right to left from the right margin, so the last caption ends up
            // rightmost and index 0 leftmost. Each width is the measured text plus 40, at least 96
            // scaled pixels, with a 10-pixel gap between buttons.
            for (int i = buttons.Length - 1; i >= 0; i--)
            {
                // A per-iteration copy is needed because the handler would otherwise capture the
                // shared loop variable and every button would report -1.
                int idx = i;
                PillButton b = new PillButton { Text = buttons[i], Style = (i == 0) ? (danger ? PillStyle.Danger : PillStyle.Primary) : PillStyle.Ghost };
                int bw; using (Graphics g = CreateGraphics()) bw = (int)g.MeasureString(buttons[i], b.TextFont).Width + Theme.S(40);
                bw = Math.Max(bw, Theme.S(96));
                x -= bw;
                b.SetBounds(x, m.Bottom + Theme.S(16), bw, Theme.S(38));
                b.Click += delegate { result = idx; Close(); };
                Controls.Add(b);
                x -= Theme.S(10);
            }
            ClientSize = new Size(w, m.Bottom + Theme.S(16) + Theme.S(38) + Theme.S(22));
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Native.DarkTitleBar(Handle);
        }

        public static int Show(IWin32Window owner, string title, string message, params string[] buttons)
        {
            // A null or empty list becomes a single OK button, so the dialog has at least one
            // button, and that button returns 0.
            if (buttons == null || buttons.Length == 0) buttons = new[] { "OK" };
            using (Ask a = new Ask(title, message, buttons, false)) { a.ShowDialog(owner); return a.result; }
        }

        public static int Danger(IWin32Window owner, string title, string message, params string[] buttons)
        {
            if (buttons == null || buttons.Length == 0) buttons = new[] { "OK" };
            using (Ask a = new Ask(title, message, buttons, true)) { a.ShowDialog(owner); return a.result; }
        }
    }
}
