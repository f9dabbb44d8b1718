using ValviVan.Core.WindowsShell;
using ValviVan.Core.Utilities;
using System;
using System.Diagnostics;

namespace ValviVan.Core
{
    /// <summary>
    /// Provides data for the <see cref="ShellFolder.CommandExec"/> event.
    /// Note: this event must not throw any exception.
    /// </summary>
    public sealed class CommandExecEventArgs : EventArgs
    {
        private object _output;
        /// <summary>
        /// Records that Output was assigned, even to null. This lets an explicit null be told apart
        /// from no output at all.
        /// </summary>
        internal bool _outputSet;
        private readonly Lazy<Process> _callerProcess;

        internal CommandExecEventArgs()
        {
            // Starts as a negative HRESULT, which means failure. A handler that never sets HResult
            // therefore reports failure to the caller.
            HResult = -2147467263;
            // The process is loaded on the first read of CallerProcess and then cached.
            // CallerProcessId must be set before that first read.
            _callerProcess = new Lazy<Process>(() => ShellContext.LoadProcess(CallerProcessId));
        }

        /// <summary>
        /// The folder command receiver.
        /// </summary>
        public ShellFolder Folder { get; internal set; }

        /// <summary>
        /// The group command identifier.
        /// </summary>
        public Guid Group { get; internal set; }

        /// <summary>
        /// The command identifier.
        /// </summary>
        public int Id { get; internal set; }

        /// <summary>
        /// The execution options passed by the caller along with the command.
        /// </summary>
        public OLECMDEXECOPT Options { get; internal set; }

        /// <summary>
        /// The input data.
        /// </summary>
        public object Input { get; internal set; }

        /// <summary>
        /// The output data to return.
        /// </summary>
        public object Output
        {
            get => _output;
            set
            {
                _output = value;
                _outputSet = true;
            }
        }

        /// <summary>
        /// Gets the process identifier for the caller.
        /// </summary>
        public int CallerProcessId { get; internal set; }

        /// <summary>
        /// Gets the <see cref="Process"/> data for the caller. May be an error in case of unsufficient rights.
        /// </summary>
        public Process CallerProcess => _callerProcess.Value;

        /// <summary>
        /// If the process is explorer.exe, this will return true.
        /// </summary>
        public bool? IsCallerProcessWindowsExplorer => WindowsUtilities.IsWindowsExplorer(CallerProcess);

        /// <summary>
        /// Gets the authentication service used by the caller.
        /// </summary>
        public int AuthNSvc { get; internal set; }

        /// <summary>
        /// Gets the authorization service used by the caller.
        /// </summary>
        public int AuthZSvc { get; internal set; }

        /// <summary>
        /// Gets the authentification level so that you can adapt your behaviour.
        /// </summary>
        public int AuthNLevel { get; internal set; }

        /// <summary>
        /// Gets the caller's principal name.
        /// </summary>
        public string CallerPrincipalName { get; internal set; }

        /// <summary>
        /// Gets or sets the error code returned to the caller.
        /// </summary>
        public int HResult { get; set; }

    }
}
