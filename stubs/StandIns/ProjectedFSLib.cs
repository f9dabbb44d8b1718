// Stands in for Windows' Projected File System (ProjectedFSLib.dll and its filter driver): the exports
// that a provider calls to start and stop virtualizing, to answer enumeration, placeholder and file
// data requests, to update and delete placeholders, and the requests themselves. Windows makes these
// requests when a program lists a folder, reads, writes, renames or deletes a file under the
// virtualization root; here Enumerate, Read, Write, Rename and Delete make them, calling the provider's
// callbacks as ProjFS does (notifications as the provider's mappings and answers ask), and check the
// provider's answers the way ProjFS does (file data written from aligned buffers, in whole alignment
// units except at the end of the file). The files under the root are kept in memory: placeholders,
// full files that programs wrote and tombstones of deleted ones.
using System;
using System.Collections.Generic;
using System.IO;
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
        private const int ERROR_FILE_SYSTEM_VIRTUALIZATION_INVALID_OPERATION = unchecked((int)0x80070181);
        // PRJ_FILE_STATE
        private const int Placeholder = 1, Hydrated = 2, Dirty = 4, Full = 8, Tombstone = 16;
        // PRJ_NOTIFICATION
        private const int Opened = 2, NewFileCreated = 4, Overwritten = 8, PreDelete = 16, PreRename = 32, Renamed = 128,
            ClosedNoModification = 512, ClosedModified = 1024, ClosedDeleted = 2048, PreConvertToFull = 4096;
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
            public int State; // PRJ_FILE_STATE
            public byte[] Content; // a full file's
        }

        private sealed class Instance
        {
            public string Root;
            public IntPtr InstanceContext;
            public IntPtr[] Callbacks; // PRJ_CALLBACKS, in its order
            public Guid Id = Guid.NewGuid();
            public int Flags; // PRJ_STARTVIRTUALIZING_FLAGS
            public readonly List<KeyValuePair<string, int>> Mappings = new List<KeyValuePair<string, int>>(); // notification roots and masks
            public readonly HashSet<string> NegativePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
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
        private delegate int DeleteFileFn(IntPtr namespaceVirtualizationContext, string destinationFileName, int updateFlags, out int failureReason);
        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate int UpdateFileIfNeededFn(IntPtr namespaceVirtualizationContext, string destinationFileName, IntPtr placeholderInfo, int placeholderInfoSize, int updateFlags, out int failureReason);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int ClearNegativePathCacheFn(IntPtr namespaceVirtualizationContext, out int totalEntryNumber);
        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate int GetOnDiskFileStateFn(string destinationFileName, out int fileState);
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

            // PRJ_STARTVIRTUALIZING_OPTIONS: Flags, then the PRJ_NOTIFICATION_MAPPINGs (mask, root) at 16 and their count at 24
            var mappings = options == IntPtr.Zero ? IntPtr.Zero : Marshal.ReadIntPtr(options, 16);
            for (int i = 0; mappings != IntPtr.Zero && i < Marshal.ReadInt32(options, 24); i++)
            {
                instance.Mappings.Add(new KeyValuePair<string, int>(Marshal.PtrToStringUni(Marshal.ReadIntPtr(mappings, i * 16 + 8)), Marshal.ReadInt32(mappings, i * 16)));
            }
            if (instance.Mappings.Count == 0) // ProjFS's default without mappings
            {
                instance.Mappings.Add(new KeyValuePair<string, int>("", Opened | NewFileCreated | Overwritten));
            }
            instance.Flags = options == IntPtr.Zero ? 0 : Marshal.ReadInt32(options);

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

            instance.Placeholders[name] = ReadPlaceholder(name, info);
            return 0;
        };

        private static readonly DeleteFileFn PrjDeleteFile = (IntPtr context, string name, int flags, out int cause) =>
        {
            cause = 0;
            var instance = Find(context);
            if (instance == null || name == null)
                return E_INVALIDARG;

            if (!instance.Placeholders.TryGetValue(name, out var entry))
                return ERROR_FILE_NOT_FOUND;

            cause = Blocked(entry, flags);
            if (cause != 0)
                return ERROR_FILE_SYSTEM_VIRTUALIZATION_INVALID_OPERATION;

            instance.Placeholders.Remove(name);
            return 0;
        };

        // a placeholder of another version takes the new one's place, back to a placeholder without data
        private static readonly UpdateFileIfNeededFn PrjUpdateFileIfNeeded = (IntPtr context, string name, IntPtr info, int size, int flags, out int cause) =>
        {
            cause = 0;
            var instance = Find(context);
            if (instance == null || name == null || size < PlaceholderVersionOffset + VersionInfoSize)
                return E_INVALIDARG;

            if (!instance.Placeholders.TryGetValue(name, out var entry))
                return ERROR_FILE_NOT_FOUND;

            var placeholder = ReadPlaceholder(name, info);
            if (entry.VersionInfo != null && entry.VersionInfo.SequenceEqual(placeholder.VersionInfo))
                return 0;

            cause = Blocked(entry, flags);
            if (cause != 0)
                return ERROR_FILE_SYSTEM_VIRTUALIZATION_INVALID_OPERATION;

            instance.Placeholders[name] = placeholder;
            return 0;
        };

        private static readonly ClearNegativePathCacheFn PrjClearNegativePathCache = (IntPtr context, out int count) =>
        {
            count = 0;
            var instance = Find(context);
            if (instance == null)
                return E_INVALIDARG;

            count = instance.NegativePaths.Count;
            instance.NegativePaths.Clear();
            return 0;
        };

        private static readonly GetOnDiskFileStateFn PrjGetOnDiskFileState = (string path, out int state) =>
        {
            state = 0;
            lock (_instances)
            {
                foreach (var instance in _instances.Values)
                {
                    var root = instance.Root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    if (path != null && path.StartsWith(root, StringComparison.OrdinalIgnoreCase) && instance.Placeholders.TryGetValue(path.Substring(root.Length).Replace('/', '\\'), out var entry))
                    {
                        state = entry.State;
                        return 0;
                    }
                }
            }
            return ERROR_FILE_NOT_FOUND;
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
            relativePath = relativePath.Replace('/', '\\'); // as ProjFS gives paths
            if (relativePath.Length > 0 && PlaceholderOf(instance, relativePath) == null)
                throw new DirectoryNotFoundException("No folder " + relativePath + " under the root");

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
        /// A file that a program wrote is read as it wrote it.
        /// </summary>
        public static byte[] Read(string root, string relativePath, long byteOffset = 0, int length = -1)
        {
            var instance = FindByRoot(root);
            var entry = PlaceholderOf(instance, relativePath = relativePath.Replace('/', '\\'));
            if (entry == null || entry.Content != null)
                return entry?.Content;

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
            entry.State = Hydrated;
            return bytes;
        }

        /// <summary>
        /// A program writes a file under the root, making it or writing over it: ProjFS notifies the provider that the
        /// placeholder is about to become a full file, that the file was made or overwritten, and that its handle closed.
        /// </summary>
        public static void Write(string root, string relativePath, byte[] content)
        {
            var instance = FindByRoot(root);
            var entry = PlaceholderOf(instance, relativePath = relativePath.Replace('/', '\\'));
            var mask = Mask(instance, relativePath);
            if (entry != null && entry.State != Full)
                Check(Notify(instance, ref mask, relativePath, entry, PreConvertToFull));

            var file = instance.Placeholders[relativePath] = new Entry { Name = relativePath, Size = content.Length, Attributes = 0x80, State = Full, Content = content };
            Notify(instance, ref mask, relativePath, file, entry == null ? NewFileCreated : Overwritten);
            Notify(instance, ref mask, relativePath, file, ClosedModified);
        }

        /// <summary>A program renames a file under the root: ProjFS notifies the provider as it opens it, before and after the rename, and as its handle closes.</summary>
        public static void Rename(string root, string relativePath, string newRelativePath)
        {
            var instance = FindByRoot(root);
            var entry = Open(instance, relativePath = relativePath.Replace('/', '\\'), out var mask);
            newRelativePath = newRelativePath.Replace('/', '\\');
            Check(Notify(instance, ref mask, relativePath, entry, PreRename, newRelativePath));

            instance.Placeholders[relativePath] = new Entry { Name = relativePath, State = Tombstone };
            entry.Name = newRelativePath;
            instance.Placeholders[newRelativePath] = entry;
            Notify(instance, ref mask, relativePath, entry, Renamed, newRelativePath);
            Notify(instance, ref mask, newRelativePath, entry, ClosedNoModification);
        }

        /// <summary>A program deletes a file under the root: ProjFS notifies the provider as it opens it, before the delete, and as its handle closes, leaving a tombstone.</summary>
        public static void Delete(string root, string relativePath)
        {
            var instance = FindByRoot(root);
            var entry = Open(instance, relativePath = relativePath.Replace('/', '\\'), out var mask);
            Check(Notify(instance, ref mask, relativePath, entry, PreDelete));

            instance.Placeholders[relativePath] = new Entry { Name = relativePath, State = Tombstone };
            Notify(instance, ref mask, relativePath, entry, ClosedDeleted);
        }

        // The file or folder at a path as a program that opens it finds it: a placeholder, file or tombstone (null) under the root, else the
        // provider is asked for its placeholder (after its folder's), as ProjFS does; null if there is none, or when the negative path
        // cache (PRJ_FLAG_USE_NEGATIVE_PATH_CACHE) remembers that the provider had none.
        private static Entry PlaceholderOf(Instance instance, string relativePath)
        {
            var index = relativePath.LastIndexOf('\\');
            if (index >= 0 && PlaceholderOf(instance, relativePath.Substring(0, index)) == null)
                return null;

            if (!instance.Placeholders.TryGetValue(relativePath, out var entry))
            {
                if (instance.NegativePaths.Contains(relativePath))
                    return null;

                var hr = Call(instance, relativePath, Guid.Empty, data => CallBack(instance.Callbacks[3], data));
                if (hr == ERROR_FILE_NOT_FOUND)
                {
                    if ((instance.Flags & 1) != 0)
                        instance.NegativePaths.Add(relativePath);
                    return null;
                }

                Check(hr);
                if (!instance.Placeholders.TryGetValue(relativePath, out entry))
                    throw new InvalidOperationException("The provider wrote no placeholder for " + relativePath);
            }
            return entry.State == Tombstone ? null : entry;
        }

        // a program opens an existing file: the file opened notification; gives the handle's notification mask
        private static Entry Open(Instance instance, string relativePath, out int mask)
        {
            var entry = PlaceholderOf(instance, relativePath) ?? throw new FileNotFoundException("No file " + relativePath + " under the root");
            mask = Mask(instance, relativePath);
            Notify(instance, ref mask, relativePath, entry, Opened);
            return entry;
        }

        // the notifications that the mapping nearest to a path asks for
        private static int Mask(Instance instance, string relativePath) => instance.Mappings
            .Where(m => m.Key.Length == 0 || relativePath.Equals(m.Key, StringComparison.OrdinalIgnoreCase) || relativePath.StartsWith(m.Key + "\\", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(m => m.Key.Length).Select(m => m.Value).FirstOrDefault();

        // Sends a notification if the handle's mask has it. PRJ_NOTIFICATION_PARAMETERS: after a file is opened, made, overwritten or
        // renamed the provider answers the handle's new mask there (0 or PRJ_NOTIFY_USE_EXISTING_MASK keeps it); a deleted file's tells
        // whether it was modified. Gives the provider's answer, which fails the operation of a PRE_ notification.
        private static int Notify(Instance instance, ref int mask, string relativePath, Entry entry, int notification, string destination = null)
        {
            if ((mask & notification) == 0)
                return 0;

            var parameters = Marshal.AllocHGlobal(4);
            var destinationName = destination == null ? IntPtr.Zero : Marshal.StringToHGlobalUni(destination);
            try
            {
                Marshal.WriteInt32(parameters, notification == ClosedDeleted && (entry.State & (Dirty | Full)) != 0 ? 1 : 0);
                var hr = Call(instance, relativePath, Guid.Empty, data => CallBack(instance.Callbacks[6], data, new IntPtr(entry.IsDirectory ? 1 : 0), new IntPtr(notification), destinationName, parameters), entry.VersionInfo);
                var answer = Marshal.ReadInt32(parameters);
                if ((notification & (Opened | NewFileCreated | Overwritten | Renamed)) != 0 && answer != 0 && answer != -1)
                    mask = answer;
                return hr;
            }
            finally
            {
                Marshal.FreeHGlobal(parameters);
                Marshal.FreeHGlobal(destinationName);
            }
        }

        // PRJ_PLACEHOLDER_INFO: the basic info, then the version at PlaceholderVersionOffset
        private static Entry ReadPlaceholder(string name, IntPtr info)
        {
            var entry = ReadBasicInfo(name, info);
            entry.VersionInfo = new byte[VersionInfoSize];
            Marshal.Copy(info + PlaceholderVersionOffset, entry.VersionInfo, 0, VersionInfoSize);
            entry.State = Placeholder;
            return entry;
        }

        // PRJ_UPDATE_FAILURE_CAUSES of a file that PrjDeleteFile or PrjUpdateFileIfNeeded may not change without the PRJ_UPDATE_TYPES that allow it
        private static int Blocked(Entry entry, int updateFlags) =>
            ((entry.State & (Dirty | Full)) != 0 && (updateFlags & 2) == 0 ? 2 : 0) |
            (entry.State == Tombstone && (updateFlags & 4) == 0 ? 4 : 0) |
            ((entry.Attributes & 1) != 0 && (updateFlags & 32) == 0 ? 8 : 0);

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
