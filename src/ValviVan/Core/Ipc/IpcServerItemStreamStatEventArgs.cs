/*
 * Asks for stream statistics. It has no input of its own beyond the inherited Cookie, and a
 * handler fills Stat with a STATSTG value.
 */
namespace ValviVan.Core.Ipc
{
    /// <summary>
    /// Contains event arguments for a Stat stream message.
    /// </summary>
    class IpcServerItemStreamStatEventArgs : IpcServerCookieEventArgs
    {
        internal IpcServerItemStreamStatEventArgs(long contextCookie, nint handle, System.Guid interfaceId, System.Guid objectId, int clientProcessId, string clientPrincipalName) :
            base(contextCookie, handle, interfaceId, objectId, clientProcessId, clientPrincipalName)
        { }

        public ValviVan.Core.WindowsShell.STATSTG Stat { get; set; }
    }
}
