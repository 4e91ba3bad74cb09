using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

namespace TortaRen.Engine
{
    // A COM IStream over a .NET stream: the way Windows components (IMAPI2)
    // read the data they write.
    internal class ComStream : IStream, IDisposable
    {
        protected readonly Stream inner;

        public ComStream(Stream stream) { inner = stream; }

        // the size Stat reports and seeks from the end start at
        public virtual long Length { get { return inner.Length; } }

        // reads up to count bytes, fewer only at the end
        protected virtual int ReadCore(byte[] buffer, int count)
        {
            int got = 0;
            while (got < count)
            {
                int n = inner.Read(buffer, got, count - got);
                if (n <= 0) break;
                got += n;
            }
            return got;
        }

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            int n = ReadCore(pv, cb);
            if (pcbRead != IntPtr.Zero) Marshal.WriteInt32(pcbRead, n);
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            inner.Write(pv, 0, cb);
            if (pcbWritten != IntPtr.Zero) Marshal.WriteInt32(pcbWritten, cb);
        }

        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            // STREAM_SEEK_SET 0, STREAM_SEEK_CUR 1, STREAM_SEEK_END 2
            long pos = dwOrigin == 2 ? Length + dlibMove : dwOrigin == 1 ? inner.Position + dlibMove : dlibMove;
            inner.Position = pos;
            if (plibNewPosition != IntPtr.Zero) Marshal.WriteInt64(plibNewPosition, pos);
        }

        public void SetSize(long libNewSize) { inner.SetLength(libNewSize); }

        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
        {
            var buf = new byte[64 * 1024];
            long done = 0;
            while (done < cb)
            {
                int n = ReadCore(buf, (int)Math.Min(buf.Length, cb - done));
                if (n <= 0) break;
                pstm.Write(buf, n, IntPtr.Zero);
                done += n;
            }
            if (pcbRead != IntPtr.Zero) Marshal.WriteInt64(pcbRead, done);
            if (pcbWritten != IntPtr.Zero) Marshal.WriteInt64(pcbWritten, done);
        }

        public void Commit(int grfCommitFlags) { inner.Flush(); }

        public void Stat(out STATSTG pstatstg, int grfStatFlag)
        {
            pstatstg = new STATSTG { type = 2 /* STGTY_STREAM */, cbSize = Length };
        }

        public void Revert() { throw new NotImplementedException(); }
        public void LockRegion(long libOffset, long cb, int dwLockType) { throw new NotImplementedException(); }
        public void UnlockRegion(long libOffset, long cb, int dwLockType) { throw new NotImplementedException(); }
        public void Clone(out IStream ppstm) { throw new NotImplementedException(); }

        public void Dispose() { inner.Dispose(); }
    }

    // An image (2048-byte sectors) or a raw audio track (2352) as a stream
    // of whole sectors: a file that doesn't end on a sector boundary reads
    // on in zeros to the end of its last sector.
    internal class SectorStream : ComStream
    {
        readonly long fileLength, length;

        public SectorStream(string path, int sectorSize)
            : base(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
        {
            fileLength = inner.Length;
            length = (fileLength + sectorSize - 1) / sectorSize * sectorSize;
        }

        public override long Length { get { return length; } }

        // the last sector is completed with zeros
        public bool Padded { get { return length != fileLength; } }

        protected override int ReadCore(byte[] buffer, int count)
        {
            long pos = inner.Position;
            int want = (int)Math.Max(0, Math.Min(count, length - pos));
            int got = base.ReadCore(buffer, want);
            if (got < want)
            {
                Array.Clear(buffer, got, want - got);
                inner.Position = pos + want;
            }
            return want;
        }

        // A volume descriptor from sector 16 on: ISO 9660 (CD001) or UDF
        // (BEA01, NSR02, NSR03), within the volume recognition sequence.
        public static bool LooksLikeIso(string path)
        {
            using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var v = new byte[6];
                for (long s = 16; s < 32; s++)
                {
                    f.Position = s * 2048;
                    if (f.Read(v, 0, 6) < 6) return false;
                    string id = Encoding.ASCII.GetString(v, 1, 5);
                    if (id == "CD001" || id == "BEA01" || id == "NSR02" || id == "NSR03") return true;
                    if (id != "BOOT2" && id != "CDW02" && id != "TEA01") return false;
                }
            }
            return false;
        }
    }
}
