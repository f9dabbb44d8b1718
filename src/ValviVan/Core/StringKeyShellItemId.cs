/*
 * A key-based shell item id whose key is a string, built either from that string or from raw
 * bytes; Value casts the base key back to String.
 */
using System;

namespace ValviVan.Core
{
    public class StringKeyShellItemId : KeyShellItemId
    {
        public StringKeyShellItemId(String value) : base(value)
        {
        }

        public StringKeyShellItemId(Byte[] data) : base(data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
        }

        public new String Value => (String)base.Value;
    }
}
