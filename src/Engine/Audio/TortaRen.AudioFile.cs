/*
 * Opens a file through a Media Foundation source reader on its first audio stream, asks for 32-bit
 * float output, and passes each decoded block through a Resampler that turns it into 16-bit stereo
 * at Pcm.Rate, queued as bytes in pending. Read drains pending and calls Fill for another block
 * only when the queue is empty, so decoding is driven by the consumer. Length starts as an
 * estimate from the container duration and is raised in Read once end of stream shows more bytes
 * were produced. Seek repositions the reader, drops queued bytes and resampler timing, and
 * restarts Position at the seek target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace TortaRen.Engine.Audio
{
    // Decodes any audio file Windows can open to 16-bit/44.1 kHz stereo PCM via the Media
    // Foundation source reader.

    /// <summary>One audio source presented as a PCM stream of <see cref="Pcm"/> format.</summary>
    internal sealed class AudioFile : IPcmSource
    {
        private readonly string path;
        private IMFSourceReader reader;
        private Resampler resampler;
        private readonly List<byte> pending = new List<byte>();
        private int pendingStart;              // consumed head of pending (avoids O(n) shifting)
        private bool eof;
        private long position;
        private float[] fbuf = new float[0];   // reused decode buffer (no per-sample allocation)

        public AudioFile(string path)
        {
            this.path = path;
            Title = Path.GetFileNameWithoutExtension(path);
            MF.Start();

            MF.MFCreateSourceReaderFromURL(path, IntPtr.Zero, out reader);

            // Ask for float 44.1 kHz stereo; failing that, float in the native layout.
            int importedRate = Pcm.Rate, importedChannels = 2;
            IMFMediaType want = null;
            try
            {
                // Every stream is deselected and then only the first audio stream is selected, so
                // ReadSample is asked for that stream alone.
                reader.SetStreamSelection(MF.MF_SOURCE_READER_ALL_STREAMS, false);
                reader.SetStreamSelection(MF.MF_SOURCE_READER_FIRST_AUDIO_STREAM, true);
                MF.MFCreateMediaType(out want);
                MF.Set(want, MFGuids.MajorType, MFGuids.MediaTypeAudio);
                MF.Set(want, MFGuids.Subtype, MFGuids.AudioFloat);

                // done records whether the full 44.1 kHz stereo float type was accepted; if
                // SetCurrentMediaType throws, done stays false and the type is rebuilt with only
                // major type and subtype, leaving rate and channels to the decoder.
                bool done = false;
                try
                {
                    MF.Set(want, MFGuids.SamplesPerSecond, Pcm.Rate);
                    MF.Set(want, MFGuids.NumChannels, 2);
                    MF.Set(want, MFGuids.BitsPerSample, 32);
                    MF.Set(want, MFGuids.BlockAlignment, 8);
                    // Block alignment 8 is two 4-byte floats per frame, so the byte rate is 44100
                    // * 8 = 352,800.
                    MF.Set(want, MFGuids.AvgBytesPerSecond, Pcm.Rate * 8);
                    reader.SetCurrentMediaType(MF.MF_SOURCE_READER_FIRST_AUDIO_STREAM, IntPtr.Zero, want);
                    done = true;
                }
                catch { }                              // format hint unsupported: retry unspecified
                if (!done)
                {
                    MF.Release(want);
                    MF.MFCreateMediaType(out want);
                    MF.Set(want, MFGuids.MajorType, MFGuids.MediaTypeAudio);
                    MF.Set(want, MFGuids.Subtype, MFGuids.AudioFloat);
                    reader.SetCurrentMediaType(MF.MF_SOURCE_READER_FIRST_AUDIO_STREAM, IntPtr.Zero, want);
                }

                // The type is read back in both branches; rate and channels fall back to Pcm.Rate
                // and 2 only when an attribute is absent, and these values configure the Resampler
                // below.
                IMFMediaType got;
                reader.GetCurrentMediaType(MF.MF_SOURCE_READER_FIRST_AUDIO_STREAM, out got);
                // A decoder may keep the native format instead: take the truth from it.
                importedRate = MF.Get(got, MFGuids.SamplesPerSecond, Pcm.Rate);
                importedChannels = MF.Get(got, MFGuids.NumChannels, 2);
                MF.Release(got);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // The reader is released before the error is wrapped, and the HRESULT is shown as
                // eight hex digits.
                Dispose();
                throw new IOException("Windows can't decode " + Path.GetFileName(path) +
                    " (0x" + ((uint)ex.ErrorCode).ToString("X8") + ").");
            }
            finally { MF.Release(want); }

            resampler = new Resampler(importedRate, importedChannels);
            // PdDuration is in 100 ns units, the same unit as TimeSpan ticks, and a negative value
            // is clamped to zero; a 180 s duration gives an estimated Length of 180 * 44100 * 4 =
            // 31,752,000 bytes.
            long ticks = MF.GetLongAttribute(reader, MFGuids.PdDuration);
            Duration = TimeSpan.FromTicks(Math.Max(0, ticks));
            // Length estimated from the duration: 44100 frames/s * 4 bytes per frame.
            Length = (long)(Duration.TotalSeconds * Pcm.Rate) * 4;
        }

        public string Title { get; private set; }
        public long Length { get; private set; }
        public long Position { get { return position; } }
        public TimeSpan Duration { get; private set; }

        /// <summary>Reads only the duration, for any audio file, in any format.</summary>
        public static TimeSpan Probe(string path)
        {
            // Probe builds a full reader, so an undecodable file throws the same IOException; the
            // using releases the reader right after Duration is read.
            using (var f = new AudioFile(path))
                return f.Duration;
        }

        // ------------------------------------------------------------------
        /// <summary>Decodes one source block and resamples it into <see cref="pending"/>.</summary>
        private bool Fill()
        {
            // After end of stream has been seen, calls return false without touching the reader
            // until Seek clears eof.
            if (eof) return false;
            int actualStream, streamFlags; long timestamp; IMFSample sample;
            reader.ReadSample(MF.MF_SOURCE_READER_FIRST_AUDIO_STREAM, 0,
                out actualStream, out streamFlags, out timestamp, out sample);
            // The end-of-stream flag can arrive with a final sample: eof is set first, that sample
            // is still decoded and true is returned, and the next call returns false.
            if ((streamFlags & MF.MF_SOURCE_READERF_ENDOFSTREAM) != 0) eof = true;
            // A null sample without end of stream returns true so Read calls Fill again; with end
            // of stream it returns false.
            if (sample == null) return !eof;                 // gap/flush: keep reading

            IMFMediaBuffer b = null;
            try
            {
                sample.ConvertToContiguousBuffer(out b);
                IntPtr p; int max, cur;
                b.Lock(out p, out max, out cur);
                try
                {
                    // cur is the count of valid bytes and each float takes 4, so 8192 bytes give
                    // 2048 floats, which is 1024 stereo frames; fbuf only ever grows.
                    int floats = cur / 4;
                    if (fbuf.Length < floats) fbuf = new float[floats];
                    Marshal.Copy(p, fbuf, 0, floats);
                    // Compact before resampling appends when everything has been consumed.
                    if (pendingStart > 0 && pendingStart == pending.Count)
                    { pending.Clear(); pendingStart = 0; }
                    // Process appends resampled 16-bit bytes after any unconsumed bytes still in
                    // pending.
                    resampler.Process(fbuf, floats, pending);
                }
                finally { b.Unlock(); }
            }
            finally { MF.Release(b); MF.Release(sample); }
            return true;
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            // Clearing the low two bits keeps reads on 4-byte frame boundaries: a count of 10
            // becomes 8, and 3 becomes 0, which returns 0 at once.
            count &= ~3;                                     // whole stereo frames
            int done = 0;
            while (done < count)
            {
                int have = pending.Count - pendingStart;
                if (have <= 0)
                {
                    // When Fill returns false the loop ends with a short count, so a return of 0
                    // for a request of 4 bytes or more means end of stream.
                    if (!Fill()) break;
                    continue;
                }
                int n = Math.Min(have, count - done);
                pending.CopyTo(pendingStart, buffer, offset + done, n);
                pendingStart += n; done += n;
                // Once more than 1,048,576 consumed bytes sit at the head, they are removed so
                // pending does not grow without bound during long reads.
                if (pendingStart > 1 << 20) { pending.RemoveRange(0, pendingStart); pendingStart = 0; }
            }
            position += done;
            if (eof && done == 0 && Length < position) Length = position;  // exact, decoder-reported
            return done;
        }

        public void Seek(long bytePosition)
        {
            // Negative targets become 0 and others are rounded down to a whole frame, so 10
            // becomes 8.
            bytePosition = Math.Max(0, bytePosition) & ~3L;
            // 44100 frames/s * 4 bytes = 176400 B/s; MF takes 100 ns units.
            MF.SetPosition(reader, bytePosition * 10000000L / Pcm.BytesPerSecond);
            // Bytes queued before the seek are discarded and eof is cleared, so the next Fill
            // reads from the new position.
            pending.Clear(); pendingStart = 0; eof = false;
            resampler.Reset();
            position = bytePosition;
        }

        public void Dispose()
        {
            // The constructor's error path also calls this, so it must cope with a partly built
            // object.
            MF.Release(reader);
            reader = null;
        }
    }
}
