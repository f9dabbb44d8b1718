/*
 * Exposes a caller-supplied Stream as stream-type shell content. Seek, Read and GetContentStream
 * are forwarded to the stream, and Dispose closes it, so this object owns the stream.
 */
using System;
using System.IO;
using ValviVan.Core.WindowsShell;

namespace ValviVan.Core
{
    public class StreamShellContent : ShellContent, IDisposable
    {
        /// <summary>
        /// When set, this replaces Stream.Length. It serves streams that cannot report a length,
        /// whose Length property throws NotSupportedException.
        /// </summary>
        private readonly Nullable<Int64> _length;

        public StreamShellContent(Stream stream, Nullable<Int64> length = null)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));

            this.Stream = stream;
            _length = length;
        }

        public Stream Stream { get; }

        public override Int64 Length
        {
            get
            {
                if (_length.HasValue)
                {
                    return _length.Value;
                }
                else
                {
                    return Stream.Length;
                }
            }
        }

        public override STGTY Type => STGTY.STGTY_STREAM;

        public void Dispose()
        {
            this.Stream.Dispose();
        }

        public override Nullable<Int64> Seek(Int64 offset, SeekOrigin origin)
        {
            return Stream.Seek(offset, origin);
        }

        /// <summary>
        /// Always fills array from index 0 and returns the number of bytes read, which may be less
        /// than count.
        /// </summary>
        public override Int32 Read(Byte[] array, Int32 count)
        {
            return Stream.Read(array, 0, count);
        }

        public override Stream GetContentStream()
        {
            // Returns the owned stream itself, so disposing the returned stream also disposes this
            // content's stream.
            return Stream;
        }
    }
}
