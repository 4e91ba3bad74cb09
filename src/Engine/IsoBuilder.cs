/*
 * Builds an ISO image file from a folder through the IMAPI2 file system image COM object and
 * streams the result to disk, reporting progress through the caller's callback. FromFolder sets up
 * the image, adds the folder tree while a throttled event sink reports each file, and then copies
 * the result stream chunk by chunk. CleanLabel shapes the volume name, and ImageError turns COM
 * failures into readable messages. The COM objects are released in a finally block, and the output
 * file is deleted if the copy does not finish.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using TortaRen.Engine.Imapi;
using TortaRen.UI;

namespace TortaRen.Engine {
    // Creates ISO images from folders using the Windows image addon (IMAPI2
    // FileSystemImage), producing ISO 9660 + Joliet + UDF images.
    internal static class IsoBuilder {
        public static void FromFolder(string folder, string label, string outPath,
                Action<JobProgress> report, System.Threading.CancellationToken ct) {
            IFileSystemImage image = null;
            IFileSystemImageResult result = null;
            IStream stream = null;
            bool completed = false;
            try {
                report(new JobProgress { Stage = "SCANNING FILES", Log = "Adding files from " + folder });
                image = Clsid.Create<IFileSystemImage>(Clsid.FileSystemImage);
                image.ChooseImageDefaultsForMediaType(MediaType.Disk);
                image.FileSystemsToCreate = FsiFileSystems.ISO9660 | FsiFileSystems.Joliet | FsiFileSystems.UDF;
                image.VolumeName = CleanLabel(label);
                var sink = new ImageSink();
                long lastTick = 0;
                // AddTree can raise an update for every file. The 150 ms gate on
                // Environment.TickCount limits reports to about seven per second, and a null file
                // name is reported as an empty detail.
                sink.OnUpdate = (file, copied, totalSectors) => {
                    if (Environment.TickCount - lastTick < 150) return;
                    lastTick = Environment.TickCount;
                    report(new JobProgress { Stage = "SCANNING FILES", Detail = System.IO.Path.GetFileName(file ?? "") });
                };
                // The sink is connected to the image's events only for the AddTree call. Disposing
                // the link at the end of the using block disconnects it before the image is built.
                using (new EventLink(image, typeof(DFileSystemImageEvents).GUID, sink)) {
                    try { image.Root.AddTree(folder, false); }
                    catch (COMException ex) { throw new BurnError(ImageError(ex)); }
                }
                ct.ThrowIfCancellationRequested();
                report(new JobProgress { Log = image.FileCount + " files, " + image.DirectoryCount + " folders" });
                try { result = image.CreateResultImage(); }
                catch (COMException ex) { throw new BurnError(ImageError(ex)); }
                stream = result.ImageStream;
                // The byte size is the block count times the block size. For example, 300,000
                // blocks of 2048 bytes give 614,400,000 bytes, and the long cast keeps the product
                // from overflowing int.
                long total = (long)result.TotalBlocks * result.BlockSize;
                report(new JobProgress { Stage = "WRITING ISO", Percent = 0, Log = "Writing " + Theme.Size(total) + " image" });
                var buf = new byte[1 << 20];
                // IStream.Read reports its byte count through a pointer, so four bytes of
                // unmanaged memory hold that count; the inner finally frees them.
                IntPtr read = Marshal.AllocCoTaskMem(4);
                try {
                    using (var outFs = new System.IO.FileStream(outPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None, 1 << 20)) {
                        long written = 0; var start = DateTime.Now;
                        while (true) {
                            ct.ThrowIfCancellationRequested();
                            // The count is zeroed before each read, so a call that returns without
                            // setting it ends the loop instead of writing the previous chunk
                            // again.
                            Marshal.WriteInt32(read, 0);
                            stream.Read(buf, buf.Length, read);
                            int n = Marshal.ReadInt32(read);
                            if (n <= 0) break;
                            outFs.Write(buf, 0, n);
                            written += n;
                            double elapsed = (DateTime.Now - start).TotalSeconds;
                            // Percent is capped at 100 and is -1 when the total is unknown. The
                            // time left is estimated only after two seconds: 200 MB written in 8 s
                            // is 25 MB/s, so with a 700 MB total it reports 20 s.
                            report(new JobProgress { Stage = "WRITING ISO", Percent = total > 0 ? Math.Min(100, written * 100f / total) : -1,
                                Remaining = elapsed > 2 && written > 0 ? (int)((total - written) / (written / elapsed)) : -1,
                                Detail = Theme.Size(written) + " of " + Theme.Size(total) });
                        }
                    }
                } finally { Marshal.FreeCoTaskMem(read); }
                completed = true;
                report(new JobProgress { Stage = "CREATED", Percent = 100, Log = "ISO created: " + outPath });
            } finally {
                Discs.Release(stream);
                Discs.Release(result); Discs.Release(image);
                // This covers both failures and cancellation. A delete error is swallowed so the
                // original exception still propagates.
                if (!completed) { try { System.IO.File.Delete(outPath); } catch { } }
            }
        }

        /// <summary>
        /// Keeps only letters, digits, underscores, hyphens and spaces, stops at 32 kept characters
        /// and trims again. For example, " My Disc! v2 " becomes "My Disc v2", and an empty result
        /// falls back to "TORTAREN".
        /// </summary>
        public static string CleanLabel(string label) {
            var sb = new StringBuilder();
            string s = (label ?? "").Trim();
            foreach (char ch in s) {
                if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' || ch == ' ') sb.Append(ch);
                if (sb.Length >= 32) break;
            }
            string r = sb.ToString().Trim();
            return r.Length == 0 ? "TORTAREN" : r;
        }

        private static string ImageError(COMException ex) {
            uint code = (uint)ex.ErrorCode;
            if (code == 0x80070020) return "A file in the folder is open in another program.";
            if (code == 0x80070005) return "Access denied to a file in the folder.";
            if (code == 0xC0AAB10E) return "One of the files is too big for an ISO image.";
            if (code == 0xC0AAB120) return "The files don't fit in the image size limit.";
            return Errors.Friendly(ex);
        }
    }
}
