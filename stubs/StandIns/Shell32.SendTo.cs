// Stands in for the shell's Send To menu (CLSID_SendToMenu: IShellExtInit, initialized with a data
// object of items, and the context menu interfaces of Shell32.Menus.cs): its "Send to" submenu lists
// the entries of the Send To known folder by name (without the extension of links and of classes
// marked NeverShowExt), and sending copies the items into the folder that an entry is, or that a
// link (Shell32.ShellLink.cs) or a folder shortcut points at, or starts the program a link points at
// with the items' paths after its arguments; other entries (files of a class with a drop handler)
// are listed but not run. Also the data object of items (shell32's BHID_DataObject of an item,
// SHGetItemFromDataObject), which carries their paths (CF_HDROP) from one stand-in to another.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace StandIns
{
    [StandInFor("shell32")]
    internal static class Shell32SendTo
    {
        private static readonly Guid CLSID_SendToMenu = new Guid("7ba4c740-9e81-11cf-99d3-00aa004ae837");
        private static readonly Guid FOLDERID_SendTo = new Guid("8983036c-27c0-404b-8f08-102d10dcfd74");
        private static readonly Guid IID_IDataObject = new Guid("0000010e-0000-0000-c000-000000000046");
        private const short CF_HDROP = 15;
        private const int TYMED_HGLOBAL = 1;
        private const int DV_E_FORMATETC = unchecked((int)0x80040064);
        private const int DV_E_TYMED = unchecked((int)0x80040069);

        /// <summary>Serves the Send To menu class (called when the stand-ins are installed, see Shell32.DefaultMenu.cs).</summary>
        public static bool Register()
        {
            Ole32CoCreateInstance.Register(CLSID_SendToMenu, (riid, ppv) => Shell32Menus.Menu(new Shell32Menus.MenuState
            {
                Source = state => new List<Shell32Menus.Command> { SubMenu(state.Items ?? Array.Empty<string>()) },
                Initialize = (state, pidlFolder, pdtobj) =>
                {
                    state.Items = PathsOf(pdtobj);
                    return state.Items == null || state.Items.Length == 0 ? NativeComObject.E_INVALIDARG : NativeComObject.S_OK;
                },
            }).Give(riid, ppv));
            return true;
        }

        /// <summary>The "Send to" submenu for items.</summary>
        public static Shell32Menus.Command SubMenu(string[] paths)
        {
            var folder = KnownFolders.PathOf(FOLDERID_SendTo);
            var entries = Directory.EnumerateFileSystemEntries(folder)
                .Where(e => !Path.GetFileName(e).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
                .OrderBy(e => DisplayName(e), StringComparer.CurrentCultureIgnoreCase)
                .Select(entry => new Shell32Menus.Command { Text = DisplayName(entry), Verb = Path.GetFileName(entry), Run = Sender(entry, paths) });
            return new Shell32Menus.Command { Text = "Se&nd to", Verb = "sendto", Items = entries.ToList() };
        }

        private static string DisplayName(string entry)
        {
            var extension = Path.GetExtension(entry);
            return Directory.Exists(entry) || extension.Length == 0 || !HidesExtension(extension) ? Path.GetFileName(entry) : Path.GetFileNameWithoutExtension(entry);
        }

        // links, and classes (the extension's, its progid's or its CLSID's key) with NeverShowExt
        private static bool HidesExtension(string extension)
        {
            if (extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase))
                return true;

            using (var key = Registry.ClassesRoot.OpenSubKey(extension))
            {
                var progid = key?.GetValue(null) as string;
                if (key == null || key.GetValue("NeverShowExt") != null)
                    return key != null;

                using (var classKey = string.IsNullOrWhiteSpace(progid) ? null : Registry.ClassesRoot.OpenSubKey(progid))
                {
                    return classKey?.GetValue("NeverShowExt") != null;
                }
            }
        }

        private static Action Sender(string entry, string[] paths)
        {
            var link = File.Exists(entry) ? entry : Path.Combine(entry, "target.lnk"); // a folder shortcut's link
            var target = File.Exists(link) ? Shell32ShellLink.TryLoad(link) : null;
            var folder = target?.Path ?? entry;
            if (Directory.Exists(folder))
                return () => { foreach (var path in paths) Copy(path, Path.Combine(folder, Path.GetFileName(path))); };

            if (target?.Path != null)
                return () => Process.Start(new ProcessStartInfo(target.Path, string.Join(" ", new[] { target.Arguments }.Concat(paths.Select(p => "\"" + p + "\"")).Where(a => !string.IsNullOrEmpty(a))))
                {
                    UseShellExecute = false,
                    WorkingDirectory = target.WorkingDirectory ?? "",
                });

            return null;
        }

        private static void Copy(string source, string destination)
        {
            if (!Directory.Exists(source))
            {
                File.Copy(source, destination);
                return;
            }

            Directory.CreateDirectory(destination);
            foreach (var child in Directory.EnumerateFileSystemEntries(source))
            {
                Copy(child, Path.Combine(destination, Path.GetFileName(child)));
            }
        }

        #region Data objects of items

        /// <summary>A data object of items (IDataObject): CF_HDROP in global memory.</summary>
        public static NativeComObject DataObject(string[] paths)
        {
            var notImplemented = new NativeComObject.Method(self => NativeComObject.E_NOTIMPL);
            return new NativeComObject(paths).Add(IID_IDataObject,
                new NativeComObject.Method2((self, pformatetc, pmedium) => GetData(NativeComObject.StateOf<string[]>(self), pformatetc, pmedium)),
                new NativeComObject.Method2((self, pformatetc, pmedium) => NativeComObject.E_NOTIMPL), // GetDataHere
                new NativeComObject.Method1((self, pformatetc) => Format(pformatetc)),
                new NativeComObject.Method2((self, pformatetcIn, pformatetcOut) => NativeComObject.E_NOTIMPL), // GetCanonicalFormatEtc
                new NativeComObject.Method3((self, pformatetc, pmedium, fRelease) => NativeComObject.E_NOTIMPL), // SetData
                new NativeComObject.Method2((self, dwDirection, ppenum) => NativeComObject.E_NOTIMPL), // EnumFormatEtc
                notImplemented, notImplemented, notImplemented); // DAdvise, DUnadvise, EnumDAdvise: no advise sinks
        }

        /// <summary>The paths a data object carries: this stand-in's own, or any object's CF_HDROP.</summary>
        public static string[] PathsOf(IntPtr pdtobj)
        {
            if (pdtobj == IntPtr.Zero)
                return null;

            var iid = IID_IDataObject;
            if (Marshal.QueryInterface(pdtobj, ref iid, out var p) != 0)
                return null;

            try
            {
                var formatetc = Marshal.AllocHGlobal(32);
                var medium = Marshal.AllocHGlobal(24);
                try
                {
                    WriteFormat(formatetc);
                    if (NativeCall.Method(p, 3, formatetc, medium) != NativeComObject.S_OK)
                        return null;

                    var drop = Marshal.ReadIntPtr(medium, 8);
                    var paths = ReadDropFiles(drop);
                    if (Marshal.ReadIntPtr(medium, 16) == IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(drop); // the medium is the caller's (ReleaseStgMedium)
                    }
                    return paths;
                }
                finally
                {
                    Marshal.FreeHGlobal(formatetc);
                    Marshal.FreeHGlobal(medium);
                }
            }
            finally
            {
                Marshal.Release(p);
            }
        }

        // FORMATETC { cfFormat, ptd, dwAspect, lindex, tymed }
        private static void WriteFormat(IntPtr formatetc)
        {
            Marshal.WriteInt16(formatetc, 0, CF_HDROP);
            Marshal.WriteIntPtr(formatetc, 8, IntPtr.Zero);
            Marshal.WriteInt32(formatetc, 16, 1); // DVASPECT_CONTENT
            Marshal.WriteInt32(formatetc, 20, -1);
            Marshal.WriteInt32(formatetc, 24, TYMED_HGLOBAL);
        }

        private static int Format(IntPtr formatetc)
        {
            if (Marshal.ReadInt16(formatetc, 0) != CF_HDROP)
                return DV_E_FORMATETC;

            return (Marshal.ReadInt32(formatetc, 24) & TYMED_HGLOBAL) == 0 ? DV_E_TYMED : NativeComObject.S_OK;
        }

        // STGMEDIUM { tymed, hGlobal, pUnkForRelease } with DROPFILES { pFiles, pt, fNC, fWide } and the double-null-terminated paths
        private static int GetData(string[] paths, IntPtr formatetc, IntPtr medium)
        {
            var hr = Format(formatetc);
            if (hr != NativeComObject.S_OK)
                return hr;

            var chars = (string.Concat(paths.Select(p => p + "\0")) + "\0").ToCharArray();
            var drop = Marshal.AllocHGlobal(20 + 2 * chars.Length);
            Marshal.Copy(new[] { 20, 0, 0, 0, 1 }, 0, drop, 5);
            Marshal.Copy(chars, 0, drop + 20, chars.Length);
            Marshal.WriteInt32(medium, 0, TYMED_HGLOBAL);
            Marshal.WriteIntPtr(medium, 8, drop);
            Marshal.WriteIntPtr(medium, 16, IntPtr.Zero);
            return NativeComObject.S_OK;
        }

        private static string[] ReadDropFiles(IntPtr drop)
        {
            var wide = Marshal.ReadInt32(drop, 16) != 0;
            var paths = new List<string>();
            for (var p = drop + Marshal.ReadInt32(drop, 0); ;)
            {
                var path = wide ? Marshal.PtrToStringUni(p) : Marshal.PtrToStringAnsi(p);
                if (string.IsNullOrEmpty(path))
                    break;

                paths.Add(path);
                p += wide ? 2 * (path.Length + 1) : System.Text.Encoding.Default.GetByteCount(path) + 1;
            }
            return paths.ToArray();
        }

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int GetItemFn(IntPtr pdtobj, int dwFlags, IntPtr riid, IntPtr ppv);

        // the first item of a data object
        private static readonly GetItemFn SHGetItemFromDataObject = (pdtobj, dwFlags, riid, ppv) =>
        {
            Marshal.WriteIntPtr(ppv, IntPtr.Zero);
            var paths = PathsOf(pdtobj);
            return paths == null || paths.Length == 0 ? NativeComObject.E_INVALIDARG : Shell32Namespace.Item(paths[0]).Give(riid, ppv);
        };

        #endregion
    }
}
