using System;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// FOF_NO_UI is SILENT | NOCONFIRMATION | NOCONFIRMMKDIR | NOERRORUI; FOF_ALLOWUNDO makes a delete recycle.
    /// </summary>
    [Flags]
    public enum FOF
    {
        FOF_ALLOWUNDO = 0x0040,
        FOF_NO_UI = 0x0614,
    }
}
