/*
 * Decodes a source through AudioFile and copies it in one-second chunks into a raw file, reporting
 * progress and checking cancellation per chunk. After the data it appends zeros until the file is
 * at least four seconds long and a whole number of CdReader.RawSector units, and returns that
 * padded length, which equals the file's size.
 */
using System;
using System.IO;

namespace TortaRen.Engine.Audio
{
    // Turns any audio source into bytes a CD-R laser can burn: 44.1 kHz / 16-bit stereo,
    // zero-padded to the Red Book minimum track length of 4 s and to whole CD frames.

    /// <summary>Decodes a source to raw CD audio.</summary>
    internal static class AudioPrep
    {
        public static long ToCdRaw(string source, string rawPath, Action<float> progress,
                                   System.Threading.CancellationToken ct)
        {
            using (var src = new AudioFile(source))
            using (var fs = new FileStream(rawPath, FileMode.Create, FileAccess.Write,
                                           FileShare.None, 1 << 20))
            {
                // One second of PCM per read: 176,400 bytes.
                var buf = new byte[Pcm.BytesPerSecond];
                long total = 0, n;
                while ((n = src.Read(buf, 0, buf.Length)) > 0)
                {
                    // Checked after each read and before its write; when it throws, the using
                    // blocks close both the reader and the partly written file.
                    ct.ThrowIfCancellationRequested();
                    fs.Write(buf, 0, (int)n);
                    total += n;
                    // Length is only estimated from the container duration, so the fraction is
                    // capped at 1; with Length 0 no progress is reported.
                    if (src.Length > 0) progress(Math.Min(1f, (float)total / src.Length));
                }
                // 4 * 176,400 = 705,600 bytes, so a one-second source is padded up to this floor.
                long min = 4L * Pcm.BytesPerSecond;     // 4 s minimum track length
                long padded = Math.Max(total, min);
                // Integer round-up to the next multiple of RawSector; a total already on a
                // multiple is unchanged.
                padded = (padded + CdReader.RawSector - 1) / CdReader.RawSector * CdReader.RawSector; // whole CD frames
                // Zero bytes are silence in 16-bit PCM; the padding is counted in the returned
                // length.
                if (padded > total) fs.Write(new byte[padded - total], 0, (int)(padded - total));
                return padded;
            }
        }
    }

    /// <summary>
    /// Media Foundation attribute keys and type identifiers passed to MF.Set, MF.Get and the reader
    /// and writer calls in this namespace.
    /// </summary>
    internal static class MFGuids
    {
        public static readonly Guid MediaTypeAudio = new Guid("73647561-0000-0010-8000-00AA00389B71");
        public static readonly Guid AudioPCM = new Guid("00000001-0000-0010-8000-00AA00389B71");
        public static readonly Guid AudioFloat = new Guid("00000003-0000-0010-8000-00AA00389B71");
        public static readonly Guid AudioMP3 = new Guid("00000055-0000-0010-8000-00AA00389B71");
        public static readonly Guid MajorType = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
        public static readonly Guid Subtype = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
        public static readonly Guid NumChannels = new Guid("37e48bf5-645e-4c5b-89de-ada9e29b696a");
        public static readonly Guid SamplesPerSecond = new Guid("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
        public static readonly Guid BlockAlignment = new Guid("322de230-9eeb-43bd-ab7a-ff412251541d");
        public static readonly Guid AvgBytesPerSecond = new Guid("1aab75c8-cfef-451c-ab95-ac034b8e1731");
        public static readonly Guid BitsPerSample = new Guid("f2deb57f-40fa-4764-aa33-ed4f2d1ff669");
        public static readonly Guid AllSamplesIndependent = new Guid("c9173739-5e56-461c-b713-46fb995cb95f");
        public static readonly Guid PdDuration = new Guid("6c990d33-bb8e-477a-8598-0d5d96fcd88a");
    }
}
