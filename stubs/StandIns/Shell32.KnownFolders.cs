// Stands in for the shell's known folders: the KnownFolderManager class (IKnownFolderManager,
// IKnownFolder) and shell32's SHCreateItemInKnownFolder. The Desktop is the namespace root (the
// empty id list, "/" here, see Shell32.Namespace.cs); the others lie under a profile folder laid out
// as a Windows profile (KnownFolders.ProfileRoot, the user's home unless set), made on first use as
// Windows makes a profile's folders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace StandIns
{
    [StandInFor("shell32")]
    public static class KnownFolders
    {
        private const int E_INVALIDARG = unchecked((int)0x80070057);
        private const int ERROR_FILE_NOT_FOUND = unchecked((int)0x80070002);
        private static readonly Guid CLSID_KnownFolderManager = new Guid("4df0c730-df9d-4ae3-9153-aa6b82e9795a");
        private static readonly Guid IID_IKnownFolderManager = new Guid("8be2d872-86aa-4d47-b776-32cca40c7018");
        private static readonly Guid IID_IKnownFolder = new Guid("3aa7af7e-9b36-420c-a8e3-f77d4674a488");
        private static readonly Guid FOLDERID_Desktop = new Guid("b4bfcc3a-db2c-424c-b029-7fe99a87c641");

        // id, canonical name, path under the profile (null: the namespace root)
        private static readonly Dictionary<Guid, Tuple<string, string>> _folders = new Dictionary<Guid, Tuple<string, string>>
        {
            [FOLDERID_Desktop] = Tuple.Create("Desktop", (string)null),
            [new Guid("5e6c858f-0e22-4760-9afe-ea3317b67173")] = Tuple.Create("Profile", ""),
            [new Guid("fdd39ad0-238f-46af-adb4-6c85480369c7")] = Tuple.Create("Personal", "Documents"),
            [new Guid("374de290-123f-4565-9164-39c4925e467b")] = Tuple.Create("Downloads", "Downloads"),
            [new Guid("3eb685db-65f9-4cf6-a03a-e3ef65729f3d")] = Tuple.Create("AppData", "AppData/Roaming"),
            [new Guid("f1b32785-6fba-4fcf-9d55-7b8e7f157091")] = Tuple.Create("Local AppData", "AppData/Local"),
            [new Guid("8983036c-27c0-404b-8f08-102d10dcfd74")] = Tuple.Create("SendTo", "AppData/Roaming/Microsoft/Windows/SendTo"),
            [new Guid("a63293e8-664e-48db-a079-df759e0509f7")] = Tuple.Create("Templates", "AppData/Roaming/Microsoft/Windows/Templates"),
        };

        /// <summary>The profile folder that known folders other than the Desktop lie under.</summary>
        public static string ProfileRoot { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        /// <summary>The path of a known folder, made if missing; null for an unknown id.</summary>
        public static string PathOf(Guid id)
        {
            if (!_folders.TryGetValue(id, out var folder))
                return null;

            if (folder.Item2 == null)
                return "/";

            var path = Shell32Namespace.Normalize(Path.Combine(ProfileRoot, folder.Item2));
            Directory.CreateDirectory(path);
            return path;
        }

        // the classes of the shell's stand-ins, served once the stand-ins are installed
        private static readonly bool _registered = Register() && Shell32Menus.Register();

        private static bool Register()
        {
            // The stub serves only the first four IKnownFolderManager methods. FolderIdFromCsidl
            // and FolderIdToCsidl answer E_NOTIMPL. The shell's manager serves all of them and
            // also has GetFolderByName, RegisterFolder, UnregisterFolder, FindFolderFromPath,
            // FindFolderFromIDList and Redirect.
            Ole32CoCreateInstance.Register(CLSID_KnownFolderManager, (riid, ppv) => new NativeComObject(null).Add(IID_IKnownFolderManager,
                new NativeComObject.Method2((self, nCsidl, pfid) => NativeComObject.E_NOTIMPL),
                new NativeComObject.Method2((self, rfid, pnCsidl) => NativeComObject.E_NOTIMPL),
                new NativeComObject.Method2((self, ppKFId, pCount) =>
                {
                    var ids = Marshal.AllocCoTaskMem(16 * _folders.Count);
                    var i = 0;
                    foreach (var id in _folders.Keys)
                    {
                        Marshal.StructureToPtr(id, ids + 16 * i++, false);
                    }
                    Marshal.WriteIntPtr(ppKFId, ids);
                    Marshal.WriteInt32(pCount, _folders.Count);
                    return NativeComObject.S_OK;
                }),
                new NativeComObject.Method2((self, rfid, ppkf) =>
                {
                    Marshal.WriteIntPtr(ppkf, IntPtr.Zero);
                    var id = Marshal.PtrToStructure<Guid>(rfid);
                    return _folders.ContainsKey(id) ? Folder(id).Give(Shell32Namespace.Ptr(IID_IKnownFolder), ppkf) : ERROR_FILE_NOT_FOUND;
                })).Give(riid, ppv));
            return true;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct KNOWNFOLDER_DEFINITION
        {
            public int category;
            public IntPtr pszName;
            public IntPtr pszDescription;
            public Guid fidParent;
            public IntPtr pszRelativePath;
            public IntPtr pszParsingName;
            public IntPtr pszTooltip;
            public IntPtr pszLocalizedName;
            public IntPtr pszIcon;
            public IntPtr pszSecurity;
            public int dwAttributes;
            public int kfdFlags;
            public Guid ftidType;
        }

        private static NativeComObject Folder(Guid id) => new NativeComObject(id).Add(IID_IKnownFolder,
            new NativeComObject.Method1((self, pkfid) =>
            {
                Marshal.StructureToPtr(NativeComObject.StateOf<Guid>(self), pkfid, false);
                return NativeComObject.S_OK;
            }),
            new NativeComObject.Method1((self, pCategory) =>
            {
                Marshal.WriteInt32(pCategory, 1); // KF_CATEGORY_VIRTUAL for the root, else fixed/per-user: not told apart here
                return NativeComObject.S_OK;
            }),
            new NativeComObject.Method3((self, flags, riid, ppv) => Shell32Namespace.Item(PathOf(NativeComObject.StateOf<Guid>(self))).Give(riid, ppv)),
            new NativeComObject.Method2((self, flags, ppszPath) => NativeComObject.GiveString(PathOf(NativeComObject.StateOf<Guid>(self)), ppszPath)),
            new NativeComObject.Method2((self, flags, pszPath) => NativeComObject.E_NOTIMPL),
            new NativeComObject.Method2((self, flags, ppidl) =>
            {
                Marshal.WriteIntPtr(ppidl, Shell32Namespace.ToPidl(PathOf(NativeComObject.StateOf<Guid>(self))));
                return NativeComObject.S_OK;
            }),
            new NativeComObject.Method1((self, pftid) => NativeComObject.E_NOTIMPL),
            new NativeComObject.Method1((self, pCapabilities) => NativeComObject.E_NOTIMPL),
            new NativeComObject.Method1((self, pKFD) =>
            {
                // The stub fills only category and pszName, so fidParent, pszRelativePath,
                // pszParsingName and the other fields stay zero. The shell fills in the whole
                // definition of the folder.
                var definition = new KNOWNFOLDER_DEFINITION { category = 1, pszName = Marshal.StringToCoTaskMemUni(_folders[NativeComObject.StateOf<Guid>(self)].Item1) };
                Marshal.StructureToPtr(definition, pKFD, false);
                return NativeComObject.S_OK;
            }));

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate int SHCreateItemInKnownFolderFn(IntPtr kfid, int dwKFFlags, string pszItem, IntPtr riid, IntPtr ppv);

        private static readonly SHCreateItemInKnownFolderFn SHCreateItemInKnownFolder = (kfid, flags, item, riid, ppv) =>
        {
            Marshal.WriteIntPtr(ppv, IntPtr.Zero);
            var folder = PathOf(Marshal.PtrToStructure<Guid>(kfid));
            if (folder == null)
                return E_INVALIDARG;

            var path = item == null ? folder : Shell32Namespace.Combine(folder, item);
            return Shell32Namespace.Exists(path) ? Shell32Namespace.Item(path).Give(riid, ppv) : ERROR_FILE_NOT_FOUND;
        };
    }
}
