/*
 * Asks which property sits at a position in an item's property list. Index is the input set within
 * the assembly, a handler returns the PropertyKey in Property, and the inherited Cookie comes
 * along.
 */
namespace ValviVan.Core.Ipc
{
    /// <summary>
    /// Contains event arguments for a GetProperty message.
    /// </summary>
    class IpcServerItemGetPropertyEventArgs : IpcServerCookieEventArgs
    {
        internal IpcServerItemGetPropertyEventArgs(long contextCookie, nint handle, System.Guid interfaceId, System.Guid objectId, int clientProcessId, string clientPrincipalName) :
            base(contextCookie, handle, interfaceId, objectId, clientProcessId, clientPrincipalName)
        { }

        public ShellItemIdList IdList { get; internal set; }
        public int Index { get; internal set; }
        public ValviVan.Core.WindowsPropertySystem.PropertyKey Property { get; set; }
    }
}
