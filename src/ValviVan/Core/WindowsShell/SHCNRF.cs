/*
 * Flags that choose which change-notification sources are delivered, and how.
 */
using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum SHCNRF
    {
        SHCNRF_InterruptLevel = 0x0001,
        SHCNRF_ShellLevel = 0x0002,
        SHCNRF_NewDelivery = 0x8000,
    }
}
