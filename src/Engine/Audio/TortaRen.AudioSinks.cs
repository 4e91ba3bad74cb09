/*
 * Writes ripped 16-bit stereo PCM to files through IAudioWriter: Write is called repeatedly with
 * PCM bytes, then Finish once, then Dispose. WavWriter streams bytes behind a 44-byte placeholder
 * header and fills that header in on Finish. Mp3Writer feeds timed samples into a Media Foundation
 * sink writer that encodes to a temporary file, and on Finish writes the final file as an ID3v2.3
 * tag from Id3.Build followed by the encoded bytes. TrackTags carries the text and numbering that
 * the tag writers use.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace TortaRen.Engine.Audio
{
    // Writers for ripped tracks: raw WAV, and MP3 through the Media Foundation encoder.

    internal class TrackTags
    {
        /// <summary>
        /// Null or empty strings, and Number or Total of 0 or less, are left out of the written
        /// tags.
        /// </summary>
        public string Title, Artist, Album, Year;
        public int Number, Total;
    }

    /// <summary>WAV written straight off the disc: no encoder, bit-exact.</summary>
    internal sealed class WavWriter : IAudioWriter
    {
        private readonly FileStream fs;
        /// <summary>
        /// Count of PCM bytes written after the header, used for both chunk sizes in Finish.
        /// </summary>
        private long data;
        public WavWriter(string path)
        {
            fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
            // Reserves the header bytes so PCM starts at its final offset.
            fs.Write(new byte[44], 0, 44);
        }
        public void Write(byte[] pcm, int count) { fs.Write(pcm, 0, count); data += count; }
        public void Finish()
        {
            // leaveOpen is true, so the writer does not close fs; Dispose does.
            var h = new BinaryWriter(fs, System.Text.Encoding.ASCII, true);
            fs.Position = 0;
            h.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size counts everything after its own 8 bytes: 36 header bytes plus data, so
            // 176,400 bytes of PCM give 176,436.
            h.Write((int)(36 + data));
            h.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
            h.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
            // fmt chunk length 16, format 1 for integer PCM and 2 channels; block align 4 and 16
            // bits per sample follow the rate and byte rate.
            h.Write(16); h.Write((short)1); h.Write((short)2);
            h.Write(Pcm.Rate); h.Write(Pcm.BytesPerSecond); h.Write((short)4); h.Write((short)16);
            h.Write(System.Text.Encoding.ASCII.GetBytes("data"));
            h.Write((int)data);
            h.Flush();
        }
        public void Dispose() { fs.Dispose(); }
    }

    /// <summary>
    /// MP3 through the Media Foundation encoder, with an ID3v2 tag prepended.
    /// </summary>
    internal sealed class Mp3Writer : IAudioWriter
    {
        /// <summary>
        /// The sink writer encodes into path plus ".part.mp3"; path itself is only created in
        /// Finish.
        /// </summary>
        private readonly string path, tmp;
        private readonly TrackTags tags;
        private IMFSinkWriter writer;
        private int stream;
        /// <summary>
        /// Running presentation time in 100 ns units; each Write stamps its sample with it, then
        /// advances it.
        /// </summary>
        private long time;

        public Mp3Writer(string path, int kbps, TrackTags tags)
        {
            this.path = path;
            this.tags = tags;
            tmp = path + ".part.mp3";
            MF.Start();
            // PickType runs before the try, so a missing or unsuitable encoder throws its own
            // IOException rather than the one below.
            var type = PickType(kbps);
            IMFMediaType input = null;
            try
            {
                MF.MFCreateSinkWriterFromURL(tmp, IntPtr.Zero, IntPtr.Zero, out writer);
                writer.AddStream(type, out stream);
                MF.MFCreateMediaType(out input);
                MF.Set(input, MFGuids.MajorType, MFGuids.MediaTypeAudio);
                MF.Set(input, MFGuids.Subtype, MFGuids.AudioPCM);
                MF.Set(input, MFGuids.SamplesPerSecond, Pcm.Rate);
                MF.Set(input, MFGuids.NumChannels, 2);
                MF.Set(input, MFGuids.BitsPerSample, 16);
                MF.Set(input, MFGuids.BlockAlignment, 4);
                MF.Set(input, MFGuids.AvgBytesPerSecond, Pcm.BytesPerSecond);
                // The input type describes exactly the Pcm layout of 44.1 kHz, 2 channels, 16 bits
                // and 4-byte frames, so Write must receive bytes in that layout.
                writer.SetInputMediaType(stream, input, IntPtr.Zero);
                writer.BeginWriting();
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // Dispose releases the sink writer and deletes any temporary file before the error
                // is wrapped.
                Dispose();
                throw new IOException("The MP3 encoder of Windows didn't start (0x" +
                    ((uint)ex.ErrorCode).ToString("X8") + "). Choose FLAC or WAV.");
            }
            finally { MF.Release(type); MF.Release(input); }
        }

        // An encoder media type matching the requested bit-rate, 44.1 kHz stereo.
        private static IMFMediaType PickType(int kbps)
        {
            IMFCollection coll;
            // A local copy because the call takes the subtype by ref; any exception from the
            // enumeration is reported as a missing MP3 encoder.
            Guid mp3 = MFGuids.AudioMP3;
            // Enumeration flags: sync, async, hardware, field-of-use and transcode-only encoders.
            try { MF.MFTranscodeGetAudioOutputAvailableTypes(ref mp3,
                47, IntPtr.Zero, out coll); }
            catch
            {
                throw new IOException("This Windows has no MP3 encoder. Choose FLAC or WAV.");
            }
            IMFMediaType best = null;
            int bestDiff = int.MaxValue;
            int count;
            coll.GetElementCount(out count);
            for (int i = 0; i < count; i++)
            {
                object o; coll.GetElement(i, out o);
                var t = o as IMFMediaType;
                if (t == null) continue;
                // Only types at Pcm.Rate with 2 channels are candidates; a type missing either
                // attribute reads as 0 and is released and skipped.
                if (MF.Get(t, MFGuids.SamplesPerSecond, 0) != Pcm.Rate ||
                    MF.Get(t, MFGuids.NumChannels, 0) != 2) { MF.Release(t); continue; }
                // Bitrate in kbps is bytes per second * 8 / 1000, so 24,000 B/s gives 192 and a
                // request of 192 has diff 0. Strict less-than keeps the first of equally close
                // types, and each replaced or rejected type is released so only best stays held.
                int diff = Math.Abs(MF.Get(t, MFGuids.AvgBytesPerSecond, 0) * 8 / 1000 - kbps);
                if (diff < bestDiff) { MF.Release(best); best = t; bestDiff = diff; }
                else MF.Release(t);
            }
            MF.Release(coll);
            if (best == null)
                throw new IOException("The MP3 encoder doesn't support 44.1 kHz stereo. Choose FLAC or WAV.");
            return best;
        }

        public void Write(byte[] pcm, int count)
        {
            if (count <= 0) return;
            IMFMediaBuffer buf = null; IMFSample s = null;
            try
            {
                // Each call allocates its own buffer and sample of exactly count bytes; both are
                // released in finally after WriteSample.
                MF.MFCreateMemoryBuffer(count, out buf);
                IntPtr p; int max, cur;
                buf.Lock(out p, out max, out cur);
                Marshal.Copy(pcm, 0, p, count);
                buf.Unlock();
                // Marks how many buffer bytes hold data.
                buf.SetCurrentLength(count);
                MF.MFCreateSample(out s);
                s.AddBuffer(buf);
                // Duration in 100 ns units: 176,400 bytes (one second) give 10,000,000, and 4
                // bytes give 226 after integer division.
                long dur = (long)count * 10000000 / Pcm.BytesPerSecond;
                s.SetSampleTime(time);
                s.SetSampleDuration(dur);
                time += dur;
                writer.WriteSample(stream, s);
            }
            finally { MF.Release(s); MF.Release(buf); }
        }

        public void Finish()
        {
            // DoFinalize flushes the encoder and closes tmp; the writer is released before tmp is
            // opened for reading.
            writer.DoFinalize();
            MF.Release(writer); writer = null;
            // Prepend an ID3v2.3 tag to the encoded stream.
            using (var dst = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                // The tag goes first and the whole encoded stream is copied behind it; tmp is
                // deleted only after both files are closed.
                var id3 = Id3.Build(tags);
                dst.Write(id3, 0, id3.Length);
                using (var src = new FileStream(tmp, FileMode.Open, FileAccess.Read))
                    src.CopyTo(dst);
            }
            File.Delete(tmp);
        }

        public void Dispose()
        {
            MF.Release(writer); writer = null;
            // Also covers a failed constructor or a write that never reached Finish; errors from
            // the delete are ignored.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }

    // ID3v2.3 tag with UTF-16 text frames.
    internal static class Id3
    {
        /// <summary>
        /// Each text frame is a 4-byte ID, a 4-byte big-endian body size, two zero flag bytes and a
        /// body of encoding byte 1, a little-endian byte-order mark and UTF-16LE text. Empty fields
        /// add no frame, and a null t gives a tag of header and padding only.
        /// </summary>
        public static byte[] Build(TrackTags t)
        {
            var frames = new MemoryStream();
            Action<string, string> add = (id, text) =>
            {
                if (string.IsNullOrEmpty(text)) return;
                var body = new System.Collections.Generic.List<byte> { 1, 0xFF, 0xFE };
                body.AddRange(System.Text.Encoding.Unicode.GetBytes(text));
                frames.Write(System.Text.Encoding.ASCII.GetBytes(id), 0, 4);
                int n = body.Count;
                frames.Write(new byte[] { (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n, 0, 0 }, 0, 6);
                frames.Write(body.ToArray(), 0, n);
            };
            if (t != null)
            {
                add("TIT2", t.Title); add("TPE1", t.Artist); add("TALB", t.Album); add("TYER", t.Year);
                // The number alone when Total is 0 or less, such as "3"; otherwise "3/12".
                if (t.Number > 0) add("TRCK", t.Total > 0 ? t.Number + "/" + t.Total : t.Number.ToString());
                add("TENC", "disc-writer.example");
            }
            // The header size excludes the 10 header bytes and includes the 256 zero padding bytes
            // written after the frames.
            int size = (int)frames.Length + 256;   // 256 bytes of padding
            var outp = new MemoryStream();
            // The last four header bytes hold size in 7-bit groups with each top bit clear: size
            // 300 is written as 0, 0, 2, 44 since 2 * 128 + 44 = 300.
            outp.Write(new byte[] { 73, 68, 51, 3, 0, 0,
                (byte)((size >> 21) & 0x7F), (byte)((size >> 14) & 0x7F), (byte)((size >> 7) & 0x7F), (byte)(size & 0x7F) }, 0, 10);
            frames.WriteTo(outp);
            outp.Write(new byte[256], 0, 256);
            return outp.ToArray();
        }
    }
}
