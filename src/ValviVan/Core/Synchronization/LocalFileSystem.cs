/*
 * Exposes a rooted local directory to the synchronization engine as one endpoint. It enumerates
 * entries, creates, renames, moves, deletes and updates them, and streams their content by id.
 * Entry ids are file system object ids formatted as 32 hex digits, with the volume string in front
 * only for objects on another volume, so an id does not change when its item is renamed. A watcher
 * reports disk changes. Each report is queued on a dedicated scheduler, checked against the
 * self-event filters registered around the class's own writes, and then raised through Event as a
 * sync event. Logging stays silent until the EndPointSynchronizer property is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Windows;
using Microsoft.Win32.SafeHandles;
using ValviVan.Core.Utilities;
using ValviVan.Core.WindowsShell;

using EntryId = System.String;
using EntryIds = System.Collections.Generic.IEnumerable<System.String>;
using EntryIdList = System.Collections.Generic.IList<System.String>;
using EntryIdQueue = System.Collections.Generic.Queue<System.String>;
using Entry = ValviVan.Core.Utilities.FileSystemEntry;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Implements the read, write, event and direct-content interfaces over one directory. Each
    /// instance owns a watcher and an event scheduler, and Dispose releases both.
    /// </summary>
    public class LocalFileSystem : ISyncFileSystemRead, ISyncFileSystem, ISyncFileSystemWrite, ISyncFileSystemEvents, IDirectContentAccess, IDisposable
    {
        #region Nested Types

        /// <summary>
        /// Adapter handed to the watcher so its messages go through LocalFileSystem.Log. That
        /// method adds the 'LFS(identifier):' prefix and drops messages while no
        /// EndPointSynchronizer is set.
        /// </summary>
        private class Logger : ILogger
        {
            private readonly LocalFileSystem _fs;

            public Logger(LocalFileSystem fs)
            {
                _fs = fs;
            }

            /// <summary>
            /// The caller member name captured here is forwarded unchanged, so watcher messages
            /// keep the name of the watcher method that logged them rather than this method's name.
            /// </summary>
            public void Log(TraceLevel level, object value, [CallerMemberName] string methodName = null)
            {
                _fs.Log(level, value, methodName);
            }
        }

        /// <summary>
        /// Bit flags naming why UpdateEntry resets basic information. They combine: a creation time
        /// difference plus an attributes difference gives 1 | 4 = 5, which is logged as both names.
        /// </summary>
        [Flags]
        private enum DiffReasons
        {
            None = 0,
            EntryCreationTime = 1,
            EntryLastWriteTime = 2,
            EntryAttributes = 4
        }

        #endregion

        #region Fields

        private bool _disposedValue;
        /// <summary>
        /// Set only through the EndPointSynchronizer property, which also derives TempDirectoryPath
        /// and subscribes to job changes.
        /// </summary>
        private EndPointSynchronizer _endPointSynchronizer;
        /// <summary>
        /// Filters for changes this instance makes itself. Each one is added before an own disk
        /// operation and removed afterwards, either at once or after the filter's remaining
        /// duration. IsFiltered reads a snapshot, so filters may be added or removed while a report
        /// is being checked.
        /// </summary>
        private readonly ConcurrentList<LocalFileSystemEventFilter> _selfEventsFilters = new ConcurrentList<LocalFileSystemEventFilter>();
        /// <summary>
        /// Watcher reports are handled on this scheduler instead of on the thread that raised them.
        /// It is disposed together with the instance.
        /// </summary>
        private readonly SingleThreadTaskScheduler _eventScheduler;
        /// <summary>
        /// Static, so the environment summary in the EndPointSynchronizer setter is written once
        /// for all instances in the process. Interlocked.Exchange switches it from 0 to 1
        /// atomically.
        /// </summary>
        private static int _logged;

        #endregion

        #region Constructors

        /// <param name="directoryPath">A non <see langword="null"/> existing directory path.</param>
        /// <param name="options">
        /// A custom <see cref="LocalFileSystemOptions"/> instance or
        /// <see langword="null"/> if default options are to be used.
        /// </param>
        public LocalFileSystem(string directoryPath, LocalFileSystemOptions options = null)
        {
            // Null and relative paths are rejected before the disk is touched.
            if (directoryPath == null)
                throw new ArgumentNullException(nameof(directoryPath));
            if (!Path.IsPathRooted(directoryPath))
                throw new ArgumentException(/*Path is not rooted. Path=*/null, nameof(directoryPath));

            // DirectoryPath is taken from the final path of the resolved entry, not from the
            // string passed in, so its form may differ from the argument.
            Entry fsEntry = Entry.FromPath(directoryPath, true);

            DirectoryPath = GetFullPath(fsEntry, true);
            Options = options ?? new LocalFileSystemOptions();
            // NewWatcher is virtual and is called while this constructor runs, after DirectoryPath
            // is set. An override therefore runs before any derived constructor body and cannot
            // rely on derived fields.
            Watcher = NewWatcher();
            if (Watcher == null)
                throw new InvalidOperationException();
            _eventScheduler = new SingleThreadTaskScheduler("_event_scheduler" + Environment.TickCount);

            Watcher.Logger = new Logger(this);
            // The buffer size never drops below 64 KiB: an option of 8192 gives 65536, and an
            // option of 131072 stays 131072.
            Watcher.BufferSize = Math.Max(Options.EventsWatcherBufferSize, 65536);
            // Each watcher report goes to OnPreviewWatcherEvent, which only queues it on the event
            // scheduler.
            Watcher.Event += (s, e) => OnPreviewWatcherEvent(e);
            Watcher.BufferTooSmall += (s, e) => OnWatcherBufferTooSmall(e);
            Watcher.Error += (s, e) => OnWatcherError(e);
            // The root's volume GUID and object id are kept because every entry id is built from
            // them (see GetId and RootId).
            if (fsEntry.Volume == null)
                throw new ArgumentException("Directory path's volume cannot be determined.", nameof(directoryPath));
            VolumeGuid = fsEntry.Volume.Guid;
            DirectoryId = fsEntry.Id;
            SelfEventsFilterMaximumDuration = Options.SelfEventsFilterMaximumDuration;
        }

        #endregion

        #region Properties

        public string DirectoryPath { get; }
        /// <summary>
        /// Null until the EndPointSynchronizer property is set.
        /// </summary>
        public string TempDirectoryPath { get; private set; }
        public LocalFileSystemOptions Options { get; }
        /// <summary>
        /// Ids of entries on this volume are written without a volume prefix; ids of entries on any
        /// other volume carry their volume string.
        /// </summary>
        public string VolumeGuid { get; }
        public Guid DirectoryId { get; }
        public TimeSpan SelfEventsFilterMaximumDuration { get; }

        /// <summary>
        /// Created by NewWatcher in the constructor and never replaced.
        /// </summary>
        protected LocalFileSystemWatcher Watcher { get; }

        #endregion


        #region Events

        /// <summary>
        /// Raised from SendEvent, which runs on the event scheduler's thread.
        /// </summary>
        public event EventHandler<SyncFileSystemEventArgs> Event;
        /// <summary>
        /// Raised by IncludeEntry for each child during enumeration. Handlers set IsIncluded to
        /// keep or skip the entry.
        /// </summary>
        public event EventHandler<LocalFileSystemEntryIncludeEventArgs> Including;

        #endregion

        #region Public Methods

        public virtual EndPointSynchronizer EndPointSynchronizer
        {
            get
            {
                return _endPointSynchronizer;
            }
            set
            {
                // Null is rejected. The temp folder depends on the value, so setting it again
                // recomputes TempDirectoryPath.
                if (value == null)
                    throw new ArgumentNullException(nameof(value));
                _endPointSynchronizer = value;
                // Without a configured temp folder, a per-endpoint folder under local application
                // data is used, named from the runtime type. For identifier 'ep1' on this class
                // the path is <LocalAppData>\LocalFileSystem\$Temp\ep1.
                if (!string.IsNullOrWhiteSpace(Options.TempDirectoryPath))
                    TempDirectoryPath = Options.TempDirectoryPath;
                else
                    TempDirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), GetType().Name, @"$Temp", value.Identifier);
                // Only the first set in the process writes the environment lines; later sets go
                // straight to the per-instance lines.
                if (Interlocked.Exchange(ref _logged, 1) == 0)
                {
                    Log(TraceLevel.Info, "Windows Version: " + Environment.OSVersion.VersionString, nameof(EndPointSynchronizer));
                    Log(TraceLevel.Info, "Windows Kernel Version: " + WindowsUtilities.KernelVersion?.ToString(), nameof(EndPointSynchronizer));
                    Log(TraceLevel.Info, "Windows Filter Driver Version: " + OnDemandLocalFileSystem.FilterDriverVersion, nameof(EndPointSynchronizer));
                    Log(TraceLevel.Info, "ValviVan Version: " + typeof(LocalFileSystem).Assembly.GetInformationalVersion(), nameof(EndPointSynchronizer));
                    Log(TraceLevel.Info, "DotNet Version " + typeof(int).Assembly.GetInformationalVersion(), nameof(EndPointSynchronizer));
                    Log(TraceLevel.Info, "Windows Search Service Running " + DiagnosticsInformation.IsWindowsSearchServiceRunning(), nameof(EndPointSynchronizer));
                    Log(TraceLevel.Info, "UAC Enabled " + DiagnosticsInformation.IsUACEnabled(), nameof(EndPointSynchronizer));
                    Log(TraceLevel.Info, "Token Elevation Type " + DiagnosticsInformation.GetTokenElevationType().ToString(), nameof(EndPointSynchronizer));
                }
                // RootId is read through the interface because it is implemented explicitly.
                Log(TraceLevel.Info, "RootId: '" + ((ISyncFileSystem)this).RootId + "'.", nameof(EndPointSynchronizer));
                Log(TraceLevel.Info, "Options.EventsWatcherBufferSize: " + Options.EventsWatcherBufferSize, nameof(EndPointSynchronizer));
                Log(TraceLevel.Info, "Options.FilterBySyncEntryAttributes: " + Options.FilterBySyncEntryAttributes, nameof(EndPointSynchronizer));
                Log(TraceLevel.Info, "Options.NotifyShell: " + Options.NotifyShell, nameof(EndPointSynchronizer));
                Log(TraceLevel.Info, "Options.SelfEventsFilterMaximumDuration: " + Options.SelfEventsFilterMaximumDuration, nameof(EndPointSynchronizer));
                Log(TraceLevel.Info, "Options.TempDirectoryPath: " + Options.TempDirectoryPath, nameof(EndPointSynchronizer));
                // This subscription lets OnJobChanged recreate missing parent folders when a
                // failed job is discarded.
                _endPointSynchronizer.MultiPointSynchronizer.JobChanged += OnJobChanged;
            }
        }

        /// <summary>
        /// Variant for code that cannot work without an endpoint: it throws SYN0015 instead of
        /// returning null.
        /// </summary>
        internal EndPointSynchronizer EpSync
        {
            get
            {
                EndPointSynchronizer ep = EndPointSynchronizer;
                if (ep == null)
                    throw new SynchronizationException("SYN0015: There is no associated EndPointSynchronizer. This method cannot be called at this time.");
                return ep;
            }
        }

        /// <summary>
        /// Built by GetId with this volume, so the root id is the plain 32-hex-digit form of
        /// DirectoryId with no prefix.
        /// </summary>
        string ISyncFileSystem.RootId => GetId(VolumeGuid, DirectoryId);

        public override string ToString()
        {
            return DirectoryPath;
        }

        public virtual void StartEventMonitoring()
        {
            Watcher.Start();
        }

        public virtual void StopEventMonitoring()
        {
            Watcher.Stop();
        }

        /// <summary>
        /// Events, entry creation and content are reported as supported. Every other value,
        /// including unknown ones, gives false.
        /// </summary>
        public virtual bool HasCapability(SyncFileSystemCapability capability)
        {
            switch (capability)
            {
                case SyncFileSystemCapability.Events:
                case SyncFileSystemCapability.EntryCreation:
                case SyncFileSystemCapability.Content:
                    return true;

                case SyncFileSystemCapability.TempFiles:
                case SyncFileSystemCapability.IncrementalSync:
                case SyncFileSystemCapability.EntryDeletion:
                case SyncFileSystemCapability.EntryUpdate:
                case SyncFileSystemCapability.ExtendedData:
                default:
                    return false;
            }
        }

        #endregion

        #region Private Methods

        private void OnJobChanged(object sender, SyncJobChangedEventArgs e)
        {
            OnJobChanged(e);
        }



        #endregion

        #region Protected Methods

        protected virtual void OnJobChanged(SyncJobChangedEventArgs e)
        {
            // Only deleted jobs whose error count exceeds JobMaximumErrorCount are examined. With
            // a maximum of 5, a job deleted with 6 errors is examined and one with 5 errors is
            // not.
            if (e.Type == SyncJobChangedEventType.Deleted)
            {
                EndPointSynchronizer ep = EndPointSynchronizer;
                if (ep != null && e.Job.State.ErrorCount > ep.JobMaximumErrorCount)
                {
                    // Only changes never processed (status New) that create or change an entry
                    // qualify. Moves and deletions are left alone.
                    foreach (SyncJobChange jobChange in e.Job.Changes.Where((c) => c.State.Status == SyncJobChangeStatus.New && (c.Change.EventType == SyncFileSystemEventType.Created || c.Change.EventType == SyncFileSystemEventType.Changed || c.Change.EventType == SyncFileSystemEventType.ContentChanged)))
                    {
                        // A change path 'a.txt' has the empty parent path, which is skipped;
                        // 'docs\a.txt' gives 'docs'.
                        string parentFilePath = Path.GetDirectoryName(jobChange.Change.FilePath);
                        if (parentFilePath.Length == 0)
                            continue;
                        StateSyncEntry existingParentEntry = ep.StateProvider.GetEntryByFilePath(e.Job.EndPointSynchronizer, parentFilePath);
                        if (existingParentEntry == null)
                            continue;
                        // A parent folder is recreated only when the state store knows it but its
                        // stored id resolves to nothing on disk.
                        if (EntryFromId(existingParentEntry.Id) != null)
                            continue;
                        Log(TraceLevel.Info, "Creating missing parent entry for deleted job change " + jobChange.Trace() + ".", nameof(OnJobChanged));
                        // CreateEntry requires a context, and none is at hand in a job-change
                        // handler, so one is created from the multi-point synchronizer.
                        SyncContext context = ep.MultiPointSynchronizer.NewContext(null, null, null);
                        CreateEntry(context, Path.Combine(DirectoryPath, parentFilePath), existingParentEntry);
                    }
                }
            }
        }

        /// <summary>
        /// All logging goes through the endpoint's multi-point synchronizer with an
        /// 'LFS(identifier):' prefix. With no endpoint set, the call does nothing.
        /// </summary>
        protected virtual void Log(TraceLevel level, object value, [CallerMemberName] string methodName = null)
        {
            EndPointSynchronizer?.MultiPointSynchronizer?.Log(level, "LFS(" + EndPointSynchronizer?.Identifier + "):" + value, methodName);
        }

        protected virtual void OnEvent(object sender, SyncFileSystemEventArgs e)
        {
            Event?.Invoke(sender, e);
        }

        protected virtual void OnIncluding(object sender, LocalFileSystemEntryIncludeEventArgs e)
        {
            Including?.Invoke(sender, e);
        }

        /// <summary>
        /// Converts a watcher report into a sync event of the matching type. A null entry from
        /// ToEntry drops the report.
        /// </summary>
        protected virtual void SendEvent(LocalFileSystemWatcherEventArgs e)
        {
            switch (e.Action)
            {
                case WatcherChangeTypes.Deleted:
                    {
                        StateSyncEntry entry = ToEntry(e);
                        if (entry == null)
                            break;
                        OnEvent(this, new SyncFileSystemEventArgs(SyncFileSystemEventType.Deleted, e.EventTime, entry));
                    }
                    break;

                case WatcherChangeTypes.Created:
                    {
                        StateSyncEntry entry = ToEntry(e);
                        if (entry == null)
                            break;
                        OnEvent(this, new SyncFileSystemEventArgs(SyncFileSystemEventType.Created, e.EventTime, entry));
                    }
                    break;

                case WatcherChangeTypes.Changed:
                    {
                        StateSyncEntry entry = ToEntry(e);
                        if (entry == null)
                            break;
                        OnEvent(this, new SyncFileSystemEventArgs(SyncFileSystemEventType.Changed, e.EventTime, entry));
                    }
                    break;

                case WatcherChangeTypes.Renamed:
                    {
                        // e.Path represents the full new path.
                        // e.OldPath represents the entry old path.
                        StateSyncEntry entry = ToEntry(e);
                        if (entry != null)
                        {
                            // The second entry describes where the item was before: the same id,
                            // the old parent id on the event's volume, and the old file name.
                            // Receivers get the new state first and this old state second.
                            StateSyncEntry moveEntry = new StateSyncEntry();
                            moveEntry.Id = entry.Id;
                            moveEntry.ParentId = GetId(e.VolumeGuid, e.OldParentId.Value);
                            moveEntry.FileName = Path.GetFileName(e.OldPath);
                            OnEvent(this, new SyncFileSystemEventArgs(SyncFileSystemEventType.Moved, e.EventTime, entry, moveEntry));
                        }
                    }
                    break;

                // A report flagged as both created and deleted is dropped without raising an
                // event.
                case WatcherChangeTypes.Created | WatcherChangeTypes.Deleted:
                    break;
            }
        }

        /// <summary>
        /// Runs on the watcher's side and only queues work; OnWatcherEvent does the actual handling
        /// on _eventScheduler. A failure there is logged as a warning and rethrown into the queued
        /// task.
        /// </summary>
        protected virtual void OnPreviewWatcherEvent(LocalFileSystemWatcherEventArgs e)
        {
            if (e == null)
                throw new ArgumentNullException(nameof(e));
            SingleThreadTaskScheduler scheduler = _eventScheduler;
            if (scheduler == null)
                return;
            Task.Factory.StartNew
            (
                () =>
                {
                    try
                    {
                        OnWatcherEvent(e);
                    }
                    catch
                    {
                        Log(TraceLevel.Warning, "An error occurred during watcher event treatment: " + e, nameof(OnPreviewWatcherEvent));
                        throw;
                    }
                },
                CancellationToken.None,
                TaskCreationOptions.None,
                scheduler
            );
        }

        /// <returns>Whether the event was included or not.</returns>
        protected virtual bool OnWatcherEvent(LocalFileSystemWatcherEventArgs e)
        {
            // The checks run in a fixed order. Self-event filters come first; then, if
            // FilterBySyncEntryAttributes is on, the report is compared with the stored state.
            // Only a report that passes both becomes a sync event.
            if (e == null)
                throw new ArgumentNullException(nameof(e));
            if (IsFiltered(e))
            {
                Log(TraceLevel.Info, "Event " + e + " was filtered.", nameof(OnWatcherEvent));
                return false;
            }

            if (Options.FilterBySyncEntryAttributes && IsFilteredByAttributes(e))
            {
                Log(TraceLevel.Info, "Event " + e + " was filtered by SyncEntryAttributes (" + e.Attributes.ToFullString() + ").", nameof(OnWatcherEvent));
                return false;
            }

            SendEvent(e);
            return true;
        }

        /// <summary>
        /// Only logs. Unlike OnWatcherError, it does not schedule any recovery for the lost events.
        /// </summary>
        protected virtual void OnWatcherBufferTooSmall(EventArgs e)
        {
            Log(TraceLevel.Warning, "File System Watcher's buffer size (" + Watcher.BufferSize + " bytes) is too small. Events have been lost.", nameof(OnWatcherBufferTooSmall));
        }

        protected virtual void OnWatcherError(ErrorEventArgs e)
        {
            // Because events may have been lost, a full rescan is queued when an endpoint exists.
            // Without an endpoint, only the warning is logged.
            EndPointSynchronizer ep = EndPointSynchronizer;
            Log(TraceLevel.Warning, "File System Watcher's has reported an error: " + e.GetException().Message + ". Events may have been lost." + (ep != null ? " Spawning a new state update." : null), nameof(OnWatcherError));

            // Launch an update state later. Should happen after the currently active sync operation. After that, the change should be sent.
            if (ep != null)
            {
                // UpdateState gets an empty event list and AllChildren enumeration, so the whole
                // tree under the root is read again rather than replayed from events. The queued
                // work is labelled 'UpdateState►' plus the endpoint identifier.
                ep.MultiPointSynchronizer.RunWhenIdle(() =>
                {
                    ep.UpdateState(ep.FileSystem.RootId, Array.Empty<SyncFileSystemEvent>(),
                    new SyncEnumerateEntriesOptions
                    {
                        Level = EnumerationLevel.AllChildren
                    });
                }, "UpdateState►" + ep.Identifier);
            }
        }

        /// <summary>
        /// Shortcut that builds a filter with one definition for one action on one path, registers
        /// it, and returns it so the caller can later pass it to RemoveSelfEventFilter.
        /// </summary>
        protected virtual LocalFileSystemEventFilter AddSelfEventFilter(WatcherChangeTypes action, string path)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));

            LocalFileSystemEventFilter filter = new LocalFileSystemEventFilter(SelfEventsFilterMaximumDuration);
            LocalFileSystemEventFilterDef def = new LocalFileSystemEventFilterDef(action, path);
            filter.Defs.Add(def);
            AddSelfEventFilter(filter);
            return filter;
        }

        /// <summary>
        /// Registers only. Pair it with RemoveSelfEventFilter, or use WithSelfEventFilter, which
        /// does both.
        /// </summary>
        protected virtual void AddSelfEventFilter(LocalFileSystemEventFilter filter)
        {
            if (filter == null)
                throw new ArgumentNullException(nameof(filter));
            _selfEventsFilters.Add(filter);
        }

        protected virtual void RemoveSelfEventFilter(LocalFileSystemEventFilter filter)
        {
            if (filter == null)
                throw new ArgumentNullException(nameof(filter));

            // If expired, remove it now.
            if (filter.IsExpired)
            {
                _selfEventsFilters.Remove(filter);
                return;
            }

            // It not expired, remove it soon. This allows to catch any notification issued by Shell, OS, etc... after the normal filter has been removed.
            Task.Delay(filter.LeftDuration).ContinueWith
            (
                (t) => _selfEventsFilters.Remove(filter)
            );
        }

        /// <summary>
        /// Registers the filter before running the action, so watcher reports the action causes can
        /// be matched. The filter is always handed to RemoveSelfEventFilter afterwards, even when
        /// the action throws.
        /// </summary>
        protected virtual void WithSelfEventFilter(LocalFileSystemEventFilter filter, Action action)
        {
            if (filter == null)
                throw new ArgumentNullException(nameof(filter));
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            AddSelfEventFilter(filter);
            try
            {
                action();
            }
            finally
            {
                RemoveSelfEventFilter(filter);
            }
        }

        /// <summary>
        /// Same as the Action overload, but returns the function's result.
        /// </summary>
        protected virtual T WithSelfEventFilter<T>(LocalFileSystemEventFilter filter, Func<T> func)
        {
            if (filter == null)
                throw new ArgumentNullException(nameof(filter));
            if (func == null)
                throw new ArgumentNullException(nameof(func));

            AddSelfEventFilter(filter);
            try
            {
                return func();
            }
            finally
            {
                RemoveSelfEventFilter(filter);
            }
        }

        /// <summary>
        /// Walks a snapshot of the filters and discards expired ones, and ones that reached their
        /// maximum, on the way. The first live filter that matches suppresses the report. Filters
        /// after that match are not visited, so stale ones there stay until a later call.
        /// </summary>
        protected virtual bool IsFiltered(LocalFileSystemWatcherEventArgs e)
        {
            if (e == null)
                throw new ArgumentNullException(nameof(e));
            foreach (LocalFileSystemEventFilter filter in _selfEventsFilters.ToArray(false))
            {
                if (filter.IsExpired || filter.HasReachedMaximum)
                {
                    _selfEventsFilters.Remove(filter);
                }
                else
                {
                    if (filter.Matches(e))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Suppresses a Changed report when nothing the sync tracks differs from the stored state:
        /// same size, same normalized creation and last-write times, same name ignoring case, and
        /// the same Directory and Hidden flags. Any other action, a missing endpoint or state
        /// entry, or stored attributes of zero lets the report through.
        /// </summary>
        protected virtual bool IsFilteredByAttributes(LocalFileSystemWatcherEventArgs e)
        {
            if (e == null)
                throw new ArgumentNullException(nameof(e));
            if (e.Action != WatcherChangeTypes.Changed)
                return false;
            EndPointSynchronizer ep = EndPointSynchronizer;
            if (ep == null)
                return false;
            string relativePath = GetRelativePathFromFullPath(e.Path);
            StateSyncEntry existingStateEntry = ep.StateProvider.GetEntryByFilePath(ep, relativePath);
            if (existingStateEntry == null)
                return false;
            FileAttributes existingAttributes = GetFileAttributes(existingStateEntry);
            if (existingAttributes == 0)
                return false;
            if (e.Size != existingStateEntry.Size)
                return false;
            if (ep.MultiPointSynchronizer.NormalizeDateTime(existingStateEntry.LastWriteTime) != ep.MultiPointSynchronizer.NormalizeDateTime(e.LastModificationTime))
                return false;
            if (ep.MultiPointSynchronizer.NormalizeDateTime(existingStateEntry.CreationTime) != ep.MultiPointSynchronizer.NormalizeDateTime(e.CreationTime))
                return false;
            if (!Conversions.EqualsIgnoreCase(existingStateEntry.Name, Path.GetFileName(e.Path), false))
                return false;
            // Attributes are compared after mapping. Stored ReadOnly|Archive and reported Archive
            // both map to None, so a change that only toggles ReadOnly still counts as unchanged.
            return ToAttributes(existingAttributes) == ToAttributes(e.Attributes);
        }

        /// <summary>
        /// Raw FileAttributes are kept in the entry's extended data under key 'a' as an int. They
        /// are read back with 0 passed as the default value.
        /// </summary>
        public static FileAttributes GetFileAttributes(StateSyncEntry entry)
        {
            if (entry == null)
                throw new ArgumentNullException(nameof(entry));
            return entry.GetExtendedDataValue("a", default(FileAttributes));
        }

        /// <summary>
        /// Stores the full attribute set, unlike StateSyncEntry.Attributes, which keeps only
        /// Directory and Hidden.
        /// </summary>
        public static void SetFileAttributes(StateSyncEntry entry, FileAttributes attributes)
        {
            if (entry == null)
                throw new ArgumentNullException(nameof(entry));
            entry.SetExtendedDataValue("a", (int)attributes);
        }

        /// <summary>
        /// Strips DirectoryPath from a normalized full path. With root 'C:\Sync',
        /// 'C:\Sync\docs\a.txt' gives 'docs\a.txt', and the root itself gives an empty string. A
        /// path outside the root comes back normalized but still full, and null gives null. The
        /// prefix test ignores case.
        /// </summary>
        public string GetRelativePathFromFullPath(string fullPath)
        {
            if (fullPath == null)
                return null;
            fullPath = IOUtilities.NormalizePath(fullPath);
            if (!fullPath.StartsWith(DirectoryPath, StringComparison.OrdinalIgnoreCase))
                return fullPath;
            string relativePath = fullPath.Substring(DirectoryPath.Length);
            if (relativePath.StartsWith(@"\"))
                relativePath = relativePath.Substring(1);
            return relativePath;
        }


        #endregion

        /// <summary>
        /// The base answer is always synchronized, with no endpoint list. An override may return
        /// false together with endpoints to query each one, or null to mean unknown.
        /// </summary>
        protected virtual bool? IsAlwaysSynchronized(out IReadOnlyList<EndPointSynchronizer> endPoints)
        {
            endPoints = null;
            return true;
        }

        public virtual bool? IsSynchronized(string localRelativePath)
        {
            // We do not handle local path here, as the file system is not able to handle full local paths.
            // We only handle relative path, those that are synchronized. Absolute path must already be translated in sync relative path.

            if (localRelativePath == null)
                throw new ArgumentNullException(nameof(localRelativePath));
            if (Path.IsPathRooted(localRelativePath))
                throw new ArgumentException(/*Path is rooted. Only sync relative path are supported. Path=*/null, nameof(localRelativePath));

            // A null from IsAlwaysSynchronized is passed on as null. For false, every listed
            // endpoint must report the path as synchronized, and a single false answer makes the
            // result false.
            bool? always = IsAlwaysSynchronized(out IReadOnlyList<EndPointSynchronizer> endPoints);
            if (!always.HasValue)
                return null;
            if (always == true)
                return true;
            foreach (EndPointSynchronizer ep in endPoints)
            {
                if (!ep.IsSynchronized(localRelativePath))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a state entry from a watcher report. Both the id and the parent id use this
        /// instance's volume, so neither carries a prefix. Attributes are stored twice: mapped to
        /// Directory and Hidden, and in full under extended data. Times are taken as reported,
        /// without the UTC-to-local conversion that CopyTo applies.
        /// </summary>
        protected virtual StateSyncEntry ToEntry(LocalFileSystemWatcherEventArgs localEvent)
        {
            if (localEvent == null)
                throw new ArgumentNullException(nameof(localEvent));
            StateSyncEntry entry = new StateSyncEntry
            {
                Id = GetId(VolumeGuid, localEvent.Id),
                FileName = Path.GetFileName(localEvent.Path),
                ParentId = GetId(VolumeGuid, localEvent.ParentId),
                Attributes = ToAttributes(localEvent.Attributes),
                CreationTime = localEvent.CreationTime,
                LastWriteTime = localEvent.LastModificationTime,
                Size = localEvent.Size
            };
            SetFileAttributes(entry, localEvent.Attributes);
            return entry;
        }

        #region Protected Methods

        /// <summary>
        /// Override point for a different watcher. This one watches DirectoryPath with every
        /// synthesize option, and a null result makes the constructor throw.
        /// </summary>
        protected virtual LocalFileSystemWatcher NewWatcher()
        {
            return new LocalFileSystemWatcher(DirectoryPath, LocalFileSystemWatcherSynthetizeOptions.All);
        }

        #region IDisposable

        /// <summary>
        /// The flag makes repeated calls harmless. When called from the finalizer (disposing
        /// false), nothing is released, because managed objects may already have been finalized.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // Dispose managed state (managed objects)
                    Watcher?.Dispose();
                    _eventScheduler?.Dispose();
                }

                _disposedValue = true;
            }
        }

        ~LocalFileSystem()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #endregion

        #region Entries Ids

        /// <summary>
        /// A null entry gives a null id, which lets callers pass a parent that does not exist. An
        /// entry whose volume cannot be determined throws.
        /// </summary>
        protected EntryId GetId(Entry entry)
        {
            if (entry == null)
                return null;
            if (entry.Volume == null)
                throw new ArgumentException("Entry's volume cannot be determined.", nameof(entry));
            return GetId(entry.Volume.Guid, entry.Id);
        }

        /// <summary>
        /// Format "N" gives 32 hex digits without hyphens. An object on this volume gets only those
        /// digits; an object on another volume gets its volume string followed by the digits.
        /// </summary>
        protected EntryId GetId(string volumeGuid, Guid id)
        {
            if (volumeGuid == null)
                throw new ArgumentNullException(nameof(volumeGuid));
            if (volumeGuid == VolumeGuid)
                return id.ToString("N");
            else
                return volumeGuid + id.ToString("N");
        }

        /// <summary>
        /// Reverses GetId. An empty id means the root (this volume, DirectoryId), and an id with no
        /// backslash is on this volume. Otherwise everything up to and including the last backslash
        /// is the volume part, and the rest is parsed as a Guid, so a malformed Guid makes
        /// Guid.Parse throw. A prefixed id round-trips only when its volume string ends in a
        /// backslash.
        /// </summary>
        protected virtual Tuple<string, Guid> ParseId(string id)
        {
            if (id == null)
                throw new ArgumentNullException(nameof(id));
            if (id.Length == 0)
                return new Tuple<string, Guid>(VolumeGuid, DirectoryId);
            int separatorPos = id.LastIndexOf('\\');
            if (separatorPos < 0)
                return new Tuple<string, Guid>(VolumeGuid, Guid.Parse(id));
            return new Tuple<string, Guid>(id.Substring(0, separatorPos + 1), Guid.Parse(id.Substring(separatorPos + 1)));
        }


        /// <returns><see langword="null"/> if not found.</returns>
        protected virtual Entry EntryFromId(EntryId id)
        {
            // Null gives null without parsing the id.
            if (id == null)
                return null;
            Tuple<string, Guid> tuple = ParseId(id);
            return Entry.FromId(tuple.Item1,tuple.Item2, false);
        }

        /// <summary>
        /// A null entry is excluded. Otherwise Including handlers decide through IsIncluded; with
        /// no handler, the initial value of IsIncluded stands.
        /// </summary>
        protected virtual bool IncludeEntry(Entry entry)
        {
            if (entry == null)
                return false;
            LocalFileSystemEntryIncludeEventArgs e = new LocalFileSystemEntryIncludeEventArgs(entry);
            OnIncluding(this, e);
            return e.IsIncluded;
        }

        #endregion


        /// <summary>
        /// Only Directory and Hidden survive the mapping. ReadOnly | Hidden | Archive becomes
        /// Hidden, and a plain archived file becomes None.
        /// </summary>
        protected virtual SyncEntryAttributes ToAttributes(FileAttributes attributes)
        {
            SyncEntryAttributes syncEntryAttributes = SyncEntryAttributes.None;
            if (attributes.HasFlag(FileAttributes.Directory))
                syncEntryAttributes |= SyncEntryAttributes.Directory;
            if (attributes.HasFlag(FileAttributes.Hidden))
                syncEntryAttributes |= SyncEntryAttributes.Hidden;
            return syncEntryAttributes;
        }

        /// <summary>
        /// Inverse mapping: Directory | Hidden becomes FileAttributes.Directory | Hidden, and no
        /// other flag is produced.
        /// </summary>
        protected virtual FileAttributes ToAttributes(SyncEntryAttributes attributes)
        {
            FileAttributes syncEntryAttributes = default(FileAttributes);
            if (attributes.HasFlag(SyncEntryAttributes.Directory))
                syncEntryAttributes |= FileAttributes.Directory;
            if (attributes.HasFlag(SyncEntryAttributes.Hidden))
                syncEntryAttributes |= FileAttributes.Hidden;
            return syncEntryAttributes;
        }

        #region Entries Creation/Synchronization

        protected virtual StateSyncEntry NewSyncEntry(Entry entry)
        {
            if (entry == null)
                return null;

            StateSyncEntry syncEntry = new StateSyncEntry();
            CopyTo(entry, syncEntry);
            return syncEntry;
        }

        /// <summary>
        /// Overwrites the state entry's id, name, attributes, times and size from disk. The parent
        /// id is set only when the disk entry has a parent; otherwise the old ParentId stays. Times
        /// are stored in local time, converted from the UTC values.
        /// </summary>
        protected virtual void CopyTo(Entry fsEntry, StateSyncEntry entry)
        {
            if (fsEntry == null)
                throw new ArgumentNullException(nameof(fsEntry));
            if (entry == null)
                throw new ArgumentNullException(nameof(entry));

            EntryId id = GetId(fsEntry);
            entry.Id = id;
            entry.FileName = fsEntry.Name;
            if (fsEntry.Parent != null)
                entry.ParentId = GetId(fsEntry.Parent);
            entry.Attributes = ToAttributes(fsEntry.Attributes);
            entry.CreationTime = fsEntry.CreationTimeUtc.ToLocalTime();
            entry.LastWriteTime = fsEntry.LastWriteTimeUtc.ToLocalTime();
            entry.Size = fsEntry.Size;
            SetFileAttributes(entry, fsEntry.Attributes);
        }

        /// <summary>
        /// This is an iterator, so its argument checks run when enumeration starts, not at the
        /// call. An unresolvable parent id yields nothing, cancellation ends the sequence without
        /// throwing, and children rejected by Including handlers are skipped.
        /// </summary>
        public virtual IEnumerable<StateSyncEntry> EnumerateEntries(SyncContext context, StateSyncEntry parentEntry, SyncEnumerateEntriesOptions options = null)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (parentEntry == null)
                throw new ArgumentNullException(nameof(parentEntry));
            if (parentEntry.Id == null)
                throw new ArgumentException(/*Entry has no id.*/null, nameof(parentEntry));

            // Get the parent entry.
            Entry fsParent = this.EntryFromId(parentEntry.Id);
            if (fsParent == null)
                yield break;

            options = options ?? new SyncEnumerateEntriesOptions();

            foreach (Entry fsChild in EnumerateChildren(fsParent, options.Level))
            {
                if (options.CancellationToken.IsCancellationRequested)
                    break;

                if (!IncludeEntry(fsChild))
                    continue;
                StateSyncEntry entry = NewSyncEntry(fsChild);
                if (entry != null)
                    yield return entry;
            }
        }

        /// <summary>
        /// Notifies the Windows Shell of a change to a rooted path. Nothing is sent unless
        /// Options.NotifyShell is on or force is set. With ensureSTA, the call is routed through an
        /// STA-thread task helper.
        /// </summary>
        protected virtual void NotifyShell(SHCNE evt, string fullPath, bool force = false, bool ensureSTA = false)
        {
            if (fullPath == null)
                throw new ArgumentNullException(nameof(fullPath));
            if (!Path.IsPathRooted(fullPath))
                throw new ArgumentException(/*Path not rooted. Path=*/null, nameof(fullPath));
            if (!force && !Options.NotifyShell)
            {
                return;
            }

            if (ensureSTA)
            {
                TaskUtilities.EnsureSTAThreadTask(() => ShellUtilities.ChangeNotify(evt, SHCNF.SHCNF_PATHW, fullPath.DenormalizePath()));
            }
            else
            {
                ShellUtilities.ChangeNotify(evt, SHCNF.SHCNF_PATHW, fullPath.DenormalizePath());
            }
        }

        /// <summary>
        /// AllChildren walks the whole subtree; any other level lists direct children only.
        /// </summary>
        private IEnumerable<Entry> EnumerateChildren(Entry fsEntry, EnumerationLevel level)
        {
            if (level == EnumerationLevel.AllChildren)
             return fsEntry.EnumerateAllChildren(FileSystemEntryEnumerationOptions.None, 4096, true);
            return fsEntry.EnumerateChildren(4096, true);
        }

        /// <summary>
        /// A directory is created only when the path is not already a directory. A file is always
        /// written with zero bytes, and File.WriteAllBytes replaces any existing file at that path.
        /// Both go through the NoEvents helpers so their watcher reports are filtered, and the
        /// Shell is notified afterwards.
        /// </summary>
        protected virtual void CreateEntry(SyncContext context, string path, StateSyncEntry entry)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (path == null)
                throw new ArgumentNullException(nameof(path));
            if (entry == null)
                throw new ArgumentNullException(nameof(entry));

            Log(TraceLevel.Verbose, "Creating entry at path '" + path + "' entry " + entry.Trace(), nameof(CreateEntry));

            // Make sure all parent do exist.
            IOUtilities.FileCreateDirectory(path);

            // Directory
            if (entry.IsDirectory)
            {
                FileAttributes attributes = Entry.GetAttributesByPath(path);
                if (!attributes.HasFlag(FileAttributes.Directory))
                {
                    DirectoryCreateNoEvents(path);
                    NotifyShell(SHCNE.SHCNE_MKDIR, path);
                }
            }

            // File
            else
            {
                FileCreateNoEvents(path);
                NotifyShell(SHCNE.SHCNE_CREATE, path);
            }

        }

        /// <summary>
        /// Temporary entries go straight into TempDirectoryPath by file name; other entries go
        /// under the disk path of their parent id. A parent that cannot be resolved logs a warning
        /// and returns without changing the entry. If nothing exists at the path and CanCreate is
        /// false, the method also returns unchanged. Otherwise the entry is created, and CopyTo
        /// refreshes its fields from disk, so its Id becomes the real object id.
        /// </summary>
        public virtual void GetOrCreateEntry(SyncContext context, StateSyncEntry entry, SyncGetEntryOptions options = null)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (entry == null)
                throw new ArgumentNullException(nameof(entry));
            if (string.IsNullOrWhiteSpace(entry.FileName))
                throw new ArgumentException(/* Entry has no filename. */null, nameof(entry));

            options = options ?? new SyncGetEntryOptions();

            // Build the full path.
            string fullPath;
            if (options.IsTemporary)
            {
                fullPath = Path.Combine(TempDirectoryPath, entry.FileName);
            }
            else
            {
                // Get physical parent path.
                Entry fsParent = this.EntryFromId(entry.ParentId);
                if (fsParent == null)
                {
                    Log(TraceLevel.Warning, "Cannot find entry for parent id '" + entry.ParentId + "'.", nameof(GetOrCreateEntry));
                    return;
                }
                string fsParentFullPath = GetFullPath(fsParent, false);
                if (fsParentFullPath == null)
                {
                    Log(TraceLevel.Warning, "Cannot find entry path for parent id '" + entry.ParentId + "'.", nameof(GetOrCreateEntry));
                    return;
                }
                fullPath = Path.Combine(fsParentFullPath, entry.FileName);
            }

            // Try to retreive the file system entry.
            Entry fsEntry = Entry.FromPath(fullPath, false);

            // Create it if not found.
            if (fsEntry == null)
            {
                if (!options.CanCreate)
                    return;

                // Makes sure all parents in path exist.
                CreateEntry(context, fullPath, entry);
                fsEntry = Entry.FromPath(fullPath, false);
            }

            // Copy entry properties to be updated.
            CopyTo(fsEntry, entry);
        }

        /// <summary>
        /// Deletes by id, not by path. It refuses, with a warning, when the object's current parent
        /// id differs from entry.ParentId, so an item moved on disk since the state was recorded
        /// stays in place. An id that resolves to nothing deletes nothing and logs nothing further.
        /// </summary>
        public virtual void DeleteEntry(SyncContext context, StateSyncEntry entry, SyncDeleteEntryOptions options = null)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (entry == null)
                throw new ArgumentNullException(nameof(entry));
            if (entry.Id == null)
                throw new ArgumentException(/* Entry has no id. */null, nameof(entry));

            Tuple<string, Guid> tuple = ParseId(entry.Id);

            Log(TraceLevel.Verbose, "Deleting entry " + entry.Trace() + ".", nameof(DeleteEntry));
            Entry fsEntry = Entry.FromId(tuple.Item1, tuple.Item2);
            if (fsEntry != null)
            {
                Entry fsParent = fsEntry.Parent;
                if (fsParent != null)
                {
                    string parentId = GetId(fsParent);
                    if (parentId != entry.ParentId)
                    {
                        Log(TraceLevel.Warning, "Cannot delete entry " + entry.Trace() + " as its physical parent '" + GetFullPath(fsParent, false) + "' id '" + parentId + "' does not match expected parent id '" + entry.ParentId + "'.", nameof(DeleteEntry));
                        return;
                    }
                }

                DeleteFileSystemEntry(context, entry, fsEntry, options);
            }
        }

        /// <summary>
        /// Missing options mean no recursive directory delete and no unprotecting of the file.
        /// Files and directories use different delete helpers, each wrapped in a self-event filter
        /// for Deleted on that path.
        /// </summary>
        protected virtual void DeleteFileSystemEntry(SyncContext context, StateSyncEntry entry, Entry fileSystemEntry, SyncDeleteEntryOptions options = null)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (entry == null)
                throw new ArgumentNullException(nameof(entry));
            if (fileSystemEntry == null)
                throw new ArgumentNullException(nameof(fileSystemEntry));
            if (entry.Id == null)
                throw new ArgumentException(/* Entry has no id. */null, nameof(entry));

            bool unprotect = options?.Unprotect ?? false;
            bool recursive = options?.Recursive ?? false;

            string path = GetFullPath(fileSystemEntry, false);
            if (path != null)
            {
                if (fileSystemEntry.IsDirectory)
                {
                    DirectoryDeleteNoEvents(path, recursive);
                }
                else
                {
                    FileDeleteNoEvents(path, unprotect);
                }
            }
            if (fileSystemEntry.IsDirectory)
                NotifyShell(SHCNE.SHCNE_RMDIR, fileSystemEntry.FullName);
            else
                NotifyShell(SHCNE.SHCNE_DELETE, fileSystemEntry.FullName);
        }

        /// <summary>
        /// Returns the entry's final path with a DOS drive-letter volume name. With throwOnError
        /// false, callers treat a null result as an unresolved path, as several callers here do.
        /// </summary>
        protected virtual string GetFullPath(Entry entry, bool throwOnError)
        {
            if (entry == null)
                throw new ArgumentNullException(nameof(entry));
            return entry.GetFinalPath(FinalPathOptions.VOLUME_NAME_DOS, throwOnError);
        }

        // NoEvents utilities

        private void EntryRenameNoEvents(string fullPath, string newName, bool throwOnError = true)
        {
            // An uploaded temporary entry is moved from TempDirectoryPath onto its place (UpdateEntry);
            // only it replaces the file it updates. Any other rename refuses a taken name.
            bool replaceIfExists = IOUtilities.PathIsChild(TempDirectoryPath, fullPath);
            // Renames are refused, with a warning, unless the path is under the root or under the
            // temp folder.
            if (!IOUtilities.PathIsChild(DirectoryPath, fullPath) && !replaceIfExists)
            {
                Log(TraceLevel.Warning, "Cannot rename path '" + fullPath + "' to '" + newName + "' as it's not under sync root path.", nameof(EntryRenameNoEvents));
                return;
            }

            LocalFileSystemEventFilter filter = new LocalFileSystemEventFilter(SelfEventsFilterMaximumDuration);
            // The filter expects a Renamed report from the old path to the new one. The new path
            // is built from fullPath's folder and newName.
            string newPath = Path.Combine(Path.GetDirectoryName(fullPath), newName);
            filter.Defs.Add(new LocalFileSystemEventFilterDef(WatcherChangeTypes.Renamed, newPath, fullPath));
            // A replacing rename may also surface as a delete and a create of the new path, as an
            // overwrite does (FileOverwriteNoEvents).
            if (replaceIfExists)
            {
                filter.Defs.Add(new LocalFileSystemEventFilterDef(WatcherChangeTypes.Deleted, newPath));
                filter.Defs.Add(new LocalFileSystemEventFilterDef(WatcherChangeTypes.Created, newPath));
            }
            WithSelfEventFilter(filter, () => EntryRename(fullPath, newName, throwOnError, replaceIfExists));
        }

        protected virtual void EntryRename(string fullPath, string newName, bool throwOnError = true, bool replaceIfExists = false)
        {
            Entry.RenameByPath(fullPath, newName, throwOnError, replaceIfExists);
        }

        private void FileDeleteNoEvents(string fullPath, bool unprotect = false, bool throwOnError = true)
        {
            if (!IOUtilities.PathIsChild(DirectoryPath, fullPath))
            {
                Log(TraceLevel.Warning, "Cannot delete file at path '" + fullPath + "' as it's not under sync root path.", nameof(FileDeleteNoEvents));
                return;
            }

            // The Deleted filter on this path is active during the delete and lingers afterwards
            // for its remaining duration (see RemoveSelfEventFilter).
            LocalFileSystemEventFilter filter = new LocalFileSystemEventFilter(SelfEventsFilterMaximumDuration);
            filter.Defs.Add(new LocalFileSystemEventFilterDef(WatcherChangeTypes.Deleted, fullPath));
            WithSelfEventFilter(filter, () => FileDelete(fullPath, unprotect, throwOnError));
        }

        protected virtual void FileDelete(string fullPath, bool unprotect = false, bool throwOnError = true)
        {
            IOUtilities.FileDelete(fullPath, unprotect, throwOnError);
        }

        private void DirectoryDeleteNoEvents(string fullPath, bool recursive = false, bool throwOnError = true)
        {
            if (!IOUtilities.PathIsChild(DirectoryPath, fullPath))
            {
                Log(TraceLevel.Warning, "Cannot delete directory at path '" + fullPath + "' as it's not under sync root path.", nameof(DirectoryDeleteNoEvents));
                return;
            }
            // Same guard and filter as file deletion, applied to a directory, optionally
            // recursive.
            LocalFileSystemEventFilter filter = new LocalFileSystemEventFilter(SelfEventsFilterMaximumDuration);
            filter.Defs.Add(new LocalFileSystemEventFilterDef(WatcherChangeTypes.Deleted, fullPath));
            WithSelfEventFilter(filter, () => DirectoryDelete(fullPath, recursive, throwOnError));
        }

        protected virtual void DirectoryDelete(string fullPath, bool recursive = false, bool throwOnError = true)
        {
            IOUtilities.DirectoryDelete(fullPath, recursive, throwOnError);
        }

        /// <summary>
        /// Internal rather than private, so other code in the assembly can create a directory under
        /// the root with its Created report filtered.
        /// </summary>
        internal void DirectoryCreateNoEvents(string fullPath, bool throwOnError = true)
        {
            if (!IOUtilities.PathIsChild(DirectoryPath, fullPath))
            {
                Log(TraceLevel.Warning, "Cannot create directory at path '" + fullPath + "' as it's not under sync root path.", nameof(DirectoryCreateNoEvents));
                return;
            }
            LocalFileSystemEventFilter filter = new LocalFileSystemEventFilter(SelfEventsFilterMaximumDuration);
            filter.Defs.Add(new LocalFileSystemEventFilterDef(WatcherChangeTypes.Created, fullPath));
            WithSelfEventFilter(filter, () => DirectoryCreate(fullPath, throwOnError));
        }

        protected virtual void DirectoryCreate(string fullPath, bool throwOnError = true)
        {
            Entry.CreateDirectoryByPath(fullPath, throwOnError);
        }

        private void FileCreateNoEvents(string fullPath, bool throwOnError = true)
        {
            // Temporary entries are created in TempDirectoryPath (GetOrCreateEntry), under the root or not.
            if (!IOUtilities.PathIsChild(DirectoryPath, fullPath) && !IOUtilities.PathIsChild(TempDirectoryPath, fullPath))
            {
                Log(TraceLevel.Warning, "Cannot create file at path '" + fullPath + "' as it's not under sync root path.", nameof(FileCreateNoEvents));
                return;
            }
            LocalFileSystemEventFilter filter = new LocalFileSystemEventFilter(SelfEventsFilterMaximumDuration);
            filter.Defs.Add(new LocalFileSystemEventFilterDef(WatcherChangeTypes.Created, fullPath));
            WithSelfEventFilter(filter, () => FileCreate(fullPath, throwOnError));
        }
        // Create an empty file.
        protected virtual void FileCreate(string fullPath, bool throwOnError = true)
        {
            if (fullPath == null)
                throw new ArgumentNullException(nameof(fullPath));

            // A local function lets the throwing and non-throwing paths share one body. With
            // throwOnError false, every exception is swallowed, including one for a missing parent
            // folder.
            void create()
            {
                File.WriteAllBytes(fullPath, Array.Empty<byte>());
            }

            if (throwOnError)
                create();
            else
            {
                try
                {
                    create();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Overwriting is expected to surface as a delete followed by a create of the destination,
        /// so both actions are filtered. The source may lie anywhere (with direct content access it
        /// is the sending end point's own file). The destination must lie under the sync root.
        /// Otherwise nothing is copied and only a warning is logged.
        /// </summary>
        private void FileOverwriteNoEvents(string sourceFullPath, string destinationFullPath, bool unprotect = true, bool throwOnError = true)
        {
            if (!IOUtilities.PathIsChild(DirectoryPath, destinationFullPath))
            {
                Log(TraceLevel.Warning, "Cannot copy file at path '" + sourceFullPath + "' to '" + destinationFullPath + "' as destination is not under sync root path.", nameof(FileOverwriteNoEvents));
                return;
            }

            LocalFileSystemEventFilter filter = new LocalFileSystemEventFilter(SelfEventsFilterMaximumDuration);
            filter.Defs.Add(new LocalFileSystemEventFilterDef(WatcherChangeTypes.Deleted, destinationFullPath));
            filter.Defs.Add(new LocalFileSystemEventFilterDef(WatcherChangeTypes.Created, destinationFullPath));
            WithSelfEventFilter(filter, () => FileOverwrite(sourceFullPath, destinationFullPath, unprotect, throwOnError));
        }

        protected virtual void FileOverwrite(string sourceFullPath, string destinationFullPath, bool unprotect = true, bool throwOnError = true)
        {
            IOUtilities.FileOverwrite(sourceFullPath, destinationFullPath, unprotect, throwOnError: throwOnError);
        }

        /// <summary>
        /// Brings the disk entry in line with the state entry in two stages. First it makes the
        /// entry exist in the right place: created, renamed, moved on this volume, or moved from
        /// another volume. Then it compares times, attributes and size and applies whatever
        /// differs. Creation and cross-volume moves write the new object id back to entry.Id,
        /// because the id is derived from the object.
        /// </summary>
        public virtual void UpdateEntry(SyncContext context, StateSyncEntry entry, SyncUpdateEntryOptions options = null)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (entry == null)
                throw new ArgumentNullException(nameof(entry));

            options = options ?? new SyncUpdateEntryOptions();

            // An entry without an id can only be created. With CanCreate false, the call throws
            // instead of returning.
            if (string.IsNullOrEmpty(entry.Id) && !options.CanCreate)
                throw new ArgumentException(nameof(entry));
            Entry fsEntry = string.IsNullOrEmpty(entry.Id) ? null : EntryFromId(entry.Id);

            // The entry does not exist
            if (fsEntry == null)
            {
                // A non-null id that resolves to nothing is only logged as a warning. If allowed,
                // the entry is then recreated from its parent and file name.
                if (entry.Id != null)
                    Log(TraceLevel.Warning, "Cannot find entry " + entry.Trace() + ".", nameof(UpdateEntry));
                if (!options.CanCreate)
                    return;

                // Get physical direct parent.
                Entry fsParent = this.EntryFromId(entry.ParentId);
                // Unlike GetOrCreateEntry, an unresolvable parent throws here (SYN0013, or SYN0032
                // when its path cannot be found).
                if (fsParent == null)
                {
                    Log(TraceLevel.Warning, "Cannot find parent entry id '" + entry.ParentId + "'.", nameof(UpdateEntry));
                    throw new SynchronizationException("SYN0013: Cannot find parent entry id '" + entry.ParentId + "'.");
                }

                // Get physical direct parent path.
                string fsParentFullPath = GetFullPath(fsParent, false);
                if (fsParentFullPath == null)
                {
                    Log(TraceLevel.Warning, "Cannot find parent entry id '" + entry.ParentId + "' path.", nameof(UpdateEntry));
                    throw new SynchronizationException("SYN0032: Cannot find parent entry id '" + entry.ParentId + "' path.");
                }
                string fullPath = Path.Combine(fsParentFullPath, entry.FileName);
                CreateEntry(context, fullPath, entry);
                // Get the newly created entry.
                fsEntry = Entry.FromPath(fullPath, true);
                // Update entry id.
                entry.Id = GetId(fsEntry);
            }

            // The entry does exist
            else
            {
                // The old id is kept parsed because, after a same-volume rename or move, the code
                // reads the object again by this old id.
                Tuple<string, Guid> oldTupleId = ParseId(entry.Id);
                EntryId oldParentId = GetId(fsEntry.Parent);
                // The entry name and/exr parent entry are not the same.
                if (!entry.FileName.EqualsIgnoreCase(fsEntry.Name) || oldParentId != entry.ParentId)
                {
                    // The entry will be renamed only (sound hierarchy)
                    string newName;
                    // The name comparison ignores case, so 'a.txt' against 'A.txt' with the same
                    // parent does not trigger a rename. The same parent id means a plain rename; a
                    // different parent id means a move.
                    if (entry.ParentId == oldParentId)
                    {
                        // Simple rename
                        newName = entry.FileName;
                        Log(TraceLevel.Verbose, "Renaming entry " + entry.Trace() + " fsEntry " + Trace(fsEntry) + " newName '" + newName + "'.", nameof(UpdateEntry));
                        // The rename goes through the filtered helper, so the watcher does not
                        // report it back as a local change.
                        EntryRenameNoEvents(GetFullPath(fsEntry, true), newName);
                        // Update fsEntry entry info.
                        fsEntry = Entry.FromId(oldTupleId.Item1, oldTupleId.Item2);
                        if (fsEntry != null)
                        {
                            if (fsEntry.IsDirectory)
                                NotifyShell(SHCNE.SHCNE_RENAMEFOLDER, fsEntry.FullName);
                            else
                                NotifyShell(SHCNE.SHCNE_RENAMEITEM, fsEntry.FullName);
                        }
                    }
                    else
                    {
                        // Get the new physical parent entry.
                        Entry fsNewParent = this.EntryFromId(entry.ParentId);
                        if (fsNewParent == null)
                        {
                            Log(TraceLevel.Warning, "Cannot find parent entry id '" + entry.ParentId + "'.", nameof(UpdateEntry));
                            throw new SynchronizationException("SYN0014: Cannot find parent entry id '" + entry.ParentId + "'.");
                        }

                        // Get physical direct parent path.
                        string fsNewParentFullPath = GetFullPath(fsNewParent, false);
                        if (fsNewParentFullPath == null)
                        {
                            Log(TraceLevel.Warning, "Cannot find parent entry id '" + entry.ParentId + "' path.", nameof(UpdateEntry));
                            throw new SynchronizationException("SYN0033: Cannot find parent entry id '" + entry.ParentId + "' path.");
                        }

                        // Moving between different volumes support.
                        if (oldTupleId.Item1 != VolumeGuid)
                        {
                            // Taken when the object currently lives on a volume other than the
                            // root's. The Shell file operation moves it without UI, after the
                            // target's folder chain has been created.
                            string oldFullPath = GetFullPath(fsEntry, true);
                            string newFullPath = Path.Combine(fsNewParentFullPath, entry.FileName);
                            IOUtilities.FileCreateDirectory(newFullPath);
                            Log(TraceLevel.Verbose, "Moving between different volumes entry " + entry.Trace() + " from path '" + oldFullPath + "' to path '" + newFullPath + "'.", nameof(UpdateEntry));

                            // https://msdn.microsoft.com/en-us/library/windows/desktop/bb762165(v=vs.85).aspx
                            using (FileOperation fo = new FileOperation())
                            {
                                fo.SetOperationFlags(FOF.FOF_NO_UI, true);
                                fo.MoveItem(oldFullPath, newFullPath);
                                fo.PerformOperations();
                            }

                            // The moved object is read back by path, and its id is rebuilt from
                            // its new volume and object id. On the root's volume, that id has no
                            // prefix.
                            fsEntry = Entry.FromPath(newFullPath);

                            // Moving between NTFS volumes results in a volume id change.
                            if (fsEntry.Volume == null)
                                throw new InvalidOperationException("Entry's volume cannot be determined.");
                            entry.Id = GetId(fsEntry.Volume.Guid, fsEntry.Id);

                        }
                        // Moving but on the same volume.
                        else
                        {
                            // Here newName holds a full path. EntryRenameNoEvents combines it with
                            // the old folder, and Path.Combine keeps a rooted second part, so the
                            // rename moves the object to that path.
                            newName = Path.Combine(fsNewParentFullPath, entry.FileName);
                            IOUtilities.FileCreateDirectory(newName);
                            Log(TraceLevel.Verbose, "Moving entry " + entry.Trace() + " to path '" + newName + "'.", nameof(UpdateEntry));
                            EntryRenameNoEvents(GetFullPath(fsEntry, true), newName);
                            // Update fsEntry entry info.
                            fsEntry = Entry.FromId(oldTupleId.Item1, oldTupleId.Item2);
                            if (fsEntry != null)
                            {
                                if (fsEntry.IsDirectory)
                                    NotifyShell(SHCNE.SHCNE_RENAMEFOLDER, fsEntry.FullName);
                                else
                                    NotifyShell(SHCNE.SHCNE_RENAMEITEM, fsEntry.FullName);
                            }
                        }
                    }
                }
            }

            // The entry update
            if (fsEntry != null)
            {
                // Update Attributes and Creation Time and Last Write Time
                bool atLeastOneUpdateSucceeded = false;
                // Both sides are normalized by the multi-point synchronizer before comparing, and
                // disk times are first converted from UTC to local. Anything NormalizeDateTime
                // maps to the same value counts as unchanged.
                DiffReasons whyDiffer = DiffReasons.None;
                if (context.MultiPointSynchronizer.NormalizeDateTime(entry.CreationTime) != context.MultiPointSynchronizer.NormalizeDateTime(fsEntry.CreationTimeUtc.ToLocalTime()))
                {
                    Log(TraceLevel.Verbose, "Entry creationTime: " + entry.CreationTime.ToLocalTime().ToString("O") + " fs creationTime: " + fsEntry.CreationTimeUtc.ToLocalTime().ToString("O"), nameof(UpdateEntry));
                    whyDiffer |= DiffReasons.EntryCreationTime;
                }
                if (context.MultiPointSynchronizer.NormalizeDateTime(entry.LastWriteTime) != context.MultiPointSynchronizer.NormalizeDateTime(fsEntry.LastWriteTimeUtc.ToLocalTime()))
                {
                    Log(TraceLevel.Verbose, "Entry lastWriteTime: " + entry.LastWriteTime.ToLocalTime().ToString("O") + " fs lastWriteTime: " + fsEntry.LastWriteTimeUtc.ToLocalTime().ToString("O"), nameof(UpdateEntry));
                    whyDiffer |= DiffReasons.EntryLastWriteTime;
                }
                // Only Directory and Hidden take part, through ToAttributes.
                if (entry.Attributes != ToAttributes(fsEntry.Attributes))
                {
                    Log(TraceLevel.Verbose, "Entry attributes: " + entry.Attributes + " fs attributes: " + fsEntry.Attributes, nameof(UpdateEntry));
                    whyDiffer |= DiffReasons.EntryAttributes;
                }
                // A single SetBasicInformation call covers every reason at once.
                if (whyDiffer != DiffReasons.None)
                {
                    Log(TraceLevel.Verbose, "Setting basic information for entry " + entry.Trace() + ". Reason(s): " + whyDiffer, nameof(UpdateEntry));
                    if (SetBasicInformation(context, entry))
                        atLeastOneUpdateSucceeded = true;
                }

                // Update Size
                if (entry.Size != fsEntry.Size)
                {
                    Log(TraceLevel.Verbose, "Setting size for entry " + entry.Trace() + " to fsEntry " + Trace(fsEntry), nameof(UpdateEntry));
                    if (SetSize(context, entry))
                        atLeastOneUpdateSucceeded = true;
                }

                // Notify of the update if something has been updated
                if (atLeastOneUpdateSucceeded)
                    UpdateFileSystemEntry(context, entry, fsEntry);
            }
        }

        /// <summary>
        /// Short log form; a 10-byte file gives 'a.txt' id:&lt;guid&gt; size:10
        /// allocsize:&lt;n&gt;.
        /// </summary>
        internal static string Trace(Entry entry)
        {
            string str = "'" + entry.Name + "' id:" + entry.Id;
            str += " size:" + entry.Size + " allocsize:" + entry.AllocationSize;
            return str;
        }

        #endregion

        #region Custom Fields/Attributes

        protected virtual void UpdateFileSystemEntry(SyncContext context, StateSyncEntry entry, Entry fileSystemEntry, SyncUpdateEntryOptions options = null)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (entry == null)
                throw new ArgumentNullException(nameof(entry));
            if (fileSystemEntry == null)
                throw new ArgumentNullException(nameof(fileSystemEntry));
        }

        protected virtual bool SetSize(SyncContext context, StateSyncEntry entry)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (entry == null)
                throw new ArgumentNullException(nameof(entry));
            return true;
        }


        /// <summary>
        /// Writes the creation time, last-write time and attributes by object id, then notifies the
        /// Shell. The new attributes are the current ones ORed with the mapped Directory and Hidden
        /// flags, so this can add Hidden but never removes it. For example, current ReadOnly|Hidden
        /// with entry attributes None stays ReadOnly|Hidden.
        /// </summary>
        protected virtual bool SetBasicInformation(SyncContext context, StateSyncEntry entry)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (entry == null)
                throw new ArgumentNullException(nameof(entry));
            Tuple<string, Guid> tuple = ParseId(entry.Id);
            FileAttributes attributes = Entry.GetAttributesById(tuple.Item1, tuple.Item2);
            attributes |= ToAttributes(entry.Attributes);
            Entry.SetBasicInformationById(tuple.Item1, tuple.Item2, entry.CreationTime.LocalDateTime, DateTime.MinValue, entry.LastWriteTime.LocalDateTime, DateTime.MinValue, attributes);
            Entry fse = Entry.FromId(tuple.Item1, tuple.Item2);
            if (fse != null)
            {
                if (fse.IsDirectory)
                    NotifyShell(SHCNE.SHCNE_UPDATEDIR, fse.FullName);
                else
                    NotifyShell(SHCNE.SHCNE_UPDATEITEM, fse.FullName);
            }
            return true;
        }

        #endregion

        #region IDirectContentAccess

        /// <summary>
        /// The handle is owned by the SafeFileHandle and closes when it is disposed after the stream
        /// (Mono's FileStream leaves a handle it is given open until the SafeFileHandle is finalized).
        /// Readers may share the file while it is being written. A positive Offset seeks first. A
        /// positive Count copies only that many bytes and returns right away.
        /// </summary>
        public virtual async Task SetEntryContentAsync(SyncContext context, StateSyncEntry entry, Stream input, SyncSetEntryContentOptions options = null)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (input == null)
                throw new ArgumentNullException(nameof(input));
            if (entry == null)
                throw new ArgumentNullException(nameof(entry));

            Tuple<string, Guid> eid = ParseId(entry.Id);
            // The file is opened by object id, so the content is written to that object even if it
            // was renamed after the id was recorded.
            IntPtr handle = Entry.OpenById(eid.Item1, eid.Item2, FileAccess.Write, FileShare.Read, true);
            using (SafeFileHandle safeHandle = new SafeFileHandle(handle, true))
            using (FileStream output = new FileStream(safeHandle, FileAccess.Write))
            {
                if (options != null)
                {
                    if (options.Offset > 0)
                        output.Seek(options.Offset, SeekOrigin.Begin);
                    if (options.Count > 0)
                    {
                        await IOUtilities.CopyToAsync(input, output, options.CancellationToken, options.Count).ConfigureAwait(false);
                        return;
                    }
                }
                // Without options, the default CopyToAsync overload runs with no cancellation.
                // With options, an 81920-byte buffer and the options' token are used.
                if (options != null)
                {
                    await input.CopyToAsync(output, 81920, options.CancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await input.CopyToAsync(output).ConfigureAwait(false);
                }
            }

            // Reached only after a whole-stream copy; a partial copy returns before the Shell is
            // notified.
            Entry fse = Entry.FromId(eid.Item1, eid.Item2);
            if (fse != null)
                NotifyShell(SHCNE.SHCNE_UPDATEITEM, fse.FullName);
        }

        /// <summary>
        /// Opens the source for reading while letting others read, write or delete it, so reading
        /// content does not block local edits. Offset and Count behave as in SetEntryContentAsync.
        /// </summary>
        public virtual async Task GetEntryContentAsync(SyncContext context, StateSyncEntry entry, Stream output, SyncGetEntryContentOptions options = null)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (entry == null)
                throw new ArgumentNullException(nameof(entry));
            if (output == null)
                throw new ArgumentNullException(nameof(output));

            Tuple<string, Guid> eid = ParseId(entry.Id);
            IntPtr handle = Entry.OpenById(eid.Item1, eid.Item2, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using (SafeFileHandle safeHandle = new SafeFileHandle(handle, true))
            using (FileStream input = new FileStream(safeHandle, FileAccess.Read))
            {
                if (options != null)
                {
                    if (options.Offset > 0)
                        input.Seek(options.Offset, SeekOrigin.Begin);
                    if (options.Count > 0)
                    {
                        await IOUtilities.CopyToAsync(input, output, options.CancellationToken, options.Count).ConfigureAwait(false);
                        return;
                    }
                }
                if (options != null)
                {
                    await input.CopyToAsync(output, 81920, options.CancellationToken).ConfigureAwait(false);
                    return;
                }
                await input.CopyToAsync(output).ConfigureAwait(false);
            }
        }

        #endregion



        #region ISyncFileSystemRead Members





        /// <summary>
        /// The download name is the last segment of the change's relative path: 'docs\a.txt' gives
        /// 'a.txt'.
        /// </summary>
        public virtual string GetSourceDownloadFileName(SyncContext context, StateSyncChange change)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (change == null)
                throw new ArgumentNullException(nameof(change));
            return Path.GetFileName(change.FilePath);
        }


        /// <summary>
        /// The local path is the change path under the root. Root C:\Sync and 'docs\a.txt' give
        /// C:\Sync\docs\a.txt.
        /// </summary>
        public virtual string GetSourceDownloadLocalPath(SyncContext context, StateSyncChange change)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (change == null)
                throw new ArgumentNullException(nameof(change));
            return Path.Combine(DirectoryPath, change.FilePath);
        }

        public virtual void ClearTemporaryFiles(SyncContext context, StateSyncChange change)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (change == null)
                throw new ArgumentNullException(nameof(change));
        }


        #endregion

        #region ISyncFileSystemWrite Members

        /// <summary>
        /// Asks the content mover where the downloaded source is, then overwrites the destination
        /// under the root from it with the overwrite filter in place. It then reads the destination
        /// again and stores its id in the entry, so entry.Id matches the object at that path after
        /// the copy. A file that cannot be found gives a null id.
        /// </summary>
        public virtual void ApplyContentChange(SyncContext context, StateSyncEntry entry, SyncJobChange jobChange)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (entry == null)
                throw new ArgumentNullException(nameof(entry));
            if (jobChange == null)
                throw new ArgumentNullException(nameof(jobChange));
            if (jobChange.Change == null)
                throw new ArgumentException(null, nameof(jobChange));

            // Note that change's size may be different than the filesystem file's size (e.g. logs, xml).

            string sourceFullPath = context.MultiPointSynchronizer.ContentMover.GetSourceDownloadLocalPath(context, jobChange.Change);
            string destinationFullPath = Path.Combine(DirectoryPath, jobChange.Change.FilePath);

            // From temp..
            Log(TraceLevel.Verbose, "Overwriting destination '" + destinationFullPath + "' from source '" + sourceFullPath + "'.", nameof(ApplyContentChange));
            FileOverwriteNoEvents(sourceFullPath, destinationFullPath);

            // Update entry
            Entry fsEntry = Entry.FromPath(destinationFullPath);
            entry.Id = GetId(fsEntry);
            if (fsEntry != null)
                NotifyShell(SHCNE.SHCNE_UPDATEITEM, fsEntry.FullName);
        }

        #endregion
    }
}
