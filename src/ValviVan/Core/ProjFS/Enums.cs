using System;

namespace ValviVan.Core.ProjFS
{
    /// <summary>
    /// Bit flags, so several states may be combined. Zero means unknown.
    /// </summary>
    [Flags]
    public enum PRJ_FILE_STATE
    {
        PRJ_FILE_STATE_UNKNOWN = 0,
        PRJ_FILE_STATE_PLACEHOLDER = 1,
        PRJ_FILE_STATE_HYDRATED_PLACEHOLDER = 2,
        PRJ_FILE_STATE_DIRTY_PLACEHOLDER = 4,
        PRJ_FILE_STATE_FULL = 8,
        PRJ_FILE_STATE_TOMBSTONE = 16,
    }

    /// <summary>
    /// Single-bit values, so notifications can be OR-ed into a mask. Bit 1 is not used.
    /// </summary>
    public enum PRJ_NOTIFICATION
    {
        PRJ_NOTIFICATION_FILE_OPENED = 2,
        PRJ_NOTIFICATION_NEW_FILE_CREATED = 4,
        PRJ_NOTIFICATION_FILE_OVERWRITTEN = 8,
        PRJ_NOTIFICATION_PRE_DELETE = 16,
        PRJ_NOTIFICATION_PRE_RENAME = 32,
        PRJ_NOTIFICATION_PRE_SET_HARDLINK = 64,
        PRJ_NOTIFICATION_FILE_RENAMED = 128,
        PRJ_NOTIFICATION_HARDLINK_CREATED = 256,
        PRJ_NOTIFICATION_FILE_HANDLE_CLOSED_NO_MODIFICATION = 512,
        PRJ_NOTIFICATION_FILE_HANDLE_CLOSED_FILE_MODIFIED = 1024,
        PRJ_NOTIFICATION_FILE_HANDLE_CLOSED_FILE_DELETED = 2048,
        PRJ_NOTIFICATION_FILE_PRE_CONVERT_TO_FULL = 4096,
    }
}
