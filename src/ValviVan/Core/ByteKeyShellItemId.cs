using ValviVan.Core.Utilities;
using System;

namespace ValviVan.Core
{
    /// <summary>
    /// A structure identified by the key-value pair the builds and reads it when asked.
    /// </summary>
    public class ByteKeyShellItemId : KeyShellItemId
    {
        /// <summary>
        /// Constructs an instance of the class with the specified key-value as the sole
        /// content.
        /// </summary>
        /// <param name="value">Content byte identifying this structure</param>
        public ByteKeyShellItemId(byte value) : base(value) { }

        /// <summary>
        /// Constructs an instance of the class capable of reading the specified byte array as a structure.
        /// </summary>
        /// <param name="data">The binary structure of the item</param>
        /// <exception cref="ArgumentNullException">If the data is null</exception>
        public ByteKeyShellItemId(byte[] data) : base(data)
        {
            // This check runs after the base constructor has already been given data.
            if (data == null) throw new ArgumentNullException(nameof(data));
        }

        /// <summary>
        /// Gets the value associated to the key byte in this class.
        /// </summary>
        public new byte Value => (byte)base.Value;
    }
}
