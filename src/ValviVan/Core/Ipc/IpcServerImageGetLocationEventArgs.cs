/*
 * Asks for an image file for an item at a requested size. IdList, Width, Height and ColorDepth are
 * inputs, and a handler supplies ImageFilePath, a Priority and IEIFLAG Options.
 */
namespace ValviVan.Core.Ipc
{
    /// <summary>
    /// Contains event arguments for an image GetLocation message.
    /// </summary>
    class IpcServerImageGetLocationEventArgs : IpcServerEventArgs
    {
        internal IpcServerImageGetLocationEventArgs(long contextCookie, nint handle, System.Guid interfaceId, System.Guid objectId, int clientProcessId, string clientPrincipalName) :
            base(contextCookie, handle, interfaceId, objectId, clientProcessId, clientPrincipalName)
        { }

        public ShellItemIdList IdList { get; internal set; }
        public int Width { get; internal set; }
        public int Height { get; internal set; }
        public int ColorDepth { get; internal set; }

        /// <summary>
        /// Unlike the size fields, these outputs have public setters so a handler outside the
        /// assembly can fill them; each starts at zero or null.
        /// </summary>
        public ValviVan.Core.WindowsShell.IEIFLAG Options { get; set; }
        public string ImageFilePath { get; set; }
        public int Priority { get; set; }
    }
}
