// Stands in for shell32's SHCreateDefaultContextMenu: the default context menu of items of a folder
// (DEFCONTEXTMENU: the folder's id list, or its folder object, and the items' child id lists),
// asking the folder object for the items' attributes as the shell does: "Open" (the default), the "Send to" submenu (Shell32.SendTo.cs), and "Delete" when every item can
// be deleted, with the context menu interfaces of Shell32.Menus.cs. Installing the stand-ins serves
// the link, folder shortcut and Send To classes too.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ValviVan.Core.WindowsShell;

namespace StandIns
{
    [StandInFor("shell32")]
    internal static class Shell32DefaultMenu
    {
        private const int IShellFolder_GetAttributesOf = 9;

        private static readonly bool _registered = Shell32ShellLink.Register() && Shell32SendTo.Register();

        [StructLayout(LayoutKind.Sequential)]
        private struct DEFCONTEXTMENU
        {
            public IntPtr hwnd;
            public IntPtr pcmcb;
            public IntPtr pidlFolder;
            public IntPtr psf;
            public int cidl;
            public IntPtr apidl;
            public IntPtr punkAssociationInfo;
            public int cKeys;
            public IntPtr aKeys;
        }

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int CreateFn(IntPtr pdcm, IntPtr riid, IntPtr ppv);

        private static readonly CreateFn SHCreateDefaultContextMenu = (pdcm, riid, ppv) =>
        {
            Marshal.WriteIntPtr(ppv, IntPtr.Zero);
            var dcm = Marshal.PtrToStructure<DEFCONTEXTMENU>(pdcm);
            var folder = dcm.pidlFolder != IntPtr.Zero ? Shell32Namespace.PathOf(dcm.pidlFolder) : FolderOf(dcm.psf);
            if (folder == null || dcm.cidl <= 0 || dcm.apidl == IntPtr.Zero)
                return NativeComObject.E_INVALIDARG;

            var pidls = Enumerable.Range(0, dcm.cidl).Select(i => Marshal.ReadIntPtr(dcm.apidl, i * IntPtr.Size)).ToArray();
            var paths = pidls.Select(p => Shell32Namespace.ChildPath(folder, p)).ToArray();
            if (paths.Any(p => p == null || !Shell32Namespace.Exists(p)))
                return Shell32Namespace.ERROR_FILE_NOT_FOUND;

            var canDelete = (Attributes(dcm.psf, pidls, paths) & SFGAO.SFGAO_CANDELETE) != 0;
            return Shell32Menus.Menu(new Shell32Menus.MenuState
            {
                Folder = folder,
                Items = paths,
                Source = state =>
                {
                    var commands = Shell32Menus.ItemCommands(state.Items); // open, separator, delete
                    commands.InsertRange(2, new[] { Shell32SendTo.SubMenu(state.Items), new Shell32Menus.Command() });
                    if (!canDelete)
                    {
                        commands.RemoveAt(commands.Count - 1);
                    }
                    return commands;
                },
            }).Give(riid, ppv);
        };

        // one of the stand-in's folders, else the Desktop, whose children's ids are absolute: the library's own folder
        // object is managed, and Mono lays out the vtable of its IPersistIDList (which derives from IPersist) otherwise
        private static string FolderOf(IntPtr psf) => psf == IntPtr.Zero ? null : Shell32Namespace.FolderPathOf(psf) ?? "/";

        // IShellFolder::GetAttributesOf of the items, else their attributes in the file system
        private static SFGAO Attributes(IntPtr psf, IntPtr[] pidls, string[] paths)
        {
            var all = paths.Aggregate(unchecked((SFGAO)~0), (a, p) => a & Shell32Namespace.Attributes(p));
            if (psf == IntPtr.Zero)
                return all;

            var apidl = Marshal.AllocHGlobal(pidls.Length * IntPtr.Size);
            var inOut = Marshal.AllocHGlobal(4);
            try
            {
                Marshal.Copy(pidls, 0, apidl, pidls.Length);
                Marshal.WriteInt32(inOut, (int)all);
                return NativeCall.Method(psf, IShellFolder_GetAttributesOf, (IntPtr)pidls.Length, apidl, inOut) == NativeComObject.S_OK ? (SFGAO)Marshal.ReadInt32(inOut) : all;
            }
            finally
            {
                Marshal.FreeHGlobal(apidl);
                Marshal.FreeHGlobal(inOut);
            }
        }
    }
}
