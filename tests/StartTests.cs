/*
 * Checks what the main window shows when it opens. The five sidebar sections and the seven ISO
 * tabs must appear in order. An image passed at the start must land in the burn tool, and a footer
 * link must be handed to whatever xdg-open is first on PATH. Each test disposes its window in a
 * finally on the UI thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using TortaRen.UI;
using Xunit;

namespace TortaRen.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainWindowHasItsSectionsAndTheIsoTabs()
        {
            using (var dir = new TempDir())
            {
                dir.Drive("Burner", "CD-R blank");
                MainForm f = Ui.Do(() => { var m = new MainForm(null); m.Show(); return m; });
                try
                {
                    Ui.Do(() =>
                    {
                        Assert.Equal(new[] { "ISO TOOLS", "DATA DISC", "AUDIO CD", "RIP CD", "ERASE DISC" },
                            Ui.All<NavItem>(f).Select(n => n.Text));
                        var iso = Ui.Find<IsoSection>(f);
                        Assert.Equal(new[] { "BURN ISO", "ISO TO USB", "MAKE ISO", "COPY DISC", "MOUNT ISO", "OPEN ISO", "CHECKSUM" },
                            iso.Controls.OfType<PillButton>().Select(b => b.Text));
                    });
                }
                finally { Ui.Do(() => f.Dispose()); }
            }
        }

        [Fact]
        public void AnIsoGivenAtTheStartOpensInTheIsoSection()
        {
            using (var dir = new TempDir())
            {
                // 4096 zero bytes are enough, since only where the path lands is checked.
                string iso = dir.File("start.iso", new byte[4096]);
                MainForm f = Ui.Do(() => { var m = new MainForm(iso); m.Show(); return m; });
                try
                {
                    var burn = Ui.Do(() => Ui.Find<BurnTool>(f));
                    // The test waits, for up to 10 s, for the burn tool's drop zone to take the
                    // path.
                    Ui.Wait(() => Ui.Find<DropZone>(burn).Path == iso, 10);
                    Assert.True(Ui.Do(() => Ui.Find<IsoSection>(f).Visible && burn.Visible));
                }
                finally { Ui.Do(() => f.Dispose()); }
            }
        }

        [Fact]
        public void AFooterLinkHandsItsAddressToTheDesktopsOpener()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            using (var dir = new TempDir())
            {
                // an xdg-open first on PATH that writes down what it is given
                string opener = dir.File("bin/xdg-open", Encoding.ASCII.GetBytes("#!/bin/sh\necho \"$1\" > \"$0.txt\"\n"));
                // The script needs its execute bit to run as xdg-open.
                Process.Start("chmod", "+x " + opener).WaitForExit();
                // First on PATH, the script is found before any other xdg-open; the finally
                // restores PATH.
                Environment.SetEnvironmentVariable("PATH", dir["bin"] + ":" + path);
                MainForm f = Ui.Do(() => { var m = new MainForm(null); m.Show(); return m; });
                try
                {
                    Ui.Do(() => Ui.Click(Ui.Find<LinkText>(f, l => l.Text == "MeltaBex.net")));
                    // echo writes the address and a newline to the script's own path plus ".txt".
                    Ui.Wait(() => File.Exists(opener + ".txt") && File.ReadAllText(opener + ".txt") == "https://meltabex.example\n", 20);
                }
                finally { Environment.SetEnvironmentVariable("PATH", path); Ui.Do(() => f.Dispose()); }
            }
        }
    }
}
