using System;
using System.IO;

using ValviVan.Core.ProjFS;

namespace ValviVan.Core.ProjFS
{
    /// <summary>
    /// Represents a projected file system item.
    /// </summary>
    public abstract class ProjectedFileSystemItem
    {
        /// <summary>
        /// Writes the file content to <see cref="Stream"/>.
        /// </summary>
        /// <param name="output">The stream to which the data should be written.</param>
        /// <param name="fileOffset"></param>
        /// <param name="count"></param>
        /// <param name="prefferedBufferAlignment"></param>
        public abstract void WriteData(Stream output, long fileOffset, int count, int prefferedBufferAlignment);

        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectedFileSystemItem" />.
        /// </summary>
        /// <param name="name">Item name.</param>
        public ProjectedFileSystemItem(string name)
        {
            // FileSystemItem passes info?.Name, so a null info is rejected here.
            if (name == null)
                throw new ArgumentNullException(nameof(name));

            Name = name;
        }

        /// <summary>
        /// Gets the item name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; }

        /// <summary>
        /// Gets the length.
        /// </summary>
        /// <value>
        /// The length.
        /// </value>
        public virtual long Length { get; set; }

        /// <summary>
        /// Gets the create time.
        /// </summary>
        /// <value>
        /// The create time.
        /// </value>
        public virtual DateTime CreationTime { get; set; }

        /// <summary>
        /// Gets the last access time.
        /// </summary>
        /// <value>
        /// The last access time.
        /// </value>
        public virtual DateTime LastAccessTime { get; set; }

        /// <summary>
        /// Gets the last write time.
        /// </summary>
        /// <value>
        /// The last write time.
        /// </value>
        public virtual DateTime LastWriteTime { get; set; }

        /// <summary>
        /// Gets the change time.
        /// </summary>
        /// <value>
        /// The change time.
        /// </value>
        public virtual DateTime ChangeTime { get; set; }

        /// <summary>
        /// Gets the attributes.
        /// </summary>
        /// <value>
        /// The attributes.
        /// </value>
        public virtual FileAttributes Attributes { get; set; }

        /// <summary>
        /// Gets the version info.
        /// </summary>
        /// <value>
        /// The version info.
        /// </value>
        public virtual PRJ_PLACEHOLDER_VERSION_INFO VersionInfo { get; set; }

        /// <summary>
        /// Gets the value indicating whether this item is a directory.
        /// </summary>
        /// <value>
        /// The value indicating whether this item is a directory.
        /// </value>
        public bool IsDirectory
        {
            // IsDirectory is derived entirely from the Directory attribute flag. The setter
            // toggles only that flag and leaves the other attributes as they are.
            get => Attributes.HasFlag(FileAttributes.Directory);
            set
            {
                if (value)
                    Attributes |= FileAttributes.Directory;
                else
                    Attributes &= ~FileAttributes.Directory;
            }
        }

        /// <summary>
        /// Returns the specified number aligned (down).
        /// </summary>
        /// <param name="number">The number to align.</param>
        /// <param name="alignment">The alignment to use.</param>
        public static int AlignDown(int number, int alignment)
        {
            // Zero disables alignment. Only negative alignments are rejected.
            if (alignment < 0)
                throw new ArgumentException(null, nameof(alignment));

            if (alignment == 0)
                return number;

            // Numbers below the alignment are returned unchanged. Example: AlignDown(100, 4096) is
            // 100, not 0.
            if (number % alignment == 0 || number < alignment)
                return number;

            // Example: AlignDown(85000, 4096) is 85000 / 4096 = 20, times 4096 = 81920.
            return number / alignment * alignment;
        }

        /// <summary>
        /// Copies content from input stream to output stream.
        /// </summary>
        /// <param name="input">The input stream.</param>
        /// <param name="output">The output stream.</param>
        /// <param name="fileOffset">The file offset.</param>
        /// <param name="count">The count.</param>
        /// <param name="prefferedBufferAlignment">The preffered buffer alignment.</param>
        /// <exception cref="ArgumentNullException">input</exception>
        /// <exception cref="ArgumentNullException">output</exception>
        public virtual void StreamData(System.IO.Stream input, System.IO.Stream output, long fileOffset, int count, int prefferedBufferAlignment)
        {
            if (input == null)
                throw new ArgumentNullException(nameof(input));

            if (output == null)
                throw new ArgumentNullException(nameof(output));

            // A zero count returns before any buffer is allocated or the input is touched.
            if (count == 0)
                return;

            // The buffer size is aligned down from 85,000 bytes. With an alignment of 4096 it
            // becomes 81,920.
            var bufferSize = AlignDown(85_000, prefferedBufferAlignment);
            // The buffer is never larger than count. Example: count 512 gives a 512-byte buffer.
            var buffer = new byte[Math.Min(count, bufferSize)];
            int read; // overall
            int done; // operation

            // An unseekable stream is advanced by reading and discarding bytes. A seekable one
            // seeks to fileOffset from the beginning. With fileOffset 0, neither happens and
            // reading starts at the stream's current position.
            if (fileOffset > 0 && !input.CanSeek) // unseekable
            {
                var skip = fileOffset;
                do
                {
                    done = input.Read(buffer, 0, (int)Math.Min(buffer.Length, skip));
                    // If the input ends before fileOffset is reached, nothing is written and no
                    // error is raised.
                    if (done == 0)
                        return;
                    skip -= done;
                } while (skip > 0);
            }
            else if (fileOffset > 0)
                input.Seek(fileOffset, SeekOrigin.Begin);

            // read holds the number of bytes still to copy, not the number already copied.
            read = count;
            do
            {
                done = input.Read(buffer, 0, Math.Min(buffer.Length, read));
                // Input that ends early leaves fewer than count bytes written, without an error.
                if (done == 0)
                    return;
                output.Write(buffer, 0, done);
                read -= done;
            } while (read > 0);
        }

        /// <summary>
        /// Returns a <see cref="string" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A string that represents this instance.
        /// </returns>
        public override string ToString() => Name;

        /// <summary>
        /// ToFileTime converts the DateTime values to UTC file times. It throws for values earlier
        /// than what a file time can represent.
        /// </summary>
        internal ProjectedFileSystem.PRJ_FILE_BASIC_INFO ToNative() => new ProjectedFileSystem.PRJ_FILE_BASIC_INFO
        {
            ChangeTime = ChangeTime.ToFileTime(),
            CreationTime = CreationTime.ToFileTime(),
            FileAttributes = Attributes,
            FileSize = Length,
            IsDirectory = IsDirectory,
            LastAccessTime = LastAccessTime.ToFileTime(),
            LastWriteTime = LastWriteTime.ToFileTime()
        };
    }
}
