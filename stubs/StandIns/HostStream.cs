// Stands in for the stream that Explorer opens on an item (IShellItem's BHID_Stream, or the one it hands
// to a handler through IInitializeWithStream): a COM IStream over a .NET stream (read, write, seek, stat, size; no
// transactions or locking, as on a plain file stream).
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;
using IStream = System.Runtime.InteropServices.ComTypes.IStream;

namespace StandIns
{
    public sealed class HostStream : IStream
    {
        private const int STGTY_STREAM = 2;
        private const int STG_E_INVALIDFUNCTION = unchecked((int)0x80030001);
        private readonly Stream _stream;

        public HostStream(Stream stream)
        {
            _stream = stream;
        }

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            int read = 0;
            for (int n; read < cb && (n = _stream.Read(pv, read, cb - read)) > 0;)
            {
                read += n;
            }
            if (pcbRead != IntPtr.Zero)
            {
                Marshal.WriteInt32(pcbRead, read);
            }
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            _stream.Write(pv, 0, cb);
            _stream.Flush();
            if (pcbWritten != IntPtr.Zero)
            {
                Marshal.WriteInt32(pcbWritten, cb);
            }
        }

        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            long position = _stream.Seek(dlibMove, (SeekOrigin)dwOrigin);
            if (plibNewPosition != IntPtr.Zero)
            {
                Marshal.WriteInt64(plibNewPosition, position);
            }
        }

        public void SetSize(long libNewSize) => _stream.SetLength(libNewSize);

        /// <summary>
        /// The time fields of the STATSTG are left at zero in this stub, unlike a stream Explorer
        /// opens on a file, whose Stat fills in the times, and a stream that is not a FileStream
        /// gets no name.
        /// </summary>
        public void Stat(out STATSTG pstatstg, int grfStatFlag)
        {
            pstatstg = new STATSTG
            {
                type = STGTY_STREAM,
                cbSize = _stream.Length,
                grfMode = _stream.CanWrite ? (_stream.CanRead ? 2 : 1) : 0, // STGM_READWRITE, STGM_WRITE, STGM_READ
                pwcsName = (grfStatFlag & 1) == 0 && _stream is FileStream file ? Path.GetFileName(file.Name) : null, // not STATFLAG_NONAME
            };
        }

        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
        {
            var buffer = new byte[cb];
            Read(buffer, (int)cb, pcbRead);
            int read = pcbRead == IntPtr.Zero ? (int)cb : Marshal.ReadInt32(pcbRead);
            pstm.Write(buffer, read, pcbWritten);
        }

        public void Commit(int grfCommitFlags) => _stream.Flush();

        public void Revert() => throw new COMException(null, STG_E_INVALIDFUNCTION);

        public void LockRegion(long libOffset, long cb, int dwLockType) => throw new COMException(null, STG_E_INVALIDFUNCTION);

        public void UnlockRegion(long libOffset, long cb, int dwLockType) => throw new COMException(null, STG_E_INVALIDFUNCTION);

        public void Clone(out IStream ppstm) => throw new COMException(null, STG_E_INVALIDFUNCTION);
    }
}
