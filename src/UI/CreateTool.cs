using System;
using System.IO;
using System.Windows.Forms;
using TortaRen.Engine;

namespace TortaRen.UI
{
    /// <summary>"Make ISO": a folder and everything in it becomes an ISO image file.</summary>
    internal class CreateTool : Tool
    {
        readonly Card folderCard = new Card { Title = "FOLDER", Step = 1 };
        readonly DropZone folder = new DropZone { Prompt = "DROP A FOLDER HERE", Hint = "or click to choose one", FolderMode = true, Icon = Glyph.Folder };
        readonly TextLabel nameLabel = new TextLabel { Text = "DISC NAME", TextFont = Theme.Head(12.0f), TextColor = Theme.Dim };
        readonly TextField name = new TextField();

        readonly Card saveCard = new Card { Title = "SAVE THE ISO AS", Step = 2 };
        readonly DropZone save = new DropZone
        {
            Prompt = "CHOOSE WHERE TO SAVE", Hint = "click to pick the name of the ISO file",
            SaveMode = true, DefaultExt = ".iso", Filter = "Disc images (*.iso)|*.iso", Icon = Glyph.Disc,
        };

        public CreateTool()
        {
            folderCard.Controls.AddRange(new Control[] { folder, nameLabel, name });
            saveCard.Controls.Add(save);
            Controls.AddRange(new Control[] { folderCard, saveCard, LogCard, Job });

            Job.SetIdle("MAKE ISO", string.Empty, "Choose a folder to turn into an ISO image.");
            name.Text = "MY DISC";
            name.Box.MaxLength = 32;

            // A new folder names the disc after itself; the name can be typed over.
            folder.PathChanged += (s, e) =>
            {
                string n = Path.GetFileName(folder.Path.TrimEnd('\\'));
                if (!string.IsNullOrEmpty(n)) name.Text = n.Length > 32 ? n.Substring(0, 32) : n;
                UpdateReady();
            };
            save.PathChanged += (s, e) => { save.Detail = Path.GetDirectoryName(save.Path); UpdateReady(); };
            Job.Action += (s, e) => Start();
            Job.ResetDone += (s, e) => UpdateReady();

            folderCard.Layout += (s, e) =>
            {
                int pad = folderCard.Pad, iw = folderCard.Width - pad * 2;
                int y = folderCard.HeaderHeight;
                folder.SetBounds(pad, y, iw, Theme.S(84));
                y = folder.Bottom + Theme.S(12);
                nameLabel.SetBounds(pad, y, Theme.S(100), Theme.S(38));
                name.SetBounds(pad + Theme.S(100), y, Math.Min(Theme.S(300), iw - Theme.S(100)), Theme.S(38));
            };
            saveCard.Layout += (s, e) => save.SetBounds(saveCard.Pad, saveCard.HeaderHeight, saveCard.Width - saveCard.Pad * 2, saveCard.Height - saveCard.HeaderHeight - saveCard.Pad);
        }

        public override string Label { get { return "MAKE ISO"; } }
        public override Glyph Icon { get { return Glyph.FolderPlus; } }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            Columns(
                C(folderCard, folderCard.HeaderHeight + Theme.S(84) + Theme.S(50) + folderCard.Pad),
                C(saveCard, Theme.S(150)),
                C(LogCard, 0));
        }

        public override bool AcceptsFile(string path) { return Visible && Directory.Exists(path); }
        public override void OpenFile(string path) { folder.Path = path; }

        void UpdateReady()
        {
            if (Busy) return;
            if (string.IsNullOrEmpty(folder.Path)) Job.SetReady(false, "Choose a folder to turn into an ISO image.");
            else if (string.IsNullOrEmpty(save.Path)) Job.SetReady(false, "Choose where to save the ISO.");
            else Job.SetReady(true, "Ready to make " + Path.GetFileName(save.Path) + ".");
        }

        void Start()
        {
            string src = folder.Path, outPath = save.Path, label = name.Text;
            string dir = Path.GetDirectoryName(outPath);
            Run("SCANNING FILES",
                (report, ct) => IsoBuilder.FromFolder(src, label, outPath, report, ct),
                () => "The ISO is saved as " + Path.GetFileName(outPath) + ".",
                () =>
                {
                    if (Ask.Show(FindForm(), "ISO CREATED", "The image is in:\n" + dir, new[] { "OPEN FOLDER", "CLOSE" }) == 0)
                        Program.OpenFolder(dir);
                },
                "CREATED", true);
        }
    }
}
