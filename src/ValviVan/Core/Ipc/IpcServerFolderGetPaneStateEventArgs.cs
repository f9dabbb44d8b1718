/*
 * Asks how an Explorer pane should appear for a folder. Pane is a GUID input, State takes the
 * handler's EXPLORERPANESTATE answer, and PaneName turns the GUID into a readable name.
 */
namespace ValviVan.Core.Ipc
{
    /// <summary>
    /// Contains event arguments for a GetPaneState message.
    /// </summary>
    class IpcServerFolderGetPaneStateEventArgs : IpcServerEventArgs
    {
        internal IpcServerFolderGetPaneStateEventArgs(long contextCookie, nint handle, System.Guid interfaceId, System.Guid objectId, int clientProcessId, string clientPrincipalName) :
            base(contextCookie, handle, interfaceId, objectId, clientProcessId, clientPrincipalName)
        { }

        public ShellItemIdList IdList { get; internal set; }
        public System.Guid Pane { get; internal set; }
        public ValviVan.Core.WindowsShell.EXPLORERPANESTATE State { get; set; }

        public string PaneName
        {
            get
            {
                // The name is looked up from Pane each time it is read; it is never stored.
                return ExplorerPanes.GetName(Pane);
            }
        }
    }
}
