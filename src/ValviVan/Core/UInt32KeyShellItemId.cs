/*
 * A key-based shell item id whose key is a UInt32, built either from the value or from raw bytes;
 * Value casts the base key back to UInt32.
 */
using System;

namespace ValviVan.Core
{
    public class UInt32KeyShellItemId : KeyShellItemId
    {
        public UInt32KeyShellItemId(UInt32 value) : base(value)
        {
        }

        public UInt32KeyShellItemId(Byte[] data) : base(data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
        }

        public new UInt32 Value => (UInt32)base.Value;
    }
}
