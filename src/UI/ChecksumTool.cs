/*
 * Computes the MD5, SHA-1 and SHA-256 of one chosen file in a single read pass, shows them with
 * copy buttons, and checks a pasted value against all three. Choosing a file, by dropping it or
 * through OpenFile, clears the shown sums and updates the job's ready state. The job's action
 * calls Start, which hashes inside Run and passes the result to ShowSums only if the same file is
 * still chosen. The sums array is shared state: ShowSums replaces it and then calls Compare, so
 * the match line follows both new sums and new pasted text.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using TortaRen.Engine;

namespace TortaRen.UI
{
    /// <summary>"Checksum": MD5, SHA-1 and SHA-256 of a file, and which of them a published value matches.</summary>
    internal class ChecksumTool : Tool
    {
        static readonly string[] Names = { "MD5", "SHA-1", "SHA-256" };
        // Lowercase hex, in the order of Names; null until computed for the chosen file.
        string[] sums = new string[3];

        readonly Card fileCard = new Card { Title = "FILE", Step = 1 };
        readonly DropZone file = new DropZone { Prompt = "DROP ANY FILE HERE", Icon = Glyph.File };

        readonly Card sumCard = new Card { Title = "CHECKSUMS", Step = 2 };
        readonly TextLabel[] names = new TextLabel[3];
        readonly TextLabel[] values = new TextLabel[3];
        readonly PillButton[] copies = new PillButton[3];
        readonly TextLabel compareLabel = new TextLabel { Text = "COMPARE", TextFont = Theme.Head(12.0f), TextColor = Theme.Dim };
        readonly TextField compare = new TextField();
        readonly StatusLine match = new StatusLine();

        public ChecksumTool()
        {
            for (int i = 0; i < 3; i++)
            {
                // A C# for loop shares one variable across all its iterations, so the Copy handler
                // captures its own copy k. Without it, every click would read index 3 after the
                // loop ends.
                int k = i;
                names[i] = new TextLabel { Text = Names[i], TextFont = Theme.Head(12.0f), TextColor = Theme.Dim };
                values[i] = new TextLabel { TextFont = Theme.Body(9.5f), WrapText = true };
                copies[i] = new PillButton { Text = "COPY", Icon = Glyph.Copy, Style = PillStyle.Ghost, TextFont = Theme.Head(12.0f) };
                // ShowSums also disables a Copy button while its sum is null; this check covers a
                // click that arrives anyway.
                copies[i].Click += (s, e) => { if (sums[k] != null) Clipboard.SetText(sums[k]); };
                sumCard.Controls.AddRange(new Control[] { names[i], values[i], copies[i] });
            }
            fileCard.Controls.Add(file);
            sumCard.Controls.AddRange(new Control[] { compareLabel, compare, match });
            Controls.AddRange(new Control[] { fileCard, sumCard, Job });

            Job.SetIdle("CHECKSUM", string.Empty, "Choose a file to compute its checksums.");
            compare.Placeholder = "Paste the checksum published for the file";

            // A new file makes any earlier sums stale. The detail line shows the file's size and
            // folder, and is cleared if reading the file's info throws.
            file.PathChanged += (s, e) =>
            {
                try { file.Detail = Theme.Size(new FileInfo(file.Path).Length) + "  ·  " + Path.GetDirectoryName(file.Path); }
                catch { file.Detail = null; }
                ShowSums(new string[3]);
                UpdateReady();
            };
            compare.Box.TextChanged += (s, e) => Compare();
            Job.Action += (s, e) => Start();
            Job.ResetDone += (s, e) => UpdateReady();

            fileCard.Layout += (s, e) => file.SetBounds(fileCard.Pad, fileCard.HeaderHeight, fileCard.Width - fileCard.Pad * 2, fileCard.Height - fileCard.HeaderHeight - fileCard.Pad);
            sumCard.Layout += (s, e) =>
            {
                int pad = sumCard.Pad, iw = sumCard.Width - pad * 2;
                // Each row is 34 scaled pixels high with a 10 pixel gap below it. The value column
                // gets the inner width minus the 90 label, the 100 button and an 8 gap, and is
                // kept from going below 0.
                int y = sumCard.HeaderHeight, h = Theme.S(34), lw = Theme.S(90), bw = Theme.S(100);
                for (int i = 0; i < 3; i++)
                {
                    names[i].SetBounds(pad, y, lw, h);
                    values[i].SetBounds(pad + lw, y, Math.Max(0, iw - lw - bw - Theme.S(8)), h);
                    copies[i].SetBounds(sumCard.Width - pad - bw, y, bw, h);
                    y += h + Theme.S(10);
                }
                y += Theme.S(8);
                compareLabel.SetBounds(pad, y, lw, Theme.S(38));
                compare.SetBounds(pad + lw, y, iw - lw, Theme.S(38));
                y += Theme.S(48);
                match.SetBounds(pad, y, iw, Theme.S(26));
            };

            // Every entry of sums starts as null, so this first call shows three dashes and the
            // prompt to paste a checksum.
            ShowSums(sums);
        }

        public override string Label { get { return "CHECKSUM"; } }
        public override Glyph Icon { get { return Glyph.Hash; } }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            Columns(C(fileCard, Theme.S(150)), C(sumCard, 0));
        }

        /// <summary>
        /// Only a path to an existing file is taken, and only while this tool is visible.
        /// </summary>
        public override bool AcceptsFile(string path) { return Visible && File.Exists(path); }
        public override void OpenFile(string path) { file.Path = path; }

        void ShowSums(string[] s)
        {
            sums = s;
            for (int i = 0; i < 3; i++)
            {
                values[i].Text = sums[i] ?? "—";
                values[i].TextColor = sums[i] != null ? Theme.Text : Theme.Faint;
                values[i].Invalidate();
                copies[i].Enabled = sums[i] != null;
            }
            Compare();
        }

        void Compare()
        {
            // The sums are lowercase hex, so the pasted text is trimmed and lowercased first. An
            // uppercase value with spaces around it still matches. Checking sums[0] alone is
            // enough, because Start sets all three together.
            string want = compare.Text.Trim().ToLowerInvariant();
            if (want.Length == 0) match.Set(Theme.Faint, "Paste a published checksum above to check the file against it.");
            else if (sums[0] == null) match.Set(Theme.Faint, "Compute the checksums to compare them.");
            else
            {
                // This is exact string equality. A pasted 40-character value can only match SHA-1,
                // because MD5 is 32 hex characters and SHA-256 is 64.
                int i = Array.IndexOf(sums, want);
                if (i >= 0) match.Set(Theme.Ok, "It matches the " + Names[i] + ": the file is intact.");
                else match.Set(Theme.Err, "It matches none of the three checksums.");
            }
        }

        void UpdateReady()
        {
            // While a job is running the ready state is left alone; ResetDone calls this again
            // once the job is reset.
            if (Busy) return;
            if (string.IsNullOrEmpty(file.Path)) Job.SetReady(false, "Choose a file to compute its checksums.");
            else Job.SetReady(true, "Ready to compute the checksums of " + Path.GetFileName(file.Path) + ".");
        }

        static string Hex(byte[] hash)
        {
            // BitConverter gives text like "AB-CD"; removing the dashes and lowercasing turns it
            // into "abcd", the form Compare looks for.
            return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
        }

        void Start()
        {
            string path = file.Path;
            string[] result = null;
            // The sums are cleared before the run, so old values can't be copied or matched while
            // the file is being read.
            ShowSums(new string[3]);
            Run("READING FILE",
                (report, ct) =>
                {
                    // One pass over the file feeds all three hashes.
                    using (var md5 = MD5.Create())
                    using (var sha1 = SHA1.Create())
                    using (var sha256 = SHA256.Create())
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                    {
                        report(new JobProgress { Stage = "READING FILE", Percent = 0, Log = "Reading " + Path.GetFileName(path) });
                        long total = fs.Length, done = 0;
                        byte[] buf = new byte[1 << 20];
                        DateTime start = DateTime.Now;
                        int n;
                        while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                        {
                            // Cancellation is checked once for each block of up to 1 MiB that is
                            // read.
                            ct.ThrowIfCancellationRequested();
                            // Passing a null output buffer means each call only adds the block to
                            // its hash. The empty TransformFinalBlock calls below finish each hash
                            // so that Hash can be read.
                            md5.TransformBlock(buf, 0, n, null, 0);
                            sha1.TransformBlock(buf, 0, n, null, 0);
                            sha256.TransformBlock(buf, 0, n, null, 0);
                            done += n;
                            double secs = (DateTime.Now - start).TotalSeconds;
                            // After 2 seconds, the time left is the bytes still to read divided by
                            // the average rate so far; before that it is -1. For example, 100 MB
                            // read in 4 s is 25 MB/s, so 400 MB left gives 16 s.
                            report(new JobProgress
                            {
                                Stage = "READING FILE", Percent = total > 0 ? done * 100f / total : 100,
                                Remaining = secs > 2 ? (int)((total - done) / (done / secs)) : -1,
                                Detail = Theme.Size(done) + " of " + Theme.Size(total),
                            });
                        }
                        md5.TransformFinalBlock(buf, 0, 0);
                        sha1.TransformFinalBlock(buf, 0, 0);
                        sha256.TransformFinalBlock(buf, 0, 0);
                        result = new[] { Hex(md5.Hash), Hex(sha1.Hash), Hex(sha256.Hash) };
                    }
                },
                () => "MD5, SHA-1 and SHA-256 of " + Path.GetFileName(path) + " are ready to compare or copy.",
                () => { if (file.Path == path) ShowSums(result); },
                "CHECKED", true);
        }
    }
}
