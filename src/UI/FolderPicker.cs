/*
 * Opens the shell's folder-picking dialog through COM interop and returns the chosen folder's
 * file-system path, or null when nothing is chosen. If any step throws, it falls back to
 * FolderBrowserDialog instead, which does not receive the start folder.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TortaRen.UI
{
    static partial class FolderPicker
    {
        /// <summary>
        /// COM calls these methods by their position in the vtable, so they must stay declared in
        /// exactly this order, including the ones never called here.
        /// </summary>
        [ComImport, Guid("d57c7288-d4ad-4768-be02-9d969532d960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IFileOpenDialog
        {
            /// <summary>
            /// PreserveSig returns the HRESULT instead of throwing, so a cancelled dialog comes
            /// back as a non-zero code rather than an exception.
            /// </summary>
            [MethodImpl(MethodImplOptions.PreserveSig)] int Show(IntPtr parent);
            void SetFileTypes(uint c, IntPtr spec); void SetFileTypeIndex(uint i); void GetFileTypeIndex(out uint i);
            void Advise(IntPtr sink, out uint cookie); void Unadvise(uint cookie);
            void SetOptions(uint fos); void GetOptions(out uint fos);
            void SetDefaultFolder(IShellItem si); void SetFolder(IShellItem si); void GetFolder(out IShellItem si);
            void GetCurrentSelection(out IShellItem si);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
            void GetResult(out IShellItem si);
            void AddPlace(IShellItem si, int fdap);
            void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string ext);
            void Close(int hr); void SetClientGuid(ref Guid g); void ClearClientData(); void SetFilter(IntPtr filter);
            void GetResults(out IntPtr items); void GetSelectedItems(out IntPtr items);
        }
        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellItem
        {
            void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
            void GetParent(out IShellItem si);
            void GetDisplayName(uint sigdn, [MarshalAs(UnmanagedType.LPWStr)] out string name);
            void GetAttributes(uint mask, out uint attribs);
            void Compare(IShellItem si, uint hint, out int order);
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHCreateItemFromParsingName(string path, IntPtr pbc, ref Guid riid, out IShellItem item);

        public static string Pick(IWin32Window owner, string start)
        {
            try
            {
                IFileOpenDialog dlg = (IFileOpenDialog)new FileOpenDialogRCW();
                // Reads the current options and ORs the new flags in, so the dialog's default
                // options stay set.
                uint opts; dlg.GetOptions(out opts);
                dlg.SetOptions(opts | 0x20 /*PICKFOLDERS*/ | 0x40 /*FORCEFILESYSTEM*/);
                // The start folder is applied only when it exists and SHCreateItemFromParsingName
                // returns 0 (S_OK); otherwise the dialog opens at its default location.
                if (!string.IsNullOrEmpty(start) && System.IO.Directory.Exists(start))
                {
                    IShellItem si; Guid iid = typeof(IShellItem).GUID;
                    if (SHCreateItemFromParsingName(start, IntPtr.Zero, ref iid, out si) == 0) dlg.SetFolder(si);
                }
                int hr = dlg.Show(owner == null ? IntPtr.Zero : owner.Handle);
                // Any non-zero result, cancel included, returns null before GetResult is called.
                if (hr != 0) return null;
                IShellItem res; dlg.GetResult(out res);
                string path; res.GetDisplayName(0x80058000 /*SIGDN_FILESYSPATH*/, out path);
                return path;
            }
            catch
            {
                // Classic fallback (Explorer weirdness / dialog unavailable)
                using (FolderBrowserDialog f = new FolderBrowserDialog())
                    return f.ShowDialog(owner) == DialogResult.OK ? f.SelectedPath : null;
            }
        }
    }
}
