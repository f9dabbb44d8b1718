// Stands in for Explorer's shell namespace over the Linux file system: shell32's item and id-list
// exports (SHCreateItemFromParsingName, SHCreateItemFromIDList, SHCreateItemWithParent,
// SHGetIDListFromObject, SHBindToParent, SHParseDisplayName, SHGetPropertyStoreFromParsingName) and
// shlwapi's StrRetToBSTR, with the shell items (IShellItem, IShellItem2), folders (IShellFolder,
// IPersistFolder2), enumerators (IEnumIDList, IEnumShellItems), property stores and streams they
// hand out. The namespace root (the Desktop, the empty id list) is the file system root "/"; each
// id of a list is one path segment in the library's file-system id layout
// (ShellItemId.FromFileSystem); parsing names are absolute Linux paths. Items are native COM
// objects (the library's interfaces are internal).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using BIND_OPTS = System.Runtime.InteropServices.ComTypes.BIND_OPTS;
using ValviVan.Core;
using ValviVan.Core.WindowsPropertySystem;
using ValviVan.Core.WindowsShell;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

namespace StandIns
{
    [StandInFor("shell32")]
    internal static class Shell32Namespace
    {
        public const int S_FALSE = 1;
        public const int E_FAIL = unchecked((int)0x80004005);
        public const int ERROR_FILE_NOT_FOUND = unchecked((int)0x80070002);
        public const int ERROR_ALREADY_EXISTS = unchecked((int)0x800700B7);
        public const int ERROR_ACCESS_DENIED = unchecked((int)0x80070005);
        public const int MK_E_NOOBJECT = unchecked((int)0x800401E5);

        public static readonly Guid IID_IShellItem = new Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe");
        public static readonly Guid IID_IShellItem2 = new Guid("7e9fb0d3-919f-4307-ab2e-9b1860310c93");
        public static readonly Guid IID_IShellFolder = new Guid("000214e6-0000-0000-c000-000000000046");
        public static readonly Guid IID_IPersist = new Guid("0000010c-0000-0000-c000-000000000046");
        public static readonly Guid IID_IPersistFolder = new Guid("000214ea-0000-0000-c000-000000000046");
        public static readonly Guid IID_IPersistFolder2 = new Guid("1ac3d9f0-175c-11d1-95be-00609797ea4f");
        public static readonly Guid IID_IEnumIDList = new Guid("000214f2-0000-0000-c000-000000000046");
        public static readonly Guid IID_IEnumShellItems = new Guid("70629033-e363-4a28-a567-0db78006e6d7");
        public static readonly Guid IID_IPropertyStore = new Guid("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99");
        public static readonly Guid IID_IStream = new Guid("0000000c-0000-0000-c000-000000000046");
        public static readonly Guid IID_IPropertyBag = new Guid("55272a00-42cb-11ce-8135-00aa004bb851");
        public static readonly Guid CLSID_ShellDesktop = new Guid("00021400-0000-0000-c000-000000000046");
        public static readonly Guid CLSID_ShellFSFolder = new Guid("f3364ba0-65b9-11ce-a9ba-00aa004ae837");

        private const int SIGDN_NORMALDISPLAY = 0;
        private const int SIGDN_PARENTRELATIVEPARSING = unchecked((int)0x80018001);
        private const int SIGDN_PARENTRELATIVEEDITING = unchecked((int)0x80031001);
        private const int SIGDN_URL = unchecked((int)0x80068000);
        private const int SIGDN_PARENTRELATIVEFORADDRESSBAR = unchecked((int)0x8007c001);
        private const int SIGDN_PARENTRELATIVE = unchecked((int)0x80080001);
        private const int SIGDN_PARENTRELATIVEFORUI = unchecked((int)0x80094001);
        private const int SHGDN_INFOLDER = 0x0001;
        private const int SHGDN_FORPARSING = 0x8000;
        private const int SHCONTF_FOLDERS = 0x20;
        private const int SHCONTF_NONFOLDERS = 0x40;
        private const int SHCONTF_INCLUDEHIDDEN = 0x80;
        private const int STRRET_WSTR = 0;
        private const int STGM_WRITE = 0x1;
        private const int STGM_READWRITE = 0x2;
        private const int STGM_CREATE = 0x1000;

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        public delegate int Method4(IntPtr self, IntPtr a, IntPtr b, IntPtr c, IntPtr d);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        public delegate int Method5(IntPtr self, IntPtr a, IntPtr b, IntPtr c, IntPtr d, IntPtr e);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        public delegate int Method6(IntPtr self, IntPtr a, IntPtr b, IntPtr c, IntPtr d, IntPtr e, IntPtr f);
        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate int ParseFn(IntPtr self, IntPtr hwnd, IntPtr pbc, string name, IntPtr pchEaten, IntPtr ppidl, IntPtr pdwAttributes);
        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate int SetNameFn(IntPtr self, IntPtr hwnd, IntPtr pidl, string name, IntPtr flags, IntPtr ppidlOut);

        #region Exports

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate int SHCreateItemFromParsingNameFn(string path, IntPtr pbc, IntPtr riid, IntPtr ppv);
        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate int SHParseDisplayNameFn(string name, IntPtr pbc, IntPtr ppidl, IntPtr sfgaoIn, IntPtr psfgaoOut);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int Fn2(IntPtr a, IntPtr b);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int Fn3(IntPtr a, IntPtr b, IntPtr c);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int Fn4(IntPtr a, IntPtr b, IntPtr c, IntPtr d);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int Fn5(IntPtr a, IntPtr b, IntPtr c, IntPtr d, IntPtr e);

        private static readonly SHCreateItemFromParsingNameFn SHCreateItemFromParsingName = (path, pbc, riid, ppv) =>
        {
            Marshal.WriteIntPtr(ppv, IntPtr.Zero);
            var hr = Resolve(path, pbc, out var full);
            return hr != 0 ? hr : Item(full).Give(riid, ppv);
        };

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate int SHGetPropertyStoreFromParsingNameFn(string path, IntPtr pbc, int flags, IntPtr riid, IntPtr ppv);

        // the item's property store, whatever the GETPROPERTYSTOREFLAGS (a memory store takes any change)
        private static readonly SHGetPropertyStoreFromParsingNameFn SHGetPropertyStoreFromParsingName = (path, pbc, flags, riid, ppv) =>
        {
            Marshal.WriteIntPtr(ppv, IntPtr.Zero);
            var hr = Resolve(path, pbc, out var full);
            return hr != 0 ? hr : PropertyStore(full, riid, ppv);
        };

        private static readonly Fn3 SHCreateItemFromIDList = (pidl, riid, ppv) =>
        {
            Marshal.WriteIntPtr(ppv, IntPtr.Zero);
            var path = PathOf(pidl);
            if (path == null)
                return NativeComObject.E_INVALIDARG;

            // Unlike shell32, which wraps an id list in an item without checking the disk, this
            // stub gives ERROR_FILE_NOT_FOUND when the path is not there.
            return Exists(path) ? Item(path).Give(riid, ppv) : ERROR_FILE_NOT_FOUND;
        };

        // the parent is given as an absolute id list or as a folder; the child is relative to it
        private static readonly Fn5 SHCreateItemWithParent = (pidlParent, psfParent, pidl, riid, ppv) =>
        {
            Marshal.WriteIntPtr(ppv, IntPtr.Zero);
            var parent = pidlParent != IntPtr.Zero ? PathOf(pidlParent) : psfParent != IntPtr.Zero ? FolderPathOf(psfParent) : null;
            var path = parent == null ? null : pidl == IntPtr.Zero ? parent : Combine(parent, PathOf(pidl));
            if (path == null)
                return NativeComObject.E_INVALIDARG;

            return Item(path).Give(riid, ppv);
        };

        private static readonly Fn2 SHGetIDListFromObject = (punk, ppidl) =>
        {
            Marshal.WriteIntPtr(ppidl, IntPtr.Zero);
            var path = ObjectPath(punk);
            if (path == null)
                return NativeComObject.E_NOINTERFACE;

            Marshal.WriteIntPtr(ppidl, ToPidl(path));
            return NativeComObject.S_OK;
        };

        // the folder of an absolute id list's parent, and a pointer to the list's last id within the given list
        private static readonly Fn4 SHBindToParent = (pidl, riid, ppv, ppidlLast) =>
        {
            Marshal.WriteIntPtr(ppv, IntPtr.Zero);
            var path = PathOf(pidl);
            if (path == null)
                return NativeComObject.E_INVALIDARG;

            if (path == "/")
                return NativeComObject.E_INVALIDARG; // the root has no parent

            if (ppidlLast != IntPtr.Zero)
            {
                var last = pidl;
                for (var p = pidl; Marshal.ReadInt16(p) != 0; p += (ushort)Marshal.ReadInt16(p))
                {
                    last = p;
                }
                Marshal.WriteIntPtr(ppidlLast, last);
            }
            return Folder(Parent(path)).Give(riid, ppv);
        };

        private static readonly SHParseDisplayNameFn SHParseDisplayName = (name, pbc, ppidl, sfgaoIn, psfgaoOut) =>
        {
            Marshal.WriteIntPtr(ppidl, IntPtr.Zero);
            var hr = Resolve(name, pbc, out var full);
            if (hr != 0)
                return hr;

            Marshal.WriteIntPtr(ppidl, ToPidl(full));
            if (psfgaoOut != IntPtr.Zero)
            {
                Marshal.WriteInt32(psfgaoOut, (int)(Attributes(full) & (SFGAO)NativeComObject.Int(sfgaoIn)));
            }
            return NativeComObject.S_OK;
        };

        #endregion

        #region Paths and id lists

        /// <summary>The absolute path an absolute parsing name stands for, if it exists or the bind context describes a new file.</summary>
        public static int Resolve(string name, IntPtr pbc, out string full)
        {
            full = null;
            if (string.IsNullOrEmpty(name) || !name.StartsWith("/", StringComparison.Ordinal))
                return NativeComObject.E_INVALIDARG;

            full = Normalize(name);
            if (Exists(full) || DescribesNewItem(pbc))
                return NativeComObject.S_OK;

            return ERROR_FILE_NOT_FOUND;
        }

        // a bind context with file system bind data, or one asking to create, names an item that need not exist yet
        private static bool DescribesNewItem(IntPtr pbc)
        {
            if (!(BindContext(pbc) is IBindCtx context))
                return false;

            context.GetObjectParam("File System Bind Data", out var data);
            var options = new BIND_OPTS { cbStruct = Marshal.SizeOf<BIND_OPTS>() };
            context.GetBindOptions(ref options);
            return data != null || (options.grfMode & STGM_CREATE) != 0;
        }

        public static object BindContext(IntPtr pbc) => pbc == IntPtr.Zero ? null : Marshal.GetObjectForIUnknown(pbc);

        public static string Normalize(string path)
        {
            var full = Path.GetFullPath(path);
            return full.Length > 1 ? full.TrimEnd('/') : full;
        }

        public static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

        public static string Parent(string path) => path == "/" ? null : Path.GetDirectoryName(path);

        public static string Combine(string folder, string relative) => relative == null ? null : Normalize(Path.Combine(folder, relative.TrimStart('/')));

        /// <summary>The path of an absolute id list (or the relative path of a relative one), null if an id is not a file-system id.</summary>
        public static string PathOf(IntPtr pidl)
        {
            if (pidl == IntPtr.Zero)
                return null;

            var segments = new List<string>();
            foreach (var id in ShellItemIdList.FromPointer(pidl))
            {
                if (id.IsTerminator)
                    continue;

                if (!id.TryGetFileSystemName(out var name) || name.Length == 0 || name.Contains("/"))
                    return null;

                segments.Add(name);
            }
            return "/" + string.Join("/", segments);
        }

        /// <summary>The relative path of a child id list of a folder.</summary>
        public static string ChildPath(string folder, IntPtr pidl) => Combine(folder, PathOf(pidl));

        public static IntPtr ToPidl(string path) => ShellItemId.CopyToPointer(Ids(path, "/"), out _);

        public static IntPtr ToChildPidl(string folder, string path) => ShellItemId.CopyToPointer(Ids(path, folder), out _);

        private static IEnumerable<ShellItemId> Ids(string path, string from)
        {
            var relative = from == "/" ? path : path.Substring(from.Length);
            var current = from;
            foreach (var segment in relative.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                current = current == "/" ? "/" + segment : current + "/" + segment;
                yield return ShellItemId.FromFileSystem(segment, Directory.Exists(current) ? FileAttributes.Directory : FileAttributes.Normal);
            }
        }

        public static string Name(string path) => path == "/" ? "/" : Path.GetFileName(path);

        public static SFGAO Attributes(string path)
        {
            var result = SFGAO.SFGAO_FILESYSTEM | SFGAO.SFGAO_CANCOPY | SFGAO.SFGAO_CANMOVE | SFGAO.SFGAO_CANLINK
                | SFGAO.SFGAO_CANRENAME | SFGAO.SFGAO_CANDELETE | SFGAO.SFGAO_HASPROPSHEET;
            if (Directory.Exists(path))
            {
                result |= SFGAO.SFGAO_FOLDER | SFGAO.SFGAO_FILESYSANCESTOR | SFGAO.SFGAO_STORAGE | SFGAO.SFGAO_STORAGEANCESTOR | SFGAO.SFGAO_DROPTARGET;
                try
                {
                    if (Directory.EnumerateDirectories(path).Any())
                    {
                        result |= SFGAO.SFGAO_HASSUBFOLDER;
                    }
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            else
            {
                result |= SFGAO.SFGAO_STREAM;
            }

            if (Name(path).StartsWith(".", StringComparison.Ordinal))
            {
                result |= SFGAO.SFGAO_HIDDEN;
            }

            if (File.Exists(path) && new FileInfo(path).IsReadOnly)
            {
                result |= SFGAO.SFGAO_READONLY;
            }
            return result;
        }

        public static string DisplayName(string path, int sigdn)
        {
            switch (sigdn)
            {
                case SIGDN_NORMALDISPLAY:
                case SIGDN_PARENTRELATIVEPARSING:
                case SIGDN_PARENTRELATIVEEDITING:
                case SIGDN_PARENTRELATIVEFORADDRESSBAR:
                case SIGDN_PARENTRELATIVE:
                case SIGDN_PARENTRELATIVEFORUI:
                    return Name(path);
                case SIGDN_URL:
                    return new Uri(path).AbsoluteUri;
                default: // desktop absolute parsing and editing, file system path
                    return path;
            }
        }

        #endregion

        #region Objects

        /// <summary>The path of one of the stand-in's items or folders, from any of its interface pointers.</summary>
        public static string ObjectPath(IntPtr punk)
        {
            foreach (var known in new[] { IID_IShellItem, IID_IPersistFolder2 })
            {
                var iid = known;
                if (Marshal.QueryInterface(punk, ref iid, out var p) == 0)
                {
                    try
                    {
                        var state = NativeComObject.StateOf<object>(p);
                        return state is Node node ? node.Path : state is FolderState folder ? folder.Path : null;
                    }
                    finally
                    {
                        Marshal.Release(p);
                    }
                }
            }
            return null;
        }

        public static string FolderPathOf(IntPtr psf) => ObjectPath(psf);

        public sealed class Node
        {
            public Node(string path)
            {
                Path = path;
            }

            public string Path { get; }
        }

        public sealed class FolderState
        {
            public string Path { get; set; }
        }

        /// <summary>A shell item (IShellItem, IShellItem2) for a path.</summary>
        public static NativeComObject Item(string path)
        {
            var bind = new Method4((self, pbc, bhid, riid, ppv) => BindToHandler(PathOfItem(self), pbc, bhid, riid, ppv));
            var getParent = new NativeComObject.Method1((self, ppsi) =>
            {
                Marshal.WriteIntPtr(ppsi, IntPtr.Zero);
                var parent = Parent(PathOfItem(self));
                return parent == null ? MK_E_NOOBJECT : Item(parent).Give(IID_IShellItem.Ptr(), ppsi);
            });
            var getDisplayName = new NativeComObject.Method2((self, sigdn, ppsz) =>
                NativeComObject.GiveString(DisplayName(PathOfItem(self), NativeComObject.Int(sigdn)), ppsz));
            var getAttributes = new NativeComObject.Method2((self, mask, psfgao) =>
            {
                var wanted = (SFGAO)NativeComObject.Int(mask);
                var attributes = Attributes(PathOfItem(self)) & wanted;
                Marshal.WriteInt32(psfgao, (int)attributes);
                return attributes == wanted ? NativeComObject.S_OK : S_FALSE;
            });
            var compare = new NativeComObject.Method3((self, psi, hint, piOrder) =>
            {
                var other = ObjectPath(psi);
                if (other == null)
                    return NativeComObject.E_INVALIDARG;

                // The SICHINT hint is ignored, so items are always compared by ordinal full path;
                // shell32 uses the hint to choose between a display-name comparison, a canonical
                // comparison and an all-fields comparison.
                var order = string.CompareOrdinal(PathOfItem(self), other);
                Marshal.WriteInt32(piOrder, Math.Sign(order));
                return order == 0 ? NativeComObject.S_OK : S_FALSE;
            });
            var getPropertyStore = new NativeComObject.Method3((self, flags, riid, ppv) => PropertyStore(PathOfItem(self), riid, ppv));
            // Of IShellItem2's own methods, only GetPropertyStore is given. The rest of shell32's
            // interface, such as GetPropertyStoreWithCreateObject, GetPropertyStoreForKeys,
            // GetProperty, GetString and GetFileTime, has no entry after it. Its flags are not
            // used either.
            return new NativeComObject(new Node(path))
                .Add(IID_IShellItem, bind, getParent, getDisplayName, getAttributes, compare)
                .Add(IID_IShellItem2, bind, getParent, getDisplayName, getAttributes, compare, getPropertyStore);
        }

        private static string PathOfItem(IntPtr self) => NativeComObject.StateOf<Node>(self).Path;

        public static IntPtr Ptr(this Guid guid)
        {
            var p = Marshal.AllocHGlobal(16); // kept: REFIIDs handed to Give live as long as the process
            Marshal.StructureToPtr(guid, p, false);
            return p;
        }

        private static int BindToHandler(string path, IntPtr pbc, IntPtr pbhid, IntPtr riid, IntPtr ppv)
        {
            Marshal.WriteIntPtr(ppv, IntPtr.Zero);
            var bhid = Marshal.PtrToStructure<Guid>(pbhid);
            var iid = Marshal.PtrToStructure<Guid>(riid);
            if (bhid == BHID.BHID_SFObject)
            {
                if (iid == IID_IShellFolder || iid == IID_IPersistFolder2 || iid == IID_IPersist)
                    return Directory.Exists(path) ? Folder(path).Give(riid, ppv) : NativeComObject.E_NOINTERFACE;

                return NativeComObject.E_NOINTERFACE;
            }

            if (bhid == BHID.BHID_EnumItems && iid == IID_IEnumShellItems)
                return Directory.Exists(path) ? ShellItems(Children(path, EnumerationFlags(pbc) ?? SHCONTF_FOLDERS | SHCONTF_NONFOLDERS | SHCONTF_INCLUDEHIDDEN)).Give(riid, ppv) : NativeComObject.E_NOINTERFACE;

            if (bhid == BHID.BHID_Stream && iid == IID_IStream)
                return OpenStream(path, pbc, ppv);

            if (bhid == BHID.BHID_PropertyStore && iid == IID_IPropertyStore)
                return PropertyStore(path, riid, ppv);

            if ((bhid == BHID.BHID_SFUIObject || bhid == BHID.BHID_DataObject) && Parent(path) is string parent)
                return Shell32Menus.UIObject(parent, new[] { path }, riid, ppv);

            // Handlers that shell32 offers for other BHIDs, such as BHID_Storage,
            // BHID_StorageEnum, BHID_LinkTargetItem and BHID_Transfer, all end here as
            // E_NOINTERFACE. So do BHID_EnumItems and BHID_Stream asked for with any other
            // interface.
            return NativeComObject.E_NOINTERFACE;
        }

        // the SHCONTF flags of a bind context: "SHCONTF" (STR_ENUM_ITEMS_FLAGS) in its property bag, "SHBindCtxPropertyBag"
        private static int? EnumerationFlags(IntPtr pbc)
        {
            object bag = null;
            (BindContext(pbc) as IBindCtx)?.GetObjectParam("SHBindCtxPropertyBag", out bag);
            if (bag == null)
                return null;

            var iid = IID_IPropertyBag;
            var unknown = Marshal.GetIUnknownForObject(bag);
            var hr = Marshal.QueryInterface(unknown, ref iid, out var pointer);
            Marshal.Release(unknown);
            if (hr != 0)
                return null;

            var name = Marshal.StringToCoTaskMemUni("SHCONTF");
            var variant = Marshal.AllocHGlobal(24);
            try
            {
                Marshal.GetNativeVariantForObject(null, variant);
                return NativeCall.Method(pointer, 3, name, variant, IntPtr.Zero) == 0 ? Convert.ToInt32(Marshal.GetObjectForNativeVariant(variant)) : (int?)null; // Read
            }
            finally
            {
                Marshal.FreeHGlobal(variant);
                Marshal.FreeCoTaskMem(name);
                Marshal.Release(pointer);
            }
        }

        private static int OpenStream(string path, IntPtr pbc, IntPtr ppv)
        {
            var mode = 0;
            if (BindContext(pbc) is IBindCtx context)
            {
                var options = new BIND_OPTS { cbStruct = Marshal.SizeOf<BIND_OPTS>() };
                context.GetBindOptions(ref options);
                mode = options.grfMode;
            }

            if (Directory.Exists(path))
                return NativeComObject.E_NOINTERFACE;

            var write = (mode & (STGM_WRITE | STGM_READWRITE)) != 0;
            var fileMode = (mode & STGM_CREATE) != 0 ? FileMode.Create : write ? FileMode.OpenOrCreate : FileMode.Open;
            if (!write && !File.Exists(path))
                return ERROR_FILE_NOT_FOUND;

            FileStream file;
            try
            {
                file = new FileStream(path, fileMode, (mode & STGM_READWRITE) != 0 ? FileAccess.ReadWrite : write ? FileAccess.Write : FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            }
            catch (UnauthorizedAccessException)
            {
                return ERROR_ACCESS_DENIED;
            }

            Marshal.WriteIntPtr(ppv, Marshal.GetComInterfaceForObject(new HostStream(file), typeof(IStream)));
            return NativeComObject.S_OK;
        }

        [DllImport("propsys")]
        private static extern int PSCreateMemoryPropertyStore(IntPtr riid, out IntPtr ppv);

        /// <summary>A property store (propsys's memory store) holding what the file system tells of the path.</summary>
        private static int PropertyStore(string path, IntPtr riid, IntPtr ppv)
        {
            Marshal.WriteIntPtr(ppv, IntPtr.Zero);
            var hr = PSCreateMemoryPropertyStore(riid, out var store);
            if (hr != 0)
                return hr;

            var name = Name(path);
            var values = new List<KeyValuePair<PropertyKey, object>>
            {
                new KeyValuePair<PropertyKey, object>(ValviVan.Core.WindowsPropertySystem.System.ItemNameDisplay, name),
                new KeyValuePair<PropertyKey, object>(ValviVan.Core.WindowsPropertySystem.System.ItemNameDisplayWithoutExtension, Path.GetFileNameWithoutExtension(name)),
                new KeyValuePair<PropertyKey, object>(ValviVan.Core.WindowsPropertySystem.System.ParsingPath, path),
            };
            if (Exists(path))
            {
                FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : (FileSystemInfo)new FileInfo(path);
                values.Add(new KeyValuePair<PropertyKey, object>(ValviVan.Core.WindowsPropertySystem.System.FileName, name));
                values.Add(new KeyValuePair<PropertyKey, object>(ValviVan.Core.WindowsPropertySystem.System.FileAttributes, (uint)info.Attributes));
                values.Add(new KeyValuePair<PropertyKey, object>(ValviVan.Core.WindowsPropertySystem.System.DateModified, info.LastWriteTimeUtc));
                values.Add(new KeyValuePair<PropertyKey, object>(ValviVan.Core.WindowsPropertySystem.System.DateCreated, info.CreationTimeUtc));
                values.Add(new KeyValuePair<PropertyKey, object>(ValviVan.Core.WindowsPropertySystem.System.DateAccessed, info.LastAccessTimeUtc));
                if (info is FileInfo file)
                {
                    values.Add(new KeyValuePair<PropertyKey, object>(ValviVan.Core.WindowsPropertySystem.System.Size, (ulong)file.Length));
                }
            }

            // the memory store's own list (a native object of this assembly: its vtable leads back here)
            NativeComObject.StateOf<List<KeyValuePair<PropertyKey, object>>>(store).AddRange(values);
            Marshal.WriteIntPtr(ppv, store);
            return NativeComObject.S_OK;
        }

        /// <summary>The children of a folder that the SHCONTF flags ask for, folders first, each in name order.</summary>
        public static List<string> Children(string path, int flags)
        {
            var result = new List<string>();
            if ((flags & SHCONTF_FOLDERS) != 0)
            {
                result.AddRange(Directory.GetDirectories(path).OrderBy(p => p, StringComparer.Ordinal));
            }

            if ((flags & SHCONTF_NONFOLDERS) != 0)
            {
                result.AddRange(Directory.GetFiles(path).OrderBy(p => p, StringComparer.Ordinal));
            }

            if ((flags & SHCONTF_INCLUDEHIDDEN) == 0)
            {
                result.RemoveAll(p => Name(p).StartsWith(".", StringComparison.Ordinal));
            }
            return result;
        }

        private sealed class Cursor<T>
        {
            public Cursor(IReadOnlyList<T> items)
            {
                Items = items;
            }

            public IReadOnlyList<T> Items { get; }
            public int Position { get; set; }
        }

        /// <summary>An enumerator of items, Next(celt, IShellItem**, fetched) / Skip / Reset / Clone.</summary>
        private static NativeComObject ShellItems(IReadOnlyList<string> paths) =>
            Enumerator(IID_IEnumShellItems, new Cursor<string>(paths), (path, ppv) => Item(path).Give(IID_IShellItem.Ptr(), ppv));

        /// <summary>An enumerator of child id lists, Next(celt, PITEMID_CHILD*, fetched) / Skip / Reset / Clone.</summary>
        private static NativeComObject ChildIds(string folder, IReadOnlyList<string> paths) =>
            Enumerator(IID_IEnumIDList, new Cursor<string>(paths), (path, ppv) =>
            {
                Marshal.WriteIntPtr(ppv, ToChildPidl(folder, path));
                return NativeComObject.S_OK;
            });

        private static NativeComObject Enumerator(Guid iid, Cursor<string> cursor, Func<string, IntPtr, int> give)
        {
            return new NativeComObject(cursor).Add(iid,
                new NativeComObject.Method3((self, celt, rgelt, pceltFetched) =>
                {
                    var state = NativeComObject.StateOf<Cursor<string>>(self);
                    var wanted = NativeComObject.Int(celt);
                    var fetched = 0;
                    while (fetched < wanted && state.Position < state.Items.Count)
                    {
                        give(state.Items[state.Position++], rgelt + fetched * IntPtr.Size);
                        fetched++;
                    }

                    if (pceltFetched != IntPtr.Zero)
                    {
                        Marshal.WriteInt32(pceltFetched, fetched);
                    }
                    return fetched == wanted ? NativeComObject.S_OK : S_FALSE;
                }),
                new NativeComObject.Method1((self, celt) =>
                {
                    var state = NativeComObject.StateOf<Cursor<string>>(self);
                    var wanted = NativeComObject.Int(celt);
                    var skipped = Math.Min(wanted, state.Items.Count - state.Position);
                    state.Position += skipped;
                    return skipped == wanted ? NativeComObject.S_OK : S_FALSE;
                }),
                new NativeComObject.Method(self =>
                {
                    NativeComObject.StateOf<Cursor<string>>(self).Position = 0;
                    return NativeComObject.S_OK;
                }),
                new NativeComObject.Method1((self, ppenum) =>
                {
                    var state = NativeComObject.StateOf<Cursor<string>>(self);
                    var clone = Enumerator(iid, new Cursor<string>(state.Items) { Position = state.Position }, give);
                    return clone.Give(iid.Ptr(), ppenum);
                }));
        }

        /// <summary>A shell folder (IShellFolder, IPersist, IPersistFolder, IPersistFolder2) for a directory.</summary>
        public static NativeComObject Folder(string path)
        {
            var getClassId = new NativeComObject.Method1((self, pclsid) =>
            {
                Marshal.StructureToPtr(FolderPath(self) == "/" ? CLSID_ShellDesktop : CLSID_ShellFSFolder, pclsid, false);
                return NativeComObject.S_OK;
            });
            var initialize = new NativeComObject.Method1((self, pidl) =>
            {
                var target = PathOf(pidl);
                if (target == null || !Directory.Exists(target))
                    return NativeComObject.E_INVALIDARG;

                NativeComObject.StateOf<FolderState>(self).Path = target;
                return NativeComObject.S_OK;
            });
            var getCurFolder = new NativeComObject.Method1((self, ppidl) =>
            {
                Marshal.WriteIntPtr(ppidl, ToPidl(FolderPath(self)));
                return NativeComObject.S_OK;
            });

            return new NativeComObject(new FolderState { Path = path })
                .Add(IID_IShellFolder,
                    new ParseFn(ParseDisplayName),
                    new NativeComObject.Method3((self, hwnd, flags, ppenum) =>
                    {
                        var folder = FolderPath(self);
                        return ChildIds(folder, Children(folder, NativeComObject.Int(flags))).Give(IID_IEnumIDList.Ptr(), ppenum);
                    }),
                    new Method4((self, pidl, pbc, riid, ppv) =>
                    {
                        Marshal.WriteIntPtr(ppv, IntPtr.Zero);
                        var child = ChildPath(FolderPath(self), pidl);
                        if (child == null || !Exists(child))
                            return ERROR_FILE_NOT_FOUND;

                        var iid = Marshal.PtrToStructure<Guid>(riid);
                        if (iid == IID_IShellItem || iid == IID_IShellItem2)
                            return Item(child).Give(riid, ppv);

                        return Directory.Exists(child) ? Folder(child).Give(riid, ppv) : NativeComObject.E_NOINTERFACE;
                    }),
                    new Method4((self, pidl, pbc, riid, ppv) =>
                    {
                        Marshal.WriteIntPtr(ppv, IntPtr.Zero);
                        var child = ChildPath(FolderPath(self), pidl);
                        if (child == null)
                            return NativeComObject.E_INVALIDARG;

                        var iid = Marshal.PtrToStructure<Guid>(riid);
                        if (iid == IID_IStream)
                            return OpenStream(child, pbc, ppv);

                        return iid == IID_IPropertyStore ? PropertyStore(child, riid, ppv) : NativeComObject.E_NOINTERFACE;
                    }),
                    new NativeComObject.Method3((self, lParam, pidl1, pidl2) => CompareIds(FolderPath(self), pidl1, pidl2)),
                    new NativeComObject.Method3((self, hwnd, riid, ppv) =>
                    {
                        Marshal.WriteIntPtr(ppv, IntPtr.Zero);
                        return NativeComObject.E_NOINTERFACE; // no view: Explorer's windows have no stand-in
                    }),
                    new NativeComObject.Method3((self, cidl, apidl, rgfInOut) =>
                    {
                        var folder = FolderPath(self);
                        var attributes = (SFGAO)Marshal.ReadInt32(rgfInOut);
                        for (int i = 0; i < NativeComObject.Int(cidl); i++)
                        {
                            var child = ChildPath(folder, Marshal.ReadIntPtr(apidl, i * IntPtr.Size));
                            if (child == null)
                                return NativeComObject.E_INVALIDARG;

                            attributes &= Attributes(child);
                        }
                        Marshal.WriteInt32(rgfInOut, (int)attributes);
                        return NativeComObject.S_OK;
                    }),
                    new Method6((self, hwnd, cidl, apidl, riid, reserved, ppv) =>
                    {
                        Marshal.WriteIntPtr(ppv, IntPtr.Zero);
                        var folder = FolderPath(self);
                        var children = Enumerable.Range(0, NativeComObject.Int(cidl)).Select(i => ChildPath(folder, Marshal.ReadIntPtr(apidl, i * IntPtr.Size))).ToArray();
                        if (children.Any(c => c == null))
                            return NativeComObject.E_INVALIDARG;

                        return Shell32Menus.UIObject(folder, children, riid, ppv);
                    }),
                    new NativeComObject.Method3((self, pidl, uFlags, pName) =>
                    {
                        var flags = NativeComObject.Int(uFlags);
                        var child = ChildPath(FolderPath(self), pidl);
                        if (child == null)
                            return NativeComObject.E_INVALIDARG;

                        var name = (flags & SHGDN_FORPARSING) != 0 && (flags & SHGDN_INFOLDER) == 0 ? child : Name(child);
                        Marshal.WriteInt32(pName, STRRET_WSTR);
                        Marshal.WriteIntPtr(pName, IntPtr.Size, Marshal.StringToCoTaskMemUni(name));
                        return NativeComObject.S_OK;
                    }),
                    new SetNameFn(SetNameOf))
                .Add(IID_IPersist, getClassId)
                .Add(IID_IPersistFolder, getClassId, initialize)
                .Add(IID_IPersistFolder2, getClassId, initialize, getCurFolder);
        }

        private static string FolderPath(IntPtr self) => NativeComObject.StateOf<FolderState>(self).Path;

        private static int ParseDisplayName(IntPtr self, IntPtr hwnd, IntPtr pbc, string name, IntPtr pchEaten, IntPtr ppidl, IntPtr pdwAttributes)
        {
            Marshal.WriteIntPtr(ppidl, IntPtr.Zero);
            if (string.IsNullOrEmpty(name))
                return NativeComObject.E_INVALIDARG;

            var folder = FolderPath(self);
            var full = name.StartsWith("/", StringComparison.Ordinal) ? Normalize(name) : Combine(folder, name);
            if (folder != "/" && !full.StartsWith(folder + "/", StringComparison.Ordinal))
                return NativeComObject.E_INVALIDARG; // not below this folder

            if (!Exists(full) && !DescribesNewItem(pbc))
                return ERROR_FILE_NOT_FOUND;

            if (pchEaten != IntPtr.Zero)
            {
                Marshal.WriteInt32(pchEaten, name.Length);
            }

            if (pdwAttributes != IntPtr.Zero)
            {
                Marshal.WriteInt32(pdwAttributes, (int)(Attributes(full) & (SFGAO)Marshal.ReadInt32(pdwAttributes)));
            }
            Marshal.WriteIntPtr(ppidl, ToChildPidl(folder, full));
            return NativeComObject.S_OK;
        }

        private static int SetNameOf(IntPtr self, IntPtr hwnd, IntPtr pidl, string name, IntPtr flags, IntPtr ppidlOut)
        {
            if (ppidlOut != IntPtr.Zero)
            {
                Marshal.WriteIntPtr(ppidlOut, IntPtr.Zero);
            }

            var folder = FolderPath(self);
            var child = ChildPath(folder, pidl);
            if (child == null || string.IsNullOrEmpty(name) || name.Contains("/"))
                return NativeComObject.E_INVALIDARG;

            if (!Exists(child))
                return ERROR_FILE_NOT_FOUND;

            var target = Path.Combine(Parent(child), name);
            if (target != child && Exists(target))
                return ERROR_ALREADY_EXISTS;

            if (Directory.Exists(child))
            {
                Directory.Move(child, target);
            }
            else
            {
                File.Move(child, target);
            }

            if (ppidlOut != IntPtr.Zero)
            {
                Marshal.WriteIntPtr(ppidlOut, ToChildPidl(folder, target));
            }
            return NativeComObject.S_OK;
        }

        // folders before files, then names, id by id; the result in the HRESULT's code (a short)
        private static int CompareIds(string folder, IntPtr pidl1, IntPtr pidl2)
        {
            // The caller's lParam never reaches this comparison, so its column (the low word) and
            // its SHCIDS flags have no effect. Shell32's file-system folder sorts by the column
            // asked for.
            var path1 = ChildPath(folder, pidl1);
            var path2 = ChildPath(folder, pidl2);
            if (path1 == null || path2 == null)
                return NativeComObject.E_INVALIDARG;

            var segments1 = path1.Split('/');
            var segments2 = path2.Split('/');
            var order = 0;
            var current1 = "";
            var current2 = "";
            for (int i = 1; order == 0 && i < Math.Min(segments1.Length, segments2.Length); i++)
            {
                current1 += "/" + segments1[i];
                current2 += "/" + segments2[i];
                order = Directory.Exists(current2).CompareTo(Directory.Exists(current1));
                if (order == 0)
                {
                    order = Math.Sign(string.Compare(segments1[i], segments2[i], StringComparison.OrdinalIgnoreCase));
                }

                if (order == 0)
                {
                    order = Math.Sign(string.CompareOrdinal(segments1[i], segments2[i]));
                }
            }

            if (order == 0)
            {
                order = segments1.Length.CompareTo(segments2.Length);
            }
            return (ushort)(short)order;
        }

        #endregion
    }

    /// <summary>shlwapi's StrRetToBSTR: the string of a STRRET as a BSTR, freeing the STRRET's own string.</summary>
    [StandInFor("shlwapi")]
    internal static class ShlwapiStrRet
    {
        private const int STRRET_WSTR = 0;
        private const int STRRET_OFFSET = 1;
        private const int STRRET_CSTR = 2;

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int StrRetToBSTRFn(IntPtr pstr, IntPtr pidl, IntPtr pbstr);

        private static readonly StrRetToBSTRFn StrRetToBSTR = (pstr, pidl, pbstr) =>
        {
            Marshal.WriteIntPtr(pbstr, IntPtr.Zero);
            string value;
            switch (Marshal.ReadInt32(pstr))
            {
                case STRRET_WSTR:
                    var text = Marshal.ReadIntPtr(pstr, IntPtr.Size);
                    value = Marshal.PtrToStringUni(text);
                    Marshal.FreeCoTaskMem(text);
                    Marshal.WriteIntPtr(pstr, IntPtr.Size, IntPtr.Zero);
                    break;
                case STRRET_OFFSET:
                    if (pidl == IntPtr.Zero)
                        return NativeComObject.E_INVALIDARG;

                    value = Marshal.PtrToStringAnsi(pidl + Marshal.ReadInt32(pstr, 4));
                    break;
                case STRRET_CSTR:
                    value = Marshal.PtrToStringAnsi(pstr + 4);
                    break;
                default:
                    return NativeComObject.E_INVALIDARG;
            }

            Marshal.WriteIntPtr(pbstr, Marshal.StringToBSTR(value));
            return NativeComObject.S_OK;
        };
    }
}
