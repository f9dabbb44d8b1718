using System;
using System.IO;
using System.Text;

namespace ValviVan.Core
{
    /// <summary>
    /// Shell content in memory, encapsulated in a <see cref="MemoryStream" />.
    /// </summary>
    /// <seealso cref="ValviVan.Core.ShellContent" />
    /// <seealso cref="System.IDisposable" />
    public class MemoryShellContent : ShellContent, IDisposable
    {
        // Stream backing the content
        private readonly Stream _stream;

        /// <summary>
        /// Initializes a new instance of the <see cref="MemoryShellContent" /> class.
        /// </summary>
        /// <param name="text">The text.</param>
        public MemoryShellContent(string text)
            : this(text, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MemoryShellContent"/> class.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="encoding">The character encoding to use. If <c>null</c>, UTF-8.</param>
        public MemoryShellContent(string text, Encoding encoding)
        {
            // A null encoding means UTF-8.
            if (encoding == null)
            {
                encoding = Encoding.UTF8;
            }
            // Null or empty text gives an empty, growable stream, which avoids passing null to
            // GetBytes.
            if (String.IsNullOrEmpty(text))
            {
                _stream = new MemoryStream();
            }
            else
            {
                _stream = new MemoryStream(encoding.GetBytes(text));
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MemoryShellContent" /> class.
        /// </summary>
        /// <param name="bytes">The bytes.</param>
        public MemoryShellContent(byte[] bytes)
        {
            // Null bytes gives an empty stream instead of throwing. A non-null array is wrapped by
            // MemoryStream in a fixed-size stream over that same array.
            _stream = (bytes != null) ? (Stream)new MemoryStream(bytes) : new MemoryStream();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MemoryShellContent" /> class.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <exception cref="System.ArgumentNullException">stream</exception>
        public MemoryShellContent(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            // The caller's stream becomes owned by this object: Dispose(true) disposes it.
            _stream = stream;
        }

        /// <summary>
        /// When overridden in a derived class, gets an integer value representing the length or size, in bytes, of a shell content object.
        /// </summary>
        /// <returns>The length or size, in bytes, of a shell content object.</returns>
        public override long Length
        {
            // A stream that does not support seeking throws NotSupportedException here.
            get { return _stream.Length; }
        }

        /// <summary>
        /// When overridden in a derived class, gets an integer value representing the length or type of a shell content object.
        /// </summary>
        /// <returns>The type of the shell content object.</returns>
        public override WindowsShell.STGTY Type
        {
            get { return WindowsShell.STGTY.STGTY_STREAM; }
        }
        
        /// <summary>
        /// When overridden in a derived class, sets or retrieves the current position within the shell content object.
        /// </summary>
        public override long? Seek(long offset, SeekOrigin origin)
        {
            return _stream.Seek(offset, origin);
        }

        /// <summary>
        /// When overridden in a derived class, Reads a sequence of bytes from the shell content object and retrieves the number of bytes requested by the caller.
        /// </summary>
        public override int Read(byte[] array, int count)
        {
            // Data is always written starting at index 0 of array. The call may return fewer than
            // count bytes, and returns 0 at the end of the stream.
            return _stream.Read(array, 0, count);
        }

        /// <summary>
        /// Gets the backing stream.
        /// </summary>
        /// <returns>The backing system.</returns>
        public override Stream GetContentStream()
        {
            // This is the same instance used by Read and Seek, so the position is shared. It
            // becomes unusable once this object is disposed.
            return _stream;
        }
        
        #region IDisposable Support
        private bool _disposedValue = false;

        /// <summary>
        /// On the finalizer path (disposing false) _stream is left alone, because it may already
        /// have been finalized.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    _stream.Dispose();
                }

                _disposedValue = true;
            }
        }

        ~MemoryShellContent()
        {
            Dispose(false);
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            Dispose(true);
            // The stream has already been released, so the finalizer would have nothing left to
            // do.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
