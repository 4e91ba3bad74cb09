using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TortaRen.UI;

namespace TortaRen.Tests
{
    /// <summary>
    /// One UI thread for the whole run, as the program has: windows are made, shown and clicked
    /// there, while the test thread waits for what the program does.
    /// </summary>
    internal static class Ui
    {
        static readonly Control host = Start();

        static Control Start()
        {
            Control made = null;
            var ready = new ManualResetEventSlim();
            var t = new Thread(() =>
            {
                made = new Control();
                made.CreateControl();
                var tick = new System.Windows.Forms.Timer { Interval = 200 };
                tick.Tick += delegate { AnswerDialogs(); };
                tick.Start();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.Wait();
            return made;
        }

        /// <summary>Runs f on the UI thread and returns its result.</summary>
        public static T Do<T>(Func<T> f) { return (T)host.Invoke(f); }
        public static void Do(Action a) { host.Invoke(a); }

        /// <summary>Waits until the condition holds on the UI thread.</summary>
        public static void Wait(Func<bool> condition, int seconds = 60)
        {
            DateTime until = DateTime.Now.AddSeconds(seconds);
            while (!Do(condition))
            {
                if (DateTime.Now > until) throw new TimeoutException("Waited " + seconds + " s in vain.");
                Thread.Sleep(100);
            }
        }

        /// <summary>The button each dialog that comes up gets (by index); -1 closes it.</summary>
        public static int Answer;

        /// <summary>The folder FolderPicker's dialog (Mono's FolderBrowserDialog) gets; null closes it.</summary>
        public static string Folder;

        static void AnswerDialogs()
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!f.Modal) continue;
                var buttons = All<PillButton>(f).ToList();
                TreeView tree = All<TreeView>(f).FirstOrDefault();
                if (tree != null && Folder != null)
                {
                    Field<FolderBrowserDialog>(tree, "parentDialog").SelectedPath = Folder;   // kept while no folder is clicked
                    All<Button>(f).First(b => b.Text == "OK").PerformClick();
                }
                else if (Answer >= 0 && Answer < buttons.Count)
                {
                    // Ask puts its first button leftmost
                    Click(buttons.OrderBy(b => b.Left).ElementAt(Answer));
                }
                else f.Close();
            }
        }

        public static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T) yield return (T)c;
                foreach (T d in All<T>(c)) yield return d;
            }
        }

        public static T Find<T>(Control root, Func<T, bool> pick = null) where T : Control
        {
            return All<T>(root).First(c => pick == null || pick(c));
        }

        /// <summary>What the user's click on the control does.</summary>
        public static void Click(Control c)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty });
        }

        /// <summary>A private field of one of the program's objects.</summary>
        public static T Field<T>(object o, string name)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null) return (T)f.GetValue(o);
            }
            throw new MissingFieldException(o.GetType().Name, name);
        }
    }

    /// <summary>A folder of the test's own, deleted afterwards.</summary>
    internal sealed class TempDir : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tortaren-test-" + Guid.NewGuid().ToString("N"));
        public TempDir() { Directory.CreateDirectory(Path); }
        public string this[string name] { get { return System.IO.Path.Combine(Path, name); } }

        public string File(string name, byte[] data)
        {
            string p = this[name];
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p));
            System.IO.File.WriteAllBytes(p, data);
            return p;
        }

        /// <summary>A stand-in burner (see stubs/ImapiDrives.cs) holding the disc described, e.g. "CD-R blank".</summary>
        public string Drive(string name, string disc)
        {
            string d = this["drives/" + name];
            Directory.CreateDirectory(d);
            if (disc != null) System.IO.File.WriteAllText(System.IO.Path.Combine(d, "disc.txt"), disc);
            Environment.SetEnvironmentVariable("TORTAREN_DRIVES", this["drives"]);
            return d;
        }

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch { }
        }
    }
}
