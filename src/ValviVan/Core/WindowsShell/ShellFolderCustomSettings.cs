using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// The custom settings a folder carries in its desktop.ini (the [.ShellClassInfo] section).
    /// </summary>
    public static class ShellFolderCustomSettings
    {
        /// <summary>
        /// Removes the folder's CLSID2 setting, the one that makes a folder a folder shortcut.
        /// Returns 0, or the error's HRESULT when throwOnError is false.
        /// </summary>
        public static int Remove(string path, bool throwOnError = true)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));

            // A null value deletes the key.
            if (WritePrivateProfileString(".ShellClassInfo", "CLSID2", null, Path.Combine(path, "desktop.ini")))
                return 0;

            var error = Marshal.GetLastWin32Error();
            if (throwOnError)
                throw new Win32Exception(error);

            // HRESULT_FROM_WIN32, what Marshal.GetHRForLastWin32Error gives (Mono lacks it)
            return error < 0 ? error : unchecked((int)0x80070000) | (error & 0xFFFF);
        }

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WritePrivateProfileString(string section, string key, string value, string fileName);
    }
}
