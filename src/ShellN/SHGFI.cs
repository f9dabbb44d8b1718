using System;

namespace ShellN
{
    /// <summary>
    /// SHGetFileInfo flags.
    /// </summary>
    [Flags]
    internal enum SHGFI
    {
        SHGFI_USEFILEATTRIBUTES = 0x000000010,
        SHGFI_ICON = 0x000000100,
        SHGFI_ICONLOCATION = 0x000001000,
        SHGFI_SYSICONINDEX = 0x000004000,
    }
}
