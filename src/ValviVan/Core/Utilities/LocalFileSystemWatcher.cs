/*
 * Watches a directory tree through ReadDirectoryChangesExW and turns each batch of native records
 * into LocalFileSystemWatcherEventArgs raised through Event. Start opens the directory, binds it
 * to the thread pool, allocates the buffer and an OVERLAPPED carrying a GCHandle to this instance,
 * and issues the first read. The static CompletionRoutine recovers the instance, and
 * ProcessNotification walks the records and issues the next read. Unless SynthetizeOptions is
 * None, events pass through OnPreviewEvent, which pairs a delete and a create of the same file id
 * into a rename, expands created folders into child events, and holds events in a circular buffer
 * that a timer flushes. Configuration setters go through Restart, so they stop and restart a
 * running watcher.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ValviVan.Core.Utilities
{
    public partial class LocalFileSystemWatcher : IDisposable
    {
        /// <summary>
        /// Kept in a static field so the delegate, whose function pointer native code holds after
        /// BindIoCompletionCallback, is not collected while reads are outstanding.
        /// </summary>
        private static readonly OVERLAPPED_COMPLETION_ROUTINE _completionRoutine = new OVERLAPPED_COMPLETION_ROUTINE(CompletionRoutine);
        private const int _minSynthetizeCircularBufferSize = 10;
        private const int _defaultSynthetizeTimerDueTime = 100;
        private const int _defaultSynthetizeMaximumtime = 200;

        public const int DefaultBufferSize = 64 * 1024;
        /// <summary>
        /// One lock object for the whole process: every instance serializes its synthesis work and
        /// event raising on it, so a slow Event handler delays all watchers.
        /// </summary>
        private static object _syncObject;

        /// <summary>
        /// A normal, unpinned handle that keeps this instance reachable from native memory until
        /// Dispose frees it; its pointer value is what Start writes into the OVERLAPPED.
        /// </summary>
        private GCHandle _thisHandle;
        private IntPtr _directoryHandle = IntPtr.Zero;
        private IntPtr _buffer = IntPtr.Zero;
        private IntPtr _overlapped = IntPtr.Zero;
        private int _bufferSize = DefaultBufferSize;
        private NotifyFilters _notifyFilter;
        private bool _includeSubdirectories;
        private bool _disposedValue;

        private Timer _synthetizeTimer;
        private CircularCollection<SyntheticLocalFileSystemWatcherEventArgs> _synthetizeCircularBuffer;
        private int _synthetizeCircularBufferSize = _minSynthetizeCircularBufferSize;
        private int _synthetizeTimerDuetime = _defaultSynthetizeTimerDueTime;
        private int _synthetizeMaximumTime = _defaultSynthetizeMaximumtime;

        
        /// <summary>
        /// Requires an absolute path and a resolvable volume, because file ids are matched and
        /// looked up later together with the volume GUID. Watching does not begin until Start is
        /// called.
        /// </summary>
        public LocalFileSystemWatcher(string directoryPath, LocalFileSystemWatcherSynthetizeOptions synthetizeOptions = LocalFileSystemWatcherSynthetizeOptions.All)
        {
            if (directoryPath == null)
            {
                throw new ArgumentNullException(nameof(directoryPath));
            }
            
            if (!Path.IsPathRooted(directoryPath))
            {
                throw new ArgumentException(null, nameof(directoryPath));
            }

            _thisHandle = GCHandle.Alloc(this);

            DirectoryPath = directoryPath;
            
            var fileSystemEntry = FileSystemEntry.FromPath(DirectoryPath);
            if (fileSystemEntry.Volume == null)
            {
                throw new ArgumentException("Directory path's volume cannot be determined.", nameof(directoryPath));
            }
            VolumeGuid = fileSystemEntry.Volume.Guid;

            // Goes through the setter and so through Restart; since nothing is open yet, that
            // amounts to a Stop with nothing to release, followed by the assignment.
            IncludeSubdirectories = true;
            _bufferSize = DefaultBufferSize;
            _notifyFilter = NotifyFilters.FileName
                | NotifyFilters.DirectoryName
                | NotifyFilters.Attributes
                | NotifyFilters.Size
                | NotifyFilters.LastWrite;

            SynthetizeOptions = synthetizeOptions;
        }
        
        /// <summary>
        /// Created lazily without a lock: racing callers may each allocate an object, but
        /// CompareExchange stores only the first, and every caller returns the stored one.
        /// </summary>
        private static object SyncObject
        {
            get
            {
                if (_syncObject == null)
                {
                    var newObject = new object();
                    Interlocked.CompareExchange<object>(ref _syncObject, newObject, null);
                }

                return _syncObject;
            }
        }

        public event EventHandler<LocalFileSystemWatcherEventArgs> Event;
        public event EventHandler BufferTooSmall;
        public event EventHandler<ErrorEventArgs> Error;
        
        public string DirectoryPath { get; }

        public string VolumeGuid { get; }

        public LocalFileSystemWatcherSynthetizeOptions SynthetizeOptions { get; }
        public virtual ILogger Logger { get; set; }

        //
        // Restartable
        //

        public virtual int SynthetizeCircularBufferSize
        {
            get { return _synthetizeCircularBufferSize; }
            set
            {
                // The check compares the raw value before clamping: with the field at 10, setting
                // 5 still restarts a running watcher and then stores Math.Max(5, 10) = 10.
                if (_synthetizeCircularBufferSize == value)
                {
                    return;
                }

                Restart(() =>
                {
                    _synthetizeCircularBufferSize = Math.Max(value, _minSynthetizeCircularBufferSize);
                });
            }
        }

        public virtual int SynthetizeTimerDuetime
        {
            get { return _synthetizeTimerDuetime; }
            set
            {
                if (_synthetizeTimerDuetime == value)
                {
                    return;
                }

                Restart(() =>
                {
                    // The timer delay is floored at 20 ms, so setting 5 stores 20.
                    _synthetizeTimerDuetime = Math.Max(value, 20);
                });
            }
        }

        /// <summary>
        /// Maximum time between a created/deleted pair to be considered as a rename.
        /// </summary>
        public virtual int SynthetizeMaximumTime
        {
            get { return _synthetizeMaximumTime; }
            set
            {
                if (_synthetizeMaximumTime == value)
                {
                    return;
                }

                Restart(() =>
                {
                    // Also floored at 20 ms; OnPreviewEvent compares the EventTime gap between a
                    // create and an earlier delete against this value.
                    _synthetizeMaximumTime = Math.Max(value, 20);
                });
            }
        }

        public bool IsStarted
        {
            get
            {
                // Stop zeroes this field first, so IsStarted turns false as soon as a stop begins,
                // before the buffers are released.
                return _directoryHandle != IntPtr.Zero;
            }
        }

        public virtual bool IncludeSubdirectories
        {
            get { return _includeSubdirectories; }
            set
            {
                if (_includeSubdirectories == value)
                {
                    return;
                }

                Restart(() =>
                {
                    _includeSubdirectories = value;
                });
            }
        }

        public virtual bool SetRelativePaths { get; set; }

        public virtual NotifyFilters NotifyFilter
        {
            get { return _notifyFilter; }
            set
            {
                // A zero filter would make ReadChanges return without issuing any read, so it is
                // refused here.
                if (value == 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }

                if (_notifyFilter == value)
                {
                    return;
                }

                Restart(() =>
                {
                    _notifyFilter = value;
                });
            }
        }

        public virtual int BufferSize
        {
            get { return _bufferSize; }
            set
            {
                // Sizes below the 64 KiB default are refused; a larger size takes effect at the
                // next Start, which allocates the buffer with it.
                if (value < DefaultBufferSize)
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }

                if (_bufferSize == value)
                {
                    return;
                }

                Restart(() =>
                {
                    _bufferSize = value;
                });
            }
        }

        //
        // For info
        //

        public int BufferMaximumUsedSize { get; private set; }

        //
        // Methods
        //

        private void Log(TraceLevel level, object value, [CallerMemberName] string methodName = null)
        {
            this.Logger?.Log(level, value, methodName);
        }

        /// <summary>
        /// Copies the eight bytes of the id into the first half of an otherwise zero 16-byte array;
        /// on a little-endian machine id 1 gives 00000001-0000-0000-0000-000000000000. ToUInt64Id
        /// reads the same eight bytes back, so the two convert any ulong without loss.
        /// </summary>
        public static Guid ToGuidId(ulong id)
        {
            var bytes = new byte[16];
            var idBytes = BitConverter.GetBytes(id);
            Buffer.BlockCopy(idBytes, 0, bytes, 0, idBytes.Length);
            return new Guid(bytes);
        }

        public static ulong ToUInt64Id(Guid id)
        {
            return BitConverter.ToUInt64(id.ToByteArray(), 0);
        }

        /// <summary>
        /// Stop, perform action, then start if already started.
        /// </summary>
        /// <param name="action">Action to perform.</param>
        protected virtual void Restart(Action action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            // Captured before Stop clears the handle, so a watcher that was not running stays
            // stopped after the change.
            bool restart = _directoryHandle != IntPtr.Zero;

            Stop();

            action();

            if (restart)
            {
                Start();
            }
        }

        public virtual void Start()
        {
            // Releases whatever a previous run left, so calling Start twice does not leak the
            // handle or the unmanaged blocks.
            Stop(); // Clean

            if (_directoryHandle == IntPtr.Zero)
            {
                // Open directory handle once
                _directoryHandle = CreateFile(
                    DirectoryPath,
                    FILE_LIST_DIRECTORY,
                    (FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE),
                    IntPtr.Zero,
                    OPEN_EXISTING,
                    (FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OVERLAPPED),
                    IntPtr.Zero);
                // Throws the error captured through SetLastError, for example when the directory
                // does not exist, since OPEN_EXISTING never creates it.
                if (_directoryHandle == INVALID_HANDLE_VALUE)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }

            // Connect to completion port
            if (!BindIoCompletionCallback(_directoryHandle, _completionRoutine, 0))
            {
                // Handle "ERROR_INVALID_PARAMETER"
                // (shown as "A device attached to the system is not functioning")
                int err = Marshal.GetLastWin32Error();
                // Closes the handle just opened, so a failed Start leaves the watcher stopped.
                Stop();
                throw new Win32Exception(err);
            }

            // The circular buffer exists only with synthesis on; ProcessNotification then builds
            // SyntheticLocalFileSystemWatcherEventArgs, the type OnPreviewEvent casts to.
            if (SynthetizeOptions != LocalFileSystemWatcherSynthetizeOptions.None)
            {
                _synthetizeCircularBuffer = new CircularCollection<SyntheticLocalFileSystemWatcherEventArgs>(SynthetizeCircularBufferSize);
                // This Timer constructor leaves the timer unscheduled; it fires only after
                // KickPreviewTimer calls Change.
                _synthetizeTimer = new Timer((s) => { SendPreviewedEvents(); });
            }

            // Alloc buffer
            _buffer = Marshal.AllocHGlobal(BufferSize);

            // Alloc OVERLAPPED, storing this instance in Pointer
            var overlapped = new OVERLAPPED();
            // The struct is copied into unmanaged memory because the kernel keeps using that block
            // until the read completes.
            overlapped.Offset = GCHandle.ToIntPtr(_thisHandle).ToInt64();
            _overlapped = Marshal.AllocHGlobal(Marshal.SizeOf(overlapped));
            Marshal.StructureToPtr(overlapped, _overlapped, false);

            // Start watching
            ReadChanges(true);
        }

        public virtual void Stop()
        {
            // Exchange lets exactly one concurrent caller see the nonzero handle and close it;
            // later calls find zero and move on.
            IntPtr handle = Interlocked.Exchange(ref _directoryHandle, IntPtr.Zero);
            if (handle != IntPtr.Zero)
            {
                // Cancelling before closing makes the pending read complete with
                // ERROR_OPERATION_ABORTED, which CompletionRoutine ignores. The cancel completes
                // later, so it is waited for before the buffer and OVERLAPPED are freed below.
                CancelIoEx(handle, IntPtr.Zero);
                if (_overlapped != IntPtr.Zero)
                    GetOverlappedResult(handle, _overlapped, out _, true);

                CloseHandle(handle);
            }

            IntPtr overlapped = Interlocked.Exchange(ref _overlapped, IntPtr.Zero);
            if (overlapped != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(overlapped);
            }

            IntPtr buffer = Interlocked.Exchange(ref _buffer, IntPtr.Zero);
            if (buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(buffer);
            }

            // Held synthesized events are dropped, not raised, when the watcher stops or restarts.
            var circularBuffer = _synthetizeCircularBuffer;
            if (circularBuffer != null)
            {
                lock (SyncObject)
                {
                    circularBuffer.Clear();
                }
            }
        }

        /// <summary>
        /// Record times are FILETIME ticks, which FromFileTime converts to local time. Negative
        /// values, and values FromFileTime rejects, become DateTime.MinValue instead of failing the
        /// whole batch.
        /// </summary>
        private DateTime DateTimeFromFileTime(long fileTime)
        {
            if (fileTime < 0)
            {
                return DateTime.MinValue;
            }

            try
            {
                return DateTime.FromFileTime(fileTime);
            }
            catch (Exception ex)
            {
                Log(TraceLevel.Error, "Error: " + ex, nameof(DateTimeFromFileTime));
                return DateTime.MinValue;
            }
        }

        private void SafeProcessNotification()
        {
            // Under a debugger the exception surfaces where it is thrown; otherwise it is logged
            // and swallowed so it does not escape into the thread-pool I/O callback.
            if (Debugger.IsAttached)
            {
                // Any unhandled exception in this callback might freeze the watcher.

                ProcessNotification();
            }
            else
            {
                try
                {
                    ProcessNotification();
                }
                catch (Exception ex)
                {
                    Log(TraceLevel.Error, "Error: " + ex, nameof(SafeProcessNotification));
                }
            }
        }

        /// <summary>
        /// Runs on the thread-pool thread of CompletionRoutine after a successful read. It walks
        /// the record chain from the start of _buffer, turns each record into an event for
        /// OnPreviewEvent, and finally issues the next read, logging errors rather than throwing.
        /// Renames arrive as two consecutive records: OLD_NAME "a.txt" followed by NEW_NAME "b.txt"
        /// gives one Renamed event with Path b.txt and OldPath a.txt, each combined with
        /// DirectoryPath unless SetRelativePaths is set.
        /// </summary>
        private void ProcessNotification()
        {
            IntPtr pos = _buffer; // For now, it ia always the same as _buffer, but keep a position pointer for safety.
            
            string oldPath = null;
            ulong? oldParentId = null;

            while (true)
            {
                long offset = (pos.ToInt64() - _buffer.ToInt64());
                // Keeps the largest record start offset seen, which shows roughly how close
                // batches come to BufferSize.
                if (offset > BufferMaximumUsedSize) // Unlikely to race condition.
                {
                    BufferMaximumUsedSize = (int)offset;
                }


                var record = Marshal.PtrToStructure<FILE_NOTIFY_EXTENDED_INFORMATION>(pos);
                // The name starts at the FileName field and is not null-terminated; FileNameLength
                // counts bytes, so a length of 10 yields 5 characters such as "a.txt".
                string path = Marshal.PtrToStringUni(pos + (int)Marshal.OffsetOf<FILE_NOTIFY_EXTENDED_INFORMATION>(nameof(FILE_NOTIFY_EXTENDED_INFORMATION.FileName)), record.FileNameLength / 2);

                if (!SetRelativePaths)
                {
                    path = Path.Combine(DirectoryPath, path);
                }

                // An old-name record raises nothing by itself; its path and parent id wait for the
                // new-name record that follows.
                if (record.Action == FILE_ACTION.FILE_ACTION_RENAMED_OLD_NAME)
                {
                    // Memorize.
                    oldPath = path;
                    oldParentId = record.ParentFileId;
                }
                else
                {
                    bool notify = true;
                    WatcherChangeTypes type = 0;
                    switch (record.Action)
                    {
                        case FILE_ACTION.FILE_ACTION_ADDED:
                            type = WatcherChangeTypes.Created;
                            oldPath = null; // Reset.
                            oldParentId = null; // Reset.
                            break;
                        case FILE_ACTION.FILE_ACTION_MODIFIED:
                            type = WatcherChangeTypes.Changed;
                            oldPath = null; // Reset.
                            oldParentId = null; // Reset.
                            break;
                        case FILE_ACTION.FILE_ACTION_REMOVED:
                            type = WatcherChangeTypes.Deleted;
                            oldPath = null; // Reset.
                            oldParentId = null; // Reset.
                            break;
                        // Leaves the memorized old path and parent id in place so the Renamed
                        // event carries them.
                        case FILE_ACTION.FILE_ACTION_RENAMED_NEW_NAME:
                            type = WatcherChangeTypes.Renamed;
                            break;
                        // Unknown action values raise no event, and they still clear any memorized
                        // old name below.
                        default:
                            notify = false;
                            break;
                    }

                    if (notify)
                    {
                        LocalFileSystemWatcherEventArgs notifyEvent;

                        // The synthetic subtype is needed whenever synthesis is on, because
                        // OnPreviewEvent casts to it.
                        if (_synthetizeCircularBuffer != null)
                        {
                            notifyEvent = new SyntheticLocalFileSystemWatcherEventArgs(
                                path,
                                oldPath,
                                type,
                                DateTimeFromFileTime(record.CreationTime),
                                DateTimeFromFileTime(record.LastModificationTime),
                                DateTimeFromFileTime(record.LastChangeTime),
                                DateTimeFromFileTime(record.LastAccessTime),
                                record.AllocatedLength,
                                record.FileSize,
                                record.FileAttributes,
                                record.ReparsePointTag,
                                record.FileId,
                                record.ParentFileId,
                                oldParentId,
                                VolumeGuid);
                        }
                        else
                        {
                            notifyEvent = new LocalFileSystemWatcherEventArgs(
                                path,
                                oldPath,
                                type,
                                DateTimeFromFileTime(record.CreationTime),
                                DateTimeFromFileTime(record.LastModificationTime),
                                DateTimeFromFileTime(record.LastChangeTime),
                                DateTimeFromFileTime(record.LastAccessTime),
                                record.AllocatedLength,
                                record.FileSize,
                                record.FileAttributes,
                                record.ReparsePointTag,
                                record.FileId,
                                record.ParentFileId,
                                oldParentId,
                                VolumeGuid);
                        }

                        OnPreviewEvent(notifyEvent);
                    }

                    // Clears the old name after every other record, so an old name can only attach
                    // to the record right after it.
                    oldPath = null; // Reset.
                    oldParentId = null; // Reset.
                }

                if (record.NextEntryOffset == 0)
                {
                    break;
                }

                // NextEntryOffset is relative to the current record, so positions accumulate from
                // the start of the buffer.
                pos = pos + (int)record.NextEntryOffset;
            }

            // Restart watching.
            ReadChanges(false);
        }

        /// <summary>
        /// Without synthesis every event goes straight to OnEvent; Changed events are never held or
        /// paired, even with synthesis on.
        /// </summary>
        protected virtual bool SkipSynthetization(LocalFileSystemWatcherEventArgs e)
        {
            if (SynthetizeOptions == LocalFileSystemWatcherSynthetizeOptions.None)
            {
                return true;
            }

            if (e.Action == WatcherChangeTypes.Changed)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// When synthesis applies, e must be a SyntheticLocalFileSystemWatcherEventArgs, or the
        /// cast below throws. All of this runs under the shared lock, including the Event handlers
        /// it invokes.
        /// </summary>
        protected virtual void OnPreviewEvent(LocalFileSystemWatcherEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException(nameof(e));
            }
            
            if (SkipSynthetization(e))
            {
                OnEvent(this, e);
                return;
            }

            lock (SyncObject)
            {
                bool detectRename = false;
                var rawEvent = (SyntheticLocalFileSystemWatcherEventArgs)e;

                if (SynthetizeOptions.HasFlag(LocalFileSystemWatcherSynthetizeOptions.CutAndPasteToRename))
                {
                    detectRename = true;

                    if (e.Action == WatcherChangeTypes.Created)
                    {
                        // Stops at the first valid entry whose EventTime lies more than
                        // SynthetizeMaximumTime before this event: with a 200 ms window, a delete
                        // 150 ms earlier is still checked, and one 250 ms earlier ends the scan.
                        foreach (var rawEvent2 in _synthetizeCircularBuffer.ReverseEnumerate())
                        {
                            if (rawEvent2._invalid)
                            {
                                continue;
                            }

                            if ((e.EventTime - (rawEvent2.EventTime)).TotalMilliseconds > SynthetizeMaximumTime)
                            {
                                break; // Expired.
                            }

                            // The same file id on the same volume means the created item is the
                            // deleted one reappearing, so the pair is reported as a rename.
                            if (rawEvent2.Action == WatcherChangeTypes.Deleted && rawEvent2.Id == rawEvent.Id && rawEvent2.VolumeGuid == rawEvent.VolumeGuid)
                            {
                                // Build pseudo event.
                                var fakeEvent = new SyntheticLocalFileSystemWatcherEventArgs(
                                    rawEvent.Path,
                                    rawEvent2.Path,
                                    WatcherChangeTypes.Renamed,
                                    rawEvent2.CreationTime,
                                    rawEvent2.LastModificationTime,
                                    rawEvent2.LastChangeTime,
                                    rawEvent2.LastAccessTime,
                                    rawEvent2.AllocatedLength,
                                    rawEvent.Size,
                                    rawEvent.Attributes,
                                    rawEvent.ReparsePointTag,
                                    rawEvent._id,
                                    rawEvent._parentId,
                                    rawEvent2._parentId,
                                    rawEvent.VolumeGuid);
                                // Both raw events are attached, so handlers can see what was
                                // merged.
                                fakeEvent._sourceEvents = new List<LocalFileSystemWatcherEventArgs>();
                                fakeEvent._sourceEvents.Add(rawEvent2);
                                fakeEvent._sourceEvents.Add(e);

                                // Invalidate both nodes of the cut&paste.
                                rawEvent2._invalid = true;

                                // The create is never added to the buffer and the delete is marked
                                // invalid, so neither is raised separately later.
                                OnEvent(this, fakeEvent);
                                KickPreviewTimer();
                                return;
                            }
                        }
                    }
                }

                if (SynthetizeOptions.HasFlag(LocalFileSystemWatcherSynthetizeOptions.CreateFolderWithChildren))
                {
                    if (e.Action == WatcherChangeTypes.Created)
                    {
                        IOUtilities.WrapSharingViolations(() =>
                        {
                            // Resolves the new item by volume and file id; for a directory, every
                            // descendant gets its own Created event, raised directly rather than
                            // buffered, and the folder's own event continues below.
                            var fileSystemEntry = FileSystemEntry.FromId(VolumeGuid, e.Id);
                            if (fileSystemEntry != null && fileSystemEntry.IsDirectory)
                            {
                                foreach (var childFileSystemEntry in fileSystemEntry.EnumerateAllChildren(FileSystemEntryEnumerationOptions.None, bufferSize: 4096))
                                {
                                    // Raise one event per child.
                                    var syntheticEventArgs = new SyntheticLocalFileSystemWatcherEventArgs(childFileSystemEntry.FullName, null, WatcherChangeTypes.Created, childFileSystemEntry.CreationTimeUtc.ToLocalTime(), childFileSystemEntry.LastWriteTimeUtc.ToLocalTime(), childFileSystemEntry.LastWriteTimeUtc.ToLocalTime(), childFileSystemEntry.LastWriteTimeUtc.ToLocalTime(), (ulong)childFileSystemEntry.AllocationSize, childFileSystemEntry.Size, childFileSystemEntry.Attributes, childFileSystemEntry.ReparsePointTag, ToUInt64Id(childFileSystemEntry.Id), ToUInt64Id(childFileSystemEntry.Parent.Id), null, childFileSystemEntry.Volume.Guid);
                                    OnEvent(this, syntheticEventArgs);
                                }

                                KickPreviewTimer(); // To finalize cut&pastes.
                            }
                        }, null, _minSynthetizeCircularBufferSize, _defaultSynthetizeTimerDueTime);
                    }
                }

                // A delete is raised at once only when nothing is buffered and rename pairing is
                // off; with pairing on it is buffered, so a create that follows within the window
                // can match it.
                if (rawEvent.Action == WatcherChangeTypes.Deleted &&
                    _synthetizeCircularBuffer.Count == 0 &&
                    !detectRename)
                {
                    OnEvent(this, rawEvent);
                    return;
                }
                else if (rawEvent.Action != WatcherChangeTypes.Deleted && _synthetizeCircularBuffer.Count == 0)
                {
                    OnEvent(this, rawEvent);
                    return;
                }

                // A non-null entry returned by Add is raised here unless a rename match
                // invalidated it.
                var rawEvent3 = _synthetizeCircularBuffer.Add(rawEvent);
                if (rawEvent3 != null && !rawEvent3._invalid)
                {
                    OnEvent(this, rawEvent3);
                }

                KickPreviewTimer();
            }
        }

        /// <summary>
        /// Each call moves the single flush to SynthetizeTimerDuetime ms from now, and period 0
        /// makes it fire once, so a steady stream of events keeps postponing the flush.
        /// ObjectDisposedException is ignored when Dispose has already disposed the timer.
        /// </summary>
        private void KickPreviewTimer()
        {
            if (_synthetizeCircularBuffer.Count > 0)
            {
                try
                {
                    _synthetizeTimer.Change(SynthetizeTimerDuetime, 0);
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// Runs on a timer thread. It raises every held event not consumed by a rename and then
        /// empties the buffer, all under the shared lock so it cannot interleave with
        /// OnPreviewEvent.
        /// </summary>
        private void SendPreviewedEvents()
        {
            lock (SyncObject)
            {
                // Send the ones remaining in the cache that will be removed.
                foreach (var rawEvent in _synthetizeCircularBuffer)
                {
                    if (rawEvent._invalid)
                    {
                        continue;
                    }

                    OnEvent(this, rawEvent);
                }

                _synthetizeCircularBuffer.Clear();
            }
        }

        protected virtual void OnEvent(object sender, LocalFileSystemWatcherEventArgs e)
        {
            Event?.Invoke(this, e);
        }

        protected virtual void OnBufferTooSmall(object sender, EventArgs e)
        {
            BufferTooSmall?.Invoke(this, e);
        }

        protected virtual void OnError(object sender, ErrorEventArgs e)
        {
            Error?.Invoke(this, e);
        }

        /// <summary>
        /// Read the FileSystemWatcher buffer and invoke the callback.
        /// </summary>
        /// <param name="throwOnError">If an error is encountered, indicate whether call throws an exception </param>
        private void ReadChanges(bool throwOnError)
        {
            // Reads each field once, so the check and the native call see the same values; after
            // Stop at least one is zero and no new read is issued.
            IntPtr buffer = _buffer;
            IntPtr handle = _directoryHandle;
            IntPtr overlapped = _overlapped;
            int bufferSize = BufferSize;
            NotifyFilters notifyFilter = NotifyFilter;
            if (buffer == IntPtr.Zero || handle == IntPtr.Zero || overlapped == IntPtr.Zero || bufferSize == 0 || notifyFilter == 0)
            {
                return;
            }

            // The completion routine argument is null because completions go through the callback
            // bound in Start; the returned byte count is ignored because the read is asynchronous.
            if (!ReadDirectoryChangesExW(
               handle,
               buffer,
               bufferSize,
               IncludeSubdirectories,
               notifyFilter,
               out int _, //Unused.
               overlapped,
               null,
               READ_DIRECTORY_NOTIFY_INFORMATION_CLASS.ReadDirectoryNotifyExtendedInformation))
            {
                // Retrieve the error and throw it.
                int err = Marshal.GetLastWin32Error();
                // On the callback path there is no caller to catch an exception, so the failure is
                // only logged.
                if (!throwOnError)
                {
                    Log(TraceLevel.Error, "ReadDirectoryChangesExW error: 0x" + err.ToHex(), nameof(ReadChanges));
                    return;
                }

                // Only the first read, issued from Start, throws; Stop runs first so nothing stays
                // allocated.
                Stop();

                throw new Win32Exception(err);
            }
        }

        /// <summary>
        /// Callback to free overlapped structure, raise event, and call next
        /// ReadChangesRequest if necessary.
        /// </summary>
        private static void CompletionRoutine(int errorCode, uint numberOfBytesTransfered, ref OVERLAPPED overlapped)
        {
            // A read cancelled by CancelIoEx in Stop completes with ERROR_OPERATION_ABORTED (the
            // Win32 code of STATUS_CANCELLED). The watcher may already be stopping or freed, so
            // nothing is touched.
            if (errorCode == ERROR_OPERATION_ABORTED)
            {
                return;
            }

            LocalFileSystemWatcher watcher = null;
            try
            {
                // The Offset slot holds the GCHandle pointer written by Start; if it no longer
                // resolves, the catch leaves watcher null and the completion is ignored.
                watcher = (LocalFileSystemWatcher)GCHandle.FromIntPtr((IntPtr)overlapped.Offset).Target;
            }
            catch { }

            if (watcher != null)
            {
                // After a failed read, the next read is issued before Error is raised, so a
                // throwing handler cannot prevent it.
                if (errorCode != 0)
                {
                    watcher.Log(TraceLevel.Warning, "CompletionRoutine error: " + errorCode.ToHex(), nameof(CompletionRoutine));

                    // Explicitly restart watcher.
                    watcher.ReadChanges(false);

                    watcher.OnError(watcher, new ErrorEventArgs(new Win32Exception(errorCode)));
                }

                // If the buffer overflows, the entire contents of the
                // buffer are discarded, the call fails, and the
                // number of bytes transferred is 0
                if (numberOfBytesTransfered == 0)
                {
                    watcher.Log(TraceLevel.Warning, "Too many changes at once in directory.", nameof(CompletionRoutine));

                    watcher.OnBufferTooSmall(watcher, EventArgs.Empty);

                    return;
                }

                // Processing issues the next read at its end.
                watcher.SafeProcessNotification();
            }
        }

        /// <summary>
        /// Stop runs only on an explicit Dispose; from the finalizer, only the GCHandle and the
        /// timer are handled.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    Stop();
                }

                // Freed even from the finalizer, since the GCHandle pins this object's
                // reachability until freed; a constructor that refused its path allocated none.
                if (_thisHandle.IsAllocated)
                    _thisHandle.Free();

                _disposedValue = true;

                // Once the timer is disposed, a later KickPreviewTimer gets
                // ObjectDisposedException, which it ignores.
                _synthetizeTimer?.Dispose();
            }
        }

        ~LocalFileSystemWatcher()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
