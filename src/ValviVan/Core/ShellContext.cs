using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using ValviVan.Core.Ipc;
using ValviVan.Core.Utilities;

namespace ValviVan.Core
{
    /// <summary>
    /// Represents a context during a Shell extension call.
    /// It gives access to information about the process that is associated with the Shell call.
    /// </summary>
    public class ShellContext
    {
        // This holds the context per thread as some classes like ShellFile and ShellFolder can consume this context if not provided in their constructor.
        [ThreadStatic]
        private static ShellContext _current;
        /// <summary>
        /// Keyed by client process id, and shared by all threads because file dialog events and
        /// later Shell calls may arrive on different threads.
        /// </summary>
        private static readonly ConcurrentDictionary<int, FileDialogEventArgs> _lastFileDialogEventArgs = new ConcurrentDictionary<int, FileDialogEventArgs>();

        /// <summary>
        /// One shared instance, so Current never returns null and callers can test IsEmpty instead.
        /// </summary>
        private static readonly ShellContext _empty = new EmptyShellContext();

        internal static void SetLastFileDialogEventArgs(int processId, FileDialogEventArgs e)
        {
            if (e == null)
            {
                _lastFileDialogEventArgs.TryRemove(processId, out _);
            }
            else
            {
                _lastFileDialogEventArgs[processId] = e;
            }
            // Every 20th update also scans for exited processes, so entries for processes that
            // never clear their own state don't pile up.
            if (Interlocked.Increment(ref _cleanCounter) % 20 == 0)
            {
                ClearDeadProcesses();
            }
        }
        static int _cleanCounter;
        internal static void ClearDeadProcesses()
        {
            // We regularly clean up the states of processes that are already killed.
            foreach (var pair in _lastFileDialogEventArgs.ToArray())
            {
                // LoadProcess returns null both for a process that has exited and for a process id
                // of zero.
                if (LoadProcess(pair.Key) == null)
                {
                    _lastFileDialogEventArgs.TryRemove(pair.Key, out _);
                }
            }
        }

        internal static void SetContext(IpcServerEventArgs e)
        {
            // Stored per thread, so each incoming IPC call sees only its own client's context.
            _current = new ShellContext(e);
        }

        private class EmptyShellContext : ShellContext
        {
            internal EmptyShellContext()
            {
            }

            public override bool IsEmpty => true;

            public override ShellContext Clone()
            {
                // The empty context holds no client state, so the same shared instance can serve
                // as its own copy.
                return this;
            }
        }

        private readonly Lazy<Process> _clientProcess;

        private ShellContext()
        {
            // Deferred because GetProcessById can be costly and many calls never read
            // ClientProcess. A failed lookup caches null for the life of this context.
            _clientProcess = new Lazy<Process>(() => LoadProcess(ClientProcessId));
        }

        private ShellContext(IpcServerEventArgs e)
            : this()
        {
            // A null event leaves Cookie, ClientPrincipalName and ClientProcessId at their
            // defaults, which makes GetValviVanViewAsync return null.
            if (e == null) return;
            Cookie = e.ContextCookie;
            ClientPrincipalName = e.ClientPrincipalName;
            ClientProcessId = e.ClientProcessId;
        }

        /// <summary>
        /// Copies only the identifying values. The clone builds its own lazy process, so a Process
        /// object loaded by the source is not shared.
        /// </summary>
        private ShellContext(ShellContext ctx)
            : this()
        {
            Cookie = ctx.Cookie;
            ClientPrincipalName = ctx.ClientPrincipalName;
            ClientProcessId = ctx.ClientProcessId;
        }

        /// <summary>
        /// Creates a copy of this instance.
        /// </summary>
        /// <returns>A copy of this instance.</returns>
        /// <remarks>It seems that COM objects are not aware of async/await and their continuation on threads other than the caller one.</remarks>
        public virtual ShellContext Clone()
        {
            // Cloning lets the context travel into continuations on other threads, where the
            // thread-static Current would not carry over.
            return new ShellContext(this);
        }

        /// <summary>
        /// Gets the current context associated to this thread.
        /// If no context is available, an enpty context is returned instead.
        /// <seealso cref="IsEmpty"/>
        /// </summary>
        public static ShellContext Current => _current ?? _empty;

        /// <summary>
        /// Indicates if this context is an empty one.
        /// </summary>
        public virtual bool IsEmpty => false;

        /// <summary>
        /// Gets the cookie that was passed by the client Shell to do the call.
        /// </summary>
        public long Cookie { get; }

        /// <summary>
        /// Gets the principal name of the client process credentials.
        /// </summary>
        public string ClientPrincipalName { get; }

        /// <summary>
        /// Gets the identifier of the client process.
        /// </summary>
        public int ClientProcessId { get; }

        /// <summary>
        /// Indicates if the client process is running in the same session as the current one.
        /// </summary>
        public bool IsClientInSameSession => IpcServer.Default.ProcessIdToSessionId(ClientProcessId) == Process.GetCurrentProcess().SessionId;

        /// <summary>
        /// Indicates if the client process is a Windows Explorer instance.
        /// </summary>
        /// <returns>The answer, or null if we cannot get the answer.</returns>
        public bool? IsClientProcessWindowsExplorer => WindowsUtilities.IsWindowsExplorer(ClientProcess);

        /// <summary>
        /// Indicates if the client process is Outlook.
        /// </summary>
        /// <returns>The answer, or null if we cannot get the answer.</returns>
        public bool? IsClientProcessOutlook => WindowsUtilities.IsOutlook(ClientProcess);

        /// <summary>
        /// Indicates if the client process is <i>Microsoft.Windows.Common-FileDialog-RenameFile.exe</i>.
        /// Such a process is created when renaming a Shell item.
        /// </summary>
        /// <returns>The answer, or null if we cannot get the answer.</returns>
        public bool? IsClientProcessPickerHost => WindowsUtilities.IsPickerHost(ClientProcess);

        /// <summary>
        /// Gets the latest information about a file dialog invocation in the Windows Explorer client process.
        /// </summary>
        /// <returns>The information about a file dialog invocation in the Windows Explorer client process, or null if there is none.</returns>
        public FileDialogEventArgs LastFileDialogEventArgs
        {
            get
            {
                FileDialogEventArgs e;
                // Checks that the client is still alive before reading its stored dialog state,
                // and drops that state if it has exited.
                var p = LoadProcess(ClientProcessId);
                if (p == null)
                {
                    _lastFileDialogEventArgs.TryRemove(ClientProcessId, out _);
                    return null;
                }
                _lastFileDialogEventArgs.TryGetValue(ClientProcessId, out e);
                var result = e;
                return result;
            }
        }

        /// <summary>
        /// Gets the client process.
        /// </summary>
        public Process ClientProcess => _clientProcess.Value;

        /// <summary>
        /// Gets the <see cref="ValviVanView"/> object for a <see cref="ShellFolder"/>.
        /// </summary>
        /// <param name="folder">The <see cref="ShellFolder"/>.</param>
        /// <returns>The <see cref="ValviVanView"/> object, or null if there is none.</returns>
        public Task<ValviVanView> GetValviVanViewAsync(ShellFolder folder)
        {
            if (folder == null) throw new ArgumentNullException(nameof(folder));
            return GetValviVanViewAsync(folder.IdList, folder.FolderServer?.NativeProxy?.FolderId);
        }

        /// <summary>
        /// Gets the <see cref="ValviVanView"/> object for a <see cref="ShellItemIdList"/> and an optional identifier for its folder.
        /// </summary>
        /// <param name="idList">The <see cref="ShellItemIdList"/> of the exact item or its folder.</param>
        /// <param name="folderId">The folder ID of the item's folder, or null if the <see cref="ShellItemIdList"/> is an item of itself a folder.</param>
        /// <returns>The <see cref="ValviVanView"/> object, or null if there is none.</returns>
        public Task<ValviVanView> GetValviVanViewAsync(ShellItemIdList idList, Guid? folderId = null)
        {
            if (idList == null) throw new ArgumentNullException(nameof(idList));
            // A cookie of zero means there is no client Shell view to look up, so the result is
            // null rather than an IPC round trip.
            if (Cookie == 0) return Task.FromResult<ValviVanView>(null);
            return ValviVanView.GetFromContextAsync(idList, Cookie, folderId, ClientProcessId);
        }

        internal static Process LoadProcess(int id)
        {
            // Id 0 is the System Idle Process and never a real client, so no lookup is attempted.
            if (id == 0) return null;
            try
            {
                return Process.GetProcessById(id);
            }
            catch
            {
                return null;
            }
        }
    }
}
