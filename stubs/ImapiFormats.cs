/*
 * Stand-in for IMAPI2's disc formats (MsftDiscFormat2Data, MsftDiscFormat2Erase,
 * MsftDiscFormat2TrackAtOnce) where there is no COM: they write to, erase and read the discs
 * of the folder drives described at the top of ImapiDrives.cs, and report their progress
 * through the event interfaces, as IMAPI2 does.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace TortaRen.Engine.Imapi
{
    /// <summary>
    /// Writes data images, erasures and audio tracks into the folder-backed discs of the drives
    /// stub, and reads each disc afresh through Disc.In(recorder).Need(), so the Recorder setter
    /// has to be called before any disc property or write. Write copies the stream into disc.iso,
    /// AddAudioTrack copies it into a new trackNN.raw listed in tracks.txt, and EraseMedia deletes
    /// those files. Write (once any bytes are written), EraseMedia and ReleaseMedia (once tracks
    /// exist) rewrite disc.txt through Disc.Save. While copying, progress goes to the advised sinks
    /// through Fire about every 250 ms, and a cancel flag is checked after each chunk.
    /// </summary>
    [Guid("2735412A-7F64-5B0F-8F00-5D77AFBE261E")]
    internal sealed class MsftDiscFormat2Data : EventSource, IDiscFormat2Data
    {
        MsftDiscRecorder2 recorder;
        bool close, overwrite;
        volatile bool cancel;

        public MsftDiscFormat2Data() : base(typeof(DDiscFormat2DataEvents)) { }

        Disc Disc { get { return Imapi.Disc.In(recorder).Need(); } }

        /// <summary>
        /// This stub returns true for any recorder, unlike IMAPI2, which checks whether the
        /// recorder supports the data format.
        /// </summary>
        public bool IsRecorderSupported(IDiscRecorder2 recorder) { return true; }

        public bool IsCurrentMediaSupported(IDiscRecorder2 recorder)
        {
            Disc d = Imapi.Disc.In(recorder);
            return d.Present && d.Capacity > 0 && !d.ReadOnly;
        }

        public IDiscRecorder2 Recorder { set { recorder = (MsftDiscRecorder2)value; } }
        /// <summary>
        /// This stub drops the value, whereas IMAPI2 keeps it as the client name of the format
        /// object.
        /// </summary>
        public string ClientName { set { } }
        public bool ForceMediaToBeClosed { set { close = value; } }
        public bool ForceOverwrite { set { overwrite = value; } }

        public bool MediaPhysicallyBlank { get { return Disc.IsBlank; } }
        /// <summary>
        /// This stub gives the same answer as MediaPhysicallyBlank, whereas IMAPI2 judges it from
        /// what is on the disc, so the two can differ there, for example on overwrite-only media.
        /// </summary>
        public bool MediaHeuristicallyBlank { get { return Disc.IsBlank; } }
        public MediaState CurrentMediaStatus { get { return Disc.Status; } }
        public int TotalSectorsOnMedia { get { return Disc.Capacity; } }
        public int FreeSectorsOnMedia { get { return Disc.FreeSectors; } }
        public MediaType CurrentPhysicalMediaType { get { return Disc.Type; } }
        public object[] SupportedWriteSpeeds { get { return Disc.Speeds(); } }

        // the stand-in writes as fast as the disk takes the data
        public void SetWriteSpeed(int requestedSectorsPerSecond, bool rotationTypeIsPureCAV) { }

        // may come from the sink, during Update, or from another thread
        public void CancelWrite() { cancel = true; }

        // The stream's bytes go to disc.iso: after the data already there, or from sector 0 on
        // DVD+RW and BD-RE.
        public void Write(IStream data)
        {
            Disc d = Disc;
            cancel = false;
            var source = new StreamOverCom(data);
            long bytes = source.Length;
            int sectors = (int)((bytes + 2047) / 2048);
            if (d.IsClosed && !d.OverwriteOnly)
                throw new COMException("The disc is closed: nothing more can be written to it.", unchecked((int)0xC0AA0405));
            if (d.OverwriteOnly && !d.IsBlank && !overwrite)
                throw new COMException("The disc is not blank and ForceOverwrite is not set.", unchecked((int)0xC0AA0405));
            if (sectors > (d.OverwriteOnly ? d.Capacity : d.FreeSectors))
                throw new COMException("The data is too large for the disc in the drive.", unchecked((int)0xC0AA0404));

            int start = d.OverwriteOnly ? 0 : d.DataSectors;
            var clock = Stopwatch.StartNew();
            long done = 0;
            Action<WriteAction> report = delegate(WriteAction action)
            {
                int written = (int)((done + 2047) / 2048);
                int remaining = done > 0 ? (int)(clock.Elapsed.TotalSeconds * (bytes - done) / done) : 0;
                var args = new DataWriteArgs
                {
                    CurrentAction = action, StartLba = start, SectorCount = sectors,
                    LastReadLba = start + written, LastWrittenLba = start + written,
                    ElapsedTime = (int)clock.Elapsed.TotalSeconds, RemainingTime = remaining,
                    TotalTime = (int)clock.Elapsed.TotalSeconds + remaining
                };
                Fire<DDiscFormat2DataEvents>(s => s.Update(this, args));
            };
            Action check = delegate
            {
                if (cancel) throw new COMException("The request was cancelled.", unchecked((int)0xC0AA0002));
            };

            report(WriteAction.ValidatingMedia); check();
            report(WriteAction.InitializingHardware); check();
            report(WriteAction.CalibratingPower); check();
            try
            {
                using (var image = new FileStream(d.FilePath("disc.iso"), FileMode.OpenOrCreate, FileAccess.Write))
                {
                    image.SetLength(start * 2048L);
                    image.Position = start * 2048L;
                    var buf = new byte[1 << 20];
                    long shown = 0;
                    while (true)
                    {
                        int n = source.Read(buf, 0, buf.Length);
                        if (n <= 0) break;
                        image.Write(buf, 0, n);
                        done += n;
                        if (clock.ElapsedMilliseconds - shown >= 250 || done == bytes)
                        {
                            shown = clock.ElapsedMilliseconds;
                            report(WriteAction.WritingData);
                        }
                        check();
                    }
                }
            }
            finally
            {
                // a disc written in part is no longer blank
                if (done > 0) d.Save(close && done == bytes ? Imapi.Disc.Closed : Imapi.Disc.Appendable);
            }
            report(WriteAction.Finalization);
            report(WriteAction.Completed);
        }
    }

    internal sealed class DataWriteArgs : IDiscFormat2DataEventArgs
    {
        public int StartLba { get; set; }
        public int SectorCount { get; set; }
        public int LastReadLba { get; set; }
        public int LastWrittenLba { get; set; }
        public int ElapsedTime { get; set; }
        public int RemainingTime { get; set; }
        public int TotalTime { get; set; }
        public WriteAction CurrentAction { get; set; }
    }

    // Erasing a CD-RW or DVD-RW: a full erase first writes zeros over all its data.
    [Guid("2735412B-7F64-5B0F-8F00-5D77AFBE261E")]
    internal sealed class MsftDiscFormat2Erase : EventSource, IDiscFormat2Erase
    {
        MsftDiscRecorder2 recorder;
        bool full;

        public MsftDiscFormat2Erase() : base(typeof(DDiscFormat2EraseEvents)) { }

        Disc Disc { get { return Imapi.Disc.In(recorder).Need(); } }

        /// <summary>
        /// This stub returns true for any recorder, unlike IMAPI2, which checks whether the
        /// recorder can erase media.
        /// </summary>
        public bool IsRecorderSupported(IDiscRecorder2 recorder) { return true; }

        public bool IsCurrentMediaSupported(IDiscRecorder2 recorder)
        {
            Disc d = Imapi.Disc.In(recorder);
            return d.Present && d.Erasable;
        }

        public IDiscRecorder2 Recorder { set { recorder = (MsftDiscRecorder2)value; } }
        public string ClientName { set { } }
        public bool FullErase { set { full = value; } }
        public bool MediaPhysicallyBlank { get { return Disc.IsBlank; } }
        public MediaType CurrentPhysicalMediaType { get { return Disc.Type; } }

        public void EraseMedia()
        {
            Disc d = Disc;
            var files = new System.Collections.Generic.List<string> { d.FilePath("disc.iso") };
            foreach (string[] t in d.Tracks()) files.Add(d.FilePath(t[0]));
            files.RemoveAll(f => !File.Exists(f));
            long all = 0, done = 0;
            if (full) foreach (string f in files) all += new FileInfo(f).Length;

            var clock = Stopwatch.StartNew();
            Action report = delegate
            {
                int elapsed = (int)clock.Elapsed.TotalSeconds;
                int total = done > 0 ? (int)(clock.Elapsed.TotalSeconds * all / done) : 0;
                Fire<DDiscFormat2EraseEvents>(s => s.Update(this, elapsed, Math.Max(elapsed, total)));
            };
            report();
            if (full)
            {
                var zeros = new byte[1 << 20];
                long shown = 0;
                foreach (string f in files)
                    using (var fs = new FileStream(f, FileMode.Open, FileAccess.Write))
                        for (long left = fs.Length; left > 0; left -= zeros.Length)
                        {
                            int n = (int)Math.Min(zeros.Length, left);
                            fs.Write(zeros, 0, n);
                            done += n;
                            if (clock.ElapsedMilliseconds - shown >= 250) { shown = clock.ElapsedMilliseconds; report(); }
                        }
            }
            foreach (string f in files) File.Delete(f);
            File.Delete(d.FilePath("tracks.txt"));
            d.Save(Imapi.Disc.Blank);
            done = all;
            report();
        }
    }

    // Audio CDs: each track (raw 2352-byte sectors) goes to a file of its own, listed in
    // tracks.txt; ReleaseMedia closes the CD.
    [Guid("27354129-7F64-5B0F-8F00-5D77AFBE261E")]
    internal sealed class MsftDiscFormat2TrackAtOnce : EventSource, IDiscFormat2TrackAtOnce
    {
        MsftDiscRecorder2 recorder;
        bool keepOpen;
        volatile bool cancel;

        public MsftDiscFormat2TrackAtOnce() : base(typeof(DDiscFormat2TrackAtOnceEvents)) { }

        Disc Disc { get { return Imapi.Disc.In(recorder).Need(); } }

        /// <summary>
        /// This stub returns true for any recorder, unlike IMAPI2, which checks whether the
        /// recorder can write track-at-once.
        /// </summary>
        public bool IsRecorderSupported(IDiscRecorder2 recorder) { return true; }

        public bool IsCurrentMediaSupported(IDiscRecorder2 recorder)
        {
            Disc d = Imapi.Disc.In(recorder);
            return d.Type == MediaType.CdR || d.Type == MediaType.CdRw;
        }

        public IDiscRecorder2 Recorder { set { recorder = (MsftDiscRecorder2)value; } }
        public string ClientName { set { } }
        public bool DoNotFinalizeMedia { set { keepOpen = value; } }
        public bool MediaPhysicallyBlank { get { return Disc.IsBlank; } }
        /// <summary>
        /// This stub gives the same answer as MediaPhysicallyBlank, whereas IMAPI2 judges it from
        /// what is on the disc.
        /// </summary>
        public bool MediaHeuristicallyBlank { get { return Disc.IsBlank; } }
        public int FreeSectorsOnMedia { get { return Disc.FreeSectors; } }

        // the stand-in writes as fast as the disk takes the data
        public void SetWriteSpeed(int requestedSectorsPerSecond, bool rotationTypeIsPureCAV) { }

        public void CancelAddTrack() { cancel = true; }

        void Report(TaoAction action, int start, int written, int remaining)
        {
            var args = new TrackWriteArgs { CurrentAction = action, StartLba = start, LastWrittenLba = start + written, RemainingTime = remaining };
            Fire<DDiscFormat2TrackAtOnceEvents>(s => s.Update(this, args));
        }

        public void PrepareMedia()
        {
            if (!Disc.IsBlank)
                throw new COMException("Only blank CD-R or CD-RW media can be written track-at-once.", unchecked((int)0xC0AA0506));
            Report(TaoAction.Preparing, 0, 0, 0);
        }

        public void AddAudioTrack(IStream data)
        {
            Disc d = Disc;
            cancel = false;
            var source = new StreamOverCom(data);
            long bytes = source.Length;
            int start = d.UsedSectors;
            string file = "track" + (d.Tracks().Count + 1).ToString("00") + ".raw";
            var clock = Stopwatch.StartNew();
            long done = 0;
            bool kept = false;
            try
            {
                using (var track = new FileStream(d.FilePath(file), FileMode.Create, FileAccess.Write))
                {
                    var buf = new byte[2352 * 400];
                    long shown = 0;
                    while (true)
                    {
                        int n = source.Read(buf, 0, buf.Length);
                        if (n <= 0) break;
                        track.Write(buf, 0, n);
                        done += n;
                        if (clock.ElapsedMilliseconds - shown >= 250 || done == bytes)
                        {
                            shown = clock.ElapsedMilliseconds;
                            Report(TaoAction.Writing, start, (int)(done / 2352), (int)(clock.Elapsed.TotalSeconds * (bytes - done) / done));
                        }
                        if (cancel) throw new COMException("The request was cancelled.", unchecked((int)0xC0AA0002));
                    }
                }
                File.AppendAllText(d.FilePath("tracks.txt"), file + " " + start + " " + (done + 2351) / 2352 + "\n");
                kept = true;
            }
            finally
            {
                if (!kept) File.Delete(d.FilePath(file));
            }
        }

        public void ReleaseMedia()
        {
            Disc d = Disc;
            Report(TaoAction.Finishing, d.UsedSectors, 0, 0);
            if (d.Tracks().Count > 0) d.Save(keepOpen ? Imapi.Disc.Appendable : Imapi.Disc.Closed);
        }
    }

    internal sealed class TrackWriteArgs : IDiscFormat2TrackAtOnceEventArgs
    {
        public int StartLba { get; set; }
        public int LastWrittenLba { get; set; }
        public TaoAction CurrentAction { get; set; }
        public int RemainingTime { get; set; }
    }
}
