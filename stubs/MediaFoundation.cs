// Stands in for Media Foundation (mfplat.dll, mfreadwrite.dll, mf.dll) where there is none:
// the entry points of src/Engine/Audio/MF.Win32.cs in managed code. Its source reader decodes
// WAV itself and MP3 through NLayer, delivering 32-bit float at the file's own rate and
// channels; media types and samples are attribute bags; there is no encoder and no sink writer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using NLayer;

namespace TortaRen.Engine.Audio
{
    internal static partial class MF
    {
        private const int MF_E_INVALIDREQUEST = unchecked((int)0xC00D36B2);
        private const int MF_E_INVALIDSTREAMNUMBER = unchecked((int)0xC00D36B3);
        private const int MF_E_INVALIDMEDIATYPE = unchecked((int)0xC00D36B4);
        private const int MF_E_INVALIDTYPE = unchecked((int)0xC00D36BD);
        private const int MF_E_UNSUPPORTED_BYTESTREAM_TYPE = unchecked((int)0xC00D36C4);
        private const int MF_E_ATTRIBUTENOTFOUND = unchecked((int)0xC00D36E6);
        private const int MF_E_TOPO_CODEC_NOT_FOUND = unchecked((int)0xC00D5212);
        private const int MF_E_TRANSCODE_NO_MATCHING_ENCODER = unchecked((int)0xC00DA412);

        private static void MFStartup(int version, int flags) { }    // nothing to start

        public static void MFCreateSourceReaderFromURL(string url, IntPtr attributes, out IMFSourceReader reader)
        {
            reader = new SourceReader(url);
        }

        public static void MFCreateSinkWriterFromURL(string url, IntPtr byteStream, IntPtr attributes, out IMFSinkWriter writer)
        {
            throw new COMException("There is no sink writer here.", MF_E_TOPO_CODEC_NOT_FOUND);
        }

        public static void MFCreateMediaType(out IMFMediaType type) { type = new MediaType(); }

        public static void MFCreateMemoryBuffer(int maxLength, out IMFMediaBuffer buffer) { buffer = new MemoryBuffer(new byte[maxLength], 0); }

        public static void MFCreateSample(out IMFSample sample) { sample = new Sample(); }

        public static void MFTranscodeGetAudioOutputAvailableTypes(ref Guid subtype, int flags, IntPtr codecConfig, out IMFCollection types)
        {
            throw new COMException("There is no encoder here.", MF_E_TRANSCODE_NO_MATCHING_ENCODER);
        }

        // ------------------------------------------------------------------
        /// <summary>IMFAttributes over a dictionary (the members the audio code uses).</summary>
        private class Attributes : IMFAttributes
        {
            private readonly Dictionary<Guid, object> items = new Dictionary<Guid, object>();

            internal object Find(Guid key) { object v; items.TryGetValue(key, out v); return v; }

            private T Read<T>(Guid key)
            {
                object v = Find(key);
                if (v == null) throw new COMException("No such attribute.", MF_E_ATTRIBUTENOTFOUND);
                if (!(v is T)) throw new COMException("The attribute has another type.", MF_E_INVALIDTYPE);
                return (T)v;
            }

            public void GetUINT32(Guid key, out int value) { value = Read<int>(key); }
            public void GetGUID(Guid key, out Guid value) { value = Read<Guid>(key); }
            public void SetUINT32(Guid key, int value) { items[key] = value; }
            public void SetGUID(Guid key, Guid value) { items[key] = value; }

            public void GetItem(Guid key, ref PropVariant value) { throw new NotImplementedException(); }
            public void GetItemType(Guid key, out int type) { throw new NotImplementedException(); }
            public void CompareItem(Guid key, ref PropVariant value, out bool result) { throw new NotImplementedException(); }
            public void Compare(IMFAttributes theirs, int matchType, out bool result) { throw new NotImplementedException(); }
            public void GetUINT64(Guid key, out long value) { throw new NotImplementedException(); }
            public void GetDouble(Guid key, out double value) { throw new NotImplementedException(); }
            public void GetStringLength(Guid key, out int length) { throw new NotImplementedException(); }
            public void GetString(Guid key, StringBuilder value, int size, out int length) { throw new NotImplementedException(); }
            public void GetAllocatedString(Guid key, out string value, out int length) { throw new NotImplementedException(); }
            public void GetBlobSize(Guid key, out int size) { throw new NotImplementedException(); }
            public void GetBlob(Guid key, byte[] buffer, int size, out int blobSize) { throw new NotImplementedException(); }
            public void GetAllocatedBlob(Guid key, out IntPtr buffer, out int size) { throw new NotImplementedException(); }
            public void GetUnknown(Guid key, Guid riid, out IntPtr value) { throw new NotImplementedException(); }
            public void SetItem(Guid key, ref PropVariant value) { throw new NotImplementedException(); }
            public void DeleteItem(Guid key) { throw new NotImplementedException(); }
            public void DeleteAllItems() { throw new NotImplementedException(); }
            public void SetUINT64(Guid key, long value) { throw new NotImplementedException(); }
            public void SetDouble(Guid key, double value) { throw new NotImplementedException(); }
            public void SetString(Guid key, string value) { throw new NotImplementedException(); }
            public void SetBlob(Guid key, byte[] buffer, int size) { throw new NotImplementedException(); }
            public void SetUnknown(Guid key, object value) { throw new NotImplementedException(); }
            public void LockStore() { throw new NotImplementedException(); }
            public void UnlockStore() { throw new NotImplementedException(); }
            public void GetCount(out int count) { throw new NotImplementedException(); }
            public void GetItemByIndex(int index, out Guid key, ref PropVariant value) { throw new NotImplementedException(); }
            public void CopyAllItems(IMFAttributes dest) { throw new NotImplementedException(); }
        }

        private sealed class MediaType : Attributes, IMFMediaType
        {
            public void GetMajorType(out Guid majorType) { throw new NotImplementedException(); }
            public void IsCompressedFormat(out bool compressed) { throw new NotImplementedException(); }
            public void IsEqual(IMFMediaType type, out int flags) { throw new NotImplementedException(); }
            public void GetRepresentation(Guid representation, out IntPtr value) { throw new NotImplementedException(); }
            public void FreeRepresentation(Guid representation, IntPtr value) { throw new NotImplementedException(); }
        }

        /// <summary>A block of real memory; Lock pins it and hands out its address.</summary>
        private sealed class MemoryBuffer : IMFMediaBuffer
        {
            internal readonly byte[] Data;
            internal int Length;
            private GCHandle pin;

            public MemoryBuffer(byte[] data, int length) { Data = data; Length = length; }

            public void Lock(out IntPtr buffer, out int maxLength, out int currentLength)
            {
                if (!pin.IsAllocated) pin = GCHandle.Alloc(Data, GCHandleType.Pinned);
                buffer = pin.AddrOfPinnedObject();
                maxLength = Data.Length;
                currentLength = Length;
            }

            public void Unlock() { if (pin.IsAllocated) pin.Free(); }
            public void SetCurrentLength(int length) { Length = length; }

            public void GetCurrentLength(out int length) { throw new NotImplementedException(); }
            public void GetMaxLength(out int length) { throw new NotImplementedException(); }
        }

        private sealed class Sample : Attributes, IMFSample
        {
            private readonly List<MemoryBuffer> buffers = new List<MemoryBuffer>();
            private long time, duration;

            public void SetSampleTime(long time) { this.time = time; }
            public void SetSampleDuration(long duration) { this.duration = duration; }
            public void AddBuffer(IMFMediaBuffer buffer) { buffers.Add((MemoryBuffer)buffer); }

            // One buffer is handed out as it is; several are joined into one that replaces them.
            public void ConvertToContiguousBuffer(out IMFMediaBuffer buffer)
            {
                if (buffers.Count != 1)
                {
                    var all = new MemoryStream();
                    foreach (var b in buffers) all.Write(b.Data, 0, b.Length);
                    buffers.Clear();
                    buffers.Add(new MemoryBuffer(all.ToArray(), (int)all.Length));
                }
                buffer = buffers[0];
            }

            public void GetSampleTime(out long time) { time = this.time; }
            public void GetSampleDuration(out long duration) { duration = this.duration; }

            public void GetSampleFlags(out int flags) { throw new NotImplementedException(); }
            public void SetSampleFlags(int flags) { throw new NotImplementedException(); }
            public void GetBufferCount(out int count) { throw new NotImplementedException(); }
            public void GetBufferByIndex(int index, out IMFMediaBuffer buffer) { throw new NotImplementedException(); }
            public void RemoveBufferByIndex(int index) { throw new NotImplementedException(); }
            public void RemoveAllBuffers() { throw new NotImplementedException(); }
            public void GetTotalLength(out int length) { throw new NotImplementedException(); }
            public void CopyToBuffer(IMFMediaBuffer buffer) { throw new NotImplementedException(); }
        }

        // ------------------------------------------------------------------
        /// <summary>
        /// The source reader: one audio stream (index 0), decoded to interleaved float at the
        /// file's own rate and channels, whatever layout was asked for.
        /// </summary>
        private sealed class SourceReader : IMFSourceReader, IDisposable
        {
            private readonly Decoder decoder;
            private readonly float[] block;
            private bool selected = true;

            public SourceReader(string path)
            {
                FileStream fs;
                try { fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    throw new COMException(e.Message, e.HResult);
                }
                try
                {
                    var head = new byte[12];
                    int got = fs.Read(head, 0, 12);
                    if (got == 12 && Encoding.ASCII.GetString(head, 0, 4) == "RIFF" && Encoding.ASCII.GetString(head, 8, 4) == "WAVE")
                        decoder = new WavDecoder(fs);
                    else if (Path.GetExtension(path).Equals(".mp3", StringComparison.OrdinalIgnoreCase))
                    {
                        fs.Position = 0;
                        decoder = new Mp3Decoder(fs);
                    }
                    else throw new COMException(Path.GetFileName(path) + ": no decoder for this kind of file.", MF_E_UNSUPPORTED_BYTESTREAM_TYPE);
                }
                catch (Exception e)
                {
                    fs.Dispose();
                    if (e is COMException) throw;
                    throw new COMException(Path.GetFileName(path) + ": " + e.Message, MF_E_UNSUPPORTED_BYTESTREAM_TYPE);
                }
                block = new float[4096 * Math.Max(1, decoder.Channels)];
            }

            private static void Check(int stream)
            {
                if (stream != 0 && stream != MF_SOURCE_READER_FIRST_AUDIO_STREAM && stream != MF_SOURCE_READER_ALL_STREAMS)
                    throw new COMException("No such stream.", MF_E_INVALIDSTREAMNUMBER);
            }

            public void SetStreamSelection(int stream, bool selected) { Check(stream); this.selected = selected; }

            // Float is all it gives; any rate, channel count or sample size asked for must be the file's own.
            public void SetCurrentMediaType(int stream, IntPtr reserved, IMFMediaType type)
            {
                Check(stream);
                if (!decoder.Decodable)
                    throw new COMException("No decoder for this audio format.", MF_E_TOPO_CODEC_NOT_FOUND);
                var want = (MediaType)type;
                var own = Current();
                foreach (var key in new[] { MFGuids.SamplesPerSecond, MFGuids.NumChannels, MFGuids.BitsPerSample,
                                            MFGuids.BlockAlignment, MFGuids.AvgBytesPerSecond })
                {
                    object v = want.Find(key);
                    if (v != null && !v.Equals(own.Find(key)))
                        throw new COMException("This layout needs a resampler.", MF_E_INVALIDMEDIATYPE);
                }
                if (!MFGuids.MediaTypeAudio.Equals(want.Find(MFGuids.MajorType)) || !MFGuids.AudioFloat.Equals(want.Find(MFGuids.Subtype)))
                    throw new COMException("Only float audio is delivered.", MF_E_INVALIDMEDIATYPE);
            }

            public void GetCurrentMediaType(int stream, out IMFMediaType type) { Check(stream); type = Current(); }

            private MediaType Current()
            {
                var t = new MediaType();
                int ch = decoder.Channels;
                t.SetGUID(MFGuids.MajorType, MFGuids.MediaTypeAudio);
                t.SetGUID(MFGuids.Subtype, MFGuids.AudioFloat);
                t.SetUINT32(MFGuids.SamplesPerSecond, decoder.Rate);
                t.SetUINT32(MFGuids.NumChannels, ch);
                t.SetUINT32(MFGuids.BitsPerSample, 32);
                t.SetUINT32(MFGuids.BlockAlignment, ch * 4);
                t.SetUINT32(MFGuids.AvgBytesPerSecond, decoder.Rate * ch * 4);
                t.SetUINT32(MFGuids.AllSamplesIndependent, 1);
                return t;
            }

            public void SetCurrentPosition(Guid timeFormat, ref PropVariant position) { decoder.Seek(position.Value); }

            public void ReadSample(int stream, int controlFlags, out int actualStream, out int streamFlags, out long timestamp, out IMFSample sample)
            {
                Check(stream);
                if (!selected || !decoder.Decodable) throw new COMException("The stream isn't being read.", MF_E_INVALIDREQUEST);
                actualStream = 0; streamFlags = 0; sample = null;
                timestamp = decoder.Frame * 10000000L / decoder.Rate;
                int n;
                try { n = decoder.Read(block); }
                catch (Exception e) { throw new COMException(e.Message, e.HResult); }
                if (n == 0) { streamFlags = MF_SOURCE_READERF_ENDOFSTREAM; return; }

                var data = new byte[n * 4];
                Buffer.BlockCopy(block, 0, data, 0, data.Length);
                var s = new Sample();
                s.AddBuffer(new MemoryBuffer(data, data.Length));
                s.SetSampleTime(timestamp);
                s.SetSampleDuration(n / decoder.Channels * 10000000L / decoder.Rate);
                sample = s;
            }

            public void GetPresentationAttribute(int stream, Guid attribute, out PropVariant value)
            {
                if (stream != MF_SOURCE_READER_MEDIASOURCE || attribute != MFGuids.PdDuration)
                    throw new COMException("No such attribute.", MF_E_ATTRIBUTENOTFOUND);
                value = new PropVariant { Type = 21 /*VT_UI8*/, Value = decoder.Duration };
            }

            public void Dispose() { decoder.Dispose(); }

            public void GetStreamSelection(int stream, out bool selected) { throw new NotImplementedException(); }
            public void GetNativeMediaType(int stream, int index, out IMFMediaType type) { throw new NotImplementedException(); }
            public void Flush(int stream) { throw new NotImplementedException(); }
            public void GetServiceForStream(int stream, Guid service, Guid riid, out IntPtr obj) { throw new NotImplementedException(); }
        }

        /// <summary>Interleaved float from one file.</summary>
        private abstract class Decoder : IDisposable
        {
            public int Rate, Channels;
            public bool Decodable = true;
            public long Duration;                      // 100 ns
            public abstract long Frame { get; }        // next frame to read
            public abstract int Read(float[] buffer);  // whole frames; 0 at the end
            public abstract void Seek(long hundredNs);
            public abstract void Dispose();
        }

        /// <summary>RIFF WAVE: integer PCM of 8, 16, 24 or 32 bits and IEEE float of 32 or 64.</summary>
        private sealed class WavDecoder : Decoder
        {
            private readonly FileStream fs;
            private readonly int tag, bits, align;
            private readonly long start, length;       // the data chunk
            private long pos;                          // bytes into it
            private byte[] raw = new byte[0];

            public WavDecoder(FileStream fs)
            {
                this.fs = fs;
                var r = new BinaryReader(fs);
                bool fmt = false, data = false;
                fs.Position = 12;
                while (!data && fs.Position + 8 <= fs.Length)
                {
                    string id = Encoding.ASCII.GetString(r.ReadBytes(4));
                    long size = r.ReadUInt32(), body = fs.Position;
                    if (id == "fmt ")
                    {
                        tag = r.ReadUInt16(); Channels = r.ReadUInt16(); Rate = r.ReadInt32();
                        r.ReadInt32(); align = r.ReadUInt16(); bits = r.ReadUInt16();
                        if (tag == 0xFFFE && size >= 40) { r.ReadBytes(8); tag = r.ReadUInt16(); }  // WAVE_FORMAT_EXTENSIBLE: the sub-format's tag
                        fmt = true;
                    }
                    else if (id == "data")
                    {
                        start = body; length = Math.Min(size, fs.Length - body); data = true;
                    }
                    fs.Position = body + size + (size & 1);
                }
                if (!fmt || !data) throw new InvalidDataException("not a complete WAVE file.");
                Decodable = Channels > 0 && Rate > 0 && align == Channels * bits / 8 &&
                            (tag == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32) || tag == 3 && (bits == 32 || bits == 64));
                if (Decodable) Duration = length / align * 10000000L / Rate;
            }

            public override long Frame { get { return pos / align; } }

            public override int Read(float[] buffer)
            {
                int frames = (int)Math.Min(buffer.Length / Channels, (length - pos) / align);
                int want = frames * align, got = 0;
                if (raw.Length < want) raw = new byte[want];
                fs.Position = start + pos;
                while (got < want)
                {
                    int k = fs.Read(raw, got, want - got);
                    if (k <= 0) break;
                    got += k;
                }
                frames = got / align;
                pos += frames * align;
                int n = frames * Channels;
                if (tag == 3 && bits == 32) Buffer.BlockCopy(raw, 0, buffer, 0, n * 4);
                else if (tag == 3) for (int i = 0; i < n; i++) buffer[i] = (float)BitConverter.ToDouble(raw, i * 8);
                else if (bits == 8) for (int i = 0; i < n; i++) buffer[i] = (raw[i] - 128) / 128f;
                else if (bits == 16) for (int i = 0; i < n; i++) buffer[i] = BitConverter.ToInt16(raw, i * 2) / 32768f;
                else if (bits == 24) for (int i = 0; i < n; i++)
                    buffer[i] = ((raw[i * 3] << 8 | raw[i * 3 + 1] << 16 | raw[i * 3 + 2] << 24) >> 8) / 8388608f;
                else for (int i = 0; i < n; i++) buffer[i] = BitConverter.ToInt32(raw, i * 4) / 2147483648f;
                return n;
            }

            public override void Seek(long hundredNs)
            {
                pos = Math.Min(Math.Max(0, hundredNs) * Rate / 10000000L, length / align) * align;
            }

            public override void Dispose() { fs.Dispose(); }
        }

        /// <summary>MPEG audio through NLayer (which trims the encoder's delay and padding).</summary>
        private sealed class Mp3Decoder : Decoder
        {
            private readonly FileStream fs;
            private readonly MpegFile mp3;
            private bool past;                         // sought beyond the end

            public Mp3Decoder(FileStream fs)
            {
                this.fs = fs;
                mp3 = new MpegFile(fs);
                Rate = mp3.SampleRate;
                Channels = mp3.Channels;
                Duration = mp3.Duration.Ticks;
                // as Media Foundation does, a file from which no audio decodes is refused
                if (mp3.ReadSamples(new float[4096 * Channels], 0, 4096 * Channels) <= 0) throw new InvalidDataException("No audio decodes from this file.");
                mp3.Time = TimeSpan.Zero;
            }

            public override long Frame { get { return mp3.Position / 4 / Channels; } }

            public override int Read(float[] buffer)
            {
                return past ? 0 : mp3.ReadSamples(buffer, 0, buffer.Length / Channels * Channels);
            }

            public override void Seek(long hundredNs)
            {
                try { mp3.Time = TimeSpan.FromTicks(Math.Max(0, hundredNs)); past = false; }
                catch (ArgumentOutOfRangeException) { past = true; }
            }

            public override void Dispose() { mp3.Dispose(); fs.Dispose(); }
        }
    }
}
