using System;
using System.Collections.Generic;
using System.IO;

namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// An event held in the watcher's synthesis buffer, or one it synthesized from several raw events.
    /// </summary>
    public class SyntheticLocalFileSystemWatcherEventArgs : LocalFileSystemWatcherEventArgs
    {
        internal readonly ulong _id;
        internal readonly ulong _parentId;

        // Set once a synthesized event has consumed this one.
        internal bool _invalid;

        // The raw events a synthesized event was made from.
        internal List<LocalFileSystemWatcherEventArgs> _sourceEvents;

        internal SyntheticLocalFileSystemWatcherEventArgs(string path, string oldPath, WatcherChangeTypes action, DateTime creationTime, DateTime lastModificationTime, DateTime lastChangeTime, DateTime lastAccessTime, ulong allocatedLength, long size, FileAttributes attributes, uint reparsePointTag, ulong id, ulong parentId, ulong? oldParentId, string volumeGuid)
            : base(path, oldPath, action, creationTime, lastModificationTime, lastChangeTime, lastAccessTime, allocatedLength, size, attributes, reparsePointTag, id, parentId, oldParentId, volumeGuid)
        {
            _id = id;
            _parentId = parentId;
        }
    }
}
