using System;
using System.IO;
using ValviVan.Core.WindowsShell;

namespace ValviVan.Core
{
    /// <summary>
    /// The content of a shell item, read as a stream by the client; the properties feed the
    /// stream's STATSTG.
    /// </summary>
    public abstract class ShellContent
    {
        public virtual string Name { get; set; }
        public abstract long Length { get; }
        public virtual DateTime CreationTime => DateTime.MinValue;
        public virtual DateTime LastWriteTime => DateTime.MinValue;
        public virtual DateTime LastAccessTime => DateTime.MinValue;
        public virtual STGTY Type => STGTY.STGTY_STREAM;
        public virtual Guid Clsid => Guid.Empty;
        public virtual int LocksSupported => 0;
        public virtual STGM Mode => STGM.STGM_READ;
        public virtual int StateBits => 0;

        /// <summary>
        /// Reads up to <paramref name="count"/> bytes into <paramref name="array"/> from index 0 and
        /// returns the number read.
        /// </summary>
        public abstract int Read(byte[] array, int count);

        /// <summary>
        /// Moves the read position; returns the new position, or null when it is unknown.
        /// </summary>
        public abstract long? Seek(long offset, SeekOrigin origin);

        public abstract Stream GetContentStream();
    }
}
