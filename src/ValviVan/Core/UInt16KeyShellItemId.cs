/*
 * A key-based shell item id whose key is a UInt16, built either from the value or from raw bytes;
 * Value casts the base key back to UInt16.
 */
using System;

namespace ValviVan.Core
{
    public class UInt16KeyShellItemId : KeyShellItemId
    {
        public UInt16KeyShellItemId(UInt16 value) : base(value)
        {
        }

        public UInt16KeyShellItemId(Byte[] data) : base(data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
        }

        public new UInt16 Value => (UInt16)base.Value;
    }
}
