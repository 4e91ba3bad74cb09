/*
 * Plays PCM sources through the Windows waveOut device, one at a time. Play, Stop, Pause, Resume
 * and Seek only change a Session object and signal its event. Each Play starts a background thread
 * running Run, which opens the source, keeps up to four prepared blocks queued on the device,
 * applies pause and seek requests, and counts bytes as blocks finish. A newer Play or a Stop
 * detaches the old session, and only the thread of the still-current session resets State and
 * raises StateChanged or Ended.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace TortaRen.Engine.Audio
{
    internal enum PlayState { Stopped, Playing, Paused }

    /// <summary>
    /// Plays one <see cref="IPcmSource"/> at a time through the sound card (winmm waveOut).
    /// Each Play gets its own thread, which opens the source, keeps a few blocks queued on the
    /// device and closes everything when the source ends or a newer Play or Stop takes over.
    /// </summary>
    internal sealed class AudioPlayer
    {
        // 20 raw CD sectors a block, about 0.27 s; four of them queued
        const int Blocks = 4, BlockBytes = CdReader.RawSector * 20;

        /// <summary>
        /// Shared between the calling thread and one player thread. A fresh Session per Play keeps
        /// a finishing thread's late writes away from the next one.
        /// </summary>
        private sealed class Session
        {
            public Func<IPcmSource> Open;
            public volatile bool Cancelled, Paused;
            /// <summary>
            /// -1 means no seek is pending. Seek stores a position, and Run swaps it back to -1 in
            /// one Interlocked step, so each request is taken once and a newer one overwrites an
            /// unread older one.
            /// </summary>
            public long SeekTo = -1;
            /// <summary>
            /// Accessed with Interlocked so readers on other threads never see a torn 64-bit value
            /// in a 32-bit process.
            /// </summary>
            public long Played, Length;
            /// <summary>
            /// Signalled by the commands and by the device callback; Run waits on it for at most
            /// 250 ms per pass.
            /// </summary>
            public readonly AutoResetEvent Wake = new AutoResetEvent(false);
        }

        /// <summary>
        /// Guards current, State, Tag, Title and Error, and the swap from one session to the next.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// The session whose thread owns the device, or null when stopped. A finishing thread
        /// compares its own session with this field to know whether it still counts.
        /// </summary>
        private Session current;

        /// <summary>The source played to its end (not raised on Stop or on an error).</summary>
        public event EventHandler Ended;
        public event EventHandler StateChanged;

        public PlayState State { get; private set; }
        /// <summary>The tag of the last Play; kept after it stops.</summary>
        public object Tag { get; private set; }
        public string Title { get; private set; }
        /// <summary>Why the last Play stopped early, or null.</summary>
        public string Error { get; private set; }
        /// <summary>Bytes played so far.</summary>
        public long Position { get { var s = current; return s != null ? Interlocked.Read(ref s.Played) : 0; } }
        /// <summary>
        /// Reads current once into a local, so a concurrent Stop cannot null it between the test
        /// and the use; 0 when nothing is playing.
        /// </summary>
        public long Length { get { var s = current; return s != null ? Interlocked.Read(ref s.Length) : 0; } }

        /// <summary>
        /// open runs later on the player thread, so a slow open does not block the caller, and its
        /// exception ends up in Error.
        /// </summary>
        public void Play(Func<IPcmSource> open, string title, object tag)
        {
            var s = new Session { Open = open };
            lock (gate)
            {
                // The old session is cancelled and woken so its thread leaves its wait and closes
                // the device; it may still be running while the new thread starts.
                if (current != null) { current.Cancelled = true; current.Wake.Set(); }
                current = s;
                Tag = tag; Title = title; Error = null; State = PlayState.Playing;
            }
            new Thread(() => Run(s)) { IsBackground = true, Name = "Player" }.Start();
            // Raised after the lock is released, on the caller's thread.
            Changed();
        }

        public void Stop()
        {
            lock (gate)
            {
                if (current == null) return;
                current.Cancelled = true; current.Wake.Set();
                // Clearing current makes the old thread, when it finishes, find it is no longer
                // current and raise neither StateChanged nor Ended.
                current = null; State = PlayState.Stopped;
            }
            Changed();
        }

        public void Pause() { SetPaused(true); }
        public void Resume() { SetPaused(false); }

        /// <summary>
        /// Only the flag changes here. Run calls waveOutPause or waveOutRestart on its next pass,
        /// woken by Wake.
        /// </summary>
        private void SetPaused(bool on)
        {
            lock (gate)
            {
                if (current == null) return;
                current.Paused = on; current.Wake.Set();
                State = on ? PlayState.Paused : PlayState.Playing;
            }
            Changed();
        }

        /// <summary>Continues from a byte position of the source.</summary>
        public void Seek(long bytePosition)
        {
            var s = current;
            if (s == null) return;
            // Negative positions become 0. CdTrackSource.Seek clamps the upper end and rounds down
            // to a whole 4-byte frame.
            Interlocked.Exchange(ref s.SeekTo, Math.Max(0, bytePosition));
            s.Wake.Set();
        }

        private void Changed()
        {
            // Copied to a local so that a handler removed on another thread between the test and
            // the call cannot leave null to invoke.
            var h = StateChanged;
            if (h != null) h(this, EventArgs.Empty);
        }

        /// <summary>
        /// Runs on the session's own thread. Everything it opens is closed in finally however the
        /// loop ends, and only afterwards does it check whether its session is still current.
        /// </summary>
        private void Run(Session s)
        {
            IPcmSource src = null;
            IntPtr wave = IntPtr.Zero;
            var heads = new IntPtr[Blocks];
            var queued = new bool[Blocks];
            var sizes = new int[Blocks];
            // the device signals each finished block through this callback
            WaveOut.Callback proc = (h, msg, inst, p1, p2) => { if (msg == WaveOut.WOM_DONE) s.Wake.Set(); };
            string error = null;
            bool ended = false;
            try
            {
                // Opened on this thread rather than in Play. Length is published at once so it can
                // be shown before the first block finishes.
                src = s.Open();
                Interlocked.Exchange(ref s.Length, src.Length);
                // A Play or Stop that arrived during a slow open ends the session before the
                // device is opened.
                if (s.Cancelled) return;
                var fmt = WaveOut.CdFormat();
                // WAVE_MAPPER lets the system choose the output device; CALLBACK_FUNCTION makes
                // the device call proc, which only sets Wake.
                Check(WaveOut.waveOutOpen(out wave, WaveOut.WAVE_MAPPER, ref fmt, proc, IntPtr.Zero, WaveOut.CALLBACK_FUNCTION));
                for (int i = 0; i < Blocks; i++)
                {
                    heads[i] = WaveOut.NewHeader(BlockBytes);
                    // Headers are prepared once and reused for the whole session; Fill rewrites
                    // only their data and length.
                    Check(WaveOut.waveOutPrepareHeader(wave, heads[i], WaveOut.HeaderSize));
                }
                var buf = new byte[BlockBytes];
                bool eof = false, paused = false;
                while (!s.Cancelled)
                {
                    // Taking and clearing the request in one swap means a Seek that arrives during
                    // this pass waits for the next one.
                    long to = Interlocked.Exchange(ref s.SeekTo, -1);
                    if (to >= 0)
                    {
                        // every queued block comes back done; the device may restart
                        WaveOut.waveOutReset(wave);
                        for (int i = 0; i < Blocks; i++) queued[i] = false;
                        src.Seek(to);
                        // Played jumps to where the source actually landed, which can be below the
                        // request after clamping and rounding.
                        Interlocked.Exchange(ref s.Played, src.Position);
                        eof = false;
                        // Re-applied so that a paused session stays silent after the reset.
                        if (paused) WaveOut.waveOutPause(wave);
                    }
                    if (s.Paused != paused)
                    {
                        paused = s.Paused;
                        Check(paused ? WaveOut.waveOutPause(wave) : WaveOut.waveOutRestart(wave));
                    }
                    // Refills each free block in turn. At eof the refill stops, and blocks already
                    // queued still play out.
                    for (int i = 0; i < Blocks && !eof; i++)
                    {
                        if (queued[i]) continue;
                        int n = src.Read(buf, 0, BlockBytes);
                        // Re-read after each read, so a source whose Length changes keeps the
                        // reported length current.
                        Interlocked.Exchange(ref s.Length, src.Length);
                        // A read of 0 bytes marks the end of the source.
                        if (n <= 0) { eof = true; break; }
                        WaveOut.Fill(heads[i], buf, n);
                        sizes[i] = n;
                        Check(WaveOut.waveOutWrite(wave, heads[i], WaveOut.HeaderSize));
                        queued[i] = true;
                    }
                    // The session ends normally only once the source is exhausted and the device
                    // has handed back every block, so the tail is heard before Ended is raised.
                    if (eof && Array.IndexOf(queued, true) < 0) { ended = true; break; }
                    // The 250 ms timeout keeps the loop checking flags and headers even when no
                    // wake-up arrives.
                    s.Wake.WaitOne(250);
                    // Finished blocks are found by the WHDR_DONE flag the device sets in each
                    // header, and Played grows by each finished block's size, so Position lags by
                    // whatever is still queued. Two full blocks done give 2 × 47,040 = 94,080.
                    for (int i = 0; i < Blocks; i++)
                        if (queued[i] && (WaveOut.FlagsOf(heads[i]) & WaveOut.WHDR_DONE) != 0)
                        {
                            queued[i] = false;
                            Interlocked.Add(ref s.Played, sizes[i]);
                        }
                }
            }
            catch (Exception ex) { error = ex.Message; }
            finally
            {
                if (wave != IntPtr.Zero)
                {
                    // Reset comes first because it returns every queued block, and a header that
                    // is still queued cannot be unprepared.
                    WaveOut.waveOutReset(wave);
                    foreach (var h in heads)
                        if (h != IntPtr.Zero) WaveOut.waveOutUnprepareHeader(wave, h, WaveOut.HeaderSize);
                    WaveOut.waveOutClose(wave);
                }
                // Memory is freed only after unprepare and close, since the device may use the
                // blocks until then.
                foreach (var h in heads) if (h != IntPtr.Zero) WaveOut.FreeHeader(h);
                if (src != null) src.Dispose();
                // The device holds proc only as a native function pointer. Keeping the delegate
                // alive until here stops the collector from freeing it while callbacks can still
                // arrive.
                GC.KeepAlive(proc);
            }

            bool mine;
            lock (gate)
            {
                // Only the thread of the still-current session resets State and Error and raises
                // events; a replaced or stopped session exits quietly.
                mine = current == s;
                if (mine) { current = null; State = PlayState.Stopped; Error = error; }
            }
            if (!mine) return;
            Changed();
            // Ended runs on this player thread, after StateChanged, and only when the source ran
            // out without being cancelled or failing.
            if (ended && Ended != null) Ended(this, EventArgs.Empty);
        }

        private static void Check(int mmresult)
        {
            // Any nonzero MMRESULT counts as an error here; the message carries the raw code.
            if (mmresult != 0) throw new InvalidOperationException("The sound output failed (waveOut error " + mmresult + ").");
        }
    }

    /// <summary>
    /// winmm's waveOut: the types and constants. The entry points are in WaveOut.Win32.cs
    /// (stubs/WaveOut.cs off Windows).
    /// </summary>
    internal static partial class WaveOut
    {
        public const int WAVE_MAPPER = -1;
        public const int CALLBACK_FUNCTION = 0x30000;
        public const int WOM_OPEN = 0x3BB, WOM_CLOSE = 0x3BC, WOM_DONE = 0x3BD;
        public const int WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 0x10;
        public const int MMSYSERR_INVALHANDLE = 5, WAVERR_BADFORMAT = 32, WAVERR_STILLPLAYING = 33, WAVERR_UNPREPARED = 34;

        /// <summary>waveOutProc: called by the device, e.g. with WOM_DONE and the header.</summary>
        public delegate void Callback(IntPtr hwo, int msg, IntPtr instance, IntPtr param1, IntPtr param2);

        /// <summary>
        /// Pack = 2 mirrors the native format structure's packing, giving 18 bytes with cbSize
        /// last.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        public struct WaveFormat
        {
            public short wFormatTag, nChannels;
            public int nSamplesPerSec, nAvgBytesPerSec;
            public short nBlockAlign, wBitsPerSample, cbSize;
        }

        /// <summary>
        /// Mirrors the native wave header with default packing, so its pointer fields widen in
        /// 64-bit processes, and HeaderSize and the offsets below follow.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WaveHeader
        {
            public IntPtr lpData;
            public int dwBufferLength, dwBytesRecorded;
            public IntPtr dwUser;
            public int dwFlags, dwLoops;
            public IntPtr lpNext, reserved;
        }

        public static readonly int HeaderSize = Marshal.SizeOf(typeof(WaveHeader));
        /// <summary>
        /// Offsets are computed from the layout rather than written in, so they hold in both 32-
        /// and 64-bit processes.
        /// </summary>
        static readonly int flagsAt = (int)Marshal.OffsetOf(typeof(WaveHeader), "dwFlags");
        static readonly int lengthAt = (int)Marshal.OffsetOf(typeof(WaveHeader), "dwBufferLength");

        /// <summary>16-bit 44.1 kHz stereo PCM, the <see cref="Pcm"/> format.</summary>
        public static WaveFormat CdFormat()
        {
            // nBlockAlign 4 is one frame of 2 channels × 2 bytes. nAvgBytesPerSec is
            // nSamplesPerSec × nBlockAlign: 44,100 × 4 = 176,400.
            return new WaveFormat { wFormatTag = 1, nChannels = 2, nSamplesPerSec = Pcm.Rate,
                nAvgBytesPerSec = Pcm.BytesPerSecond, nBlockAlign = 4, wBitsPerSample = 16 };
        }

        /// <summary>A header and its data block in unmanaged memory, which the device writes to.</summary>
        public static IntPtr NewHeader(int bytes)
        {
            // Two unmanaged allocations, the header and its data, which stay put while the device
            // holds them; FreeHeader releases both.
            IntPtr h = Marshal.AllocHGlobal(HeaderSize);
            Marshal.StructureToPtr(new WaveHeader { lpData = Marshal.AllocHGlobal(bytes), dwBufferLength = bytes }, h, false);
            return h;
        }

        public static void FreeHeader(IntPtr h)
        {
            Marshal.FreeHGlobal(((WaveHeader)Marshal.PtrToStructure(h, typeof(WaveHeader))).lpData);
            Marshal.FreeHGlobal(h);
        }

        public static void Fill(IntPtr h, byte[] data, int count)
        {
            // lpData is the struct's first field, so ReadIntPtr at offset 0 gets the data pointer,
            // and count must not exceed the size given to NewHeader. Setting dwBufferLength to
            // count makes a short final block play only its own bytes.
            Marshal.Copy(data, 0, Marshal.ReadIntPtr(h), count);
            Marshal.WriteInt32(h, lengthAt, count);
        }

        /// <summary>
        /// dwFlags is written by the device, so it is read straight from unmanaged memory each time
        /// rather than from a copied struct.
        /// </summary>
        public static int FlagsOf(IntPtr h) { return Marshal.ReadInt32(h, flagsAt); }
        public static void SetFlags(IntPtr h, int flags) { Marshal.WriteInt32(h, flagsAt, flags); }
        public static int LengthOf(IntPtr h) { return Marshal.ReadInt32(h, lengthAt); }
    }
}
