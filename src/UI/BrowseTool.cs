/*
 * Lets the user browse an ISO image one folder at a time and extract files from it without
 * mounting it. Setting a path opens an IsoReader. The trail list holds the open folders: the root
 * is at index 0 and the last entry is the one shown. OpenSelected pushes a folder, GoUp pops one,
 * and both call ShowFolder. ShowFolder rebuilds the rows and the path text, then UpdateReady sets
 * the job button. Start extracts the selected rows, or else the whole shown folder, into a folder
 * the user picks, running the work as a job through Run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TortaRen.Engine;

namespace TortaRen.UI
{
    /// <summary>"Open ISO": look inside an image without mounting it and take files out of it.</summary>
    internal class BrowseTool : Tool
    {
        /// <summary>
        /// Null when no image is open or the last open failed.
        /// </summary>
        IsoReader reader;
        // The folders opened from the root down; the last one is shown.
        readonly List<IsoEntry> trail = new List<IsoEntry>();

        readonly Card isoCard = new Card { Title = "ISO IMAGE", Step = 1 };
        readonly DropZone iso = new DropZone { Prompt = "DROP AN ISO HERE", Filter = "Disc images (*.iso)|*.iso|All files (*.*)|*.*", Icon = Glyph.Disc };
        readonly StatusLine info = new StatusLine();

        readonly Card filesCard = new Card { Title = "WHAT'S INSIDE", Step = 2 };
        readonly PillButton up = new PillButton { Text = "UP", Icon = Glyph.Up, Style = PillStyle.Ghost, TextFont = Theme.Head(12.0f) };
        readonly TextLabel place = new TextLabel { TextColor = Theme.Dim, TextFont = Theme.Body(10.0f, true) };
        readonly FileList list = new FileList(
            Tuple.Create("Name", 1.0f, HorizontalAlignment.Left),
            Tuple.Create("Size", 110.0f, HorizontalAlignment.Right),
            Tuple.Create("Modified", 150.0f, HorizontalAlignment.Left));

        public BrowseTool()
        {
            isoCard.Controls.AddRange(new Control[] { iso, info });
            filesCard.Controls.AddRange(new Control[] { up, place, list });
            Controls.AddRange(new Control[] { isoCard, filesCard, Job });

            Job.SetIdle("EXTRACT", string.Empty, "Open an ISO to see what's inside.");
            info.Set(Theme.Faint, "Folders open with a double click; select files to extract only those.");

            // Every path change, whether by drop, by browsing or through OpenFile, reopens the
            // image from scratch.
            iso.PathChanged += (s, e) => OpenImage();
            up.Click += (s, e) => GoUp();
            list.IconOf = o => ((IsoEntry)o).IsDir ? Glyph.Folder : Glyph.File;
            list.DoubleClick += (s, e) => OpenSelected();
            list.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter) OpenSelected();
                if (e.KeyCode == Keys.Back) GoUp();
            };
            list.SelectedIndexChanged += (s, e) => UpdateReady();
            Job.Action += (s, e) => Start();
            Job.ResetDone += (s, e) => UpdateReady();

            isoCard.Layout += (s, e) =>
            {
                int p = isoCard.Pad, w = isoCard.Width - p * 2;
                iso.SetBounds(p, isoCard.HeaderHeight, w, Theme.S(84));
                info.SetBounds(p, iso.Bottom + Theme.S(10), w, Theme.S(26));
            };
            filesCard.Layout += (s, e) =>
            {
                int pad = filesCard.Pad, iw = filesCard.Width - pad * 2;
                // The UP row starts 4 scaled pixels above the header height; the list takes the
                // rest of the card down to the bottom padding.
                int y = filesCard.HeaderHeight - Theme.S(4);
                int btn = Theme.S(34);
                up.SetBounds(pad, y, Theme.S(80), btn);
                place.SetBounds(up.Right + Theme.S(12), y, iw - up.Width - Theme.S(12), btn);
                y += btn + Theme.S(10);
                list.SetBounds(pad, y, iw, filesCard.Height - y - pad);
            };

            // Shows an empty list and the "open an ISO" text before any image is opened.
            ShowFolder();
        }

        public override string Label { get { return "OPEN ISO"; } }
        public override Glyph Icon { get { return Glyph.Search; } }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            Columns(C(isoCard, Theme.S(196)), C(filesCard, 0));
        }

        public override bool AcceptsFile(string path)
        {
            // Takes .iso paths only while this tool is visible, unlike BurnTool, which takes them
            // at any time.
            return Visible && path.EndsWith(".iso", StringComparison.OrdinalIgnoreCase);
        }

        public override void OpenFile(string path) { iso.Path = path; }

        void OpenImage()
        {
            // The old reader and trail are dropped first, so a failed open leaves reader null and
            // the list empty.
            if (reader != null) { reader.Dispose(); reader = null; }
            trail.Clear();
            iso.Detail = Path.GetDirectoryName(iso.Path);
            try
            {
                reader = new IsoReader(iso.Path);
                info.Set(Theme.Ok, reader.FileSystem + "  ·  " + (string.IsNullOrEmpty(reader.Label) ? "no disc name" : reader.Label)
                    + "  ·  " + Theme.Size(reader.ImageSize));
                // The root goes into the trail only when the open succeeded.
                trail.Add(reader.Root);
            }
            catch (Exception ex) { info.Set(Theme.Err, ex.Message); }
            ShowFolder();
        }

        void OpenSelected()
        {
            // Does nothing while a job runs or unless exactly one row is selected; a selected file
            // is ignored.
            if (Busy || list.SelectedItems.Count != 1) return;
            IsoEntry e = (IsoEntry)list.SelectedItems[0].Tag;
            if (!e.IsDir) return;
            trail.Add(e);
            ShowFolder();
        }

        void GoUp()
        {
            // The root is never popped: a count under 2 means the view is at the root or no image
            // is open.
            if (Busy || trail.Count < 2) return;
            trail.RemoveAt(trail.Count - 1);
            ShowFolder();
        }

        /// <summary>
        /// The children of the last folder in the trail, or nothing when no image is open.
        /// </summary>
        IEnumerable<IsoEntry> Current { get { return trail.Count > 0 ? trail[trail.Count - 1].Children : Enumerable.Empty<IsoEntry>(); } }

        void ShowFolder()
        {
            list.BeginUpdate();
            list.Items.Clear();
            // Folders come first, because descending order puts true before false, and then names
            // sort case-insensitively.
            foreach (IsoEntry e in Current.OrderByDescending(x => x.IsDir).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                ListViewItem row = new ListViewItem(e.Name) { Tag = e };
                row.SubItems.Add(e.IsDir ? string.Empty : Theme.Size(e.Size));
                // A Modified value of DateTime.MinValue is treated as unknown and shown blank.
                row.SubItems.Add(e.Modified > DateTime.MinValue ? e.Modified.ToString("yyyy-MM-dd  HH:mm") : string.Empty);
                list.Items.Add(row);
            }
            list.EndUpdate();
            up.Enabled = trail.Count > 1;
            // For example, label "DATA" with trail root, docs, img gives "DATA\docs\img"; at the
            // root it is "DATA\".
            place.Text = reader == null ? string.Empty
                : (string.IsNullOrEmpty(reader.Label) ? "ISO" : reader.Label) + "\\" + string.Join("\\", trail.Skip(1).Select(x => x.Name));
            UpdateReady();
        }

        void UpdateReady()
        {
            // While a job runs, the ready text is left to the job.
            if (Busy) return;
            if (reader == null) Job.SetReady(false, "Open an ISO to see what's inside.");
            else if (list.SelectedItems.Count > 0)
                Job.SetReady(true, "Ready to extract " + list.SelectedItems.Count + (list.SelectedItems.Count == 1 ? " selected item." : " selected items."));
            else if (list.Items.Count == 0) Job.SetReady(false, "This folder is empty.");
            else Job.SetReady(true, "Ready to extract everything in " + (trail.Count > 1 ? "this folder." : "the image."));
        }

        void Start()
        {
            if (reader == null) return;
            // Selected rows take priority; with none selected, everything in the shown folder is
            // extracted.
            List<IsoEntry> items = list.SelectedItems.Count > 0
                ? list.SelectedItems.Cast<ListViewItem>().Select(i => (IsoEntry)i.Tag).ToList()
                : Current.ToList();
            if (items.Count == 0) return;
            string target = FolderPicker.Pick(FindForm(), null);
            if (target == null) return;
            // The job uses the reader captured here rather than the field.
            IsoReader r = reader;
            Run("EXTRACTING",
                (report, ct) => r.Extract(items, target, report, ct),
                () => (items.Count == 1 ? items[0].Name : items.Count + " items") + " extracted to " + target + ".",
                () =>
                {
                    // Button 0 is "OPEN FOLDER".
                    if (Ask.Show(FindForm(), "FILES EXTRACTED", "The files are in:\n" + target, new[] { "OPEN FOLDER", "CLOSE" }) == 0)
                        Program.OpenFolder(target);
                },
                "EXTRACTED", true);
        }
    }
}
