/*
 * Pairs a shell FILEDESCRIPTOR with a source for the file's contents, so those contents can be
 * handed to native code as a COM IStream. The factories build the descriptor from a shell id list
 * or a FileInfo. Unless the caller supplies a callback, they attach a default one that opens the
 * content only when it is asked for. Content is resolved by checking an explicitly set Stream
 * first and then calling GetStreamFunc. GetNativeStream returns a read-only ReadStream adapter
 * that resolves the content once and forwards Read, Seek, Stat, Commit and CopyTo to it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using ValviVan.Core.WindowsShell;

namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// Descriptor for the content of a file descriptor.
    /// </summary>
    public class FileStreamDescriptor
    {
        /// <summary>
        /// Gets or sets the descriptor.
        /// </summary>
        /// <value>The descriptor.</value>
        public virtual FILEDESCRIPTOR Descriptor { get; set; }

        /// <summary>
        /// Gets or sets the stream.
        /// </summary>
        public virtual Stream? Stream { get; set; }

        /// <summary>
        /// Gets the index.
        /// </summary>
        /// <value>The index.</value>
        public virtual int Index { get; protected internal set; }

        /// <summary>
        /// Callback to get the stream on-demand.
        /// </summary>
        /// <value>The get stream delegate.</value>
        public virtual Func<FileStreamDescriptor, Stream?>? GetStreamFunc { get; set; }

        public override string ToString()
        {
            return Descriptor.ToString();
        }

        /// <summary>
        /// Creates a descriptor from an <see cref="IWithIdList"/>.
        /// </summary>
        /// <param name="idList">The id list.</param>
        /// <param name="getStreamFunc">Option callback function to be called back to retrieve the <see cref="Stream"/>.</param>
        /// <returns>A new descriptor.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="idList"/> is null</exception>
        /// <exception cref="ArgumentException">If the id list of <paramref name="idList" /> is null.</exception>
        public static FileStreamDescriptor FromIdList(IWithIdList idList, Func<FileStreamDescriptor, Stream?>? getStreamFunc = null)
        {
            // A null argument and an argument whose IdList is null are reported with different
            // exception types.
            if (idList is null) throw new ArgumentNullException(nameof(idList));
            if (idList.IdList is null) throw new ArgumentException(null, nameof(idList));

            var result = new FileStreamDescriptor();

            result.Descriptor = FILEDESCRIPTOR.FromIdList(idList);
            result.GetStreamFunc = getStreamFunc;
            // A default callback is chosen only when the caller passes none; an explicit callback
            // always wins.
            if (result.GetStreamFunc is null)
            {
                // Special case for ShellItem, which provides its own content
                if (idList is ShellItem item)
                {
                    // A ShellItem supplies its stream through its content object; if GetContent
                    // returns null, the callback returns null.
                    result.GetStreamFunc = (d) => item.GetContent()?.GetContentStream();
                }
                else
                {
                    // Any other id list is resolved to a shell item and opened for reading while
                    // allowing shared reads; a failed resolution gives a null stream.
                    result.GetStreamFunc = (d) => WindowsShell.Item.FromIDList(idList, true)?.OpenRead(FileShare.Read, true);
                }
            }

            return result;
        }

        public static FileStreamDescriptor FromFilePath(string filePath)
        {
            if (filePath is null) throw new ArgumentNullException(nameof(filePath));

            return FromFileInfo(new FileInfo(filePath));
        }

        public static FileStreamDescriptor FromFileInfo(FileInfo info, Func<FileStreamDescriptor, Stream>? getStreamFunc = null)
        {
            if (info is null) throw new ArgumentNullException(nameof(info));

            var result = new FileStreamDescriptor();
            result.Descriptor = FILEDESCRIPTOR.FromFileInfo(info);

            result.GetStreamFunc = getStreamFunc;
            if (result.GetStreamFunc is null)
            {
                // A new FileStream is opened each time the callback runs. FileShare.ReadWrite lets
                // other processes keep the file open for writing meanwhile.
                result.GetStreamFunc = (d) => new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }

            return result;
        }

        /// <summary>
        /// Returns the assigned Stream if there is one, otherwise the callback's result. That
        /// result is not stored, so every call without a Stream runs the callback again. With
        /// throwIfNull false, a null from the callback is passed back to the caller.
        /// </summary>
        internal Stream GetStream(bool throwIfNull)
        {
            var stream = Stream;
            if (stream is not null)
                return stream;

            var func = GetStreamFunc;
            if (func is not null)
            {
                stream = func(this);
            }

            if (stream is null && throwIfNull)
            {
                throw new ValviVanException("SHB0047: The descriptor '" + (this?.ToString()) + "' must provide a non nullable Stream instance.");
            }

            return stream!;
        }

        internal IStream GetNativeStream()
        {
            // GetIStream is virtual, so this null check applies to whatever an override returns.
            var stream = GetIStream();
            if (stream is null)
            {
                throw new ValviVanException("SHB0043: The descriptor '" + (this?.ToString()) + "' must provide a non nullable IStream instance.");
            }
            return stream;
        }

        protected virtual IStream GetIStream()
        {
            return new ReadStream(this);
        }

        /// <summary>
        /// Exposes the descriptor's content to COM as a read-only IStream. Write, SetSize, Revert,
        /// LockRegion, UnlockRegion and Clone all throw NotSupportedException.
        /// </summary>
        private class ReadStream : IStream
        {
            private readonly FileStreamDescriptor _descriptor;

            private Stream? _stream;

            public ReadStream(FileStreamDescriptor descriptor)
            {
                _descriptor = descriptor;
            }

            /// <summary>
            /// The content is resolved lazily on first use by any member and then cached for the
            /// adapter's lifetime. The order is the descriptor's Stream, then its callback. An
            /// exception is thrown if both yield null.
            /// </summary>
            private Stream Stream
            {
                get
                {
                    if (_stream == null)
                    {
                        _stream = _descriptor.Stream;
                        if (_stream is null && _descriptor.GetStreamFunc is not null)
                        {
                            _stream = _descriptor.GetStreamFunc(_descriptor);
                        }
                        if (_stream is null)
                        {
                            throw new ValviVanException("SHB0042: The descriptor '" + (_descriptor?.ToString()) + "' must provide a non nullable Stream instance.");
                        }
                    }

                    return _stream;
                }
            }

            void IStream.Read(byte[] pv, int cb, nint pcbRead)
            {
                // Bytes always land at offset 0 of pv. The count actually read is written out only
                // when the caller passed a non-null pointer.
                var read = Stream.Read(pv, 0, cb);
                if (pcbRead != IntPtr.Zero)
                {
                    Marshal.WriteInt32(pcbRead, read);
                }
            }

            void IStream.Seek(long dlibMove, int dwOrigin, nint plibNewPosition)
            {
                // The cast works because the COM seek origins 0, 1 and 2 line up with
                // SeekOrigin.Begin, Current and End.
                var newPosition = Stream.Seek(dlibMove, (System.IO.SeekOrigin)dwOrigin);

                if (plibNewPosition != IntPtr.Zero)
                {
                    Marshal.WriteInt64(plibNewPosition, newPosition);
                }
            }

            public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
            {
                var stream = Stream;
                var statFlag = (STATFLAG)grfStatFlag;

                pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG();
                pstatstg.type = (int)STGTY.STGTY_STREAM;
                pstatstg.cbSize = stream.Length;
                pstatstg.grfMode = (int)STGM.STGM_DIRECT;
                // The file name is filled in unless the caller asked for STATFLAG_NONAME.
                if (!statFlag.HasFlag(STATFLAG.STATFLAG_NONAME))
                {
                    pstatstg.pwcsName = _descriptor.Descriptor.cFileName;
                }
                // Times and CLSID come from the descriptor, not from the stream; only the size is
                // taken from the stream itself.
                pstatstg.atime = Conversions.ToFileTime(_descriptor.Descriptor.ftLastAccessTime);
                pstatstg.ctime = Conversions.ToFileTime(_descriptor.Descriptor.ftCreationTime);
                pstatstg.mtime = Conversions.ToFileTime(_descriptor.Descriptor.ftLastWriteTime);
                pstatstg.clsid = _descriptor.Descriptor.clsid;
                // grfMode starts as STGM_DIRECT and the access bits are ORed in. A stream that can
                // neither read nor write makes Stat throw IOException.
                if (stream.CanRead && stream.CanWrite)
                {
                    pstatstg.grfMode |= (int)STGM.STGM_READWRITE;
                }
                else if (stream.CanRead)
                {
                    pstatstg.grfMode |= (int)STGM.STGM_READ;
                }
                else if (stream.CanWrite)
                {
                    pstatstg.grfMode |= (int)STGM.STGM_WRITE;
                }
                else
                {
                    throw new IOException();
                }
            }

            public void Commit(int grfCommitFlags)
            {
                // Commit flags are ignored; Commit just flushes the underlying stream.
                Stream.Flush();
            }

            public void CopyTo(IStream pstm, long cb, nint pcbRead, nint pcbWritten)
            {
                if (pstm is null) throw new ArgumentNullException(nameof(pstm));

                var sourceStream = Stream;

                long numBytesRead;
                // The destination COM stream is wrapped as a .NET Stream, and up to cb bytes are
                // copied from the current position.
                using (var nsr = new StreamOnIStream(pstm))
                {
                    numBytesRead = IOUtilities.CopyTo(sourceStream, nsr, cb, 81920);
                }

                if (pcbRead != IntPtr.Zero)
                {
                    Marshal.WriteInt64(pcbRead, numBytesRead);
                }

                if (pcbWritten != IntPtr.Zero)
                {
                    // The same count is reported as both read and written, since every byte read
                    // is written to pstm.
                    Marshal.WriteInt64(pcbWritten, numBytesRead);
                }

                pstm.Commit(0);
                // After committing, the destination's runtime callable wrapper is fully released.
                // Managed code holding that same pstm reference can no longer call through it.
                Marshal.FinalReleaseComObject(pstm);
            }

            void IStream.Write(byte[] pv, int cb, nint pcbWritten)
            {
                throw new NotSupportedException();
            }

            void IStream.SetSize(long libNewSize)
            {
                throw new NotSupportedException();
            }

            void IStream.Revert()
            {
                throw new NotSupportedException();
            }

            void IStream.LockRegion(long libOffset, long cb, int dwLockType)
            {
                throw new NotSupportedException();
            }

            void IStream.UnlockRegion(long libOffset, long cb, int dwLockType)
            {
                throw new NotSupportedException();
            }

            void IStream.Clone(out IStream ppstm)
            {
                throw new NotSupportedException();
            }
        }
    }
}
