/*
 * The main window, with a sidebar of nav items that switches between full-size sections in a
 * content panel and a footer along the bottom, all positioned by hand from Theme.S-scaled sizes in
 * OnLayout and Layout handlers. AddSection registers each section and its nav item together, so
 * the sections and nav lists share indexes and Select can walk both with one loop. Device-change
 * messages restart a one-shot timer that forwards a single DeviceChanged to the current section.
 * Dropped files go to the current burning tool first and otherwise open in the ISO section when
 * the first one ends in .iso. ToolSection wraps one Tool, BurnerBox lists burners and reads the
 * disc off the UI thread while discarding stale reads, and CapacityBar draws how full a project
 * makes the disc.
 */
using TortaRen.Engine;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace TortaRen.UI
{
    internal class MainForm : Form
    {
        private readonly Panel sidebar = new SidePanel();
        private readonly Panel content = new Panel { BackColor = Theme.Bg };
        private readonly Panel footer = new FooterPanel();
        private readonly List<NavItem> nav = new List<NavItem>();
        private readonly List<Section> sections = new List<Section>();
        /// <summary>
        /// Kept apart from the list so startup files and dropped .iso files can reach it directly,
        /// and so OnDragDrop can tell it from the burning tools.
        /// </summary>
        private readonly IsoSection iso;
        /// <summary>
        /// Null until the constructor's first Select, which is why that call always gets past
        /// Select's same-section check.
        /// </summary>
        private Section current;
        /// <summary>
        /// One-shot debounce: WndProc restarts it on each device message and Tick stops it before
        /// acting, so a burst of messages less than 1200 ms apart gives one refresh.
        /// </summary>
        private readonly Timer deviceTimer = new Timer { Interval = 1200 };
        private readonly DarkTip tip = new DarkTip();

        public MainForm(string startFile)
        {
            Text = "TortaRen.org 3.0.0";
            Icon = Program.AppIcon;
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.None;
            // AutoScaleMode is None, so every size goes through Theme.S instead.
            ClientSize = new Size(Theme.S(1200), Theme.S(800));
            MinimumSize = new Size(Theme.S(1060), Theme.S(790));
            DoubleBuffered = true;
            AllowDrop = true;

            Controls.Add(content);
            Controls.Add(sidebar);
            Controls.Add(footer);

            // Added first so sections[0], which the constructor selects, is the ISO section.
            iso = new IsoSection();
            AddSection(iso, Glyph.Disc, "ISO TOOLS", null);
            AddSection(new ToolSection("DATA DISC", "Burn files and folders to CD, DVD or Blu-ray: videos, photos, documents, anything.",
                new DataTool()), Glyph.Data, "DATA DISC", null);
            AddSection(new ToolSection("AUDIO CD", "Make a music CD that plays in any car or stereo. Listen to your songs first with the built-in player.",
                new AudioTool()), Glyph.Music, "AUDIO CD", null);
            AddSection(new ToolSection("RIP CD", "Save the songs of an audio CD as FLAC, MP3 or WAV, with names found automatically.",
                new RipTool()), Glyph.Rip, "RIP CD", null);
            AddSection(new ToolSection("ERASE DISC", "Wipe a CD-RW or DVD-RW so you can burn it again.",
                new EraseTool()), Glyph.Erase, "ERASE DISC", null);

            // Runs after all AddSection calls because the sidebar's Layout handler stacks whatever
            // is in nav at that time.
            BuildSidebar();
            BuildFooter();
            Select(sections[0]);

            deviceTimer.Tick += delegate { deviceTimer.Stop(); if (current != null) current.DeviceChanged(); };

            // Deferred to Shown so the file opens once the window is on screen rather than during
            // construction.
            if (startFile != null)
                Shown += delegate { iso.OpenFile(startFile); };
        }

        protected override void OnHandleCreated(EventArgs e)
        { base.OnHandleCreated(e); Native.DarkTitleBar(Handle); }

        private void AddSection(Section s, Glyph g, string label, string badge)
        {
            s.Visible = false;
            s.Dock = DockStyle.Fill;
            content.Controls.Add(s);
            sections.Add(s);
            NavItem b = new NavItem { Text = label, Icon = g, Badge = badge };
            // The closure captures this call's s, so each nav item selects its own section.
            b.Click += delegate { Select(s); };
            nav.Add(b);
            sidebar.Controls.Add(b);
        }

        /// <summary>
        /// Relies on sections[i] and nav[i] belonging together, which holds because AddSection
        /// appends to both in one step.
        /// </summary>
        private void Select(Section s)
        {
            // Clicking the item that is already selected does nothing, so Activated is not called
            // twice in a row.
            if (current == s) return;
            current = s;
            for (int i = 0; i < sections.Count; i++)
            {
                sections[i].Visible = sections[i] == s;
                nav[i].Selected = sections[i] == s;
                nav[i].Invalidate();
            }
            // Called after the visibility loop, so the section is already shown when it reacts.
            s.Activated();
        }

        // ----------------------------------------------------------- sidebar

        private class SidePanel : Panel
        {
            /// <summary>
            /// Stays null when the resource is missing; painting then skips the image but keeps the
            /// text in the same place.
            /// </summary>
            private Image logo;
            public SidePanel()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Theme.Side;
                byte[] png = Theme.Resource("logo128.png");
                if (png != null) logo = Image.FromStream(new MemoryStream(png));
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                Theme.HQ(g);
                using (Pen divide = new Pen(Color.FromArgb(36, 29, 36)))
                    g.DrawLine(divide, Width - 1, 0, Width - 1, Height);

                int logoSize = Theme.S(52);
                if (logo != null) g.DrawImage(logo, Theme.S(22), Theme.S(28), logoSize, logoSize);

                float tx = Theme.S(22) + logoSize + Theme.S(10), ty = Theme.S(28);
                Font f = Theme.Head(23);
                // The same typographic format is used to measure and to draw, so ".ORG" starts
                // exactly where the measured word ends.
                SizeF w1 = g.MeasureString("TORTAREN", f, PointF.Empty, StringFormat.GenericTypographic);
                // The gradient rectangle matches the measured word, so the whole gradient spans
                // just "TORTAREN".
                using (LinearGradientBrush fire = Theme.FireBrush(new RectangleF(tx, ty, w1.Width, w1.Height), 90, 255))
                    g.DrawString("TORTAREN", f, fire, tx, ty, StringFormat.GenericTypographic);
                using (SolidBrush b = new SolidBrush(Color.FromArgb(214, 206, 210)))
                    g.DrawString(".ORG", f, b, tx + w1.Width, ty, StringFormat.GenericTypographic);
                using (SolidBrush b = new SolidBrush(Theme.Dim))
                    g.DrawString("FREE ISO & CD BURNER", Theme.Head(11), b, tx + Theme.S(1), ty + w1.Height + Theme.S(2), StringFormat.GenericTypographic);
            }
        }

        /// <summary>
        /// Footer is 44 scaled pixels at the bottom, sidebar 236 wide on the left, content fills
        /// the rest. At scale 1 and 1200×800: footer (0,756,1200,44), sidebar (0,0,236,756),
        /// content (236,0,964,756).
        /// </summary>
        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            int fh = Theme.S(44), sw = Theme.S(236);
            Size c = ClientSize;
            footer.SetBounds(0, c.Height - fh, c.Width, fh);
            sidebar.SetBounds(0, 0, sw, c.Height - fh);
            content.SetBounds(sw, 0, c.Width - sw, c.Height - fh);
        }

        private void BuildSidebar()
        {
            // sister applications
            IconLink[] links =
            {
                new IconLink { Icon = Glyph.Video, Url = "https://video-editor.example" },
                new IconLink { Icon = Glyph.Broom, Url = "https://pc-cleaner.example" },
                new IconLink { Icon = Glyph.Recover, Url = "https://file-recovery.example" },
                new IconLink { Icon = Glyph.Move, Url = "https://app-mover.example" }
            };
            // Parallel to links: names[i] becomes the tooltip of links[i].
            string[] names = { "PixEditor  ·  audio & video editor, file converter",
                               "WinBurner  ·  clean, fix and speed up Windows",
                               "FileNurse  ·  recover deleted files",
                               "FolderMove  ·  move programs to another drive" };
            for (int i = 0; i < links.Length; i++)
            {
                tip.SetToolTip(links[i], names[i]);
                sidebar.Controls.Add(links[i]);
            }

            sidebar.Layout += delegate
            {
                // Nav items are 50 high on a 54 step from y 112, so the fifth starts at 112 + 4×54
                // = 328.
                int y = Theme.S(112);
                foreach (NavItem item in nav)
                {
                    item.SetBounds(0, y, sidebar.Width, Theme.S(50));
                    y += Theme.S(54);
                }
                int size = Theme.S(46), gap = Theme.S(10);
                // Centers the icon row: four icons of 46 with three gaps of 10 need 214, so in a
                // 236-wide sidebar x starts at 11.
                int x = (sidebar.Width - (size * links.Length + gap * (links.Length - 1))) / 2;
                int iy = sidebar.Height - size - Theme.S(22);
                foreach (IconLink link in links)
                {
                    link.SetBounds(x, iy, size, size);
                    x += size + gap;
                }
            };
        }

        // ------------------------------------------------------------ footer

        private class FooterPanel : Panel
        {
            public FooterPanel()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Theme.Side;
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                // Only a 2-pixel gradient line along the top edge is painted; the rest is the back
                // color.
                using (LinearGradientBrush line = Theme.FireBrush(new RectangleF(0, 0, Width, 2), 0, 255))
                    e.Graphics.FillRectangle(line, 0, 0, Width, 2);
            }
        }

        private void BuildFooter()
        {
            // left: site and version
            LogoText site = new LogoText { Url = "https://disc-burner.example", TextFont = Theme.Head(15), Cursor = Cursors.Hand };
            TextLabel ver = new TextLabel { Text = "v3.0.0", TextColor = Theme.Dim, TextFont = Theme.Body(10.5f, true) };
            PillButton upd = new PillButton
            {
                Text = "CHECK FOR UPDATES",
                Style = PillStyle.Subtle,
                Icon = Glyph.Refresh,
                TextFont = Theme.Head(12.5f),
                TextColorOverride = Theme.Fire1
            };
            upd.Click += delegate { Program.OpenUrl("https://disc-burner.example"); };

            // right: the slogan and the links
            TextLabel slogan = new TextLabel { Text = "For those who keep the fire burning.", TextFont = Theme.Body(9.5f, true), FireText = true, Align = StringAlignment.Far };
            LinkText home = new LinkText { Text = "TortaRen.org", Url = "https://disc-burner.example", TextFont = Theme.Body(9f, true), TextColor = Theme.Fire1 };
            TextLabel by = new TextLabel { Text = "by", TextFont = Theme.Body(9f, true), TextColor = Theme.Dim, Align = StringAlignment.Center };
            LinkText maker = new LinkText { Text = "MeltaBex.net", Url = "https://meltabex.example", TextFont = Theme.Body(9f, true), TextColor = Theme.Fire1 };

            footer.Controls.AddRange(new Control[] { site, ver, upd, slogan, home, by, maker });

            footer.Layout += delegate
            {
                // The left group is chained rightwards from site and the right group leftwards
                // from maker at the right edge, so each step reads the previous control's Left or
                // Right and Fit must size a control before it is placed.
                int h = footer.Height;
                site.Height = h; site.Fit();
                site.Location = new Point(Theme.S(22), 0);
                ver.SetBounds(site.Right + Theme.S(8), 0, Theme.S(66), h);
                upd.SetBounds(ver.Right + Theme.S(4), (h - Theme.S(30)) / 2, Theme.S(196), Theme.S(30));

                foreach (LinkText lt in new[] { home, maker }) { lt.Height = h; lt.Fit(); }
                // The slogan's width is measured on each layout, plus 8 scaled pixels so the text
                // is not clipped.
                float w2; using (Graphics g = footer.CreateGraphics()) w2 = g.MeasureString(slogan.Text, slogan.TextFont).Width;
                slogan.Width = (int)w2 + Theme.S(8); slogan.Height = h;

                maker.Location = new Point(footer.Width - maker.Width - Theme.S(22), 0);
                by.SetBounds(maker.Left - Theme.S(22), 0, Theme.S(22), h);
                home.Location = new Point(by.Left - home.Width, 0);
                slogan.Location = new Point(home.Left - slogan.Width - Theme.S(26), 0);
            };
        }

        // ------------------------------------------------------------ events

        protected override void WndProc(ref Message m)
        {
            // 0x0219 = WM_DEVICECHANGE. A disc being put in shows up this way.
            if (m.Msg == 0x0219)
            {
                int ev = m.WParam.ToInt32();
                // Only these three event codes in WParam restart the timer; other device messages
                // pass straight on.
                if (ev == 0x8000 || ev == 0x8004 || ev == 0x0007)
                {
                    // Stop before Start resets the countdown, so the tick comes 1200 ms after the
                    // last message.
                    deviceTimer.Stop();
                    deviceTimer.Start();
                }
            }
            // Always reached, so every message still gets default processing.
            base.WndProc(ref m);
        }

        protected override void OnDragEnter(DragEventArgs e)
        {
            string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
            // Copy is offered only when the data holds at least one file path.
            e.Effect = files != null && files.Length > 0 ? DragDropEffects.Copy : DragDropEffects.None;
        }

        protected override void OnDragDrop(DragEventArgs e)
        {
            string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null || files.Length == 0) return;

            // On a burning tool, the file comes in there: a folder to put files in,
            // an audio file to put in the list.
            if (current != null && current != iso)
            {
                // The |= has no short-circuit, so every file is offered to the tool even after one
                // is accepted.
                bool used = false;
                foreach (string p in files) used |= current.OpenFile(p);
                // Returns only if the tool took at least one file; otherwise the .iso check below
                // still runs.
                if (used) return;
            }
            // Only the first file is considered here, with the extension compared
            // case-insensitively.
            if (files[0].EndsWith(".iso", StringComparison.OrdinalIgnoreCase))
            {
                // Select first so the ISO section is visible when it opens the file.
                Select(iso);
                iso.OpenFile(files[0]);
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Any exception from stopping the player is swallowed so the form still finishes
            // closing.
            try { PlayerBar.Player.Stop(); } catch { }
            base.OnFormClosed(e);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Asks only when jobs are running and the user closed the window; other close reasons
            // go ahead without asking. Ask.Danger returns the chosen button index, so any answer
            // but 0 ("CLOSE") keeps the window.
            if (Program.BusyJobs > 0 && e.CloseReason == CloseReason.UserClosing &&
                Ask.Danger(this, "A JOB IS RUNNING",
                    "Closing TortaRen now will stop it. If a disc is being burned it may become unusable.\n\nClose anyway?",
                    new[] { "CLOSE", "KEEP WORKING" }) != 0)
            {
                // Returning before the base call also keeps FormClosing handlers from running for
                // this cancelled close.
                e.Cancel = true;
                return;
            }
            base.OnFormClosing(e);
        }
    }

    // One section of the window that holds a single tool.
    internal class ToolSection : Section
    {
        private readonly Tool tool;
        public ToolSection(string title, string subtitle, Tool t)
        {
            Title = title;
            Subtitle = subtitle;
            tool = t;
            Controls.Add(t);
        }
        public Tool Tool { get { return tool; } }
        public override void Activated() { tool.Activated(); }
        public override void DeviceChanged() { tool.DeviceChanged(); }
        /// <summary>
        /// Returns false without touching the tool when the path is not accepted, which lets
        /// OnDragDrop try its .iso fallback.
        /// </summary>
        public override bool OpenFile(string path)
        {
            if (!tool.AcceptsFile(path)) return false;
            tool.OpenFile(path);
            return true;
        }
        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            // The tool fills the area below Top0 and leaves an 18-scaled-pixel margin at the
            // bottom.
            tool.SetBounds(0, Top0, Width, Height - Top0 - Theme.S(18));
        }
    }

    // The burners, the optical speed and the disc: the same lists in every tool.
    internal class BurnerBox : Panel
    {
        public readonly Picker Drives = new Picker { Empty = "No burner found" };
        private readonly PillButton refresh = new PillButton { Icon = Glyph.Refresh, Style = PillStyle.Ghost };
        private readonly PillButton eject = new PillButton { Icon = Glyph.Eject, Style = PillStyle.Ghost };
        public readonly StatusLine Status = new StatusLine();
        private readonly TextLabel speedLabel = new TextLabel { Text = "SPEED", TextFont = Theme.Head(12), TextColor = Theme.Dim };
        public readonly Picker Speed = new Picker { Empty = "MAX" };
        /// <summary>
        /// Null when no burner is selected, after an eject, or when no burner is found; LoadMedia
        /// sets it after each read.
        /// </summary>
        public MediaInfo Info;
        public bool ShowSpeed = true;

        // Which disc reader the tools use; it can be replaced.
        public Func<Burner, MediaInfo> Reader = Discs.ReadMedia;
        /// <summary>
        /// Defaults to never busy; when it returns true, LoadDrives and DeviceChanged do nothing.
        /// </summary>
        public Func<bool> IsBusy = delegate { return false; };
        public Action<string, Color> Log = delegate { };

        public BurnerBox()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            Controls.AddRange(new Control[] { Drives, refresh, eject, Status, speedLabel, Speed });
            // Each change of burner starts a new disc read.
            Drives.SelectedIndexChanged += delegate { LoadMedia(); };
            refresh.Click += delegate { LoadDrives(); };
            eject.Click += delegate
            {
                Burner b = Selected; if (b == null) return;
                // The eject runs on the thread pool without being awaited, so the status text and
                // cleared Info appear at once.
                System.Threading.Tasks.Task.Run(delegate { Discs.Eject(b); });
                Status.Set(Theme.Faint, "Tray open. Insert a disc: it is detected automatically.");
                Info = null; Fire();
            };
        }

        public event EventHandler Changed;
        public Burner Selected { get { return Drives.SelectedItem as Burner; } }
        /// <summary>
        /// 0 when the selected item is not a SpeedChoice.
        /// </summary>
        public int SpeedValue { get { SpeedChoice c = Speed.SelectedItem as SpeedChoice; return c != null ? c.SectorsPerSecond : 0; } }
        /// <summary>
        /// Matches OnLayout: the status line ends at 40 + 10 + 26 = 76 scaled pixels and the speed
        /// row adds 12 + 36 = 48, so at scale 1 the box is 124 high, or 76 without speed.
        /// </summary>
        public int PreferredHeight { get { return Theme.S(76) + (ShowSpeed ? Theme.S(48) : 0); } }
        private void Fire() { if (Changed != null) Changed(this, EventArgs.Empty); }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            int w = Width, bw = Theme.S(40);
            // Leaves room on the right for the two 40-pixel buttons and two 8-pixel gaps.
            Drives.SetBounds(0, 0, w - bw * 2 - Theme.S(16), bw);
            refresh.SetBounds(Drives.Right + Theme.S(8), 0, bw, bw);
            eject.SetBounds(refresh.Right + Theme.S(8), 0, bw, bw);
            Status.SetBounds(0, bw + Theme.S(10), w, Theme.S(26));
            speedLabel.Visible = Speed.Visible = ShowSpeed;
            int y = Status.Bottom + Theme.S(12);
            speedLabel.SetBounds(0, y, Theme.S(64), Theme.S(36));
            Speed.SetBounds(Theme.S(66), y, Math.Min(Theme.S(230), w - Theme.S(66)), Theme.S(36));
        }

        private bool loaded;
        /// <summary>
        /// Only the first call lists burners; after that the refresh button and device changes take
        /// over.
        /// </summary>
        public void FirstLoad() { if (!loaded) { loaded = true; LoadDrives(); } }
        /// <summary>
        /// Ignored before any load and while a job runs.
        /// </summary>
        public void DeviceChanged() { if (loaded && !IsBusy()) LoadMedia(); }

        public async void LoadDrives()
        {
            if (IsBusy()) return;
            // Set here too, so a load started from the refresh button also lets later device
            // changes reread the media.
            loaded = true;
            Status.Set(Theme.Faint, "Looking for burners…");
            // The burner search runs on the thread pool, and the rest of the method continues on
            // the UI thread after the await.
            List<Burner> found = await System.Threading.Tasks.Task.Run(delegate { return Discs.ListBurners(); });

            // keep the burner selected before, when there is one
            Burner prev = Selected;
            int keep = 0;
            // Keeps the index of the burner with the same Id as before; if there was none or it is
            // gone, the first entry is picked.
            if (prev != null) { int at = found.FindIndex(delegate(Burner b) { return b.Id == prev.Id; }); if (at >= 0) keep = at; }
            Drives.SetItems(found.Cast<object>(), keep);
            // Only the empty case sets Info and raises Changed here.
            if (found.Count == 0)
            {
                Status.Set(Theme.Err, "No CD/DVD burner found on this PC.");
                Info = null;
                Log("No burner found", Theme.Warn);
                Fire();
            }
        }

        private int reads;
        public async void LoadMedia()
        {
            // Each call takes a new ticket. If read 1 is slow and read 2 finishes first, read 2
            // sets Info, and read 1 then finds 1 != 2 and drops its result.
            int read = ++reads;
            Burner b = Selected;
            // With no burner, Info is cleared and Changed raised without a read.
            if (b == null) { Info = null; Fire(); return; }
            Status.Set(Theme.Faint, "Reading the disc…");
            Func<Burner, MediaInfo> reader = Reader;
            MediaInfo info = await System.Threading.Tasks.Task.Run(delegate { return reader(b); });
            if (read != reads) return;     // a later read is under way: it has the say
            Info = info;
            // The speed list is rebuilt from each new read, so it follows the disc in the drive.
            Speed.SetItems(info.Speeds.Cast<object>());
            Status.Set(info.CanBurn ? Theme.Ok : Theme.Warn, info.Message);
            Fire();
        }
    }

    // How much of the disc a project fills: plain text where there is room,
    // with the bar below it.
    internal class CapacityBar : FlatControl
    {
        /// <summary>
        /// Used and Capacity share one unit, and a Capacity of 0 or less means unknown: no "of"
        /// text, no percentage, and a small sliver when anything is used.
        /// </summary>
        public double Used, Capacity;
        public string UsedText = string.Empty, CapacityText = string.Empty;

        public CapacityBar() { Height = Theme.S(40); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; Theme.HQ(g);
            // Overflow is only judged when the capacity is known.
            bool over = Capacity > 0 && Used > Capacity;
            RectangleF bar = new RectangleF(0, Theme.S(24), Width - 1, Theme.S(12));
            using (GraphicsPath track = Theme.Round(bar, bar.Height / 2))
            using (SolidBrush b = new SolidBrush(Theme.Line)) g.FillPath(b, track);
            if (Used > 0)
            {
                // Capped at 1 so an overfull project fills the track and no more. For example, 3.5
                // used of 4.7 gives 0.745, and an unknown capacity gives 0.02.
                float ratio = Capacity > 0 ? (float)Math.Min(1, Used / Capacity) : .02f;
                // At least one bar height wide, so the rounded ends still form a full circle for
                // tiny ratios.
                RectangleF fill = new RectangleF(bar.X, bar.Y, Math.Max(bar.Height, bar.Width * ratio), bar.Height);
                using (GraphicsPath path = Theme.Round(fill, bar.Height / 2))
                {
                    if (over) using (SolidBrush b = new SolidBrush(Theme.Err)) g.FillPath(b, path);
                    else using (LinearGradientBrush fire = Theme.FireBrush(bar, 0, 255)) g.FillPath(fire, path);
                }
            }
            // For example "3.5 GB  of  4.7 GB", or just the used text when the capacity is
            // unknown.
            string line = UsedText + (Capacity > 0 ? "  of  " + CapacityText : string.Empty);
            using (SolidBrush b = new SolidBrush(over ? Theme.Err : Theme.Text))
                g.DrawString(line, Theme.Body(9.5f, true), b, new RectangleF(0, 0, Width, Theme.S(22)), Theme.Left);
            if (Capacity > 0)
            {
                // Rounded to a whole percent: 3.5 of 4.7 shows "74% FULL"; anything over capacity
                // shows the warning instead.
                string pct = over ? "TOO MUCH FOR THIS DISC" : (int)Math.Round(Used * 100 / Capacity) + "% FULL";
                using (SolidBrush b = new SolidBrush(over ? Theme.Err : Theme.Dim))
                    g.DrawString(pct, Theme.Head(12), b, new RectangleF(0, 0, Width, Theme.S(22)),
                        new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center });
            }
        }
    }
}
