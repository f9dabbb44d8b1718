/*
 * Carries a request to parse a display name relative to a folder. The folder IdList, bind context,
 * window handle, text and an SFGAO mask are inputs, and a handler answers with attributes, a count
 * and the resulting relative IdList.
 */
namespace ValviVan.Core.Ipc
{
    /// <summary>
    /// Contains event arguments for a ParseDisplayName message.
    /// </summary>
    class IpcServerFolderParseDisplayNameEventArgs : IpcServerEventArgs
    {
        internal IpcServerFolderParseDisplayNameEventArgs(long contextCookie, nint handle, System.Guid interfaceId, System.Guid objectId, int clientProcessId, string clientPrincipalName) :
            base(contextCookie, handle, interfaceId, objectId, clientProcessId, clientPrincipalName)
        { }

        public ShellItemIdList IdList { get; internal set; }
        public ShellBindContext BindContext { get; internal set; }
        public nint Hwnd { get; internal set; }
        public string DisplayName { get; internal set; }
        public ValviVan.Core.WindowsShell.SFGAO AttributesMask { get; internal set; }

        /// <summary>
        /// These outputs have public setters. Attributes answers for the flags named in
        /// AttributesMask, Eaten counts the characters of DisplayName consumed, and RelativeIdList
        /// holds the parsed item.
        /// </summary>
        public ValviVan.Core.WindowsShell.SFGAO Attributes { get; set; }
        public int Eaten { get; set; }
        public ShellItemIdList RelativeIdList { get; set; }
    }
}
