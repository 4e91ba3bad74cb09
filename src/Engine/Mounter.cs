using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;

namespace TortaRen.Engine
{
    // Opens ISO images as virtual drives with Windows' own disk image
    // mounting (the Storage WMI classes, Windows 8 and later).
    internal static class Mounter
    {
        public class Mounted
        {
            public char Letter;
            public string Image;
        }

        // The images behind the CD-ROM volumes.
        public static List<Mounted> List()
        {
            var list = new List<Mounted>();
            using (var q = new ManagementObjectSearcher(Scope(), new ObjectQuery("SELECT * FROM MSFT_Volume WHERE DriveType = 5")))
                foreach (ManagementObject v in q.Get())
                {
                    char letter = Convert.ToChar(v["DriveLetter"]);
                    if (letter == 0) continue;
                    foreach (ManagementObject img in v.GetRelated("MSFT_DiskImage"))
                        list.Add(new Mounted { Letter = char.ToUpperInvariant(letter), Image = (string)img["ImagePath"] });
                }
            return list;
        }

        // The drive letter the image got ('\0' when Windows gave it none).
        public static char Mount(string isoPath)
        {
            using (ManagementObject img = Image(isoPath))
            {
                ManagementBaseObject args = img.GetMethodParameters("Mount");
                args["Access"] = (ushort)3;  // read only
                args["NoDriveLetter"] = false;
                Check(img.InvokeMethod("Mount", args, null), "mount");
                // the letter comes a moment after the image is attached
                for (int i = 0; i < 20; i++)
                {
                    foreach (ManagementObject v in img.GetRelated("MSFT_Volume"))
                    {
                        char letter = Convert.ToChar(v["DriveLetter"]);
                        if (letter != 0) return char.ToUpperInvariant(letter);
                    }
                    Thread.Sleep(500);
                }
            }
            return '\0';
        }

        public static void Unmount(Mounted m)
        {
            using (ManagementObject img = Image(m.Image))
                Check(img.InvokeMethod("Dismount", null, null), "unmount");
        }

        static ManagementScope Scope()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) throw new PlatformNotSupportedException("Mounting images needs Windows.");
            return new ManagementScope(@"root\Microsoft\Windows\Storage");
        }

        // MSFT_DiskImage's keys are the image's full path and its type (1 = ISO)
        static ManagementObject Image(string path)
        {
            ManagementScope scope = Scope();
            return new ManagementObject(scope, new ManagementPath("MSFT_DiskImage.ImagePath=\"" + Path.GetFullPath(path).Replace("\\", "\\\\") + "\",StorageType=1"), null);
        }

        // The Storage methods return an error code instead of throwing.
        static void Check(ManagementBaseObject result, string what)
        {
            uint code = Convert.ToUInt32(result["ReturnValue"]);
            if (code == 0) return;
            Exception e = (code & 0x80000000) != 0 ? Marshal.GetExceptionForHR((int)code) : null;
            throw new IOException("Windows couldn't " + what + " the image" + (e != null ? ": " + e.Message : " (error " + code + ")."));
        }
    }
}
