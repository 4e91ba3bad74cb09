using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TortaRen.UI
{
    // Windows calls: the dark title bar, and drives and disks opened as devices.
    internal static partial class Native
    {
        const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        const uint GENERIC_READ = 0x80000000, GENERIC_WRITE = 0x40000000;
        const uint FILE_SHARE_READ_WRITE = 3, OPEN_EXISTING = 3;
        const uint IOCTL_STORAGE_CHECK_VERIFY2 = 0x2D0800, IOCTL_STORAGE_EJECT_MEDIA = 0x2D4808, IOCTL_DISK_GET_LENGTH_INFO = 0x7405C;

        public static void DarkTitleBar(IntPtr hwnd)
        {
            int on = 1;
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, sizeof(int));
        }

        // A disc is in the drive.
        public static bool MediaReady(char letter)
        {
            // drive letters exist only on Windows: no drive, no disc
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
            using (SafeFileHandle h = CreateFile(@"\\.\" + letter + ":", 0, FILE_SHARE_READ_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero))
            {
                if (h.IsInvalid) return false;
                long none; int got;
                return DeviceIoControl(h, IOCTL_STORAGE_CHECK_VERIFY2, IntPtr.Zero, 0, out none, 0, out got, IntPtr.Zero);
            }
        }

        public static void Eject(char letter)
        {
            using (SafeFileHandle h = OpenVolume(letter, false))
            {
                long none; int got;
                if (!DeviceIoControl(h, IOCTL_STORAGE_EJECT_MEDIA, IntPtr.Zero, 0, out none, 0, out got, IntPtr.Zero))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        // \\.\X: for raw sector reads (and writes)
        public static SafeFileHandle OpenVolume(char letter, bool write)
        {
            return OpenDevice(@"\\.\" + letter + ":", write);
        }

        // A volume or disk device (\\.\X:, \\.\PhysicalDriveN).
        internal static SafeFileHandle OpenDevice(string path, bool write)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) throw new PlatformNotSupportedException("Opening drives as devices needs Windows.");
            SafeFileHandle h = CreateFile(path, write ? GENERIC_READ | GENERIC_WRITE : GENERIC_READ, FILE_SHARE_READ_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (!h.IsInvalid) return h;
            int err = Marshal.GetLastWin32Error();
            h.Dispose();
            if (err == 5) throw new UnauthorizedAccessException("Windows needs administrator rights to open " + path + ".");
            throw new Win32Exception(err);
        }

        // 0 when the device doesn't tell
        public static long GetVolumeLength(SafeFileHandle h)
        {
            long length; int got;
            return DeviceIoControl(h, IOCTL_DISK_GET_LENGTH_INFO, IntPtr.Zero, 0, out length, 8, out got, IntPtr.Zero) ? length : 0;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DeviceIoControl(SafeFileHandle device, uint code, IntPtr inBuffer, int inSize, out long outBuffer, int outSize, out int returned, IntPtr overlapped);
    }
}
