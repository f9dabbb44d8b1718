/*
 * Loads a module file as data and builds an editable list of its resources. The constructor
 * enumerates every type, then each name, then each language through nested native callbacks, and
 * creates one Resource per combination, specialized for icons and strings. Resource objects read
 * their bytes through LockData or LoadData while the module handle is open. AddResource and
 * RemoveResource change the in-memory lists, and Commit writes the deletions and changed data back
 * to the file in one update batch. Dispose frees the module handle and disposes every resource in
 * both lists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;

namespace ValviVan.Core.Utilities
{
    sealed class ResourceFile : IDisposable
    {
        /// <summary>
        /// Maps the file for reading resources only, without running its code.
        /// </summary>
        const int LOAD_LIBRARY_AS_DATAFILE = 0x2;

        [Flags]
        internal enum LR : int
        {
            LR_DEFAULTCOLOR     = 0x0000,
            LR_MONOCHROME       = 0x0001,
            LR_COLOR            = 0x0002,
            LR_COPYRETURNORG    = 0x0004,
            LR_COPYDELETEORG    = 0x0008,
            LR_LOADFROMFILE     = 0x0010,
            LR_LOADTRANSPARENT  = 0x0020,
            LR_DEFAULTSIZE      = 0x0040,
            LR_VGACOLOR         = 0x0080,
            LR_LOADMAP3DCOLORS  = 0x1000,
            LR_CREATEDIBSECTION = 0x2000,
            LR_COPYFROMRESOURCE = 0x4000,
            LR_SHARED           = 0x8000,
        }

        /// <summary>
        /// Signatures of the native enumeration callbacks. The instance methods near the end are
        /// passed as these delegates.
        /// </summary>
        private delegate bool EnumResLangsProc(IntPtr hModule, IntPtr lpType, IntPtr lpName, ushort wIDLanguage, IntPtr lParam);
        private delegate bool EnumResNamesProc(IntPtr hModule, IntPtr lpType, IntPtr lpName, IntPtr lParam);
        private delegate bool EnumResTypesProc(IntPtr hModule, IntPtr lpType, IntPtr lParam);

        [Flags]
        private enum RESOURCE_ENUM : int
        {
            RESOURCE_ENUM_DEFAULT = 0x0,
            RESOURCE_ENUM_LN = 0x1,
            RESOURCE_ENUM_MUI = 0x2,
            RESOURCE_ENUM_MUI_SYSTEM = 0x0004,
            RESOURCE_ENUM_VALIDATE = 0x0008,
            RESOURCE_ENUM_MODULE_EXACT = 0x0016
        }

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, int dwFlags);
        [DllImport("kernel32")]
        private static extern bool FreeLibrary(IntPtr hModule);
        [DllImport("user32", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr CreateIconFromResourceEx(
            IntPtr presbits,
            int dwResSize,
            bool fIcon,
            int dwVer,
            int cxDesired,
            int cyDesired,
            LR Flags);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool UpdateResource(IntPtr hUpdate, IntPtr lpType, IntPtr lpName, ushort wLanguage, [In] byte[] lpData, int cbData);
        [DllImport("kernel32", SetLastError = true)]
        private static extern IntPtr LoadResource(IntPtr hModule, IntPtr hResInfo);
        [DllImport("kernel32", SetLastError = true)]
        private static extern IntPtr LockResource(IntPtr hResData);
        [DllImport("kernel32", SetLastError = true)]
        private static extern int SizeofResource(IntPtr hModule, IntPtr hResInfo);
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr FindResourceEx(IntPtr hModule, string lpType, string lpName, ushort wLanguage);
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumResourceLanguagesEx(IntPtr hModule, IntPtr lpType, IntPtr lpName, EnumResLangsProc lpEnumFunc, IntPtr lParam, RESOURCE_ENUM dwFlags, int LangId);
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumResourceNamesEx(IntPtr hModule, IntPtr lpType, EnumResNamesProc lpEnumFunc, IntPtr lParam, RESOURCE_ENUM dwFlags, int LangId);
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumResourceTypesEx(IntPtr hModule, EnumResTypesProc lpEnumFunc, IntPtr lParam, RESOURCE_ENUM dwFlags, int LangId);
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr BeginUpdateResource(string pFileName, bool bDeleteExistingResources);
        [DllImport("kernel32", SetLastError = true)]
        private static extern bool EndUpdateResource(IntPtr hUpdate, bool fDiscard);

        /// <summary>
        /// _resources holds every resource found or added. _removed holds those taken out by
        /// RemoveResource, which wait there for Commit to delete them from the file.
        /// </summary>
        private readonly List<Resource> _resources = new List<Resource>();
        private readonly List<Resource> _removed = new List<Resource>();
        private IntPtr _handle;

        public ResourceFile(string filePath, bool throwIfNoResources = false)
        {
            if (filePath == null)
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            FilePath = filePath;

            // A zero handle means the file could not be loaded as a module. The last Win32 error
            // is wrapped as the inner exception.
            _handle = LoadLibraryEx(filePath, IntPtr.Zero, LOAD_LIBRARY_AS_DATAFILE);
            if (_handle == IntPtr.Zero)
            {
                throw new ValviVanException("SHB0038: Native proxy '" + filePath + "' is invalid.", new Win32Exception(Marshal.GetLastWin32Error()));
            }

            try
            {
                // Fills _resources through the callbacks. A false result is ignored unless
                // throwIfNoResources is set, so a file without resources yields an empty list.
                if (!EnumResourceTypesEx(_handle, EnumResTypes, IntPtr.Zero, RESOURCE_ENUM.RESOURCE_ENUM_DEFAULT, 0))
                {
                    if (throwIfNoResources)
                    {
                        throw new ValviVanException("SHB0039: Native proxy '" + filePath + "' has no available resources.", new Win32Exception(Marshal.GetLastWin32Error()));
                    }
                }
            }
            catch
            {
                // Frees the handle and any resources created so far, because the caller never
                // receives this instance.
                Dispose();
                throw;
            }
        }

        public string FilePath { get; }

        public IReadOnlyList<Resource> Resources => _resources;

        /// <summary>
        /// Returns false without touching the file when nothing was removed and no resource reports
        /// changed data.
        /// </summary>
        public bool Commit()
        {
            var changed = _resources.Where(r => r._dataChanged).ToArray();
            if (_removed.Count == 0 && changed.Length == 0)
            {
                return false;
            }

            IOUtilities.FileUnprotect(FilePath, recursive: true);

            // Passing false keeps every existing resource in the file, so only the listed
            // deletions and replacements are applied.
            var handle = BeginUpdateResource(FilePath, false);
            if (handle == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                // UpdateResource with null data and zero size deletes that type, name and language
                // entry.
                foreach (var resource in _removed)
                {
                    bool succeeded = UpdateResource(handle,
                        resource.TypePtr,
                        resource.NamePtr,
                        resource.LangId,
                        null,
                        0);

                    // Each resource's pointers are released right after its call, before any
                    // failure is thrown.
                    resource.FreePtrs();

                    if (!succeeded)
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }

                foreach (var resource in changed)
                {
                    bool succeeded = UpdateResource(handle,
                        resource.TypePtr,
                        resource.NamePtr,
                        resource.LangId,
                        resource.Data,
                        resource.Data.Length);

                    resource.FreePtrs();

                    if (!succeeded)
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }

                // Passing false writes all queued updates to the file.
                if (!EndUpdateResource(handle, false))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                return true;
            }
            catch
            {
                // Passing true discards every queued update, leaving the file unchanged. If
                // discarding fails, that error is thrown in place of the original one.
                if (!EndUpdateResource(handle, true))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                throw;
            }
        }
       
        /// <summary>
        /// The handle is freed only while nonzero and is then cleared, so a second call does not
        /// free it again.
        /// </summary>
        public void Dispose()
        {
            if (_handle != IntPtr.Zero)
            {
                FreeLibrary(_handle);
                _handle = IntPtr.Zero;
            }
            foreach (var r in _removed)
            {   
                r.Dispose();
            }
            foreach (var r in _resources)
            {
                r.Dispose();
            }
        }

        /// <summary>
        /// Returns the current module handle, which is zero after Dispose.
        /// </summary>
        private IntPtr CheckDisposed()
        {
            return _handle;
        }
        
        /// <summary>
        /// Finds the entry by type, name and language, then sizes, loads and locks it. Any failed
        /// step, including a zero size, throws a Win32Exception with the last error. The returned
        /// pointer refers to memory of the loaded module, so it is usable only until Dispose frees
        /// the handle.
        /// </summary>
        internal IntPtr LockData(Resource resource, out int size)
        {
            var result = FindResourceEx(CheckDisposed(), resource.Type, resource.Name, resource.LangId);
            if (result == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            size = SizeofResource(CheckDisposed(), result);
            if (size == 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            var loaded = LoadResource(CheckDisposed(), result);
            if (loaded == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            var dataPointer = LockResource(loaded);
            if (dataPointer == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            return dataPointer;
        }

        /// <summary>
        /// Copies the locked bytes into a managed array, so the result does not depend on the
        /// module staying loaded.
        /// </summary>
        internal byte[] LoadData(Resource resource)
        {
            int size;
            var dataPointer = LockData(resource, out size);

            var data = new byte[size];
            Marshal.Copy(dataPointer, data, 0, data.Length);

            return data;
        }

        /// <summary>
        /// Picks the class from the resource type. Icon and string types get their specialized
        /// classes, and any other type gets the plain Resource.
        /// </summary>
        private Resource CreateResource(string type, string name, ushort langId)
        {
            switch (Resource.GetResourceType(type))
            {
                case ResourceType.RT_ICON: return new IconResource(this, type, name, langId);
                case ResourceType.RT_STRING: return new StringResource(this, type, name, langId);
                default: return new Resource(this, type, name, langId);
            }
        }

        /// <summary>
        /// Appends a new entry without checking for an existing one with the same type, name and
        /// language. Commit writes it only if its data has changed.
        /// </summary>
        public Resource AddResource(string type, string name, ushort langId)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            var resource = CreateResource(type, name, langId);
            _resources.Add(resource);
            return resource;
        }

        /// <summary>
        /// Returns false for a resource not in the list, including one already removed. Otherwise
        /// it moves the resource to the pending-deletion list.
        /// </summary>
        public bool RemoveResource(Resource resource)
        {
            if (resource == null)
            {
                throw new ArgumentNullException(nameof(resource));
            }

            if (!_resources.Remove(resource))
            {
                return false;
            }

            _removed.Add(resource);

            return true;
        }
        
        /// <summary>
        /// Enumerates the names under each type. Returning true continues the type enumeration.
        /// </summary>
        private bool EnumResTypes(IntPtr hModule, IntPtr lpType, IntPtr lParam)
        {
            if (!EnumResourceNamesEx(hModule, lpType, EnumResNames, IntPtr.Zero, RESOURCE_ENUM.RESOURCE_ENUM_DEFAULT, 0))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            return true;
        }

        /// <summary>
        /// Enumerates the languages under each name.
        /// </summary>
        private bool EnumResNames(IntPtr hModule, IntPtr lpType, IntPtr lpName, IntPtr lParam)
        {
            if (!EnumResourceLanguagesEx(hModule, lpType, lpName, EnumResLangs, IntPtr.Zero, RESOURCE_ENUM.RESOURCE_ENUM_DEFAULT, 0))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            return true;
        }

        /// <summary>
        /// Creates one Resource for each type, name and language combination.
        /// </summary>
        private bool EnumResLangs(IntPtr hModule, IntPtr lpType, IntPtr lpName, ushort wIDLanguage, IntPtr lParam)
        {
            var resource = CreateResource(NameToString(lpType), NameToString(lpName), wIDLanguage);
            _resources.Add(resource);
            return true;
        }

        /// <summary>
        /// A type or name arrives either as a string pointer or as an integer ID with nothing above
        /// the low 16 bits. An ID is formatted as '#' plus its decimal value, so 6 becomes '#6', a
        /// string form FindResourceEx also accepts.
        /// </summary>
        private static string NameToString(IntPtr name)
        {
            var result = name.ToInt64() >> 16;
            if (result == 0)
            {
                return "#" + name.ToString();
            }
            return Marshal.PtrToStringUni(name);
        }
    }
}
