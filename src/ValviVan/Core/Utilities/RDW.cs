/*
 * Holds the RedrawWindow flags as a [Flags] enum, so several can be combined with |.
 */
using System;

namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// RedrawWindow flags (RDW_*).
    /// </summary>
    [Flags]
    public enum RDW
    {
        /// <summary>
        /// Each member is a distinct single bit, so a combined value can be tested bit by bit.
        /// </summary>
        RDW_INVALIDATE = 0x0001,
        RDW_INTERNALPAINT = 0x0002,
        RDW_ERASE = 0x0004,
        RDW_VALIDATE = 0x0008,
        RDW_NOINTERNALPAINT = 0x0010,
        RDW_NOERASE = 0x0020,
        RDW_NOCHILDREN = 0x0040,
        RDW_ALLCHILDREN = 0x0080,
        RDW_UPDATENOW = 0x0100,
        RDW_ERASENOW = 0x0200,
        RDW_FRAME = 0x0400,
        RDW_NOFRAME = 0x0800,
    }
}
