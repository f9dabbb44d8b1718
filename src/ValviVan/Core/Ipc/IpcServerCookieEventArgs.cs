namespace ValviVan.Core.Ipc
{
    /// <summary>
    /// Contains event arguments common to messages that depend on the interface state.
    /// </summary>
    abstract class IpcServerCookieEventArgs : IpcServerEventArgs
    {
        /// <summary>
        /// Cookie is not passed here; it is assigned afterwards, so it reads 0 throughout the
        /// constructor chain, including during ShellContext.SetContext.
        /// </summary>
        internal IpcServerCookieEventArgs(long contextCookie, nint handle, System.Guid interfaceId, System.Guid objectId, int clientProcessId, string clientPrincipalName) :
            base(contextCookie, handle, interfaceId, objectId, clientProcessId, clientPrincipalName)
        { }

        /// <summary>
        /// Separate from ContextCookie and only settable by the server.
        /// </summary>
        public long Cookie { get; internal set; }
    }
}
