using System;

namespace ValviVan.Core
{
    public class UInt64KeyShellItemId : KeyShellItemId
    {
        /// <summary>
        /// The key is stored from a UInt64 argument.
        /// </summary>
        public UInt64KeyShellItemId(UInt64 value) : base(value)
        {
        }

        /// <summary>
        /// Builds the key from serialized bytes. Null is rejected.
        /// </summary>
        public UInt64KeyShellItemId(Byte[] data) : base(data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
        }

        public new UInt64 Value => (UInt64)base.Value;
    }
}
