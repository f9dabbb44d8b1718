/*
 * Wraps one shell item id as a byte array whose first two bytes hold its little-endian size. It
 * gives the id value equality and hashing, a debug rendering, and a reader for file-system ids
 * tagged by one of two magic numbers. FromFileSystem builds the V2 layout: size, magic, SFGAO
 * flags, name length, UTF-8 name, then 0xCC padding to a multiple of 4. FromPayload adds a size
 * header and pads the same way, and FromData wraps raw bytes. A size of zero marks a terminator,
 * and Terminator is a shared two-byte instance of it. Payload and the hash code are computed on
 * first use and then cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using ValviVan.Core.Utilities;
using ValviVan.Core.WindowsShell;

namespace ValviVan.Core
{
    /// <summary>
    /// Represents an unparsed Windows Shell Item Id.
    /// </summary>
    public class ShellItemId : IEquatable<ShellItemId>
    {
        /// <summary>
        /// unchecked((int)0xe1d2c3a4)
        /// </summary>
        private const int _fileSystemMagicV1 = -506281052;

        /// <summary>
        /// unchecked((int)0xe1d2c3a5)
        /// </summary>
        private const int _fileSystemMagicV2 = -506281051;
        /// <summary>
        /// Byte widths of the fields after the two-byte header in a file-system id: magic (4),
        /// SFGAO attributes (4, V2 layout only) and name length (2).
        /// </summary>
        private const int _fileSystemMagicSize = 4;
        private const int _fileSystemAttributesSize = 4;
        private const int _fileSystemNameBytesSize = 2;

        // Size of the header.
        public const int HeaderSize = 2;
        /// <summary>
        /// Two zero bytes give a declared size of 0, so IsTerminator is true; FromData and
        /// FromPayload return this shared instance for empty input.
        /// </summary>
        public static readonly ShellItemId Terminator = new ShellItemId(new byte[2]);
        private readonly Lazy<byte[]> _payload;
        private readonly Lazy<int> _hashCode;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static ushort ToUInt16(byte[] bytes)
        {
            // Little-endian read of bytes 0 and 1, e.g. {0x10, 0x00} gives 16; the caller must
            // supply at least two bytes.
            return (ushort)(bytes[0] | bytes[1] << 8);
        }

        protected internal ShellItemId(byte[] data)
        {
            _hashCode = new Lazy<int>(ComputeHashCode);
            // Both lazies bind to virtual methods, so a derived class's GetPayload and
            // ComputeHashCode run on first access.
            _payload = new Lazy<byte[]>(GetPayload);

            if (data.Length < 2)
            {
                throw new ArgumentException(null, nameof(data));
            }

            var dataSize = ToUInt16(data);
            // A declared size of 0 is accepted whatever the array length; any other size must
            // equal the length exactly, e.g. a 12-byte array must start with 0x0C 0x00.
            if (dataSize != 0 && dataSize != data.Length)
            {
                throw new ArgumentException(null, nameof(data));
            }
            // The array is kept as given, so later edits by the caller change this id, while an
            // already cached Payload or hash keeps its old value.
            Data = data;
        }

        /// <summary>
        /// Gets the size (first two bytes).
        /// </summary>
        public ushort Size => ToUInt16(Data);

        /// <summary>
        /// Gets the data of this item id (includes the size/first two bytes).
        /// </summary>
        public byte[] Data { get; }

        /// <summary>
        /// True whenever the first two bytes are zero, even when the array is longer.
        /// </summary>
        public bool IsTerminator => Size == 0;

        /// <summary>
        /// Gets the data of this item id (excludes the size/first two bytes).
        /// </summary>
        public byte[] Payload => _payload.Value;

        protected virtual byte[] GetPayload()
        {
            // For a terminator this yields an empty array; for padded ids the trailing padding
            // bytes are part of the payload.
            var result = new byte[Data.Length - 2];
            Array.Copy(Data, 2, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// Known when KeyShellItemId accepts the bytes or the id carries either file-system magic.
        /// </summary>
        public virtual bool IsKnown => KeyShellItemId.IsValid(Data) || IsValidFileSystem;

        public override bool Equals(object? obj)
        {
            // Any non-ShellItemId argument becomes null here and compares unequal.
            return Equals(obj as ShellItemId);
        }

        public override int GetHashCode()
        {
            return _hashCode.Value;
        }

        /// <summary>
        /// The hash covers the bytes up to the declared size, including the header and padding.
        /// Equal ids therefore hash equally, because Equals compares those same bytes.
        /// </summary>
        protected virtual int ComputeHashCode()
        {
            var result = 17;
            var data = Data;
            // The bound is Size, not Data.Length, so every size-0 id hashes to 17 however long its
            // array is.
            for (int i = 0, length = Size; i < length; i++)
            {
                result = (result * 31) + data[i];
            }
            return result;
        }

        public virtual bool Equals(ShellItemId? other)
        {
            if (ReferenceEquals(other, null)) return false;

            var size = Size;
            // Sizes are compared before any bytes, and a nonzero size equals both array lengths,
            // so the loop stays in bounds; two size-0 ids are always equal.
            if (size != other.Size) return false;

            var item2Data = other.Data;
            var item1Data = Data;

            for (int i = 0; i < size; i++)
            {
                if (item1Data[i] != item2Data[i])
                {
                    return false;
                }
            }

            return true;
        }

        internal bool EqualsOrSameBeginning(ShellItemId? other)
        {
            if (ReferenceEquals(other, null)) return false;

            // Equal sizes compare every byte including the header; unequal sizes compare only
            // bytes HeaderSize up to the shorter size, e.g. ids of sizes 8 and 12 match when bytes
            // 2 to 7 agree.
            if (Size == other.Size)
            {
                for (int i = 0; i < Size; i++)
                {
                    if (Data[i] != other.Data[i])
                    {
                        return false;
                    }
                }

                return true;
            }

            if (Size <= other.Size)
            {
                for (int i = HeaderSize; i < Size; i++)
                {
                    if (Data[i] != other.Data[i])
                    {
                        return false;
                    }
                }
                return true;
            }
            else
            {
                for (int i = HeaderSize; i < other.Size; i++)
                {
                    if (Data[i] != other.Data[i])
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public static bool operator ==(ShellItemId? item1, ShellItemId? item2)
        {
            // A null left operand equals only a null right operand; otherwise the virtual Equals
            // decides.
            if (ReferenceEquals(item1, null))
            {
                return ReferenceEquals(item2, null);
            }
            return item1.Equals(item2);
        }

        public static bool operator !=(ShellItemId? item1, ShellItemId? item2)
        {
            // Mirrors operator == so the two operators always disagree.
            if (ReferenceEquals(item1, null))
            {
                return !ReferenceEquals(item2, null);
            }
            return !item1.Equals(item2);
        }

        public string DebugString
        {
            get
            {
                if (IsTerminator)
                {
                    return "∅∅";
                }

                // Shows the size in hex in parentheses, then the payload in hex; a KeyShellItemId
                // reading takes precedence over a file-system name, which is added in braces.
                var result = $"({Size.ToHex()}){Conversions.ToHexa(Payload, Payload.Length)}";

                var key = KeyShellItemId.From(Data, false);
                if (key != null)
                {
                    result = $"{result} [{key.Type}: {key.Value}]";
                }
                else if (TryGetFileSystemName(out var fsName))
                {
                    result = $"{result} {{{fsName}}}";
                }

                return result;
            }
        }

        public static nint CopyToPointer(IEnumerable<ShellItemId> ids, out int size)
        {
            // The list constructor appends a Terminator when the sequence does not already end
            // with one; the returned memory comes from Marshal.AllocCoTaskMem inside
            // ShellItemIdList.CopyToPointer.
            var idList = new ShellItemIdList(ids);
            return idList.CopyToPointer(out size);
        }

        private bool IsValidFileSystem
        {
            get
            {
                // More than 8 bytes are required, which also rejects ids too short to hold a name
                // length after the magic at offset 2.
                if (Data.Length <= 8)
                {
                    return false;
                }
                var test = BitConverter.ToInt32(Data, HeaderSize); // ushort size, int magic, sfgao flags, ...
                return test == _fileSystemMagicV1 || test == _fileSystemMagicV2;
            }
        }

        public bool TryGetFileSystemName(out string name)
        {
            return TryGetFileSystemName(out name, out _);
        }

        public bool TryGetFileSystemName(out string name, out SFGAO attributes)
        {
            // Both outputs are reset first, so every false return leaves attributes at SFGAO_NONE
            // and name null.
            attributes = SFGAO.SFGAO_NONE;
            name = null;

            if (Data.Length <= 8)
            {
                return false;
            }

            var magic = BitConverter.ToInt32(Data, HeaderSize); // ushort size, int magic
            // The V1 layout has no stored attributes, so a fixed file set is reported; the name
            // length is at offset 6 and the name starts at offset 8.
            if (magic == _fileSystemMagicV1)
            {
                attributes = SFGAO.SFGAO_CANLINK
                             | SFGAO.SFGAO_STORAGE
                             | SFGAO.SFGAO_HASPROPSHEET
                             | SFGAO.SFGAO_FILESYSTEM
                             | SFGAO.SFGAO_STREAM;
                var size = BitConverter.ToUInt16(Data, _fileSystemMagicSize + HeaderSize); // ushort namesize
                var nameOffset = _fileSystemMagicSize + _fileSystemNameBytesSize + HeaderSize;
                // Keeps GetString inside the array, e.g. a name length of 5 needs Data.Length of
                // at least 13; on failure the preset attributes are cleared again.
                if (size > Data.Length - nameOffset)
                {
                    attributes = SFGAO.SFGAO_NONE;
                    return false;
                }
                name = Encoding.UTF8.GetString(Data, nameOffset, size);
            }
            else if (magic == _fileSystemMagicV2)
            {
                // Name offset is 12: header 2, magic 4, attributes 4, length 2.
                var nameOffset = _fileSystemMagicSize + _fileSystemAttributesSize + _fileSystemNameBytesSize + HeaderSize;
                // Arrays of 9 to 11 bytes pass the earlier length check but cannot hold the
                // name-length field.
                if (Data.Length < nameOffset)
                {
                    return false;
                }

                var nameSize = BitConverter.ToUInt16(Data, _fileSystemMagicSize + _fileSystemAttributesSize + HeaderSize); // ushort namesize
                if (nameSize > Data.Length - nameOffset)
                {
                    return false;
                }

                // Attributes are assigned only after both bounds checks pass, keeping the
                // SFGAO_NONE result on failure.
                attributes = (SFGAO)BitConverter.ToInt32(Data, _fileSystemMagicSize + HeaderSize); // ushort int sfgao flag
                name = Encoding.UTF8.GetString(Data, nameOffset, nameSize);
            }
            else
            {
                return false;
            }

            // Everything from the first NUL character on is dropped, so a counted name that
            // contains a zero byte yields only its leading part.
            int posNull = name.IndexOf('\0');
            if (posNull >= 0)
            {
                name = name.Substring(0, posNull);
            }

            return true;
        }

        /// <summary>
        /// The size header is a ushort, so totals above 65535 throw; e.g. a 65530-byte UTF-8 name
        /// gives 12 + 65530 = 65542 and fails.
        /// </summary>
        protected static ushort CheckedSize(int size)
        {
            if (size > ushort.MaxValue)
            {
                throw new ValviVanException("SHB0004: ShellItemId size (" + size + ") over limit (" + ushort.MaxValue + ").");
            }
            return (ushort)size;
        }

        public static ShellItemId FromFileSystem(FileSystemInfo info)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            return FromFileSystem(info.Name, info.Attributes);
        }

        public static ShellItemId FromFileSystem(string name, FileAttributes attributes)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            // I purposely use Encoding.UTF8.GetBytes because it doesn't throw exceptions when it can't encode characters
            var nameBytes = Encoding.UTF8.GetBytes(name);
            // Example: name "abc" gives 3 + 2 + 4 + 4 + 2 = 15, offset 3, and the size is padded
            // to 16.
            var size = nameBytes.Length + HeaderSize + _fileSystemMagicSize + _fileSystemAttributesSize + _fileSystemNameBytesSize;
            var offset = size % 4;
            if (offset != 0)
            {
                size += 4 - offset;
            }

            size = CheckedSize(size);
            var fullIdBytes = new byte[size];
            // Layout written below: bytes 0–1 size, 2–5 V2 magic, 6–9 SFGAO flags, 10–11 name
            // length, 12 onward the name, then padding.
            var sizeBytes = BitConverter.GetBytes((ushort)size);
            fullIdBytes[0] = sizeBytes[0];
            fullIdBytes[1] = sizeBytes[1];
            var magicBytes = BitConverter.GetBytes(_fileSystemMagicV2);
            fullIdBytes[2] = magicBytes[0];
            fullIdBytes[3] = magicBytes[1];
            fullIdBytes[4] = magicBytes[2];
            fullIdBytes[5] = magicBytes[3];

            SFGAO sfgao;
            // Directories get folder and ancestor flags while files get storage and stream flags;
            // both then get SFGAO_FILESYSTEM, and SFGAO_HIDDEN when the Hidden attribute is set.
            if (attributes.HasFlag(FileAttributes.Directory))
            {
                sfgao = SFGAO.SFGAO_CANLINK
                        | SFGAO.SFGAO_HASPROPSHEET
                        | SFGAO.SFGAO_FOLDER
                        | SFGAO.SFGAO_HASSUBFOLDER
                        | SFGAO.SFGAO_BROWSABLE
                        | SFGAO.SFGAO_STORAGEANCESTOR;
                sfgao |= SFGAO.SFGAO_FILESYSANCESTOR;
            }
            else
            {
                sfgao = SFGAO.SFGAO_CANLINK
                        | SFGAO.SFGAO_STORAGE
                        | SFGAO.SFGAO_HASPROPSHEET
                        | SFGAO.SFGAO_STREAM;
            }

            sfgao |= SFGAO.SFGAO_FILESYSTEM;

            if (attributes.HasFlag(FileAttributes.Hidden))
            {
                sfgao |= SFGAO.SFGAO_HIDDEN;
            }

            var sfgaoBytes = BitConverter.GetBytes((int)sfgao);
            fullIdBytes[6] = sfgaoBytes[0];
            fullIdBytes[7] = sfgaoBytes[1];
            fullIdBytes[8] = sfgaoBytes[2];
            fullIdBytes[9] = sfgaoBytes[3];

            // CheckedSize already limited the total to 65535, so the name length fits the ushort
            // cast.
            var nameLengthBytes = BitConverter.GetBytes((ushort)nameBytes.Length);
            fullIdBytes[10] = nameLengthBytes[0];
            fullIdBytes[11] = nameLengthBytes[1];

            Array.Copy(nameBytes, 0, fullIdBytes, 12, nameBytes.Length);

            // For "abc" the loop writes one 0xCC byte at index 15, filling the array to its padded
            // size.
            if (offset > 0)
            {
                for (int i = 0; i < 4 - offset; i++)
                {
                    fullIdBytes[12 + nameBytes.Length + i] = 0xCC; // this is the value of the file system uninitialized memory value.
                }
            }

            return new ShellItemId(fullIdBytes);
        }

        public static ShellItemId FromPayload(byte[] payload)
        {
            // A null payload gives a count of 0, which returns Terminator.
            return FromPayload(payload, 0, payload?.Length ?? 0);
        }

        public static ShellItemId FromPayload(byte[]? payload, int offset)
        {
            // An offset equal to the length is allowed and leads to a count of 0, so Terminator is
            // returned.
            if (payload != null && offset > payload.Length)
            {
                throw new ArgumentException(null, nameof(offset));
            }
            return FromPayload(payload, offset, payload != null ? payload.Length - offset : 0);
        }

        public static ShellItemId FromPayload(byte[]? payload, int offset, int count)
        {
            // Empty input returns the shared Terminator rather than a new size-0 instance.
            if (payload == null || payload.Length == 0 || count == 0)
            {
                return Terminator;
            }

            var size = count + 2;
            // Example: count 5 gives size 7 and shift 3, so size becomes 8 with one 0xCC byte at
            // index 7.
            var shift = size % 4;

            if (shift != 0)
            {
                size += (4 - shift);
            }

            size = CheckedSize(size);

            var fullIdBytes = new byte[size];
            var sizeBytes = BitConverter.GetBytes((ushort)size);
            fullIdBytes[0] = sizeBytes[0];
            fullIdBytes[1] = sizeBytes[1];

            // Throws if offset plus count runs past the payload array.
            Array.Copy(payload, offset, fullIdBytes, 2, count);

            if (shift > 0)
            {
                for (int i = 0; i < 4 - shift; i++)
                {
                    fullIdBytes[2 + count + i] = 0xCC; // this is the value of the file system uninitialized memory value.
                }
            }

            return new ShellItemId(fullIdBytes);
        }

        /// <summary>
        /// Creates a <see cref="ShellItemId"/> from the specified <paramref name="data"/> or <see cref="Terminator"/> if <paramref name="data"/>
        /// is <c>null</c> or <see cref="IsTerminator"/> is <c>true</c>.
        /// </summary>
        /// <param name="data">Input data of the shell id including the first two bytes containing the size.</param>
        /// <returns>A new instance of <see cref="ShellItemId"/> or <see cref="Terminator"/> if <paramref name="data"/>
        /// is <c>null</c> or <see cref="IsTerminator"/> is <c>true</c>.</returns>
        public static ShellItemId FromData(byte[]? data)
        {
            if (data == null)
            {
                return Terminator;
            }
            // Only an exact two-zero-byte array maps to the shared Terminator; longer arrays with
            // size 0 become separate instances that still report IsTerminator, and arrays shorter
            // than 2 make the constructor throw.
            if (data.Length == 2 && data[0] == 0 && data[1] == 0)
            {
                return Terminator;
            }
            return new ShellItemId(data);
        }
    }
}
