using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using TortaRen.Engine;
using Xunit;

namespace TortaRen.Tests
{
    /// <summary>The older burner's window (src/FormTest.cs) over its library and the stand-in burners.</summary>
    public class FormTestTests
    {
        [Fact]
        public void WriteBurnsTheIsoOnABlankCdR()
        {
            using (var dir = new TempDir())
            {
                string drive = dir.Drive("Burner", "CD-R blank");
                string iso = Iso(dir);
                FormTest f = Open(iso);
                try
                {
                    Ui.Do(() => Ui.Field<Button>(f, "_btnWrite").PerformClick());
                    // "Burn complete." comes in once its message box is closed
                    Ui.Wait(() => Log(f).FirstOrDefault() == "Burn complete.");
                    Assert.Equal(new[] { "Burn complete.", "Finalization...", "Writing media...", "Optimizing laser...",
                        "Init. hardware...", "Validating media..." }, Ui.Do(() => Log(f)));
                    Assert.Equal(File.ReadAllBytes(iso), File.ReadAllBytes(Path.Combine(drive, "disc.iso")));
                    // "Close media" is ticked
                    Assert.Equal("CD-R closed", File.ReadAllText(Path.Combine(drive, "disc.txt")).Trim());
                }
                finally { Close(f); }
            }
        }

        [Fact]
        public void ADiscWithDataIsNotWrittenNorIsAFileThatIsNoIsoOrABurnWithoutBurner()
        {
            using (var dir = new TempDir())
            {
                string drive = dir.Drive("Burner", "CD-R appendable");
                byte[] old = Enumerable.Repeat((byte)7, 4096).ToArray();
                File.WriteAllBytes(Path.Combine(drive, "disc.iso"), old);
                FormTest f = Open(Iso(dir));
                var seen = new MessageBoxes();
                try
                {
                    Ui.Do(() => Application.AddMessageFilter(seen));
                    // the message box is modal: the click returns once Ui has closed it
                    Ui.Do(() => Ui.Field<Button>(f, "_btnWrite").PerformClick());
                    Assert.Contains("The media is not blank!", seen.Texts);
                    Assert.Empty(Ui.Do(() => Log(f)));
                    Assert.True(Ui.Do(() => Ui.Field<Button>(f, "_btnWrite").Enabled));
                    Assert.Equal(old, File.ReadAllBytes(Path.Combine(drive, "disc.iso")));
                    Assert.Equal("CD-R appendable", File.ReadAllText(Path.Combine(drive, "disc.txt")).Trim());

                    // on a blank disc, a file that is no ISO: the burn fails and is logged so
                    File.WriteAllText(Path.Combine(drive, "disc.txt"), "CD-R blank");
                    string notIso = dir.File("notes.iso", old);
                    Ui.Do(() => { Ui.Field<TextBox>(f, "_txtIsoPath").Text = notIso; Ui.Field<Button>(f, "_btnWrite").PerformClick(); });
                    Ui.Wait(() => Log(f).Length > 0);
                    Assert.Equal(new[] { "Burn failed." }, Ui.Do(() => Log(f)));
                    Close(f);

                    // no burner at all
                    Environment.SetEnvironmentVariable("TORTAREN_DRIVES", dir["none"]);
                    f = Open(Iso(dir));
                    Ui.Do(() => Ui.Field<Button>(f, "_btnWrite").PerformClick());
                    Assert.Contains("No recorder found.", seen.Texts);
                }
                finally
                {
                    Ui.Do(() => Application.RemoveMessageFilter(seen));
                    Close(f);
                }
            }
        }

        // an ISO of one small file, made by the program's own IsoBuilder
        static string Iso(TempDir dir)
        {
            dir.File("content/readme.txt", Enumerable.Range(0, 5000).Select(i => (byte)('a' + i % 26)).ToArray());
            string iso = dir["image.iso"];
            IsoBuilder.FromFolder(dir["content"], "FORMTEST", iso, p => { }, CancellationToken.None);
            return iso;
        }

        // the window as its program shows it, with the image chosen (the browse dialog's part)
        static FormTest Open(string iso)
        {
            return Ui.Do(() =>
            {
                var f = new FormTest();
                f.Show();
                Ui.Field<TextBox>(f, "_txtIsoPath").Text = iso;
                return f;
            });
        }

        // the event log, newest first, without the times
        static string[] Log(FormTest f)
        {
            return Ui.Field<ListBox>(f, "_lstEvents").Items.Cast<string>().Select(s => s.Substring(s.IndexOf(" - ") + 3)).ToArray();
        }

        // Closing releases the disc master; the burner is one a process, and the next test's window
        // must not share its events with this one.
        static void Close(FormTest f)
        {
            Ui.Do(() => f.Close());
            var b = Imapi.v2.TortaRener.TortaRener.Instance;
            b.ValidatingMedia -= f.tortaRener_ValidatingMedia;
            b.Calibrating -= f.tortaRener_Calibrating;
            b.InitializingHardware -= f.tortaRener_InitializingHardware;
            b.Finalization -= f.tortaRener_Finalization;
            b.Writing -= f.tortaRener_Writing;
            b.CancellingWrite -= f.tortaRener_CancellingWrite;
        }

        // the texts of the message boxes shown: each is seen here before the timer message that makes
        // Ui close it (Mono's message box form keeps its text in msgbox_text)
        sealed class MessageBoxes : IMessageFilter
        {
            public readonly List<string> Texts = new List<string>();

            public bool PreFilterMessage(ref Message m)
            {
                foreach (Form f in Application.OpenForms)
                    if (f.GetType().Name == "MessageBoxForm")
                    {
                        string t = Ui.Field<string>(f, "msgbox_text");
                        if (!Texts.Contains(t)) Texts.Add(t);
                    }
                return false;
            }
        }
    }
}
