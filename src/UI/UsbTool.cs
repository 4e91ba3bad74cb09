/*
 * Lets the user pick an ISO image and a USB stick, then erases the stick and writes the image to
 * it. Choosing an image starts a background analysis whose result, usbPlan, decides whether
 * writing is possible. The disk list is first loaded when the tool is activated, then again on
 * device changes or refresh. UpdateReady rechecks image, plan, stick and administrator rights
 * after each of these events. Start confirms the erase, then passes a snapshot of the choices to
 * UsbWriter.Write through Run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using TortaRen.Engine;

namespace TortaRen.UI {
    // Put a Windows or Linux ISO on a USB stick, optionally also bootable on old BIOS PCs.
    internal class UsbTool : Tool {
        readonly Card isoCard = new Card { Title = "ISO IMAGE", Step = 1 };
        readonly DropZone iso = new DropZone { Prompt = "DROP A WINDOWS OR LINUX ISO", Filter = "Disc images (*.iso;*.img)|*.iso;*.img|All files (*.*)|*.*", Icon = Glyph.Disc };
        readonly StatusLine plan = new StatusLine();
        readonly Card usbCard = new Card { Title = "USB STICK", Step = 2 };
        readonly Picker disks = new Picker { Empty = "No USB stick found" };
        readonly PillButton refresh = new PillButton { Icon = Glyph.Refresh, Style = PillStyle.Ghost };
        readonly StatusLine warn = new StatusLine();
        readonly Toggle bios = new Toggle { Text = "Also boot on old BIOS PCs (Windows ISOs)", Checked = true };
        readonly PillButton admin = new PillButton { Text = "RESTART AS ADMINISTRATOR", Icon = Glyph.Lock, Style = PillStyle.Fire };
        /// <summary>
        /// Holds the plan for the current image, or null while it is being analysed or after
        /// analysis threw; UpdateReady treats null as not ready.
        /// </summary>
        UsbPlan usbPlan;
        /// <summary>
        /// Makes the first disk scan wait until the tool is first activated; DeviceChanged does
        /// nothing before that.
        /// </summary>
        bool loaded;

        public UsbTool() {
            isoCard.Controls.AddRange(new Control[] { iso, plan });
            usbCard.Controls.AddRange(new Control[] { disks, refresh, warn, bios, admin });
            Controls.AddRange(new Control[] { isoCard, usbCard, LogCard, Job });
            Job.SetIdle("WRITE USB", string.Empty, "Choose an ISO image and plug in a USB stick.");
            iso.PathChanged += (s, e) => AnalyzeIso();
            refresh.Click += (s, e) => LoadDisks();
            disks.SelectedIndexChanged += (s, e) => UpdateReady();
            admin.Click += (s, e) => Program.RestartAsAdmin();
            Job.Action += (s, e) => Start();
            Job.ResetDone += (s, e) => UpdateReady();
            admin.Visible = !Program.IsAdmin;
            plan.Set(Theme.Faint, "TortaRen checks the image and picks the right way to write it.");

            isoCard.Layout += (s, e) => {
                int p = isoCard.Pad, w = isoCard.Width - p * 2;
                iso.SetBounds(p, isoCard.HeaderHeight, w, Theme.S(84));
                plan.SetBounds(p, iso.Bottom + Theme.S(10), w, Theme.S(26));
            };
            usbCard.Layout += (s, e) => {
                int p = usbCard.Pad, w = usbCard.Width - p * 2, y = usbCard.HeaderHeight;
                // rb is both the row height and the width of the square refresh button; the picker
                // takes the remaining width less an 8-unit gap.
                int rb = Theme.S(40);
                disks.SetBounds(p, y, w - rb - Theme.S(8), rb);
                refresh.SetBounds(disks.Right + Theme.S(8), y, rb, rb);
                y += rb + Theme.S(10);
                warn.SetBounds(p, y, w, Theme.S(26));
                y += Theme.S(34);
                bios.SetBounds(p, y, w, Theme.S(30));
                y += Theme.S(40);
                admin.SetBounds(p, y, Math.Min(w, Theme.S(280)), Theme.S(38));
            };
        }

        public override string Label { get { return "ISO TO USB"; } }
        public override Glyph Icon { get { return Glyph.Usb; } }

        protected override void OnLayout(LayoutEventArgs levent) {
            base.OnLayout(levent);
            // The USB card is 46 units taller without admin rights, leaving room for the RESTART
            // AS ADMINISTRATOR button, which is only visible then.
            Columns(
                C(isoCard, Theme.S(196)),
                C(usbCard, Theme.S(Program.IsAdmin ? 216 : 262)),
                C(LogCard, 0));
        }

        public override void Activated() {
            if (!loaded) { loaded = true; LoadDisks(); }
        }
        /// <summary>
        /// Skipped during a write so the selected stick cannot change under it.
        /// </summary>
        public override void DeviceChanged() { if (loaded && !Busy) LoadDisks(); }
        public override bool AcceptsFile(string path) {
            // Dropped files are only taken when the tool is visible and the name ends in .iso in
            // any case, e.g. "DEBIAN.ISO".
            return Visible && path.EndsWith(".iso", StringComparison.OrdinalIgnoreCase);
        }
        public override void OpenFile(string path) { iso.Path = path; }

        async void AnalyzeIso() {
            string path = iso.Path;
            // Failures here only leave the size line out; the analysis below still runs.
            try { iso.Detail = Theme.Size(new FileInfo(path).Length) + "  ·  " + Path.GetDirectoryName(path); } catch { }
            iso.Invalidate();
            plan.Set(Theme.Warn, "Checking the image…");
            // Cleared first so a disk change during analysis cannot enable writing with the
            // previous image's plan.
            usbPlan = null;
            try {
                // Analysis runs on the thread pool; after await the code continues on the UI
                // thread, so controls can be updated.
                UsbPlan p = await Task.Run(() => UsbWriter.Analyze(path));
                if (path != iso.Path) return;     // another image was chosen meanwhile
                usbPlan = p;
                plan.Set(p.Mode == FlashMode.Unsupported ? Theme.Err : Theme.Ok, p.Description);
                Log.Add(p.Description, p.Mode == FlashMode.Unsupported ? Theme.Warn : Theme.Ok);
            } catch (Exception ex) {
                // A failure for an image that is no longer selected is dropped, like a stale
                // success.
                if (path != iso.Path) return;
                plan.Set(Theme.Err, "This file is not a readable ISO image.");
                Log.Add(ex.Message, Theme.Err);
            }
            UpdateReady();
        }

        async void LoadDisks() {
            if (Busy) return;
            var prev = disks.SelectedItem as UsbDisk;
            List<UsbDisk> found;
            try { found = await Task.Run(UsbWriter.ListDisks); }
            catch (Exception ex) { found = new List<UsbDisk>(); Log.Add("Can't list USB sticks: " + ex.Message, Theme.Warn); }
            int sel = 0;
            // Keeps the previous stick selected if its Index is still listed; otherwise the first
            // entry is selected.
            if (prev != null) { int i = found.FindIndex(d => d.Index == prev.Index); if (i >= 0) sel = i; }
            disks.SetItems(found.Cast<object>(), sel);
            UpdateReady();
        }

        void UpdateReady() {
            var d = disks.SelectedItem as UsbDisk;
            // The warning is updated even during a write; only the readiness checks below are
            // skipped.
            if (d == null) warn.Set(Theme.Faint, "Plug in a USB stick (8 GB or more for Windows).");
            else warn.Set(Theme.Err, "Everything on this USB stick will be erased.");
            if (Busy) return;
            // Checks run in order and the first unmet one supplies the message, so a missing image
            // is reported before a missing stick.
            if (string.IsNullOrEmpty(iso.Path)) { Job.SetReady(false, "Choose an ISO image."); return; }
            if (usbPlan == null) { Job.SetReady(false, "Checking the image…"); return; }
            if (usbPlan.Mode == FlashMode.Unsupported) { Job.SetReady(false, usbPlan.Description); return; }
            if (d == null) { Job.SetReady(false, "Plug in a USB stick."); return; }
            if (!Program.IsAdmin) { Job.SetReady(false, "Writing USB sticks needs administrator rights: press RESTART AS ADMINISTRATOR."); return; }
            Job.SetReady(true, "Ready to write " + Path.GetFileName(iso.Path) + " to " + d.Model + ".");
        }

        void Start() {
            var d = disks.SelectedItem as UsbDisk;
            if (d == null || usbPlan == null) return;
            // For Letters ['E','F'] this gives ", drive E: F:"; a stick with no letters adds
            // nothing.
            string letters = d.Letters.Length > 0 ? ", drive " + string.Join(" ", d.Letters.Select(c => c + ":").ToArray()) : string.Empty;
            // Any answer other than 0, the first button, cancels without touching the stick.
            if (Ask.Danger(FindForm(), "ERASE THE USB STICK?",
                    "Everything on " + d.Model + " (" + Theme.Size(d.Size) + letters + ") will be deleted and replaced with " + Path.GetFileName(iso.Path) + ".",
                    "ERASE AND WRITE", "CANCEL") != 0) return;
            // Path, plan and BIOS choice are copied so that changes made in the UI while the write
            // runs do not affect it.
            string path = iso.Path;
            var pl = usbPlan;
            bool legacy = bios.Checked;
            // After the write, LoadDisks reloads the stick list.
            Run("PREPARING USB", (report, ct) => UsbWriter.Write(path, d, pl, legacy, report, ct), () => "The USB stick is ready. Boot the PC from it to start.", () => LoadDisks(), "USB READY", true);
        }
    }
}
