/*
 * Builds an ordered track list of music files for an audio CD, previews the tracks in a shared
 * player, and burns them. Files arrive by drag and drop, the add dialog or OpenFile. AddPaths
 * expands any folders, ProbeAll reads each track's length in the background, and Rebuild redraws
 * the list and calls UpdateReady, which picks the first blocking message or enables the burn.
 * Start converts every track to a raw PCM file in a temporary folder and then hands them to
 * Burning.BurnAudio. The player is shared with other tools, so its Tag holds an (owner, item) pair
 * that tells which tool and track started the current playback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using TortaRen.Engine;
using TortaRen.Engine.Audio;

namespace TortaRen.UI
{
    /// <summary>Burns music files as an audio CD that plays in any CD player.</summary>
    internal class AudioTool : Tool
    {
        /// <summary>
        /// Lower-case extensions accepted by AcceptsFile and by the folder scan in AddPaths; each
        /// candidate extension is lower-cased before the lookup.
        /// </summary>
        private static readonly string[] exts = { ".mp3", ".wav", ".flac", ".wma", ".m4a", ".aac", ".ogg", ".aif", ".aiff" };
        private readonly Card filesCard = new Card { Title = "MUSIC FILES", Step = 1 };
        private readonly PillButton add = new PillButton { Text = "ADD MUSIC", Icon = Glyph.Music,
            Style = PillStyle.Ghost, TextFont = Theme.Head(12) };
        private readonly PillButton up = new PillButton { Icon = Glyph.Up, Style = PillStyle.Ghost };
        private readonly PillButton down = new PillButton { Icon = Glyph.Down, Style = PillStyle.Ghost };
        private readonly PillButton remove = new PillButton { Text = "REMOVE", Icon = Glyph.Cross,
            Style = PillStyle.Subtle, TextFont = Theme.Head(12) };
        private readonly PillButton clear = new PillButton { Text = "CLEAR", Style = PillStyle.Subtle,
            TextFont = Theme.Head(12) };
        private readonly FileList list = new FileList(new[]
        {
            Tuple.Create("#", 46f, HorizontalAlignment.Left),
            Tuple.Create("Title", 1f, HorizontalAlignment.Left),
            Tuple.Create("Length", 90f, HorizontalAlignment.Right),
        });
        private readonly TextLabel emptyHint = new TextLabel
        {
            Text = "Drag MP3, WAV, FLAC, WMA or M4A files here. Double-click a song to listen.",
            TextColor = Theme.Dim, Align = StringAlignment.Center, TextFont = Theme.Body(10.5f, false)
        };
        private readonly CapacityBar cap = new CapacityBar();
        private readonly Card discCard = new Card { Title = "BURNER & BLANK CD", Step = 2 };
        private readonly BurnerBox burner = new BurnerBox { Reader = Burning.ReadAudioMedia };
        private readonly Toggle ejectT = new Toggle { Text = "Eject when done", Checked = true };
        private readonly PlayerBar player = new PlayerBar();
        /// <summary>
        /// Track order in this list is the burn order, and row i of the list view always shows
        /// items[i] after Rebuild.
        /// </summary>
        private readonly List<AudioItem> items = new List<AudioItem>();
        /// <summary>
        /// Set while ProbeAll runs, so a second call made during an await returns at once instead
        /// of probing the same tracks twice.
        /// </summary>
        private bool probing;

        public AudioTool()
        {
            filesCard.Controls.AddRange(new Control[] { add, up, down, remove, clear, emptyHint, list, cap });
            discCard.Controls.AddRange(new Control[] { burner, ejectT });
            Controls.AddRange(new Control[] { filesCard, discCard, Job, player });
            // The hint overlaps the list, so it is raised to be drawn on top of it while the list
            // is empty.
            emptyHint.BringToFront();
            Job.SetIdle("BURN AUDIO CD", string.Empty, "Add music and insert a blank CD-R.");

            burner.IsBusy = () => Busy;
            burner.Log = (t, c) => Log.Add(t, c);
            burner.Changed += (s, e) => UpdateReady();

            // Both controls take drops because the hint covers part of the list whenever it is
            // shown.
            foreach (var target in new Control[] { list, emptyHint })
            {
                target.AllowDrop = true;
                target.DragEnter += (s, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop)
                    ? DragDropEffects.Copy : DragDropEffects.None;
                target.DragDrop += (s, e) =>
                {
                    var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
                    if (paths != null) AddPaths(paths);
                };
            }

            list.IconOf = o => ((AudioItem)o).Bad ? Glyph.Cross : Glyph.Music;
            list.Dimmed = o => ((AudioItem)o).Bad;
            list.Playing = o => IsPlaying(o);
            list.DoubleClick += (s, e) => PlaySelected();
            list.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Delete) RemoveSelected();
                if (e.KeyCode == Keys.Space) PlaySelected();
            };
            add.Click += (s, e) =>
            {
                using (var dlg = new OpenFileDialog { Multiselect = true,
                    Filter = "Music (*.mp3;*.wav;*.flac;*.wma;*.m4a;*.aac)|*.mp3;*.wav;*.flac;*.wma;*.m4a;*.aac|All files (*.*)|*.*" })
                    if (dlg.ShowDialog(FindForm()) == DialogResult.OK) AddPaths(dlg.FileNames);
            };
            up.Click += (s, e) => MoveSelected(-1);
            down.Click += (s, e) => MoveSelected(1);
            remove.Click += (s, e) => RemoveSelected();
            clear.Click += (s, e) =>
            {
                if (Busy) return;
                StopIfMine();
                items.Clear();
                Rebuild();
            };

            player.Owner = this;
            player.PlaySelected = PlaySelected;
            player.Step = d => PlayAt(CurrentIndex() + d);
            // On natural end of a track this tool started, playback moves to the next index; past
            // the last track PlayAt stops the player. BeginInvoke runs the step on this control's
            // UI thread.
            PlayerBar.Player.Ended += (s, e) =>
            {
                if (IsMine()) BeginInvoke(new Action(() => PlayAt(CurrentIndex() + 1)));
            };
            PlayerBar.Player.StateChanged += (s, e) =>
            {
                // BeginInvoke throws when the control has no window handle, for example after it
                // is closed, and that case is ignored here.
                try { BeginInvoke(new Action(() => list.Invalidate())); } catch { }
            };
            Job.Action += (s, e) => Start();
            Job.ResetDone += (s, e) => UpdateReady();

            filesCard.Layout += (s, e) =>
            {
                int pad = filesCard.Pad, w = filesCard.Width - pad * 2;
                int y = filesCard.HeaderHeight - Theme.S(4), b = Theme.S(34);
                add.SetBounds(pad, y, Theme.S(130), b);
                up.SetBounds(add.Right + Theme.S(8), y, b, b);
                down.SetBounds(up.Right + Theme.S(6), y, b, b);
                clear.SetBounds(filesCard.Width - pad - Theme.S(80), y, Theme.S(80), b);
                remove.SetBounds(clear.Left - Theme.S(110), y, Theme.S(104), b);
                int top = y + b + Theme.S(10);
                list.SetBounds(pad, top, w, filesCard.Height - top - Theme.S(58) - pad);
                // The hint starts 30 scaled pixels below the list's top, leaving that strip of the
                // list visible, and never shrinks below 40 scaled pixels tall.
                emptyHint.SetBounds(pad, top + Theme.S(30), w, Math.Max(Theme.S(40), list.Height - Theme.S(30)));
                cap.SetBounds(pad, filesCard.Height - pad - Theme.S(42), w, Theme.S(40));
            };
            discCard.Layout += (s, e) =>
            {
                int pad = discCard.Pad, w = discCard.Width - pad * 2;
                burner.SetBounds(pad, discCard.HeaderHeight, w, burner.PreferredHeight);
                ejectT.SetBounds(pad, burner.Bottom + Theme.S(10), w, Theme.S(30));
            };
            Rebuild();
        }

        public override string Label { get { return "AUDIO CD"; } }
        public override Glyph Icon { get { return Glyph.Music; } }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            var r = ColumnsWithBottom(Theme.S(64), C(filesCard, 0),
                C(discCard, discCard.HeaderHeight + burner.PreferredHeight + Theme.S(40) + discCard.Pad));
            player.SetBounds(r.X, r.Y, r.Width, r.Height);
        }

        public override void Activated() { burner.FirstLoad(); }
        public override void DeviceChanged() { burner.DeviceChanged(); }

        public override bool AcceptsFile(string path)
        {
            // Files are offered to this tool only while it is the visible one.
            return Visible && exts.Contains(Path.GetExtension(path).ToLowerInvariant());
        }

        public override void OpenFile(string path) { AddPaths(new[] { path }); }

        // ----- player -----------------------------------------------------------------------------

        private bool IsMine()
        {
            // Playback counts as this tool's only when the shared player's Tag pair names this
            // instance as its owner.
            var t = PlayerBar.Player.Tag as Tuple<object, object>;
            return t != null && t.Item1 == this;
        }
        private bool IsPlaying(object o)
        {
            var t = PlayerBar.Player.Tag as Tuple<object, object>;
            // Matches by reference both the owner and the exact AudioItem, and treats a paused
            // track as still playing.
            return t != null && t.Item1 == this && t.Item2 == o && PlayerBar.Player.State != PlayState.Stopped;
        }
        private void StopIfMine()
        {
            if (IsMine()) PlayerBar.Player.Stop();
        }
        /// <summary>
        /// Steps are taken from the track now playing when this tool owns playback. Otherwise they
        /// are taken from the first selected row, or from 0 when nothing is selected.
        /// </summary>
        private int CurrentIndex()
        {
            var t = PlayerBar.Player.Tag as Tuple<object, object>;
            if (t != null && t.Item1 == this)
            {
                int i = items.IndexOf(t.Item2 as AudioItem);
                if (i >= 0) return i;
            }
            return list.SelectedIndices.Count > 0 ? list.SelectedIndices[0] : 0;
        }
        private void PlaySelected()
        {
            PlayAt(list.SelectedIndices.Count > 0 ? list.SelectedIndices[0] : 0);
        }
        private void PlayAt(int i)
        {
            // An index outside the list stops the player. This is how auto-advance past the last
            // track ends playback.
            if (Busy || items.Count == 0) return;
            if (i < 0 || i >= items.Count) { PlayerBar.Player.Stop(); return; }
            var item = items[i];
            var path = item.Path;
            // The file is opened lazily through the factory. The Tag pair lets IsMine, IsPlaying
            // and CurrentIndex recognise the track later.
            PlayerBar.Player.Play(() => new AudioFile(path), item.Title, Tuple.Create<object,object>(this, item));
            list.Invalidate();
        }

        private void MoveSelected(int d)
        {
            // Only a single selected row can be moved.
            if (Busy || list.SelectedIndices.Count != 1) return;
            // For example, with row 2 selected and d = -1, rows 2 and 1 swap and the selection
            // follows the moved track to row 1.
            int i = list.SelectedIndices[0], j = i + d;
            if (j < 0 || j >= items.Count) return;
            var a = items[i];
            items[i] = items[j];
            items[j] = a;
            Rebuild();
            // Rebuild restores the selection to the old index, so it is cleared and set again on
            // the new position j.
            list.SelectedItems.Clear();
            list.Items[j].Selected = list.Items[j].Focused = true;
        }

        private void RemoveSelected()
        {
            if (Busy) return;
            // Removal works on the items list, not on the rows being enumerated, and the rows are
            // only rebuilt once the loop ends.
            foreach (ListViewItem it in list.SelectedItems)
            {
                if (IsPlaying(it.Tag)) PlayerBar.Player.Stop();
                items.Remove((AudioItem)it.Tag);
            }
            Rebuild();
        }

        private void AddPaths(IEnumerable<string> paths)
        {
            if (Busy) return;
            var files = new List<string>();
            foreach (var p in paths)
            {
                // A folder is scanned recursively for known extensions and its files are sorted by
                // full path. If the scan throws, that whole folder adds nothing. A file given
                // directly is taken regardless of extension.
                if (Directory.Exists(p))
                {
                    try { files.AddRange(Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories)
                        .Where(f => exts.Contains(Path.GetExtension(f).ToLowerInvariant())).OrderBy(f => f)); }
                    catch { }
                }
                else files.Add(p);
            }
            // A path already in the list is added again as a separate track. Titles come from the
            // file name without its extension.
            foreach (var f in files)
                items.Add(new AudioItem { Path = f, Title = Path.GetFileNameWithoutExtension(f) });
            Rebuild();
            ProbeAll();
        }

        private async void ProbeAll()
        {
            if (probing) return;
            probing = true;
            try
            {
                // Only tracks whose Seconds is still negative, meaning not yet probed, are read.
                // The snapshot keeps the loop valid while other code changes items during the
                // await.
                foreach (var it in items.Where(i => i.Seconds < 0).ToList())
                {
                    double s; bool bad;
                    try
                    {
                        var d = await Task.Run(() => AudioFile.Probe(it.Path));
                        s = d.TotalSeconds;
                        // A zero duration is treated the same as a read failure.
                        bad = d == TimeSpan.Zero;
                    }
                    catch { s = 0; bad = true; }
                    it.Bad = bad;
                    // A track that cannot be read gets a placeholder of 170 seconds and is flagged
                    // Bad, which TotalSeconds then leaves out.
                    it.Seconds = bad ? 170 : (int)Math.Round(s);
                    Rebuild();
                    if (bad) Log.Add("Can't read " + Path.GetFileName(it.Path)
                        + " (LAME handles MP3 and FLAC; WAV as PCM)", Color.FromArgb(0xF6, 0x8F, 0x1E));
                }
            }
            finally { probing = false; }
            // songs added while this ran are probed too
            if (items.Any(i => i.Seconds < 0)) ProbeAll();
        }

        private void Rebuild()
        {
            // Only the position of the first selected row is kept, not the track itself, so after
            // a reorder or removal a different track may end up selected.
            int sel = list.SelectedIndices.Count > 0 ? list.SelectedIndices[0] : -1;
            list.BeginUpdate();
            list.Items.Clear();
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                var row = new ListViewItem((i + 1).ToString("00")) { Tag = it };
                row.SubItems.Add(it.Title);
                // The length column shows "can't read" for failed tracks, an ellipsis while
                // probing, and the formatted time otherwise.
                row.SubItems.Add(it.Bad ? "can't read" : it.Seconds < 0 ? "…" : Theme.Time(it.Seconds));
                list.Items.Add(row);
            }
            if (sel >= 0 && sel < list.Items.Count) list.Items[sel].Selected = true;
            list.EndUpdate();
            emptyHint.Visible = items.Count == 0;
            UpdateReady();
        }

        private int TotalSeconds
        {
            get
            {
                // two seconds of pause between consecutive readable tracks
                return items.Where(i => !i.Bad).Sum(i => Math.Max(0, i.Seconds))
                     + 2 * Math.Max(0, items.Count(i => !i.Bad) - 1);
            }
        }

        private void UpdateReady()
        {
            int seconds = TotalSeconds;
            var info = burner.Info;
            // Without a burnable disc reporting free time, capacity falls back to 4800 seconds,
            // which is the 80 minutes named in the label text.
            int capacity = info != null && info.CanBurn && info.FreeSeconds > 0 ? info.FreeSeconds : 4800;
            cap.Used = seconds;
            cap.Capacity = capacity;
            cap.UsedText = Theme.Time(seconds) + " of music";
            cap.CapacityText = Theme.Time(capacity) + (info != null && info.CanBurn ? string.Empty : " (standard 80 min CD)");
            cap.Invalidate();
            // The capacity bar is updated even during a burn, but the job's ready state is left
            // alone then.
            if (Busy) return;
            // The checks are ordered, and only the first failing one is shown. Track problems come
            // first, then the burner, then the disc, then whether the music fits.
            if (items.Count == 0) Job.SetReady(false, "Add the songs you want on the CD.");
            else if (items.Any(i => i.Seconds < 0)) Job.SetReady(false, "Reading the songs…");
            else if (items.Any(i => i.Bad)) Job.SetReady(false, "Remove the songs marked with a cross: Windows can't read them.");
            else if (items.Count > 99) Job.SetReady(false, "An audio CD holds at most 99 tracks.");
            else if (burner.Selected == null) Job.SetReady(false, "Connect a CD burner.");
            else if (info == null || !info.CanBurn)
                Job.SetReady(false, info != null && !string.IsNullOrEmpty(info.Message) ? info.Message : "Insert a blank CD-R.");
            else if (seconds > capacity) Job.SetReady(false, "Too much music for this CD: remove some songs.");
            else Job.SetReady(true, "Ready to burn " + items.Count + " songs (" + Theme.Time(seconds) + ").");
        }

        private void Start()
        {
            var b = burner.Selected;
            if (b == null) return;
            StopIfMine();
            // The paths are copied before the background work starts, so later edits to items
            // cannot affect the burn.
            var files = items.Select(i => i.Path).ToList();
            var opt = new BurnOptions { RecorderId = b.Id, Speed = burner.SpeedValue, Eject = ejectT.Checked };
            Run("PREPARING", (report, ct) =>
            {
                // A GUID makes the temporary folder unique for each burn. The finally block
                // deletes it after success, failure or cancellation, and ignores any errors while
                // deleting.
                var dir = Path.Combine(Path.GetTempPath(), "TortaRen-audio-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                try
                {
                    var pcm = new List<string>();
                    for (int i = 0; i < files.Count; i++)
                    {
                        // Cancellation is checked between songs. Inside a conversion it depends on
                        // ToCdRaw honouring the token.
                        ct.ThrowIfCancellationRequested();
                        // n is a copy of i for the progress callback to capture.
                        int n = i;
                        var dest = Path.Combine(dir, (i + 1).ToString("00") + ".pcm");
                        report(new JobProgress { Stage = "PREPARING", Log = "Converting " + Path.GetFileName(files[i]) });
                        AudioPrep.ToCdRaw(files[i], dest, f => report(new JobProgress
                            { Stage = "PREPARING", Percent = (n + f) * 100f / files.Count,
                              Detail = "Song " + (n + 1) + " of " + files.Count }), ct);
                        pcm.Add(dest);
                    }
                    Burning.BurnAudio(pcm, opt, report, ct);
                }
                finally { try { Directory.Delete(dir, true); } catch { } }
            }, () => "The audio CD is ready. It plays in any CD player.",
            () => { burner.Info = null; burner.Status.Set(Theme.Faint, "Insert another CD and press refresh."); },
            "BURNED", true);
        }
    }
}
