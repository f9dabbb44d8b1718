/*
 * Carries a new value for one property of an item. IdList, Property and the PropVariant Value are
 * all set within the assembly, and disposal releases that variant.
 */
namespace ValviVan.Core.Ipc
{
    /// <summary>
    /// Contains event arguments for a SetProperty message.
    /// </summary>
    class IpcServerItemSetPropertyValueEventArgs : IpcServerCookieEventArgs
    {
        internal IpcServerItemSetPropertyValueEventArgs(long contextCookie, nint handle, System.Guid interfaceId, System.Guid objectId, int clientProcessId, string clientPrincipalName) :
            base(contextCookie, handle, interfaceId, objectId, clientProcessId, clientPrincipalName)
        { }

        public ShellItemIdList IdList { get; internal set; }
        public ValviVan.Core.WindowsPropertySystem.PropertyKey Property { get; internal set; }
        public ValviVan.Core.WindowsPropertySystem.PropVariant Value { get; internal set; }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                // The variant is released before base.Dispose sets IsDisposed, and on the
                // finalizer path too. A handler must therefore copy anything it needs from Value
                // before the args are disposed.
                Value?.Dispose();
                Value = null;
            }

            base.Dispose(disposing);
        }
    }
}
