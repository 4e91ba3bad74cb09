/*
 * Wraps the Windows IMAPI2 disc-burning objects and raw volume access for the rest of the program.
 * Discs lists recorders and inspects the loaded media, turning drive state into a MediaInfo with a
 * user-facing message and a speed list, while Errors turns COM failures into readable text. DiscIO
 * works below IMAPI: it opens the drive letter as a raw volume to copy a disc into an ISO file, or
 * to compare a burned disc byte for byte with its source ISO. Long operations report through a
 * caller-supplied JobProgress callback and stop when the CancellationToken is cancelled. Each COM
 * object is created per call and released in finally blocks through Discs.Release.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using TortaRen.UI;

namespace TortaRen.Engine
{
    // --- progress / results ------------------------------------------------

    internal class JobProgress
    {
        /// <summary>
        /// Null on log-only reports, such as the disc-size line in CopyToIso.
        /// </summary>
        public string Stage;
        public string Detail;
        public string Log;
        /// <summary>
        /// Left at -1 when a report carries no percentage, such as the waiting and log-only
        /// reports.
        /// </summary>
        public float Percent = -1;
        public int Remaining = -1;   // seconds, -1 = unknown
    }

    /// <summary>
    /// One recorder as found by ListBurners; Id is what later IMAPI calls use to reopen the same
    /// drive.
    /// </summary>
    internal class Burner
    {
        public string Id;            // IMAPI unique id
        public char Letter;          // 0 = none shown
        public string Name;
        public bool CanWrite;
        public override string ToString()
        {
            // Builds the display text as "E:   Vendor Product", dropping the letter part when
            // there is none and adding "(read only)" for drives that can't write.
            return (Letter != 0 ? Letter + ":   " : "") + Name + (CanWrite ? "" : "  (read only)");
        }
    }

    internal class SpeedChoice
    {
        /// <summary>
        /// Raw drive speed in sectors per second, as reported by IMAPI.
        /// </summary>
        public int SectorsPerSecond;  // 0 = fastest
        public string Text;
        public override string ToString() { return Text; }
    }

    /// <summary>
    /// Result of ReadMedia; Message is always set for display, and CanBurn is true only for blank
    /// discs or discs in the overwrite state.
    /// </summary>
    internal class MediaInfo
    {
        public bool Present;
        public bool CanBurn;
        public bool Blank;
        public bool Rewritable;
        public bool NeedsOverwrite;
        public Imapi.MediaType Type;
        public long FreeBytes;
        public long TotalBytes;
        public int FreeSeconds;
        public string Message;
        /// <summary>
        /// When CanBurn is set, the first entry is always the MAX choice, followed by the drive's
        /// own speeds.
        /// </summary>
        public List<SpeedChoice> Speeds = new List<SpeedChoice>();
    }

    internal class BurnOptions
    {
        public string IsoPath;
        public string RecorderId;
        public int Speed;
        public bool Overwrite;
        public bool Verify = true;
        public bool Eject = true;
        public bool Close = true;
    }

    // --- burner discovery and media details ---------------------------------

    internal static class Discs
    {
        const string Client = "TortaRen";

        /// <summary>
        /// Creates a fresh recorder and data-format object for each drive index. A drive that
        /// throws is skipped, so one faulty device doesn't hide the others.
        /// </summary>
        public static List<Burner> ListBurners()
        {
            var list = new List<Burner>();
            Imapi.IDiscMaster2 master = null;
            try
            {
                master = Imapi.Clsid.Create<Imapi.IDiscMaster2>(Imapi.Clsid.DiscMaster2);
                // Without a supported IMAPI environment the empty list is returned.
                if (!master.IsSupportedEnvironment) return list;
                for (int i = 0; i < master.Count; i++)
                {
                    string id = master[i];
                    Imapi.IDiscRecorder2 rec = null;
                    Imapi.IDiscFormat2Data fmt = null;
                    try
                    {
                        rec = Imapi.Clsid.Create<Imapi.IDiscRecorder2>(Imapi.Clsid.DiscRecorder2);
                        rec.InitializeDiscRecorder(id);
                        fmt = Imapi.Clsid.Create<Imapi.IDiscFormat2Data>(Imapi.Clsid.DiscFormat2Data);
                        // Vendor and product ids are trimmed separately and then joined, so
                        // missing parts leave no stray spaces.
                        var b = new Burner { Id = id, Name = ((rec.VendorId ?? "").Trim() + " " + (rec.ProductId ?? "").Trim()).Trim() };
                        object[] paths = rec.VolumePathNames;
                        if (paths != null && paths.Length > 0 && paths[0] != null)
                            b.Letter = Char.ToUpperInvariant(paths[0].ToString()[0]);
                        if (String.IsNullOrEmpty(b.Name)) b.Name = "Optical drive";
                        b.CanWrite = fmt.IsRecorderSupported(rec);
                        list.Add(b);
                    }
                    catch { }
                    finally { Release(fmt); Release(rec); }
                }
            }
            catch { }
            finally { Release(master); }
            // Writable drives come first; within each group, drives are sorted by letter, and
            // drives with no letter (0) sort ahead.
            return list.OrderByDescending(x => x.CanWrite).ThenBy(x => x.Letter).ToList();
        }

        /// <summary>
        /// Classifies the disc in the burner and never throws: every failure ends up in Message.
        /// The checks run in priority order: drive can't write, media unsupported, write-protected,
        /// damaged, blank, overwritable, rewritable with data, closed.
        /// </summary>
        public static MediaInfo ReadMedia(Burner burner)
        {
            var m = new MediaInfo();
            Imapi.IDiscRecorder2 rec = null;
            Imapi.IDiscFormat2Data fmt = null;
            try
            {
                rec = Imapi.Clsid.Create<Imapi.IDiscRecorder2>(Imapi.Clsid.DiscRecorder2);
                rec.InitializeDiscRecorder(burner.Id);
                fmt = Imapi.Clsid.Create<Imapi.IDiscFormat2Data>(Imapi.Clsid.DiscFormat2Data);
                if (!fmt.IsRecorderSupported(rec))
                {
                    m.Message = "This drive can only read discs.";
                    return m;
                }
                // IMAPI rejects the media here. The file system is then asked whether any disc is
                // readable, to tell an empty drive apart from a disc that can't be written.
                if (!fmt.IsCurrentMediaSupported(rec))
                {
                    bool any = burner.Letter != 0 && Native.MediaReady(burner.Letter);
                    m.Present = any;
                    m.Message = any ? "This disc can't be written (pressed or closed disc)." : "No disc in the drive.";
                    return m;
                }
                // The recorder must be assigned before the media properties below are read.
                fmt.Recorder = rec;
                m.Present = true;
                m.Type = fmt.CurrentPhysicalMediaType;
                Imapi.MediaState state = fmt.CurrentMediaStatus;
                m.Blank = fmt.MediaPhysicallyBlank || fmt.MediaHeuristicallyBlank;
                m.Rewritable = IsRewritable(m.Type);
                // Sector counts are converted to bytes at 2048 bytes per sector; for example,
                // 359,847 free sectors give 736,966,656 bytes.
                m.TotalBytes = fmt.TotalSectorsOnMedia * 2048L;
                m.FreeBytes = fmt.FreeSectorsOnMedia * 2048L;
                bool overwrite = (state & Imapi.MediaState.Overwrite) != 0;
                if ((state & Imapi.MediaState.WriteProtected) != 0)
                    m.Message = "The disc is write-protected.";
                else if ((state & Imapi.MediaState.Damaged) != 0)
                    m.Message = "The disc looks damaged.";
                else if (m.Blank)
                {
                    m.CanBurn = true;
                    m.Message = "Blank " + TypeName(m.Type) + "  ·  " + Theme.Size(m.FreeBytes) + " free";
                }
                else if (overwrite)
                {
                    m.CanBurn = true;
                    m.NeedsOverwrite = true;
                    // In the overwrite state the whole disc counts as space: free is raised to the
                    // larger of the two totals, so the size check won't reject an image that only
                    // fits after overwriting.
                    m.TotalBytes = Math.Max(m.TotalBytes, m.FreeBytes);
                    m.FreeBytes = m.TotalBytes;
                    m.Message = TypeName(m.Type) + " with data  ·  it will be overwritten";
                }
                else if (m.Rewritable)
                    m.Message = TypeName(m.Type) + " has data  ·  erase it first";
                else
                    m.Message = TypeName(m.Type) + " already contains data.";

                if (m.CanBurn)
                {
                    // speed list straight from the drive
                    m.Speeds.Add(new SpeedChoice { SectorsPerSecond = 0, Text = "MAX (recommended)" });
                    try
                    {
                        // Each speed is shown as a multiple of OneX for the media family. On a CD,
                        // 1200 sectors/s gives 16 and shows "16x". On a DVD, 2705 / 676.27 ≈
                        // 3.9999, which rounds to 4.0 and shows "4x".
                        double one = OneX(m.Type);
                        var seen = new HashSet<string>();
                        foreach (object s in fmt.SupportedWriteSpeeds ?? new object[0])
                        {
                            int sectors = Convert.ToInt32(s);
                            double x = sectors / one;
                            // At 10x and above the label is a whole number; below that, one
                            // decimal is kept, and "0.#" drops a trailing ".0".
                            string text = (x >= 10 ? Math.Round(x).ToString("0") : Math.Round(x, 1).ToString("0.#")) + "x";
                            // Speeds that round to the same label keep only the first.
                            // Non-positive values are skipped before they are added to the seen
                            // set.
                            if (sectors <= 0 || !seen.Add(text)) continue;
                            m.Speeds.Add(new SpeedChoice { SectorsPerSecond = sectors, Text = text });
                        }
                    }
                    catch { }
                }
            }
            catch (COMException e) { m.Message = Errors.Friendly(e); }
            catch (Exception e) { m.Message = e.Message; }
            finally { Release(fmt); Release(rec); }
            return m;
        }

        /// <summary>
        /// True for the media types treated as erasable. ReadMedia uses it to choose between "erase
        /// it first" and "already contains data".
        /// </summary>
        public static bool IsRewritable(Imapi.MediaType t)
        {
            return t == Imapi.MediaType.CdRw || t == Imapi.MediaType.DvdPlusRw || t == Imapi.MediaType.DvdDashRw
                || t == Imapi.MediaType.DvdPlusRwDL || t == Imapi.MediaType.DvdRam
                || t == Imapi.MediaType.BdRe || t == Imapi.MediaType.HdDvdRam;
        }

        public static string TypeName(Imapi.MediaType t)
        {
            switch (t)
            {
                case Imapi.MediaType.CdRom: return "CD-ROM";
                case Imapi.MediaType.CdR: return "CD-R";
                case Imapi.MediaType.CdRw: return "CD-RW";
                case Imapi.MediaType.DvdRom: return "DVD-ROM";
                case Imapi.MediaType.DvdRam: return "DVD-RAM";
                case Imapi.MediaType.DvdPlusR: return "DVD+R";
                case Imapi.MediaType.DvdPlusRw: return "DVD+RW";
                case Imapi.MediaType.DvdPlusRDL: return "DVD+R DL";
                case Imapi.MediaType.DvdDashR: return "DVD-R";
                case Imapi.MediaType.DvdDashRw: return "DVD-RW";
                case Imapi.MediaType.DvdDashRDL: return "DVD-R DL";
                case Imapi.MediaType.DvdPlusRwDL: return "DVD+RW DL";
                case Imapi.MediaType.BdRom: return "BD-ROM";
                case Imapi.MediaType.BdR: return "BD-R";
                case Imapi.MediaType.BdRe: return "BD-RE";
                case Imapi.MediaType.HdDvdR: return "HD DVD-R";
                case Imapi.MediaType.HdDvdRam: return "HD DVD-RAM";
                case Imapi.MediaType.HdDvdRom: return "HD DVD-ROM";
                // Unlisted types fall back to the generic word, so messages still read naturally.
                default: return "disc";
            }
        }

        /// <summary>
        /// Sectors per second that count as 1x for each media family. ReadMedia divides the drive's
        /// speeds by this value to build labels, and DVD is the fallback for any other type.
        /// </summary>
        public static double OneX(Imapi.MediaType t)
        {
            switch (t)
            {
                case Imapi.MediaType.CdRom:
                case Imapi.MediaType.CdR:
                case Imapi.MediaType.CdRw: return 75.0;
                case Imapi.MediaType.BdRom:
                case Imapi.MediaType.BdR:
                case Imapi.MediaType.BdRe: return 2195.0;
                case Imapi.MediaType.HdDvdRom:
                case Imapi.MediaType.HdDvdR:
                case Imapi.MediaType.HdDvdRam: return 2230.0;
                default: return 676.27;
            }
        }

        /// <summary>
        /// Ejects through IMAPI first. If that throws and the drive has a letter, it falls back to
        /// Native.Eject.
        /// </summary>
        public static void Eject(Burner b)
        {
            Imapi.IDiscRecorder2 rec = null;
            try
            {
                rec = Imapi.Clsid.Create<Imapi.IDiscRecorder2>(Imapi.Clsid.DiscRecorder2);
                rec.InitializeDiscRecorder(b.Id);
                rec.EjectMedia();
            }
            catch
            {
                if (b.Letter != 0) Native.Eject(b.Letter);
            }
            finally { Release(rec); }
        }

        static string Pretty(string stage)
        {
            if (String.IsNullOrEmpty(stage)) return null;
            return Char.ToUpperInvariant(stage[0]) + stage.Substring(1).ToLowerInvariant();
        }

        // release COM objects explicitly
        public static void Release(object o)
        {
            try { if (o != null && Marshal.IsComObject(o)) Marshal.FinalReleaseComObject(o); } catch { }
        }
    }

    internal class BurnError : Exception
    {
        public BurnError(string msg) : base(msg) { }
    }

    internal static class Errors
    {
        /// <summary>
        /// Maps known HRESULTs to fixed sentences. Any other code keeps the exception's own
        /// message, unless it is empty or only the generic "Exception from HRESULT" text. Either
        /// way, the code is appended as eight upper-case hex digits, cast to uint so negative
        /// values print without a sign.
        /// </summary>
        public static string Friendly(COMException ex)
        {
            switch ((uint)ex.ErrorCode)
            {
                case 0xC0AA0202: return "There is no disc in the drive.";
                case 0xC0AA0203: return "This disc type is not supported by the drive.";
                case 0xC0AA0204: return "The disc is upside down.";
                case 0xC0AA0205: return "The drive is still reading the disc. Wait a moment and try again.";
                case 0xC0AA0207: return "The drive is busy. Wait a moment and try again.";
                case 0xC0AA0209: return "The disc is write-protected.";
                case 0xC0AA020D: return "The drive stopped responding (timeout).";
                case 0xC0AA0210: return "Another program took control of the burner.";
                case 0xC0AA0403: return "Windows refused the image data. Make sure the file is a real ISO image and the disc is blank.";
                case 0x80070015: return "The drive is not ready.";
                case 0x80070005: return "Access denied. Try running TortaRen as administrator.";
                case 0xC0AA0002: return "The operation was cancelled.";
                default:
                    string msg = (ex.Message ?? "").Trim();
                    if (msg.Length == 0 || msg.StartsWith("Exception from HRESULT")) msg = "The burner reported an error";
                    return msg + " (0x" + ((uint)ex.ErrorCode).ToString("X8") + ")";
            }
        }
    }

    // --- low level disc input/output over the optical device ---------------

    internal static class DiscIO
    {
        /// <summary>
        /// 64 KiB is 32 sectors of 2048 bytes, so full chunks stay sector-aligned on the raw
        /// volume.
        /// </summary>
        const int Chunk = 64 * 1024; // multiple of the sector size

        /// <summary>
        /// Drive entry from ListOptical. Size and Label are filled in only when Ready is true.
        /// </summary>
        public class OpticalDrive
        {
            public char Letter;
            public string Label;
            public long Size;
            public bool Ready;
            public override string ToString()
            {
                return Letter + ":   " + (Ready ? (String.IsNullOrEmpty(Label) ? "Disc" : Label) + "  ·  " + Theme.Size(Size) : "No disc");
            }
        }

        // the disc length; when the size query fails, read it from the
        // ISO9660 Primary Volume Descriptor
        public static long DiscLength(SafeFileHandle h, FileStream fs)
        {
            // A positive size from the volume query wins.
            long reported = Native.GetVolumeLength(h);
            if (reported > 0) return reported;
            byte[] one = new byte[2048];
            // Reads sector 16, the Primary Volume Descriptor, and checks the "CD0" part of its
            // standard identifier. The little-endian 32-bit volume space size at offset 80 is then
            // counted in 2048-byte blocks. For example, 359,847 blocks give 736,966,656 bytes. If
            // either check fails, the result is -1.
            fs.Position = 16L * 2048;
            if (ReadFull(fs, one, 2048) == 2048 && one[1] == 'C' && one[2] == 'D' && one[3] == '0')
                return (long)BitConverter.ToUInt32(one, 80) * 2048;
            return -1;
        }

        /// <summary>
        /// Loops because a stream may return fewer bytes than asked. It stops early only at end of
        /// stream, so the result is below count only when data ran out.
        /// </summary>
        static int ReadFull(Stream s, byte[] buf, int count)
        {
            int got = 0;
            while (got < count)
            {
                int n = s.Read(buf, got, count - got);
                if (n <= 0) break;
                got += n;
            }
            return got;
        }

        /// <summary>
        /// Polls drive readiness every 1.5 s for up to 90 s. Each poll sends a progress report and
        /// checks for cancellation, and a timeout raises BurnError.
        /// </summary>
        static void WaitReady(char letter, Action<JobProgress> report, CancellationToken ct)
        {
            DateTime until = DateTime.Now.AddSeconds(90);
            while (!Native.MediaReady(letter))
            {
                ct.ThrowIfCancellationRequested();
                if (DateTime.Now > until) throw new BurnError("The drive didn't get ready to read the disc.");
                report(new JobProgress { Stage = "WAITING FOR DRIVE" });
                Thread.Sleep(1500);
            }
        }

        /// <summary>
        /// Re-reads the disc through the raw volume and compares it, chunk by chunk, with the ISO.
        /// It stops at the first differing byte, and the disc may be longer than the file, since
        /// only the file's length is checked. A 2 s pause comes before the readiness poll.
        /// </summary>
        public static void VerifyAgainstFile(char letter, string isoPath, Action<JobProgress> report, CancellationToken ct)
        {
            report(new JobProgress { Stage = "VERIFYING", Percent = 0, Log = "Verifying the disc" });
            Thread.Sleep(2000);
            WaitReady(letter, report, ct);
            using (SafeFileHandle h = Native.OpenVolume(letter, false))
            using (var disc = new FileStream(h, FileAccess.Read, 1, false))
            using (var file = new FileStream(isoPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024))
            {
                long total = file.Length;
                long done = 0;
                var a = new byte[Chunk];
                var b = new byte[Chunk];
                DateTime started = DateTime.Now;
                while (done < total)
                {
                    ct.ThrowIfCancellationRequested();
                    int want = (int)Math.Min(Chunk, total - done);
                    // The disc read is rounded up to whole sectors, and only want bytes are
                    // compared. For example, a final want of 1000 bytes reads 2048 from the disc.
                    int readSize = ((want + 2048 - 1) / 2048) * 2048;
                    int fromFile = ReadFull(file, a, want);
                    int fromDisc = ReadWithRetry(disc, done, b, readSize);
                    // A short file read or a short disc read is treated as failure, never as a
                    // partial match.
                    if (fromFile != want || fromDisc < want) throw new BurnError("Verification failed: the disc is shorter than the ISO.");
                    for (int i = 0; i < want; i++)
                        if (a[i] != b[i])
                            throw new BurnError("Verification failed at sector " + (done + i) / 2048 + ". The disc may be faulty.");
                    done += want;
                    double secs = (DateTime.Now - started).TotalSeconds;
                    // The estimate is the remaining bytes over the average rate so far, and it is
                    // held at -1 for the first 2 s. For example, 100 MB done in 10 s with 600 MB
                    // left gives 60 s.
                    int rem = secs > 2 ? (int)((total - done) / (done / secs)) : -1;
                    report(new JobProgress { Stage = "VERIFYING", Percent = done * 100f / total, Remaining = rem, Detail = Theme.Size(done) + " of " + Theme.Size(total) });
                }
            }
            report(new JobProgress { Stage = "VERIFIED", Percent = 100, Log = "Verification passed: the disc matches the ISO" });
        }

        // retries the same span, falls back to single sectors when the device glitches
        static int ReadWithRetry(FileStream disc, long offset, byte[] buf, int count)
        {
            Exception last = null;
            for (int r = 0; r < 4; r++)
            {
                // The position is set again on every try, so a failed partial read can't shift the
                // offset. Waits grow as 400, 800, 1200 and 1600 ms across the four attempts.
                try { disc.Position = offset; return ReadFull(disc, buf, count); }
                catch (IOException e) { last = e; Thread.Sleep(400 * (r + 1)); }
            }
            // After four failed span reads, it goes sector by sector, with three tries each. The
            // first sector still unreadable aborts with its absolute sector number and the last
            // IOException message. In this path the result is always a whole number of sectors,
            // count / 2048 of them.
            int sectors = count / 2048, read = 0;
            var one = new byte[2048];
            for (int i = 0; i < sectors; i++)
            {
                bool ok = false;
                for (int r = 0; r < 3 && !ok; r++)
                {
                    try
                    {
                        disc.Position = offset + i * (long)2048;
                        if (ReadFull(disc, one, 2048) == 2048) ok = true;
                    }
                    catch (IOException e) { last = e; Thread.Sleep(300); }
                }
                if (!ok) throw new BurnError("Unreadable sector " + (offset / 2048 + i) + " on the disc. " + (last != null ? last.Message : ""));
                Buffer.BlockCopy(one, 0, buf, i * 2048, 2048);
                read += 2048;
            }
            return read;
        }

        /// <summary>
        /// Copies the whole disc volume into outPath. The ok flag is set only after the streams
        /// close, so a failure, a cancellation or an unknown size deletes the partial file in
        /// finally.
        /// </summary>
        public static void CopyToIso(char letter, string outPath, Action<JobProgress> report, CancellationToken ct)
        {
            report(new JobProgress { Stage = "READING DISC", Log = "Reading the disc in " + letter + ":" });
            WaitReady(letter, report, ct);
            bool ok = false;
            try
            {
                using (SafeFileHandle h = Native.OpenVolume(letter, false))
                using (var disc = new FileStream(h, FileAccess.Read, 1, false))
                using (var file = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024))
                {
                    // A size of zero or less means neither the volume query nor the ISO9660 header
                    // worked.
                    long total = DiscLength(h, disc);
                    if (total <= 0) throw new BurnError("Can't read the size of this disc. Audio CDs can't be saved as ISO.");
                    report(new JobProgress { Log = "Disc size " + Theme.Size(total) });
                    long done = 0;
                    var buf = new byte[Chunk];
                    DateTime started = DateTime.Now;
                    disc.Position = 0;
                    while (done < total)
                    {
                        ct.ThrowIfCancellationRequested();
                        int want = (int)Math.Min(Chunk, total - done);
                        // Each chunk is read at the absolute offset done, so ReadWithRetry's own
                        // repositioning keeps reads in step with the output file.
                        int got = ReadWithRetry(disc, done, buf, want);
                        if (got <= 0) throw new BurnError("The drive stopped returning data at " + Theme.Size(done) + ".");
                        file.Write(buf, 0, got);
                        done += got;
                        double secs = (DateTime.Now - started).TotalSeconds;
                        int rem = secs > 2 ? (int)((total - done) / (done / secs)) : -1;
                        report(new JobProgress { Stage = "COPYING", Percent = done * 100f / total, Remaining = rem, Detail = Theme.Size(done) + " of " + Theme.Size(total) });
                    }
                }
                ok = true;
                report(new JobProgress { Stage = "SAVED", Percent = 100, Log = "ISO saved: " + outPath });
            }
            finally
            {
                if (!ok) { try { File.Delete(outPath); } catch { } }
            }
        }

        /// <summary>
        /// Uses the .NET drive list rather than IMAPI, so read-only drives appear too. A drive
        /// whose status query throws is listed as not ready instead of being dropped.
        /// </summary>
        public static List<OpticalDrive> ListOptical()
        {
            var list = new List<OpticalDrive>();
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                if (d.DriveType != DriveType.CDRom) continue;
                var info = new OpticalDrive { Letter = d.Name[0] };
                try { info.Ready = d.IsReady; if (info.Ready) { info.Label = d.VolumeLabel; info.Size = d.TotalSize; } }
                catch { info.Ready = false; }
                list.Add(info);
            }
            return list;
        }
    }
}
