using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ValviVan.Core.Utilities;

namespace ValviVan.Core.Synchronization;

/// <summary>
/// Represents a synchronized end point.
/// </summary>
public class EndPointSynchronizer : ISyncEntryComparer, IDisposable
{
	readonly ISyncEntryComparer _comparer;
	bool _disposedValue;
	readonly Timer? _eventsTimer;
	readonly ConcurrentList<SyncFileSystemEvent> _events;
	internal ISyncEventsSink? _eventSink;

	/// <summary>
	/// Initializes a new EndPointSynchronizer.
	/// </summary>
	///
	/// <param name="multipointSynchronizer">
	/// The parent synchronizer that manages operations between this end point and others.
	/// </param>
	///
	/// <param name="identifier">
	/// The unique identifier of this end point.
	/// </param>
	///
	/// <param name="fileSystem">
	/// A file system to synchronize.
	/// </param>
	///
	/// <param name="options">
	/// Optional EndPointSynchronizer options.
	/// </param>
	public EndPointSynchronizer(MultiPointSynchronizer multipointSynchronizer, string identifier, ISyncFileSystem fileSystem, EndPointSynchronizerOptions? options = null)
	{
		MultiPointSynchronizer = multipointSynchronizer ?? throw new ArgumentNullException(nameof(multipointSynchronizer));
		Identifier = identifier ?? throw new ArgumentNullException(nameof(identifier));
		FileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
		Options = options ?? new();
		// Without an explicit value, the priority is the parent's current end point count plus
		// one. For example, 2 gives 3.
		SynchronizationStatePriority = Options.SynchronizationStatePriority ?? (multipointSynchronizer.EndPoints.Count + 1);
		// A file system that implements ISyncEntryComparer replaces the built-in comparisons used
		// by UpdateState for moved, changed and content-changed detection.
		_comparer = FileSystem as ISyncEntryComparer ?? this;
		// Optional capabilities are found by casting. Null means the file system lacks that
		// capability, and callers test for it before use.
		FileSystemRead = FileSystem as ISyncFileSystemRead;
		FileSystemWrite = FileSystem as ISyncFileSystemWrite;
		FileSystemWriteAsync = FileSystem as ISyncFileSystemWriteAsync;
		FileSystemEvents = FileSystem as ISyncFileSystemEvents;
		FileSystemDestination = fileSystem as ISyncFileSystemDestination;
		FileSystemSynchronizationState = fileSystem as ISyncFileSystemSynchronizationState;
		FileSystemSynchronizationEventsSink = fileSystem as ISyncFileSystemSynchronizationEventsSink;
		EnableDirectContentAccess = Options.EnableDirectContentAccess;
		if (EnableDirectContentAccess)
		{
			// DirectContentAccess stays null unless the option is enabled, even if the file system
			// implements it.
			DirectContentAccess = FileSystem as IDirectContentAccess;
		}

		// Note: The MultiPointSynchronizer options may be overriden

		EventsGroupingTimeout = Options.EventsGroupingTimeout;
		// Zero or a negative value falls back to the parent synchronizer's setting; the same
		// applies to JobMaximumErrorCount.
		if (EventsGroupingTimeout <= 0)
		{
			EventsGroupingTimeout = MultiPointSynchronizer.EventsGroupingTimeout;
		}

		JobMaximumErrorCount = Options.JobMaximumErrorCount;
		if (JobMaximumErrorCount <= 0)
		{
			JobMaximumErrorCount = MultiPointSynchronizer.JobMaximumErrorCount;
		}
		ChecksEntryIdsUnicity = MultiPointSynchronizer.ChecksEntryIdsUnicity;

		// Events

		UploadsWaitForParents = Options.UploadsWaitForParents;
		ProcessEvents = Options.ProcessEvents;
		// _events and _eventsTimer exist only when the file system raises events. Both stay null
		// otherwise.
		if (FileSystemEvents is not null)
		{
			_events = new();
			// The timer is created without a due time, so it stays idle until OnFileSystemEvent
			// arms it.
			_eventsTimer = new(SendEvents);
			FileSystemEvents.Event += (s, e) => OnFileSystemEvent(e);
			if (Options.StartEventMonitoring)
			{
				StartEventMonitoring();
			}
		}

		// Log options

		Log(TraceLevel.Info, "Options.ClearState: " + Options.ClearState, ".ctor");
		Log(TraceLevel.Info, "Options.DontDisposeFileSystem: " + Options.DontDisposeFileSystem, ".ctor");
		Log(TraceLevel.Info, "Options.EnableDirectContentAccess: " + Options.EnableDirectContentAccess, ".ctor");
		Log(TraceLevel.Info, "Options.EventsGroupingTimeout: " + Options.EventsGroupingTimeout, ".ctor");
		Log(TraceLevel.Info, "Options.JobMaximumErrorCount: " + Options.JobMaximumErrorCount, ".ctor");
		Log(TraceLevel.Info, "Options.OrphanedEntriesMaximumLifetime: " + Options.OrphanedEntriesMaximumLifetime, ".ctor");
		Log(TraceLevel.Info, "Options.ProcessEvents: " + Options.ProcessEvents, ".ctor");
		Log(TraceLevel.Info, "Options.StartEventMonitoring: " + Options.StartEventMonitoring, ".ctor");
		Log(TraceLevel.Info, "Options.SynchronizationStatePriority: " + Options.SynchronizationStatePriority, ".ctor");
		Log(TraceLevel.Info, "Options.UploadsWaitForParents: " + Options.UploadsWaitForParents, ".ctor");
	}

	/// <summary>
	/// Gets the unique identifier of this end point.
	/// </summary>
	public string Identifier { get; }

	/// <summary>
	/// Gets a priority used when an entry is kept because it's the result of a conflict.
	/// A higher value means higher priority.
	/// </summary>
	public int SynchronizationStatePriority { get; }

	/// <summary>
	/// Gets the file system associated with this synchronized end point.
	/// </summary>
	public ISyncFileSystem FileSystem { get; }
	public ISyncFileSystemRead? FileSystemRead { get; }
	public ISyncFileSystemWrite? FileSystemWrite { get; }
	public ISyncFileSystemWriteAsync? FileSystemWriteAsync { get; }
	public ISyncFileSystemEvents? FileSystemEvents { get; }
	public ISyncFileSystemDestination? FileSystemDestination { get; }

	/// <summary>
	/// Gets an optional synchronization state of the file-system.
	/// </summary>
	public ISyncFileSystemSynchronizationState? FileSystemSynchronizationState { get; }

	public ISyncFileSystemSynchronizationEventsSink? FileSystemSynchronizationEventsSink { get; }

	public IDirectContentAccess? DirectContentAccess { get; }
	public virtual bool ChecksEntryIdsUnicity { get; }
	public virtual bool UploadsWaitForParents { get; }
	/// <summary>
	/// An upload is needed only when there is no direct content access and content is not loaded on
	/// demand.
	/// </summary>
	internal bool NeedsUpload => DirectContentAccess is null && !FileSystem.HasCapability(SyncFileSystemCapability.OnDemandContent);

	/// <summary>
	/// Gets the underlying state provider.
	/// </summary>
	public ISyncStateProvider StateProvider => MultiPointSynchronizer?.StateProvider!;

	/// <summary>
	/// Gets the parent MultipointSynchronizer.
	/// </summary>
	public MultiPointSynchronizer MultiPointSynchronizer { get; }
	public EndPointSynchronizerOptions Options { get; }
	public int EventsGroupingTimeout { get; }
	public int JobMaximumErrorCount { get; }
	public virtual bool ProcessEvents { get; set; }
	public virtual int PriorityAsSource { get; set; }
	public bool EnableDirectContentAccess { get; }

	/// <summary>
	/// Starts this end point synchronizer.
	/// </summary>
	public virtual void Start()
	{
	}

	/// <summary>
	/// Stops this end point synchronizer.
	/// </summary>
	public virtual void Stop()
	{
	}

	/// <summary>
	/// Starts events monitoring on this file system.
	/// </summary>
	public virtual void StartEventMonitoring()
	{
		FileSystemEvents?.StartEventMonitoring();
	}

	/// <summary>
	/// Stops events monitoring on this file system.
	/// </summary>
	public virtual void StopEventMonitoring()
	{
		FileSystemEvents?.StopEventMonitoring();
	}

	/// <summary>
	/// Logs the specified text. Redirects to MultiPointSynchronizer.Log.
	/// </summary>
	public virtual void Log(TraceLevel level, object? value, [CallerMemberName] string? methodName = null)
	{
		MultiPointSynchronizer.Log(level, "EPS(" + Identifier + "):" + value?.ToString(), methodName);
	}

	protected virtual StateEvent NewStateEvent(StateSyncEntry entry, StateSyncEntry? oldEntry = null, SyncFileSystemEvent? @event = null)
	{
		return new(entry, oldEntry, @event);
	}

	protected virtual StateDiff NewStateDiff(IReadOnlyList<StateEvent> createdEntries, IReadOnlyList<StateEvent> movedEntries,
		IReadOnlyList<StateEvent> changedEntries, IReadOnlyList<StateEvent> contentChangedEntries, IReadOnlyList<StateEvent> deletedEntries)
	{
		return new(createdEntries, movedEntries, changedEntries, contentChangedEntries, deletedEntries);
	}

	/// <summary>
	/// Updates the sync state.
	/// </summary>
	public virtual void UpdateState(string parentId, IReadOnlyList<SyncFileSystemEvent> sortedEvents, SyncEnumerateEntriesOptions? options = null)
	{
		if (parentId is null)
		{
			throw new ArgumentNullException(nameof(parentId));
		}
		if (sortedEvents is null)
		{
			throw new ArgumentNullException(nameof(sortedEvents));
		}

		// Does this end point support state retrieval?

		if (FileSystemRead is null)
		{
			// An end point without ISyncFileSystemRead has nothing to compare and returns
			// silently.
			return;
		}

		MultiPointSynchronizer.CheckStateReadOnly();
		options = options ?? new();
		Log(TraceLevel.Verbose, "Updating state. ParentId:" + parentId + " Events:" + sortedEvents.Count, nameof(UpdateState));
		// This throws SYN0001 when the end point is not connected to a sink, before any state is
		// read.
		var evtSink = CheckEventSink(true)!;

		// Enumerate existing state event entries

		Dictionary<string, StateSyncEntry> existingEntriesMap = [];
		foreach (var existingEntry in StateProvider.EnumerateEntries(this, parentId, options))
		{
			if (options.CancellationToken.IsCancellationRequested)
			{
				return;
			}
			if (!MultiPointSynchronizer.IsValidEntry(existingEntry))
			{
				Log(TraceLevel.Warning, "State entry " + existingEntry.Trace() + " is invalid and was discarded.", nameof(UpdateState));
				continue;
			}
			// Temporary entries are kept out of the state map, so they can never be reported as
			// deleted.
			if (MultiPointSynchronizer.ContentMover.IsTemporaryFile(existingEntry.FileName))
			{
				Log(TraceLevel.Warning, "State entry " + existingEntry.Trace() + " is temporary and was discarded.", nameof(UpdateState));
				continue;
			}
			// Add throws if the state provider returns the same id twice.
			existingEntriesMap.Add(existingEntry.Id, existingEntry);
		}

		// Enumerate file system entries

		List<StateSyncEntry> temporaryEntries = [];
		HashSet<string> conflicts = [];
		Dictionary<string, StateSyncEntry> newEntriesMap = [];
		Dictionary<string, string> nameMap = new(StringComparer.OrdinalIgnoreCase); // "parentId\0name" to newEntryId
		IReadOnlyList<StateSyncEntry> entries;
		try
		{
			// This call reads the whole child list here, so enumeration failures surface inside
			// this try.
			entries = EnumerateChildEntries(parentId, options);
		}
		catch (Exception e)
		{
			Log(TraceLevel.Error, "EnumerateChildEntries has raised an error (retrying when idle): " + e, nameof(UpdateState));
			// The same update is scheduled for idle time and the error is still rethrown to the
			// caller.
			MultiPointSynchronizer!.RunWhenIdle(() => UpdateState(parentId, sortedEvents, options), "UpdateState►" + Identifier + "►" + parentId);
			throw;
		}
		// Jobs are read once. Temporary files are queued for deletion only when no job exists at
		// all, since jobs may still reference them.
		bool hasJobs = StateProvider.EnumerateJobs().Any();
		foreach (var entry in entries)
		{
			if (options.CancellationToken.IsCancellationRequested)
			{
				return;
			}
			if (!MultiPointSynchronizer.IsValidEntry(entry))
			{
				Log(TraceLevel.Warning, "FileSystem entry " + entry.Trace() + " is invalid and was discarded.", nameof(UpdateState));
			}
			else if (MultiPointSynchronizer.ContentMover.IsTemporaryFile(entry.FileName))
			{
				Log(TraceLevel.Warning, "FileSystem entry " + entry.Trace() + " is temporary and was discarded.", nameof(UpdateState));
				if (!hasJobs)
				{
					temporaryEntries.Add(entry);
				}
			}
			else
			{
				Log(TraceLevel.Verbose, "FileSystem entry " + entry.Trace(), nameof(UpdateState));
				// The separator '\0' keeps parent and name apart, so ("a", "bc") and ("ab", "c")
				// give different keys. The map ignores case, so "File.txt" and "file.txt" under
				// one parent count as the same name.
				string key = entry.ParentId + '\0' + entry.Name;
				// On a name clash, the first entry is removed and both ids are marked as
				// conflicts. The key stays in nameMap, so a third entry with that name is also
				// discarded.
				if (nameMap.TryGetValue(key, out string? existingEntryId))
				{
					Log(TraceLevel.Warning, "FileSystem entry " + entry.Trace() + " has the same name '" + entry.Name + "' as entry with id '"
						+ existingEntryId + "'. All entries with this name in the parent id '" + entry.ParentId + "' have been discarded, as only one entry with a given name can exist in a given folder.",
						nameof(UpdateState));
					// Only the entry added first is in newEntriesMap. The current entry was never
					// added, so removing the first leaves neither of them in the diff.
					newEntriesMap.Remove(existingEntryId);
					conflicts.Add(entry.Id);
					conflicts.Add(existingEntryId);
					existingEntriesMap.Remove(entry.Id);
					existingEntriesMap.Remove(existingEntryId);
				}
				else
				{
					nameMap[key] = entry.Id;
					newEntriesMap.Add(entry.Id, entry);
				}
			}
		}
		nameMap.Clear();

		// Process the diff

		List<StateEvent> createdEntries = [], movedEntries = [], changedEntries = [], contentChangedEntries = [];

		// Detect created, moved, changed entries. A move is either explicit (System/File event available with old path) or implicit
		// (parent id differences).

		foreach (KeyValuePair<string, StateSyncEntry> newEntryKeyValue in newEntriesMap)
		{
			if (options.CancellationToken.IsCancellationRequested)
			{
				return;
			}

			// Is it a conflicting entry?

			if (conflicts.Contains(newEntryKeyValue.Key))
			{
				// An id recorded as a name conflict is dropped from the state map here as well, so
				// this loop reports nothing for it.
				existingEntriesMap.Remove(newEntryKeyValue.Key);
				continue;
			}

			// It's not a conflicting entry. This means that the new entry can have a different name that the state one.

			StateSyncEntry? newEntry = newEntryKeyValue.Value;
			if (!existingEntriesMap.TryGetValue(newEntryKeyValue.Key, out StateSyncEntry? existingEntry))
			{
				// No state entry exists for this id. A Moved event for it turns it into a move
				// from the event's old entry, unless a Created event for the same id is at or
				// before that move. In that case the item was new within this batch and is
				// reported as created.
				SyncFileSystemEvent? movedEvent = sortedEvents.FirstOrDefault(e =>
					e.Type == SyncFileSystemEventType.Moved && e.Entry.Id == newEntryKeyValue.Key);
				if (movedEvent is not null)
				{
					SyncFileSystemEvent? createdEvent = sortedEvents.FirstOrDefault(e =>
						e.Type == SyncFileSystemEventType.Created && e.Entry.Id == newEntryKeyValue.Key && e.EventTime <= movedEvent.EventTime);
					if (createdEvent is null)
					{
						movedEntries.Add(NewStateEvent(newEntry, movedEvent.OldEntry, movedEvent));
					}
					else
					{
						createdEntries.Add(NewStateEvent(newEntry));
					}
				}
				else
				{
					createdEntries.Add(NewStateEvent(newEntry));
				}
			}
			else
			{
				existingEntriesMap.Remove(newEntryKeyValue.Key);
				// The checks use else-if, so an entry that moved and also changed content is
				// reported only as moved in this pass.
				if (HasEntryMoved(existingEntry, newEntry))
				{
					movedEntries.Add(NewStateEvent(newEntry, existingEntry));
				}
				else if (HasEntryContentChanged(existingEntry, newEntry))
				{
					contentChangedEntries.Add(NewStateEvent(newEntry));
				}
				else if (HasEntryChanged(existingEntry, newEntry))
				{
					changedEntries.Add(NewStateEvent(newEntry));
				}
			}
		}
		Log(TraceLevel.Verbose, "Phase #1"
			+ " Created:" + createdEntries.Count
			+ " Moved:" + movedEntries.Count
			+ " Changed:" + changedEntries.Count
			+ " ContentChanged:" + contentChangedEntries.Count
			+ " Deleted:" + existingEntriesMap.Count
			+ " Conflict:" + conflicts.Count
			, nameof(UpdateState));

		// Do the (Deleted,Created) transformation to (Moved)?
		if (createdEntries.Count == 0 && movedEntries.Count == 0 && changedEntries.Count == 0 && contentChangedEntries.Count == 0 && existingEntriesMap.Count == 0)
		{
			// Nothing differs from the state, so no transaction is opened; only the temporary-file
			// cleanup runs.
			_ = DeleteStaleTemporaryEntriesAsync(temporaryEntries, options.CancellationToken);
			return;
		}
		bool hasEvents = false;
		if (existingEntriesMap.Count > 0)
		{
			if (createdEntries.Count > 0)
			{
				// This turns a (Deleted, Created) pair into one Moved when a Moved event links
				// them. Example: the state has id A, the enumeration shows id B, and a Moved event
				// goes from A to B. Then A leaves the deletions, B leaves the creations, and one
				// move A to B is added.
				foreach (SyncFileSystemEvent movedEvent in sortedEvents.Where(e => e.Type == SyncFileSystemEventType.Moved))
				{
					if (options.CancellationToken.IsCancellationRequested)
					{
						return;
					}
					if (existingEntriesMap.TryGetValue(movedEvent.OldEntry!.Id, out StateSyncEntry? deletedEntry))
					{
						int createdIndex = createdEntries.FindIndex(e => e.Entry.Id == movedEvent.Entry.Id);
						if (createdIndex >= 0)
						{
							createdEntries.RemoveAt(createdIndex);
							existingEntriesMap.Remove(movedEvent.OldEntry.Id);
							movedEntries.Add(NewStateEvent(movedEvent.Entry, movedEvent.OldEntry));
							Log(TraceLevel.Warning, "Converted (Deleted,Created) into Moved event:" + movedEvent, nameof(UpdateState));
							hasEvents = true;
						}
					}
				}
			}

			// Remove moved

			foreach (SyncFileSystemEvent movedEvent in sortedEvents.Where(e => e.Type == SyncFileSystemEventType.Moved))
			{
				// Every id named by a Moved event, old or new, is removed from the deletion
				// candidates, even when no conversion happened above. This runs only when deletion
				// candidates exist.
				if (movedEvent.OldEntry is not null)
				{
					existingEntriesMap.Remove(movedEvent.OldEntry.Id);
				}
				existingEntriesMap.Remove(movedEvent.Entry.Id);
			}
		}

		if (hasEvents)
		{
			Log(TraceLevel.Verbose, "Phase #2"
				+ " Created:" + createdEntries.Count
				+ " Moved:" + movedEntries.Count
				+ " Changed:" + changedEntries.Count
				+ " ContentChanged:" + contentChangedEntries.Count
				+ " Deleted:" + existingEntriesMap.Count
				, nameof(UpdateState));
		}

		// Detect deleted entries by checking them against known events. The file can have been renamed (may even have the same name than another file), etc.
		// It actually cannot be assumed that the events match the initial/final entry (the event may not be the entry: file rename during state retrieval, etc.)!

		List<StateEvent> deletedEntries = [];
		List<string> toRemove = [];
		foreach (KeyValuePair<string, StateSyncEntry> kv in existingEntriesMap)
		{
			if (options.CancellationToken.IsCancellationRequested)
			{
				return;
			}
			// Only the name is compared, case-insensitively, against every enumerated entry,
			// whatever its parent.
			StateSyncEntry? newEntryWithSameName = newEntriesMap.Values.FirstOrDefault(v => Conversions.EqualsIgnoreCase(v.Name, kv.Value.Name));
			if (newEntryWithSameName is not null)
			{
				toRemove.Add(kv.Key);
				// The same name with a different id is treated as a replacement. Events are
				// emitted for a delete of the old id, a create of the new one, and a
				// ContentChanged or Changed when the comparers see a difference. All of these
				// events carry DateTime.Now as their time.
				if (newEntryWithSameName.Id != kv.Key)
				{
					// In this case we must create a delete event for kv.Value. The client will have to apply the event then the creation event.

					Log(TraceLevel.Warning, "Remove entry " + kv.Value.Trace() + " from deleted because it's still present in the file system but it's id has changed.", nameof(UpdateState));
					var ev2 = NewStateEvent(kv.Value);
					ev2.Event = new(SyncFileSystemEventType.Deleted, DateTime.Now, kv.Value);
					deletedEntries.Add(ev2);

					// Since the state entry is saved with the new id, even it's basically a move, we need to remove the "moved change" it places it
					// in "created" and if the content has changed in ContentChange or if just the LastAccessTime has changed in "Changed".
					// We can't rely on LastAccessTime changes because the file system may not even deliver the event and does not return it when getting the state entry.

					var ev = NewStateEvent(newEntryWithSameName);
					ev.Event = new(SyncFileSystemEventType.Created, DateTime.Now, newEntryWithSameName);
					createdEntries.Add(ev);
					if (HasEntryContentChanged(kv.Value, newEntryWithSameName))
					{
						ev = NewStateEvent(newEntryWithSameName);
						ev.Event = new(SyncFileSystemEventType.ContentChanged, DateTime.Now, newEntryWithSameName);
						contentChangedEntries.Add(ev);
					}
					else if (HasEntryChanged(kv.Value, newEntryWithSameName))
					{
						ev = NewStateEvent(newEntryWithSameName);
						ev.Event = new(SyncFileSystemEventType.Changed, DateTime.Now, newEntryWithSameName);
						changedEntries.Add(ev);
					}

					// Remove the previously created entry if the id has been reused

					var existingEntryWithSameId = StateProvider.GetEntry(this, kv.Key);
					// The old id is removed from the state only when it still sits under the
					// parent being updated.
					if (existingEntryWithSameId is not null && existingEntryWithSameId.ParentId == parentId)
					{
						StateProvider.DeleteEntries(this, kv.Key);
					}
				}
				continue;
			}
			string filePath = GetEntryFilePath(kv.Value)!;
			if (filePath is not null)
			{
				// Another state entry already holds this path under a different id, so the old id
				// is dropped from the state and from the deletions. There is no continue here, so
				// the created-entry check below can add the same id to toRemove again. Removing a
				// missing key later is harmless.
				StateSyncEntry? entryWithSamePathAndDifferentId = StateProvider.GetEntryByFilePath(this, filePath);
				if (entryWithSamePathAndDifferentId is not null && entryWithSamePathAndDifferentId.Id != kv.Key)
				{
					Log(TraceLevel.Warning, "Remove entry " + kv.Value.Trace() + " from deleted because id has in fact changed.", nameof(UpdateState));
					toRemove.Add(kv.Key);
					StateProvider.DeleteEntries(this, kv.Key);
				}

				// Also detect if there are Created events or State entries with the same path but with different Ids (since the Id changes ignoring the
				// events is risky and can result in invalid states)

				StateEvent? sameEvent = GetWithSamePathAndDifferentId(createdEntries, kv.Key, filePath);
				// A created entry at the same path under another id also cancels the deletion.
				// Otherwise the same path would be reported as both deleted and created.
				if (sameEvent is not null)
				{
					Log(TraceLevel.Warning, "Remove entry " + kv.Value.Trace() + " from deleted because there is at least one other event/entry with the same path and a different id: " + sameEvent.Entry.Trace() + ".",
						nameof(UpdateState));
					toRemove.Add(kv.Key);
					StateProvider.DeleteEntries(this, kv.Key);
					continue;
				}
			}
		}
		// Removal is deferred to here because a Dictionary cannot be modified while it is being
		// enumerated.
		foreach (string id in toRemove)
		{
			if (options.CancellationToken.IsCancellationRequested)
			{
				return;
			}
			existingEntriesMap.Remove(id);
		}
		if (toRemove.Count > 0)
		{
			Log(TraceLevel.Verbose, "Phase 3"
				+ " Created:" + createdEntries.Count
				+ " Moved:" + movedEntries.Count
				+ " Changed:" + changedEntries.Count
				+ " ContentChanged:" + contentChangedEntries.Count
				+ " Deleted:" + existingEntriesMap.Count
				, nameof(UpdateState));
		}

		// We probably need to sort them all, because it's possible to child events before parent events.

		bool hasMatchingEvents = false; // Flag to reduce sort overhead

		// Details the "Created With Events"

		foreach (StateEvent stateEvent in createdEntries.Where(e => e.Event is null))
		{
			if (options.CancellationToken.IsCancellationRequested)
			{
				return;
			}
			// When several raw events match one state event, the last match in sortedEvents wins.
			foreach (SyncFileSystemEvent fileSystemEvent in sortedEvents.Where(e => e.Type == SyncFileSystemEventType.Created))
			{
				if (fileSystemEvent.Entry.Id == stateEvent.Entry.Id)
				{
					stateEvent.Event = fileSystemEvent;
					hasMatchingEvents = true;
				}
			}
		}
		hasMatchingEvents = false;

		// Detail the "Moved With Events"

		foreach (StateEvent stateEvent in movedEntries.Where(e => e.Event is null))
		{
			if (options.CancellationToken.IsCancellationRequested)
			{
				return;
			}
			foreach (SyncFileSystemEvent fileSystemEvent in sortedEvents.Where(e => e.Type == SyncFileSystemEventType.Moved))
			{
				// A moved state event matches a raw event only when both the new id and the old id
				// agree.
				if (fileSystemEvent.Entry.Id == stateEvent.Entry.Id && fileSystemEvent.OldEntry!.Id == stateEvent.OldEntry!.Id)
				{
					stateEvent.Event = fileSystemEvent;
					hasMatchingEvents = true;
				}
			}
		}
		if (hasMatchingEvents)
		{
			movedEntries.Sort();
		}
		hasMatchingEvents = false;

		// Detail the "Changed With Events"

		foreach (StateEvent stateEvent in changedEntries.Where(e => e.Event is null))
		{
			if (options.CancellationToken.IsCancellationRequested)
			{
				return;
			}
			foreach (SyncFileSystemEvent fileSystemEvent in sortedEvents.Where(e => e.Type == SyncFileSystemEventType.Changed))
			{
				if (fileSystemEvent.Entry.Id == stateEvent.Entry.Id)
				{
					stateEvent.Event = fileSystemEvent;
					hasMatchingEvents = true;
				}
			}
		}
		if (hasMatchingEvents)
		{
			if (options.CancellationToken.IsCancellationRequested)
			{
				return;
			}
			changedEntries.Sort();
		}
		hasMatchingEvents = false;

		// Detail the "ContentChanged With Events"

		foreach (StateEvent stateEvent in contentChangedEntries.Where(e => e.Event is null))
		{
			if (options.CancellationToken.IsCancellationRequested)
			{
				return;
			}
			foreach (SyncFileSystemEvent fileSystemEvent in sortedEvents.Where(e => e.Type == SyncFileSystemEventType.ContentChanged))
			{
				if (fileSystemEvent.Entry.Id == stateEvent.Entry.Id)
				{
					stateEvent.Event = fileSystemEvent;
					hasMatchingEvents = true;
				}
			}
		}
		if (hasMatchingEvents)
		{
			if (options.CancellationToken.IsCancellationRequested)
			{
				return;
			}
			contentChangedEntries.Sort();
		}
		hasMatchingEvents = false;

		// Detail the "Deleted With Events".

		List<StateEvent> deletedEntries2 = existingEntriesMap.Values.Select(e => NewStateEvent(e)).ToList();
		// Whatever is still in the state map at this point was not found on the file system and
		// becomes a deletion.
		foreach (StateEvent stateEvent in deletedEntries2.Where(e => e.Event is null))
		{
			if (options.CancellationToken.IsCancellationRequested)
			{
				return;
			}
			foreach (SyncFileSystemEvent fileSystemEvent in sortedEvents.Where(e => e.Type == SyncFileSystemEventType.Deleted))
			{
				if (fileSystemEvent.Entry.Id == stateEvent.Entry.Id)
				{
					stateEvent.Event = fileSystemEvent;
					hasMatchingEvents = true;
				}
			}
		}
		// The replacement deletions built earlier are appended here. The sort is forced so that
		// they take their place among the other deletions.
		if (deletedEntries.Count > 0)
		{
			deletedEntries2.AddRange(deletedEntries);
			hasMatchingEvents = true;
		}
		if (hasMatchingEvents)
		{
			if (options.CancellationToken.IsCancellationRequested)
			{
				return;
			}
			deletedEntries2.Sort();
		}

		// Apply

		StateDiff diff = NewStateDiff(createdEntries, movedEntries, changedEntries, contentChangedEntries, deletedEntries2);
		// NewStateDiff is virtual, and an override returning null is rejected.
		if (diff is null)
		{
			throw new InvalidOperationException();
		}
		if (options.CancellationToken.IsCancellationRequested)
		{
			return;
		}
		// The whole diff is written in one state transaction; see TransactedSaveStateDiff.
		TransactedSaveStateDiff(evtSink, diff);
		// Stale temporary files are deleted only after the diff is saved. The task is not awaited,
		// so its errors do not reach this caller. A cancelled run returns earlier and skips the
		// cleanup.
		_ = DeleteStaleTemporaryEntriesAsync(temporaryEntries, options.CancellationToken);
	}

	protected virtual async Task DeleteStaleTemporaryEntriesAsync(IEnumerable<StateSyncEntry> entries, CancellationToken cancellationToken)
	{
		// Because the method is async, this check and any later error surface through the returned
		// task.
		MultiPointSynchronizer.CheckStateReadOnly();
		if (entries is null)
		{
			return;
		}
		SyncDeleteEntryOptions options = new()
		{
			CancellationToken = cancellationToken
		};
		// Deletion through ISyncFileSystemWrite runs whenever that interface is present,
		// independently of the async branch below.
		if (FileSystemWrite is not null)
		{
			var context = MultiPointSynchronizer.NewContext(this) ?? throw new InvalidOperationException();
			foreach (var entry in entries)
			{
				if (cancellationToken.IsCancellationRequested)
				{
					return;
				}
				Log(TraceLevel.Warning, "Deleting state temporary entry " + entry.Trace() + ".", nameof(DeleteStaleTemporaryEntriesAsync));
				// This call is not wrapped in SafeCall, so an exception stops the loop and faults
				// the returned task.
				FileSystemWrite.DeleteEntry(context, entry, options);
			}
		}
		if (FileSystemWriteAsync is not null)
		{
			var context = MultiPointSynchronizer.NewContext(this) ?? throw new InvalidOperationException();
			foreach (var entry in entries)
			{
				if (cancellationToken.IsCancellationRequested)
				{
					return;
				}
				Log(TraceLevel.Warning, "Deleting state temporary entry " + entry.Trace() + ".", nameof(DeleteStaleTemporaryEntriesAsync));
				await MultiPointSynchronizer.SafeCallAsync(context, FileSystemWriteAsync.DeleteEntryAsync(context, entry, options), nameof(DeleteStaleTemporaryEntriesAsync)).ConfigureAwait(false);
			}
		}
	}

	public string? GetEntryFilePath(StateSyncEntry entry)
	{
		if (entry is null)
		{
			throw new ArgumentNullException(nameof(entry));
		}
		if (entry.ParentId is null)
		{
			// The root has no parent id and cannot be used here.
			throw new ArgumentException(null, nameof(entry));
		}
		string fileName = entry.FileName;
		// Null means the parent is unknown to the state. Otherwise the result is the parent's path
		// plus the file name, for example "docs" and "a.txt" giving "docs\a.txt".
		string? path = StateProvider.GetEntryFilePath(this, entry.ParentId);
		if (path is null)
		{
			return null;
		}
		return Path.Combine(path, fileName);
	}

	public IEnumerable<StateEntry> EnumerateStateEntries(string? parentEntryId)
	{
		// ToDictionary throws if the provider returns an id twice. The loop runs lazily, when the
		// caller enumerates.
		var dic = StateProvider.EnumerateEntries(this, parentEntryId).ToDictionary(e => e.Id);
		foreach (var kv in dic)
		{
			string? filePath = "";
			string path = kv.Key;
			// The path is rebuilt by walking parents inside this same result set. If the chain
			// leaves the set before the root, the path is null. Example: A is "x" under the root
			// and B is "y" under A, so B's path is "x\y" and A's is "x".
			while (FileSystem.RootId != path)
			{
				if (!dic.TryGetValue(path, out var entry))
				{
					filePath = null;
					break;
				}
				filePath = Path.Combine(entry.FileName, filePath);
				path = entry.ParentId!;
			}
			yield return new(this, kv.Value, filePath);
		}
	}

	StateEvent? GetWithSamePathAndDifferentId(List<StateEvent> list, string id, string path)
	{
		string name = Path.GetFileName(path);
		// The cheap name check runs before the full path is computed, and both comparisons ignore
		// case.
		foreach (var e in list.Where(e => e.Entry.Id != id && Conversions.EqualsIgnoreCase(e.Entry.Name, name)))
		{
			if (Conversions.EqualsIgnoreCase(GetEntryFilePath(e.Entry), path))
			{
				return e;
			}
		}
		return null;
	}

	/// <summary>
	/// Gets an entry by name.
	/// </summary>
	public StateSyncEntry? GetEntryByName(string parentEntryId, string name)
	{
		// Check the state.

		if (parentEntryId is null)
		{
			throw new ArgumentNullException(nameof(parentEntryId));
		}
		if (name is null)
		{
			throw new ArgumentNullException(nameof(name));
		}
		// State providers that implement ISyncStateProvider2 answer directly. Otherwise all
		// children are scanned, with names compared ignoring case.
		if (StateProvider is ISyncStateProvider2 sp2)
		{
			return sp2.GetEntryByName(this, parentEntryId, name);
		}
		return StateProvider.EnumerateEntries(this, parentEntryId).FirstOrDefault(e => Conversions.EqualsIgnoreCase(e.Name, name));
	}

	/// <summary>
	/// Enumerates the jobs matching this end point. This is a helper wrapper around StateProvider.EnumerateJobs using EventEndPointIdentifier.
	/// </summary>
	public IEnumerable<StateSyncJob> EnumerateJobs()
	{
		if (StateProvider is ISyncStateProvider2 sp2)
		{
			return sp2.EnumerateJobsByEndPoint(this);
		}
		// Without ISyncStateProvider2, all jobs are filtered here, with end point identifiers
		// compared ignoring case.
		return StateProvider.EnumerateJobs().Where(ep => Conversions.EqualsIgnoreCase(ep.EventEndPointIdentifier, Identifier));
	}

	/// <summary>
	/// Enumerates the changes matching this end point and optional file path. This is a helper wrapper around StateProvider.EnumerateChanges
	/// using EventEndPointIdentifier and FilePath.
	/// </summary>
	public IEnumerable<StateSyncChange> EnumerateChanges(string? filePath)
	{
		if (StateProvider is ISyncStateProvider2 sp2)
		{
			return sp2.EnumerateChanges(this, filePath);
		}
		// A null or whitespace path returns every change of this end point.
		if (string.IsNullOrWhiteSpace(filePath))
		{
			return StateProvider.EnumerateChanges().Where(ep => Conversions.EqualsIgnoreCase(ep.EventEndPointIdentifier, Identifier));
		}
		return StateProvider.EnumerateChanges().Where(ep => Conversions.EqualsIgnoreCase(ep.EventEndPointIdentifier, Identifier) && Conversions.EqualsIgnoreCase(ep.FilePath, filePath));
	}

	/// <summary>
	/// Returns true if an entry with this relative file path is synchronized.
	/// If possible uses the file system synchronization state (ISyncFileSystemSynchronizationState), otherwise if
	/// the entry is not known or if there are changes relevant for it returns false.
	/// </summary>
	public virtual bool IsSynchronized(string localRelativePath)
	{
		if (localRelativePath is null)
		{
			throw new ArgumentNullException(nameof(localRelativePath));
		}
		if (Path.IsPathRooted(localRelativePath))
		{
			throw new ArgumentException(null, nameof(localRelativePath));
		}
		// A synchronization state from the file system takes precedence over the checks below.
		bool? isSync = FileSystemSynchronizationState?.IsSynchronized(localRelativePath);
		if (isSync.HasValue)
		{
			return isSync.Value;
		}
		// An unknown path is never synchronized. An empty path resolves to the root and is always
		// known.
		var id = GetEntryIdByFilePath(localRelativePath);
		if (id is null)
		{
			return false;
		}
		// With no jobs at all, every known path counts as synchronized.
		var sjobs = EnumerateJobs().ToArray();
		if (sjobs.Length == 0)
		{
			return true;
		}
		foreach (var job in sjobs)
		{
			var sjob = new SyncJob(this, job);
			// Only an exact path match blocks, compared ignoring case; changes to children do not
			// affect the result.
			if (sjob.AllChanges.Any(c => Conversions.EqualsIgnoreCase(c.Change.FilePath, localRelativePath)))
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Adds a local sync change and sends it to the event sink.
	/// </summary>
	protected internal virtual StateSyncChange? AddSyncChange(SyncFileSystemEventType type, StateSyncEntry entry, StateSyncEntry? oldEntry = null, SyncFileSystemEvent? @event = null, string? filePath = null)
	{
		if (entry is null)
		{
			throw new ArgumentNullException(nameof(entry));
		}
		MultiPointSynchronizer.CheckStateReadOnly();
		var sink = CheckEventSink(true)!;
		var evt = NewStateEvent(entry, oldEntry, @event);
		if (evt is null)
		{
			throw new InvalidOperationException();
		}
		var change = ToChange(type, evt, filePath);
		if (change is null)
		{
			return null;
		}
		// The entry is not saved here; the change is only sent to the sink, and a veto returns
		// null.
		if (!SinkOnChange(sink, change, evt, false))
		{
			return null;
		}
		return change;
	}

	/// <summary>
	/// Converts a state event into a sync change. May not save the optional state entry.
	/// May return null if the file path cannot be computed.
	/// </summary>
	/// <param name="type">The future change type.</param>
	/// <param name="stateEvent">The state event.</param>
	/// <param name="filePath">An optional file path. It avoids to compute the path (with potential parent id not found, etc.).</param>
	protected virtual StateSyncChange? ToChange(SyncFileSystemEventType type, StateEvent stateEvent, string? filePath = null)
	{
		if (stateEvent is null)
		{
			throw new ArgumentNullException(nameof(stateEvent));
		}
		var entry = stateEvent.Entry;
		StateSyncChange newSyncChange = new();
		// The raw event time is preferred over the state event's own time.
		if (stateEvent.Event is not null)
		{
			newSyncChange.EventTime = stateEvent.Event.EventTime;
		}
		else
		{
			newSyncChange.EventTime = stateEvent.EventTime;
		}
		if (filePath is null)
		{
			newSyncChange.FilePath = GetEntryFilePath(entry);
			if (newSyncChange.FilePath is null)
			{
				// Example: with a lifetime of 10 minutes and the last job created 15 minutes ago,
				// the orphan is deleted only if no job exists. Either way, no change is produced.
				TimeSpan delta = DateTime.Now - MultiPointSynchronizer.LastJobCreationDate;
				if (delta > Options.OrphanedEntriesMaximumLifetime && !StateProvider.EnumerateJobs().Any())
				{
					Log(TraceLevel.Error, "State event cannot be converted to sync change. Cannot determine file path for entry " + entry.Trace(true)
						+ ". Parent id '" + entry.ParentId + "' was not found. Delta since last job creation: " + delta + ". Deleting orphaned entry.", nameof(ToChange));
					DeleteOrphanedEntry(entry.Id);
				}
				else
				{
					Log(TraceLevel.Error, "State event cannot be converted to sync change. Cannot determine file path for entry " + entry.Trace(true)
						+ ". Parent id '" + entry.ParentId + "' was not found. Delta since last job creation: " + delta + ".", nameof(ToChange));
				}

				// The change cannot be converted

				return null;
			}
		}
		else
		{
			newSyncChange.FilePath = filePath;
		}
		newSyncChange.EntryId = entry.Id;
		newSyncChange.ParentEntryId = entry.ParentId;
		newSyncChange.EventType = type;
		newSyncChange.Attributes = entry.Attributes;
		newSyncChange.CreationTime = entry.CreationTime;
		newSyncChange.ContentVersion = entry.ContentVersion;
		newSyncChange.LastWriteTime = entry.LastWriteTime;
		newSyncChange.Size = entry.Size;
		return newSyncChange;
	}

	/// <summary>
	/// Deletes any local "orphaned" entry.
	/// </summary>
	protected virtual void DeleteOrphanedEntry(string entryId)
	{
		if (entryId is null)
		{
			throw new ArgumentNullException(nameof(entryId));
		}
		StateProvider.DeleteEntries(this, entryId);
	}

	/// <summary>
	/// Saves creation changes by trying to save them end to end. It means that the created entries are saved by hierarchy.
	/// Therefore there are at least N sinking passes, where N is the maximum hierarchy depth to save. Entries whose segments
	/// cannot be computed are not saved (returned in the pending list) and will be retried later, with more calls to the synchronizer.
	/// </summary>
	/// <param name="sink">The event sink.</param>
	/// <param name="created">The creation events.</param>
	/// <param name="pending">Output entries that were not added to the sink.</param>
	/// <returns>The number of saved entries.</returns>
	int SaveCreated(ISyncEventsSink sink, IEnumerable<StateEvent> created, List<StateEvent> pending)
	{
		int savedCount = 0;
		foreach (var newEntry in created)
		{
			var syncEvt = ToChange(SyncFileSystemEventType.Created, newEntry);
			if (syncEvt is null)
			{
				pending.Add(newEntry);
				continue;
			}
			if (!SinkOnChange(sink, syncEvt, newEntry, true))
			{
				// A vetoed change is neither counted as saved nor put back in the pending list, so
				// the pass loop drops it.
				continue;
			}
			savedCount++;
		}
		return savedCount;
	}

	bool SinkOnChange(ISyncEventsSink sink, StateSyncChange change, StateEvent @event, bool saveEntry)
	{
		// The entry must be saved before calling the sink because in ChangeSink it may
		// call GetEntryFilePath and will reconstruct file paths based on potentially
		// false file paths. This happens with a file-system such as MemoryFileSystem
		// that uses Ids completely unrelated to the path.

		if (saveEntry)
		{
			// Entries are saved before the sink runs, and before the OnSavingChange veto. A vetoed
			// change therefore still leaves its entry saved in the state.
			SaveEntry(@event.Entry);
		}
		var context = MultiPointSynchronizer.NewContext(this) ?? throw new InvalidOperationException();
		// OnSavingChange can stop the change. A false result from the guarded call means the sink
		// never sees it.
		if (FileSystemSynchronizationEventsSink is not null && !MultiPointSynchronizer.SafeCall(context, () => FileSystemSynchronizationEventsSink.OnSavingChange(change, @event), nameof(SinkOnChange)))
		{
			return false;
		}
		sink.OnChange(change);
		if (FileSystemSynchronizationEventsSink is not null)
		{
			// The result of OnSavedChange is ignored, because the change was already sent.
			MultiPointSynchronizer.SafeCall(context, () => FileSystemSynchronizationEventsSink.OnSavedChange(change, @event), nameof(SinkOnChange));
		}
		return true;
	}

	void SaveCreated(ISyncEventsSink sink, IReadOnlyList<StateEvent> createdEntries)
	{
		IEnumerable<StateEvent> pending = createdEntries;
		int prevPendingCount = createdEntries.Count;

		// Entries are saved in passes. Each pass saves the entries whose parent path can be
		// resolved, which makes their children resolvable in the next pass. Example: with input
		// order c, B, A for A, A/B and A/B/c, pass 1 saves A, pass 2 saves B and pass 3 saves c.
		if (prevPendingCount > 0)
		{
			while (true)
			{
				List<StateEvent> newPending = [];
				int savedCount = SaveCreated(sink, pending, newPending);
				if (newPending.Count == 0)
				{
					break;
				}
				// This is the stall rule: stop when a pass saved nothing and left the same number
				// pending. Otherwise each pass shrinks the pending set, so the loop always ends.
				if (savedCount == 0 && (newPending.Count == prevPendingCount))
				{
					foreach (var ev in newPending)
					{
						Log(TraceLevel.Warning, "Cannot create entry " + ev.Entry.Trace() 
							+ " because its parent path cannot be computed. Check the parent's Id. Its parent may have been deleted or it may be the child of a "
							+ "discarded parent (duplicate names, etc.). Operation will be retried anyway.", nameof(SaveCreated));
						SyncFileSystemEventArgs newEvent = new(SyncFileSystemEventType.Created, DateTime.Now, ev.Entry);
						// Stalled creations are queued again as Created events for idle time. The
						// work item name combines this end point and the entry id.
						MultiPointSynchronizer!.RunWhenIdle(() => AddFileSystemEvent(newEvent), "AddFileSystemEvent►Created►" + Identifier + "►" + ev.Entry.Id);
					}
					break;
				}
				pending = newPending;
				prevPendingCount = newPending.Count;
			}
		}
	}

	internal static bool IsInvalidMove(StateSyncEntry entry, StateSyncEntry oldEntry)
	{
		// Ids and parent ids are compared exactly; names are compared ignoring case.
		return entry.Id == oldEntry.Id && entry.ParentId == oldEntry.ParentId && Conversions.EqualsIgnoreCase(entry.Name, oldEntry.Name);
	}

	protected virtual void TransactedSaveStateDiff(ISyncEventsSink sink, StateDiff diff)
	{
		if (sink is null)
		{
			throw new ArgumentNullException(nameof(sink));
		}
		if (diff is null || diff.IsEmpty)
		{
			return;
		}
		// Each call uses a fresh name: a Guid in "N" format, which is 32 hex digits without
		// hyphens. Any exception rolls everything back and is rethrown.
		string txName = Guid.NewGuid().ToString("N");
		StateProvider.BeginTransaction(txName);
		try
		{
			SaveStateDiff(sink, diff);
			StateProvider.CommitTransaction(txName);
		}
		catch
		{
			StateProvider.RollbackTransaction(txName);
			throw;
		}
	}

	protected virtual void SaveStateDiff(ISyncEventsSink sink, StateDiff diff)
	{
		if (sink is null)
		{
			throw new ArgumentNullException(nameof(sink));
		}
		if (diff is null || diff.IsEmpty)
		{
			return;
		}
		// The order matters. Creations come first so that parents exist for the later steps, and
		// items that still lack a parent path are retried as creations. Deletions run last, after
		// earlier steps may have moved items elsewhere.
		MultiPointSynchronizer.CheckStateReadOnly();

		// Created files - Create the parents and the parents of the created leaf.

		SaveCreated(sink, diff.CreatedEntries);

		// Moved files - If a path cannot be computed, try to create a new one.

		List<StateEvent> createdMoved = [];
		foreach (StateEvent movedEntryPair in diff.MovedEntries)
		{
			// Equivalent old and new entries only produce a warning; the move is still processed.
			if (IsInvalidMove(movedEntryPair.Entry, movedEntryPair.OldEntry!))
			{
				Log(TraceLevel.Warning, "Cannot move old entry " + movedEntryPair.OldEntry!.Trace() + " to new entry " + movedEntryPair.Entry.Trace() + " because they are equivalent.", nameof(SaveStateDiff));
			}

			StateSyncChange? newSyncChange = new();
			if (movedEntryPair.Event is not null)
			{
				newSyncChange.EventTime = movedEntryPair.Event.EventTime;
			}
			else
			{
				newSyncChange.EventTime = movedEntryPair.EventTime;
			}
			// The old path must be read before SinkOnChange saves the moved entry, because the
			// state still holds the old parent at this point. Saving first would make the old and
			// new paths resolve to the same place.
			string? oldFullPath = StateProvider.GetEntryFilePath(this, movedEntryPair.OldEntry!.ParentId!);
			if (oldFullPath is null)
			{
				Log(TraceLevel.Warning, "Cannot move to entry's parent because its old entry's parent id '" + movedEntryPair.OldEntry.ParentId + "' was not found. Trying to create new entry " + movedEntryPair.Entry.Trace() + ".", nameof(SaveStateDiff));
				createdMoved.Add(movedEntryPair); // We must wait for the future parent creation
				continue;
			}
			// When the old entry has no file name, the new name is used, which treats the move as
			// a change of parent only.
			newSyncChange.OldFilePath = Path.Combine(oldFullPath, movedEntryPair.OldEntry!.FileName ?? movedEntryPair.Entry.FileName);

			// Forward to new. Maybe the folder can't be computed because it has been removed, skip it (can happen when
			// a move is followed by a deletion).

			string? newFullPath = StateProvider.GetEntryFilePath(this, movedEntryPair.Entry.ParentId);
			if (newFullPath is null)
			{
				Log(TraceLevel.Warning, "Cannot move to entry's parent because its id '" + movedEntryPair.Entry.ParentId + "' was not found. Trying to create new entry " + movedEntryPair.Entry.Trace() + ".", nameof(SaveStateDiff));
				createdMoved.Add(movedEntryPair); // We must wait for the future parent creation
				continue;
			}
			newSyncChange.EntryId = movedEntryPair.Entry.Id;
			newSyncChange.ParentEntryId = movedEntryPair.Entry.ParentId;
			newSyncChange.FilePath = Path.Combine(newFullPath, movedEntryPair.Entry.FileName);
			newSyncChange.EventType = SyncFileSystemEventType.Moved;
			newSyncChange.Attributes = movedEntryPair.Entry.Attributes;
			newSyncChange.CreationTime = movedEntryPair.Entry.CreationTime;
			newSyncChange.ContentVersion = movedEntryPair.Entry.ContentVersion;
			newSyncChange.LastWriteTime = movedEntryPair.Entry.LastWriteTime;
			newSyncChange.Size = movedEntryPair.Entry.Size;

			// Skip identity moves (old and new paths are the same).

			if (Conversions.EqualsIgnoreCase(newSyncChange.FilePath, newSyncChange.OldFilePath))
			{
				// The comparison ignores case, so a rename that only changes case (for example
				// "a.txt" to "A.txt") is skipped here. It is neither sent to the sink nor saved.
				Log(TraceLevel.Verbose, "Skipping identity move for change " + newSyncChange.Trace(true) + ".", nameof(SaveStateDiff));
				continue;
			}

			// Save
			SinkOnChange(sink, newSyncChange, movedEntryPair, true);
		}

		// Changed

		foreach (StateEvent c in diff.ChangedEntries)
		{
			// A change or content change whose path cannot be computed is retried below as a
			// creation.
			StateSyncChange? newSyncChange = ToChange(SyncFileSystemEventType.Changed, c); // No need for additional path output
			if (newSyncChange is null)
			{
				Log(TraceLevel.Warning, "Cannot change entry " + c.Entry.Trace() + " because it was not found. Trying to create.", nameof(SaveStateDiff));
				createdMoved.Add(c);
				continue;
			}
			// Save
			SinkOnChange(sink, newSyncChange, c, true);
		}

		// ContentChanged

		foreach (StateEvent c in diff.ContentChangedEntries)
		{
			StateSyncChange? newSyncChange = ToChange(SyncFileSystemEventType.ContentChanged, c);
			if (newSyncChange is null)
			{
				Log(TraceLevel.Warning, "Cannot content change entry " + c.Entry.Trace() + " because it was not found. Trying to create.", nameof(SaveStateDiff));
				createdMoved.Add(c);
				continue;
			}

			// Save
			SinkOnChange(sink, newSyncChange, c, true);
		}

		// Pending creations

		SaveCreated(sink, createdMoved);

		// Deleted (may be in any order because previous operations placed the file elsewhere)

		foreach (StateEvent idsItem in diff.DeletedEntries)
		{
			StateSyncChange? newSyncChange = new();
			if (idsItem.Event is not null)
			{
				newSyncChange.EventTime = idsItem.Event.EventTime;
			}
			else
			{
				newSyncChange.EventTime = idsItem.EventTime;
			}
			newSyncChange.EntryId = idsItem.Entry.Id;
			newSyncChange.ParentEntryId = idsItem.Entry.ParentId;
			newSyncChange.EventType = SyncFileSystemEventType.Deleted;
			// The delete path is taken from the entry's own id. If that is unknown, it is built
			// from the parent's path and the file name.
			newSyncChange.FilePath = StateProvider.GetEntryFilePath(this, idsItem.Entry.Id);
			if (newSyncChange.FilePath is null && idsItem.Entry.ParentId is not null)
			{
				var parentPath = StateProvider.GetEntryFilePath(this, idsItem.Entry.ParentId);
				if (parentPath is not null)
				{
					newSyncChange.FilePath = Path.Combine(parentPath, idsItem.Entry.FileName);
				}
			}
			if (newSyncChange.FilePath is null)
			{
				Log(TraceLevel.Warning, "Cannot delete entry " + idsItem.Entry.Trace() + " because it was not found.", nameof(SaveStateDiff));
				continue;
			}

			// Deletions are not saved as entries.
			SinkOnChange(sink, newSyncChange, idsItem, false);
		}
	}

	protected virtual IReadOnlyList<StateSyncEntry> EnumerateChildEntries(string parentId, SyncEnumerateEntriesOptions options)
	{
		if (parentId is null)
		{
			throw new ArgumentNullException(nameof(parentId));
		}
		if (FileSystemRead is null)
		{
			throw new SynchronizationException("SYN0021: Endpoint " + this + " is not readable.");
		}
		var context = MultiPointSynchronizer.NewContext(this) ?? throw new InvalidOperationException();

		// Special case for All Children enumeration that must be done here (including recursion on sub-children to enumerate all).

		if (options is not null && options.Level == EnumerationLevel.AllChildren && !MultiPointSynchronizer.SafeCall(context, () => FileSystem.HasCapability(
			SyncFileSystemCapability.AllChildrenEnumeration), nameof(EnumerateChildEntries)))
		{
			// AllChildren is emulated by recursion only when the file system lacks that
			// capability. Otherwise the level is passed through.
			return EnumerateAllChildren(context, parentId).ToList();
		}
		return EnumerateFileSystemEntries(context, parentId, options).ToList();
	}

	IEnumerable<StateSyncEntry> EnumerateAllChildren(SyncContext context, string parentId)
	{
		// Enumerate the children, also recording the directories

		List<StateSyncEntry> directories = [];
		int count = 0;
		// Unicity is checked only within one parent's listing, because each recursive call starts
		// a new set. A repeated id makes the set smaller than the count and throws SYN0010.
		HashSet<string>? hash = ChecksEntryIdsUnicity ? [] : null;
		foreach (var child in EnumerateFileSystemEntries(context, parentId, null))
		{
			if (child is not null)
			{
				yield return child;

				count++;
				if (child.IsDirectory)
				{
					directories.Add(child);
				}
				if (hash is not null)
				{
					hash.Add(child.Id);
					if (hash.Count != count)
					{
						throw new SynchronizationException("SYN0010: EndPoint '" + Identifier + "' EnumerateEntries implementation has returned more than once the same identifier '" + child.Id + "'.");
					}
				}
			}
		}

		// Recurse in each directory to enumerate all the descendants

		foreach (var dir in directories)
		{
			// All direct children are yielded before any directory is descended into. Results are
			// lazy, so errors appear during enumeration.
			foreach (var child in EnumerateAllChildren(context, dir.Id))
			{
				yield return child;
			}
		}
	}

	IEnumerable<StateSyncEntry> EnumerateFileSystemEntries(SyncContext context, string parentId, SyncEnumerateEntriesOptions? options, [CallerMemberName] string? methodName = null)
	{
		Log(TraceLevel.Verbose, "Calling " + FileSystemRead!.GetType().FullName + ".EnumerateEntries parentId:'"
			+ parentId + "' level: " + options?.Level + ".", nameof(EnumerateFileSystemEntries));
		return MultiPointSynchronizer.SafeCall(context, () =>
		{
			// The parent is passed as an entry that carries only its Id.
			return FileSystemRead!.EnumerateEntries(context, new StateSyncEntry
			{
				Id = parentId
			}, options);
		}, nameof(EnumerateFileSystemEntries));
	}

	protected virtual bool ProcessFileSystemEvent(SyncFileSystemEvent @event)
	{
		// Events related to temporary files are discarded

		if (@event is null)
		{
			throw new ArgumentNullException(nameof(@event));
		}
		// The event is rejected when either the new name or the old name is a temporary file.
		if (MultiPointSynchronizer.ContentMover.IsTemporaryFile(@event.Entry.FileName))
		{
			return false;
		}
		if (@event.OldEntry is not null && MultiPointSynchronizer.ContentMover.IsTemporaryFile(@event.OldEntry.FileName))
		{
			return false;
		}
		return true;
	}

	void SendEvents(object? state)
	{
		// Errors are logged and not rethrown. This method is the timer callback, and an unhandled
		// exception on a timer thread would end the process.
		try
		{
			SendEvents();
		}
		catch (Exception e)
		{
			Log(TraceLevel.Error, "Error sending events. Error:" + e, nameof(SendEvents));
		}
	}

	protected virtual void SendEvents()
	{
		SendEvents(CancellationToken.None);
	}

	protected virtual void SendEvents(CancellationToken cancellationToken)
	{
		// Events are sorted before parents are collected, and the full sorted list is passed to
		// every UpdateState call below.
		var events = _events!.ToList(true);
		events.Sort();

		// Compute a list of parents to avoid sending multiple times the same UpdateState calls. 
		// Storing or computing the parent while receiving the events is not straightforward, so
		// the events are enumerated at this end in order to compute the parents.

		Dictionary<string, HashSet<string>> theGuidToParentsDictionary = [];
		HashSet<string> parents = [];
		foreach (var evt in events)
		{
			if (cancellationToken.IsCancellationRequested)
			{
				return;
			}
			// A Deleted event may arrive without a parent id, so its parent is taken from the
			// state. Any other event without a parent id is skipped.
			if (evt.Entry.ParentId is null)
			{
				// Must find the parent from the state since parent id is null in the (Deleted) event

				if (evt.Type != SyncFileSystemEventType.Deleted)
				{
					Log(TraceLevel.Error, "Event " + evt + " entry has no parentId. It cannot be used as a valid Deleted file system event.",
						nameof(SendEvents));
					continue;
				}
				var existingEntry = StateProvider.GetEntry(this, evt.Entry.Id);
				if (existingEntry is null)
				{
					Log(TraceLevel.Error, "Event " + evt + " entry has no parentId and was not found in local state. It cannot be used as a valid Deleted file system event.",
						nameof(SendEvents));
				}
				else if (existingEntry.Id != FileSystem.RootId && existingEntry.ParentId is not null)
				{
					// The root is never added, because it has no parent folder to refresh.
					parents.Add(existingEntry.ParentId);
				}
			}
			else
			{
				// This seeds each event entry's ancestor set with its direct parent.
				// ParentIdComparer extends the set to all known ancestors.
				theGuidToParentsDictionary[evt.Entry.Id] = [evt.Entry.ParentId];
				if (evt.Entry.Id != FileSystem.RootId)
				{
					parents.Add(evt.Entry.ParentId);
				}
			}
		}

		// Sort the parents from root to leaf

		List<string> sortedParents = [.. parents];
		// The order is root to leaf, so a parent's state is updated before its children's. The
		// children's parent paths can then be resolved.
		sortedParents.Sort(new ParentIdComparer(this, theGuidToParentsDictionary));

		// Update the state

		SyncEnumerateEntriesOptions enumerateOptions = new()
		{
			CancellationToken = cancellationToken
		};
		// Each distinct parent is updated once, however many events it had.
		foreach (string parentId in sortedParents)
		{
			UpdateState(parentId, events, enumerateOptions);
		}
	}

	public void AddFileSystemEvent(SyncFileSystemEventArgs eventArgs)
	{
		OnFileSystemEvent(eventArgs);
	}

	class ParentIdComparer : IComparer<string>
	{
		readonly EndPointSynchronizer _synchronizer;
		readonly Dictionary<string, HashSet<string>> _parents;
		readonly HashSet<string> _done = [];

		public ParentIdComparer(EndPointSynchronizer synchronizer, Dictionary<string, HashSet<string>> parents)
		{
			_synchronizer = synchronizer;
			_parents = parents;
			foreach (string parent in parents.Keys)
			{
				FillParents(parent);
			}
		}

		/// <summary>
		/// FillParents builds the ancestor set of an id from the parent ids held in the state.
		/// _done stops repeated work and loops in a cyclic parent chain.
		/// </summary>
		void FillParents(string id)
		{
			if (_done.Contains(id))
			{
				return;
			}
			_done.Add(id);
			if (id == _synchronizer.FileSystem.RootId)
			{
				return;
			}
			// Only ids that had an event of their own own a set. Other ids compare equal to
			// everything, unless they appear in another id's set.
			if (!_parents.TryGetValue(id, out HashSet<string>? hash))
			{
				return;
			}
			var entry = _synchronizer.StateProvider.GetEntry(_synchronizer, id);
			if (entry is null || entry.ParentId is null)
			{
				return;
			}
			hash.Add(entry.ParentId);

			FillParents(entry.ParentId);
			// The parent's set is filled first and then merged, so each set ends up holding the
			// whole chain. Example: with events for C (parent B) and B (parent A), C's set becomes
			// {B, A}, and C sorts after B.
			if (_parents.TryGetValue(entry.ParentId, out var parentParents))
			{
				foreach (string parentParent in parentParents)
				{
					hash.Add(parentParent);
				}
			}
		}

		public int Compare(string? id1, string? id2)
		{
			if (id1 == id2)
			{
				return 0;
			}
			// An id sorts after any id found in its ancestor set. Ids that are not related compare
			// equal.
			if (_parents.TryGetValue(id1!, out HashSet<string>? hash) && hash.Contains(id2!))
			{
				return 1;
			}
			if (_parents.TryGetValue(id2!, out hash) && hash.Contains(id1!))
			{
				return -1;
			}
			return 0;
		}
	}

	protected virtual void OnFileSystemEvent(SyncFileSystemEventArgs eventArgs)
	{
		if (eventArgs is null)
		{
			throw new ArgumentNullException(nameof(eventArgs));
		}
		// Events are dropped entirely, not queued, while ProcessEvents is false or the state is
		// read-only.
		if (!ProcessEvents)
		{
			return;
		}
		if (MultiPointSynchronizer.IsStateReadOnly)
		{
			return;
		}
		_events!.AddRange(eventArgs.Events);
		Log(TraceLevel.Verbose, eventArgs.Events[0], nameof(OnFileSystemEvent));
		try
		{
			// The timer is re-armed on each event with no period, so it fires once
			// EventsGroupingTimeout milliseconds after the last event. Example: with 500 ms and
			// events at 0, 200 and 400 ms, SendEvents runs once at about 900 ms.
			_eventsTimer?.Change(EventsGroupingTimeout, Timeout.Infinite);
		}
		catch (ObjectDisposedException)
		{
		}
	}

	protected internal virtual bool IsContentChange(StateSyncChange change)
	{
		if (change is null)
		{
			throw new ArgumentNullException(nameof(change));
		}
		// File systems with on-demand content never take content transfers. Directories have no
		// content, and only Created and ContentChanged changes carry any.
		if (FileSystem.HasCapability(SyncFileSystemCapability.OnDemandContent))
		{
			return false;
		}
		if (change.IsDirectory)
		{
			return false;
		}
		return change.EventType == SyncFileSystemEventType.ContentChanged
			|| change.EventType == SyncFileSystemEventType.Created;
    }

	/// <summary>
	/// Determines whether an entry has moved (its name or its parent has changed).
	/// </summary>
	/// <exception cref="ArgumentNullException"></exception>
	public virtual bool HasEntryMoved(StateSyncEntry stateEntry, StateSyncEntry fileSystemEntry)
	{
		return _comparer.HasEntryMoved(stateEntry, fileSystemEntry);
	}

	/// <summary>
	/// When no other comparer is supplied, _comparer is this object, and the public virtual
	/// HasEntryMoved calls this explicit implementation rather than itself. That is why the call
	/// does not recurse. The same holds for HasEntryChanged and HasEntryContentChanged.
	/// </summary>
	bool ISyncEntryComparer.HasEntryMoved(StateSyncEntry stateEntry, StateSyncEntry fileSystemEntry)
	{
		if (stateEntry is null)
		{
			throw new ArgumentNullException(nameof(stateEntry));
		}
		if (fileSystemEntry is null)
		{
			throw new ArgumentNullException(nameof(fileSystemEntry));
		}
		if (ReferenceEquals(stateEntry, fileSystemEntry))
		{
			return false;
		}
		// Names are compared ignoring case, while parent ids must match exactly.
		return !Conversions.EqualsIgnoreCase(stateEntry.Name, fileSystemEntry.Name) || stateEntry.ParentId != fileSystemEntry.ParentId;
	}

	public virtual bool HasEntryChanged(StateSyncEntry stateEntry, StateSyncEntry fileSystemEntry)
	{
		return _comparer.HasEntryChanged(stateEntry, fileSystemEntry);
	}

	bool ISyncEntryComparer.HasEntryChanged(StateSyncEntry stateEntry, StateSyncEntry fileSystemEntry)
	{
		if (stateEntry is null)
		{
			throw new ArgumentNullException(nameof(stateEntry));
		}
		if (fileSystemEntry is null)
		{
			throw new ArgumentNullException(nameof(fileSystemEntry));
		}
		if (ReferenceEquals(stateEntry, fileSystemEntry))
		{
			return false;
		}
		// Times are compared after NormalizeDateTime, so differences it removes do not count.
		if (MultiPointSynchronizer.NormalizeDateTime(stateEntry.LastWriteTime) != MultiPointSynchronizer.NormalizeDateTime(fileSystemEntry.LastWriteTime))
		{
			Log(TraceLevel.Verbose, "LastWriteTime difference state entry " + stateEntry.Trace(true)
				+ " fs entry " + fileSystemEntry.Trace(true) + ".", nameof(HasEntryChanged));
			return true;
		}
		if (stateEntry.Attributes != fileSystemEntry.Attributes)
		{
			Log(TraceLevel.Verbose, "Attributes difference state entry " + stateEntry.Trace(true)
				+ " fs entry " + fileSystemEntry.Trace(true) + ".", nameof(HasEntryChanged));
			return true;
		}
		return false;
	}

	public virtual bool HasEntryContentChanged(StateSyncEntry stateEntry, StateSyncEntry fileSystemEntry)
	{
		return _comparer.HasEntryContentChanged(stateEntry, fileSystemEntry);
	}

	bool ISyncEntryComparer.HasEntryContentChanged(StateSyncEntry stateEntry, StateSyncEntry fileSystemEntry)
	{
		if (stateEntry is null)
		{
			throw new ArgumentNullException(nameof(stateEntry));
		}
		if (fileSystemEntry is null)
		{
			throw new ArgumentNullException(nameof(fileSystemEntry));
		}
		if (ReferenceEquals(stateEntry, fileSystemEntry))
		{
			return false;
		}
		// Directories never have content changes, so their time and attribute differences fall
		// through to HasEntryChanged. For a file, a LastWriteTime difference is already caught as
		// a content change, so Changed is reached only when attributes differ.
		if (stateEntry.IsDirectory || fileSystemEntry.IsDirectory)
		{
			return false; // No content
		}
		// The checks run in order: size, then normalized LastWriteTime, then ContentVersion.
		if (stateEntry.Size != fileSystemEntry.Size)
		{
			Log(TraceLevel.Verbose, "Size difference state entry " + stateEntry.Trace(true) + " fs entry " + fileSystemEntry.Trace(true) + ".", nameof(HasEntryContentChanged));
			return true;
		}
		if (MultiPointSynchronizer.NormalizeDateTime(stateEntry.LastWriteTime) != MultiPointSynchronizer.NormalizeDateTime(fileSystemEntry.LastWriteTime))
		{
			Log(TraceLevel.Verbose, "LastWriteTime difference state entry " + stateEntry.Trace(true) + " fs entry " + fileSystemEntry.Trace(true) + ".", nameof(HasEntryContentChanged));
			return true;
		}
		if (stateEntry.ContentVersion != fileSystemEntry.ContentVersion)
		{
			Log(TraceLevel.Verbose, "ContentVersion difference state entry " + stateEntry.Trace(true) + " fs entry " + fileSystemEntry.Trace(true) + ".", nameof(HasEntryContentChanged));
			return true;
		}
		return false;
	}

	protected ISyncEventsSink? CheckEventSink(bool throwOnError = true)
	{
		var evtSink = _eventSink;
		if (evtSink is null)
		{
			if (throwOnError)
			{
				throw new SynchronizationException("SYN0001: EndPoint '" + Identifier + "' is disconnected from MultiPointSynchronizer.");
			}
			return null;
		}
		return evtSink;
	}

    protected internal virtual async Task RunJobAsync(SyncJob job, CancellationToken cancellationToken)
    {
        if (job is null)
        {
            throw new ArgumentNullException(nameof(job));
        }
        MultiPointSynchronizer.CheckStateReadOnly();

        // Dead job

        if (JobMaximumErrorCount > 0 && job.State.ErrorCount > JobMaximumErrorCount)
        {
            // The limit is exceeded only when the count is strictly greater. Example: with a
            // maximum of 5, the job is deleted on the run that sees an error count of 6. A maximum
            // of zero or less disables this check.
            Log(TraceLevel.Error, "Job " + job.Trace() + " has too many errors:" + job.State.ErrorCount + " max:" + JobMaximumErrorCount + ". Deleting.", nameof(RunJobAsync));
            DeleteJob(job);
            return;
        }

        // Empty job

        if (job.AllChangesCount == 0)
        {
            Log(TraceLevel.Verbose, "Job " + job.Trace() + " has no changes. Deleting.", nameof(RunJobAsync));
            DeleteJob(job);
            return;
        }

        // State

        var jobState = MultiPointSynchronizer.ContentMover.GetJobState(job);

        // Content moving

        if (jobState == SyncJobMovingState.ContentMoving)
        {
            Log(TraceLevel.Verbose, "Job " + job.Trace() + " is ContentMoving.", nameof(RunJobAsync));

            // Waiting, we must reset the Error and LastErrorTime (retry after).

            bool errorChanged = false;
            // Time spent waiting on content moving must not count toward the dead-job limit, so
            // the error count and time are cleared. The job is saved only if one of them changed.
            if (job.State.ErrorCount != 0)
            {
                job.State.ErrorCount = 0;
                errorChanged = true;
            }
            if (job.State.LastErrorTime != DateTime.MinValue)
            {
                job.State.LastErrorTime = DateTime.MinValue;
                errorChanged = true;
            }
            if (errorChanged)
            {
                Log(TraceLevel.Verbose, "Job " + job.Trace() + " resetting error.", nameof(RunJobAsync));
                StateProvider.SaveJob(job.State);
                MultiPointSynchronizer.OnJobChanged(new SyncJobChangedEventArgs(SyncJobChangedEventType.StateChanged, job));
            }
            return;
        }

        // Are we waiting for parent creation before applying further changes?
        // If yes (WaitingForParents), we can apply non-content Creation changes.

        int unapplied;
        if (jobState == SyncJobMovingState.WaitingForParents)
        {
            Log(TraceLevel.Verbose, "Job " + job.Trace() + " is WaitingForParents. Applying creations only.", nameof(RunJobAsync));
            unapplied = 0;

            // Process co-dependent changes in time order.

            SyncJobChange[] changes = job.AllChanges.Where(c => c.Change.EventType == SyncFileSystemEventType.Created && !IsContentChange(c.Change)).OrderBy(c => c.Change.EventTime).ToArray();
            // Only creations without content are applied while waiting for parents, which includes
            // folders. This branch never deletes the job, even when every creation succeeds.
            foreach (var jobChange in changes)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                var status = await ApplyChangeAsync(jobChange, cancellationToken).ConfigureAwait(false);
                if (status == ApplyChangeStatus.Retry)
                {
                    unapplied++;
                }
                else if (status == ApplyChangeStatus.Failure)
                {
                    // A failed change is removed from the job and is not counted as unapplied, so
                    // it does not raise the error count.
                    Log(TraceLevel.Warning, "Deleting job change " + jobChange.Trace() + " because of failure.", nameof(RunJobAsync));
                    StateProvider.DeleteJobChanges(jobChange.State.JobId, jobChange.State.ChangeId);
                }
            }

            // Handle unapplied changes (not done because they relied on eventually unavailable parents).

            if (unapplied > 0)
            {
                job.State.ErrorCount++;
                job.State.LastErrorTime = DateTime.Now;
                StateProvider.SaveJob(job.State);
                MultiPointSynchronizer.OnJobChanged(new SyncJobChangedEventArgs(SyncJobChangedEventType.StateChanged, job));
                Log(TraceLevel.Error, "Job " + job.Trace() + " has " + unapplied + " unapplied creation change(s). Cumulated error count:" + job.State.ErrorCount + ". Maximum error count:" + JobMaximumErrorCount, nameof(RunJobAsync));
            }
            return;
        }

        // Job normal processing

        if (jobState == SyncJobMovingState.Done)
        {
            unapplied = 0;
            HashSet<PathSegmentList> deletedPaths = [];

            // Process co-dependent changes in time order.

            SyncJobChange[] changes = [.. job.AllChanges.OrderBy(c => c.Change.EventTime)];
            // Changes run in event time order. Each apply method removes its own change from the
            // job on success, so a retried job sees only the changes that remain.
            foreach (var jobChange in changes)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // Discard deleted items whose parent has been already deleted
                // Paths of deleted files must be available before applying the delete (otherwise when applying a move deduced from
                // delete-create and having a file f1 moved from folder /f1 to folder /f2 a delete event can be discarded because
                // the old validation algorithm was checking only if path /f2/f1 was already deleted.

                if (jobChange.Change.EventType == SyncFileSystemEventType.Deleted)
				{
					// A delete is dropped when its own path or any ancestor path was already
					// deleted in this run. Example: after /a is deleted, a delete of /a/b.txt
					// finds /a among its ThisAndParents and is skipped.
					bool deleted = false;
                    foreach (PathSegmentList thisAndParent in jobChange.Change.FilePathSegments!.ThisAndParents)
                    {
                        if (deletedPaths.Contains(thisAndParent))
                        {
                            deleted = true;
                            break;
                        }
                    }
                    if (deleted)
                    {
                        Log(TraceLevel.Warning, "A parent path of '" + jobChange.Change.FilePath + "' has already been deleted for change "
                            + jobChange.Trace() + ". Deleting change.", nameof(RunJobAsync));
                        StateProvider.DeleteJobChanges(jobChange.State.JobId, jobChange.State.ChangeId);
                        continue;
                    }
                }

                // Apply

                var status = await ApplyChangeAsync(jobChange, cancellationToken).ConfigureAwait(false);
                // Only successful deletes reach the last branch and are recorded as deleted paths.
                // A retried or failed delete records nothing.
                if (status == ApplyChangeStatus.Retry)
                {
                    unapplied++;
                }
                else if (status == ApplyChangeStatus.Failure)
                {
                    Log(TraceLevel.Warning, "Deleting job change " + jobChange.Trace() + " because of failure.", nameof(RunJobAsync));
                    StateProvider.DeleteJobChanges(jobChange.State.JobId, jobChange.State.ChangeId);
                }
                else if (jobChange.Change.EventType == SyncFileSystemEventType.Deleted)
                {
                    // Record deleted path

                    deletedPaths.Add(jobChange.Change.FilePathSegments!);
                }
            }

            // Handle unapplied changes (not done because they relied on eventually unavailable parents)

            if (unapplied == 0)
            {
                // The job is deleted only when every change was applied. Otherwise its error count
                // grows and the job is run again later.
                DeleteJob(job);
            }
            else
            {
                job.State.ErrorCount++;
                job.State.LastErrorTime = DateTime.Now;
                StateProvider.SaveJob(job.State);
                MultiPointSynchronizer.OnJobChanged(new SyncJobChangedEventArgs(SyncJobChangedEventType.StateChanged, job));
                Log(TraceLevel.Error, "Job " + job.Trace() + " has " + unapplied + " unapplied change(s). Cumulated error count:" + job.State.ErrorCount + ". Maximum error count:" + JobMaximumErrorCount, nameof(RunJobAsync));
            }
        }
    }

	/// <summary>
	/// Deletes the job from the local state. The deletion can be cancelled (vetoed) by the job deletion event handler.
	/// </summary>
	protected virtual void DeleteJob(SyncJob job)
	{
		if (job is null)
		{
			throw new ArgumentNullException(nameof(job));
		}
		MultiPointSynchronizer.CheckStateReadOnly();

		// Event handler allow to cancel the deletion

		var deletingArgs = new SyncJobChangedEventArgs(SyncJobChangedEventType.Deleting, job);
		MultiPointSynchronizer.OnJobChanged(deletingArgs);
		// An OnJobChanged handler may set Cancel on the Deleting args, and the job is then kept.
		if (deletingArgs.Cancel)
		{
			Log(TraceLevel.Verbose, "Job " + job.Trace() + " deletion has been cancelled.", nameof(DeleteJob));
			return;
		}
		StateProvider.DeleteJobs(job.Id);

		// Clean up job related temporary files (.tmp etc.) only if there are no more jobs left

		if (!StateProvider.EnumerateJobs().Any())
		{
			// Downloads, their temporary files and started changes are cleared only after the last
			// job is gone.
			foreach (var state in StateProvider.EnumerateDownloads().ToArray())
			{
				// The download record is removed before its change is read and its temporary files
				// are cleared.
				StateProvider.DeleteDownloads(state.ChangeId);
				var stateChange = StateProvider.GetChange(state.ChangeId);
				var context = MultiPointSynchronizer.NewContext(this);
				if (context is null)
				{
					throw new InvalidOperationException();
				}
				MultiPointSynchronizer.ContentMover.ClearTemporaryFiles(context, stateChange);
			}
			StateProvider.DeleteChanges(0, ChangeStatus.Started);
		}

		MultiPointSynchronizer.OnJobChanged(new SyncJobChangedEventArgs(SyncJobChangedEventType.Deleted, job));
	}

	string? GetEntryIdByFilePath(string filePath)
	{
		// An empty relative path stands for the root.
		if (filePath.Length == 0)
		{
			return FileSystem.RootId;
		}
		var entry = StateProvider.GetEntryByFilePath(this, filePath);
		return entry?.Id;
	}

	protected virtual Task<ApplyChangeStatus> ApplyCreatedChangeAsync(SyncJobChange jobChange, CancellationToken cancellationToken)
	{
		// No check against events (the entry can have been renamed or removed, temporary files are cleaned up when the job finishes and all
		// actual transfer operation will fail eventually and will be retried later.

		if (jobChange is null)
		{
			throw new ArgumentNullException(nameof(jobChange));
		}
		if (jobChange.Change is null)
		{
			throw new ArgumentException(null, nameof(jobChange));
		}
		if (jobChange.Change.FilePath is null)
		{
			throw new ArgumentException(null, nameof(jobChange));
		}
		MultiPointSynchronizer.CheckStateReadOnly();
		var context = MultiPointSynchronizer.NewContext(this) ?? throw new InvalidOperationException();

		// Find the file system parent id

		var parentFilePath = Path.GetDirectoryName(jobChange.Change.FilePath);
		// An empty directory name means the item sits directly under the root. For example,
		// "a.txt" gives "", which maps to RootId.
		var parentEntryId = GetEntryIdByFilePath(parentFilePath!);
		// A missing parent gives Retry, not Failure, so the job keeps the change until the parent
		// is created.
		if (parentEntryId is null)
		{
			Log(TraceLevel.Warning, "Entry with parent path '" + parentFilePath + "' was not found. Cannot apply created change. Retrying.", nameof(ApplyCreatedChangeAsync));
			return Task.FromResult(ApplyChangeStatus.Retry); // Retry, the parent will be created eventually
		}

		// Create the entry to apply

		var entry = new StateSyncEntry
		{
			FileName = Path.GetFileName(jobChange.Change.FilePath),
			Attributes = jobChange.Change.Attributes,
			CreationTime = jobChange.Change.CreationTime,
			LastWriteTime = jobChange.Change.LastWriteTime,
			Size = jobChange!.Change.Size,
			ParentId = parentEntryId
		};
		return ApplyCreatedOrChangedChangeAsync(context, jobChange, entry, cancellationToken);
	}

	protected virtual async Task<ApplyChangeStatus> ApplyChangedChangeAsync(SyncJobChange jobChange, CancellationToken cancellationToken)
	{
		// No check against events (the entry can have been renamed or removed, temporary files are cleaned up when the job finishes and all
		// actual transfer operation will fail eventually and will be retried later.

		if (jobChange is null)
		{
			throw new ArgumentNullException(nameof(jobChange));
		}
		if (jobChange.Change is null)
		{
			throw new ArgumentException(null, nameof(jobChange));
		}
		if (jobChange.Change.FilePath is null)
		{
			throw new ArgumentException(null, nameof(jobChange));
		}
		if (FileSystemWrite is null && FileSystemWriteAsync is null)
		{
			throw new SynchronizationException("SYN0022: Endpoint " + this + " is not writable.");
		}
		MultiPointSynchronizer.CheckStateReadOnly();

		// Find the state entry

		var entry = StateProvider.GetEntryByFilePath(this, jobChange.Change.FilePath);
		if (entry is null)
		{
			Log(TraceLevel.Warning, "Entry for change " + jobChange.Trace() + " was not found by path '" + jobChange.Change.FilePath + "'. Cannot apply changed change. Retrying.",
				nameof(ApplyChangedChangeAsync));
			return ApplyChangeStatus.Retry; // Retry, the entry may be created eventually
		}

		// Update properties

		entry.Attributes = jobChange.Change.Attributes;
		entry.LastWriteTime = jobChange.Change.LastWriteTime;
		entry.Size = jobChange.Change.Size;

		// Apply

		var context = MultiPointSynchronizer.NewContext(this) ?? throw new InvalidOperationException();
		string txName = Guid.NewGuid().ToString("N");
		StateProvider.BeginTransaction(txName);
		try
		{
			// The entry is saved inside the transaction before the file system update. An error or
			// cancellation rolls the state back, and the job change is kept for a retry.
			SaveEntry(entry);
			SyncUpdateEntryOptions options = new()
			{
				CanCreate = true,
				CancellationToken = cancellationToken,
				JobChange = jobChange
			};
			if (FileSystemWrite is not null)
			{
				Log(TraceLevel.Verbose, "Calling " + FileSystem.GetType().FullName + ".UpdateEntry entry:" + entry, nameof(ApplyChangedChangeAsync));
				MultiPointSynchronizer.SafeCall(context, () => FileSystemWrite.UpdateEntry(context, entry, options), nameof(ApplyChangedChangeAsync));
			}
			else
			{
				Log(TraceLevel.Verbose, "Calling " + FileSystem.GetType().FullName + ".UpdateEntryAsync entry:" + entry, nameof(ApplyChangedChangeAsync));
				await MultiPointSynchronizer.SafeCallAsync(context, FileSystemWriteAsync!.UpdateEntryAsync(context, entry, options), nameof(ApplyChangedChangeAsync)).ConfigureAwait(false);
			}

			// Error management

			if (context.HasErrors || options.CancellationToken.IsCancellationRequested)
			{
				// The status returned on error, Retry or Failure, is decided by the context.
				StateProvider.RollbackTransaction(txName);
				return context.ErrorChangeStatus;
			}

			// Success

			StateProvider.DeleteJobChanges(jobChange.State.JobId, jobChange.State.ChangeId);
			StateProvider.CommitTransaction(txName);
			return ApplyChangeStatus.Success;
		}
		catch
		{
			StateProvider.RollbackTransaction(txName);
			throw;
		}
	}

	/// <summary>
	/// Applies a content change (updates the state entry then writes the filesystem data)
	/// </summary>
	protected virtual Task<ApplyChangeStatus> ApplyContentChangedChangeAsync(SyncJobChange jobChange, CancellationToken cancellationToken)
	{
		// No check against events (the entry can have been renamed or removed, temporary files are cleaned up when the job finishes and all
		// actual transfer operation will fail eventually and will be retried later.

		if (jobChange is null)
		{
			throw new ArgumentNullException(nameof(jobChange));
		}
		if (jobChange.Change is null)
		{
			throw new ArgumentException(null, nameof(jobChange));
		}
		if (jobChange.Change.FilePath is null)
		{
			throw new ArgumentException(null, nameof(jobChange));
		}
		MultiPointSynchronizer.CheckStateReadOnly();
		var context = MultiPointSynchronizer.NewContext(this) ?? throw new InvalidOperationException();
		var entry = StateProvider.GetEntryByFilePath(this, jobChange.Change.FilePath);
		if (entry is null)
		{
			Log(TraceLevel.Warning, "Entry for change " + jobChange.Trace() + " was not found by path '" + jobChange.Change.FilePath
				+ "'. Cannot apply change as a content change, trying as a created change. ", nameof(ApplyContentChangedChangeAsync));
			// A content change whose path is unknown is applied as a creation.
			return ApplyCreatedChangeAsync(jobChange, cancellationToken);
		}
		entry.Attributes = jobChange.Change.Attributes;
		entry.CreationTime = jobChange.Change.CreationTime;
		entry.LastWriteTime = jobChange.Change.LastWriteTime;
		entry.Size = jobChange.Change.Size;
		return ApplyCreatedOrChangedChangeAsync(context, jobChange, entry, cancellationToken);
	}

	async Task<ApplyChangeStatus> ApplyCreatedOrChangedChangeAsync(SyncContext context, SyncJobChange jobChange, StateSyncEntry entry, CancellationToken cancellationToken)
	{
		// An entry whose file gets another id (a new file replaces the one at its path) is saved
		// under the new id, the state entry under the old one removed
		string? oldId = entry.Id ?? StateProvider.GetEntryByFilePath(this, jobChange.Change.FilePath!)?.Id;
		// Apply content change

		if (!entry.IsDirectory && !FileSystem.HasCapability(SyncFileSystemCapability.OnDemandContent) && DirectContentAccess is not null)
		{
			// Direct content access (no temp file involved); a directory has no content and is created below

			Log(TraceLevel.Verbose, "Calling " + FileSystem.GetType().FullName + ".ApplyContentChange entry:" + entry.Trace(), nameof(ApplyCreatedOrChangedChangeAsync));
			// Direct content access writes the content itself, and the implementation must set the
			// entry id. A missing id with no error reported is treated as a Failure, which removes
			// the change.
			MultiPointSynchronizer.SafeCall(context, () => DirectContentAccess.ApplyContentChange(context, entry, jobChange), nameof(ApplyCreatedOrChangedChangeAsync));
			if (context.HasErrors || cancellationToken.IsCancellationRequested)
			{
				return context.ErrorChangeStatus;
			}
			if (entry.Id is null)
			{
				Log(TraceLevel.Error, FileSystem.GetType().FullName + " IDirectContentAccess implementation for ApplyContentChange method is invalid as it doesn't report error and doesn't set SyncEntry's Id.", nameof(ApplyCreatedOrChangedChangeAsync));
				return ApplyChangeStatus.Failure;
			}
		}
		else
		{
			if (FileSystemWrite is null && FileSystemWriteAsync is null)
			{
				throw new SynchronizationException("SYN0023: Endpoint " + this + " is not writable.");
			}
			SyncUpdateEntryOptions options = new()
			{
				CancellationToken = cancellationToken,
				CanCreate = true,
				JobChange = jobChange
			};

			if (!entry.IsDirectory && !FileSystem.HasCapability(SyncFileSystemCapability.OnDemandContent))
			{
				// Without direct access, content comes from a destination entry found by
				// ContentMover. If that entry is missing, the change is retried. Its id then
				// replaces the entry id, which may differ from the one in the state.
				var destinationEntry = await MultiPointSynchronizer.ContentMover.GetDestinationEntryAsync(context, jobChange, false).ConfigureAwait(false);
				if (context.HasErrors || options.CancellationToken.IsCancellationRequested)
				{
					return context.ErrorChangeStatus;
				}

				// Error management. Retry if the temp entry was not found yet.
#pragma warning disable IDE0270 // Use coalesce expression
				if (destinationEntry is null)
				{
					Log(TraceLevel.Warning, "Temp entry for change " + jobChange.Trace() + " was not found. Cannot content change this entry. Retrying.", nameof(ApplyCreatedOrChangedChangeAsync));
					return ApplyChangeStatus.Retry; // Retry, the entry may be created eventually
				}
#pragma warning restore IDE0270

				// Updates the id for the created or content changed file (the id and id type may change)

				entry.Id = destinationEntry.Id;
			}
			if (FileSystemWrite is not null)
			{
				Log(TraceLevel.Verbose, "Calling " + FileSystem.GetType().FullName + ".UpdateEntry entry:" + entry.Trace(), nameof(ApplyCreatedOrChangedChangeAsync));
				MultiPointSynchronizer.SafeCall(context, () => FileSystemWrite.UpdateEntry(context, entry, options), nameof(ApplyCreatedOrChangedChangeAsync));
				if (context.HasErrors || options.CancellationToken.IsCancellationRequested)
				{
					return context.ErrorChangeStatus;
				}
				if (entry.Id is null)
				{
					Log(TraceLevel.Error, FileSystem.GetType().FullName + " ISyncFileSystemWrite implementation for UpdateEntry method is invalid as it doesn't report error and doesn't set SyncEntry's Id.", nameof(ApplyCreatedOrChangedChangeAsync));
					return ApplyChangeStatus.Failure;
				}
				// A write that reports no error but leaves a temporary name or no id is also a
				// Failure.
				if (MultiPointSynchronizer.ContentMover.IsTemporaryFile(entry.FileName))
				{
					Log(TraceLevel.Error, FileSystem.GetType().FullName + " ISyncFileSystemWrite implementation for UpdateEntry method is invalid as it doesn't report error and returns a StateSyncEntry with a temp name: " + entry.Trace(true), nameof(ApplyCreatedOrChangedChangeAsync));
					return ApplyChangeStatus.Failure;
				}
			}
			else
			{
				Log(TraceLevel.Verbose, "Calling " + FileSystem.GetType().FullName + ".UpdateEntryAsync entry:" + entry.Trace(), nameof(ApplyCreatedOrChangedChangeAsync));
				await MultiPointSynchronizer.SafeCallAsync(context, FileSystemWriteAsync!.UpdateEntryAsync(context, entry, options), nameof(ApplyCreatedOrChangedChangeAsync)).ConfigureAwait(false);
				if (context.HasErrors || options.CancellationToken.IsCancellationRequested)
				{
					return context.ErrorChangeStatus;
				}
				if (entry.Id is null)
				{
					Log(TraceLevel.Error, FileSystem.GetType().FullName + " ISyncFileSystemWriteAsync implementation for UpdateEntryAsync method is invalid as it doesn't report error and doesn't set SyncEntry's Id.", nameof(ApplyCreatedOrChangedChangeAsync));
					return ApplyChangeStatus.Failure;
				}
				if (MultiPointSynchronizer.ContentMover.IsTemporaryFile(entry.FileName))
				{
					Log(TraceLevel.Error, FileSystem.GetType().FullName + " ISyncFileSystemWriteAsync implementation for UpdateEntryAsync method is invalid as it doesn't report error and returns a StateSyncEntry with a temp name: " + entry.Trace(true), nameof(ApplyCreatedOrChangedChangeAsync));
					return ApplyChangeStatus.Failure;
				}
			}
		}

		// Transaction

		string txName = Guid.NewGuid().ToString("N");
		StateProvider.BeginTransaction(txName);
		try
		{
			// The state save and the removal of the job change commit together, after the file
			// system write. A failure here rolls both back, so the change stays in the job and is
			// retried even though the write already happened.
			SaveEntry(entry);
			if (oldId is not null && oldId != entry.Id)
				StateProvider.DeleteEntries(this, oldId);
			StateProvider.DeleteJobChanges(jobChange.State.JobId, jobChange.State.ChangeId);
			StateProvider.CommitTransaction(txName);
		}
		catch
		{
			StateProvider.RollbackTransaction(txName);
			throw;
		}
		return ApplyChangeStatus.Success;
	}

	protected virtual async Task<ApplyChangeStatus> ApplyDeletedChangeAsync(SyncJobChange jobChange, CancellationToken cancellationToken)
	{
		// No check against events (the entry can have been renamed or removed, temporary files are cleaned up when the job finishes and all
		// actual transfer operation will fail eventually and will be retried later.

		if (jobChange is null)
		{
			throw new ArgumentNullException(nameof(jobChange));
		}
		if (jobChange.Change is null)
		{
			throw new ArgumentException(null, nameof(jobChange));
		}
		if (jobChange.Change.EventEndPointIdentifier is null)
		{
			throw new ArgumentException(null, nameof(jobChange));
		}
		if (jobChange.Change.EntryId is null)
		{
			throw new ArgumentException(null, nameof(jobChange));
		}
		if (jobChange.Change.FilePath is null)
		{
			throw new ArgumentException(null, nameof(jobChange));
		}
		if (FileSystemWrite is null && FileSystemWriteAsync is null)
		{
			throw new SynchronizationException("SYN0024: Endpoint " + this + " is not writable.");
		}
		MultiPointSynchronizer.CheckStateReadOnly();

		// The state and state entry may not be available when testing a move to a same or other folder, entries may not be synchronized yet, etc.

		var sourceEndPoint = MultiPointSynchronizer.GetEndPoint(jobChange.Change.EventEndPointIdentifier);
		if (sourceEndPoint is null)
		{
			Log(TraceLevel.Warning, "EndPointSynchronizer for change " + jobChange.Trace() + " was not found. Cannot apply deleted change. Retrying.",
				nameof(ApplyDeletedChangeAsync));
			return ApplyChangeStatus.Retry; // Retry, the end point synchronizer may be created eventually
		}
		// A delete waits until the source end point and its state entry are known. Both may be
		// created later.
		if (StateProvider.GetEntry(sourceEndPoint, jobChange.Change.EntryId) is null)
		{
			Log(TraceLevel.Warning, "Entry for change " + jobChange.Trace() + " was not found by id '" + jobChange.Change.EntryId
				+ "' in its source end point '" + sourceEndPoint + "'. Cannot apply deleted change. Retrying.", nameof(ApplyDeletedChangeAsync));
			return ApplyChangeStatus.Retry; // Retry, the entry may be created eventually
		}
		// The source end point's state entry is what lets the other destinations apply the same
		// delete, so only the last destination with a job for this change removes it.
		bool lastDestination = !StateProvider.EnumerateJobs().Any(j => j.Id != jobChange.State.JobId && StateProvider.EnumerateJobChanges(j.Id).Any(c => c.ChangeId == jobChange.State.ChangeId));
		var entry = StateProvider.GetEntryByFilePath(this, jobChange.Change.FilePath);
		if (entry is null)
		{
			// Consider it a success, as the entry was not found the file will be indeed deleted

			Log(TraceLevel.Warning, "Entry for change " + jobChange.Trace() + " was not found by path '" + jobChange.Change.FilePath + "'. Cannot apply deleted change.", nameof(ApplyDeletedChangeAsync));
			// The path is already absent here, so the delete counts as done and the source end
			// point's state entry is removed.
			if (lastDestination)
				StateProvider.DeleteEntries(sourceEndPoint, jobChange.Change.EntryId);
			return ApplyChangeStatus.Success;
		}

		// Apply

		var context = MultiPointSynchronizer.NewContext(this) ?? throw new InvalidOperationException();
		string txName = Guid.NewGuid().ToString("N");
		StateProvider.BeginTransaction(txName);
		try
		{
			SyncDeleteEntryOptions options = new()
			{
				CancellationToken = cancellationToken,
				JobChange = jobChange
			};
			if (entry is not null)
			{
				// The local state entry is removed inside the transaction before the file system
				// call, so a failure restores it.
				StateProvider.DeleteEntries(this, entry.Id);
			}
			if (FileSystemWrite is not null)
			{
				Log(TraceLevel.Verbose, "Calling " + FileSystem.GetType().FullName + ".DeleteEntry change:" + jobChange.Trace(), nameof(ApplyDeletedChangeAsync));
				MultiPointSynchronizer.SafeCall(context, () => FileSystemWrite.DeleteEntry(context, entry!, options), nameof(ApplyDeletedChangeAsync));
			}
			else
			{
				Log(TraceLevel.Verbose, "Calling " + FileSystem.GetType().FullName + ".DeleteEntryAsync change:" + jobChange.Trace(), nameof(ApplyDeletedChangeAsync));
				await MultiPointSynchronizer.SafeCallAsync(context, FileSystemWriteAsync!.DeleteEntryAsync(context, entry!, options), nameof(ApplyDeletedChangeAsync)).ConfigureAwait(false);
			}

			// Error management

			if (context.HasErrors || options.CancellationToken.IsCancellationRequested)
			{
				StateProvider.RollbackTransaction(txName);
				return context.ErrorChangeStatus;
			}

			// Success

			StateProvider.DeleteJobChanges(jobChange.State.JobId, jobChange.State.ChangeId);
			StateProvider.CommitTransaction(txName);
			// The source end point's state entry is removed only after the commit, outside the
			// transaction.
			if (lastDestination)
				StateProvider.DeleteEntries(sourceEndPoint, jobChange.Change.EntryId);
			return ApplyChangeStatus.Success;
		}
		catch
		{
			StateProvider.RollbackTransaction(txName);
			throw;
		}
	}

	protected virtual async Task<ApplyChangeStatus> ApplyMovedChangeAsync(SyncJobChange jobChange, CancellationToken cancellationToken)
	{
		// No check against events (the entry can have been renamed or removed, temporary files are cleaned up when the job finishes and all
		// actual transfer operation will fail eventually and will be retried later.

		if (jobChange is null)
		{
			throw new ArgumentNullException(nameof(jobChange));
		}
		if (jobChange.Change is null)
		{
			throw new ArgumentException(null, nameof(jobChange));
		}
		if (jobChange.Change.OldFilePath is null)
		{
			throw new ArgumentException(null, nameof(jobChange));
		}
		if (FileSystemWrite is null && FileSystemWriteAsync is null)
		{
			throw new SynchronizationException("SYN0025: Endpoint " + this + " is not writable.");
		}
		MultiPointSynchronizer.CheckStateReadOnly();

		// Find the state entry

		var entry = StateProvider.GetEntryByFilePath(this, jobChange.Change.OldFilePath);
		// The entry is found by its old path. If it is not there yet, the move is retried.
		if (entry is null)
		{
			Log(TraceLevel.Warning, "Old entry for change " + jobChange.Trace() + " was not found by path '" + jobChange.Change.OldFilePath + "'. Cannot apply moved change. Retrying.",
				nameof(ApplyMovedChangeAsync));
			return ApplyChangeStatus.Retry; // Retry, the parent will be created eventually
		}

		// Update properties

		entry.FileName = Path.GetFileName(jobChange.Change.FilePath!);
		entry.Attributes = jobChange.Change.Attributes;
		entry.CreationTime = jobChange.Change.CreationTime;
		entry.LastWriteTime = jobChange.Change.LastWriteTime;
		entry.Size = jobChange.Change.Size;

		// Find the file system parent id

		var parentFilePath = Path.GetDirectoryName(jobChange.Change.FilePath);
		var parentEntryId = GetEntryIdByFilePath(parentFilePath!);
		if (parentEntryId is null)
		{
			Log(TraceLevel.Warning, "Entry with path '" + parentFilePath + "' was not found. Cannot determine if this entry parent id '" + entry.ParentId + "' must be updated. Retrying.",
				nameof(ApplyMovedChangeAsync));
			return ApplyChangeStatus.Retry; // Retry, the parent will be created eventually
		}

		// Check that the new path does not exist in the state (can avoid some error on Windows)

		var existingEntry = GetEntryByName(parentEntryId, entry.Name!);
		// A different state entry with the same name under the target parent blocks the move until
		// it is gone.
		if (existingEntry is not null && existingEntry.Id != entry.Id)
		{
			Log(TraceLevel.Warning, "Moving entry " + entry.Trace(true) + " is conflicting with existing state entry " + existingEntry.Trace(true) + ". Retrying.",
				nameof(ApplyMovedChangeAsync));
			return ApplyChangeStatus.Retry;
		}
		if (parentEntryId != entry.ParentId)
		{
			entry.ParentId = parentEntryId;
		}

		// Apply

		var context = MultiPointSynchronizer.NewContext(this) ?? throw new InvalidOperationException();
		string txName = Guid.NewGuid().ToString("N");
		StateProvider.BeginTransaction(txName);
		try
		{
			// Like a change, a move saves the state first in the transaction and rolls it back on
			// error or cancellation.
			SaveEntry(entry);
			SyncUpdateEntryOptions options = new()
			{
				CanCreate = true,
				CancellationToken = cancellationToken,
				JobChange = jobChange
			};
			if (FileSystemWrite is not null)
			{
				Log(TraceLevel.Verbose, "Calling " + FileSystem.GetType().FullName + ".UpdateEntry entry:" + entry.Trace(), nameof(ApplyMovedChangeAsync));
				MultiPointSynchronizer.SafeCall(context, () => FileSystemWrite.UpdateEntry(context, entry, options), nameof(ApplyMovedChangeAsync));
			}
			else
			{
				Log(TraceLevel.Verbose, "Calling " + FileSystem.GetType().FullName + ".UpdateEntryAsync entry:" + entry.Trace(), nameof(ApplyMovedChangeAsync));
				await MultiPointSynchronizer.SafeCallAsync(context, FileSystemWriteAsync!.UpdateEntryAsync(context, entry, options), nameof(ApplyMovedChangeAsync)).ConfigureAwait(false);
			}

			// Error management

			if (context.HasErrors || options.CancellationToken.IsCancellationRequested)
			{
				StateProvider.RollbackTransaction(txName);
				return context.ErrorChangeStatus;
			}

			// Success

			StateProvider.DeleteJobChanges(jobChange.State.JobId, jobChange.State.ChangeId);
			StateProvider.CommitTransaction(txName);
			return ApplyChangeStatus.Success;
		}
		catch
		{
			StateProvider.RollbackTransaction(txName);
			throw;
		}
	}

	protected virtual void SaveEntry(StateSyncEntry entry)
	{
		if (entry is null)
		{
			throw new ArgumentNullException(nameof(entry));
		}
		MultiPointSynchronizer.CheckStateReadOnly();
		try
		{
			// A ConstraintException from the state store, such as a duplicate, becomes SYN0029.
			StateProvider.SaveEntry(this, entry);
		}
		catch(ConstraintException e)
		{
			throw new SynchronizationException("SYN0029: Enty " + entry.Trace(true) + " cannot be saved as it's conflicting with another existing one.", e);
		}
	}

	protected virtual Task<ApplyChangeStatus> ApplyChangeAsync(SyncJobChange jobChange, CancellationToken cancellationToken)
	{
		if (jobChange is null)
		{
			throw new ArgumentNullException(nameof(jobChange));
		}
		if (FileSystemWrite is null && FileSystemWriteAsync is null)
		{
			throw new SynchronizationException("SYN0026: Endpoint " + this + " is not writable.");
		}
		MultiPointSynchronizer.CheckStateReadOnly();
		Log(TraceLevel.Verbose, "Change " + jobChange.Trace(), nameof(ApplyChangeAsync));
		// Any event type not listed throws NotSupportedException.
		switch (jobChange.Change.EventType)
		{
			case SyncFileSystemEventType.Created:
				return ApplyCreatedChangeAsync(jobChange, cancellationToken);
			case SyncFileSystemEventType.Changed:
				return ApplyChangedChangeAsync(jobChange, cancellationToken);
			case SyncFileSystemEventType.ContentChanged:
				return ApplyContentChangedChangeAsync(jobChange, cancellationToken);
			case SyncFileSystemEventType.Deleted:
				return ApplyDeletedChangeAsync(jobChange, cancellationToken);
			case SyncFileSystemEventType.Moved:
				return ApplyMovedChangeAsync(jobChange, cancellationToken);
			default:
				throw new NotSupportedException();
		}
	}

	public IReadOnlyList<SyncEntrySource> GetSources(string relativeFilePath)
	{
		// Sources are looked up on every end point except this one.
		return MultiPointSynchronizer.GetSources(relativeFilePath, MultiPointSynchronizer.EndPoints.Where(e => e != this));
	}

	public override string ToString()
	{
		return Identifier;
	}

	protected virtual void Dispose(bool disposing)
	{
		if (!_disposedValue)
		{
			if (disposing)
			{
				// Monitoring stops first, so no new event can re-arm the timer while disposal
				// runs.
				StopEventMonitoring();
				// The file system is disposed unless the options say it is owned elsewhere.
				if (!Options.DontDisposeFileSystem)
				{
					(FileSystem as IDisposable)?.Dispose();
				}
                // After this, OnFileSystemEvent ignores the ObjectDisposedException from re-arming
                // the timer.
                _eventsTimer?.Dispose();
            }
			_disposedValue = true;
		}
	}

	~EndPointSynchronizer()
	{
		// The finalizer passes false, so it only sets the disposed flag.
		Dispose(false);
	}

	/// <summary>
	/// Releases the resources used by this end point synchronizer.
	/// </summary>
	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	protected class StateDiff
	{
		public StateDiff(IReadOnlyList<StateEvent> createdEntries, IReadOnlyList<StateEvent> movedEntries, IReadOnlyList<StateEvent> changedEntries, IReadOnlyList<StateEvent> contentChangedEntries, IReadOnlyList<StateEvent> deletedEntries)
		{
			// Null lists are rejected; empty lists are allowed.
			CreatedEntries = createdEntries ?? throw new ArgumentNullException(nameof(createdEntries));
			MovedEntries = movedEntries ?? throw new ArgumentNullException(nameof(movedEntries));
			ChangedEntries = changedEntries ?? throw new ArgumentNullException(nameof(changedEntries));
			ContentChangedEntries = contentChangedEntries ?? throw new ArgumentNullException(nameof(contentChangedEntries));
			DeletedEntries = deletedEntries ?? throw new ArgumentNullException(nameof(deletedEntries));
		}

		/// <summary>
		/// TransactedSaveStateDiff and SaveStateDiff do nothing when all five lists are empty.
		/// </summary>
		public bool IsEmpty => CreatedEntries.Count == 0 && MovedEntries.Count == 0 && ChangedEntries.Count == 0 && ContentChangedEntries.Count == 0 && DeletedEntries.Count == 0;
		public IReadOnlyList<StateEvent> CreatedEntries { get; }
		public IReadOnlyList<StateEvent> MovedEntries { get; }
		public IReadOnlyList<StateEvent> ChangedEntries { get; }
		public IReadOnlyList<StateEvent> ContentChangedEntries { get; }
		public IReadOnlyList<StateEvent> DeletedEntries { get; }
	}
}
