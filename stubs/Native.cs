// Stands in for dwmapi.dll (DwmSetWindowAttribute) and shell32.dll
// (SHCreateStreamOnFileEx) off Windows, in place of src/UI/Native.Win32.cs.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using TortaRen.Engine;

namespace TortaRen.UI
{
    internal static partial class Native
    {
        // no title bar to colour here: succeeds and does nothing
        static int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size)
        {
            return 0;
        }

        // An IStream over the file, opened as the STGM mode says.
        public static int SHCreateStreamOnFileEx(string file, uint mode, uint attributes, bool create, IntPtr template, out IStream stream)
        {
            uint rw = mode & 3, share = mode & 0x70;
            FileAccess access = rw == 1 ? FileAccess.Write : rw == 2 ? FileAccess.ReadWrite : FileAccess.Read;
            // STGM_SHARE_EXCLUSIVE 0x10, _DENY_WRITE 0x20, _DENY_READ 0x30, _DENY_NONE 0x40
            FileShare others = share == 0x10 ? FileShare.None : share == 0x20 ? FileShare.Read : share == 0x30 ? FileShare.Write : FileShare.ReadWrite;
            // STGM_CREATE 0x1000 replaces the file; fCreate alone makes a new one
            FileMode how = (mode & 0x1000) != 0 ? FileMode.Create : create ? FileMode.CreateNew : FileMode.Open;
            try
            {
                stream = new ComStream(new FileStream(file, how, access, others));
                return 0;
            }
            catch (Exception e)
            {
                stream = null;
                return Marshal.GetHRForException(e);
            }
        }
    }
}
