/*
 * Declares the native Media Foundation functions the audio code uses: startup, creating a source
 * reader or sink writer from a URL, and creating media types, memory buffers, samples and the list
 * of available encoder output types. With PreserveSig = false, a failed HRESULT becomes an
 * exception instead of a return value.
 */
using System;
using System.Runtime.InteropServices;

namespace TortaRen.Engine.Audio
{
    // Media Foundation entry points. PreserveSig = false: a failed HRESULT throws COMException.

    internal static partial class MF
    {
        /// <summary>
        /// Private: the rest of the code starts the platform through MF.Start, which calls this
        /// only while its started flag is false.
        /// </summary>
        [DllImport("mfplat.dll", PreserveSig = false)]
        private static extern void MFStartup(int version, int flags);

        [DllImport("mfreadwrite.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        public static extern void MFCreateSourceReaderFromURL(string url, IntPtr attributes, out IMFSourceReader reader);

        [DllImport("mfreadwrite.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        public static extern void MFCreateSinkWriterFromURL(string url, IntPtr byteStream, IntPtr attributes, out IMFSinkWriter writer);

        [DllImport("mfplat.dll", PreserveSig = false)]
        public static extern void MFCreateMediaType(out IMFMediaType type);

        [DllImport("mfplat.dll", PreserveSig = false)]
        public static extern void MFCreateMemoryBuffer(int maxLength, out IMFMediaBuffer buffer);

        [DllImport("mfplat.dll", PreserveSig = false)]
        public static extern void MFCreateSample(out IMFSample sample);

        /// <summary>
        /// subtype is passed by ref because the native function takes a pointer to the GUID; the
        /// matching output types come back as an IMFCollection.
        /// </summary>
        [DllImport("mf.dll", PreserveSig = false)]
        public static extern void MFTranscodeGetAudioOutputAvailableTypes(ref Guid subtype, int flags, IntPtr codecConfig, out IMFCollection types);
    }
}
