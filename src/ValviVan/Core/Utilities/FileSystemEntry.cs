using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// Provides access to native file system entries with Win32 API functions.
    /// Correctly deals with hard links, mount point, symbolic links and reparse points.
    /// </summary>
    public sealed class FileSystemEntry
    {
        internal static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        private const uint IO_REPARSE_TAG_MOUNT_POINT = 0xA0000003;
        private const uint IO_REPARSE_TAG_SYMLINK = 0xA000000C;

        private readonly Lazy<FILE_STORAGE_INFO> _storage;
        private readonly Lazy<UInt32> _reparseTag;
        private readonly Lazy<FILE_STANDARD_INFO> _standard;
        private readonly long? _allocationSize;
        private readonly uint? _reparsePointTag;
        private readonly long? _end;
        private readonly FileSystemEntry _parent;
        private readonly Lazy<FileSystemEntry> _parentEntry;
        private readonly Lazy<FileSystemMountPoint> _mountPoint;
        private readonly Lazy<FileSystemSymbolicLink> _symbolicLink;
        private readonly Lazy<long?> _usn;

        #region WinApi

        private const Int32 ERROR_NO_MORE_FILES = 0x12;
        private const Int32 ERROR_PATH_NOT_FOUND = 0x3;
        private const Int32 ERROR_INVALID_PARAMETER = 0x57;

        private const Int32 GENERIC_READ = unchecked((Int32)(0x80000000));
        private const Int32 GENERIC_WRITE = unchecked((Int32)(0x40000000));

        private const Int32 FILE_WRITE_ATTRIBUTES = 0x100;
        private const Int32 FILE_LIST_DIRECTORY = 0x1;
        private const Int32 DELETE = 0x00010000;

        private const Int32 INVALID_FILE_ATTRIBUTES = -1;
        private const Int32 FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
        private const Int32 FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;

        private const Int32 OPEN_EXISTING = 3;

        private const Int32 FSCTL_READ_FILE_USN_DATA = 0x000900EB;
        private const Int32 FSCTL_GET_REPARSE_POINT = 0x000900A8;

        [DllImport("kernel32", SetLastError = true)]
        private static extern IntPtr OpenFileById(IntPtr hVolumeHint, ref FILE_ID_DESCRIPTOR lpFileId, Int32 dwDesiredAccess, Int32 dwShareMode, IntPtr lpSecurityAttributes, Int32 dwFlagsAndAttributes);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFile(string lpFileName, Int32 dwDesiredAccess, Int32 dwShareMode, IntPtr lpSecurityAttributes, Int32 dwCreationDisposition, Int32 dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Int32 GetFileAttributes(string lpFileName);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Int32 GetFinalPathNameByHandle(IntPtr hFile, StringBuilder lpszFilePath, Int32 cchFilePath, FinalPathOptions dwFlags);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool GetFileInformationByHandleEx(IntPtr hFile, FILE_INFO_BY_HANDLE_CLASS FileInformationClass, ref FILE_ATTRIBUTE_TAG_INFO info, Int32 dwBufferSize);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool GetFileInformationByHandleEx(IntPtr hFile, FILE_INFO_BY_HANDLE_CLASS FileInformationClass, ref FILE_ID_INFO info, Int32 dwBufferSize);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool GetFileInformationByHandleEx(IntPtr hFile, FILE_INFO_BY_HANDLE_CLASS FileInformationClass, ref FILE_STORAGE_INFO info, Int32 dwBufferSize);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool GetFileInformationByHandleEx(IntPtr hFile, FILE_INFO_BY_HANDLE_CLASS FileInformationClass, ref FILE_BASIC_INFO info, Int32 dwBufferSize);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool GetFileInformationByHandleEx(IntPtr hFile, FILE_INFO_BY_HANDLE_CLASS FileInformationClass, ref FILE_STANDARD_INFO info, Int32 dwBufferSize);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool GetFileInformationByHandleEx(IntPtr hFile, FILE_INFO_BY_HANDLE_CLASS FileInformationClass, ref FILE_ID_EXTD_DIR_INFO info, Int32 dwBufferSize);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool GetFileInformationByHandleEx(IntPtr hFile, FILE_INFO_BY_HANDLE_CLASS FileInformationClass, IntPtr info, Int32 dwBufferSize);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool SetFileInformationByHandle(IntPtr hFile, FILE_INFO_BY_HANDLE_CLASS FileInformationClass, ref FILE_DISPOSITION_INFO info, Int32 dwBufferSize);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool SetFileInformationByHandle(IntPtr hFile, FILE_INFO_BY_HANDLE_CLASS FileInformationClass, ref FILE_BASIC_INFO info, Int32 dwBufferSize);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool SetFileInformationByHandle(IntPtr hFile, FILE_INFO_BY_HANDLE_CLASS FileInformationClass, IntPtr info, Int32 dwBufferSize);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetFileAttributes(string lpFileName, FileAttributes dwFileAttributes);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateDirectory(string lpPathName, IntPtr lpSecurityAttributes);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool DeviceIoControl(IntPtr hDevice, Int32 controlCode, IntPtr lpInBuffer, Int32 nInBufferSize, IntPtr lpOutBuffer, Int32 nOutBufferSize, out Int32 lpBytesReturned, IntPtr lpOverlapped);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool DeviceIoControl(IntPtr hDevice, Int32 controlCode, IntPtr lpInBuffer, Int32 nInBufferSize, [In, Out] Byte[] lpOutBuffer, Int32 nOutBufferSize, out Int32 lpBytesReturned, IntPtr lpOverlapped);

        [DllImport("kernel32")]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("ntdll")]
        private static extern byte RtlQueryProcessPlaceholderCompatibilityMode();

        [DllImport("ntdll")]
        private static extern byte RtlQueryThreadPlaceholderCompatibilityMode();

        [DllImport("ntdll")]
        private static extern Int32 RtlSetProcessPlaceholderCompatibilityMode(byte mode);

        [DllImport("ntdll")]
        private static extern Int32 RtlSetThreadPlaceholderCompatibilityMode(byte mode);

        enum FILE_INFO_BY_HANDLE_CLASS
        {
            FileBasicInfo,
            FileStandardInfo,
            FileNameInfo,
            FileRenameInfo,
            FileDispositionInfo,
            FileAllocationInfo,
            FileEndOfFileInfo,
            FileStreamInfo,
            FileCompressionInfo,
            FileAttributeTagInfo,
            FileIdBothDirectoryInfo,
            FileIdBothDirectoryRestartInfo,
            FileIoPriorityHintInfo,
            FileRemoteProtocolInfo,
            FileFullDirectoryInfo,
            FileFullDirectoryRestartInfo,
            FileStorageInfo,
            FileAlignmentInfo,
            FileIdInfo,
            FileIdExtdDirectoryInfo,
            FileIdExtdDirectoryRestartInfo,
            FileDispositionInfoEx,
            FileRenameInfoEx,
            FileCaseSensitiveInfo,
            FileNormalizedNameInfo,
            MaximumFileInfoByHandleClass
        };

        enum FILE_ID_TYPE
        {
            FileIdType,
            ObjectIdType,
            ExtendedFileIdType,
            MaximumFileIdType
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct FILE_BASIC_INFO
        {
            public long CreationTime;
            public long LastAccessTime;
            public long LastWriteTime;
            public long ChangeTime;
            public FileAttributes FileAttributes;

            public DateTime CreationTimeUtc
            {
                get { return FileTimeToUniversalDateTime(CreationTime); }
                set { CreationTime = DateTimeToFileTime(value); }
            }

            public DateTime LastAccessTimeUtc
            {
                get { return FileTimeToUniversalDateTime(LastAccessTime); }
                set { LastAccessTime = DateTimeToFileTime(value); }
            }

            public DateTime LastWriteTimeUtc
            {
                get { return FileTimeToUniversalDateTime(LastWriteTime); }
                set { LastWriteTime = DateTimeToFileTime(value); }
            }

            public DateTime ChangeTimeUtc
            {
                get { return FileTimeToUniversalDateTime(ChangeTime); }
                set { ChangeTime = DateTimeToFileTime(value); }
            }
        };

        [StructLayout(LayoutKind.Sequential)]
        private struct FILE_DISPOSITION_INFO
        {
            public bool DeleteFile;
        };

        [StructLayout(LayoutKind.Sequential)]
        private struct FILE_ID_DESCRIPTOR
        {
            public Int32 dwSize;
            public FILE_ID_TYPE Type;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public Byte[] FileId;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct FILE_ID_EXTD_DIR_INFO
        {
            public Int32 NextEntryOffset;
            public UInt32 FileIndex;
            public long CreationTime;
            public long LastAccessTime;
            public long LastWriteTime;
            public long ChangeTime;
            public long EndOfFile;
            public long AllocationSize;
            public FileAttributes FileAttributes;
            public Int32 FileNameLength;
            public UInt32 EaSize;
            public UInt32 ReparsePointTag;
            public Guid FileId;
            public Char FileName;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct FILE_ID_INFO
        {
            public UInt64 VolumeSerialNumber;
            public Guid FileId;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FILE_RENAME_INFO
        {
            // Full structure not yet defined as it contains an unmarshallable MAX_PATH length char array

            public Boolean ReplaceIfExists;
            public IntPtr RootDirectory;
            public Int32 FileNameLength;
            public Char FileName;
        };

        [StructLayout(LayoutKind.Sequential)]
        private struct FILE_ATTRIBUTE_TAG_INFO
        {
            public FileAttributes FileAttributes;
            public UInt32 ReparseTag;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct FILE_STANDARD_INFO
        {
            public Int64 AllocationSize;
            public Int64 EndOfFile;
            public Int32 NumberOfLinks;
            public Boolean DeletePending;
            public Boolean Directory;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct FILE_STORAGE_INFO
        {
            public UInt32 LogicalBytesPerSector;
            public UInt32 PhysicalBytesPerSectorForAtomicity;
            public UInt32 PhysicalBytesPerSectorForPerformance;
            public UInt32 FileSystemEffectivePhysicalBytesPerSectorForAtomicity;
            public FileSystemStorageInfoFlags Flags;

            public UInt32 ByteOffsetForSectorAlignment;
            public UInt32 ByteOffsetForPartitionAlignment;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct USN_RECORD_V2
        {
            public UInt32 RecordLength;
            public UInt16 MajorVersion;
            public UInt16 MinorVersion;
            public UInt64 FileReferenceNumber;
            public UInt64 ParentFileReferenceNumber;
            public Int64 Usn;
        }

        #endregion

        private FileSystemEntry()
        {
            // All lazy values are created thread-safe, so each native query runs at most once per
            // instance, even when properties are read from several threads.
            _storage = new Lazy<FILE_STORAGE_INFO>(GetStorageInfo, true);
            _standard = new Lazy<FILE_STANDARD_INFO>(GetStandardInfo, true);
            _reparseTag = new Lazy<UInt32>(GetReparsePointTag, true);
            _parentEntry = new Lazy<FileSystemEntry>(GetParent, true);
            _mountPoint = new Lazy<FileSystemMountPoint>(GetMountPoint, true);
            _symbolicLink = new Lazy<FileSystemSymbolicLink>(GetSymbolicLink, true);
            // Errors are suppressed here, so a failed USN read gives null, which Usn turns into 0.
            _usn = new Lazy<long?>(() => GetUsn(FullName, false), true);
        }

        private FileSystemEntry(FileSystemEntry parent, ref FILE_ID_EXTD_DIR_INFO info, string name, ulong volumeSerialNumber, FileSystemVolume volume) : this()
        {
            // Passing the enumerating parent here means Parent returns it directly and never
            // reopens the directory by path.
            _parent = parent; // this ensures the parent is not re-queried
            Name = name;
            FullName = Path.Combine(parent.FullName, name);
            VolumeSerialNumber = volumeSerialNumber;
            Volume = volume;

            // Values that come from the directory listing are kept in the nullable fields. The
            // lazy queries only run when these are null, which means entries built from a path, a
            // handle or an id.
            _allocationSize = info.AllocationSize;
            _end = info.EndOfFile;

            Attributes = info.FileAttributes;
            Id = info.FileId;
            ChangeTimeUtc = FileTimeToUniversalDateTime(info.ChangeTime);
            CreationTimeUtc = FileTimeToUniversalDateTime(info.CreationTime);
            LastAccessTimeUtc = FileTimeToUniversalDateTime(info.LastAccessTime);
            LastWriteTimeUtc = FileTimeToUniversalDateTime(info.LastWriteTime);

            _reparsePointTag = info.ReparsePointTag;
        }

        /// <summary>
        /// This will close the handle.
        /// </summary>
        /// <param name="handle"></param>
        private FileSystemEntry(IntPtr handle) : this()
        {
            // This constructor owns the handle and closes it in every case, including when the id
            // query throws.
            try
            {
                FILE_ID_INFO fid = new FILE_ID_INFO();

                if (!GetFileInformationByHandleEx(handle, FILE_INFO_BY_HANDLE_CLASS.FileIdInfo, ref fid, Marshal.SizeOf<FILE_ID_INFO>()))
                {
                    ThrowObjectIdError(Marshal.GetLastWin32Error());
                }
                
                VolumeSerialNumber = fid.VolumeSerialNumber;
                Id = fid.FileId;

                // The cast keeps only the low 32 bits of the serial number, so the match works
                // against volumes that expose a 32-bit serial. For example, 0x00000000ABCD1234 is
                // compared as 0xABCD1234. If no volume matches, Volume stays null.
                Volume = FileSystemVolume.EnumerateAll(false).FirstOrDefault(v => v.SerialNumber == (int) VolumeSerialNumber);

                var fullName = GetFinalPath(handle);
                Name = Path.GetFileName(fullName);

                // With VOLUME_NAME_DOS the final path comes back with the long-path prefix, so
                // "\\?\C:\dir\a.txt" is stored as "C:\dir\a.txt". Name is taken before stripping,
                // which gives the same result either way.
                if (fullName.StartsWith(@"\\?\"))
                {
                    FullName = fullName.Substring(@"\\?\".Length);
                }
                else
                {
                    FullName = fullName;
                }

                FILE_BASIC_INFO basic = new FILE_BASIC_INFO();
                // Basic info is optional here. If the query fails, the times stay at their
                // defaults and Attributes stays 0, so IsDirectory reads false.
                if (GetFileInformationByHandleEx(handle, FILE_INFO_BY_HANDLE_CLASS.FileBasicInfo, ref basic, Marshal.SizeOf<FILE_BASIC_INFO>()))
                {
                    ChangeTimeUtc = basic.ChangeTimeUtc;
                    CreationTimeUtc = basic.CreationTimeUtc;
                    LastAccessTimeUtc = basic.LastAccessTimeUtc;
                    LastWriteTimeUtc = basic.LastWriteTimeUtc;
                    Attributes = basic.FileAttributes;
                }
            }
            finally
            {
                CloseHandle(handle);
            }
        }

        public static PHCM ThreadPlaceholderCompatibilityMode
        {
            get
            {
                try
                {
                    // Any failure of the native query, for example an ntdll without this export,
                    // falls back to the application default.
                    return (PHCM) RtlQueryThreadPlaceholderCompatibilityMode();
                }
                catch
                {
                    return PHCM.PHCM_APPLICATION_DEFAULT;
                }
            }

            set
            {
                try
                {
                    // Failures to set the mode are ignored, so setting the mode where it is not
                    // supported has no effect.
                    RtlSetThreadPlaceholderCompatibilityMode((byte) value);
                }
                catch
                {
                }
            }
        }

        public static PHCM ProcessPlaceholderCompatibilityMode
        {
            get
            {
                try
                {
                    return (PHCM)RtlQueryProcessPlaceholderCompatibilityMode();
                }
                catch
                {
                    return PHCM.PHCM_APPLICATION_DEFAULT;
                }
            }

            set
            {
                try
                {
                    RtlSetProcessPlaceholderCompatibilityMode((byte)value);
                }
                catch
                {
                }
            }
        }

        #region Properties (Queried)

        /// <summary>
        /// The name of this element.
        /// This value is always equivalent to <see cref="Path.GetFileName"/>
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The full path of this element.
        /// This value is always equivalent to <see cref="Path.Combine"/>.
        /// </summary>
        public string FullName { get; }

        /// <summary>
        /// Gets the parent of the file/folder or null if there is no parent information.
        /// This value is always equivalent to <see cref="Path.GetDirectoryName"/>.
        /// </summary>
        public FileSystemEntry Parent => _parent ?? _parentEntry.Value;

        /// <summary>
        /// Gets the mount point of this element.
        /// </summary>
        public FileSystemMountPoint MountPoint => _mountPoint.Value;

        /// <summary>
        /// Gets the symbolic link of this element.
        /// </summary>
        public FileSystemSymbolicLink SymbolicLink => _symbolicLink.Value;

        /// <summary>
        /// The size allocated for the element.
        /// </summary>
        public long AllocationSize => _allocationSize ?? _standard.Value.AllocationSize;

        /// <summary>
        /// Gets the number of hard links to the file/folder.
        /// </summary>
        public int NumberOfLinks => _standard.Value.NumberOfLinks;

        /// <summary>
        /// Gets the size of the file/folder.
        /// </summary>
        public long Size => IsDirectory ? 0 : _end ?? _standard.Value.EndOfFile;

        /// <summary>
        /// Indicates whether the element is a folder.
        /// </summary>
        public bool IsDirectory => Attributes.HasFlag(FileAttributes.Directory);

        /// <summary>
        /// The attributes of this element.
        /// </summary>
        public FileAttributes Attributes { get; }

        /// <summary>
        /// The time this file was last changed, expressed in UTC time..
        /// </summary>
        public DateTime ChangeTimeUtc { get; }

        /// <summary>
        /// The time this file was last accessed, expressed in UTC time..
        /// </summary>
        public DateTime LastAccessTimeUtc { get; }

        /// <summary>
        /// The time this file was last written to, expressed in UTC time..
        /// </summary>
        public DateTime LastWriteTimeUtc { get; }

        /// <summary>
        /// The time this file was created, expressed in UTC time..
        /// </summary>
        public DateTime CreationTimeUtc { get; }

        /// <summary>
        /// The unique Id of this element.
        /// This value doesn't change even if the file is renamed.
        /// </summary>
        public Guid Id { get; }

        /// <summary>
        /// Whether this element is a mount point.
        /// </summary>
        public bool IsMountPoint => ReparsePointTag == IO_REPARSE_TAG_MOUNT_POINT || MountPoint != null;

        /// <summary>
        /// Whether this element is a symbolic link.
        /// </summary>
        public bool IsSymbolicLink => ReparsePointTag == IO_REPARSE_TAG_SYMLINK || SymbolicLink != null;

        /// <summary>
        /// If this is a reparse point, gets the tag of the reparse point.
        /// If this isn't a reparse point, the value is 0.
        /// </summary>
        public uint ReparsePointTag => _reparsePointTag ?? _reparseTag.Value;

        /// <summary>
        /// Gets the usn of the file system entry.
        /// This may be 0 if no usn is available.
        /// </summary>
        public long Usn => _usn.Value ?? 0;

        public ulong VolumeSerialNumber { get; }

        /// <summary>
        /// Gets the volume this file lives on.
        /// </summary>
        public FileSystemVolume Volume { get; }

        /// <summary>
        /// Indicates the best byte-aligned byte offset location for efficient I/O
        /// from the start of the allocation origin for the file for improved
        /// partition alignment.
        /// </summary>
        public uint ByteOffsetForPartitionAlignment => _storage.Value.ByteOffsetForPartitionAlignment;

        /// <summary>
        /// Indicates the best byte-aligned byte offset location for efficient I/O
        /// from the start of the allocation origin for the file for improved
        /// sector alignment.
        /// </summary>
        public uint ByteOffsetForSectorAlignment => _storage.Value.ByteOffsetForSectorAlignment;

        /// <summary>
        /// Indicates whether the file is a device and, if so, whether the device has an
        /// effective physical sector size for atomic writes.
        /// </summary>
        public uint FileSystemEffectivePhysicalBytesPerSectorForAtomicity => _storage.Value.FileSystemEffectivePhysicalBytesPerSectorForAtomicity;

        /// <summary>
        /// Indicates the logical bytes per sector for the device containing the file.
        /// </summary>
        public uint LogicalBytesPerSector => _storage.Value.LogicalBytesPerSector;

        /// <summary>
        /// Indicates the address offset and span which provides atomic write of the containing device..
        /// </summary>
        public uint PhysicalBytesPerSectorForAtomicity => _storage.Value.PhysicalBytesPerSectorForAtomicity;

        /// <summary>
        /// Indicates the physical bytes per sector for peformance within the device containing the file.
        /// </summary>
        public uint PhysicalBytesPerSectorForPerformance => _storage.Value.PhysicalBytesPerSectorForPerformance;

        /// <summary>
        /// Flags that communicate to a caller that special storage modes MAY be enabled
        /// for the handle to minimize the side effects of such modes
        /// </summary>
        public FileSystemStorageInfoFlags StorageFlags => _storage.Value.Flags;

        #endregion

        /// <summary>
        /// Gets the name of this file system entry.
        /// </summary>
        /// <returns></returns>
        public override string ToString() => Name;

        /// <summary>
        /// Gets the path of the current handle if still open.
        /// </summary>
        /// <param name="options"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public string GetFinalPath(FinalPathOptions options = FinalPathOptions.VOLUME_NAME_DOS, bool throwOnError = true) =>
            RunByPath(FullName, h => GetFinalPath(h, options, throwOnError), FileMode.Open, 0, FileShare.None, throwOnError);

        /// <summary>
        /// Gets the children of this file system entry.
        /// </summary>
        /// <param name="bufferSize">Buffer size used for the lowlevel read, defaults to 4096 (=> highly efficient).</param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public IEnumerable<FileSystemEntry> EnumerateChildren(int bufferSize = 4096, bool throwOnError = true)
        {
            if (!IsDirectory)
            {
                yield break;
            }

            // The buffer is never smaller than 1024 bytes, so a bufferSize of 0 or a negative
            // value still gives a usable buffer.
            var size = Math.Max(1024, bufferSize);
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                var h = CreateFile(throwOnError, FullName, FILE_LIST_DIRECTORY, 0, OPEN_EXISTING, OPEN_EXISTING);
                if (IsInvalidHandle(h))
                {
                    yield break;
                }

                try
                {
                    while (true)
                    {
                        // Each call fills the buffer with as many entries as fit. The outer loop
                        // keeps calling until the system reports ERROR_NO_MORE_FILES, so a small
                        // buffer only means more calls, not fewer entries.
                        if (!GetFileInformationByHandleEx(h, FILE_INFO_BY_HANDLE_CLASS.FileIdExtdDirectoryInfo, buffer, size))
                        {
                            int gle = Marshal.GetLastWin32Error();
                            if (gle == ERROR_NO_MORE_FILES) 
                            {
                                break;
                            }

                            if (throwOnError)
                            {
                                ThrowObjectIdError(gle);
                            }
                            break;
                        }

                        var c = buffer;
                        // The name begins at the FileName field and runs past the end of the
                        // struct. Only the first character is marshaled, so the full name has to
                        // be read from raw memory at this offset.
                        var offset = (int)Marshal.OffsetOf<FILE_ID_EXTD_DIR_INFO>("FileName");
                        while (true)
                        {
                            var fei = Marshal.PtrToStructure<FILE_ID_EXTD_DIR_INFO>(c);
                            if (fei.FileNameLength > 0)
                            {
                                // FileNameLength is in bytes, not characters. A length of 10 is
                                // read as 5 UTF-16 characters, for example "a.txt".
                                var name = Marshal.PtrToStringUni(c + offset, fei.FileNameLength / 2);
                                // The directory listing includes the self and parent entries.
                                // Yielding them would make EnumerateAllChildren recurse forever.
                                if (name != "." && name != "..")
                                {
                                    // Every child gets this entry's volume serial number and
                                    // Volume, with no per-child query.
                                    yield return new FileSystemEntry(this, ref fei, name, VolumeSerialNumber, Volume);
                                }
                            }

                            // A zero NextEntryOffset marks the last entry in this buffer, not the
                            // end of the directory.
                            if (fei.NextEntryOffset == 0)
                            {
                                break;
                            }

                            // Offsets are relative to the current entry, so c advances by them
                            // instead of being indexed from the buffer start.
                            c += fei.NextEntryOffset;
                        }
                    }
                }
                finally
                {
                    CloseHandle(h);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Gets all children of this file system entry.
        /// </summary>
        /// <param name="options">Defines the enumeration mode.</param>
        /// <param name="bufferSize">Buffer size used for the lowlevel read, defaults to 4096 (=> highly efficient).</param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        /// <remarks>Set <see cref="FileSystemEntryEnumerationOptions.BreadthFirst"/> for broard-first enumeration.</remarks>
        public IEnumerable<FileSystemEntry> EnumerateAllChildren(FileSystemEntryEnumerationOptions options = FileSystemEntryEnumerationOptions.None, int bufferSize = 4096, bool throwOnError = true)
        {
            if (!IsDirectory)
            {
                yield break;
            }

            // In breadth-first mode, every direct child is yielded before any subdirectory is
            // entered. Subdirectories are then walked in the order they were listed, each one
            // fully (one subtree after another). It is not strict level order across sibling
            // subtrees.
            if (options.HasFlag(FileSystemEntryEnumerationOptions.BreadthFirst))
            {
                List<FileSystemEntry> dirs = new List<FileSystemEntry>();
                foreach (var child in EnumerateChildren(bufferSize, throwOnError))
                {
                    yield return child;
                    // Only the directories of this level are kept in memory, not the whole tree.
                    if (child.IsDirectory && child.ReparsePointTag != IO_REPARSE_TAG_MOUNT_POINT && child.ReparsePointTag != IO_REPARSE_TAG_SYMLINK) dirs.Add(child);
                }
                foreach (var d in dirs)
                {
                    foreach (var child in d.EnumerateAllChildren(options, bufferSize, throwOnError))
                    {
                        yield return child;
                    }
                }
            } else
            {
                // In depth-first mode, each subdirectory is walked right after it is yielded,
                // before its next sibling.
                foreach (var child in EnumerateChildren(bufferSize, throwOnError))
                {
                    yield return child;
                    if (child.IsDirectory && child.ReparsePointTag != IO_REPARSE_TAG_MOUNT_POINT && child.ReparsePointTag != IO_REPARSE_TAG_SYMLINK)
                    {
                        foreach (var c in child.EnumerateAllChildren(options, bufferSize, throwOnError))
                        {
                            yield return c;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks whether the path is pinned for offline availability.
        /// </summary>
        /// <param name="fullPath"></param>
        /// <returns></returns>
        public static bool IsPathPinned(string fullPath)
        {
            if (fullPath == null)
            {
                throw new ArgumentNullException(nameof(fullPath));
            }

            return GetAttributesByPath(fullPath).HasFlag((FileAttributes)FILE_ATTRIBUTE.FILE_ATTRIBUTE_PINNED);
        }

        /// <summary>
        /// Checks whether the path is unpinned and not partially deferred.
        /// </summary>
        /// <param name="fullPath"></param>
        /// <returns></returns>
        public static bool IsPathUnpinned(string fullPath)
        {
            if (fullPath == null)
            {
                throw new ArgumentNullException(nameof(fullPath));
            }

            return GetAttributesByPath(fullPath).HasFlag((FileAttributes)FILE_ATTRIBUTE.FILE_ATTRIBUTE_UNPINNED);
        }

        private static IntPtr CreateFile(bool throwOnError, string fullPath, Int32 access = 0, Int32 flags = 0, Int32 shareMode = 0, Int32 creationDisposition = OPEN_EXISTING)
        {
            // Backup semantics is always added because CreateFile cannot open a directory handle
            // without it.
            flags |= FILE_FLAG_BACKUP_SEMANTICS;
            var h = CreateFile(fullPath, access, shareMode, IntPtr.Zero, creationDisposition, flags, IntPtr.Zero);
            // The non-short-circuit & evaluates both sides. It only throws when the handle is
            // invalid and throwOnError is set.
            if (IsInvalidHandle(h) & throwOnError)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            return h;
        }

        /// <summary>
        /// Gets the basic file information of the file system entry pointed by the full path.
        /// </summary>
        /// <param name="fullPath"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static FileSystemBasicInfo GetBasicInformation(string fullPath, bool throwOnError = true)
        {
            if (fullPath == null)
            {
                throw new ArgumentNullException(nameof(fullPath));
            }

            var h = CreateFile(throwOnError, fullPath);
            if (IsInvalidHandle(h))
            {
                if (throwOnError)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                return null;
            }

            var info = new FILE_BASIC_INFO();
            if (!GetFileInformationByHandleEx(h, FILE_INFO_BY_HANDLE_CLASS.FileBasicInfo, ref info, Marshal.SizeOf<FILE_BASIC_INFO>()))
            {
                var gle = Marshal.GetLastWin32Error();
                CloseHandle(h);
                if (throwOnError)
                {
                    throw new Win32Exception(gle);
                }
                return null;
            }
            try
            {
                return new FileSystemBasicInfo(ref info);
            }
            finally
            {
                CloseHandle(h);
            }
        }

        /// <summary>
        /// Invalid parameter from the id query is reported as the object ID error. Every other code
        /// becomes a Win32Exception.
        /// </summary>
        private static void ThrowObjectIdError(int gle)
        {
            if (gle == ERROR_INVALID_PARAMETER)
            {
                throw new ValviVanException("SHB0054: This file system entry doesn't support NTFS object ID.");
            }
            throw new Win32Exception(gle);
        }

        /// <summary>
        /// Gets the id of the file system entry pointed by the full path.
        /// The volume is identified by its guid.
        /// </summary>
        /// <param name="fullPath"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static Tuple<string, Guid> GetIdWithVolumeGuid(string fullPath, bool throwOnError = true)
        {
            var result = GetIdWithVolumeSerialNumber(fullPath, throwOnError);
            if (result == null)
            {
                return null;
            }

            // As in the handle constructor, only the low 32 bits of the serial number are
            // compared. With no matching volume, InvalidOperationException is thrown, or null is
            // returned when throwOnError is false.
            var volume = FileSystemVolume.EnumerateAll(false).FirstOrDefault(v => v.SerialNumber == (int) result.Item1);
            if (volume != null)
            {
                return new Tuple<string, Guid>(volume.Guid, result.Item2);
            }

            if (throwOnError)
            {
                throw new InvalidOperationException();
            }

            return null;
        }

        /// <summary>
        /// Gets the id of the file system entry pointed by the full path.
        /// </summary>
        /// <param name="fullPath"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static Tuple<ulong, Guid> GetIdWithVolumeSerialNumber(string fullPath, bool throwOnError = true)
        {
            if (fullPath == null)
            {
                throw new ArgumentNullException(nameof(fullPath));
            }

            var h = CreateFile(throwOnError, fullPath);
            if (IsInvalidHandle(h))
            {
                if (throwOnError)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                return null;
            }

            var fid = new FILE_ID_INFO();
            if (!GetFileInformationByHandleEx(h, FILE_INFO_BY_HANDLE_CLASS.FileIdInfo, ref fid, Marshal.SizeOf<FILE_ID_INFO>()))
            {
                var gle = Marshal.GetLastWin32Error();
                CloseHandle(h);
                if (throwOnError)
                {
                    ThrowObjectIdError(gle);
                }
                return null;
            }

            try
            {
                return new Tuple<ulong, Guid>(fid.VolumeSerialNumber, fid.FileId);
            }
            finally
            {
                CloseHandle(h);
            }
        }

        /// <summary>
        /// Gets the usn of the file system entry pointed by the full path.
        /// </summary>
        /// <param name="fullPath"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static long? GetUsn(string fullPath, bool throwOnError = true)
        {
            if (fullPath == null)
            {
                throw new ArgumentNullException(nameof(fullPath));
            }
            var h = CreateFile(throwOnError, fullPath);
            if (IsInvalidHandle(h))
            {
                if (throwOnError)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                return null;
            }

            try
            {
                var u = Marshal.AllocHGlobal(4096);
                try
                {
                    if (DeviceIoControl(h, FSCTL_READ_FILE_USN_DATA, IntPtr.Zero, 0, u, 4096, out Int32 dummy, IntPtr.Zero))
                    {
                        // Only the Usn field of the version 2 record header is read, so the
                        // 4096-byte buffer is far larger than needed.
                        return Marshal.PtrToStructure<USN_RECORD_V2>(u).Usn;
                    }
                    if (throwOnError)
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(u);
                }
            }
            finally
            {
                CloseHandle(h);
            }
            return null;
        }

        /// <summary>
        /// Gets the mount point of the file system entry pointed by the full path.
        /// </summary>
        /// <param name="fullPath"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static FileSystemMountPoint GetMountPoint(string fullPath, bool throwOnError = true)
        {
            if (fullPath == null)
            {
                throw new ArgumentNullException(nameof(fullPath));
            }

            // The reparse point is opened itself, so the link's own data is read rather than the
            // target's.
            var h = CreateFile(throwOnError, fullPath, flags: FILE_FLAG_OPEN_REPARSE_POINT);
            if (IsInvalidHandle(h))
            {
                if (throwOnError)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                return null;
            }

            try
            {
                return GetMountPoint(h, throwOnError);
            }
            finally
            {
                CloseHandle(h);
            }
        }

        /// <summary>
        /// Gets the symbolic link of the file system entry pointed by the full path.
        /// </summary>
        /// <param name="fullPath"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static FileSystemSymbolicLink GetSymbolicLink(string fullPath, bool throwOnError = true)
        {
            if (fullPath == null)
            {
                throw new ArgumentNullException(nameof(fullPath));
            }

            var h = CreateFile(throwOnError, fullPath, flags: FILE_FLAG_OPEN_REPARSE_POINT);
            if (IsInvalidHandle(h))
            {
                if (throwOnError)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                return null;
            }

            try
            {
                return GetSymbolicLink(h, throwOnError);
            }
            finally
            {
                CloseHandle(h);
            }
        }

        /// <summary>
        /// Gets the mount point of the file system entry pointed at the current handle.
        /// </summary>
        /// <param name="handle">An open handle to the file system entry.</param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static FileSystemMountPoint GetMountPoint(IntPtr handle, bool throwOnError = true)
        {
            var data = GetReparsePointData(handle, throwOnError);
            // At least 4 bytes are needed to read the reparse tag. Shorter data can be neither a
            // mount point nor a symbolic link.
            if (data == null || data.Length < 4)
            {
                return null;
            }
            return ParseLink(data) as FileSystemMountPoint;
        }

        /// <summary>
        /// Gets the symbolic link of the file system entry pointed at the current handle.
        /// </summary>
        /// <param name="handle">An open handle to the file system entry.</param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static FileSystemSymbolicLink GetSymbolicLink(IntPtr handle, bool throwOnError = true)
        {
            var data = GetReparsePointData(handle, throwOnError);
            if (data == null || data.Length < 4)
            {
                return null;
            }
            return ParseLink(data) as FileSystemSymbolicLink;
        }

        /// <summary>
        /// Returns a FileSystemMountPoint or a FileSystemSymbolicLink, or null for any other
        /// reparse tag. Callers pick the type they want with "as".
        /// </summary>
        private static object ParseLink(byte[] bytes)
        {
            var offset = 0;

            // is this a link

            var tag = BitConverter.ToInt32(bytes, offset);
            // The tags are compared as signed values, because BitConverter reads the first 4 bytes
            // as Int32 and both tags have the high bit set.
            var isMountPoint = tag == unchecked((Int32)IO_REPARSE_TAG_MOUNT_POINT);
            var isSymlink = tag == unchecked((Int32)IO_REPARSE_TAG_SYMLINK);
            if (!isMountPoint && !isSymlink)
            {
                return null;
            }
            // The header layout is: tag (4 bytes), data length (2), reserved (2), then four 2-byte
            // offset and length fields for the substitute and print names.
            offset += 4;

            var length = BitConverter.ToInt16(bytes, offset);
            offset += 2;

            // skip reserved
            offset += 2;

            var substituteNameOffset = BitConverter.ToInt16(bytes, offset);
            offset += 2;

            var substituteNameLength = BitConverter.ToInt16(bytes, offset);
            offset += 2;

            var printNameOffset = BitConverter.ToInt16(bytes, offset);
            offset += 2;

            var printNameLength = BitConverter.ToInt16(bytes, offset);
            offset += 2;

            SYMLINK_FLAGS symlinkFlags = SYMLINK_FLAGS.SYMLINK_FLAG_NONE;
            // Only symbolic links carry a 4-byte flags field before the path buffer. The path
            // buffer starts at 20 bytes for a symbolic link and at 16 bytes for a mount point.
            if (isSymlink)
            {
                symlinkFlags = (SYMLINK_FLAGS)BitConverter.ToInt32(bytes, offset);
                offset += 4;
            }

            // get the link target

            var substituteName = substituteNameLength > 0 ? Encoding.Unicode.GetString(bytes, offset + substituteNameOffset, substituteNameLength) : null;
            // Name offsets are relative to the start of the path buffer, and lengths are in bytes.
            // An offset of 8 with a length of 12 reads 6 UTF-16 characters starting at offset + 8.
            // A zero length gives null rather than an empty string.
            var printName = printNameLength > 0 ? Encoding.Unicode.GetString(bytes, offset + printNameOffset, printNameLength) : null;

            if (isMountPoint)
            {
                return new FileSystemMountPoint(substituteName, printName);
            }
            return new FileSystemSymbolicLink(substituteName, printName, symlinkFlags);
        }

        /// <summary>
        /// Gets the raw reparse point buffer associated with the file system entry pointed by the full path.
        /// The buffer is defined by the file system implementation that has set it.
        /// </summary>
        /// <param name="fullPath"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static byte[] GetReparsePointData(string fullPath, bool throwOnError = true)
        {
            if (fullPath == null)
            {
                throw new ArgumentNullException(nameof(fullPath));
            }

            var h = CreateFile(throwOnError, fullPath, flags: FILE_FLAG_OPEN_REPARSE_POINT);
            if (IsInvalidHandle(h))
            {
                if (throwOnError)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                return null;
            }

            try
            {
                return GetReparsePointData(h, throwOnError);
            }
            finally
            {
                CloseHandle(h);
            }
        }

        /// <summary>
        /// Gets the raw reparse point buffer associated with the file system entry pointed by the handle.
        /// The buffer is defined by the file system implementation that has set it.
        /// </summary>
        /// <param name="handle"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static byte[] GetReparsePointData(IntPtr handle, bool throwOnError = true)
        {
            // 16 KB is the largest reparse data the system returns for one entry, so a single call
            // is enough.
            var size = 16 * 1024;
            var buffer = new byte[size];

            // this also returns reparse_guid_data_buffer

            if (DeviceIoControl(handle, FSCTL_GET_REPARSE_POINT, IntPtr.Zero, 0, buffer, size, out Int32 r, IntPtr.Zero))
            {
                // The result is trimmed to the bytes actually returned, so its Length reflects the
                // real data size.
                var data = new Byte[r];
                Array.Copy(buffer, data, r);
                return data;
            }

            if (throwOnError)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            return null;
        }

        /// <summary>
        /// Gets the full path of the file system entry pointed at the path.
        /// This will return targets for hard links, symbolic links, mounted points, junctions, etc...
        /// </summary>
        /// <param name="path"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static string GetFullPath(string path, bool throwOnError = true)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            // GetFullPath and GetFinalPath by path return null when the entry cannot be opened,
            // even when throwOnError is set, unless CreateFile itself threw.
            var h = CreateFile(throwOnError, path);
            if (IsInvalidHandle(h))
            {
                return null;
            }

            try
            {
                return GetFullPath(h, throwOnError);
            }
            finally
            {
                CloseHandle(h);
            }
        }

        /// <summary>
        /// Gets the full path of the file system entry at the current handle.
        /// This will return targets for hard links, symbolic links, mounted points, junctions, etc...
        /// </summary>
        /// <param name="handle"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static string GetFullPath(IntPtr handle, bool throwOnError = true)
        {
            var path = GetFinalPath(handle, FinalPathOptions.VOLUME_NAME_DOS, throwOnError);
            if (path == null)
            {
                return null;
            }
            if (path.StartsWith(@"\\?\"))
            {
                return path.Substring(@"\\?\".Length);
            }
            return path;
        }

        /// <summary>
        /// Gets the final path for the file system entry pointed by the path.
        /// This will return targets for hard links, symbolic links, mounted points, junctions, etc...
        /// </summary>
        /// <param name="path"></param>
        /// <param name="options"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static string GetFinalPath(string path, FinalPathOptions options = FinalPathOptions.VOLUME_NAME_DOS, bool throwOnError = true)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            var h = CreateFile(throwOnError, path);
            if (IsInvalidHandle(h))
            {
                return null;
            }

            try
            {
                return GetFinalPath(h, options, throwOnError);
            }
            finally
            {
                CloseHandle(h);
            }
        }

        /// <summary>
        /// Gets the final path for the file system entry at the current handle.
        /// This will return targets for hard links, symbolic links, mounted points, junctions, etc...
        /// </summary>
        /// <param name="handle"></param>
        /// <param name="options"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static string GetFinalPath(IntPtr handle, FinalPathOptions options = FinalPathOptions.VOLUME_NAME_DOS, bool throwOnError = true)
        {
            // Called with a zero-size buffer, the function returns the length needed, including
            // the terminating null. That size then allocates the buffer for the second call.
            var size = GetFinalPathNameByHandle(handle, null, 0, options);
            if (size == 0)
            {
                if (throwOnError)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                return null;
            }

            var buffer = new StringBuilder(size);
            // A second zero return means the call failed, for example because the handle was
            // closed in between.
            if (GetFinalPathNameByHandle(handle, buffer, buffer.Capacity, options) == 0)
            {
                if (throwOnError)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                return null;
            }

            return buffer.ToString();
        }

        /// <summary>
        /// Checks if the path points to a directory.
        /// Details: This WinApi function checks if the last component of the path is a directory, even if parent doesn't exist e.g. "C:\FAKEDIR\Windows" exists while "C:\FAKEDIR" doesn't exist.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool DirectoryExistsByPath(string path) => GetAttributesByPath(path).HasFlag(FileAttributes.Directory);

        /// <summary>
        /// Checks if the path points to a file.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool FileExistsByPath(string path)
        {
            var attributes = GetFileAttributes(path);
            // Attributes of -1 mean the path does not exist. As flags, -1 also has the Directory
            // bit set, so both checks are needed to return false for a missing path.
            return ((FileAttributes)attributes).HasFlag(FileAttributes.Directory) == false && attributes != -1;
        }

        /// <summary>
        /// Checks if the path exists.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool ExistsByPath(string path) => GetFileAttributes(path) != -1;

        /// <summary>
        /// Checks if the id exists.
        /// </summary>
        /// <param name="volumeGuid"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public static bool ExistsById(string volumeGuid, Guid id)
        {
            var h = OpenById(volumeGuid, id, 0, FileShare.None, false);
            // OpenById is called with throwOnError false and returns IntPtr.Zero when the id
            // cannot be opened.
            var r = h != IntPtr.Zero;
            CloseHandle(h);
            return r;
        }

        /// <summary>
        /// Gets the attributes for the file system entry pointed by the id.
        /// </summary>
        /// <param name="volumeGuid"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public static FileAttributes GetAttributesById(string volumeGuid, Guid id)
        {
            var attributeids = new FILE_ATTRIBUTE_TAG_INFO();

            var h = OpenById(volumeGuid, id, 0, FileShare.None, false);
            if (IsInvalidHandle(h))
            {
                // A return of 0 means the attributes could not be read, whether because the id
                // could not be opened or the query failed.
                return 0;
            }

            var r = GetFileInformationByHandleEx(h, FILE_INFO_BY_HANDLE_CLASS.FileAttributeTagInfo, ref attributeids, Marshal.SizeOf<FILE_ATTRIBUTE_TAG_INFO>());

            CloseHandle(h);

            if (!r)
            {
                return 0;
            }

            return attributeids.FileAttributes;
        }

        /// <summary>
        /// Gets the attributes for the file system entry at the path.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static FileAttributes GetAttributesByPath(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }
            
            var r = GetFileAttributes(path);
            // A missing path gives 0, which has no flags, so the HasFlag-based checks above return
            // false rather than throwing.
            if (r == -1)
            {
                return 0;
            }
            return (FileAttributes)r;
        }

        /// <summary>
        /// Gets the file system entry from a native handle.
        /// If the function succeeds, <see cref="CloseHandle"/> will be handle the supplied handle.
        /// </summary>
        /// <param name="handle"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static FileSystemEntry FromHandle(IntPtr handle, bool throwOnError = true)
        {
            // On success, the returned entry has already closed the handle. Callers must not use
            // or close it again.
            if (handle == IntPtr.Zero || handle == INVALID_HANDLE_VALUE)
            {
                if (throwOnError)
                {
                    throw new ArgumentException(null, nameof(handle));
                }
                return null;
            }
            try
            {
                return new FileSystemEntry(handle);
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
                return null;
            }
        }

        /// <summary>
        /// Gets the file system entry referenced at the specified path.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static FileSystemEntry FromPath(string path, bool throwOnError = true)
        {
            // The handle opened here is consumed and closed by the constructor.
            var h = CreateFile(throwOnError, path);
            if (IsInvalidHandle(h))
            {
                return null;
            }
            return new FileSystemEntry(h);
        }

        private static Int32 ToAccess(FileAccess access)
        {
            if (access == FileAccess.Read)
            {
                return GENERIC_READ;
            }
            if (access == FileAccess.Write)
            {
                return GENERIC_WRITE;
            }
            if (access == FileAccess.ReadWrite)
            {
                return GENERIC_READ | GENERIC_WRITE;
            }
            // Any other value is passed through as raw access rights. This lets callers cast
            // native rights such as FILE_WRITE_ATTRIBUTES to FileAccess, as
            // SetBasicInformationById does.
            return (Int32)access;
        }

        /// <summary>
        /// Opens the file system entry path and returns a native handle.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="mode"></param>
        /// <param name="access"></param>
        /// <param name="share"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static IntPtr OpenByPath(string path, FileMode mode = FileMode.Open, FileAccess access = FileAccess.Read, FileShare share = FileShare.Read | FileShare.Write | FileShare.Delete, bool throwOnError = true)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            var faccess = ToAccess(access);
            // FileMode values map directly onto the native creation dispositions (Open is 3,
            // OPEN_EXISTING), so the cast carries the mode unchanged.
            var h = CreateFile(path, faccess, (Int32)share, IntPtr.Zero, (Int32)mode, FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero);
            if (IsInvalidHandle(h))
            {
                if (throwOnError)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                // Failure is reported as IntPtr.Zero, not INVALID_HANDLE_VALUE, so callers test
                // with IsInvalidHandle, which checks both.
                return IntPtr.Zero;
            }
            return h;
        }

        /// <summary>
        /// Runs code after opening the file system entry path and closes it after calling the action.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="action"></param>
        /// <param name="mode"></param>
        /// <param name="access"></param>
        /// <param name="share"></param>
        /// <param name="throwOnError"></param>
        public static void RunByPath(string path, Action<IntPtr> action, FileMode mode = FileMode.Open, FileAccess access = FileAccess.Read, FileShare share = FileShare.Read | FileShare.Write | FileShare.Delete, bool throwOnError = true)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            var h = OpenByPath(path, mode, access, share, throwOnError);
            if (IsInvalidHandle(h))
            {
                return;
            }

            try
            {
                action(h);
            }
            finally
            {
                CloseHandle(h);
            }
        }

        /// <summary>
        /// Runs code after opening the file system entry path and closes it after calling the action.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="path"></param>
        /// <param name="func"></param>
        /// <param name="mode"></param>
        /// <param name="access"></param>
        /// <param name="share"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static T RunByPath<T>(string path, Func<IntPtr, T> func, FileMode mode = FileMode.Open, FileAccess access = FileAccess.Read, FileShare share = FileShare.Read | FileShare.Write | FileShare.Delete, bool throwOnError = true)
        {
            if (func == null)
            {
                throw new ArgumentNullException(nameof(func));
            }

            var h = OpenByPath(path, mode, access, share, throwOnError);
            if (IsInvalidHandle(h))
            {
                // When the path cannot be opened and throwOnError is false, func is not called and
                // default(T) is returned.
                return default(T);
            }

            try
            {
                return func(h);
            }
            finally
            {
                CloseHandle(h);
            }
        }

        /// <summary>
        /// Gets the file system entry referenced by the volume and id.
        /// </summary>
        /// <param name="volumeGuid"></param>
        /// <param name="id"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static FileSystemEntry FromId(string volumeGuid, Guid id, bool throwOnError = true)
        {
            // The Guid's 16 bytes are used as an extended file id, which matches the FileId
            // returned by FileIdInfo and by directory enumeration.
            return FromId(volumeGuid, FILE_ID_TYPE.ExtendedFileIdType, id.ToByteArray(), FILE_FLAG_BACKUP_SEMANTICS, throwOnError);
        }

        /// <summary>
        /// Gets the file system entry referenced by the volume and id.
        /// </summary>
        /// <param name="volumeGuid"></param>
        /// <param name="type"></param>
        /// <param name="id"></param>
        /// <param name="dwFlagsAndAttributes"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        private static FileSystemEntry FromId(string volumeGuid, FILE_ID_TYPE type, byte[] id, Int32 dwFlagsAndAttributes, bool throwOnError)
        {
            var h = OpenById(volumeGuid, type, id, dwFlagsAndAttributes, 0, FileShare.None, throwOnError);
            if (IsInvalidHandle(h))
            {
                return null;
            }
            return new FileSystemEntry(h);
        }

        /// <summary>
        /// Closes a native handle handle.
        /// </summary>
        /// <param name="handle"></param>
        /// <returns></returns>
        public static bool Close(IntPtr handle)
        {
            if (IsInvalidHandle(handle))
            {
                return false;
            }
            return CloseHandle(handle);
        }

        /// <summary>
        /// Runs code after opening the file system entry id and closes it after calling the action.
        /// </summary>
        /// <param name="volumeGuid"></param>
        /// <param name="id"></param>
        /// <param name="action"></param>
        /// <param name="access"></param>
        /// <param name="share"></param>
        /// <param name="throwOnError"></param>
        public static void RunById(string volumeGuid, Guid id, Action<IntPtr> action, FileAccess access = FileAccess.Read, FileShare share = FileShare.Read | FileShare.Write | FileShare.Delete, bool throwOnError = true)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            var h = OpenById(volumeGuid, id, access, share, throwOnError);
            if (IsInvalidHandle(h))
            {
                return;
            }

            try
            {
                action(h);
            }
            finally
            {
                CloseHandle(h);
            }
        }

        /// <summary>
        /// Runs code after opening the file system entry id and closes it after calling the action.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="volumeGuid"></param>
        /// <param name="id"></param>
        /// <param name="func"></param>
        /// <param name="access"></param>
        /// <param name="share"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static T RunById<T>(string volumeGuid, Guid id, Func<IntPtr, T> func, FileAccess access = FileAccess.Read, FileShare share = FileShare.Read | FileShare.Write | FileShare.Delete, bool throwOnError = true)
        {
            if (func == null)
            {
                throw new ArgumentNullException(nameof(func));
            }

            var h = OpenById(volumeGuid, id, access, share, throwOnError);
            if (IsInvalidHandle(h))
            {
                return default(T);
            }

            try
            {
                return func(h);
            }
            finally
            {
                CloseHandle(h);
            }
        }

        /// <summary>
        /// Creates the directory.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static bool CreateDirectoryByPath(string path, bool throwOnError = true)
        {
            if (!CreateDirectory(path, IntPtr.Zero))
            {
                if (throwOnError)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sets the attributes for the directory/file pointed by id on the current volume.
        /// </summary>
        /// <param name="volumeGuid"></param>
        /// <param name="id"></param>
        /// <param name="attributes"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static FileAttributes SetAttributesById(string volumeGuid, Guid id, FileAttributes attributes, bool throwOnError = true)
        {
            var u = FromId(volumeGuid, id, throwOnError);
            if (u == null)
            {
                return 0;
            }

            // The path is resolved from the id first, because attributes are set by path. The
            // return value is the attributes read before the change, not the new ones.
            if (!SetAttributesByPath(u.GetFinalPath(), attributes, throwOnError))
            {
                return 0;
            }

            return u.Attributes;
        }

        /// <summary>
        /// Sets the attributes for the directory/file pointed by a path.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="attributes"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static bool SetAttributesByPath(string path, FileAttributes attributes, bool throwOnError = true)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            if (!SetFileAttributes(path, attributes))
            {
                if (throwOnError)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sets the basic information for the directory/file pointed by a path.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="basicInfo"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static bool SetBasicInformationByPath(string path, FileSystemBasicInfo basicInfo, bool throwOnError = true)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            if (basicInfo == null)
            {
                throw new ArgumentNullException(nameof(basicInfo));
            }

            return SetBasicInformationByPath(path, basicInfo.CreationTime, basicInfo.LastAccessTime, basicInfo.LastWriteTime, basicInfo.ChangeTime, basicInfo.Attributes, throwOnError);
        }

        /// <summary>
        /// Sets the basic information for the directory/file pointed by a path.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="creationTime"></param>
        /// <param name="lastAccessTime"></param>
        /// <param name="lastWriteTime"></param>
        /// <param name="changeTime"></param>
        /// <param name="attributes"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static bool SetBasicInformationByPath(string path, DateTime creationTime, DateTime lastAccessTime, DateTime lastWriteTime, DateTime changeTime, FileAttributes attributes, bool throwOnError = true)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            var h = CreateFile(throwOnError, path, FILE_WRITE_ATTRIBUTES);
            if (IsInvalidHandle(h))
            {
                return false;
            }

            try
            {
                return SetBasicInformationByHandle(h, creationTime, lastAccessTime, lastWriteTime, changeTime, attributes, throwOnError);
            }
            finally
            {
                CloseHandle(h);
            }
        }

        /// <summary>
        /// Renames the file pointed by path to the new name.
        /// Newname must either be an absolute path or only include the filename (or relative path).
        /// This operation can't move the file to another directory.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="newName"></param>
        /// <param name="throwOnError"></param>
        /// <param name="replaceIfExists">An existing file at the destination is replaced, otherwise the rename fails.</param>
        /// <returns></returns>
        public static bool RenameByPath(string path, string newName, bool throwOnError = true, bool replaceIfExists = false)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            if (newName == null)
            {
                throw new ArgumentNullException(nameof(newName));
            }

            string dest;
            // A name with no separator is placed in the same directory as the source, so "b.txt"
            // for "C:\d\a.txt" becomes "C:\d\b.txt". A name with separators must be rooted,
            // otherwise ArgumentException is thrown.
            if (newName.IndexOf(Path.DirectorySeparatorChar) < 0)
            {
                var dir = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(dir))
                {
                    dest = newName;
                }
                else
                {
                    dest = Path.Combine(dir, newName);
                }
            }
            else
            {
                if (!Path.IsPathRooted(newName))
                {
                    throw new ArgumentException(null, nameof(newName));
                }
                dest = newName;
            }

            // A rename through file information needs a handle opened with DELETE access.
            var h = CreateFile(throwOnError, path, DELETE);
            if (IsInvalidHandle(h))
            {
                return false;
            }

            try
            {
                var info = new FILE_RENAME_INFO
                {
                    ReplaceIfExists = replaceIfExists,
                    FileNameLength = dest.Length * 2
                };
                var foffsetFileName = (Int32)Marshal.OffsetOf<FILE_RENAME_INFO>(nameof(FILE_RENAME_INFO.FileName));
                // The buffer holds the fixed part up to FileName, the name bytes and one
                // terminating character. For "C:\d\b.txt" (10 characters) that is the offset + 20
                // + 2 bytes.
                var infosize = foffsetFileName + info.FileNameLength + Marshal.SystemDefaultCharSize;

                var ptr = Marshal.AllocHGlobal(infosize);
                try
                {
                    // Only the fixed fields are marshaled from the struct. The full name, with its
                    // terminator, is copied over the one-character FileName slot that follows.
                    Marshal.StructureToPtr(info, ptr, false);
                    var chars = (dest + '\0').ToCharArray();
                    Marshal.Copy(chars, 0, ptr + foffsetFileName, chars.Length);

                    if (!SetFileInformationByHandle(h, FILE_INFO_BY_HANDLE_CLASS.FileRenameInfo, ptr, infosize))
                    {
                        if (throwOnError)
                        {
                            throw new Win32Exception(Marshal.GetLastWin32Error());
                        }
                        return false;
                    }
                    return true;
                }
                finally
                {
                    Marshal.FreeHGlobal(ptr);
                }
            }
            finally
            {
                CloseHandle(h);
            }
        }

        /// <summary>
        /// Renames the file pointed by the id to the new name.
        /// Newname must either be an absolute path or only include the filename (or relative path).
        /// This operation can't move the file to another directory.
        /// </summary>
        /// <param name="volumeGuid"></param>
        /// <param name="id"></param>
        /// <param name="newName"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static bool RenameById(string volumeGuid, Guid id, string newName, bool throwOnError = true)
        {
            if (volumeGuid == null)
            {
                throw new ArgumentNullException(nameof(volumeGuid));
            }

            if (newName == null)
            {
                throw new ArgumentNullException(nameof(newName));
            }

            var u = FromId(volumeGuid, id, throwOnError);
            if (u == null)
            {
                return false;
            }

            return RenameByPath(u.GetFinalPath(), newName, throwOnError);
        }

        /// <summary>
        /// Sets the basic information for the file pointed by the id.
        /// </summary>
        /// <param name="volumeGuid"></param>
        /// <param name="id"></param>
        /// <param name="basicInfo"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static bool SetBasicInformationById(string volumeGuid, Guid id, FileSystemBasicInfo basicInfo, bool throwOnError = true)
        {
            if (volumeGuid == null)
            {
                throw new ArgumentNullException(nameof(volumeGuid));
            }

            // basicInfo is dereferenced without a null check, so a null value throws
            // NullReferenceException rather than ArgumentNullException.
            return SetBasicInformationById(volumeGuid, id, basicInfo.CreationTime, basicInfo.LastAccessTime, basicInfo.LastWriteTime, basicInfo.ChangeTime, basicInfo.Attributes, throwOnError);
        }

        /// <summary>
        /// Sets the basic information for the file pointed by the id.
        /// </summary>
        /// <param name="volumeGuid"></param>
        /// <param name="id"></param>
        /// <param name="creationTime"></param>
        /// <param name="lastAccessTime"></param>
        /// <param name="lastWriteTime"></param>
        /// <param name="changeTime"></param>
        /// <param name="attributes"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static bool SetBasicInformationById(string volumeGuid, Guid id, DateTime creationTime, DateTime lastAccessTime, DateTime lastWriteTime, DateTime changeTime, FileAttributes attributes, bool throwOnError = true)
        {
            if (volumeGuid == null)
            {
                throw new ArgumentNullException(nameof(volumeGuid));
            }

            var h = OpenById(volumeGuid, id, (FileAccess)FILE_WRITE_ATTRIBUTES, FileShare.None, throwOnError);
            if (IsInvalidHandle(h))
            {
                return false;
            }

            try
            {
                return SetBasicInformationByHandle(h, creationTime, lastAccessTime, lastWriteTime, changeTime, attributes, throwOnError);
            }
            finally
            {
                CloseHandle(h);
            }
        }

        private static bool SetBasicInformationByHandle(IntPtr handle, DateTime creationTime, DateTime lastAccessTime, DateTime lastWriteTime, DateTime changeTime, FileAttributes attributes, bool throwOnError = true)
        {
            var info = new FILE_BASIC_INFO
            {
                CreationTimeUtc = creationTime,
                ChangeTimeUtc = changeTime,
                LastAccessTimeUtc = lastAccessTime,
                LastWriteTimeUtc = lastWriteTime,
                FileAttributes = attributes
            };

            if (!SetFileInformationByHandle(handle, FILE_INFO_BY_HANDLE_CLASS.FileBasicInfo, ref info, Marshal.SizeOf<FILE_BASIC_INFO>()))
            {
                if (throwOnError)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Unprotects a file by removing the read-only attribute.
        /// </summary>
        /// <param name="volumeGuid"></param>
        /// <param name="id"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static bool Unprotect(string volumeGuid, Guid id, bool throwOnError = true)
        {
            var u = FromId(volumeGuid, id, throwOnError);
            // A false return covers both an entry that could not be found and one that was not
            // read-only.
            if (u == null || !u.Attributes.HasFlag(FileAttributes.ReadOnly))
            {
                return false;
            }

            var a = u.Attributes & ~FileAttributes.ReadOnly;
            return SetAttributesByPath(u.GetFinalPath(), a, throwOnError);
        }

        /// <summary>
        /// Deletes a file system entry referenced by the volume and id.
        /// </summary>
        /// <param name="volumeGuid"></param>
        /// <param name="id"></param>
        /// <param name="unprotect"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static bool DeleteById(string volumeGuid, Guid id, bool unprotect = false, bool throwOnError = true)
        {
            if (volumeGuid == null)
            {
                throw new ArgumentNullException(nameof(volumeGuid));
            }

            var e = FromId(volumeGuid, id, throwOnError);
            if (e == null)
            {
                return false;
            }

            return DeleteByPath(e.GetFinalPath(), unprotect, throwOnError);
        }

        /// <summary>
        /// Deletes a file system entry referenced by the path.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="unprotect"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static bool DeleteByPath(string path, bool unprotect = false, bool throwOnError = true)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            var attributes = GetFileAttributes(path);
            if (attributes == -1)
            {
                // A path that does not exist returns false without throwing, even with
                // throwOnError set.
                return false;
            }

            var fa = (FileAttributes)attributes;
            // Read-only is cleared before the delete, because marking a read-only entry for
            // deletion fails. A failure to clear it only throws when throwOnError is set.
            // Otherwise the delete is still attempted.
            if (unprotect && fa.HasFlag(FileAttributes.ReadOnly))
            {
                fa &= ~FileAttributes.ReadOnly;
                SetAttributesByPath(path, fa, throwOnError);
            }

            var h = CreateFile(throwOnError, path, DELETE);
            if (IsInvalidHandle(h))
            {
                return false;
            }

            try
            {
                var dinfo = new FILE_DISPOSITION_INFO
                {
                    DeleteFile = true
                };
                // The disposition only marks the entry. It is removed when the last handle to it
                // closes, which for this handle is the CloseHandle in the finally block.
                if (!SetFileInformationByHandle(h, FILE_INFO_BY_HANDLE_CLASS.FileDispositionInfo, ref dinfo, Marshal.SizeOf<FILE_DISPOSITION_INFO>()))
                {
                    if (throwOnError)
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    return false;
                }
                return true;
            }
            finally
            {
                CloseHandle(h);
            }
        }

        /// <summary>
        /// Open a reparse point by path.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="mode"></param>
        /// <param name="access"></param>
        /// <param name="share"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static IntPtr OpenReparsePointByPath(string path, FileMode mode = FileMode.Open, FileAccess access = FileAccess.Read, FileShare share = FileShare.Read | FileShare.Write | FileShare.Delete, bool throwOnError = true)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            var faccess = ToAccess(access);
            // FILE_FLAG_OPEN_REPARSE_POINT opens the link itself instead of its target.
            var h = CreateFile(path, faccess, (Int32)share, IntPtr.Zero, (Int32)mode, FILE_FLAG_OPEN_REPARSE_POINT | FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero);

            if (IsInvalidHandle(h))
            {
                if (throwOnError)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                return IntPtr.Zero;
            }
            return h;
        }

        /// <summary>
        /// Open a reparse point by id.
        /// </summary>
        /// <param name="volumeGuid"></param>
        /// <param name="id"></param>
        /// <param name="access"></param>
        /// <param name="share"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static IntPtr OpenReparsePointById(string volumeGuid, Guid id, FileAccess access = FileAccess.Read, FileShare share = FileShare.Read | FileShare.Write | FileShare.Delete, bool throwOnError = true)
        {
            return OpenById(volumeGuid, FILE_ID_TYPE.ExtendedFileIdType, id.ToByteArray(), FILE_FLAG_OPEN_REPARSE_POINT | FILE_FLAG_BACKUP_SEMANTICS, access, share, throwOnError);
        }

        /// <summary>
        /// Opens the file system entry at the id and returns a native file handle.
        /// If the function succeeds, the caller will be responsible for calling <see cref="CloseHandle"/>.
        /// </summary>
        /// <param name="volumeGuid"></param>
        /// <param name="id"></param>
        /// <param name="access"></param>
        /// <param name="share"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public static IntPtr OpenById(string volumeGuid, Guid id, FileAccess access = FileAccess.Read, FileShare share = FileShare.Read | FileShare.Write | FileShare.Delete, bool throwOnError = true)
        {
            return OpenById(volumeGuid, FILE_ID_TYPE.ExtendedFileIdType, id.ToByteArray(), FILE_FLAG_BACKUP_SEMANTICS, access, share, throwOnError);
        }

        /// <summary>
        /// Opens the file system entry at the id and returns a native file handle.
        /// If the function succeeds, the caller will be responsible for calling <see cref="CloseHandle"/>.
        /// </summary>
        /// <param name="volumeGuid"></param>
        /// <param name="type"></param>
        /// <param name="id"></param>
        /// <param name="access"></param>
        /// <param name="share"></param>
        /// <param name="throwOnError"></param>
        /// <param name="dwFlagsAndAttributes"></param>
        /// <returns></returns>
        private static IntPtr OpenById(string volumeGuid, FILE_ID_TYPE type, byte[] id, Int32 dwFlagsAndAttributes, FileAccess access = FileAccess.Read, FileShare share = FileShare.Read | FileShare.Write | FileShare.Delete, bool throwOnError = true)
        {
            if (volumeGuid == null)
            {
                throw new ArgumentNullException(nameof(volumeGuid));
            }

            // The volume handle only serves as a hint for OpenFileById. It is closed in the
            // finally block, while the returned file handle stays open and belongs to the caller.
            var h = CreateFile(throwOnError, volumeGuid);
            if (IsInvalidHandle(h))
            {
                if (throwOnError)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                return IntPtr.Zero;
            }

            try
            {
                // dwSize must hold the marshaled size of the descriptor, which is 24 bytes: 4 for
                // the size, 4 for the type and 16 for the id.
                var fileid = new FILE_ID_DESCRIPTOR
                {
                    dwSize = Marshal.SizeOf<FILE_ID_DESCRIPTOR>()
                };

                // The descriptor always marshals exactly 16 bytes. A shorter id is zero-padded on
                // the right, for example an 8-byte id fills the first 8 bytes. An id longer than
                // 16 bytes fails in BlockCopy.
                if (id.Length != 16)
                {
                    var cb = new Byte[16];
                    Buffer.BlockCopy(id, 0, cb, 0, id.Length);
                    id = cb;
                }
                fileid.Type = type;
                fileid.FileId = id;

                var faccess = ToAccess(access);

                var fh = OpenFileById(h, ref fileid, faccess, (Int32)share, IntPtr.Zero, dwFlagsAndAttributes);
                if (IsInvalidHandle(fh))
                {
                    var gle = Marshal.GetLastWin32Error();
                    // An unknown id is reported as invalid parameter. It is mapped to path not
                    // found so a missing entry reads the same as a missing path.
                    if (gle == ERROR_INVALID_PARAMETER)
                    {
                        gle = ERROR_PATH_NOT_FOUND;
                    }

                    if (throwOnError)
                    {
                        throw new Win32Exception(gle);
                    }
                    return IntPtr.Zero;
                }
                return fh;
            }
            finally
            {
                CloseHandle(h);
            }
        }

        /// <summary>
        /// Determines when a file path is in recycle bin.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool IsRecycleBinPath(string path)
        {
            // This is a case-insensitive substring test, so any path containing a "$recycle.bin"
            // folder segment matches. A null path returns false.
            return path?.IndexOf(@"\$recycle.bin\", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private FileSystemMountPoint GetMountPoint() => GetMountPoint(FullName, false);

        private FileSystemSymbolicLink GetSymbolicLink() => GetSymbolicLink(FullName, false);

        private FileSystemEntry GetParent()
        {
            // ensures the directory exists

            var directory = Path.GetDirectoryName(FullName);
            if (directory == null)
            {
                return null;
            }

            // A parent is only returned if its directory can be opened, which confirms it still
            // exists.
            var h = CreateFile(false, directory);
            if (IsInvalidHandle(h))
            {
                return null;
            }

            return new FileSystemEntry(h);
        }

        private uint GetReparsePointTag()
        {
            var attributeids = new FILE_ATTRIBUTE_TAG_INFO();

            var h = CreateFile(false, FullName);
            if (h != IntPtr.Zero)
            {
                GetFileInformationByHandleEx(h, FILE_INFO_BY_HANDLE_CLASS.FileAttributeTagInfo, ref attributeids, Marshal.SizeOf<FILE_ATTRIBUTE_TAG_INFO>());
                CloseHandle(h);
            }

            // When the query does not run or fails, the tag stays 0, meaning not a reparse point.
            return attributeids.ReparseTag;
        }

        private FILE_STORAGE_INFO GetStorageInfo()
        {
            FILE_STORAGE_INFO info = new FILE_STORAGE_INFO();

            var h = CreateFile(false, FullName);
            if (h != IntPtr.Zero)
            {
                GetFileInformationByHandleEx(h, FILE_INFO_BY_HANDLE_CLASS.FileStorageInfo, ref info, Marshal.SizeOf<FILE_STORAGE_INFO>());
                CloseHandle(h);
            }

            // If the storage query fails, every storage property reads 0.
            return info;
        }

        private FILE_STANDARD_INFO GetStandardInfo()
        {
            var info = new FILE_STANDARD_INFO();

            var h = CreateFile(false, FullName);
            if (h != IntPtr.Zero)
            {
                GetFileInformationByHandleEx(h, FILE_INFO_BY_HANDLE_CLASS.FileStandardInfo, ref info, Marshal.SizeOf<FILE_STANDARD_INFO>());
                CloseHandle(h);
            }

            // If the standard query fails, AllocationSize, Size and NumberOfLinks read 0.
            return info;
        }

        private static bool IsInvalidHandle(IntPtr handle) => handle == IntPtr.Zero || handle == INVALID_HANDLE_VALUE;

        //
        // Utilities
        //

        private static DateTime FileTimeToUniversalDateTime(long fileTime)
        {
            // Negative file times map to DateTime.MinValue. DateTimeToFileTime maps MinValue back
            // to 0, so an unset time is written back as 0.
            if (fileTime < 0)
            {
                return DateTime.MinValue;
            }

            DateTime dtUtc;

            try
            {
                var dt = DateTime.FromFileTime(fileTime);
                // FromFileTime gives local time, so it is converted back to get a UTC value.
                // Values out of range fall back to MinValue instead of throwing.
                dtUtc = dt.ToUniversalTime();
            }
            catch
            {
                dtUtc = DateTime.MinValue;
            }

            return dtUtc;
        }

        private static long DateTimeToFileTime(DateTime dateTime)
        {
            if (dateTime == DateTime.MinValue)
            {
                return 0;
            }

            // A time of Unspecified kind is rejected, because ToLocalTime would silently treat it
            // as UTC and shift it.
            if (dateTime.Kind == DateTimeKind.Unspecified)
            {
                throw new ArgumentException("DateTime's Kind property value must be specified.", nameof(dateTime));
            }

            try
            {
                // ToFileTime on a local time yields the UTC file time. A Utc input is converted to
                // local first, so both kinds encode the same instant.
                var dtLocal = dateTime.ToLocalTime();
                return dtLocal.ToFileTime();
            }
            catch
            {
                return 0;
            }
        }
    }
}
