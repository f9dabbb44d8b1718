// Stands in for kernel32's FindFirstFileW, FindNextFileW and FindClose over the Linux file system:
// a search handle walks the entries of a folder that match a pattern of the last path segment
// ("*" and "?" wildcards), with "." and ".." first as Windows gives them for a folder's "*".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ValviVan.Core.WindowsShell;

namespace StandIns
{
    [StandInFor("kernel32")]
    internal static class Kernel32Find
    {
        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_PATH_NOT_FOUND = 3;
        private const int ERROR_INVALID_HANDLE = 6;
        private const int ERROR_NO_MORE_FILES = 18;
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        private static readonly Dictionary<IntPtr, Queue<string>> _searches = new Dictionary<IntPtr, Queue<string>>();
        private static long _next = 0x20000;

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate IntPtr FindFirstFileFn(string fileName, IntPtr data);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int FindNextFileFn(IntPtr handle, IntPtr data);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int FindCloseFn(IntPtr handle);

        private static readonly FindFirstFileFn FindFirstFileW = (fileName, data) =>
        {
            // A file name with no folder, such as "*.txt", fails here with ERROR_PATH_NOT_FOUND,
            // unlike Windows, which searches the current directory.
            var folder = Path.GetDirectoryName(fileName);
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                StandIn.SetLastError(ERROR_PATH_NOT_FOUND);
                return INVALID_HANDLE_VALUE;
            }

            // Only "*" and "?" are translated, so "*.*" matches only names that hold a dot, unlike
            // Windows, where "*.*" matches every name.
            var pattern = new Regex("^" + Regex.Escape(Path.GetFileName(fileName)).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
            // The "." and ".." entries come even for the root "/", unlike Windows, which gives
            // neither for a drive's root.
            var entries = new[] { ".", ".." }.Concat(Directory.EnumerateFileSystemEntries(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal))
                .Where(n => pattern.IsMatch(n)).Select(n => Path.Combine(folder, n));
            var queue = new Queue<string>(entries);
            if (queue.Count == 0)
            {
                StandIn.SetLastError(ERROR_FILE_NOT_FOUND);
                return INVALID_HANDLE_VALUE;
            }

            IntPtr handle;
            lock (_searches)
            {
                handle = new IntPtr(_next += 4);
                _searches.Add(handle, queue);
            }
            Write(queue.Dequeue(), data);
            return handle;
        };

        private static readonly FindNextFileFn FindNextFileW = (handle, data) =>
        {
            Queue<string> queue;
            lock (_searches)
            {
                _searches.TryGetValue(handle, out queue);
            }

            if (queue == null || queue.Count == 0)
            {
                StandIn.SetLastError(queue == null ? ERROR_INVALID_HANDLE : ERROR_NO_MORE_FILES);
                return 0;
            }

            Write(queue.Dequeue(), data);
            return 1;
        };

        private static readonly FindCloseFn FindClose = handle =>
        {
            lock (_searches)
            {
                // A handle that is not open gives 0 without setting the last error, unlike
                // Windows, which sets ERROR_INVALID_HANDLE.
                return _searches.Remove(handle) ? 1 : 0;
            }
        };

        private static void Write(string path, IntPtr data)
        {
            FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : (FileSystemInfo)new FileInfo(path);
            var length = info is FileInfo file && file.Exists ? file.Length : 0;
            var name = Path.GetFileName(path);
            var found = new WIN32_FIND_DATA
            {
                fileAttributes = info.Attributes,
                fileSizeHigh = (uint)(length >> 32),
                fileSizeLow = (uint)length,
                cFileName = name == "" ? path : name,
                cAlternateFileName = "",
            };
            Split(info.CreationTimeUtc, out found.ftCreationTimeLow, out found.ftCreationTimeHigh);
            Split(info.LastAccessTimeUtc, out found.ftLastAccessTimeLow, out found.ftLastAccessTimeHigh);
            Split(info.LastWriteTimeUtc, out found.ftLastWriteTimeLow, out found.ftLastWriteTimeHigh);
            Marshal.StructureToPtr(found, data, false);
        }

        private static void Split(DateTime time, out uint low, out uint high)
        {
            var value = time.ToFileTimeUtc();
            low = (uint)value;
            high = (uint)(value >> 32);
        }
    }
}
