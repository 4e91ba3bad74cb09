/*
 * Reads an audio CD through Windows device-control calls on the raw drive handle. ReadToc opens
 * the drive and reads the table of contents. It turns each entry's minute-second-frame address
 * into a sector number, then derives each track's sector count, byte size and length in seconds
 * from where the next track or the lead-out begins. CdTrackSource then reads one track's raw
 * sectors in batches of twenty through ReadRaw. It hands them out as a byte stream whose position
 * can be moved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TortaRen.Engine.Audio
{
    // An audio CD read straight from the drive: its table of contents and the raw 2352-byte
    // sectors of its tracks (16-bit 44.1 kHz stereo PCM, the Pcm format).

    internal class CdInfo
    {
        /// <summary>
        /// The drive letter the table of contents was read from.
        /// </summary>
        public char Letter;
        public List<CdTrack> Tracks = new List<CdTrack>();
        public string Artist, Album, Year;
        public int LeadOut;            // first sector after the last track
    }

    internal class CdTrack
    {
        public int Number;
        public bool IsAudio;
        public string Title;
        public int Seconds;
        /// <summary>
        /// Set by ReadToc to true for audio tracks and false for data tracks.
        /// </summary>
        public bool Selected;
        /// <summary>
        /// Sectors × 2352: the track's PCM length in bytes and the Length of its CdTrackSource.
        /// </summary>
        public long Bytes;
        public int Start;              // first sector (LBA)
        /// <summary>
        /// Runs up to the next track or the lead-out, less the gap before a data session; never
        /// negative.
        /// </summary>
        public int Sectors;
    }

    internal static class CdReader
    {
        public const int RawSector = 2352;
        const int IOCTL_CDROM_READ_TOC = 0x24000, IOCTL_CDROM_RAW_READ = 0x2403E;
        const uint GENERIC_READ = 0x80000000;
        const int FILE_SHARE_READ = 1, FILE_SHARE_WRITE = 2, OPEN_EXISTING = 3, CDDA = 2;
        // a CD-Extra's data session follows its audio after 11400 sectors of lead-out and lead-in
        const int SessionGap = 11400;

        [StructLayout(LayoutKind.Sequential)]
        struct RawReadInfo
        {
            public long DiskOffset;    // in 2048-byte units, as the driver expects
            public int SectorCount;
            public int TrackMode;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFile(string name, uint access, int share, IntPtr security, int creation, int flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DeviceIoControl(SafeFileHandle h, int code, IntPtr inBuffer, int inSize, [Out] byte[] outBuffer, int outSize, out int returned, IntPtr overlapped);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DeviceIoControl(SafeFileHandle h, int code, ref RawReadInfo inBuffer, int inSize, [Out] byte[] outBuffer, int outSize, out int returned, IntPtr overlapped);

        /// <summary>
        /// The caller owns the returned handle and must dispose it. Sharing both read and write
        /// lets the open succeed while other programs hold the drive.
        /// </summary>
        internal static SafeFileHandle Open(char letter)
        {
            var h = CreateFile(@"\\.\" + letter + ":", GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (!h.IsInvalid) return h;
            int e = Marshal.GetLastWin32Error();
            if (e == 5) throw new UnauthorizedAccessException("Windows refused access to drive " + letter + ":.");
            throw new IOException("Can't open drive " + letter + ": (error " + e + ").");
        }

        public static CdInfo ReadToc(char letter)
        {
            // CDROM_TOC: length, first and last track, then 8-byte entries up to the lead-out
            var toc = new byte[4 + 100 * 8];
            using (var h = Open(letter))
            {
                int got;
                if (!DeviceIoControl(h, IOCTL_CDROM_READ_TOC, IntPtr.Zero, 0, toc, toc.Length, out got, IntPtr.Zero))
                    throw new IOException("No readable disc in " + letter + ": (error " + Marshal.GetLastWin32Error() + ").");
            }
            var cd = new CdInfo { Letter = letter };
            // toc[2] and toc[3] are the first and last track numbers, so tracks 1 to 12 give 12
            // entries, with the lead-out entry right after them.
            int count = toc[3] - toc[2] + 1;
            for (int i = 0; i <= count; i++)
            {
                // entry: reserved, Adr/Control (control bit 2 = data), track number, reserved, address as 0 M S F
                int at = 4 + i * 8;
                // The address bytes M, S and F become a sector number. M=0, S=2, F=0 gives
                // (0×60+2)×75+0−150 = 0.
                int lba = (toc[at + 5] * 60 + toc[at + 6]) * 75 + toc[at + 7] - 150;
                // The entry after the last track is the lead-out; it ends the loop and is not
                // added as a track.
                if (i == count) { cd.LeadOut = lba; break; }
                cd.Tracks.Add(new CdTrack { Number = toc[at + 2], IsAudio = (toc[at + 1] & 4) == 0, Start = lba });
            }
            for (int i = 0; i < cd.Tracks.Count; i++)
            {
                var t = cd.Tracks[i];
                var next = i + 1 < cd.Tracks.Count ? cd.Tracks[i + 1] : null;
                int end = next != null ? next.Start : cd.LeadOut;
                // An audio track followed by a data track loses the session gap: audio at 0 and
                // data at 200,000 gives 200,000 − 11,400 = 188,600 sectors.
                if (t.IsAudio && next != null && !next.IsAudio) end -= SessionGap;
                t.Sectors = Math.Max(0, end - t.Start);
                t.Bytes = (long)t.Sectors * RawSector;
                // At 75 sectors a second, 13,500 sectors give 180 s (and 31,752,000 bytes above);
                // the integer division drops any partial second.
                t.Seconds = t.Sectors / 75;
                t.Title = "Track " + t.Number.ToString("00");
                t.Selected = t.IsAudio;
            }
            return cd;
        }

        /// <summary>Reads count raw audio sectors from sector into buffer; returns the bytes read.</summary>
        internal static int ReadRaw(SafeFileHandle h, int sector, int count, byte[] buffer)
        {
            // DiskOffset counts 2048-byte units even though raw sectors are 2352 bytes, so sector
            // 100 is sent as 204,800.
            var info = new RawReadInfo { DiskOffset = sector * 2048L, SectorCount = count, TrackMode = CDDA };
            int got;
            // buffer must hold count × 2352 bytes; the drive may return fewer, and got reports how
            // many.
            if (!DeviceIoControl(h, IOCTL_CDROM_RAW_READ, ref info, Marshal.SizeOf(typeof(RawReadInfo)), buffer, count * RawSector, out got, IntPtr.Zero))
                throw new IOException("The drive can't read sector " + sector + " (error " + Marshal.GetLastWin32Error() + ").");
            return got;
        }
    }

    /// <summary>One track of an audio CD as PCM, read in blocks of raw sectors.</summary>
    internal sealed class CdTrackSource : IPcmSource
    {
        /// <summary>
        /// 20 sectors, or 47,040 bytes, per drive request.
        /// </summary>
        const int Batch = 20;
        private readonly SafeFileHandle h;
        private readonly CdTrack track;
        private readonly byte[] block = new byte[CdReader.RawSector * Batch];
        private int blockSector = -1, blockBytes;   // track-relative sector of block[0]
        private long position;

        public CdTrackSource(char letter, CdTrack track)
        {
            this.track = track;
            h = CdReader.Open(letter);
        }

        public long Length { get { return track.Bytes; } }
        public long Position { get { return position; } }

        public int Read(byte[] buffer, int offset, int count)
        {
            int done = 0;
            // Loops until count bytes are copied or the track ends. A call made at or past Length
            // returns 0.
            while (done < count && position < Length)
            {
                int sector = (int)(position / CdReader.RawSector);
                // at is the position's offset from the start of the cached block. A negative
                // value, or one at or past blockBytes, means the position lies outside the block,
                // for example after a Seek.
                int at = (int)(position - (long)blockSector * CdReader.RawSector);
                if (blockSector < 0 || at < 0 || at >= blockBytes)
                {
                    // The batch is cut to the sectors left in the track, so the last request never
                    // runs past the track's end.
                    int n = Math.Min(Batch, track.Sectors - sector);
                    blockBytes = CdReader.ReadRaw(h, track.Start + sector, n, block);
                    // A reply shorter than one sector throws, so the loop cannot spin on empty
                    // reads.
                    if (blockBytes < CdReader.RawSector) throw new IOException("The drive returned no audio for track " + track.Number + ".");
                    blockSector = sector;
                    // The new block starts at the sector holding position, so at becomes the
                    // offset inside that sector. Position 50,000 lies in sector 21 (21 × 2352 =
                    // 49,392), at offset 608.
                    at = (int)(position % CdReader.RawSector);
                }
                // take is limited by what the caller still wants, what remains in the block, and
                // what remains in the track.
                int take = (int)Math.Min(Math.Min(count - done, blockBytes - at), Length - position);
                Buffer.BlockCopy(block, at, buffer, offset + done, take);
                done += take;
                position += take;
            }
            return done;
        }

        public void Seek(long bytePosition)
        {
            // Clamped to 0..Length and rounded down to a 4-byte frame, so 10,003 becomes 10,000.
            // The cached block is kept, and the next Read reuses it when the new position falls
            // inside it.
            position = Math.Max(0, Math.Min(Length, bytePosition)) & ~3L;
        }

        /// <summary>
        /// Closes the drive handle opened in the constructor.
        /// </summary>
        public void Dispose() { h.Dispose(); }
    }
}
