using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using TortaRen.Engine;
using static TortaRen.Engine.DiscIO;

namespace TortaRen.UI
{
    /// <summary>"Copy disc": a CD, DVD or BD saved as an ISO image file.</summary>
    internal class CopyTool : Tool
    {
        bool loaded;
        readonly Card discCard = new Card { Title = "DISC TO COPY", Step = 1 };
        readonly Picker drives = new Picker { Empty = "No CD/DVD drive found" };
        readonly PillButton refresh = new PillButton { Icon = Glyph.Refresh, Style = PillStyle.Ghost };
        readonly StatusLine status = new StatusLine();

        readonly Card saveCard = new Card { Title = "SAVE THE ISO AS", Step = 2 };
        readonly DropZone save = new DropZone
        {
            Prompt = "CHOOSE WHERE TO SAVE", Hint = "click to pick the name of the ISO file",
            SaveMode = true, DefaultExt = ".iso", Filter = "Disc images (*.iso)|*.iso", Icon = Glyph.Disc,
        };

        public CopyTool()
        {
            discCard.Controls.AddRange(new Control[] { drives, refresh, status });
            saveCard.Controls.Add(save);
            Controls.AddRange(new Control[] { discCard, saveCard, LogCard, Job });

            Job.SetIdle("COPY DISC", string.Empty, "Insert the disc to copy.");

            refresh.Click += (s, e) => LoadDrives();
            drives.SelectedIndexChanged += (s, e) => ShowDrive();
            save.PathChanged += (s, e) => { save.Detail = Path.GetDirectoryName(save.Path); UpdateReady(); };
            Job.Action += (s, e) => Start();
            Job.ResetDone += (s, e) => UpdateReady();

            discCard.Layout += (s, e) =>
            {
                int p = discCard.Pad, w = discCard.Width - p * 2, y = discCard.HeaderHeight;
                int h = Theme.S(40);
                drives.SetBounds(p, y, w - h - Theme.S(8), h);
                refresh.SetBounds(drives.Right + Theme.S(8), y, h, h);
                status.SetBounds(p, y + h + Theme.S(10), w, Theme.S(26));
            };
            saveCard.Layout += (s, e) => save.SetBounds(saveCard.Pad, saveCard.HeaderHeight, saveCard.Width - saveCard.Pad * 2, saveCard.Height - saveCard.HeaderHeight - saveCard.Pad);
        }

        public override string Label { get { return "COPY DISC"; } }
        public override Glyph Icon { get { return Glyph.Copy; } }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            Columns(
                C(discCard, discCard.HeaderHeight + Theme.S(76) + discCard.Pad),
                C(saveCard, Theme.S(150)),
                C(LogCard, 0));
        }

        public override void Activated()
        {
            if (!loaded) { loaded = true; LoadDrives(); }
        }

        public override void DeviceChanged()
        {
            if (loaded && !Busy) LoadDrives();
        }

        async void LoadDrives()
        {
            if (Busy) return;
            OpticalDrive prev = drives.SelectedItem as OpticalDrive;
            List<OpticalDrive> all = await Task.Run(new Func<List<OpticalDrive>>(DiscIO.ListOptical));
            // keep the drive chosen before, else the first one with a disc in it
            int index = prev != null ? all.FindIndex(d => d.Letter == prev.Letter) : all.FindIndex(d => d.Ready);
            drives.SetItems(all.Cast<object>(), Math.Max(0, index));
            if (all.Count == 0) status.Set(Theme.Err, "No CD/DVD drive found on this PC.");
        }

        void ShowDrive()
        {
            OpticalDrive d = drives.SelectedItem as OpticalDrive;
            if (d != null)
            {
                if (d.Ready) status.Set(Theme.Ok, (string.IsNullOrEmpty(d.Label) ? "Disc" : d.Label) + "  ·  " + Theme.Size(d.Size));
                else status.Set(Theme.Faint, "Insert a disc in " + d.Letter + ":");
            }
            UpdateReady();
        }

        void UpdateReady()
        {
            if (Busy) return;
            OpticalDrive d = drives.SelectedItem as OpticalDrive;
            if (d == null) Job.SetReady(false, "Connect a CD/DVD drive.");
            else if (!d.Ready) Job.SetReady(false, "Insert the disc to copy.");
            else if (string.IsNullOrEmpty(save.Path)) Job.SetReady(false, "Choose where to save the ISO.");
            else Job.SetReady(true, "Ready to copy the disc in " + d.Letter + ": to " + Path.GetFileName(save.Path) + ".");
        }

        void Start()
        {
            OpticalDrive d = drives.SelectedItem as OpticalDrive;
            if (d == null) return;
            char letter = d.Letter;
            string path = save.Path;
            string dir = Path.GetDirectoryName(path);
            Run("READING DISC",
                (report, ct) => DiscIO.CopyToIso(letter, path, report, ct),
                () => "The disc is saved as " + Path.GetFileName(path) + ".",
                () =>
                {
                    if (Ask.Show(FindForm(), "DISC COPIED", "The image is in:\n" + dir, new[] { "OPEN FOLDER", "CLOSE" }) == 0)
                        Program.OpenFolder(dir);
                },
                "COPIED", true);
        }
    }
}
