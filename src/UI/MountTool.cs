/*
 * Mounts ISO images as virtual drives and lists the images that are currently mounted. The ISO
 * path comes from the drop zone or from OpenFile, and each path change re-runs UpdateReady to
 * decide whether the job button is enabled. Start runs Mounter.Mount through the inherited Run
 * helper, then records the result in session, reloads the list and opens the new drive. LoadList
 * fetches mounted images on a background task, falls back to session entries if listing throws,
 * and then BuildRows and LayoutRows rebuild and stack the row controls. The list loads on first
 * activation and reloads on device changes, on refresh, after each unmount and after each mount.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using TortaRen.Engine;

namespace TortaRen.UI
{
    class MountTool : Tool
    {
        /// <summary>
        /// Set by the first Activated call so the list loads once, lazily; DeviceChanged does
        /// nothing until this is set.
        /// </summary>
        bool loaded;
        /// <summary>
        /// Replaced wholesale by each LoadList; UpdateReady checks the chosen path against it to
        /// stop the same image being mounted twice.
        /// </summary>
        List<Mounter.Mounted> mounted = new List<Mounter.Mounted>();
        /// <summary>
        /// Images mounted through Start, one entry per drive letter; read only when Mounter.List
        /// throws.
        /// </summary>
        readonly List<Mounter.Mounted> session = new List<Mounter.Mounted>();
        readonly Card isoCard = new Card { Title = "ISO IMAGE", Step = 1 };
        readonly DropZone iso = new DropZone { Prompt = "DROP AN ISO HERE", Filter = "Disc images (*.iso)|*.iso|All files (*.*)|*.*", Icon = Glyph.Disc };
        readonly Card listCard = new Card { Title = "MOUNTED IMAGES", Icon = Glyph.Mount };
        readonly PillButton refresh = new PillButton { Icon = Glyph.Refresh, Style = PillStyle.Subtle };
        readonly Panel rows = new Panel { BackColor = Color.Transparent };
        readonly TextLabel empty = new TextLabel { Text = "No ISO images are mounted right now.", TextColor = Theme.Faint, Align = StringAlignment.Center };

        public MountTool()
        {
            isoCard.Controls.Add(iso);
            listCard.Controls.AddRange(new Control[] { refresh, empty, rows });
            // The empty label overlaps the top of the rows panel, so it must sit above it to be
            // seen.
            empty.BringToFront();
            Controls.AddRange(new Control[] { isoCard, listCard, LogCard, Job });
            Job.SetIdle("MOUNT ISO", string.Empty, "Choose an ISO to open it as a virtual drive.");

            // SizeOf yields empty text for an unreadable file, so the detail line still shows the
            // folder.
            iso.PathChanged += (s, e) => { iso.Detail = SizeOf(iso.Path) + "  ·  " + Path.GetDirectoryName(iso.Path); UpdateReady(); };
            refresh.Click += (s, e) => LoadList();
            Job.Action += (s, e) => Start();
            Job.ResetDone += (s, e) => UpdateReady();
            isoCard.Layout += (s, e) => iso.SetBounds(isoCard.Pad, isoCard.HeaderHeight, isoCard.Width - isoCard.Pad * 2, isoCard.Height - isoCard.HeaderHeight - isoCard.Pad);
            listCard.Layout += (s, e) =>
            {
                refresh.SetBounds(listCard.Width - listCard.Pad - Theme.S(36), Theme.S(12), Theme.S(36), Theme.S(36));
                rows.SetBounds(listCard.Pad, listCard.HeaderHeight, listCard.Width - listCard.Pad * 2, listCard.Height - listCard.HeaderHeight - Theme.S(10));
                empty.SetBounds(rows.Left, rows.Top, rows.Width, Theme.S(40));
                LayoutRows();
            };
        }

        public override string Label
        {
            get { return "MOUNT ISO"; }
        }

        public override Glyph Icon
        {
            get { return Glyph.Mount; }
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            Columns(C(isoCard, Theme.S(150)), C(listCard, Theme.S(236)), C(LogCard, 0));
        }

        public override void Activated()
        {
            if (!loaded)
            {
                loaded = true;
                LoadList();
            }
        }

        public override void DeviceChanged()
        {
            // Skipped while a job is busy; Start's completion step reloads the list itself.
            if (loaded && !Busy) LoadList();
        }

        public override bool AcceptsFile(string path)
        {
            // Matches on the extension alone, ignoring case, and only while this page is visible.
            return Visible && path.EndsWith(".iso", StringComparison.OrdinalIgnoreCase);
        }

        public override void OpenFile(string path)
        {
            iso.Path = path;
        }

        static string SizeOf(string p)
        {
            try { return Theme.Size(new FileInfo(p).Length); }
            catch { return string.Empty; }
        }

        void UpdateReady()
        {
            if (Busy) return;
            if (string.IsNullOrEmpty(iso.Path)) Job.SetReady(false, "Choose an ISO to open it as a virtual drive.");
            else if (mounted.Any(m => string.Equals(m.Image, iso.Path, StringComparison.OrdinalIgnoreCase))) Job.SetReady(false, "This ISO is already mounted.");
            else Job.SetReady(true, "Ready to mount " + Path.GetFileName(iso.Path) + ".");
        }

        async void LoadList()
        {
            // Awaiting here resumes on the UI thread, so BuildRows below can touch controls; any
            // listing failure falls to the catch.
            try { mounted = await Task.Run(() => Mounter.List()); }
            catch
            {
                // Keep the images mounted in this session whose drive letters are still optical drives.
                var cds = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.CDRom).Select(d => char.ToUpperInvariant(d.Name[0])).ToList();
                // For example, if session holds E: and F: but only E: is still a CD-ROM drive,
                // only the E: entry is kept.
                mounted = session.Where(x => cds.Contains(x.Letter)).ToList();
            }
            BuildRows();
            UpdateReady();
        }

        void BuildRows()
        {
            rows.SuspendLayout();
            // Old rows are disposed, not just removed, because a fresh set of controls is built on
            // every reload.
            foreach (Control c in rows.Controls.Cast<Control>().ToList()) { rows.Controls.Remove(c); c.Dispose(); }
            // At most four rows are shown, while the empty label below still depends on the full
            // count.
            foreach (var m in mounted.Take(4))
            {
                var row = new MountRow { Text = m.Letter + ":", Sub = Path.GetFileName(m.Image) };
                var open = new PillButton { Text = "OPEN", Icon = Glyph.Folder, Style = PillStyle.Ghost, TextFont = Theme.Head(12f) };
                var un = new PillButton { Text = "UNMOUNT", Icon = Glyph.Eject, Style = PillStyle.Danger, TextFont = Theme.Head(12f) };
                // Each click handler captures its own m, so OPEN and UNMOUNT act on that row's
                // image.
                open.Click += (s, e) => Program.OpenFolder(m.Letter + ":\\");
                un.Click += (s, e) => Unmount(m);
                row.Controls.Add(open);
                row.Controls.Add(un);
                row.Layout += (s, e) =>
                {
                    // UNMOUNT is 130 units wide, flush right and vertically centred (row 48,
                    // button 34, so top 7); OPEN is 100 wide with an 8-unit gap to its left.
                    un.SetBounds(row.Width - Theme.S(130), (row.Height - Theme.S(34)) / 2, Theme.S(130), Theme.S(34));
                    open.SetBounds(un.Left - Theme.S(108), un.Top, Theme.S(100), Theme.S(34));
                };
                rows.Controls.Add(row);
            }
            empty.Visible = mounted.Count == 0;
            rows.ResumeLayout();
            LayoutRows();
        }

        void LayoutRows()
        {
            int y = 0;
            foreach (Control c in rows.Controls)
            {
                c.SetBounds(0, y, rows.Width, Theme.S(48));
                // Rows are 48 high at a 52-unit pitch, leaving a 4-unit gap between them.
                y += Theme.S(52);
            }
        }

        async void Unmount(Mounter.Mounted m)
        {
            try
            {
                // A failure is logged instead of rethrown, and the list below is reloaded either
                // way.
                await Task.Run(() => Mounter.Unmount(m));
                Log.Add("Unmounted " + m.Letter + ": (" + Path.GetFileName(m.Image) + ")", Theme.Ok);
            }
            catch (Exception ex) { Log.Add(ex.Message, Theme.Err); }
            LoadList();
        }

        void Start()
        {
            string path = iso.Path;
            // Written by the job body and read by the finishing callbacks; '\0' means Mount gave
            // no drive letter, so nothing is recorded or opened.
            char letter = '\0';
            Run("MOUNTING",
                (report, ct) =>
                {
                    report(new JobProgress { Stage = "MOUNTING", Log = "Mounting " + Path.GetFileName(path) });
                    letter = Mounter.Mount(path);
                },
                () => letter != 0 ? "Opened as drive " + letter + ":" : "The ISO is mounted.",
                () =>
                {
                    if (letter != 0)
                    {
                        // Dropping any older entry for this letter first keeps session to one
                        // image per drive letter.
                        session.RemoveAll(x => x.Letter == letter);
                        session.Add(new Mounter.Mounted { Letter = letter, Image = path });
                    }
                    LoadList();
                    if (letter != 0) Program.OpenFolder(letter + ":\\");
                },
                "MOUNTED",
                true);
        }

        class MountRow : FlatControl
        {
            public string Sub;

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                Theme.HQ(g);
                // One pixel smaller than the control so the rounded outline is not clipped at the
                // right and bottom edges.
                var r = new RectangleF(0, 0, Width - 1, Height - 1);
                using (var path = Theme.Round(r, Theme.S(10)))
                using (var b = new SolidBrush(Theme.CardHi))
                    g.FillPath(b, path);
                using (var b = Theme.FireBrush(new RectangleF(0, 0, Theme.S(60), Height), 90f, 255))
                    g.DrawString(Text, Theme.Head(20f), b, new RectangleF(Theme.S(14), 0, Theme.S(50), Height), Theme.Left);
                // The image name starts after the 64-unit letter area and is narrowed by 320
                // units, keeping it clear of the two buttons on the right.
                using (var b = new SolidBrush(Theme.Text))
                    g.DrawString(Sub, Theme.Body(10f, true), b, new RectangleF(Theme.S(64), 0, Width - Theme.S(320), Height), Theme.Left);
            }
        }
    }
}
