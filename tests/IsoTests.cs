/*
 * Checks the ISO tools end to end. Each job test builds files in a TempDir, opens MainForm on the
 * UI thread, picks a tab under ISO TOOLS, fills its DropZones and fires the job. It then checks
 * the result on disk with DiscUtils or against the source tree. The rule tests call SectorStream,
 * IsoReader, UsbWriter, Errors and IsoBuilder directly. Images come from two makers, Cd through
 * DiscUtils and Udf through the genisoimage program, so the reader is tested on files the program
 * did not write. Each window is disposed in a finally on the UI thread before the TempDir is
 * deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using DiscUtils.Iso9660;
using TortaRen.Engine;
using TortaRen.UI;
using Xunit;

namespace TortaRen.Tests
{
    public class IsoTests
    {
        // ------------------------------------------------------------ the jobs

        [Fact]
        public void MakeIsoTurnsAFolderIntoAnImageNamedAfterIt()
        {
            using (var dir = new TempDir())
            {
                // Tree makes the "My Files" folder; the image is saved beside it, outside the
                // folder it is made from.
                string src = Tree(dir), iso = dir["made.iso"];
                MainForm f = Show(dir);
                try
                {
                    var tool = OpenTool<CreateTool>(f, "MAKE ISO");
                    Ui.Do(() =>
                    {
                        // The tool has two DropZones, told apart by mode: the folder to read and
                        // the file to save.
                        Ui.Find<DropZone>(tool, z => z.FolderMode).Path = src;
                        Ui.Find<DropZone>(tool, z => z.SaveMode).Path = iso;
                    });
                    Fire(tool);
                }
                finally { Ui.Do(() => f.Dispose()); }

                // read back by DiscUtils' own reader, not the program's
                using (var fs = File.OpenRead(iso))
                {
                    // The second argument has CDReader read the Joliet names, so the label and the
                    // mixed-case names with spaces come back as written.
                    var cd = new CDReader(fs, true);
                    // The label comes from the folder's name, with its space kept.
                    Assert.Equal("My Files", cd.VolumeLabel);
                    // Counting all files first means the image holds no file beyond those compared
                    // below.
                    Assert.Equal(Rel(src).Length, cd.GetFiles("", "*.*", SearchOption.AllDirectories).Length);
                    // Rel gives '/' paths, while the ISO reader wants backslashes.
                    foreach (string r in Rel(src))
                        using (Stream s = cd.OpenFile(r.Replace('/', '\\'), FileMode.Open))
                        {
                            var got = new MemoryStream();
                            s.CopyTo(got);
                            Assert.Equal(File.ReadAllBytes(Path.Combine(src, r)), got.ToArray());
                        }
                }
            }
        }

        [Fact]
        public void OpenIsoListsTheImageOpensAFolderAndExtractsIt()
        {
            using (var dir = new TempDir())
            {
                string src = Tree(dir), iso = dir["tree.iso"], target = dir["out"];
                // The image is made by DiscUtils with Joliet, so the tool opens a file it did not
                // write itself.
                Cd(iso, src, "TREE");
                Directory.CreateDirectory(target);
                MainForm f = Show(dir);
                try
                {
                    var tool = OpenTool<BrowseTool>(f, "OPEN ISO");
                    var list = Ui.Do(() => Ui.Find<FileList>(tool));
                    Ui.Do(() =>
                    {
                        Ui.Find<DropZone>(tool).Path = iso;
                        // The status line is read in the same UI call that sets Path, so the image
                        // must load at once; the status names the file system and then the label.
                        Assert.StartsWith("Joliet  ·  TREE", Ui.Field<string>(Ui.Field<StatusLine>(tool, "info"), "text"));
                        // Folders come first, then files ordered without regard to case, so
                        // data.bin is item 1 and its size column shows 5000 bytes through
                        // Theme.Size.
                        Assert.Equal(new[] { "Sub Folder", "data.bin", "empty.txt", "Read Me.txt" }, Names(list));
                        Assert.Equal(Theme.Size(5000), list.Items[1].SubItems[1].Text);

                        // Selecting the folder and calling OnDoubleClick does what a user's
                        // double-click does: the list shows the folder's one file, and the place
                        // label shows the path below the volume label.
                        list.Items[0].Selected = true;
                        Invoke(list, "OnDoubleClick");
                        Assert.Equal(new[] { "\u03A9mega.dat" }, Names(list));
                        Assert.Equal("TREE\\Sub Folder", Ui.Field<TextLabel>(tool, "place").Text);

                        // The up button goes back to the root, shown as the label and a backslash,
                        // and the job button stays enabled there.
                        Ui.Click(Ui.Field<PillButton>(tool, "up"));
                        Assert.Equal("TREE\\", Ui.Field<TextLabel>(tool, "place").Text);
                        Assert.True(Ui.Find<JobPanel>(tool).Button.Enabled);
                    });

                    // EXTRACT, and the folder dialog gets the target
                    Ui.Folder = target;
                    // Ui's timer answers the folder dialog with Ui.Folder; the finally sets it
                    // back to null so later dialogs are closed instead.
                    Fire(tool);
                }
                finally { Ui.Folder = null; Ui.Do(() => f.Dispose()); }
                // The extracted copy must match the source file by file, byte for byte, the empty
                // file and the Greek name included.
                SameTree(src, target);
            }
        }

        [Fact]
        public void ChecksumGivesTheThreeSumsAndComparesAPastedOne()
        {
            using (var dir = new TempDir())
            {
                // 1,500,000 bytes take two reads of a 1 MB buffer, so the sums must carry across
                // reads.
                byte[] data = Bytes(1500000, 7);   // more than the tool's 1 MB buffer
                string file = dir.File("big.bin", data);
                string[] want =
                {
                    Hex(MD5.Create().ComputeHash(data)), Hex(SHA1.Create().ComputeHash(data)), Hex(SHA256.Create().ComputeHash(data)),
                };
                MainForm f = Show(dir);
                try
                {
                    var tool = OpenTool<ChecksumTool>(f, "CHECKSUM");
                    Ui.Do(() => Ui.Find<DropZone>(tool).Path = file);
                    Fire(tool);
                    Ui.Do(() =>
                    {
                        // The values row holds MD5, SHA-1 and SHA-256 in that order, as lower-case
                        // hex.
                        Assert.Equal(want, Ui.Field<TextLabel[]>(tool, "values").Select(v => v.Text));
                        var compare = Ui.Field<TextField>(tool, "compare");
                        var match = Ui.Field<StatusLine>(tool, "match");
                        // A pasted sum with spaces around it and in upper case still matches, so
                        // the comparison trims and ignores case; the status changes as soon as
                        // Text is set.
                        compare.Text = "  " + want[1].ToUpperInvariant() + " ";
                        Assert.Equal("It matches the SHA-1: the file is intact.", Ui.Field<string>(match, "text"));
                        // Setting the last digit of the SHA-256 to 1 if it was 0, else to 0,
                        // always changes it, so no sum matches.
                        compare.Text = want[2].Substring(0, 63) + (want[2][63] == '0' ? "1" : "0");
                        Assert.Equal("It matches none of the three checksums.", Ui.Field<string>(match, "text"));
                    });
                }
                finally { Ui.Do(() => f.Dispose()); }
            }
        }

        [Fact]
        public void UsbAnalyzeTellsHybridImagesAndWindowsInstallersFromTheRest()
        {
            using (var dir = new TempDir())
            {
                dir.File("live/boot/readme.txt", Bytes(100, 1));
                string hybrid = dir["live.iso"];
                Cd(hybrid, dir["live"], "LIVE");
                // Bytes 510 and 511 get the boot signature.
                Patch(hybrid, 510, 0x55, 0xAA);
                // a boot signature alone is no partition table
                Assert.Equal(FlashMode.Unsupported, UsbWriter.Analyze(hybrid).Mode);
                // Writing these two bytes into the table area turns Unsupported into Hybrid, and
                // the description then names the image's label.
                Patch(hybrid, 446 + 4, 0x17);
                Patch(hybrid, 446 + 12, 0x40);
                UsbPlan plan = UsbWriter.Analyze(hybrid);
                Assert.Equal(FlashMode.Hybrid, plan.Mode);
                Assert.Contains("(LIVE)", plan.Description);
                // ISO TO USB keeps the plan of the image chosen last, though the check of the one before ends later
                string slow = dir["slow.iso"];
                // mkfifo makes slow a named pipe: reading it blocks until something writes, so its
                // check cannot end before the write further down.
                Process.Start("mkfifo", slow).WaitForExit();     // its check waits for something written to it
                MainForm f = Show(dir);
                try
                {
                    var usb = OpenTool<UsbTool>(f, "ISO TO USB");
                    // Both files are chosen in one UI call, the pipe first, so the image's check
                    // finishes while the pipe's still waits.
                    Ui.Do(() => { usb.OpenFile(slow); usb.OpenFile(hybrid); });
                    var status = Ui.Do(() => Ui.Field<StatusLine>(usb, "plan"));
                    Ui.Wait(() => Ui.Field<string>(status, "text").Contains("(LIVE)"));
                    try { File.WriteAllText(slow, "x"); } catch (IOException) { }   // the check may close the pipe first
                    // Half a second lets the pipe's check end; the status must still show the
                    // hybrid image's plan, so the late result for the earlier choice may not
                    // replace it.
                    Thread.Sleep(500);
                    Assert.Contains("(LIVE)", Ui.Do(() => Ui.Field<string>(status, "text")));
                }
                finally { Ui.Do(() => f.Dispose()); }

                // install.wim alone, with no bootmgr beside it, gives Unsupported.
                dir.File("win/sources/install.wim", Bytes(3000, 2));
                string noBoot = dir["noboot.iso"];
                Udf(noBoot, dir["win"], "WIN");   // Windows images are UDF
                Assert.Equal(FlashMode.Unsupported, UsbWriter.Analyze(noBoot).Mode);

                // Once bootmgr is added to the same folder, a new image is analysed as Windows,
                // and its description names FAT32.
                dir.File("win/bootmgr", Bytes(500, 3));
                string win = dir["win.iso"];
                Udf(win, dir["win"], "WIN");
                plan = UsbWriter.Analyze(win);
                Assert.Equal(FlashMode.Windows, plan.Mode);
                Assert.Contains("FAT32", plan.Description);
            }
        }

        [Fact]
        public void IsoReaderReadsUdfFoldersAndExtractsTheFiles()
        {
            using (var dir = new TempDir())
            {
                string src = Tree(dir), iso = dir["t.iso"], target = dir["out"];
                // genisoimage's -udf makes an image with UDF and an ISO 9660 bridge.
                Udf(iso, src, "TREE");
                Directory.CreateDirectory(target);
                using (var r = new IsoReader(iso))
                {
                    // The reader reports UDF for this image, though the image also carries ISO
                    // 9660.
                    Assert.Equal("UDF", r.FileSystem);
                    Assert.Equal("TREE", r.Label);
                    var root = r.Root.Children.ToList();
                    // The order of Children is not relied on: the names are sorted
                    // case-insensitively before comparing.
                    Assert.Equal(new[] { "data.bin", "empty.txt", "Read Me.txt", "Sub Folder" }, root.Select(e => e.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
                    foreach (IsoEntry e in root.Where(e => !e.IsDir))
                        Assert.Equal(new FileInfo(Path.Combine(src, e.Name)).Length, e.Size);
                    // Extract gets the root's entries and recreates the tree below the target,
                    // subfolder included.
                    r.Extract(root, target, p => { }, CancellationToken.None);
                }
                SameTree(src, target);
                // an image cut short inside a file doesn't extract as if whole
                long at;
                // The image is cut 1000 bytes into data.bin's first extent, so the directories
                // still read but that file's data ends early.
                using (var r = new IsoReader(iso)) at = r.Root.Children.Single(e => e.Name == "data.bin").Extents[0].Offset + 1000;
                using (var cut = new FileStream(iso, FileMode.Open)) cut.SetLength(at);
                Directory.CreateDirectory(dir["cut"]);
                using (var r = new IsoReader(iso))
                    Assert.Throws<EndOfStreamException>(() => r.Extract(r.Root.Children, dir["cut"], p => { }, CancellationToken.None));
            }
        }

        // ------------------------------------------------------------ the rules

        [Fact]
        public void SectorStreamReadsOnInZerosToTheEndOfTheLastSector()
        {
            const int sector = 2048;
            using (var dir = new TempDir())
            {
                // Two whole sectors plus 100 bytes, a length that is no multiple of the sector.
                byte[] data = Bytes(sector * 2 + 100, 5);
                using (var s = new SectorStream(dir.File("t.bin", data), sector))
                {
                    // Length is rounded up to whole sectors: 4196 bytes give 3 × 2048 = 6144, and
                    // Padded says zeros were added.
                    Assert.Equal(sector * 3L, s.Length);
                    Assert.True(s.Padded);

                    // From the start of the third sector, a read with room for two sectors gets
                    // one: the file's last 100 bytes, then zeros over the 0xEE fill. The next read
                    // gets nothing.
                    s.Seek(sector * 2, 0, IntPtr.Zero);
                    byte[] buf = Enumerable.Repeat((byte)0xEE, sector * 2).ToArray();
                    Assert.Equal(sector, Read(s, buf));
                    Assert.Equal(data.Skip(sector * 2), buf.Take(100));
                    Assert.All(buf.Skip(100).Take(sector - 100), b => Assert.Equal(0, b));
                    Assert.Equal(0, Read(s, buf));
                }
                // A file of whole sectors keeps its length and is not padded.
                using (var whole = new SectorStream(dir.File("w.bin", new byte[sector * 2]), sector))
                {
                    Assert.False(whole.Padded);
                    Assert.Equal(sector * 2L, whole.Length);
                }
            }
        }

        [Fact]
        public void LooksLikeIsoFindsAVolumeDescriptorFromSector16()
        {
            using (var dir = new TempDir())
            {
                dir.File("one/a.txt", Bytes(10, 1));
                string iso = dir["one.iso"];
                Cd(iso, dir["one"], "ONE");
                Assert.True(SectorStream.LooksLikeIso(iso));
                // The identifiers BOOT2 then NSR03 also count as an image.
                Assert.True(SectorStream.LooksLikeIso(Vrs(dir, "boot", "BOOT2", "NSR03")));
                // An unknown identifier in sector 16 rejects the file, even with CD001 in sector
                // 17.
                Assert.False(SectorStream.LooksLikeIso(Vrs(dir, "other", "XXXXX", "CD001")));
                string cut = Vrs(dir, "cut", "TEA01", "CD0");
                // The file ends 4 bytes into sector 17, inside its descriptor, and that must give
                // false rather than an exception.
                using (var fs = File.OpenWrite(cut)) fs.SetLength(17 * 2048 + 4);   // ends inside a descriptor
                Assert.False(SectorStream.LooksLikeIso(cut));
            }
        }

        [Fact]
        public void IsoReaderSaysAFileThatIsNoImageIsNotReadable()
        {
            using (var dir = new TempDir())
            {
                // Forty sectors of random bytes, named like an image.
                string junk = dir.File("photo.iso", Bytes(40 * 2048, 9));
                var ex = Assert.Throws<InvalidDataException>(() => new IsoReader(junk));
                Assert.Equal("This file is not a readable ISO image.", ex.Message);
            }
        }

        [Theory]
        [InlineData(0xC0AA0202u, "", "There is no disc in the drive.")]
        [InlineData(0xC0AA0301u, "Exception from HRESULT: 0xC0AA0301", "The burner reported an error (0xC0AA0301)")]
        [InlineData(0x00000001u, "", "The burner reported an error (0x00000001)")]
        [InlineData(0x8007001Fu, " A device attached to the system is not functioning. ", "A device attached to the system is not functioning. (0x8007001F)")]
        public void FriendlyNamesKnownCodesAndGivesTheHexOfOthers(uint code, string message, string expected)
        {
            // The unchecked cast keeps the bits of codes above 0x7FFFFFFF, since HResult is
            // signed. Known codes get a sentence. Others keep the trimmed message, or get a
            // generic one when the message is empty or only names the HRESULT, and the code is
            // added in hex.
            Assert.Equal(expected, Errors.Friendly(new COMException(message, unchecked((int)code))));
        }

        [Theory]
        [InlineData(" a/b\\c:d*e.f ", "abcdef")]
        [InlineData("Setup_2024-01 x64", "Setup_2024-01 x64")]
        [InlineData("a.b.c.d.e.f.g.h.i.j.k.l.m.n.o.p.q.r.s.t.u.v.w.x.y.z.0.1.2.3.4.5.6", "abcdefghijklmnopqrstuvwxyz012345")]
        [InlineData(null, "TORTAREN")]
        public void CleanLabelKeepsLettersDigitsAndUpTo32(string label, string expected)
        {
            // The rows show slashes, colons, asterisks, dots and outer spaces dropped,
            // underscores, hyphens and inner spaces kept, a cut to 32 characters, and the default
            // label for null.
            Assert.Equal(expected, IsoBuilder.CleanLabel(label));
        }

        // ------------------------------------------------------------ helpers of this file

        /// <summary>"My Files": three files, an empty one and one with a Greek name in a subfolder, none of whole sectors.</summary>
        static string Tree(TempDir dir)
        {
            dir.File("My Files/Read Me.txt", System.Text.Encoding.ASCII.GetBytes("Made by the test.\r\n"));
            dir.File("My Files/data.bin", Bytes(5000, 11));
            dir.File("My Files/empty.txt", new byte[0]);
            dir.File("My Files/Sub Folder/\u03A9mega.dat", Bytes(3000, 12));
            return dir["My Files"];
        }

        static byte[] Bytes(int n, int seed)
        {
            var b = new byte[n];
            // Seeded, so each run gets the same bytes.
            new Random(seed).NextBytes(b);
            return b;
        }

        /// <summary>ISO 9660 + Joliet of a folder, by DiscUtils.</summary>
        static void Cd(string iso, string folder, string label)
        {
            var b = new CDBuilder { UseJoliet = true, VolumeIdentifier = label };
            // Paths go in with backslashes, DiscUtils' separator.
            foreach (string r in Rel(folder)) b.AddFile(r.Replace('/', '\\'), Path.Combine(folder, r));
            b.Build(iso);
        }

        /// <summary>UDF (with its ISO 9660 bridge) of a folder, by genisoimage.</summary>
        static void Udf(string iso, string folder, string label)
        {
            // The label and paths are quoted, so they may hold spaces, as "My Files" does.
            var psi = new ProcessStartInfo("genisoimage", "-quiet -input-charset utf-8 -udf -V \"" + label + "\" -o \"" + iso + "\" \"" + folder + "\"")
            { UseShellExecute = false, RedirectStandardError = true };
            using (Process p = Process.Start(psi))
            {
                // stderr is read to the end before WaitForExit, so a full pipe cannot stall the
                // program; on failure it becomes the assert's message.
                string err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, err);
            }
        }

        /// <summary>An image of 20 zero sectors with the given identifiers from sector 16 on.</summary>
        static string Vrs(TempDir dir, string name, params string[] ids)
        {
            var b = new byte[20 * 2048];
            for (int i = 0; i < ids.Length; i++)
                System.Text.Encoding.ASCII.GetBytes(ids[i]).CopyTo(b, (16 + i) * 2048 + 1);
            return dir.File(name + ".img", b);
        }

        static void Patch(string file, long at, params byte[] bytes)
        {
            // Bytes are overwritten in place; the length changes only if they run past the end.
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Write)) { fs.Position = at; fs.Write(bytes, 0, bytes.Length); }
        }

        static int Read(SectorStream s, byte[] buf)
        {
            // Read puts the count of bytes read into this 4-byte native cell, which is freed
            // afterwards.
            IntPtr n = Marshal.AllocHGlobal(4);
            try { s.Read(buf, buf.Length, n); return Marshal.ReadInt32(n); }
            finally { Marshal.FreeHGlobal(n); }
        }

        static string[] Rel(string folder)
        {
            // Paths relative to the folder, with '/' and in ordinal order, so two trees compare as
            // equal lists.
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Select(p => p.Substring(folder.Length + 1).Replace('\\', '/')).OrderBy(p => p, StringComparer.Ordinal).ToArray();
        }

        static void SameTree(string a, string b)
        {
            Assert.Equal(Rel(a), Rel(b));
            foreach (string r in Rel(a)) Assert.Equal(File.ReadAllBytes(Path.Combine(a, r)), File.ReadAllBytes(Path.Combine(b, r)));
        }

        static string Hex(byte[] h) { return BitConverter.ToString(h).Replace("-", "").ToLowerInvariant(); }

        static string[] Names(ListView list) { return list.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray(); }

        static void Invoke(Control c, string method)
        {
            // Calls a protected Control handler such as OnDoubleClick, as the user's action would,
            // without a real input event.
            typeof(Control).GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty });
        }

        static MainForm Show(TempDir dir)
        {
            // Each window starts with one burner holding a blank CD-R, set through
            // TORTAREN_DRIVES.
            dir.Drive("Burner", "CD-R blank");
            // null means no file was given at the start.
            return Ui.Do(() => { var m = new MainForm(null); m.Show(); return m; });
        }

        /// <summary>ISO TOOLS in the sidebar, then the tool's tab.</summary>
        static T OpenTool<T>(MainForm f, string tab) where T : Tool
        {
            return Ui.Do(() =>
            {
                // The sidebar item first, then the tab's pill; Single fails the test if the name
                // is missing or appears twice.
                Ui.Click(Ui.Find<NavItem>(f, n => n.Text == "ISO TOOLS"));
                var iso = Ui.Find<IsoSection>(f);
                Ui.Click(iso.Controls.OfType<PillButton>().Single(b => b.Text == tab));
                T tool = Ui.Find<T>(iso);
                Assert.True(tool.Visible);
                return tool;
            });
        }

        /// <summary>Clicks the tool's fire button and waits for the job to end well; its dialog gets CLOSE.</summary>
        static void Fire(Tool tool)
        {
            int answer = Ui.Answer;
            // With Answer set to 1, the dialog that ends the job gets its second button from the
            // left.
            Ui.Answer = 1;
            try
            {
                JobPanel job = Ui.Do(() => Ui.Find<JobPanel>(tool));
                Ui.Do(() => Ui.Click(job.Button));
                // Jobs may take up to 120 s.
                Ui.Wait(() => job.Button.Mode == FireMode.Success || job.Button.Mode == FireMode.Failed, 120);
                // On failure the assert shows the job's detail text, so the test tells why; on
                // success both sides are empty.
                Assert.Equal("", Ui.Do(() => job.Button.Mode == FireMode.Success ? "" : Ui.Field<TextLabel>(job, "detail").Text));
                // The test goes on only once that dialog is gone.
                Ui.Wait(() => !Application.OpenForms.Cast<Form>().Any(x => x.Modal));
            }
            finally { Ui.Answer = answer; }
        }
    }
}
