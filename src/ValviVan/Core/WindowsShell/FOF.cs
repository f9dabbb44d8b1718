using System;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// FOF_NO_UI is SILENT | NOCONFIRMATION | NOCONFIRMMKDIR | NOERRORUI.
    /// </summary>
    [Flags]
    public enum FOF
    {
        FOF_NO_UI = 0x0614,
    }
}
