/*
 * Column state bits: CM_STATE_NONE is zero and the other four are 0x1 through 0x8, so any mix fits
 * within 0xF.
 */
using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum CM_STATE
    {
        CM_STATE_NONE = 0x0,
        CM_STATE_VISIBLE = 0x1,
        CM_STATE_FIXEDWIDTH = 0x2,
        CM_STATE_NOSORTBYFOLDERNESS = 0x4,
        CM_STATE_ALWAYSVISIBLE = 0x8
    }
}
