/*
 * Stand-in for IMAPI2's disc master and disc recorder (MsftDiscMaster2, MsftDiscRecorder2) and
 * for the optical drives and discs behind them, where there is no COM: Clsid.Create finds these
 * classes by their CLSIDs. The formats (data, erase, track-at-once) are in ImapiFormats.cs, the
 * file system image in ImapiImage.cs.
 *
 * The drives come from the environment variable TORTAREN_DRIVES, which names a folder: each
 * subfolder of it is one drive, named as the subfolder. Unset, empty or missing: no drives.
 * In a drive's folder:
 *   disc.txt     the disc in the drive, one line: the medium, then its state. For example
 *                  CD-R blank      CD-RW closed      DVD+R blank      DVD-RW appendable      BD-R blank
 *                medium: CD-ROM, CD-R, CD-RW, DVD-ROM, DVD+R, DVD+RW, DVD+R DL, DVD-R, DVD-RW,
 *                  DVD-R DL, DVD+RW DL, BD-ROM, BD-R, BD-RE (any case);
 *                state: blank (never written, or erased), appendable (data, and room for more
 *                  sessions), closed (data, finalized); with no state the disc is blank.
 *                No disc.txt, or an empty one: no disc in the drive.
 *   disc.iso     the data on the disc, 2048-byte sectors: a data write adds its bytes after the
 *                data already there (DVD+RW, DVD+RW DL and BD-RE are written over from sector 0).
 *   track01.raw, track02.raw ...  the audio tracks written track-at-once (raw CD audio, 2352-byte
 *   tracks.txt   sectors) and their list, one line a track: file, first sector, sectors.
 * The stand-in rewrites disc.txt as the disc changes: a write leaves it closed or appendable,
 * an erase (CD-RW and DVD-RW only) leaves it blank. The drives have no volume path (no drive
 * letter), so nothing reads the disc back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace TortaRen.Engine.Imapi
{
    [Guid("2735412E-7F64-5B0F-8F00-5D77AFBE261E")]
    internal sealed class MsftDiscMaster2 : IDiscMaster2
    {
        readonly string[] drives = Disc.Drives();

        public string this[int index] { get { return drives[index]; } }
        public int Count { get { return drives.Length; } }
        public bool IsSupportedEnvironment { get { return drives.Length > 0; } }
    }

    // A drive: its unique id is its folder.
    [Guid("2735412D-7F64-5B0F-8F00-5D77AFBE261E")]
    internal sealed class MsftDiscRecorder2 : IDiscRecorder2
    {
        internal string Folder;

        public void InitializeDiscRecorder(string recorderUniqueId) { Folder = recorderUniqueId; }
        public string ActiveDiscRecorder { get { return Folder; } }
        public string VendorId { get { return string.Empty; } }
        public string ProductId { get { return Path.GetFileName(Folder); } }
        public object[] VolumePathNames { get { return new object[0]; } }

        // nobody else uses these drives: taking them, notifications and the tray do nothing
        public string ExclusiveAccessOwner { get { return string.Empty; } }
        public void AcquireExclusiveAccess(bool force, string clientName) { }
        public void ReleaseExclusiveAccess() { }
        public void DisableMcn() { }
        public void EnableMcn() { }
        public void EjectMedia() { }
    }

    // The disc in a drive's folder, read afresh each time (see the top of this file).
    internal sealed class Disc
    {
        public const string Variable = "TORTAREN_DRIVES";
        public const string Blank = "blank", Appendable = "appendable", Closed = "closed";

        readonly string folder;
        public readonly MediaType Type;     // 0: no disc
        public readonly string State;

        public static string[] Drives()
        {
            string root = Environment.GetEnvironmentVariable(Variable);
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return new string[0];
            string[] drives = Directory.GetDirectories(root);
            Array.Sort(drives, StringComparer.Ordinal);
            return drives;
        }

        public static Disc In(IDiscRecorder2 recorder) { return new Disc(((MsftDiscRecorder2)recorder).Folder); }

        Disc(string folder)
        {
            this.folder = folder;
            string line = File.Exists(FilePath("disc.txt")) ? File.ReadAllText(FilePath("disc.txt")).Trim() : string.Empty;
            int space = line.LastIndexOf(' ');
            State = space < 0 ? string.Empty : line.Substring(space + 1).ToLowerInvariant();
            if (State == Blank || State == Appendable || State == Closed) line = line.Substring(0, space).Trim();
            else State = Blank;
            foreach (MediaType t in Enum.GetValues(typeof(MediaType)))
                if (string.Equals(Discs.TypeName(t), line, StringComparison.OrdinalIgnoreCase)) Type = t;
        }

        public string FilePath(string name) { return Path.Combine(folder, name); }

        public bool Present { get { return Type != 0; } }

        // a disc must be in the drive to be asked about
        public Disc Need()
        {
            if (!Present) throw new COMException("There is no media in the device.", unchecked((int)0xC0AA0202));
            return this;
        }

        public bool IsBlank { get { return State == Blank; } }
        public bool IsClosed { get { return State == Closed; } }
        public bool ReadOnly { get { return Type == MediaType.CdRom || Type == MediaType.DvdRom || Type == MediaType.BdRom; } }
        public bool OverwriteOnly { get { return Type == MediaType.DvdPlusRw || Type == MediaType.DvdPlusRwDL || Type == MediaType.BdRe; } }
        public bool Erasable { get { return Type == MediaType.CdRw || Type == MediaType.DvdDashRw; } }

        // sectors of 2048 bytes; 0 for the media this stand-in doesn't know
        public int Capacity
        {
            get
            {
                switch (Type)
                {
                    case MediaType.CdRom: case MediaType.CdR: case MediaType.CdRw: return 359849;    // 80 min
                    case MediaType.DvdRom: case MediaType.DvdPlusR: case MediaType.DvdPlusRw:
                    case MediaType.DvdDashR: case MediaType.DvdDashRw: return 2295104;
                    case MediaType.DvdPlusRDL: case MediaType.DvdDashRDL: case MediaType.DvdPlusRwDL: return 4173824;
                    case MediaType.BdRom: case MediaType.BdR: case MediaType.BdRe: return 12219392;
                    default: return 0;
                }
            }
        }

        public MediaState Status
        {
            get
            {
                MediaState s = OverwriteOnly ? MediaState.Overwrite : 0;
                if (IsBlank) s |= MediaState.Blank;
                else if (!OverwriteOnly) s |= IsClosed ? MediaState.Finalized : MediaState.Appendable;
                return s;
            }
        }

        public int DataSectors
        {
            get { var f = new FileInfo(FilePath("disc.iso")); return f.Exists ? (int)((f.Length + 2047) / 2048) : 0; }
        }

        // the track list: file, first sector, sectors
        public List<string[]> Tracks()
        {
            var list = new List<string[]>();
            if (File.Exists(FilePath("tracks.txt")))
                foreach (string line in File.ReadAllLines(FilePath("tracks.txt")))
                    if (line.Trim().Length > 0) list.Add(line.Trim().Split(' '));
            return list;
        }

        public int UsedSectors
        {
            get
            {
                int used = DataSectors;
                foreach (string[] t in Tracks()) used += int.Parse(t[2]);
                return used;
            }
        }

        public int FreeSectors { get { return IsClosed && !OverwriteOnly ? 0 : Math.Max(0, Capacity - UsedSectors); } }

        // sectors per second, as the drive lists them for this disc
        public object[] Speeds()
        {
            bool cd = Type == MediaType.CdR || Type == MediaType.CdRw, bd = Type == MediaType.BdR || Type == MediaType.BdRe;
            bool dl = Type == MediaType.DvdPlusRDL || Type == MediaType.DvdDashRDL || Type == MediaType.DvdPlusRwDL;
            double[] x = cd ? (Erasable ? new[] { 4.0, 10, 16, 24 } : new[] { 8.0, 16, 24, 48 })
                : bd ? (OverwriteOnly ? new[] { 1.0, 2 } : new[] { 2.0, 4, 6 })
                : dl ? new[] { 2.4, 4, 8 }
                : Discs.IsRewritable(Type) ? new[] { 2.0, 4, 8 } : new[] { 4.0, 8, 16 };
            return Array.ConvertAll(x, m => (object)(int)Math.Round(m * Discs.OneX(Type)));
        }

        public void Save(string state) { File.WriteAllText(FilePath("disc.txt"), Discs.TypeName(Type) + " " + state + "\n"); }
    }

    // The connection points of an IMAPI2 object: EventLink (src/Engine/Imapi/Imapi.cs) advises
    // its sink here, and the stand-in calls the sinks' Update.
    internal abstract class EventSource : IConnectionPointContainer
    {
        readonly Point point;

        protected EventSource(Type events) { point = new Point(this, events.GUID); }

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            if (riid != point.Iid) throw new COMException("No such connection point.", unchecked((int)0x80040200));    // CONNECT_E_NOCONNECTION
            ppCP = point;
        }

        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum) { throw new NotImplementedException(); }

        // calls each advised sink, on the caller's thread
        protected void Fire<T>(Action<T> call)
        {
            object[] sinks;
            lock (point.Sinks) sinks = new List<object>(point.Sinks.Values).ToArray();
            foreach (object s in sinks) call((T)s);
        }

        sealed class Point : IConnectionPoint
        {
            readonly IConnectionPointContainer owner;
            public readonly Guid Iid;
            public readonly Dictionary<int, object> Sinks = new Dictionary<int, object>();
            int last;

            public Point(IConnectionPointContainer owner, Guid iid) { this.owner = owner; Iid = iid; }

            public void Advise(object pUnkSink, out int pdwCookie)
            {
                lock (Sinks) { pdwCookie = ++last; Sinks[pdwCookie] = pUnkSink; }
            }

            public void Unadvise(int dwCookie) { lock (Sinks) Sinks.Remove(dwCookie); }
            public void GetConnectionInterface(out Guid pIID) { pIID = Iid; }
            public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC) { ppCPC = owner; }
            public void EnumConnections(out IEnumConnections ppEnum) { throw new NotImplementedException(); }
        }
    }
}
