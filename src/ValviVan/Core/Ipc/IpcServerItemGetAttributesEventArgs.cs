/*
 * Asks for an item's attributes. AttributesMask names the SFGAO flags wanted and is set within the
 * assembly, and a handler writes the answer to Attributes, which starts at zero.
 */
namespace ValviVan.Core.Ipc
{
    /// <summary>
    /// Contains event arguments for a GetAttributes message.
    /// </summary>
    class IpcServerItemGetAttributesEventArgs : IpcServerEventArgs
    {
        internal IpcServerItemGetAttributesEventArgs(long contextCookie, nint handle, System.Guid interfaceId, System.Guid objectId, int clientProcessId, string clientPrincipalName) :
            base(contextCookie, handle, interfaceId, objectId, clientProcessId, clientPrincipalName)
        { }

        public ShellItemIdList IdList { get; internal set; }
        public ValviVan.Core.WindowsShell.SFGAO AttributesMask { get; internal set; }

        public ValviVan.Core.WindowsShell.SFGAO Attributes { get; set; }
    }
}
