/*
 * Encodes interleaved 16-bit stereo PCM into a FLAC file as bytes arrive. The constructor writes
 * the stream marker, a zeroed STREAMINFO placeholder and a VORBIS_COMMENT block; Write splits
 * samples into left and right buffers and hands each full block to EncodeFrame, which picks a
 * channel assignment by estimated residual size and writes each channel as a constant, verbatim or
 * fixed-predictor subframe. Frames are built in a BitWriter and written whole with their CRCs,
 * while counts of samples, frames and min/max frame size accumulate. Finish encodes the partial
 * last block and seeks back to fill STREAMINFO and the MD5 of all bytes passed to Write.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TortaRen.Engine.Audio
{
    // A FLAC encoder: pick, per frame, the channel pair (or mid/side) and the fixed-predictor
    // order that codes it smallest, write that residual through Rice coding.

    /// <summary>
    /// Writes 16-bit 44.1 kHz stereo FLAC: 4096-sample frames, with the cheapest of
    /// left/right, left-side, side-right or mid-side per frame, fixed predictors of order 0–4
    /// on each channel, and exact Rice partition optimization. Tags travel in
    /// VORBIS_COMMENT; the STREAMINFO MD5 covers the decoded PCM.
    /// </summary>
    internal sealed class FlacWriter : IAudioWriter
    {
        private const int Block = 4096;
        /// <summary>
        /// Highest fixed-predictor order; Subframe also tries a predictor only on blocks longer
        /// than this.
        /// </summary>
        private static readonly int MaxOrder = 4;

        private readonly FileStream fs;
        /// <summary>
        /// The current block's samples as sign-extended ints; fill counts how many are valid.
        /// </summary>
        private readonly int[] bufL = new int[Block], bufR = new int[Block];
        private int fill;
        private long totalSamples;
        private long frameNo;
        /// <summary>
        /// minFrame starts at int.MaxValue so the first frame always lowers it; Finish writes 0 if
        /// no frame was encoded.
        /// </summary>
        private int minFrame = int.MaxValue, maxFrame;
        private readonly MD5 md5 = MD5.Create();
        /// <summary>
        /// File offset of the 34-byte STREAMINFO body that Finish overwrites.
        /// </summary>
        private readonly long streamInfoPos;

        // A leftover byte from an odd block (never happens with 4-byte blocks; kept safe).
        private byte leftover;
        private bool hasLeftover;

        public FlacWriter(string path, TrackTags tags)
        {
            fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
            fs.Write(Encoding.ASCII.GetBytes("fLaC"), 0, 4);

            // STREAMINFO (34 bytes after its block header) - not last; rewritten at the end
            // once the MD5 and the exact frame sizes are known.
            WriteBlockHeader(false, 0, 34);
            // Taken right after the 4-byte block header, so it points at the first placeholder
            // byte.
            streamInfoPos = fs.Position;
            fs.Write(new byte[34], 0, 34);

            // VORBIS_COMMENT.
            var vc = new MemoryStream();
            // Each Vorbis comment string is a 32-bit length then its UTF-8 bytes, with no
            // terminator; BitConverter writes the length in host byte order, which the format
            // expects to be little-endian.
            Action<string> str = s =>
            {
                byte[] b = Encoding.UTF8.GetBytes(s);
                vc.Write(BitConverter.GetBytes(b.Length), 0, 4);
                vc.Write(b, 0, b.Length);
            };
            // The vendor string comes first, ahead of the field count.
            str("disc-writer.example");
            var fields = new System.Collections.Generic.List<string>();
            if (tags != null)
            {
                if (!string.IsNullOrEmpty(tags.Title)) fields.Add("TITLE=" + tags.Title);
                if (!string.IsNullOrEmpty(tags.Artist)) fields.Add("ARTIST=" + tags.Artist);
                if (!string.IsNullOrEmpty(tags.Album)) fields.Add("ALBUM=" + tags.Album);
                if (!string.IsNullOrEmpty(tags.Year)) fields.Add("DATE=" + tags.Year);
                if (tags.Number > 0) fields.Add("TRACKNUMBER=" + tags.Number);
                if (tags.Total > 0) fields.Add("TRACKTOTAL=" + tags.Total);
            }
            vc.Write(BitConverter.GetBytes(fields.Count), 0, 4);
            foreach (var f in fields) str(f);
            // Type 4 with the last flag set, so this block ends the metadata and audio frames
            // follow directly; its length is the byte count of vc.
            WriteBlockHeader(true, 4, (int)vc.Length);
            vc.WriteTo(fs);
        }

        private void WriteBlockHeader(bool last, int type, int len)
        {
            // One byte carries the last-block flag in the top bit and the type in the low 7 bits;
            // the length follows as 24 bits big-endian, so 34 becomes 00 00 22 in hex.
            fs.WriteByte((byte)((last ? 0x80 : 0) | type));
            fs.WriteByte((byte)(len >> 16));
            fs.WriteByte((byte)(len >> 8));
            fs.WriteByte((byte)len);
        }

        public void Write(byte[] pcm, int count)
        {
            // The MD5 runs over the bytes exactly as given, which for this input is the
            // interleaved little-endian 16-bit sample layout the STREAMINFO MD5 is defined over.
            md5.TransformBlock(pcm, 0, count, null, 0);
            int i = 0;
            if (hasLeftover) throw new InvalidOperationException("PCM blocks must be multiples of 4 bytes.");
            for (; i + 3 < count; i += 4)
            {
                // The short cast sign-extends the little-endian pair: bytes 0xFF, 0xFF give -1,
                // and 0x00, 0x80 give -32768.
                bufL[fill] = (short)(pcm[i] | (pcm[i + 1] << 8));
                bufR[fill] = (short)(pcm[i + 2] | (pcm[i + 3] << 8));
                fill++;
                if (fill == Block)
                {
                    // A frame is encoded as soon as the block fills, so at most one block is held
                    // in memory.
                    EncodeFrame(Block);
                    fill = 0;
                }
            }
            if (i < count) { leftover = pcm[i]; hasLeftover = true; }
        }

        public void Finish()
        {
            // A final partial block of 1 to 4095 samples becomes a shorter frame.
            if (fill > 0) { EncodeFrame(fill); fill = 0; }
            md5.TransformFinalBlock(new byte[0], 0, 0);

            // Rewrite STREAMINFO with the real numbers.
            var s = new BitWriter();
            // Minimum and maximum block size are both written as 4096, even when the last frame is
            // shorter.
            s.Write(Block, 16); s.Write(Block, 16);
            s.Write(minFrame == int.MaxValue ? 0 : minFrame, 24);
            s.Write(maxFrame, 24);
            s.Write(Pcm.Rate, 20);
            s.Write(2 - 1, 3);
            s.Write(16 - 1, 5);
            // The 36-bit total sample count splits into its top 4 and low 32 bits; the fields add
            // up to 144 bits, or 18 bytes, and with the 16-byte MD5 they fill the 34 reserved
            // bytes.
            s.Write((int)((totalSamples >> 32) & 0xF), 4);
            s.Write((int)(totalSamples & 0xFFFFFFFF), 32);
            byte[] info = s.ToArray();
            fs.Flush();
            fs.Position = streamInfoPos;
            fs.Write(info, 0, info.Length);
            fs.Write(md5.Hash, 0, 16);
            fs.Flush();
        }

        public void Dispose()
        {
            fs.Dispose();
            md5.Dispose();
        }

        // ------------------------------------------------------------------
        private void EncodeFrame(int n)
        {
            // mid and side are built for every frame, even when independent stereo wins.
            var mid = new int[n];
            var side = new int[n];
            for (int i = 0; i < n; i++)
            {
                int l = bufL[i], r = bufR[i];
                side[i] = l - r;
                // side = l - r needs 17 bits, from -65535 to 65535; mid floors the average, and
                // the dropped low bit is restored from the parity of side. Example: l = 3 and r =
                // -2 give side 5 and mid 0.
                mid[i] = (l + r) >> 1;
            }

            // Estimate each channel assignment by total absolute residual.
            long costLR = Estimate(bufL, n) + Estimate(bufR, n);
            long costLS = Estimate(bufL, n) + Estimate(side, n);
            long costRS = Estimate(bufR, n) + Estimate(side, n);
            long costMS = Estimate(mid, n) + Estimate(side, n);
            // Ties keep the earlier choice, so independent stereo wins when all costs are equal;
            // codes 8, 9 and 10 are left/side, side/right and mid/side.
            int assign = 1; long best = costLR;           // 1: independent stereo; 8..10: stereo modes
            if (costLS < best) { best = costLS; assign = 8; }
            if (costRS < best) { best = costRS; assign = 9; }
            if (costMS < best) { best = costMS; assign = 10; }

            var w = new BitWriter();
            w.Write(0xFFF8, 16);                    // sync 11111111111110 + blocking strategy 0
            // Code 0xC means 4096 samples; 0x7 means the size minus one follows as 16 bits after
            // the frame number.
            w.Write(n == Block ? 0xC : 0x7, 4);     // block size class
            w.Write(9, 4);                          // 44.1 kHz
            w.Write(assign & 0xF, 4);               // channel assignment
            w.Write(0x4, 3);                        // 16 bits per sample
            w.Write(0, 1);                          // reserved
            WriteUtf8(w, frameNo);
            if (n != Block) w.Write(n - 1, 16);
            // The header is whole bytes here (32 bits, the frame-number bytes and an optional 16
            // bits), so the CRC-8 covers exactly the header, sync code included.
            byte crc8 = Crc8(w.ToArray());
            w.Write(crc8, 8);

            // Side channels are coded with 17 bits per sample because their range exceeds 16 bits.
            if (assign == 1) { Subframe(w, bufL, n, 16); Subframe(w, bufR, n, 16); }
            else if (assign == 8) { Subframe(w, bufL, n, 16); Subframe(w, side, n, 17); }
            else if (assign == 9) { Subframe(w, side, n, 17); Subframe(w, bufR, n, 16); }
            else { Subframe(w, mid, n, 16); Subframe(w, side, n, 17); }

            // Pads to a byte boundary before the CRC-16, which covers the whole frame from the
            // sync code through the padding and is stored big-endian after it.
            w.AlignByte();
            byte[] frame = w.ToArray();
            ushort crc16 = Crc16(frame);
            fs.Write(frame, 0, frame.Length);
            fs.WriteByte((byte)(crc16 >> 8));
            fs.WriteByte((byte)crc16);

            // Frame sizes for STREAMINFO include the 2 CRC bytes.
            int len = frame.Length + 2;
            if (len < minFrame) minFrame = len;
            if (len > maxFrame) maxFrame = len;
            totalSamples += n;
            frameNo++;
        }

        // UTF-8-like coding of the frame number (up to 36 bits).
        private static void WriteUtf8(BitWriter w, long v)
        {
            // Values below 128 take one byte; larger ones use a lead byte with one 1 bit per byte
            // used, then continuation bytes tagged 10 carrying 6 bits each. Example 200: extra 2,
            // lead 0xC0 | 3 = 0xC3, then 0x80 | 8 = 0x88.
            if (v < 0x80) { w.Write((int)v, 8); return; }
            int extra = v < 0x800 ? 2 : v < 0x10000 ? 3 : v < 0x200000 ? 4 : v < 0x4000000 ? 5 : v < 0x80000000L ? 6 : 7;
            int shift = (extra - 1) * 6;
            // With 7 bytes the lead is 0xFE and holds no payload bits, since six continuation
            // bytes carry all 36.
            int mask = extra == 7 ? 0xFE : (0xFF00 >> extra) & 0xFF;
            w.Write(mask | (int)(v >> shift), 8);
            shift -= 6;
            for (; shift >= 0; shift -= 6)
                w.Write(0x80 | (int)((v >> shift) & 0x3F), 8);
        }

        // ------------------------------------------------------------------
        // Residual under fixed predictor of the given order.
        private static void Residual(int[] x, int n, int order, int[] r)
        {
            // Entries below order are left untouched; Subframe writes those samples verbatim as
            // warm-up instead.
            for (int i = order; i < n; i++)
                switch (order)
                {
                    // The coefficients are binomial differences: order 2 is the second difference,
                    // so the samples 1, 4, 9 give 9 - 8 + 1 = 2.
                    case 0: r[i] = x[i]; break;
                    case 1: r[i] = x[i] - x[i - 1]; break;
                    case 2: r[i] = x[i] - 2 * x[i - 1] + x[i - 2]; break;
                    case 3: r[i] = x[i] - 3 * x[i - 1] + 3 * x[i - 2] - x[i - 3]; break;
                    default: r[i] = x[i] - 4 * x[i - 1] + 6 * x[i - 2] - 4 * x[i - 3] + x[i - 4]; break;
                }
        }

        /// <summary>
        /// Applies the same predictors as Residual but only sums absolute values without storing
        /// them; this sum is the size proxy for choosing both order and channel assignment.
        /// </summary>
        private static long AbsSum(int[] x, int n, int order)
        {
            long s = 0;
            for (int i = order; i < n; i++)
            {
                int v;
                switch (order)
                {
                    case 0: v = x[i]; break;
                    case 1: v = x[i] - x[i - 1]; break;
                    case 2: v = x[i] - 2 * x[i - 1] + x[i - 2]; break;
                    case 3: v = x[i] - 3 * x[i - 1] + 3 * x[i - 2] - x[i - 3]; break;
                    default: v = x[i] - 4 * x[i - 1] + 6 * x[i - 2] - 4 * x[i - 3] + x[i - 4]; break;
                }
                s += Math.Abs((long)v);
            }
            return s;
        }

        private static int BestOrder(int[] x, int n)
        {
            int best = 0; long cost = long.MaxValue;
            // Orders above n - 1 are skipped so at least one residual exists, and ties keep the
            // lower order; n = 1 tries only order 0.
            for (int o = 0; o <= Math.Min(MaxOrder, n - 1); o++)
            {
                long c = AbsSum(x, n, o);
                if (c < cost) { cost = c; best = o; }
            }
            return best;
        }

        private static long Estimate(int[] x, int n)
        {
            return AbsSum(x, n, BestOrder(x, n));
        }

        // ------------------------------------------------------------------
        private static void Subframe(BitWriter w, int[] x, int n, int bps)
        {
            bool constant = true;
            // A block whose samples all equal the first is written as one value at bps bits.
            for (int i = 1; i < n && constant; i++) if (x[i] != x[0]) constant = false;
            if (constant)
            {
                w.Write(0, 1);          // zero padding
                w.Write(0, 6);          // CONSTANT
                w.Write(0, 1);          // no wasted bits
                w.WriteSigned(x[0], bps);
                return;
            }

            // Blocks of 4 or fewer samples use order 0.
            int order = n > MaxOrder ? BestOrder(x, n) : 0;
            var res = new int[n];
            Residual(x, n, order, res);

            // Rice partition optimization: 2^k partitions, keep the cheapest.
            int bestPo = 0;
            long bestCost = long.MaxValue;
            int[] bestParams = null;
            for (int po = 0; po <= 6; po++)
            {
                int parts = 1 << po;
                // The split stops at the first partition count that does not divide n or whose
                // partitions would not extend past the warm-up; n = 4096 reaches 64 partitions,
                // while n = 1000 stops at 8 because 1000 is not divisible by 16.
                if (n % parts != 0 || (n >> po) <= order) break;
                var ks = new int[parts];
                long cost = 0;
                for (int p = 0; p < parts; p++)
                {
                    // The first partition starts after the warm-up samples, so with order 2 and 64
                    // partitions of 64 it codes 62 residuals.
                    int start = p == 0 ? order : p * (n >> po);
                    int end = (p + 1) * (n >> po);
                    int k;
                    cost += PartitionCost(res, start, end, out k) + 4; // 4 bits for the parameter
                    ks[p] = k;
                }
                if (cost < bestCost) { bestCost = cost; bestPo = po; bestParams = ks; }
            }

            // VERBATIM against FIXED subframe cost.
            long verbCost = (long)n * bps;
            // Adds 6 bits for the coding method and partition order, plus the warm-up samples at
            // bps bits each; the 8-bit subframe header is common to both kinds and left out, and a
            // tie goes to verbatim.
            long fixedCost = bestCost + 6 + (long)order * bps;
            if (verbCost <= fixedCost)
            {
                w.Write(0, 1); w.Write(1, 6); w.Write(0, 1);     // VERBATIM
                for (int i = 0; i < n; i++) w.WriteSigned(x[i], bps);
                return;
            }

            w.Write(0, 1);
            w.Write(8 + order, 6);   // FIXED
            w.Write(0, 1);
            for (int i = 0; i < order; i++) w.WriteSigned(x[i], bps);   // warm-up samples
            // Method 0 means 4-bit Rice parameters, which is why PartitionCost keeps k at 14 or
            // below.
            w.Write(0, 2);                         // partitioned Rice, 4-bit parameters
            w.Write(bestPo, 4);
            int pcount = 1 << bestPo;
            for (int p = 0; p < pcount; p++)
            {
                int start = p == 0 ? order : p * (n >> bestPo);
                int end = (p + 1) * (n >> bestPo);
                int k = bestParams[p];
                w.Write(k, 4);
                for (int i = start; i < end; i++)
                {
                    // Zigzag folds signed residuals to unsigned, so 0, -1, 1, -2 become 0, 1, 2,
                    // 3; the quotient u >> k goes out in unary, then the low k bits. Example u =
                    // 13, k = 2: three zeros and a 1, then the bits 01.
                    uint u = (uint)(res[i] << 1 ^ res[i] >> 31);
                    w.WriteUnary((int)(u >> k));
                    if (k > 0) w.Write((int)u & ((1 << k) - 1), k);
                }
            }
        }

        // Exact cost of one Rice partition, and the k that minimizes it.
        private static long PartitionCost(int[] r, int start, int end, out int bestK)
        {
            long sum = 0;
            int cnt = end - start;
            // Summed in the same zigzag form to get an average magnitude.
            for (int i = start; i < end; i++) sum += (uint)(r[i] << 1 ^ r[i] >> 31);
            int guess = 0;
            if (cnt > 0)
                for (long avg = sum / cnt; guess < 14 && (1L << (guess + 1)) <= avg; guess++) ;
            long bestCost = long.MaxValue;
            bestK = 0;
            // Only guess - 1 to guess + 1, clipped to 0 through 14, are costed, so 5, 6 and 7 for
            // guess 6.
            for (int k = Math.Max(0, guess - 1); k <= Math.Min(14, guess + 1); k++)
            {
                // Each value costs k low bits and a unary terminator, plus u >> k zeros added
                // below.
                long cost = (long)cnt * (k + 1);
                for (int i = start; i < end; i++)
                {
                    uint u = (uint)(r[i] << 1 ^ r[i] >> 31);
                    cost += u >> k;
                }
                if (cost < bestCost) { bestCost = cost; bestK = k; }
            }
            return bestCost;
        }

        // ------------------------------------------------------------------
        private static byte Crc8(byte[] d)
        {
            // Polynomial 0x07, initial value 0, most significant bit first.
            int c = 0;
            foreach (byte b in d)
            {
                c ^= b;
                for (int i = 0; i < 8; i++)
                    c = (c & 0x80) != 0 ? ((c << 1) ^ 0x07) & 0xFF : (c << 1) & 0xFF;
            }
            return (byte)c;
        }

        private static ushort Crc16(byte[] d)
        {
            // Polynomial 0x8005, initial value 0, most significant bit first; each byte enters the
            // high 8 bits.
            int c = 0;
            foreach (byte b in d)
            {
                c ^= b << 8;
                for (int i = 0; i < 8; i++)
                    c = (c & 0x8000) != 0 ? ((c << 1) ^ 0x8005) & 0xFFFF : (c << 1) & 0xFFFF;
            }
            return (ushort)c;
        }

        // ------------------------------------------------------------------
        private sealed class BitWriter
        {
            // Bits collect in memory; the finished frame is written to the file in one piece.
            private byte[] buf = new byte[1 << 16];
            private int len;
            /// <summary>
            /// Pending bits sit in the low part of acc; bits counts them and stays below 8 between
            /// calls.
            /// </summary>
            private ulong acc;
            private int bits;

            // Emits one finished byte - shared by bit-granular and byte-block writes.
            private void Push(byte b)
            {
                // Doubling keeps repeated appends cheap on average.
                if (len == buf.Length) Array.Resize(ref buf, buf.Length * 2);
                buf[len++] = b;
            }

            public void Write(int value, int n)
            {
                if (n == 0) return;
                if (n > 32) throw new ArgumentOutOfRangeException("n");
                // The value is masked to its low n bits, so negative numbers go out as n-bit two's
                // complement: -1 with n = 17 writes 17 ones. At most 7 carried bits plus 32 new
                // ones fit in the 64-bit accumulator.
                acc = (acc << n) | (uint)value & (1UL << n) - 1;
                bits += n;
                // Completed bytes are taken from the top of the pending bits, most significant
                // first.
                while (bits >= 8)
                {
                    bits -= 8;
                    Push((byte)(acc >> bits));
                }
            }

            public void WriteSigned(int value, int n)
            {
                // Same as Write, whose masking already yields two's complement at width n.
                Write(value, n);
            }

            public void WriteUnary(int zeros)
            {
                // Long runs go out 32 zeros at a time because Write takes at most 32 bits; the
                // last call writes the remaining zeros and the terminating 1 as one field, so
                // zeros = 3 writes 0001.
                while (zeros >= 32) { Write(0, 32); zeros -= 32; }
                Write(1, zeros + 1);
            }

            public void AlignByte()
            {
                // Pads with zero bits and does nothing when already aligned.
                if (bits > 0) Write(0, 8 - bits);
            }

            public byte[] ToArray()
            {
                // Copies only finished bytes; bits still in the accumulator are left out, so
                // callers align first when the tail matters.
                var o = new byte[len];
                Buffer.BlockCopy(buf, 0, o, 0, len);
                return o;
            }
        }
    }
}
