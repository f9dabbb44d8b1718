using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ValviVan.Core.Utilities;

namespace ValviVan.Core.Synchronization
{
    // Operation = An event from file system resulting to a sync change or a synchronization method call.
    // Change = Change that was requested directly or context of a synchronization method path argument.
    // Job = A sync job containing change or asyc change requests to be applied to an endpoint to make file state more
    //       coherent.
    // Event Monitoring = Sync occurring following FileSystemEventType events.
    

    /// <summary>
    /// Handle the synchronization of two or more file system synchronizer.
    /// </summary>
    public class MultiPointSynchronizer : IDisposable
    {
        /// <summary>
        /// Characters invalid in file names.
        /// </summary>
        private static readonly char[] _invalidChars = Path.GetInvalidFileNameChars();
        /// <summary>
        /// The list is compared with the lower-cased whole name in EscapeNameToFileName.
        /// </summary>
        private static readonly string[] _reservedFileNames = new string[]
        {
            "con",
            "prn",
            "aux",
            "nul",
            "com0",
            "com1",
            "com2",
            "com3",
            "com4",
            "com5",
            "com6",
            "com7",
            "com8",
            "com9",
            "lpt0",
            "lpt1",
            "lpt2",
            "lpt3",
            "lpt4",
            "lpt5",
            "lpt6",
            "lpt7",
            "lpt8",
            "lpt9",
        };

        // Member state used during Dispose/Stop
        private bool _disposedValue;
        /// <summary>
        /// This counter is changed only through Interlocked, and idle tasks read it through
        /// JobsRunning.
        /// </summary>
        private int _jobsRunning;
        private readonly AutoResetEvent _stop; // Event to stop RunJob loop
        private readonly AutoResetEvent _runJobs; // Event to interrupt wait and force RunJob loop
        private readonly AutoResetEvent _stopped; // Event to signal RunJob stopped                             
        /// <summary>
        /// This is written by SyncEventsSink.OnChange and read by RunJobsLoop to delay job
        /// building.
        /// </summary>
        private DateTime _lastChangeTime; // Last change time
        private readonly bool _disposeStateProvider;

        /// <summary>
        /// Handler use to escape and unescape file names.
        /// </summary>
        public static IFileNameEscapeHandler FileNameEscapeHandler { get; set; }

        /// <summary>
        /// Occurs when a SyncJob state changed.
        /// </summary>
        public event EventHandler<SyncJobChangedEventArgs> JobChanged;


        /// <summary>
        /// Occurs when synchronization is starting
        /// </summary>
        public event EventHandler<EventArgs> Starting;

        /// <summary>
        /// Occurs when synchronization started
        /// </summary>
        public event EventHandler<EventArgs> Started;

        /// <summary>
        /// Occurs when synchronization is about to stop
        /// </summary>
        public event EventHandler<EventArgs> Stopping;

        /// <summary>
        /// Occurs when synchronization stopped
        /// </summary>
        public event EventHandler<EventArgs> Stopped;

        /// <param name="identifier">The unique identifier</param>
        /// <param name="stateProvider">Put null to use default SQLite state provider.</param>
        /// <param name="options"></param>
        /// <exception cref="ArgumentNullException"><paramref name="identifier"/></exception>
        public MultiPointSynchronizer(string identifier, ISyncStateProvider stateProvider = null, MultiPointSynchronizerOptions options = null)
        {
            if (identifier == null) throw new ArgumentNullException(nameof(identifier));
            LastJobCreationDate = DateTime.Now;
            Identifier = identifier;
            // Ownership rule: a provider passed in belongs to the caller and is never disposed
            // here.
            _disposeStateProvider = stateProvider == null;
            Options = options ?? new MultiPointSynchronizerOptions();
            object stateLogger = null;
            if (Options.StateProviderTraceLevel != TraceLevel.Off)
            {
                if (Options.Logger != null)
                {
                    // The state provider receives a logger that prefixes and filters by
                    // StateProviderTraceLevel. When no logger is configured, it only receives
                    // true.
                    stateLogger = new StateLogger() 
                    {
                        _logger = Options.Logger,
                        _level = Options.StateProviderTraceLevel,
                    };
                }
                else
                {
                    stateLogger = true;
                }
            }
            var stateProviderProperties = new Dictionary<string, object>()
            {
                ["backup"] = Options.BackupState,
                ["logger"] = stateLogger,
            };
            if (Options.IsStateReadOnly)
            {
                // Read-only state opens the SQLite file read-only. Every mutating method then
                // fails with SYN0030 through CheckStateReadOnly.
                stateProviderProperties["options"] = SqlNado.SQLiteOpenOptions.SQLITE_OPEN_READONLY;
            }
            // Caller-supplied properties are applied last and override "backup", "logger" and
            // "options".
            foreach (var kv in Options.StateProviderProperties)
            {
                stateProviderProperties[kv.Key] = kv.Value;
            }
            StateProvider = stateProvider ?? GetDefaultSyncStateProvider(identifier, stateProviderProperties);
            Logger = Options.Logger;
            CompletionOnDisposeWaitTimeout = Options.CompletionOnDisposeWaitTimeout;
            EventsGroupingTimeout = Options.EventsGroupingTimeout;
            IdleTasksTimeout = Options.IdleTasksTimeout;
            JobMaximumErrorCount = Options.JobMaximumErrorCount;
            ChecksEntryIdsUnicity = Options.ChecksEntryIdsUnicity;
            IsStateReadOnly = Options.IsStateReadOnly;
            ContentMover = NewContentMover();
            _stop = new AutoResetEvent(false);
            _runJobs = new AutoResetEvent(false);
            _stopped = new AutoResetEvent(false);
            var filePath = StateProvider.ExecuteCommand(new Dictionary<string, object>()
            {
                ["command"] = "filepath",
            }) as string;
            // Providers without a backing file may return null here.
            if (filePath != null)
            {
                Log(TraceLevel.Info, "State Provider file path: " + filePath);
            }
            Log(TraceLevel.Info, "Options.BackupState: " + Options.BackupState);
            Log(TraceLevel.Info, "Options.ChecksEntryIdsUnicity: " + Options.ChecksEntryIdsUnicity);
            Log(TraceLevel.Info, "Options.CompletionOnDisposeWaitTimeout: " + Options.CompletionOnDisposeWaitTimeout);
            Log(TraceLevel.Info, "Options.ContentDownloaderPath: " + Options.ContentDownloaderPath);
            Log(TraceLevel.Info, "Options.EventsGroupingTimeout: " + Options.EventsGroupingTimeout);
            Log(TraceLevel.Info, "Options.IdleTasksTimeout: " + Options.IdleTasksTimeout);
            Log(TraceLevel.Info, "Options.IsStateReadOnly: " + Options.IsStateReadOnly);
            Log(TraceLevel.Info, "Options.JobMaximumErrorCount: " + Options.JobMaximumErrorCount);
            Log(TraceLevel.Info, "Options.MaximumNumberOfJobsInParallel: " + Options.MaximumNumberOfJobsInParallel);
            Log(TraceLevel.Info, "Options.StateProviderProperties: " + String.Join(" | ", Options.StateProviderProperties.Select(kv => kv.Key + ": " + kv.Value?.ToString())));
            Log(TraceLevel.Info, "Options.StateProviderTraceLevel: " + Options.StateProviderTraceLevel);
            Log(TraceLevel.Info, "Options.ResolveLockingProcesses: " + Options.ResolveLockingProcesses);
            Log(TraceLevel.Info, "Options.RunJobsInParallel: " + Options.RunJobsInParallel);
            Log(TraceLevel.Info, "Options.StartRunJobsInSameThread: " + Options.StartRunJobsInSameThread);
            Log(TraceLevel.Info, "Options.TemporaryEntryExtension: " + Options.TemporaryEntryExtension);
        }

        /// <summary>
        /// Unique identifier for synchronizer instance.
        /// </summary>
        public string Identifier { get; }


        /// <summary>
        /// State provider or database containing file system states and sync changes.
        /// </summary>
        public ISyncStateProvider StateProvider { get; }

        /// <summary>
        /// Options specified at construction.
        /// </summary>
        public MultiPointSynchronizerOptions Options { get; }

        /// <summary>
        /// If true synchronizer will run in read-only mode for testing.
        /// </summary>
        public bool IsStateReadOnly { get; }

        /// <summary>
        /// Content mover handling moving content across endpoints.
        /// </summary>
        public ContentMover ContentMover { get; }

        /// <summary>
        /// Duration to wait when stopping synchronization in destructor and Dispose.
        /// </summary>
        public int CompletionOnDisposeWaitTimeout { get; }

        /// <summary>
        /// Put to true to check if all entry ids are unique across all endpoints.
        /// </summary>
        public virtual bool ChecksEntryIdsUnicity { get; }

        /// <summary>
        /// Logger where synchronizer will write its logs.
        /// </summary>
        public ILogger Logger { get; set; }

        /// <summary>
        /// True if currently synchronizing between endpoints.
        /// </summary>
        public bool IsStarted { get; private set; }


        /// <summary>
        /// Milliseconds between file event monitoring events to smooth CPU firing.
        /// </summary>
        public int EventsGroupingTimeout { get; }

        /// <summary>
        /// Timeout in milliseconds used when checking if there is no change and no job and
        /// so allowing idle tasks to run.
        /// </summary>
        public int IdleTasksTimeout { get; }

        /// <summary>
        /// Maximum error possible when performing a job before aborting job.
        /// </summary>
        public int JobMaximumErrorCount { get; }


        /// <summary>
        /// Endpoints registered with the synchronizer.
        /// </summary>
        public IReadOnlyList<EndPointSynchronizer> EndPoints => _endPoints;
        private readonly ConcurrentList<EndPointSynchronizer> _endPoints = new ConcurrentList<EndPointSynchronizer>();

        /// <summary>
        /// Gets the last change creation date.
        /// </summary>
        public virtual DateTime LastJobCreationDate { get; protected set; }

        /// <summary>
        /// Gets the number of run done without any change to create a job.
        /// </summary>
        public virtual int NoJobCreatedRunCount { get; protected set; }

        /// <summary>
        /// Gets a value indicating the number of jobs running currently.
        /// </summary>
        /// <value>The jobs running.</value>
        public int JobsRunning => _jobsRunning;


        #region Stubs

        /// <summary>
        /// Conditionalize execution based on trace level.
        /// </summary>
        /// <param name="level">Level of trace comparable with ConfigurationMaximumDebugLevel.</param>
        /// <param name="value">Value to write to the trace.</param>
        /// <param name="methodName">Automatically pass method name that called this.</param>
        public virtual void Log(TraceLevel level, object value, [CallerMemberName] string methodName = null)
        {
            Logger?.Log(level, value, methodName);
        }

        internal void OnJobChanged(SyncJobChangedEventArgs e) => OnJobChanged(this, e);

        protected virtual void OnStarting(object sender, EventArgs e)
        {
            Starting?.Invoke(sender, e);
        }
        protected virtual void OnStarted(object sender, EventArgs e)
        {
            Started?.Invoke(sender, e);
        }
        protected virtual void OnStopping(object sender, EventArgs e)
        {
            Stopping?.Invoke(sender, e);
        }
        protected virtual void OnStopped(object sender, EventArgs e)
        {
            Stopped?.Invoke(sender, e);
        }

        protected virtual void OnJobChanged(object sender, SyncJobChangedEventArgs e)
        {
            JobChanged?.Invoke(sender, e);
        }

        #endregion

        #region ToString
        public override string ToString() => Identifier;
        #endregion

        #region Synchronization

        /// <summary>
        /// Start synchronizing between endpoints.
        /// </summary>
        public virtual void Start()
        {
            CheckStateReadOnly();
            CheckDisposed();
            // Synchronizing needs at least two endpoints, at least one readable, at least one
            // writable.
            if (EndPoints.Count <= 1)
            {
                throw new SynchronizationException(
                    "SYN0004: Cannot start synchronizing as there is zero or one EndPoint only added to the synchronizer.");
            }
            var sources = EndPoints.Where(ep => ep.FileSystemRead != null).ToArray();
            if (sources.Length == 0)
            {
                throw new SynchronizationException(
                    "SYN0005: Cannot start synchronizing as there is no EndPoint associated with a readable file system.");
            }
            var destinations = EndPoints.Where(ep => ep.FileSystemWrite != null || ep.FileSystemWriteAsync != null).ToArray();
            if (destinations.Length == 0)
            {
                throw new SynchronizationException(
                    "SYN0006: Cannot start synchronizing as there is no EndPoint associated with a writable file system.");
            }
            // A single endpoint that is both the only reader and the only writer would have
            // nothing to synchronize with.
            if (sources.Length == 1 && destinations.Length == 1 && sources[0] == destinations[0])
            {
                throw new SynchronizationException(
                    "SYN0007: Cannot start synchronizing as there is only one EndPoint associated with a readable file system and a writable file system.");
            }
            OnStarting(this, EventArgs.Empty);
            // Endpoints are opened first, then fully scanned, then monitored, so the initial scan
            // is recorded before events start arriving.
            StartEndPoints();
            UpdateEndPoints();
            StartEndPointsEventMonitoring();
            // These resets discard signals left over from an earlier run, which would otherwise
            // end or shorten the first wait. They come before the loop starts, so a Stop made
            // before its first pass is not lost.
            _stop.Reset();
            _runJobs.Reset();
            if (Options.StartRunJobsInSameThread)
            {
                // In this mode Start blocks until the jobs loop stops.
                RunJobs().Wait();
            }
            else
            {
                // LongRunning asks the scheduler for a dedicated thread for the loop.
                Task.Factory.StartNew(async () =>
                {
                    await RunJobs().ConfigureAwait(false);
                }, TaskCreationOptions.LongRunning);
            }
            OnStarted(this, EventArgs.Empty);
        }

        /// <summary>
        /// Stop synchronizing between endpoints.
        /// </summary>
        /// <param name="waitTimeout">maximum wait time in milliseconds to terminate.</param>
        /// <exception cref="ObjectDisposedException">The object has already been disposed</exception>
        /// <exception cref="SynchronizationException">SYN0030</exception>
        /// <returns>True if stopped gracefully.</returns>
        public virtual bool Stop(int waitTimeout = 0)
        {
            CheckStateReadOnly();
            CheckDisposed();
            OnStopping(this, EventArgs.Empty);

            // Order of operation can be important.

            // Stop monitoring
            foreach (var endPoint in EndPoints)
            {
                // Monitoring stops first so that no new changes are recorded while the endpoints
                // and the loop shut down.
                endPoint.StopEventMonitoring();
            }

            StopEndPoints();

            // Stop sync state loop
            _stop.Set();

            // A negative waitTimeout skips waiting. A zero timeout only samples whether the loop
            // has already stopped.
            if (IsStarted && waitTimeout >= 0)
            {
                var stopped = _stopped.WaitOne(waitTimeout);
                IsStarted = false;
                OnStopped(this, EventArgs.Empty);
                return stopped;
            }
            else
            {
                IsStarted = false;
                OnStopped(this, EventArgs.Empty);
                return false;
            }
        }

        public virtual void DoRunJobs()
        {
            CheckStateReadOnly();
            // This wakes the jobs loop before EventsGroupingTimeout elapses.
            _runJobs?.Set();
        }

        /// <summary>
        /// Update all endpoints.
        /// </summary>
        public virtual void UpdateEndPoints()
        {
            CheckStateReadOnly();
            foreach (var ep in EndPoints)
            {
                // Update all endpoints without restriction by providing all endpoints and try to recursive full scan folders
                ep.UpdateState(ep.FileSystem.RootId, new SyncFileSystemEvent[0], new SyncEnumerateEntriesOptions()
                {
                    Level = EnumerationLevel.AllChildren,
                });
            }
        }

        /// <summary>
        /// Start endpoints so file system is opened.
        /// </summary>
        protected virtual void StartEndPoints()
        {
            CheckStateReadOnly();
            foreach (var endPoint in EndPoints)
            {
                endPoint.Start();
            }
        }

        /// <summary>
        /// Stop all endpoints.
        /// </summary>
        protected virtual void StopEndPoints()
        {
            CheckStateReadOnly();
            foreach (var endPoint in EndPoints)
            {
                endPoint.Stop();
            }
        }

        /// <summary>
        /// Start endpoints file system event monitoring.
        /// </summary>
        protected virtual void StartEndPointsEventMonitoring()
        {
            CheckStateReadOnly();
            foreach (var endPoint in EndPoints)
            {
                endPoint.StartEventMonitoring();
            }
        }

        /// <summary>
        /// Run jobs.
        /// </summary>
        /// <param name="jobs">The jobs.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        protected virtual async Task DoRunJobs(IReadOnlyList<StateSyncJob> jobs, CancellationToken cancellationToken)
        {
            if (jobs == null) throw new ArgumentNullException(nameof(jobs));
            // An empty list or an already-cancelled token runs nothing.
            if (jobs.Count == 0 || cancellationToken.IsCancellationRequested) return;
            if (Options.RunJobsInParallel)
            {
                // Jobs run concurrently, with at most MaximumNumberOfJobsInParallel at a time.
                await jobs.RunTasksInParallel(RunJobAsync, cancellationToken, Options.MaximumNumberOfJobsInParallel).ConfigureAwait(false);
            }
            else
            {
                foreach (var job in jobs)
                {
                    // Cancellation is checked between jobs, so a running job is not interrupted
                    // here.
                    if (cancellationToken.IsCancellationRequested) break;
                    await RunJobAsync(job, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Processes change events from endpoints and synchronize file state.
        /// </summary>
        private async Task<bool> RunJobsLoop(WaitHandle[] handles)
        {
            // Jobs are only built once no change has been recorded for more than
            // EventsGroupingTimeout milliseconds, so a burst of events is grouped into fewer jobs.
            // _lastChangeTime is refreshed by SyncEventsSink.OnChange. It starts at
            // DateTime.MinValue, so the first pass builds jobs at once.
            var delay = (DateTime.Now - _lastChangeTime).TotalMilliseconds;
            var elapsedEnough = delay > EventsGroupingTimeout;
            if (elapsedEnough)
            {
                BuildNewJobs();
            }

            // Jobs are read after BuildNewJobs, so jobs built in this pass run in the same pass.
            var jobs = StateProvider.EnumerateJobs().ToArray();

            await DoRunJobs(jobs, CancellationToken.None).ConfigureAwait(false);

            // States are reconciled only when everything is quiet: the grouping delay has elapsed,
            // no job ran and no change is pending.
            if (elapsedEnough && jobs.Length == 0 && !StateProvider.EnumerateChanges().Any())
            {
                SynchronizeStates();
            }

            // Wait event to cancel
            if (WaitHandle.WaitAny(handles, EventsGroupingTimeout) == 0) // Will wait until something occurs
            {
                return false;
            }

            return true;

        }

        private class PathDiff
        {
            public HashSet<EndPointEntry> Entries;
            public PathDiff()
            {
                Entries = new HashSet<EndPointEntry>();
            }
        }

        private class EndPointEntry : IEquatable<EndPointEntry>
        {
            public EndPointSynchronizer Synchronizer;
            public StateEntry Entry;

            public bool Equals(EndPointEntry other)
            {
                return other != null && this.Synchronizer == other.Synchronizer;
            }
            public override string ToString()
            {
                return Synchronizer?.ToString() + " " + Entry?.ToString();
            }
        }

        private class PathDiffComparer : IComparer<EndPointEntry>
        {
            readonly MultiPointSynchronizer _mps;
            public PathDiffComparer(MultiPointSynchronizer mps)
            {
                _mps = mps;
            }
            public int Compare(EndPointEntry x, EndPointEntry y)
            {
                return _mps.CompareEntriesForStateSynchronization(x.Entry, y.Entry);
            }
        }

        /// <summary>
        /// Synchronizes states. During synchronization, it only adds change
        /// </summary>
        protected virtual void SynchronizeStates()
        {
            CheckStateReadOnly();
            if (EndPoints.Count <= 1) return;
            var orphanedEntries = new List<StateEntry>();
            // Paths are matched case-insensitively across endpoints.
            var relativePathsToEndPointSources = new Dictionary<string, List<EndPointEntry>>(StringComparer.OrdinalIgnoreCase);
            var endPoints = EndPoints.ToArray();
            foreach (var ep in endPoints)
            {
                foreach (var entry in ep.EnumerateStateEntries(null))
                {
                    // An entry with no relative path cannot be matched across endpoints, so it is
                    // deleted.
                    if (entry.RelativeFilePath == null)
                    {
                        orphanedEntries.Add(entry);
                        continue;
                    }
                    List<EndPointEntry> endPointSources;
                    if (!relativePathsToEndPointSources.TryGetValue(entry.RelativeFilePath, out endPointSources))
                    {
                        endPointSources = new List<EndPointEntry>();
                        relativePathsToEndPointSources[entry.RelativeFilePath] = endPointSources;
                    }
                    var endPointEntry = new EndPointEntry();
                    endPointEntry.Synchronizer = ep;
                    endPointEntry.Entry = entry;
                    endPointSources.Add(endPointEntry);
                }
            }
            foreach (var orphanEntry in orphanedEntries)
            {
                Log(TraceLevel.Warning, "Deleting orphan state entry:" + orphanEntry.Entry.Trace(), nameof(SynchronizeStates));
                orphanEntry.Synchronizer.StateProvider.DeleteEntries(orphanEntry.Synchronizer, orphanEntry.Entry.Id);
            }
            var pathsWithDivergence = new Dictionary<string, PathDiff>();
            var pathsWithDifferentContent = new Dictionary<string, PathDiff>();
            foreach (var kv in relativePathsToEndPointSources)
            {
                // A path missing from at least one endpoint gets a Created change from the first
                // source that GetSources returns. Paths present everywhere are compared pairwise
                // instead.
                if (kv.Value.Count != endPoints.Length)
                {
                    foreach (var destinationEndPoint in endPoints)
                    {
                        var source = this.GetSources(kv.Key, kv.Value.Select(k => k.Synchronizer)).FirstOrDefault();
                        if (source == null)
                        {
                            Log(TraceLevel.Warning, "Cannot find suitable source for path '" + kv.Key + "'.", nameof(SynchronizeStates));
                            continue;
                        }
                        // The chosen source is never its own destination.
                        if (source.Synchronizer == destinationEndPoint) continue;
                        var sourcePath = source.Synchronizer.GetEntryFilePath(source.Entry);
                        if (sourcePath == null)
                        {
                            Log(TraceLevel.Warning, "Cannot determine entry '" + source.Entry + "' file path.", nameof(SynchronizeStates));
                            continue;
                        }
                        var newChange = source.Synchronizer.AddSyncChange(SyncFileSystemEventType.Created, source.Entry, null, null, sourcePath);
                        if (newChange != null)
                        {
                            Log(TraceLevel.Warning, "Added Created sync change for missing entry path '" + kv.Key + "' in endpoint '" + destinationEndPoint + "' from source endpoint '" + source.Synchronizer + "'.", nameof(SynchronizeStates));
                        }

                    }
                }
                else
                {
                    for (var index = 0; index < kv.Value.Count; index++)
                    {
                        for (int i2 = 0; i2 < kv.Value.Count; i2++)
                        {
                            if (i2 == index) continue;
                            var i1ContentVersion = kv.Value[index].Entry.Entry.ContentVersion;
                            var i2ContentVersion = kv.Value[i2].Entry.Entry.ContentVersion;
                            // ContentVersion is cleared on both entries while they are compared,
                            // so it takes no part in either check. The finally block restores both
                            // values, even if a comparison throws.
                            kv.Value[index].Entry.Entry.ContentVersion = null;
                            kv.Value[i2].Entry.Entry.ContentVersion = null;
                            try
                            {
                                // Both directions are tested because HasEntryChanged is called on
                                // each entry's own endpoint, which may judge differently.
                                if (kv.Value[index].Synchronizer.HasEntryChanged(kv.Value[index].Entry.Entry, kv.Value[i2].Entry.Entry) ||
                                    kv.Value[i2].Synchronizer.HasEntryChanged(kv.Value[i2].Entry.Entry, kv.Value[index].Entry.Entry))
                                {
                                    if (!pathsWithDivergence.TryGetValue(kv.Key, out var found))
                                    {
                                        found = new PathDiff();
                                        pathsWithDivergence.Add(kv.Key, found);
                                    }
                                    found.Entries.Add(kv.Value[index]);
                                    found.Entries.Add(kv.Value[i2]);
                                    // When the pair already diverges, it is not also recorded as a
                                    // content difference.
                                    continue;
                                }
                                if (kv.Value[index].Synchronizer.HasEntryContentChanged(kv.Value[index].Entry.Entry, kv.Value[i2].Entry.Entry) ||
                                    kv.Value[i2].Synchronizer.HasEntryContentChanged(kv.Value[i2].Entry.Entry, kv.Value[index].Entry.Entry))
                                {
                                    if (!pathsWithDifferentContent.TryGetValue(kv.Key, out var contentDiff))
                                    {
                                        contentDiff = new PathDiff();
                                        pathsWithDifferentContent.Add(kv.Key, contentDiff);
                                    }
                                    contentDiff.Entries.Add(kv.Value[index]);
                                    contentDiff.Entries.Add(kv.Value[i2]);
                                }
                            }
                            finally
                            {
                                kv.Value[index].Entry.Entry.ContentVersion = i1ContentVersion;
                                kv.Value[i2].Entry.Entry.ContentVersion = i2ContentVersion;
                            }
                        }
                    }
                }
            }

            var comparer = new PathDiffComparer(this);
            foreach (var kv in pathsWithDivergence)
            {
                // The entry ranked highest by CompareEntriesForStateSynchronization becomes the
                // source of the Changed change.
                var higherPriorityDiff = kv.Value.Entries.OrderByDescending(e => e, comparer).First();
                var newChange = higherPriorityDiff.Synchronizer.AddSyncChange(SyncFileSystemEventType.Changed, higherPriorityDiff.Entry.Entry, null, null, null);
                if (newChange != null)
                {
                    Log(TraceLevel.Warning, "Added Changed sync change for path '" + kv.Key + "' from source endpoint '" + higherPriorityDiff.Synchronizer + "'.", nameof(SynchronizeStates));
                }
            }
            foreach (var kv in pathsWithDifferentContent)
            {
                var higherPriorityDiff = kv.Value.Entries.OrderByDescending(e => e, comparer).First();
                var newChange = higherPriorityDiff.Synchronizer.AddSyncChange(SyncFileSystemEventType.ContentChanged, higherPriorityDiff.Entry.Entry, null, null, null);
                if (newChange != null)
                {
                    Log(TraceLevel.Warning, "Added ContentChanged sync change for path '" + kv.Key + "' from source endpoint '" + higherPriorityDiff.Synchronizer + "'.", nameof(SynchronizeStates));
                }
            }
        }

        /// <summary>
        /// Compares the two entries of an endpoint during sync states to determine if a sync change events
        /// should be fired.
        /// </summary>
        /// <param name="leftEntry">The left entry.</param>
        /// <param name="rightEntry">The right entry.</param>
        /// <returns>> 0 if left is more important for write, 0 if it's the same and < 0 if right is more important for write.</returns>
        /// <exception cref="ArgumentNullException">
        /// leftEntry
        /// or
        /// rightEntry
        /// </exception>
        /// <exception cref="InvalidOperationException"></exception>
        protected virtual int CompareEntriesForStateSynchronization(StateEntry leftEntry, StateEntry rightEntry)
        {
            if (leftEntry == null) throw new ArgumentNullException(nameof(leftEntry));
            if (rightEntry == null) throw new ArgumentNullException(nameof(rightEntry));
            // Both entries must describe the same path, compared case-insensitively.
            if (!leftEntry.RelativeFilePath.EqualsIgnoreCase(rightEntry.RelativeFilePath)) throw new InvalidOperationException();
            // Ranking order is the later LastWriteTime, then the later CreationTime, then a
            // non-empty entry over an empty one, then endpoint priority.
            var cmp = leftEntry.Entry.LastWriteTime.CompareTo(rightEntry.Entry.LastWriteTime);
            if (cmp != 0) return cmp;
            cmp = leftEntry.Entry.CreationTime.CompareTo(rightEntry.Entry.CreationTime);
            if (cmp != 0) return cmp;
            if (leftEntry.Entry.Size == 0 && rightEntry.Entry.Size > 0) return -1; // Left is lower priority to be copied as it's empty
            if (leftEntry.Entry.Size > 0 && rightEntry.Entry.Size == 0) return 1; // Left is higher priority to be copied as it's not empty
            // The comparison is negated, so the endpoint with the lower
            // SynchronizationStatePriority value ranks higher.
            return (-leftEntry.Synchronizer.SynchronizationStatePriority.CompareTo(rightEntry.Synchronizer.SynchronizationStatePriority)); // Favorize source with higher priority
        }

        /// <summary>
        /// Gets the endpoints which contains the specified file path in order of source priority.
        /// </summary>
        /// <param name="relativeFilePath">The relative file path.</param>
        /// <param name="endpoints">The allowed endpoints.</param>
        /// <returns>
        /// Endpoint sources from the argument ordered by source priority.
        /// </returns>
        public virtual IReadOnlyList<SyncEntrySource> GetSources(string relativeFilePath, IEnumerable<EndPointSynchronizer> endpoints = null)
        {
            if (relativeFilePath == null) throw new ArgumentNullException(nameof(relativeFilePath));
            endpoints = endpoints ?? EndPoints;
            var sources = new List<SyncEntrySource>();
            // Only readable endpoints that hold an entry for the path are returned; the list can
            // be empty.
            foreach (var endPoint in endpoints.Where(e => e.FileSystemRead != null))
            {
                var entry = endPoint.StateProvider.GetEntryByFilePath(endPoint, relativeFilePath);
                if (entry == null)
                    continue;
                sources.Add(new SyncEntrySource(endPoint, entry));
            }
            sources.Sort();
            return sources;
        }

        /// <summary>
        /// Perform state synchronization until stopped.
        /// </summary>
        /// <returns></returns>
        protected async Task RunJobs()
        {
            CheckStateReadOnly();
            IsStarted = true;
            // _stop must stay at index 0, because RunJobsLoop treats WaitAny returning 0 as the
            // stop request.
            var handles = new WaitHandle[] {_stop, _runJobs};
            while (true)
            {
                try
                {
                    if (!await RunJobsLoop(handles).ConfigureAwait(false))
                        break;
                }
                catch (Exception ex)
                {
                    Log(TraceLevel.Warning, "Error running jobs loop: " + ex, nameof(RunJobs));
                    // The failed pass skipped the loop's wait, so it waits here for a stop or the
                    // next pass.
                    if (WaitHandle.WaitAny(handles, EventsGroupingTimeout) == 0)
                        break;
                }
            }
            // This releases a Stop call waiting on _stopped.
            _stopped.Set();
            IsStarted = false;
        }

        /// <summary>
        /// Delete errored jobs/changes
        /// </summary>
        public virtual void DeleteErroredJobs()
        {
            CheckStateReadOnly();
            var erroredJobs = StateProvider.EnumerateJobs().ToArray();
            foreach (var job in erroredJobs)
            {
                // Only jobs that recorded at least one error are deleted.
                if (job.ErrorCount > 0)
                    StateProvider.DeleteJobs(job.Id);
            }
        }

        /// <summary>
        /// Applies the change to the endpoint that raised the event.
        /// </summary>
        /// <param name="jobState">State of the job.</param>
        /// <exception cref="ArgumentNullException">jobState - null</exception>
        protected virtual async Task RunJobAsync(StateSyncJob jobState, CancellationToken cancellationToken)
        {
            if (jobState == null) throw new ArgumentNullException(nameof(jobState));
            CheckStateReadOnly();
            var sourceSynchronizer = GetEndPoint(jobState.EventEndPointIdentifier);
            if (sourceSynchronizer == null)
            {
                Log(TraceLevel.Warning, "EndPoint '" + jobState.EventEndPointIdentifier + "' cannot be found. Cannot run job " + jobState.Trace() + ".", nameof(RunJobAsync));
                return;
            }
            var job = new SyncJob(sourceSynchronizer, jobState);
            OnJobChanged(new SyncJobChangedEventArgs(SyncJobChangedEventType.Run, job));
            // The running-jobs count covers only the endpoint's run, and the finally block
            // decrements it even when the run throws.
            Interlocked.Increment(ref _jobsRunning);
            try
            {
                await sourceSynchronizer.RunJobAsync(job, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                Interlocked.Decrement(ref _jobsRunning);
            }
        }

        protected virtual void GroupChange(StateSyncChange change, IDictionary<PathSegmentList, StateSyncChangeGroup> groupsByPath)
        {
            if (change == null) throw new ArgumentNullException(nameof(change));
            if (groupsByPath == null) throw new ArgumentNullException(nameof(groupsByPath));
            StateSyncChangeGroup group;
            if (!groupsByPath.TryGetValue(change.FilePathSegments, out group))
            {
                // A directory change opens a group keyed by its own path. A file change joins the
                // group keyed by its parent folder, or opens that group itself. Root-level files
                // use PathSegmentList.Empty as the key.
                if (change.IsDirectory)
                {
                    group = new StateSyncChangeGroup();
                    group.RootChange = change;
                    groupsByPath[change.FilePathSegments] = group;
                }
                else
                {
                    var parentPathSegments = change.FilePathSegments.Parent ?? PathSegmentList.Empty;
                    if (!groupsByPath.TryGetValue(parentPathSegments, out group))
                    {
                        group = new StateSyncChangeGroup();
                        group.RootChange = change;
                        groupsByPath[parentPathSegments] = group;
                    }
                }
            }
            // Every change is added to exactly one group, which the count check in BuildNewJobs
            // relies on.
            group.Changes.Add(change);
        }

        /// <summary>
        /// Builds new jobs for each endpoint from available changes.
        /// </summary>
        /// <remarks>Final changes will be turned into jobs which will be resolved later</remarks>
        protected virtual void BuildNewJobs()
        {
            CheckStateReadOnly();
            var allChangesByEndpoint = new Dictionary<string, Dictionary<PathSegmentList, StateSyncChangeGroup>>(StringComparer.OrdinalIgnoreCase);
            // Changes are sorted by path, so a directory change comes before the changes under it.
            // GroupChange can then attach those changes to the directory's group.
            var allChanges = StateProvider.EnumerateChanges().OrderBy(c => c.FilePathSegments).ToArray();
            foreach (var change in allChanges)
            {
                // EnumerateChanges must return only new changes. A Started one would be grouped
                // into a second job, so it fails with SYN0002.
                if (change.Status == ChangeStatus.Started) throw new SynchronizationException(
                    "SYN0002: Implementation of ISyncStateProvider is incorrect as it returns Started changes when requesting New ones.");
                Dictionary<PathSegmentList, StateSyncChangeGroup> groupsByPath;
                if (!allChangesByEndpoint.TryGetValue(change.EventEndPointIdentifier, out groupsByPath))
                {
                    groupsByPath = new Dictionary<PathSegmentList, StateSyncChangeGroup>();
                    allChangesByEndpoint.Add(change.EventEndPointIdentifier, groupsByPath);
                }
                GroupChange(change, groupsByPath);
            }

            // Sanity check
            var verifyCount = 0;
            foreach (var changeGroup in allChangesByEndpoint)
                foreach (var groupByPath in changeGroup.Value)
                {
                    verifyCount += groupByPath.Value.Changes.Count;
                }

            // The total across all groups must equal the number of changes read, or no job is
            // built.
            if (verifyCount != allChanges.Length)
                throw new SynchronizationException(
                    "SYN0031: Implementation of GroupChange is incorrect as some changes were not grouped (total: " + allChanges.Length + " grouped: " + verifyCount + ").");

            var count = 0;
            foreach (var kv in allChangesByEndpoint)
            {
                string identifier = kv.Key;
                var endpointChangesByPath = kv.Value;
                // The targets are the writable endpoints other than the one that raised the
                // changes.
                var targetEndpoints = EndPoints.Where(
                    e => (e.FileSystemWrite != null || e.FileSystemWriteAsync != null) &&
                         !e.Identifier.EqualsIgnoreCase(identifier));
                bool hasTargetEndpoints = false;
                foreach (var ep in targetEndpoints)
                {
                    hasTargetEndpoints = true;
                    foreach (var group in endpointChangesByPath.Values)
                    {
                        var stateJob = new StateSyncJob();
                        // The job carries the target endpoint's identifier, and RunJobAsync looks
                        // up that endpoint to run it. With several targets, every group yields one
                        // job per target.
                        stateJob.EventEndPointIdentifier = ep.Identifier;
                        Log(TraceLevel.Verbose, "Creating job(" + ep.Identifier + ") Id " + stateJob.Id.ToString("N") + ".", nameof(BuildNewJobs));
                        var context = NewContext(this) ?? throw new InvalidOperationException();
                        bool saved = false;
                        // The changes marked Started, their job-change links and the job are
                        // written in one transaction, so a failure rolls back all of them.
                        RunInStateTransaction(context, () =>
                        {
                            // These seeds are always replaced, because a group holds at least one
                            // change.
                            DateTime firstEventTime = DateTime.MaxValue;
                            DateTime lastEventTime = DateTime.MinValue;
                            foreach (var change in group.Changes)
                            {
                                var stateJobChange = new StateSyncJobChange();
                                stateJobChange.JobId = stateJob.Id;
                                stateJobChange.ChangeId = change.Id;
                                // Once Started, a change is no longer returned as new, so it is
                                // not grouped again in a later pass.
                                change.Status = ChangeStatus.Started;
                                StateProvider.SaveChange(change);
                                StateProvider.SaveJobChange(stateJobChange);
                                if (change.EventTime < firstEventTime) firstEventTime = change.EventTime;
                                if (change.EventTime > lastEventTime) lastEventTime = change.EventTime;
                                Log(TraceLevel.Verbose, " Creating jobChange(" + ep.Identifier + ") on change " + change.Trace() + ".", nameof(BuildNewJobs));
                            }

                            stateJob.FirstEventTime = firstEventTime;
                            stateJob.LastEventTime = lastEventTime;
                            if (ep.FileSystemSynchronizationEventsSink != null)
                            {
                                // When OnSavingJob throws, SafeCall records the error in the
                                // context and returns false; the error is thrown again, so the
                                // transaction rolls back and the changes stay new.
                                if (!SafeCall(context,
                                    () => ep.FileSystemSynchronizationEventsSink.OnSavingJob(stateJob),
                                    nameof(BuildNewJobs)))
                                {
                                    context.Throw();
                                    return;
                                }
                            }
                            StateProvider.SaveJob(stateJob);
                            saved = true;
                            count++;
                        });
                        // OnSavedJob is only called after the transaction has committed the job.
                        if (saved && ep.FileSystemSynchronizationEventsSink != null)
                        {
                            SafeCall(context, () =>
                            {
                                ep.FileSystemSynchronizationEventsSink.OnSavedJob(stateJob);
                            }, nameof(BuildNewJobs));
                        }
                    }
                }
                if (!hasTargetEndpoints)
                {
                    foreach (var group in endpointChangesByPath.Values)
                    {
                        foreach (var change in group.Changes)
                        {
                            Log(TraceLevel.Warning, " Change " + change.Trace() + " from endpoint '" + identifier + "' have no target endpoint.", nameof(BuildNewJobs));
                        }
                    }
                }
            }
            // NoJobCreatedRunCount counts consecutive passes that built no job, and idle tasks
            // compare it with MinZeroJobCreatedRunCount.
            if (count > 0)
            {
                this.NoJobCreatedRunCount = 0;
                this.LastJobCreationDate = DateTime.Now;
            }
            else
            {
                this.NoJobCreatedRunCount++;
            }
            Log(count == 0 ? TraceLevel.Verbose : TraceLevel.Info, count.ToString() + " job(s) were created. " + _jobsRunning.ToString() + " job(s) are running.", nameof(BuildNewJobs));
            RunIdleTasks();
        }

        /// <summary>
        /// Gets the specified endpoint.
        /// </summary>
        /// <param name="identifier">Unique identifier for endpoint.</param>
        /// <returns>An endpoint.</returns>
        public EndPointSynchronizer GetEndPoint(string identifier)
        {
            if (identifier == null) throw new ArgumentNullException(nameof(identifier));
            return EndPoints.FirstOrDefault(ep => ep.Identifier.EqualsIgnoreCase(identifier));
        }

        /// <summary>
        /// Adds the end point to synchronize.
        /// </summary>
        /// <param name="identifier">Unique identifier for endpoint.</param>
        /// <param name="fileSystem">The file system.</param>
        /// <param name="options">The endpoint options.</param>
        /// <exception cref="ArgumentNullException">
        /// identifier
        /// or
        /// fileSystem
        /// </exception>
        /// <exception cref="ArgumentException">Invalid identifier.</exception>
        public virtual EndPointSynchronizer AddEndPoint(string identifier, ISyncFileSystem fileSystem, EndPointSynchronizerOptions options = null)
        {
            if (identifier == null) throw new ArgumentNullException(nameof(identifier));
            if (fileSystem == null) throw new ArgumentNullException(nameof(fileSystem));
            if (IsStarted)
            {
                throw new SynchronizationException("SYN0008: Cannot add EndPoint when synchronizer is started.");
            }
            CheckDisposed();
            // Endpoint identifiers must be unique, compared case-insensitively.
            if (_endPoints.Any(e => e.Identifier.EqualsIgnoreCase(identifier)))
            {
                throw new ArgumentException(null, nameof(identifier));
            }
            var endPointSynchronizer = NewEndPointSynchronizer(identifier, fileSystem, options)
                ?? throw new InvalidOperationException();
            // Source priority follows insertion order: the first endpoint added gets 0.
            endPointSynchronizer.PriorityAsSource = _endPoints.Count;
            fileSystem.EndPointSynchronizer = endPointSynchronizer;
            endPointSynchronizer._eventSink = NewEventSink(endPointSynchronizer)
                ?? throw new InvalidOperationException();
            this.StateProvider.AddEndPoint(endPointSynchronizer, options);
            _endPoints.Add(endPointSynchronizer);
            foreach (SyncFileSystemCapability cap in Enum.GetValues(typeof(SyncFileSystemCapability)))
            {
                Log(TraceLevel.Verbose, "EndPoint '" + identifier + "' HasCapability(" + cap + "): " + fileSystem.HasCapability(cap), nameof(AddEndPoint));
            }
            return endPointSynchronizer;
        }

        /// <summary>
        /// Removes the endpoint from synchronization.
        /// </summary>
        /// <param name="identifier">The identifier.</param>
        /// <param name="options">Options applied when removing endpoint.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException">identifier - null</exception>
        /// <exception cref="ObjectDisposedException">Remove EndPoint</exception>
        public virtual bool RemoveEndPoint(string identifier, EndPointSynchronizerOptions options = null)
        {
            if (identifier == null) throw new ArgumentNullException(nameof(identifier));
            if (IsStarted)
            {
                throw new SynchronizationException("SYN0009: Cannot remove EndPoint when synchronizer is started.");
            }
            CheckDisposed();
            var endPointSynchronizer = _endPoints.FirstOrDefault(e => e.Identifier.EqualsIgnoreCase(identifier));
            if (endPointSynchronizer == null)
                return false;
            // The event sink is detached first, so the removed endpoint stops routing changes
            // here.
            endPointSynchronizer._eventSink = null;
            this.StateProvider.RemoveEndPoint(endPointSynchronizer, options);
            return _endPoints.Remove(endPointSynchronizer);
        }

        /// <summary>
        /// Ensure the parent creation job exists.
        /// </summary>
        /// <param name="jobChange">The job change.</param>
        /// <param name="job">The job.</param>
        /// <returns>True if parent change has been ordered creation and no job is applicable.</returns>
        protected internal virtual bool EnsureParentCreationJob(SyncJobChange jobChange, out SyncJob job)
        {
            if (jobChange == null) throw new ArgumentNullException(nameof(jobChange));
            var parent = jobChange.Change.FilePathSegments.Parent;
            // A change at the root has no parent to create.
            if (parent == null)
            {
                job = null;
                return true;
            }
            bool predi(SyncJobChange c) =>
                c.Change.EventType == SyncFileSystemEventType.Created &&
                c.Change.FilePathSegments == parent;
            // Check this job
            {
                var sjob = jobChange.Job;
                // A Created change for the parent in the same job means the parent is already
                // being created.
                if (sjob.Changes.Any(predi))
                {
                    job = sjob;
                    return true;
                }
            }
            // Check other jobs
            foreach (var sjob in jobChange.DestinationSynchronizer.EnumerateJobs().ToArray())
            {
                var sJob = new SyncJob(jobChange.DestinationSynchronizer, sjob);
                if (sJob.Changes.Any(predi))
                {
                    job = sJob;
                    return true;
                }
            }
            // Check states
            StateSyncChange change;
            // The parent must come from an endpoint other than the destination being written.
            var source = this.GetSources(parent.ToString()).Where(s => s.Synchronizer != jobChange.DestinationSynchronizer).FirstOrDefault();
            if (source == null)
            {
                var sjob = jobChange.Job;
                // Each failed attempt to find a source raises the job's error count. Once it
                // exceeds JobMaximumErrorCount, the change is deleted and the count reset. With a
                // maximum of 3, the change is deleted on the fifth failure.
                if (sjob.State.ErrorCount > jobChange.DestinationSynchronizer.JobMaximumErrorCount)
                {
                    Log(TraceLevel.Warning, "Cannot find suitable source for path '" + parent + "' for change " + jobChange.Trace() + ". Job " + sjob.Trace() + " has too many errors:" + sjob.State.ErrorCount + " max:" + jobChange.DestinationSynchronizer.JobMaximumErrorCount + ". Deleting change.", nameof(EnsureParentCreationJob));
                    this.StateProvider.DeleteChanges(jobChange.Change.Id);
                    sjob.State.ErrorCount = 0;
                    sjob.State.LastErrorTime = DateTime.MinValue;
                }
                else
                {
                    sjob.State.ErrorCount++;
                    sjob.State.LastErrorTime = DateTime.Now;
                    Log(TraceLevel.Warning, "Cannot find suitable source for path '" + parent + "' for change " + jobChange.Trace() + ". Cumulated error count:" + sjob.State.ErrorCount + ". Maximum error count:" + jobChange.DestinationSynchronizer.JobMaximumErrorCount + ".", nameof(EnsureParentCreationJob));
                }
                this.StateProvider.SaveJob(sjob.State);
                OnJobChanged(new SyncJobChangedEventArgs(SyncJobChangedEventType.StateChanged, sjob));
                job = null;
                return false;
            }
            bool pred(StateSyncChange c) =>
                Equals(c.EventEndPointIdentifier, jobChange.SourceSynchronizer.Identifier) &&
                c.EventType == SyncFileSystemEventType.Created &&
                c.EntryId == source.Entry.Id &&
                c.ParentEntryId == source.Entry.ParentId &&
                c.FilePath.EqualsIgnoreCase(parent.FullPath);

            // An existing Created change for the same parent from the same source is reused, so
            // repeated calls do not queue duplicates.
            change = StateProvider.EnumerateChanges().FirstOrDefault(pred);
            if (change == null)
            {
                change = jobChange.SourceSynchronizer.AddSyncChange(SyncFileSystemEventType.Created, source.Entry, null, null, parent.FullPath);
                if (change == null)
                {
                    Log(TraceLevel.Warning, "Cannot create a change for path '" + parent + "' into source synchronizer '" + jobChange.SourceSynchronizer + "'.", nameof(EnsureParentCreationJob));
                    job = null;
                    return false;
                }
                Log(TraceLevel.Info, "Change for parent '" + parent + "' creation for job change " + jobChange.Trace() + " was not found. Created change '" + change.Id + "'.", nameof(EnsureParentCreationJob));
            }
            // True here means a parent creation is queued but no job holds it yet, so the caller
            // gets a null job.
            job = null;
            return true;
        }
        #endregion

        #region Dispose

        /// <summary>
        /// Check if disposed.
        /// </summary>
        protected void CheckDisposed()
        {
            if (_disposedValue)
                throw new ObjectDisposedException(GetType().Name);
        }

        /// <summary>
        /// If state was opened as read-only do not permit writing.
        /// </summary>
        /// <exception cref="SynchronizationException">SYN0030</exception>
        protected internal void CheckStateReadOnly()
        {
            if (IsStateReadOnly)
                throw new SynchronizationException("SYN0030: This operation cannot be completed as the state was opened as read-only.");
        }

        /// <summary>
        /// Executed when object is disposed or when destructor is invoked.
        /// </summary>
        /// <param name="disposing">true if the object is disposing.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // Dispose of managed state (managed objects). A read-only state cannot be
                    // started, and Stop would throw SYN0030.
                    if (!IsStateReadOnly)
                        Stop(CompletionOnDisposeWaitTimeout);
                    ContentMover?.Dispose();
                    _stop?.Dispose();
                    _runJobs?.Dispose();
                    foreach (var endPoint in _endPoints)
                    {
                        endPoint.Dispose();
                    }
                    // The state provider is disposed only when this instance created it, meaning
                    // no provider was passed to the constructor.
                    if (_disposeStateProvider)
                    {
                        if (StateProvider is IDisposable provider)
                        {
                            provider.Dispose();
                        }
                    }
                }

                // The flag is set after cleanup, so a second Dispose call does nothing.
                _disposedValue = true;
            }
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="MultiPointSynchronizer"/> class.
        /// </summary>
        ~MultiPointSynchronizer()
        {
            // Do not change this code. Put shutdown cleanup code in Dispose(bool disposing) above.
            Dispose(false);
        }
        
        /// <summary>
        /// Release all resources used by this <see cref="MultiPointSynchronizer" />.
        /// </summary>
        public void Dispose()
        {
            // Do not change this code. Put shutdown cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Idle tasks

        /// <summary>
        /// Determine if state provider is currently idle.
        /// </summary>
        /// <returns></returns>
        public virtual bool IsStateProviderIdle()
        {
            // A provider implementing ISyncStateProvider2 decides idleness itself. Otherwise
            // pending jobs or changes mean it is busy.
            if (StateProvider is ISyncStateProvider2 providerState)
                return providerState.IsIdle();
            if (StateProvider.EnumerateJobs().Any())
                return false;
            if (StateProvider.EnumerateChanges().Any())
                return false;
            return true;
        }

        /// <summary>
        /// Run idle tasks if any.
        /// </summary>
        private void RunIdleTasks()
        {
            foreach (var kv in _idleTasks)
            {
                // A task runs only when the provider is idle, enough passes in a row built no job,
                // and either running jobs are allowed or none is running.
                if (IsStateProviderIdle() && NoJobCreatedRunCount >= kv.Value.MinZeroJobCreatedRunCount)
                {
                    if (kv.Value.AllowJobsRunning || JobsRunning == 0)
                    {
                        IdleTaskOptions lambda;
                        // TryRemove guarantees a task runs at most once, even if another caller
                        // removed it meanwhile. A task that throws is still removed.
                        if (_idleTasks.TryRemove(kv.Key, out lambda))
                        {
                            try
                            {
                                lambda._action();
                            }
                            catch (Exception ex)
                            {
                                Log(TraceLevel.Warning, "Error occurred executing idle task '" + kv.Key + "': " + ex, nameof(RunIdleTasks));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the specified action when synchronizer is idle and all job are processed.
        /// </summary>
        /// <param name="action">The to execute if nothing to do.</param>
        /// <param name="key">Specified the idle task key to avoid execution of the same task twice. If specified
        /// task is overridden.</param>
        /// <param name="options"></param>
        public virtual void RunWhenIdle(Action action, string key, IdleTaskOptions options = null)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            options = options ?? new IdleTaskOptions();
            // Without a key, each call gets a fresh key and never replaces another task. With a
            // key, a pending task of that key is replaced.
            key = key ?? Guid.NewGuid().ToString("N");
            // The action is stored on the options instance, so that instance belongs to the queued
            // task.
            options._action = action;
            _idleTasks[key] = options;
        }
        private readonly ConcurrentDictionary<string, IdleTaskOptions> _idleTasks = new ConcurrentDictionary<string, IdleTaskOptions>();

        #endregion

        #region State Provider
        /// <summary>
        /// Creates a NEW context used in many call of synchronization.
        /// </summary>
        /// <param name="invoker">The owner of a context. Put null to automatically create one.</param>
        /// <param name="invokerProperties">The properties.</param>
        /// <param name="progressSink">An optional handler of progress change.</param>
        /// <returns>A context.</returns>
        public virtual SyncContext NewContext(object invoker = null, IDictionary<string, object> invokerProperties = null, IProgressSink progressSink = null)
        {
            return new SyncContext(this, invoker, invokerProperties, progressSink);
        }

        internal virtual void RunInStateTransaction(SyncContext context, Action action, string name = null)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            if (action == null) throw new ArgumentNullException(nameof(action));
            // Without a name, the transaction takes the context id, so every begin, commit and
            // rollback uses the same name.
            name = name ?? context.Id.ToString("N");
            StateProvider.BeginTransaction(name);
            try
            {
                action();
                StateProvider.CommitTransaction(name);
            }
            catch
            {
                // The rollback runs before rethrowing, so the caller still sees the exception.
                StateProvider.RollbackTransaction(name);
                throw;
            }
        }

        internal virtual T RunInStateTransaction<T>(SyncContext context, Func<T> func, string name = null)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            if (func == null) throw new ArgumentNullException(nameof(func));
            name = name ?? context.Id.ToString("N");
            StateProvider.BeginTransaction(name);
            try
            {
                var result = func();
                StateProvider.CommitTransaction(name);
                return result;
            }
            catch
            {
                StateProvider.RollbackTransaction(name);
                throw;
            }
        }

        #endregion

        protected internal virtual FileShare GetFileOpenShare(EndPointSynchronizer endPointSynchronizer, SyncJobChange change, string path, FileMode mode, FileAccess acces)
        {
            return FileShare.ReadWrite;
        }

        /// <summary>
        /// Normalize a date time by removing millis/ticks in its value.
        /// </summary>
        /// <param name="dateTimeOffset">The date time2.</param>
        /// <returns></returns>
        public virtual DateTime NormalizeDateTime(DateTimeOffset dateTimeOffset)
        {
            // An offset is converted to local time before truncation.
            return NormalizeDateTime(dateTimeOffset.LocalDateTime);
        }
        /// <summary>
        /// Normalize a date time by removing millis/ticks in its value.
        /// </summary>
        /// <param name="dateTime">The date time.</param>
        /// <returns></returns>
        public virtual DateTime NormalizeDateTime(DateTime dateTime)
        {
            // The value is truncated to whole seconds and keeps its Kind: 12:34:56.789 becomes
            // 12:34:56.
            return new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second, dateTime.Kind);
        }


        protected virtual EndPointSynchronizer NewEndPointSynchronizer(string identifier, ISyncFileSystem fileSystem,
            EndPointSynchronizerOptions options = null)
        {
            return new EndPointSynchronizer(this, identifier, fileSystem, options);
        }

        /// <summary>
        /// Create a synchronization event sink.
        /// </summary>
        /// <param name="synchronizer">The synchronizer.</param>
        /// <returns>A sink with implementation of GetValidChange used to validate change coming from file system event watcher.</returns>
        protected virtual ISyncEventsSink NewEventSink(EndPointSynchronizer synchronizer)
        {
            return new SyncEventsSink(this, synchronizer);
        }

        protected virtual ContentMover NewContentMover()
        {
            return new ContentMover(this);
        }

        /// <summary>
        /// Determine if entry values are valid. Is called prior to SaveEntry in state provider. Called
        /// by OnLocalChange and OnChange during synchronization calls and during real filesystem events.
        /// </summary>
        /// <param name="entry">The entry.</param>
        /// <returns>True if entry values are valid.</returns>
        public virtual bool IsValidEntry(StateSyncEntry entry)
        {
            // Names longer than 255 characters are rejected, as are blank ids, parent ids and
            // names.
            return
                entry != null &&
                !string.IsNullOrWhiteSpace(entry.Id) &&
                !string.IsNullOrWhiteSpace(entry.ParentId) &&
                !string.IsNullOrWhiteSpace(entry.Name) &&
                entry.Name.Length <= 255;
        }

        protected class SyncEventsSink : ISyncEventsSink
        {
            public SyncEventsSink(MultiPointSynchronizer multiPointSynchronizer, EndPointSynchronizer synchronizer)
            {
                if (multiPointSynchronizer == null) throw new ArgumentNullException(nameof(multiPointSynchronizer));
                if (synchronizer == null) throw new ArgumentNullException(nameof(synchronizer));
                MultiPointSynchronizer = multiPointSynchronizer;
                Synchronizer = synchronizer;
            }
            public MultiPointSynchronizer MultiPointSynchronizer { get; }
            public EndPointSynchronizer Synchronizer { get; }

            public virtual bool IsValidChange(StateSyncChange change)
            {
                return
                    change != null &&
                    !string.IsNullOrWhiteSpace(change.FilePath) &&
                    !string.IsNullOrWhiteSpace(change.EventEndPointIdentifier) &&
                    change.EventTime != DateTime.MinValue && change.EventType != 0;
            }

            public virtual void OnChange(StateSyncChange change)
            {
                if (change == null) throw new ArgumentNullException(nameof(change));
                // The identifier is stamped before validation, because IsValidChange requires it.
                change.EventEndPointIdentifier = Synchronizer.Identifier;
                if (!IsValidChange(change)) throw new ArgumentException(null, nameof(change));
                MultiPointSynchronizer.StateProvider.SaveChange(change);
                // Recording the time postpones job building until changes have been quiet for
                // EventsGroupingTimeout.
                MultiPointSynchronizer._lastChangeTime = DateTime.Now;
            }
        }

        private class StateLogger : ILogger
        {
            public TraceLevel _level;
            public ILogger _logger;

            public void Log(TraceLevel level, object value, [CallerMemberName] string methodName = null)
            {
                // Messages more detailed than the configured level are dropped; Off drops
                // everything.
                if (level > _level) return;
                // The thread name is used when set, otherwise the managed thread id.
                var name = System.Threading.Thread.CurrentThread.Name.Nullify() ?? System.Threading.Thread.CurrentThread.ManagedThreadId.ToString();
                _logger.Log(level, "StateProvider(" + name + "):" + value?.ToString(), methodName);
            }
        }

        /// <summary>
        /// Escape the name witht a reserved value.
        /// </summary>
        /// <param name="reservedName">A reserved name.</param>
        /// <returns>
        /// An escaped reserved word.
        /// </returns>
        /// <exception cref="ArgumentNullException">reservedName</exception>
        public static string EscapeReservedName(string reservedName)
        {
            if (reservedName == null) throw new ArgumentNullException(nameof(reservedName));
            // "con" becomes "｟con｠", which UnescapeFileNameToName turns back into "con".
            return "｟" + reservedName + "｠";
        }

        /// <summary>
        /// Escape invalid char. This is Unicode U+FF60 ｠ (FULLWIDTH RIGHT WHITE PARENTHESIS) or
        /// Unicode U+FF5F ｟ (FULLWIDTH LEFT WHITE PARENTHESIS)
        /// </summary>
        /// <param name="invalidChar">The invalid char to escape.</param>
        /// <returns>An escaped invalid char.</returns>
        public static string EscapeInvalidChar(char invalidChar)
        {
            // The char is written as four hex digits through a short, and UnescapeFileNameToName
            // parses it back as a short with HexNumber, so every 16-bit value round-trips.
            return "｟u" + ((short)invalidChar).ToString("X4") + "｠";
        }

        /// <summary>
        /// Escape the name to be used as a valid file.
        /// </summary>
        /// <param name="text">The original name.</param>
        /// <param name="maxLength">Maximum length of the name.</param>
        /// <param name="useHandler">The use handler.</param>
        /// <returns>
        /// A valid file name.
        /// </returns>
        /// <exception cref="ArgumentNullException">text</exception>
        /// <exception cref="SynchronizationException">
        /// SYN0027
        /// or
        /// SYN0028
        /// </exception>
        public static string EscapeNameToFileName(string text, int maxLength = 255, bool useHandler = true)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));
            var handler = useHandler ? FileNameEscapeHandler : null;
            // A reserved name is only matched as the whole name, lower-cased, so "CON" is escaped
            // but "con.txt" is not. Names made only of dots are escaped as well.
            if (Array.IndexOf(_reservedFileNames, text.ToLowerInvariant()) >= 0 || IsAllDots(text))
            {
                if (handler != null)
                {
                    var newName = handler.EscapeReservedName(text);
                    // A handler's replacement must be non-blank, must differ from the input, and
                    // must be neither reserved nor all dots; otherwise SYN0027 is thrown.
                    if (string.IsNullOrWhiteSpace(newName) || text.EqualsIgnoreCase(newName) || IsAllDots(newName) || Array.IndexOf(_reservedFileNames, newName.ToLowerInvariant()) >= 0)
                        throw new SynchronizationException("SYN0027: type " + handler.GetType() + " doesn't implement EscapeReservedName correctly.");
                    return newName;
                }
                return EscapeReservedName(text);
            }
            var builder = new StringBuilder(Math.Min(text.Length, maxLength - 1));
            foreach (var c in text)
            {
                if (Array.IndexOf(_invalidChars, c) >= 0)
                {
                    if (handler != null)
                    {
                        var newValue = handler.EscapeInvalidChar(c);
                        // A handler's replacement must be non-blank and contain no invalid
                        // character; otherwise SYN0028 is thrown.
                        if (string.IsNullOrWhiteSpace(newValue) || newValue.Any(c2 => Array.IndexOf(_invalidChars, c2) >= 0))
                            throw new SynchronizationException("SYN0028: type " + handler.GetType() + " doesn't implement EscapeInvalidChar correctly.");
                        builder.Append(newValue);
                    }
                    else
                    {
                        builder.Append(EscapeInvalidChar(c));
                    }

                }
                else
                {
                    builder.Append(c);
                }
            }
            var fileName = builder.ToString();
            // The result is cut to maxLength - 1 characters, so the default limit yields at most
            // 254. The cut can split an escape sequence.
            if (fileName.Length >= maxLength)
            {
                fileName = fileName.Substring(0, maxLength - 1);
            }
            // The caller's own string is returned when escaping changed nothing.
            if (fileName.EqualsIgnoreCase(text))
                return text;
            return fileName;
        }

        /// <summary>
        /// Unescape the name to be used as a valid file.
        /// </summary>
        /// <param name="fileName">File name to be unescaped.</param>
        /// <param name="useHandler">The use handler to gets the name of API.</param>
        /// <returns>An unescaped name.</returns>
        public static string UnescapeFileNameToName(string fileName, bool useHandler = true)
        {
            // Null or blank input is returned unchanged.
            if (string.IsNullOrWhiteSpace(fileName)) return fileName;
            var handler = useHandler ? FileNameEscapeHandler : null;
            if (handler != null)
            {
                // A handler, when set, fully replaces the built-in unescaping.
                return handler.UnescapeFileName(fileName);
            }
            var builder = new StringBuilder(fileName.Length);
            for (var index = 0; index < fileName.Length; index++)
            {
                var c = fileName[index];
                if (c != '\uff5f') // U+FF5F Fullwidth Left White Parenthesis
                {
                    builder.Append(c);
                    continue;
                }
                // Find next
                var end = fileName.IndexOf('\uff60', Math.Min(fileName.Length, index + 2));
                if (end < 0)
                {
                    builder.Append(c);
                    continue;
                }
                // This index is in range because a closing bracket was found at least two
                // characters further on ("｟.｠" is the shortest escape).
                if (fileName[index + 1] == 'u')
                {
                    // The text between "｟u" and the closing bracket is read as hexadecimal, so
                    // "｟u003A｠" yields "003A" and appends the char 0x3A.
                    var value = fileName.Substring(index + 2, end - index - 2);
                    short intValue;
                    if (short.TryParse(value, System.Globalization.NumberStyles.HexNumber, null, out intValue))
                    {
                        builder.Append((char)intValue);
                    }
                    else
                    {
                        // Text that does not parse as hexadecimal is copied back verbatim,
                        // brackets included.
                        builder.Append(c);
                        builder.Append('u');
                        builder.Append(value);
                        builder.Append('\uff60');
                    }
                    // This sets index to the closing bracket, and the loop increment then steps
                    // past it.
                    index += end - index;
                    continue;
                }
                else
                {
                    // This form is a bracketed reserved name: the enclosed text is copied without
                    // its brackets, and index ends on the last enclosed character.
                    for (var i = index + 1; i < end; i++)
                    {
                        builder.Append(fileName[i]);
                        index++;
                    }
                    // This moves index onto the closing bracket so the loop increment skips it.
                    index++;
                }
            }
            return builder.ToString();
        }

        private static bool IsAllDots(string fileName)
        {
            // This is true for ".", "..", and any run of dots.
            return !fileName.Any(c => c != '.');
        }

        internal static void SafeCall(SyncContext context, Action action, [CallerMemberName] string methodName = null)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // Errors go to the context instead of propagating. The generic overloads return
                // default(T), so a bool result is false on failure.
                context.AddError(ex, methodName);
            }
        }

        /// <summary>
        /// The task is already started by the caller; only its completion is awaited here.
        /// </summary>
        internal static async Task SafeCallAsync(SyncContext context, Task action, [CallerMemberName] string methodName = null)
        {
            try
            {
                await action.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                context.AddError(ex, methodName);
            }
        }

        internal static T SafeCall<T>(SyncContext context, Func<T> func, [CallerMemberName] string methodName = null)
        {
            try
            {
                return func();
            }
            catch (Exception ex)
            {
                context.AddError(ex, methodName);
                return default(T);
            }

        }

        internal static async Task<T> SafeCallAsync<T>(SyncContext context, Task<T> func, [CallerMemberName] string methodName = null)
        {
            try
            {
                return await func.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                context.AddError(ex, methodName);
                return default(T);
            }
        }


        /// <summary>
        /// Gets the default synchronization state provider.
        /// </summary>
        /// <param name="multiPointIdentifier">Unique identifier for synchronizer.</param>
        /// <param name="properties">The specified properties.</param>
        /// <returns>The state provider used to store actual and changes states.</returns>
        public static ISyncStateProvider GetDefaultSyncStateProvider(string multiPointIdentifier, IDictionary<string, object> properties = null)
        {
            return new SQLiteStateProvider(multiPointIdentifier, properties);
        }


    }
}
