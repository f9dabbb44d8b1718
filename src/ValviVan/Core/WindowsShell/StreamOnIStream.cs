/*
 * Adapts a COM IStream to the .NET Stream API. Each call is forwarded to the wrapped stream, and
 * out-pointer results are read back as return values through short-lived ComMemory blocks. Dispose
 * clears the field before it releases the COM object. After that the Can* properties return false,
 * and every call through the Stream property throws ObjectDisposedException.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// A <see cref="Stream"/> over a COM <see cref="IStream"/>. Disposing it releases the COM stream.
    /// </summary>
    public class StreamOnIStream : Stream
    {
        /// <summary>
        /// Tells Stat to fill in no element name, because Length only needs cbSize.
        /// </summary>
        private const int STATFLAG_NONAME = 1;
        private IStream _stream;

        public StreamOnIStream(IStream stream)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
        }

        public override bool CanRead => _stream != null;
        public override bool CanSeek => _stream != null;
        public override bool CanWrite => _stream != null;

        public override long Length
        {
            get
            {
                Stream.Stat(out System.Runtime.InteropServices.ComTypes.STATSTG stat, STATFLAG_NONAME);
                return stat.cbSize;
            }
        }

        public override long Position
        {
            // Seeking zero bytes from Current does not move the stream and returns the current
            // offset.
            get => Seek(0, SeekOrigin.Current);
            set => Seek(value, SeekOrigin.Begin);
        }

        private IStream Stream => _stream ?? throw new ObjectDisposedException(nameof(StreamOnIStream));

        public override void Flush() => Stream.Commit(0);

        public override int Read(byte[] buffer, int offset, int count)
        {
            ValidateBuffer(buffer, offset, count);
            using (var pRead = new ShellN.ComMemory(sizeof(int)))
            {
                // IStream.Read fills the array from index zero, so only a zero offset can read
                // straight into the caller's buffer. Otherwise the data goes into a temporary
                // array and only the bytes actually read are copied. For example, offset 4 with 3
                // bytes read fills buffer[4..6].
                if (offset == 0)
                {
                    Stream.Read(buffer, count, pRead.Pointer);
                    return Marshal.ReadInt32(pRead.Pointer);
                }

                var temp = new byte[count];
                Stream.Read(temp, count, pRead.Pointer);
                var done = Marshal.ReadInt32(pRead.Pointer);
                Buffer.BlockCopy(temp, 0, buffer, offset, done);
                return done;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            ValidateBuffer(buffer, offset, count);
            // The same index-zero rule as Read applies: a nonzero offset first copies the slice
            // into a fresh array. The written-count pointer is zero, so the written count is not
            // fetched.
            if (offset != 0)
            {
                var temp = new byte[count];
                Buffer.BlockCopy(buffer, offset, temp, 0, count);
                buffer = temp;
            }
            Stream.Write(buffer, count, IntPtr.Zero);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            // SeekOrigin's values are the STREAM_SEEK ones (SET, CUR, END).
            using (var pNew = new ShellN.ComMemory(sizeof(long)))
            {
                Stream.Seek(offset, (int)origin, pNew.Pointer);
                return Marshal.ReadInt64(pNew.Pointer);
            }
        }

        public override void SetLength(long value) => Stream.SetSize(value);

        protected override void Dispose(bool disposing)
        {
            var stream = _stream;
            _stream = null;
            // Only a runtime callable wrapper holds a COM reference to release. A managed IStream
            // is simply dropped.
            if (stream != null && Marshal.IsComObject(stream))
            {
                Marshal.ReleaseComObject(stream);
            }
            base.Dispose(disposing);
        }

        private static void ValidateBuffer(byte[] buffer, int offset, int count)
        {
            if (buffer == null)
                throw new ArgumentNullException(nameof(buffer));

            // The slice must fit the buffer. With length 10 and offset 4, count 6 passes and count
            // 7 throws.
            if (offset < 0 || count < 0 || offset + count > buffer.Length)
                throw new ArgumentOutOfRangeException(nameof(count));
        }
    }
}
