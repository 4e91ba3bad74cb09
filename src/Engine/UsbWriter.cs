/*
 * Chooses how an ISO image can become a bootable USB stick, then writes it. Analyze looks at the
 * image's first 512 bytes and its root folder through IsoReader and returns a plan. ListDisks
 * finds the USB disks through WMI, and Write follows the plan's mode. A hybrid image is copied raw
 * onto the physical drive. A Windows installer gets a new partition from diskpart, and its files
 * are extracted onto it. Both paths start with diskpart clean on the disk's Index, which wipes the
 * whole disk. Progress and log lines go through the report callback, and failing external tools
 * surface as IOException from RunTool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using TortaRen.UI;

namespace TortaRen.Engine
{
    internal enum FlashMode
    {
        /// <summary>
        /// Write throws InvalidOperationException carrying the plan's Description for this mode.
        /// </summary>
        Unsupported,
        Hybrid,     // the image boots as a disk too: written sector for sector
        Windows     // a Windows installer: a partition is formatted and the files copied
    }

    internal class UsbPlan
    {
        public FlashMode Mode;
        public string Description;
    }

    internal class UsbDisk
    {
        public int Index;            // \\.\PhysicalDriveN
        public string Model;
        /// <summary>
        /// Empty when no volume has a letter; ToString then leaves the letter part out. With 'E'
        /// and 'F' it ends in "E: F:".
        /// </summary>
        public char[] Letters = new char[0];
        public long Size;
        public override string ToString()
        {
            return Model + "  ·  " + Theme.Size(Size) + (Letters.Length > 0 ? "  ·  " + string.Join(" ", Letters.Select(c => c + ":").ToArray()) : "");
        }
    }

    // Puts an image on a USB stick, the way that makes the stick boot.
    internal static class UsbWriter
    {
        /// <summary>
        /// 4 GiB minus one byte, the largest file FAT32 holds; the test is "greater than", so a
        /// file of exactly this size still counts as fitting.
        /// </summary>
        const long Fat32MaxFile = 0xFFFFFFFFL;

        public static UsbPlan Analyze(string isoPath)
        {
            using (var r = new IsoReader(isoPath))
            {
                // An MBR's partition table is four 16-byte entries from byte 446. For each entry,
                // byte +4 is the type and the UInt32 at +12 is the sector count; entry 1, for
                // example, has its type at 462 and its count at 474.
                byte[] mbr = new byte[512];
                using (var f = new FileStream(isoPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    f.Read(mbr, 0, mbr.Length);
                // a boot signature and at least one partition in the table
                bool table = Enumerable.Range(0, 4).Any(i => mbr[446 + i * 16 + 4] != 0 && BitConverter.ToUInt32(mbr, 446 + i * 16 + 12) != 0);
                // The 0x55 0xAA signature alone doesn't count; at least one entry must also have a
                // type and a nonzero size.
                if (mbr[510] == 0x55 && mbr[511] == 0xAA && table)
                    return new UsbPlan { Mode = FlashMode.Hybrid, Description = "Hybrid image (" + r.Label + "): it is written to the stick sector for sector." };

                List<IsoEntry> root = r.Root.Children.ToList();
                IsoEntry sources = Find(root, "sources"), efi = Find(root, "efi");
                // A setup image has a sources folder holding install.wim, install.esd or boot.wim;
                // every Find call ignores case.
                bool setup = sources != null && sources.IsDir && (Find(sources.Children, "install.wim") != null || Find(sources.Children, "install.esd") != null || Find(sources.Children, "boot.wim") != null);
                // It boots through bootmgr in the root, or through an efi folder that contains
                // boot.
                bool boots = Find(root, "bootmgr") != null || (efi != null && efi.IsDir && Find(efi.Children, "boot") != null);
                if (setup && boots)
                    return new UsbPlan { Mode = FlashMode.Windows, Description = "Windows installer (" + r.Label + "): the stick is formatted " + (HasBigFile(root) ? "NTFS (a file is over 4 GB)" : "FAT32") + " and the files are copied." };
                return new UsbPlan { Mode = FlashMode.Unsupported, Description = "This image can't boot from a USB stick: it is neither a hybrid image nor a Windows installer." };
            }
        }

        /// <summary>
        /// Returns the first entry whose name matches, ignoring case, or null when none does.
        /// </summary>
        static IsoEntry Find(IEnumerable<IsoEntry> dir, string name)
        {
            return dir.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        static bool HasBigFile(IEnumerable<IsoEntry> items)
        {
            // Recurses into every folder, which loads it through Children, and stops at the first
            // file larger than Fat32MaxFile.
            return items.Any(e => e.IsDir ? HasBigFile(e.Children) : e.Size > Fat32MaxFile);
        }

        // The USB disks (WMI), with the letters of their volumes.
        public static List<UsbDisk> ListDisks()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) throw new PlatformNotSupportedException("WMI needs Windows.");
            var list = new List<UsbDisk>();
            using (var q = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive WHERE InterfaceType = 'USB'"))
                foreach (ManagementObject d in q.Get())
                {
                    if (d["Size"] == null) continue;  // a card reader with no card
                    var letters = new List<char>();
                    foreach (ManagementObject p in d.GetRelated("Win32_DiskPartition"))
                        foreach (ManagementObject l in p.GetRelated("Win32_LogicalDisk"))
                            letters.Add(l["DeviceID"].ToString()[0]);
                    list.Add(new UsbDisk { Index = Convert.ToInt32(d["Index"]), Model = ((string)d["Model"] ?? "USB disk").Trim(), Size = Convert.ToInt64(d["Size"]), Letters = letters.ToArray() });
                }
            return list;
        }

        public static void Write(string isoPath, UsbDisk disk, UsbPlan plan, bool legacyBios, Action<JobProgress> report, CancellationToken ct)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) throw new PlatformNotSupportedException("Writing USB sticks needs Windows.");
            if (plan.Mode == FlashMode.Hybrid) WriteRaw(isoPath, disk, report, ct);
            else if (plan.Mode == FlashMode.Windows) CopyWindows(isoPath, disk, legacyBios, report, ct);
            else throw new InvalidOperationException(plan.Description);
        }

        static void WriteRaw(string isoPath, UsbDisk disk, Action<JobProgress> report, CancellationToken ct)
        {
            // with its partitions gone no volume holds on to the disk's sectors
            report(new JobProgress { Stage = "ERASING USB", Log = "Clearing " + disk.Model });
            // Wiping the partition table first leaves no mounted volume holding the disk's sectors
            // while they are overwritten.
            Diskpart("select disk " + disk.Index, "clean");
            report(new JobProgress { Stage = "WRITING USB", Percent = 0, Log = "Writing " + Path.GetFileName(isoPath) });
            using (SafeFileHandle h = Native.OpenDevice(@"\\.\PhysicalDrive" + disk.Index, true))
            using (var dev = new FileStream(h, FileAccess.Write, 1, false))
            using (var src = new FileStream(isoPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            {
                long total = src.Length, done = 0;
                var buf = new byte[1 << 20];
                DateTime started = DateTime.Now;
                while (done < total)
                {
                    ct.ThrowIfCancellationRequested();
                    int n = 0;
                    // Fills the whole 1 MiB buffer, so only the last chunk can be short.
                    while (n < buf.Length) { int k = src.Read(buf, n, buf.Length - n); if (k <= 0) break; n += k; }
                    if (n == 0) break;
                    // the disk takes whole sectors only: the tail is completed with zeros
                    int whole = (n + 4095) & ~4095;
                    Array.Clear(buf, n, whole - n);
                    dev.Write(buf, 0, whole);
                    // Counts image bytes without the padding, so done ends at exactly total and
                    // Percent reaches 100.
                    done += n;
                    double secs = (DateTime.Now - started).TotalSeconds;
                    // Remaining is in seconds and is -1 for the first two seconds. For example,
                    // 200 MB in 20 s is 10 MB/s, so 800 MB left gives 80.
                    report(new JobProgress { Stage = "WRITING USB", Percent = done * 100f / total, Remaining = secs > 2 ? (int)((total - done) / (done / secs)) : -1, Detail = Theme.Size(done) + " of " + Theme.Size(total) });
                }
                dev.Flush();
            }
            report(new JobProgress { Stage = "USB READY", Percent = 100, Log = "Image written to " + disk.Model });
        }

        static void CopyWindows(string isoPath, UsbDisk disk, bool legacyBios, Action<JobProgress> report, CancellationToken ct)
        {
            using (var r = new IsoReader(isoPath))
            {
                // NTFS only when some file is over 4 GB anywhere in the image; this is the same
                // test Analyze used for its description.
                bool ntfs = HasBigFile(r.Root.Children);
                // Keeps letters, digits, '_' and '-', then the first 11 characters; "SETUP
                // DISC-X64.1" becomes "SETUPDISC-X". An empty result falls back to "WINDOWS".
                string label = new string((r.Label ?? "").Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-').Take(11).ToArray());
                // Picked before diskpart runs, so the new partition gets a letter nothing else
                // holds.
                char letter = FreeLetter();
                report(new JobProgress { Stage = "FORMATTING USB", Log = "Formatting " + disk.Model + (ntfs ? " as NTFS" : " as FAT32") });
                var script = new List<string> { "select disk " + disk.Index, "clean", "convert mbr",
                    // Windows formats FAT32 up to 32 GB
                    "create partition primary" + (!ntfs && disk.Size > 32000L << 20 ? " size=32000" : "") };
                // Marks the partition active, so BIOS boot code in the MBR starts it.
                if (legacyBios) script.Add("active");
                script.Add("format fs=" + (ntfs ? "ntfs" : "fat32") + " quick label=\"" + (label.Length > 0 ? label : "WINDOWS") + "\"");
                script.Add("assign letter=" + letter);
                Diskpart(script.ToArray());

                string target = letter + @":\";
                // Copies the image's root entries onto the new drive, passing the report callback
                // and the cancellation token along.
                r.Extract(r.Root.Children, target, report, ct);

                if (legacyBios)
                {
                    // the boot code that starts bootmgr, in the partition and the MBR
                    string bootsect = Path.Combine(target, @"boot\bootsect.exe");
                    if (File.Exists(bootsect))
                    {
                        report(new JobProgress { Stage = "BOOT SECTOR", Log = "Making the stick boot on BIOS PCs" });
                        // /nt60 writes boot code that loads bootmgr, /mbr also writes the disk's
                        // master boot record, and /force lets the volume be locked for the write.
                        RunTool(bootsect, "/nt60 " + letter + ": /force /mbr");
                    }
                    else report(new JobProgress { Log = @"The image has no boot\bootsect.exe: old BIOS PCs may not start from the stick" });
                }
            }
            report(new JobProgress { Stage = "USB READY", Percent = 100, Log = "Windows installer copied to " + disk.Model });
        }

        static char FreeLetter()
        {
            var used = DriveInfo.GetDrives().Select(d => char.ToUpperInvariant(d.Name[0])).ToList();
            // Searches from Z down to D, so A to C are never handed out.
            for (char c = 'Z'; c >= 'D'; c--)
                if (!used.Contains(c)) return c;
            throw new IOException("No drive letter is free for the USB stick.");
        }

        static void Diskpart(params string[] lines)
        {
            // The script file is deleted in the finally block even when diskpart fails.
            string script = Path.GetTempFileName();
            try
            {
                File.WriteAllLines(script, lines);
                RunTool("diskpart.exe", "/s \"" + script + "\"");
            }
            finally { File.Delete(script); }
        }

        // Runs a Windows tool to the end; its last line of output is the error.
        static void RunTool(string exe, string args)
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            using (Process p = Process.Start(psi))
            {
                // Output is read to the end before WaitForExit, so a full output pipe can't block
                // the tool while this thread waits on it.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    // Splitting on '\n' and trimming also drops any '\r'; the error is the last
                    // non-empty line, or the exit code when there is none.
                    string last = output.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0);
                    throw new IOException(Path.GetFileName(exe) + " failed" + (last != null ? ": " + last : " (exit code " + p.ExitCode + ")."));
                }
            }
        }
    }
}
