/*
 * Declares the winmm waveOut functions that play PCM audio through a Windows output device; each
 * returns the winmm result code, and zero means success.
 */
using System;
using System.Runtime.InteropServices;

namespace TortaRen.Engine.Audio
{
    // winmm's waveOut entry points (stubs/WaveOut.cs stands in for them off Windows)
    internal static partial class WaveOut
    {
        [DllImport("winmm.dll")]
        public static extern int waveOutOpen(out IntPtr hwo, int deviceId, ref WaveFormat format, Callback callback, IntPtr instance, int flags);
        /// <summary>
        /// A header must be prepared before waveOutWrite queues it, and unprepared once the device
        /// has finished with it and before its memory is freed.
        /// </summary>
        [DllImport("winmm.dll")]
        public static extern int waveOutPrepareHeader(IntPtr hwo, IntPtr header, int size);
        [DllImport("winmm.dll")]
        public static extern int waveOutUnprepareHeader(IntPtr hwo, IntPtr header, int size);
        [DllImport("winmm.dll")]
        public static extern int waveOutWrite(IntPtr hwo, IntPtr header, int size);
        [DllImport("winmm.dll")]
        public static extern int waveOutReset(IntPtr hwo);
        [DllImport("winmm.dll")]
        public static extern int waveOutPause(IntPtr hwo);
        [DllImport("winmm.dll")]
        public static extern int waveOutRestart(IntPtr hwo);
        [DllImport("winmm.dll")]
        public static extern int waveOutClose(IntPtr hwo);
    }
}
