using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum CMIC_MASK
    {
        /// <summary>
        /// Values are not declared in ascending order; each is a distinct bit, and the high bits
        /// for Shift, Control and point invoke sit near the top of the 32-bit range.
        /// CMIC_MASK_ASYNCOK and CMIC_MASK_NOASYNC are separate bits. CMIC_MASK_NONE (zero) is the
        /// project's name for no flag.
        /// </summary>
        CMIC_MASK_NONE = 0x00000000,
        CMIC_MASK_ASYNCOK = 0x00100000,
        CMIC_MASK_HOTKEY = 0x00000020,
        CMIC_MASK_ICON = 0x00000010,
        CMIC_MASK_FLAG_NO_UI = 0x00000400,
        CMIC_MASK_UNICODE = 0x00004000,
        CMIC_MASK_NO_CONSOLE = 0x00008000,
        CMIC_MASK_NOASYNC = 0x00000100,
        CMIC_MASK_SHIFT_DOWN = 0x10000000,
        CMIC_MASK_CONTROL_DOWN = 0x40000000,
        CMIC_MASK_FLAG_LOG_USAGE = 0x04000000,
        CMIC_MASK_NOZONECHECKS = 0x00800000,
        CMIC_MASK_PTINVOKE = 0x20000000,
    }
}
