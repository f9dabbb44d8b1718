/*
 * Enumerations shared by the core shell and IPC code: id comparison results, drag-drop and file
 * dialog events, key id value types, menu merge places and shell operations. It also holds flag
 * sets for caching, refresh, registration, server stop and folder initialization.
 */
using System;

namespace ValviVan.Core
{
    public enum CompareIdReturnValue
    {
        Unspecified = 0,
        LeftEqualsRight = 1,
        LeftPrecedesRight = 2,
        LeftFollowsRight = 3,
    }

    public enum DragDropTargetEventType
    {
        DragEnter = 0,
        DragOver = 1,
        DragLeave = 2,
        DragDrop = 3,
        Prepare = 4,
        Begin = 5,
    }

    /// <summary>
    /// Each member is one bit; All is 2047, the eleven bits from 1 to 1024 together.
    /// </summary>
    [Flags]
    public enum FileDialogEventProperties
    {
        None = 0,
        CurrentSelection = 1,
        FileName = 2,
        FileTypeIndex = 4,
        Folder = 8,
        Options = 16,
        Result = 32,
        Results = 64,
        Properties = 128,
        ItemsIdLists = 256,
        ViewFlags = 512,
        Hwnd = 1024,
        All = 2047,
    }

    /// <summary>
    /// Members are not listed in value order; for example, FolderChanging is 2 and FolderChange is
    /// 3.
    /// </summary>
    public enum FileDialogEventType
    {
        FileOk = 1,
        FolderChange = 3,
        FolderChanging = 2,
        Overwrite = 7,
        SelectionChange = 4,
        ShareViolation = 5,
        TypeChange = 6,
        OnButtonOk = 8,
        OnButtonCancel = 9,
        OnClosed = 10,
        OnOpened = 11,
    }

    public enum GetFolderSettingsEventType
    {
        ViewCreated = 1,
        GetEmptyText = 2,
    }

    /// <summary>
    /// Byte-backed, so a value fits in one byte; each member names a .NET primitive, Guid, String
    /// or IntPtr.
    /// </summary>
    public enum KeyShellItemIdType : byte
    {
        Unspecified = 0,
        SByte = 1,
        Byte = 2,
        Int16 = 3,
        UInt16 = 4,
        Int32 = 5,
        UInt32 = 6,
        Int64 = 7,
        UInt64 = 8,
        Guid = 9,
        String = 10,
        IntPtr = 11,
    }

    public enum ManageColumnsEventType
    {
        ViewCreated = 1,
    }

    /// <summary>
    /// DisableFullSFGAOF is bit 1 and DisableCache bit 4; NoCommonDialogsHook uses 16, the same bit
    /// as in ShellFolderInitializationOptions.
    /// </summary>
    [Flags]
    public enum ProxyCacheOptions
    {
        None = 0,
        DisableCache = 4,
        DisableFullSFGAOF = 1,
        NoCommonDialogsHook = 16,
        /// <summary>
        /// Asks the proxy to empty its cache; 8 is free in ShellFolderInitializationOptions too.
        /// </summary>
        Clear = 8,
    }

    /// <summary>
    /// Options of a shell views refresh, passed as is to the native proxy.
    /// </summary>
    [Flags]
    public enum RefreshViewsOptions
    {
        None = 0,
    }

    public enum RegistrationMode
    {
        None = 0,
        User = 1,
        Machine = 2,
    }

    [Flags]
    public enum ServerStopOptions
    {
        None = 0,
        /// <summary>
        /// Flags combine; 3 sets both WaitForCallsToComplete and DontStopListening.
        /// </summary>
        WaitForCallsToComplete = 1,
        DontStopListening = 2,
    }

    /// <summary>
    /// Values 1, 4 and 8 are unused here; 16 matches ProxyCacheOptions.NoCommonDialogsHook.
    /// </summary>
    [Flags]
    public enum ShellFolderInitializationOptions
    {
        None = 0,
        EnumeratesOnlyVisibleColumns = 2,
        NoCommonDialogsHook = 16,
        NoContextMenuWrapper = 32,
        AddSelfToContextMenu = 64,
        HookAnyParentDialogBox = 128,
    }

    public enum ShellMenuMergeType
    {
        None = 0,
        Menu = 1,
        ContextMenu = 2,
        ContextMenuTop = 3,
        ContextMenuBottom = 4,
        InformationBar = 5,
    }

    public enum ShellOperation
    {
        RemoveItem = 0,
        SetNameOf = 1,
        RecycleItem = 2,
        RenameItem = 3,
        MoveItem = 4,
        SetProperties = 5,
    }
}
