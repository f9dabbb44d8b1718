/*
 * Immutable payload of one watcher event, either raw or synthesized. The constructor stamps
 * EventTime, copies the record fields, and converts the 64-bit file ids to Guids with
 * LocalFileSystemWatcher.ToGuidId, so ids from native records and from FileSystemEntry lookups
 * compare in one form.
 */
using System;
using System.IO;

namespace ValviVan.Core.Utilities
{
    public class LocalFileSystemWatcherEventArgs : EventArgs
    {
        internal LocalFileSystemWatcherEventArgs(string path, string oldPath, WatcherChangeTypes action, DateTime creationTime, DateTime lastModificationTime, DateTime lastChangeTime, DateTime lastAccessTime, ulong allocatedLength, long size, FileAttributes attributes, uint reparsePointTag, ulong id, ulong parentId, ulong? oldParentId, string volumeGuid)
        {
            // The moment these args were built, in local time, not when the change happened on
            // disk; rename pairing measures the gap between two of these values.
            EventTime = DateTime.Now;

            Path = path;
            OldPath = oldPath;
            Action = action;

            CreationTime = creationTime;
            LastModificationTime = lastModificationTime;
            LastChangeTime = lastChangeTime;
            LastAccessTime = lastAccessTime;
            AllocatedLength = allocatedLength;
            Size = size;
            Attributes = attributes;
            ReparsePointTag = reparsePointTag;

            Id = LocalFileSystemWatcher.ToGuidId(id);
            ParentId = LocalFileSystemWatcher.ToGuidId(parentId);
            VolumeGuid = volumeGuid;
            // Stays null when there was no old name, and ToString then leaves it out.
            if (oldParentId.HasValue)
            {
                OldParentId = LocalFileSystemWatcher.ToGuidId(oldParentId.Value);
            }
        }

        public string Path { get; }
        public string OldPath { get; }

        public WatcherChangeTypes Action { get; }

        public DateTime CreationTime { get; }
        public DateTime LastModificationTime { get; }
        public DateTime LastChangeTime { get; }
        public DateTime LastAccessTime { get; }
        public ulong AllocatedLength { get; }
        public long Size { get; }
        public FileAttributes Attributes { get; }
        public uint ReparsePointTag { get; }

        public Guid Id { get; }
        public Guid ParentId { get; }
        public string VolumeGuid { get; }
        
        public Guid? OldParentId { get; }

        public DateTime EventTime { get; }

        /// <summary>
        /// Starts with Action and Id, then adds only the parts that are present, as in Renamed
        /// &lt;guid&gt; Path:'b.txt' OldPath:'a.txt' OldParentId:&lt;guid&gt;.
        /// </summary>
        public override string ToString()
        {
            string info = Action.ToString() + " " + Id.ToString();
            if (Path != null)
            {
                info += " Path:'" + Path + "'";
            }

            if (OldPath != null)
            {
                info += " OldPath:'" + OldPath + "'";
            }

            if (OldParentId != null)
            {
                info += " OldParentId:" + OldParentId.ToString();
            }

            return info;
        }
    }
}
