/*
 * Flags type that PropertyDescription.FormatForDisplay passes through to propsys unchanged.
 */
using System;

namespace ValviVan.Core.WindowsPropertySystem
{
    [Flags]
    public enum PROPDESC_FORMAT_FLAGS
    {
    }
}
