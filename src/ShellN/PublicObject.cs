/*
 * Describes one object in the COM running object table by its process ID, folder GUID and optional
 * postfix, as parsed from a moniker display name by FromDisplayName. GetServiceProvider rebuilds
 * the item name from those parts and looks it up in the running object table. GetObject then
 * queries that object as an IServiceProvider for the requested interface. The matching Process is
 * loaded lazily on first access.
 */
using System;
using System.Diagnostics;
using ValviVan.Core;

namespace ShellN
{
    /// <summary>
    /// Provide helpers to manage public objects registered in the
    /// COM running object table.
    /// </summary>
    internal class PublicObject
    {
        /// <summary>
        /// Display names begin with the "!" delimiter followed by the item name that
        /// GetServiceProvider builds, so this prefix ties both forms together.
        /// </summary>
        private const string _prefix = "!ValviVan:";

        private readonly Lazy<Process> _process;

        public PublicObject(int processId, Guid folderId, string postfix)
        {
            // The lambda reads ProcessId only when Process is first read, and by then the
            // constructor has set it.
            _process = new Lazy<Process>(() => ShellContext.LoadProcess(ProcessId));
            ProcessId = processId;
            FolderId = folderId;
            Postfix = postfix;
        }

        public int ProcessId { get; }
        public Guid FolderId { get; }
        public string Postfix { get; }

        public Process Process => _process.Value;

        public static PublicObject FromDisplayName(string displayName)
        {
            if (displayName == null) return null;
            if (!displayName.StartsWith(_prefix)) return null;

            // The limit of 3 keeps colons inside the postfix, so "!ValviVan:{guid}:42:x:y" gives
            // postfix "x:y". Empty segments are dropped, so a trailing colon gives no postfix.
            var parts = displayName.Substring(_prefix.Length).Split(new[] { ':' }, 3, StringSplitOptions.RemoveEmptyEntries);

            // A folder GUID and a process ID are both required; for example, "!ValviVan:{guid}:42"
            // gives process 42 and no postfix.
            if (parts.Length < 2) return null;
            if (!Guid.TryParse(parts[0], out var folderId)) return null;
            if (!int.TryParse(parts[1], out int processId)) return null;

            return new PublicObject(processId, folderId, parts.Length > 2 ? parts[2] : null);
        }

        private IServiceProvider GetServiceProvider(bool throwOnError = true)
        {
            // Format "B" writes the GUID in braces, which Guid.TryParse in FromDisplayName accepts
            // back.
            var itemName = $"ValviVan:{FolderId.ToString("B")}:{ProcessId.ToString()}";
            if (Postfix != null) itemName += $":{Postfix}";
            var obj = RunningObjectTable.GetObject(itemName, "!", throwOnError);
            if (obj == null) return null;
            // With throwOnError the cast throws if the object is not a service provider; otherwise
            // as turns that case into null.
            if (throwOnError) return (IServiceProvider)obj;
            return obj as IServiceProvider;
        }

        public object GetObject(Guid iid, bool throwOnError = true)
        {
            var sp = GetServiceProvider(throwOnError);
            if (sp == null) return null;

            // The interface ID serves as both the service ID and the requested interface ID.
            sp.QueryService(iid, iid, out var obj).ThrowOnError(throwOnError);

            return obj;
        }

        public T GetObject<T>(bool throwOnError = true) where T : class
        {
            var obj = GetObject(typeof(T).GUID, throwOnError);
            if (obj == null) return default;
            if (throwOnError) return (T)obj;
            return obj as T;
        }

        /// <summary>
        /// Puts the process ID first and the GUID without braces, so this text is for display and
        /// is not a form FromDisplayName parses.
        /// </summary>
        public override string ToString()
        {
            var result = $"{ProcessId.ToString()}:{FolderId.ToString()}";
            if (Postfix != null) result += $":{Postfix}";
            return result;
        }
    }
}
