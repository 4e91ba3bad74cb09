using System;
using System.Drawing;
using System.Windows.Forms;

namespace TortaRen.UI
{
    // Themed one-line prompt, the text-entry sibling of Ask.
    class InputBox : Form
    {
        readonly TextField field = new TextField();
        bool ok;

        InputBox(string title, string initialText)
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Bg;
            Text = "TortaRen.org"; Icon = Program.AppIcon;

            int w = Theme.S(460);
            TextLabel t = new TextLabel { Text = title, TextFont = Theme.Head(20), FireText = true };
            t.SetBounds(Theme.S(24), Theme.S(18), w - Theme.S(48), Theme.S(34));
            field.Text = initialText ?? string.Empty;
            field.SetBounds(Theme.S(24), t.Bottom + Theme.S(10), w - Theme.S(48), Theme.S(38));
            Controls.Add(t); Controls.Add(field);

            PillButton yes = new PillButton { Text = "OK", Style = PillStyle.Primary };
            PillButton no = new PillButton { Text = "CANCEL", Style = PillStyle.Ghost };
            int bw = Theme.S(96);
            yes.SetBounds(w - Theme.S(24) - bw, field.Bottom + Theme.S(18), bw, Theme.S(38));
            no.SetBounds(yes.Left - Theme.S(10) - bw, yes.Top, bw, Theme.S(38));
            yes.Click += delegate { ok = true; Close(); };
            no.Click += delegate { Close(); };
            Controls.Add(yes); Controls.Add(no);

            // Enter answers OK and Escape cancels, from inside the text box.
            field.Box.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; ok = true; Close(); }
                else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); }
            };
            ClientSize = new Size(w, yes.Bottom + Theme.S(22));
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Native.DarkTitleBar(Handle);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            field.Box.Focus();
            field.Box.SelectAll();
        }

        /// <summary>The text typed, or null when the prompt was cancelled.</summary>
        public static string Ask(IWin32Window owner, string title, string initialText)
        {
            using (InputBox b = new InputBox(title, initialText)) { b.ShowDialog(owner); return b.ok ? b.field.Text : null; }
        }
    }
}
