/*
 * Describes how a server process is started: command line, operation, directory, parameters, show
 * mode and wait value. The internal constructor reads each value from the native proxy's IPC
 * runtime values, with null, SW_HIDE or 0 passed as defaults. The public constructor leaves every
 * property at its default for the caller to set.
 */
using ValviVan.Core.Ipc;
using ValviVan.Core.WindowsShell;

namespace ValviVan.Core.Client
{
    public class ServerStart
    {
        internal ServerStart(NativeProxy proxy)
        {
            CommandLine = proxy.IpcServer.IpcGetRuntimeValue<string>(IpcServer.IPC_ID.IPCID_ServerStartCommandLine, null);
            Operation = proxy.IpcServer.IpcGetRuntimeValue<string>(IpcServer.IPC_ID.IPCID_ServerStartOperation, null);
            Directory = proxy.IpcServer.IpcGetRuntimeValue<string>(IpcServer.IPC_ID.IPCID_ServerStartDirectory, null);
            Parameters = proxy.IpcServer.IpcGetRuntimeValue<string>(IpcServer.IPC_ID.IPCID_ServerStartParameters, null);
            Show = proxy.IpcServer.IpcGetRuntimeValue(IpcServer.IPC_ID.IPCID_ServerStartShowCommand, SW.SW_HIDE);
            Wait = proxy.IpcServer.IpcGetRuntimeValue(IpcServer.IPC_ID.IPCID_ServerStartWait, 0);
        }

        public ServerStart()
        {
        }

        public virtual string CommandLine { get; set; }
        public virtual string Operation { get; set; }
        public virtual string Directory { get; set; }
        public virtual string Parameters { get; set; }
        public virtual SW Show { get; set; }
        public virtual int Wait { get; set; }

        /// <summary>
        /// Shows only CommandLine, which may be null.
        /// </summary>
        public override string ToString() => CommandLine;
    }
}
