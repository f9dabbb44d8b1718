namespace ValviVan.Core.Ipc
{
    /// <summary>
    /// Contains event arguments for an IPC server.
    /// </summary>
    class IpcServerEventArgs : System.EventArgs, System.IDisposable
    {
        /// <summary>
        /// Lazy so the process lookup runs only when ClientProcess is first read; the result,
        /// including null, is then cached.
        /// </summary>
        private readonly System.Lazy<System.Diagnostics.Process> _clientProcess;
        private readonly nint _handle;

        [System.Runtime.InteropServices.DllImport("rpcrt4", EntryPoint = "RpcImpersonateClient")]
        private static extern int RpcImpersonateClient(nint BindingHandle);

        [System.Runtime.InteropServices.DllImport("rpcrt4", EntryPoint = "RpcRevertToSelfEx")]
        private static extern int RpcRevertToSelfEx(nint BindingHandle);

        internal IpcServerEventArgs(long contextCookie, nint handle, System.Guid interfaceId, System.Guid objectId, int clientProcessId, string clientPrincipalName)
        {
            ContextCookie = contextCookie;
            // Kept for the RPC impersonation calls; this class never frees it.
            _handle = handle;
            ClientPrincipalName = clientPrincipalName;
            ClientProcessId = clientProcessId;
            InterfaceId = interfaceId;
            ObjectId = objectId;
            // LoadProcess catches every exception, so the Lazy never caches a failure and
            // ClientProcess yields either a Process or null.
            _clientProcess = new System.Lazy<System.Diagnostics.Process>(LoadProcess);

            //
            // HRESULT: E_NOTIMPL
            //
            HResult = unchecked((int)0x80004001);

            // Runs last so every base field is assigned when the instance is published; derived
            // properties are still unset here.
            ShellContext.SetContext(this);
        }

        public long ContextCookie { get; }
        public string ClientPrincipalName { get; }
        public System.Guid ObjectId { get; }
        public System.Guid InterfaceId { get; }
        public int ClientProcessId { get; }
        public int HResult { get; set; }

        public bool IsImpersonating { get; private set; }
        public System.Diagnostics.Process ClientProcess
        {
            get
            {
                return _clientProcess.Value;
            }
        }
        public bool IsDisposed { get; private set; }

        public string ClientProcessName
        {
            get
            {
                // Null when the process has exited or cannot be opened, e.g. 4321 gives "4321".
                if (ClientProcess != null)
                {
                    return ClientProcess.ProcessName;
                }

                return ClientProcessId.ToString();
            }
        }

        /// <summary>
        /// Loads the information needed to identify a running process.
        /// </summary>
        /// <returns>An System.Diagnostics.Process component that is associated with the process denoted by <see cref="ClientProcessId"/>, or null if the process won't accept queries or has exited.</returns>
        private System.Diagnostics.Process LoadProcess()
        {
            try
            {
                return System.Diagnostics.Process.GetProcessById(ClientProcessId);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Impersonates the client of a remote procedure call.
        /// </summary>
        /// <param name="throwOnError">Indicates whether an exception should be thrown if the operation fails.</param>
        /// <returns>Zero if successful; a Windows Error code otherwise.</returns>
        public int Impersonate(bool throwOnError = false)
        {
            // A second call is a no-op returning 0, so a single RevertToSelf undoes any number of
            // calls.
            if (IsImpersonating)
            {
                return 0;
            }

            int result = RpcImpersonateClient(_handle);
            if (result != 0)
            {
                // On failure IsImpersonating stays false and the RPC error code is returned or
                // thrown.
                if (throwOnError)
                {
                    throw new System.ComponentModel.Win32Exception(result);
                }

                return result;
            }

            IsImpersonating = true;
            return 0;
        }

        /// <summary>
        /// Stops impersonating the client of a remote procedure call.
        /// </summary>
        public void RevertToSelf()
        {
            // Safe to call when not impersonating, which lets Dispose call it unconditionally.
            if (!IsImpersonating)
            {
                return;
            }

            int result = RpcRevertToSelfEx(_handle);
            if (result != 0)
            {
                // Throws before clearing IsImpersonating, so the flag stays true when reverting
                // fails.
                throw new System.ComponentModel.Win32Exception(result);
            }

            IsImpersonating = false;
        }

        protected virtual void Dispose(bool disposing)
        {
            // If RevertToSelf throws, IsDisposed stays false and a later Dispose tries the revert
            // again.
            if (!IsDisposed)
            {
                if (disposing)
                {
                    RevertToSelf();
                }

                IsDisposed = true;
            }
        }

        ~IpcServerEventArgs()
        {
            // Does not revert impersonation, since the binding handle may no longer be valid when
            // finalized.
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            System.GC.SuppressFinalize(this);
        }
    }
}
