using System.Runtime.InteropServices;

namespace TortaRen.UI
{
    static partial class FolderPicker
    {
        // The shell's file dialog (CLSID_FileOpenDialog). Pick casts it to IFileOpenDialog; where
        // there is no COM, creating it throws and Pick falls back to FolderBrowserDialog.
        [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
        class FileOpenDialogRCW { }
    }
}
