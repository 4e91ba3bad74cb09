using System;
using System.Collections.Generic;

namespace TortaRen.Engine.Audio
{
    // The common currency of the audio pipeline: 16-bit stereo PCM at 44.1 kHz, the format
    // of a Red Book track.

    internal static class Pcm
    {
        public const int Rate = 44100;
        public const int BytesPerSecond = Rate * 2 * 2;   // 176400

        public static string Time(long bytes)
        {
            return UI.Theme.Time((int)(bytes / BytesPerSecond));
        }
    }

    /// <summary>
    /// Converts float PCM (as delivered by the decoders) to 16-bit stereo and re-times it to
    /// 44.1 kHz with linear interpolation.
    /// </summary>
    internal class Resampler
    {
        private readonly int inRate, inChannels;
        private readonly double step;          // input frames per output frame
        private double t;                      // next output instant, in input frames
        private float histL, histR;            // last frame of the previous block
        public Resampler(int rate, int channels)
        {
            inRate = rate;
            inChannels = Math.Max(1, channels);
            step = rate / (double)Pcm.Rate;
        }

        public void Reset() { t = 0; }

        private float At(float[] input, int frame, int ch)
        {
            if (frame < 0) return ch == 0 ? histL : histR;
            int c = inChannels == 1 ? 0 : ch;                 // mono duplicates
            return input[frame * inChannels + c];
        }

        public void Process(float[] input, int samples, List<byte> output)
        {
            int frames = samples / inChannels;
            if (frames == 0) return;

            if (inRate == Pcm.Rate)
            {
                for (int i = 0; i < frames; i++)
                    { Put(output, At(input, i, 0)); Put(output, At(input, i, 1)); }
            }
            else
            {
                while (true)
                {
                    int i0 = (int)Math.Floor(t);
                    if (i0 + 1 >= frames) break;
                    if (i0 < -1) { t = -1; i0 = -1; }         // defensive
                    float f = (float)(t - i0);
                    float l0 = At(input, i0, 0), r0 = At(input, i0, 1);
                    Put(output, l0 + (At(input, i0 + 1, 0) - l0) * f);
                    Put(output, r0 + (At(input, i0 + 1, 1) - r0) * f);
                    t += step;
                }
                t -= frames;                           // keep state bounded & carry leftover
            }
            histL = At(input, frames - 1, 0);
            histR = At(input, frames - 1, 1);
        }

        private static void Put(List<byte> o, float v)
        {
            int s = (int)Math.Round(v * 32767f);
            if (s > 32767) s = 32767; else if (s < -32768) s = -32768;
            o.Add((byte)s); o.Add((byte)(s >> 8));
        }
    }
}
