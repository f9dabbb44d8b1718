// Stands in for kernel32's file system exports that the synchronization's local folder end point
// (FileSystemEntry, FileSystemVolume, LocalFileSystemWatcher) calls: handles opened by path or by
// file id, file information by handle (basic, standard, attribute tag, storage, id, directory
// listing; set: basic, rename), final path, attributes, volumes, and directory change reads completed through
// BindIoCompletionCallback (cancelled, and waited for by GetOverlappedResult). The work is done on the
// Linux file system: paths as the library passes
// them ("\\?\" prefix, backslashes) are turned into Linux paths here, a volume is a mounted device
// (its GUID made from the device number, its serial number the device number), a file id is the
// inode number with, as NTFS's sequence number, 16 bits of the file's birth time in its top bits (an
// inode number given again to a new file makes another id), and directory changes are found by
// comparing snapshots of the watched tree (a file that appears with content is reported added, then
// modified, as Windows reports the write that gave it its content).
// Also stands in for the file kernel32.dll of the Windows system directory, whose version resource
// WindowsUtilities.KernelVersion reads: made when the stand-ins are installed, with the Linux
// kernel's release as file version (Mono's system directory is "", so it goes in the current one).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Mono.Unix.Native;

namespace StandIns
{
    [StandInFor("kernel32")]
    internal static class Kernel32FileSystem
    {
        private const int ERROR_FILE_NOT_FOUND = 2, ERROR_PATH_NOT_FOUND = 3, ERROR_ACCESS_DENIED = 5, ERROR_INVALID_HANDLE = 6;
        private const int ERROR_NO_MORE_FILES = 18, ERROR_FILE_EXISTS = 80, ERROR_INVALID_PARAMETER = 87, ERROR_INSUFFICIENT_BUFFER = 122;
        private const int ERROR_ALREADY_EXISTS = 183;
        private const int ERROR_OPERATION_ABORTED = 995;
        private const int CREATE_NEW = 1, CREATE_ALWAYS = 2, OPEN_EXISTING = 3, OPEN_ALWAYS = 4, TRUNCATE_EXISTING = 5;
        private const int FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
        private const int FILE_ATTRIBUTE_READONLY = 0x1, FILE_ATTRIBUTE_HIDDEN = 0x2, FILE_ATTRIBUTE_DIRECTORY = 0x10;
        private const int FILE_ATTRIBUTE_NORMAL = 0x80, FILE_ATTRIBUTE_REPARSE_POINT = 0x400;
        private const uint IO_REPARSE_TAG_SYMLINK = 0xA000000C;
        private const long EpochFileTime = 116444736000000000; // 1970-01-01 as a FILETIME
        // FILE_INFO_BY_HANDLE_CLASS
        private const int FileBasicInfo = 0, FileStandardInfo = 1, FileAttributeTagInfo = 9, FileStorageInfo = 16, FileIdInfo = 18, FileIdExtdDirectoryInfo = 19;
        // FILE_ACTION
        private const int ADDED = 1, REMOVED = 2, MODIFIED = 3, RENAMED_OLD = 4, RENAMED_NEW = 5;
        // NotifyFilters
        private const int NOTIFY_FILE_NAME = 1, NOTIFY_DIR_NAME = 2, NOTIFY_ATTRIBUTES = 4, NOTIFY_SIZE = 8, NOTIFY_LAST_WRITE = 16;
        private const string VolumePrefix = @"\\?\Volume{";

        private sealed class Handle
        {
            public long Value;
            public bool IsFile;             // a Mono file handle (so the library's FileStream can use it), checked against Inode
            public ulong Inode;
            public string Path;          // null for a volume or volume enumeration handle
            public ulong Device;
            public Queue<string> Listing;  // directory names still to return, made on the first listing call
            public int VolumeIndex;         // FindNextVolume position
            public Watch Watch;
            public IntPtr Completion;       // BindIoCompletionCallback's routine
        }

        private sealed class Node
        {
            public ulong Inode;             // the file id (FileId)
            public ulong ParentInode;
            public Stat Stat;
        }

        private sealed class Watch
        {
            public readonly object Lock = new object();
            public Dictionary<string, Node> Snapshot; // relative path -> node
            public readonly List<byte[]> Records = new List<byte[]>();
            public IntPtr Buffer, Overlapped;
            public int BufferLength, Filter;
            public bool Subtree, Pending;
            public int Generation;           // changed by a cancel or a close: a completion queued before is not delivered
            public int Error, Bytes;         // the last completed read's result, which GetOverlappedResult gives
            public Timer Timer;
        }

        private static readonly string _systemFile = WriteSystemFile();

        private static string WriteSystemFile()
        {
            var path = Path.GetFullPath(Path.Combine(Environment.SystemDirectory, "kernel32.dll"));
            if (File.Exists(path) || Syscall.uname(out var uname) != 0)
                return path;
            var numbers = uname.release.Split('.', '-').Select(p => int.TryParse(p, out var n) ? n : -1).TakeWhile(n => n >= 0).Concat(new[] { 0, 0, 0, 0 }).Take(4).ToArray();
            var version = string.Join(".", numbers);
            var directory = Path.GetDirectoryName(path);
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new System.Reflection.AssemblyName("kernel32") { Version = new Version(version) }, AssemblyBuilderAccess.Save, directory);
            assembly.SetCustomAttribute(new CustomAttributeBuilder(typeof(System.Reflection.AssemblyFileVersionAttribute).GetConstructor(new[] { typeof(string) }), new object[] { version }));
            assembly.DefineVersionInfoResource();
            assembly.DefineDynamicModule("kernel32.dll", "kernel32.dll");
            assembly.Save("kernel32.dll");
            return path;
        }

        private static readonly ConcurrentDictionary<long, Handle> _handles = new ConcurrentDictionary<long, Handle>();
        private static readonly ConcurrentDictionary<ulong, string> _pathsByInode = new ConcurrentDictionary<ulong, string>();
        private static long _lastHandle = 0x1000;

        /// <summary>Opens a handle to an object that only CloseHandle uses (a process token...).</summary>
        internal static IntPtr AddObject() => Add(new Handle());

        internal static bool CloseObject(IntPtr handle) => CloseHandle(handle);

        private static IntPtr Add(Handle handle)
        {
            var value = Interlocked.Increment(ref _lastHandle);
            handle.Value = value;
            _handles[value] = handle;
            return new IntPtr(value);
        }

        // for the stand-ins of Kernel32.FileSystemEntry.cs: a handle's path as opened, a volume's device and GUID path
        internal static string PathOf(IntPtr handle) => Get(handle)?.Path;
        internal static bool TryParseVolumeName(string path, out ulong device) => TryParseVolume(path, out device);
        internal static string VolumeNameOf(ulong device) => VolumeName(device);
        internal static void Remember(string path) => TryStat(path, false, out _);

        private static Handle Get(IntPtr handle)
        {
            if (!_handles.TryGetValue(handle.ToInt64(), out var h))
                return null;
            // a file handle closed by a FileStream of the library may have been given again by Mono to another file
            if (h.IsFile && (Syscall.fstat((int)handle.ToInt64(), out var stat) != 0 || stat.st_ino != h.Inode))
            {
                _handles.TryRemove(handle.ToInt64(), out _);
                return null;
            }
            return h;
        }

        // Files opened for reading or writing get a Mono file handle, which the library wraps in a FileStream.
        private static IntPtr OpenFile(string path, int access, int share, int disposition)
        {
            const int GENERIC_READ = unchecked((int)0x80000000), GENERIC_WRITE = 0x40000000;
            var fileAccess = ((access & GENERIC_READ) != 0 ? FileAccess.Read : 0) | ((access & GENERIC_WRITE) != 0 ? FileAccess.Write : 0);
            var mode = disposition == CREATE_NEW ? FileMode.CreateNew : disposition == CREATE_ALWAYS ? FileMode.Create : disposition == OPEN_ALWAYS ? FileMode.OpenOrCreate
                : disposition == TRUNCATE_EXISTING ? FileMode.Truncate : FileMode.Open;
            FileStream stream;
            try
            {
                stream = new FileStream(path, mode, fileAccess, (FileShare)(share & 7));
            }
            catch (FileNotFoundException) { return Fail(ERROR_FILE_NOT_FOUND, new IntPtr(-1)); }
            catch (DirectoryNotFoundException) { return Fail(ERROR_PATH_NOT_FOUND, new IntPtr(-1)); }
            catch (UnauthorizedAccessException) { return Fail(ERROR_ACCESS_DENIED, new IntPtr(-1)); }
            catch (IOException) { return Fail(32 /* ERROR_SHARING_VIOLATION */, new IntPtr(-1)); }
            var handle = stream.SafeFileHandle.DangerousGetHandle();
            stream.SafeFileHandle.SetHandleAsInvalid(); // the handle now belongs to the caller
            GC.SuppressFinalize(stream);
            TryStat(path, true, out var stat);
            _handles[handle.ToInt64()] = new Handle { Value = handle.ToInt64(), IsFile = true, Inode = stat.st_ino, Path = path, Device = stat.st_dev };
            return handle;
        }

        private static T Fail<T>(int error, T result)
        {
            StandIn.SetLastError(error);
            return result;
        }

        private static bool TryStat(string path, bool followLinks, out Stat stat)
        {
            var ok = (followLinks ? Syscall.stat(path, out stat) : Syscall.lstat(path, out stat)) == 0;
            if (ok)
            {
                _pathsByInode[stat.st_ino] = path;
            }
            return ok;
        }

        private static bool IsDirectory(Stat stat) => (stat.st_mode & FilePermissions.S_IFMT) == FilePermissions.S_IFDIR;

        /// <summary>
        /// Windows stores attributes as flags of the file. Here they are derived from the stat:
        /// hidden means the name starts with a dot, read-only means the owner has no write bit, and
        /// reparse point means a symbolic link. Archive, system and the other flags never appear.
        /// </summary>
        private static int Attributes(string path, Stat stat)
        {
            var attributes = 0;
            if (IsDirectory(stat)) attributes |= FILE_ATTRIBUTE_DIRECTORY;
            if ((stat.st_mode & FilePermissions.S_IFMT) == FilePermissions.S_IFLNK) attributes |= FILE_ATTRIBUTE_REPARSE_POINT;
            if (Path.GetFileName(path).StartsWith(".", StringComparison.Ordinal)) attributes |= FILE_ATTRIBUTE_HIDDEN;
            if ((stat.st_mode & FilePermissions.S_IWUSR) == 0) attributes |= FILE_ATTRIBUTE_READONLY;
            return attributes == 0 ? FILE_ATTRIBUTE_NORMAL : attributes;
        }

        private static long FileTime(long seconds, long nanoseconds) => EpochFileTime + seconds * 10000000 + nanoseconds / 100;

        // Linux keeps no creation time in stat: the earlier of the modification and status change times stands for it.
        private static long CreationTime(Stat s) => Math.Min(FileTime(s.st_mtime, s.st_mtime_nsec), FileTime(s.st_ctime, s.st_ctime_nsec));

        private static long Size(Stat s) => IsDirectory(s) ? 0 : s.st_size;

        private static void WriteFileId(IntPtr at, ulong id)
        {
            Marshal.WriteInt64(at, (long)id);
            Marshal.WriteInt64(at + 8, 0);
        }

        internal static ulong FileId(string path, Stat stat, bool followLinks)
        {
            // statx(AT_FDCWD, path, AT_SYMLINK_NOFOLLOW unless following, STATX_BTIME): stx_mask at 0, stx_btime at 80 (seconds) and 88 (nanoseconds)
            var statx = new byte[256];
            var sequence = 0L;
            if (Statx(-100, path, followLinks ? 0 : 0x100, 0x800, statx) == 0 && (BitConverter.ToUInt32(statx, 0) & 0x800) != 0)
                sequence = BitConverter.ToInt64(statx, 80) * 1000000000 + BitConverter.ToUInt32(statx, 88);
            sequence ^= sequence >> 16 ^ sequence >> 32 ^ sequence >> 48;
            return (stat.st_ino & 0xFFFFFFFFFFFF) | (ulong)(ushort)sequence << 48;
        }

        [DllImport("libc", EntryPoint = "statx")]
        private static extern int Statx(int directory, string path, int flags, uint mask, byte[] statx);

        // --- volumes: the mounted devices, from /proc/self/mountinfo ---

        private static List<KeyValuePair<ulong, string>> Volumes() // device, file system type
        {
            var volumes = new List<KeyValuePair<ulong, string>>();
            foreach (var line in File.ReadAllLines("/proc/self/mountinfo"))
            {
                var fields = line.Split(' ');
                var dash = Array.IndexOf(fields, "-");
                var mountPoint = fields[4].Replace("\\040", " ");
                if (dash < 0 || Syscall.stat(mountPoint, out var stat) != 0 || volumes.Any(v => v.Key == stat.st_dev))
                    continue;
                volumes.Add(new KeyValuePair<ulong, string>(stat.st_dev, fields[dash + 1]));
            }
            return volumes;
        }

        private static string VolumeName(ulong device)
        {
            var bytes = new byte[16];
            BitConverter.GetBytes(device).CopyTo(bytes, 0);
            Encoding.ASCII.GetBytes("LinuxDev").CopyTo(bytes, 8);
            return VolumePrefix + new Guid(bytes).ToString("D") + @"}\";
        }

        private static bool TryParseVolume(string path, out ulong device)
        {
            device = 0;
            if (!path.StartsWith(VolumePrefix, StringComparison.OrdinalIgnoreCase) || path.Length < VolumePrefix.Length + 37)
                return false;
            if (!Guid.TryParse(path.Substring(VolumePrefix.Length, 36), out var guid))
                return false;
            device = BitConverter.ToUInt64(guid.ToByteArray(), 0);
            return true;
        }

        private static void WriteString(IntPtr buffer, int capacity, string value)
        {
            var chars = (value + "\0").ToCharArray();
            Marshal.Copy(chars, 0, buffer, Math.Min(chars.Length, capacity));
        }

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate IntPtr FindFirstVolumeFn(IntPtr volumeName, int length);
        private static readonly FindFirstVolumeFn FindFirstVolume = (volumeName, length) =>
        {
            var handle = new Handle();
            var volumes = Volumes();
            if (volumes.Count == 0)
                return Fail(ERROR_NO_MORE_FILES, new IntPtr(-1));
            WriteString(volumeName, length, VolumeName(volumes[0].Key));
            handle.VolumeIndex = 1;
            return Add(handle);
        };

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate bool FindNextVolumeFn(IntPtr find, IntPtr volumeName, int length);
        private static readonly FindNextVolumeFn FindNextVolume = (find, volumeName, length) =>
        {
            var handle = Get(find);
            if (handle == null)
                return Fail(ERROR_INVALID_HANDLE, false);
            var volumes = Volumes();
            if (handle.VolumeIndex >= volumes.Count)
                return Fail(ERROR_NO_MORE_FILES, false);
            WriteString(volumeName, length, VolumeName(volumes[handle.VolumeIndex++].Key));
            return true;
        };

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate bool FindVolumeCloseFn(IntPtr find);
        private static readonly FindVolumeCloseFn FindVolumeClose = find => _handles.TryRemove(find.ToInt64(), out _) || Fail(ERROR_INVALID_HANDLE, false);

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate bool GetVolumeInformationFn(string rootPathName, IntPtr volumeName, int volumeNameSize, out int serialNumber,
            out int maximumComponentLength, out int fileSystemFlags, IntPtr fileSystemName, int fileSystemNameSize);
        private static readonly GetVolumeInformationFn GetVolumeInformation = (string root, IntPtr volumeName, int volumeNameSize, out int serialNumber,
            out int maximumComponentLength, out int fileSystemFlags, IntPtr fileSystemName, int fileSystemNameSize) =>
        {
            serialNumber = maximumComponentLength = fileSystemFlags = 0;
            if (!TryParseVolume(root, out var device))
            {
                if (!TryStat(Paths.ToLinux(root), true, out var stat))
                    return Fail(ERROR_PATH_NOT_FOUND, false);
                device = stat.st_dev;
            }
            var volume = Volumes().FirstOrDefault(v => v.Key == device);
            if (volume.Value == null)
                return Fail(ERROR_PATH_NOT_FOUND, false);
            // Windows reports the volume's own label, serial number and file system flags. Here
            // the serial number is the device number cut to 32 bits, the label is always empty,
            // and the maximum component length is fixed at 255. Only the two case flags are set.
            serialNumber = (int)device;
            maximumComponentLength = 255;
            fileSystemFlags = 0x3; // FILE_CASE_SENSITIVE_SEARCH | FILE_CASE_PRESERVED_NAMES
            if (volumeName != IntPtr.Zero) WriteString(volumeName, volumeNameSize, string.Empty);
            if (fileSystemName != IntPtr.Zero) WriteString(fileSystemName, fileSystemNameSize, volume.Value);
            return true;
        };

        // --- handles ---

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate IntPtr CreateFileFn(string fileName, int desiredAccess, int shareMode, IntPtr securityAttributes, int creationDisposition, int flagsAndAttributes, IntPtr templateFile);
        private static readonly CreateFileFn CreateFile = (fileName, desiredAccess, shareMode, securityAttributes, creationDisposition, flagsAndAttributes, templateFile) =>
        {
            if (fileName == null)
                return Fail(ERROR_INVALID_PARAMETER, new IntPtr(-1));
            if (TryParseVolume(fileName, out var device))
                return Add(new Handle { Device = device });

            var path = Paths.ToLinux(fileName);
            var followLinks = (flagsAndAttributes & FILE_FLAG_OPEN_REPARSE_POINT) == 0;
            var exists = TryStat(path, followLinks, out var stat);
            // A read or write access to a file opens it for real. Any other open, including a
            // directory opened without FILE_FLAG_BACKUP_SEMANTICS (which Windows requires), gives
            // a handle that only remembers the path and device. Security attributes, the template
            // file and every flag except FILE_FLAG_OPEN_REPARSE_POINT are ignored.
            if ((desiredAccess & unchecked((int)0xC0000000)) != 0 && !(exists && IsDirectory(stat)))
                return OpenFile(path, desiredAccess, shareMode, creationDisposition);
            if (exists && creationDisposition == CREATE_NEW)
                return Fail(ERROR_FILE_EXISTS, new IntPtr(-1));
            if (!exists)
            {
                if (creationDisposition == OPEN_EXISTING || creationDisposition == TRUNCATE_EXISTING)
                    return Fail(Directory.Exists(Path.GetDirectoryName(path) ?? "/") ? ERROR_FILE_NOT_FOUND : ERROR_PATH_NOT_FOUND, new IntPtr(-1));
                try
                {
                    File.Create(path).Dispose();
                }
                catch (UnauthorizedAccessException)
                {
                    return Fail(ERROR_ACCESS_DENIED, new IntPtr(-1));
                }
                catch (IOException)
                {
                    return Fail(ERROR_PATH_NOT_FOUND, new IntPtr(-1));
                }
                TryStat(path, followLinks, out stat);
            }
            else if (!IsDirectory(stat) && (creationDisposition == CREATE_ALWAYS || creationDisposition == TRUNCATE_EXISTING))
            {
                File.WriteAllBytes(path, new byte[0]);
            }
            var handle = Add(new Handle { Path = path, Device = stat.st_dev });
            // CREATE_ALWAYS and OPEN_ALWAYS tell that the file was there
            return exists && (creationDisposition == CREATE_ALWAYS || creationDisposition == OPEN_ALWAYS) ? Fail(ERROR_ALREADY_EXISTS, handle) : handle;
        };

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate bool CloseHandleFn(IntPtr handle);
        private static readonly CloseHandleFn CloseHandle = handle =>
        {
            var h = Get(handle);
            if (h == null || !_handles.TryRemove(handle.ToInt64(), out _))
                return Fail(ERROR_INVALID_HANDLE, false);
            if (h.IsFile)
            {
                new Microsoft.Win32.SafeHandles.SafeFileHandle(handle, true).Dispose();
            }
            if (h.Watch != null)
            {
                lock (h.Watch.Lock)
                {
                    h.Watch.Timer?.Dispose();
                    h.Watch.Pending = false;
                    h.Watch.Generation++;
                }
            }
            return true;
        };

        // The FILE_ID_DESCRIPTOR's id (after dwSize and Type) holds the inode number in its first 8 bytes.
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate IntPtr OpenFileByIdFn(IntPtr volumeHint, IntPtr fileId, int desiredAccess, int shareMode, IntPtr securityAttributes, int flagsAndAttributes);
        private static readonly OpenFileByIdFn OpenFileById = (volumeHint, fileId, desiredAccess, shareMode, securityAttributes, flagsAndAttributes) =>
        {
            var volume = Get(volumeHint);
            if (volume == null)
                return Fail(ERROR_INVALID_HANDLE, new IntPtr(-1));
            var path = FindById(volume.Device, (ulong)Marshal.ReadInt64(fileId + 8));
            if (path == null)
                return Fail(ERROR_INVALID_PARAMETER, new IntPtr(-1));
            if ((desiredAccess & unchecked((int)0xC0000000)) != 0 && !Directory.Exists(path))
                return OpenFile(path, desiredAccess, shareMode, OPEN_EXISTING);
            return Add(new Handle { Path = path, Device = volume.Device });
        };

        // Paths are remembered by inode when seen; a stale one is looked for again under the watched trees.
        private static string FindById(ulong device, ulong id)
        {
            var inode = id & 0xFFFFFFFFFFFF;
            bool Matches(string candidate) => candidate != null && Syscall.lstat(candidate, out var s) == 0 && (s.st_ino & 0xFFFFFFFFFFFF) == inode && s.st_dev == device && FileId(candidate, s, false) == id;
            if (_pathsByInode.TryGetValue(inode, out var path) && Matches(path))
                return path;
            foreach (var root in _handles.Values.Where(h => h.Watch != null).Select(h => h.Path).Distinct())
            {
                if (Matches(root))
                    return root;
                foreach (var child in Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories))
                {
                    if (Matches(child))
                    {
                        _pathsByInode[inode] = child;
                        return child;
                    }
                }
            }
            return null;
        }

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int GetFinalPathNameByHandleFn(IntPtr file, IntPtr filePath, int filePathLength, int flags);
        private static readonly GetFinalPathNameByHandleFn GetFinalPathNameByHandle = (file, filePath, filePathLength, flags) =>
        {
            var handle = Get(file);
            if (handle?.Path == null)
                return Fail(ERROR_INVALID_HANDLE, 0);
            var path = RealPath(handle.Path);
            // Unlike Windows, which gives a "\\?\"-prefixed path by default, the result is the
            // Linux path resolved by realpath. The flags are ignored, so no VOLUME_NAME_* or
            // FILE_NAME_* form is ever produced. As on Windows, a buffer that is too small gets
            // back the length needed, counting the null character.
            if (filePath == IntPtr.Zero || filePathLength <= path.Length)
                return path.Length + 1;
            WriteString(filePath, filePathLength, path);
            return path.Length;
        };

        [DllImport("libc", EntryPoint = "realpath")]
        private static extern IntPtr realpath(byte[] path, IntPtr resolved);

        private static string RealPath(string path)
        {
            var resolved = realpath(Encoding.UTF8.GetBytes(path + "\0"), IntPtr.Zero);
            if (resolved == IntPtr.Zero)
                return path;
            var length = 0;
            while (Marshal.ReadByte(resolved + length) != 0) length++;
            var bytes = new byte[length];
            Marshal.Copy(resolved, bytes, 0, length);
            Stdlib.free(resolved);
            return Encoding.UTF8.GetString(bytes);
        }

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate bool CreateDirectoryFn(string pathName, IntPtr securityAttributes);
        private static readonly CreateDirectoryFn CreateDirectory = (pathName, securityAttributes) =>
        {
            var path = Paths.ToLinux(pathName);
            var result = Syscall.mkdir(path, FilePermissions.ACCESSPERMS);
            if (result == 0)
                return true;
            var errno = Stdlib.GetLastError();
            return Fail(errno == Errno.EEXIST ? ERROR_ALREADY_EXISTS : errno == Errno.EACCES ? ERROR_ACCESS_DENIED : ERROR_PATH_NOT_FOUND, false);
        };

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate int GetFileAttributesFn(string fileName);
        private static readonly GetFileAttributesFn GetFileAttributes = fileName =>
        {
            var path = Paths.ToLinux(fileName);
            if (TryStat(path, true, out var stat))
                return Attributes(path, stat);
            var parent = System.IO.Path.GetDirectoryName(path);
            return Fail(parent == null || System.IO.Directory.Exists(parent) ? ERROR_FILE_NOT_FOUND : ERROR_PATH_NOT_FOUND, -1);
        };

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate bool GetFileInformationByHandleExFn(IntPtr file, int informationClass, IntPtr information, int bufferSize);
        private static readonly GetFileInformationByHandleExFn GetFileInformationByHandleEx = (file, informationClass, info, bufferSize) =>
        {
            var handle = Get(file);
            if (handle?.Path == null)
                return Fail(ERROR_INVALID_HANDLE, false);
            if (informationClass == FileIdExtdDirectoryInfo)
                return ListDirectory(handle, info, bufferSize);
            if (!TryStat(handle.Path, true, out var stat))
                return Fail(ERROR_FILE_NOT_FOUND, false);
            switch (informationClass)
            {
                case FileBasicInfo when bufferSize >= 36:
                    Marshal.WriteInt64(info, CreationTime(stat));
                    Marshal.WriteInt64(info + 8, FileTime(stat.st_atime, stat.st_atime_nsec));
                    Marshal.WriteInt64(info + 16, FileTime(stat.st_mtime, stat.st_mtime_nsec));
                    Marshal.WriteInt64(info + 24, FileTime(stat.st_ctime, stat.st_ctime_nsec));
                    Marshal.WriteInt32(info + 32, Attributes(handle.Path, stat));
                    return true;
                case FileStandardInfo when bufferSize >= 22:
                    // AllocationSize comes from st_blocks in 512-byte units. DeletePending is
                    // always written as false, even for a file whose deletion is pending.
                    Marshal.WriteInt64(info, stat.st_blocks * 512);
                    Marshal.WriteInt64(info + 8, Size(stat));
                    Marshal.WriteInt32(info + 16, (int)stat.st_nlink);
                    Marshal.WriteByte(info + 20, 0);
                    Marshal.WriteByte(info + 21, (byte)(IsDirectory(stat) ? 1 : 0));
                    return true;
                case FileAttributeTagInfo when bufferSize >= 8:
                    var attributes = Attributes(handle.Path, stat);
                    Marshal.WriteInt32(info, attributes);
                    Marshal.WriteInt32(info + 4, (attributes & FILE_ATTRIBUTE_REPARSE_POINT) != 0 ? unchecked((int)IO_REPARSE_TAG_SYMLINK) : 0);
                    return true;
                case FileStorageInfo when bufferSize >= 28:
                    // Windows reports the device's logical and physical sector sizes. Here the
                    // file system's preferred I/O block size (often 4096) fills all four
                    // sector-size fields, and the flags and both alignment offsets are zero.
                    for (var i = 0; i < 4; i++) Marshal.WriteInt32(info + 4 * i, (int)stat.st_blksize);
                    for (var i = 4; i < 7; i++) Marshal.WriteInt32(info + 4 * i, 0);
                    return true;
                case FileIdInfo when bufferSize >= 24:
                    // VolumeSerialNumber is the full 64-bit device number, not the 32-bit serial
                    // that GetVolumeInformation gives. The upper 8 bytes of the 128-bit FileId are
                    // always zero.
                    Marshal.WriteInt64(info, (long)stat.st_dev);
                    WriteFileId(info + 8, FileId(handle.Path, stat, true));
                    return true;
                case FileBasicInfo:
                case FileStandardInfo:
                case FileAttributeTagInfo:
                case FileStorageInfo:
                case FileIdInfo:
                    return Fail(ERROR_INSUFFICIENT_BUFFER, false);
                default:
                    return Fail(ERROR_INVALID_PARAMETER, false);
            }
        };

        // FILE_BASIC_INFO: the last access and write times (0 keeps one) and the read-only attribute; Linux keeps no creation time.
        // FILE_RENAME_INFO: a full path, or a name in the same directory; an existing other file is replaced only if asked.
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate bool SetFileInformationByHandleFn(IntPtr file, int informationClass, IntPtr information, int bufferSize);
        private static readonly SetFileInformationByHandleFn SetFileInformationByHandle = (file, informationClass, info, bufferSize) =>
        {
            var handle = Get(file);
            if (handle?.Path == null)
                return Fail(ERROR_INVALID_HANDLE, false);
            if (informationClass == 3 || informationClass == 4) // FileRenameInfo, FileDispositionInfo: Kernel32.FileSystemEntry.cs
                return Kernel32FileSystemEntry.RenameOrDelete(handle.Path, path => handle.Path = path, informationClass, info, bufferSize);
            if (informationClass != FileBasicInfo || bufferSize < 36)
                return Fail(ERROR_INVALID_PARAMETER, false);
            if (!TryStat(handle.Path, true, out var stat))
                return Fail(ERROR_FILE_NOT_FOUND, false);
            Timespec Time(long fileTime, long seconds, long nanoseconds) => fileTime <= 0
                ? new Timespec { tv_sec = seconds, tv_nsec = nanoseconds }
                : new Timespec { tv_sec = (fileTime - EpochFileTime) / 10000000, tv_nsec = (fileTime - EpochFileTime) % 10000000 * 100 };
            var times = new[]
            {
                Time(Marshal.ReadInt64(info + 8), stat.st_atime, stat.st_atime_nsec),
                Time(Marshal.ReadInt64(info + 16), stat.st_mtime, stat.st_mtime_nsec),
            };
            if (Syscall.utimensat(Syscall.AT_FDCWD, handle.Path, times, 0) != 0)
                return Fail(ERROR_ACCESS_DENIED, false);
            var attributes = Marshal.ReadInt32(info + 32);
            if (attributes != 0)
            {
                var write = FilePermissions.S_IWUSR | FilePermissions.S_IWGRP | FilePermissions.S_IWOTH;
                // Setting read-only removes every write bit. Clearing it gives write access back
                // to the owner only, so group and other write bits once removed stay removed.
                var mode = (attributes & FILE_ATTRIBUTE_READONLY) != 0 ? stat.st_mode & ~write : stat.st_mode | FilePermissions.S_IWUSR;
                if (mode != stat.st_mode && Syscall.chmod(handle.Path, mode & FilePermissions.ALLPERMS) != 0)
                    return Fail(ERROR_ACCESS_DENIED, false);
            }
            return true;
        };

        // FILE_ID_EXTD_DIR_INFO records, 8-byte aligned, as many as fit; ERROR_NO_MORE_FILES once all were given.
        private static bool ListDirectory(Handle handle, IntPtr buffer, int size)
        {
            if (handle.Listing == null)
            {
                if (!Directory.Exists(handle.Path))
                    return Fail(ERROR_INVALID_PARAMETER, false);
                handle.Listing = new Queue<string>(new[] { ".", ".." }.Concat(Directory.EnumerateFileSystemEntries(handle.Path).Select(Path.GetFileName)));
            }
            var offset = 0;
            var previous = -1;
            while (handle.Listing.Count > 0)
            {
                var name = handle.Listing.Peek();
                var length = 88 + name.Length * 2;
                if (offset + length > size)
                {
                    if (previous < 0)
                        return Fail(ERROR_INSUFFICIENT_BUFFER, false);
                    break;
                }
                handle.Listing.Dequeue();
                var path = name == "." ? handle.Path : name == ".." ? Path.GetDirectoryName(handle.Path) ?? "/" : Path.Combine(handle.Path, name);
                if (!TryStat(path, false, out var stat))
                    continue; // gone meanwhile
                var record = buffer + offset;
                for (var i = 0; i < 88; i += 4) Marshal.WriteInt32(record + i, 0);
                Marshal.WriteInt64(record + 8, CreationTime(stat));
                Marshal.WriteInt64(record + 16, FileTime(stat.st_atime, stat.st_atime_nsec));
                Marshal.WriteInt64(record + 24, FileTime(stat.st_mtime, stat.st_mtime_nsec));
                Marshal.WriteInt64(record + 32, FileTime(stat.st_ctime, stat.st_ctime_nsec));
                Marshal.WriteInt64(record + 40, Size(stat));
                Marshal.WriteInt64(record + 48, stat.st_blocks * 512);
                var attributes = Attributes(path, stat);
                Marshal.WriteInt32(record + 56, attributes);
                Marshal.WriteInt32(record + 60, name.Length * 2);
                Marshal.WriteInt32(record + 68, (attributes & FILE_ATTRIBUTE_REPARSE_POINT) != 0 ? unchecked((int)IO_REPARSE_TAG_SYMLINK) : 0);
                WriteFileId(record + 72, FileId(path, stat, false));
                Marshal.Copy(name.ToCharArray(), 0, record + 88, name.Length);
                if (previous >= 0)
                {
                    Marshal.WriteInt32(buffer + previous, offset - previous);
                }
                previous = offset;
                offset += (length + 7) & ~7;
            }
            return previous >= 0 || Fail(ERROR_NO_MORE_FILES, false);
        }

        // --- directory change reads ---

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate bool BindIoCompletionCallbackFn(IntPtr file, IntPtr function, int flags);
        private static readonly BindIoCompletionCallbackFn BindIoCompletionCallback = (file, function, flags) =>
        {
            var handle = Get(file);
            if (handle == null || function == IntPtr.Zero)
                return Fail(ERROR_INVALID_PARAMETER, false);
            handle.Completion = function;
            return true;
        };

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate bool ReadDirectoryChangesExWFn(IntPtr directory, IntPtr buffer, int bufferLength, bool watchSubtree, int notifyFilter,
            out int bytesReturned, IntPtr overlapped, IntPtr completionRoutine, int informationClass);
        private static readonly ReadDirectoryChangesExWFn ReadDirectoryChangesExW = (IntPtr directory, IntPtr buffer, int bufferLength, bool watchSubtree, int notifyFilter,
            out int bytesReturned, IntPtr overlapped, IntPtr completionRoutine, int informationClass) =>
        {
            bytesReturned = 0;
            var handle = Get(directory);
            if (handle?.Path == null || !Directory.Exists(handle.Path))
                return Fail(ERROR_INVALID_HANDLE, false);
            // only the asynchronous, port-completed form with extended records is the library's
            if (overlapped == IntPtr.Zero || handle.Completion == IntPtr.Zero || informationClass != 2 || notifyFilter == 0)
                return Fail(ERROR_INVALID_PARAMETER, false);
            var watch = handle.Watch ?? (handle.Watch = new Watch());
            lock (watch.Lock)
            {
                if (watch.Pending)
                    return Fail(ERROR_INVALID_PARAMETER, false);
                watch.Buffer = buffer;
                watch.BufferLength = bufferLength;
                watch.Overlapped = overlapped;
                watch.Subtree = watchSubtree;
                watch.Filter = notifyFilter;
                watch.Pending = true;
                if (watch.Snapshot == null)
                {
                    watch.Snapshot = Snapshot(handle.Path, watchSubtree);
                    // Changes are found by polling a snapshot every 50 ms rather than by being
                    // told of them. A file created and deleted between two polls therefore yields
                    // no record. Filter bits other than file name, directory name, attributes,
                    // size and last write (creation, last access, security) never produce a record
                    // here.
                    watch.Timer = new Timer(_ => Poll(handle), null, 50, 50);
                }
            }
            return true;
        };

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate bool CancelIoExFn(IntPtr file, IntPtr overlapped);
        private static readonly CancelIoExFn CancelIoEx = (file, overlapped) =>
        {
            var watch = Get(file)?.Watch;
            if (watch == null)
                return Fail(ERROR_INVALID_HANDLE, false);
            lock (watch.Lock)
            {
                watch.Generation++;
                if (!watch.Pending || (overlapped != IntPtr.Zero && overlapped != watch.Overlapped))
                    return Fail(1168 /* ERROR_NOT_FOUND */, false);
                // Windows queues the aborted completion to the thread pool. Here it runs on the
                // thread calling CancelIoEx, under the watch's lock, before CancelIoEx returns.
                Complete(watch, ERROR_OPERATION_ABORTED, 0);
                // delivered before CancelIoEx returns, while the caller's OVERLAPPED is still there
                Caller.Call(Get(file).Completion, ERROR_OPERATION_ABORTED, 0, watch.Overlapped);
            }
            return true;
        };

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate bool GetOverlappedResultFn(IntPtr file, IntPtr overlapped, out int bytesTransferred, bool wait);
        private static readonly GetOverlappedResultFn GetOverlappedResult = (IntPtr file, IntPtr overlapped, out int bytesTransferred, bool wait) =>
        {
            bytesTransferred = 0;
            var watch = Get(file)?.Watch;
            if (watch == null)
                return Fail(ERROR_INVALID_HANDLE, false);
            lock (watch.Lock)
            {
                // a read still pending ends when a change is seen or the read is cancelled
                while (watch.Pending && watch.Overlapped == overlapped)
                {
                    if (!wait)
                        return Fail(996 /* ERROR_IO_INCOMPLETE */, false);
                    Monitor.Wait(watch.Lock);
                }
                // The result comes from the watch's last completed read. Unlike Windows, the
                // OVERLAPPED's Internal and InternalHigh fields are never written, so a caller
                // reading them directly sees nothing of the result.
                bytesTransferred = watch.Bytes;
                return watch.Error == 0 || Fail(watch.Error, false);
            }
        };

        // ends the pending read with its result, under the watch's lock, and wakes GetOverlappedResult
        private static void Complete(Watch watch, int error, int bytes)
        {
            watch.Pending = false;
            watch.Error = error;
            watch.Bytes = bytes;
            Monitor.PulseAll(watch.Lock);
        }

        private static Dictionary<string, Node> Snapshot(string root, bool subtree)
        {
            var nodes = new Dictionary<string, Node>(StringComparer.Ordinal);
            if (!TryStat(root, true, out var rootStat))
                return nodes;
            void Walk(string directory, ulong parentInode, string prefix)
            {
                IEnumerable<string> names;
                try
                {
                    names = Directory.EnumerateFileSystemEntries(directory).Select(Path.GetFileName).ToList();
                }
                catch (IOException) { return; }
                catch (UnauthorizedAccessException) { return; }
                foreach (var name in names)
                {
                    var path = Path.Combine(directory, name);
                    if (!TryStat(path, false, out var stat))
                        continue;
                    var relative = prefix + name;
                    var id = FileId(path, stat, false);
                    nodes[relative] = new Node { Inode = id, ParentInode = parentInode, Stat = stat };
                    if (subtree && IsDirectory(stat))
                    {
                        Walk(path, id, relative + "/");
                    }
                }
            }
            Walk(root, FileId(root, rootStat, true), string.Empty);
            return nodes;
        }

        private static void Poll(Handle handle)
        {
            var watch = handle.Watch;
            IntPtr completion = IntPtr.Zero, overlapped = IntPtr.Zero;
            var bytes = -1;
            var generation = 0;
            lock (watch.Lock)
            {
                if (watch.Snapshot == null || !_handles.ContainsKey(handle.Value))
                    return;
                var now = Snapshot(handle.Path, watch.Subtree);
                Diff(watch, watch.Snapshot, now);
                watch.Snapshot = now;
                if (watch.Pending && watch.Records.Count > 0)
                {
                    bytes = Fill(watch);
                    Complete(watch, 0, bytes);
                    completion = handle.Completion;
                    overlapped = watch.Overlapped;
                    generation = watch.Generation;
                }
            }
            if (bytes >= 0)
            {
                // As from an I/O completion port, on another thread; not after the read was cancelled or the handle closed,
                // when the caller may have freed the OVERLAPPED (the lock makes CancelIoEx and CloseHandle wait for a running one).
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    lock (watch.Lock)
                    {
                        if (watch.Generation == generation)
                        {
                            Caller.Call(completion, 0, (uint)bytes, overlapped);
                        }
                    }
                });
            }
        }

        private static void Diff(Watch watch, Dictionary<string, Node> before, Dictionary<string, Node> after)
        {
            var beforeByInode = before.GroupBy(kv => kv.Value.Inode).ToDictionary(g => g.Key, g => g.First().Key);
            var afterByInode = after.GroupBy(kv => kv.Value.Inode).ToDictionary(g => g.Key, g => g.First().Key);
            bool Named(Node n) => (watch.Filter & (IsDirectory(n.Stat) ? NOTIFY_DIR_NAME : NOTIFY_FILE_NAME)) != 0;
            // removals deepest first, then renames and additions parents first, then modifications
            foreach (var kv in before.Where(kv => !afterByInode.ContainsKey(kv.Value.Inode)).OrderByDescending(kv => kv.Key.Length))
            {
                if (Named(kv.Value)) watch.Records.Add(Record(REMOVED, kv.Key, kv.Value));
            }
            foreach (var kv in after.OrderBy(kv => kv.Key.Count(c => c == '/')).ThenBy(kv => kv.Key, StringComparer.Ordinal))
            {
                if (!beforeByInode.TryGetValue(kv.Value.Inode, out var oldPath))
                {
                    if (Named(kv.Value)) watch.Records.Add(Record(ADDED, kv.Key, kv.Value));
                    // a file with content was also written: Windows reports that write after the addition, and a write made
                    // between two polls would otherwise be lost in the addition
                    if (!IsDirectory(kv.Value.Stat) && Size(kv.Value.Stat) > 0 && (watch.Filter & (NOTIFY_SIZE | NOTIFY_LAST_WRITE)) != 0)
                        watch.Records.Add(Record(MODIFIED, kv.Key, kv.Value));
                }
                else if (oldPath != kv.Key && Named(kv.Value))
                {
                    // the children of a renamed folder move with it: only the folder is reported, as on Windows
                    var parentNew = Path.GetDirectoryName(kv.Key);
                    if (!string.IsNullOrEmpty(parentNew) && after.TryGetValue(parentNew, out var parent) && beforeByInode.TryGetValue(parent.Inode, out var parentOld)
                        && parentOld != parentNew && parentOld + "/" + Path.GetFileName(kv.Key) == oldPath)
                        continue;
                    watch.Records.Add(Record(RENAMED_OLD, oldPath, before[oldPath]));
                    watch.Records.Add(Record(RENAMED_NEW, kv.Key, kv.Value));
                }
            }
            foreach (var kv in after)
            {
                if (!before.TryGetValue(kv.Key, out var old) || old.Inode != kv.Value.Inode)
                    continue;
                var changed = ((watch.Filter & NOTIFY_SIZE) != 0 && Size(old.Stat) != Size(kv.Value.Stat))
                    || ((watch.Filter & NOTIFY_LAST_WRITE) != 0 && (old.Stat.st_mtime != kv.Value.Stat.st_mtime || old.Stat.st_mtime_nsec != kv.Value.Stat.st_mtime_nsec))
                    || ((watch.Filter & NOTIFY_ATTRIBUTES) != 0 && old.Stat.st_mode != kv.Value.Stat.st_mode);
                // Windows also reports FILE_ACTION_MODIFIED for a folder, for example when its
                // last write time changes as entries are added. Here only non-directories get
                // modification records.
                if (changed && !IsDirectory(kv.Value.Stat))
                {
                    watch.Records.Add(Record(MODIFIED, kv.Key, kv.Value));
                }
            }
        }

        // FILE_NOTIFY_EXTENDED_INFORMATION: name relative to the watched folder, with this machine's separator as Windows gives its own
        private static byte[] Record(int action, string relativePath, Node node)
        {
            var name = relativePath;
            var record = new byte[(84 + name.Length * 2 + 7) & ~7];
            void Put(int at, long value) => BitConverter.GetBytes(value).CopyTo(record, at);
            void Put32(int at, int value) => BitConverter.GetBytes(value).CopyTo(record, at);
            var s = node.Stat;
            Put32(4, action);
            Put(8, CreationTime(s));
            Put(16, FileTime(s.st_mtime, s.st_mtime_nsec));
            Put(24, FileTime(s.st_ctime, s.st_ctime_nsec));
            Put(32, FileTime(s.st_atime, s.st_atime_nsec));
            Put(40, s.st_blocks * 512);
            Put(48, Size(s));
            // The ReparsePointTag field at offset 60 is left zero even for a symbolic link, unlike
            // the directory listing, which sets it.
            Put32(56, Attributes(relativePath, s));
            Put(64, (long)node.Inode);
            Put(72, (long)node.ParentInode);
            Put32(80, name.Length * 2);
            Encoding.Unicode.GetBytes(name).CopyTo(record, 84);
            return record;
        }

        // Copies the queued records into the pending read's buffer; 0 bytes (all dropped) when they don't fit, as on Windows.
        private static int Fill(Watch watch)
        {
            var total = watch.Records.Sum(r => r.Length);
            if (total > watch.BufferLength)
            {
                watch.Records.Clear();
                return 0;
            }
            var offset = 0;
            for (var i = 0; i < watch.Records.Count; i++)
            {
                var record = watch.Records[i];
                if (i < watch.Records.Count - 1)
                {
                    BitConverter.GetBytes(record.Length).CopyTo(record, 0);
                }
                Marshal.Copy(record, 0, watch.Buffer + offset, record.Length);
                offset += record.Length;
            }
            watch.Records.Clear();
            return offset;
        }

        // Calls the LPOVERLAPPED_COMPLETION_ROUTINE given to BindIoCompletionCallback (not an export: outside the class's delegate fields).
        private static class Caller
        {
            public static readonly Action<IntPtr, int, uint, IntPtr> Call = Make();

            private static Action<IntPtr, int, uint, IntPtr> Make()
            {
                var method = new DynamicMethod("CallCompletion", typeof(void), new[] { typeof(IntPtr), typeof(int), typeof(uint), typeof(IntPtr) }, typeof(Kernel32FileSystem).Module);
                var il = method.GetILGenerator();
                il.Emit(OpCodes.Ldarg_1);
                il.Emit(OpCodes.Ldarg_2);
                il.Emit(OpCodes.Ldarg_3);
                il.Emit(OpCodes.Ldarg_0);
                il.EmitCalli(OpCodes.Calli, CallingConvention.Winapi, typeof(void), new[] { typeof(int), typeof(uint), typeof(IntPtr) });
                il.Emit(OpCodes.Ret);
                return (Action<IntPtr, int, uint, IntPtr>)method.CreateDelegate(typeof(Action<IntPtr, int, uint, IntPtr>));
            }
        }
    }
}
