/*
 * Builds the erase page: a burner panel that reads media with Burning.ReadEraseMedia, two tiles
 * that choose a quick or full erase, and an eject toggle. Changes in the burner panel feed
 * UpdateReady, which enables the job only when a burner is selected and the media it read can be
 * written. Start confirms with the user, then passes the burner id, the mode and the eject choice
 * to Burning.Erase through the inherited Run, and reloads the media when done.
 */
using System.Windows.Forms;
using TortaRen.Engine;

namespace TortaRen.UI
{
    /// <summary>"Erase": blank a CD-RW / DVD-RW, quick or full.</summary>
    internal class EraseTool : Tool
    {
        readonly Card discCard = new Card { Title = "DISC TO ERASE", Step = 1 };
        /// <summary>
        /// No speed choice is shown. The CanBurn and Message values that UpdateReady checks come
        /// from ReadEraseMedia rather than from the panel's default reader.
        /// </summary>
        readonly BurnerBox burner = new BurnerBox { ShowSpeed = false, Reader = Burning.ReadEraseMedia };

        readonly Card modeCard = new Card { Title = "HOW TO ERASE", Step = 2 };
        readonly OptionTile quick = new OptionTile
        {
            Text = "QUICK ERASE", Icon = Glyph.Flame,
            Desc = "About a minute. The disc becomes blank, ready to burn again.", Selected = true,
        };
        readonly OptionTile full = new OptionTile
        {
            Text = "FULL ERASE", Icon = Glyph.Erase,
            Desc = "Wipes every sector: takes as long as a full burn. For discs that give errors.",
        };
        readonly Toggle ejectT = new Toggle { Text = "Eject when done", Checked = false };

        public EraseTool()
        {
            discCard.Controls.Add(burner);
            modeCard.Controls.AddRange(new Control[] { quick, full, ejectT });
            Controls.AddRange(new Control[] { discCard, modeCard, LogCard, Job });

            Job.SetIdle("ERASE DISC", string.Empty, "Insert a CD-RW or DVD-RW.");

            burner.IsBusy = () => Busy;
            burner.Log = (t, c) => Log.Add(t, c);
            burner.Changed += (s, e) => UpdateReady();

            // The two tiles act as a radio pair: picking one clears the other, and quick starts
            // selected.
            quick.Picked += (s, e) => { quick.Selected = true; full.Selected = false; };
            full.Picked += (s, e) => { quick.Selected = false; full.Selected = true; };

            Job.Action += (s, e) => Start();
            Job.ResetDone += (s, e) => UpdateReady();

            discCard.Layout += (s, e) => burner.SetBounds(discCard.Pad, discCard.HeaderHeight,
                discCard.Width - discCard.Pad * 2, burner.PreferredHeight);
            modeCard.Layout += (s, e) =>
            {
                int pad = modeCard.Pad, iw = modeCard.Width - pad * 2;
                int tiles = modeCard.HeaderHeight;
                // Two tiles split the width around a 12-pixel gap, and the second takes the
                // remainder. With iw = 501, quick gets 244 and full gets 245.
                int tileW = (iw - Theme.S(12)) / 2, tileH = Theme.S(120);
                quick.SetBounds(pad, tiles, tileW, tileH);
                full.SetBounds(pad + tileW + Theme.S(12), tiles, iw - tileW - Theme.S(12), tileH);
                // The toggle sits 132 scaled pixels below the tiles' top: 120 of tile height plus
                // a 12-pixel gap.
                ejectT.SetBounds(pad, tiles + Theme.S(132), iw, Theme.S(30));
            };
        }

        public override string Label { get { return "ERASE"; } }
        public override Glyph Icon { get { return Glyph.Erase; } }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            Columns(
                C(discCard, discCard.HeaderHeight + burner.PreferredHeight + discCard.Pad),
                C(modeCard, modeCard.HeaderHeight + Theme.S(162) + modeCard.Pad),
                C(LogCard, 0));
        }

        public override void Activated() { burner.FirstLoad(); }
        public override void DeviceChanged() { burner.DeviceChanged(); }

        void UpdateReady()
        {
            if (Busy) return;
            MediaInfo m = burner.Info;
            // The first failing check sets the message. Media that its reader marks as not
            // writable may carry its own reason in Message.
            if (burner.Selected == null) Job.SetReady(false, "Connect a CD/DVD burner.");
            else if (m == null || !m.CanBurn) Job.SetReady(false, m != null && !string.IsNullOrEmpty(m.Message) ? m.Message : "Insert a CD-RW or DVD-RW.");
            else Job.SetReady(true, "Ready to erase the " + Discs.TypeName(m.Type) + ".");
        }

        void Start()
        {
            Burner b = burner.Selected;
            if (b == null) return;
            // The mode and eject choice are read before the dialog and captured for the erase
            // callback.
            bool isFull = full.Selected;
            bool ej = ejectT.Checked;
            if (Ask.Danger(FindForm(), "ERASE THE DISC?",
                    "Everything on the disc will be deleted. This can't be undone, and the erase can't be stopped once it starts.",
                    "ERASE", "CANCEL") != 0)
                return;
            // When the erase finishes, the panel re-reads the disc so its blank state can be
            // picked up.
            Run("ERASING",
                (report, ct) => Burning.Erase(b.Id, isFull, ej, report, ct),
                () => "The disc is blank and ready to burn.",
                () => burner.LoadMedia(),
                "ERASED", false);
        }
    }
}
