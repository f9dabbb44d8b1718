/*
 * Key shell item id over a signed byte, built from a value or from raw id data; Value casts the
 * base value back to sbyte.
 */
using System;

namespace ValviVan.Core
{
    public class SByteKeyShellItemId : KeyShellItemId
    {
        public SByteKeyShellItemId(sbyte value) : base(value) { }

        public SByteKeyShellItemId(byte[] data) : base(data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
        }

        public new sbyte Value => (sbyte)base.Value;
    }
}
