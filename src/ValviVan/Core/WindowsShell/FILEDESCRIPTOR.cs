/*
 * Builds native file descriptors, either from a FileInfo or from a shell id list. Both public
 * factories gather a name and optional attributes, size and times, then hand them to Create.
 * Create starts from FD_UNICODE and sets each FD_* bit only when the matching value is present, so
 * a reader can tell which fields are filled. The field order here is the native order, and it must
 * not be changed.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// FILEDESCRIPTORW. The times are FILETIME values held as 64-bit integers; each sits on an
    /// 8-byte boundary, so the native layout (592 bytes) is kept.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FILEDESCRIPTOR
    {
        public FD_FLAGS dwFlags;
        public Guid clsid;
        public ShellN.tagSIZE sizel;
        public POINT pointl;
        public FileAttributes dwFileAttributes;
        public long ftCreationTime;
        public long ftLastAccessTime;
        public long ftLastWriteTime;
        public uint nFileSizeHigh;
        public uint nFileSizeLow;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string cFileName;

        /// <summary>
        /// FileInfo supplies all five optional values, so every FD_* bit ends up set.
        /// </summary>
        public static FILEDESCRIPTOR FromFileInfo(FileInfo info)
        {
            if (info == null) throw new ArgumentNullException(nameof(info));

            return Create(info.Name, info.Attributes, info.Length,
                info.CreationTime, info.LastAccessTime, info.LastWriteTime);
        }

        /// <summary>
        /// A server <see cref="ShellItem"/> is described from its own properties, where an unset
        /// date (MinValue) is left out; any other id list is read through the shell.
        /// </summary>
        public static FILEDESCRIPTOR FromIdList(IWithIdList idList)
        {
            if (idList == null) throw new ArgumentNullException(nameof(idList));

            if (idList is ShellItem item)
            {
                // A folder gets the Directory attribute and no size, so FD_FILESIZE stays clear
                // for it.
                var folder = item.IsFolder;
                // When FileName is null, the display name is used instead.
                return Create(item.FileName ?? item.DisplayName,
                    folder ? FileAttributes.Directory : FileAttributes.Normal,
                    folder ? (long?)null : item.Size,
                    NullIfUnset(item.DateCreated), NullIfUnset(item.DateAccessed),
                    NullIfUnset(item.DateModified));
            }

            // Any other id list is opened as a shell item. Its file-name property is preferred,
            // with the normal display name as the fallback.
            var shellItem = Item.FromIDList(idList);
            var name = shellItem.GetPropertyValue<string>(WindowsPropertySystem.System.FileName);
            return Create(name ?? shellItem.SIGDN_NORMALDISPLAY, shellItem.FileAttributes, shellItem.Size,
                shellItem.DateCreated, shellItem.DateAccessed, shellItem.DateModified);
        }

        /// <summary>
        /// DateTime.MinValue marks a date the item never set. Turning it into null keeps the
        /// matching FD_* time flag clear.
        /// </summary>
        private static DateTime? NullIfUnset(DateTime value) =>
            value == DateTime.MinValue ? (DateTime?)null : value;

        /// <summary>
        /// Each value given sets its FD_* flag; a null value leaves its field and flag clear.
        /// </summary>
        private static FILEDESCRIPTOR Create(string name, FileAttributes? attributes, long? size,
            DateTime? creationTime, DateTime? lastAccessTime, DateTime? lastWriteTime)
        {
            // FD_UNICODE is always set because cFileName is marshaled as UTF-16.
            var descriptor = new FILEDESCRIPTOR { dwFlags = FD_FLAGS.FD_UNICODE, cFileName = name };
            if (attributes.HasValue)
            {
                descriptor.dwFlags |= FD_FLAGS.FD_ATTRIBUTES;
                descriptor.dwFileAttributes = attributes.Value;
            }

            if (size.HasValue)
            {
                descriptor.dwFlags |= FD_FLAGS.FD_FILESIZE;
                // The 64-bit size is split into two halves. For example, 5,000,000,000
                // (0x12A05F200) gives a high part of 1 and a low part of 0x2A05F200, which is
                // 705,032,704.
                descriptor.nFileSizeHigh = (uint)(size.Value >> 32);
                descriptor.nFileSizeLow = (uint)(size.Value & 0xFFFFFFFF);
            }

            if (creationTime.HasValue)
            {
                descriptor.dwFlags |= FD_FLAGS.FD_CREATETIME;
                descriptor.ftCreationTime = Conversions.ToPositiveFileTime(creationTime.Value);
            }

            if (lastAccessTime.HasValue)
            {
                descriptor.dwFlags |= FD_FLAGS.FD_ACCESSTIME;
                descriptor.ftLastAccessTime = Conversions.ToPositiveFileTime(lastAccessTime.Value);
            }

            if (lastWriteTime.HasValue)
            {
                descriptor.dwFlags |= FD_FLAGS.FD_WRITESTIME;
                descriptor.ftLastWriteTime = Conversions.ToPositiveFileTime(lastWriteTime.Value);
            }

            return descriptor;
        }

        /// <summary>
        /// The file name alone stands for the descriptor, which can be null if no name was given.
        /// </summary>
        public override string ToString() => cFileName;
    }
}
