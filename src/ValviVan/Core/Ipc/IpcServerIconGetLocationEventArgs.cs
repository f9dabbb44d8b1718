/*
 * Asks where an item's icon lives. IdList and GILIN flags are inputs, and a handler sets
 * IconFilePath and IconIndex together with GILOUT flags describing the answer.
 */
namespace ValviVan.Core.Ipc
{
    /// <summary>
    /// Contains event arguments for a GetIconLocation message.
    /// </summary>
    class IpcServerIconGetLocationEventArgs : IpcServerEventArgs
    {
        internal IpcServerIconGetLocationEventArgs(long contextCookie, nint handle, System.Guid interfaceId, System.Guid objectId, int clientProcessId, string clientPrincipalName) :
            base(contextCookie, handle, interfaceId, objectId, clientProcessId, clientPrincipalName)
        { }

        public ShellItemIdList IdList { get; internal set; }
        public ValviVan.Core.WindowsShell.GILIN InOptions { get; internal set; }

        /// <summary>
        /// Until a handler assigns them, the outputs keep their defaults: zero flags, a null path
        /// and index 0.
        /// </summary>
        public ValviVan.Core.WindowsShell.GILOUT OutOptions { get; set; }
        public string IconFilePath { get; set; }
        public int IconIndex { get; set; }
    }
}
