using System;

namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// Which icon SHGetFileInfo returns; the values are its SHGFI_* flags.
    /// </summary>
    [Flags]
    public enum IconMode
    {
        /// <summary>
        /// Large icon (SHGFI_LARGEICON).
        /// </summary>
        Default = 0x0,

        /// <summary>
        /// SHGFI_SMALLICON.
        /// </summary>
        Small = 0x1,

        /// <summary>
        /// SHGFI_OPENICON.
        /// </summary>
        Open = 0x2,

        /// <summary>
        /// SHGFI_SHELLICONSIZE.
        /// </summary>
        ShellSize = 0x4,

        /// <summary>
        /// SHGFI_LINKOVERLAY.
        /// </summary>
        LinkOverlay = 0x8000,

        /// <summary>
        /// SHGFI_SELECTED.
        /// </summary>
        Selected = 0x10000,
    }
}
