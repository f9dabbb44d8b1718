/*
 * Declares the Win32 entry points, constants and native layouts that the watcher's asynchronous
 * directory monitoring rests on. CreateFile opens the directory, BindIoCompletionCallback sends
 * finished reads to a thread-pool callback shaped like OVERLAPPED_COMPLETION_ROUTINE, and
 * ReadDirectoryChangesExW fills an unmanaged buffer with chained FILE_NOTIFY_EXTENDED_INFORMATION
 * records. When stopping, CancelIoEx, GetOverlappedResult and CloseHandle are used together, in
 * that order. The structures must keep the field order and sizes of their native counterparts,
 * because they are read from or copied into raw memory with Marshal.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ValviVan.Core.Utilities
{
    public partial class LocalFileSystemWatcher
    {
        #region Native

        private const int FILE_LIST_DIRECTORY = 0x1;
        private const int FILE_SHARE_READ = 0x00000001;
        private const int FILE_SHARE_WRITE = 0x00000002;
        private const int FILE_SHARE_DELETE = 0x00000004;
        private const int OPEN_EXISTING = 3;
        /// <summary>
        /// Backup semantics is what lets CreateFile return a handle to a directory; with the
        /// overlapped flag below, reads on that handle complete asynchronously.
        /// </summary>
        private const int FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
        private const int FILE_FLAG_OVERLAPPED = 0x40000000;
        /// <summary>
        /// This Win32 error code is compared against the error code given to CompletionRoutine.
        /// </summary>
        private const int ERROR_OPERATION_ABORTED = 995;
        /// <summary>
        /// CreateFile reports failure with this all-ones value, not with zero, so the watcher
        /// compares against it after opening.
        /// </summary>
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        /// <summary>
        /// With a non-null lpOverlapped the call returns at once and its results arrive later
        /// through the completion callback.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "ReadDirectoryChangesExW", SetLastError = true)]
        private static extern bool ReadDirectoryChangesExW(
            IntPtr hDirectory, // handle to directory
            IntPtr lpBuffer, // read results buffer
            int nBufferLength, // length of buffer
            bool bWatchSubtree, // monitoring option
            NotifyFilters dwNotifyFilter, // filter conditions
            out int lpBytesReturned, // bytes returned
            IntPtr lpOverlapped, // overlapped buffer
            OVERLAPPED_COMPLETION_ROUTINE lpCompletionRoutine, // completion routine
            READ_DIRECTORY_NOTIFY_INFORMATION_CLASS ReadDirectoryNotifyInformationClass);

        [DllImport("kernel32", EntryPoint = "BindIoCompletionCallback")]
        private static extern bool BindIoCompletionCallback(
            IntPtr handle,
            OVERLAPPED_COMPLETION_ROUTINE function,
            int flags);

        [DllImport("kernel32", EntryPoint = "CloseHandle")]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32", EntryPoint = "CancelIoEx")]
        private static extern bool CancelIoEx(IntPtr handle, IntPtr lpOverlapped);

        [DllImport("kernel32", EntryPoint = "GetOverlappedResult")]
        private static extern bool GetOverlappedResult(IntPtr handle, IntPtr lpOverlapped, out int lpNumberOfBytesTransferred, bool bWait);

        [DllImport("kernel32", EntryPoint = "CreateFile", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateFile(string lpFileName, int dwDesiredAccess,
           int dwShareMode, IntPtr lpSecurityAttributes, int dwCreationDisposition,
           int dwFlagsAndAttributes, IntPtr hTemplateFile);

        private enum FILE_ACTION : int
        {
            FILE_ACTION_ADDED = 0x00000001,
            FILE_ACTION_REMOVED = 0x00000002,
            FILE_ACTION_MODIFIED = 0x00000003,
            FILE_ACTION_RENAMED_OLD_NAME = 0x00000004,
            FILE_ACTION_RENAMED_NEW_NAME = 0x00000005,
        }

        /// <summary>
        /// Mirrors one variable-length record; records are chained by NextEntryOffset, and zero
        /// marks the last one in the buffer.
        /// </summary>
        private struct FILE_NOTIFY_EXTENDED_INFORMATION
        {
            public Int32 NextEntryOffset; // 0
            public FILE_ACTION Action; // 4
            public long CreationTime;
            public long LastModificationTime;
            public long LastChangeTime;
            public long LastAccessTime;
            public ulong AllocatedLength;
            public long FileSize;
            public FileAttributes FileAttributes;
            public UInt32 ReparsePointTag;
            public ulong FileId;
            public ulong ParentFileId;
            public Int32 FileNameLength;
            /// <summary>
            /// Holds only the first UTF-16 character of the name; the rest follows it in memory.
            /// </summary>
            public char FileName;
        }

        private struct OVERLAPPED
        {
            public IntPtr InternalLow;
            public IntPtr InternalHigh;
            /// <summary>
            /// One 64-bit slot covering the native Offset and OffsetHigh pair; directory reads use
            /// no file position, so the watcher stores its GCHandle pointer here.
            /// </summary>
            public long Offset;
            public IntPtr hEvent;
        }

        /// <summary>
        /// Called on a thread-pool thread with the same unmanaged OVERLAPPED block that was passed
        /// to the read.
        /// </summary>
        private delegate void OVERLAPPED_COMPLETION_ROUTINE(
            int dwErrorCode,
            uint dwNumberOfBytesTransfered,
            ref OVERLAPPED lpOverlapped);

        private enum READ_DIRECTORY_NOTIFY_INFORMATION_CLASS
        {
            ReadDirectoryNotifyInformation = 1,
            /// <summary>
            /// Value 2, selecting the extended record layout above.
            /// </summary>
            ReadDirectoryNotifyExtendedInformation,
        }

        #endregion

    }
}
