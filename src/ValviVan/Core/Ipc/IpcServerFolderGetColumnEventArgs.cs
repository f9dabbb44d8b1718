/*
 * Asks for the property shown in one column of a folder. IdList and ColumnIndex are inputs set
 * within the assembly, and a handler sets Property to the PropertyKey for that column.
 */
namespace ValviVan.Core.Ipc
{
    /// <summary>
    /// Contains event arguments for a GetColumn message.
    /// </summary>
    class IpcServerFolderGetColumnEventArgs : IpcServerEventArgs
    {
        internal IpcServerFolderGetColumnEventArgs(long contextCookie, nint handle, System.Guid interfaceId, System.Guid objectId, int clientProcessId, string clientPrincipalName) :
            base(contextCookie, handle, interfaceId, objectId, clientProcessId, clientPrincipalName)
        { }

        public ShellItemIdList IdList { get; internal set; }
        public int ColumnIndex { get; internal set; }
        public ValviVan.Core.WindowsPropertySystem.PropertyKey Property { get; set; }
    }
}
