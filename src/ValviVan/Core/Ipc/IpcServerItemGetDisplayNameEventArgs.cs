/*
 * Asks for an item's name. IdList is the item and a handler returns Name; DesignName holds SHGDNF
 * flags and, unlike most inputs here, has a public setter, so handlers can change it too.
 */
namespace ValviVan.Core.Ipc
{
    /// <summary>
    /// Contains event arguments for a GetDisplayName message.
    /// </summary>
    class IpcServerItemGetDisplayNameEventArgs : IpcServerEventArgs
    {
        internal IpcServerItemGetDisplayNameEventArgs(long contextCookie, nint handle, System.Guid interfaceId, System.Guid objectId, int clientProcessId, string clientPrincipalName) :
            base(contextCookie, handle, interfaceId, objectId, clientProcessId, clientPrincipalName)
        { }

        public ShellItemIdList IdList { get; internal set; }
        public ValviVan.Core.WindowsShell.SHGDNF DesignName { get; set; }
        public string Name { get; set; }
    }
}
