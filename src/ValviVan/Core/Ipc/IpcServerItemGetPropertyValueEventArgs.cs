/*
 * Asks for the value of one property of an item. IdList and Property are inputs, and a handler
 * stores a PropVariant in Value, which this object releases when it is disposed.
 */
namespace ValviVan.Core.Ipc
{
    /// <summary>
    /// Contains event arguments for a GetPropertyValue message.
    /// </summary>
    class IpcServerItemGetPropertyValueEventArgs : IpcServerCookieEventArgs
    {
        internal IpcServerItemGetPropertyValueEventArgs(long contextCookie, nint handle, System.Guid interfaceId, System.Guid objectId, int clientProcessId, string clientPrincipalName) :
            base(contextCookie, handle, interfaceId, objectId, clientProcessId, clientPrincipalName)
        { }

        public ShellItemIdList IdList { get; internal set; }
        public ValviVan.Core.WindowsPropertySystem.PropertyKey Property { get; internal set; }
        public ValviVan.Core.WindowsPropertySystem.PropVariant Value { get; set; }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                // This runs on the finalizer path as well as on Dispose, so the variant is
                // released either way. Clearing Value afterwards leaves no disposed variant
                // reachable through the property.
                Value?.Dispose();
                Value = null;
            }

            // This has to come after the block above, because the base call sets IsDisposed; in
            // the other order the check would skip releasing Value.
            base.Dispose(disposing);
        }
    }
}
