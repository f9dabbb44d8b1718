/*
 * Stores stream content in a list of 81920-byte arrays, where byte p lives in chunk p / 81920 at
 * offset p % 81920. Write grows the length through SetLength, which adds or drops whole chunks and
 * zeroes the tail of a shrunk last chunk, then copies chunk by chunk. Read copies up to the length
 * only, and ToArray joins every chunk into one array whatever the position.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// A memory stream kept in fixed-size chunks, so a large content needs no single large array.
    /// </summary>
    public class ChunkedMemoryStream : Stream
    {
        /// <summary>
        /// A fixed chunk size that every position-to-chunk division and each allocation use.
        /// </summary>
        private const int ChunkSize = 81920;
        private readonly List<byte[]> _chunks = new List<byte[]>();
        private long _length;
        private long _position;

        public ChunkedMemoryStream()
        {
        }

        /// <summary>
        /// A stream holding a copy of the bytes, positioned at its start.
        /// </summary>
        public ChunkedMemoryStream(byte[] bytes)
        {
            if (bytes == null)
                throw new ArgumentNullException(nameof(bytes));

            Write(bytes, 0, bytes.Length);
            // Write moved the position to the end, so it is reset for reading.
            _position = 0;
        }

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => true;
        public override long Length => _length;

        public override long Position
        {
            get => _position;
            set
            {
                if (value < 0)
                    throw new ArgumentOutOfRangeException(nameof(value));

                // A position past the length is allowed: Read then returns 0 and Write fills the
                // gap.
                _position = value;
            }
        }

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (buffer == null)
                throw new ArgumentNullException(nameof(buffer));

            int total = 0;
            while (count > 0 && _position < _length)
            {
                // At position 100000, inChunk is 18080 in chunk 1, and one pass copies at most
                // 61840 bytes before moving to chunk 2.
                int inChunk = (int)(_position % ChunkSize);
                int n = (int)Math.Min(Math.Min(count, ChunkSize - inChunk), _length - _position);
                Buffer.BlockCopy(_chunks[(int)(_position / ChunkSize)], inChunk, buffer, offset, n);
                offset += n;
                count -= n;
                total += n;
                _position += n;
            }
            return total;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (buffer == null)
                throw new ArgumentNullException(nameof(buffer));

            // Growing first makes every chunk the loop writes to exist; a gap between the old
            // length and the position reads as zeros.
            if (_position + count > _length)
            {
                SetLength(_position + count);
            }

            while (count > 0)
            {
                int inChunk = (int)(_position % ChunkSize);
                int n = Math.Min(count, ChunkSize - inChunk);
                Buffer.BlockCopy(buffer, offset, _chunks[(int)(_position / ChunkSize)], inChunk, n);
                offset += n;
                count -= n;
                _position += n;
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            switch (origin)
            {
                case SeekOrigin.Current:
                    offset += _position;
                    break;

                case SeekOrigin.End:
                    offset += _length;
                    break;
            }

            // Goes through the Position setter, so a seek before the start throws.
            Position = offset;
            return _position;
        }

        public override void SetLength(long value)
        {
            if (value < 0)
                throw new ArgumentOutOfRangeException(nameof(value));

            // Rounds up: a length of 81921 needs 2 chunks, and 0 needs none.
            int chunks = (int)((value + ChunkSize - 1) / ChunkSize);
            while (_chunks.Count < chunks)
            {
                _chunks.Add(new byte[ChunkSize]);
            }

            if (_chunks.Count > chunks)
            {
                _chunks.RemoveRange(chunks, _chunks.Count - chunks);
            }

            // Bytes past a shrink must read as zeros if the stream grows again.
            if (value < _length && value % ChunkSize != 0)
            {
                int inChunk = (int)(value % ChunkSize);
                Array.Clear(_chunks[chunks - 1], inChunk, ChunkSize - inChunk);
            }
            _length = value;
        }

        /// <summary>
        /// The whole content, whatever the position.
        /// </summary>
        public byte[] ToArray()
        {
            // Each chunk copies only up to the length, so the last one gives just its used bytes.
            var bytes = new byte[_length];
            for (int i = 0; i < _chunks.Count; i++)
            {
                long start = (long)i * ChunkSize;
                Buffer.BlockCopy(_chunks[i], 0, bytes, (int)start, (int)Math.Min(ChunkSize, _length - start));
            }
            return bytes;
        }
    }
}
