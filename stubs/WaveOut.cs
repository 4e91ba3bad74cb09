// Stands in for winmm's waveOut (the sound card output) where there is no Windows: the same
// entry points as src/Engine/Audio/WaveOut.Win32.cs. A device "plays" the queued buffers in
// order at the format's byte rate and returns each one as winmm does: WHDR_DONE set,
// WHDR_INQUEUE cleared, then WOM_DONE through the callback. Nothing is audible.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace TortaRen.Engine.Audio
{
    internal static partial class WaveOut
    {
        private sealed class Device
        {
            public Callback Proc;
            public IntPtr Handle, Instance;
            public int BytesPerSecond;
            public readonly Queue<IntPtr> Queue = new Queue<IntPtr>();
            public bool Paused, Closed;
            public double Credit;          // bytes of the head buffer already played
        }

        private static readonly Dictionary<IntPtr, Device> devices = new Dictionary<IntPtr, Device>();
        private static int lastHandle;

        private static Device Find(IntPtr hwo)
        {
            Device d;
            lock (devices) return devices.TryGetValue(hwo, out d) ? d : null;
        }

        private static void Notify(Device d, int msg, IntPtr header)
        {
            if (d.Proc != null) d.Proc(d.Handle, msg, d.Instance, header, IntPtr.Zero);
        }

        public static int waveOutOpen(out IntPtr hwo, int deviceId, ref WaveFormat format, Callback callback, IntPtr instance, int flags)
        {
            hwo = IntPtr.Zero;
            // Only format tag 1 (PCM) with a positive byte rate is opened here, and deviceId is
            // never checked. winmm, by contrast, rejects an unknown device id with
            // MMSYSERR_BADDEVICEID.
            if (format.wFormatTag != 1 || format.nAvgBytesPerSec <= 0) return WAVERR_BADFORMAT;
            // Messages reach only a CALLBACK_FUNCTION callback; window, thread and event callbacks
            // get nothing here. A WAVE_FORMAT_QUERY flag still opens a device and starts its
            // thread, whereas winmm only checks the format and opens nothing.
            var d = new Device { Proc = (flags & CALLBACK_FUNCTION) == CALLBACK_FUNCTION ? callback : null,
                Instance = instance, BytesPerSecond = format.nAvgBytesPerSec };
            lock (devices) { d.Handle = hwo = new IntPtr(++lastHandle); devices[hwo] = d; }
            new Thread(() => Play(d)) { IsBackground = true, Name = "waveOut" }.Start();
            Notify(d, WOM_OPEN, IntPtr.Zero);
            return 0;
        }

        // the device's clock: hands back the head buffer once its bytes have had their time
        private static void Play(Device d)
        {
            var clock = Stopwatch.StartNew();
            while (true)
            {
                IntPtr done = IntPtr.Zero;
                lock (d)
                {
                    if (d.Closed) return;
                    double secs = clock.Elapsed.TotalSeconds;
                    clock.Restart();
                    if (d.Paused || d.Queue.Count == 0) { Monitor.Wait(d, 20); continue; }
                    d.Credit += secs * d.BytesPerSecond;
                    IntPtr head = d.Queue.Peek();
                    if (d.Credit >= LengthOf(head))
                    {
                        d.Credit -= LengthOf(head);
                        d.Queue.Dequeue();
                        if (d.Queue.Count == 0) d.Credit = 0;
                        SetFlags(head, (FlagsOf(head) & ~WHDR_INQUEUE) | WHDR_DONE);
                        done = head;
                    }
                    else Monitor.Wait(d, 10);
                }
                if (done != IntPtr.Zero) Notify(d, WOM_DONE, done);
            }
        }

        public static int waveOutPrepareHeader(IntPtr hwo, IntPtr header, int size)
        {
            if (Find(hwo) == null) return MMSYSERR_INVALHANDLE;
            SetFlags(header, FlagsOf(header) | WHDR_PREPARED);
            return 0;
        }

        public static int waveOutUnprepareHeader(IntPtr hwo, IntPtr header, int size)
        {
            if (Find(hwo) == null) return MMSYSERR_INVALHANDLE;
            if ((FlagsOf(header) & WHDR_INQUEUE) != 0) return WAVERR_STILLPLAYING;
            SetFlags(header, FlagsOf(header) & ~WHDR_PREPARED);
            return 0;
        }

        public static int waveOutWrite(IntPtr hwo, IntPtr header, int size)
        {
            var d = Find(hwo);
            if (d == null) return MMSYSERR_INVALHANDLE;
            if ((FlagsOf(header) & WHDR_PREPARED) == 0) return WAVERR_UNPREPARED;
            lock (d)
            {
                SetFlags(header, (FlagsOf(header) & ~WHDR_DONE) | WHDR_INQUEUE);
                d.Queue.Enqueue(header);
                Monitor.PulseAll(d);
            }
            return 0;
        }

        public static int waveOutReset(IntPtr hwo)
        {
            var d = Find(hwo);
            if (d == null) return MMSYSERR_INVALHANDLE;
            IntPtr[] back;
            lock (d)
            {
                back = d.Queue.ToArray();
                d.Queue.Clear();
                d.Credit = 0;
                foreach (var h in back) SetFlags(h, (FlagsOf(h) & ~WHDR_INQUEUE) | WHDR_DONE);
            }
            foreach (var h in back) Notify(d, WOM_DONE, h);
            return 0;
        }

        public static int waveOutPause(IntPtr hwo) { return SetPaused(hwo, true); }
        public static int waveOutRestart(IntPtr hwo) { return SetPaused(hwo, false); }

        private static int SetPaused(IntPtr hwo, bool on)
        {
            var d = Find(hwo);
            if (d == null) return MMSYSERR_INVALHANDLE;
            lock (d) { d.Paused = on; Monitor.PulseAll(d); }
            return 0;
        }

        public static int waveOutClose(IntPtr hwo)
        {
            var d = Find(hwo);
            if (d == null) return MMSYSERR_INVALHANDLE;
            lock (d)
            {
                if (d.Queue.Count > 0) return WAVERR_STILLPLAYING;
                d.Closed = true;
                Monitor.PulseAll(d);
            }
            lock (devices) devices.Remove(hwo);
            Notify(d, WOM_CLOSE, IntPtr.Zero);
            return 0;
        }
    }
}
