using System;
using System.Text;

namespace ValviVan.Core
{
    // From: http://msdn.microsoft.com/en-us/library/cc144091.aspx
    // typedef struct _SHITEMID {
    //   USHORT cb;       // is the size, in bytes, of the SHITEMID structure, including cb itself.
    //   BYTE   abID[1];  // is a variable length item identifier.
    // } ITEMID;

    // We represent as a temporary structure
    //typedef struct _SHITEMIDKEY {
    //    USHORT  cb;
    //    BYTE    bMagic;
    //    BYTE    bType;
    //} SHITEMIDKEY;

    /// <summary>
    /// Provides an <see cref="ShellItemId"/> for KeyShellItemId
    /// </summary>
    /// <seealso cref="ShellItemId" />
    public class KeyShellItemId : ShellItemId
    {
        /// <summary>
        /// Byte at offset 2 of every item built here; IsValid and From reject any data whose byte 2
        /// differs from this value.
        /// </summary>
        internal const byte _magicByte = 174;
        /// <summary>
        /// Initializes a new instance of the <see cref="KeyShellItemId"/> class.
        /// </summary>
        /// <param name="value">The value.</param>
        public KeyShellItemId(Guid value)
            : base(Build(KeyShellItemIdType.Guid, value.ToByteArray())) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="KeyShellItemId"/> class.
        /// </summary>
        /// <param name="value">The value.</param>
        public KeyShellItemId(sbyte value)
            : base(Build(KeyShellItemIdType.SByte, new byte[] { (byte)value })) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="KeyShellItemId"/> class.
        /// </summary>
        /// <param name="value">The value.</param>
        public KeyShellItemId(byte value)
            : base(Build(KeyShellItemIdType.Byte, new byte[] { value })) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="KeyShellItemId"/> class.
        /// </summary>
        /// <param name="value">The value.</param>
        public KeyShellItemId(short value)
            : base(Build(KeyShellItemIdType.Int16, BitConverter.GetBytes(value))) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="KeyShellItemId"/> class.
        /// </summary>
        /// <param name="value">The value.</param>
        public KeyShellItemId(ushort value)
            : base(Build(KeyShellItemIdType.UInt16, BitConverter.GetBytes(value))) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="KeyShellItemId"/> class.
        /// </summary>
        /// <param name="value">The value.</param>
        public KeyShellItemId(int value)
            : base(Build(KeyShellItemIdType.Int32, BitConverter.GetBytes(value))) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="KeyShellItemId"/> class.
        /// </summary>
        /// <param name="value">The value.</param>
        public KeyShellItemId(uint value)
            : base(Build(KeyShellItemIdType.UInt32, BitConverter.GetBytes(value))) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="KeyShellItemId"/> class.
        /// </summary>
        /// <param name="value">The value.</param>
        public KeyShellItemId(long value)
            : base(Build(KeyShellItemIdType.Int64, BitConverter.GetBytes(value))) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="KeyShellItemId"/> class.
        /// </summary>
        /// <param name="value">The value.</param>
        public KeyShellItemId(ulong value)
            : base(Build(KeyShellItemIdType.UInt64, BitConverter.GetBytes(value))) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="KeyShellItemId"/> class. The pointer is
        /// stored in 8 bytes whatever the process bitness.
        /// </summary>
        /// <param name="value">The value.</param>
        public KeyShellItemId(IntPtr value)
            : base(Build(KeyShellItemIdType.IntPtr, BitConverter.GetBytes(value.ToInt64()))) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="KeyShellItemId"/> class.
        /// </summary>
        /// <param name="value">The value.</param>
        public KeyShellItemId(string value)
            : base(Build(value)) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="KeyShellItemId"/> class.
        /// </summary>
        /// <param name="data">The data.</param>
        protected KeyShellItemId(byte[] data)
            : base(data)
        { }

        /// <summary>
        /// Gets a value indicating whether this <see cref="ShellItemId"/> is known/supported.
        /// </summary>
        /// <value><c>true</c> if this instance is known; otherwise, <c>false</c>.</value>
        /// <remarks>
        /// Unknown <see cref="ShellItemId"/> can happen when reading shell items data provided by third party software.
        /// </remarks>
        public override bool IsKnown { get { return true; } }

        /// <summary>
        /// Type of value
        /// </summary>
        public virtual KeyShellItemIdType Type
        {
            // Offset 3 holds the type tag written by Build; bytes 0-1 are the cb size and byte 2
            // the magic value.
            get { return (KeyShellItemIdType)this.Data[3]; }
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <value>The value.</value>
        public virtual object Value
        {
            get
            {
                // The payload always starts at offset 4. Multi-byte numbers are read with
                // BitConverter in machine byte order, the same order Build used to write them.
                switch (this.Type)
                {
                    case KeyShellItemIdType.SByte:
                        return (sbyte)Data[4];
                    case KeyShellItemIdType.Byte:
                        return Data[4];
                    case KeyShellItemIdType.Int16:
                        return BitConverter.ToInt16(Data, 4);
                    case KeyShellItemIdType.UInt16:
                        return BitConverter.ToUInt16(Data, 4);
                    case KeyShellItemIdType.Int32:
                        return BitConverter.ToInt32(Data, 4);
                    case KeyShellItemIdType.UInt32:
                        return BitConverter.ToUInt32(Data, 4);
                    case KeyShellItemIdType.Int64:
                        return BitConverter.ToInt64(Data, 4);
                    case KeyShellItemIdType.IntPtr:
                        // The width read depends on the current process: 4 bytes in a 32-bit
                        // process, 8 in a 64-bit one.
                        if (IntPtr.Size == 4)
                            return new IntPtr(BitConverter.ToInt32(Data, 4));
                        return new IntPtr(BitConverter.ToInt64(Data, 4));
                    case KeyShellItemIdType.UInt64:
                        return BitConverter.ToUInt64(Data, 4);
                    case KeyShellItemIdType.String:
                        {
                            // Strings carry a 2-byte length at offset 4 and their UTF-8 bytes from
                            // offset 6. The length keeps the trailing padding bytes out of the
                            // decoded text.
                            var length = BitConverter.ToUInt16(Data, 4);
                            return Encoding.UTF8.GetString(Data, 6, length);
                        }
                    case KeyShellItemIdType.Guid:
                        {
                            // A Guid takes 16 bytes from offset 4. With the 4-byte header that is
                            // 20 bytes in all, so no padding is added.
                            var guidBytes = new byte[16];
                            Array.Copy(Data, 4, guidBytes, 0, guidBytes.Length);
                            return new Guid(guidBytes);
                        }
                    // Unspecified has no case here, so it also ends up throwing.
                    default: throw new ValviVanException("SHB0007: Unknown ShellItemId type " + (byte)this.Type + ".");
                }
            }
        }

        /// <summary>
        /// Determines whether the specified data represents a valid <see cref="KeyShellItemId"/>.
        /// </summary>
        /// <param name="data">The data to test.</param>
        /// <returns>
        ///   <see langword="true" /> if [is valid] [the specified data]; otherwise, <see langword="false" />.
        /// </returns>
        public static new bool IsValid(byte[] data)
        {
            // shb is already a byte[]. Check length
            if (data == null || data.Length < 4)
                return false;
            // Check magic value
            if (data[2] != _magicByte)
                return false;
            // Only the header is checked. Payload length is not compared with the type, and
            // Unspecified is accepted although From returns no instance for it.
            var type = (KeyShellItemIdType)data[3];
            switch (type)
            {
                case KeyShellItemIdType.Unspecified:
                case KeyShellItemIdType.SByte:
                case KeyShellItemIdType.Byte:
                case KeyShellItemIdType.Int16:
                case KeyShellItemIdType.UInt16:
                case KeyShellItemIdType.Int32:
                case KeyShellItemIdType.UInt32:
                case KeyShellItemIdType.Int64:
                case KeyShellItemIdType.IntPtr:
                case KeyShellItemIdType.UInt64:
                case KeyShellItemIdType.String:
                case KeyShellItemIdType.Guid:
                    return true;
                default: // Unknown SHITEMID KEY type
                    return false;
            }
        }

        /// <summary>
        /// Converts the specified <paramref name="data" /> to an <see cref="KeyShellItemId" />.
        /// </summary>
        /// <param name="data">The value.</param>
        /// <param name="throwOnError">If <c>true</c> throw an exception in case an error has occurred; return <c>null</c> otherwise.</param>
        /// <returns>The converted <see cref="KeyShellItemId" /> value.</returns>
        public static new KeyShellItemId From(byte[] data, bool throwOnError = true)
        {
            // Four bytes is the smallest header: 2 for cb, 1 for the magic value, 1 for the type.
            if (data == null || data.Length < 4)
            {
                if (!throwOnError) return null;
                throw new ValviVanException("SHB0027: Invalid ShellItemId.");
            }
            // Check magic value
            if (data[2] != _magicByte)
            {
                if (!throwOnError) return null;
                throw new ValviVanException("SHB0005: Unknown ShellItemId.");
            }
            // The type byte picks the subclass. Unspecified and unlisted tags fall to the default
            // branch.
            var type = (KeyShellItemIdType)data[3];
            switch (type)
            {
                case KeyShellItemIdType.Guid: return new GuidKeyShellItemId(data);
                case KeyShellItemIdType.Int16: return new Int16KeyShellItemId(data);
                case KeyShellItemIdType.UInt16: return new UInt16KeyShellItemId(data);
                case KeyShellItemIdType.Int32: return new Int32KeyShellItemId(data);
                case KeyShellItemIdType.UInt32: return new UInt32KeyShellItemId(data);
                case KeyShellItemIdType.Int64: return new Int64KeyShellItemId(data);
                case KeyShellItemIdType.IntPtr: return new IntPtrKeyShellItemId(data);
                case KeyShellItemIdType.UInt64: return new UInt64KeyShellItemId(data);
                case KeyShellItemIdType.Byte: return new ByteKeyShellItemId(data);
                case KeyShellItemIdType.SByte: return new SByteKeyShellItemId(data);
                case KeyShellItemIdType.String: return new StringKeyShellItemId(data);
                default:
                    if (!throwOnError) return null;
                    throw new ValviVanException("SHB0006: Unknown ShellItemId type " + (byte)type + ".");
            }
        }

        /// <summary>
        /// Null throws. An empty string still gets a zero length prefix, giving a 6-byte body
        /// padded to 8.
        /// </summary>
        private static byte[] Build(string value)
        {
            if (value == null) throw new ArgumentNullException("value");
            var bytes = Encoding.UTF8.GetBytes(value);
            return Build(KeyShellItemIdType.String, bytes, bytes.Length);
        }

        /// <summary>
        /// Builds the specified type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="payload">The payload.</param>
        /// <param name="length">The length.</param>
        /// <returns>The built item</returns>
        protected static byte[] Build(KeyShellItemIdType type, byte[] payload, int length = -1)
        {
            if (payload == null) throw new ArgumentNullException("payload");
            // The size is 2 (cb) + 1 (magic) + 1 (type) + payload. With the length prefix it grows
            // by 2. For example, an int gives 4 + 4 = 8, which needs no padding.
            int size = 2 + 1 + 1 + payload.Length;
            // A negative length, the default -1, means a fixed-size payload with no length prefix.
            // Only the string overload passes a length.
            if (length >= 0)
            {
                size += 2;
            }
            // Round size if necessary
            // http://blogs.msdn.com/b/oldnewthing/archive/2004/01/29/64393.aspx
            // All entries must have a length that is a multiple of 4 
            int modulo = size % 4;
            // For example, the string "abc" gives 4 + 2 + 3 = 9, so modulo is 1 and the size is
            // rounded up to 12. A byte key gives 5, rounded up to 8.
            if (modulo != 0)
            {
                // Rounding to next multiple of 4
                size += 4 - modulo;
            }
            var sizeChecked = CheckedSize(size);
            var newData = new byte[sizeChecked];
            // Copy size
            Array.Copy(BitConverter.GetBytes((short)sizeChecked), 0, newData, 0, 2);
            // Copy magic value, only 
            newData[2] = _magicByte;
            // Copy type
            newData[3] = (byte)type;

            // Copy value
            int offset = 4;
            if (length >= 0)
            {
                // The stored length is the length argument, not payload.Length. Readers use it to
                // stop before the padding.
                Array.Copy(BitConverter.GetBytes((UInt16)length), 0, newData, offset, 2);
                offset += 2;
            }
            Array.Copy(payload, 0, newData, offset, payload.Length);
            // Place fill chars
            if (modulo > 0)
            {
                // This writes exactly the 4 - modulo bytes added by the rounding, so the buffer
                // ends with no unset tail. For "abc", bytes 9 to 11 become 204.
                for (int i = 0; i < 4 - modulo; i++)
                {
                    newData[offset + payload.Length + i] = 204;
                }
            }
            return newData;
        }
    }
}
