/*
 * Builds the data-disc page: a list of files and folders to burn, a capacity bar, and a burner
 * panel with a disc name and burn toggles. Paths from drag and drop, the two pickers or OpenFile
 * all go through AddPaths into items. Each change ends in Rebuild, which redraws the rows from
 * items and then refreshes the capacity bar and the ready state. UpdateReady keeps the job
 * disabled until there is data, every folder size is known, a burner and a writable disc are
 * present, and the data fits. Start passes the paths, the disc name and the toggles to
 * Burning.BurnFiles through the inherited Run.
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
    /// <summary>One file or folder in the list. Folders start at -1 while the size is counted.</summary>
    sealed class DataItem
    {
        public string Path;
        public bool IsDir;
        /// <summary>
        /// A folder keeps -1 until SizeFolder finishes. Meanwhile Rebuild shows an ellipsis and
        /// UpdateReady holds the burn back. A file whose length can't be read gets 0.
        /// </summary>
        public long Size = -1;
    }

    /// <summary>"Burn files": any file or folder onto a data disc.</summary>
    internal class DataTool : Tool
    {
        readonly Card filesCard = new Card { Title = "FILES TO BURN", Step = 1 };
        readonly PillButton addFiles = new PillButton { Text = "ADD FILES", Icon = Glyph.File, Style = PillStyle.Ghost, TextFont = Theme.Head(12.0f) };
        readonly PillButton addFolder = new PillButton { Text = "ADD FOLDER", Icon = Glyph.Folder, Style = PillStyle.Ghost, TextFont = Theme.Head(12.0f) };
        readonly PillButton remove = new PillButton { Text = "REMOVE", Icon = Glyph.Cross, Style = PillStyle.Subtle, TextFont = Theme.Head(12.0f) };
        readonly PillButton clear = new PillButton { Text = "CLEAR", Style = PillStyle.Subtle, TextFont = Theme.Head(12.0f) };

        /// <summary>
        /// Each tuple gives a column header, a width and an alignment. Rebuild fills the Name, Size
        /// and Type cells in this order.
        /// </summary>
        readonly FileList list = new FileList(
            Tuple.Create("Name", 1.0f, HorizontalAlignment.Left),
            Tuple.Create("Size", 110.0f, HorizontalAlignment.Right),
            Tuple.Create("Type", 110.0f, HorizontalAlignment.Left));
        readonly TextLabel emptyHint = new TextLabel
        {
            Text = "Drag files and folders here: videos, photos, documents, anything.",
            TextColor = Theme.Dim, Align = StringAlignment.Center, TextFont = Theme.Body(10.5f, false),
        };
        readonly CapacityBar cap = new CapacityBar();

        readonly Card discCard = new Card { Title = "BURNER & DISC", Step = 2 };
        readonly BurnerBox burner = new BurnerBox();
        readonly TextLabel nameLabel = new TextLabel { Text = "DISC NAME", TextFont = Theme.Head(12.0f), TextColor = Theme.Dim };
        readonly TextField name = new TextField();
        readonly Toggle verifyT = new Toggle { Text = "Verify after burning", Checked = true };
        readonly Toggle ejectT = new Toggle { Text = "Eject when done", Checked = true };
        readonly Toggle closeT = new Toggle { Text = "Close the disc", Checked = true };

        /// <summary>
        /// The list rows are redrawn from this collection every time. Each row's Tag points back to
        /// its DataItem, and RemoveSelected relies on that.
        /// </summary>
        readonly List<DataItem> items = new List<DataItem>();

        public DataTool()
        {
            filesCard.Controls.AddRange(new Control[] { addFiles, addFolder, remove, clear, emptyHint, list, cap });
            discCard.Controls.AddRange(new Control[] { burner, nameLabel, name, verifyT, ejectT, closeT });
            Controls.AddRange(new Control[] { filesCard, discCard, Job });
            // The hint's bounds lie inside the list's area, so it is brought to the front to stay
            // visible over the empty list.
            emptyHint.BringToFront();

            Job.SetIdle("BURN FILES", string.Empty, "Add files and insert a blank disc.");
            name.Text = "MY DISC";
            name.Box.MaxLength = 32;

            // The burner panel asks for the busy state when it needs it. Its Changed event re-runs
            // UpdateReady, so inserting or swapping a disc updates the capacity bar and the ready
            // message.
            burner.IsBusy = () => Busy;
            burner.Log = (t, c) => Log.Add(t, c);
            burner.Changed += (s, e) => UpdateReady();

            // Files and folders can be dropped on the list or on the hint above it.
            list.AllowDrop = true;
            // Only Explorer-style file drops are accepted; any other data shows the no-drop
            // cursor.
            list.DragEnter += (s, e) =>
                e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            list.DragDrop += (s, e) =>
            {
                string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (paths != null) AddPaths(paths);
            };
            emptyHint.AllowDrop = true;
            emptyHint.DragEnter += (s, e) =>
                e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            emptyHint.DragDrop += (s, e) =>
            {
                string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (paths != null) AddPaths(paths);
            };
            list.IconOf = o => ((DataItem)o).IsDir ? Glyph.Folder : Glyph.File;
            list.KeyDown += (s, e) => { if (e.KeyCode == Keys.Delete) RemoveSelected(); };

            // ---- buttons
            addFiles.Click += (s, e) =>
            {
                using (OpenFileDialog dlg = new OpenFileDialog { Multiselect = true, Filter = "All files (*.*)|*.*" })
                    if (dlg.ShowDialog(FindForm()) == DialogResult.OK) AddPaths(dlg.FileNames);
            };
            addFolder.Click += (s, e) =>
            {
                string path = FolderPicker.Pick(FindForm(), null);
                if (path != null) AddPaths(new[] { path });
            };
            remove.Click += (s, e) => RemoveSelected();
            clear.Click += (s, e) =>
            {
                // Clear, remove and add are all ignored while a job runs, so the list can't change
                // under a burn.
                if (Busy) return;
                items.Clear();
                Rebuild();
            };
            Job.Action += (s, e) => Start();
            Job.ResetDone += (s, e) => UpdateReady();

            // ---- layout
            filesCard.Layout += (s, e) =>
            {
                int pad = filesCard.Pad, iw = filesCard.Width - pad * 2;
                int y = filesCard.HeaderHeight - Theme.S(4);
                int btn = Theme.S(34);
                addFiles.SetBounds(pad, y, Theme.S(124), btn);
                addFolder.SetBounds(addFiles.Right + Theme.S(8), y, Theme.S(136), btn);
                clear.SetBounds(filesCard.Width - pad - Theme.S(80), y, Theme.S(80), btn);
                remove.SetBounds(clear.Left - Theme.S(110), y, Theme.S(104), btn);
                y += btn + Theme.S(10);
                // The list stops 58 scaled pixels above the padding, which leaves room for the
                // 40-pixel capacity bar placed below it.
                list.SetBounds(pad, y, iw, filesCard.Height - y - Theme.S(58) - pad);
                // The hint starts 30 pixels below the list's top and is at least 40 pixels tall,
                // even when the list is shorter.
                emptyHint.SetBounds(pad, y + Theme.S(30), iw, Math.Max(Theme.S(40), list.Height - Theme.S(30)));
                cap.SetBounds(pad, filesCard.Height - pad - Theme.S(42), iw, Theme.S(40));
            };
            discCard.Layout += (s, e) =>
            {
                int pad = discCard.Pad, iw = discCard.Width - pad * 2;
                int y = discCard.HeaderHeight;
                burner.SetBounds(pad, y, iw, burner.PreferredHeight);
                y = burner.Bottom + Theme.S(12);
                nameLabel.SetBounds(pad, y, Theme.S(100), Theme.S(38));
                // The name box is at most 300 scaled pixels wide and shrinks to whatever width is
                // left after the label.
                name.SetBounds(pad + Theme.S(100), y, Math.Min(Theme.S(300), iw - Theme.S(100)), Theme.S(38));
                y += Theme.S(48);
                // The three toggles share the inner width, and the last one takes the remainder:
                // with iw = 400, w = 133 and closeT gets 134.
                int w = iw / 3;
                verifyT.SetBounds(pad, y, w, Theme.S(30));
                ejectT.SetBounds(pad + w, y, w, Theme.S(30));
                closeT.SetBounds(pad + w * 2, y, iw - w * 2, Theme.S(30));
            };

            Rebuild();
        }

        public override string Label { get { return "DATA DISC"; } }
        public override Glyph Icon { get { return Glyph.Data; } }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            // The disc card's height is its header, the burner panel and 90 scaled pixels below
            // it: 12 of gap, 48 for the name row and 30 for the toggles, as in the discCard
            // layout.
            Columns(
                C(filesCard, 0),
                C(discCard, discCard.HeaderHeight + burner.PreferredHeight + Theme.S(90) + discCard.Pad));
        }

        public override void Activated() { burner.FirstLoad(); }
        public override void DeviceChanged() { burner.DeviceChanged(); }
        /// <summary>
        /// Any file is accepted whenever this page is visible; AddPaths then decides whether it is
        /// taken.
        /// </summary>
        public override bool AcceptsFile(string path) { return Visible; }
        public override void OpenFile(string path) { AddPaths(new[] { path }); }

        void RemoveSelected()
        {
            if (Busy) return;
            // Items are found by reference through each row's Tag. Rebuild afterwards redraws the
            // remaining rows.
            foreach (ListViewItem i in list.SelectedItems) items.Remove((DataItem)i.Tag);
            Rebuild();
        }

        void AddPaths(IEnumerable<string> paths)
        {
            if (Busy) return;
            foreach (string p in paths)
            {
                // The same path added twice is skipped silently; the comparison ignores case.
                if (items.Any(i => string.Equals(i.Path, p, StringComparison.OrdinalIgnoreCase))) continue;
                // Trailing backslashes are trimmed so that a folder path such as C:\Photos\ yields
                // "Photos". If the name is still empty, Rebuild shows the full path instead.
                string name = Path.GetFileName(p.TrimEnd('\\'));
                // Two items with the same final name are refused with a warning, even from
                // different folders. For example, C:\a\notes.txt blocks D:\b\Notes.txt.
                if (items.Any(i => string.Equals(Path.GetFileName(i.Path.TrimEnd('\\')), name, StringComparison.OrdinalIgnoreCase)))
                {
                    Log.Add("Skipped " + name + ": an item with the same name is already in the list", Theme.Warn);
                    continue;
                }
                // A path that is not an existing directory is treated as a file. If it doesn't
                // exist, reading its length throws and its size falls back to 0.
                DataItem it = new DataItem { Path = p, IsDir = Directory.Exists(p) };
                if (!it.IsDir)
                    try { it.Size = new FileInfo(p).Length; } catch { it.Size = 0; }
                items.Add(it);
                // The folder is added first, with Size -1, and measured without waiting. Its row
                // and the blocked ready state show up at once in the Rebuild below.
                if (it.IsDir) SizeFolder(it);
            }
            Rebuild();
        }

        // A big folder takes a while to measure: do it off the UI thread, show "…" meanwhile.
        async void SizeFolder(DataItem it)
        {
            // The count runs on a worker thread. The await resumes on the UI thread, so setting
            // Size and calling Rebuild afterwards touch the controls from their own thread.
            long size = await Task.Run(() =>
            {
                long n = 0;
                try
                {
                    // A file whose length can't be read is skipped. A failure while walking the
                    // tree ends the count but keeps the bytes summed so far.
                    foreach (FileInfo fi in new DirectoryInfo(it.Path).EnumerateFiles("*", SearchOption.AllDirectories))
                        try { n += fi.Length; } catch { }
                }
                catch { }
                return n;
            });
            // If the item was removed during the count, only the detached object gets the size,
            // and Rebuild simply redraws the current items.
            it.Size = size;
            Rebuild();
        }

        void Rebuild()
        {
            list.BeginUpdate();
            list.Items.Clear();
            foreach (DataItem it in items)
            {
                string name = Path.GetFileName(it.Path.TrimEnd('\\'));
                ListViewItem row = new ListViewItem(string.IsNullOrEmpty(name) ? it.Path : name) { Tag = it };
                row.SubItems.Add(it.Size < 0 ? "…" : Theme.Size(it.Size));
                // The extension is upper-cased without its dot, so clip.mp4 shows as "MP4 file".
                row.SubItems.Add(it.IsDir ? "Folder" : Path.GetExtension(it.Path).TrimStart('.').ToUpperInvariant() + " file");
                list.Items.Add(row);
            }
            list.EndUpdate();
            emptyHint.Visible = items.Count == 0;
            UpdateCapacity();
            UpdateReady();
        }

        /// <summary>
        /// Unmeasured folders (-1) count as 0, so they never lower the total.
        /// </summary>
        long TotalBytes { get { return items.Sum(i => Math.Max(0L, i.Size)); } }

        void UpdateCapacity()
        {
            long total = TotalBytes;
            cap.Used = total;
            cap.UsedText = total == 0 ? "Nothing added yet" : Theme.Size(total);
            MediaInfo m = burner.Info;
            // A disc capacity is shown only when the disc can be burned and reports free space.
            // Otherwise Capacity is 0 and its text is blank.
            if (m != null && m.CanBurn && m.FreeBytes > 0)
            {
                cap.Capacity = m.FreeBytes;
                cap.CapacityText = Theme.Size(m.FreeBytes) + " (" + Discs.TypeName(m.Type) + ")";
            }
            else
            {
                cap.Capacity = 0;
                cap.CapacityText = string.Empty;
            }
            cap.Invalidate();
        }

        void UpdateReady()
        {
            // The capacity bar is refreshed before the busy check, so it stays current even while
            // a job runs.
            UpdateCapacity();
            if (Busy) return;
            MediaInfo m = burner.Info;
            // The first failing check sets the message. A burn is enabled only when every earlier
            // check has passed.
            if (items.Count == 0) Job.SetReady(false, "Add the files and folders you want on the disc.");
            else if (items.Any(i => i.Size < 0)) Job.SetReady(false, "Measuring the folders…");
            else if (burner.Selected == null) Job.SetReady(false, "Connect a CD/DVD burner.");
            else if (m == null || !m.CanBurn) Job.SetReady(false, m != null && !string.IsNullOrEmpty(m.Message) ? m.Message : "Insert a blank disc.");
            else if (m.FreeBytes > 0 && TotalBytes > m.FreeBytes) Job.SetReady(false, "Too much data: remove something or use a bigger disc.");
            else Job.SetReady(true, "Ready to burn " + Theme.Size(TotalBytes) + " to " + Discs.TypeName(m.Type) + ".");
        }

        void Start()
        {
            Burner b = burner.Selected;
            MediaInfo m = burner.Info;
            if (b == null || m == null) return;
            // The burn goes on only when Ask.Danger returns 0, the first button; any other answer
            // returns without starting.
            if (m.NeedsOverwrite && Ask.Danger(FindForm(), "OVERWRITE THE DISC?",
                    "This " + Discs.TypeName(m.Type) + " already contains data. Everything on it will be replaced.",
                    "OVERWRITE", "CANCEL") != 0)
                return;

            // The paths and the label are copied into locals, and the burn callback works from
            // these copies.
            var paths = items.Select(i => i.Path).ToList();
            string label = name.Text;
            BurnOptions opt = new BurnOptions
            {
                RecorderId = b.Id, Speed = burner.SpeedValue,
                Eject = ejectT.Checked, Close = closeT.Checked, Overwrite = m.NeedsOverwrite, Verify = verifyT.Checked,
            };
            // After the burn, Info is cleared and the status asks for another disc, so the used
            // disc is not offered again until it is read anew.
            Run("PREPARING FILES",
                (report, ct) => Burning.BurnFiles(paths, label, opt, report, ct),
                () => paths.Count + (paths.Count == 1 ? " item" : " items") + " burned to the disc.",
                () => { burner.Info = null; burner.Status.Set(Theme.Faint, "Insert another disc and press refresh."); },
                "BURNED", true);
        }
    }
}
