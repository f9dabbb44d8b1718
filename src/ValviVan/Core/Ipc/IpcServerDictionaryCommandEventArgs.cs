/*
 * Carries a dictionary-based command for a shell item. The item, the command and the Input
 * dictionary are set within the assembly, and a handler writes its results into Output.
 */
namespace ValviVan.Core.Ipc
{
    /// <summary>
    /// Contains event arguments for an IcpServerDictionaryCommand.
    /// </summary>
    class IpcServerDictionaryCommandEventArgs : IpcServerEventArgs
    {
        internal IpcServerDictionaryCommandEventArgs(long contextCookie, nint handle, System.Guid interfaceId, System.Guid objectId, int clientProcessId, string clientPrincipalName) :
            base(contextCookie, handle, interfaceId, objectId, clientProcessId, clientPrincipalName)
        {
            // Output is created here and has no setter, so it is never null, and handlers add
            // entries to this one instance instead of replacing it.
            Output = new IpcDictionary();
        }

        public ShellItemIdList IdList { get; internal set; }
        public IcpServerDictionaryCommand Command { get; internal set; }
        public IpcDictionary Input { get; internal set; }
        public IpcDictionary Output { get; }
    }
}
