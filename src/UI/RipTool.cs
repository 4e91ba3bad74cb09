/*
 * Drives the CD-ripping screen. It lists optical drives, reads the chosen disc's table of
 * contents, tries a MusicBrainz name lookup, lets the user tick, rename and preview tracks, and
 * then encodes the ticked tracks into a subfolder of the chosen folder. Control runs from
 * Activated or a device change into LoadDrives, then LoadCd, then ShowTracks and UpdateReady,
 * while the job button leads to Start, which hands a worker delegate to Run. The field cd holds
 * the loaded disc, and a tuple of this tool and a track in the shared PlayerBar.Player.Tag marks
 * which preview belongs to this screen. Most entry points return early while Busy or while cd is
 * null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TortaRen.Engine;
using TortaRen.Engine.Audio;
using static TortaRen.Engine.DiscIO;

namespace TortaRen.UI
{
    /// <summary>Reads an audio CD to FLAC, MP3 or WAV.</summary>
    internal class RipTool : Tool
    {
        /// <summary>
        /// The disc being shown; it is null when there is no drive, the read failed or the disc has
        /// no audio tracks, and every action checks it before use.
        /// </summary>
        private CdInfo cd;
        /// <summary>
        /// Incremented by each LoadCd; its awaits compare their captured copy against it so a
        /// slower, older read or lookup cannot overwrite a newer disc's results.
        /// </summary>
        private int loadToken;
        /// <summary>
        /// Drives are listed only on the first activation, and DeviceChanged ignores events until
        /// then.
        /// </summary>
        private bool loaded;

        private readonly Card cdCard = new Card { Title = "AUDIO CD", Step = 1 };
        private readonly Picker drives = new Picker { Empty = "No CD/DVD drive found" };
        private readonly PillButton refresh = new PillButton { Icon = Glyph.Refresh, Style = PillStyle.Ghost };
        private readonly StatusLine status = new StatusLine();
        private readonly TextField artist = new TextField();
        private readonly TextField album = new TextField();
        private readonly TextLabel artistL = new TextLabel { Text = "ARTIST", TextFont = Theme.Head(12F), TextColor = Theme.Dim };
        private readonly TextLabel albumL = new TextLabel { Text = "ALBUM", TextFont = Theme.Head(12F), TextColor = Theme.Dim, Align = StringAlignment.Far };
        private readonly FileList list = new FileList(new[] {
            Tuple.Create("#", 56F, HorizontalAlignment.Left),
            Tuple.Create("Title", 1F, HorizontalAlignment.Left),
            Tuple.Create("Length", 90F, HorizontalAlignment.Right)
        });
        private readonly PillButton all = new PillButton { Text = "SELECT ALL", Icon = Glyph.Check, Style = PillStyle.Ghost, TextFont = Theme.Head(12F) };
        private readonly PillButton none = new PillButton { Text = "SELECT NONE", Style = PillStyle.Ghost, TextFont = Theme.Head(12F) };
        private readonly PillButton rename = new PillButton { Text = "RENAME TRACK", Style = PillStyle.Ghost, TextFont = Theme.Head(12F) };

        private readonly Card outCard = new Card { Title = "FORMAT & FOLDER", Step = 2 };
        private readonly Picker format = new Picker();
        private readonly DropZone folder = new DropZone { Prompt = "CHOOSE THE FOLDER", Hint = "click to pick where the songs go", FolderMode = true, Icon = Glyph.Folder };
        private readonly PlayerBar player = new PlayerBar();

        public RipTool()
        {
            cdCard.Controls.AddRange(new Control[] { drives, refresh, status, artistL, artist, albumL, album, all, none, rename, list });
            outCard.Controls.AddRange(new Control[] { format, folder });
            Controls.AddRange(new Control[] { cdCard, outCard, Job, player });

            Job.SetIdle("RIP CD", string.Empty, "Insert an audio CD.");
            artist.Placeholder = "Artist";
            album.Placeholder = "Album";

            // Index 0 makes FLAC the default; Kbps is set only for the MP3 choices and is later
            // passed to Mp3Writer.
            format.SetItems(new object[] {
                new FormatChoice { Text = "FLAC  ·  lossless, best quality", Ext = ".flac" },
                new FormatChoice { Text = "MP3  ·  320 kbps", Ext = ".mp3", Kbps = 320 },
                new FormatChoice { Text = "MP3  ·  192 kbps, smaller files", Ext = ".mp3", Kbps = 192 },
                new FormatChoice { Text = "WAV  ·  uncompressed", Ext = ".wav" }
            }, 0);
            // Starts in the user's Music folder; Detail mirrors the path, and a change also
            // re-checks readiness.
            folder.Path = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
            folder.Detail = folder.Path;
            folder.PathChanged += delegate { folder.Detail = folder.Path; UpdateReady(); };

            refresh.Click += delegate { LoadDrives(); };
            drives.SelectedIndexChanged += delegate { LoadCd(); };

            list.IconOf = delegate(object o) { return ((CdTrack)o).Selected ? Glyph.Check : Glyph.None; };
            list.Dimmed = delegate(object o) { return !((CdTrack)o).Selected; };
            list.Playing = delegate(object o) { return IsPlaying(o); };
            // A click in the first 40 scaled pixels, the icon column, toggles a track's tick; data
            // tracks cannot be ticked.
            list.MouseClick += delegate(object s, MouseEventArgs e)
            {
                ListViewHitTestInfo h = list.HitTest(e.Location);
                if (h.Item != null && e.X < Theme.S(40F))
                {
                    CdTrack t = (CdTrack)h.Item.Tag;
                    if (t.IsAudio) { t.Selected = !t.Selected; list.Invalidate(); UpdateReady(); }
                }
            };
            list.DoubleClick += delegate { PlaySelected(); };
            list.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Space) PlaySelected();
                if (e.KeyCode == Keys.F2) Rename();
            };
            all.Click += delegate { SetAll(true); };
            none.Click += delegate { SetAll(false); };
            rename.Click += delegate { Rename(); };

            player.Owner = this;
            player.PlaySelected = PlaySelected;
            // Moves relative to the current track; PlayAt stops the player when the step lands
            // outside the list or on a data track.
            player.Step = delegate(int d) { PlayAt(CurrentIndex() + d); };
            // The player is shared, so IsMine filters out other tools' tracks; the next track is
            // started through BeginInvoke on the UI thread, and auto-advance ends at the disc's
            // end because PlayAt then stops.
            PlayerBar.Player.Ended += delegate
            {
                if (IsMine()) BeginInvoke(new Action(delegate { PlayAt(CurrentIndex() + 1); }));
            };
            PlayerBar.Player.StateChanged += delegate
            {
                // BeginInvoke throws if the control has no window handle yet, so that failure is
                // swallowed here.
                try { BeginInvoke(new Action(delegate { list.Invalidate(); })); }
                catch { }
            };

            Job.Action += delegate { Start(); };
            Job.ResetDone += delegate { UpdateReady(); };

            // Rows from top to bottom: the drive picker with a square refresh button, the status
            // line, artist and album side by side, the button row, and the list filling the
            // remaining height. Taking Theme.S as identity with w=600, half is (600-10)/2=295, so
            // the artist field is 295-62=233 wide and the album field is 600-295-10-62=233 wide.
            cdCard.Layout += delegate
            {
                int p = cdCard.Pad;
                int w = cdCard.Width - p * 2;
                int y = cdCard.HeaderHeight;
                int h = Theme.S(40F);
                drives.SetBounds(p, y, w - h - Theme.S(8F), h);
                refresh.SetBounds(drives.Right + Theme.S(8F), y, h, h);
                y += h + Theme.S(8F);
                status.SetBounds(p, y, w, Theme.S(26F));
                y += Theme.S(32F);
                int lw = Theme.S(62F);
                int half = (w - Theme.S(10F)) / 2;
                artistL.SetBounds(p, y, lw, Theme.S(38F));
                artist.SetBounds(p + lw, y, half - lw, Theme.S(38F));
                albumL.SetBounds(p + half + Theme.S(10F), y, lw - Theme.S(8F), Theme.S(38F));
                album.SetBounds(p + half + Theme.S(10F) + lw, y, w - half - Theme.S(10F) - lw, Theme.S(38F));
                y += Theme.S(46F);
                int bh = Theme.S(32F);
                all.SetBounds(p, y, Theme.S(128F), bh);
                none.SetBounds(all.Right + Theme.S(8F), y, Theme.S(118F), bh);
                rename.SetBounds(cdCard.Width - p - Theme.S(136F), y, Theme.S(136F), bh);
                y += bh + Theme.S(8F);
                list.SetBounds(p, y, w, cdCard.Height - y - p);
            };

            outCard.Layout += delegate
            {
                int p = outCard.Pad;
                int w = outCard.Width - p * 2;
                int y = outCard.HeaderHeight;
                // The format picker takes at most 300 scaled pixels or half the width less the
                // gap; with w=500 that is min(300, 244)=244, and the folder zone gets the
                // remaining 244.
                int fw = Math.Min(Theme.S(300F), (w - Theme.S(12F)) / 2);
                format.SetBounds(p, y + Theme.S(12F), fw, Theme.S(40F));
                folder.SetBounds(p + fw + Theme.S(12F), y, w - fw - Theme.S(12F), Theme.S(66F));
            };
        }

        public override string Label { get { return "RIP CD"; } }
        public override Glyph Icon { get { return Glyph.Rip; } }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            // The output card's height equals its header plus the 66-pixel folder zone plus
            // padding, which matches the folder bounds set in its Layout handler.
            Rectangle r = ColumnsWithBottom(Theme.S(64F),
                C(cdCard, 0), C(outCard, outCard.HeaderHeight + Theme.S(66F) + outCard.Pad));
            player.SetBounds(r.X, r.Y, r.Width, r.Height);
        }

        public override void Activated()
        {
            if (!loaded) { loaded = true; LoadDrives(); }
        }

        public override void DeviceChanged()
        {
            // Skipped while a job runs so the drive list and disc are not swapped out mid-rip.
            if (loaded && !Busy) LoadDrives();
        }

        /// <summary>
        /// PlayAt stores a tuple of this tool and the track in Player.Tag; the comparison is by
        /// reference.
        /// </summary>
        private bool IsMine()
        {
            Tuple<object, object> t = PlayerBar.Player.Tag as Tuple<object, object>;
            return t != null && t.Item1 == this;
        }

        private bool IsPlaying(object o)
        {
            Tuple<object, object> t = PlayerBar.Player.Tag as Tuple<object, object>;
            return t != null && t.Item1 == this && t.Item2 == o && PlayerBar.Player.State != PlayState.Stopped;
        }

        /// <summary>
        /// Keeps the previously selected drive by letter; with no previous selection it picks the
        /// first ready drive, and otherwise falls back to index 0. Drive enumeration runs off the
        /// UI thread.
        /// </summary>
        private async void LoadDrives()
        {
            if (Busy) return;
            OpticalDrive prev = drives.SelectedItem as OpticalDrive;
            List<OpticalDrive> all = await Task.Run(DiscIO.ListOptical);
            int index = 0;
            if (prev != null)
            {
                int i = all.FindIndex(delegate(OpticalDrive d) { return d.Letter == prev.Letter; });
                if (i >= 0) index = i;
            }
            else
            {
                int i = all.FindIndex(delegate(OpticalDrive d) { return d.Ready; });
                if (i >= 0) index = i;
            }
            drives.SetItems(all.Cast<object>(), index);
            // With no drives, the old disc and track list are cleared so that nothing stale can be
            // ripped or played.
            if (all.Count == 0) { status.Set(Theme.Err, "No CD/DVD drive found on this PC."); cd = null; ShowTracks(); return; }
            LoadCd();
        }

        private async void LoadCd()
        {
            OpticalDrive d = drives.SelectedItem as OpticalDrive;
            if (d == null || Busy) return;
            // A preview of this tool's old disc is stopped before the disc is re-read.
            if (IsMine()) PlayerBar.Player.Stop();
            int token = ++loadToken;
            status.Set(Theme.Warn, "Reading the CD…");
            CdInfo cdi = null;
            // Any failure leaves cdi null; the message differs only for missing access rights.
            try { cdi = await Task.Run(delegate { return CdReader.ReadToc(d.Letter); }); }
            catch (UnauthorizedAccessException) { status.Set(Theme.Err, "Windows needs administrator rights to read this CD."); }
            catch (Exception) { status.Set(Theme.Faint, "Insert an audio CD in " + d.Letter + ":"); }
            // A newer load started while this one was reading, so this result is dropped.
            if (token != loadToken) return;
            cd = cdi;
            // A disc with only data tracks is treated like no disc at all.
            if (cd != null && !cd.Tracks.Any(delegate(CdTrack t) { return t.IsAudio; })) { status.Set(Theme.Warn, "This disc has no music tracks."); cd = null; }
            ShowTracks();
            if (cd == null) return;
            int n = cd.Tracks.Count(delegate(CdTrack t) { return t.IsAudio; });
            status.Set(Theme.Warn, n + " tracks  ·  looking up the names online…");
            // Cleared before the lookup so the previous disc's names do not carry over.
            artist.Text = string.Empty;
            album.Text = string.Empty;
            // The lookup fills c; ShowTracks runs again afterwards so the list reflects whatever
            // it changed.
            CdInfo c = cd;
            bool found = await Task.Run(delegate { return MusicBrainz.Lookup(c); });
            // A new load during the online lookup discards this result as well.
            if (token != loadToken) return;
            if (found)
            {
                artist.Text = c.Artist;
                album.Text = c.Album;
                status.Set(Theme.Ok, n + " tracks  ·  names found on MusicBrainz");
                Log.Add("Found: " + c.Artist + " – " + c.Album, Theme.Ok);
            }
            else status.Set(Theme.Ok, n + " tracks  ·  names not found: type them or use RENAME");
            ShowTracks();
        }

        private void ShowTracks()
        {
            list.BeginUpdate();
            list.Items.Clear();
            if (cd != null)
            {
                foreach (CdTrack t in cd.Tracks)
                {
                    // Numbers are two digits, so 3 becomes "03"; Tag holds the track for the icon
                    // and dimming delegates and for clicks.
                    ListViewItem it = new ListViewItem(t.Number.ToString("00")) { Tag = t };
                    it.SubItems.Add(t.IsAudio ? t.Title : "(data track)");
                    it.SubItems.Add(t.IsAudio ? Theme.Time(t.Seconds) : string.Empty);
                    list.Items.Add(it);
                }
            }
            list.EndUpdate();
            UpdateReady();
        }

        private void SetAll(bool on)
        {
            if (cd == null) return;
            // Data tracks stay unticked even on select all.
            foreach (CdTrack t in cd.Tracks) t.Selected = on && t.IsAudio;
            list.Invalidate();
            UpdateReady();
        }

        private void Rename()
        {
            // Works only with exactly one selected row; a blank answer keeps the old title, and
            // only the Title cell is updated rather than rebuilding the list.
            if (list.SelectedItems.Count != 1) return;
            CdTrack t = (CdTrack)list.SelectedItems[0].Tag;
            string s = InputBox.Ask(FindForm(), "TRACK " + t.Number.ToString("00") + " TITLE", t.Title);
            if (string.IsNullOrWhiteSpace(s)) return;
            t.Title = s.Trim();
            list.SelectedItems[0].SubItems[1].Text = t.Title;
            list.Invalidate();
        }

        /// <summary>
        /// Prefers the track this tool is playing, then the first selected row, then 0; row indices
        /// match cd.Tracks because ShowTracks adds one row per track in order.
        /// </summary>
        private int CurrentIndex()
        {
            Tuple<object, object> cur = PlayerBar.Player.Tag as Tuple<object, object>;
            if (cd != null && cur != null && cur.Item1 == this)
            {
                int i = cd.Tracks.IndexOf(cur.Item2 as CdTrack);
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
            if (Busy || cd == null) return;
            // Stopping here is what ends auto-advance past the last track or on a data track.
            if (i < 0 || i >= cd.Tracks.Count || !cd.Tracks[i].IsAudio) { PlayerBar.Player.Stop(); return; }
            CdTrack t = cd.Tracks[i];
            char letter = cd.Letter;
            // The player calls the factory to open a fresh CdTrackSource on the captured drive
            // letter and track, and the tuple marks the preview as this tool's.
            PlayerBar.Player.Play(delegate { return new CdTrackSource(letter, t); }, t.Number.ToString("00") + "  ·  " + t.Title, Tuple.Create<object, object>(this, t));
            list.Invalidate();
        }

        private void UpdateReady()
        {
            // The order of the checks decides which hint is shown; for example, three ticked
            // tracks with an MP3 choice give "Ready to save 3 tracks as MP3.".
            if (Busy) return;
            if (cd == null) { Job.SetReady(false, "Insert an audio CD."); return; }
            if (!cd.Tracks.Any(delegate(CdTrack t) { return t.Selected; })) { Job.SetReady(false, "Tick the tracks you want to save."); return; }
            if (string.IsNullOrEmpty(folder.Path)) { Job.SetReady(false, "Choose where to save the songs."); return; }
            Job.SetReady(true, "Ready to save " + cd.Tracks.Count(delegate(CdTrack t) { return t.Selected; }) + " tracks as " + ((FormatChoice)format.SelectedItem).Ext.TrimStart('.').ToUpperInvariant() + ".");
        }

        /// <summary>
        /// Replaces each character not allowed in file names with '_', then trims spaces and
        /// trailing dots; on Windows "AC/DC: Live." becomes "AC_DC_ Live", and a result left empty
        /// becomes "Untitled".
        /// </summary>
        private static string Safe(string s)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            s = s.Trim().TrimEnd('.');
            return s.Length == 0 ? "Untitled" : s;
        }

        /// <summary>
        /// Values from the form are read here, before Run starts, so the worker uses them as they
        /// were when the job began.
        /// </summary>
        private void Start()
        {
            if (cd == null) return;
            if (IsMine()) PlayerBar.Player.Stop();
            FormatChoice fmt = (FormatChoice)format.SelectedItem;
            List<CdTrack> tracks = cd.Tracks.Where(delegate(CdTrack t) { return t.Selected && t.IsAudio; }).ToList();
            string art = artist.Text.Trim();
            string alb = album.Text.Trim();
            string year = cd.Year;
            // everything goes in its own folder inside the one the user chose
            string sub = art.Length > 0 || alb.Length > 0
                ? Safe((art.Length > 0 ? art : "Unknown artist") + " - " + (alb.Length > 0 ? alb : "Unknown album"))
                : "Audio CD " + DateTime.Now.ToString("yyyy-MM-dd HH.mm");
            string outDir = Path.Combine(folder.Path, sub);
            char letter = cd.Letter;
            // Counts every audio track on the disc, not only ticked ones, and is written as the
            // total-tracks tag.
            int total = cd.Tracks.Count(delegate(CdTrack t) { return t.IsAudio; });
            Run("RIPPING", delegate(Action<JobProgress> report, CancellationToken ct)
            {
                Directory.CreateDirectory(outDir);
                // The total byte count of the ticked tracks drives the overall percentage across
                // all tracks.
                long bytes = tracks.Sum(delegate(CdTrack t) { return t.Bytes; });
                long done = 0;
                DateTime start = DateTime.Now;
                // The read buffer holds 20 raw CD sectors.
                byte[] buf = new byte[CdReader.RawSector * 20];
                foreach (CdTrack t in tracks)
                {
                    ct.ThrowIfCancellationRequested();
                    // The file name looks like "05 - Title.flac".
                    string file = Path.Combine(outDir, t.Number.ToString("00") + " - " + Safe(t.Title) + fmt.Ext);
                    report(new JobProgress { Stage = "RIPPING", Log = "Track " + t.Number.ToString("00") + "  " + t.Title });
                    TrackTags tags = new TrackTags { Title = t.Title, Artist = art, Album = alb, Year = year, Number = t.Number, Total = total };
                    // The writer is chosen by extension; only FLAC and MP3 receive tags.
                    IAudioWriter w = fmt.Ext == ".flac" ? (IAudioWriter)new FlacWriter(file, tags)
                        : fmt.Ext == ".mp3" ? new Mp3Writer(file, fmt.Kbps, tags) : new WavWriter(file);
                    bool finished = false;
                    try
                    {
                        using (CdTrackSource source = new CdTrackSource(letter, t))
                        {
                            int n;
                            while ((n = source.Read(buf, 0, buf.Length)) > 0)
                            {
                                ct.ThrowIfCancellationRequested();
                                w.Write(buf, n);
                                done += n;
                                // The time left is estimated only after 3 seconds, and -1 is
                                // reported before that; at 40 MB done in 10 s the speed is 4 MB/s,
                                // so 200 MB left gives 50 s. Math.Max keeps the division valid
                                // when the total is zero.
                                double s = (DateTime.Now - start).TotalSeconds;
                                report(new JobProgress
                                {
                                    Stage = "RIPPING TRACK " + t.Number,
                                    Percent = done * 100F / Math.Max(1L, bytes),
                                    Remaining = s > 3 ? (int)((bytes - done) / (done / s)) : -1,
                                    Detail = "Track " + (tracks.IndexOf(t) + 1) + " of " + tracks.Count
                                });
                            }
                        }
                        // finished is set only after Finish succeeds; a failure or cancellation
                        // deletes the partial file in the finally block, while files of tracks
                        // already completed are kept.
                        w.Finish();
                        finished = true;
                    }
                    finally
                    {
                        w.Dispose();
                        // A failing delete is ignored so the original exception still propagates.
                        if (!finished) { try { File.Delete(file); } catch { } }
                    }
                }
                report(new JobProgress { Stage = "SAVED", Percent = 100F, Log = "Saved to " + outDir });
            }, delegate { return tracks.Count + " tracks saved in " + sub + "."; }, delegate
            {
                // The completion action asks the user; button 0, OPEN FOLDER, opens the output
                // folder.
                if (Ask.Show(FindForm(), "CD SAVED", "The songs are in:\n" + outDir, new[] { "OPEN FOLDER", "CLOSE" }) == 0)
                    Program.OpenFolder(outDir);
            }, "RIPPED", true);
        }
    }
}
