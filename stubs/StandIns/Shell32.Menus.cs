// Stands in for the shell's menus over the Linux file system (see Shell32.Namespace.cs): the
// context menu of items of a folder (IContextMenu, IContextMenu2, IContextMenu3; verbs "open", which
// starts the item with the desktop's opener, and "delete"; their data object is Shell32.SendTo.cs's)
// and the New menu class (CLSID_NewMenu: IShellExtInit and the context menu interfaces), whose "New"
// submenu lists "Folder" (verb NewFolder) and each file type of the registry's classes root with a
// ShellNew key (verb: the extension; NullFile, Data or FileName, a template in the Templates known
// folder), and makes the item in the folder under a fresh "New ..." name, as Explorer does. Other menu stand-ins (Send To,
// the default context menu: Shell32.SendTo.cs, Shell32.DefaultMenu.cs) give their own commands.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace StandIns
{
    internal static class Shell32Menus
    {
        private static readonly Guid IID_IContextMenu = new Guid("000214e4-0000-0000-c000-000000000046");
        private static readonly Guid IID_IContextMenu2 = new Guid("000214f4-0000-0000-c000-000000000046");
        private static readonly Guid IID_IContextMenu3 = new Guid("bcfce0a0-ec17-11d0-8d10-00a0c90f2719");
        private static readonly Guid IID_IDataObject = new Guid("0000010e-0000-0000-c000-000000000046");
        private static readonly Guid IID_IShellExtInit = new Guid("000214e8-0000-0000-c000-000000000046");
        private static readonly Guid CLSID_NewMenu = new Guid("d969a300-e7ff-11d0-a93b-00a0c90f2719");
        private static readonly Guid FOLDERID_Templates = new Guid("a63293e8-664e-48db-a079-df759e0509f7");
        private const int CMF_DEFAULTONLY = 0x1;
        private const int CMIC_MASK_UNICODE = 0x4000;
        private const int GCS_VERBA = 0, GCS_HELPTEXTA = 1, GCS_VALIDATEA = 2, GCS_VERBW = 4, GCS_HELPTEXTW = 5, GCS_VALIDATEW = 6;

        internal sealed class Command
        {
            public string Text;
            public string Verb; // null: a separator
            public bool Default;
            public List<Command> Items; // a submenu
            public Action Run;
        }

        internal sealed class MenuState
        {
            public string Folder;
            public string[] Items;
            public bool IsNewMenu;
            public Func<MenuState, List<Command>> Source; // another menu's commands (Send To, the default context menu)
            public Func<MenuState, IntPtr, IntPtr, int> Initialize; // its IShellExtInit::Initialize(pidlFolder, pdtobj)
            public List<Command> Commands = new List<Command>(); // by offset from idCmdFirst, as last queried
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct CMINVOKECOMMANDINFOEX
        {
            public int cbSize;
            public int fMask;
            public IntPtr hwnd;
            public IntPtr lpVerb;
            public IntPtr lpParameters;
            public IntPtr lpDirectory;
            public int nShow;
            public int dwHotKey;
            public IntPtr hIcon;
            public IntPtr lpTitle;
            public IntPtr lpVerbW;
            public IntPtr lpParametersW;
            public IntPtr lpDirectoryW;
            public IntPtr lpTitleW;
            public long ptInvoke;
        }

        /// <summary>Serves the New menu class (called when the stand-ins are installed, see Shell32.KnownFolders.cs).</summary>
        public static bool Register()
        {
            Ole32CoCreateInstance.Register(CLSID_NewMenu, (riid, ppv) => Menu(new MenuState { IsNewMenu = true }).Give(riid, ppv));
            return true;
        }

        /// <summary>A UI object of items of a folder: their context menu or data object.</summary>
        public static int UIObject(string folder, string[] children, IntPtr riid, IntPtr ppv)
        {
            Marshal.WriteIntPtr(ppv, IntPtr.Zero);
            var iid = Marshal.PtrToStructure<Guid>(riid);
            if (iid == IID_IDataObject)
                return Shell32SendTo.DataObject(children).Give(riid, ppv);

            if (iid != IID_IContextMenu && iid != IID_IContextMenu2 && iid != IID_IContextMenu3)
                return NativeComObject.E_NOINTERFACE;

            return Menu(new MenuState { Folder = folder, Items = children }).Give(riid, ppv);
        }

        internal static NativeComObject Menu(MenuState state)
        {
            var query = new Shell32Namespace.Method5((self, hmenu, indexMenu, idCmdFirst, idCmdLast, uFlags) =>
                Query(NativeComObject.StateOf<MenuState>(self), hmenu, NativeComObject.Int(indexMenu), NativeComObject.Int(idCmdFirst), NativeComObject.Int(idCmdLast), NativeComObject.Int(uFlags)));
            var invoke = new NativeComObject.Method1((self, pici) => Invoke(NativeComObject.StateOf<MenuState>(self), pici));
            var getCommandString = new Shell32Namespace.Method5((self, idCmd, uType, reserved, pszName, cchMax) =>
                GetCommandString(NativeComObject.StateOf<MenuState>(self), idCmd, NativeComObject.Int(uType), pszName, NativeComObject.Int(cchMax)));
            var handleMenuMsg = new NativeComObject.Method3((self, msg, wParam, lParam) => NativeComObject.S_OK); // nothing is deferred to WM_INITMENUPOPUP
            var handleMenuMsg2 = new Shell32Namespace.Method4((self, msg, wParam, lParam, plResult) =>
            {
                if (plResult != IntPtr.Zero)
                {
                    Marshal.WriteIntPtr(plResult, IntPtr.Zero);
                }
                return NativeComObject.S_OK;
            });

            var menu = new NativeComObject(state)
                .Add(IID_IContextMenu, query, invoke, getCommandString)
                .Add(IID_IContextMenu2, query, invoke, getCommandString, handleMenuMsg)
                .Add(IID_IContextMenu3, query, invoke, getCommandString, handleMenuMsg, handleMenuMsg2);
            if (state.IsNewMenu)
            {
                menu.Add(IID_IShellExtInit, new NativeComObject.Method3((self, pidlFolder, pdtobj, hkeyProgID) =>
                {
                    var folder = Shell32Namespace.PathOf(pidlFolder);
                    if (folder == null || !Directory.Exists(folder))
                        return NativeComObject.E_INVALIDARG;

                    NativeComObject.StateOf<MenuState>(self).Folder = folder;
                    return NativeComObject.S_OK;
                }));
            }
            else if (state.Initialize != null)
            {
                menu.Add(IID_IShellExtInit, new NativeComObject.Method3((self, pidlFolder, pdtobj, hkeyProgID) => state.Initialize(NativeComObject.StateOf<MenuState>(self), pidlFolder, pdtobj)));
            }
            return menu;
        }

        private static List<Command> Commands(MenuState state)
        {
            if (state.Source != null)
                return state.Source(state);

            if (state.IsNewMenu)
            {
                var folder = state.Folder;
                var items = new List<Command>
                {
                    new Command { Text = "&Folder", Verb = "NewFolder", Run = () => Directory.CreateDirectory(FreshName(folder, "New folder", "")) },
                    new Command(),
                };
                items.AddRange(NewFileTypes(folder));
                return new List<Command> { new Command { Text = "Ne&w", Verb = "New", Items = items } };
            }

            return ItemCommands(state.Items);
        }

        /// <summary>The verbs of items: open (the default), delete.</summary>
        internal static List<Command> ItemCommands(string[] paths)
        {
            // The delete verb removes the items for good here, with no prompt. The shell's delete
            // verb sends them to the Recycle Bin and may ask the user first.
            return new List<Command>
            {
                new Command { Text = "&Open", Verb = "open", Default = true, Run = () => { foreach (var path in paths) Process.Start(new ProcessStartInfo("xdg-open", "\"" + path + "\"") { UseShellExecute = false }); } },
                new Command(),
                new Command { Text = "&Delete", Verb = "delete", Run = () => { foreach (var path in paths) { if (Directory.Exists(path)) Directory.Delete(path, true); else File.Delete(path); } } },
            };
        }

        // the file types with a ShellNew key, under the extension or under its class
        private static IEnumerable<Command> NewFileTypes(string folder)
        {
            foreach (var extension in Registry.ClassesRoot.GetSubKeyNames().Where(n => n.StartsWith(".", StringComparison.Ordinal)).OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            {
                using (var key = Registry.ClassesRoot.OpenSubKey(extension))
                {
                    var progid = key?.GetValue(null) as string;
                    var shellNew = key?.OpenSubKey("ShellNew") ?? (progid != null ? key.OpenSubKey(progid + "\\ShellNew") : null);
                    if (shellNew == null)
                        continue;

                    var name = FriendlyName(extension);
                    var nullFile = shellNew.GetValue("NullFile") != null;
                    var data = shellNew.GetValue("Data");
                    var template = shellNew.GetValue("FileName") as string;
                    shellNew.Dispose();
                    // A ShellNew key whose only value is Command is skipped here. Explorer's New
                    // menu lists such types too and runs their command.
                    if (!nullFile && data == null && template == null)
                        continue;

                    var ext = extension;
                    yield return new Command
                    {
                        Text = name,
                        Verb = ext,
                        Run = () =>
                        {
                            var path = FreshName(folder, "New " + name, ext);
                            if (template != null)
                            {
                                // A relative FileName is looked for only in the user's Templates
                                // known folder here. Explorer also looks in the all-users
                                // Templates folder and in the Windows ShellNew folder.
                                File.Copy(Path.IsPathRooted(template) ? template : Path.Combine(KnownFolders.PathOf(FOLDERID_Templates), template), path);
                            }
                            else
                            {
                                File.WriteAllBytes(path, data as byte[] ?? (data is string text ? Encoding.UTF8.GetBytes(text) : Array.Empty<byte>()));
                            }
                        },
                    };
                }
            }
        }

        // ".txt" to "txtfile" to "Text Document": the last name of the chain of default values
        private static string FriendlyName(string progid)
        {
            var name = progid;
            for (var i = 0; i < 8; i++)
            {
                using (var key = Registry.ClassesRoot.OpenSubKey(name))
                {
                    var next = key?.GetValue(null) as string;
                    if (string.IsNullOrWhiteSpace(next) || string.Equals(next, name, StringComparison.OrdinalIgnoreCase))
                        break;

                    name = next;
                }
            }
            return name == progid ? progid.TrimStart('.').ToUpperInvariant() + " File" : name;
        }

        // "New folder", then "New folder (2)"...
        private static string FreshName(string folder, string name, string extension)
        {
            var path = Path.Combine(folder, name + extension);
            for (var i = 2; Shell32Namespace.Exists(path); i++)
            {
                path = Path.Combine(folder, name + " (" + i + ")" + extension);
            }
            return path;
        }

        private static int Query(MenuState state, IntPtr hmenu, int indexMenu, int idCmdFirst, int idCmdLast, int flags)
        {
            if (User32Menus.Items(hmenu) == null)
                return NativeComObject.E_INVALIDARG;

            state.Commands.Clear();
            var commands = Commands(state);
            if ((flags & CMF_DEFAULTONLY) != 0)
            {
                commands = commands.Where(c => c.Default).ToList();
            }

            var index = indexMenu;
            foreach (var command in commands)
            {
                if (!Add(state, hmenu, index++, command, idCmdFirst, idCmdLast))
                    break;
            }
            return state.Commands.Count; // MAKE_HRESULT(SEVERITY_SUCCESS, 0, the largest offset used + 1)
        }

        private static bool Add(MenuState state, IntPtr hmenu, int index, Command command, int idCmdFirst, int idCmdLast)
        {
            if (command.Verb == null)
                return User32Menus.Insert(hmenu, index, new User32Menus.Entry { Type = User32Menus.MFT_SEPARATOR });

            if (idCmdFirst + state.Commands.Count > idCmdLast)
                return false;

            var entry = new User32Menus.Entry
            {
                Type = User32Menus.MFT_STRING,
                Id = idCmdFirst + state.Commands.Count,
                Text = command.Text,
                State = command.Default ? User32Menus.MFS_DEFAULT : 0,
            };
            state.Commands.Add(command);
            if (command.Items != null)
            {
                entry.SubMenu = User32Menus.CreatePopup();
                var i = 0;
                foreach (var item in command.Items)
                {
                    Add(state, entry.SubMenu, i++, item, idCmdFirst, idCmdLast);
                }
            }
            return User32Menus.Insert(hmenu, index, entry);
        }

        private static Command Find(MenuState state, CMINVOKECOMMANDINFOEX info)
        {
            if ((long)info.lpVerb >= 0 && (long)info.lpVerb < 0x10000)
            {
                var offset = (int)info.lpVerb;
                return offset < state.Commands.Count ? state.Commands[offset] : null;
            }

            var verb = (info.fMask & CMIC_MASK_UNICODE) != 0 && info.cbSize >= Marshal.SizeOf<CMINVOKECOMMANDINFOEX>() && info.lpVerbW != IntPtr.Zero
                ? Marshal.PtrToStringUni(info.lpVerbW)
                : Marshal.PtrToStringAnsi(info.lpVerb);
            return All(Commands(state)).FirstOrDefault(c => c.Run != null && string.Equals(c.Verb, verb, StringComparison.OrdinalIgnoreCase));
        }

        private static IEnumerable<Command> All(IEnumerable<Command> commands) => commands.SelectMany(c => new[] { c }.Concat(c.Items != null ? All(c.Items) : Enumerable.Empty<Command>()));

        private static int Invoke(MenuState state, IntPtr pici)
        {
            var info = Marshal.PtrToStructure<CMINVOKECOMMANDINFOEX>(pici);
            var command = Find(state, info);
            if (command?.Run == null)
                return NativeComObject.E_INVALIDARG;

            try
            {
                command.Run();
                return NativeComObject.S_OK;
            }
            catch (IOException e)
            {
                return e.HResult;
            }
            catch (UnauthorizedAccessException)
            {
                return Shell32Namespace.ERROR_ACCESS_DENIED;
            }
        }

        private static int GetCommandString(MenuState state, IntPtr idCmd, int type, IntPtr pszName, int cchMax)
        {
            var offset = (long)idCmd;
            if (offset < 0 || offset >= state.Commands.Count)
                return NativeComObject.E_INVALIDARG;

            var command = state.Commands[(int)offset];
            switch (type)
            {
                case GCS_VALIDATEA:
                case GCS_VALIDATEW:
                    return NativeComObject.S_OK;
                case GCS_VERBW:
                case GCS_HELPTEXTW:
                    var chars = ((type == GCS_VERBW ? command.Verb : command.Text.Replace("&", "")) + "\0").ToCharArray();
                    if (chars.Length > cchMax)
                        return NativeComObject.E_INVALIDARG;

                    Marshal.Copy(chars, 0, pszName, chars.Length);
                    return NativeComObject.S_OK;
                case GCS_VERBA:
                case GCS_HELPTEXTA:
                    var bytes = Encoding.Default.GetBytes((type == GCS_VERBA ? command.Verb : command.Text.Replace("&", "")) + "\0");
                    if (bytes.Length > cchMax)
                        return NativeComObject.E_INVALIDARG;

                    Marshal.Copy(bytes, 0, pszName, bytes.Length);
                    return NativeComObject.S_OK;
                default:
                    return NativeComObject.E_INVALIDARG;
            }
        }
    }
}
