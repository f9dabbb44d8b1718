/*
 * Holds a fixed snapshot of a file's attributes and its four timestamps, copied from a
 * FILE_BASIC_INFO. Each time is exposed in UTC and also as local time.
 */
using System;
using System.IO;
using ValviVan.Core.WindowsShell;

namespace ValviVan.Core.Utilities
{
    public sealed class FileSystemBasicInfo
    {
        internal FileSystemBasicInfo(ref FileSystemEntry.FILE_BASIC_INFO info)
        {
            Attributes = info.FileAttributes;
            CreationTimeUtc = info.CreationTimeUtc;
            LastAccessTimeUtc = info.LastAccessTimeUtc;
            LastWriteTimeUtc = info.LastWriteTimeUtc;
            ChangeTimeUtc = info.ChangeTimeUtc;
        }

        public FileAttributes Attributes { get; }

        public DateTime CreationTimeUtc { get; }

        /// <summary>
        /// The local-time variants are recomputed on each read using the current time-zone rules;
        /// only the UTC values are stored.
        /// </summary>
        public DateTime CreationTime => CreationTimeUtc.ToLocalTime();

        public DateTime LastAccessTimeUtc { get; }

        public DateTime LastAccessTime => LastAccessTimeUtc.ToLocalTime();

        public DateTime LastWriteTimeUtc { get; }

        public DateTime LastWriteTime => LastWriteTimeUtc.ToLocalTime();

        public DateTime ChangeTimeUtc { get; }

        public DateTime ChangeTime => ChangeTimeUtc.ToLocalTime();
    }
}
