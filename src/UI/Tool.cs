/*
 * Base of every tool page. A tool is a row of cards in a left column with its JobPanel beside
 * them on the right; the tool says which cards and how tall (C and Columns), the base places
 * them. Run is the one way a tool starts work: it drives the JobPanel from start to result,
 * keeps the work off the UI thread and writes what happens to the log.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TortaRen.Engine;

namespace TortaRen.UI
{
    internal class Tool : Panel
    {
        /// <summary>The burn button and its progress; each tool adds it to Controls itself.</summary>
        protected readonly JobPanel Job = new JobPanel();
        protected readonly LogView Log = new LogView();
        /// <summary>The log in a card of its own, for the tools that show it.</summary>
        protected readonly Card LogCard = new Card { Title = "LOG" };

        /// <summary>The running job's cancel switch; null while idle.</summary>
        CancellationTokenSource cancel;

        public Tool()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            LogCard.Controls.Add(Log);
            LogCard.Layout += (s, e) =>
            {
                int top = LogCard.HeaderHeight - Theme.S(6);
                Log.SetBounds(LogCard.Pad, top, LogCard.Width - LogCard.Pad * 2, Math.Max(0, LogCard.Height - top - Theme.S(12)));
            };
            Job.CancelRequested += (s, e) => { if (cancel != null) cancel.Cancel(); };
        }

        public virtual string Label { get { return string.Empty; } }
        public virtual Glyph Icon { get { return Glyph.None; } }
        /// <summary>Short tag on the tool's tab; null shows none.</summary>
        public virtual string Badge { get { return null; } }

        /// <summary>The tool was brought to the front.</summary>
        public virtual void Activated() { }
        /// <summary>A drive or disc came or went.</summary>
        public virtual void DeviceChanged() { }
        public virtual bool AcceptsFile(string path) { return false; }
        public virtual void OpenFile(string path) { }

        protected bool Busy { get { return Job.Busy; } }

        // ------------------------------------------------------------ layout

        /// <summary>One card of the left column and its height; 0 takes what the others leave.</summary>
        protected struct Column
        {
            public Card Card;
            public int Height;
        }

        protected Column C(Card card, int height) { return new Column { Card = card, Height = height }; }

        /// <summary>The cards top to bottom on the left, the JobPanel on the right.</summary>
        protected void Columns(params Column[] cards) { Place(0, cards); }

        /// <summary>As Columns, with a strip of bottomHeight kept free under the cards; returns that strip.</summary>
        protected Rectangle ColumnsWithBottom(int bottomHeight, params Column[] cards)
        {
            return Place(bottomHeight, cards);
        }

        Rectangle Place(int bottomHeight, Column[] cards)
        {
            int margin = Theme.S(32), gap = Theme.S(14), jobW = Theme.S(300);
            int left = margin, w = Math.Max(0, Width - margin * 2 - jobW - Theme.S(24));
            Job.SetBounds(left + w + Theme.S(24), 0, jobW, Height);

            // The column's height less the fixed cards, the gaps and the strip goes to the 0 cards.
            int h = Height - (bottomHeight > 0 ? bottomHeight + gap : 0);
            int rest = h - gap * Math.Max(0, cards.Length - 1), fill = 0;
            foreach (Column c in cards) { if (c.Height > 0) rest -= c.Height; else fill++; }
            int y = 0;
            foreach (Column c in cards)
            {
                int ch = c.Height > 0 ? c.Height : Math.Max(0, rest / Math.Max(1, fill));
                c.Card.SetBounds(left, y, w, ch);
                y += ch + gap;
            }
            return new Rectangle(left, h + gap, w, bottomHeight);
        }

        // ------------------------------------------------------------ jobs

        /// <summary>
        /// Runs work on a worker thread with the JobPanel showing its progress. work gets a report
        /// callback (safe from any thread) and the token CANCEL trips. On success the panel shows
        /// doneTitle with successMessage() and then after runs; a cancel or an error ends the job
        /// with its own title and message instead.
        /// </summary>
        protected async void Run(string stage, Action<Action<JobProgress>, CancellationToken> work, Func<string> successMessage,
            Action after, string doneTitle, bool cancellable)
        {
            var cts = new CancellationTokenSource();
            cancel = cts;
            Job.Start(stage, cancellable);
            Interlocked.Increment(ref Program.BusyJobs);
            Action<JobProgress> report = p => BeginInvoke(new Action(() =>
            {
                Job.Report(p.Percent, p.Stage, p.Detail, p.Remaining);
                if (!string.IsNullOrEmpty(p.Log)) Log.Add(p.Log, Theme.Dim);
            }));
            bool ok = false;
            try
            {
                // the empty Invoke waits behind the reports still queued, so the end comes after them
                await Task.Run(() => { try { work(report, cts.Token); } finally { Invoke(new Action(delegate { })); } });
                ok = true;
            }
            catch (OperationCanceledException)
            {
                Job.Finish(false, "CANCELLED", "The job was cancelled.");
                Log.Add("Cancelled", Theme.Warn);
            }
            catch (Exception ex)
            {
                var com = ex as COMException;
                string msg = com != null ? Errors.Friendly(com) : ex.Message;
                Job.Finish(false, "FAILED", msg);
                Log.Add(msg, Theme.Err);
            }
            finally
            {
                Interlocked.Decrement(ref Program.BusyJobs);
                cancel = null;
                cts.Dispose();
            }
            if (!ok) return;
            string done = successMessage();
            Job.Finish(true, doneTitle, done);
            Log.Add(done, Theme.Ok);
            after();
        }
    }

    /// <summary>
    /// The tool's log: timestamped coloured lines, newest at the bottom; the wheel scrolls back.
    /// Add may be called from any thread.
    /// </summary>
    internal class LogView : FlatControl
    {
        readonly List<Tuple<string, string, Color>> lines = new List<Tuple<string, string, Color>>();
        /// <summary>Lines scrolled back from the newest; 0 follows the end.</summary>
        int back;

        public LogView() { SetStyle(ControlStyles.Selectable, false); TabStop = false; }

        public void Add(string text, Color color)
        {
            lock (lines) lines.Add(Tuple.Create(DateTime.Now.ToString("HH:mm:ss"), text, color));
            if (InvokeRequired) { if (IsHandleCreated) BeginInvoke(new Action(ShowNewest)); }
            else ShowNewest();
        }

        void ShowNewest() { back = 0; Invalidate(); }

        int LineHeight { get { return Theme.S(20); } }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            int count; lock (lines) count = lines.Count;
            int rows = Math.Max(1, Height / LineHeight);
            back = Math.Max(0, Math.Min(count - rows, back + Math.Sign(e.Delta) * 3));
            Invalidate();
            base.OnMouseWheel(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.HQ(g);
            Font f = Theme.Body(9);
            int lh = LineHeight, rows = Math.Max(1, Height / lh);
            float tw = g.MeasureString("00:00:00", f).Width + Theme.S(6);
            lock (lines)
            {
                int end = lines.Count - back, start = Math.Max(0, end - rows);
                for (int i = start; i < end; i++)
                {
                    float y = (i - start) * lh;
                    using (var b = new SolidBrush(Theme.Faint))
                        g.DrawString(lines[i].Item1, f, b, new RectangleF(0, y, tw, lh), Theme.Left);
                    using (var b = new SolidBrush(lines[i].Item3))
                        g.DrawString(lines[i].Item2, f, b, new RectangleF(tw, y, Width - tw, lh), Theme.Left);
                }
            }
        }
    }
}
