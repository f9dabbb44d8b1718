/*
 * Carries one step of a folder enumeration. RequestedCount says how many children were asked for,
 * and a handler assigns ChildIds, from which FetchedCount is derived.
 */
namespace ValviVan.Core.Ipc
{
    /// <summary>
    /// Contains event arguments for an EnumObjects_Next message.
    /// </summary>
    class IpcServerFolderEnumNextEventArgs : IpcServerCookieEventArgs
    {
        internal IpcServerFolderEnumNextEventArgs(long contextCookie, nint handle, System.Guid interfaceId, System.Guid objectId, int clientProcessId, string clientPrincipalName) :
            base(contextCookie, handle, interfaceId, objectId, clientProcessId, clientPrincipalName)
        { }

        public int RequestedCount { get; internal set; }
        public int FetchedCount
        {
            get
            {
                // With no ChildIds assigned, FetchedCount is 0; otherwise it is the array length.
                // For example, 3 ids give 3, whether that is more or fewer than RequestedCount.
                if (ChildIds == null)
                {
                    return 0;
                }

                return ChildIds.Length;
            }
        }
        public ShellItemId[] ChildIds { get; set; }
    }
}
