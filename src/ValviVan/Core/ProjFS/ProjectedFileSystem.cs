using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace ValviVan.Core.ProjFS
{
    /// <summary>
    /// A projected file system. This calls the Microsoft ProjectedFileSystem API.
    /// https://docs.microsoft.com/fr-fr/windows/win32/projfs/projected-file-system
    /// </summary>
    public class ProjectedFileSystem : IDisposable
    {
        #region HRESULT interop constants

        // error returned by the callbacks of this class
        private const int ERROR_GEN_FAILURE = unchecked((int)0x8007001F); //-2147024865;

        // Projected File System error codes https://docs.microsoft.com/en-us/windows/win32/projfs/projected-file-system-errors
        private const int ERROR_FILE_NOT_FOUND = unchecked((int)0x80070002); //-2147024894;
        private const int ERROR_NOT_SUPPORTED = unchecked((int)0x80070032); //-2147024846;

        // returned when the directory is already marked as a virtualization root
        private const int ERROR_REPARSE_POINT_ENCOUNTERED = unchecked((int)0x8007112B); //-2147020501

        // projected file system is unable to perform requested operation because a non-tombstone full on-disk file is present in the path
        private const int ERROR_FILE_SYSTEM_VIRTUALIZATION_INVALID_OPERATION = unchecked((int)0x80070181); //-2147024511

        #endregion

        private const PRJ_UPDATE_TYPES PRJ_UPDATE_TYPES_ALL = PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_DIRTY_METADATA | PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_DIRTY_DATA | PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_TOMBSTONE | PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_READ_ONLY;

        #region Win32 API - Structures

        #region Private

        // ProjectedFileSystem.PRJ_CALLBACK_DATA
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PRJ_CALLBACK_DATA
        {
            /// <summary>
            /// Field order and types follow the native callback data layout, because the structure
            /// is read directly from the pointer ProjFS passes.
            /// </summary>
            public int Size;
            public PRJ_CALLBACK_DATA_FLAGS Flags;
            public IntPtr NamespaceVirtualizationContext;
            public int CommandId;
            public Guid FileId;
            public Guid DataStreamId;
            public string FilePathName;
            public IntPtr VersionInfo;
            public int TriggeringProcessId;
            public string TriggeringProcessImageFileName;
            public IntPtr InstanceContext;
            /// <summary>
            /// Reads the version structure through the VersionInfo pointer on each access. Every
            /// event argument built in the callbacks goes through this.
            /// </summary>
            public PRJ_PLACEHOLDER_VERSION_INFO VersionInfoStructure { get { return Marshal.PtrToStructure<PRJ_PLACEHOLDER_VERSION_INFO>(VersionInfo); } }
        }

        // PRJ_START_VIRTUALIZING_OPTIONS
        private struct PRJ_STARTVIRTUALIZING_OPTIONS
        {
            public PRJ_STARTVIRTUALIZING_FLAGS Flags;
            public int PoolThreadCount;
            public int ConcurrentThreadCount;
            public IntPtr NotificationMappings;
            public int NotificationMappingsCount;
        }

        // PRJ_NOTIFICATION_MAPPING
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PRJ_NOTIFICATION_MAPPING
        {
            public PRJ_NOTIFY_TYPES NotificationBitMask;
            public string NotificationRoot;
        }

        // ProjectedFileSystem.PRJ_PLACEHOLDER_INFO 
        private struct PRJ_PLACEHOLDER_INFO
        {
            public PRJ_FILE_BASIC_INFO FileBasicInfo;
            public int EaBufferSize;
            public int OffsetToFirstEa;
            public int SecurityBufferSize;
            public int OffsetToSecurityDescriptor;
            public int StreamsInfoBufferSize;
            public int OffsetToFirstStreamInfo;
            public PRJ_PLACEHOLDER_VERSION_INFO VersionInfo;
            /// <summary>
            /// Marks the start of the variable-length tail. Marshal.SizeOf counts this one byte,
            /// and nothing is ever placed after it.
            /// </summary>
            public byte VariableData;
        }

        // ProjectedFileSystem.PRJ_FILE_BASIC_INFO
        internal struct PRJ_FILE_BASIC_INFO
        {
            public bool IsDirectory;
            public long FileSize;
            public long CreationTime;
            public long LastAccessTime;
            public long LastWriteTime;
            public long ChangeTime;
            public FileAttributes FileAttributes;
        }

        // ProjectedFileSystem.PRJ_VIRTUALIZATION_INSTANCE_INFO
        private struct PRJ_VIRTUALIZATION_INSTANCE_INFO { public Guid InstanceID; public int WriteAlignment; }

        private enum PRJ_CALLBACK_DATA_FLAGS : int { PRJ_CB_DATA_FLAG_ENUM_RESTART_SCAN = 0x00000001, PRJ_CB_DATA_FLAG_ENUM_RETURN_SINGLE_ENTRY = 0x00000002 };

        // declares delegates
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int PRJ_START_DIRECTORY_ENUMERATION_CB(IntPtr callbackData, [MarshalAs(UnmanagedType.LPStruct)] Guid enumerationId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int PRJ_END_DIRECTORY_ENUMERATION_CB(IntPtr callbackData, [MarshalAs(UnmanagedType.LPStruct)] Guid enumerationId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private delegate int PRJ_GET_DIRECTORY_ENUMERATION_CB(IntPtr callbackData, [MarshalAs(UnmanagedType.LPStruct)] Guid enumerationId, string searchExpression, IntPtr dirEntryBufferHandle);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int PRJ_GET_PLACEHOLDER_INFO_CB(IntPtr callbackData);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int PRJ_GET_FILE_DATA_CB(IntPtr callbackData, long byteOffset, int length);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int PRJ_QUERY_FILE_NAME_CB(IntPtr callbackData);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private delegate int PRJ_NOTIFICATION_CB(IntPtr callbackData, [MarshalAs(UnmanagedType.U1)] bool isDirectory, PRJ_NOTIFICATION notification, string destinationFileName, IntPtr operationParameters);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private delegate int PRJ_CANCEL_COMMAND_CB(IntPtr callbackData);

        // define the structure to hold the callbacks
        private struct PRJ_CALLBACKS
        {
            public PRJ_START_DIRECTORY_ENUMERATION_CB StartDirectoryEnumerationCallback;
            public PRJ_END_DIRECTORY_ENUMERATION_CB EndDirectoryEnumerationCallback;
            public PRJ_GET_DIRECTORY_ENUMERATION_CB GetDirectoryEnumerationCallback;
            public PRJ_GET_PLACEHOLDER_INFO_CB GetPlaceholderInfoCallback;
            public PRJ_GET_FILE_DATA_CB GetFileDataCallback;
            public PRJ_QUERY_FILE_NAME_CB QueryFileNameCallback;
            public PRJ_NOTIFICATION_CB NotificationCallback;
            public PRJ_CANCEL_COMMAND_CB CancelCommandCallback;
        }

        #endregion

        #endregion

        #region Win32 API - Methods

        private const string DllName = "ProjectedFSLib";

        [DllImport(DllName, CharSet = CharSet.Unicode)]
        private static extern int PrjStartVirtualizing(
            string virtualizationRootPath,
            ref PRJ_CALLBACKS callbacks,
            IntPtr instanceContext,
            ref PRJ_STARTVIRTUALIZING_OPTIONS options, 
            out IntPtr namespaceVirtualizationContext);
        [DllImport(DllName)]
        private static extern void PrjStopVirtualizing(IntPtr namespaceVirtualizationContext);
        [DllImport(DllName, CharSet = CharSet.Unicode)]
        private static extern int PrjMarkDirectoryAsPlaceholder(string rootPathName, string targetPathName, ref PRJ_PLACEHOLDER_VERSION_INFO versionInfo, [MarshalAs(UnmanagedType.LPStruct)] Guid virtualizationInstanceID);
        [DllImport(DllName, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool PrjDoesNameContainWildCards(string fileName);
        [DllImport(DllName, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool PrjFileNameMatch(string fileNameToCheck, string pattern);
        [DllImport(DllName, CharSet = CharSet.Unicode)]
        private static extern int PrjFileNameCompare(string fileName1, string fileName2);
        [DllImport(DllName, CharSet = CharSet.Unicode)]
        private static extern IntPtr PrjAllocateAlignedBuffer(IntPtr namespaceVirtualizationContext, IntPtr size);
        [DllImport(DllName, CharSet = CharSet.Unicode)]
        private static extern void PrjFreeAlignedBuffer(IntPtr buffer);
        [DllImport(DllName, CharSet = CharSet.Unicode)]
        private static extern int PrjGetOnDiskFileState(string destinationFileName, out PRJ_FILE_STATE fileState);

        // PrjFillDirEntryBuffer2 only available from Win10 1903
        [DllImport(DllName, CharSet = CharSet.Unicode)]
        private static extern int PrjFillDirEntryBuffer(string fileName,ref PRJ_FILE_BASIC_INFO fileBasicInfo, IntPtr dirEntryBufferHandle);
        [DllImport(DllName, CharSet = CharSet.Unicode)]
        private static extern int PrjGetVirtualizationInstanceInfo(IntPtr namespaceVirtualizationContext, out PRJ_VIRTUALIZATION_INSTANCE_INFO virtualizationInstanceInfo);
        [DllImport(DllName, CharSet = CharSet.Unicode)]
        private static extern int PrjWritePlaceholderInfo(IntPtr namespaceVirtualizationContext, string destinationFileName, ref PRJ_PLACEHOLDER_INFO placeholderInfo, int placeholderInfoSize);
        [DllImport(DllName, CharSet = CharSet.Unicode)]
        private static extern int PrjWriteFileData(IntPtr namespaceVirtualizationContext, [MarshalAs(UnmanagedType.LPStruct)] Guid dataStreamId, IntPtr buffer, long byteOffset, int length);
        [DllImport(DllName, CharSet = CharSet.Unicode)]
        private static extern int PrjDeleteFile(IntPtr namespaceVirtualizationContext, string destinationFileName, PRJ_UPDATE_TYPES updateFlags, out PRJ_UPDATE_FAILURE_CAUSES failureReason);
        [DllImport(DllName, CharSet = CharSet.Unicode)]
        private static extern int PrjUpdateFileIfNeeded(IntPtr namespaceVirtualizationContext, string destinationFileName, ref PRJ_PLACEHOLDER_INFO placeholderInfo, int placeholderInfoSize, PRJ_UPDATE_TYPES updateFlags, out PRJ_UPDATE_FAILURE_CAUSES failureReason);
        [DllImport(DllName, CharSet = CharSet.Unicode)]
        private static extern int PrjClearNegativePathCache(IntPtr namespaceVirtualizationContext, out uint totalEntryNumber);

        #endregion


        // this concurrent dictionary keeps track of the various created instances across cookies.
        private static readonly ConcurrentDictionary<int, ProjectedFileSystem> _fileSystems = new ConcurrentDictionary<int, ProjectedFileSystem>();
        private static int _currentCookie;

        /// <summary>
        /// Namespace virtualization context returned by PrjStartVirtualizing. It stays zero until
        /// Start succeeds, and the instance helpers pass it as is.
        /// </summary>
        private nint _handle;
        private int _cookie;

        /// <summary>
        /// Keyed by the enumeration id ProjFS passes to the three enumeration callbacks. Entries
        /// live from StartDirectoryEnumeration to EndDirectoryEnumeration.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, Enumeration> _enumerations = new ConcurrentDictionary<Guid, Enumeration>();
        private class Enumeration 
        {
            public Guid Id;
            public IEnumerator<ProjectedFileSystemItem> Enumerator;
        }

        // declares delegates instances
        private static readonly PRJ_START_DIRECTORY_ENUMERATION_CB _startDirectoryEnumeration = StartDirectoryEnumerationCallback;
        /// <summary>
        /// The delegates live in static readonly fields for the whole process, so the garbage
        /// collector never reclaims them while ProjFS still holds the function pointers marshaled
        /// from them. Every instance shares this one callback table.
        /// </summary>
        private static readonly PRJ_END_DIRECTORY_ENUMERATION_CB _endDirectoryEnumeration = EndDirectoryEnumerationCallback;
        private static readonly PRJ_GET_DIRECTORY_ENUMERATION_CB _getDirectoryEnumeration = GetDirectoryEnumerationCallback;
        private static readonly PRJ_GET_PLACEHOLDER_INFO_CB _getPlaceholderInfo = GetPlaceholderInfoCallback;
        private static readonly PRJ_GET_FILE_DATA_CB _getFileData = GetFileDataCallback;
        private static readonly PRJ_QUERY_FILE_NAME_CB _queryFileName = QueryFileNameCallback;
        private static readonly PRJ_NOTIFICATION_CB _notification = NotificationCallback;
        private static readonly PRJ_CANCEL_COMMAND_CB _cancelCommand = CancelCommandCallback;

        // defines callbacks structure
        private static readonly PRJ_CALLBACKS _callbacks = new PRJ_CALLBACKS
        {
            StartDirectoryEnumerationCallback = _startDirectoryEnumeration,
            EndDirectoryEnumerationCallback = _endDirectoryEnumeration,
            GetDirectoryEnumerationCallback = _getDirectoryEnumeration,
            GetPlaceholderInfoCallback = _getPlaceholderInfo,
            GetFileDataCallback = _getFileData,
            QueryFileNameCallback = _queryFileName,
            NotificationCallback = _notification,
            CancelCommandCallback = _cancelCommand,
        };

        #region Private / Implementation

        /// <summary>
        /// Write stream used by this provider to send aligned file data to the system.
        /// </summary>
        private class AlignedStream : Stream
        {
            private readonly IntPtr _context;
            private readonly Guid _id;
            private readonly int _alignment;
            private readonly byte[] _alignmentBuffer;
            private int _alignmentBufferLength;
            private IntPtr _buffer;
            private int _bufferSize;
            private long _fileOffset;

            /// <summary>
            /// The alignment comes from the instance's WriteAlignment. It must be above zero,
            /// because every alignment helper divides by it. fileOffset is the byte offset ProjFS
            /// asked for, and each write advances it.
            /// </summary>
            public AlignedStream(IntPtr context, Guid id, int alignment, long fileOffset)
            {
                _context = context;
                _id = id;
                _alignment = alignment;
                _alignmentBuffer = new byte[alignment];
                _fileOffset = fileOffset;
            }

            public override bool CanRead => false;

            public override bool CanSeek => false;

            public override bool CanWrite => true;

            public override void Flush() { }

            /// <summary>
            /// Rounds up to the next multiple of the alignment, e.g. 10000 with 4096 gives 12288,
            /// and exact multiples stay as they are.
            /// </summary>
            private int AlignUp(int number) => AlignUp(number, out var mod);

            private int AlignUp(int number, out int mod)
            {
                mod = number % _alignment;
                return mod == 0 ? number : number + _alignment - mod;
            }
            /// <summary>
            /// The whole alignment units of number, and the rest in mod: 10000 with alignment 4096
            /// gives 8192 and mod 1808, 100 gives 0 and mod 100.
            /// </summary>
            private int AlignDown(int number, out int mod)
            {
                mod = number % _alignment;
                return number - mod;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                if (buffer == null) throw new ArgumentNullException(nameof(buffer));

                if (offset < 0) throw new ArgumentException(null, nameof(buffer));
                if (offset + count > buffer.Length) throw new ArgumentException(null, nameof(count));
                if (count == 0) return;

                // The native buffer is allocated on the first non-empty write, and reused by later
                // writes and by Dispose. Its size is the array's length rounded up to the
                // alignment, e.g. a 10000-byte array with 4096 alignment gets 12288 bytes; a later,
                // larger array gets a larger buffer.
                var newSize = AlignUp(buffer.Length);
                if (newSize > _bufferSize)
                {
                    // a larger array than the buffer holds gets a larger buffer
                    if (_buffer != IntPtr.Zero)
                    {
                        PrjFreeAlignedBuffer(_buffer);
                    }
                    _buffer = PrjAllocateAlignedBuffer(_context, new IntPtr(newSize));
                    if (_buffer == IntPtr.Zero)
                    {
                        throw new OutOfMemoryException();
                    }
                    _bufferSize = newSize;
                }

                // Bytes left over from the previous write are completed to a full alignment unit
                // first. That block is sent before anything else, so each data write starts where
                // the last one ended and full blocks stay whole. For example, 1808 pending bytes
                // plus the first 2288 new ones form one 4096-byte block.
                if (_alignmentBufferLength > 0)
                {
                    var available = _alignment - _alignmentBufferLength;
                    available = Math.Min(available, count);
                    // unhandled error, probably never get there in case the buffer was busted
                    if (available <= 0)
                        return;
                    Array.Copy(buffer, offset, _alignmentBuffer, _alignmentBufferLength, available);
                    offset += available;
                    _alignmentBufferLength += available;
                    if (_alignmentBufferLength == _alignment)
                    {
                        Marshal.Copy(_alignmentBuffer, 0, _buffer, _alignment);
                        CheckHr(PrjWriteFileData(_context, _id, _buffer, _fileOffset, _alignment));
                        _fileOffset += _alignment;
                        _alignmentBufferLength = 0;
                    }
                    count -= available;
                    if (count <= 0) return;
                }
                // Only whole alignment units are sent directly, and the remainder is held for the
                // next write or for Dispose. With alignment 4096 and count 10000, 8192 bytes are
                // written and 1808 are kept back.
                int toWrite = AlignDown(count, out var rest);
                if (toWrite > 0)
                {
                    Marshal.Copy(buffer, offset, _buffer, toWrite);
                    offset += toWrite;
                    CheckHr(PrjWriteFileData(_context, _id, _buffer, _fileOffset, toWrite));
                    _fileOffset += toWrite;
                }
                // The remainder is appended after whatever is already pending, so the pending
                // count stays below one alignment unit after a full block has been flushed.
                if (rest > 0)
                {
                    Array.Copy(buffer, offset, _alignmentBuffer, _alignmentBufferLength, rest);
                    _alignmentBufferLength += rest;
                }
            }

            /// <summary>
            /// The held tail is sent as the final, possibly shorter write before the aligned buffer
            /// is freed. In the 10000-byte example this is the last 1808 bytes, at offset start +
            /// 8192. A stream that never received data has nothing pending and no buffer, so
            /// nothing is written or freed.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);
                if (_alignmentBufferLength > 0)
                {
                    Marshal.Copy(_alignmentBuffer, 0, _buffer, _alignmentBufferLength);
                    CheckHr(PrjWriteFileData(_context, _id, _buffer, _fileOffset, _alignmentBufferLength));
                }
                if (_buffer != IntPtr.Zero)
                {
                    PrjFreeAlignedBuffer(_buffer);
                    _buffer = IntPtr.Zero;
                }
            }

            public override long Length => throw new NotSupportedException();

            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

            public override void SetLength(long value) => throw new NotSupportedException();
        }

        #endregion

        /// <summary>
        /// Initializes a new instance of the projected file system.
        /// </summary>
        /// <exception cref="ValviVanException">If the process is a 32-bit process.</exception>
        public ProjectedFileSystem()
        {
            // Checked before a cookie is taken, so a rejected instance is never registered.
            if (IntPtr.Size == 4)
                throw new ValviVanException("SHB0026: Projected File System cannot run as a 32-bit binary, as the Windows 'Projected File System' component only supports 64-bit ones.");

            // Instances are identified to ProjFS by an integer cookie passed as the instance
            // context, not by an object reference. The static callbacks map it back through
            // _fileSystems. The counter starts at 0, so the first cookie is 1, and 0 is kept to
            // mean "no cookie" in Dispose.
            _cookie = Interlocked.Increment(ref _currentCookie);
            // Cookies come from Interlocked.Increment and are unique within the process, so
            // AddOrUpdate only ever adds.
            _fileSystems.AddOrUpdate(_cookie, this, (k, old) => this);
        }

        /// <summary>
        /// Raised when system wants to enumerate a folder.
        /// </summary>
        public event EventHandler<ProjectedDirectoryEnumerationEventArgs> DirectoryEnumeration;

        /// <summary>
        /// Called when system needs information about a specific item in the tree
        /// </summary>
        public event EventHandler<ProjectedGetPlaceholderInfoEventArgs> GetPlaceholderInfo;

        /// <summary>
        /// Called when system needs some information about a file, and the presence of it.
        /// Usually this is used when some application accesses the file tree.
        /// </summary>
        public event EventHandler<ProjectedQueryFileNameEventArgs> QueryFileName;

        /// <summary>
        /// Called when an application on disk perform an action on the tree that requires a notification from this provider.
        /// </summary>
        public event System.EventHandler<ProjectedNotificationEventArgs> Notification;

        /// <summary>
        /// Called when an operation is cancelled.
        /// </summary>
        public event System.EventHandler<ProjectedCancelCommandEventArgs> CancelCommand;

        /// <summary>
        /// Triggered when an internal error occurred
        /// </summary>
        public event System.EventHandler<ProjectedFileSystemProviderErrorEventArgs> ProviderError;

        /// <summary>
        /// /!\ This feature is not stable as of now /!\
        /// By default, when a file is deleted the placeholder is removed as well to reflect the change on disk,
        /// This is the consistent default behavior with other providers.
        /// If you need to keep the placeholders after deletion, you might want to set this flag to true.
        /// </summary>
        public virtual bool KeepDeletedFilesAsPlaceHolders { get; set; }
        /// <summary>
        /// /!\ This feature is not stable as of now /!\
        /// By default, when a file is renamed the placeholder is removed and need to be recreated,
        /// This is the consistent default behavior with other providers.
        /// If you need to keep the placeholders after remaning, you might want to set this flag to true
        /// </summary>
        public virtual bool KeepRenamedFilesAsPlaceHolders { get; set; }

        /// <summary>
        /// Starts to mount this virtual file system at the given root path.
        /// </summary>
        /// <param name="directoryPath">Directory path where the virtual file system will be mounted.</param>
        /// <param name="flags">Flags for project file system operations</param>
        /// <exception cref="Win32Exception">If the projected file system cannot be started.</exception>
        /// <exception cref="ValviVanException">If the Projected File System optional component is not enabled.</exception>
        public virtual void Start(string directoryPath, PRJ_STARTVIRTUALIZING_FLAGS flags)
        {
            if (directoryPath == null) throw new ArgumentNullException(nameof(directoryPath));

            // A new instance id is generated on every Start. It is used only to mark the root
            // directory.
            var id = Guid.NewGuid();
            // prepares command
            PRJ_STARTVIRTUALIZING_OPTIONS options = default;
            // Flags is set, and one notification mapping below. Thread counts stay zero.
            options.Flags = flags;
            // The callback table is copied into a local because PrjStartVirtualizing takes it by
            // ref, and a static readonly field cannot be passed by ref outside a static
            // constructor.
            PRJ_CALLBACKS callbacks = _callbacks;

            try
            {
                // A new directory is created and then marked as the virtualization root, and any
                // failure throws. An existing directory is marked without throwing, so the result
                // can be checked below.
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                    var version = default(PRJ_PLACEHOLDER_VERSION_INFO);
                    CheckHr(PrjMarkDirectoryAsPlaceholder(directoryPath, null, ref version, id), true);
                }
                else
                {
                    var version = default(PRJ_PLACEHOLDER_VERSION_INFO);
                    var hr = CheckHr(PrjMarkDirectoryAsPlaceholder(directoryPath, null, ref version, id), false);
                    // if the folder cannot be attached, this means the specified directory
                    // is already attached to a root, in which case we don't throw
                    // https://github.com/microsoft/ProjFS-Managed-API/blob/master/ProjectedFSLib.Managed.API/ManagedProjFSApi.cs
                    if (hr != 0 && hr != ERROR_REPARSE_POINT_ENCOUNTERED)
                        throw new Win32Exception(hr);
                }
            } catch (DllNotFoundException ex)
            {
                // ProjectedFSLib is first loaded by the marking call above. That is why
                // DllNotFoundException is caught only around that block.
                throw new ValviVanException("SHB0025: Cannot load ProjFS binaries. Please make sure 1) you have installed the optional 'Windows Projected File System' component and 2) you have enabled it using the following Powershell command 'Enable-WindowsOptionalFeature -Online -FeatureName Client-ProjFS -NoRestart' (requires elevation).", ex);
            }

            // starts virtualization now, with every notification for the whole root (""): without a
            // mapping ProjFS sends only file opened, new file created and file overwritten, and
            // renames and deletes never come
            var mapping = new PRJ_NOTIFICATION_MAPPING
            {
                NotificationBitMask = PRJ_NOTIFY_TYPES.PRJ_NOTIFY_FILE_OPENED | PRJ_NOTIFY_TYPES.PRJ_NOTIFY_NEW_FILE_CREATED | PRJ_NOTIFY_TYPES.PRJ_NOTIFY_FILE_OVERWRITTEN |
                    PRJ_NOTIFY_TYPES.PRJ_NOTIFY_PRE_DELETE | PRJ_NOTIFY_TYPES.PRJ_NOTIFY_PRE_RENAME | PRJ_NOTIFY_TYPES.PRJ_NOTIFY_PRE_SET_HARDLINK |
                    PRJ_NOTIFY_TYPES.PRJ_NOTIFY_FILE_RENAMED | PRJ_NOTIFY_TYPES.PRJ_NOTIFY_HARDLINK_CREATED | PRJ_NOTIFY_TYPES.PRJ_NOTIFY_FILE_HANDLE_CLOSED_NO_MODIFICATION |
                    PRJ_NOTIFY_TYPES.PRJ_NOTIFY_FILE_HANDLE_CLOSED_FILE_MODIFIED | PRJ_NOTIFY_TYPES.PRJ_NOTIFY_FILE_HANDLE_CLOSED_FILE_DELETED | PRJ_NOTIFY_TYPES.PRJ_NOTIFY_FILE_PRE_CONVERT_TO_FULL,
                NotificationRoot = string.Empty
            };
            options.NotificationMappings = Marshal.AllocHGlobal(Marshal.SizeOf(mapping));
            options.NotificationMappingsCount = 1;
            Marshal.StructureToPtr(mapping, options.NotificationMappings, false);
            try
            {
                CheckHr(PrjStartVirtualizing(directoryPath, ref callbacks, new IntPtr(_cookie), ref options, out _handle), true);
            }
            finally
            {
                Marshal.DestroyStructure<PRJ_NOTIFICATION_MAPPING>(options.NotificationMappings);
                Marshal.FreeHGlobal(options.NotificationMappings);
            }
        }

        /// <summary>
        /// With throwOnError false, the HRESULT is returned for the caller to inspect, and 0 means
        /// success.
        /// </summary>
        private static int CheckHr(int hr, bool throwOnError = true)
        {
            if (hr != 0 && throwOnError) throw new Win32Exception(hr);
            return hr;
        }

        #region Trigger Events

        // Those functions are used to trigger events

        /// <summary>
        /// This function will trigger an event about the internal exception that occurred in this provider.
        /// Regular consumers of this virtual file system may use this to know about internal errors in this provider that
        /// may have occurred in the event handlers.
        /// </summary>
        protected virtual void OnProviderError(object sender, ProjectedFileSystemProviderErrorEventArgs e) => ProviderError?.Invoke(sender, e);


        /// <summary>
        /// Exceptions from ProviderError handlers are swallowed. These wrappers run inside native
        /// callbacks, so handler errors must not propagate from them.
        /// </summary>
        private void OnProviderError(Exception error)
        {
            try
            {
                OnProviderError(this, new ProjectedFileSystemProviderErrorEventArgs(error));
            } catch
            {
                // silent catch, we can't let the user kill this
            }
        }


        /// <summary>
        /// This function will trigger event when an operation gets cancelled
        /// </summary>
        protected virtual void OnCancelCommand(object sender, ProjectedCancelCommandEventArgs e) => CancelCommand?.Invoke(sender, e);


        /// <summary>
        /// Handler exceptions are turned into ProviderError events, so they never leave the native
        /// callback through this path.
        /// </summary>
        private void OnCancelCommand(ProjectedCancelCommandEventArgs e)
        {
            try
            {
                OnCancelCommand(this, e);
            } catch (Exception ex)
            {
                OnProviderError(ex); // pass the error as it's not possible to know from the function in this case
            }
        }

        /// <summary>
        /// This function will trigger an event when client requests for query file names
        /// </summary>
        protected virtual void OnQueryFileName(object sender, ProjectedQueryFileNameEventArgs e) => QueryFileName?.Invoke(sender, e);


        private void OnQueryFileName(ProjectedQueryFileNameEventArgs e)
        {
            try
            {
                OnQueryFileName(this, e);
            }
            catch (Exception ex)
            {
                OnProviderError(ex); // pass the error as it's not possible to know from the function in this case
            }
        }


        /// <summary>
        /// This function will trigger an event specifying that OS requests for placeholders info.
        /// </summary>
        protected virtual void OnGetPlaceholderInfo(object sender, ProjectedGetPlaceholderInfoEventArgs e) => GetPlaceholderInfo?.Invoke(sender, e);


        private void OnGetPlaceholderInfo(ProjectedGetPlaceholderInfoEventArgs e)
        {
            try
            {
                OnGetPlaceholderInfo(this, e);
            }
            catch (Exception ex)
            {
                OnProviderError(ex); // pass the error as it's not possible to know from the function in this case
            }
        }

        /// <summary>
        /// This function will be called when OS requests for folder enumeration.
        /// </summary>
        protected virtual void OnDirectoryEnumeration(object sender, ProjectedDirectoryEnumerationEventArgs e) => DirectoryEnumeration?.Invoke(sender, e);


        private void OnDirectoryEnumeration(ProjectedDirectoryEnumerationEventArgs e)
        {
            try
            {
                OnDirectoryEnumeration(this, e);
            }
            catch (Exception ex)
            {
                OnProviderError(ex); // pass the error as it's not possible to know from the function in this case
            }
        }


        /// <summary>
        /// This function will trigger an event when Operating System issues a notification to projection provider.
        /// </summary>
        protected virtual void OnNotification(object sender, ProjectedNotificationEventArgs e)
        {
            // A rename or a closed deleted file removes the placeholder with all four update types
            // allowed, unless the matching Keep flag is set. DeleteFile throws on failure here.
            // The private wrapper catches that and passes it to ProviderError, and in that case
            // the Notification event is not raised.
            switch (e.Notification)
            {
                case PRJ_NOTIFICATION.PRJ_NOTIFICATION_FILE_RENAMED:
                    if (!KeepRenamedFilesAsPlaceHolders)
                    {
                        DeleteFile(e.FilePath, PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_DIRTY_METADATA | PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_DIRTY_DATA | PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_TOMBSTONE | PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_READ_ONLY, true);
                    }
                    break;
                case PRJ_NOTIFICATION.PRJ_NOTIFICATION_FILE_HANDLE_CLOSED_FILE_DELETED:
                    if (!KeepDeletedFilesAsPlaceHolders)
                    {
                        DeleteFile(e.FilePath, PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_DIRTY_METADATA | PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_DIRTY_DATA | PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_TOMBSTONE | PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_READ_ONLY, true);
                    }
                    break;
            }

            // Subscribers are notified after the placeholder has been removed.
            Notification?.Invoke(sender, e);
        }


        private void OnNotification(ProjectedNotificationEventArgs e)
        {
            try
            {
                OnNotification(this, e);
            }
            catch (Exception ex)
            {
                OnProviderError(ex); // pass the error as it's not possible to know from the function in this case
            }
        }

        #endregion

        #region Public Helper functions

        /// <summary>
        /// Deletes a file from disk, or mark it as Tombstone depending on what ProjFS decides.
        /// </summary>
        public virtual PRJ_UPDATE_FAILURE_CAUSES DeleteFile(string filePath, PRJ_UPDATE_TYPES types = PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_DIRTY_METADATA | PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_DIRTY_DATA | PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_TOMBSTONE | PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_READ_ONLY, bool throwOnError = true)
        {
            if (filePath == null) throw new ArgumentNullException(nameof(filePath));
            // The HRESULT is checked here by hand.
            // ERROR_FILE_SYSTEM_VIRTUALIZATION_INVALID_OPERATION is never thrown, and the failure
            // cause is returned for the caller to inspect. Any other non-zero result throws only
            // when throwOnError is true.
            var r = CheckHr(PrjDeleteFile(_handle, filePath, types, out var message), false);
            if (r != 0 && r != ERROR_FILE_SYSTEM_VIRTUALIZATION_INVALID_OPERATION)
                CheckHr(r, throwOnError);
            return message;
        }

        /// <summary>
        /// Updates a placeholder file. The update is usually conditioned by the policy specified through the updateTypes argument
        /// </summary>
        public virtual PRJ_UPDATE_FAILURE_CAUSES UpdateFileIfNeeded(string filePath, ProjectedFileSystemItem item, PRJ_UPDATE_TYPES types = PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_DIRTY_METADATA | PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_DIRTY_DATA | PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_TOMBSTONE | PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_READ_ONLY, bool throwOnError = true)
        {
            if (filePath == null) throw new ArgumentNullException(nameof(filePath));
            if (item == null) throw new ArgumentNullException(nameof(item));

            // Only the basic info and version go into the structure. The extended attribute,
            // security and stream sizes and offsets stay zero, and the size passed covers the
            // fixed structure only.
            PRJ_PLACEHOLDER_INFO msg = default;
            msg.FileBasicInfo = item.ToNative();
            msg.VersionInfo = item.VersionInfo;
            var size = Marshal.SizeOf(msg);
            CheckHr(PrjUpdateFileIfNeeded(_handle, filePath, ref msg, size, types, out var message), throwOnError);
            return message;
        }

        /// <summary>
        /// Removes items from the OS cache.
        /// Will return the number of removed items, free space on OS can be checked after that call.
        /// The virtual file system will then request again idems if needed.
        /// </summary>
        public virtual long ClearNegativePathCache(bool throwOnError = true)
        {
            // Returns the number of entries the call removed. When throwOnError is false and the
            // call fails, the count is returned anyway.
            CheckHr(PrjClearNegativePathCache(_handle, out var entriesRemoved), throwOnError);
            return entriesRemoved;
        }

        /// <summary>
        /// Compares two paths
        ///     Lexicographically compare two path name components returning an integer value similar to strcmp.
        ///     https://docs.microsoft.com/en-us/windows/win32/projfs/prjfilenamecompare
        /// </summary>
        public static int DoesNameCompare(string filePath1, string filePath2)
        {
            // A null name sorts after any non-null name, and two nulls compare equal. Only two
            // non-null names reach ProjFS.
            if (filePath1 == null)
            {
                if (filePath2 != null) return 1;
                return 0;
            }
            if (filePath2 == null) return -1;
            return PrjFileNameCompare(filePath1, filePath2);
        }
        /// <summary>
        ///  Test whether a file name contains wildcard characters.
        /// </summary>
        public static bool DoesNameContainWildCards(string filePath)
        {
            if (filePath == null) throw new ArgumentNullException(nameof(filePath));
            return PrjDoesNameContainWildCards(filePath);
        }

        /// <summary>
        /// Test whether a file name is a match for a given pattern.
        /// https://docs.microsoft.com/en-us/windows/win32/projfs/prjfilenamematch
        /// </summary>
        public static bool DoesFileNameMatch(string filePath, string pattern)
        {
            // A null name matches only a null pattern, and a null pattern never matches a non-null
            // name.
            if (filePath == null) return pattern == null;
            if (pattern == null) return false;
            return PrjFileNameMatch(filePath, pattern);
        }

        /// <summary>
        /// Gets file state on disk
        /// https://docs.microsoft.com/en-us/windows/win32/projfs/prjgetondiskfilestate
        /// </summary>
        public static PRJ_FILE_STATE GetOnDiskFileState(string filePath)
        {
            if (filePath == null) throw new ArgumentNullException(nameof(filePath));
            PrjGetOnDiskFileState(filePath, out var fileState); // no check here as this function is also to find out whether a file exists
            return fileState;
        }

        #endregion

        #region Callback helpers

        // ProjectedFileSystem.PRJ_CALLBACK_DATA
        private static PRJ_CALLBACK_DATA GetCallbackData(IntPtr ptr, out PRJ_VIRTUALIZATION_INSTANCE_INFO info)
        {
            // The HRESULT of the instance info query is not checked. The info supplies the
            // InstanceID passed to every event and the WriteAlignment used for file data.
            var data = Marshal.PtrToStructure<PRJ_CALLBACK_DATA>(ptr);
            PrjGetVirtualizationInstanceInfo(data.NamespaceVirtualizationContext, out info);
            return data;
        }

        // returns the object associated with the cookie
        private static ProjectedFileSystem Get(IntPtr cookie) { _fileSystems.TryGetValue(cookie.ToInt32(), out var v); return v; }
        #endregion

        private static int StartDirectoryEnumerationCallback(IntPtr callbackData, Guid enumerationId)
        {
            var data = GetCallbackData(callbackData, out var info);
            var fileSystem = Get(data.InstanceContext);
            if (fileSystem != null)
            {
                // The entry starts with no enumerator, so the host is only asked for items on the
                // first GetDirectoryEnumeration call. A repeated id replaces the earlier entry.
                var enumeration = new Enumeration { Id = enumerationId };
                fileSystem._enumerations.AddOrUpdate(enumerationId, enumeration, (k, old) => enumeration);
            }
            return 0;
        }
        private static int EndDirectoryEnumerationCallback(IntPtr callbackData, Guid enumerationId)
        {
            var data = GetCallbackData(callbackData, out var info);
            var fileSystem = Get(data.InstanceContext);
            if (fileSystem != null)
            {
                // Removing the entry ends this enumeration id. The host's enumerator is disposed
                // here, and a failure while disposing is swallowed because the callback has no way
                // to report it.
                fileSystem._enumerations.TryRemove(enumerationId, out var enumeration);
                if (enumeration != null)
                {
                    try
                    {
                        enumeration.Enumerator?.Dispose();
                    }
                    catch
                    {
                        // nothing can be done here
                    }
                }
            }
            return 0;
        }
        private static int GetDirectoryEnumerationCallback(IntPtr callbackData, Guid enumerationId, string searchExpression, IntPtr dirEntryBufferHandle)
        {
            var data = GetCallbackData(callbackData, out var info);
            var fileSystem = Get(data.InstanceContext);
            if (fileSystem != null)
            {
                if (fileSystem._enumerations.TryGetValue(enumerationId, out var enumeration))
                {
                    // The host is asked for items only on the first call of an enumeration, or
                    // when ProjFS requests a restart scan. A restart replaces the previous
                    // enumerator with one from a fresh enumerable. The search expression is handed
                    // to the host as is, and no filtering happens here.
                    if (data.Flags.HasFlag(PRJ_CALLBACK_DATA_FLAGS.PRJ_CB_DATA_FLAG_ENUM_RESTART_SCAN) || enumeration.Enumerator == null)
                    {
                        var args = new ProjectedDirectoryEnumerationEventArgs(info.InstanceID, data.VersionInfoStructure, data.CommandId, data.TriggeringProcessId, data.FilePathName, searchExpression);
                        fileSystem.OnDirectoryEnumeration(args);
                        try
                        {
                            // The old enumerator is disposed after the host has been asked for a
                            // new enumerable. A failure here is only reported, and the enumeration
                            // continues with the new one.
                            enumeration.Enumerator?.Dispose();
                        }
                        catch (Exception ex)
                        {
                            fileSystem.OnProviderError(ex);
                        }
                        try
                        {
                            enumeration.Enumerator = args.Enumerable?.GetEnumerator();
                        }
                        catch (Exception ex)
                        {
                            fileSystem.OnProviderError(ex);
                            return ERROR_GEN_FAILURE;
                        }
                    }
                    // Each call advances the enumerator at most once and adds at most one entry.
                    // The enumerator stored for this enumeration id carries the position into the
                    // next call. A null enumerable, or an exhausted enumerator, adds nothing and
                    // still returns 0.
                    var result = false;
                    try
                    {
                        result = enumeration.Enumerator?.MoveNext() == true;
                    }
                    catch (Exception ex)
                    {
                        fileSystem.OnProviderError(ex);
                        return ERROR_GEN_FAILURE;
                    }
                    if (result)
                    {
                        ProjectedFileSystemItem item = null;
                        try
                        {
                            item = enumeration?.Enumerator?.Current;
                        }
                        catch (Exception ex)
                        {
                            fileSystem.OnProviderError(ex);
                            return ERROR_GEN_FAILURE;
                        }
                        if (item != null)
                        {
                            bool res = false;
                            PRJ_FILE_BASIC_INFO msg = default;
                            try
                            {
                                msg = item.ToNative();
                                res = true;
                            }
                            catch (Exception ex)
                            {
                                fileSystem.OnProviderError(ex); // item is not available as an exception has been thrown
                                return ERROR_GEN_FAILURE;
                            }
                            if (res)
                            {
                                var hr = PrjFillDirEntryBuffer(item.Name, ref msg, dirEntryBufferHandle);
                                CheckHr(hr, true);
                            }

                        }
                    }
                }
            }

            return 0;
        }

        private static int GetPlaceholderInfoCallback(IntPtr callbackData)
        {
            var data = GetCallbackData(callbackData, out var info);
            var fileSystem = Get(data.InstanceContext);
            var hr = ERROR_FILE_NOT_FOUND;
            if (fileSystem != null)
            {
                var e = new ProjectedGetPlaceholderInfoEventArgs(info.InstanceID, data.VersionInfoStructure, data.CommandId, data.TriggeringProcessId, data.FilePathName);
                fileSystem.OnGetPlaceholderInfo(e);
                // if the callback returns an item, write it to the OS
                var item = e.Item;
                // A supplied item always yields 0. A failure converting it is reported only
                // through ProviderError, and in that case nothing is written.
                if (item != null)
                {
                    PRJ_PLACEHOLDER_INFO msg = default;
                    var res = false;
                    try
                    {
                        msg.FileBasicInfo = item.ToNative();
                        msg.VersionInfo = item.VersionInfo;
                        res = true;
                    }
                    catch (Exception ex)
                    {
                        fileSystem.OnProviderError(ex);
                    }
                    if (res)
                    {
                        var size = Marshal.SizeOf(msg);
                        // The placeholder is written under the requested FilePathName (the path
                        // relative to the root), not under the item's leaf Name.
                        hr = PrjWritePlaceholderInfo(data.NamespaceVirtualizationContext, data.FilePathName, ref msg, size);
                        CheckHr(hr, true);
                    }
                    return 0;
                }
            }
            return ERROR_FILE_NOT_FOUND;
        }

        private static int GetFileDataCallback(IntPtr callbackData, long byteOffset, int length)
        {
            var data = GetCallbackData(callbackData, out var info);
            var fileSystem = Get(data.InstanceContext);
            if (fileSystem != null)
            {
                // File data is requested by raising the same GetPlaceholderInfo event, so the host
                // finds the item the same way for both callbacks. No item means
                // ERROR_FILE_NOT_FOUND.
                var e = new ProjectedGetPlaceholderInfoEventArgs(info.InstanceID, data.VersionInfoStructure, data.CommandId, data.TriggeringProcessId, data.FilePathName);
                fileSystem.OnGetPlaceholderInfo(e);
                // get a reference of the item
                var item = e.Item;
                // writes it
                if (item != null)
                {
                    // The stream writes into the ProjFS data stream of this request, starting at
                    // byteOffset. The using block makes Dispose send any held tail even when
                    // WriteData throws part way through.
                    using (var stream = new AlignedStream(data.NamespaceVirtualizationContext, data.DataStreamId, info.WriteAlignment, byteOffset))
                    {
                        try
                        {
                            item.WriteData(stream, byteOffset, length, info.WriteAlignment);
                        }
                        catch (Exception ex)
                        {
                            fileSystem.OnProviderError(ex);
                        }
                    }
                    // Once an item was found, 0 is returned whether or not WriteData succeeded.
                    // Its failures surface only through ProviderError.
                    return 0;
                }
            }
            return ERROR_FILE_NOT_FOUND;
        }

        private static int QueryFileNameCallback(IntPtr callbackData)
        {
            var data = GetCallbackData(callbackData, out var info);
            var fileSystem = Get(data.InstanceContext);
            if (fileSystem != null)
            {
                var args = new ProjectedQueryFileNameEventArgs(info.InstanceID, data.VersionInfoStructure, data.CommandId, data.TriggeringProcessId, data.FilePathName);
                fileSystem.OnQueryFileName(args);
                // If no handler sets Handled, or no instance matches the cookie,
                // ERROR_NOT_SUPPORTED is returned. A handled query answers only whether the file
                // exists.
                if (args.Handled)
                {
                    if (args.FileExists)
                        return 0;
                    else
                        return ERROR_FILE_NOT_FOUND;
                }
            }
            return ERROR_NOT_SUPPORTED;
        }

        private static int NotificationCallback(IntPtr callbackData, bool isDirectory, PRJ_NOTIFICATION notification, string destinationFileName, IntPtr operationParameters)
        {
            // These two notifications are answered with 0 before the callback data is read, so no
            // event is raised for them.
            switch (notification)
            {
                case PRJ_NOTIFICATION.PRJ_NOTIFICATION_FILE_HANDLE_CLOSED_NO_MODIFICATION:
                    // nothing done on file and closed, we do nothing
                    return 0;
                case PRJ_NOTIFICATION.PRJ_NOTIFICATION_FILE_OPENED:
                    // we ignore this one
                    return 0;
            }
            var data = GetCallbackData(callbackData, out var info);
            var fileSystem = Get(data.InstanceContext);
            // The arguments are built even when no instance matches the cookie, so a value for
            // Types is still written back below.
            var args = new ProjectedNotificationEventArgs(info.InstanceID, data.VersionInfoStructure, data.CommandId, data.TriggeringProcessId, data.FilePathName, isDirectory, notification, destinationFileName);
            if (fileSystem != null)
            {
                fileSystem.OnNotification(args);
            }

            // operationParameters points to the notification parameters; for a deleted file handle they are only read,
            // for other notifications the requested update types are written back
            if (notification == PRJ_NOTIFICATION.PRJ_NOTIFICATION_FILE_HANDLE_CLOSED_FILE_DELETED)
            {
                Marshal.ReadInt32(operationParameters);
            }
            else
            {
                Marshal.WriteInt32(operationParameters, (int)args.Types);
            }
            // Every notification that reaches this point returns 0, whatever the handlers did.
            return 0;
        }

        private static int CancelCommandCallback(IntPtr callbackData)
        {
            var data = GetCallbackData(callbackData, out var info);
            var fileSystem = Get(data.InstanceContext);
            if (fileSystem != null)
            {
                var e = new ProjectedCancelCommandEventArgs(info.InstanceID, data.VersionInfoStructure, data.CommandId, data.TriggeringProcessId, data.FilePathName);
                fileSystem.OnCancelCommand(e);
            }
            return 0;
        }

        #region IDisposable Support
        
        // To detect redundant calls
        private bool _disposedValue = false; 

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                // Virtualization is stopped before the cookie is removed, so callbacks arriving
                // while stopping can still resolve this instance. The exchanges make each release
                // happen at most once.
                var handle = Interlocked.Exchange(ref _handle, IntPtr.Zero);
                if (handle != IntPtr.Zero)
                {
                    PrjStopVirtualizing(handle);
                }
                var cookie = Interlocked.Exchange(ref _cookie, 0);
                if (cookie != 0)
                {
                    _fileSystems.TryRemove(cookie, out var _);
                }
                _disposedValue = true;
            }
        }

        /// <summary>
        /// The finalizer also stops virtualization and unregisters the cookie if Dispose was never
        /// called.
        /// </summary>
        ~ProjectedFileSystem() => Dispose(false);


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
