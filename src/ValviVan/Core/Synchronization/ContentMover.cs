/*
 * Moves file content for sync jobs from a source endpoint to a destination endpoint. GetJobState
 * is polled for each job and moves each job change through its statuses: New or Downloading, then
 * Downloaded, Uploading and Uploaded. Along the way it starts background tasks that download
 * content into a temporary file under RootPath, unless the source has direct content access, and
 * then upload that file to the destination's writable file system. Persisted statuses live in the
 * state provider, while _downloadings and _uploadings mark the tasks running in this instance.
 * Each task that finishes saves its status and calls DoRunJobs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ValviVan.Core.Utilities;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Owns one CancellationTokenSource whose token goes into every get, set and create options
    /// object built here. CancelOperations and Dispose both cancel it, so a file system that
    /// observes the token can abandon transfers that are already running.
    /// </summary>
    public class ContentMover: IDisposable
    {
        /// <summary>
        /// Used when the options give no TemporaryEntryExtension. The marker opens every temporary
        /// download and upload file name built here, and it is the substring IsTemporaryFile
        /// searches for.
        /// </summary>
        public const string DefaultTemporaryEntryMarker = "sbcmtemp";
        private bool _disposedValue;
        private readonly CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Holds the change ids whose download task was started by this instance. The bool value is
        /// always true; only the presence of a key matters. A key is added before the task starts
        /// and removed in DownloadSource's finally. The map is kept only in memory, so after a
        /// restart no change counts as downloading here.
        /// </summary>
        private readonly ConcurrentDictionary<long, bool> _downloadings = new ConcurrentDictionary<long, bool>();
        /// <summary>
        /// Holds the change ids with an upload started by this instance. StartUpload and
        /// UploadDestination add the key. UploadDestination removes it in its finally block, or
        /// earlier when no destination entry can be obtained.
        /// </summary>
        private readonly ConcurrentDictionary<long, bool> _uploadings = new ConcurrentDictionary<long, bool>();

        /// <summary>
        /// Resolves RootPath once. With an empty option it becomes LocalApplicationData, then this
        /// type's namespace, then "$Sources", for example
        /// ...\ValviVan.Core.Synchronization\$Sources. Otherwise the option is made absolute here.
        /// </summary>
        public ContentMover(MultiPointSynchronizer synchronizer)
        {
            if (synchronizer == null)
                throw new ArgumentNullException(nameof(synchronizer));
            this.Synchronizer = synchronizer;

            this.RootPath = synchronizer.Options.ContentDownloaderPath;
            if (String.IsNullOrEmpty(this.RootPath))
            {
                this.RootPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), this.GetType().Namespace, "$Sources");
            }
            else
            {
                // GetFullPath resolves a relative option against the current directory at
                // construction time. Later changes to the current directory therefore do not move
                // the download folder.
                this.RootPath = Path.GetFullPath(this.RootPath);
            }

            this.TemporaryEntryMarker = synchronizer.Options.TemporaryEntryExtension;
            if (String.IsNullOrEmpty(this.TemporaryEntryMarker))
                this.TemporaryEntryMarker = DefaultTemporaryEntryMarker;

            _cancellationTokenSource = new CancellationTokenSource();
        }

        public string RootPath { get; }
        public string TemporaryEntryMarker { get; }
        public MultiPointSynchronizer Synchronizer { get; }

        /// <summary>
        /// Each access queries the state provider again. ToArray gives the caller a snapshot that
        /// later status saves do not change.
        /// </summary>
        public virtual IReadOnlyList<StateSyncDownload> Downloading => this.Synchronizer.StateProvider.EnumerateDownloads(0, DownloadStatus.Downloading).ToArray();

        /// <summary>
        /// Cancels the shared token without disposing it, so every transfer started afterwards by
        /// this instance also receives an already cancelled token.
        /// </summary>
        public virtual void CancelOperations()
        {
            _cancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// True only when both conditions hold: the state provider has a Downloading record for the
        /// change, and this instance holds the in-memory mark. For example, a Downloading record
        /// left by an earlier process, with no mark here, gives false. GetJobState then checks
        /// IsDownloaded and, if that is also false, starts the download again.
        /// </summary>
        public virtual bool IsDownloading(long changeId)
        {
            if (changeId == 0)
                throw new ArgumentException(null, nameof(changeId));
            if (this.Synchronizer.StateProvider.EnumerateDownloads(changeId, DownloadStatus.Downloading).Any() == false)
                return false;

            return _downloadings.ContainsKey(changeId);
        }

        /// <summary>
        /// Relies only on persisted download records, so the answer does not depend on whether this
        /// instance ran the download.
        /// </summary>
        public virtual bool IsDownloaded(long changeId)
        {
            if (changeId == 0)
                throw new ArgumentException(null, nameof(changeId));
            return this.Synchronizer.StateProvider.EnumerateDownloads(changeId, DownloadStatus.Downloaded).Any();
        }

        /// <summary>
        /// Visits the job's changes in order and returns the first state that is not Done. A change
        /// that is Uploaded, or needs no upload, lets the loop go on to the next change. Done is
        /// returned only when the loop finishes, or at once when the job has no changes.
        /// </summary>
        protected internal virtual SyncJobMovingState GetJobState(SyncJob job)
        {
            if (job == null)
                throw new ArgumentNullException(nameof(job));

            if (job.ContentChanges.Count == 0)
                return SyncJobMovingState.Done;
            
            foreach (var jobChange in job.ContentChanges)
            {
                // Logs under the source endpoint's identifier. GetJobState is passed explicitly
                // because CallerMemberName inside a local function would not give the outer
                // method's name.
                void LogGetSource(TraceLevel level, object value) { Log(level, jobChange.SourceSynchronizer, value, nameof(GetJobState)); }

                // Persists Uploading before starting a fire-and-forget task. A restart therefore
                // finds the change in the Uploading case, which starts the upload again. On
                // success the task saves Uploaded and calls DoRunJobs. A failure leaves the status
                // at Uploading and goes to the fault continuation.
                void StartUpload()
                {
                    // Marked before the task runs, so a pass that comes first starts no second upload.
                    _uploadings[jobChange.State.ChangeId] = true;
                    jobChange.State.Status = SyncJobChangeStatus.Uploading;
                    this.Synchronizer.StateProvider.SaveJobChange(jobChange.State);
                    Task.Run(async () =>
                    {
                        await this.UploadDestination(jobChange).ConfigureAwait(false);
                        jobChange.State.Status = SyncJobChangeStatus.Uploaded;
                        this.Synchronizer.StateProvider.SaveJobChange(jobChange.State);
                        this.Synchronizer.DoRunJobs(); // Run next job
                    })
                    .ContinueWith((t) =>
                    {
                        // Runs only for faulted tasks. t.Exception is the AggregateException
                        // wrapping what the upload threw. It is rethrown from the continuation
                        // unless a debugger is attached.
                        if (t.Exception != null)
                        {
                            Log(TraceLevel.Warning, jobChange.DestinationSynchronizer, $"Change {jobChange.Trace()} download reported error: {t.Exception?.ToString()}", nameof(GetJobState));
                            if (!System.Diagnostics.Debugger.IsAttached)
                                throw t.Exception;
                        }
                    }, TaskContinuationOptions.OnlyOnFaulted);
                }

                // The status decides the next step. Each branch either returns ContentMoving or
                // WaitingForParents, which ends this pass for the job, or breaks to the next
                // change.
                switch (jobChange.State.Status)
                {
                    case SyncJobChangeStatus.New:
                    case SyncJobChangeStatus.Downloading:
                        // With no source endpoint the status stays unchanged and the loop moves on
                        // to the next change.
                        if (jobChange.SourceSynchronizer == null)
                        {
                            LogGetSource(TraceLevel.Warning, $"Cannot find source EndPoint for change {jobChange.Trace()}.");
                            break;
                        }

                        // Only New changes wait, and only when the destination asks uploads to
                        // wait for parents. If the destination has no entry for the parent path, a
                        // parent creation job is ensured and the method returns without changing
                        // this change's status, so a later pass checks again. A change whose path
                        // has no parent never waits.
                        if (jobChange.State.Status == SyncJobChangeStatus.New && jobChange.DestinationSynchronizer.UploadsWaitForParents)
                        {
                            var parentPath = jobChange.Change.FilePathSegments.Parent;
                            if (parentPath != null && this.Synchronizer.StateProvider.GetEntryByFilePath(jobChange.DestinationSynchronizer, parentPath.ToString()) == null)
                            {
                                if (this.Synchronizer.EnsureParentCreationJob(jobChange, out var parentJob))
                                    LogGetSource(TraceLevel.Verbose, $"Waiting for parent '{parentPath}' for change {jobChange.Trace()}.");
                                else
                                    LogGetSource(TraceLevel.Verbose, $"Waiting for parent '{parentPath}' for change {jobChange.Trace()} failed to ensure or create a job.");
                                return SyncJobMovingState.WaitingForParents;
                            }
                        }

                        // With direct content access no local copy is made.
                        // GetSourceDownloadLocalPath then returns the endpoint's own path, and the
                        // upload reads from it directly. A change already in Downloading never
                        // takes this branch.
                        if (jobChange.State.Status == SyncJobChangeStatus.New && jobChange.SourceSynchronizer.DirectContentAccess != null)
                        {
                            // Breaking here leaves the change at New, so the job can still reach
                            // Done.
                            if (jobChange.DestinationSynchronizer.NeedsUpload == false)
                                break;  // EndPoint not configured for upload, go to next change

                            StartUpload();
                            return SyncJobMovingState.ContentMoving;
                        }
                        else
                        {
                            // The checks and writes on download state run inside one state
                            // transaction, so the query and the new download record are done
                            // together. Any lambda result other than Done makes the method return
                            // ContentMoving. Done falls through to break and the next change.
                            var context = this.Synchronizer.NewContext(this, null, null);
                            if (context == null)
                                throw new InvalidOperationException();
                            if (Synchronizer.RunInStateTransaction(context, () =>
                            {
                                // The download is already running in this instance, so only the
                                // job change's persisted status is brought in line and nothing new
                                // starts.
                                if (this.IsDownloading(jobChange.State.ChangeId))
                                {
                                    if (jobChange.State.Status != SyncJobChangeStatus.Downloading)
                                    {
                                        jobChange.State.Status = SyncJobChangeStatus.Downloading;
                                        this.Synchronizer.StateProvider.SaveJobChange(jobChange.State);
                                    }
                                    LogGetSource(TraceLevel.Verbose, $"Change {jobChange.Trace()} is already downloading.");
                                }
                                else if (this.IsDownloaded(jobChange.State.ChangeId))
                                {
                                    // Another job change, or an earlier pass, already finished
                                    // this change's download, so its local file is reused for the
                                    // upload.
                                    jobChange.State.Status = SyncJobChangeStatus.Downloaded;
                                    this.Synchronizer.StateProvider.SaveJobChange(jobChange.State);
                                    LogGetSource(TraceLevel.Verbose, $"Change {jobChange.Trace()} is downloaded.");
                                    if(jobChange.DestinationSynchronizer.NeedsUpload == false)
                                        return SyncJobMovingState.Done; // EndPoint not configured for upload, go to next job
                                    
                                    // StartUpload runs inside the transaction lambda, and the
                                    // lambda then returns ContentMoving below.
                                    StartUpload();
                                }
                                else
                                {
                                    LogGetSource(TraceLevel.Verbose, $"Change {jobChange.Trace()} is not yet downloading.");
                                    // The mark is set first so that IsDownloading is true as soon
                                    // as the Downloading record below is saved. A concurrent pass
                                    // then sees the download as running. The download record
                                    // stores the same local path that DownloadSource writes to.
                                    _downloadings[jobChange.State.ChangeId] = true;

                                    jobChange.State.Status = SyncJobChangeStatus.Downloading;
                                    this.Synchronizer.StateProvider.SaveJobChange(jobChange.State);

                                    var download = new StateSyncDownload();
                                    download.ChangeId = jobChange.State.ChangeId;
                                    download.Status = DownloadStatus.Downloading;
                                    download.FilePath = this.GetSourceDownloadLocalPath(context, jobChange.Change);
                                    this.Synchronizer.StateProvider.SaveDownload(download);
                                    
                                    // On success the task saves Downloaded for both the download
                                    // record and the job change. If DownloadSource throws, both
                                    // stay Downloading and its finally clears the mark, so
                                    // IsDownloading turns false. The next pass then starts a new
                                    // download, which resumes from the partial file when the
                                    // source supports partial content.
                                    Task.Run(async () =>
                                    {
                                        await this.DownloadSource(jobChange).ConfigureAwait(false);
                                        download.Status = DownloadStatus.Downloaded;
                                        this.Synchronizer.StateProvider.SaveDownload(download);

                                        jobChange.State.Status = SyncJobChangeStatus.Downloaded;
                                        this.Synchronizer.StateProvider.SaveJobChange(jobChange.State);
                                        this.Synchronizer.DoRunJobs(); // Run next job
                                    })
                                    .ContinueWith((t) =>
                                    {
                                        if (t.Exception != null)
                                        {
                                            LogGetSource(TraceLevel.Warning, $"Change {jobChange.Trace()} download reported error: {t.Exception?.ToString()}");
                                            if (!System.Diagnostics.Debugger.IsAttached)
                                                throw t.Exception;
                                        }
                                    }, TaskContinuationOptions.OnlyOnFaulted);
                                }
                                return SyncJobMovingState.ContentMoving;    // Return to synchronizer to check other jobs
                            }) != SyncJobMovingState.Done) 
                                return SyncJobMovingState.ContentMoving;
                        }

                        break;
                    // Restarts the upload when no upload is marked as running in this instance,
                    // for example after a restart or after a failed upload cleared its mark.
                    // Either way the job stays ContentMoving. Without upload the change is passed
                    // over.
                    case SyncJobChangeStatus.Uploading:
                        if (jobChange.DestinationSynchronizer.NeedsUpload)
                        {
                            if (_uploadings.ContainsKey(jobChange.State.ChangeId) == false)
                            {
                                StartUpload();
                            }
                            return SyncJobMovingState.ContentMoving;
                        } 
                        break;

                    // The content is local but no upload has started yet. The check on _uploadings
                    // keeps repeated passes from starting a second task.
                    case SyncJobChangeStatus.Downloaded:
                        if (jobChange.DestinationSynchronizer.NeedsUpload)
                        {
                            if (_uploadings.ContainsKey(jobChange.State.ChangeId) == false)
                            {
                                StartUpload();
                            }
                            return SyncJobMovingState.ContentMoving;
                        }
                        break;

                    // Nothing is left to do for this change, so the loop continues with the next
                    // one.
                    case SyncJobChangeStatus.Uploaded:
                        break;

                    default:
                        // Any status not handled above fails the whole pass for this job.
                        throw new NotSupportedException();
                }
            }
            return SyncJobMovingState.Done;
        }

        /// <summary>
        /// Builds the entry to look up or create on the destination, carrying only the temporary
        /// upload file name. Its Id is left unset for GetOrCreateEntry to fill in.
        /// </summary>
        protected virtual StateSyncEntry CreateDestinationEntry(SyncContext context, SyncJobChange jobChange, bool canCreate)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (jobChange == null)
                throw new ArgumentNullException(nameof(jobChange));

            return new StateSyncEntry
            {
                FileName = GetDestinationUploadFileName(context, jobChange),
            };
        }

        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="SynchronizationException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        protected internal virtual async Task<StateSyncEntry> GetDestinationEntryAsync(SyncContext context, SyncJobChange jobChange, bool canCreate)
        {
            // Prefers the synchronous FileSystemWrite when both interfaces are present. Returns
            // null when the context reports errors after the call, or when the entry still has no
            // Id. A missing Id with canCreate true is logged as a broken implementation. With
            // canCreate false it just means there is no entry.
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (jobChange == null)
                throw new ArgumentNullException(nameof(jobChange));
            if (jobChange.DestinationSynchronizer.FileSystemWrite == null && jobChange.DestinationSynchronizer.FileSystemWriteAsync == null)
                throw new SynchronizationException($"SYN0016: JobChange {jobChange.Trace()} destination endpoint {jobChange.DestinationSynchronizer?.ToString()} is not writable.");

            var entry = CreateDestinationEntry(context, jobChange, canCreate);
            if (entry == null)
                throw new InvalidOperationException();

            // IsTemporary marks the entry as the temporary upload target. The job change and the
            // shared cancellation token are handed through to the file system.
            var options = new SyncGetEntryOptions
            {
                CanCreate = canCreate,
                IsTemporary = true,
                JobChange = jobChange,
                CancellationToken = _cancellationTokenSource.Token,
            };
            if (jobChange.DestinationSynchronizer.FileSystemWrite != null)
            {
                MultiPointSynchronizer.SafeCall(context, () =>
                {
                    Log(TraceLevel.Verbose, jobChange.DestinationSynchronizer, $"Calling {jobChange.DestinationSynchronizer.FileSystemWrite.GetType().FullName}.GetOrCreateEntry creatable:{canCreate} temp entry:{entry.Trace()}");
                    jobChange.DestinationSynchronizer.FileSystemWrite.GetOrCreateEntry(context, entry, options);
                }, nameof(GetDestinationEntryAsync));
            }
            else
            {
                Log(TraceLevel.Verbose, jobChange.DestinationSynchronizer, $"Calling {jobChange.DestinationSynchronizer.FileSystemWriteAsync.GetType().FullName}.GetOrCreateEntryAsync creatable:{options.CanCreate} temp entry:{entry.Trace()}");
                await MultiPointSynchronizer.SafeCallAsync(context,
                    jobChange.DestinationSynchronizer.FileSystemWriteAsync.GetOrCreateEntryAsync(context, entry, options),
                    nameof(GetDestinationEntryAsync)).ConfigureAwait(false);
            }
            // Errors stay in the context. UploadDestination turns them into an exception by
            // calling context.Throw.
            if (context.HasErrors)
                return null;
            if (entry.Id == null)
            {
                if (canCreate)
                {
                    if(jobChange.DestinationSynchronizer.FileSystemWrite != null)
                        Log(TraceLevel.Error, jobChange.DestinationSynchronizer, "ISyncFileSystem implementation for GetOrCreateEntry method is invalid as it doesn't report error and doesn't set SyncEntry's Id.");
                    else
                        Log(TraceLevel.Error, jobChange.DestinationSynchronizer, "ISyncFileSystem implementation for GetOrCreateEntryAsync method is invalid as it doesn't report error and doesn't set SyncEntry's Id.");
                }
                return null;
            }
            return entry;
        }

        /// <summary>
        /// Searches the whole name, ignoring case. With the default marker, "SBCMTEMP.42.ep.a.txt"
        /// and "draft-sbcmtemp.doc" both match, "a.txt" does not, and null gives false.
        /// </summary>
        public virtual bool IsTemporaryFile(string fileName)
        {
            if (fileName == null)
                return false;
            // NOTE: This instation prefers to scan the whole filename to be proof against others deciding to change filename construction. 
            return fileName.IndexOf(this.TemporaryEntryMarker, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Deletes the local download copy of a change. Sources with direct content access are
        /// skipped because their path comes from the endpoint and not from RootPath. Only files
        /// built by GetSourceDownloadFileName are deleted here.
        /// </summary>
        protected internal virtual void ClearTemporaryFiles(SyncContext context, StateSyncChange change)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (change == null)
                throw new ArgumentNullException(nameof(change));

            var ep = this.Synchronizer.GetEndPoint(change.EventEndPointIdentifier);
            if (ep == null)
            {
                Log(TraceLevel.Warning, change.EventEndPointIdentifier, $"Cannot find source EndPoint for change {change.Trace()}.");
                return;
            }
            else if (ep.DirectContentAccess != null)
            {
                return;
            }
            var filePath = this.GetSourceDownloadLocalPath(context, change);
            if (filePath != null)
            {
                Log(TraceLevel.Verbose, change.EventEndPointIdentifier, $"Deleting change {change.Trace()} temp file '{filePath}'.");
                IOUtilities.FileDelete(filePath, true, false);
            }
        }

        /// <summary>
        /// DownloadSource writes to this path and UploadDestination reads from it, so both sides
        /// always agree on the file. Without direct content access the file lies flat in RootPath.
        /// For example, RootPath C:\x, change Id 42 and file path docs\a.txt give
        /// C:\x\sbcmtemp.42.&lt;endpoint&gt;.a.txt, where &lt;endpoint&gt; is the identifier made
        /// file-name safe.
        /// </summary>
        public virtual string GetSourceDownloadLocalPath(SyncContext context, StateSyncChange change)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (change == null)
                throw new ArgumentNullException(nameof(change));

            var sourceEndPoint = this.Synchronizer.GetEndPoint(change.EventEndPointIdentifier);
            if (sourceEndPoint == null)
            {
                Log(TraceLevel.Warning, change.EventEndPointIdentifier, $"Cannot find source EndPoint for change {change.Trace()}.");
                return null;
            }
            if (sourceEndPoint.DirectContentAccess != null)
            {
                return MultiPointSynchronizer.SafeCall(context, () =>
                {
                    Log(TraceLevel.Verbose, change.EventEndPointIdentifier, $"Calling {sourceEndPoint.DirectContentAccess.GetType().FullName}.GetSourceDownloadLocalPath change:{change.Trace()}");
                    return sourceEndPoint.DirectContentAccess.GetSourceDownloadLocalPath(context, change);
                }, nameof(GetSourceDownloadLocalPath));
            }
            else
            {
                var relativePath = GetSourceDownloadFileName(context, change);
                return Path.Combine(this.RootPath, relativePath);
            }
        }

        /// <summary>
        /// The marker prefix lets IsTemporaryFile recognise the file. The change Id keeps two
        /// changes to files with the same name apart, since folders are dropped and only the file
        /// name is kept.
        /// </summary>
        protected virtual string GetSourceDownloadFileName(SyncContext context, StateSyncChange change)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (change == null)
                throw new ArgumentNullException(nameof(change));

            return $"{TemporaryEntryMarker}.{change.Id}.{IOUtilities.PathToValidFileName(change.EventEndPointIdentifier, null, null)}.{Path.GetFileName(change.FilePath)}";
        }

        /// <summary>
        /// Adds the job Id to the download name pattern, so the same change uploaded for different
        /// jobs gets different temporary names. The destination's FileSystemDestination may replace
        /// the name, and a null result keeps the default.
        /// </summary>
        protected virtual string GetDestinationUploadFileName(SyncContext context, SyncJobChange jobChange)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (jobChange == null)
                throw new ArgumentNullException(nameof(jobChange));

            var tempFileName = $"{TemporaryEntryMarker}.{jobChange.Change.Id}.{jobChange.Job.Id:N}.{IOUtilities.PathToValidFileName(jobChange.DestinationSynchronizer.Identifier, null, null)}.{Path.GetFileName(jobChange.Change.FilePath)}";
            if (jobChange.DestinationSynchronizer.FileSystemDestination != null)
            {
                var fileName = jobChange.DestinationSynchronizer.FileSystemDestination.GetDestinationUploadFileName(context, jobChange, tempFileName);
                if (fileName != null)
                    tempFileName = fileName;
            }

            return tempFileName;
        }

        /// <summary>
        /// Gets or creates the temporary destination entry, writes the local file's content into
        /// it, then pushes the change's attributes and times. A missing local file is not an error:
        /// the source endpoint gets a Changed event for the parent entry id, and the method returns
        /// normally.
        /// </summary>
        protected virtual async Task UploadDestination(SyncJobChange jobChange)
        {
            if (jobChange == null)
                throw new ArgumentNullException(nameof(jobChange));
            if (jobChange.Change.IsDirectory)
                throw new SynchronizationException($"SYN0017: JobChange {jobChange.Trace()} cannot upload a directory.");
            var context = this.Synchronizer.NewContext(this, null, null);
            if (context == null)
                throw new InvalidOperationException();

            var entry = await this.GetDestinationEntryAsync(context, jobChange, true).ConfigureAwait(false);
            if (entry == null)
            {
                Log(TraceLevel.Warning, jobChange.DestinationSynchronizer, $"Cannot find destination entry for change {jobChange.Trace()}.");
                // The mark is cleared by hand here because the try/finally that normally clears it
                // has not started yet.
                _uploadings.TryRemove(jobChange.State.ChangeId, out _);
                context.Throw();
                return;
            }

            // Exactly one of fs and fsa is used from here on. The synchronous interface wins when
            // both exist, matching GetDestinationEntryAsync.
            ISyncFileSystemWriteAsync fsa = null;
            ISyncFileSystemWrite fs = jobChange.DestinationSynchronizer.FileSystemWrite;
            if (fs == null)
            {
                fsa = jobChange.DestinationSynchronizer.FileSystemWriteAsync;
                if (fsa == null)
                    throw new SynchronizationException($"SYN0018: JobChange {jobChange.Trace()} destination endpoint {jobChange.DestinationSynchronizer?.ToString()} is not writable.");
            }
            
            // The mark, set by StartUpload, is set again for a direct call. The finally block
            // clears it on every exit after this point, including the context's errors thrown
            // and other exceptions.
            _uploadings[jobChange.State.ChangeId] = true;
            try
            {
                var filePath = GetSourceDownloadLocalPath(context, jobChange.Change);
                Log(TraceLevel.Verbose, jobChange.DestinationSynchronizer, $"Uploading destination for change {jobChange.Trace()} from path '{filePath}'.");
                var file = new FileInfo(filePath);
                if (!file.Exists)
                {
                    var ep = jobChange.SourceSynchronizer;
                    Log(TraceLevel.Warning, jobChange.DestinationSynchronizer, $"File at path '{filePath}' doesn't exist. Calling for '{ep?.Identifier}' update on parent entry '{jobChange.Change.ParentEntryId}'.");
                    if (ep != null)
                        ep.AddFileSystemEvent(new SyncFileSystemEventArgs(SyncFileSystemEventType.Changed, DateTime.Now, new StateSyncEntry { Id = jobChange.Change.ParentEntryId }, null));
                    return;
                }
                // The local file may be an on-demand placeholder. A file that is only partly on
                // disk is not uploaded, and the method returns normally.
                var state = Ipc.IpcServer.Default.GetOnDemandFileState(filePath);

                // Check if file is really available
                if (state.HasFlag(Ipc.SB_PLACEHOLDER_STATE.SB_PLACEHOLDER_STATE_PARTIALLY_ON_DISK))
                {
                    Log(TraceLevel.Warning, jobChange.DestinationSynchronizer, $"File at path '{filePath}' is a placeholder partially on disk. It cannot be used as a source for data.");
                    return;
                }

                var options = new SyncSetEntryContentOptions
                {
                    CancellationToken = _cancellationTokenSource.Token,
                    JobChange = jobChange,
                };

                // Resumes into an existing temporary entry, whose Size shows how much was already
                // sent. For example, a local file of 1000 bytes and an entry Size of 400 give
                // Offset 400 and Count 600, and the stream is moved to byte 400. A fresh entry
                // with Size 0 leaves Offset unset and Count at 1000.
                if ((fs != null && fs.HasCapability(SyncFileSystemCapability.SetPartialContent))
                    || (fsa != null && fsa.HasCapability(SyncFileSystemCapability.SetPartialContent)))
                {
                    options.Count = file.Length;
                    if (entry.Size > 0)
                    {
                        options.Offset = entry.Size;
                        options.Count -= options.Offset;
                    }

                    using (var stream = new LoggedStream(jobChange.DestinationSynchronizer, jobChange, filePath, FileMode.Open, FileAccess.Read))
                    {
                        if (entry.Size > 0)
                            stream.Seek(entry.Size, SeekOrigin.Begin);

                        if (fs != null)
                        {
                            Log(TraceLevel.Verbose, jobChange.DestinationSynchronizer, $"Calling {fs.GetType().FullName}.SetEntryContentAsync entry:{entry.Trace()} offset:{options.Offset} count:{options.Count}");
                            await MultiPointSynchronizer.SafeCallAsync(context,
                                SetEntryContentAsync(context, fs, entry, stream, options),
                                nameof(UploadDestination)).ConfigureAwait(false);
                        }
                        else
                        {
                            Log(TraceLevel.Verbose, jobChange.DestinationSynchronizer, $"Calling {fsa.GetType().FullName}.SetEntryContentAsync entry:{entry.Trace()} offset:{options.Offset} count:{options.Count}");
                            await MultiPointSynchronizer.SafeCallAsync(context,
                                SetEntryContentAsync(context, fsa, entry, stream, options),
                                nameof(UploadDestination)).ConfigureAwait(false);
                        }
                        // On error, throw before UpdateEntry, so attributes and times are not
                        // pushed for incomplete content and the change stays Uploading.
                        context.Throw();
                    }
                }
                else
                {
                    // Without partial-content support the whole file is sent from the start, and
                    // no Offset or Count is set.
                    using (var stream = new LoggedStream(jobChange.DestinationSynchronizer, jobChange, filePath, FileMode.Open, FileAccess.Read))
                    {
                        if (fs != null)
                        {
                            Log(TraceLevel.Verbose, jobChange.DestinationSynchronizer, $"Calling {fs.GetType().FullName}.SetEntryContentAsync entry:{entry.Trace()}");
                            await MultiPointSynchronizer.SafeCallAsync(context,
                                SetEntryContentAsync(context, fs, entry, stream, options),
                                nameof(UploadDestination)).ConfigureAwait(false);
                        }
                        else
                        {
                            Log(TraceLevel.Verbose, jobChange.DestinationSynchronizer, $"Calling {fsa.GetType().FullName}.SetEntryContentAsync entry:{entry.Trace()}");
                            await MultiPointSynchronizer.SafeCallAsync(context,
                                SetEntryContentAsync(context, fsa, entry, stream, options),
                                nameof(UploadDestination)).ConfigureAwait(false);
                        }
                        context.Throw();
                    }
                }

                // Applied only after the content write succeeded, so the last values this method
                // sends for the entry are the change's own attributes and times.
                entry.Attributes = jobChange.Change.Attributes;
                entry.CreationTime = jobChange.Change.CreationTime;
                entry.LastWriteTime = jobChange.Change.LastWriteTime;
                if (fs != null)
                {
                    MultiPointSynchronizer.SafeCall(context, () => fs.UpdateEntry(context, entry, null), nameof(UploadDestination));
                }
                else
                {
                    // The lambda returns the UpdateEntryAsync task, which SafeCall passes back so
                    // that it can be awaited here.
                    await MultiPointSynchronizer.SafeCall(context, () => fsa.UpdateEntryAsync(context, entry, null), nameof(UploadDestination)).ConfigureAwait(false);
                }

                // An error from UpdateEntry faults the task. The change then stays Uploading, and
                // the finally clears the mark so a later pass can start the upload again.
                context.Throw();

                Log(TraceLevel.Verbose, jobChange.DestinationSynchronizer, $"Uploaded destination for change {jobChange.Trace()}.");
            }
            finally
            {
                _uploadings.TryRemove(jobChange.State.ChangeId, out _);
            }
        }

        /// <summary>
        /// Both write interfaces declare SetEntryContentAsync. These overloads let each branch
        /// above call the one that matches the file system it holds.
        /// </summary>
        private Task SetEntryContentAsync(SyncContext context, ISyncFileSystemWrite fs, StateSyncEntry entry, Stream file, SyncSetEntryContentOptions options)
        {
            return fs.SetEntryContentAsync(context, entry, file, options);
        }

        private Task SetEntryContentAsync(SyncContext context, ISyncFileSystemWriteAsync fs, StateSyncEntry entry, Stream file, SyncSetEntryContentOptions options)
        {
            return fs.SetEntryContentAsync(context, entry, file, options);
        }

        /// <summary>
        /// Copies the source endpoint's content into the local file given by
        /// GetSourceDownloadLocalPath. A missing change or a missing source endpoint is only
        /// logged, and the method returns normally. A directory or an unreadable source throws.
        /// </summary>
        protected virtual async Task DownloadSource(SyncJobChange jobChange)
        {
            if (jobChange == null)
                throw new ArgumentNullException(nameof(jobChange));

            if (jobChange.Change == null)
            {
                Log(TraceLevel.Warning, jobChange.SourceSynchronizer, $"Cannot find change {jobChange.State.ChangeId}. Cannot download change {jobChange.Trace()}.");
                return;
            }
            if (jobChange.Change.IsDirectory)
                throw new SynchronizationException($"SYN0019: JobChange {jobChange.Trace()} destination endpoint {jobChange.DestinationSynchronizer?.ToString()} cannot download from a directory.");
            var sourceEp = jobChange.SourceSynchronizer;
            if (sourceEp == null)
            {
                Log(TraceLevel.Warning, jobChange.SourceSynchronizer, $"Cannot find source EndPoint '{jobChange.Change.EventEndPointIdentifier}'. Cannot download change {jobChange.Trace()}.");
                return;
            }
            else if (sourceEp.FileSystemRead == null)
                throw new SynchronizationException($"SYN0020: JobChange {jobChange.Trace()} source endpoint {sourceEp} is not readable.");
            var context = this.Synchronizer.NewContext(this, null, null);
            if (context == null)
                throw new InvalidOperationException();
            var path = this.GetSourceDownloadLocalPath(context, jobChange.Change);
            try
            {
                Log(TraceLevel.Verbose, jobChange.SourceSynchronizer, $"Downloading source for change {jobChange.Trace()}.");

                var options = new SyncGetEntryContentOptions
                {
                    CancellationToken = _cancellationTokenSource.Token,
                    JobChange = jobChange,
                };

                var info = new FileInfo(path);
                // This resumes a partial download from whatever the local file already holds.
                // Example: change Size 1000 and an existing 400 byte file give Offset 400 and
                // Count 600. LoggedStream opened with OpenOrCreate and Write seeks to the end, so
                // new bytes are appended; a first download creates the file.
                if (sourceEp.FileSystem.HasCapability(SyncFileSystemCapability.GetPartialContent))
                {
                    options.Count = jobChange.Change.Size;
                    if (info.Exists)
                    {
                        options.Offset = info.Length;
                        options.Count -= options.Offset;
                    }
                    using (var stream = new LoggedStream(sourceEp, jobChange, info.FullName, FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        await MultiPointSynchronizer.SafeCallAsync(context,
                            GetEntryContentAsync(context, sourceEp, jobChange.Change, stream, options),
                            nameof(DownloadSource)).ConfigureAwait(false);
                        context.Throw();
                    }
                }
                else
                {
                    // Count is the full size. FileMode.Create truncates any leftover file, so a
                    // retry on a source without partial support starts over from byte 0.
                    options.Count = jobChange.Change.Size;
                    using (var stream = new LoggedStream(sourceEp, jobChange, info.FullName, FileMode.Create, FileAccess.Write))
                    {
                        await MultiPointSynchronizer.SafeCallAsync(context,
                            GetEntryContentAsync(context, sourceEp, jobChange.Change, stream, options),
                            nameof(DownloadSource)).ConfigureAwait(false);

                        context.Throw();
                    }
                }

                // Set after the using block has closed the stream, so a final flush on close
                // cannot leave a later write time. The change's offset times are turned into local
                // DateTime values, which these File methods expect.
                File.SetLastWriteTime(info.FullName, jobChange.Change.LastWriteTime.LocalDateTime);
                File.SetCreationTime(info.FullName, jobChange.Change.CreationTime.LocalDateTime);
                Log(TraceLevel.Verbose, jobChange.SourceSynchronizer, $"Downloaded source for change {jobChange.Trace()}.");
            }
            finally
            {
                // Clears the mark even when the transfer throws. GetJobState's next pass then no
                // longer sees the change as downloading.
                _downloadings.TryRemove(jobChange.State.ChangeId, out _);
            }
        }

        /// <summary>
        /// The read call gets a minimal entry built from the change: id, parent id and file name.
        /// Other entry fields keep their defaults.
        /// </summary>
        private Task GetEntryContentAsync(SyncContext context, EndPointSynchronizer ep, StateSyncChange change, Stream fs, SyncGetEntryContentOptions options)
        {
            var entry = new StateSyncEntry
            {
                Id = change.EntryId,
                ParentId = change.ParentEntryId,
                FileName = Path.GetFileName(change.FilePath),
            };
            return ep.FileSystemRead.GetEntryContentAsync(context, entry, fs, options);
        }

        /// <summary>
        /// An endpoint that is null is logged as "???" instead of throwing.
        /// </summary>
        protected void Log(TraceLevel level, EndPointSynchronizer synchronizer, object value, [CallerMemberName] string methodName = null)
        {
            this.Log(level, synchronizer != null ? synchronizer.Identifier : "???", value, methodName);
        }

        /// <summary>
        /// Prefixes messages with "CM(" plus the endpoint id, for example "CM(ep1):Deleting change
        /// ...". This prefix separates them from LoggedStream's "CMS(" lines.
        /// </summary>
        protected virtual void Log(TraceLevel level, string synchronizer, object value, [CallerMemberName] string methodName = null)
        {
            this.Synchronizer.Log(level, $"CM({synchronizer}):{value?.ToString()}", methodName);
        }

        /// <summary>
        /// Only the disposing path touches the CancellationTokenSource. The token is cancelled
        /// before it is disposed, so code still holding it sees cancellation rather than a disposed
        /// source.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    var cts = _cancellationTokenSource;
                    if (cts != null)
                    {
                        cts.Cancel();
                        cts.Dispose();
                    }
                }

                _disposedValue = true;
            }
        }

        /// <summary>
        /// The finalizer only sets the flag and leaves managed objects alone.
        /// </summary>
        ~ContentMover()
        {
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Wraps a FileStream and logs each seek, position change, length change, read and write
        /// under "CMS(" plus the endpoint id. The share mode comes from the synchronizer, and
        /// writable streams opened with Open or OpenOrCreate start at the end of the file.
        /// </summary>
        private class LoggedStream : Stream
        {
            private readonly FileStream _stream;
            private readonly EndPointSynchronizer _synchronizer;
            private readonly SyncJobChange _jobChange;

            public LoggedStream(EndPointSynchronizer synchronizer, SyncJobChange jobChange, string path, FileMode mode, FileAccess access)
            {
                // The share mode is chosen by the owning MultiPointSynchronizer from the endpoint,
                // the change, the path, the mode and the access. FilePath is set before the first
                // log line, which uses it.
                var share = synchronizer.MultiPointSynchronizer.GetFileOpenShare(synchronizer, jobChange, path, mode, access);
                this.FilePath = path;
                _synchronizer = synchronizer;
                _jobChange = jobChange;
                Log(TraceLevel.Verbose, $"Init stream({path}) mode:{mode} access:{access} share:{share} change:{jobChange.Trace()}");
                if(access == FileAccess.Write)
                    IOUtilities.FileCreateDirectory(path, true);
                try
                {
                    _stream = new FileStream(path, mode, access, share);
                }
                catch(Exception ex)
                {
                    // The failure is logged with the path and change, then rethrown unchanged to
                    // the transfer method.
                    Log(TraceLevel.Warning, $"Init stream({path}) change:{jobChange.Trace()} failed:{ex.Message}");
                    throw;
                }
                // Appending is what lets DownloadSource resume: existing bytes stay and new ones
                // follow. Create already truncates, and read streams start at 0, leaving
                // UploadDestination to seek itself.
                if ((mode == FileMode.Open || mode == FileMode.OpenOrCreate) && access == FileAccess.Write)
                    _stream.Seek(0, SeekOrigin.End);
            }

            public string FilePath { get; }

            public override bool CanSeek => _stream.CanSeek;

            public override bool CanRead => _stream.CanRead;

            public override bool CanWrite => _stream.CanWrite;

            public override long Length => _stream.Length;

            /// <summary>
            /// The setter logs both the old and the new position, so jumps made by file-system
            /// implementations appear in the log.
            /// </summary>
            public override long Position 
            { 
                get => _stream.Position; 
                set 
                {
                    var oldPos = _stream.Position;
                    _stream.Position = value;
                    Log(TraceLevel.Verbose, $"Stream({FilePath}) oldpos:{oldPos} newpos: {_stream.Position} change:{_jobChange.Trace()}"); 
                } 
            }

            public override string ToString()
            {
                return FilePath;    
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                var value = _stream.Seek(offset, origin);
                Log(TraceLevel.Verbose, $"Stream({FilePath}) offset:{offset} newpos: {value} change:{_jobChange.Trace()}");
                return value;
            }

            public override void SetLength(long value)
            {
                _stream.SetLength(value);
                Log(TraceLevel.Verbose, $"Stream({FilePath}) length:{value} change:{_jobChange.Trace()}");
            }

            /// <summary>
            /// The position is taken before the read, so the log shows where the bytes came from
            /// rather than where the read ended.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                var pos = _stream.Position;
                int value = _stream.Read(buffer, offset, count);
                Log(TraceLevel.Verbose, $"Stream({FilePath}) {value} byte(s) at offset {pos} change:{_jobChange.Trace()}");
                return value;
            }

            /// <summary>
            /// The position is taken before the write, so the log shows the offset at which the
            /// bytes landed.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count)
            {
                var pos = _stream.Position;
                _stream.Write(buffer, offset, count);
                Log(TraceLevel.Verbose, $"Stream({FilePath}) {count} byte(s) at offset {pos} change:{_jobChange.Trace()}");
            }

            public override void Flush()
            {
                _stream.Flush();
            }

            /// <summary>
            /// The inner FileStream is closed only on explicit disposal, after a final log line
            /// naming the file and change.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);
                if (disposing)
                {
                    Log(TraceLevel.Verbose, $"Stream({FilePath}) change:{_jobChange.Trace()}");
                    _stream.Dispose();
                }
            }

            /// <summary>
            /// Forwards to the FileStream without a log line, as Flush does.
            /// </summary>
            public override Task FlushAsync(CancellationToken cancellationToken)
            {
                return _stream.FlushAsync(cancellationToken);
            }

            /// <summary>
            /// Overridden so async callers reach FileStream's own async writes instead of the base
            /// Stream implementation built on Write, while still logging each write.
            /// </summary>
            public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                var pos = _stream.Position;
                await _stream.WriteAsync(buffer, offset, count, cancellationToken).ConfigureAwait(false);
                Log(TraceLevel.Verbose, $"Stream({FilePath}) {count} byte(s) at offset {pos} change:{_jobChange.Trace()}");
            }

            /// <summary>
            /// As with Read, the starting offset is taken before the await and logged together with
            /// the byte count returned.
            /// </summary>
            public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                var pos = _stream.Position;
                var value = await _stream.ReadAsync(buffer, offset, count, cancellationToken).ConfigureAwait(false);
                Log(TraceLevel.Verbose, $"Stream({FilePath}) {value} byte(s) at offset {pos} change:{_jobChange.Trace()}");
                return value;
            }

            /// <summary>
            /// Logs through the endpoint's MultiPointSynchronizer with the "CMS(" prefix.
            /// Stream-level lines can then be filtered apart from ContentMover's "CM(" lines.
            /// </summary>
            private void Log(TraceLevel level, object value, [CallerMemberName] string methodName = null)
            {
                this._synchronizer.MultiPointSynchronizer.Log(level, $"CMS({_synchronizer.Identifier}):{value?.ToString()}", methodName);
            }
        }
    }
}
