/*
 * Drives burning through the main window: an ISO, a data disc, an audio CD and an erase, each onto
 * a drive that TempDir.Drive makes as a folder whose disc.txt holds the disc's state. Show picks a
 * section from the sidebar and returns its tool. Fire presses the job button once it is ready and
 * returns the panel's stage and detail text. The tests then read what landed in the drive folder:
 * disc.iso, trackNN.raw and the new state. The remaining tests call Burning and Discs directly
 * with Options to check the refusals before anything is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TortaRen.Engine;
using TortaRen.UI;
using Xunit;

namespace TortaRen.Tests
{
    /// <summary>Burning an ISO, a data disc and an audio CD, and erasing, onto stand-in burners.</summary>
    public class BurnTests
    {
        // ------------------------------------------------------------ the jobs

        [Fact]
        public void BurnIsoWritesTheImageToTheDisc()
        {
            using (var dir = new TempDir())
            {
                // The drive is a folder whose disc.txt holds the state string; State reads it back
                // after the job.
                string drive = dir.Drive("Burner", "CD-R blank");
                // A second drive with no disc, so the burner list has two entries.
                dir.Drive("Empty", null);
                string iso = MakeIso(dir);
                MainForm f = Open();
                try
                {
                    var burn = Show<BurnTool>(f, "ISO TOOLS");
                    var burner = Ui.Field<BurnerBox>(burn, "burner");
                    Ui.Do(() => Ui.Find<DropZone>(burn).Path = iso);
                    Ui.Wait(() => burner.Info != null);
                    // a read of the first burner that ends after the empty one's is chosen leaves the empty one's
                    var slow = new ManualResetEventSlim();
                    Func<Burner, MediaInfo> read = burner.Reader;
                    // The wrapped reader holds any read of the first drive until slow is set, so
                    // that read finishes after the empty drive's.
                    burner.Reader = b => { if (b.Id == drive) slow.Wait(); return read(b); };
                    // Reloading media starts the held read of drive 0 before the selection moves
                    // to the empty drive.
                    Ui.Do(() => { burner.LoadMedia(); burner.Drives.SelectedIndex = 1; });
                    Ui.Wait(() => !burner.Info.CanBurn);
                    slow.Set();
                    // The pause gives the released read of drive 0 time to arrive; the empty
                    // drive's message must survive it.
                    Thread.Sleep(500);
                    Assert.Equal("No disc in the drive.", Ui.Do(() => burner.Info.Message));
                    Ui.Do(() => burner.Drives.SelectedIndex = 0);
                    Ui.Wait(() => burner.Info.CanBurn);
                    // the disc's speeds in the SPEED list; the one chosen is the burn's
                    Ui.Do(() => { Assert.Equal(5, burner.Speed.Items.Count); burner.Speed.SelectedIndex = 2; Assert.Equal(16 * 75, burner.SpeedValue); });
                    Assert.StartsWith("BURNED:", Fire(burn));
                }
                finally { Ui.Do(() => f.Dispose()); }
                // The image must reach the disc byte for byte.
                Assert.Equal(File.ReadAllBytes(iso), File.ReadAllBytes(Path.Combine(drive, "disc.iso")));
                Assert.Equal("CD-R closed", State(drive));
            }
        }

        [Fact]
        public void DataDiscHoldsTheFilesAndTheFolder()
        {
            using (var dir = new TempDir())
            {
                string drive = dir.Drive("Burner", "CD-R blank");
                var files = new Dictionary<string, byte[]>
                {
                    { "notes.txt", Encoding.UTF8.GetBytes("hello, disc") },
                    { "photo.jpg", Bytes(70000, 1) },
                    { "album/song.mp3", Bytes(30000, 2) },
                };
                // Files go under in/, including album/song.mp3 inside a folder.
                foreach (var kv in files) dir.File("in/" + kv.Key, kv.Value);
                MainForm f = Open();
                try
                {
                    var tool = Show<DataTool>(f, "DATA DISC");
                    Ui.Do(() =>
                    {
                        // as a drop on the window does
                        var section = Ui.Find<ToolSection>(f, s => s.Tool == tool);
                        // Two files and one folder are added; each OpenFile must accept its item.
                        foreach (string p in new[] { "notes.txt", "photo.jpg", "album" }) Assert.True(section.OpenFile(dir["in/" + p]));
                        // Clicking the toggle leaves the disc open, which is why the state below
                        // is appendable rather than closed.
                        Ui.Click(Ui.Field<Toggle>(tool, "closeT"));     // leave the disc open
                    });
                    Assert.StartsWith("BURNED:", Fire(tool));
                }
                finally { Ui.Do(() => f.Dispose()); }
                Assert.Equal("CD-R appendable", State(drive));
                Directory.CreateDirectory(dir["out"]);
                using (var r = new IsoReader(Path.Combine(drive, "disc.iso")))
                {
                    // The folder keeps its name at the root beside the two files, compared in
                    // ordinal order.
                    Assert.Equal(new[] { "album", "notes.txt", "photo.jpg" }, r.Root.Children.Select(e => e.Name).OrderBy(n => n, StringComparer.Ordinal));
                    // Extracting everything and comparing bytes proves the contents, including the
                    // file inside album.
                    r.Extract(r.Root.Children, dir["out"], p => { }, CancellationToken.None);
                }
                foreach (var kv in files) Assert.Equal(kv.Value, File.ReadAllBytes(dir["out/" + kv.Key]));
            }
        }

        [Fact]
        public void AudioCdHoldsTheSongsInTheListsOrderAsPaddedCdAudio()
        {
            using (var dir = new TempDir())
            {
                string drive = dir.Drive("Burner", "CD-R blank");
                // 1 s and 0.5 s (padded to the 4 s minimum), 5 s and a bit (padded to a whole frame)
                int[] frames = { 44100, 5 * 44100 + 123, 22050 };
                // Each song is a sawtooth with its own step, so a track in the wrong order or slot
                // would not match.
                byte[][] wavs = { Wav(frames[0], 7), Wav(frames[1], 13), Wav(frames[2], 3) };
                MainForm f = Open();
                try
                {
                    var tool = Show<AudioTool>(f, "AUDIO CD");
                    Ui.Do(() =>
                    {
                        var section = Ui.Find<ToolSection>(f, s => s.Tool == tool);
                        for (int i = 0; i < wavs.Length; i++) Assert.True(section.OpenFile(dir.File("song" + i + ".wav", wavs[i])));
                        // the last song moved up twice: it opens the disc
                        Ui.Find<FileList>(tool).Items[2].Selected = true;
                        Ui.Click(Ui.Field<PillButton>(tool, "up"));
                        Ui.Click(Ui.Field<PillButton>(tool, "up"));
                    });
                    Assert.StartsWith("BURNED:", Fire(tool));
                }
                finally { Ui.Do(() => f.Dispose()); }
                Assert.Equal("CD-R closed", State(drive));
                int[] order = { 2, 0, 1 };
                for (int t = 0; t < order.Length; t++)
                {
                    // the WAV's own samples, through float and back, then zeros
                    int i = order[t], pcm = frames[i] * 4, off = 0;
                    // Tracks are stored as track01.raw, track02.raw and so on.
                    byte[] raw = File.ReadAllBytes(Path.Combine(drive, "track0" + (t + 1) + ".raw"));
                    // Length is the larger of the PCM and 4 s (705600 bytes), rounded up to whole
                    // 2352-byte sectors: 882492 bytes become 376 sectors, 884352 bytes, while
                    // 88200 and 176400 both become 705600.
                    Assert.Equal((Math.Max(pcm, 4 * 176400) + 2351) / 2352 * 2352, raw.Length);
                    // Samples are compared from byte 44, after the WAV header; the round trip
                    // through float may move a sample by 1.
                    for (int b = 0; b < pcm; b += 2) off = Math.Max(off, Math.Abs(BitConverter.ToInt16(raw, b) - BitConverter.ToInt16(wavs[i], 44 + b)));
                    Assert.InRange(off, 0, 1);
                    // All bytes after the song's own PCM must be zero padding.
                    Assert.True(raw.Skip(pcm).All(x => x == 0));
                }
            }
        }

        [Fact]
        public void EraseBlanksARewritableWithData()
        {
            // Ui.Answer is saved and restored so the canned answer to the confirmation does not
            // leak into other tests.
            int answer = Ui.Answer;
            Ui.Answer = 0;      // ERASE THE DISC?  ERASE
            try
            {
                using (var dir = new TempDir())
                {
                    string drive = dir.Drive("Burner", "CD-RW closed");
                    // Data already on the rewritable, which erasing must remove.
                    dir.File("drives/Burner/disc.iso", Bytes(40960, 9));
                    MainForm f = Open();
                    try
                    {
                        var tool = Show<EraseTool>(f, "ERASE DISC");
                        Assert.StartsWith("ERASED:", Fire(tool));
                        Assert.Equal("CD-RW blank", State(drive));
                        Assert.False(File.Exists(Path.Combine(drive, "disc.iso")));
                        // the tool reads the disc again and finds it blank
                        var burner = Ui.Field<BurnerBox>(tool, "burner");
                        // After erasing, the burner box must read the disc again and find it
                        // blank.
                        Ui.Wait(() => burner.Info != null && burner.Info.Blank);
                    }
                    finally { Ui.Do(() => f.Dispose()); }
                }
            }
            finally { Ui.Answer = answer; }
        }

        // ------------------------------------------------------------ the rules they rest on

        [Fact]
        public void AnImageBiggerThanTheDiscIsRefusedBeforeBurning()
        {
            using (var dir = new TempDir())
            {
                string drive = dir.Drive("Burner", "CD-R blank");
                // 800 MB, sparse: a volume descriptor and nothing else, more than the CD's 702 MB
                string iso = dir["big.iso"];
                using (var fs = new FileStream(iso, FileMode.Create))
                {
                    // Sector 16 is where an ISO 9660 image has its primary volume descriptor: type
                    // 1, then "CD001".
                    fs.Position = 16 * 2048;
                    fs.Write(new byte[] { 1, (byte)'C', (byte)'D', (byte)'0', (byte)'0', (byte)'1' }, 0, 6);
                    fs.SetLength(800L << 20);
                }
                MainForm f = Open();
                try
                {
                    var burn = Show<BurnTool>(f, "ISO TOOLS");
                    var job = Ui.Field<JobPanel>(burn, "Job");
                    var burner = Ui.Field<BurnerBox>(burn, "burner");
                    Ui.Do(() => Ui.Find<DropZone>(burn).Path = iso);
                    Ui.Wait(() => burner.Info != null);
                    // Pressing the button with an oversized image must not start a job.
                    Ui.Do(() => Ui.Click(job.Button));
                    Ui.Do(() =>
                    {
                        Assert.StartsWith("The image is ", job.IdleHint);
                        Assert.EndsWith(": use a bigger disc.", job.IdleHint);
                        // The button ends up disabled but still in Ready mode, so no burn began.
                        Assert.False(job.Button.Enabled);
                        Assert.Equal(FireMode.Ready, job.Button.Mode);
                    });
                }
                finally { Ui.Do(() => f.Dispose()); }

                // the engine checks too, before it writes
                var e = Assert.Throws<BurnError>(() => Burning.BurnIso(iso, Options(drive), p => { }, CancellationToken.None));
                Assert.StartsWith("The data is ", e.Message);
                Assert.Contains(" but the disc only holds ", e.Message);
                // The engine's refusal leaves the disc untouched.
                Assert.Equal("CD-R blank", State(drive));
            }
        }

        [Fact]
        public void AFileThatIsNotAnIsoAndTwoItemsOfOneNameAreRefused()
        {
            using (var dir = new TempDir())
            {
                string drive = dir.Drive("Burner", "CD-R blank");
                // Random bytes have no volume descriptor, so the file is refused as not an ISO.
                string video = dir.File("video.mp4", Bytes(64 * 1024, 5));
                var e = Assert.Throws<BurnError>(() => Burning.BurnIso(video, Options(drive), p => { }, CancellationToken.None));
                Assert.Equal("This file is not an ISO image. To burn videos, photos or other files use DATA DISC.", e.Message);

                // Two files with one name in different folders would both land at the disc's root.
                string[] photos = { dir.File("one/photo.jpg", Bytes(1000, 1)), dir.File("two/photo.jpg", Bytes(2000, 2)) };
                e = Assert.Throws<BurnError>(() => Burning.BurnFiles(photos, "PHOTOS", Options(drive), p => { }, CancellationToken.None));
                Assert.Equal("Two items have the same name: photo.jpg.", e.Message);

                // Neither refusal changed the state or wrote an image.
                Assert.Equal("CD-R blank", State(drive));
                Assert.False(File.Exists(Path.Combine(drive, "disc.iso")));
            }
        }

        [Fact]
        public void ACancelledBurnEndsCancelledAndLeavesTheDiscBlank()
        {
            using (var dir = new TempDir())
            {
                string drive = dir.Drive("Burner", "CD-R blank");
                string iso = MakeIso(dir);
                MainForm f = Open();
                try
                {
                    var burn = Show<BurnTool>(f, "ISO TOOLS");
                    var job = Ui.Field<JobPanel>(burn, "Job");
                    Ui.Do(() =>
                    {
                        Ui.Find<DropZone>(burn).Path = iso;
                        // CANCEL as soon as the panel shows the job's first stage, before the drive starts
                        bool sent = false;
                        // The first stage text shown while the job is busy triggers CANCEL; sent
                        // makes it fire only once.
                        Ui.Field<TextLabel>(job, "stage").TextChanged += (s, a) =>
                        {
                            if (!job.Busy || sent) return;
                            sent = true;
                            Ui.Click(Ui.Field<PillButton>(job, "cancel"));
                        };
                    });
                    // The job must end in the cancelled state, not as a success or a failure.
                    Assert.StartsWith("CANCELLED:", Fire(burn));
                }
                finally { Ui.Do(() => f.Dispose()); }
                // A cancel before the drive starts leaves the disc blank and writes no image.
                Assert.Equal("CD-R blank", State(drive));
                Assert.False(File.Exists(Path.Combine(drive, "disc.iso")));
            }
        }

        [Theory]
        [InlineData(false, null, "No disc in the drive.")]
        [InlineData(false, "CD-R closed", "CD-R already contains data.")]
        [InlineData(false, "CD-RW appendable", "CD-RW has data  ·  erase it first")]
        [InlineData(true, null, "No disc in the drive.")]
        [InlineData(true, "CD-RW closed", "CD-RW is not blank  ·  erase it first")]
        public void AnEmptyDriveOrADiscWithDataCantBeBurned(bool audio, string disc, string message)
        {
            using (var dir = new TempDir())
            {
                var b = new Burner { Id = dir.Drive("Burner", disc), Name = "Burner" };
                // Audio discs are checked by ReadAudioMedia and data discs by Discs.ReadMedia,
                // which word their refusals differently.
                MediaInfo m = audio ? Burning.ReadAudioMedia(b) : Discs.ReadMedia(b);
                Assert.Equal(message, m.Message);
                Assert.False(m.CanBurn);
            }
        }

        // ------------------------------------------------------------ helpers

        static MainForm Open()
        {
            return Ui.Do(() => { var m = new MainForm(null); m.Show(); return m; });
        }

        // the section's entry in the sidebar clicked, and its tool
        static T Show<T>(MainForm f, string section) where T : Tool
        {
            // Clicks the sidebar entry whose text matches, then returns the first tool of type T
            // in the form.
            return Ui.Do(() => { Ui.Click(Ui.Find<NavItem>(f, n => n.Text == section)); return Ui.Find<T>(f); });
        }

        // Presses the job's button once the tool is ready and waits for the end: "TITLE: message".
        static string Fire(Tool tool)
        {
            var job = Ui.Field<JobPanel>(tool, "Job");
            // A tool that never gets ready fails with its idle hint, which says why the button
            // stayed off.
            try { Ui.Wait(() => job.Button.Enabled && job.Button.Mode == FireMode.Ready); }
            catch (TimeoutException) { throw new TimeoutException("Never ready: " + Ui.Do(() => job.IdleHint)); }
            Ui.Do(() => Ui.Click(job.Button));
            // Either ending counts; the caller tells them apart by the returned text.
            Ui.Wait(() => job.Button.Mode == FireMode.Success || job.Button.Mode == FireMode.Failed, 120);
            // Gives "STAGE: detail", which the tests match with StartsWith.
            return Ui.Do(() => Ui.Field<TextLabel>(job, "stage").Text + ": " + Ui.Field<TextLabel>(job, "detail").Text);
        }

        /// <summary>
        /// The drive's disc state, trimmed of surrounding whitespace.
        /// </summary>
        static string State(string drive) { return File.ReadAllText(Path.Combine(drive, "disc.txt")).Trim(); }

        /// <summary>
        /// Verify and Eject are off, so a burn only writes.
        /// </summary>
        static BurnOptions Options(string drive) { return new BurnOptions { RecorderId = drive, Verify = false, Eject = false }; }

        /// <summary>
        /// Seeded so every run gets the same bytes.
        /// </summary>
        static byte[] Bytes(int n, int seed)
        {
            var b = new byte[n];
            new Random(seed).NextBytes(b);
            return b;
        }

        // an ISO made by the program's own builder, through the stand-in
        static string MakeIso(TempDir dir)
        {
            // A file at the root and a 150000-byte one in a subfolder, so the image holds a
            // directory tree.
            dir.File("src/readme.txt", Encoding.ASCII.GetBytes("burn me"));
            dir.File("src/data/blob.bin", Bytes(150000, 3));
            string iso = dir["test.iso"];
            IsoBuilder.FromFolder(dir["src"], "TEST", iso, p => { }, CancellationToken.None);
            return iso;
        }

        // 44.1 kHz stereo 16-bit PCM
        static byte[] Wav(int frames, int step)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + frames * 4); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(44100); w.Write(44100 * 4); w.Write((short)4); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(frames * 4);
            // Samples run from -10000 to 9999 and wrap every 20000 / step; for step 7, i = 3000
            // gives 21000 % 20000 - 10000 = -9000.
            for (int i = 0; i < frames * 2; i++) w.Write((short)(i * step % 20000 - 10000));
            return ms.ToArray();
        }
    }
}
