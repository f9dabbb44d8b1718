using System;
using System.IO;

namespace ValviVan.Core.ProjFS
{
    /// <summary>
    /// Represents a file system item.
    /// </summary>
    public class FileSystemItem : ProjectedFileSystemItem
    {
        /// <summary>
        /// Gets a file or directory from a physical file system.
        /// </summary>
        /// <param name="path">Path of the file or directory.</param>
        /// <returns><see cref="FileSystemItem"/> corresponding to the specified path.</returns>
        public static FileSystemItem Get(string path)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));

            // Directories are checked before files. A path that is neither returns null instead of
            // throwing.
            if (Directory.Exists(path))
                return new FileSystemItem(new DirectoryInfo(path));

            if (File.Exists(path))
                return new FileSystemItem(new FileInfo(path));

            return null;
        }

        /// <summary>
        /// Constructs a new instance of <see cref="FileSystemItem"/>.
        /// </summary>
        /// <param name="info">The information about the file or directory.</param>
        public FileSystemItem(FileSystemInfo info)
            : base(info?.Name)
        {
            Info = info;

            // Version info contains a 128 bytes content ID and a 128 bytes provider ID
            var version = default(PRJ_PLACEHOLDER_VERSION_INFO);

            // The file attributes, size and last write time are stored in the content ID, so they can be retrieved
            // without having to query the backing store.
            version.ContentID = new byte[128];
            // Layout: bytes 0–3 hold the attributes, 4–11 the length, and 12–19 the last write
            // time in ticks. Bytes 20–127 stay zero. BitConverter writes these values in machine
            // byte order, so readers must use the same offsets and byte order.
            var offset = 0;
            Array.Copy(BitConverter.GetBytes((Int32)Attributes), 0, version.ContentID, offset, sizeof(Int32));
            offset += 4;
            // Length is 0 for directories, so two directory entries differ here only by attributes
            // and write time.
            Array.Copy(BitConverter.GetBytes(Length), 0, version.ContentID, offset, sizeof(Int64));
            offset += 8;
            Array.Copy(BitConverter.GetBytes(LastWriteTime.Ticks), 0, version.ContentID, offset, sizeof(Int64));

            VersionInfo = version;
        }

        /// <summary>
        /// Gets the information about the file or directory.
        /// </summary>
        /// <value>
        /// An instance of <see cref="FileSystemInfo"/> that describes a file system item.
        /// </value>
        public FileSystemInfo Info { get; }

        /// <summary>
        /// Gets the length.
        /// </summary>
        /// <value>
        /// The length.
        /// </value>
        public override long Length => IsDirectory ? 0 : ((FileInfo)Info).Length;

        /// <summary>
        /// Gets the file attributes.
        /// </summary>
        /// <value>
        /// The attributes.
        /// </value>
        public override FileAttributes Attributes { get => Info.Attributes; set => Info.Attributes = value; }

        /// <summary>
        /// Gets the create time.
        /// </summary>
        /// <value>
        /// The create time.
        /// </value>
        public override DateTime CreationTime { get => Info.CreationTime; set => Info.CreationTime = value; }

        /// <summary>
        /// Gets the last access time.
        /// </summary>
        /// <value>
        /// The last access time.
        /// </value>
        public override DateTime LastAccessTime { get => Info.LastAccessTime; set => Info.LastAccessTime = value; }

        /// <summary>
        /// Gets the last write time.
        /// </summary>
        /// <value>
        /// The last write time.
        /// </value>
        public override DateTime LastWriteTime { get => Info.LastWriteTime; set => Info.LastWriteTime = value; }

        /// <summary>
        /// Gets the change time.
        /// </summary>
        /// <value>
        /// The change time.
        /// </value>
        public override DateTime ChangeTime { get => LastWriteTime; set => LastWriteTime = value; }

        /// <summary>
        /// Writes the file content to <see cref="Stream"/>.
        /// </summary>
        /// <param name="output">The stream to which the data should be written.</param>
        /// <param name="fileOffset"></param>
        /// <param name="count"></param>
        /// <param name="prefferedBufferAlignment"></param>
        public override void WriteData(Stream output, long fileOffset, int count, int prefferedBufferAlignment)
        {
            if (output == null)
                throw new ArgumentNullException(nameof(output));

            // The file is reopened by full path on every call, so the data streamed is whatever is
            // on disk at that moment.
            using (var input = File.OpenRead(Info.FullName))
                StreamData(input, output, fileOffset, count, prefferedBufferAlignment);
        }
    }
}
