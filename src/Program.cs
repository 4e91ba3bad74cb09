/*
 * Starts the Windows Forms app on MainForm, passing it the first command-line argument if there is
 * one, and holds small helpers shared by the tools. The app icon is loaded once and cached.
 * IsAdmin and RestartAsAdmin check for and ask for administrator rights. OpenFolder and OpenUrl
 * hand a path or address to the shell, or to xdg-open when not on Windows. BusyJobs is a shared
 * static counter of jobs in progress.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Principal;
using System.Windows.Forms;
using TortaRen.UI;

namespace TortaRen
{
    internal static class Program
    {
        /// <summary>The number of jobs running now; Tool.Run counts itself in while it works.</summary>
        public static int BusyJobs;

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // With no arguments MainForm gets null.
            Application.Run(new MainForm(args.Length > 0 ? args[0] : null));
        }

        static Icon icon;
        public static Icon AppIcon
        {
            get
            {
                // The icon is built on first use and kept; without an app.ico resource the stock
                // application icon is used.
                if (icon == null)
                {
                    byte[] ico = Theme.Resource("app.ico");
                    icon = ico != null ? new Icon(new MemoryStream(ico)) : SystemIcons.Application;
                }
                return icon;
            }
        }

        public static bool IsAdmin
        {
            get
            {
                // Any failure to read the identity counts as not administrator.
                try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
                catch { return false; }
            }
        }

        public static void RestartAsAdmin()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                Ask.Show(null, "ADMINISTRATOR", "Restarting as administrator needs Windows.");
                return;
            }
            try
            {
                // The "runas" verb starts a new elevated copy; a refusal throws before
                // Application.Exit, so this copy stays open.
                Process.Start(new ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = true, Verb = "runas" });
                Application.Exit();
            }
            catch (System.ComponentModel.Win32Exception) { }   // the user said no
        }

        public static void OpenFolder(string path) { Open(path); }

        public static void OpenUrl(string url) { Open(url); }

        static void Open(string target)
        {
            // off Windows Mono can't shell-open an address or a folder: the desktop's opener does
            var psi = Environment.OSVersion.Platform == PlatformID.Win32NT ? new ProcessStartInfo(target) { UseShellExecute = true }
                : new ProcessStartInfo("xdg-open", "\"" + target + "\"") { UseShellExecute = false };
            // Failures to open are only written to debug output; the caller is not told.
            try { Process.Start(psi); }
            catch (Exception ex) { Debug.WriteLine(ex.Message); }
        }
    }
}
