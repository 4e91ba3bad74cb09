/*
 * Covers playing a WAV through the player bar, the FLAC, WAV, ID3 and MP3 rip writers, naming a
 * disc through a MusicBrainz lookup, resampling, and refusing an undecodable WAV. Pcm makes
 * repeatable 16-bit stereo samples and Wav wraps bytes in a 44-byte RIFF header. WriteInSectors
 * feeds a writer the way a rip does, and Flac runs the flac command-line tool on the result. The
 * MusicBrainz test starts a local HttpListener on a free port, served by Serve on a background
 * thread. A second AppDomain, whose configuration names that port, runs the lookups and shares the
 * list of requested paths with the test under a lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using TortaRen.Engine.Audio;
using TortaRen.UI;
using Xunit;

namespace TortaRen.Tests
{
    public class AudioTests
    {
        // ----- AUDIO CD: listening

        [Fact]
        public void AudioToolPlaysAWavToItsEnd()
        {
            using (var dir = new TempDir())
            {
                // Pcm gives 4 bytes per frame, so 6615 frames make 26460 bytes, which is 13230
                // mono 16-bit samples at 22050 Hz.
                string wav = dir.File("song.wav", Wav(22050, 1, Pcm(6615)));   // 0.6 s of 22.05 kHz mono
                var ended = new ManualResetEventSlim();
                // The handler is kept in h so the finally block can detach it; PlayerBar.Player is
                // reached through the type, so a handler left attached would also fire in later
                // tests.
                EventHandler h = (s, e) => ended.Set();
                PlayerBar.Player.Ended += h;
                MainForm f = Ui.Do(() => { var m = new MainForm(null); m.Show(); return m; });
                try
                {
                    var tool = Ui.Do(() => Ui.Find<AudioTool>(f));
                    Ui.Do(() => tool.OpenFile(wav));
                    // Waiting for the duration column shows the file has been opened and measured;
                    // the 0.6 s file is expected to show as 0:01.
                    Ui.Wait(() => Ui.Find<FileList>(tool).Items[0].SubItems[2].Text == "0:01");
                    // The clock starts just before playback so that Elapsed covers the whole play.
                    var clock = Stopwatch.StartNew();
                    // what the player bar's play button does while nothing plays
                    Ui.Do(() => Ui.Find<PlayerBar>(tool).PlaySelected());
                    Assert.True(ended.Wait(TimeSpan.FromSeconds(60)));
                    // The 0.5 s floor sits just under the 0.6 s length, so an Ended raised at
                    // once, without real-time playback, fails here.
                    Assert.True(clock.Elapsed.TotalSeconds >= 0.5, "played in " + clock.Elapsed);
                    Assert.Null(PlayerBar.Player.Error);
                    // The player's Tag is expected to be a pair whose first item is the tool that
                    // started playback.
                    Assert.Same(tool, ((Tuple<object, object>)PlayerBar.Player.Tag).Item1);
                }
                finally
                {
                    PlayerBar.Player.Ended -= h;
                    // Stop runs even after a failed assertion, so no playback carries over into
                    // the next test.
                    PlayerBar.Player.Stop();
                    Ui.Do(() => f.Dispose());
                }
            }
        }

        // ----- RIP CD: the writers and the names (reading a CD needs Windows)

        [Fact]
        public void FlacDecodesToThePcmAndCarriesItsMd5()
        {
            using (var dir = new TempDir())
            {
                // 26000 frames span blocks 0 to 6 of 4096 frames, so every one of Pcm's six
                // patterns is encoded, then part of the first pattern again.
                byte[] pcm = Pcm(26000);
                string flac = dir["t.flac"];
                using (var w = new FlacWriter(flac, new TrackTags { Title = "Song", Artist = "Band", Number = 1, Total = 2 }))
                {
                    WriteInSectors(w, pcm);
                    w.Finish();
                }
                // Flac returns an empty string only on exit code 0 with nothing on stderr.
                Assert.Equal("", Flac("-t \"" + flac + "\""));          // frames, CRCs and the MD5 check out
                string raw = dir["t.raw"];
                // Decoding to raw signed little-endian samples must give back exactly the bytes
                // that were written.
                Assert.Equal("", Flac("-d --force-raw-format --endian=little --sign=signed -o \"" + raw + "\" \"" + flac + "\""));
                Assert.Equal(pcm, File.ReadAllBytes(raw));
                // The MD5 of the samples sits in STREAMINFO: 4 bytes of "fLaC" and a 4-byte block
                // header give 8, and 18 more bytes of sizes, rate, channels, bits and sample count
                // come before its 16 bytes.
                using (var md5 = MD5.Create())
                    Assert.Equal(md5.ComputeHash(pcm), File.ReadAllBytes(flac).Skip(8 + 18).Take(16).ToArray());
            }
        }

        [Fact]
        public void WavHasItsHeaderAndTheSameBytes()
        {
            using (var dir = new TempDir())
            {
                byte[] pcm = Pcm(3000);
                using (var w = new WavWriter(dir["t.wav"]))
                {
                    // 3000 frames are 12000 bytes, written as one 7056-byte piece and one of 4944.
                    WriteInSectors(w, pcm);
                    w.Finish();
                }
                // the canonical 44-byte header of 16-bit 44.1 kHz stereo PCM, then the bytes as written
                Assert.Equal(Wav(44100, 2, pcm), File.ReadAllBytes(dir["t.wav"]));
            }
        }

        [Fact]
        public void Id3TagCarriesTheTitlesWithASynchsafeSize()
        {
            byte[] tag = Id3.Build(new TrackTags { Title = "Über Alles", Artist = "The Band", Album = "Live", Number = 3, Total = 12 });
            Assert.Equal("ID3", Encoding.ASCII.GetString(tag, 0, 3));
            // Byte 3 is the major version, so the tag must be ID3v2.3.
            Assert.Equal(3, tag[3]);
            // A synchsafe size uses only 7 bits of each of its four bytes.
            Assert.True(tag.Skip(6).Take(4).All(b => b < 0x80));
            // The size counts everything after the 10-byte header; a 300-byte body, for example,
            // is stored as 0, 0, 2, 44 (2 * 128 + 44).
            Assert.Equal(tag.Length - 10, tag[6] << 21 | tag[7] << 14 | tag[8] << 7 | tag[9]);
            var frames = new Dictionary<string, string>();
            // Frames are walked until fewer than a frame header's 10 bytes remain or a zero byte
            // starts the padding.
            for (int p = 10; p + 10 <= tag.Length && tag[p] != 0; )
            {
                // In v2.3 a frame's size is a plain big-endian 32-bit number, not synchsafe like
                // the tag's.
                int n = tag[p + 4] << 24 | tag[p + 5] << 16 | tag[p + 6] << 8 | tag[p + 7];
                Assert.Equal(new byte[] { 1, 0xFF, 0xFE }, tag.Skip(p + 10).Take(3).ToArray());   // UTF-16 with its BOM
                // The text follows the encoding byte and the FF FE byte-order mark, so its n - 3
                // bytes are read as UTF-16LE; a terminating null would make the equality checks
                // below fail.
                frames[Encoding.ASCII.GetString(tag, p, 4)] = Encoding.Unicode.GetString(tag, p + 13, n - 3);
                p += 10 + n;
            }
            Assert.Equal("Über Alles", frames["TIT2"]);
            Assert.Equal("The Band", frames["TPE1"]);
            Assert.Equal("Live", frames["TALB"]);
            // TRCK carries the track number and the total, separated by a slash.
            Assert.Equal("3/12", frames["TRCK"]);
        }

        [Fact]
        public void Mp3SaysThereIsNoEncoder()
        {
            using (var dir = new TempDir())
            {
                var ex = Assert.Throws<IOException>(() => new Mp3Writer(dir["t.mp3"], 192, new TrackTags { Title = "Song" }));
                Assert.Equal("This Windows has no MP3 encoder. Choose FLAC or WAV.", ex.Message);
                // The failed constructor must leave no file behind in the folder.
                Assert.Empty(Directory.GetFiles(dir.Path));
            }
        }

        // the table of contents of the MusicBrainz documentation's example CD (Disc ID Calculation)
        const string DocId = "49HHV7Eb8UKF3aQiNmu1GR8vKTY-";
        /// <summary>
        /// Track starts in sectors, counted without the 150-sector (2 s at 75 sectors per second)
        /// pregap that the id calculation adds back.
        /// </summary>
        static readonly int[] DocStarts = { 0, 15213, 32164, 46442, 63264, 80339 };
        const int DocLeadOut = 95312;

        [Fact]
        public void MusicBrainzNamesTheDiscByItsId()
        {
            // Tracks 1 to 6, with the lead-out and every start moved by the 150-sector pregap,
            // must yield DocId.
            Assert.Equal(DocId, MusicBrainz.DiscId(1, 6, DocLeadOut + 150, DocStarts.Select(s => s + 150).ToList()));

            // Binding to port 0 makes the system pick a free port, which is released so
            // HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            var asked = new List<string>();
            // A background thread does not keep the test process alive; Serve returns once Close
            // makes GetContext throw.
            new Thread(() => Serve(http, asked)) { IsBackground = true }.Start();
            using (var dir = new TempDir())
            {
                // the "MusicBrainz" setting, read on each lookup, names the listener
                string config = dir.File("app.config", Encoding.UTF8.GetBytes("<configuration><appSettings><add key=\"MusicBrainz\" value=\"http://127.0.0.1:"
                    + port + "\" /></appSettings></configuration>"));
                // The lookup runs in its own domain so the configuration file applies there alone;
                // ApplicationBase lets that domain load this assembly and the engine.
                var domain = AppDomain.CreateDomain("MusicBrainz", null, new AppDomainSetup
                    { ApplicationBase = Path.GetDirectoryName(typeof(AudioTests).Assembly.Location), ConfigurationFile = config });
                try
                {
                    // Names derives from MarshalByRefObject, so Lookup runs inside the new domain
                    // and only the string array crosses back.
                    var names = (Names)domain.CreateInstanceAndUnwrap(typeof(Names).Assembly.FullName, typeof(Names).FullName);
                    // with a data track after the audio (CD-Extra), which is no part of the id
                    Assert.Equal(new[] { "True", "Ann & Bob", "Songs", "1994", "One", "Two", "Three", "Four", "Five", "Six", null },
                        names.Lookup(DocLeadOut, true));
                    // another lead-out: another id, unknown to the service
                    Assert.Equal(new[] { "False" }.Concat(new string[9]), names.Lookup(DocLeadOut - 75, false));
                    // One request per lookup; the second lookup reports False after the 404
                    // without raising.
                    lock (asked) Assert.Equal(2, asked.Count);      // the miss was the service's 404
                }
                finally
                {
                    // The domain is unloaded before the listener is closed, which also ends
                    // Serve's loop.
                    AppDomain.Unload(domain);
                    http.Close();
                }
            }
        }

        /// <summary>Lookups in an application domain whose configuration file is the test's.</summary>
        public sealed class Names : MarshalByRefObject
        {
            /// <summary>
            /// Returns found, artist, album and year, then one title per track: 4 + 7 = 11 entries
            /// with the data track, 4 + 6 = 10 without.
            /// </summary>
            public string[] Lookup(int leadOut, bool dataTrack)
            {
                var cd = new CdInfo();
                for (int i = 0; i < DocStarts.Length; i++)
                    cd.Tracks.Add(new CdTrack { Number = i + 1, IsAudio = true, Start = DocStarts[i],
                        Sectors = (i + 1 < DocStarts.Length ? DocStarts[i + 1] : leadOut) - DocStarts[i] });
                // The data track starts past the audio lead-out and is not marked IsAudio, so the
                // expected result is still the answer for DocId, and its title stays null.
                if (dataTrack) cd.Tracks.Add(new CdTrack { Number = 7, Start = leadOut + 11400, Sectors = 3000 });
                bool found = MusicBrainz.Lookup(cd);
                return new[] { found.ToString(), cd.Artist, cd.Album, cd.Year }.Concat(cd.Tracks.Select(t => t.Title)).ToArray();
            }
        }

        // the web service: the release of a set of two discs for the documentation's id, 404 for any other
        static void Serve(HttpListener http, List<string> asked)
        {
            // The release holds two media; only the second lists DocId, so a lookup that takes the
            // first would return "Wrong". The artist is expected as the credit names joined with
            // their joinphrase, "Ann & Bob", and the year as the first four characters of the
            // date.
            const string json = @"{""releases"":[{""title"":""Songs"",""date"":""1994-05-02"",
                ""artist-credit"":[{""name"":""Ann"",""joinphrase"":"" & ""},{""name"":""Bob""}],
                ""media"":[{""discs"":[{""id"":""other""}],""tracks"":[{""title"":""Wrong""}]},
                  {""discs"":[{""id"":""" + DocId + @"""}],""tracks"":[{""title"":""One""},{""title"":""Two""},
                  {""title"":""Three""},{""title"":""Four""},{""title"":""Five""},{""title"":""Six""}]}]}]}";
            while (true)
            {
                HttpListenerContext c;
                // Closing the listener makes GetContext throw, which ends the thread.
                try { c = http.GetContext(); } catch { return; }
                // Recorded under the lock that the test also takes when it counts the requests.
                lock (asked) asked.Add(c.Request.Url.AbsolutePath);
                // Only the exact disc id path for DocId gets the release; every other path gets
                // the 404 body.
                bool hit = c.Request.Url.AbsolutePath == "/ws/2/discid/" + DocId;
                byte[] body = Encoding.UTF8.GetBytes(hit ? json : "{\"error\":\"Not Found\"}");
                c.Response.StatusCode = hit ? 200 : 404;
                c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        }

        // ----- the rules they rest on

        [Fact]
        public void ResamplerMakes48kHzMonoCdStereo()
        {
            // a second of a rising ramp, in the stand-in decoder's blocks
            var r = new Resampler(48000, 1);
            // 48000 samples arrive as 11 full blocks of 4096 and a last one of 2944.
            var output = new List<byte>();
            var block = new float[4096];
            for (int start = 0; start < 48000; start += block.Length)
            {
                int n = Math.Min(block.Length, 48000 - start);
                // The ramp rises from 0 toward 0.9, so it never reaches full scale.
                for (int i = 0; i < n; i++) block[i] = (start + i) * 0.9f / 48000;
                r.Process(block, n, output);
            }
            byte[] b = output.ToArray();
            // Each output frame is 4 bytes: two 16-bit channels.
            int frames = b.Length / 4;
            // One second at 48 kHz must come out as 44100 frames, or one fewer at the end of the
            // stream.
            Assert.InRange(frames, 44099, 44100);
            double worst = 0;
            for (int j = 0; j < frames; j++)
            {
                short left = BitConverter.ToInt16(b, j * 4), right = BitConverter.ToInt16(b, j * 4 + 2);
                // The mono input is copied to both channels.
                Assert.Equal(left, right);
                // frame j: the ramp at j / 44100 s
                worst = Math.Max(worst, Math.Abs(left - 0.9 * j / 44100 * 32767));
            }
            // Each sample may be at most 2 off its ideal value; at j = 22050 that value is 0.9 *
            // 0.5 * 32767, about 14745.
            Assert.InRange(worst, 0, 2);
        }

        [Fact]
        public void AWavItCantDecodeSaysSo()
        {
            using (var dir = new TempDir())
            {
                // A 4-bit WAV with format tag 2, which the decoder is expected to refuse.
                string wav = dir.File("adpcm.wav", Wav(22050, 2, new byte[2000], tag: 2, bits: 4));
                var ex = Assert.Throws<IOException>(() => new AudioFile(wav));
                // The message names the file and goes on to a hexadecimal code.
                Assert.StartsWith("Windows can't decode adpcm.wav (0x", ex.Message);
            }
        }

        // 16-bit stereo in blocks of 4096 frames, each suiting another FLAC channel coding
        static byte[] Pcm(int frames)
        {
            // Seeding with the frame count makes equal lengths give identical bytes, so failures
            // repeat.
            var rnd = new Random(frames);
            var b = new byte[frames * 4];
            for (int i = 0; i < frames; i++)
            {
                int n = rnd.Next(-3000, 3000), s = (int)(12000 * Math.Sin(i * 0.02)), l, r;
                // The pattern changes every 4096 frames and repeats after six blocks.
                switch (i / 4096 % 6)
                {
                    case 0: l = n; r = rnd.Next(-3000, 3000); break;     // unrelated channels
                    case 1: l = n; r = n + s; break;                       // left and side
                    case 2: l = n + s; r = n; break;                       // side and right
                    case 3: l = n + s; r = n - s; break;                   // mid and side
                    // Next excludes its upper bound, so values stay in -32768..32767 and fit a
                    // short.
                    case 4: l = rnd.Next(-32768, 32768); r = rnd.Next(-32768, 32768); break;   // full scale
                    default: l = r = 0; break;                             // silence
                }
                // Each sample is stored little-endian: low byte, then high byte, left before
                // right.
                b[i * 4] = (byte)l; b[i * 4 + 1] = (byte)(l >> 8); b[i * 4 + 2] = (byte)r; b[i * 4 + 3] = (byte)(r >> 8);
            }
            return b;
        }

        static byte[] Wav(int rate, int channels, byte[] data, short tag = 1, short bits = 16)
        {
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            // Bytes per frame; 16-bit stereo gives 4, so the byte rate at 44100 Hz is 176400.
            int align = channels * bits / 8;
            // The RIFF size is the file length minus its first 8 bytes: 36 header bytes plus the
            // data.
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + data.Length); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // The fmt chunk is 16 bytes: format tag, channels, sample rate, byte rate, then block
            // align and bits.
            w.Write(16); w.Write(tag); w.Write((short)channels); w.Write(rate); w.Write(rate * align);
            w.Write((short)align); w.Write(bits);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(data.Length); w.Write(data);
            return m.ToArray();
        }

        // in pieces of 3 CD sectors, as a rip reads them
        static void WriteInSectors(IAudioWriter w, byte[] pcm)
        {
            // 2352 bytes is one CD audio sector, so each piece is 7056 bytes and the last may be
            // shorter.
            for (int at = 0; at < pcm.Length; at += 3 * 2352)
            {
                byte[] part = pcm.Skip(at).Take(3 * 2352).ToArray();
                w.Write(part, part.Length);
            }
        }

        // Debian's flac, silent: what it says on stderr (nothing when all is well)
        static string Flac(string args)
        {
            // -s keeps the tool quiet apart from errors, and -f lets it overwrite the output.
            var p = Process.Start(new ProcessStartInfo("flac", "-s -f " + args)
                { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            string err = p.StandardError.ReadToEnd();
            // Standard output is read to its end too, so the process is never held up by a full
            // pipe.
            p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60000));
            // A non-zero exit is reported with its code, so it can never compare equal to an empty
            // string.
            return p.ExitCode == 0 ? err : "exit " + p.ExitCode + ": " + err;
        }
    }
}
