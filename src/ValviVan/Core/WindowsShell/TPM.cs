/*
 * Bit flags for popup menu tracking; only TPM_RETURNCMD is defined.
 */
using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum TPM
    {
        TPM_RETURNCMD = 0x0100,
    }
}
