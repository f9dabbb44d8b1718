// Stands in for Windows' Projected File System (ProjectedFSLib.dll and its filter driver): the exports
// that a provider calls to start and stop virtualizing, to answer enumeration, placeholder and file
// data requests, and the requests themselves. Windows makes these requests when a program lists a
// folder or reads a file under the virtualization root; here Enumerate and Read make them, calling the
// provider's callbacks as ProjFS does, and check the provider's answers the way ProjFS does
// (file data written from aligned buffers, in whole alignment units except at the end of the file).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace StandIns
{
    [StandInFor("ProjectedFSLib")]
    public static class ProjectedFSLib
    {
        private const int E_INVALIDARG = unchecked((int)0x80070057);
        private const int ERROR_FILE_NOT_FOUND = unchecked((int)0x80070002);
        private const int PlaceholderVersionOffset = 80; // PRJ_PLACEHOLDER_INFO.VersionInfo
        private const int VersionInfoSize = 256;

        /// <summary>The WriteAlignment that PrjGetVirtualizationInstanceInfo reports (the storage's sector size).</summary>
        public static int WriteAlignment { get; set; } = 4096;

        public sealed class Entry
        {
            public string Name;
            public bool IsDirectory;
            public long Size;
            public int Attributes;
            public byte[] VersionInfo; // PRJ_PLACEHOLDER_VERSION_INFO: ProviderID then ContentID
        }

        private sealed class Instance
        {
            public string Root;
            public IntPtr InstanceContext;
            public IntPtr[] Callbacks; // PRJ_CALLBACKS, in its order
            public Guid Id = Guid.NewGuid();
            public readonly Dictionary<string, Entry> Placeholders = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<Guid, byte[]> Streams = new Dictionary<Guid, byte[]>();
        }

        private static readonly Dictionary<IntPtr, Instance> _instances = new Dictionary<IntPtr, Instance>();
        private static readonly Dictionary<IntPtr, long> _buffers = new Dictionary<IntPtr, long>();
        private static long _nextContext = 1;
        private static int _commandId;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PRJ_CALLBACK_DATA
        {
            public int Size;
            public int Flags;
            public IntPtr NamespaceVirtualizationContext;
            public int CommandId;
            public Guid FileId;
            public Guid DataStreamId;
            public string FilePathName;
            public IntPtr VersionInfo;
            public int TriggeringProcessId;
            public string TriggeringProcessImageFileName;
            public IntPtr InstanceContext;
        }

        // A [MarshalAs(UnmanagedType.LPStruct)] Guid comes as a pointer (the library's declarations); Mono would read such a
        // parameter of a delegate by value, so these take the pointer and read the Guid, and the callbacks get it by value.
        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate int MarkDirectoryAsPlaceholderFn(string rootPathName, string targetPathName, IntPtr versionInfo, IntPtr virtualizationInstanceID);
        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate int StartVirtualizingFn(string virtualizationRootPath, IntPtr callbacks, IntPtr instanceContext, IntPtr options, out IntPtr namespaceVirtualizationContext);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate void StopVirtualizingFn(IntPtr namespaceVirtualizationContext);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int GetVirtualizationInstanceInfoFn(IntPtr namespaceVirtualizationContext, IntPtr virtualizationInstanceInfo);
        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate int WritePlaceholderInfoFn(IntPtr namespaceVirtualizationContext, string destinationFileName, IntPtr placeholderInfo, int placeholderInfoSize);
        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate int FillDirEntryBufferFn(string fileName, IntPtr fileBasicInfo, IntPtr dirEntryBufferHandle);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate IntPtr AllocateAlignedBufferFn(IntPtr namespaceVirtualizationContext, IntPtr size);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate void FreeAlignedBufferFn(IntPtr buffer);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int WriteFileDataFn(IntPtr namespaceVirtualizationContext, IntPtr dataStreamId, IntPtr buffer, long byteOffset, int length);

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U1)]
        private delegate bool FileNameMatchFn(string fileNameToCheck, string pattern);
        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate int FileNameCompareFn(string fileName1, string fileName2);
        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U1)]
        private delegate bool DoesNameContainWildCardsFn(string fileName);

        // names compare and match without case, as the file system does; the DOS wildcards (< > ") are taken as * ? and .
        private static readonly FileNameMatchFn PrjFileNameMatch = (name, pattern) => Regex.IsMatch(name, "^" + string.Concat(pattern.Select(c =>
            c == '*' || c == '<' ? ".*" : c == '?' || c == '>' ? "." : c == '"' ? "\\." : Regex.Escape(c.ToString()))) + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly FileNameCompareFn PrjFileNameCompare = (name1, name2) => Math.Sign(string.Compare(name1, name2, StringComparison.OrdinalIgnoreCase));
        private static readonly DoesNameContainWildCardsFn PrjDoesNameContainWildCards = name => name.IndexOfAny(new[] { '*', '?', '<', '>', '"' }) >= 0;

        private static readonly MarkDirectoryAsPlaceholderFn PrjMarkDirectoryAsPlaceholder = (root, target, versionInfo, id) => root == null ? E_INVALIDARG : 0;

        private static readonly StartVirtualizingFn PrjStartVirtualizing = (string root, IntPtr callbacks, IntPtr instanceContext, IntPtr options, out IntPtr context) =>
        {
            context = IntPtr.Zero;
            if (root == null || callbacks == IntPtr.Zero)
                return E_INVALIDARG;

            var instance = new Instance { Root = root, InstanceContext = instanceContext, Callbacks = new IntPtr[8] };
            for (int i = 0; i < instance.Callbacks.Length; i++)
            {
                instance.Callbacks[i] = Marshal.ReadIntPtr(callbacks, i * IntPtr.Size);
            }

            lock (_instances)
            {
                context = new IntPtr(_nextContext++);
                _instances.Add(context, instance);
            }
            return 0;
        };

        private static readonly StopVirtualizingFn PrjStopVirtualizing = context =>
        {
            lock (_instances)
            {
                _instances.Remove(context);
            }
        };

        private static readonly GetVirtualizationInstanceInfoFn PrjGetVirtualizationInstanceInfo = (context, info) =>
        {
            var instance = Find(context);
            if (instance == null)
                return E_INVALIDARG;

            Marshal.Copy(instance.Id.ToByteArray(), 0, info, 16);
            Marshal.WriteInt32(info, 16, WriteAlignment);
            return 0;
        };

        private static readonly WritePlaceholderInfoFn PrjWritePlaceholderInfo = (context, name, info, size) =>
        {
            var instance = Find(context);
            if (instance == null || name == null || size < PlaceholderVersionOffset + VersionInfoSize)
                return E_INVALIDARG;

            var entry = ReadBasicInfo(name, info);
            entry.VersionInfo = new byte[VersionInfoSize];
            Marshal.Copy(info + PlaceholderVersionOffset, entry.VersionInfo, 0, VersionInfoSize);
            instance.Placeholders[name] = entry;
            return 0;
        };

        private static readonly FillDirEntryBufferFn PrjFillDirEntryBuffer = (name, info, handle) =>
        {
            if (name == null || handle == IntPtr.Zero)
                return E_INVALIDARG;

            ((List<Entry>)GCHandle.FromIntPtr(handle).Target).Add(ReadBasicInfo(name, info));
            return 0;
        };

        private static readonly AllocateAlignedBufferFn PrjAllocateAlignedBuffer = (context, size) =>
        {
            if (Find(context) == null)
                return IntPtr.Zero;

            // the slack keeps a caller that overruns the buffer from corrupting the process; writes are checked against size
            var buffer = Marshal.AllocHGlobal(new IntPtr(size.ToInt64() + 65536));
            lock (_buffers)
            {
                _buffers.Add(buffer, size.ToInt64());
            }
            return buffer;
        };

        private static readonly FreeAlignedBufferFn PrjFreeAlignedBuffer = buffer =>
        {
            lock (_buffers)
            {
                if (!_buffers.Remove(buffer))
                    throw new InvalidOperationException("PrjFreeAlignedBuffer: not a buffer of PrjAllocateAlignedBuffer");
            }
            Marshal.FreeHGlobal(buffer);
        };

        private static readonly WriteFileDataFn PrjWriteFileData = (context, streamIdPointer, buffer, offset, length) =>
        {
            var streamId = Marshal.PtrToStructure<Guid>(streamIdPointer);
            var instance = Find(context);
            long bufferSize;
            lock (_buffers)
            {
                if (!_buffers.TryGetValue(buffer, out bufferSize))
                    return E_INVALIDARG;
            }

            if (instance == null || !instance.Streams.TryGetValue(streamId, out var data) || length <= 0 || length > bufferSize || offset < 0 || offset + length > data.Length)
                return E_INVALIDARG;

            // whole alignment units at aligned offsets, except the last piece of the file
            if (offset % WriteAlignment != 0 || (length % WriteAlignment != 0 && offset + length != data.Length))
                return E_INVALIDARG;

            Marshal.Copy(buffer, data, (int)offset, length);
            return 0;
        };

        /// <summary>Lists a folder under the root, as ProjFS asks the provider when a program lists it; relativePath is "" for the root.</summary>
        public static List<Entry> Enumerate(string root, string relativePath)
        {
            var instance = FindByRoot(root);
            var entries = new List<Entry>();
            var handle = GCHandle.Alloc(entries);
            var enumerationId = Guid.NewGuid().ToByteArray();
            var idLow = new IntPtr(BitConverter.ToInt64(enumerationId, 0));
            var idHigh = new IntPtr(BitConverter.ToInt64(enumerationId, 8));
            var searchExpression = Marshal.StringToHGlobalUni("*");
            try
            {
                Check(Call(instance, relativePath, Guid.Empty, data => CallBack(instance.Callbacks[0], data, idLow, idHigh)));
                int count;
                do
                {
                    count = entries.Count;
                    Check(Call(instance, relativePath, Guid.Empty, data => CallBack(instance.Callbacks[2], data, idLow, idHigh, searchExpression, GCHandle.ToIntPtr(handle))));
                }
                while (entries.Count > count);
                Check(Call(instance, relativePath, Guid.Empty, data => CallBack(instance.Callbacks[1], data, idLow, idHigh)));
            }
            finally
            {
                handle.Free();
                Marshal.FreeHGlobal(searchExpression);
            }
            return entries;
        }

        /// <summary>
        /// Reads a file under the root, as ProjFS does when a program opens it the first time: asks for its placeholder,
        /// then for its data (from byteOffset, length bytes; the whole file by default); null if the provider has no such file.
        /// </summary>
        public static byte[] Read(string root, string relativePath, long byteOffset = 0, int length = -1)
        {
            var instance = FindByRoot(root);
            if (!instance.Placeholders.TryGetValue(relativePath, out var entry))
            {
                var hr = Call(instance, relativePath, Guid.Empty, data => CallBack(instance.Callbacks[3], data));
                if (hr == ERROR_FILE_NOT_FOUND)
                    return null;

                Check(hr);
                if (!instance.Placeholders.TryGetValue(relativePath, out entry))
                    throw new InvalidOperationException("The provider wrote no placeholder for " + relativePath);
            }

            var streamId = Guid.NewGuid();
            var bytes = new byte[entry.Size];
            instance.Streams.Add(streamId, bytes);
            try
            {
                Check(Call(instance, relativePath, streamId, data => CallBack(instance.Callbacks[4], data, new IntPtr(byteOffset), new IntPtr(length < 0 ? (int)entry.Size : length)), entry.VersionInfo));
            }
            finally
            {
                instance.Streams.Remove(streamId);
            }
            return bytes;
        }

        /// <summary>The placeholder that the provider wrote for a file under the root, or null.</summary>
        public static Entry GetPlaceholder(string root, string relativePath)
        {
            FindByRoot(root).Placeholders.TryGetValue(relativePath, out var entry);
            return entry;
        }

        private static int Call(Instance instance, string relativePath, Guid streamId, Func<IntPtr, int> callback, byte[] versionInfo = null)
        {
            var data = new PRJ_CALLBACK_DATA
            {
                NamespaceVirtualizationContext = FindContext(instance),
                CommandId = System.Threading.Interlocked.Increment(ref _commandId),
                DataStreamId = streamId,
                FilePathName = relativePath,
                TriggeringProcessId = System.Diagnostics.Process.GetCurrentProcess().Id,
                TriggeringProcessImageFileName = "stand-in",
                InstanceContext = instance.InstanceContext,
            };
            data.Size = Marshal.SizeOf(data);
            data.VersionInfo = Marshal.AllocHGlobal(VersionInfoSize);
            var ptr = Marshal.AllocHGlobal(data.Size);
            try
            {
                Marshal.Copy(versionInfo ?? new byte[VersionInfoSize], 0, data.VersionInfo, VersionInfoSize);
                Marshal.StructureToPtr(data, ptr, false);
                return callback(ptr);
            }
            finally
            {
                Marshal.DestroyStructure<PRJ_CALLBACK_DATA>(ptr);
                Marshal.FreeHGlobal(ptr);
                Marshal.FreeHGlobal(data.VersionInfo);
            }
        }

        // Calls a callback of the provider through its function pointer (Mono gives back the managed delegate itself from
        // GetDelegateForFunctionPointer, not one of another type), as native code does: its arguments are pointers or integers.
        private static int CallBack(IntPtr callback, IntPtr a1, IntPtr a2 = default, IntPtr a3 = default, IntPtr a4 = default, IntPtr a5 = default) => Caller.Call(callback, a1, a2, a3, a4, a5);

        private static class Caller // not an export: outside the class's delegate fields
        {
            public static readonly Func<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, int> Call = MakeCaller();
        }

        private static Func<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, int> MakeCaller()
        {
            var args = new[] { typeof(IntPtr), typeof(IntPtr), typeof(IntPtr), typeof(IntPtr), typeof(IntPtr) };
            var method = new DynamicMethod("CallProviderCallback", typeof(int), new[] { typeof(IntPtr) }.Concat(args).ToArray(), typeof(ProjectedFSLib).Module);
            var il = method.GetILGenerator();
            for (short i = 1; i <= args.Length; i++)
            {
                il.Emit(OpCodes.Ldarg, i);
            }
            il.Emit(OpCodes.Ldarg_0);
            il.EmitCalli(OpCodes.Calli, CallingConvention.Winapi, typeof(int), args);
            il.Emit(OpCodes.Ret);
            return (Func<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, int>)method.CreateDelegate(typeof(Func<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, int>));
        }

        private static void Check(int hr)
        {
            if (hr != 0)
                throw new COMException("The provider's callback failed", hr);
        }

        // PRJ_FILE_BASIC_INFO: BOOLEAN IsDirectory, INT64 FileSize at 8, four times at 16..47, UINT32 FileAttributes at 48
        private static Entry ReadBasicInfo(string name, IntPtr info) => new Entry
        {
            Name = name,
            IsDirectory = Marshal.ReadByte(info) != 0,
            Size = Marshal.ReadInt64(info, 8),
            Attributes = Marshal.ReadInt32(info, 48),
        };

        private static Instance Find(IntPtr context)
        {
            lock (_instances)
            {
                _instances.TryGetValue(context, out var instance);
                return instance;
            }
        }

        private static IntPtr FindContext(Instance instance)
        {
            lock (_instances)
            {
                foreach (var pair in _instances)
                {
                    if (pair.Value == instance)
                        return pair.Key;
                }
            }
            return IntPtr.Zero;
        }

        private static Instance FindByRoot(string root)
        {
            lock (_instances)
            {
                foreach (var instance in _instances.Values)
                {
                    if (string.Equals(instance.Root, root, StringComparison.OrdinalIgnoreCase))
                        return instance;
                }
            }
            throw new InvalidOperationException("No virtualization started at " + root);
        }
    }
}
