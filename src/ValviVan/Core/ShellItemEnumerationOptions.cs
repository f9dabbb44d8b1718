/*
 * Settable options for a shell item enumeration: SHCONTF type flags and a window handle.
 */
using System;

namespace ValviVan.Core
{
    public class ShellItemEnumerationOptions
    {
        public virtual WindowsShell.SHCONTF Types { get; set; }

        public virtual IntPtr Hwnd { get; set; }
    }
}
