/*
 * Exposes a Stream as ShellContent that the client reads through an IPC cookie registered at
 * construction, instead of receiving a copy of its bytes. Length, Read and Seek pass straight to
 * the wrapped stream. Dispose removes the cookie first, then disposes the stream only when
 * disposeStream was true.
 */
using System;
using System.IO;
using ValviVan.Core.WindowsShell;

namespace ValviVan.Core.Ipc
{
    /// <summary>
    /// A stream read by the client through its own IPC cookie, instead of copying its bytes.
    /// </summary>
    internal sealed class IpcStream : ShellContent, IDisposable
    {
        internal readonly IpcCookie _ipcCookie;
        private readonly Stream _stream;
        private readonly bool _disposeStream;

        public IpcStream(Stream stream, bool disposeStream)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
            _disposeStream = disposeStream;
            _ipcCookie = IpcCookie.Create(this);
        }

        public override long Length => _stream.Length;
        public override STGTY Type => STGTY.STGTY_STREAM;
        /// <summary>
        /// Always fills the array from index 0, as ShellContent.Read expects.
        /// </summary>
        public override int Read(byte[] array, int count) => _stream.Read(array, 0, count);
        public override long? Seek(long offset, SeekOrigin origin) => _stream.Seek(offset, origin);
        public override Stream GetContentStream() => _stream;

        public void Dispose()
        {
            IpcCookie.Remove(_ipcCookie);
            if (_disposeStream) _stream.Dispose();
        }
    }
}
