/*
 * Carries the start of a folder enumeration. The folder IdList, a window handle and SHCONTF
 * options are inputs set within the assembly, and Cookie is inherited as in the Next, stream and
 * property messages.
 */
namespace ValviVan.Core.Ipc
{
    /// <summary>
    /// Contains event arguments for an EnumObjects_Init message.
    /// </summary>
    class IpcServerFolderEnumInitEventArgs : IpcServerCookieEventArgs
    {
        internal IpcServerFolderEnumInitEventArgs(long contextCookie, nint handle, System.Guid interfaceId, System.Guid objectId, int clientProcessId, string clientPrincipalName) :
            base(contextCookie, handle, interfaceId, objectId, clientProcessId, clientPrincipalName)
        { }

        public ShellItemIdList IdList { get; internal set; }
        public nint Hwnd { get; internal set; }
        public ValviVan.Core.WindowsShell.SHCONTF Options { get; internal set; }
    }
}
