/*
 * Asks whether one property of an item may be changed. IdList and Property are inputs, and
 * IsWritable is the answer; it stays false unless a handler sets it.
 */
namespace ValviVan.Core.Ipc
{
    /// <summary>
    /// Contains event arguments for a IsPropertyWritable message.
    /// </summary>
    class IpcServerItemIsPropertyWritableEventArgs : IpcServerCookieEventArgs
    {
        internal IpcServerItemIsPropertyWritableEventArgs(long contextCookie, nint handle, System.Guid interfaceId, System.Guid objectId, int clientProcessId, string clientPrincipalName) :
            base(contextCookie, handle, interfaceId, objectId, clientProcessId, clientPrincipalName)
        { }

        public ShellItemIdList IdList { get; internal set; }
        public ValviVan.Core.WindowsPropertySystem.PropertyKey Property { get; internal set; }
        public bool IsWritable { get; set; }
    }
}
