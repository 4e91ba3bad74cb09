using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using TortaRen.Engine;

namespace TortaRen.UI {
    internal class DataItem {
        public string Path;
        public bool IsDir;
        public long Size = -1;
    }
}
