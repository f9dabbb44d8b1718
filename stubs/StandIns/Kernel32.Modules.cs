// Stands in for kernel32's module and resource exports: LoadLibrary(W), LoadLibraryEx(W), GetProcAddress,
// FreeLibrary, EnumResourceTypesEx(W)/NamesEx/LanguagesEx, FindResourceEx(W), SizeofResource,
// LoadResource, LockResource; and GetSystemInfo/GetNativeSystemInfo. A PE file is mapped as Windows maps
// an image (headers and sections at their RVAs, in memory the module handle points to) and its resource
// directory is read from there. Only the proxy stand-in's file (a PE file whose string table carries a
// proxy id at 108, see stubs/Proxy) loads as executable code: GetProcAddress maps it to the proxy
// stand-in's exports (Proxy.cs). Any PE file loads as data (LOAD_LIBRARY_AS_DATAFILE).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace StandIns
{
    [StandInFor("kernel32")]
    internal static class Kernel32Modules
    {
        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_INVALID_HANDLE = 6;
        private const int ERROR_MOD_NOT_FOUND = 126;
        private const int ERROR_PROC_NOT_FOUND = 127;
        private const int ERROR_BAD_EXE_FORMAT = 193;
        private const int ERROR_RESOURCE_DATA_NOT_FOUND = 1812;
        private const int ERROR_RESOURCE_TYPE_NOT_FOUND = 1813;
        private const int ERROR_RESOURCE_NAME_NOT_FOUND = 1814;
        private const int ERROR_RESOURCE_LANG_NOT_FOUND = 1815;
        private const int LOAD_LIBRARY_AS_DATAFILE = 0x2;
        private const int LOAD_LIBRARY_AS_DATAFILE_EXCLUSIVE = 0x40;
        private const int LOAD_LIBRARY_AS_IMAGE_RESOURCE = 0x20;

        private static readonly Dictionary<IntPtr, Module> _modules = new Dictionary<IntPtr, Module>();

        /// <summary>A mapped PE image.</summary>
        internal sealed class Module
        {
            public IntPtr Base;
            public int Size;
            public string Path;
            public int References;
            public int ResourceRva;
            public bool IsProxy;

            public IntPtr At(int rva) => Base + rva;

            /// <summary>The strings of the RT_STRING blocks (first language found), by id.</summary>
            public Dictionary<int, string> ReadStrings()
            {
                var strings = new Dictionary<int, string>();
                if (ResourceRva == 0)
                    return strings;

                foreach (var block in Entries(0))
                {
                    if (block.Name != (IntPtr)6 || !block.IsDirectory)
                        continue;

                    foreach (var name in Entries(block.Offset))
                    {
                        foreach (var language in Entries(name.Offset))
                        {
                            var data = At(ResourceRva + language.Offset);
                            var p = At(Marshal.ReadInt32(data));
                            var end = p + Marshal.ReadInt32(data, 4);
                            for (var i = 0; i < 16 && p.ToInt64() < end.ToInt64(); i++)
                            {
                                int length = (ushort)Marshal.ReadInt16(p);
                                var id = (name.Name.ToInt32() - 1) * 16 + i;
                                if (length > 0 && !strings.ContainsKey(id))
                                {
                                    strings[id] = Marshal.PtrToStringUni(p + 2, length);
                                }
                                p += 2 + 2 * length;
                            }
                            break;
                        }
                    }
                }
                return strings;
            }

            /// <summary>The data of resource <paramref name="type"/>/<paramref name="name"/> (integer ids, first language), or null.</summary>
            public byte[] ReadData(int type, int name)
            {
                foreach (var typeEntry in ResourceRva == 0 ? new List<Entry>() : Entries(0))
                {
                    foreach (var nameEntry in typeEntry.IsDirectory && typeEntry.Name == (IntPtr)type ? Entries(typeEntry.Offset) : new List<Entry>())
                    {
                        foreach (var language in nameEntry.IsDirectory && nameEntry.Name == (IntPtr)name ? Entries(nameEntry.Offset) : new List<Entry>())
                        {
                            var data = At(ResourceRva + language.Offset);
                            var bytes = new byte[Marshal.ReadInt32(data, 4)];
                            Marshal.Copy(At(Marshal.ReadInt32(data)), bytes, 0, bytes.Length);
                            return bytes;
                        }
                    }
                }
                return null;
            }

            /// <summary>The entries of the resource directory at <paramref name="offset"/> (from the resource section's start).</summary>
            public List<Entry> Entries(int offset)
            {
                var list = new List<Entry>();
                var directory = At(ResourceRva + offset);
                int count = (ushort)Marshal.ReadInt16(directory, 12) + (ushort)Marshal.ReadInt16(directory, 14);
                for (var i = 0; i < count; i++)
                {
                    var entry = directory + 16 + 8 * i;
                    var name = Marshal.ReadInt32(entry);
                    var data = Marshal.ReadInt32(entry, 4);
                    list.Add(new Entry
                    {
                        // a string name is a counted UTF-16 string, given to callers null-terminated
                        Name = name < 0 ? NameString(ResourceRva + (name & 0x7FFFFFFF)) : new IntPtr(name & 0xFFFF),
                        NameText = name < 0 ? Marshal.PtrToStringUni(At(ResourceRva + (name & 0x7FFFFFFF)) + 2, (ushort)Marshal.ReadInt16(At(ResourceRva + (name & 0x7FFFFFFF)))) : null,
                        IsDirectory = data < 0,
                        Offset = data & 0x7FFFFFFF,
                    });
                }
                return list;
            }

            private readonly Dictionary<int, IntPtr> _names = new Dictionary<int, IntPtr>();

            private IntPtr NameString(int rva)
            {
                if (!_names.TryGetValue(rva, out var p))
                {
                    p = Marshal.StringToHGlobalUni(Marshal.PtrToStringUni(At(rva) + 2, (ushort)Marshal.ReadInt16(At(rva))));
                    _names.Add(rva, p);
                }
                return p;
            }

            public void Free()
            {
                foreach (var p in _names.Values)
                {
                    Marshal.FreeHGlobal(p);
                }
                Marshal.FreeHGlobal(Base);
            }
        }

        internal struct Entry
        {
            public IntPtr Name; // an integer id (below 0x10000) or a null-terminated UTF-16 string
            public string NameText;
            public bool IsDirectory;
            public int Offset;

            public bool Matches(IntPtr name)
            {
                if (name.ToInt64() >> 16 == 0)
                    return NameText == null && Name == name;

                var text = Marshal.PtrToStringUni(name);
                if (text.StartsWith("#", StringComparison.Ordinal) && ushort.TryParse(text.Substring(1), out var id))
                    return NameText == null && Name.ToInt32() == id;

                return NameText != null && string.Equals(NameText, text, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>Maps the PE file <paramref name="path"/>; null (and the Win32 error) if it is missing or not a PE file.</summary>
        internal static Module Map(string path, out int error)
        {
            error = 0;
            byte[] file;
            try
            {
                file = File.ReadAllBytes(Paths.ToLinux(path));
            }
            catch (Exception)
            {
                error = ERROR_MOD_NOT_FOUND;
                return null;
            }

            if (file.Length < 64 || file[0] != 'M' || file[1] != 'Z')
            {
                error = ERROR_BAD_EXE_FORMAT;
                return null;
            }

            var pe = BitConverter.ToInt32(file, 0x3C);
            if (pe <= 0 || pe + 24 > file.Length || BitConverter.ToInt32(file, pe) != 0x4550)
            {
                error = ERROR_BAD_EXE_FORMAT;
                return null;
            }

            int sections = BitConverter.ToUInt16(file, pe + 6);
            int optionalSize = BitConverter.ToUInt16(file, pe + 20);
            var optional = pe + 24;
            var pe32Plus = BitConverter.ToUInt16(file, optional) == 0x20B;
            var imageSize = BitConverter.ToInt32(file, optional + 56);
            var headersSize = BitConverter.ToInt32(file, optional + 60);
            var directories = optional + (pe32Plus ? 112 : 96);
            var directoryCount = BitConverter.ToInt32(file, optional + (pe32Plus ? 108 : 92));

            var module = new Module { Path = path, Size = imageSize, References = 1 };
            module.Base = Marshal.AllocHGlobal(imageSize);
            for (var i = 0; i < imageSize; i++)
            {
                Marshal.WriteByte(module.Base, i, 0);
            }
            Marshal.Copy(file, 0, module.Base, Math.Min(headersSize, Math.Min(file.Length, imageSize)));
            var section = optional + optionalSize;
            for (var i = 0; i < sections; i++, section += 40)
            {
                var virtualAddress = BitConverter.ToInt32(file, section + 12);
                var rawSize = BitConverter.ToInt32(file, section + 16);
                var rawPointer = BitConverter.ToInt32(file, section + 20);
                var length = Math.Min(rawSize, Math.Min(file.Length - rawPointer, imageSize - virtualAddress));
                if (length > 0)
                {
                    Marshal.Copy(file, rawPointer, module.Base + virtualAddress, length);
                }
            }

            if (directoryCount > 2 && BitConverter.ToInt32(file, directories + 2 * 8 + 4) > 0)
            {
                module.ResourceRva = BitConverter.ToInt32(file, directories + 2 * 8);
            }

            module.IsProxy = module.ReadStrings().TryGetValue(108, out var id) && Guid.TryParse(id, out var guid) && guid != Guid.Empty;
            return module;
        }

        private static IntPtr Load(string path, bool asData)
        {
            lock (_modules)
            {
                foreach (var loaded in _modules.Values)
                {
                    if (string.Equals(loaded.Path, path, StringComparison.OrdinalIgnoreCase) && (asData || loaded.IsProxy))
                    {
                        loaded.References++;
                        if (!asData)
                        {
                            Proxy.Loaded(loaded);
                        }
                        return loaded.Base;
                    }
                }

                var module = Map(path, out var error);
                if (module == null)
                    return Fail(error, IntPtr.Zero);

                if (!asData && !module.IsProxy)
                {
                    // only the proxy stand-in's file has code that runs here
                    module.Free();
                    return Fail(ERROR_BAD_EXE_FORMAT, IntPtr.Zero);
                }

                _modules.Add(module.Base, module);
                if (module.IsProxy && !asData)
                {
                    Proxy.Loaded(module);
                }
                return module.Base;
            }
        }

        internal static Module Get(IntPtr handle)
        {
            lock (_modules)
            {
                _modules.TryGetValue(handle, out var module);
                return module;
            }
        }

        private static T Fail<T>(int error, T result)
        {
            StandIn.SetLastError(error);
            return result;
        }

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate IntPtr LoadLibraryFn(string fileName);
        private static readonly LoadLibraryFn LoadLibrary = fileName => Load(fileName, false);

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate IntPtr LoadLibraryExFn(string fileName, IntPtr file, int flags);
        private static readonly LoadLibraryExFn LoadLibraryEx = (fileName, file, flags) =>
            Load(fileName, (flags & (LOAD_LIBRARY_AS_DATAFILE | LOAD_LIBRARY_AS_DATAFILE_EXCLUSIVE | LOAD_LIBRARY_AS_IMAGE_RESOURCE)) != 0);

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
        private delegate IntPtr GetProcAddressFn(IntPtr module, string procName);
        private static readonly GetProcAddressFn GetProcAddress = (handle, procName) =>
        {
            var module = Get(handle);
            if (module == null)
                return Fail(ERROR_INVALID_HANDLE, IntPtr.Zero);

            var address = module.IsProxy ? Proxy.Export(module, procName) : IntPtr.Zero;
            return address == IntPtr.Zero ? Fail(ERROR_PROC_NOT_FOUND, IntPtr.Zero) : address;
        };

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate bool FreeLibraryFn(IntPtr module);
        private static readonly FreeLibraryFn FreeLibrary = handle =>
        {
            lock (_modules)
            {
                if (!_modules.TryGetValue(handle, out var module))
                    return Fail(ERROR_INVALID_HANDLE, false);

                if (--module.References == 0)
                {
                    _modules.Remove(handle);
                    module.Free();
                }
                return true;
            }
        };

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate bool EnumResourceTypesExFn(IntPtr module, IntPtr enumFunc, IntPtr param, int flags, int langId);
        private static readonly EnumResourceTypesExFn EnumResourceTypesEx = (handle, enumFunc, param, flags, langId) =>
        {
            var module = Get(handle);
            if (module == null)
                return Fail(ERROR_INVALID_HANDLE, false);

            if (module.ResourceRva == 0)
                return Fail(ERROR_RESOURCE_DATA_NOT_FOUND, false);

            foreach (var type in module.Entries(0))
            {
                if (Interop.CallInt(enumFunc, handle.ToInt64(), type.Name.ToInt64(), param.ToInt64()) == 0)
                    break;
            }
            return true;
        };

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate bool EnumResourceNamesExFn(IntPtr module, IntPtr type, IntPtr enumFunc, IntPtr param, int flags, int langId);
        private static readonly EnumResourceNamesExFn EnumResourceNamesEx = (handle, type, enumFunc, param, flags, langId) =>
        {
            var module = Get(handle);
            if (module == null)
                return Fail(ERROR_INVALID_HANDLE, false);

            var typeEntry = Find(module, 0, type);
            if (typeEntry == null)
                return Fail(ERROR_RESOURCE_TYPE_NOT_FOUND, false);

            foreach (var name in module.Entries(typeEntry.Value.Offset))
            {
                if (Interop.CallInt(enumFunc, handle.ToInt64(), type.ToInt64(), name.Name.ToInt64(), param.ToInt64()) == 0)
                    break;
            }
            return true;
        };

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate bool EnumResourceLanguagesExFn(IntPtr module, IntPtr type, IntPtr name, IntPtr enumFunc, IntPtr param, int flags, int langId);
        private static readonly EnumResourceLanguagesExFn EnumResourceLanguagesEx = (handle, type, name, enumFunc, param, flags, langId) =>
        {
            var module = Get(handle);
            if (module == null)
                return Fail(ERROR_INVALID_HANDLE, false);

            var typeEntry = Find(module, 0, type);
            if (typeEntry == null)
                return Fail(ERROR_RESOURCE_TYPE_NOT_FOUND, false);

            var nameEntry = Find(module, typeEntry.Value.Offset, name);
            if (nameEntry == null)
                return Fail(ERROR_RESOURCE_NAME_NOT_FOUND, false);

            foreach (var language in module.Entries(nameEntry.Value.Offset))
            {
                if (Interop.CallInt(enumFunc, handle.ToInt64(), type.ToInt64(), name.ToInt64(), language.Name.ToInt64(), param.ToInt64()) == 0)
                    break;
            }
            return true;
        };

        private static Entry? Find(Module module, int directory, IntPtr name)
        {
            foreach (var entry in module.Entries(directory))
            {
                if (entry.IsDirectory && entry.Matches(name))
                    return entry;
            }
            return null;
        }

        // FindResourceEx's type and name are integer ids or strings ("#6" is id 6); the result (HRSRC)
        // points to the resource's IMAGE_RESOURCE_DATA_ENTRY in the mapped image.
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate IntPtr FindResourceExFn(IntPtr module, IntPtr type, IntPtr name, ushort language);
        private static readonly FindResourceExFn FindResourceEx = (handle, type, name, language) =>
        {
            var module = Get(handle);
            // Windows treats a null module as the module that created the current process. Here a
            // null handle matches no entry in the table and fails with ERROR_INVALID_HANDLE.
            if (module == null)
                return Fail(ERROR_INVALID_HANDLE, IntPtr.Zero);

            if (module.ResourceRva == 0)
                return Fail(ERROR_RESOURCE_DATA_NOT_FOUND, IntPtr.Zero);

            var typeEntry = Find(module, 0, type);
            if (typeEntry == null)
                return Fail(ERROR_RESOURCE_TYPE_NOT_FOUND, IntPtr.Zero);

            var nameEntry = Find(module, typeEntry.Value.Offset, name);
            if (nameEntry == null)
                return Fail(ERROR_RESOURCE_NAME_NOT_FOUND, IntPtr.Zero);

            // the exact language, else the neutral one, else the first
            Entry? found = null;
            foreach (var entry in module.Entries(nameEntry.Value.Offset))
            {
                if (entry.Name.ToInt32() == language)
                {
                    found = entry;
                    break;
                }

                if (found == null || entry.Name == IntPtr.Zero)
                {
                    found = entry;
                }
            }

            if (found == null)
                return Fail(ERROR_RESOURCE_LANG_NOT_FOUND, IntPtr.Zero);

            return module.At(module.ResourceRva + found.Value.Offset);
        };

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int SizeofResourceFn(IntPtr module, IntPtr resource);
        private static readonly SizeofResourceFn SizeofResource = (handle, resource) =>
            Get(handle) == null || resource == IntPtr.Zero ? Fail(ERROR_INVALID_HANDLE, 0) : Marshal.ReadInt32(resource, 4);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate IntPtr LoadResourceFn(IntPtr module, IntPtr resource);
        private static readonly LoadResourceFn LoadResource = (handle, resource) =>
        {
            var module = Get(handle);
            if (module == null || resource == IntPtr.Zero)
                return Fail(ERROR_INVALID_HANDLE, IntPtr.Zero);

            return module.At(Marshal.ReadInt32(resource));
        };

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate IntPtr LockResourceFn(IntPtr data);
        private static readonly LockResourceFn LockResource = data => data;

        // SYSTEM_INFO: wProcessorArchitecture, wReserved, dwPageSize, lpMinimumApplicationAddress,
        // lpMaximumApplicationAddress, dwActiveProcessorMask, dwNumberOfProcessors, dwProcessorType,
        // dwAllocationGranularity, wProcessorLevel, wProcessorRevision
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate void GetSystemInfoFn(IntPtr info);
        private static readonly GetSystemInfoFn GetSystemInfo = info => WriteSystemInfo(info, RuntimeInformation.ProcessArchitecture);
        private static readonly GetSystemInfoFn GetNativeSystemInfo = info => WriteSystemInfo(info, RuntimeInformation.OSArchitecture);

        private static void WriteSystemInfo(IntPtr info, Architecture architecture)
        {
            short processorArchitecture;
            switch (architecture)
            {
                case Architecture.X64: processorArchitecture = 9; break; // PROCESSOR_ARCHITECTURE_AMD64
                case Architecture.Arm64: processorArchitecture = 12; break;
                case Architecture.X86: processorArchitecture = 0; break;
                case Architecture.Arm: processorArchitecture = 5; break;
                default: processorArchitecture = -1; break; // PROCESSOR_ARCHITECTURE_UNKNOWN
            }

            var offset = 0;
            Marshal.WriteInt16(info, offset, processorArchitecture);
            Marshal.WriteInt16(info, offset + 2, 0);
            Marshal.WriteInt32(info, offset + 4, Environment.SystemPageSize);
            offset += 8;
            Marshal.WriteIntPtr(info, offset, new IntPtr(0x10000));
            Marshal.WriteIntPtr(info, offset + IntPtr.Size, new IntPtr(IntPtr.Size == 8 ? 0x7FFFFFFEFFFF : 0x7FFEFFFF));
            var count = Environment.ProcessorCount;
            Marshal.WriteIntPtr(info, offset + 2 * IntPtr.Size, new IntPtr(count >= 64 ? -1L : (1L << count) - 1));
            offset += 3 * IntPtr.Size;
            Marshal.WriteInt32(info, offset, count);
            Marshal.WriteInt32(info, offset + 4, processorArchitecture == 9 ? 8664 : 0); // PROCESSOR_AMD_X8664
            Marshal.WriteInt32(info, offset + 8, 65536);
            // Windows reports the processor's own level and revision. Here they are always 6 and
            // 0.
            Marshal.WriteInt16(info, offset + 12, 6);
            Marshal.WriteInt16(info, offset + 14, 0);
        }
    }
}
