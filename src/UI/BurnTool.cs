/*
 * Burns an ISO image to a disc in the burner chosen in BurnerBox. When the path changes, the file
 * size is stored in isoSize. UpdateReady then checks, in order, that there is a path, a burner,
 * and a burnable disc with enough room. Start asks for confirmation before replacing data, builds
 * a BurnOptions from the toggles and the burner's speed, and runs Burning.BurnIso as a job. When
 * the job ends, the disc info is cleared, so another burn needs a refresh first.
 */
using System;
using System.IO;
using System.Windows.Forms;
using TortaRen.Engine;

namespace TortaRen.UI
{
    /// <summary>"Burn ISO": an ISO image onto a CD, DVD or BD.</summary>
    internal class BurnTool : Tool
    {
        /// <summary>
        /// The image size in bytes, or 0 if the file can't be read; a size of 0 never fails the
        /// room check.
        /// </summary>
        long isoSize;
        readonly Card isoCard = new Card { Title = "ISO IMAGE", Step = 1 };
        readonly DropZone iso = new DropZone { Prompt = "DROP AN ISO HERE", Filter = "Disc images (*.iso)|*.iso|All files (*.*)|*.*", Icon = Glyph.Disc };

        readonly Card discCard = new Card { Title = "BURNER & DISC", Step = 2 };
        readonly BurnerBox burner = new BurnerBox();
        readonly Toggle verifyT = new Toggle { Text = "Verify after burning", Checked = true };
        readonly Toggle ejectT = new Toggle { Text = "Eject when done", Checked = true };
        readonly Toggle closeT = new Toggle { Text = "Close the disc", Checked = true };

        public BurnTool()
        {
            isoCard.Controls.Add(iso);
            discCard.Controls.AddRange(new Control[] { burner, verifyT, ejectT, closeT });
            Controls.AddRange(new Control[] { isoCard, discCard, LogCard, Job });

            Job.SetIdle("BURN ISO", string.Empty, "Choose an ISO image and insert a blank disc.");

            // BurnerBox asks whether a job is running through this callback, and its messages go
            // to this tool's log.
            burner.IsBusy = () => Busy;
            burner.Log = (t, c) => Log.Add(t, c);
            burner.Changed += (s, e) => UpdateReady();

            iso.PathChanged += (s, e) =>
            {
                // An unreadable file gives a size of 0, so UpdateReady does not block it on size.
                try { isoSize = new FileInfo(iso.Path).Length; }
                catch { isoSize = 0; }
                iso.Detail = Theme.Size(isoSize) + "  ·  " + Path.GetDirectoryName(iso.Path);
                UpdateReady();
            };
            Job.Action += (s, e) => Start();
            Job.ResetDone += (s, e) => UpdateReady();

            isoCard.Layout += (s, e) => iso.SetBounds(isoCard.Pad, isoCard.HeaderHeight, isoCard.Width - isoCard.Pad * 2, isoCard.Height - isoCard.HeaderHeight - isoCard.Pad);
            discCard.Layout += (s, e) =>
            {
                int pad = discCard.Pad, iw = discCard.Width - pad * 2;
                burner.SetBounds(pad, discCard.HeaderHeight, iw, burner.PreferredHeight);
                int y = burner.Bottom + Theme.S(12);
                // The three toggles split the inner width, and the last one takes the remainder:
                // an inner width of 301 gives 100, 100 and 101.
                int w = iw / 3;
                verifyT.SetBounds(pad, y, w, Theme.S(30));
                ejectT.SetBounds(pad + w, y, w, Theme.S(30));
                closeT.SetBounds(pad + w * 2, y, iw - w * 2, Theme.S(30));
            };
        }

        public override string Label { get { return "BURN ISO"; } }
        public override Glyph Icon { get { return Glyph.Flame; } }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            Columns(
                C(isoCard, Theme.S(150)),
                C(discCard, discCard.HeaderHeight + burner.PreferredHeight + Theme.S(42) + discCard.Pad),
                C(LogCard, 0));
        }

        /// <summary>
        /// The burner list loads when the tool is shown, and device changes are passed on to
        /// BurnerBox.
        /// </summary>
        public override void Activated() { burner.FirstLoad(); }
        public override void DeviceChanged() { burner.DeviceChanged(); }

        // The section hands every .iso to this tool first, shown or not.
        public override bool AcceptsFile(string path) { return path.EndsWith(".iso", StringComparison.OrdinalIgnoreCase); }
        public override void OpenFile(string path) { iso.Path = path; }

        void UpdateReady()
        {
            if (Busy) return;
            MediaInfo m = burner.Info;
            if (string.IsNullOrEmpty(iso.Path)) Job.SetReady(false, "Choose the ISO image to burn.");
            else if (burner.Selected == null) Job.SetReady(false, "Connect a CD/DVD burner.");
            else if (m == null || !m.CanBurn) Job.SetReady(false, m != null && !string.IsNullOrEmpty(m.Message) ? m.Message : "Insert a blank disc.");
            else if (m.FreeBytes > 0 && isoSize > m.FreeBytes) Job.SetReady(false, "The image is " + Theme.Size(isoSize) + " but the disc only holds " + Theme.Size(m.FreeBytes) + ": use a bigger disc.");
            else Job.SetReady(true, "Ready to burn " + Path.GetFileName(iso.Path) + " to " + Discs.TypeName(m.Type) + ".");
        }

        void Start()
        {
            Burner b = burner.Selected;
            MediaInfo m = burner.Info;
            if (b == null || m == null) return;
            // Only a disc that needs overwriting asks; any answer but the first button, OVERWRITE,
            // cancels the burn.
            if (m.NeedsOverwrite && Ask.Danger(FindForm(), "OVERWRITE THE DISC?",
                    "This " + Discs.TypeName(m.Type) + " already contains data. Everything on it will be replaced.",
                    "OVERWRITE", "CANCEL") != 0)
                return;

            string path = iso.Path;
            // Set from BurnIso's return value inside the job and read by the success-text callback
            // afterwards.
            bool verified = false;
            BurnOptions opt = new BurnOptions
            {
                IsoPath = path, RecorderId = b.Id, Speed = burner.SpeedValue,
                Eject = ejectT.Checked, Close = closeT.Checked, Overwrite = m.NeedsOverwrite, Verify = verifyT.Checked,
            };
            Run("PREPARING",
                (report, ct) => verified = Burning.BurnIso(path, opt, report, ct),
                () => verified ? "The disc is burned and matches the ISO." : Path.GetFileName(path) + " is burned to the disc.",
                () => { burner.Info = null; burner.Status.Set(Theme.Faint, "Insert another disc and press refresh."); },
                "BURNED", true);
        }
    }
}
