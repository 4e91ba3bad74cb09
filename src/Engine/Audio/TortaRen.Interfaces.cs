using System;

namespace TortaRen.Engine.Audio
{
    /// <summary>A source of 16-bit 44.1 kHz stereo PCM (see <see cref="Pcm"/>), read from the start.</summary>
    internal interface IPcmSource : IDisposable
    {
        long Length { get; }
        long Position { get; }
        int Read(byte[] buffer, int offset, int count);
        void Seek(long bytePosition);
    }

    /// <summary>Where a ripped track goes: PCM in, a finished file after Finish.</summary>
    internal interface IAudioWriter : IDisposable
    {
        void Write(byte[] pcm, int count);
        void Finish();
    }
}
