/*
 * Holds a display text, a file extension and a kbps value, and lists show it by its text.
 */
namespace TortaRen.UI
{
    internal class FormatChoice
    {
        public string Text;
        public string Ext;
        public int Kbps;
        public override string ToString() { return Text; }
    }
}
