// Stands in for the shell items that the shell's file operation and file dialog give back for paths
// of the file system (IShellItem: parent, display names, attributes, compare), each a native COM
// object over a Linux path. The file operation and file dialog stand-ins read any shell item's path
// through its own IShellItem::GetDisplayName, so they also take items made elsewhere.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace StandIns
{
    public static class Shell32FileSystemItem
    {
        public static readonly Guid IID_IShellItem = new Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe");
        private const int S_FALSE = 1;
        private const int SIGDN_DESKTOPABSOLUTEPARSING = unchecked((int)0x80028000);
        private const int SIGDN_DESKTOPABSOLUTEEDITING = unchecked((int)0x8004c000);
        private const int SIGDN_FILESYSPATH = unchecked((int)0x80058000);
        private const int SIGDN_URL = unchecked((int)0x80068000);
        private const int SFGAO_CANCOPY = 0x1, SFGAO_CANMOVE = 0x2, SFGAO_CANRENAME = 0x10, SFGAO_CANDELETE = 0x20, SFGAO_STREAM = 0x00400000;
        private const int SFGAO_FILESYSANCESTOR = 0x10000000, SFGAO_FOLDER = 0x20000000, SFGAO_FILESYSTEM = 0x40000000;

        /// <summary>Makes the shell item of a file system path.</summary>
        internal static NativeComObject Create(string path) => new NativeComObject(Path.GetFullPath(path)).Add(IID_IShellItem,
            new NativeComObject.Method3((self, pbc, bhid, riid) => NativeComObject.E_NOTIMPL), // BindToHandler (4 arguments, none bound here)
            new NativeComObject.Method1((self, ppsi) =>
            {
                var parent = Path.GetDirectoryName(NativeComObject.StateOf<string>(self));
                Marshal.WriteIntPtr(ppsi, IntPtr.Zero);
                return parent == null ? NativeComObject.E_INVALIDARG : Create(parent).Give(IID_IShellItemPointer, ppsi);
            }),
            new NativeComObject.Method2((self, sigdn, ppsz) => NativeComObject.GiveString(DisplayName(NativeComObject.StateOf<string>(self), NativeComObject.Int(sigdn)), ppsz)),
            new NativeComObject.Method2((self, mask, pattributes) =>
            {
                int requested = NativeComObject.Int(mask);
                int attributes = Attributes(NativeComObject.StateOf<string>(self)) & requested;
                Marshal.WriteInt32(pattributes, attributes);
                return attributes == requested ? NativeComObject.S_OK : S_FALSE;
            }),
            new NativeComObject.Method3((self, psi, hint, piOrder) =>
            {
                int order = string.CompareOrdinal(NativeComObject.StateOf<string>(self), PathOf(psi));
                Marshal.WriteInt32(piOrder, order);
                return order == 0 ? NativeComObject.S_OK : S_FALSE;
            }));

        /// <summary>Reads the file system path of any shell item through its IShellItem::GetDisplayName; null if it has none.</summary>
        public static string PathOf(IntPtr psi)
        {
            if (psi == IntPtr.Zero)
                return null;

            var pname = Marshal.AllocHGlobal(IntPtr.Size);
            try
            {
                if (NativeCall.Method(psi, 5, (IntPtr)SIGDN_FILESYSPATH, pname) != 0) // GetDisplayName
                    return null;

                var name = Marshal.ReadIntPtr(pname);
                var path = Marshal.PtrToStringUni(name);
                Marshal.FreeCoTaskMem(name);
                return path;
            }
            finally
            {
                Marshal.FreeHGlobal(pname);
            }
        }

        private static string DisplayName(string path, int sigdn)
        {
            switch (sigdn)
            {
                case SIGDN_FILESYSPATH:
                case SIGDN_DESKTOPABSOLUTEPARSING:
                case SIGDN_DESKTOPABSOLUTEEDITING:
                    return path;
                case SIGDN_URL:
                    return new Uri(path).AbsoluteUri;
                default: // the names relative to the parent, and the normal display name
                    var name = Path.GetFileName(path);
                    return name.Length == 0 ? path : name;
            }
        }

        private static int Attributes(string path)
        {
            int attributes = SFGAO_FILESYSTEM | SFGAO_CANCOPY | SFGAO_CANMOVE | SFGAO_CANRENAME | SFGAO_CANDELETE;
            return Directory.Exists(path) ? attributes | SFGAO_FOLDER | SFGAO_FILESYSANCESTOR : attributes | SFGAO_STREAM;
        }

        /// <summary>IID_IShellItem as a REFIID, for <see cref="NativeComObject.Give"/>.</summary>
        public static readonly IntPtr IID_IShellItemPointer = Pointer(IID_IShellItem);

        /// <summary>Copies an interface id to memory that lives as long as the process, as a REFIID.</summary>
        public static IntPtr Pointer(Guid iid)
        {
            var p = Marshal.AllocHGlobal(16);
            Marshal.StructureToPtr(iid, p, false);
            return p;
        }
    }
}
