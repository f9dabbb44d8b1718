/*
 * Internal IPC types: a conversion contract for dictionary values, numbered command codes for
 * plain and dictionary requests, cookie kinds, and sync, pin and placeholder state values.
 */
using System;

namespace ValviVan.Core.Ipc
{
    internal interface IIpcDictionaryConvertible
    {
        object Convert();
    }

    /// <summary>
    /// Explicit numbers keep both ends of the IPC link in agreement, so renumbering a member needs
    /// the same change on the other end.
    /// </summary>
    internal enum IcpServerCommand
    {
        Unused = 0,
        Skip = 1,
        Reset = 2,
        Dispose = 3,
        PropertyStoreCommit = 4,
        PropertyStoreGetCount = 5,
        FolderInit = 6,
        Ping = 7,
        Notify = 8,
        Flags = 9,
        PropertyStoreInit = 10,
        GetDefaultColumn = 11,
        CheckListItemCookie = 12,
    }

    /// <summary>
    /// Numbered 1 to 42 without gaps; as in IcpServerCommand, 0 is Unused.
    /// </summary>
    internal enum IcpServerDictionaryCommand
    {
        Unused = 0,
        MergeContextMenu = 1,
        MergeMenu = 2,
        UnmergeMenu = 3,
        GetVerb = 4,
        InvokeCommand = 5,
        MapCommandName = 6,
        SetNameOf = 7,
        RemoveItem = 8,
        DragEnter = 9,
        DragOver = 10,
        DragLeave = 11,
        Drop = 12,
        RecycleItem = 13,
        RenameItem = 14,
        MoveItem = 15,
        GetInfoBar = 16,
        GetInfoBarMenu = 17,
        HandleInfoBarMenu = 18,
        DidDragDrop = 19,
        FileDialogEvent = 20,
        GetFolderSettings = 21,
        ModifyContextMenuFlags = 22,
        QueryContextMenu = 23,
        ManageColumns = 24,
        GetUri = 25,
        GetCustomColumnDetailsOf = 26,
        SelectAndEditItem = 27,
        GetDataObject = 28,
        DragDropGetParams = 29,
        GetValidCharacters = 30,
        GetMaxLength = 31,
        GetFileDialogProperties = 32,
        BeginDragDrop = 33,
        Refresh = 34,
        DataObjectEnumFormatEtc = 35,
        DataObjectSetData = 36,
        DataObjectGetData = 37,
        DataObjectQueryData = 38,
        QueryStatus = 39,
        Exec = 40,
        ApplyPropertiesToItemGet = 41,
        ApplyPropertiesToItemSet = 42,
    }

    /// <summary>
    /// Native is 0, so an uninitialized IpcCookieType reads as Native.
    /// </summary>
    internal enum IpcCookieType
    {
        Native = 0,
        OnDemandDataObject = 1,
        ShellContent = 2,
        ShellItemIEnumerator = 3,
        PropertyStore = 4,
        IpcStream = 5,
        ShellMenu = 6,
        ShellItemList = 7,
    }

    internal enum SB_IN_SYNC_STATE
    {
        SB_IN_SYNC_STATE_NOT_IN_SYNC = 0,
        SB_IN_SYNC_STATE_IN_SYNC = 1,
    }

    internal enum SB_PIN_STATE
    {
        SB_PIN_STATE_UNSPECIFIED = 0,
        SB_PIN_STATE_PINNED = 1,
        SB_PIN_STATE_UNPINNED = 2,
        SB_PIN_STATE_EXCLUDED = 3,
        SB_PIN_STATE_INHERIT = 4,
    }

    /// <summary>
    /// INVALID is -1, with all bits set, so HasFlag on an INVALID value is true for every member.
    /// </summary>
    [Flags]
    internal enum SB_PLACEHOLDER_STATE
    {
        /// <summary>
        /// Zero, so HasFlag with NO_STATES is true for any value.
        /// </summary>
        SB_PLACEHOLDER_STATE_NO_STATES = 0,
        SB_PLACEHOLDER_STATE_PLACEHOLDER = 1,
        SB_PLACEHOLDER_STATE_SYNC_ROOT = 2,
        SB_PLACEHOLDER_STATE_ESSENTIAL_PROP_PRESENT = 4,
        SB_PLACEHOLDER_STATE_IN_SYNC = 8,
        SB_PLACEHOLDER_STATE_PARTIAL = 16,
        SB_PLACEHOLDER_STATE_PARTIALLY_ON_DISK = 32,
        SB_PLACEHOLDER_STATE_INVALID = -1,
    }
}
