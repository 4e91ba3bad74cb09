/*
 * Hosts seven tools behind a row of tab buttons and shows one tool at a time. Add pairs each tool
 * with a PillButton at the same index of two parallel lists, and Show relies on that pairing to
 * switch visibility and selection together. Activation and device changes are passed on to the
 * tools, and a file open goes to whichever tool accepts the path. Layout sizes the tabs to their
 * text, shrinks them proportionally when the row is too wide, and gives the height below them to
 * the tools.
 */
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;

namespace TortaRen.UI
{
    /// <summary>The ISO section : seven tool tabs, of which one is shown at a time.</summary>
    class IsoSection : Section
    {
        /// <summary>
        /// This is null only until the constructor calls Show; the overrides still check for null.
        /// </summary>
        Tool current;
        readonly List<Tool> tools = new List<Tool>();
        readonly List<PillButton> tabs = new List<PillButton>();

        public IsoSection()
        {
            Title = "ISO TOOLS";
            Subtitle = "Everything for ISO images: burn them, make them, copy discs, mount, open and check.";
            Add(new BurnTool());
            Add(new UsbTool());
            Add(new CreateTool());
            Add(new CopyTool());
            Add(new MountTool());
            Add(new BrowseTool());
            Add(new ChecksumTool());
            Show(tools[0]);
        }

        void Add(Tool t)
        {
            t.Visible = false;
            Controls.Add(t);
            tools.Add(t);
            PillButton b = new PillButton();
            b.Text = t.Label;
            b.Icon = t.Icon;
            b.Style = PillStyle.Ghost;
            b.TextFont = Theme.Head(12f);
            b.Badge = t.Badge;
            // The lambda captures t, so each tab shows its own tool.
            b.Click += (s, e) => Show(t);
            tabs.Add(b);
            Controls.Add(b);
        }

        void Show(Tool t)
        {
            current = t;
            for (int i = 0; i < tools.Count; i++) {
                tools[i].Visible = (tools[i] == t);
                tabs[i].Selected = (tools[i] == t);
                tabs[i].Invalidate();
            }
            // Activated runs on every Show, even when t was already current.
            t.Activated();
        }

        public override void Activated()
        {
            if (current != null) current.Activated();
        }

        public override void DeviceChanged()
        {
            foreach (Tool t in tools) t.DeviceChanged();
        }

        public override bool OpenFile(string path)
        {
            // The visible tool gets first claim. Otherwise the first accepting tool in list order
            // is shown and opened, and false means no tool accepted the path.
            if (current != null && current.AcceptsFile(path)) { current.OpenFile(path); return true; }
            foreach (Tool t in tools) {
                if (t.AcceptsFile(path)) { Show(t); t.OpenFile(path); return true; }
            }
            return false;
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            int x = Theme.S(32f), y = Top0, h = Theme.S(40f), gap = Theme.S(8f);
            int available = Width - Theme.S(64f) - gap * (tabs.Count - 1);
            int[] natural = new int[tabs.Count];
            int sum = 0;
            using (Graphics g = CreateGraphics()) {
                for (int i = 0; i < tabs.Count; i++) {
                    natural[i] = (int)g.MeasureString(tabs[i].Text, tabs[i].TextFont).Width
                        + Theme.S(60f) + (tabs[i].Badge != null ? Theme.S(26f) : 0);
                    sum += natural[i];
                }
            }
            // Tabs shrink proportionally: a natural total of 1400 with 1000 available gives a
            // scale of about 0.714, so a 200-pixel tab becomes 142. Truncating to int can leave a
            // few spare pixels.
            float scale = sum > available ? (float)available / sum : 1f;
            for (int i = 0; i < tabs.Count; i++) {
                int w = (int)(natural[i] * scale);
                tabs[i].SetBounds(x, y, w, h);
                x += w + gap;
            }
            int body = y + h + Theme.S(22f);
            foreach (Tool t in tools) t.SetBounds(0, body, Width, Height - body - Theme.S(18f));
        }
    }
}
