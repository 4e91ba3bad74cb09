/*
 * Wraps a FireButton with stage and detail text and a cancel or finish button, and runs them as a
 * small state machine. Reset returns to Ready, Start enters Working, Report updates progress, and
 * Finish shows Success or Failed until the finish button calls Reset again. Action is raised only
 * by a click in Ready. While working, a one-second timer refreshes the elapsed-time line.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TortaRen.UI
{
    class JobPanel : Panel
    {
        public event EventHandler Action;
        public event EventHandler CancelRequested;

        public readonly FireButton Button = new FireButton();
        readonly TextLabel stage = new TextLabel { Align = StringAlignment.Center, TextFont = Theme.Head(17) };
        readonly TextLabel detail = new TextLabel { Align = StringAlignment.Center, TextColor = Theme.Dim, TextFont = Theme.Body(10), WrapText = true, VAlign = StringAlignment.Near };
        readonly PillButton cancel = new PillButton { Text = "CANCEL", Style = PillStyle.Danger, Icon = Glyph.Stop };
        readonly PillButton again = new PillButton { Text = "DONE", Style = PillStyle.Ghost, Icon = Glyph.Check };
        string idleCaption = "BURN";
        string idleSub = string.Empty;
        public string IdleHint = string.Empty;
        readonly Timer clock = new Timer { Interval = 1000 };
        DateTime started;
        int remaining = -1;

        public JobPanel()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Controls.AddRange(new Control[] { Button, stage, detail, cancel, again });
            Button.Click += delegate { if (Button.Mode == FireMode.Ready && Action != null) Action(this, EventArgs.Empty); };
            // The button disables itself on the first click, so CancelRequested fires once per
            // job; Start restores its text and re-enables it.
            cancel.Click += delegate { cancel.Enabled = false; cancel.Text = "CANCELLING"; if (CancelRequested != null) CancelRequested(this, EventArgs.Empty); };
            again.Click += delegate { Reset(); };
            clock.Tick += delegate { UpdateClock(); };
            // Set before Reset so the first stage text is empty. The ResetDone raised inside that
            // Reset has no subscribers yet.
            Button.Enabled = false;
            Reset();
        }

        public bool Busy { get { return Button.Mode == FireMode.Working; } }

        public void SetIdle(string caption, string sub, string hint)
        {
            idleCaption = caption; idleSub = sub; IdleHint = hint;
            // New idle texts show immediately only in Ready. Otherwise they wait for the next
            // Reset, so a running or finished job's display is not overwritten.
            if (Button.Mode == FireMode.Ready) Reset();
        }

        public void SetReady(bool ready, string hint)
        {
            IdleHint = hint; Button.Enabled = ready;
            // As in SetIdle, the visible texts change only in Ready, while Enabled takes effect in
            // any mode.
            if (Button.Mode == FireMode.Ready) { detail.Text = hint; stage.Text = ready ? "READY" : string.Empty; }
        }

        public void Reset()
        {
            clock.Stop();
            Button.Mode = FireMode.Ready;
            Button.Caption = idleCaption; Button.Sub = idleSub; Button.Percent = -1;
            stage.Text = Button.Enabled ? "READY" : string.Empty; stage.TextColor = Theme.Text; stage.FireText = false;
            detail.Text = IdleHint;
            cancel.Visible = false; again.Visible = false;
            if (ResetDone != null) ResetDone(this, EventArgs.Empty);
        }
        public event EventHandler ResetDone;

        public void Start(string stageText, bool cancellable = true)
        {
            started = DateTime.Now; remaining = -1;
            Button.Mode = FireMode.Working; Button.Percent = -1;
            Button.Sub = string.Empty;
            stage.Text = stageText; stage.FireText = true;
            detail.Text = string.Empty;
            cancel.Text = "CANCEL"; cancel.Enabled = true; cancel.Visible = cancellable; again.Visible = false;
            clock.Start(); UpdateClock();
        }

        public void Report(float percent, string stageText, string detailText = null, int remainingSeconds = -1)
        {
            // Calls made outside Working, such as after Finish, are ignored. A null stage or
            // detail keeps the current text, but remaining is always replaced, so omitting it
            // hides the time-left part.
            if (Button.Mode != FireMode.Working) return;
            Button.Percent = percent;
            if (stageText != null) stage.Text = stageText;
            if (detailText != null) Button.Sub = detailText;
            remaining = remainingSeconds;
            UpdateClock();
        }

        void UpdateClock()
        {
            int e = (int)(DateTime.Now - started).TotalSeconds;
            // The time-left part appears only when remaining is above 0, so the default of -1
            // shows elapsed time alone.
            detail.Text = "Elapsed " + Theme.Time(e) + (remaining > 0 ? "   ·   Left " + Theme.Time(remaining) : string.Empty);
        }

        public void Finish(bool ok, string title, string message)
        {
            clock.Stop();
            Button.Mode = ok ? FireMode.Success : FireMode.Failed;
            Button.Caption = ok ? "DONE" : "STOPPED"; Button.Sub = string.Empty;
            stage.FireText = false; stage.Text = title;
            stage.TextColor = ok ? Theme.Ok : Theme.Err;
            detail.Text = message;
            cancel.Visible = false; again.Visible = true;
            again.Text = "OK";
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            int w = Width;
            // The disc size is the smallest of the width, 300 scaled pixels, and the height minus
            // 170 scaled pixels left for the text and button. For example, width 400 and height
            // 420 at scale 1 give 250.
            int size = Math.Min(w, Math.Min(Theme.S(300), Height - Theme.S(170)));
            Button.SetBounds((w - size) / 2, 0, size, size);
            stage.SetBounds(0, Button.Bottom + Theme.S(2), w, Theme.S(30));
            detail.SetBounds(Theme.S(6), stage.Bottom + Theme.S(2), w - Theme.S(12), Theme.S(60));
            int bw = Theme.S(150);
            // cancel and again share the same bounds. Reset hides both, Start shows only cancel
            // (when cancellable), and Finish shows only again, so they never overlap on screen.
            cancel.SetBounds((w - bw) / 2, detail.Bottom + Theme.S(6), bw, Theme.S(38));
            again.SetBounds((w - bw) / 2, detail.Bottom + Theme.S(6), bw, Theme.S(38));
        }
    }
}
